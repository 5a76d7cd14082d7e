using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Tvsukernel.Logic;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// The wizard shell: hosts the current screen, the navigation panel (with the link to the
    /// metrics settings dialog) and the three shared buttons.
    /// </summary>
    public partial class MainFrame : Window
    {
        private static MainFrame instance;
        private static Dictionary<Button, List<RoutedEventHandler>> buttonEvents = new Dictionary<Button, List<RoutedEventHandler>>();
        private TvsuLogger logger = TvsuLogger.Instance;
        private GUIController controller;

        /// <summary>
        /// Creates the main window; from now on it is the Instance.
        /// </summary>
        public MainFrame()
        {
            InitializeComponent();
            instance = this;
            this.Title = ResourceManager.ProductName;
            this.nav_welcome.Content = ResourceManager.GetString("NAV_WELCOME_TEXT");
            this.nav_search.Content = ResourceManager.GetString("NAV_GET_NEW_UPDATES_TEXT");
            this.nav_deferred.Content = ResourceManager.GetString("NAV_DEFERRED_TEXT");
            this.nav_scheduler.Content = ResourceManager.GetString("NAV_SCHEDULE_TEXT");
            this.nav_history.Content = ResourceManager.GetString("NAV_HISTORY_TEXT");
            this.nav_hidden.Content = ResourceManager.GetString("NAV_HIDDEN_TEXT");
            this.hl_metrics.TextContent = ResourceManager.GetString("NAV_METRICS_TEXT");

            // The window opens maximized when it was so before the reboot the controller asked for.
            if ("Maximized".Equals(Tvt.Util.RegistryUtilities.ReadSZ(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "WindowState")))
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Gets the main window; null until it exists and after it closed.
        /// </summary>
        public static MainFrame Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the screen shown.
        /// </summary>
        public UserControl CurrentControl
        {
            get { return this.cc_screen.Content as UserControl; }
        }

        /// <summary>
        /// Removes every Click handler that AddButtonEvent added to the button.
        /// </summary>
        public static void ClearButtonEvent(Button b)
        {
            List<RoutedEventHandler> handlers;
            if (buttonEvents.TryGetValue(b, out handlers))
            {
                foreach (RoutedEventHandler h in handlers)
                {
                    b.Click -= h;
                }

                handlers.Clear();
            }
        }

        /// <summary>
        /// Adds a Click handler to the button, remembered for ClearButtonEvent.
        /// </summary>
        public static void AddButtonEvent(Button b, RoutedEventHandler h)
        {
            List<RoutedEventHandler> handlers;
            if (!buttonEvents.TryGetValue(b, out handlers))
            {
                handlers = new List<RoutedEventHandler>();
                buttonEvents[b] = handlers;
            }

            b.Click += h;
            handlers.Add(h);
        }

        /// <summary>
        /// Gives the button one Click handler (those AddButtonEvent added before are removed) and
        /// the text of a resource key.
        /// </summary>
        public static void SetButtonAction(Button b, RoutedEventHandler h, string textKey)
        {
            ClearButtonEvent(b);
            AddButtonEvent(b, h);
            b.Content = ResourceManager.GetString(textKey, "0");
        }

        /// <summary>
        /// Joins the window to its controller: the navigation entries raise the controller's
        /// NavigationEvents (main, search, deferred, scheduler, history, hidden).
        /// </summary>
        public void SetController(GUIController controller)
        {
            this.controller = controller;
            Button[] entries = new Button[] { this.nav_welcome, this.nav_search, this.nav_deferred, this.nav_scheduler, this.nav_history, this.nav_hidden };
            for (int i = 0; i < entries.Length; i++)
            {
                ClearButtonEvent(entries[i]);
                AddButtonEvent(entries[i], controller.NavigationEvents[i]);
            }

            if (this.SchedulerLock == Tvsu.Util.Tools.SchedulerLockOption.Full)
            {
                this.nav_scheduler.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the screen named by screenName from the model's data, shows it and hands it its
        /// handlers; a progress screen also gets the controller's ProgressThread and is started.
        /// </summary>
        public void SetScreen(string screenName, RoutedEventHandler[] eh)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() => this.SetScreen(screenName, eh)));
                return;
            }

            this.logger.Info("MainFrame showing screen " + screenName);
            GUIModel model = this.controller.Model;
            UserControl screen;
            switch (screenName)
            {
                case ScreenNames.WELCOME:
                    screen = new Welcome(this.SchedulerLock);
                    break;
                case ScreenNames.SEARCH_PROGRESS:
                    screen = new SearchProgress();
                    break;
                case ScreenNames.PICK_LIST:
                    screen = new PickList(this.controller.PickListUpdates, PickList.PickListMode.NORMAL, this.controller.UpdateEvents);
                    break;
                case ScreenNames.DEFERRED:
                    screen = new PickList(model.DeferredUpdates, PickList.PickListMode.DEFERRED, this.controller.UpdateEvents);
                    break;
                case ScreenNames.LENOVOOFFER:
                    screen = new EvritraOffer();
                    break;
                case ScreenNames.REVIEW_UPDATES:
                    screen = new ReviewUpdates(this.controller.UpdateEvents);
                    break;
                case ScreenNames.INSTALL_PROGRESS:
                    screen = new InstallProgress(EvritraOffer.Mode);
                    break;
                case ScreenNames.RESULTS:
                    screen = new Results(model.InstallationSummary);
                    break;
                case ScreenNames.UP_TO_DATE:
                    screen = new UpToDate();
                    break;
                case ScreenNames.SCHEDULE_UPDATES:
                    screen = new ScheduleUpdates(model.SchedulerInfo);
                    break;
                case ScreenNames.HIDDEN:
                    screen = new HiddenUpdates(model.HiddenUpdates, this.controller.UpdateEvents);
                    break;
                case ScreenNames.HISTORY:
                    screen = new History(model.HistoryUpdates);
                    break;
                default:
                    screen = new EmptyPanel(screenName);
                    break;
            }

            bool progress = screen is ProgressScreen;
            this.sp_navigation.IsEnabled = !progress;
            this.cc_screen.Content = screen;
            ((FocusScreen)screen).SetActions(eh);
            ((FocusScreen)screen).SetFocusScreen();
            if (progress)
            {
                ((ProgressScreen)screen).ProgressThread = this.controller.ProgressThread;
                ((ProgressScreen)screen).Start();
            }
        }

        /// <summary>
        /// Prepares the frame for resuming a saved, paused installation: the install runs as a
        /// normal download and install, and the window is brought to the front.
        /// </summary>
        public void SetPauseAndResumeMode()
        {
            EvritraOffer.Mode = PickList.PickListMode.NORMAL;
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Activate();
        }

        /// <summary>
        /// Maps the scheduler lock setting to the welcome text variant: LOCK shows the scheduler
        /// read-only, HIDE hides it.
        /// </summary>
        private Tvsu.Util.Tools.SchedulerLockOption SchedulerLock
        {
            get
            {
                string value = (EnvironmentManager.Instance.SchedulerLock ?? string.Empty).Trim().ToUpper();
                if (value == "LOCK")
                {
                    return Tvsu.Util.Tools.SchedulerLockOption.Partial;
                }

                if (value == "HIDE")
                {
                    return Tvsu.Util.Tools.SchedulerLockOption.Full;
                }

                return Tvsu.Util.Tools.SchedulerLockOption.None;
            }
        }

        private void hl_metrics_Click(object sender, RoutedEventArgs e)
        {
            new Tvsukernel.Dialogs.Metrics { Owner = this }.ShowDialog();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.controller != null && !this.controller.AskBeforeClosing())
            {
                e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
