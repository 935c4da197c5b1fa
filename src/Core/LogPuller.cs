/*
 * Packs the application's logs folder into a zip under tmp, turns its bytes into one hex string
 * and publishes it, together with the requesting element's id and product name, as JSON on the
 * log-puller routing key. Each call deletes and rebuilds the zip. The shared RabbitManager must
 * already have its log-puller publish channel set up.
 */
using SyncAzureCloud.Model;
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.IO;

namespace SyncAzureCloud.Core
{
    class LogPuller
    {
        private ConfigManager cm;
        private RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq) {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        public void LogPullerModuleMain(SyncParameters modelElement) {
            cm.logger.log("DEBUG", "Start LogPullerModuleMain");
            var ModuleName = modelElement.ProductName;
            int ElementObjID = modelElement.ObjectID;
            string FileName = ModuleName + "Logs.zip";
            string startPath = cm.INSTALLATION_PATH + "\\logs";         
            string zipPath = cm.INSTALLATION_PATH + "\\tmp\\" + FileName;

            // Example: the bytes 0x1F 0xA0 become "1F-A0" and then "1FA0". If zipping failed,
            // ZipPreparationDB returns null, BitConverter.ToString throws ArgumentNullException
            // here, and nothing is published.
            string hex = BitConverter.ToString(ZipPreparationDB(startPath,zipPath)).Replace("-", "");
            string logs = JsonConvert.SerializeObject(new LogPullerModel {
                ElementObjID = ElementObjID,
                ModuleName = ModuleName,
                BinContent = hex
            });

            rbMq.Publish(logs, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);
            cm.logger.log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit");

        }
        private byte[] ZipPreparationDB(string startPath, string zipPath) {
            cm.logger.log("DEBUG", "Start ZipPreparationDB");

            try {
                // ZipFile.CreateFromDirectory throws if the target file exists, so a zip left from
                // an earlier pull is removed first.
                if (File.Exists(zipPath)) {
                    File.Delete(zipPath);
                    cm.logger.log("INFO", " Delete zip file from tmp"); 
                }
                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.log("INFO", " New Zip file created in tmp");  
                return File.ReadAllBytes(zipPath);
            }
            catch (Exception e) {
                cm.logger.log("ERROR", "Exception-ZipPreparationDB: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                return null;
            }
        }
    }
}
