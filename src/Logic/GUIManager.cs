using System.Timers;
using Common.tvt_util;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Nls;
using Tvsu.Sdk;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsukernel.Dialogs;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// Starts the GUI on a given screen; each Start*GUI blocks until the main window closes.
    /// </summary>
    public static class GUIManager
    {
        private const int REBOOT_TIMEOUT_MINUTES = 5;
        private static Timer rebootTimer;

        /// <summary>
        /// Set by the command line: the results of its install must not offer a reboot.
        /// </summary>
        public static bool noReboot;

        /// <summary>
        /// Readies the NLS strings for message boxes shown before or without the main window.
        /// </summary>
        public static void InitializeGUI()
        {
            TvsuLogger.Instance.Info("Initializing GUI resources...");
            ResourceManager.Nls = NlsResources.Instance;
        }

        /// <summary>Starts the GUI on the welcome screen.</summary>
        public static void StartGUI()
        {
            Start(NewModel(ScreenNames.WELCOME));
        }

        /// <summary>Starts the GUI searching for updates.</summary>
        public static void StartSearchProgressGUI()
        {
            Start(NewModel(ScreenNames.SEARCH_PROGRESS));
        }

        /// <summary>Starts the GUI on the installation history.</summary>
        public static void StartHistoryGUI()
        {
            Start(NewModel(ScreenNames.HISTORY));
        }

        /// <summary>Starts the GUI on the pick list of the given updates.</summary>
        public static void StartPickListGUI(Update[] updates)
        {
            GUIModel model = NewModel(ScreenNames.PICK_LIST);
            model.PickListUpdates = updates;
            Start(model);
        }

        /// <summary>Starts the GUI on the deferred (downloaded) updates.</summary>
        public static void StartDeferredGUI()
        {
            Start(NewModel(ScreenNames.DEFERRED));
        }

        /// <summary>Starts the GUI on the results of an install of the given updates.</summary>
        public static void StartResultsGUI(Update[] updates)
        {
            GUIModel model = NewModel(ScreenNames.RESULTS);
            model.InstallationSummary = ResultsInfo.FromUpdates(updates, null, 0, noReboot);
            Start(model);
        }

        /// <summary>Starts the GUI installing the updates ready to install.</summary>
        public static void StartInstallProgressGUI()
        {
            Start(NewModel(ScreenNames.INSTALL_PROGRESS));
        }

        /// <summary>
        /// Shows the reboot countdown: the machine restarts at once on "Reboot now", otherwise when
        /// the countdown ends.
        /// </summary>
        public static void RebootSystemWithCountingDown()
        {
            if (EnvironmentManager.ExportToWmi)
            {
                new UpdateHistoryManager().ExportUpdateHistoryToWmi();
            }

            rebootTimer = new Timer(REBOOT_TIMEOUT_MINUTES * 60 * 1000);
            rebootTimer.AutoReset = false;
            rebootTimer.Elapsed += (o, e) =>
            {
                rebootTimer.Close();
                ExitWindows.RestartSystem();
            };
            rebootTimer.Enabled = true;

            if (RebootCountingDownWindow.ShowWindow() == Messages.MessageChoice.ACCEPT)
            {
                rebootTimer.Close();
                ExitWindows.RestartSystem();
                if (DllImportWrapper.KillProcessFunc != null)
                {
                    DllImportWrapper.KillProcessFunc.Invoke("UNCServer.exe");
                }

                Tools.SUExitEnvironment();
            }
        }

        private static GUIModel NewModel(string screen)
        {
            InitializeGUI();
            GUIModel model = new GUIModel();
            model.CurrentScreen = screen;
            return model;
        }

        private static void Start(GUIModel model)
        {
            TvsuLogger.Instance.Info("Starting the GUI on " + model.CurrentScreen);
            new GUIController(SuSdk.Instance, model).StartGUI(true);
        }
    }
}
