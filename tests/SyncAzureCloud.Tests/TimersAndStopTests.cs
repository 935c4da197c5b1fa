/*
 * Tests the service's parts: settings parsing, log levels and pruning, licence recheck, next-sync
 * timing, the main timer handler, queue shutdown and the installer's settings merge. WithFiles
 * writes settings files into the shared base directory and restores them afterwards. Private
 * fields and methods of SyncAzureCloudService are reached by reflection, so a renamed member
 * breaks these tests at run time. Because the files and the desktop log are shared, the tests must
 * not run side by side.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SyncAzureCloud.Core;
using SyncAzureCloud.licensing;
using Xunit;

namespace SyncAzureCloud.Tests
{
    public class TimersAndStopTests
    {
        /// <summary>
        /// WithFiles writes the service's settings files into this folder.
        /// </summary>
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Runs check with the service's own settings files replaced, then puts them back.</summary>
        private static void WithFiles(Action check, params string[] nameAndText)
        {
            // Arguments come in pairs, name then text. For example, ("a.config", "x", "b.key",
            // "y") gives two entries, and a trailing odd item is dropped by the integer division.
            // A repeated name makes ToDictionary throw.
            var saved = Enumerable.Range(0, nameAndText.Length / 2).ToDictionary(i => Path.Combine(Here, nameAndText[2 * i]), i => nameAndText[2 * i + 1]);
            // A null original marks a file that did not exist, so the restore step deletes it
            // instead of rewriting it.
            var originals = saved.Keys.ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllText(path) : null);
            try
            {
                foreach (var file in saved)
                {
                    File.WriteAllText(file.Key, file.Value);
                }
                check();
            }
            finally
            {
                // The restore runs in finally, so a failed assertion still leaves no test files
                // behind for later tests.
                foreach (var file in originals)
                {
                    if (file.Value == null) File.Delete(file.Key); else File.WriteAllText(file.Key, file.Value);
                }
            }
        }

        [Fact]
        public void SettingsReloadReadsBothFiles()
        {
            // The desktop folder may be missing on a build machine, and the assertion after
            // WithFiles reads a log file there.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            WithFiles(() =>
            {
                var cm = new ConfigManager();

                Assert.Equal("MYSQL", cm.DB_SQL_ENGINE);
                // Only the first "=" splits key from value, so "Server=h;Uid=u;Pwd=p=q" is kept
                // whole and the spaces around it are trimmed.
                Assert.Equal("Server=h;Uid=u;Pwd=p=q", cm.DB_CONNECTION_STRING);
                // Written without spaces around "=", and still read.
                Assert.Equal("5673", cm.MQ_PORT);
                // The file sets no exchange name, so this value comes from ConfigManager itself.
                Assert.Equal("ZenrorioHUBExchange", cm.MQ_EXCHANGE_NAME);
                // A line without "=" is skipped: what follows it is still read.
                Assert.Equal("CSV", cm.OPERATION_MODE);
                Assert.Equal("http://token.example/", cm.CLIENT_TOKEN);
                Assert.Equal("http://resources.example/", cm.CLIENT_RESOURCES);
                // Keys in internal.config that are not named fields go into API_VERSIONS. They are
                // sorted ordinally because dictionary order is not fixed, and "M" sorts before
                // "s".
                Assert.Equal(new[] { "Microsoft.Web/sites", "subscriptions" }, cm.API_VERSIONS.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal("2022-03-01", cm.API_VERSIONS["Microsoft.Web/sites"]);
            },
            "syncazurecloud.config", "# a comment = not a field\nDB_SQL_ENGINE = MYSQL\nDB_CONNECTION_STRING = Server=h;Uid=u;Pwd=p=q\nNOT_A_FIELD = x\n\nMQ_PORT=5673\nLOGGER_LEVEL = INFO\nNO_EQUALS_SIGN\nOPERATION_MODE = CSV\n",
            "internal.config", "# endpoints\nCLIENT_TOKEN = http://token.example/\nCLIENT_RESOURCES = http://resources.example/\nsubscriptions = 2020-01-01\nMicrosoft.Web/sites = 2022-03-01\n");
            // The files are restored before this check, so it checks what was logged while they
            // were being read.
            Assert.Contains("When opening configuration file", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SyncAzureCloudLog.txt")));
        }

        [Theory]
        [InlineData("ERROR", "e")]
        [InlineData("INFO", "e,i")]
        [InlineData("DEBUG", "e,i,d")]
        [InlineData("OFF", "")]
        public void LoggerWritesOnlyWhatItsLevelLetsThrough(string level, string expected)
        {
            // Each case gets its own empty folder, so the files it reads hold only this logger's
            // lines.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";
            var logger = new Logger(folder, "7", "1.6.0", level);

            logger.log("ERROR", "e");
            logger.log("INFO", "i");
            logger.log("DEBUG", "d");

            string[] lines = Directory.GetFiles(folder).SelectMany(File.ReadAllLines).ToArray();
            // Each line is cut after "]: " down to its message. At INFO, ERROR and INFO pass,
            // giving "e,i". At OFF no line is written and the join is empty.
            Assert.Equal(expected, string.Join(",", lines.Select(l => l.Substring(l.IndexOf("]: ") + 3))));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LogPruningDeletesOnlyFilesOlderThanTheSetting()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";
            File.WriteAllText(folder + "log-old.log", "old");
            File.WriteAllText(folder + "log-new.log", "new");
            // Both timestamps are set eight days back, so the file counts as old whichever time
            // the logger compares.
            File.SetCreationTime(folder + "log-old.log", DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(folder + "log-old.log", DateTime.Now.AddDays(-8));

            new Logger(folder, "7", "1.6.0", "INFO").deleteOlder();

            Assert.Equal(new[] { "log-new.log" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("this is not base64")]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
        public void LicenceRecheckKeepsRefusingADamagedKey(string key)
        {
            var cm = new ConfigManager();
            // Both keys must be refused, and cm is passed by ref so the test can see afterwards
            // that LICENSED stayed false.
            WithFiles(() => Assert.ThrowsAny<Exception>(() => new Licensing(ref cm).ValidateLicense()), "AZURESYNC.key", key);
            Assert.False(cm.LICENSED);
        }

        [Theory]
        [InlineData("15")]
        [InlineData("")]
        public void NextSyncIsAtMinuteDeltaOfTheNextHour(string minute)
        {
            var service = new SyncAzureCloudService();
            var cm = new ConfigManager { DELTA_TIMER_IN_MIN = minute };
            typeof(SyncAzureCloudService).GetField("cm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, cm);
            DateTime now = DateTime.Now;

            // TimeExec is private and returns the milliseconds until the next sync.
            var ms = (double)typeof(SyncAzureCloudService).GetMethod("TimeExec", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

            // An empty setting waits an hour.
            DateTime expected = minute == "" ? now.AddHours(1) : new DateTime(now.Year, now.Month, now.Day, now.Hour, 15, 10).AddHours(1);
            // Two seconds either way covers the time between reading now and the call. For
            // example, at 10:40 with "15", the expected time is 11:15:10.
            Assert.InRange((now.AddMilliseconds(ms) - expected).TotalSeconds, -2, 2);
        }

        [Fact]
        public void MainTimerGoesOnWhenAPassOrItsNextMinuteFails()
        {
            // Port 1 on the local host makes every database pass fail.
            using (var b = new Behind(cm => cm.DB_CONNECTION_STRING = "Host=127.0.0.1;Port=1;Username=x;Password=x;Database=x"))
            using (var timer = new System.Timers.Timer(TimeSpan.FromHours(2).TotalMilliseconds))
            {
                var service = new SyncAzureCloudService();
                // These replace the fields that a normal start would fill.
                foreach (var field in new (string, object)[] { ("cm", b.cm), ("dbm", b.dbm), ("sAc", b.sAc), ("timerMain", timer) })
                {
                    typeof(SyncAzureCloudService).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, field.Item2);
                }
                // The timer's elapsed handler, invoked with a null sender and null event
                // arguments.
                MethodInfo elapsed = typeof(SyncAzureCloudService).GetMethod("TimerDatabaseElapsed", BindingFlags.NonPublic | BindingFlags.Instance);

                // The repository is down; then the reloaded minute is no minute.
                foreach (string minute in new[] { "15", "75" })
                {
                    // "75" is no minute of an hour, so the handler's timing step fails as well as
                    // the pass.
                    b.cm.DELTA_TIMER_IN_MIN = minute;
                    elapsed.Invoke(service, new object[] { null, null });
                    // The timer must stay enabled after each failure, or syncing would stop for
                    // good.
                    Assert.True(timer.Enabled);
                }
            }
        }

        [Fact]
        public void StopClosesTheQueueConnection()
        {
            using (var b = new Behind())
            {
                // Behind opens the queue connection, so the read channel starts open.
                Assert.True(b.rbMQ.readChannelSyncAzure.IsOpen);

                b.rbMQ.CloseRabbitConnection();

                Assert.False(b.rbMQ.readChannelSyncAzure.IsOpen);
                // Closing covers both publish channels as well as the read channel.
                Assert.False(b.rbMQ.publishChannelIntegration.IsOpen);
                Assert.False(b.rbMQ.publishChannelLogPuller.IsOpen);
            }
        }

        [Fact]
        public void InstallerCarriesOldValuesIntoTheNewSettings()
        {
            string old = Path.GetTempFileName(), fresh = Path.GetTempFileName();
            File.WriteAllText(old, "# old comment\nDB_SQL_ENGINE = MYSQL\nDB_CONNECTION_STRING = Server=old;Pwd=a=b\nREMOVED = gone\n");
            File.WriteAllText(fresh, "# new comment\nDB_SQL_ENGINE = POSTGRESQL\n\n   DB_CONNECTION_STRING=Host=new\nLOGGER_LEVEL = INFO\n");

            // The new file keeps its own lines and order, including comments and blank lines. Each
            // key also found in the old file takes the old value, rewritten as "KEY = value" with
            // leading spaces dropped. Keys found only in the old file, and the old comments, are
            // not carried over.
            ConfigManager.CopyData(old, fresh);

            Assert.Equal(new[] { "# new comment", "DB_SQL_ENGINE = MYSQL", "", "DB_CONNECTION_STRING = Server=old;Pwd=a=b", "LOGGER_LEVEL = INFO" }, File.ReadAllLines(fresh));
        }
    }
}
