using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncAzureCloud.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartStopsAtTheLicenceCheck()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;

            Assert.ThrowsAny<Exception>(() => new SyncAzureCloudService().OnDebug());

            string written = File.ReadAllText(log).Substring((int)before);
            Assert.Contains("ConfigManager initialized successfully", written);
            Assert.Contains("AZURESYNC.key", written);
            Assert.DoesNotContain("Open Rabbit Connection", written);
        }
    }
}
