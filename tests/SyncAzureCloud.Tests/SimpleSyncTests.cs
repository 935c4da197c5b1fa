using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SyncAzureCloud.Core;
using SyncAzureCloud.Model;
using Xunit;

namespace SyncAzureCloud.Tests
{
    public class SimpleSyncTests
    {
        private const string Guid1 = "{0A000000-0000-4000-8000-000000000001}";
        /// <summary>
        /// The hour-truncated form in which 'Last read at' is stored.
        /// </summary>
        private static string ThisHour => DateTime.Now.ToString("dd/MM/yyyy HH:00:00");

        private static string[] Lines(string text)
        {
            // Splitting on \n and trimming \r makes line checks hold for either line ending; empty
            // lines are dropped.
            return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void SimpleSyncWritesCsvOfEverySubscriptionAndStoresLastRead()
        {
            using (Behind.Azure())
            using (var b = new Behind())
            {
                var repo = new Repository(b);
                int e = repo.Element(Guid1, "VirtualMachine", resourceType: "Microsoft.Compute/virtualMachines");
                repo.Attribute(e, "name", "Name", key: true);
                repo.Tag(e, "size", "properties.hardwareProfile.vmSize");

                b.sAc.GetElementsToSync(b.dbm);

                // A header, then one row per VM of the shipped data across all its subscriptions,
                // with the size tag's column after Name, Type and Stereotype.
                Assert.Equal(new[]
                {
                    "Name;Type;Stereotype;size",
                    "vm-web-01;Class;Azure::VirtualMachine;Standard_D2s_v3",
                    "vm-web-02;Class;Azure::VirtualMachine;Standard_D4s_v3",
                    "vm-data-01;Class;Azure::VirtualMachine;Standard_E8s_v3",
                    "vm-dev-01;Class;Azure::VirtualMachine;Standard_B2s",
                }, Lines(b.Csv("VirtualMachine1.csv")));
                Assert.Equal(ThisHour, repo.Read(Guid1, "Last read at"));
            }
        }

        [Fact]
        public void AttributeAndTagRulesShapeTheElement()
        {
            var resource = JObject.Parse(@"{id:'/subscriptions/s1/resourceGroups/rg-tags/providers/Microsoft.Web/sites/app-tags', name:'app-tags', location:'northeurope',
                properties:{resourceGroup:'rg-tags', price:'12.5', cost:'$120', created:'2024-03-05 10:15:00', epoch:1709633700, state:'Running', hostNames:[{name:'a.example.net'},{name:'b.example.net'}]}}");
            // One subscription and one site, so the run publishes exactly one element.
            using (Behind.Azure(new JArray(JObject.Parse("{id:'/subscriptions/s1', subscriptionId:'s1'}"), resource)))
            using (var b = new Behind(cm => cm.OPERATION_MODE = "QUEUE"))
            {
                var repo = new Repository(b);
                int e = repo.Element(Guid1, "Site", resourceType: "Microsoft.Web/sites");
                repo.Attribute(e, "name", "Name", key: true, prefix: "[", suffix: "]");
                repo.Attribute(e, "location", "Alias", level: "1");
                repo.Tag(e, "group", "properties.resourceGroup", level: "2", key: false);
                repo.Tag(e, "price", "properties.price", decimalSeparator: ".", outDecimalSeparator: ",");
                repo.Tag(e, "created", "properties.created", dateFormat: "yyyy-MM-dd HH:mm:ss", outDateFormat: "dd/MM/yyyy");
                repo.Tag(e, "day", "properties.created", type: "Date", outDateFormat: "yyyyMMdd", prefix: "d");
                repo.Tag(e, "epoch", "properties.epoch", type: "Unix timestamp", outDateFormat: "yyyyMMdd");
                repo.Tag(e, "state", "properties.state", notes: true);
                repo.Tag(e, "hosts", "properties.hostNames[n].name", listSeparator: "|");
                repo.Tag(e, "cost", "properties.cost", currency: "$");

                b.sAc.GetElementsToSync(b.dbm);

                JObject element = b.Drain(b.cm.MQ_INTEGRATION_QUEUE_NAME, 1).Single();
                Assert.Equal("[app-tags]", (string)element["Name"]);
                Assert.True((bool)element["NameIsKey"]);
                Assert.Equal("northeurope", (string)element["Alias"]);
                // PackageURL orders folder values by level: location at level 1, then
                // resourceGroup at level 2.
                Assert.Equal(new[] { "northeurope", "rg-tags" }, element["PackageURL"].ToObject<string[]>());
                // A tag stored in notes has no Value, so the map puts 'notes:' and its Notes in
                // its place.
                var tags = element["TagValues"].ToDictionary(t => (string)t["Tag"], t => (string)t["Value"] ?? "notes:" + (string)t["Notes"]);
                Assert.Equal("rg-tags", tags["group"]);
                // 12.5 is read with '.' and written with ',' as the decimal separator.
                Assert.Equal("12,5", tags["price"]);
                Assert.Equal("05/03/2024", tags["created"]);
                Assert.Equal("d20240305", tags["day"]);
                Assert.Equal("20240305", tags["epoch"]);
                Assert.Equal("notes:Running", tags["state"]);
                Assert.Equal("a.example.net|b.example.net", tags["hosts"]);
                // The '$' currency symbol is stripped from $120.
                Assert.Equal("120", tags["cost"]);
                // Every tag except group, which is not a key, appears among the key columns.
                Assert.Equal(new[] { "cost", "created", "day", "epoch", "hosts", "price", "state" }, element["TagValuesKey"].ToObject<string[]>().OrderBy(t => t));
            }
        }

        [Fact]
        public void CsvStartsANewFileWithItsHeaderAfter2000Rows()
        {
            var objects = new JArray(new JObject { ["id"] = "/subscriptions/s1", ["subscriptionId"] = "s1" });
            // 2002 sites at 1000 per page take three pages: 1000, 1000 and 2.
            for (int i = 1; i <= 2002; i++)
            {
                objects.Add(new JObject { ["id"] = "/subscriptions/s1/resourceGroups/g/providers/Microsoft.Web/sites/site" + i, ["name"] = "site" + i });
            }
            using (Behind.Azure(objects, pageSize: 1000))
            using (var b = new Behind())
            {
                var repo = new Repository(b);
                repo.Attribute(repo.Element(Guid1, "Site", resourceType: "Microsoft.Web/sites"), "name", "Name", key: true);

                b.sAc.GetElementsToSync(b.dbm);

                string[] first = Lines(b.Csv("Site1.csv"));
                // A header plus 2000 rows, so first[2000] is the 2000th row.
                Assert.Equal(2001, first.Length);
                Assert.Equal("site2000;Class;Azure::Site", first[2000]);
                // The second file repeats the header before the last two rows.
                Assert.Equal(new[] { "Name;Type;Stereotype", "site2001;Class;Azure::Site", "site2002;Class;Azure::Site" }, Lines(b.Csv("Site2.csv")));
            }
        }

        [Fact]
        public void CsvHeaderAndRowsKeepTheirColumnsWithAnySeparator()
        {
            string file = Path.GetTempFileName();
            var csvm = new CSVManager(new ConfigManager());
            var element = new Element { Name = "n", Type = "Class", Stereotype = "S", TagValuesKey = new List<string> { "a", "missing", "b" },
                TagValues = new List<TagValue> { new TagValue { Tag = "a", Value = "1" }, new TagValue { Tag = "b", Value = "2" } } };

            csvm.WriteCSVTitles(element, file, ",");
            csvm.WriteInFlatFile(element, file, ",");

            // The key 'missing' has no tag, so its column is left empty and the header and the row
            // keep the same number of columns.
            Assert.Equal(new[] { "Name,Type,Stereotype,a,missing,b", "n,Class,S,1,,2" }, Lines(File.ReadAllText(file)));
            File.Delete(file);
        }

        [Fact]
        public void AThrottledPageFailsTheReadRatherThanWritingPartOfIt()
        {
            // One subscription and three sites, so at two per page the sites take two pages.
            var objects = new JArray(JObject.Parse("{id:'/subscriptions/s1', subscriptionId:'s1'}"));
            for (int i = 1; i <= 3; i++)
            {
                objects.Add(new JObject { ["id"] = "/subscriptions/s1/resourceGroups/g/providers/Microsoft.Web/sites/site" + i, ["name"] = "site" + i });
            }
            // The subscriptions and the first page of sites are read; the second page is refused.
            using (Behind.Azure(objects, pageSize: 2, requestLimit: 2))
            using (var b = new Behind())
            {
                var repo = new Repository(b);
                repo.Attribute(repo.Element(Guid1, "Site", resourceType: "Microsoft.Web/sites"), "name", "Name", key: true);

                string logged = Behind.Logged(() => b.sAc.GetElementsToSync(b.dbm));

                // Null means no CSV file at all: the first page, though read, was not written.
                Assert.Null(b.Csv("Site1.csv"));
                Assert.Contains("[ERROR]: GetResponse", logged);
            }
        }

        [Fact]
        public void ABadElementLeavesTheOthersOfItsTypeToSync()
        {
            using (Behind.Azure())
            using (var b = new Behind())
            {
                // Elements are read in order of identity: those of "azure-a" come first.
                b.cm.CONNECTIONS.Connections.Add(JObject.Parse("{NAME:'azure-a',TENANT_ID:'tenant-local',CLIENT_ID:'client-local',CLIENT_SECRET:'secret-local'}"));
                var repo = new Repository(b);
                // 'noon' isn't a time in the HH:mm form the other elements use.
                repo.Element("{0A000000-0000-4000-8000-000000000006}", "BadAfter", identity: "azure-a", after: "noon", resourceType: "Microsoft.Web/sites");
                int noType = repo.Element("{0A000000-0000-4000-8000-000000000007}", "NoType", identity: "azure-a", resourceType: "Microsoft.Web/sites");
                // Removing 'Object Type' leaves NoType without a property every other element has;
                // its 'Last read at' is expected to stay empty below.
                repo.Run("DELETE FROM t_objectproperties WHERE Object_ID = @id AND Property = 'Object Type'", "@id", noType);
                // H:0 writes the hour without padding, e.g. 9:0 rather than 09:00.
                repo.Attribute(repo.Element(Guid1, "ShortHour", after: DateTime.Now.ToString("H:0"), resourceType: "Microsoft.Web/sites"), "name", "Name", key: true);

                b.sAc.GetElementsToSync(b.dbm);

                // A header plus one row for each of the three sites in the shipped data.
                Assert.Equal(4, Lines(b.Csv("ShortHour1.csv")).Length);
                Assert.Equal(ThisHour, repo.Read(Guid1, "Last read at"));
                Assert.Equal("", repo.Read("{0A000000-0000-4000-8000-000000000007}", "Last read at"));
            }
        }

        [Fact]
        public void OnlyDueElementsWithATokenAreSynced()
        {
            using (Behind.Azure())
            using (var b = new Behind())
            {
                b.cm.CONNECTIONS.Connections.Add(JObject.Parse("{NAME:'azure-refused',TENANT_ID:'tenant-local',CLIENT_ID:'client-local',CLIENT_SECRET:'wrong'}"));
                var repo = new Repository(b);
                // 'Read data only after' set to the next hour.
                string otherHour = DateTime.Now.AddHours(1).ToString("HH:00");
                // Read an hour ago, while Element writes a two-hour interval.
                string anHourAgo = DateTime.Now.AddHours(-1).ToString("dd/MM/yyyy HH:00:00");
                var elements = new[]
                {
                    repo.Element("{0A000000-0000-4000-8000-000000000002}", "Due", resourceType: "Microsoft.Web/sites"),
                    repo.Element("{0A000000-0000-4000-8000-000000000003}", "OtherHour", after: otherHour, resourceType: "Microsoft.Web/sites"),
                    repo.Element("{0A000000-0000-4000-8000-000000000004}", "ReadAnHourAgo", lastRead: anHourAgo, resourceType: "Microsoft.Web/sites"),
                    repo.Element("{0A000000-0000-4000-8000-000000000005}", "Refused", identity: "azure-refused", resourceType: "Microsoft.Web/sites"),
                };
                foreach (int e in elements)
                {
                    repo.Attribute(e, "name", "Name", key: true);
                }

                b.sAc.GetElementsToSync(b.dbm);

                Assert.Equal(4, Lines(b.Csv("Due1.csv")).Length);
                Assert.Equal(ThisHour, repo.Read("{0A000000-0000-4000-8000-000000000002}", "Last read at"));
                // Due is the only element that got a CSV file.
                Assert.Equal(new[] { "Due1.csv" }, Directory.GetFiles(b.CsvFolder).Select(Path.GetFileName));
                Assert.Equal("", repo.Read("{0A000000-0000-4000-8000-000000000003}", "Last read at"));
                Assert.Equal(anHourAgo, repo.Read("{0A000000-0000-4000-8000-000000000004}", "Last read at"));
                Assert.Equal("", repo.Read("{0A000000-0000-4000-8000-000000000005}", "Last read at"));
            }
        }

        [Theory]
        [InlineData("None", "[]", "0b1f6471-1bf0-4dda-aec3-111122223333,7d2c9e10-5a6b-4c3d-8e9f-444455556666")]
        [InlineData("Whitelist", "['msdn']", "7d2c9e10-5a6b-4c3d-8e9f-444455556666")]
        [InlineData("Blacklist", "['MSDN']", "0b1f6471-1bf0-4dda-aec3-111122223333")]
        [InlineData("Whitelist", "[]", "")]
        public void SubscriptionFilterOnQuotaId(string mode, string values, string expected)
        {
            using (Behind.Azure())
            using (var b = new Behind())
            {
                // dynamic lets the test set properties on the first connection's object at run
                // time.
                dynamic connection = b.cm.CONNECTIONS.Connections[0];
                connection.FILTER_SUBSCRIPTION_MODE = mode;
                // A whitelist of 'msdn' and a blacklist of 'MSDN' both pick out the subscription
                // whose quota id starts with MSDN, so the match ignores case, and an empty
                // whitelist keeps no subscription.
                connection.FILTER_SUBSCRIPTION_VALUES = JArray.Parse(values);

                string token = b.azm.GetAccessToken("azure-local");

                Assert.Equal(expected, string.Join(",", b.azm.GetSubscriptionsIdList(token, "subscriptionId", "azure-local")));
            }
        }
    }
}
