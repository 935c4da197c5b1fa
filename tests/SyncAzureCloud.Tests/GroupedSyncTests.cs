using System;
using System.Linq;
using Xunit;

namespace SyncAzureCloud.Tests
{
    public class GroupedSyncTests
    {
        /// <summary>
        /// Request structure that lists the grouped resource in each resource group of each
        /// subscription.
        /// </summary>
        private const string ByGroup = "subscriptions/resourceGroups/providers";
        private const string Nested = ByGroup + "/[nested-list]/[nested-attribute]";
        /// <summary>
        /// 'Last read at' is stored truncated to the hour, so a run at any time during 14:xx stores
        /// a value ending 14:00:00.
        /// </summary>
        private static string ThisHour => DateTime.Now.ToString("dd/MM/yyyy HH:00:00");

        [Fact]
        public void GroupedSyncOnMariaDbPublishesEveryElementToTheQueue()
        {
            using (Behind.Azure())
            using (var b = new Behind(cm => { cm.DB_SQL_ENGINE = "MYSQL"; cm.DB_CONNECTION_STRING = Behind.MySql; cm.OPERATION_MODE = "QUEUE"; }))
            {
                var repo = new Repository(b);
                var elements = new[]
                {
                    repo.Element("{0B000000-0000-4000-8000-000000000001}", "Site", groupedResource: "-", nestedList: "Microsoft.Web/sites", structure: ByGroup),
                    repo.Element("{0B000000-0000-4000-8000-000000000002}", "SqlServer", groupedResource: "Microsoft.Sql/servers", nestedPath: "name", nestedList: "Microsoft.Sql/servers", structure: Nested),
                    repo.Element("{0B000000-0000-4000-8000-000000000003}", "Database", groupedResource: "Microsoft.Sql/servers/databases", nestedPath: "name", nestedList: "Microsoft.Sql/servers", structure: Nested + "/*"),
                    repo.Element("{0B000000-0000-4000-8000-000000000004}", "Container", groupedResource: "Microsoft.Storage/storageAccounts/blobServices/containers", nestedPath: "name",
                        nestedList: "Microsoft.Storage/storageAccounts", structure: Nested + "/*/default/*"),
                    repo.Element("{0B000000-0000-4000-8000-000000000005}", "Subscription", resourceType: "subscriptions"),
                    repo.Element("{0B000000-0000-4000-8000-000000000006}", "ManagementGroup", resourceType: "Microsoft.Management/managementGroups"),
                };
                foreach (int e in elements)
                {
                    // elements[4] is the Subscription element, whose objects carry displayName
                    // instead of name.
                    repo.Attribute(e, e == elements[4] ? "displayName" : "name", "Name", key: true);
                    repo.Attribute(e, "id", "Notes", level: "1");
                }
                repo.Tag(elements[0], "host", "properties.defaultHostName");
                repo.Tag(elements[4], "quota", "subscriptionPolicies.quotaId");

                b.sAc.GetElementsToSync(b.dbm);

                // 15 is the sum of the names expected below: 3 sites, 2 servers, 3 databases, 3
                // containers, 2 subscriptions and 2 management groups.
                var published = b.Drain(b.cm.MQ_INTEGRATION_QUEUE_NAME, 15);
                // Names joins one stereotype's names in queue order, so these asserts also fix the
                // order of publishing.
                string Names(string stereotype) => string.Join(",", published.Where(m => (string)m["Stereotype"] == "Azure::" + stereotype).Select(m => (string)m["Name"]));
                Assert.Equal("app-shop,app-reports,app-dev", Names("Site"));
                Assert.Equal("sql-main,sql-dev", Names("SqlServer"));
                Assert.Equal("orders,customers,sandbox", Names("Database"));
                Assert.Equal("invoices,backups,scratch", Names("Container"));
                Assert.Equal("Production,Development", Names("Subscription"));
                Assert.Equal("mg-root,mg-platform", Names("ManagementGroup"));
                Assert.Equal(15, published.Count);

                var shop = published.Single(m => (string)m["Name"] == "app-shop");
                // PackageGUID carries the 'Main package' property that Repository.Element writes.
                Assert.Equal("{6A1C0D2E-0000-4000-8000-00000000PKG1}", (string)shop["PackageGUID"]);
                // With the id attribute at folder level 1, PackageURL holds the resource's full id
                // as its one entry.
                Assert.Equal("/subscriptions/0b1f6471-1bf0-4dda-aec3-111122223333/resourceGroups/rg-web/providers/Microsoft.Web/sites/app-shop", (string)shop["PackageURL"].Single());
                Assert.Equal("app-shop.example.net", (string)shop["TagValues"].Single()["Value"]);
                Assert.Equal("MSDN_2014-09-01", (string)published.Single(m => (string)m["Name"] == "Development")["TagValues"].Single()["Value"]);
                // i runs from 1 to 6 to rebuild the last digit of each of the six GUIDs above.
                for (int i = 1; i <= 6; i++)
                {
                    Assert.Equal(ThisHour, repo.Read("{0B000000-0000-4000-8000-00000000000" + i + "}", "Last read at"));
                }
            }
        }

        [Fact]
        public void NotFoundEndsOneListingAndTheRunGoesOn()
        {
            using (Behind.Azure())
            using (var b = new Behind())
            {
                var repo = new Repository(b);
                // rg-web has no SQL server: the stand-in answers 404 there, before rg-data and rg-dev.
                int e = repo.Element("{0B000000-0000-4000-8000-000000000007}", "SqlServer", groupedResource: "-", nestedList: "Microsoft.Sql/servers", structure: ByGroup);
                repo.Attribute(e, "name", "Name", key: true);

                b.sAc.GetElementsToSync(b.dbm);

                // Only rg-data and rg-dev hold servers; the file is named after the stereotype
                // plus 1, and \r is removed so the check holds for either line ending.
                Assert.Equal("Name;Type;Stereotype\nsql-main;Class;Azure::SqlServer\nsql-dev;Class;Azure::SqlServer\n", b.Csv("SqlServer1.csv").Replace("\r", ""));
                Assert.Equal(ThisHour, repo.Read("{0B000000-0000-4000-8000-000000000007}", "Last read at"));
            }
        }
    }
}
