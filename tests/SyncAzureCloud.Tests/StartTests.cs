/*
 * Starts the service in debug mode and checks the text returned by Behind.Logged: configuration
 * loads, the licence key file is reached, and no queue connection is opened.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncAzureCloud.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartStopsAtTheLicenceCheck()
        {
            string written = Behind.Logged(() => Assert.ThrowsAny<Exception>(() => new SyncAzureCloudService().OnDebug()));

            Assert.Contains("ConfigManager initialized successfully", written);
            // The key file's name in the log shows that start got as far as the licence check.
            Assert.Contains("AZURESYNC.key", written);
            Assert.DoesNotContain("Open Rabbit Connection", written);
        }
    }
}
