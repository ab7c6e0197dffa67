/*
 * Drives PxDaemonService's timer tick, custom-command handler and logger directly, against the
 * file-backed service table and the event logs that Host sets up, and judges the outcome from the
 * table, the files in the install folder and the log entries. Every test begins with Host.Reset,
 * directly or through PrepareUpdate, because all tests share one install folder and one table.
 * PrepareUpdate installs "old" upgrader files and puts "new" ones under Upgrade, so each assertion
 * can tell installed, replaced and backed-up copies apart by their text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>PxDaemonService's jobs, run as the service host runs its handlers.</summary>
    public class DaemonTests
    {
        /// <summary>
        /// These names are the file names in the table folder and the text the tests look for in
        /// the daemon's log, as in "cmd: installed Allatec Controller".
        /// </summary>
        private const string CONTROLLER = "Allatec Controller";
        private const string UPGRADER = "IxmeRen";
        /// <summary>
        /// The custom command handed to OnCustomCommand; UpgraderTests waits for this same 129 in
        /// the daemon's commands file.
        /// </summary>
        private const int NOTIFY_UPDATE_UPGRADER = 129;

        // IxmeRen.exe, the fourth of the upgrader's files, is loaded by these tests: it is only
        // ever replaced by its own copy here.
        private static readonly string[] UPGRADER_FILES = { "IxmeRen.exe.config", "dlls/upgraderservice/Newtonsoft.Json.dll", "dlls/upgraderservice/System.Net.Http.Formatting.dll" };

        [Theory]
        [InlineData(null, true, true)]
        [InlineData("Stopped", false, true)]
        [InlineData("Running", false, false)]
        public void TickInstallsOrStartsTheControllerAsItsStatusNeedsThenStartsTheUpgrader(string controllerStatus, bool installs, bool starts)
        {
            Host.Reset();
            if (controllerStatus != null) Host.SetService(CONTROLLER, controllerStatus);
            Host.SetService(UPGRADER, "Stopped");

            // Null sender and arguments are passed; the call runs the whole tick on this thread
            // before the assertions read anything.
            new PxDaemonService.PxDaemonService().OnTimerUpdate(null, null);

            // Entries are joined so one Contains can search the whole log at once.
            string log = string.Join("\n", Host.Log("PxDaemonServiceLog"));
            Assert.Equal(installs, log.Contains("cmd: installed " + CONTROLLER));
            Assert.Equal(starts, log.Contains("cmd: started " + CONTROLLER));
            Assert.DoesNotContain("Exception!", log);
            Assert.Equal("Running", Host.Service(CONTROLLER));
            Assert.Equal("Running", Host.Service(UPGRADER));
        }

        [Fact]
        public void TickRestoresTheUpgraderFromItsBackupsWhenItCannotStart()
        {
            Host.Reset(); // IxmeRen is not in the table
            // Skip(1) leaves the two dlls; the config file gets no backup in this test.
            foreach (string dll in UPGRADER_FILES.Skip(1))
            {
                Host.Write(Host.In(dll), "current");
                Host.Write(Host.In("BACKUP_" + dll), "backup");
            }

            new PxDaemonService.PxDaemonService().OnTimerUpdate(null, null);

            Assert.All(UPGRADER_FILES.Skip(1), dll => Assert.Equal("backup", File.ReadAllText(Host.In(dll))));
            // The log is expected to hold exactly two entries from StartUpgraderService.
            Assert.Equal(2, Host.Log("PxDaemonServiceLog").Count(entry => entry.Contains("<StartUpgraderService()>\nStartUpgraderService")));
        }

        [Fact]
        public void UpdateCommandReplacesTheUpgraderFilesKeepingBackupsAndRestartsIt()
        {
            PrepareUpdate();
            Host.SetService(UPGRADER, "Running");

            // Call reaches OnCustomCommand by reflection, because it is not public.
            Host.Call(new PxDaemonService.PxDaemonService(), "OnCustomCommand", NOTIFY_UPDATE_UPGRADER);

            Assert.All(UPGRADER_FILES, file => Assert.Equal("new", File.ReadAllText(Host.In(file))));
            // Backups holding "old" show that they were taken from the installed files before
            // those were overwritten.
            Assert.All(UPGRADER_FILES, file => Assert.Equal("old", File.ReadAllText(Host.In("BACKUP_" + file))));
            Assert.Contains(Host.Log("PxDaemonServiceLog"), entry => entry.Contains("status should be stopped now = Stopped"));
            Assert.Equal("Running", Host.Service(UPGRADER));
        }

        [Fact]
        public void UpdateCommandTouchesNothingWhenAFileIsMissingInUpgrade()
        {
            PrepareUpdate();
            // Only the copy under Upgrade goes, so the installed System.Net.Http.Formatting.dll
            // still exists.
            File.Delete(Host.In("Upgrade", UPGRADER_FILES[2]));
            Host.SetService(UPGRADER, "Running");

            Host.Call(new PxDaemonService.PxDaemonService(), "OnCustomCommand", NOTIFY_UPDATE_UPGRADER);

            Assert.All(UPGRADER_FILES, file => Assert.Equal("old", File.ReadAllText(Host.In(file))));
            // No BACKUP_dlls folder means no backup was made before the missing file was found.
            Assert.False(Directory.Exists(Host.In("BACKUP_dlls")));
            Assert.Contains(Host.Log("PxDaemonServiceLog"), entry => entry.Contains("ERROR! UpdateUpgraderService was called, but file"));
            Assert.Equal("Running", Host.Service(UPGRADER));
        }

        [Theory]
        [InlineData(false)] // IxmeRen is not in the table
        [InlineData(true)] // IxmeRen stops while it starts, each time for 30 s
        public async Task UpdateCommandPutsTheBackupsBackWhenTheNewUpgraderCannotStart(bool stopsWhileStarting)
        {
            PrepareUpdate();
            if (stopsWhileStarting)
            {
                Host.SetService(UPGRADER, "Stopped");
                Host.SetService(UPGRADER + ".fails", "");
            }

            // The handler runs on a pool thread so that the two-minute Delay can bound it: if the
            // handler hangs, WhenAny returns the delay and Assert.Same fails.
            Task update = Task.Run(() => Host.Call(new PxDaemonService.PxDaemonService(), "OnCustomCommand", NOTIFY_UPDATE_UPGRADER));

            // The delay uses the test's cancellation token, so a cancelled run does not wait out
            // the two minutes.
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(TimeSpan.FromMinutes(2), TestContext.Current.CancellationToken)));
            Assert.All(UPGRADER_FILES, file => Assert.Equal("old", File.ReadAllText(Host.In(file))));
            Assert.All(UPGRADER_FILES, file => Assert.True(File.Exists(Host.In("BACKUP_" + file))));
        }

        [Fact]
        public void LongMessagesAreSplitIntoEntriesOfAtMost2500Characters()
        {
            Host.Reset();
            // With the "<()>\n" of an empty member name, the text is 6000 characters.
            Host.Call(new PxDaemonService.PxDaemonService(), "DebugPrintToLog", new string('x', 5995), EventLogEntryType.Information, "");

            // 6000 characters split into pieces of at most 2500 gives 2500, 2500 and 1000.
            Assert.Equal(new[] { 2500, 2500, 1000 }, Host.LastEntryLengths("PxDaemonServiceLog", 3));
        }

        private static void PrepareUpdate()
        {
            Host.Reset();
            foreach (string file in UPGRADER_FILES)
            {
                Host.Write(Host.In(file), "old");
                Host.Write(Host.In("Upgrade", file), "new");
            }
            // The Upgrade copy of IxmeRen.exe is the built binary rather than text, so after an
            // update the installed one is still a loadable copy.
            File.Copy(Host.In("IxmeRen.exe"), Host.In("Upgrade", "IxmeRen.exe"));
        }
    }
}
