/*
 * Checks the updater's reports and its gray-release lookups against the updater test server. Each
 * test makes a reporting call, then LastPost waits for the expected number of posts on a path and
 * parses the newest as JSON. Counts taken before a call keep posts from earlier tests on the same
 * path out of the check. Other tests check the folder that StartDump writes, and how gray settings
 * are read from the common-setting server and from user config file names.
 */
using System;
using System.IO;
using Lanvato.Core.Utils;
using Newtonsoft.Json.Linq;
using Updater.Helper;
using Updater.Manager;
using Updater.Manager.DC;
using Updater.Manager.GrayUpdate;
using Updater.Manager.Log;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Shares one UpdaterFixture with the update-flow tests, and the collection keeps the two
    /// classes from running at the same time.
    /// </summary>
    [Collection("updater")]
    public class ReportTests
    {
        private readonly UpdaterFixture m_fx;

        public ReportTests(UpdaterFixture fx)
        {
            m_fx = fx;
        }

        /// <summary>
        /// Fails unless exactly count posts are recorded on the path, then returns the newest one.
        /// Callers pass a count that includes posts made earlier in the run.
        /// </summary>
        private JObject LastPost(string path, int count)
        {
            var posts = m_fx.WaitPosts(path, count);
            Assert.Equal(count, posts.Count);
            return JObject.Parse(posts[count - 1]);
        }

        [Fact]
        public void UrgentLog_PostsTheEntryWithThePublicData()
        {
            // Urgent-log posts build up across tests, so the count taken before the call sets the
            // expected total.
            var before = m_fx.Server.Posts("/urgent-log").Count;
            LogManager.Instance.Initial();
            UrgentLog.Error("disk is full", "UrgentTest");
            // The post's log field holds the entry as a JSON string, so it is parsed a second
            // time.
            var log = JObject.Parse((string)LastPost("/urgent-log", before + 1)["log"]);
            Assert.Equal("UrgentTest", (string)log["Type"]);
            Assert.Equal("Error", (string)log["Level"]);
            Assert.Equal("disk is full", (string)log["Message"]);
            Assert.Equal("windows", (string)log["os_type"]);
            Assert.Equal(UpdateManager.UpdaterName, (string)log["app_name"]);
            // udid must match what WindowsSystemHelper derives from the disk number.
            Assert.Equal(WindowsSystemHelper.GetUdid(WindowsSystemHelper.GetDiskNum()), (string)log["udid"]);
        }

        [Fact]
        public void LogUpdate_PostsTheUpdateTimes()
        {
            // The arguments are the old version, reach time 100, status 4, 160 and use time 60,
            // and only the fields below are checked.
            LogManager.Instance.LogUpdate("1.0.0.0", 100, 4, 160, 60);
            // A count of 1 holds because no other test posts to /salog/update.
            var data = LastPost("/salog/update", 1)["op_data"];
            Assert.Equal("1.0.0.0", (string)data["old_app_ver"]);
            Assert.Equal(100, (long)data["reach_update_time"]);
            Assert.Equal(4, (int)data["update_status"]);
            Assert.Equal(60, (long)data["use_time"]);
            Assert.Equal(UpdateManager.Instance.GetCurrentVersion().ToString(), (string)data["app_ver"]);
        }

        [Fact]
        public void LogCrashReport_PostsTheReasonOnOneLine()
        {
            var before = m_fx.Server.Posts("/urgent-log").Count;
            // The reason contains a CR LF pair that must be stripped, so the post reads "boomat
            // Main".
            LogManager.Instance.LogCrashReport("boom\r\nat Main");
            var log = LastPost("/salog", 1);
            Assert.Equal("crash_report_before_login", (string)log["type"]);
            var data = JObject.Parse((string)log["data"]);
            Assert.Equal("boomat Main", (string)data["reason"]);
            Assert.True((long)data["timestamp"] > 1500000000);
            // Besides the salog post, the crash must add one urgent-log entry of type
            // LogCrashReport.
            Assert.Equal("LogCrashReport", (string)JObject.Parse((string)LastPost("/urgent-log", before + 1)["log"])["Type"]);
        }

        [Fact]
        public void DoDiagnosticLog_PostsToTheGateway()
        {
            // The arguments give type, phase, code 3, message, tag1 "t1", two empty strings and
            // uid 42.
            DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.AgreeUpdate, 3, "msg", "t1", "", "", 42);
            var request = LastPost("/diagnostic-log", 1);
            Assert.Equal("x19", (string)request["project"]);
            Assert.Equal("update", (string)request["type"]);
            Assert.Equal("AgreeUpdate", (string)request["phase"]);
            Assert.Equal(3, (int)request["code"]);
            Assert.Equal(42u, (uint)request["uid"]);
            Assert.Equal("t1", (string)request["tag1"]);
        }

        [Fact]
        public void StartDump_WritesOneFolderPerMessage()
        {
            // A fresh GUID makes the message, and so its hash-named folder, new on every run.
            var message = "System.Exception: dump test " + Guid.NewGuid() + "\r\n   at Test()";
            DumpManager.Instance.StartDump(message, 0);
            // The folder is named by the hash of the message and holds the stack text and an
            // environment JSON.
            var dir = Path.Combine(LocalDataHelper.DumpPath, HashHelper.Compute(message));
            Assert.Equal(message, File.ReadAllText(Path.Combine(dir, "stack.txt")));
            var environment = JObject.Parse(File.ReadAllText(Path.Combine(dir, "environment.dat")));
            Assert.Equal(Environment.OSVersion.Version.ToString(), (string)environment["OS_VERSION"]);
            Assert.False(string.IsNullOrEmpty((string)environment["MACHINE_ID"]));

            // After the folder is deleted, the same message is dumped again and no folder
            // reappears, so an already dumped message is not written twice.
            Directory.Delete(dir, true);
            DumpManager.Instance.StartDump(message, 0);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void GetGrayRate_ReadsANumberFromTheCommonSetting()
        {
            // The common-setting server answers from settings.json in the test server root, where
            // gray_text holds non-numeric text.
            File.WriteAllText(Path.Combine(m_fx.Server.Root, "settings.json"), "{\"gray_rate\":\"35\",\"gray_text\":\"half\"}");
            Assert.True(GrayManager.Instance.CanGray());
            Assert.Equal(35, GrayManager.Instance.GetGrayRate("gray_rate"));
            // The first post to the settings path carries only the key asked for.
            Assert.Equal("{\"key\":\"gray_rate\"}", m_fx.Server.Posts("/pc-common-setting")[0]);
            // A non-numeric value and an absent key both read as 0.
            Assert.Equal(0, GrayManager.Instance.GetGrayRate("gray_text"));
            Assert.Equal(0, GrayManager.Instance.GetGrayRate("absent"));

            var server = UpdateManager.AppConfig.CommonSettingServer;
            // An unreachable server also reads as 0, and the finally block restores the address so
            // later tests reach the test server again.
            UpdateManager.AppConfig.CommonSettingServer = "http://127.0.0.1:1";
            try
            {
                Assert.Equal(0, GrayManager.Instance.GetGrayRate("gray_rate"));
            }
            finally
            {
                UpdateManager.AppConfig.CommonSettingServer = server;
            }
        }

        [Fact]
        public void GetGrayUserId_TakesTheFirstNumericConfig()
        {
            // User config folders sit under the fixture's temp data folder, and with none present
            // the id reads as 0.
            var user = Path.Combine(m_fx.Temp, "data", "Zenvalor", "MCLauncher", "config", "user");
            Assert.Equal(0u, UpdateManager.Instance.GetGrayUserId());
            Directory.CreateDirectory(Path.Combine(user, "b"));
            Directory.CreateDirectory(Path.Combine(user, "a"));
            File.WriteAllText(Path.Combine(user, "a", "name.config"), "");
            File.WriteAllText(Path.Combine(user, "b", "1234.config"), "");
            File.WriteAllText(Path.Combine(user, "b", "99.txt"), "");
            // Only b/1234.config has a numeric name with the .config extension: name.config is not
            // numeric and 99.txt has another extension, so 1234 is expected.
            Assert.Equal(1234u, UpdateManager.Instance.GetGrayUserId());
        }
    }
}
