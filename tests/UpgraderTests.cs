using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using PxcUpgradeServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IxmeRen's jobs, run as the service host and its timer run its handlers, against the
    /// stand-in upgrade server. The cfg sets a 5-minute short interval (floored to 10), twice in
    /// two cases, and a 600-minute long one.
    /// </summary>
    public class UpgraderTests : IDisposable
    {
        private const string CONTROLLER = "Allatec Controller";
        private const string DAEMON = "PxDaemonService";
        /// <summary>
        /// AssertNextPollAfter turns these minutes into milliseconds, for example 10 gives 600000.
        /// </summary>
        private const int SHORT_INTERVAL_MINS = 10;
        private const int LONG_INTERVAL_MINS = 600;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port, upgrader and
        /// server.
        /// </summary>
        private readonly int mPort = Host.FreePort();
        /// <summary>
        /// UpgradeServer wraps this in TextWriter.Synchronized, so its thread's writes and the
        /// test's ToString calls do not interleave.
        /// </summary>
        private readonly StringWriter mReports = new StringWriter();
        private readonly IxmeRen.IxmeRen mUpgrader;
        private UpgradeServer mServer;

        public UpgraderTests()
        {
            Host.Reset();
            // HTTP_PORT is set to mPort, the same port that Serve and the bare UpgradeServer calls
            // bind to.
            Host.Write(Host.In("config", "pxupgrader", "pxupgrader.cfg"), " short_interval_mins = 5 \nSHORT_INTERVAL_MINS=5\nLONG_INTERVAL_MINS=" + LONG_INTERVAL_MINS + "\nTIME_SPAN_MINS=\nHTTP_PORT=" + mPort + "\n");
            mUpgrader = new IxmeRen.IxmeRen();
            // The string[] is wrapped in an object[]; passed alone, it would be taken as Call's
            // whole argument array and give OnStart no arguments.
            Host.Call(mUpgrader, "OnStart", new object[] { new string[0] });
        }

        public void Dispose()
        {
            // This runs even when the test has already stopped the upgrader; the server exists
            // only in tests that started one.
            Host.Call(mUpgrader, "OnStop");
            mServer?.Dispose();
        }

        /// <summary>
        /// The timer is read from the private mTimer field afresh on each use.
        /// </summary>
        private System.Timers.Timer Timer => Host.Field<System.Timers.Timer>(mUpgrader, "mTimer");

        [Fact]
        public void StartSetsTheFirstPollAfterTheShortIntervalNeverUnderTenMinutes()
        {
            AssertNextPollAfter(SHORT_INTERVAL_MINS);
        }

        [Fact]
        public void StopStopsTheTimer()
        {
            Host.Call(mUpgrader, "OnStop");

            Assert.False(Timer.Enabled);
        }

        [Fact]
        public void PollWithNoUpgradeWaitsTheLongInterval()
        {
            // With no package, the server answers noUpgradeRequired.
            mServer = new UpgradeServer(mPort, mReports);

            Tick();

            AssertNextPollAfter(LONG_INTERVAL_MINS);
            Assert.False(File.Exists(Host.In("new_PXC.zip")));
        }

        [Fact]
        public void PollWithNoAnswerLogsTheErrorAndWaitsTheLongInterval()
        {
            // Nothing listens on mPort here, so the poll request fails.
            Tick();

            AssertNextPollAfter(LONG_INTERVAL_MINS);
            Assert.Contains(Host.Log("IxmeRenLog"), entry => entry.Contains("Exception!"));
        }

        [Fact]
        public void UpgradeAheadIsDownloadedWithItsHeaderCheckedAndExtracted()
        {
            // Package(true, …) adds a copy of the installed IxmeRen.exe; an upgrade time 60
            // minutes ahead means the upgrade is not yet due.
            Serve(Package(true, "top.txt", "lib/a.txt"), 60);

            Tick();

            // The package is downloaded and extracted under Upgrade but not installed yet (top.txt
            // is absent), and the next poll comes after the short interval.
            AssertNextPollAfter(SHORT_INTERVAL_MINS);
            Assert.True(File.Exists(Host.In("new_PXC.zip")));
            // The extracted file's text is its own path inside the package, which Package writes.
            Assert.Equal("lib/a.txt", File.ReadAllText(Host.In("Upgrade", "lib", "a.txt")));
            Assert.False(File.Exists(Host.In("top.txt")));
        }

        [Fact]
        public void DownloadThatMissesTheChecksumIsDeletedAndReportedAsAFailure()
        {
            string package = Package(true, "top.txt");
            Serve(package, 60);
            // The MD5 was taken when the server was built, so the bytes served now no longer match
            // the published checksum.
            File.AppendAllText(package, "changed after publishing");

            Tick();

            Host.WaitFor(() => mReports.ToString().Contains("CheckSum Verification Failed"));
            Assert.Contains("\"result\":\"failure\"", mReports.ToString());
            Assert.False(File.Exists(Host.In("new_PXC.zip")));
            // The failed download leaves neither the zip nor an Upgrade folder behind.
            Assert.False(Directory.Exists(Host.In("Upgrade")));
        }

        [Fact]
        public void NewUpgraderIsHandedToTheDaemonAndTheUpgraderStops()
        {
            Host.SetService(CONTROLLER, "Running");
            Host.SetService(DAEMON, "Stopped");
            // Without withSameUpgrader, the package's IxmeRen.exe is a text file, so it differs
            // from the installed upgrader; -1 minutes makes the upgrade due already.
            Serve(Package(false, "IxmeRen.exe"), -1);

            // Tick is not used here: the upgrader is expected to stop, and after OnStop its timer
            // stays disabled, so waiting for Enabled would fail.
            Host.Call(mUpgrader, "OnTimerUpdateAsync", null, null);

            Host.WaitFor(() => Host.Service(DAEMON + ".commands") == "129");
            Assert.Equal("Running", Host.Service(DAEMON));
            Assert.Equal("Running", Host.Service(CONTROLLER));
            // No "cmd:" entries means the controller was neither installed nor uninstalled.
            Assert.DoesNotContain(Host.Log("IxmeRenLog"), entry => entry.Contains("cmd:"));
            Assert.Contains(Host.Log("IxmeRenLog"), entry => entry.Contains("<OnStop()>"));
        }

        [Fact]
        public void UpgradeInsideTheWindowReplacesTheInstallFolderAndReportsSuccess()
        {
            Host.SetService(CONTROLLER, "Running");
            Host.SetService(DAEMON, "Running");
            Host.Write(Host.In("lib", "old.txt"), "old");
            // pxalohaui.exe, System.Net.Http.Formatting.dll and ControllerBackup.zip come in the
            // package, but the assertions expect none of them to be installed as they are.
            Serve(Package(true, "top.txt", "lib/a.txt", "pxalohaui.exe", "System.Net.Http.Formatting.dll", "ControllerBackup.zip"), -1);

            Tick();

            Host.WaitFor(() => mReports.ToString().Contains("\"result\":\"success\""));
            Assert.Contains("upgradeFinishTime", mReports.ToString());
            Assert.Equal("top.txt", File.ReadAllText(Host.In("top.txt")));
            Assert.True(File.Exists(Host.In("lib", "a.txt")));
            Assert.False(File.Exists(Host.In("lib", "old.txt")));
            Assert.False(File.Exists(Host.In("pxalohaui.exe")));
            Assert.NotEqual("System.Net.Http.Formatting.dll", File.ReadAllText(Host.In("System.Net.Http.Formatting.dll")));
            // Opening the file as a zip, and finding lib/old.txt in it, shows that the package's
            // text file was replaced by a backup of the old install.
            using (ZipArchive backup = ZipFile.OpenRead(Host.In("ControllerBackup.zip")))
            {
                Assert.NotNull(backup.GetEntry("lib/old.txt"));
            }
            Assert.False(Directory.Exists(Host.In("Upgrade")));
            Assert.False(Directory.Exists(Host.In("Backup")));
            string log = string.Join("\n", Host.Log("IxmeRenLog"));
            Assert.Contains("cmd: uninstalled " + CONTROLLER, log);
            Assert.Contains("daemonControllerService.status = Stopped", log);
            Assert.Equal("Running", Host.Service(CONTROLLER));
            Assert.Equal("Running", Host.Service(DAEMON));
            // After a successful upgrade, the next poll is due after the long interval.
            AssertNextPollAfter(LONG_INTERVAL_MINS);
        }

        [Theory]
        [InlineData("Running", "top.txt/a.txt")] // top.txt is a file in the install folder, so the package's folder cannot be made there
        [InlineData("StopPending", "top.txt")] // the daemon cannot be started again
        public void UpgradeThatFailsIsRestoredFromTheBackupAndReportedWithItsCode(string daemonStatus, string packageFile)
        {
            Host.SetService(CONTROLLER, "Running");
            Host.SetService(DAEMON, daemonStatus);
            Host.Write(Host.In("lib", "old.txt"), "old");
            Host.Write(Host.In("top.txt"), "top");
            // lib/a.txt must not survive the rollback, while the old lib/old.txt and top.txt must.
            Serve(Package(true, "lib/a.txt", packageFile), -1);

            Tick();

            Host.WaitFor(() => mReports.ToString().Contains("DoUpgrade failed"));
            Assert.Contains("\"result\":\"failure\"", mReports.ToString());
            // The failure report must carry a real error code rather than the "No Error Code"
            // placeholder.
            Assert.DoesNotContain("No Error Code", mReports.ToString());
            Assert.Equal("old", File.ReadAllText(Host.In("lib", "old.txt")));
            Assert.False(File.Exists(Host.In("lib", "a.txt")));
            Assert.Equal("top", File.ReadAllText(Host.In("top.txt")));
            Assert.DoesNotContain("\"result\":\"success\"", mReports.ToString());
            Assert.Equal("Running", Host.Service(CONTROLLER));
            // The daemon is left in whatever status it had, so StopPending stays StopPending.
            Assert.Equal(daemonStatus, Host.Service(DAEMON));
        }

        [Fact]
        public async Task UnsentReportIsPostedAtTheNextTickBeforeThePoll()
        {
            // No server is running yet, so posting this report (error code "7") fails and leaves
            // it unsent; the Task comes back as object from Call and is awaited.
            await (Task)Host.Call(mUpgrader, "ReportUpgradeStatusAsync", false, "unsent report", "7");
            mServer = new UpgradeServer(mPort, mReports);

            Tick();

            // The report sent late reaches the server on this single tick, which also polls and
            // gets noUpgradeRequired.
            Assert.Contains("unsent report", mReports.ToString());
            AssertNextPollAfter(LONG_INTERVAL_MINS);
        }

        [Fact]
        public void LongMessagesAreSplitIntoEntriesOfAtMost2500Characters()
        {
            // With the "<()>\n" of an empty member name, the text is 6000 characters.
            typeof(IxmeRen.IxmeRen).Assembly.GetType("IxmeRen.Utils.PxLogger").GetMethod("Debug")
                .Invoke(null, new object[] { new string('x', 5995), EventLogEntryType.Information, "", "" });

            Assert.Equal(new[] { 2500, 2500, 1000 }, Host.LastEntryLengths("IxmeRenLog", 3));
        }

        /// <summary>Runs one timer tick and waits until it has set the next poll.</summary>
        private void Tick()
        {
            Host.Call(mUpgrader, "OnTimerUpdateAsync", null, null);
            // Timer.Enabled turning true marks the end of the tick; WaitFor gives it up to about
            // 60 s.
            Host.WaitFor(() => Timer.Enabled);
        }

        private void AssertNextPollAfter(int minutes)
        {
            Assert.True(Timer.Enabled);
            // The interval may run up to 5% over: for 10 minutes, anything from 600000 to 630000
            // ms passes.
            Assert.InRange(Timer.Interval, minutes * 60000, minutes * 60000 * 1.05);
        }

        private void Serve(string package, int minutesToUpgrade)
        {
            // The download path answers 403 unless a request carries X-Upgrade-Token: token-1; the
            // upgrade time is relative to now, so 60 is ahead and -1 is already past.
            mServer = new UpgradeServer(mPort, mReports, package, DateTime.Now.AddMinutes(minutesToUpgrade), "X-Upgrade-Token", "token-1");
        }

        /// <summary>A zip of files that hold their own names, and a copy of the installed IxmeRen.exe when asked.</summary>
        private static string Package(bool withSameUpgrader, params string[] files)
        {
            // The package folder lives under Root, which Reset deletes, so it starts empty in each
            // test; CreateFromDirectory throws if the zip already exists, so each test builds one
            // package at most.
            string dir = Path.Combine(Host.Root, "package");
            foreach (string file in files)
            {
                // Each file's text is its own relative path, for example "lib/a.txt" holds
                // "lib/a.txt".
                Host.Write(Path.Combine(dir, file), file);
            }
            if (withSameUpgrader)
            {
                File.Copy(Host.In("IxmeRen.exe"), Path.Combine(dir, "IxmeRen.exe"));
            }
            string zip = Path.Combine(Host.Root, "package.zip");
            ZipFile.CreateFromDirectory(dir, zip);
            return zip;
        }
    }
}
