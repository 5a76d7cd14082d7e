/*
 * Runs an update search and a download-and-install pass through the SDK singleton, and mirrors
 * their progress into two XML files: one holding stage, percentage and step, and one holding
 * per-package download and install results. During StartSearch a separate reporter thread polls
 * the SDK's current task and eases a displayed percentage toward it, while the calling thread
 * blocks in the SDK call. Cancellation tokens and the processfinished flag end that loop. Stop and
 * Pause may be called from other threads; Stop goes through the locked thread-status state
 * machine, so a cancel that arrives during a critical step is held as pending and honoured
 * afterwards. Most search errors become a metric result code, a localized message in the progress
 * file and a shutdown of the environment.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

using Tvsu.Sdk.Event;
using XmlHelp=Tvt.XmlHelp.XmlHelp;
using System.Diagnostics;
using Common.tvt_util;
using Tvsu.Beans;
using Tvsu.Util;

using Tvsu.Sdk;
using Tvt.FileDownloader;
using Tvsu.Util.Log;
using Tvt.ConnectionSettings;
using Common;

using Tvt.XmlPackageProcessor;
using Tvsu.Nls;
using System.IO;
using System.Xml.Serialization;
using Tvsu.Environment;
using Tvsu.Engine.Process;
using Tvt.UNC_Authenticator;
using Tvt.Helpcenter.LocalRepositoryIndexProcessor;

namespace Tvsukernel.Logic
{
    public class ProgressThreadEService
    {
        /// <summary>
        /// Chooses which cancellation sources TerminateCurrentThread cancels. SEARCH cancels the
        /// hello and list sources, INSTALL cancels the download-install source, and INSTALLDEFERRED
        /// cancels none.
        /// </summary>
        public enum ProgressType
        {
            SEARCH,
            INSTALL,
            INSTALLDEFERRED
        }

        /// <summary>
        /// Written as the Stage element text by LogUpdateProgress. Search becomes "Search" and any
        /// other value becomes "DownloadAndInstall".
        /// </summary>
        public enum UpdateProcessStage
        {
            Search,
            DownloadAndInstall
        }

        /// <summary>
        /// HandleResultStatus reports these as their lowercased names, so NOT_ENOUGHDISKSPACE
        /// becomes "not_enoughdiskspace". Values count up from SUCCESS = 0 in declaration order, so
        /// inserting a member renumbers every later one.
        /// </summary>
        public enum ResultStatus
        {
            SUCCESS               = 0,      /* Indicates that the function has succeeded. */
            FAILURE,                        /* Indicates that the function has failed. */
            UP_TO_DATE,                     /* No update has been found yet. */
            EGATER_EXCEPTION,               /* Error while using egather. */ 
            MAPPING_INTERFACE_EXCEPTION,    /* Error while finding available updates. */ 
            CERTIFICATE_VALIDATION_EXCEPTION, /* Error while establishing a trusted connection. */ 
            DOWNLOAD_EXCEPTION,             /* Error while downloading packages. */ 
            CONNECT_EXCEPTION,              /* Unable to connect. */ 
            NOT_ENOUGHDISKSPACE,            /* Not enough Disk Space. */
            PROXY_AUTHENTICATION_EXCEPTION, /* Incorrect authentication information provided */
            PROXY_CONNECTION_EXCEPTION,     /* Unable to connect to Proxy server. */
            AUTOSCRIPT_EVALUATION_EXCEPTION,/* Error evaluating autoconfiguration script. */
            LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION, /* Unable to connect to local repository. */
            LOCALREPOSITORY_DATABASE_EXCEPTION,     /* Local repository database is missing or corrupt. */
            HELPCENTER_SERVICE_DISABLE_EXCEPTION,	/* Contact Quest is disabled */
            HELPCENTER_INVALID_SERVER_EXCEPTION,	/* invalid server  */
            CATALOG_NOT_FOUND_EXCEPTION,
            CATALOG_CRC_ERROR_EXCEPTION,
            CATALOG_ERROR_EXCEPTION,
            FILE_NOT_FOUND_EXCEPTION,
            UNKNOWN_EXCEPTION,		         /* Unknown error was encountered. */
            INSTANCE_ISRUNNING,              /* Another instance is running. */
            NETWORK_INTERRUPTED_EXCEPTION,	 /* Network is interrupted */
            CATALOG_DESC_NOT_FOUND_EXCEPTION,
            CATALOG_DESC_EMPTY_EXCEPTION
        }

        /// <summary>
        /// States of the cancel protocol kept by SetThreadStatus. SafeClose lets a cancel take
        /// effect at once, and CriticalProcessRunning makes a cancel wait. CancelingCriticalProcess
        /// is such a waiting cancel, CancelSuccessful is a completed cancel, and
        /// ProcessFinishedAlready marks normal completion.
        /// </summary>
        public enum ThreadStatus
        {
            SafeClose = 0,
			CriticalProcessRunning	= 1,
			CancelingCriticalProcess = 2,
			CancelSuccessful = 3,
			ProcessFinishedAlready = 4
        }
        
        private static TvsuLogger logger = TvsuLogger.Instance;
        private const int hellomax = 15;
        private const int taskmax = 100;
        /// <summary>
        /// Static, so LogUpdateProgress calls from every instance share this one lock while
        /// rewriting the progress file.
        /// </summary>
        static object progressFileLock = new object();   // variable used in static block locked to fix multithread failure

        /// <summary>
        /// Created by StartSearch and StartDownloadAndInstall and cancelled by
        /// TerminateCurrentThread. The reporter loop in ReportProgress reads the list source to
        /// stop waiting for the SDK task to appear.
        /// </summary>
        private CancellationTokenSource _cancelHelloProcess;
        private CancellationTokenSource _cancelListProcess;
        private CancellationTokenSource _cancelDownloadInstallProcess;

        private Thread helloprogressthread;
        private Thread listprogressthread;
        
        /// <summary>
        /// Scratch attribute map reused for every node that InitDownloadAndInstallXmlInfo inserts.
        /// It is cleared before each fill, so each node gets only its own attributes.
        /// </summary>
        private Dictionary<String, String> propertyList = new Dictionary<String, String>();
        private Dictionary<String, String> childnodeList = new Dictionary<String, String>();
        private Dictionary<String, Dictionary<String, String>> childnodepropertyList 
			= new Dictionary<String, Dictionary<String, String>>(); 

        private SuSdk sdk = SuSdk.Instance;
        private int Totalprogress;
        /// <summary>
        /// Ends the reporter loop in ReportProgress. StartSearch sets it false before the reporter
        /// starts, and the loop sets it true itself once the SDK reports completion.
        /// </summary>
        private bool processfinished = true;
        /// <summary>
        /// After construction it changes only through SetThreadStatus, which holds statusLock while
        /// deciding the transition.
        /// </summary>
        private ThreadStatus threadstatus;
        private ProgressType progresstype;
        private SystemProperties properties;
        private Update[] updatedetails;
        
        private object statusLock = new object();	 /* Used to lock SetThreadStatus(). */
        /// <summary>
        /// While true, ReportProgress stops writing percentages and OnDownloadDelegate drops
        /// download events. Pause sets it only after the SDK accepts the pause or resume.
        /// </summary>
        private bool pausing;
    
        /// <summary>
        /// Counts the SDK task groups seen by the cancellable ReportProgress overload.
        /// StartDownloadAndInstall also advances it by one.
        /// </summary>
        private int currentstep;

		private pluginsearchprogressDelegate _pluginsearchprogressdelegate;
		private CURRENT_STEP_TYPE plugincurrentstep;

        private plugindownloadandinstallprogressDelegate _plugindownloadandinstallprogressDelegate;
		private Update[] DownloadAndInstallUpdates;
        private Update[] IgnoredUpdates;
        private Update[] OnlyDownloadUpdates;
        private Update[] OnlyInstallUpdates;

        private CURRENT_ACTION_TYPE currentactiontype;

        int CurrentUpdateInstalledBackUp = 0;

        int TotalUpdatesToInstallBackUp = 0;

        int _currentSearchPercentage = 0;
        string _currentSearchStep = string.Empty;

        int _currentDownloadPercentage = 0;
        int _currentInstallPercentage = 0;

        string LastCurrentDescriptionInstallingBackUp = string.Empty;

        /// <summary>
        /// Last percentages written by ReportSearchProgress and by the download and install
        /// reporters; a new value is written only when it differs. Download and install share
        /// iDownloadAndInstallPercentage, so the change check spans both halves of the 0 to 100
        /// range.
        /// </summary>
        int iSearchPercentage = 0;
        int iDownloadAndInstallPercentage = 0;

        /// <summary>
        /// Starts in CriticalProcessRunning. A Stop that arrives before StartSearch reaches its
        /// first SetThreadStatus is therefore held as CancelingCriticalProcess instead of acting at
        /// once.
        /// </summary>
        public ProgressThreadEService (ProgressType type)
        {
            progresstype = type;
			// set default thread status
			threadstatus = ThreadStatus.CriticalProcessRunning;
        }

        /// <summary>
        /// Leaves threadstatus at its default value 0, which is SafeClose, so a Stop right after
        /// construction cancels at once. Both arrays are read by InitDownloadAndInstallXmlInfo and
        /// must be non-null, because a null array makes its foreach throw.
        /// </summary>
        public ProgressThreadEService (ProgressType type, Update[] DownloadAndInstallUpdates, Update[] ignoredUpdates)
        {
            progresstype = type;
            this.DownloadAndInstallUpdates = DownloadAndInstallUpdates;
            this.IgnoredUpdates = ignoredUpdates;
        }

        /// <summary>
        /// This method initializes the progress bar thread for list
        /// and calls the sdk's list updates method.
        /// </summary>
        ///
        public Update[] StartSearch()
        {
            logger.Info("Reporting progress for the Search");

            bool bOK = false;
            _cancelHelloProcess = new CancellationTokenSource();

            try
            {
                properties = sdk.GetSystemProperties();
                // Suppose a Stop arrived while GetSystemProperties ran with the status
                // CriticalProcessRunning; it was held as CancelingCriticalProcess. Asking for
                // SafeClose keeps that value, so the check below abandons the search with null.
                SetThreadStatus(ThreadStatus.SafeClose);
                if (this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    return null;
                }
                bOK = true;
            }
            catch (Exception e)
            {
                TerminateCurrentThread();
                // A RestartNeededException skips the metric and the exit. bOK stays false, so the
                // method falls through to the final return null.
                if (!(e is RestartNeededException))
                {
                    // The metric result reads like
                    // NETWORK_HOSTKEY_ERROR(rc=connect_exception,reason=<message>), with rc taken
                    // from HandleResultStatus. The elapsed time is "0" because the search itself
                    // never started.
                    string metricResult = MetricCollectionSub.CheckResult.NETWORK_HOSTKEY_ERROR.ToString() + String.Format("(rc={0},reason={1})", HandleResultStatus(e), e.Message);
                    MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, metricResult, "0");
                    ExitWithException(e);
                    return null;
                }
            }
        
            try
            {
                Stopwatch sw = new Stopwatch();

                if (bOK)
                {
                    ThreadStart searchReporter = new ThreadStart(ReportSearchProgress);
                    listprogressthread = new Thread(searchReporter);
                    listprogressthread.Name = "GUISearchThread";

                    processfinished = false;
                    // A Stop that completed while the status was SafeClose leaves
                    // CancelSuccessful. In that case no reporter is started and the method returns
                    // null at the end.
                    if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                    {
                        // Must exist before the reporter thread starts, because its wait loop
                        // reads IsCancellationRequested on this source. TerminateCurrentThread
                        // cancels it, which releases that wait if the SDK task never shows as
                        // running.
                        _cancelListProcess = new CancellationTokenSource();
                        try
                        {
                            listprogressthread.Start();
                            sw.Start();
                            // Blocks the calling thread for the whole search while the reporter
                            // thread polls the SDK's task progress. The stopwatch time is used
                            // only in the failure metric.
                            updatedetails = sdk.GetApplicableUpdates(OnSearchingRepFolder, null);
                            sw.Stop();

                            // Marks completion unless a cancel was recorded, then cancels the
                            // tokens. The reporter's main loop ends on its own when the SDK
                            // reports no running task or a progress of 100.
                            SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                            TerminateCurrentThread();
                            return updatedetails;
                        }
                        catch (Exception e)
                        {
                            TerminateCurrentThread();
                            // When the failure follows a completed Stop, the exception is taken as
                            // the cancel taking effect: no metric and no exit, just null.
                            if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
                            {
                                string metricResult = MetricCollectionSub.CheckResult.NETWORK_HOSTKEY_ERROR.ToString() + "(rc=" + HandleResultStatus(e) + ")";
                                MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, metricResult, sw.Elapsed.TotalSeconds.ToString());
                                logger.Info(string.Format("Exception while handling StartSearch.exception info:{0}",e.ToString()));
                                ExitWithException(e);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown above, including from the metric or exit path, is rethrown as a
                // plain Exception carrying only the message text. Callers see that message, not
                // the original exception type.
                throw new Exception("Update[] StartSearch() catch an error:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Entry point of the reporter thread. It eases progress from 0, and scales the logged
        /// total by a factor of 0.85.
        /// </summary>
        private void ReportSearchProgress()
        {
            this.ReportProgress(0, 0.85f);
        }

        /// <summary>
        /// Creates the search progress file when XmlHelp.CreateXmlFolder returns true, then polls
        /// the SDK task and moves a displayed percentage toward it in small steps. The file's
        /// Percentage gets the raw eased value; Totalprogress, scaled by factor and offset by
        /// initial, feeds only the log lines.
        /// </summary>
        private void ReportProgress(int initial, float factor)
        {
            int progress = 0, task, max = taskmax;
            processfinished = false;

            #region initial
            if (XmlHelp.CreateXmlFolder(CommandLineParameters.StrProgressFileForEService))
            {
                // Sets a shared static root name. InitDownloadAndInstallXmlInfo writes
                // "DownloadAndInstall" into the same field, so whichever ran last decides its
                // value.
                CommandLineParameters.StrXmlFileRootNodeName = "Progress";

                if (!XmlHelp.CreateXmlDocument(CommandLineParameters.StrProgressFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "utf-8", null))
                    return;

                XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Stage", false, null, "Search", null,null);
                XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", false, null, "0", null, null);
                XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Step", false, null, "", null, null);
            }

            // This waits for the SDK task to start. Without it, the first pass of the loop would
            // see no running task, take the reported value as 100, and mark the search finished at
            // once. The wait also ends when the search has ended, so a task that was never seen
            // running still finishes the loop.
            while (!Sdk.IsTaskRunning() && !_cancelListProcess.IsCancellationRequested)
                System.Threading.Thread.Sleep(20);

            #endregion

            TaskEvent te = null;
            while (!processfinished)
            {
                childnodeList.Clear();
                if (Sdk.IsTaskRunning())
                {
                    te =Sdk.getCurrentTaskProgress();
                    // A null event while a task runs counts as 100, which ends the loop on this
                    // pass.
                    task = te != null ? te.Progress : max;
                }
                else
                {
                    task = max;
                }
                // diff is how far the displayed value trails the SDK value, and it picks the step
                // and the pause. Above 20 it steps 5 with 10 ms, above 12 it steps 3 with 50 ms,
                // and above 6 it steps 2 with 200 ms. From 0 to 6 it steps 1 with 600 ms. For
                // example, SDK 40 and displayed 10 gives diff 30, so the display climbs by 5 until
                // diff is 20 or less.
                int diff = task - progress;

                // Completion is recognised only at exactly 100, or when no task is running. The
                // file then gets 100 and the Step "Finished", and the write block below is skipped
                // because processfinished is now true.
                if (task == max)
                {
                    processfinished = true;
                    logger.Info("GUI reporting progress: processfinished = true; *****progress=" 
                        + progress + "*****current=" + task + "*****Totalprogress=" + Totalprogress);

                    XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", task.ToString());
                    XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Step", "Finished");
                }
                else if (diff > 20)
                {
                    progress += 5;
                    Thread.Sleep(10);
                }
                else if (diff > 12)
                {
                    progress += 3;
                    Thread.Sleep(50);
                }
                else if (diff > 6)
                {
                    progress += 2;
                    Thread.Sleep(200);
                }
                else if (diff >= 0)
                {
                    progress += 1;
                    Thread.Sleep(600);
                }
                else if (diff < 0)
                {
                    // Here the display has run ahead of the SDK value. Within 10 it still creeps
                    // up by 1, and the pause grows with the gap: displayed 43 against SDK 40 gives
                    // diff -3, one more step and a 4500 ms sleep. At 10 or more ahead it holds
                    // still and sleeps at least 15 seconds per pass.
                    if (Math.Abs(diff) < 10)
                        progress += 1;
                    Thread.Sleep(1500 * Math.Abs(diff));
                }

                // Keeps the eased value below 100, so only the SDK's own 100 marks completion.
                if (progress > max)
                {
                    progress = max - 1;
                }

                if (pausing == false && processfinished == false)
                {
                    // With initial 0 and factor 0.85, a displayed 50 gives ceil(42.5) = 43. Any
                    // result of 99 or more is capped at 98 (max - 2).
                    int newProgress = initial + (int)(Math.Ceiling(progress * factor));
                    Totalprogress = newProgress >= max - 1 ? max - 2 : newProgress;

                    logger.Info("GUI reporting progress: *****progress=" + progress + "*****current=" + task + "*****Totalprogress=" + Totalprogress);

                    XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", progress.ToString());
                    // The Step node is rewritten only when the step text published through
                    // EnvironmentManager differs from the last value written.
                    if (_currentSearchStep != EnvironmentManager.Instance.SearchStepReportToEService)
                    {
                        _currentSearchStep = EnvironmentManager.Instance.SearchStepReportToEService;
                        XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Step", EnvironmentManager.Instance.SearchStepReportToEService);
                    }
                }
            }

        }

        /// <summary>
        /// Callback passed to GetApplicableUpdates. It ignores folderName and prints the current
        /// task's progress to the console when a task event is available.
        /// </summary>
        private void OnSearchingRepFolder(string folderName)
        {
            TaskEvent te = SuSdk.Instance.getCurrentTaskProgress();
            if (te != null)
            {
                Console.WriteLine(te.Progress);
            }
        }
        
		/// <summary>
		/// Writes a Search stage at 100 through LogUpdateProgress, which replaces the whole
		/// progress file with just Stage and Percentage.
		/// </summary>
		private void SetStepsToDone()
		{
		    this.ReportSearchProgress(taskmax);
		}

        #region simple scheme -- can't handle multi-intermediate progress info
        /// <summary>
        /// Cancellable variant that tracks SDK task groups: each change of GroupProcessName
        /// advances currentstep and may set plugincurrentstep. Each ThrowIfCancellationRequested
        /// ends it with OperationCanceledException once the token is cancelled.
        /// </summary>
        private void ReportProgress(int initial, float factor, CancellationToken cancellationToken)
        {
            int progress = 0, current = 0, max = taskmax;
            processfinished = false;
            // Starts with a placeholder, so the first group seen always counts as a change.
            string groupName = "x";
            TaskEvent te = null;

            cancellationToken.ThrowIfCancellationRequested();
            while (!processfinished)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (sdk.IsTaskRunning())
                {
                    te =sdk.getCurrentTaskProgress();

                    if (!groupName.Equals(te.Event.GroupProcessName))
                    {
                        groupName = te.Event.GroupProcessName;

                        currentstep++;
						// A first group named HelloGroup counts as two steps. Trace: HelloGroup
						// gives step 1, then SearchAgentPackage and step 2. The next group gives
						// step 3 and DownloadPackageInfo. A later RecognizerGroup at any step
						// other than 3 gives ProcessPackageInfo.
						if (currentstep == 1 && groupName.Equals("HelloGroup")) // skip those two groups because WPE no need
						{
							plugincurrentstep = CURRENT_STEP_TYPE.SearchAgentPackage;
							currentstep++;
						}

						if (3 == currentstep)
						{
							plugincurrentstep = CURRENT_STEP_TYPE.DownloadPackageInfo;
						}
						else if (groupName.Equals("RecognizerGroup"))
						{
							plugincurrentstep = CURRENT_STEP_TYPE.ProcessPackageInfo;
						}
                    }
                    current = te.Progress;
                }
                else
                {
                    current = max;
                }
                cancellationToken.ThrowIfCancellationRequested();

                logger.Fine("GUI reporting progress \n\t*****maxprogress=" + max + "\n\t*****current=" + current);

                // At or above 100, or with no running task, the loop ends after this pass. Values
                // above 100 are clamped to 99.
                if (current >= max)
                {
                    processfinished = true;
                }

                if (current > max)
                {
                    current = max - 1;
                }
                cancellationToken.ThrowIfCancellationRequested();

				if (pausing == false)
				{
                    int newProgress = initial + (int)(Math.Ceiling(current * factor));
				}
                
                cancellationToken.ThrowIfCancellationRequested();
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
        #endregion
        
        /// <summary>
        /// Builds the download-and-install result file, then hands the update arrays to the SDK
        /// with OnDownloadDelegate as the download callback and blocks until the SDK returns. Its
        /// result replaces updatedetails, so UpdateDetails shows the install result afterwards. On
        /// failure TerminateCurrentThread runs and the exception is rethrown unchanged.
        /// </summary>
        public void StartDownloadAndInstall()
        {
            logger.Info("Reporting progress for the Install");
            currentstep++;
            
            _cancelDownloadInstallProcess = new CancellationTokenSource();

            try
            {
				this.InitDownloadAndInstallXmlInfo();
				
                updatedetails = sdk.InstallUpdates(DownloadAndInstallUpdates, OnlyDownloadUpdates, OnDownloadDelegate);

                TerminateCurrentThread();
                SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
                // The return here and the end of the method behave the same. Errors from the
                // install are passed on to the caller.
                if (threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                {
                    return;
                }
            }
            catch (Exception)
            {
                TerminateCurrentThread();
                throw;
            }
        }

		/// <summary>
		/// Creates the result file when XmlHelp.CreateXmlFolder returns true: a Download element
		/// and an InstallResult element, each with Progress="0", then one Package child under both
		/// for every update. Ignored updates come first with result Cancelled_NoPowerSource, and
		/// the rest get NOT_STARTED. Any failure, including a null array in a foreach, is rethrown
		/// as a plain Exception with a prefixed message.
		/// </summary>
		private void InitDownloadAndInstallXmlInfo()
		{
			try
            {
                if (XmlHelp.CreateXmlFolder(CommandLineParameters.StrXmlFileForEService))
				{
					CommandLineParameters.StrXmlFileRootNodeName = "DownloadAndInstall";

					if (!XmlHelp.CreateXmlDocument(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "utf-8", null))
						return;

					propertyList.Clear();
					propertyList.Add("Progress", "0");
					XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "Download", true, propertyList, null, null, null);
					XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "InstallResult", true, propertyList, null, null, null);
					
					foreach (Update u in IgnoredUpdates)
                    {
                        propertyList.Clear();
                        propertyList.Add("id", u.Package.Id);
                        propertyList.Add("result", "Cancelled_NoPowerSource");
                        XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "Download", "Package", true, propertyList, null, null, null);
                        XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "InstallResult", "Package", true, propertyList, null,null, null);
                    }

                    foreach (Update u in DownloadAndInstallUpdates)
					{	
						propertyList.Clear();
						propertyList.Add("id", u.Package.Id);
                        propertyList.Add("result", "NOT_STARTED");
						XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "Download", "Package", true, propertyList, null, null, null);
						XmlHelp.InsertNode(CommandLineParameters.StrXmlFileForEService, "InstallResult", "Package", true, propertyList, null, null, null);
					}
				}					
			}
			catch (Exception e)
			{
				throw new Exception("CreateXmlDocument catch an error:" + e.Message);
			}
		}

		/// <summary>
		/// Moves the DownloadAndInstall percentage into the install half of the range; see
		/// ReportInstallProgress.
		/// </summary>
		private void SetInstallAndDownloadStepsToDone(long current, long totalNumber)
		{
		    this.ReportInstallProgress(current, totalNumber);
		}

        /// <summary>
        /// Ignores its size argument and reads bytes downloaded and total bytes from the SDK's
        /// current task event. Events are dropped while pausing, so no download percentage is
        /// written then.
        /// </summary>
        private void OnDownloadDelegate(long DownloadSize)
        {
			TaskEvent te = sdk.getCurrentTaskProgress();
            if (te != null && te.Event.DownloadEvent != null && pausing == false)
            {
                ReportDownloadProgress(te.Event.DownloadEvent.BytesDownloaded, te.Event.DownloadEvent.TotalBytesToDownload);
            }
        }

        #region Methods

        /// <summary>
        /// Gets the Sdk Object
        /// </summary>
        public SuSdk Sdk
        {
            get
            {
                return sdk;
            }
        }

        /// <summary>
        /// Holds the result of the last SDK call made here: the applicable updates after
        /// StartSearch, or the InstallUpdates result after StartDownloadAndInstall.
        /// </summary>
        public Update[] UpdateDetails
        {
            get
            {
                return updatedetails;
            }
        }

        public ThreadStatus ThreadStatusType
        {
            get
            {
                return threadstatus;
            }
        }

        /// <summary>
        /// Rebuilds the progress file from scratch with only Stage and Percentage and saves it over
        /// StrProgressFileForEService. Step and LocaleExceptionMessage nodes written through
        /// XmlHelp are therefore replaced. The static lock serialises these rewrites across
        /// instances, and any error while building or saving is swallowed, so a failed write never
        /// reaches the caller.
        /// </summary>
        private void LogUpdateProgress(UpdateProcessStage stage, int percentage)
        {
            lock (progressFileLock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                    // DocumentElement is still null here, and InsertBefore with a null reference
                    // node appends, so the declaration becomes the first child.
                    doc.InsertBefore(xmldecl, doc.DocumentElement);
                    XmlElement root = doc.CreateElement("Progress");
                    doc.AppendChild(root);
                    XmlElement stageElement = doc.CreateElement("Stage");
                    if (stage == UpdateProcessStage.Search)
                    {
                        stageElement.InnerText = "Search";
                    }
                    else
                    {
                        stageElement.InnerText = "DownloadAndInstall";
                    }
                    root.AppendChild(stageElement);
                    XmlElement percentageElement = doc.CreateElement("Percentage");
                    percentageElement.InnerText = percentage.ToString();
                    root.AppendChild(percentageElement);
                    doc.Save(CommandLineParameters.StrProgressFileForEService);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes only when the value changes. Because iSearchPercentage starts at 0, a first call
        /// with 0 writes nothing.
        /// </summary>
        private void ReportSearchProgress(int percentage)
        {
            if (percentage != iSearchPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.Search, percentage);
                iSearchPercentage = percentage;
            }
        }

        private void ReportDownloadProgress(long DownloadSize, long TotalSize)
        {
            // Download fills the range 0 to 50. For example, 30 MB of 60 MB gives 100 * 30 / 60 /
            // 2 = 25. A TotalSize of zero counts as 0.
            int percentage = TotalSize == 0 ? 0 : (int)(100 * DownloadSize / TotalSize / 2);
            if (percentage != iDownloadAndInstallPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.DownloadAndInstall, percentage);
                iDownloadAndInstallPercentage = percentage;
            }
        }

        /// <summary>
        /// Install fills 50 to 100 using long integer division: item 3 of 4 gives 100 * 3 / 4 / 2 =
        /// 37, plus 50 = 87. TotalNumber must not be zero, since long division by zero throws
        /// DivideByZeroException.
        /// </summary>
        private void ReportInstallProgress(long current, long TotalNumber)
        {
            int percentage = (int)(50 + 100 * current / TotalNumber / 2);
            if (percentage != iDownloadAndInstallPercentage)
            {
                LogUpdateProgress(UpdateProcessStage.DownloadAndInstall, percentage);
                iDownloadAndInstallPercentage = percentage;
            }
        }
        #endregion //Methods

        /// <summary>
        /// Cancels the sources that belong to progresstype; INSTALLDEFERRED and any other value
        /// cancel nothing. The null checks let it run before a source has been created.
        /// </summary>
        private void TerminateCurrentThread()
        {
            switch (this.progresstype)
            {
                case ProgressType.SEARCH:
                    if (this._cancelHelloProcess != null)
                        this._cancelHelloProcess.Cancel();
                    if (this._cancelListProcess != null)
                        this._cancelListProcess.Cancel();
                    break;
                case ProgressType.INSTALL:
                    if (this._cancelDownloadInstallProcess != null)
                        this._cancelDownloadInstallProcess.Cancel();
                    break;
                case ProgressType.INSTALLDEFERRED:
                    break;
                default:
                    break;
            }
        }

		/// <summary>
		/// Applies a requested status only when the current one allows it, under statusLock, and
		/// returns the status afterwards. ProcessFinishedAlready is refused once a cancel is
		/// recorded, SafeClose is refused while a cancel is pending, and CriticalProcessRunning is
		/// refused after a completed cancel. A cancel request becomes CancelSuccessful from
		/// SafeClose, CancelingCriticalProcess from CriticalProcessRunning, and is ignored from any
		/// other state.
		/// </summary>
		private ThreadStatus SetThreadStatus(ThreadStatus status)
		{
			lock (statusLock)
			{
				if (status.Equals(ThreadStatus.ProcessFinishedAlready))
				{
					if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
					{
						if (!threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
						{
							threadstatus = ThreadStatus.ProcessFinishedAlready;
						}
					}
				}	
				else if (status.Equals(ThreadStatus.CancelSuccessful))
				{
					// Example: a Stop while the status is SafeClose yields CancelSuccessful, and
					// Stop cancels at once. A Stop while it is CriticalProcessRunning yields
					// CancelingCriticalProcess, and StartSearch abandons the search after its
					// critical call.
					if (threadstatus.Equals(ThreadStatus.SafeClose))
					{
						threadstatus = ThreadStatus.CancelSuccessful;
					}
					else if (threadstatus.Equals(ThreadStatus.CriticalProcessRunning))
					{
						threadstatus = ThreadStatus.CancelingCriticalProcess;
					}
				}
				else if (status.Equals(ThreadStatus.SafeClose))
				{
					// check cancel as critical process finishes
					if (!threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
                    {
						// A pending cancel survives the end of the critical step, so the caller
						// that asked for SafeClose can see it and honour it.
						threadstatus = ThreadStatus.SafeClose;
                    }
				}
				else if (status.Equals(ThreadStatus.CriticalProcessRunning))
				{
					if (!threadstatus.Equals(ThreadStatus.CancelSuccessful))
					{
						threadstatus = ThreadStatus.CriticalProcessRunning;
					}
				}
			}
			return threadstatus;
		}


        /// <summary>
        /// True when at least one update is visible, not deferred (with or without the no-power
        /// reason) and of a severity other than NONE. An empty array gives false.
        /// </summary>
        public static bool IsNotAllDeferOrHiddenUpdates(Update[] ups)
        {
            foreach (Update u in ups)
            {
                if (!u.Package.Hide && UpdateStatus.DEFERRED_NO_POWER != u.Status 
					&& UpdateStatus.DEFERRED != u.Status
					&& SeverityType.NONE != u.Package.Severity.Type)
                {
					return true;
                }
            }   
            return false;
        }

        #region Helper Methods

        /// <summary>
        /// Reports a fatal search error and shuts the environment down. The reporter thread is
        /// aborted first so its loop no longer writes over the Percentage of 100 and the error Step
        /// written next; the localized message goes into a new LocaleExceptionMessage node. SDK
        /// shutdown, logger close, ending UNCServer.exe when a kill function is set, and
        /// environment exit follow in that order, so nothing can be logged after logger.Close.
        /// </summary>
        private void ExitWithException(Exception e)
        {
            if (listprogressthread != null)
                listprogressthread.Abort();

            XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", "100");
            XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Step", "Exit with exception:" + e.GetType().ToString());
            XmlHelp.InsertNode(CommandLineParameters.StrProgressFileForEService, "Progress", "LocaleExceptionMessage", false, null, GetErrorMessage(e), null, null);

            if (sdk != null)
            {
                sdk.ShutDownApplication();
            }

            logger.Close();

            if (DllImportWrapper.KillProcessFunc != null)
            {
                DllImportWrapper.KillProcessFunc.Invoke("UNCServer.exe");
            }

            Tools.SUExitEnvironment();
        }

        /// <summary>
        /// Maps an exception to a localized message by testing types in order. The first match
        /// wins, so if one listed type derives from another, the earlier test decides.
        /// ResourceManager.Nls is set before any lookup, and unmatched types get a fixed English
        /// text that is not localized.
        /// </summary>
        private string GetErrorMessage(Exception e)
        {
            ResourceManager.Nls = NlsResources.Instance;
            /* Egather Exception */
            if (e is Tvsu.Engine.Process.EgatherException)
            {
                return ResourceManager.GetString("HELLO_ERR_PROCESS");
            }
            /* Mapping Interface Exception */
            else if (e is Tvsu.Engine.Process.MappingInterfaceException)
            {
                return ResourceManager.GetString("HELLO_ERR_PROCESS");
            }
            /* Hello Interface Exception */
            else if (e is Tvsu.Engine.Process.HelloProcessException)
            {
                return ResourceManager.GetString("HELLO_ERR_PROCESS");
            }
            /* Certificate Validation Exception */
            else if (e is CertificateValidationException)
            {
                return ResourceManager.GetString("MSG_ERR_INVALID_SERVER");
            }
            /* Download Exception */
            else if (e is DownloadException)
            {
                return ResourceManager.GetString("MSG_ERR_DOWNLOADING");
            }
            /* Connect Exception */
            else if (e is ConnectException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_HTTPS");
            }
            /* Not Enough Disk Space */
            else if (e is NotEnoughDiskSpace)
            {
                return ResourceManager.GetString("MSG_ERR_NOT_ENGH_SPACE");
            }
            /* Exception to be thrown if the proxy authentication failed due to incorrect/null username and password.*/
            else if (e is ProxyAuthenticationException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_PROXY_PASSWORD");
            }
            /* Exception to be thrown if failed to connect to a proxy server.*/
            else if (e is ProxyConnectionException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_PROXY");
            }
            /* Exception to be thrown if failed to connect to a socks server.*/
            else if (e is SocksConnectionException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_SOCKS");
            }
            /* Exception to be thrown if failed to connect to a proxy server.*/
            else if (e is AutoScriptEvaluationException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_AUTOPROXY");
            }
            /* Exception to be thrown if failed to connect to a UNC.*/
            else if (e is ConnectionFailureException)
            {
                return ResourceManager.GetString("MSG_ERR_CONNECT_FAILURE");
            }
            /* Exception to be thrown if the local repository database is corrupted.*/
            else if (e is LocalRepositoryDatabaseException)
            {
                return ResourceManager.GetString("CORRUPTED_DATABASE_MESSAGE");
            }
            /* Exception to be thrown if scanning is diabled */
            else if (e is HelpCenterServiceDisableException)
            {
                return ResourceManager.GetString("QUEST_DISABLED_MESSAGE");
            }
            /* Exception to be thrown if the specified server does not support HTTPS */
            else if (e is HelpCenterInvalidServerException)
            {
                return ResourceManager.GetString("QUEST_NO_HTTPS_MESSAGE");
            }
            /* Exception to be thrown if the Catalog is missing */
            else if (e is Tvt.Helpcenter.Quest.CatalogNotFoundException || e is Tvt.Helpcenter.Quest.CatalogDescNotFoundException || e is Tvt.Helpcenter.Quest.CatalogDescEmptyException)
            {
                return ResourceManager.GetString("CATALOG_NOT_FOUND_MESSAGE");
            }
            /* Exception to be thrown if the Catalog is corrupted */
            else if (e is Tvt.Helpcenter.Quest.CatalogErrorException)
            {
                // Only the exact message "CRC Match Failed" selects the CRC text; any other
                // catalog error gets the general catalog text. HandleResultStatus makes the same
                // split.
                if (e.Message == "CRC Match Failed")
                {
                    return ResourceManager.GetString("CATALOG_CRC_ERROR_MESSAGE");
                }
                return ResourceManager.GetString("CATALOG_ERROR_MESSAGE");
            }
            /* Exception to Invalid Server */
            else if (e is PackageContentServerProtocolException)
            {
                return ResourceManager.GetString("MSG_ERR_INVALID_SERVER");
            }
            // Exception when SocksSSLConnector.dll is not found in the System32 folder
            else if (e is FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
            {
                return ResourceManager.GetString("REDISTRIBUTABLE_REQUIRED_TEXT") + "\n\nMicrosoft Visual C++ 2013 Redistributable Package (x86)\n\n" + ResourceManager.GetString("REDISTRIBUTABLE_REQUIRED2_TEXT");
            }
            // Exception when the Internet is not available
            else if (e is Tvt.Helpcenter.Quest.UnknownException)
            {
                return ResourceManager.GetString("QUEST_UNAVAILABLE_MESSAGE");
            }
            else
            {
                // Unknown error
                return "Exception Not Expected was encountered!";
            }
        }

        #endregion

        /// <summary>
        /// Classifies an exception into a ResultStatus, logs it, and returns the lowercased enum
        /// name, which StartSearch puts in the rc part of its metric result. A null exception gives
        /// an empty string. Some types share a status: SocksConnectionException reports
        /// proxy_connection_exception, and PackageContentServerProtocolException reports
        /// helpcenter_invalid_server_exception.
        /// </summary>
        public static string HandleResultStatus(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }
            // Every branch below, the final else included, overwrites this starting value.
            ResultStatus status = ResultStatus.FAILURE;

            // possible causes of failure are added here and the return value is set to corresponding value.
            /* Egather Exception */
            if (e is Tvsu.Engine.Process.EgatherException)
            {
                status = ResultStatus.EGATER_EXCEPTION;
                logger.Info("Error while gathering user information.", e);
            }
            /* Hello Interface Exception */
            else if (e is Tvsu.Engine.Process.HelloProcessException)
            {
                status = ResultStatus.MAPPING_INTERFACE_EXCEPTION;
                logger.Info("Error while gathering user information.", e);
            }
            /* Certificate Validation Exception */
            else if (e is CertificateValidationException)
            {
                status = ResultStatus.CERTIFICATE_VALIDATION_EXCEPTION;
                logger.Info("Error establishing a trusted connection.", e);
            }
            /* Download Exception */
            else if (e is DownloadException)
            {
                status = ResultStatus.DOWNLOAD_EXCEPTION;
                logger.Info("Error while downloading packages.", e);
            }
            /* Connect Exception */
            else if (e is ConnectException)
            {
                status = ResultStatus.CONNECT_EXCEPTION;
                logger.Info("Unable to connect.", e);
            }
            /* Not Enough Disk Space */
            else if (e is NotEnoughDiskSpace)
            {
                status = ResultStatus.NOT_ENOUGHDISKSPACE;
                logger.Info("Not enough disk space.", e);
            }
            /* Exception to be thrown if the proxy authentication failed due to incorrect/null username and password.*/
            else if (e is ProxyAuthenticationException)
            {
                status = ResultStatus.PROXY_AUTHENTICATION_EXCEPTION;
                logger.Info("Incorrect authentication information provided.", e);
            }
            /* Exception to be thrown if failed to connect to a proxy server.*/
            else if (e is ProxyConnectionException)
            {
                status = ResultStatus.PROXY_CONNECTION_EXCEPTION;
                logger.Info("Unable to connect to Proxy server.", e);
            }
            /* Exception to be thrown if failed to connect to a socks server.*/
            else if (e is SocksConnectionException)
            {
                status = ResultStatus.PROXY_CONNECTION_EXCEPTION;
                logger.Info("Unable to connect to Socks server.", e);
            }
            /* Exception to be thrown if failed to connect to a proxy server.*/
            else if (e is AutoScriptEvaluationException)
            {
                status = ResultStatus.AUTOSCRIPT_EVALUATION_EXCEPTION;
                logger.Info("Error evaluating autoconfiguration script.", e);
            }
            /* Exception to be thrown if failed to connect to a UNC.*/
            else if (e is ConnectionFailureException)
            {
                status = ResultStatus.LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION;
                logger.Info("Unable to connect to the local repository.", e);
            }
            /* Exception to be thrown if the local repository database is corrupted.*/
            else if (e is LocalRepositoryDatabaseException)
            {
                status = ResultStatus.LOCALREPOSITORY_DATABASE_EXCEPTION;
                logger.Info("The Local Repository database was deleted, or is corrupted.", e);
            }
            /* Exception to be thrown if scanning is diabled */
            else if (e is HelpCenterServiceDisableException)
            {
                status = ResultStatus.HELPCENTER_SERVICE_DISABLE_EXCEPTION;
                logger.Info("Contact Quest is disabled.", e);
            }
            /* Exception to be thrown if the installation is disabled, internet is not reachable */
            else if (e is Tvt.Helpcenter.Quest.UnknownException)
            {
                status = ResultStatus.NETWORK_INTERRUPTED_EXCEPTION;
                logger.Info("Network is interrupted.", e);
            }
            else if (e is Tvt.Helpcenter.Quest.NoResultsFoundException)
            {
                // No results from the server counts as a successful check, so it returns
                // up_to_date instead of an error code.
                status = ResultStatus.UP_TO_DATE; /* Quest Will throw NoResultsFoundException*/
                logger.Info("No results found on Quest for the current system.", e);
            }
            /* Exception to be thrown if the specified server does not support HTTPS */
            else if (e is HelpCenterInvalidServerException)
            {
                status = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;
                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            /* Exception to be thrown if the Catalog is missing*/
            else if (e is Tvt.Helpcenter.Quest.CatalogNotFoundException)
            {
                status = ResultStatus.CATALOG_NOT_FOUND_EXCEPTION;
                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            /* Exception to be thrown if the Catalog is corrupted */
            else if (e is Tvt.Helpcenter.Quest.CatalogErrorException)
            {
                if (e.Message == "CRC Match Failed")
                {
                    status = ResultStatus.CATALOG_CRC_ERROR_EXCEPTION;
                }
                else
                {
                    status = ResultStatus.CATALOG_ERROR_EXCEPTION;
                }
                logger.Info("Error trying to connect to an invalid Server.", e);
            }
            /* Exception to be thrown if the Catalog Desckripter is missing*/
            else if (e is Tvt.Helpcenter.Quest.CatalogDescNotFoundException)
            {
                status = ResultStatus.CATALOG_DESC_NOT_FOUND_EXCEPTION;
                logger.Info("Failed to get Catalog descriptor.", e);
            }
            /* Exception to be thrown if the Catalog Descriptor is corrupted */
            else if (e is Tvt.Helpcenter.Quest.CatalogDescEmptyException)
            {
                status = ResultStatus.CATALOG_DESC_EMPTY_EXCEPTION;
                logger.Info("Catalog descriptor exists but is empty", e);
            }
            /* Exception to Invalid Server */
            else if (e is PackageContentServerProtocolException)
            {
                status = ResultStatus.HELPCENTER_INVALID_SERVER_EXCEPTION;
                logger.Info("Error contacting the Content Server.", e);
            }
            // Exception when SocksSSLConnector.dll is not found in the System32 folder
            else if (e is FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
            {
                status = ResultStatus.FILE_NOT_FOUND_EXCEPTION;
                logger.Info("Unknown error was encountered.", e);
            }
            else
            {
                status = ResultStatus.UNKNOWN_EXCEPTION;
                logger.Severe("This exception was NOT expected. This is supposed to never be logged.", e);
            }

            return status.ToString().ToLower();
        }
        
		/// <summary>
		/// INTERNAL USE
		/// This method terminates the current thread upon user request
		/// </summary>
		/// <returns></returns>
        public ThreadStatus Stop()
        {
			try
			{
				// Exceptions from logging, cancelling or the SDK are swallowed, so the caller
				// always gets the current status back.
				logger.Info("Stopping progress...");
                // The state machine decides what Stop may do. From SafeClose the cancel completes,
                // and the tokens and the SDK task are cancelled now; from CriticalProcessRunning
                // it is only recorded as pending. Any other state, such as ProcessFinishedAlready,
                // stays unchanged and is returned as is.
                SetThreadStatus(ThreadStatus.CancelSuccessful);
                if (this.threadstatus.Equals(ThreadStatus.CancelSuccessful))
				{
					logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");
					TerminateCurrentThread();
                    sdk.CancelCurrentTask();
				}
				else if (this.threadstatus.Equals(ThreadStatus.CancelingCriticalProcess))
				{
					logger.Info("Critical process is running... waiting until this process finishes...");
					// For a pending cancel, a search leaves the SDK task running and relies on
					// StartSearch checking the status after its critical step. Other progress
					// types cancel the SDK task straight away.
					if(!progresstype.Equals(ProgressType.SEARCH))
					{
						logger.Info("Canceling task (SDK)");
						sdk.CancelCurrentTask();
					}
				}
			}
			catch (Exception) { }
            return threadstatus;
        }

		/// <summary>
		/// Asks the SDK to pause or resume its current task and records the new state only if the
		/// SDK accepts, returning whether it did. While paused, ReportProgress keeps polling but
		/// stops writing percentages.
		/// </summary>
		public bool Pause(bool bPause)
		{
			bool bRet = false;
			
			bool bOriginalPausing = this.pausing;

			if (sdk.PauseCurrentTask(bPause))
			{
				lock (this)
				{
					this.pausing = bPause;
				}
				logger.Info("Progress stopped successfully! Terminating threads and canceling task (SDK)...");
				bRet = true;
			}
			else
			{
				lock (this)
				{
					this.pausing = bOriginalPausing;
				}
			}

            return bRet;
		}
    }
}
