/*
 * Runs as a Windows service that polls for upgrade info on a timer, downloads and MD5-verifies an
 * upgrade zip, and applies it to the directory holding its own executable. Each tick first retries
 * any unsent status report, then fetches upgrade info into a shared field that the checksum,
 * download and time-window steps all read. If the package carries a changed copy of this
 * executable, control passes to a daemon service and this service stops. Otherwise, inside the
 * allowed time window, external services are stopped, the install is zipped as a backup, package
 * files are copied over it and services are restarted, with the backup restored if copying or
 * restarting fails.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxmeRen.Utils;
using Debug = IxmeRen.Utils.PxLogger;

namespace IxmeRen
{
    /// <summary>
    /// IxmeRen main class
    /// </summary>
    public class IxmeRen : ServiceBase
    {
        #region Constants
        private const float APP_VERSION = 1.0F;
        /// <summary>
        /// These two libraries and this executable are skipped when copying, so an upgrade never
        /// overwrites files this service has loaded; a changed executable goes through the daemon
        /// handoff instead.
        /// </summary>
        private const string SELF_NEWTONSOFT_DLL = "Newtonsoft.Json.dll";
        private const string SELF_NET_HTTP_DLL = "System.Net.Http.Formatting.dll";

        private const string SELF_EXECUTABLE_NAME = "IxmeRen.exe";
        private const string ALOHA_USERPROG_NAME = "pxalohaui.exe";

        /// <summary>
        /// Both zips sit directly in the install directory and are excluded by name from every
        /// copy, so they are never backed up or overwritten.
        /// </summary>
        private const string UPGRADE_ZIP_FILENAME = "new_PXC.zip";
        private const string BACKUP_ZIP_FILENAME = "ControllerBackup.zip";
        /// <summary>
        /// The directory constants end in a backslash so they can be appended straight to mCurrDir,
        /// which also ends in one.
        /// </summary>
        private const string UPGRADE_DIR_PATH = @"Upgrade\";
        private const string TMP_DIR_PATH = @"tmp\";
        private const string LIB_DIR_PATH = @"lib\";
        private const string BACKUP_DIR_PATH = @"Backup\";
        private const string CONFIG_DIR_PATH = @"config\";

        /// <summary>
        /// Config keys; their values are read in minutes and clamped by ReadConfigValues.
        /// </summary>
        private const string CONFIG_SHORT_INTERVAL = "SHORT_INTERVAL_MINS"; //interval in mins
        private const string CONFIG_LONG_INTERVAL = "LONG_INTERVAL_MINS"; //interval in mins
        private const string CONFIG_ACCEPTABLE_TIME_SPAN = "TIME_SPAN_MINS"; //interval in mins

        private const string PXC_SERVICE_NAME = "Allatec Controller";

        private const string DAEMON_SERVICE_NAME = "PxDaemonService";

        /// <summary>
        /// Wrapper batch scripts, resolved relative to mCurrDir, used to stop, uninstall, install
        /// and start the controller service.
        /// </summary>
        private const string UNINSTALL_YAJSW_SERVICE = @"yajsw\bat\uninstallService.bat";
        private const string INSTALL_YAJSW_SERVICE = @"yajsw\bat\installService.bat";
        private const string START_YAJSW_SERVICE = @"yajsw\bat\startService.bat";
        private const string STOP_YAJSW_SERVICE = @"yajsw\bat\stopService.bat";

        /// <summary>
        /// Lower bound applied to all three configured values; anything below it is raised to it.
        /// </summary>
        private const int MIN_INTERVAL_ALLOWED_MINS = 10; //10 mins
        private const int DEFAULT_SHORT_POLL_INTERVAL_MINS = 30; //30 mins
        private const int DEFAULT_LONG_POLL_INTERVAL_MINS = 360; //360 mins
        private const int DEFAULT_ACCEPTABLE_TIME_SPAN_MINUTES = 60; //60 mins
        /// <summary>
        /// Minutes to milliseconds: 60 s times 1000 ms.
        /// </summary>
        private const int MINS_TO_MILLIESECONDS_MULTIPLIER = 60000;
        /// <summary>
        /// Custom command code sent to the daemon service through ExecuteCommand when the package
        /// carries a changed copy of this executable.
        /// </summary>
        private const int NOTIFY_UPDATE_UPGRADER = 129;
        #endregion

        #region Instance Vars
        /// <summary>
        /// Created once on the first StartTimer call and reused; each schedule stops it, sets a new
        /// interval and starts it again.
        /// </summary>
        private System.Timers.Timer mTimer;

        private HttpRestMessenger mHttpRestMessenger;

        /// <summary>
        /// Result of the latest poll, read by the checksum, download, self-update and time-window
        /// steps, so it must be fetched before any of them run.
        /// </summary>
        private UpgradeInfoDataModel mUpgradeInfo;

        /// <summary>
        /// Holds at most one report that could not be posted; it is cleared after a successful post
        /// and retried on the next tick.
        /// </summary>
        private PostUpgradeStatusDataModel mUpgradeStatusDataModel;

        private System.ComponentModel.IContainer components = null;
        private System.Diagnostics.EventLog eventLog1;

        /// <summary>
        /// Install directory with a trailing backslash, the root for every path this class builds.
        /// </summary>
        private string mCurrDir = string.Empty;
        private int mShortPollInterval = DEFAULT_SHORT_POLL_INTERVAL_MINS;
        private int mLongPollInterval = DEFAULT_LONG_POLL_INTERVAL_MINS;
        private int mAcceptableTimeSpanMins = DEFAULT_ACCEPTABLE_TIME_SPAN_MINUTES;
        /// <summary>
        /// Set when DoUpgrade begins and reset to MinValue when it fails; it is sent as the start
        /// time in each status report.
        /// </summary>
        private DateTime mUpgradeStartTime = DateTime.MinValue;
        #endregion

        public IxmeRen()
        {
            // InitializeComponent also creates an EventLog, which the next line replaces with one
            // bound to this service's own source and log.
            InitializeComponent();
            eventLog1 = new System.Diagnostics.EventLog();
            if (!System.Diagnostics.EventLog.SourceExists("PxUpgraderSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("PxUpgraderSource", "IxmeRenLog");
            }
            eventLog1.Source = "PxUpgraderSource";
            eventLog1.Log = "IxmeRenLog";
            // The logger receives the event log by reference and is initialised before any Debug
            // call below.
            PxLogger.Init(ref eventLog1, APP_VERSION);

            //refresh configCache in memory
            Config.RefreshConfigCache();

            // Application.ExecutablePath gives the service executable, so every path is relative
            // to the install directory rather than the working directory.
            mCurrDir = Path.GetDirectoryName(Application.ExecutablePath) + @"\";
            mHttpRestMessenger = new HttpRestMessenger();
            PxLogger.Debug("IxmeRen() Ctor Done");
        }

        #region ConfigUtils
        private void ReadConfigValues()
        {
            // Missing values fall back to the defaults: 360 minutes for the long interval, 30 for
            // the short one and 60 for the time span.
            mLongPollInterval = Config.GetIntValueWithDefault(CONFIG_LONG_INTERVAL, DEFAULT_LONG_POLL_INTERVAL_MINS);
            mShortPollInterval = Config.GetIntValueWithDefault(CONFIG_SHORT_INTERVAL, DEFAULT_SHORT_POLL_INTERVAL_MINS);
            mAcceptableTimeSpanMins = Config.GetIntValueWithDefault(CONFIG_ACCEPTABLE_TIME_SPAN, DEFAULT_ACCEPTABLE_TIME_SPAN_MINUTES);

            //sanity check read values
            mLongPollInterval = (mLongPollInterval > MIN_INTERVAL_ALLOWED_MINS) ? mLongPollInterval : MIN_INTERVAL_ALLOWED_MINS;
            // Like the long interval above, each value is raised to at least
            // MIN_INTERVAL_ALLOWED_MINS: a configured 5 becomes 10, while 10 and 45 are kept.
            mShortPollInterval = (mShortPollInterval > MIN_INTERVAL_ALLOWED_MINS) ? mShortPollInterval : MIN_INTERVAL_ALLOWED_MINS;
            mAcceptableTimeSpanMins = (mAcceptableTimeSpanMins > MIN_INTERVAL_ALLOWED_MINS) ? mAcceptableTimeSpanMins : MIN_INTERVAL_ALLOWED_MINS;
        }
        #endregion

        #region HttpRest
        private async Task GetPXCUpgradeInfoAsync()
        {
            // The result replaces the shared field; callers read mUpgradeInfo afterwards rather
            // than a return value.
            mUpgradeInfo = await mHttpRestMessenger.GetSoftwareUpgradeInfoAsync();
        }

        /// <summary>
        /// Resends a stored failed report. It keeps the report when the post returns false, and it
        /// logs and swallows exceptions so the timer tick can go on to poll.
        /// </summary>
        private async Task MaybeRetrySavedReportUpgradeStatusAsync()
        {
            try
            {
                if (mUpgradeStatusDataModel != null)
                {
                    if (await mHttpRestMessenger.PostSoftwareUpgradeStatusAsync(mUpgradeStatusDataModel))
                    {
                        mUpgradeStatusDataModel = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
            }
        }

        private async Task ReportUpgradeStatusAsync(bool isUpgradeSuccessful, String errorMsg = null, string errorCode = null)
        {
            Debug.Debug("ReportUpgradeStatus isUpgradeSuccessful = " + isUpgradeSuccessful + ((string.IsNullOrEmpty(errorMsg)) ? "" : ", error message = " + errorMsg), EventLogEntryType.Information);
            // The pending report is retried before it is overwritten below, so an older unsent
            // report gets one more attempt instead of being replaced outright.
            await MaybeRetrySavedReportUpgradeStatusAsync();
            mUpgradeStatusDataModel = new PostUpgradeStatusDataModel()
            {
                isUpgradeSuccessful = isUpgradeSuccessful,
                errorMessage = errorMsg,
                errorCode = errorCode,
                upgradeStartTime = mUpgradeStartTime,
                upgradeFinishTime = DateTime.UtcNow//we always finish upgrade in UTC(GMT) time regardless of device timezone
            };
            // If this post fails, the report stays in mUpgradeStatusDataModel and the next timer
            // tick retries it.
            if (await mHttpRestMessenger.PostSoftwareUpgradeStatusAsync(mUpgradeStatusDataModel))
            {
                mUpgradeStatusDataModel = null;
            }
        }
        #endregion

        #region TimerRelated
        private void StartTimer(bool isLongInterval = true)
        {
            // The long interval is used after a completed check or upgrade; the short one while an
            // upgrade waits for its time window, and at service start.
            int intervalInMins = (isLongInterval) ? mLongPollInterval : mShortPollInterval;

            if (mTimer == null)
            {
                mTimer = new System.Timers.Timer();
                mTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimerUpdateAsync);
            }

            // Stopping first lets a reused timer restart its countdown from the new interval.
            mTimer.Stop();
            //intervalInMinutes +0-5% randomization to distribute devices
            Random rand = new Random();
            // Example: 30 minutes gives 1,800,000 ms, and 5% of that is 90,000, so the next line
            // adds 0 to 89,999 ms. The product fits in an int only for intervals up to 35,791
            // minutes.
            int intervalInMilliSecs = intervalInMins * (MINS_TO_MILLIESECONDS_MULTIPLIER);
            intervalInMilliSecs += rand.Next(0, (int)Math.Floor(intervalInMilliSecs * 0.05));//Randomize 0 - 5% 

            Debug.Debug("StartTimer with intervalInMins = " + intervalInMins + ", actual interval in milliseconds = " + intervalInMilliSecs);
            mTimer.Interval = intervalInMilliSecs;
            mTimer.Start();
        }

        /// <summary>
        /// Runs as async void from the timer's Elapsed event, so the catch below handles every
        /// exception; each path restarts the timer, except the self-update handoff.
        /// </summary>
        private async void OnTimerUpdateAsync(object sender, System.Timers.ElapsedEventArgs args)
        {
            Debug.Debug("OnTimerUpdateAsync");
            try
            {
                // The timer is stopped while the tick awaits network and file work, so ticks
                // cannot overlap; each exit path below schedules the next one.
                mTimer.Stop();

                //FETCH PXC UPGRADE INFO
                //NOTE: We check for yet to be reported upgrade status every time we're polling for new upgradeInfo
                //We initially check for the reporting just after starting up the service. Reporting might not succeed if 
                //network might not be available. Moving the retry inside the Timer interval helps
                await MaybeRetrySavedReportUpgradeStatusAsync(); //Maybe retry save report upgrade status
                await GetPXCUpgradeInfoAsync(); //Request for new upgrade

                // The zip on disk is only downloaded again when its MD5 does not match the
                // expected checksum, so a verified zip from an earlier tick is reused.
                if (mUpgradeInfo.shouldUpgrade)
                {
                    if (!DoesDownloadedUpgradeZipMatchChecksum())
                    {
                        await DownloadFileAndExtractAsync();
                    }
                    // Restores the extracted package when the zip was reused but the Upgrade
                    // directory was removed, for example after a failed upgrade.
                    ExtractUpgradeZipIfNotExist();
                    // When the package carries a changed copy of this executable, the daemon
                    // handles the update; the timer is not restarted because this service stops.
                    if (DoesSelfNeedUpdating())
                    {
                        NotifyDaemonAndStopSelf();
                        return;
                    }

                    //check for upgrade time
                    DateTime now = DateTime.Now;
                    Debug.Debug("OnTimerUpdate, " +
                            "\n\tnow = " + now.ToLongTimeString() +
                            "\n\tmUpgradeTime = " + mUpgradeInfo.upgradeTime.ToLongTimeString() +
                            "\n\tmaxDateTime = " + mUpgradeInfo.upgradeTime.AddMinutes(mAcceptableTimeSpanMins).ToLongTimeString());
                    // The window is half-open: with upgradeTime 02:00 and a 60-minute span, any
                    // now from 02:00 up to but not including 03:00 triggers the upgrade.
                    if (now >= mUpgradeInfo.upgradeTime && now < mUpgradeInfo.upgradeTime.AddMinutes(mAcceptableTimeSpanMins))
                    {
                        DoUpgrade();
                        StartTimer(true);
                        return;
                    }
                    else
                    {
                        // Outside the window, polling switches to the short interval so the window
                        // is not missed.
                        StartTimer(false);
                        return;
                    }
                }
                else
                {
                    StartTimer(true);
                }
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                // Failures are reported only when an upgrade was actually pending.
                if (mUpgradeInfo != null && mUpgradeInfo.shouldUpgrade)
                {
                    //report upgrade failure
                    ReportUpgradeStatusAsync(false, "Exception! Ex:\n" + ex.ToString(), ex.HResult.ToString());
                }
                StartTimer(true);
                return;
            }
        }
        #endregion

        #region UpgradeRelated
        /// <summary>
        /// Applies the extracted package. doRestore marks the point from which files in the install
        /// directory may have changed. A failure before copying only cleans up and restarts
        /// services. A failure during copying or restart restores the backup zip first. Both paths
        /// report the failure synchronously before any restore.
        /// </summary>
        private void DoUpgrade()
        {
            Debug.Debug("DoUpgrade", EventLogEntryType.Information);

            bool doRestore = false;
            string upgradeDirPath = this.mCurrDir + UPGRADE_DIR_PATH;
            string backupDirPath = this.mCurrDir + BACKUP_DIR_PATH;

            try
            {
                mUpgradeStartTime = DateTime.UtcNow;//consider start time for upgrade as of now
                // Services are stopped before the backup so their files are not held open while
                // being read or replaced.
                StopExternalServices();
                CreateBackup();
                ExtractUpgradeZipIfNotExist();

                // From here on, the install directory may hold a mix of old and new files, so any
                // failure must restore from the backup zip.
                doRestore = true; //copying files onwards we need to restore from backup (if something goes wrong)
                CopyFilesToCurrDirFrom(upgradeDirPath);
                StartExternalServices();
                doRestore = false;

                // On success both working directories are removed; the backup zip itself stays on
                // disk until the next CreateBackup deletes it.
                DeleteDirectory(upgradeDirPath);
                DeleteDirectory(backupDirPath);
                ReportUpgradeStatusAsync(true);
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                mUpgradeStartTime = DateTime.MinValue;//reset start time
                DeleteDirectory(upgradeDirPath);
                // Waits for the report so the failure is posted, or stored for retry, before the
                // restore below starts.
                ReportUpgradeStatusAsync(false, "DoUpgrade failed due to " + ex.ToString(), ex.HResult.ToString()).Wait();
                try
                {
                    // The backup directory is deleted and services are started whether or not a
                    // restore ran, since StopExternalServices already stopped them.
                    if (doRestore) RestoreFromBackup();
                    DeleteDirectory(backupDirPath);
                    StartExternalServices();
                }
                catch (Exception ex2)
                {
                    ReportUpgradeStatusAsync(false, "Restore failed due to " + ex2.ToString(), ex2.HResult.ToString()).Wait();
                }
            }
        }

        /// <summary>
        /// Replaces any existing zip, downloads the new one, verifies it against the expected
        /// checksum and extracts it into the Upgrade directory. Any failure is logged with its
        /// inner exception and rethrown to the timer tick.
        /// </summary>
        private async Task DownloadFileAndExtractAsync()
        {
            try
            {
                //remove if pre-existing upgrade file
                string zipFilePath = mCurrDir + UPGRADE_ZIP_FILENAME;
                // The old zip is removed first, so a failed download cannot leave a stale file
                // that passes the next checksum test.
                DeleteFile(zipFilePath);

                await mHttpRestMessenger.DownloadFileAsync(zipFilePath, mUpgradeInfo.downloadURL, mUpgradeInfo.additionalDownloadHeaders);

                //check for md5 checksum match with upgradeInfo
                if (!DoesDownloadedUpgradeZipMatchChecksum())
                {
                    //we delete the upgrade zip & and break out of upgrade
                    DeleteFile(zipFilePath);
                    // The mismatched zip is already deleted, so the next tick downloads it again.
                    throw new Exception("ERROR CheckSum Verification Failed");
                }

                //Download was successful so we extract it
                GC.Collect();
                // Together with the collection above, this runs pending finalizers before the zip
                // is opened for extraction.
                GC.WaitForPendingFinalizers();
                // Extraction clears the Upgrade directory first, so it holds only this package's
                // files.
                ExtractZipToDirectory(zipFilePath, mCurrDir + UPGRADE_DIR_PATH);
            }
            catch (Exception ex)
            {
                string msg = "Exception! ex:\n" + ex.ToString();
                if (ex.InnerException != null)
                    msg += "\n ex.Inner:\n " + ex.InnerException.ToString();
                Debug.Debug(msg, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Compares the packaged copy of this executable with the running one; it returns false
        /// when the package has no copy or the copies are identical.
        /// </summary>
        private bool DoesSelfNeedUpdating()
        {
            string downloadedUpgraderExeFilePath = mCurrDir + UPGRADE_DIR_PATH + SELF_EXECUTABLE_NAME;
            if (File.Exists(downloadedUpgraderExeFilePath))
            {
                Debug.Debug("DownloadedUpgraderExeFilePath of [" + downloadedUpgraderExeFilePath + "], exists!", EventLogEntryType.Information);
                FileInfo currFileInfo = new FileInfo(mCurrDir + SELF_EXECUTABLE_NAME);
                FileInfo downloadedFileInfo = new FileInfo(downloadedUpgraderExeFilePath);
                if (!AreFilesEqual(currFileInfo, downloadedFileInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The directory's presence is taken as proof that it holds the current package; it is
        /// extracted only when the directory is missing, and an absent zip throws.
        /// </summary>
        private void ExtractUpgradeZipIfNotExist()
        {
            string upgradeDirPath = mCurrDir + UPGRADE_DIR_PATH;
            if (!Directory.Exists(upgradeDirPath))
            {
                ExtractZipToDirectory(mCurrDir + UPGRADE_ZIP_FILENAME, upgradeDirPath);
            }
        }

        /// <summary>
        /// Makes sure the daemon service is running, sends it the custom command, then stops this
        /// service. If no daemon service is installed, this service still stops.
        /// </summary>
        private void NotifyDaemonAndStopSelf()
        {
            Debug.Debug("NotifyDaemonAndStopSelf", EventLogEntryType.Information);
            if (mTimer != null) mTimer.Stop();
            ServiceController daemonControllerService;
            if (TryGetService(DAEMON_SERVICE_NAME, out daemonControllerService))
            {
                using (daemonControllerService)
                {
                    if (daemonControllerService.Status != ServiceControllerStatus.Running)
                    {
                        daemonControllerService.Start();
                        // WaitForStatus has no timeout here, so the command is only sent once the
                        // daemon reports Running.
                        daemonControllerService.WaitForStatus(ServiceControllerStatus.Running);
                    }
                    daemonControllerService.ExecuteCommand(NOTIFY_UPDATE_UPGRADER);
                }
            }
            Stop();
        }

        /// <summary>
        /// Copies the install directory, minus the exclusions in CopyFiles, into Backup, zips that
        /// to ControllerBackup.zip and deletes the directory, so only the zip remains.
        /// </summary>
        private void CreateBackup()
        {
            Debug.Debug("CreateBackup()", EventLogEntryType.Information);
            try
            {
                string backupFile = mCurrDir + BACKUP_ZIP_FILENAME;
                string backupDir = mCurrDir + BACKUP_DIR_PATH;

                DeleteFile(backupFile);
                DeleteDirectory(backupDir);

                // Directory.GetFiles inside CopyFiles lists every file before copying begins, so
                // the freshly created Backup files are not copied into themselves.
                CopyFiles(mCurrDir, backupDir);
                ZipFile.CreateFromDirectory(backupDir, backupFile);
                DeleteDirectory(backupDir);
            }
            catch (Exception ex)
            {
                string exception = "Exception! ex:\n" + ex.ToString();
                if (ex.InnerException != null)
                {
                    exception += "\nex.Inner = \n" + ex.InnerException.ToString();
                }
                Debug.Debug(exception, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Restores the install directory from the backup zip. If the zip is missing, it logs and
        /// returns without throwing. debugStr records each finished step so that a failure log
        /// shows how far the restore got.
        /// </summary>
        private void RestoreFromBackup()
        {
            string debugStr = "RestoreFromBackup";
            try
            {
                string backupFile = mCurrDir + BACKUP_ZIP_FILENAME;
                if (!File.Exists(backupFile))
                {
                    Debug.Debug("Error!! Tried to restore from backup but backupFile does not exist", EventLogEntryType.Error);
                    return;
                }
                string upgradeDirPath = mCurrDir + UPGRADE_DIR_PATH;
                // The package directory is dropped first so that no half-applied files are left
                // next to the restored ones.
                DeleteDirectory(upgradeDirPath);
                debugStr += "\nupgradeDirPath is deleted";
                // Services are stopped again because the failed upgrade may already have restarted
                // some of them.
                StopExternalServices();
                debugStr += "\nStopExternalServices";
                string backupDirPath = mCurrDir + BACKUP_DIR_PATH;
                ExtractZipToDirectory(backupFile, backupDirPath);
                debugStr += "\nExtractZipToDirectory to backupDirPath done";
                CopyFilesToCurrDirFrom(backupDirPath);
                debugStr += "\nCopy files done";
                DeleteDirectory(backupDirPath);
                debugStr += "\nDeleteDirectory";
                Debug.Debug(debugStr, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString() + "\ndebug = " + debugStr, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Deletes lib first so that files present only in the old lib tree do not survive, then
        /// copies the source tree over the install directory.
        /// </summary>
        private void CopyFilesToCurrDirFrom(string sourceDir)
        {
            Debug.Debug("CopyFilesToCurrDirFrom() sourceFolder = " + sourceDir);
            string libDirPath = mCurrDir + LIB_DIR_PATH;
            DeleteDirectory(libDirPath); 
            CopyFiles(sourceDir, mCurrDir);
        }

        /// <summary>
        /// Mirrors every file under sourceFolder into destFolder, replacing files that already
        /// exist. Config, Upgrade and tmp paths, both zips, this executable, its two libraries, the
        /// user program and locked files are skipped. sourceFolder must end with a backslash for
        /// the prefix tests to match.
        /// </summary>
        private void CopyFiles(String sourceFolder, String destFolder)
        {
            Debug.Debug("CopyFiles() sourceFolder = [" + sourceFolder + "], destFolder = [" + destFolder + "]");
            try
            {
                Array.ForEach(
                    Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories), (originalFileLocation) =>
                    {
                    // Example with sourceFolder C:\app\: C:\app\config\a.ini is skipped, while
                    // C:\app\lib\b.jar is copied to destFolder plus lib\b.jar.
                    FileInfo originalFileInfo = new FileInfo(originalFileLocation);
                    //IGNORE all files under config as well as Upgrade & config directories & the .zip's
                    //Even if file is in Use we skip it for now
                    if (!originalFileInfo.FullName.StartsWith(sourceFolder + CONFIG_DIR_PATH)
                        && !originalFileInfo.FullName.StartsWith(sourceFolder + UPGRADE_DIR_PATH)
                        && !originalFileInfo.FullName.Contains(TMP_DIR_PATH)
                        && !originalFileInfo.Name.Equals(UPGRADE_ZIP_FILENAME)
                        && !originalFileInfo.Name.Equals(BACKUP_ZIP_FILENAME)
                        && !originalFileInfo.Name.Equals(ALOHA_USERPROG_NAME)
                        && !originalFileInfo.Name.Equals(SELF_EXECUTABLE_NAME)
                        && !originalFileInfo.Name.Equals(SELF_NET_HTTP_DLL)
                        && !originalFileInfo.Name.Equals(SELF_NEWTONSOFT_DLL)
                        && !IsFileLocked(originalFileInfo))
                    {
                        // The destination path is built by textual substitution of the source
                        // prefix, so destFolder keeps the same subdirectory layout.
                        FileInfo destFileInfo = new FileInfo(originalFileLocation.Replace(sourceFolder, destFolder));
                        // Overwrite is allowed only when the file already exists; otherwise its
                        // directory is created first, since CopyTo does not create directories.
                        if (destFileInfo.Exists)
                        {
                            originalFileInfo.CopyTo(destFileInfo.FullName, true);
                        }
                        else
                        {
                            Directory.CreateDirectory(destFileInfo.DirectoryName);
                            originalFileInfo.CopyTo(destFileInfo.FullName, false);
                        }
                        }//end if file is not locked
                    }
                );
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Stops the controller through the wrapper stop script only when it is running or
        /// starting, then always runs the uninstall script if it is installed. The daemon is
        /// stopped through the service manager and awaited until Stopped.
        /// </summary>
        private void StopExternalServices()
        {
            Debug.Debug("StopExternalServices()", EventLogEntryType.Information);
            try
            {
                ServiceController pxcControllerService;
                Process cmdProcess;
                if (TryGetService(PXC_SERVICE_NAME, out pxcControllerService))
                {
                    using (pxcControllerService)
                    {
                        if (pxcControllerService.Status.Equals(ServiceControllerStatus.StartPending) || pxcControllerService.Status.Equals(ServiceControllerStatus.Running))
                        {
                            using (cmdProcess = RunYAJSWCommand(STOP_YAJSW_SERVICE))
                            {
                                // ReadToEnd returns only when the script closes its output, so
                                // this call waits for the script to finish before continuing.
                                Debug.Debug("STOP_YAJSW_SERVICE cmd completed with = " + cmdProcess.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                            }
                        }
                        // Uninstalling here means StartExternalServices finds the controller
                        // missing and reinstalls it from the newly copied scripts.
                        using (cmdProcess = RunYAJSWCommand(UNINSTALL_YAJSW_SERVICE))
                        {
                            Debug.Debug("UNINSTALL_YAJSW_SERVICE cmd completed with = " + cmdProcess.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                        }
                    }
                }
                ServiceController daemonControllerService;
                if (TryGetService(DAEMON_SERVICE_NAME, out daemonControllerService))
                {
                    using (daemonControllerService)
                    {
                        if (daemonControllerService.Status.Equals(ServiceControllerStatus.StartPending) || daemonControllerService.Status.Equals(ServiceControllerStatus.Running))
                        {
                            Debug.Debug("daemonControllerService.status = " + daemonControllerService.Status.ToString() + ", calling stop on it", EventLogEntryType.Information);
                            daemonControllerService.Stop();
                            daemonControllerService.WaitForStatus(ServiceControllerStatus.Stopped);
                            Debug.Debug("after call stop and wait for status daemonControllerService.status = " + daemonControllerService.Status.ToString(), EventLogEntryType.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Starts the controller through the wrapper script if it is installed but stopped, or
        /// installs and then starts it if it is missing. Then it starts the daemon without waiting.
        /// A failure is reported synchronously and rethrown to the caller.
        /// </summary>
        private void StartExternalServices()
        {
            try
            {
                Debug.Debug("StartExternalServices()", EventLogEntryType.Information);
                ServiceController pxcControllerService;
                Process cmdProcess;
                if (TryGetService(PXC_SERVICE_NAME, out pxcControllerService))
                {
                    using (pxcControllerService)
                    {
                        // Running and StartPending both count as started, so the start script is
                        // not run twice.
                        if (pxcControllerService.Status != ServiceControllerStatus.Running && pxcControllerService.Status != ServiceControllerStatus.StartPending)
                        {
                            using (cmdProcess = RunYAJSWCommand(START_YAJSW_SERVICE))
                            {
                                Debug.Debug("START_YAJSW_SERVICE cmd completed with = " + cmdProcess.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                            }
                        }
                    }
                }
                else
                {
                    using (cmdProcess = RunYAJSWCommand(INSTALL_YAJSW_SERVICE))
                    {
                        Debug.Debug("INSTALL_YAJSW_SERVICE cmd completed with = " + cmdProcess.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                    }

                    using (cmdProcess = RunYAJSWCommand(START_YAJSW_SERVICE))
                    {
                        Debug.Debug("START_YAJSW_SERVICE cmd completed with = " + cmdProcess.StandardOutput.ReadToEnd(), EventLogEntryType.Information);
                    }
                }
                ServiceController daemonControllerService;
                if (TryGetService(DAEMON_SERVICE_NAME, out daemonControllerService))
                {
                    using (daemonControllerService)
                    {
                        Debug.Debug("daemonControllerService.status = " + daemonControllerService.Status.ToString() + ", if not running will call Start on it", EventLogEntryType.Information);
                        if (daemonControllerService.Status != ServiceControllerStatus.Running && daemonControllerService.Status != ServiceControllerStatus.StartPending)
                        {
                            daemonControllerService.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
                ReportUpgradeStatusAsync(false, "StartExternalServices failed due to " + ex.ToString(), ex.HResult.ToString()).Wait();
                throw;
            }
        }

        /// <summary>
        /// The script path is relative to the install directory; the caller owns the returned
        /// process and must dispose it.
        /// </summary>
        private Process RunYAJSWCommand(string path)
        {
            return RunCommandLine(mCurrDir + path);
        }

        /// <summary>
        /// Returns true only when both the expected and computed checksums are non-empty and equal
        /// ignoring case. A missing zip yields an empty checksum and therefore false. An empty
        /// expected value also gives false.
        /// </summary>
        private bool DoesDownloadedUpgradeZipMatchChecksum()
        {
            string downloadedFile = mCurrDir + UPGRADE_ZIP_FILENAME;
            string downloadedFileChecksum = GetMD5Checksum(downloadedFile);
            bool res = !string.IsNullOrEmpty(mUpgradeInfo.checksumVerifcation) && !string.IsNullOrEmpty(downloadedFileChecksum) && string.Equals(mUpgradeInfo.checksumVerifcation, downloadedFileChecksum, StringComparison.OrdinalIgnoreCase);
            Debug.Debug("DoesDownloadedUpgradeZipMatchChecksum: \n" +
                "\t mUpgradeInfo.checksumVerifcation:" + ((string.IsNullOrEmpty(mUpgradeInfo.checksumVerifcation)) ? "<emptystring>" : mUpgradeInfo.checksumVerifcation) +
                "\n\t downloadedFileCheckSum:" + ((string.IsNullOrEmpty(downloadedFileChecksum)) ? "<emptystring>" : downloadedFileChecksum) +
                "\n\t returning " + res, EventLogEntryType.Information);
            return res;
        }
        #endregion

        #region ServiceOverrides
        protected override void OnStart(string[] args)
        {
            try
            {
                PxLogger.Debug("OnStart", EventLogEntryType.Information);
                ReadConfigValues();

                //start timer
                StartTimer(false); //false = short_interval
            }
            catch (Exception ex)
            {
                PxLogger.Debug("Exception! ex:\n" + ex.ToString(), EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            PxLogger.Debug("OnStop", EventLogEntryType.Information);
            if (mTimer != null)
                mTimer.Stop();

            //cancel async pending http requests
            mHttpRestMessenger.CancelPendingRequests();
        }
        #endregion

        #region OtherPrivateHelpers
        private bool AreFilesEqual(FileInfo leftFile, FileInfo rightFile)
        {
            return (leftFile.Length == rightFile.Length) &&
                   (leftFile.Name.Equals(rightFile.Name)) &&
                   File.ReadAllBytes(leftFile.FullName).SequenceEqual(File.ReadAllBytes(rightFile.FullName));
        }
        private void DeleteDirectory(string dirPath)
        {
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }
        }

        private void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private void ExtractZipToDirectory(string sourceFileZip, string destinationDirPath)
        {
            if (File.Exists(sourceFileZip))
            {
                DeleteDirectory(destinationDirPath);
                Directory.CreateDirectory(destinationDirPath);
                ZipFile.ExtractToDirectory(sourceFileZip, destinationDirPath);
            }
            else
            {
                throw new Exception("Error zip file does not exist when extracting file: <" + sourceFileZip + ">.");
            }
        }

        /// <summary>
        /// Returns the hash as uppercase hex without dashes: BitConverter yields pairs like 9E-10,
        /// and removing the dashes gives 9E10. A missing file gives an empty string.
        /// </summary>
        private string GetMD5Checksum(String filename)
        {
            if (!File.Exists(filename))
            {
                return string.Empty;
            }
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                }
            }
        }

        private Process RunCommandLine(String cmd)
        {
            Debug.Debug("In RunCommandLine with cmd = " + cmd, EventLogEntryType.Information);
            // The path is quoted so install directories with spaces still run; UseShellExecute
            // must be false for stdout to be redirected.
            ProcessStartInfo psi = new ProcessStartInfo("cmd", "/c \"" + cmd + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            return Process.Start(psi);
        }

        /// <summary>
        /// Opening with FileShare.None fails while any other handle is open. Any exception,
        /// including one for missing access, is treated as locked and the file is skipped.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch(Exception)
            {
                Debug.Debug("[Warning!] file [" + file.FullName + "] is locked", EventLogEntryType.Warning);
                return true;
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Matches the exact, case-sensitive service name across all installed services; pService
        /// is null when none match.
        /// </summary>
        private bool TryGetService(string pServiceName, out ServiceController pService)
        {
            ServiceController[] services = ServiceController.GetServices();
            pService = services.FirstOrDefault(serviceController => serviceController.ServiceName == pServiceName);
            return (pService != null);
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Standard designer disposal of the components container before the base class releases
        /// its resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.ServiceName = "IxmeRen";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
        #endregion
    }
}
