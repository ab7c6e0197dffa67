/*
 * Keeps two other Windows services running and swaps in new files for one of them. On start a
 * timer is armed and, after a 30-second delay, the controller service is installed or started
 * through YAJSW batch scripts and the IxmeRen service is started; each timer tick repeats those
 * checks. Custom command 129 pauses the timer, stops IxmeRen, backs up its files under a BACKUP_
 * prefix, copies replacements from the Upgrade folder and restarts it, restoring the backups if a
 * later step throws. All paths hang off mCurrDir, and every step reports through DebugPrintToLog
 * to a dedicated event log.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;


namespace PxDaemonService
{
    public partial class PxDaemonService : ServiceBase
    {
        #region Consts and fields

        /// <summary>
        /// Shown with two decimals at the start of every log entry, as "[v1.00] ".
        /// </summary>
        private const float APP_VERSION = 1.00f;

        /// <summary>
        /// 3 × 60 × 60 × 1000 = 10,800,000 ms, used as the timer interval between checks of both
        /// services.
        /// </summary>
        private const int UPGRADER_POLL_INTERVAL = 3 * 60 * 60 * 1000; // 3 hours

        /// <summary>
        /// Largest slice of text, in characters, that DebugPrintToLog puts into one event log
        /// entry; longer text is split into several entries.
        /// </summary>
        private const int MAX_LOGGER_SIZE = 2500;

        /// <summary>
        /// Custom command code that triggers UpdateUpgraderService; Windows only passes codes from
        /// 128 to 255 to a service's OnCustomCommand.
        /// </summary>
        private const int NOTIFY_UPDATE_UPGRADER = 129;

        /// <summary>
        /// Relative to mCurrDir; every entry of UPGRADER_SERVICE_FILES must be present here before
        /// command 129 arrives.
        /// </summary>
        private const string UPGRADE_DIR_PATH = "Upgrade\\";

        private const string BACKUP_PREFIX = "BACKUP_";

        private const string DLL_DIR_PATH = "dlls\\upgraderservice\\";

        /// <summary>
        /// Compared with ServiceName in TryGetService, so it must be the service's key name, not
        /// its display name.
        /// </summary>
        private const string PXC_SERVICE_NAME = "Allatec Controller";

        private const string UPGRADER_SERVICE_NAME = "IxmeRen";

        /// <summary>
        /// Relative paths used both under the Upgrade folder and under mCurrDir; the check, backup,
        /// copy and restore steps all walk this same list in the same order.
        /// </summary>
        private readonly ArrayList UPGRADER_SERVICE_FILES = new ArrayList
                                                            {
		                                                        "IxmeRen.exe",
		                                                        "IxmeRen.exe.config",
		                                                        DLL_DIR_PATH + "Newtonsoft.Json.dll",
		                                                        DLL_DIR_PATH + "System.Net.Http.Formatting.dll"
	                                                        };

        /// <summary>
        /// Both script paths are relative to mCurrDir and are run through cmd by RunYAJSWCommand.
        /// </summary>
        private const string INSTALL_YAJSW_SERVICE = "yajsw\\bat\\installService.bat";
            
        private const string START_YAJSW_SERVICE = "yajsw\\bat\\startService.bat";            

        /// <summary>
        /// Created on the first StartTimer call and reused afterwards; Elapsed runs on a
        /// thread-pool thread, not the service's control thread.
        /// </summary>
        private System.Timers.Timer mTimer;
	    /// <summary>
	    /// Ends with a backslash, so the relative constants are appended straight onto it.
	    /// </summary>
	    private string mCurrDir = string.Empty;
        /// <summary>
        /// True while UpdateUpgraderService is replacing files, so a timer tick skips
        /// StartUpgraderService meanwhile; static, so every instance in the process shares it.
        /// </summary>
        private static bool mIsUpdatingUpgraderSevice ;

        #endregion
        #region Service event handlers
        public PxDaemonService()
        {
            InitializeComponent();
            // Anchors every file path to the executable's folder instead of the process working
            // directory.
            mCurrDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\";

            eventLog1 = new System.Diagnostics.EventLog();
            // Registering the source needs administrative rights; once registered, later starts
            // find it and skip creation.
            if (!System.Diagnostics.EventLog.SourceExists("PxDaemonSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "PxDaemonSource", "PxDaemonServiceLog");
            }
            eventLog1.Source = "PxDaemonSource";
            eventLog1.Log = "PxDaemonServiceLog";

            // Written only after Source and Log are set, since WriteEntry needs a source.
            DebugPrintToLog("PxDaemonService() Ctor", EventLogEntryType.Information);
        }

        #region Timer

        /// <summary>
        /// Stop followed by Start restarts the countdown, so the next tick comes a full interval
        /// after each call, including after command 129.
        /// </summary>
        private void StartTimer()
        {
            if(mTimer == null)
            {
                mTimer = new System.Timers.Timer();
                mTimer.Elapsed += OnTimerUpdate;
                mTimer.Interval = UPGRADER_POLL_INTERVAL;
            }
            mTimer.Stop();
            mTimer.Start();
        }

        /// <summary>
        /// Only prevents further ticks; a handler that is already running finishes on its own.
        /// </summary>
        private void StopTimer()
        {
            if (mTimer != null)
            {
                mTimer.Stop();
            }
        }

        #endregion

        /// <summary>
        /// Chooses by the controller's status: Running or StartPending does nothing, Stopped or
        /// StopPending runs only the start script, and any other status or a missing service runs
        /// install and then start. Exceptions are logged and not rethrown, so callers go on to the
        /// IxmeRen step regardless.
        /// </summary>
        private void InstallAndStartControllerService()
        {
            DebugPrintToLog("InstallAndStartControllerService()", EventLogEntryType.Information);
            try
            {
                bool shouldInstallAndStart = true;

                ServiceController pxcService;
                if (TryGetService(PXC_SERVICE_NAME, out pxcService))
                {
                    using (pxcService)
                    {
                        switch (pxcService.Status)
                        {
                            case ServiceControllerStatus.Running:
                            case ServiceControllerStatus.StartPending:
                                DebugPrintToLog(string.Format("{0} status is {1}. Thus no need to install or start the service", PXC_SERVICE_NAME, pxcService.Status), EventLogEntryType.Information);
                                shouldInstallAndStart = false;
                                break;
                            case ServiceControllerStatus.Stopped:
                            case ServiceControllerStatus.StopPending:
                                DebugPrintToLog(string.Format("{0} status is {1}. Thus just need to start service", PXC_SERVICE_NAME, pxcService.Status), EventLogEntryType.Information);
                                // ReadToEnd blocks until the script closes its output, which holds
                                // this method until the batch file ends before the Process is
                                // disposed.
                                using (Process startProc = RunYAJSWCommand(START_YAJSW_SERVICE))
                                {
                                    DebugPrintToLog("START_YAJSW_SERVICE cmd completed with = " + startProc.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                                }
                                shouldInstallAndStart = false;
                                break;
                            default:
                                DebugPrintToLog(string.Format("{0} status is {1}. Thus will install and start service", PXC_SERVICE_NAME, pxcService.Status), EventLogEntryType.Information);
                                break;
                        }
                    }
                }

                if(shouldInstallAndStart)
                {
                    // Reading install output to the end before launching the start script keeps
                    // the two scripts from overlapping.
                    using (Process installProc = RunYAJSWCommand(INSTALL_YAJSW_SERVICE))
                    {
                        DebugPrintToLog("INSTALL_YAJSW_SERVICE cmd completed with = " + installProc.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                    }
                    using (Process startProc = RunYAJSWCommand(START_YAJSW_SERVICE))
                    {
                        DebugPrintToLog("START_YAJSW_SERVICE cmd completed with = " + startProc.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                    }
                }
                
            }
            catch (Exception ex)
            {
                DebugPrintToLog("Exception! ex:\n " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The timer starts first, so the first tick comes three hours after start; the service
        /// checks are pushed 30 seconds onto a thread-pool task, letting OnStart return without
        /// waiting for them.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            DebugPrintToLog("In OnStart, mCurrDir = " + mCurrDir, EventLogEntryType.Information);

            try
            {
                StartTimer();

                Task.Delay(30 * 1000).ContinueWith((t) =>
                                                       {
                                                           InstallAndStartControllerService();
                                                           StartUpgraderService();    
                                                       });
            }
            catch (Exception ex)
            {
                DebugPrintToLog("Exception! ex:\n " + ex.ToString(), EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// The caller owns the returned Process and must dispose it; callers here also read its
        /// redirected output to the end.
        /// </summary>
        public Process RunYAJSWCommand(string path)
        {
            return RunCommandLine(mCurrDir + path);
        }

        /// <summary>
        /// Runs in this order: verify every new file exists, stop IxmeRen, back up the current
        /// files, copy the new ones, start it again. shouldRestore turns true only after the backup
        /// loop, so a failure while stopping or backing up leaves files as they were and restores
        /// nothing. The flag is cleared on the early return, on success and in the catch.
        /// </summary>
        private void UpdateUpgraderService()
        {
            DebugPrintToLog("UpdateUpgraderService()", EventLogEntryType.Information);
            mIsUpdatingUpgraderSevice = true;
            bool shouldRestore = false;
            try
            {
                //get the path
                string sourceDir = mCurrDir + UPGRADE_DIR_PATH;

                //validate the exe's we need exist
                foreach (string file in UPGRADER_SERVICE_FILES)
                {
                    // Every file is checked before anything is stopped, so a missing file never
                    // leaves IxmeRen stopped with a partial copy.
                    if (!File.Exists(sourceDir + file))
                    {
                        mIsUpdatingUpgraderSevice = false;
                        DebugPrintToLog("ERROR! UpdateUpgraderService was called, but file [" + sourceDir + file + "] does not exist. Not updating, returning...", EventLogEntryType.Error);
                        return;
                    }
                }

                //stop the upgrader service
                ServiceController upgraderService;
                if (TryGetService(UPGRADER_SERVICE_NAME, out upgraderService))
                {

                    using (upgraderService)
                    {
                        DebugPrintToLog("UpdateUpgraderService, upgraderServiceStatus = " + upgraderService.Status.ToString(), EventLogEntryType.Information);
                        // WaitForStatus here has no timeout and blocks until the service reports
                        // Stopped.
                        if (upgraderService.Status == ServiceControllerStatus.Running || upgraderService.Status == ServiceControllerStatus.StartPending)
                        {
                            upgraderService.Stop();
                            upgraderService.WaitForStatus(ServiceControllerStatus.Stopped);
                        }

                        //wait
                        Thread.Sleep(2000);

                        // ServiceController caches Status, so Refresh is needed to read the
                        // current state.
                        upgraderService.Refresh();
                        DebugPrintToLog("UpdateUpgraderService, status should be stopped now = " + upgraderService.Status.ToString(), EventLogEntryType.Information);


                    }
                }
                //Done stopping the service

                //Copy the files to a backup file
                foreach (String file in UPGRADER_SERVICE_FILES)
                {
                    // A missing current file is logged and skipped rather than thrown, so the
                    // update goes ahead without a backup of that file.
                    CreateBackupInCurrDirFor(file);
                }
                shouldRestore = true;

                //Copy Replace with new version files
                DebugPrintToLog("UPGRADER_SERVICE_FILES exists, will copy over file", EventLogEntryType.Information);
                foreach (string file in UPGRADER_SERVICE_FILES)
                {
                    // Overwrites the live file; a missing source is only logged, though the
                    // earlier check already required it.
                    CopyFiles(sourceDir + file, mCurrDir + file);
                }

                //start the Upgrader service
                StartUpgraderService();
                mIsUpdatingUpgraderSevice = false;
            }
            catch (Exception ex)
            {
                mIsUpdatingUpgraderSevice = false;
                DebugPrintToLog("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);

                // Restoring before any backup exists would copy stale or absent BACKUP_ files,
                // hence the guard.
                if (shouldRestore)
                {
                    DebugPrintToLog("shouldRestore is true. Thus will try to restore from backup for UPGRADER_SERVICE_FILES", EventLogEntryType.Information);
                    try
                    {
                        RestoreUpgraderServiceFromBackup();
                        StartUpgraderService();
                    }
                    catch (Exception innerEx)
                    {
                        DebugPrintToLog("Exception! During restore, innerEx:\n" + innerEx, EventLogEntryType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each BACKUP_ file over its live counterpart; entries without a backup are logged
        /// and left untouched.
        /// </summary>
        private void RestoreUpgraderServiceFromBackup()
        {
            DebugPrintToLog("RestoreUpgraderServiceFromBackup", EventLogEntryType.Information);
            //restore from the old files
            foreach (String file in UPGRADER_SERVICE_FILES)
            {
                RestoreFromBackupInCurrDirFor(file);
            }
        }

        /// <summary>
        /// Logs and rethrows on failure, so each caller decides whether to restore. Example: status
        /// Stopped leads to Start, a wait of up to 30 seconds, a 3-second pause and a refresh; if
        /// the status is then still StartPending or Stopped, an exception is thrown. A missing
        /// service also throws.
        /// </summary>
        private void StartUpgraderService()
        {
            DebugPrintToLog("StartUpgraderService", EventLogEntryType.Information);
            try
            {
                ServiceController upgraderService;
                if(TryGetService(UPGRADER_SERVICE_NAME, out upgraderService))
                {
                    using (upgraderService)
                    {
                        switch (upgraderService.Status)
                        {
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.Running:
                                DebugPrintToLog("IxmeRen status is " + upgraderService.Status + ", not doing anything.", EventLogEntryType.Information);
                               break;
                            default:
                                DebugPrintToLog("IxmeRen status is " + upgraderService.Status + ", staring service", EventLogEntryType.Information);
                                upgraderService.Start();
                                // Waits at most 30 seconds, as the service control manager does for
                                // a start; a service that stops while it starts ends in a timeout.
                                upgraderService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                                break;
                        }

                        // The pause lets a service that exits soon after reaching Running show up
                        // as not running after Refresh.
                        Thread.Sleep(3000);
                        upgraderService.Refresh();
                        if (upgraderService.Status != ServiceControllerStatus.Running)
                        {
                            throw new Exception(string.Format("Unable to start {0}, current status = {1}", upgraderService.DisplayName, upgraderService.Status));
                        }
                    }
                }
                else
                {
                    throw new Exception(UPGRADER_SERVICE_NAME + " service does not exist");
                }
            }
            catch (Exception ex)
            {
                DebugPrintToLog("Exception! ex:\n " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// The controller check runs on every tick; the IxmeRen start is skipped during an update.
        /// If the start throws, whatever BACKUP_ files a previous update left are copied back and
        /// the start is tried once more, with any second failure only logged.
        /// </summary>
        public void OnTimerUpdate(object sender, System.Timers.ElapsedEventArgs args)
        {
            DebugPrintToLog("OnTimerUpdate", EventLogEntryType.Information);
            InstallAndStartControllerService();
            try
            {
                if (!mIsUpdatingUpgraderSevice)
                {
                    StartUpgraderService();
                }
            }
            catch (Exception ex)
            {
                DebugPrintToLog("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                try
                {
                    RestoreUpgraderServiceFromBackup();
                    StartUpgraderService();
                }
                catch (Exception innerEx)
                {
                    DebugPrintToLog("Exception! During restore, innerEx:\n" + innerEx, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Only the timer stops; the controller and IxmeRen services keep running.
        /// </summary>
        protected override void OnStop()
        {
            DebugPrintToLog("In OnStop.", EventLogEntryType.Information);
            StopTimer();
        }

        /// <summary>
        /// Stopping the timer keeps ticks from firing during the update, and StartTimer afterwards
        /// begins a fresh full interval. Any other code goes to the base handler.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            DebugPrintToLog("OnCustomCommand with command = " + command, EventLogEntryType.Information);
            try
            {
                if (NOTIFY_UPDATE_UPGRADER == command)
                {
                    StopTimer();
                    UpdateUpgraderService();
                    StartTimer();
                }
                else
                {
                    base.OnCustomCommand(command);
                }
            }
            catch (Exception ex)
            {
                DebugPrintToLog("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Overwrites any earlier backup, so only the files from the latest update are kept. The
        /// parent folder is created first because for the dlls entries the BACKUP_ prefix yields a
        /// new top-level folder.
        /// </summary>
        private void CreateBackupInCurrDirFor(string fileName)
        {
            string sourcePath = mCurrDir + fileName;
            if (File.Exists(sourcePath))
            {
                string destPath = mCurrDir + BACKUP_PREFIX + fileName;

                DirectoryInfo directory = Directory.GetParent(destPath);

                if(!directory.Exists)
                    directory.Create();

                File.Copy(sourcePath, destPath, true);
            }
            else
            {
                DebugPrintToLog("Error Source file <" + sourcePath + "> does not exist", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Mirror of CreateBackupInCurrDirFor, copying from the BACKUP_ path back over the live
        /// file.
        /// </summary>
        private void RestoreFromBackupInCurrDirFor(string fileName)
        {
            string sourcePath = mCurrDir + BACKUP_PREFIX + fileName;
            if (File.Exists(sourcePath))
            {
                string destPath = mCurrDir + fileName;
                File.Copy(sourcePath, destPath, true);
            }
            else
            {
                DebugPrintToLog("Error Backup file <" + sourcePath + "> does not exist", EventLogEntryType.Error);
            }
        }

        private void CopyFiles(string sourceFullpath, string destinationFullPath)
        {
            if (File.Exists(sourceFullpath))
            {
                File.Copy(sourceFullpath, destinationFullPath, true);
            } 
            else
            {
                DebugPrintToLog("Error source file <" + sourceFullpath + "> does not exist", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Enumerates every installed service on each call and matches ServiceName with an exact,
        /// case-sensitive comparison; pService is null and the result false when none matches.
        /// </summary>
        private bool TryGetService(string pServiceName, out ServiceController pService)
        {
            ServiceController[] services = ServiceController.GetServices();

            pService = services.FirstOrDefault(serviceController => serviceController.ServiceName == pServiceName);

            return pService != null;
        }


        public Process RunCommandLine(string cmd)
        {
            DebugPrintToLog("In RunCommandLine with cmd = " + cmd, EventLogEntryType.Information);

            // The doubled quotes survive cmd's stripping of the outer pair, so a path like
            // C:\Program Files\X\yajsw\bat\startService.bat stays quoted. Redirecting output needs
            // UseShellExecute false; callers must read StandardOutput to the end.
            return Process.Start(new ProcessStartInfo("cmd", "/c \"\"" + cmd + "\"\"") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>
        /// Each entry is "[v1.00] [HH:mm:ss.ffff]\n" followed by "&lt;Caller()&gt;\n" and the text,
        /// with the caller filled in by CallerMemberName. The size check covers the caller tag and
        /// text but not the prefix. Example: 6000 characters become entries of 2500, 2500 and 1000,
        /// each carrying the same prefix.
        /// </summary>
        private void DebugPrintToLog(string text, System.Diagnostics.EventLogEntryType logType = EventLogEntryType.Information, [CallerMemberName] string memberName = "")
        {
            try
            {
                string version = "[v" + APP_VERSION.ToString("n2" /* 2 decimal places */) + "] ";
                string time = "[" + DateTime.Now.ToString("HH:mm:ss.ffff" /* 24 hour time format */) + "]";
                string versionAndTimePrefix = version + time + "\n";
                text = "<" + memberName + "()>\n" + text;
                if (text.Length > MAX_LOGGER_SIZE)
                {
                    int printedLen = 0;
                    do
                    {
                        int partLen;
                        if (printedLen + MAX_LOGGER_SIZE <= text.Length)
                            partLen = MAX_LOGGER_SIZE;
                        else
                            partLen = text.Length - printedLen;

                        string textPart = text.Substring(printedLen, partLen);
                        printedLen = printedLen + partLen;
                        eventLog1.WriteEntry(versionAndTimePrefix + textPart, logType);
                    } while (printedLen + 1 <= text.Length);
                }
                else
                    eventLog1.WriteEntry(versionAndTimePrefix + text, logType);
            }
            catch (Exception ex)
            {
                // Not guarded itself, so a failure here escapes to the caller.
                eventLog1.WriteEntry("Exception in DebugPrintToLog! Ex:\n" + ex.ToString(), EventLogEntryType.Error);
            }
        }
        #endregion

    }
}
