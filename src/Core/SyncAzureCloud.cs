using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyncAzureCloud.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace SyncAzureCloud.Core
{
    /// <summary>
    /// Runs the scheduled Azure synchronisation for Simple and Grouped resource elements and
    /// listens for manual run messages on the queue.
    /// </summary>
    internal class SyncAzureCloud
    {
        //new objects
        private ConfigManager cm = null;
        private RabbitManager rbMQ = null;
        private AzureManager azm = null;
        private CSVManager csvm = null;
        private LogPuller lp = null;

        /// <summary>
        /// Only references are stored; the ref modifiers have no further effect in this
        /// constructor.
        /// </summary>
        public SyncAzureCloud(ref ConfigManager cm, ref RabbitManager rbMQ, ref AzureManager azm, CSVManager csvm, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.azm = azm;
            this.csvm = csvm;
            this.lp = lp;
        }

        /// <summary>
        ///  This fuction execute de main fucntions to get active elemnets from EA database and
        ///  connectomg with Azure API
        /// </summary>
        /// <param name="dbm"> object database manager instance</param>
        public void GetElementsToSync(DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start GetElementsToSync");
            // Nothing is read or synced unless the licence flag is set; only an error is logged.
            if (cm.LICENSED) 
            { 
                IDbConnection conn = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
                cm.logger.log("DEBUG", "Database EA configured DEBUG");
                try
                {
                    // Simple elements run before grouped ones on one shared connection. The
                    // finally block closes it even when an exception occurs.
                    ExecuteInstancesToSync(conn, dbm, "Simple");
                    ExecuteInstancesToSync(conn, dbm, "Grouped");
                }
                finally
                {
                    dbm.CloseConnection(conn);
                    cm.logger.log("DEBUG", "ExecuteInstancesToSync: Closed database connection");
                }
            }
            else
            {
                cm.logger.log("ERROR", "This computer is not licensed Please get a valid license at https://licenses.vendor.example");
            }        
        }

        /// <summary>
        /// This function is in charge of waits for messages in the log puller queue with the action of execute the log puller module.
        /// </summary>
        public void ReaderSyncConfiguration()
        {
            // The handler is attached on every call, so calling this method twice makes each
            // message run twice.
            rbMQ.consumerSyncAzureCloud.Received += (model, msj) =>
            {
                cm.logger.log("INFO", "ReaderSyncConfiguration - Rabbit Received");
                var body = msj.Body.ToArray();
                string message = Encoding.UTF8.GetString(body);

                DateTime timeNow = DateTime.Now;
                DateTime currentTimestamp = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, 0, 0);
                string timestamp = currentTimestamp.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);

                try
                {
                    // The type is recognised by an exact substring of the raw JSON, with no space
                    // after the colon. Messages matching neither pattern are ignored.
                    if (message.Contains("\"MessageType\":" + (int)Message.Mode.GET_PARAMETERS_RESULT))
                    {
                        //this is a new configuration message - not used in this microservice
                        SyncConfiguration sCMsg = JsonConvert.DeserializeObject<SyncConfiguration>(message);
                        cm.logger.log("INFO", "ReaderSyncConfiguration - Stereotype: " + sCMsg.Stereotype + " and guid: " + sCMsg.Guid);
                    }
                    else if (message.Contains("\"MessageType\":" + (int)Message.Mode.GET_PARAMETERS_LOGPULLER))
                    {
                        //the message has  SyncParameters to Manual execution
                        SyncParameters sPMsg = JsonConvert.DeserializeObject<SyncParameters>(message);
                        lp.LogPullerModuleMain(sPMsg);
                    }
                }
                catch (JsonSerializationException eS)
                {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + eS);
                }
                catch (Exception ex)
                {
                    cm.logger.log("ERROR", "ReaderSyncConfiguration-Exception: " + ex);
                }
            };
            //we create a consumer to execute manually, this microservice does not have any log, so we are not going to create a manual log.
            rbMQ.readChannelSyncAzure.BasicConsume(queue: cm.MQ_SYNCAZURECLOUD_QUEUE_NAME,
                                     autoAck: true,
                                     consumer: rbMQ.consumerSyncAzureCloud);
        }
        /// <summary>
        /// This function execute  sql Query to  the attributes we need for all active azure elements
        /// and after that it Validates attributes' values
        /// </summary>
        /// <param name="connection"> object  IDbconnection is used for database configuration</param>
        /// <param name="dbm"> object Databasemanager instance for instance of the database manager </param>
        /// <param name="query">string containts the sql query</param>
        /// <returns>This methot returns a dictionary that conatins all the attributes for the sql request.</returns>
        private Dictionary<string, List<string>> GetMainConfigAttributes(IDbConnection connection, DatabaseManager dbm, string query)
        {
            cm.logger.log("DEBUG", "start GetMainConfigAttributes");
            IDataReader result = null;
            try
            {
                result = dbm.ExecuteQuery(connection, query);
                List<String> eaGuid = new List<String>();
                List<String> syncEvery = new List<String>();
                List<String> syncUnits = new List<String>();
                List<String> dataAfter = new List<string>();
                List<String> idnameList = new List<String>();
                List<String> lastRead = new List<String>();
                List<String> nameObj = new List<String>();
                Dictionary<string, List<string>> response = new Dictionary<string, List<string>>();
                bool atLeastOneElement = false;

                if (result != null)
                {
                    while (result.Read())
                    {
                        bool isInvalid = false;
                        bool readDataNull = false;
                        //Validate all values to get null attributes don't enter
                        //all attributes are need except for the last attribute last reaad at, that it can be null
                        //A null 'Read data only after' is left to the null check below; a bad one skips this element only
                        if (!result.IsDBNull(3) && !Regex.IsMatch(result.GetString(3), "^(2[0-3]|[01]?[0-9]):([0-5]?[0-9])$"))
                        {
                            cm.logger.log("ERROR", " 'Read data only': " + result.GetString(3) + "is not valid format");
                            continue;
                        }
                        for (int i = 0; i < result.FieldCount; i++)
                        {
                            if (result.IsDBNull(i))
                            {
                                // Column 4 is "Last read at", the only column allowed to be null.
                                // A null there is stored as "" and means the element was never
                                // read.
                                if (i != 4)
                                {
                                    isInvalid = true;
                                    cm.logger.log("ERROR", "There are null value in attibutes. Element Azure Resource: " + result.GetString(0));
                                    break;
                                }
                                else if (i == 4)
                                {
                                    readDataNull = true;
                                }
                            }
                        }
                        //Attributes for active elements
                        if (!isInvalid)
                        {
                            // Values are fetched by alias rather than by position, so these names
                            // must match the aliases in the SELECT.
                            string ea_guid = result.GetValue(result.GetOrdinal("ea_guid")).ToString();
                            string every = result.GetValue(result.GetOrdinal("every")).ToString();
                            string units = result.GetValue(result.GetOrdinal("units")).ToString();
                            string last = result.GetValue(result.GetOrdinal("last")).ToString();
                            string after = result.GetValue(result.GetOrdinal("after")).ToString();
                            string idname = result.GetValue(result.GetOrdinal("idName")).ToString();
                            string nameobj = result.GetValue(result.GetOrdinal("nameObj")).ToString();

                            eaGuid.Add(ea_guid);
                            syncEvery.Add(every);
                            syncUnits.Add(units);
                            dataAfter.Add(after);
                            idnameList.Add(idname);
                            nameObj.Add(nameobj);
                            if (readDataNull)
                            {
                                lastRead.Add("");
                            }
                            else
                            {
                                lastRead.Add(last);
                            }
                            atLeastOneElement = true;
                        }
                    }
                    //we update The dictionary with the attributes to return only there are elements in at least one
                    if (atLeastOneElement)
                    {
                        response.Add("eaGuid", eaGuid);
                        response.Add("syncEvery", syncEvery);
                        response.Add("syncUnits", syncUnits);
                        response.Add("dataAfter", dataAfter);
                        response.Add("idnameList", idnameList);
                        response.Add("lastRead", lastRead);
                        response.Add("nameObj", nameObj);
                    }
                    result.Close();
                    return response;
                }
                else
                {
                    result.Close();
                    return null;
                }
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "ExecuteInstancesToSync: Exception: " + e.StackTrace);
                result?.Close();
                return null;
            }
        }
        /// <summary>
        /// This function validate the values for the time of evalauation  that each element
        /// the last value of readdata only, last read at, next read at and the current timestamp
        /// </summary>
        /// <param name="dataAfter">list that contains all the values of read data only for all the elements</param>
        /// <param name="lastRead">list that contains all the values of last read</param>
        /// <param name="syncUnits">list that contains all the values of the units of syncronize every</param>
        /// <param name="syncEvery">list that contains all the values of syncronize every</param>
        /// <param name="cont">current position of the requested item in the lists</param>
        /// <returns></returns>
        private Dictionary<string, DateTime> GetTimeValuesValidator(List<string> dataAfter, List<string> lastRead, List<string> syncUnits, List<string> syncEvery, int cont)
        {
            cm.logger.log("DEBUG", "start GetTimeValuesValidator");
            //The basedataDatetime is the integer part of the read data only field
            DateTime dataAfterNow = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            // The hour and minute either side of ':' are read, so "06:30" and "6:30" give today at
            // 06:30. Only the Hour of this value is compared later.
            string[] hourMinute = dataAfter[cont].Split(':');
            dataAfterNow = dataAfterNow.AddHours(double.Parse(hourMinute[0]));
            dataAfterNow = dataAfterNow.AddMinutes(double.Parse(hourMinute[1]));
            //we create the dictionary 
            DateTime timeNow = DateTime.Now;
            // Truncated to the hour, e.g. 14:47 becomes 14:00. This is the value later written as
            // "Last read at", so all schedule arithmetic works on whole hours.
            DateTime currentTimestamp = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, 0, 0);
            Dictionary<string, DateTime> listresponse = new Dictionary<string, DateTime>();
            // When "Last read at" is empty this stays DateTime.MinValue. The caller then relies on
            // the empty-string test rather than on this value.
            DateTime tempTime = new DateTime();
            //When the values in last read are not null the temp time  is the Basedatetime that represents last read at plus the temp time plus the sync every with th
            if (lastRead[cont] != "")
            {
                // The stored text must match DEFAULT_TIMESTAMP_FORMAT, the same format
                // SetExecutionTime writes. Any other text makes ParseExact throw FormatException.
                tempTime = DateTime.ParseExact(lastRead[cont], cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                if (syncUnits[cont] == "Hours")
                {
                    // Example: last read 08:00 with every 6 Hours gives a due time of 14:00. With
                    // Days, every 2 adds 48 hours.
                    tempTime = tempTime.AddHours(Convert.ToDouble(syncEvery[cont]));
                }
                else if (syncUnits[cont] == "Days")
                {
                    tempTime = tempTime.AddDays(Convert.ToDouble(syncEvery[cont]));
                }
                else if (syncUnits[cont] == "Weeks")
                {
                    // A week is counted as exactly 7 days, so every 3 Weeks adds 21 days.
                    tempTime = tempTime.AddDays(Convert.ToDouble(syncEvery[cont]) * 7);
                }
                else if (syncUnits[cont] == "Months")
                {
                    // AddMonths takes an int, so a fractional value is rounded by Convert.ToInt32.
                    // AddMonths clamps the day to the length of the target month. Units other than
                    // these four leave the due time equal to the last read time.
                    tempTime = tempTime.AddMonths(Convert.ToInt32(syncEvery[cont]));
                }
            }
            listresponse.Add("readDataOnly", dataAfterNow);
            listresponse.Add("tempTime", tempTime);
            listresponse.Add("currentTimestamp", currentTimestamp);
            return listresponse;
        }
        /// <summary>
        /// this function make the respective  calls to get and see if there are any element to execute and sync   and 
        /// it is in charge of validate all conditions to create a new item
        /// </summary>
        /// <param name="connection"> object  IDbconnection is used for database configuration</param>
        /// <param name="dbm"> object Databasemanager instance for instance of the database manager </param>
        /// <param name="tipo"> string used in the type of the azure active element. simple or grouped</param>
        private void ExecuteInstancesToSync(IDbConnection connection, DatabaseManager dbm, string tipo)
        {
            try
            {
                cm.logger.log("DEBUG", "start ExecuteInstancesToSync with type; " + tipo);
                string typeSelection;
                if (tipo == "Simple")
                {
                    typeSelection = "Azure Simple Resource";
                }
                else
                {
                    typeSelection = "Azure Grouped Resource";
                }
                // ORDER BY on the identity name keeps elements with the same identity adjacent,
                // which is what the token reuse below depends on. Each tvN join requires the
                // property row to exist, so an element missing any of these properties is not
                // returned.
                string query = "SELECT o.ea_guid, tv2.Value as every, tv3.Value as units, tv4.Value as after, tv5.Value as last, tv6.Value as idName " +
                               ",o.name nameObj FROM t_object o,t_objectproperties tv1,t_objectproperties tv2,t_objectproperties " +
                               "tv3,t_objectproperties tv4,t_objectproperties tv5 ,t_objectproperties tv6 " +
                               "WHERE tv1.Object_ID = o.Object_ID AND tv2.Object_ID = o.Object_ID AND tv3.Object_ID = o.Object_ID " +
                               "AND tv4.Object_ID = o.Object_ID AND tv5.Object_ID = o.Object_ID AND tv6.Object_ID = o.Object_ID AND o.Stereotype = " +
                               "'" + typeSelection + "' AND tv1.Property = 'Is active' AND tv1.Value = 'True' AND tv2.Property = 'Synchronize " +
                               "every'AND tv3.Property = 'Synchronize units' AND tv4.Property = 'Read data only after' AND tv5.Property = 'Last read " +
                               "at' AND tv6.Property = 'Identity name' ORDER BY tv6.Value";
                string idname = "";
                string bearerToken = "";
                Stopwatch timeMeasure = new Stopwatch();

                Dictionary<string, List<string>> response = GetMainConfigAttributes(connection, dbm, query);

                if (response != null && response.Count > 0)
                {
                    //We create a list for all the attibutes 

                    List<String> eaGuid = response["eaGuid"];
                    List<String> syncEvery = response["syncEvery"];
                    List<String> syncUnits = response["syncUnits"];
                    List<String> dataAfter = response["dataAfter"];
                    List<String> lastRead = response["lastRead"];
                    List<String> idnameList = response["idnameList"];
                    List<string> nameObj = response["nameObj"];

                    cm.logger.log("INFO", "There are: " + eaGuid.Count.ToString() + ". active Azure " + tipo + " Resource elements ");

                    for (int i = 0; i < eaGuid.Count; i++)
                    {
                        cm.logger.log("DEBUG", " timeMeasure.Elapsed.TotalMinutes: " + timeMeasure.Elapsed.TotalMinutes);
                        cm.logger.log("DEBUG", " idname: " + idname);
                        cm.logger.log("DEBUG", " idnameList[cont]: " + idnameList[i]);

                        int tokenTime = 60;
                        //we need to get a token when is the firt element or a next element has a new different idname - suscription ID or 60 minutes has passed
                        if (idnameList[i] != idname || timeMeasure.Elapsed.TotalMinutes >= tokenTime)
                        {
                            idname = idnameList[i];
                            bearerToken = azm.GetAccessToken(idname);
                            if (!timeMeasure.IsRunning)
                            {
                                timeMeasure.Start();
                            }
                            else
                            {
                                timeMeasure.Reset();
                                timeMeasure.Start();
                            }
                        }

                        //we get the three dates we need to evaluate
                        Dictionary<string, DateTime> timeValues = GetTimeValuesValidator(dataAfter, lastRead, syncUnits, syncEvery, i);
                        DateTime readDataOnly = timeValues["readDataOnly"];
                        DateTime tempTime = timeValues["tempTime"];
                        DateTime currentTimestamp = timeValues["currentTimestamp"];

                        //we evaluate the time conditional with readDataOnly
                        if (((string.IsNullOrEmpty(lastRead[i]) && readDataOnly.Hour == currentTimestamp.Hour) || ((tempTime <= currentTimestamp)
                            && readDataOnly.Hour == currentTimestamp.Hour)))
                        {
                            //If everything is ok we call the method to sync the instance and when a elemnt was created the method set the execute date to true
                            if (bearerToken != null)
                            {
                                // SyncInstance rethrows on failure, so an exception here skips
                                // SetExecutionTime for this element only; it is logged and the
                                // remaining elements of this type still run.
                                try
                                {
                                    SyncInstance(eaGuid[i], dbm, bearerToken, tipo, idname);
                                    // The execution time is stored whatever SyncInstance returns.
                                    // Because the stored value is truncated to the hour, the next due
                                    // time lines up with hour boundaries.
                                    SetExecutionTime(eaGuid[i], currentTimestamp, dbm);
                                    cm.logger.log("INFO", "ExecuteInstancesToSync. Azure " + tipo + " Resource element with name: " + nameObj[i] + " and guid: " + eaGuid[i] + "was synced");
                                }
                                catch (Exception e)
                                {
                                    cm.logger.log("ERROR", "ExecuteInstancesToSync. Azure " + tipo + " Resource element with name: " + nameObj[i] + " and guid: " + eaGuid[i] + " was not synced: " + e);
                                }
                            }
                            else
                            {
                                cm.logger.log("INFO", "ExecuteInstancesToSync. Azure " + tipo + " Resource element with name: " + nameObj[i] + " and guid: " + eaGuid[i] + " does not have a valid Identity name or azureconnection.config does not have a valid azure data connection");
                            }                           
                        }
                        else
                        {
                            cm.logger.log("DEBUG", "TimeValidator: there are not elements with read data only or valid syncronize values for " +
                                                                           $"element with Guid: {eaGuid[i]}. Waiting for valid items. read data only: {readDataOnly}" +
                                                                           $" / Time now: {currentTimestamp} / Temp time: {tempTime}");
                        }
                    }
                }
                else
                {
                    cm.logger.log("INFO", "There are not Azure " + tipo + " Resource elements. Waiting for active elements");
                }
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "ExecuteInstancesToSync: Exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// this function is the main function to create a new item parase the json to elemnt the json path
        /// is configured in the query to create the element, this function has two types of the data it can
        /// use grouped autoelements or simple elements
        /// </summary>
        /// <param name="guid">guid of the item active </param>
        /// <param name="dbm">object Databasemanager instance for instance of the database manager </param>
        /// <param name="bearerToken">public key response from azure to validate</param>
        /// <param name="tipo">string used in the type of the azure active element. simple or grouped</param>
        /// <param name="idName">identity name is the user and the scope guid is the comple name with the scope</param>
        /// <returns>boolean to know if was executed the creation process succeffuly</returns>
        private bool SyncInstance(string guid, DatabaseManager dbm, string bearerToken, string tipo, string idName)
        {
            cm.logger.log("DEBUG", "start SyncInstance");
            IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
            // We Get all the element attibutes to evaluate
            try
            {
                Dictionary<string, string> mainAttributes = GetMainItemAttributes(connection, guid, dbm, tipo);
                string[][] attributeParams = GetAttributesRules(connection, guid, dbm);
                string[][] tagValueParams = GetTagValuesRules(connection, guid, dbm);
                bool validateSuccessfully = true;
                List<string> usedFolderLevels = new List<string>();
                // The database is closed before the Azure calls start, so the connection is not
                // held during long API traffic. The finally block calls CloseConnection again.
                dbm.CloseConnection(connection);
                cm.logger.log("DEBUG", "SyncInstance: Closed database connection");
                if (mainAttributes != null && attributeParams != null && tagValueParams != null)
                {
                    List<string> subscriptionIdList = azm.GetSubscriptionsIdList(bearerToken, "subscriptionId", idName);
                    //we buils a validation to check there are not the same values in the hierarchical folder and to check there is at least one main package
                    //select primary key, names for the params and packagemain.
                    foreach (string[] attribute in attributeParams)
                    {
                        // Column 4 is the folder level. "0" means the attribute defines no folder,
                        // because GetAttributesRules turns empty values into "0". Levels become
                        // keys in tempUrl, whose Add throws on a duplicate, so a level may appear
                        // only once across attributes and tags together.
                        if (usedFolderLevels.Contains(attribute[4]))
                        {
                            validateSuccessfully = false;
                            cm.logger.log("ERROR", "SyncInstance: hierarchical folder at level can't have repeated values: " + attribute[4] + " in Azure element with guid: " + mainAttributes["ea_guid"] + " and stereotype " + mainAttributes["stereotype"]);
                            break;
                        }
                        if (attribute[4] != "0" && attribute[4] != null && attribute[4] != "")
                        {
                            usedFolderLevels.Add(attribute[4]);
                        }
                    }

                    foreach (string[] tagValue in tagValueParams)
                    {
                        // Column 8 is the tag's folder level and shares the same set of used
                        // levels as the attributes above.
                        if (usedFolderLevels.Contains(tagValue[8]))
                        {
                            validateSuccessfully = false;
                            cm.logger.log("ERROR", "SyncInstance: \"hierarchical folder at level\" can't have repeated values: " + tagValue[8] + " in Azure element with guid: " + mainAttributes["ea_guid"] + " and stereotype " + mainAttributes["stereotype"]);
                            break;
                        }
                        if (tagValue[8] != "0" && tagValue[8] != null && tagValue[8] != "")
                        {
                            usedFolderLevels.Add(tagValue[8]);
                        }
                    }
                    // The main package check runs once, with or without tag rules.
                    if (string.IsNullOrEmpty(mainAttributes["main_package"]))
                    {
                        validateSuccessfully = false;
                        cm.logger.log("ERROR", "SyncInstance: \"Main package\" is empty, please select a package for Azure element with guid: " + mainAttributes["ea_guid"] + " and stereotype " + mainAttributes["stereotype"]);
                    }

                    if (validateSuccessfully)
                    {
                        cm.logger.log("INFO", "SyncInstance: Creating elements for: " + mainAttributes["stereotype"] + ",with guid: " + mainAttributes["ea_guid"]);
                        if (tipo == "Simple")
                        {
                            validateSuccessfully = CreateSimpleElements(attributeParams, tagValueParams, subscriptionIdList, mainAttributes, bearerToken);
                        }
                        else if (tipo == "Grouped")
                        {
                            validateSuccessfully = CreateGroupedElements(attributeParams, tagValueParams, subscriptionIdList, mainAttributes, bearerToken);
                        }
                    }
                    else
                    {
                        cm.logger.log("ERROR", "SyncInstance: Can't create an element until Azure Sync element with guid:" + mainAttributes["ea_guid"] + "  and stereotype" + mainAttributes["stereotype"] + "is well configured");
                    }
                    return validateSuccessfully;
                }
                cm.logger.log("ERROR", "SyncInstance: parameters null");
                return false;
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "SyncInstance-Exception: " + ex);
                // The caller receives the original exception.
                throw;
            }
            finally
            {
                dbm.CloseConnection(connection);
                cm.logger.log("DEBUG", "SyncInstance: Closed database connection");
            }
        }
        /// <summary>
        /// This function saves the last time an active element was executed 
        /// </summary>
        /// <param name="ea_guid">guid of the item active </param>
        /// <param name="executeDate">current timestamp that the element was executed</param>
        /// <param name="dbm">object Databasemanager instance for instance of the database manager </param>
        private void SetExecutionTime(string ea_guid, DateTime executeDate, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start SetExecutionTime");
            string executeDateStr = executeDate.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
            IDbConnection connection = dbm.GetDatabaseConnection(cm.DB_CONNECTION_STRING);
            try
            {
                string query = "UPDATE t_objectproperties SET Value = @value WHERE Property = 'Last read at' AND " +
                               "Object_ID = (SELECT Object_ID FROM t_object WHERE ea_guid = @guid)";
                Dictionary<string, object> parameters = new Dictionary<string, object>
                {
                    { "@value", executeDateStr },
                    { "@guid", ea_guid }
                };
                dbm.ExecuteNonQueryWithParams(connection, query, parameters);
                cm.logger.log("INFO", "SetExecutionTime set new Last read at: " + executeDate.ToString() + " to element:" + ea_guid);
            }
            finally
            {
                dbm.CloseConnection(connection);
                cm.logger.log("DEBUG", "SetExecutionTime: Closed database connection");
            }
        }
        /// <summary>
        /// Keeps only the characters that can appear in an element guid, so the value can be placed in a query
        /// </summary>
        /// <param name="guid">guid of the item active </param>
        /// <returns>the guid without any other character</returns>
        private static string SanitizeGuid(string guid)
        {
            // Only digits, ASCII letters, braces and hyphens are kept, so a quote cannot end the
            // SQL literal this value is placed into. For example, "{AB-12}'x" becomes "{AB-12}x",
            // and null becomes "".
            return guid == null ? "" : Regex.Replace(guid, "[^0-9A-Za-z{}-]", "");
        }
        /// <summary>
        /// this function execute the workflow to save all the main parameters that we need to evaluate in the active azure element
        /// </summary>
        /// <param name="con">object  IDbconnection is used for database configuration</param>
        /// <param name="ea_guid">guid of the item active </param>
        /// <param name="dbm">object Databasemanager instance for instance of the database manager </param>
        /// <param name="tipo">string used in the type of the azure active element. simple or grouped</param>
        /// <returns></returns>
        private Dictionary<string, string> GetMainItemAttributes(IDbConnection con, string ea_guid, DatabaseManager dbm, string tipo)
        {
            cm.logger.log("DEBUG", "start GetMainItemAttributes");
            string query = "";
            List<string> mainAttributesParams = new List<string>();

            if (tipo == "Simple")
            {
                query = "SELECT o.ea_guid, tv2.Value as every, tv3.Value as units, tv4.Value as last, tv5.Value as after, tv6.Value as PackMain, tv7" +
                        ".Value as obj_type, tv8.Value as stereotype, tv9.Value as syncTimeTag,tv10.Value as Azu_Resour, tv11.Value as id_Name " +
                        "FROM t_object o,t_objectproperties tv1,t_objectproperties tv2,t_objectproperties " +
                        "tv3,t_objectproperties tv4, t_objectproperties tv5,t_objectproperties tv6, t_objectproperties tv7, t_objectproperties tv8, " +
                        " t_objectproperties tv9, t_objectproperties tv10,t_objectproperties tv11 WHERE " +
                        "tv1.Object_ID = o.Object_ID AND tv2.Object_ID = o.Object_ID AND tv3.Object_ID = o.Object_ID AND tv4.Object_ID = o.Object_ID" +
                        " AND tv5.Object_ID = o.Object_ID AND tv6.Object_ID = o.Object_ID AND tv7.Object_ID = o.Object_ID AND tv8.Object_ID = o.Object_ID" +
                        " AND tv9.Object_ID = o.Object_ID  AND tv10.Object_ID = o.Object_ID AND tv11.Object_ID = o.Object_ID AND o.ea_guid = '" + SanitizeGuid(ea_guid) + "' AND o.Stereotype = " +
                        "'Azure Simple Resource' AND tv1.Property = 'Is active' AND tv1.Value = 'True' AND tv2.Property = 'Synchronize " +
                        "every'AND tv3.Property = 'Synchronize units' AND tv4.Property = 'Last read at' AND tv5.Property = 'Read data only after'" +
                        " AND tv6.Property = 'Main package' AND tv7.Property = 'Object Type' AND tv8.Property = 'Stereotype' AND tv9.Property = 'Sync timestamp tag' " +
                        "AND tv10.Property = 'Azure simple Resource' AND tv11.Property = 'Identity name'";
                // The order of these names must match the SELECT column order, because column i is
                // stored under name i.
                mainAttributesParams = new List<String>() { "ea_guid", "sync_every", "sync_units", "last_read", "read_data_after", "main_package", "object_type",
                                                "stereotype","sync_timestamp","azure_simple_resource","id_name"};
            }
            else if (tipo == "Grouped")
            {
                query = "SELECT o.ea_guid, tv2.Value as every, tv3.Value as units, tv4.Value as last, tv5.Value as after, tv6.Value as PackMain, tv7.Value " +
                        "as obj_type, tv8.Value as stereotype, tv9.Value as syncTimeTag, tv10.Value as Azu_group_Resour, tv11.Value as Azu_nest_path, " +
                        "tv12.Value as Azu_nest_attrib, tv13.Value as id_Name, tv14.Value as request_struct FROM t_object o," +
                        "t_objectproperties tv1,t_objectproperties tv2,t_objectproperties " +
                        "tv3,t_objectproperties tv4, t_objectproperties tv5,t_objectproperties tv6, t_objectproperties tv7, t_objectproperties " +
                        "tv8,  t_objectproperties tv9, t_objectproperties tv10,t_objectproperties tv11, t_objectproperties tv12, t_objectproperties tv13, " +
                        "t_objectproperties tv14 WHERE tv1.Object_ID = o.Object_ID AND tv2.Object_ID = o.Object_ID AND tv3.Object_ID = o.Object_ID " +
                        "AND tv4.Object_ID = o.Object_ID AND tv5.Object_ID = o.Object_ID AND tv6.Object_ID = o.Object_ID AND tv7.Object_ID = o.Object_ID " +
                        "AND tv8.Object_ID = o.Object_ID  AND tv9.Object_ID = o.Object_ID AND tv10.Object_ID = o.Object_ID AND tv11.Object_ID = o.Object_ID " +
                        "AND tv12.Object_ID = o.Object_ID AND tv13.Object_ID = o.Object_ID AND tv14.Object_ID = o.Object_ID AND o.ea_guid = '" + SanitizeGuid(ea_guid) + "' AND o.Stereotype = " +
                        "'Azure Grouped Resource' AND tv1.Property = 'Is active' AND tv1.Value = 'True' AND tv2.Property = 'Synchronize " +
                        "every'AND tv3.Property = 'Synchronize units' AND tv4.Property = 'Last read at' AND tv5.Property = 'Read data only after'" +
                        " AND tv6.Property = 'Main package' AND tv7.Property = 'Object Type' AND tv8.Property = " +
                        "'Stereotype' AND tv9.Property = 'Sync timestamp tag' AND tv10.Property = 'Azure grouped Resource' AND tv11.Property = " +
                        "'Azure nested attribute JSON path' AND tv12.Property = 'Azure nested List' AND tv13.Property = 'Identity name' AND " +
                        "tv14.Property = 'Azure request structure'";
                // Same rule: 14 names for the 14 selected columns, in the same order.
                mainAttributesParams = new List<String>() { "ea_guid", "sync_every", "sync_units", "last_read", "read_data_after", "main_package", "object_type",
                                                "stereotype","sync_timestamp","azure_grouped_resource","azure_nested_JSONPath","azure_nested_list",
                                                "id_name", "request_struct"};
            }

            IDataReader result = dbm.ExecuteQuery(con, query);
            Dictionary<string, string> mainAttributes = new Dictionary<string, string>();

            if (result != null)
            {
                while (result.Read())
                {
                    for (int i = 0; i < result.FieldCount; i++)
                    {
                        if (result.IsDBNull(i))
                        {
                            // A null column is kept as a null value so that callers can test for
                            // it. If more than one row were returned, Add would throw on the
                            // repeated key.
                            mainAttributes.Add(mainAttributesParams[i], null);
                        }
                        else
                        {
                            mainAttributes.Add(mainAttributesParams[i], result.GetString(i));
                        }
                    }
                }
            }
            result.Close();
            cm.logger.log("DEBUG", "GetMainItemAttributes: close datareader");
            return mainAttributes;
        }

        /// <summary>
        /// this function gets all the attribute rules (JSON values connected to attributes) of the active azure element
        /// </summary>
        /// <param name="con">object  IDbconnection is used for database configuration</param>
        /// <param name="ea_guid">guid of the item active </param>
        /// <param name="dbm">object Databasemanager instance for instance of the database manager </param>
        /// <returns>two dimensions array with the values of each attribute rule</returns>
        private string[][] GetAttributesRules(IDbConnection con, string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "Star GetAttributesRules");
            // Callers read these columns by position: 3 JSON path, 4 folder level, 5 prefix, 6
            // suffix, 7 element attribute, 8 primary-key flag, 9 name, 10 currency symbol, 11 list
            // separator.
            string query = "SELECT tvc02.Value as Data_type, tvc03.Value as Date_format, " +
                            "tvc04.Value as deci_separ, tvc05.Value as json_path, " +
                            "tva01.Value as folder_level, tva02.Value as Prefix, tva03.Value as Suffix, " +
                            "tva04.Value as ele_atrib,tva05.Value as IsPrimKey, oc.Name as name, tvc06.Value as currency_symb, tvc07.Value as listSeparator " +
                            "FROM t_object as op,    t_object as oc,    t_object as oa,    t_connector as c, " +
                            " t_objectproperties as tvc02, t_objectproperties as " +
                            "tvc03, t_objectproperties as tvc04, t_objectproperties as tvc05, t_objectproperties as tvc06, t_objectproperties as tvc07, " +
                            "t_objectproperties as tva01, t_objectproperties as tva02, t_objectproperties as tva03, t_objectproperties as tva04, " +
                            "t_objectproperties as tva05 WHERE  op.ea_guid = '" + SanitizeGuid(ea_guid) + "' AND op.Object_ID = oc.ParentID AND op.Object_ID = " +
                            "oa.ParentID AND ((c.Start_Object_ID = oc.Object_ID AND c.End_Object_ID = oa.Object_ID) OR (c.Start_Object_ID = oa.Object_ID " +
                            " AND c.End_Object_ID = oc.Object_ID)) AND oc.Stereotype = 'JSON value' AND oa.Stereotype = 'Attribute' AND " +
                            "tvc02.Object_ID = oc.Object_ID AND tvc03.Object_ID = oc.Object_ID AND tvc04.Object_ID = oc.Object_ID AND " +
                            "tvc05.Object_ID = oc.Object_ID AND tvc06.Object_ID = oc.Object_ID AND tvc07.Object_ID = oc.Object_ID AND tva01.Object_ID = " +
                            "oa.Object_ID AND tva02.Object_ID = oa.Object_ID AND tva03.Object_ID = oa.Object_ID AND  tva04.Object_ID = " +
                            "oa.Object_ID AND tva05.Object_ID = oa.Object_ID AND tvc02.Property = 'Data type' AND tvc03.Property = 'Date" +
                            " format' AND tvc04.Property = 'Decimal separator' " +
                            "AND tvc05.Property = 'JSON Path' AND tvc06.Property = 'Currency symbol'AND tvc07.Property = 'List separator' AND tva01.Property = 'Defines hierarchical folder at level' AND tva02.Property = " +
                            "'Prefix' AND tva03.Property = 'Suffix' AND tva04.Property = 'Element attribute' AND tva05.Property = 'Is primary key'";
            int cont = 0;
            int i = 0;

            // The query runs once only to count rows so the array can be sized, then runs again to
            // fill it. Rows added or removed between the two runs would leave the sizes out of
            // step.
            IDataReader result = dbm.ExecuteQuery(con, query);

            if (result != null)
            {
                while (result.Read())
                {
                    i++;
                }
            }

            string[][] paramsArray = new string[i][];
            result.Close();
            List<String> subparams = new List<String>();
            IDataReader resultII = dbm.ExecuteQuery(con, query);

            if (resultII != null)
            {
                while (resultII.Read())
                {
                    for (int cont2 = 0; cont2 < resultII.FieldCount; cont2++)
                    {
                        if (resultII.IsDBNull(cont2) || resultII.GetString(cont2) == "")
                        {
                            // An empty folder level becomes "0" so that the int.Parse in
                            // CreateAttributes always gets a number. Other empty columns become
                            // null.
                            if (cont2 == 4)
                            {
                                subparams.Add("0");
                            }
                            else
                            {
                                subparams.Add(null);
                            }
                        }
                        else
                        {
                            subparams.Add(resultII.GetString(cont2));
                        }
                        // A row is complete after its last column. The list is copied with ToArray
                        // before Clear, so the stored row is not emptied.
                        if (cont2 == resultII.FieldCount - 1)
                        {
                            paramsArray[cont] = subparams.ToArray();
                            subparams.Clear();
                            cont++;
                        }                        
                    }
                }
            }
            resultII.Close();
            cm.logger.log("DEBUG", "GetAttributesRules: close datareader");
            return paramsArray;
        }

        /// <summary>
        /// Methond to get all the tag values rules from a element with a specific guid
        /// </summary>
        /// <param name="con"> IDb connection object</param>
        /// <param name="ea_guid">string ea guid for the query</param>
        /// <param name="dbm">object instance of Database manager</param>
        /// <returns>two dimensions array[containing all params: data type, date format, decimal sep, json path, tag value]</returns>
        private string[][] GetTagValuesRules(IDbConnection con, string ea_guid, DatabaseManager dbm)
        {
            cm.logger.log("DEBUG", "start GetTagValuesRules");
            // Callers read these columns by position: 0 data type, 1 date format, 2 decimal
            // separator, 3 JSON path, 4 prefix, 5 suffix, 6 output date format, 7 output decimal
            // separator, 8 folder level, 9 primary-key flag, 10 store in notes, 11 tag name, 12
            // JSON value name, 13 currency symbol, 14 list separator.
            string query = "SELECT tvc02.Value as Data_type, tvc03.Value as Date_format, tvc04.Value " +
                            "as Decimal_sep, tvc05.Value as json_path, tvt01.Value as Prefix, " +
                            "tvt02.Value as Suffix, tvt03.Value as date_format,tvt04.Value as Decimal_Sep, tvt05.Value as folder_level, tvt06.Value as primary_Key, " +
                            "tvt07.Value as store_notes, oa.Name as name, oc.Name as Name_col, tvc06.Value as currency_symb ,tvc07.Value as listSeparator " +
                            "FROM t_object as op, " +
                            "t_object as oc, t_object as oa, t_connector as c, t_objectproperties " +
                            "as tvc02, t_objectproperties as tvc03, t_objectproperties as tvc04, " +
                            "t_objectproperties as tvc05, " +
                            "t_objectproperties as tvc06, t_objectproperties as tvt01, t_objectproperties as tvt02, " +
                            "t_objectproperties as tvt03, t_objectproperties as tvt04, t_objectproperties as tvt05, t_objectproperties as " +
                            "tvt06, t_objectproperties as tvt07,t_objectproperties as tvc07 " +
                            "WHERE " +
                            "op.ea_guid = '" + SanitizeGuid(ea_guid) +
                            "' AND op.Object_ID = oc.ParentID AND op.Object_ID = oa.ParentID AND((c.Start_Object_ID = oc.Object_ID AND c.End_Object_ID =" +
                            " oa.Object_ID) OR(c.Start_Object_ID = oa.Object_ID AND c.End_Object_ID = oc.Object_ID)) AND oc.Stereotype = 'JSON value' AND " +
                            "oa.Stereotype = 'Tag Value'  AND tvc02.Object_ID = oc.Object_ID AND tvc03.Object_ID = oc.Object_ID " +
                            "AND tvc04.Object_ID = oc.Object_ID " +
                            "AND tvc05.Object_ID = oc.Object_ID  AND tvc06.Object_ID = oc.Object_ID AND tvc07.Object_ID = oc.Object_ID AND tvt01.Object_ID " +
                            "= oa.Object_ID AND tvt02.Object_ID = oa.Object_ID AND tvt03.Object_ID = oa.Object_ID " +
                            "AND tvt04.Object_ID = oa.Object_ID AND tvt05.Object_ID = oa.Object_ID AND tvt06.Object_ID = oa.Object_ID AND tvt07.Object_ID = oa.Object_ID " +
                            "AND tvc02.Property = 'Data type' AND tvc03.Property = 'Date format' " +
                            "AND tvc04.Property = 'Decimal separator' AND tvc05.Property = 'JSON Path' AND " +
                            "tvc06.Property = 'Currency symbol' AND tvc07.Property = 'List separator' AND tvt01.Property = 'Prefix' AND tvt02.Property = 'Suffix' AND tvt03.Property = 'Date format' " +
                            "AND tvt04.Property = 'Decimal separator' AND tvt05.Property = 'Defines hierarchical folder at level' AND tvt06.Property = 'Is primary key' AND tvt07.Property = 'Store in notes'";
            int cont = 0;
            int i = 0;

            IDataReader result = dbm.ExecuteQuery(con, query);

            if (result != null)
            {
                while (result.Read())
                {
                    i++;
                }
            }

            string[][] paramsArray = new string[i][];
            result.Close();
            List<String> subparams = new List<String>();
            IDataReader resultII = dbm.ExecuteQuery(con, query);

            if (resultII != null)
            {
                while (resultII.Read())
                {
                    for (int cont2 = 0; cont2 < resultII.FieldCount; cont2++)
                    {
                        // For tags a single "-" counts as empty, like null or "".
                        if (resultII.IsDBNull(cont2) || resultII.GetString(cont2) == "" || resultII.GetString(cont2) == "-")
                        {
                            // An empty folder level becomes "0" so that the int.Parse in
                            // CreateTags always gets a number.
                            if (cont2 == 8)
                            {
                                subparams.Add("0");
                            }
                            else
                            {
                                subparams.Add(null);
                            }
                        }
                        else
                        {
                            subparams.Add(resultII.GetString(cont2));
                        }
                        if (cont2 == resultII.FieldCount - 1)
                        {
                            paramsArray[cont] = subparams.ToArray();
                            subparams.Clear();
                            cont++;
                        }
                    }
                }
            }

            resultII.Close();
            cm.logger.log("DEBUG", "GetTagValuesRules: close datareader");

            return paramsArray;
        }
        /// <summary>
        /// Method to get an resource response with simple rhythm
        /// </summary>
        /// <param name="attributesList"> dictionary string that contents the element attrbiutes values</param>
        /// <param name="bearerToken"> public key from azure api</param>
        /// <param name="subscriptionId"> current subscription Id in the cicle</param>
        /// <returns>azure response in string object</returns>
        private string GetAzureSimpleResponse(Dictionary<string, string> attributesList, string bearerToken, string subscriptionId)
        {
            cm.logger.log("DEBUG", "start GetAzureSimpleResponse");
            try
            {  
                if (!string.IsNullOrEmpty(attributesList["azure_simple_resource"]) && !string.IsNullOrEmpty(attributesList["id_name"]))
                {
                    string resourceType = attributesList["azure_simple_resource"];
                    return azm.GetSimpleResourcesResponse(resourceType, bearerToken, subscriptionId);
                }
                else
                {
                    cm.logger.log("ERROR", "GetAzureSimpleResponse: There are not valid data for Azure Simple Resources or/and Identity name");
                    return null;
                }
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "GetAzureSimpleResponse exception: " + ex);
                throw ex;
            }

        }
        /// <summary>
        /// Method to get a response from Azure Api
        /// </summary>
        /// <param name="attributesList">dictonary string values that contains the element attrbiutes values</param>
        /// <param name="bearerToken">Azure public key</param>
        /// <param name="subscriptionId">subscription Id from list</param>
        /// <param name="resourceGroupName">resource group from list</param>
        /// <param name="nestedResourceName">nested resource from list</param>
        /// <returns></returns>
        private string GetAzureGroupedResponse(Dictionary<string, string> attributesList, string bearerToken, string subscriptionId,
            string resourceGroupName, string nestedResourceName)
        {
            cm.logger.log("DEBUG", "start GetAzureGroupedResponse");
            try
            {
                if (attributesList["azure_grouped_resource"] != null || attributesList["azure_grouped_resource"] != "" ||
                    attributesList["id_name"] != null || attributesList["id_name"] != "" ||
                    attributesList["azure_nested_list"] != null || attributesList["azure_nested_JSONPath"] != null || attributesList["request_struct"] != null)
                {
                    // A resource type of "-" is passed on as an empty string.
                    string resourceType = attributesList["azure_grouped_resource"] != "-" ? attributesList["azure_grouped_resource"] : "";
                    string nestedList = attributesList["azure_nested_list"];
                    string requestStruct = attributesList["request_struct"];
                    return azm.GetGroupedResourcesResponse(bearerToken, subscriptionId, resourceGroupName, resourceType, nestedList,
                            nestedResourceName, requestStruct);
                }
                else
                {
                    cm.logger.log("ERROR", "GetAzureGroupedResponse: There are not valid data for Azure Grouped Resources, azure nested Attribute JSON path, azure nested list or/and  Identity name");
                    return null;
                }
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "GetAzureGroupedResponse exception: " + ex);
                throw ex;
            }
        }
        /// <summary>
        /// Method to navigate thought the json
        /// </summary>
        /// <param name="resource"> object with all the result information from azure</param>
        /// <param name="path"> second string contentes the element attribute json path</param>
        /// <returns></returns>
        private string SelectJsonNodeValue(dynamic resource, string path)
        {
            cm.logger.log("DEBUG", "Start SelectJsonNodeValue");
            string attribute = null;
            try
            {
                // The configured path is relative to the root, e.g. "properties.name" becomes
                // "$.properties.name". Objects are returned as indented JSON text and scalars as
                // their text. Arrays and missing paths give null.
                dynamic jsonSelection = resource.SelectToken("$." + path);
                if (jsonSelection is JObject)
                {
                    attribute = ((JObject)jsonSelection).ToString();
                }
                else if (jsonSelection is JValue)
                {
                    attribute = jsonSelection.ToString();
                }
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "SelectJsonNodeValue-Exception: " + ex);
            }
            return attribute;
        }
        /// <summary>
        /// Method to execute the workfolow to valite all the attributes rules for a specific element
        /// </summary>
        /// <param name="elemento"> specific element Model.Element</param>
        /// <param name="mainAttributes">dictonary string values</param>
        /// <param name="attributeParams">array string values that contains all the attributes that are needed from the model attributes table</param>
        /// <param name="resource">dynamic object that contains the azure api response</param>
        /// <param name="tempUrl">dictionary string values that contains all the attributes values from azure </param>
        /// <returns>a tuple to return the element and the dictionary</returns>
        private ValueTuple<Element, Dictionary<string, string>> CreateAttributes(Element elemento, Dictionary<string, string> mainAttributes, string[][] attributeParams, dynamic resource, Dictionary<string, string> tempUrl)
        {
            for (int x3 = 0; x3 < attributeParams.Length; x3++)
            {
                string aJsonPath = attributeParams[x3][3];
                string aFolderLevel = attributeParams[x3][4];
                string aPrefix = attributeParams[x3][5];
                string aSuffix = attributeParams[x3][6];
                string aElementAttribute = attributeParams[x3][7];
                string aIsPrimary = attributeParams[x3][8];
                string aName = attributeParams[x3][9];
                string aCurrency = attributeParams[x3][10];
                string aListSeparator = attributeParams[x3][11];

                string localVal = null;
                if (aJsonPath != null)
                {
                    try
                    {
                        //gets the complete json response or in case there is nested objecs to parse call the Recursive function ListNestedAzureValues
                        if (aJsonPath.Contains("[n]"))
                        {
                            localVal = ListNestedAzureValues(resource, aJsonPath, aListSeparator);
                        }
                        else
                        {
                            localVal = SelectJsonNodeValue(resource, aJsonPath);
                        }
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        cm.logger.log("ERROR", "CreateAttributes: The JSON Path attribute is empty for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill all the JSON Path attribute to sync the element");
                        continue;
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                        cm.logger.log("ERROR", "CreateAttributes: The JSON Path attribute needs to specify an array position, for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill the JSON Path attribute to sync the element");
                        continue;
                    }
                }
                else
                {
                    cm.logger.log("ERROR", "CreateAttributes: The JSON Path attribute: \"" + aName + "\" is empty for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill the JSON Path attribute to sync the attribute");
                }

                if (localVal != null)
                {
                    //this validation is to replace the currency value, because it just needs to be displayed, but the value can not have any strange characters
                    if (aCurrency != null && aCurrency != "")
                    {
                        // The currency symbol is removed before the prefix and suffix are added,
                        // so a symbol inside the prefix or suffix is kept.
                        localVal = localVal.Replace(aCurrency, "");
                    }
                    // A null prefix or suffix concatenates as empty.
                    localVal = aPrefix + localVal + aSuffix;
                    if (aElementAttribute == "Name")
                    {
                        //this validation are to know when the name of the element is the key
                        elemento.Name = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                        if (aIsPrimary == "True")
                        {
                            elemento.NameIsKey = true;
                        }
                    }
                    else if (aElementAttribute == "Alias")
                    {
                        //this validation are to know when the Alias of the element is the key
                        elemento.Alias = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                        if (aIsPrimary == "True")
                        {
                            elemento.AliasIsKey = true;
                        }
                    }
                    else if (aElementAttribute == "Author")
                    {
                        elemento.Author = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    else if (aElementAttribute == "Notes")
                    {
                        elemento.Notes = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    else if (aElementAttribute == "Version")
                    {
                        elemento.Version = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    else if (aElementAttribute == "Status")
                    {
                        elemento.Status = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    else if (aElementAttribute == "Phase")
                    {
                        elemento.Phase = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    else if (aElementAttribute == "Keywords")
                    {
                        elemento.Keywords = localVal;
                        elemento.AttributesToSync.Add(aElementAttribute);
                    }
                    //When the $Hierarchical folder level is filled we need to add a new node in the Dictionary
                    if (int.Parse(aFolderLevel) > 0)
                    {
                        tempUrl.Add(aFolderLevel, localVal);
                    }
                }
                else
                {
                    cm.logger.log("ERROR", "CreateAttributes: The JSON Path attribute is not found for azure element with stereotype: " + mainAttributes["stereotype"] + " for JSON Value: " + aName);
                }
            }

            return (elemento, tempUrl);
        }
        /// <summary>
        /// Method to execute the workfolow to valite all the attributes Tag rules for a specific element
        /// </summary>
        /// <param name="tagValueParams">array string values that contains all the tag values that are needed from the model attributes table</param>
        /// <param name="mainAttributes">dictonary string values that contains all the main attributes from the model </param>
        /// <param name="resource">dynamic object that contains the azure api response</param>
        /// <param name="elemento"> specific element Model.Element</param>
        /// <param name="tags">list TagValues object</param>
        /// <param name="tempUrl">dictionary string values that contains all the attributes values from azure </param>
        /// <param name="counterElementsFindDB">integer counting the number of elemnets found in the database</param>
        /// <returns>a tuple to return the element and the Dictionary</returns>
        private ValueTuple<Element, Dictionary<string, string>> CreateTags(string[][] tagValueParams, Dictionary<string, string> mainAttributes, dynamic resource, Element elemento, List<TagValue> tags, Dictionary<string, string> tempUrl, int counterElementsFindDB)
        {
            for (int x2 = 0; x2 < tagValueParams.Length; x2++)
            {
                string tagType = tagValueParams[x2][0];
                string tagDateFormat = tagValueParams[x2][1];
                string tagDecSep = tagValueParams[x2][2];
                string tagJsonPath = tagValueParams[x2][3];
                string tagPrefix = tagValueParams[x2][4];
                string tagSuffix = tagValueParams[x2][5];
                string tagSpecDateFormat = tagValueParams[x2][6];
                string tagSpecDecSep = tagValueParams[x2][7];
                string tagDefineFolder = tagValueParams[x2][8];
                string tagIsPrimaryKey = tagValueParams[x2][9];
                string tagStoreNotesIn = tagValueParams[x2][10];
                string tagName = tagValueParams[x2][11];
                string tagNameCol = tagValueParams[x2][12];
                string tagCurrencySym = tagValueParams[x2][13];
                string tagListSeparator = tagValueParams[x2][14];

                string localTagVal = null;
                if (tagJsonPath != null)
                {
                    try
                    {
                        //gets the complete json response or in case there is nested objecs to parse call the Recursive function ListNestedAzureValues
                        if (tagJsonPath.Contains("[n]"))
                        {
                            localTagVal = ListNestedAzureValues(resource, tagJsonPath, tagListSeparator);
                        }
                        else
                        {
                            localTagVal = SelectJsonNodeValue(resource, tagJsonPath);
                        }
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        cm.logger.log("DEBUG", "CreateTags: The JSON Path attribute is empty for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill all the JSON Path attribute to sync the element");
                        continue;
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                        cm.logger.log("ERROR", "CreateTags: The JSON Path attribute needs to specify an array position, for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill the JSON Path attribute to sync the element");
                        continue;
                    }

                }
                else
                {
                    cm.logger.log("DEBUG", "CreateTags: The JSON Path attribute: \"" + tagNameCol + "\" is empty for azure element with stereotype: " + mainAttributes["stereotype"] + ", please check and fill the JSON Path attribute to sync the attribute");
                }

                TagValue tag = new TagValue();
                if (localTagVal != null)
                {
                    //this validation is to replace the currency value, because it just needs to be displayed, but the value can not have any strange characters
                    if (tagCurrencySym != null && tagCurrencySym != "")
                    {
                        localTagVal = localTagVal.Replace(tagCurrencySym, "");
                    }

                    //In the type of type string the dicimal separtor and the currency has to be managed
                    if (tagType == "String" && tagDecSep != null && tagDecSep != "" &&
                        string.IsNullOrEmpty(tagDateFormat))
                    {
                        // The source separator is swapped for the configured output separator,
                        // e.g. "12.5" with "." to "," gives "12,5". A value without the source
                        // separator is logged and left without Value or Notes.
                        if (localTagVal.Contains(tagDecSep))
                        {
                            if (tagStoreNotesIn == "True")
                            {
                                tag.Notes = tagPrefix + localTagVal.Replace(tagDecSep, tagSpecDecSep) + tagSuffix;
                            }
                            else
                            {
                                tag.Value = tagPrefix + localTagVal.Replace(tagDecSep, tagSpecDecSep) + tagSuffix;
                            }

                            if (tagIsPrimaryKey == "True")
                            {
                                elemento.TagValuesKey.Add(tagName);
                            }

                        }
                        else
                        {
                            cm.logger.log("ERROR", "CreateTags:: decimal separator in azure attribute element, does not match with azure response attribute for \r\n  JSON value: " + tagNameCol + " in azure element with identity name: " + mainAttributes["id_name"] + " for item number: " + counterElementsFindDB.ToString() + " from azure");
                        }
                    }
                    else if (tagType == "String" && string.IsNullOrEmpty(tagDecSep) &&
                                tagDateFormat != null && tagDateFormat != "")
                    {
                        //Validation for the string type
                        try
                        {
                            if (localTagVal != null)
                            {
                                // DateTime.Parse uses the current culture, so day/month order in
                                // the source text follows the culture of the host.
                                DateTime tagDate = DateTime.Parse(localTagVal);
                                if (tagStoreNotesIn == "True")
                                {
                                    tag.Notes = tagPrefix + tagDate.ToString(tagSpecDateFormat) + tagSuffix;
                                }
                                else
                                {
                                    tag.Value = tagPrefix + tagDate.ToString(tagSpecDateFormat) + tagSuffix;
                                }
                                if (tagIsPrimaryKey == "True")
                                {
                                    elemento.TagValuesKey.Add(tagName);
                                }
                            }
                        }

                        catch
                        {
                            cm.logger.log("ERROR", "CreateTags: date: " + localTagVal + ".Type string, does not have a correct format");
                        }
                    }
                    else if (tagType == "Date" || tagType == "Datetime" || tagType == "Unix timestamp")
                    {
                        //Validation for the another types, parsing to correct date time data type
                        try
                        {
                            if (localTagVal != null)
                            {
                                // A Unix timestamp is a number of seconds since 1970-01-01 UTC, given
                                // in local time like the dates DateTime.Parse reads.
                                DateTime tagDate = tagType == "Unix timestamp" ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(localTagVal)).LocalDateTime : DateTime.Parse(localTagVal);
                                if (tagStoreNotesIn == "True")
                                {
                                    tag.Notes = tagPrefix + tagDate.ToString(tagSpecDateFormat) + tagSuffix;
                                }
                                else
                                {
                                    tag.Value = tagPrefix + tagDate.ToString(tagSpecDateFormat) + tagSuffix;
                                }
                                if (tagIsPrimaryKey == "True")
                                {
                                    elemento.TagValuesKey.Add(tagName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            cm.logger.log("ERROR", "CreateTags: Exception creating the element: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                        }
                    }
                    else
                    {
                        //in all other cases the same are returns 
                        if (tagStoreNotesIn == "True")
                        {
                            tag.Notes = tagPrefix + localTagVal + tagSuffix;
                        }
                        else if (localTagVal != null)
                        {
                            tag.Value = tagPrefix + localTagVal + tagSuffix;
                        }
                        if (tagIsPrimaryKey == "True")
                        {
                            elemento.TagValuesKey.Add(tagName);
                        }
                    }
                    // The tag is added even when parsing above failed; its Value and Notes then
                    // stay null.
                    tag.Tag = tagName;
                    tags.Add(tag);

                    //Update the tag values from Azure
                    elemento.TagValues = tags;
                    //When the $Hierarchical folder level is filled we need to add a new node in the Dictionary
                    //Now this only works for the tag values
                    if (int.Parse(tagDefineFolder) > 0)
                    {
                        tempUrl.Add(tagDefineFolder, localTagVal);
                    }
                }
                else
                {
                    cm.logger.log("DEBUG", "CreateTags: The JSON Path attribute is not found for azure element with stereotype: " + mainAttributes["stereotype"] + " for JSON Value: " + tagNameCol);
                }
            }

            return (elemento, tempUrl);
        }
               
        /// <summary>
        /// Method to make concatanate all the awure values when the azure response is a list and it has to be
        /// concatenate the values such as the principals
        /// With current configuration the list is only one level but the code  is ready to do multilevel
        /// </summary>
        /// <param name="resource"> azure response to analyze</param>
        /// <param name="path"> attribute json path</param>
        /// <param name="listSeparator"> separator placed between the concatenated values</param>
        /// <returns>string value with the values concateneted</returns>
        private string ListNestedAzureValues(dynamic resource, string path, string listSeparator)
        {
            string localVal = null;
            // Example: "props.items[n].name" over three items gives "a;b;c" with separator ";". A
            // "[m]" in the path is expanded the same way inside each outer item.
            int posN = path.IndexOf("[n]");
            int countItems = EvaluateProperty(resource, path.Substring(0, posN));
            string concatenatedValues = "";
            for (int x = 0; x < countItems; x++)
            {
                string subpath = path.Replace("[n]", "[" + x.ToString() + "]");
                if (subpath.Contains("[m]"))
                {
                    int posM = subpath.IndexOf("[m]");
                    int countNestedItems = EvaluateProperty(resource, subpath.Substring(0, posM));
                    for (int n = 0; n < countNestedItems; n++)
                    {
                        string subpathNested = subpath.Replace("[m]", "[" + n.ToString() + "]");

                        if (!concatenatedValues.Equals(""))
                        {
                            concatenatedValues += listSeparator;
                        }
                        concatenatedValues += resource.SelectToken("$." + subpathNested);
                    }
                }
                else
                {
                    if (!concatenatedValues.Equals(""))
                    {
                        concatenatedValues += listSeparator;
                    }
                    concatenatedValues += resource.SelectToken("$." + subpath);
                }
            }

            // Null rather than "" when the outer list is empty or missing, so the caller logs the
            // value as not found.
            if (countItems > 0)
            {
                localVal = concatenatedValues;
            }
            return localVal;
        }

        //Method to evaluate the property
        private int EvaluateProperty(dynamic currentObject, string propertyString)
        {
            try
            {
                dynamic evaluateResource = currentObject.SelectToken("$." + propertyString);

                // Count is resolved at run time. A missing node or a scalar throws, and the result
                // is then 0.
                return evaluateResource.Count;
            }
            catch (Exception ex)
            {
                cm.logger.log("DEBUG", "EvaluateProperty-exception: " + ex);
            }
            return 0;
        }
        /// <summary>
        /// Method that execute the sending messages process 
        /// </summary>
        /// <param name="resource">azure response</param>
        /// <param name="counterElementsFindDB">total elements found</param>
        /// <param name="mainAttributes">dictioanry with all the main attrbiutes</param>
        /// <param name="elemento">specific element</param>
        /// <param name="tags">list to see the tag values to sync</param>
        /// <param name="attributeParams">specific array of attribvutes to sync</param>
        /// <param name="tagValueParams">specfic array tag value to sync</param>
        /// <returns>the element number</returns>
        private int ProcessAndSendElement(dynamic resource, int counterElementsFindDB, Dictionary<string, string> mainAttributes, Element elemento,
                                           List<TagValue> tags, string[][] attributeParams, string[][] tagValueParams, int counterElementsWritenToCsv, int counterCSV)
        {
            cm.logger.log("DEBUG", "Azure response: " + resource);
            // The count is incremented before the tags are built, so log messages number items
            // from 1.
            counterElementsFindDB++;
            List<string> TagPackURLValue = new List<string>();
            Dictionary<string, string> tempUrl = new Dictionary<string, string>();
            string syncTimestampTag = mainAttributes["sync_timestamp"]; //Almacena el guid del tag value si existe
            // Key lists and tags are reset for each resource so values from a previous item are
            // not carried over.
            elemento.TagValuesKey = new List<string>();
            tags.Clear();
            elemento.AttributesToSync = new List<string>();
            dynamic attributesResult = CreateAttributes(elemento, mainAttributes, attributeParams, resource, tempUrl);
            elemento = attributesResult.Item1;
            tempUrl = attributesResult.Item2;

            dynamic tagsResult = CreateTags(tagValueParams, mainAttributes, resource, elemento, tags, tempUrl, counterElementsFindDB);
            //sets the elemento
            elemento = tagsResult.Item1;
            tempUrl = tagsResult.Item2;

            //When sync with an specific rhythm is required Add the tag sync timestamp
            if (!string.IsNullOrEmpty(syncTimestampTag))
            {
                TagValue tagSincCurrentStamp = new TagValue
                {
                    Tag = syncTimestampTag,
                    Value = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT)
                };

                tags.Add(tagSincCurrentStamp);
                //Actualiza la lista en el atributo de tags de el elmento
                elemento.TagValues = tags;
            }

            //Concateno los paquetes padres en ordene de l a n
            if (tempUrl.Count > 0)
            {
                // Keys are compared as numbers, so level "2" comes before "10".
                foreach (KeyValuePair<string, string> pair in tempUrl.OrderBy((x) => int.Parse(x.Key)))
                {
                    TagPackURLValue.Add(pair.Value);
                }
                elemento.PackageURL = TagPackURLValue;
            }

            //aqui vamos a hacer el Split para escribir en el csv o mandarlo a rabbit.
            if (cm.OPERATION_MODE == "CSV")
            {
                //Here the csv values are seriliazed correctly.
                string csvPath = csvm.CSVPath(mainAttributes, counterCSV);
                // The file is created and its header written only when the counter passed in is 1.
                // Later elements are appended to the path computed above.
                if (counterElementsWritenToCsv == 1)
                {
                    csvm.MakeFlatFile(csvPath);
                    csvm.WriteCSVTitles(elemento, csvPath, ";");
                }
                csvm.WriteInFlatFile(elemento, csvPath, ";");
            }
            else
            {
                //Here the json values are serialized to make the message in the queue
                string jsonresult = JsonConvert.SerializeObject(elemento);
                //call the method to send the message in the queue
                rbMQ.Publish(jsonresult, cm.MQ_INTEGRATION_ROUTING_KEY, rbMQ.publishChannelIntegration);
                cm.logger.log("INFO", "ProcessAndSendElement: " + counterElementsFindDB.ToString() + ".item send to RabbitMQ : " + jsonresult);
            }
            return counterElementsFindDB;

        }
        /// <summary>
        /// this methos is in charge of get the azure respone and do al the workfolow to get all the active element values 
        /// </summary>
        /// <param name="jsonResponse"></param>
        /// <param name="azureResponse"></param>
        /// <param name="subsID"></param>
        /// <param name="resourceGroupName"></param>
        /// <param name="counterElementsFindDB"></param>
        /// <param name="mainAttributes"></param>
        /// <param name="attributeParams"></param>
        /// <param name="tagValueParams"></param>
        /// <param name="tipo"></param>
        /// <returns></returns>
        private List<int> CreateSingleElement(string jsonResponse, dynamic azureResponse, string subsID, 
                                           string resourceGroupName, int counterElementsFindDB, Dictionary<string, string> mainAttributes,
                                           string[][] attributeParams, string[][] tagValueParams, string tipo, int counterElementsWritenToCsv, int counterCSV)
        {
            cm.logger.log("DEBUG", "Start CreateSingleElement");
            int countElementsAzure = 0;
            List<int> returnList = new List<int>();
            if (jsonResponse != null)
            {
                // Without a type, Newtonsoft returns a JObject, so the dynamic member access below
                // reads JSON properties.
                azureResponse = JsonConvert.DeserializeObject(jsonResponse);
                //validation for the simple response
                if (tipo == "Simple")
                {
                    countElementsAzure = azureResponse.value.Count;
                }
                else
                {
                    //validation for the gropued response, that has a structure val when the call has more items thah 20 we need to take value*
                    if (((JObject)azureResponse).ContainsKey("value"))
                    {
                        countElementsAzure = azureResponse.value.Count;
                    }
                    else
                    {
                        //if the response does not have the structure value it is going to be one element azure response.
                        countElementsAzure = 1;
                    }
                }
                //Print a message to see when we get correct results from azure
                if (tipo == "Simple" && countElementsAzure > 0)
                {
                    cm.logger.log("INFO", "info obtained from azure successfully for Subscription Id: " + subsID + " and stereotype: " + mainAttributes["stereotype"]);
                }
                else if (tipo == "Grouped" && countElementsAzure > 0)
                {
                    cm.logger.log("INFO", "info obtained from azure successfully. Subscription Id:" + subsID + " Resource Groupname: " + resourceGroupName);
                }
                else if (tipo == "Simple" && countElementsAzure <= 0)
                {
                    azureResponse = null;
                    cm.logger.log("DEBUG", "the response is [] for subsciption: " + subsID + " and stereotype: " + mainAttributes["stereotype"]);
                }
                else if (tipo == "Grouped" && countElementsAzure <= 0)
                {
                    azureResponse = null;
                    cm.logger.log("DEBUG", "the response is [] for subsciption: " + subsID + " and Resource Groupname: " + resourceGroupName);
                }
            }
            if (azureResponse != null)
            {
                // && binds tighter than ||, so this reads as (value not null and body not "{}") or
                // count above zero.
                if (azureResponse.value != null && jsonResponse != "{}" || countElementsAzure > 0)
                {
                    //Esto es para elementos simples
                    if (((JObject)azureResponse).ContainsKey("value"))
                    {
                        foreach (dynamic resource in azureResponse.value)
                        {
                            //Create a New element and make the validations to get al the values and attributes for each response.
                            Element elemento = MakeElement(mainAttributes);
                            counterElementsWritenToCsv++;
                            // After 2000 elements the file number goes up and the counter starts
                            // again at 1, so this element makes the new file and its header.
                            if (counterElementsWritenToCsv > 2000)
                            {
                                counterElementsWritenToCsv = 1;
                                counterCSV++;
                            }
                            counterElementsFindDB = ProcessAndSendElement(resource, counterElementsFindDB, mainAttributes, elemento, new List<TagValue>(), attributeParams, tagValueParams, counterElementsWritenToCsv, counterCSV);
                            //aquiii en caso de un errro devolvemos en -1 y asi para afuer ano hagamos nada
                            if (counterElementsFindDB == -1)
                            {
                                break;
                            }
                        }
                    }
                    else if (countElementsAzure > 0)
                    {
                        //this is for grouped elements with only one elemnt
                        Element elemento = MakeElement(mainAttributes);
                        List<TagValue> tags = new List<TagValue>();
                        counterElementsWritenToCsv++;

                        counterElementsFindDB = ProcessAndSendElement(azureResponse, counterElementsFindDB, mainAttributes, elemento, tags, attributeParams, tagValueParams, counterElementsWritenToCsv, counterCSV);
                    }
                }
                else
                {
                    cm.logger.log("INFO", "CreateSingleElement: The azure response is empty ");
                }
            }
            //aqui me toca retornar algo para que no se caiga el programa - 
            returnList.Add(counterElementsFindDB);
            returnList.Add(counterElementsWritenToCsv);
            returnList.Add(counterCSV);
            return returnList;
        }

        /// <summary>
        /// this  method execute the workfolow to create all simple elements
        /// </summary>
        /// <param name="attributeParams">list of the string values of the attribute parmeters</param>
        /// <param name="tagValueParams">list of the string values of the taggValue parmeters</param>
        /// <param name="subscriptionsId">list of strings of the subscription Ids</param>
        /// <param name="mainAttributes">dictionary contains the main parameters</param>
        /// <param name="bearerToken">public key that azure gives</param>
        /// <returns>a boolean to check if the creation was sucessfully</returns>
        private bool CreateSimpleElements(string[][] attributeParams, string[][] tagValueParams, List<string> subscriptionsId, Dictionary<string, string> mainAttributes, string bearerToken)
        {
            cm.logger.log("DEBUG", "start CreateSimpleElements");
            try
            {
                int counterElementsFindDB = 0;
                int counterElementsWritenToCsv = 0;
                int counterCSV = 1;

                foreach (string subsID in subscriptionsId)
                {
                    cm.logger.log("DEBUG", "SubscriptionID: " + subsID);
                    string jsonResponse = GetAzureSimpleResponse(mainAttributes, bearerToken, subsID);
                    object azureResponse = null;
                    // azureResponse is passed as null and assigned inside the callee; only the
                    // returned counters carry state back.
                    List<int> counters = CreateSingleElement(jsonResponse, azureResponse, subsID, null, counterElementsFindDB,
                                                                mainAttributes, attributeParams, tagValueParams, "Simple", counterElementsWritenToCsv, counterCSV);
                    counterElementsFindDB = counters[0];
                    counterElementsWritenToCsv = counters[1];
                    counterCSV = counters[2];
                    //A validation for the managment groups is needed becausse the subscirption is equal to none
                    //Another validation is make when there is an exception.
                    if (mainAttributes["azure_simple_resource"] == "Microsoft.Management/managementGroups" || counterElementsFindDB == -1)
                    {
                        break;
                    }
                }
                if (counterElementsFindDB != -1)
                {
                    cm.logger.log("INFO", "CreateSimpleElements: " + counterElementsFindDB.ToString() + " items Created with stereotype " + mainAttributes["stereotype"]);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "CreateSimpleElements global exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// this  method execute the workfolow to create all grouped elements
        /// </summary>
        /// <param name="attributeParams">list of the string values of the attribute parmeters</param>
        /// <param name="tagValueParams">list of the string values of the taggValue parmeters</param>
        /// <param name="subscriptionsId">list of strings of the subscription Ids</param>
        /// <param name="mainAttributes">dictionary contains the main parameters</param>
        /// <param name="bearerToken">public key that azure gives</param>
        /// <returns>a boolean to check if the creation was sucessfully</returns>
        private bool CreateGroupedElements(string[][] attributeParams, string[][] tagValueParams, List<string> subscriptionsId, Dictionary<string, string> mainAttributes, string bearerToken)
        {
            cm.logger.log("DEBUG", "start CreateGroupedElements");
            try
            {
                int counterElementsFindDB = 0;
                int counterElementsWritenToCsv = 0;
                int counterCSV = 1;
                
                // The counters keep running across subscriptions and resource groups, so the final
                // log reports the total for the element.
                foreach (string subsID in subscriptionsId)
                {
                    string nestedResource = mainAttributes["azure_nested_list"];
                                       
                    // Resource groups and nested resources are listed again for each subscription.
                    List<string> resourceGroup = azm.GetResourcesList(bearerToken, subsID, "Microsoft.Resources/resourceGroups", "name");
                    List<string> nestedResourceList = azm.GetResourcesList(bearerToken, subsID, nestedResource, mainAttributes["azure_nested_JSONPath"]);

                    if (resourceGroup != null)
                    {
                        foreach (string resourceGroupName in resourceGroup)
                        {
                            string jsonResponse = null;
                            dynamic azureResponse = null;
                            // With this request structure there is one call per resource group and
                            // the nested list is not used.
                            if (mainAttributes["request_struct"] == "subscriptions/resourceGroups/providers")
                            {
                                jsonResponse = GetAzureGroupedResponse(mainAttributes, bearerToken, subsID, resourceGroupName, null);
                                List<int> counters = CreateSingleElement(jsonResponse, azureResponse, subsID, resourceGroupName, counterElementsFindDB, mainAttributes, attributeParams, tagValueParams, "Grouped", counterElementsWritenToCsv, counterCSV);
                                counterElementsFindDB = counters[0];
                                counterElementsWritenToCsv = counters[1];
                                counterCSV = counters[2];
                                if (counterElementsFindDB == -1)
                                {
                                    return false;
                                }
                                continue;
                            }

                            // For other structures there is one call per nested resource in each
                            // resource group.
                            if (nestedResourceList != null)
                            {
                                foreach (string nestedResourceName in nestedResourceList)
                                {
                                    jsonResponse = GetAzureGroupedResponse(mainAttributes, bearerToken, subsID, resourceGroupName, nestedResourceName);
                                    List<int> counters = CreateSingleElement(jsonResponse, azureResponse, subsID, resourceGroupName, counterElementsFindDB, mainAttributes, attributeParams, tagValueParams, "Grouped",counterElementsWritenToCsv, counterCSV);
                                    counterElementsFindDB = counters[0];
                                    counterElementsWritenToCsv = counters[1];
                                    counterCSV = counters[2];

                                    if (counterElementsFindDB == -1)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                cm.logger.log("INFO", "CreateGroupedElements: " + counterElementsFindDB.ToString() + " items " + mainAttributes["stereotype"] + " created");
                return true;
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "CreateGroupedElements global exception: " + ex);
                return false;
            }

        }

        /// <summary>
        /// principal model used to create all elemnets
        /// </summary>
        /// <param name="mainAttributes">dictionary contains the main parameters</param>
        /// <returns>type element</returns>
        private Element MakeElement(Dictionary<string, string> mainAttributes)
        {
            cm.logger.log("DEBUG", "start MakeElement");
            Element elemento = new Element
            {
                Type = mainAttributes["object_type"],
                Stereotype = mainAttributes["stereotype"],
                //Se ajusta para que use el GUID del paquete directamente.  
                PackageGUID = mainAttributes["main_package"]
            };
            return elemento;
        }
    }
}
