using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using AzureStub;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using SyncAzureCloud.Core;

namespace SyncAzureCloud.Tests
{
    /// <summary>
    /// The classes OnStart builds, in its order, behind the licence check: only this test helper
    /// sets LICENSED. Settings may be changed before anything after ConfigManager is built.
    /// </summary>
    internal sealed class Behind : IDisposable
    {
        /// <summary>
        /// Connection string for the tests that switch DB_SQL_ENGINE to MYSQL; other tests keep
        /// whatever ConfigManager sets by default.
        /// </summary>
        public const string MySql = "Server=localhost;Port=3306;Uid=syncazure;Pwd=syncazure;Database=repository;SslMode=None";
        public readonly ConfigManager cm;
        public readonly RabbitManager rbMQ;
        public readonly DatabaseManager dbm;
        public readonly AzureManager azm;
        public readonly CSVManager csvm;
        public readonly LogPuller lp;
        public readonly Core.SyncAzureCloud sAc;
        /// <summary>
        /// Created on the first NewChannel call and shared by every channel it hands out; it stays
        /// null until then, which Dispose allows for.
        /// </summary>
        private IConnection probe;
        /// <summary>
        /// A new GUID-named folder for each instance, so one test's CSV files can't be taken for
        /// another's; Dispose deletes it with its contents.
        /// </summary>
        public readonly string CsvFolder = Path.Combine(Path.GetTempPath(), "sac-csv-" + Guid.NewGuid().ToString("N"));

        public Behind(Action<ConfigManager> settings = null)
        {
            cm = new ConfigManager();
            cm.LICENSED = true;
            Directory.CreateDirectory(CsvFolder);
            cm.CSV_GENERATION_FOLDER = CsvFolder;
            // The settings callback runs after the CSV folder is set, so it can still replace
            // CSV_GENERATION_FOLDER, and before any manager is given cm.
            settings?.Invoke(cm);
            rbMQ = new RabbitManager(cm);
            dbm = new DatabaseManager(cm);
            azm = new AzureManager(cm);
            csvm = new CSVManager(cm);
            lp = new LogPuller(cm, rbMQ);
            sAc = new Core.SyncAzureCloud(ref cm, ref rbMQ, ref azm, csvm, lp);
            // Both queues are emptied once the managers exist, so Drain sees only this test's
            // messages and not ones left by an earlier run.
            rbMQ.publishChannelIntegration.QueuePurge(cm.MQ_INTEGRATION_QUEUE_NAME);
            rbMQ.publishChannelLogPuller.QueuePurge(cm.MQ_LOGPULLER_QUEUE_NAME);
        }

        public string Csv(string name)
        {
            // Gives null rather than an empty string when the service wrote no such file, so a
            // test can assert that a file was never created.
            string path = Path.Combine(CsvFolder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>The messages on a queue, in order, waiting up to ten seconds for count of them.</summary>
        public List<JObject> Drain(string queue, int count)
        {
            var messages = new List<JObject>();
            using (IModel channel = NewChannel())
            {
                // At most 100 polls, and only an empty poll sleeps 100 ms, so a queue that stays
                // empty ends the loop after about ten seconds with fewer than count messages.
                for (int wait = 0; messages.Count < count && wait < 100; wait++)
                {
                    // With auto-ack each message leaves the queue as it is read, so a later Drain
                    // on the same queue sees only newer messages.
                    BasicGetResult got = channel.BasicGet(queue, true);
                    if (got == null)
                    {
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    // Each body is parsed as UTF-8 JSON; a body that isn't JSON throws here.
                    messages.Add(JObject.Parse(System.Text.Encoding.UTF8.GetString(got.Body.ToArray())));
                }
            }
            return messages;
        }

        /// <summary>A channel of the test's own, on a connection closed with this helper.</summary>
        public IModel NewChannel()
        {
            // One connection, built lazily from the broker settings in cm, backs every channel
            // this helper returns.
            probe = probe ?? new ConnectionFactory { HostName = cm.MQ_HOSTNAME, UserName = cm.MQ_USERNAME, Password = cm.MQ_PASSWORD }.CreateConnection();
            return probe.CreateModel();
        }

        public void Dispose()
        {
            // The test's own connection is closed first, then the managers' connection, and the
            // folder goes last with everything in it.
            probe?.Close();
            rbMQ.CloseRabbitConnection();
            Directory.Delete(CsvFolder, true);
        }

        /// <summary>
        /// The date comes from DateTime.Now, so a run that crosses midnight reads a different file.
        /// </summary>
        public static string LogFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        /// <summary>What the service logs while action runs, after waiting up to ten seconds for until to be logged.</summary>
        public static string Logged(Action action, string until = "")
        {
            // The file's length before the action marks where this action's output starts; a
            // missing file counts as 0.
            long before = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            action();
            string written = File.ReadAllText(LogFile).Substring((int)before);
            // Polls every 100 ms for at most 100 rounds until the text appears; with the default
            // empty until, Contains is true at once and nothing waits.
            for (int wait = 0; wait < 100 && !written.Contains(until); wait++)
            {
                System.Threading.Thread.Sleep(100);
                written = File.ReadAllText(LogFile).Substring((int)before);
            }
            return written;
        }

        /// <summary>
        /// The Azure stand-in at internal.config's address, on the shipped data, or on objects
        /// with the shipped identity (and a limit of reads, where one is given).
        /// </summary>
        public static AzureStandIn Azure(JArray objects = null, int pageSize = 100, int requestLimit = 0)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "azure-data.json");
            if (objects != null)
            {
                var data = new JObject { ["pageSize"] = pageSize, ["requestLimit"] = requestLimit, ["credentials"] = JObject.Parse(File.ReadAllText(file))["credentials"], ["objects"] = objects };
                // Each call writes a new temp file, so the shipped data file is never rewritten.
                file = Path.GetTempFileName();
                File.WriteAllText(file, data.ToString());
            }
            return new AzureStandIn("http://127.0.0.1:5080/", file);
        }
    }

