using System;
using System.IO;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsukernel.Dialogs;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The state shared by the GUIController, MainFrame, the screens and the ProgressThread.
    /// Made on the GUI thread (Messages is a window).
    /// </summary>
    public class GUIModel
    {
        private const string YES = "YES";
        private const string NO = "NO";
        private string currentScreen = ScreenNames.WELCOME;
        private Update[] pickListUpdates;
        private Update[] updatesToInstall;
        private Update[] updatesToDefer;
        private Update[] deferredUpdates;
        private Update[] historyUpdates;
        private Update[] hiddenUpdates;
        private int hiddenUpdatesCount;
        private ResultsInfo installationSummary;
        private SchedulerInfo schedulerInfo;
        private Messages messages = new Messages();
        private bool sessionDisplayLicenseOnPickList;
        private bool sessionDisplayLicenseOnSettings;

        /// <summary>
        /// Creates the model; the license notices are due in this run unless turned off for good.
        /// </summary>
        public GUIModel()
        {
            this.sessionDisplayLicenseOnPickList = !NO.Equals(EnvironmentManager.Instance.DisplayLicenseNotice, StringComparison.OrdinalIgnoreCase);
            this.sessionDisplayLicenseOnSettings = !NO.Equals(EnvironmentManager.Instance.DisplayLicenseNoticeSU, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Gets or sets the name (ScreenNames) of the screen shown.</summary>
        public string CurrentScreen
        {
            get { return this.currentScreen; }
            set { this.currentScreen = value; }
        }

        /// <summary>Gets or sets the updates found by the last search.</summary>
        public Update[] PickListUpdates
        {
            get { return this.pickListUpdates; }
            set { this.pickListUpdates = value; }
        }

        /// <summary>Gets the device id (e.g. "C:") of the drive of the application data folder, where updates are downloaded.</summary>
        public string LogicalDisk
        {
            get { return Path.GetPathRoot(EnvironmentManager.GetAppDataFolder()).TrimEnd('\\', '/'); }
        }

        /// <summary>Gets the message window of the GUI thread (also a lock object).</summary>
        public Messages Messages
        {
            get { return this.messages; }
        }

        /// <summary>Gets or sets whether the pick-list license notice is still to be shown in this run.</summary>
        public bool SessionDisplayLicenseOnPickList
        {
            get { return this.sessionDisplayLicenseOnPickList; }
            set { this.sessionDisplayLicenseOnPickList = value; }
        }

        /// <summary>Sets the persistent "show the pick-list license notice" setting; false means never again.</summary>
        public bool DisplayLicenseOnPickList
        {
            set
            {
                EnvironmentManager.Instance.DisplayLicenseNotice = value ? YES : NO;
                this.sessionDisplayLicenseOnPickList = this.sessionDisplayLicenseOnPickList && value;
            }
        }

        /// <summary>Gets or sets whether the scheduler license notice is still to be shown in this run.</summary>
        public bool SessionDisplayLicenseOnSettings
        {
            get { return this.sessionDisplayLicenseOnSettings; }
            set { this.sessionDisplayLicenseOnSettings = value; }
        }

        /// <summary>Sets the persistent "show the scheduler license notice" setting; false means never again.</summary>
        public bool DisplayLicenseOnSettings
        {
            set
            {
                EnvironmentManager.Instance.DisplayLicenseNoticeSU = value ? YES : NO;
                this.sessionDisplayLicenseOnSettings = this.sessionDisplayLicenseOnSettings && value;
            }
        }

        /// <summary>Gets or sets the updates to download and install.</summary>
        public Update[] UpdatesToInstall
        {
            get { return this.updatesToInstall; }
            set { this.updatesToInstall = value; }
        }

        /// <summary>Gets or sets the updates to download now and install later.</summary>
        public Update[] UpdatesToDefer
        {
            get { return this.updatesToDefer; }
            set { this.updatesToDefer = value; }
        }

        /// <summary>Gets or sets the downloaded updates waiting for install (DEFERRED screen).</summary>
        public Update[] DeferredUpdates
        {
            get { return this.deferredUpdates; }
            set { this.deferredUpdates = value; }
        }

        /// <summary>Gets or sets the updates of the HISTORY screen.</summary>
        public Update[] HistoryUpdates
        {
            get { return this.historyUpdates; }
            set { this.historyUpdates = value; }
        }

        /// <summary>Gets or sets the updates of the HIDDEN screen.</summary>
        public Update[] HiddenUpdates
        {
            get { return this.hiddenUpdates; }
            set { this.hiddenUpdates = value; }
        }

        /// <summary>Gets or sets the number of updates hidden in this run.</summary>
        public int HiddenUpdatesCount
        {
            get { return this.hiddenUpdatesCount; }
            set { this.hiddenUpdatesCount = value; }
        }

        /// <summary>Gets or sets the summary of the last installation.</summary>
        public ResultsInfo InstallationSummary
        {
            get { return this.installationSummary; }
            set { this.installationSummary = value; }
        }

        /// <summary>Gets or sets the scheduler settings; initially those stored in the EnvironmentManager.</summary>
        public SchedulerInfo SchedulerInfo
        {
            get
            {
                if (this.schedulerInfo == null)
                {
                    this.schedulerInfo = SchedulerInfo.FromEnvironment();
                }

                return this.schedulerInfo;
            }
            set { this.schedulerInfo = value; }
        }
    }
}
