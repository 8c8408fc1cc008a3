/*
 * Checks the plug-in's setup calls: where the log is written and how a log past five megabytes is
 * moved aside, which code AccessToken returns for each sign-in outcome, and that ClearToken makes
 * call jobs answer 401.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// The plug-in keeps its sign-in state and log folder in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SetupTests
    {
        readonly YsDynamics365Plugin.YsDynamics365Plugin plugin = new YsDynamics365Plugin.YsDynamics365Plugin();

        /// <summary>
        /// A new GUID-named folder under the temp path, so no two tests share a log file or a
        /// records file.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task SetLogPathWritesThereAndIgnoresAMissingFolder()
        {
            string folder = NewFolder();
            await plugin.SetLogPath(folder);
            // A folder that does not exist is ignored, and the assertion below expects the log to
            // stay in the first folder.
            await plugin.SetLogPath(Path.Combine(folder, "missing"));
            // The outcome of SetParams is not checked; the call only has to write a log entry
            // naming it.
            await plugin.SetParams(new object[] { "http://127.0.0.1:1", "x" });
            Assert.Contains("Fun[SetParams]", File.ReadAllText(Path.Combine(folder, "YsDynamics365Plugin.log")));
        }

        [Fact]
        public async Task SetLogPathMovesALogPastFiveMegabytes()
        {
            string folder = NewFolder();
            string log = Path.Combine(folder, "YsDynamics365Plugin.log");
            // 5 × 1024 × 1024 + 1 = 5,242,881 bytes, one byte past the limit. The log must be
            // renamed whole to YsDynamics365Plugin2.log, and a new log smaller than 1 KB must take
            // its place.
            File.WriteAllBytes(log, new byte[5 * 1024 * 1024 + 1]);
            await plugin.SetLogPath(folder);
            await plugin.SetParams(new object[] { "http://127.0.0.1:1", "x" });
            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(Path.Combine(folder, "YsDynamics365Plugin2.log")).Length);
            Assert.True(new FileInfo(log).Length < 1024);
        }

        [Fact]
        public async Task AccessTokenAnswersBySignInOutcome()
        {
            // The ADAL stub makes no network call, so any GUID client id signs in and gives "". An
            // empty resource gives "402", and a client id that is not a GUID makes the stub throw,
            // which is expected to give "404".
            Assert.Equal("", await plugin.AccessToken(new object[] { "http://127.0.0.1:1/", Guid.NewGuid().ToString() }));
            Assert.Equal("402", await plugin.AccessToken(new object[] { "", Guid.NewGuid().ToString() }));
            Assert.Equal("404", await plugin.AccessToken(new object[] { "http://127.0.0.1:1/", "unknown app" }));
        }

        [Fact]
        public async Task ClearTokenMakesCallJobsAskForParameters()
        {
            // Signing in first shows that ClearToken, and not a missing sign-in, is what makes
            // both jobs answer "401".
            await plugin.AccessToken(new object[] { "http://127.0.0.1:1/", Guid.NewGuid().ToString() });
            await plugin.ClearToken();
            Assert.Equal("401", await plugin.ShowContact(new object[] { "13812345678", "8", "0", "" }));
            Assert.Equal("401", await plugin.StoreCallInformation(new object[] { "13812345678", "8", "Inbound", "Answered", "2026-12-13 10:00:00", "2026-12-13 10:01:00" }));
        }
    }
}