    /// <summary>
    /// Model repository rows, as the modelling tool would make them, through the service's own
    /// DatabaseManager. Starts from empty tables.
    /// </summary>
    internal sealed class Repository
    {
        private readonly Behind behind;
        /// <summary>
        /// Object ids are handed out from 1 upward; the constructor empties t_object first, so they
        /// can't collide with rows already there.
        /// </summary>
        private int nextId = 1;

        public Repository(Behind behind)
        {
            // Elements are due in the current hour: keep a test's run inside one hour.
            DateTime now = DateTime.Now;
            // From second 45 of minute 59 on, sleeps to one second past the hour: at 14:59:50 it
            // sleeps 61 - 50 = 11 seconds, to 15:00:01.
            if (now.Minute == 59 && now.Second >= 45)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(61 - now.Second));
            }
            this.behind = behind;
            // All three tables these helpers write are emptied, so each test starts with no
            // elements, properties or connectors.
            foreach (string table in new[] { "t_object", "t_objectproperties", "t_connector" })
            {
                Run("DELETE FROM " + table);
            }
        }

        public int Add(string name, string stereotype, int parent = 0, string guid = null)
        {
            int id = nextId++;
            Run("INSERT INTO t_object (Object_ID, ea_guid, Name, Stereotype, ParentID) VALUES (@id, @guid, @name, @stereotype, @parent)",
                "@id", id, "@guid", guid ?? "{" + Guid.NewGuid().ToString().ToUpper() + "}", "@name", name, "@stereotype", stereotype, "@parent", parent);
            return id;
        }

