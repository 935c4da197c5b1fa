/*
 * Drives the reader that ReaderSyncConfiguration starts with three messages: one that isn't JSON,
 * one sync message and one log pull request. It then checks the log and two replies on the log
 * puller queue. A reply's BinContent is a zip of the logs written as hex; the test decodes it,
 * finds today's log inside and compares it with the zip left in tmp.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace SyncAzureCloud.Tests
{
    public class LogPullerTests
    {
        [Fact]
        public void LogPullerZipsTheLogsAndPublishesThemAsHex()
        {
            using (var b = new Behind())
            using (IModel sender = b.NewChannel())
            {
                // Purged before the reader starts, so it doesn't pick up messages left on its
                // queue.
                b.rbMQ.readChannelSyncAzure.QueuePurge(b.cm.MQ_SYNCAZURECLOUD_QUEUE_NAME);
                b.sAc.ReaderSyncConfiguration();
                void Send(string message) => sender.BasicPublish(b.cm.MQ_EXCHANGE_NAME, b.cm.MQ_SYNCAZURECLOUD_ROUTING_KEY, null, Encoding.UTF8.GetBytes(message));
                string pull = "{\"MessageType\":2,\"ProductName\":\"SyncAzureCloud\",\"ObjectID\":42}";

                string logged = Behind.Logged(() =>
                {
                    Send("{\"MessageType\":2, not json");
                    Send("{\"MessageType\":1,\"Stereotype\":\"Azure::Site\",\"Guid\":\"{G1}\"}");
                    Send(pull);
                }, "was sent to Rabbit");
                JObject first = b.Drain(b.cm.MQ_LOGPULLER_QUEUE_NAME, 1).Single();
                Send(pull);
                JObject second = b.Drain(b.cm.MQ_LOGPULLER_QUEUE_NAME, 1).Single();

                Assert.Contains("ReaderSyncConfiguration-Exception", logged);
                Assert.Contains("ReaderSyncConfiguration - Stereotype: Azure::Site and guid: {G1}", logged);
                Assert.Equal(42, (int)first["ElementObjID"]);
                Assert.Equal("SyncAzureCloud", (string)first["ModuleName"]);
                // Two hex digits make one byte: a BinContent of "4A0F" gives the bytes 0x4A and
                // 0x0F.
                byte[] zip = Enumerable.Range(0, ((string)second["BinContent"]).Length / 2).Select(i => Convert.ToByte(((string)second["BinContent"]).Substring(i * 2, 2), 16)).ToArray();
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    Assert.Contains(Path.GetFileName(Behind.LogFile), archive.Entries.Select(entry => entry.FullName));
                }
                Assert.Equal(zip, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp", "SyncAzureCloudLogs.zip")));
                Assert.NotEqual((string)first["BinContent"], (string)second["BinContent"]);
            }
        }
    }
}
