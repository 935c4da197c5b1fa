/*
 * A Windows service that builds one ConfigManager and the managers that share it, then drives them
 * with four System.Timers timers. The timers run a sync pass at a set minute each hour, a daily
 * log cleanup, a config reload every 180 minutes and a license check every 397 minutes. Each
 * handler stops its own timer first and restarts it at the end, so a slow run does not overlap the
 * next tick. The reload writes new values into the existing config object rather than replacing
 * it, so the reference this service handed out stays the same.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using SyncAzureCloud.Core;
using SyncAzureCloud.licensing;


namespace SyncAzureCloud
{
    public partial class SyncAzureCloudService : ServiceBase
    {
        /// <summary>
        /// Created first in OnStart and passed to every other manager; every handler logs through
        /// its logger.
        /// </summary>
        private ConfigManager cm;
        private DatabaseManager dbm;
        private System.Timers.Timer timerMain;
        private System.Timers.Timer timerLogs;
        private System.Timers.Timer timerConfigManager;
        private System.Timers.Timer timerLicensing;
        private Licensing lc;
        private RabbitManager rbMQ;
        private AzureManager azm;
        private Core.SyncAzureCloud sAc;
        private CSVManager csvm;
        private LogPuller lp;

        public SyncAzureCloudService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs the start sequence directly, outside the service controller, with a null args
        /// array.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        /// <summary>
        /// Runs one sync pass. Stopping first keeps a slow pass from overlapping the next tick, and
        /// the interval is recomputed afterwards so the run stays on the configured minute of each
        /// hour. A failed pass, or a minute setting that gives no interval, is logged and the timer
        /// is started again all the same (with its last interval in the second case).
        /// </summary>
        void TimerDatabaseElapsed(object sender, ElapsedEventArgs a)
        {

            cm.logger.log("INFO", "TimerDatabaseElapsed:start", 0);

            timerMain.Stop();

            try
            {
                sAc.GetElementsToSync(dbm);
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "When main timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }

            try
            {
                timerMain.Interval = TimeExec();
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is not a minute: " + ex.Message, 0);
            }
            timerMain.Start();

        }

        /// <summary>
        /// Builds a fresh ConfigManager only to read its settings, then copies them one by one onto
        /// the cm instance that the other managers were constructed with.
        /// </summary>
        void TimerManagerElapsed(object sender, ElapsedEventArgs a)
        {

            cm.logger.log("INFO", "TimerManagerElapsed:start", 0);

            timerConfigManager.Stop();

            // Fields not copied below, such as LICENSED, INSTALLATION_PATH and the logger, keep
            // their current values on cm.
            ConfigManager newcm = new ConfigManager();
            cm.DB_SQL_ENGINE = newcm.DB_SQL_ENGINE;
            cm.DB_CONNECTION_STRING = newcm.DB_CONNECTION_STRING;
            cm.OPERATION_MODE = newcm.OPERATION_MODE;
            cm.CSV_GENERATION_FOLDER = newcm.CSV_GENERATION_FOLDER;
            cm.DELETE_OLDER_THAN_DAYS = newcm.DELETE_OLDER_THAN_DAYS;
            cm.LOGGER_LEVEL = newcm.LOGGER_LEVEL;
            cm.CLIENT_TOKEN = newcm.CLIENT_TOKEN;
            cm.CLIENT_RESOURCES = newcm.CLIENT_RESOURCES;
            cm.MQ_AUTH_TYPE = newcm.MQ_AUTH_TYPE;
            cm.MQ_HOSTNAME = newcm.MQ_HOSTNAME;
            cm.MQ_VIRTUALHOST = newcm.MQ_VIRTUALHOST;
            cm.MQ_PORT = newcm.MQ_PORT;
            cm.MQ_USERNAME = newcm.MQ_USERNAME;
            cm.MQ_PASSWORD = newcm.MQ_PASSWORD;
            cm.MQ_EXCHANGE_NAME = newcm.MQ_EXCHANGE_NAME;
            cm.MQ_INTEGRATION_QUEUE_NAME = newcm.MQ_INTEGRATION_QUEUE_NAME;
            cm.MQ_SYNCAZURECLOUD_QUEUE_NAME = newcm.MQ_SYNCAZURECLOUD_QUEUE_NAME;
            cm.MQ_LOGPULLER_QUEUE_NAME = newcm.MQ_LOGPULLER_QUEUE_NAME;
            cm.MQ_INTEGRATION_ROUTING_KEY = newcm.MQ_INTEGRATION_ROUTING_KEY;
            cm.MQ_SYNCAZURECLOUD_ROUTING_KEY = newcm.MQ_SYNCAZURECLOUD_ROUTING_KEY;
            cm.MQ_LOGPULLER_ROUTING_KEY = newcm.MQ_LOGPULLER_ROUTING_KEY;
            cm.LICENSE = newcm.LICENSE;
            // A changed minute setting takes effect only when TimerDatabaseElapsed next recomputes
            // the main interval, not right away.
            cm.DELTA_TIMER_IN_MIN = newcm.DELTA_TIMER_IN_MIN;
            cm.API_VERSIONS = newcm.API_VERSIONS;
            cm.CONNECTIONS = newcm.CONNECTIONS;

            timerConfigManager.Start();

        }

        void TimerLogElapsed(object sender, ElapsedEventArgs e)
        {
            cm.logger.log("INFO", "Timer Log Elapsed", 0);
            // Cleanup runs once a day. deleteOlder is wrapped in a try, so a failure is logged and
            // the timer still restarts.
            timerLogs.Stop();

            try
            {
                cm.logger.deleteOlder();
                
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "When log timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }


            timerLogs.Start();
        }

        void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
        {

            cm.logger.log("INFO", "TimerLicensingElapsed:start", 0);
            
            timerLicensing.Stop();

            // The outcome is written into cm.LICENSED rather than returned. This handler does not
            // read it; OnStart does.
            lc.ValidateLicense();
            
            timerLicensing.Start();

        }

        protected override void OnStart(string[] args)
        {
            // Order matters: every manager below takes cm, LogPuller also takes the queue manager,
            // and the sync core takes all of them, so each must be built before the one that uses
            // it.
            cm = new ConfigManager();
            cm.logger.log("INFO", "OnStart Service loading the configuration", 0);
            cm.logger.log("INFO", "ConfigManager Singleton created", 0);
            lc = new Licensing(ref cm);
            cm.logger.log("INFO", "Licensing Singleton created", 0);
            // The license is checked once before any manager is built, so cm.LICENSED is ready
            // when it is read at the end of OnStart.
            lc.ValidateLicense();
            rbMQ = new RabbitManager(cm);
            cm.logger.log("INFO", "RabbitManager Singleton created", 0);
            dbm = new DatabaseManager(cm);
            cm.logger.log("INFO", "DatabaseManager Singleton created", 0);
            azm = new AzureManager(cm);
            cm.logger.log("INFO", "AzureManager Singleton created", 0);
            csvm = new CSVManager(cm);
            cm.logger.log("INFO", "CSVManager Singleton created", 0);
            lp = new LogPuller(cm, rbMQ);
            cm.logger.log("INFO", "logPuller Singleton created", 0);
            sAc = new Core.SyncAzureCloud(ref cm, ref rbMQ, ref azm, csvm, lp);
            cm.logger.log("INFO", "SyncAzureCloud Singleton created", 0);

            // 24 hours is 86,400,000 ms.
            timerLogs = new System.Timers.Timer(TimeSpan.FromHours(24).TotalMilliseconds);
            timerLogs.Elapsed += new ElapsedEventHandler(TimerLogElapsed);
            timerLogs.Start();

            //Timer to refresh ConfigManager each 3 hour
            timerConfigManager = new System.Timers.Timer(TimeSpan.FromMinutes(180).TotalMilliseconds);
            timerConfigManager.Elapsed += new ElapsedEventHandler(TimerManagerElapsed);
            timerConfigManager.Start();

            // 397 minutes is 23,820,000 ms.
            timerLicensing = new System.Timers.Timer(TimeSpan.FromMinutes(397).TotalMilliseconds);
            timerLicensing.Elapsed += new ElapsedEventHandler(TimerLicensingElapsed);
            timerLicensing.Start();

            // Unlike the fixed timers, the first interval comes from TimeExec, which aligns the
            // first pass with the configured minute. If TimeExec throws here, OnStart fails.
            timerMain = new System.Timers.Timer();
            timerMain.Interval = TimeExec();

            timerMain.Elapsed += new ElapsedEventHandler(TimerDatabaseElapsed);
            timerMain.Start();
            
            // This is called after all timers are running. The license result only changes which
            // message is logged; the timers start either way.
            sAc.ReaderSyncConfiguration();
            if (cm.LICENSED)
            {
                cm.logger.log("INFO", "Set new timer. Wait to Sync", 0);
            }
            else
            {
                cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licenses.example", 0);
            }
        }

        /// <summary>
        /// Returns milliseconds until minute DELTA_TIMER_IN_MIN, second 10, of the next hour.
        /// Example: value "15" at 10:40:00 gives 11:15:10, so 2,110,000 ms; at 10:05:00 it also
        /// gives 11:15:10, not 10:15:10. An empty setting gives an hour. A non-numeric value makes
        /// int.Parse throw, and a value outside 0-59 makes the DateTime constructor throw.
        /// </summary>
        private double TimeExec()
        {
            cm.logger.log("DEBUG", "start TimeExec", 0);

            DateTime insNowDT = DateTime.Now;
            DateTime insNextExecDT = DateTime.Now;
            if (!(cm.DELTA_TIMER_IN_MIN is null) && cm.DELTA_TIMER_IN_MIN != "")
            {
                // Seconds become 10 and milliseconds 0, then one hour is added, so the target
                // always falls in the next clock hour. With "0" at 10:59:59 this gives 11:00:10,
                // only 11 seconds ahead.
                insNextExecDT = new DateTime(insNextExecDT.Year, insNextExecDT.Month, insNextExecDT.Day, insNextExecDT.Hour, int.Parse(cm.DELTA_TIMER_IN_MIN), 10).AddHours(1);
            }
            else
            {
                // The fallback is exactly one hour from now, with no alignment to any minute.
                insNextExecDT = insNowDT.AddHours(1);
                cm.logger.log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is empty in .config file setup", 0);
            }
            double insMiliSecondDT = insNextExecDT.Subtract(insNowDT).TotalMilliseconds;

            cm.logger.log("INFO", "TimeExec: current datetime;" + insNowDT.ToString() + ". Next hour to sync: " + insNextExecDT.ToString(), 0);
            return insMiliSecondDT;
        }
        /// <summary>
        /// The timers stop before the queue connection is closed, so no tick due in between reaches
        /// a closed connection.
        /// </summary>
        protected override void OnStop()
        {
            timerMain.Stop();
            timerLogs.Stop();
            timerConfigManager.Stop();
            timerLicensing.Stop();

            rbMQ.CloseRabbitConnection();
            cm.logger.log("DEBUG", "Timer stopped", 0);
            cm.logger.log("INFO", "Service Stopped", 0);
        }
    }
}