        public void Props(int id, params string[] pairs)
        {
            // pairs holds property names and values alternately; an odd count throws when pairs[i
            // + 1] runs past the end.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                Run("INSERT INTO t_objectproperties (Object_ID, Property, Value) VALUES (@id, @property, @value)", "@id", id, "@property", pairs[i], "@value", pairs[i + 1]);
            }
        }

        /// <summary>An active element, due this hour and never read, of the given kind.</summary>
        public int Element(string guid, string stereotype, string identity = "azure-local", string after = null, string lastRead = "", string resourceType = null,
            string groupedResource = null, string nestedPath = null, string nestedList = null, string structure = null)
        {
            // Giving resourceType makes a simple element; otherwise only the grouped properties
            // are written.
            bool simple = resourceType != null;
            int id = Add("Element " + stereotype, simple ? "Azure Simple Resource" : "Azure Grouped Resource", 0, guid);
            // 'Read data only after' defaults to the current hour as HH:00, e.g. 14:00 during
            // 14:xx, and 'Last read at' to empty; tests pass other values here to make an element
            // not due.
            Props(id, "Is active", "True", "Synchronize every", "2", "Synchronize units", "Hours", "Read data only after", after ?? DateTime.Now.ToString("HH:00"),
                "Last read at", lastRead, "Identity name", identity, "Main package", "{6A1C0D2E-0000-4000-8000-00000000PKG1}", "Object Type", "Class",
                "Stereotype", "Azure::" + stereotype, "Sync timestamp tag", "");
            if (simple)
            {
                Props(id, "Azure simple Resource", resourceType);
            }
            else
            {
                // Grouped properties that weren't given are still inserted, with null passed as
                // their value.
                Props(id, "Azure grouped Resource", groupedResource, "Azure nested attribute JSON path", nestedPath, "Azure nested List", nestedList, "Azure request structure", structure);
            }
            return id;
        }

        /// <summary>A JSON value to Attribute rule.</summary>
        public void Attribute(int element, string jsonPath, string attribute, bool key = false, string level = "", string prefix = "", string suffix = "", string currency = "", string listSeparator = "")
        {
            // The JSON value of an attribute rule is always of type String, with no date or
            // decimal format.
            int value = JsonValue(element, jsonPath, "String", "", "", currency, listSeparator);
            int target = Add(attribute, "Attribute", element);
            Props(target, "Defines hierarchical folder at level", level, "Prefix", prefix, "Suffix", suffix, "Element attribute", attribute, "Is primary key", key ? "True" : "False");
            // For an attribute the connector runs from the JSON value to the attribute row.
            Run("INSERT INTO t_connector (Start_Object_ID, End_Object_ID) VALUES (@start, @end)", "@start", value, "@end", target);
        }

        /// <summary>A JSON value to Tag Value rule.</summary>
        public void Tag(int element, string tag, string jsonPath, string type = "String", string dateFormat = "", string decimalSeparator = "", string outDateFormat = "",
            string outDecimalSeparator = "", string level = "", bool key = true, bool notes = false, string currency = "", string listSeparator = "", string prefix = "", string suffix = "")
        {
            int value = JsonValue(element, jsonPath, type, dateFormat, decimalSeparator, currency, listSeparator);
            int target = Add(tag, "Tag Value", element);
            Props(target, "Prefix", prefix, "Suffix", suffix, "Date format", outDateFormat, "Decimal separator", outDecimalSeparator,
                "Defines hierarchical folder at level", level, "Is primary key", key ? "True" : "False", "Store in notes", notes ? "True" : "False");
            // For a tag the connector runs from the tag row to the JSON value, the reverse of
            // Attribute's.
            Run("INSERT INTO t_connector (Start_Object_ID, End_Object_ID) VALUES (@start, @end)", "@start", target, "@end", value);
        }

        public string Read(string guid, string property)
        {
            // One connection per call, closed in finally even when the query throws.
            IDbConnection conn = behind.dbm.GetDatabaseConnection(behind.cm.DB_CONNECTION_STRING);
            try
            {
                using (IDataReader reader = behind.dbm.ExecuteQueryWithParams(conn, "SELECT p.Value FROM t_objectproperties p, t_object o WHERE p.Object_ID = o.Object_ID AND o.ea_guid = @guid AND p.Property = @property",
                    new Dictionary<string, object> { { "@guid", guid }, { "@property", property } }))
                {
                    // Only the first matching row counts; no row gives null, so a property never
                    // written can be told apart from an empty one.
                    return reader.Read() ? reader.GetString(0) : null;
                }
            }
            finally
            {
                behind.dbm.CloseConnection(conn);
            }
        }

        private int JsonValue(int element, string jsonPath, string type, string dateFormat, string decimalSeparator, string currency, string listSeparator)
        {
            int id = Add(jsonPath, "JSON value", element);
            // The JSON value row is a child of the element and is named after its path.
            Props(id, "Data type", type, "Date format", dateFormat, "Decimal separator", decimalSeparator, "JSON Path", jsonPath, "Currency symbol", currency, "List separator", listSeparator);
            return id;
        }

        public void Run(string sql, params object[] pairs)
        {
            var parameters = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // pairs alternates parameter names and values, e.g. ("@id", 3) becomes @id = 3; a
                // repeated name throws from Dictionary.Add.
                parameters.Add((string)pairs[i], pairs[i + 1]);
            }
            IDbConnection conn = behind.dbm.GetDatabaseConnection(behind.cm.DB_CONNECTION_STRING);
            try
            {
                behind.dbm.ExecuteNonQueryWithParams(conn, sql, parameters);
            }
            finally
            {
                behind.dbm.CloseConnection(conn);
            }
        }
    }
}
