/*
 * Appends timestamped, version-stamped lines to one file per day in the folder it is given,
 * filtered by the configured level. The folder string is joined directly to "log-yyyy-MM-dd.log",
 * so it must end with a separator. The constructor writes a warning if the level is not ERROR,
 * INFO, DEBUG or OFF, and deleteOlder removes files by creation age.
 */
using System;
using System.IO;


namespace SyncAzureCloud.Core
{
    public class Logger
    {
        private String logFolder;
		private String DELETE_OLDER_THAN_DAYS;
        private String VERSION;
        private String LOGGER_LEVEL;

        public Logger(string logFolder, string DELETE_OLDER_THAN_DAYS, String VERSION, String LOGGER_LEVEL)
        {
			this.logFolder = logFolder;
			this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;
            MessageLoggerlevel();
        }

        public void log(string logType, string textToLog, int counter=0)
        {
            try
            {

                String logFile = this.logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                // Levels are case-sensitive. ERROR writes only ERROR entries, INFO writes ERROR
                // and INFO entries, and DEBUG writes everything. OFF, null or any other value
                // writes nothing. Example: at INFO, both a DEBUG call and a WARN call are dropped.
                if ((LOGGER_LEVEL == "ERROR" && logType == "ERROR") ||
                    LOGGER_LEVEL == "INFO" && (logType == "ERROR" || logType == "INFO") ||
                    LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter writer = new StreamWriter(logFile, true))
                    {

                        writer.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        writer.Close();
                    }
                }
                

			}
			catch (IOException)
			{
                //Fail only log without counter:
                if (counter < 10)
                {
                    // An IOException, such as the file being held by another writer, triggers up
                    // to ten more immediate attempts. After that the entry is lost without notice.
                    // Other exception types are not caught.
                    this.log(logType, textToLog, counter + 1);

                }
			}
        }

        public void deleteOlder()
        {
            string[] files = Directory.GetFiles(logFolder);
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                // Example: with "7", any file created earlier than seven days before now is
                // deleted. int.Parse throws on a null or non-numeric value, and GetFiles throws on
                // a missing folder.
                if (fi.CreationTime < DateTime.Now.AddDays(- int.Parse(DELETE_OLDER_THAN_DAYS)) )
                    fi.Delete();
            }
        }

        private void MessageLoggerlevel()
        {
            String logFile = this.logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // This runs once from the constructor. It writes the warning directly, because log
            // would filter out everything at an invalid level.
            if (LOGGER_LEVEL != "ERROR" && LOGGER_LEVEL != "INFO" && LOGGER_LEVEL != "DEBUG" && LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter writer = new StreamWriter(logFile, true))
                {

                    writer.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    writer.Close();
                }
            }
        }
    }
}
