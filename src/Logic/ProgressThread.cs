using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsukernel.CustomControls;
using Tvsukernel.Dialogs;
using Tvsukernel.FlowScreens;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The GUI's counterpart of ProgressThreadEService: runs the search, the install or the deferred
    /// install on a worker thread through the SuSdk, reports to its ProgressScreen and calls the
    /// controller back when the work ends.
    /// </summary>
    public class ProgressThread
    {
        /// <summary>
        /// The work a thread does.
        /// </summary>
        public enum ProgressType
        {
            /// <summary>Searches for the updates that apply.</summary>
            SEARCH,
            /// <summary>Downloads and installs the chosen updates.</summary>
            INSTALL,
            /// <summary>Installs the updates downloaded earlier.</summary>
            INSTALLDEFERRED
        }

        /// <summary>
        /// Whether the work can be stopped now (same states as ProgressThreadEService.ThreadStatus).
        /// </summary>
        public enum ThreadStatus
        {
            /// <summary>No work is running: stopping is safe.</summary>
            SafeClose = 0,
            /// <summary>A step that must not be broken off is running.</summary>
            CriticalProcessRunning = 1,
            /// <summary>A stop was asked during a critical step; the work stops after it.</summary>
            CancelingCriticalProcess = 2,
            /// <summary>The work was stopped.</summary>
            CancelSuccessful = 3,
            /// <summary>The work had already ended.</summary>
            ProcessFinishedAlready = 4
        }

        private const string EXIT = "EXIT";
        private const int POLL_INTERVAL = 250;
        private const string INSTALL_GROUP = "InstallGroup";
        private static TvsuLogger logger = TvsuLogger.Instance;
        private GUIController controller;
        private ProgressType type;
        private ProgressScreen screen;
        private ThreadStatus status = ThreadStatus.CriticalProcessRunning;
        private object statusLock = new object();
        private bool exitRequested;
        private bool pausing;
        private volatile bool finished;

        /// <summary>
        /// Creates the thread of a task; it starts when its screen calls Start.
        /// </summary>
        public ProgressThread(GUIController controller, ProgressType type)
        {
            this.controller = controller;
            this.type = type;
        }

        /// <summary>
        /// Sets the screen that shows the progress.
        /// </summary>
        public ProgressScreen ProgressScreen
        {
            set { this.screen = value; }
        }

        /// <summary>
        /// Starts the work and its progress reporter on background threads.
        /// </summary>
        public void Start()
        {
            Thread worker = new Thread(new ThreadStart(this.Run));
            worker.Name = "GUI " + this.type + " thread";
            worker.IsBackground = true;
            worker.Start();

            Thread reporter = new Thread(new ThreadStart(this.Report));
            reporter.Name = "GUI " + this.type + " progress thread";
            reporter.IsBackground = true;
            reporter.Start();
        }

        /// <summary>
        /// Asks the work to stop ("CANCEL", or "EXIT" when the window closes). Returns CancelSuccessful
        /// when the work can stop now (a search past its system-properties step, or finished work);
        /// during a critical step (system properties, an install) it returns CancelingCriticalProcess:
        /// an install asks the SDK to cancel after the current package (the SDK search has no cancel:
        /// it runs to its end), and the end of the work then shows the results (or exits, for "EXIT").
        /// </summary>
        public ThreadStatus Stop(string reason)
        {
            logger.Info("Stopping progress (" + reason + ")...");
            this.exitRequested = EXIT.Equals(reason);
            ThreadStatus result = this.SetThreadStatus(ThreadStatus.CancelSuccessful);
            try
            {
                if (this.type != ProgressType.SEARCH)
                {
                    this.controller.Sdk.CancelCurrentTask();
                }

                if (this.screen != null)
                {
                    this.screen.Cancel();
                }
            }
            catch (Exception e)
            {
                logger.Info("Could not cancel the current task.", e);
            }

            return result;
        }

        /// <summary>
        /// Pauses or resumes the running task; true when the SDK accepted it.
        /// </summary>
        public bool Pause(bool pause)
        {
            if (this.controller.Sdk.PauseCurrentTask(pause))
            {
                this.pausing = pause;
                return true;
            }

            return false;
        }

        private ThreadStatus SetThreadStatus(ThreadStatus newStatus)
        {
            lock (this.statusLock)
            {
                if (newStatus == ThreadStatus.CancelSuccessful)
                {
                    if (this.status == ThreadStatus.SafeClose || this.status == ThreadStatus.ProcessFinishedAlready)
                    {
                        this.status = ThreadStatus.CancelSuccessful;
                    }
                    else if (this.status == ThreadStatus.CriticalProcessRunning)
                    {
                        this.status = ThreadStatus.CancelingCriticalProcess;
                    }
                }
                else if (this.status != ThreadStatus.CancelSuccessful && this.status != ThreadStatus.CancelingCriticalProcess)
                {
                    this.status = newStatus;
                }

                return this.status;
            }
        }

        private bool Cancelled
        {
            get
            {
                lock (this.statusLock)
                {
                    return this.status == ThreadStatus.CancelSuccessful || this.status == ThreadStatus.CancelingCriticalProcess;
                }
            }
        }

        private void Run()
        {
            try
            {
                if (this.type == ProgressType.SEARCH)
                {
                    this.Search();
                }
                else
                {
                    this.Install();
                }
            }
            catch (Exception e)
            {
                logger.Severe("The GUI progress thread failed.", e);
            }
            finally
            {
                this.finished = true;
            }
        }

        private void Search()
        {
            SuSdk sdk = this.controller.Sdk;
            Update[] updates = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                this.screen.SetBoldStep(1, true);
                sdk.GetSystemProperties();
                this.SetThreadStatus(ThreadStatus.SafeClose);
                this.screen.SetStepImage(1, Step.StepImage.DONE);
                this.screen.SetBoldStep(1, false);
                if (!this.Cancelled)
                {
                    this.screen.SetBoldStep(3, true);
                    updates = sdk.GetApplicableUpdates(this.OnSearchingFolder, this.OnSearchingRepFolder);
                    this.screen.SetStepImage(3, Step.StepImage.DONE);
                    this.screen.SetBoldStep(3, false);
                    this.screen.SetBoldStep(4, true);
                }
            }
            catch (Exception e)
            {
                if (this.EndIfCancelled())
                {
                    return;
                }

                logger.Info("The search failed.", e);
                MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType,
                    MetricCollectionSub.CheckResult.NETWORK_HOSTKEY_ERROR.ToString() + "(rc=" + ProgressThreadEService.HandleResultStatus(e) + ")",
                    watch.Elapsed.TotalSeconds.ToString());
                this.OnGui(delegate
                {
                    this.controller.ShowErrorMessage(e);
                    this.controller.BackToMain();
                });
                return;
            }

            this.SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
            if (this.EndIfCancelled())
            {
                return;
            }

            this.screen.SetStepImage(4, Step.StepImage.DONE);
            this.screen.Percentage = 100;
            Update[] needed = Needed(updates);
            this.controller.Model.PickListUpdates = needed;
            if (needed.Length == 0)
            {
                this.OnGui(this.controller.ShowUpToDate);
            }
            else
            {
                this.OnGui(delegate
                {
                    if (this.controller.DisplayLicenseNotice(LicenseNotice.LicenseType.PicklistLicense))
                    {
                        this.controller.SetPickList();
                    }
                    else
                    {
                        this.controller.BackToMain();
                    }
                });
            }
        }

        private void Install()
        {
            GUIModel model = this.controller.Model;
            Update[] toInstall = model.UpdatesToInstall ?? new Update[0];
            Update[] toDefer = model.UpdatesToDefer ?? new Update[0];
            try
            {
                this.screen.SetBoldStep(2, true);
                this.controller.Sdk.InstallUpdates(toInstall, toDefer, this.OnDownload);
            }
            catch (Exception e)
            {
                if (!this.Cancelled && !(e is UserCancelException))
                {
                    logger.Info("The installation failed.", e);
                    this.OnGui(delegate { this.controller.ShowErrorMessage(e); });
                }
            }

            this.SetThreadStatus(ThreadStatus.ProcessFinishedAlready);
            if (this.exitRequested)
            {
                this.controller.ShutdownApplication();
                return;
            }

            this.screen.SetStepImage(3, Step.StepImage.DONE);
            this.screen.OverallProgress = 100;
            model.InstallationSummary = ResultsInfo.FromUpdates(toInstall, toDefer, model.HiddenUpdatesCount, false);
            this.OnGui(delegate
            {
                this.controller.ShowResults();
                this.controller.ShowRebootMessage();
            });
        }

        /// <summary>
        /// After a cancel, returns to the welcome screen, or ends the application when the window was
        /// closed; false when the work was not cancelled.
        /// </summary>
        private bool EndIfCancelled()
        {
            if (!this.Cancelled)
            {
                return false;
            }

            logger.Info("The " + this.type + " was cancelled.");
            if (this.exitRequested)
            {
                this.controller.ShutdownApplication();
            }
            else
            {
                this.OnGui(this.controller.BackToMain);
            }

            return true;
        }

        /// <summary>
        /// Runs a controller call on the GUI thread (the screen's dispatcher).
        /// </summary>
        private void OnGui(Action action)
        {
            this.screen.InvokeMethod(action);
        }

        /// <summary>
        /// The updates of a search the pick list offers: visible ones that are Applicable or
        /// AlreadyDownloaded (NotApplicable ones are installed already).
        /// </summary>
        private static Update[] Needed(Update[] updates)
        {
            List<Update> needed = new List<Update>();
            foreach (Update u in updates ?? new Update[0])
            {
                if (u.Package != null && !u.Package.Hide && (u.Status == UpdateStatus.Applicable || u.Status == UpdateStatus.AlreadyDownloaded))
                {
                    needed.Add(u);
                }
            }

            return needed.ToArray();
        }

        private void OnSearchingFolder(string repository)
        {
            this.OnSearchingRepFolder(repository, null);
        }

        private void OnSearchingRepFolder(string repName, string folderName)
        {
            SearchProgress search = this.screen as SearchProgress;
            if (search != null)
            {
                search.OnSearchingRepFolder(repName, folderName);
            }
        }

        private void OnDownload(long bytes)
        {
            TaskEvent te = this.controller.Sdk.getCurrentTaskProgress();
            if (te == null || te.Event == null || te.Event.DownloadEvent == null || this.pausing)
            {
                return;
            }

            long done = te.Event.DownloadEvent.BytesDownloaded;
            long total = te.Event.DownloadEvent.TotalBytesToDownload;
            if (total > 0)
            {
                this.screen.SetPercentage((int)(100 * done / total), ToMegabytes(done), ToMegabytes(total), ToMegabytes(total - done));
            }
        }

        private static string ToMegabytes(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Polls the running SDK task and shows its progress until the work ends: the search
        /// percentage, or the overall install percentage and, once the SDK task reaches its
        /// "InstallGroup", the update being installed (the first one the SDK has not given a result).
        /// </summary>
        private void Report()
        {
            bool installing = false;
            while (!this.finished)
            {
                Thread.Sleep(POLL_INTERVAL);
                try
                {
                    TaskEvent te = this.controller.Sdk.getCurrentTaskProgress();
                    if (te == null || this.pausing || this.finished)
                    {
                        continue;
                    }

                    if (this.type == ProgressType.SEARCH)
                    {
                        this.screen.Percentage = Math.Min(te.Progress, 99);
                        continue;
                    }

                    this.screen.OverallProgress = Math.Min(te.Progress, 99);
                    if (te.Event != null && INSTALL_GROUP.Equals(te.Event.GroupProcessName))
                    {
                        if (!installing)
                        {
                            installing = true;
                            this.screen.SetStepImage(2, Step.StepImage.DONE);
                            this.screen.SetBoldStep(2, false);
                            this.screen.SetBoldStep(3, true);
                        }

                        this.ReportInstalling(te.Progress);
                    }
                }
                catch (Exception e)
                {
                    logger.Fine("Progress report skipped: " + e.Message);
                }
            }
        }

        private void ReportInstalling(int progress)
        {
            Update[] toInstall = this.controller.Model.UpdatesToInstall ?? new Update[0];
            int done = 0;
            while (done < toInstall.Length && HasResult(toInstall[done]))
            {
                done++;
            }

            if (done < toInstall.Length)
            {
                this.screen.SetInstallNumber(done + 1, toInstall.Length, Math.Min(progress, 99));
                this.screen.InstallingUpdate = toInstall[done].Title;
            }
        }

        private static bool HasResult(Update u)
        {
            switch (u.Status)
            {
                case UpdateStatus.SUCCESS:
                case UpdateStatus.NEEDS_REBOOT:
                case UpdateStatus.ForcedReboot:
                case UpdateStatus.INSTALL_FAILED:
                case UpdateStatus.DOWNLOAD_FAILED:
                case UpdateStatus.INSTALL_CANCELLED:
                    return true;
                default:
                    return false;
            }
        }
    }
}
