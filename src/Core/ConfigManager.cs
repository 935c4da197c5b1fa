// .NET Framework 4.7.2
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace SyncAzureCloud.Core
{
    /// <summary>
    /// Loads settings once, in the constructor, from three files under the application's base
    /// directory. It exposes them as public fields that other classes read directly, such as
    /// CSV_GENERATION_FOLDER, DB_SQL_ENGINE and the MQ_ names. The logger is built last, from the
    /// values just read.
    /// </summary>
    public class ConfigManager
    {
        //CONFIGURATION PATH ASIGNATION/////////////////////////////////////////////////////////////
        private string ConfigFile;
        /// <summary>
        /// Paths of the three sources: ConfigFile holds key = value settings read by ProcessLine,
        /// ConfigFileInternal holds client entries and per-key entries read by
        /// ProcessLineDictionary, and ConnAzureFile holds JSON parsed into CONNECTIONS.
        /// </summary>
        private string ConnAzureFile;
        private string ConfigFileInternal;
        public string INSTALLATION_PATH;
        public Logger logger; // Not assigned until the LOGGER_LEVEL attribute is read from the config file
        /// <summary>
        /// The constructor replaces this with the same file name on the current user's desktop.
        /// DefaultLog appends there while no logger exists.
        /// </summary>
        private string defaultLogFile = "SyncAzureCloudLog.txt";
        public string PRODUCT_NAME = "SyncAzureCloud";
        public string VERSION = "1.6.0";
        
        public ConfigManager()
        {
            defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + defaultLogFile;
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            ConfigFile = INSTALLATION_PATH + "\\syncazurecloud.config";
            ConnAzureFile = INSTALLATION_PATH + "\\azureconnection.config";
            ConfigFileInternal = INSTALLATION_PATH + "\\internal.config";
            // Order matters here. Both key = value files must be read before the Logger is
            // created, because its level and retention come from LOGGER_LEVEL and
            // DELETE_OLDER_THAN_DAYS. If a file is missing or unreadable, the problem goes to
            // DefaultLog and those fields stay null.
            OpenFile(ConfigFile, 1);
            OpenFile(ConfigFileInternal, 2);
            // This read is not wrapped like OpenFile. A missing file or malformed JSON makes the
            // constructor throw before any logger exists.
            GetAzureConnectionElements(ConnAzureFile);
            // The logs folder is passed with a trailing separator because Logger appends its file
            // names to it directly.
            logger = new Logger(INSTALLATION_PATH + "\\logs\\", DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
            logger.log("INFO", "ConfigManager initialized successfully");
        }

        //ATRIBUTES ASSIGNATION/////////////////////////////////////////////////////////////////////
        public bool LICENSED;
        public string DB_SQL_ENGINE;
        public string DB_CONNECTION_STRING;
        public string OPERATION_MODE;
        public string CSV_GENERATION_FOLDER;

        public string CLIENT_TOKEN;
        public string CLIENT_RESOURCES;

        public string MQ_AUTH_TYPE;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        /// <summary>
        /// These are defaults for the exchange, queues and routing keys. ProcessLine overwrites any
        /// of them that the config file sets, and the rest keep these values.
        /// </summary>
        public string MQ_EXCHANGE_NAME = "ZenrorioHUBExchange";
        public string MQ_INTEGRATION_QUEUE_NAME = "ZenrorioHUB_IntegrationQueue";
        public string MQ_SYNCAZURECLOUD_QUEUE_NAME = "ZenrorioHUB_SyncAzureCloudQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "ZenrorioHUB_LogPullerQueue";
        public string MQ_INTEGRATION_ROUTING_KEY= "ZenrorioHUB_Integration";
        public string MQ_SYNCAZURECLOUD_ROUTING_KEY= "ZenrorioHUB_SyncAzureCloud";
        public string MQ_LOGPULLER_ROUTING_KEY = "ZenrorioHUB_LogPuller";

        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss"; 
        /// <summary>
        /// These are kept as strings exactly as read. Logger parses DELETE_OLDER_THAN_DAYS with
        /// int.Parse only when deleting old files, and it compares LOGGER_LEVEL case-sensitively.
        /// </summary>
        public string DELETE_OLDER_THAN_DAYS;
        public string LOGGER_LEVEL;
        public string LICENSE;
        public string DELTA_TIMER_IN_MIN;
        /// <summary>
        /// This holds the untyped result of JsonConvert.DeserializeObject, so member access on it
        /// is resolved at run time.
        /// </summary>
        public dynamic CONNECTIONS;
        /// <summary>
        /// Filled from internal.config with every key other than CLIENT_TOKEN and CLIENT_RESOURCES.
        /// </summary>
        public Dictionary<string, string> API_VERSIONS = new Dictionary<string, string>();

        ///////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Open file, passing all the lines dicriminating by first character
        /// if the first character is '#', then the line is a comment and is ignored, else 
        /// it proceeds to menthod ProcessLine to assign the its attributes
        /// </summary>
        /// <param name="file"></param>
        /// <param name="procesLineMethod"></param>
        private void OpenFile(string file, int procesLineMethod)
        {
            // A line that can't be read, such as one without '=', is logged and skipped, and the
            // later lines are still read. The reader is closed whatever happens.
            try
            {
                string line;
                using (StreamReader conffile = new StreamReader(file))
                {
                    line = conffile.ReadLine();
                    while (line != null)
                    {
                        // Trimming here lets both line processors treat an indented '#' line as a
                        // comment and a whitespace-only line as empty.
                        line = line.Trim();

                        try
                        {
                            // Any other selector value reads the whole file but assigns nothing.
                            if (procesLineMethod == 1)
                            {
                                ProcessLine(line);
                            }else if (procesLineMethod== 2)
                            {
                                ProcessLineDictionary(line);
                            }
                        }
                        catch (Exception e)
                        {
                            // Only the constructor reads the files, before the logger exists.
                            DefaultLog("When opening configuration file: " + e.Message + " | " + e.StackTrace);
                        }
                        line = conffile.ReadLine();
                    }
                }
            }
            catch (Exception e)
            {
                // Opening failures, such as a missing file, land here and skip the whole file, so
                // every field it would have set keeps its default.
                string message = "When opening configuration file: " + e.Message + " | " + e.StackTrace;
                if (logger != null)
                {
                    logger.log("ERROR", message);
                }
                else
                {
                    DefaultLog(message);
                }
            }
        }

        private void ProcessLine(string line)
        {
            if (!line.Equals("") && !line.StartsWith("#"))
            {
                string field = null;
                string value = null;
                // The split is limited to two parts, so '=' inside the value survives. Example:
                // "DB_CONNECTION_STRING = Server=db;Uid=u" gives field "DB_CONNECTION_STRING" and
                // value "Server=db;Uid=u".
                String[] tokens = line.Split(new[] { '=' }, 2);
                field = tokens[0];
                // A non-comment line with no '=' gives a single token, and this index throws
                // IndexOutOfRangeException, which OpenFile logs before it reads on.
                value = tokens[1];
                field = field.Trim();
                value = value.Trim();

                // Matching is exact and case-sensitive. An unknown key is ignored, and a key given
                // twice keeps its last value. A line such as "LICENSE =" sets the field to an
                // empty string.
                switch (field)
                {
                    case "DB_SQL_ENGINE":
                        DB_SQL_ENGINE = value;
                        break;
                    case "DB_CONNECTION_STRING":
                        DB_CONNECTION_STRING = value;
                        break;
                    case "OPERATION_MODE":
                        OPERATION_MODE = value;
                        break;
                    case "CSV_GENERATION_FOLDER":
                        CSV_GENERATION_FOLDER = value;
                        break;
                    case "MQ_AUTH_TYPE":
                        MQ_AUTH_TYPE = value;
                        break;
                    case "MQ_USERNAME":
                        MQ_USERNAME = value;
                        break;
                    case "MQ_PASSWORD":
                        MQ_PASSWORD = value;
                        break;
                    case "MQ_VIRTUALHOST":
                        MQ_VIRTUALHOST = value;
                        break;
                    case "MQ_HOSTNAME":
                        MQ_HOSTNAME = value;
                        break;
                    case "MQ_PORT":
                        MQ_PORT = value;
                        break;
                    case "MQ_EXCHANGE_NAME":
                        MQ_EXCHANGE_NAME = value;
                        break;
                    case "MQ_INTEGRATION_QUEUE_NAME":
                        MQ_INTEGRATION_QUEUE_NAME = value;
                        break;    
                    case "MQ_SYNCAZURECLOUD_QUEUE_NAME":
                        MQ_SYNCAZURECLOUD_QUEUE_NAME = value;
                        break;
                    case "MQ_LOGPULLER_QUEUE_NAME":
                        MQ_LOGPULLER_QUEUE_NAME = value;
                        break;
                    case "MQ_INTEGRATION_ROUTING_KEY":
                        MQ_INTEGRATION_ROUTING_KEY = value;
                        break;
                    case "MQ_SYNCAZURECLOUD_ROUTING_KEY":
                        MQ_SYNCAZURECLOUD_ROUTING_KEY = value;
                        break;
                    case "MQ_LOGPULLER_ROUTING_KEY":
                        MQ_LOGPULLER_ROUTING_KEY = value;
                        break;
                    case "DELETE_OLDER_THAN_DAYS":
                        DELETE_OLDER_THAN_DAYS = value;
                        break;
                    case "LOGGER_LEVEL":
                        LOGGER_LEVEL = value;
                        break;
                    case "LICENSE":
                        LICENSE = value;
                        break;
                    case "DELTA_TIMER_IN_MIN":
                        DELTA_TIMER_IN_MIN = value;
                        break;
                }
            }
        }

        private void ProcessLineDictionary(string line)
        {
            if (!line.Equals("") && !line.StartsWith("#"))
            {
                string field = null;
                string value = null;
                String[] tokens = line.Split(new[] { '=' }, 2);
                field = tokens[0];
                // As in ProcessLine, a line without '=' throws here, and OpenFile logs it and
                // skips it.
                value = tokens[1];
                field = field.Trim();
                value = value.Trim();

                // This starts as true, so any key not matched below, whatever its name, is stored
                // as an API version entry.
                bool isApiVersion = true;
                switch (field)
                {
                    case "CLIENT_TOKEN":
                        CLIENT_TOKEN = value;
                        isApiVersion = false;
                        break;
                    case "CLIENT_RESOURCES":
                        CLIENT_RESOURCES = value;
                        isApiVersion = false;
                        break;
                }

                if (isApiVersion)
                {
                    // A repeated key overwrites, so the last occurrence wins, as in ProcessLine.
                    API_VERSIONS[field] = value;
                }
            }
        }

        private void GetAzureConnectionElements(string pathtext)

        {
            string fileJsonText = File.ReadAllText(pathtext);
            CONNECTIONS = JsonConvert.DeserializeObject(fileJsonText);
        }

        /// <summary>
        /// Returns only the first line of the file. An empty file gives null, and a file that
        /// cannot be opened gives an empty string after the error is logged. Because it logs
        /// through logger, it must be called after construction.
        /// </summary>
        public string OpenFileOneLine(string file)
        {
            string tokenOneLine = "";
            try
            {
                StreamReader fileOneLine = new StreamReader(file);
                tokenOneLine = fileOneLine.ReadLine();
                fileOneLine.Close();
            }
            catch (Exception e)
            {
                logger.log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
            }
            return tokenOneLine;
        }

        /// <summary>
        /// Log before the Log folder is available
        /// </summary>
        /// <param name="textToLog"></param>
        private void DefaultLog(string textToLog)
        {
            // The file is opened in append mode and closed on each call, so each early error adds
            // one timestamped [ERROR] line.
            using (StreamWriter writer = new StreamWriter(defaultLogFile, true))
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
            }
        }

        /// <summary>
        /// Carries the user's values from an existing config into a newer template and overwrites
        /// the template in place. The template's comments, order and set of keys are kept, and keys
        /// found only in the old file are dropped.
        /// </summary>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            // Read the config files
            String[] oldConfigLines = File.ReadAllLines(oldConfigFilePath);
            Dictionary<String, String> oldConfigProps = new Dictionary<String, String>();
           
            foreach (String line in oldConfigLines)
            {
                // Old lines are checked trimmed, so an indented "#" line is a comment; a line
                // without '=' throws at tokens[1], and a repeated key keeps its last value, as
                // the loader does.
                if (!line.Trim().Equals("") && !line.Trim().StartsWith("#"))
                {
                    string field = null;
                    string value = null;
                    String[] tokens = line.Split(new[] { '=' }, 2);
                    field = tokens[0];
                    value = tokens[1];
                    field = field.Trim();
                    value = value.Trim();
                    oldConfigProps[field] = value;
                }
            }

            // Read the new config file as a array of strings:
            String[] newConfigLines = File.ReadAllLines(newConfigFilePath);
            List<String> newContent = new List<String>();
            foreach (String line in newConfigLines)
            {
                // Every output line is the trimmed template line, so any indentation in the
                // template is lost.
                String trimmedLine = line.Trim();
                if (trimmedLine.Equals("") || trimmedLine.StartsWith("#"))
                {
                    // This is a comment or an empty line
                    newContent.Add(trimmedLine);
                }
                else
                {
                    // Find the property name
                    string field = trimmedLine.Split(new[] { '=' },2)[0];
                    field = field.Trim();
                    // Example: old "LOGGER_LEVEL=DEBUG" and template "  LOGGER_LEVEL=INFO" give
                    // "LOGGER_LEVEL = DEBUG", with the spacing normalised. A template key absent
                    // from the old file keeps its template line unchanged.
                    if (oldConfigProps.ContainsKey(field))
                    {
                        // If there is a value in the old file for this property, add a new line with this value
                        newContent.Add(field+" = "+oldConfigProps[field]);
                    }
                    else
                    {
                        // If there is not, add a new line with the value in the new file
                        newContent.Add(trimmedLine);
                    }
                        
                }
                
            }

            // Over write the new properties file with the new value
            File.WriteAllLines(newConfigFilePath, newContent);
        }
    }
}
