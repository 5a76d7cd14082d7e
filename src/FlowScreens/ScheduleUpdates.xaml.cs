/*
 * Lets the user view and edit an automatic update schedule: the constructor stores a
 * SchedulerInfo, AdjustComponent wires the control events and fills the localized lists, and
 * UseInfo copies the stored values onto the controls. The SchedulerInfo property reads the
 * controls back into a fresh object. The form drives the three shared MainFrame buttons: after
 * SetActions, the first restores the stored values and the second and third run the given
 * handlers, while EnableSaveAndReset toggles them as the user edits. EnvironmentManager's
 * SchedulerFrecuency decides whether the day list holds weekdays or days of the month, and a
 * placeholder first item stays until a real day is chosen. Event handlers also fire during the
 * code's own control updates, so several steps rely on being done in a given order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsukernel.Logic;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// Interaction logic for ScheduleUpdates.xaml
    /// </summary>
    public partial class ScheduleUpdates : UserControl, FocusScreen
    {
        #region Private Members

        /// <summary>
        /// Configuration given to the constructor; UseInfo restores the form from it, both at start
        /// and whenever the first shared button is pressed after SetActions.
        /// </summary>
        private SchedulerInfo schedulerinfo;
        private TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// True while the day list still starts with its placeholder item; RunOnChanged clears it
        /// when it removes that item, and EnableSaveAndReset can enable Save once it is false.
        /// </summary>
        private bool runondefault = true;
        /// <summary>
        /// Compared against EnvironmentManager.Instance.SchedulerLock after trimming and
        /// upper-casing, so " lock " also matches.
        /// </summary>
        private const string LOCK = "LOCK";

        /// <summary>
        /// the packages important value to use
        /// </summary>
        private SchedulerInfo.UpdateTypeEnum SelectedPackageType
        {
            get
            {
                // Index 1 maps to CriticalUpdates and any other index, including -1 for no
                // selection, falls back to RecomendedUpdates.
                if (cb_packagetype.SelectedIndex == 1)
                    return SchedulerInfo.UpdateTypeEnum.CriticalUpdates;

                return SchedulerInfo.UpdateTypeEnum.RecomendedUpdates;
            }
            // Only the two named values change the selection; any other value leaves the combo box
            // as it was.
            set
            {
                switch (value)
                {
                    case SchedulerInfo.UpdateTypeEnum.RecomendedUpdates:
                        cb_packagetype.SelectedIndex = 0;
                        break;
                    case SchedulerInfo.UpdateTypeEnum.CriticalUpdates:
                        cb_packagetype.SelectedIndex = 1;
                        break;
                }
            }

        }
        #endregion

        #region Public Members

        /// <summary>
        /// True when the first shared button is visible, which EnableSaveAndReset(true) brings
        /// about on any edit and EnableSaveAndReset(false) undoes after a restore.
        /// </summary>
        public bool ChangesMade
        {
            get
            {
                return MainFrame.Instance.btn_1.Visibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets the settings made on the form.
        /// </summary>
        public SchedulerInfo SchedulerInfo
        {
            // Builds a new object from the controls on each read, so two reads can differ in
            // RunAt; the cast of the enable check box throws if its IsChecked is null.
            get
            {
                SchedulerInfo info = new SchedulerInfo();
                info.Enabled = (bool)cb_enable_scheduler.IsChecked;
                info.TypeOfUpdates = (int)SelectedPackageType;
                info.TypeOfUpdatesKey = SelectedPackageType.ToString();
                // Frequency is 0 for a WEEKLY setting and 1 for any other value, while the key
                // keeps the raw string.
                info.Frequency = EnvironmentManager.Instance.SchedulerFrecuency == "WEEKLY" ? 0 : 1;
                info.FrequencyKey = EnvironmentManager.Instance.SchedulerFrecuency;

                // Monthly days are stored one-based: once the placeholder is gone, item "5" sits
                // at index 4 and gives RunOn 5. Weekly days keep the zero-based index, so Sunday
                // is 0.
                if(info.Frequency == 1)
                {
                    info.RunOn = cb_selectDay.SelectedIndex + 1;
                }
                else
                {
                    info.RunOn = cb_selectDay.SelectedIndex;
                }
                
                // A random time of day is drawn on each read: the hour comes from Next(1000) % 9,
                // which gives 0..8, with 0 redrawn, then 9 is added, so hours span 10 to 17.
                Random rand = new Random();
                int hour = rand.Next(1000) % 9;

                while (hour == 0)
                    hour = rand.Next(1000) % 9;
                hour = hour + 9;
                // Minute and second come from % 59 with 0 redrawn, so each lies in 1..58.
                int min = rand.Next(1000) % 59;

                while (min == 0)
                    min = rand.Next(1000) % 59;
                int sec = rand.Next(1000) % 59;
                while (sec == 0)
                    sec = rand.Next(1000) % 59;

                // Two-digit padding gives HH:mm:ss; for example, an hour draw of 3, minute 7 and
                // second 42 give "12:07:42".
                info.RunAt = hour.ToString("00") + ":" + min.ToString("00") + ":" + sec.ToString("00");

                // NotifyOptions is 0 only when the download and install option is checked, and 1
                // otherwise, including when neither option is checked.
                if (rb_downloadinstall.IsChecked == true)
                {
                    info.NotifyOptions = 0;
                }
                else
                {
                    info.NotifyOptions = 1;
                }

                // The cast throws if IncludeReboot's check box IsChecked is null.
                info.IncludeReboot = (bool)cb_includereboot.IsChecked;

                return info;
            }
        }

        #endregion

        #region FocusScreen Members

        // Sets the focus when it's shown
        public void SetFocusScreen()
        {
            cb_enable_scheduler.Focus();
        }

        // Sets the right hand buttons aktions
        public void SetActions(RoutedEventHandler[] eh)
        {
            // Each button is cleared before its handler is added so that handlers from earlier
            // screens don't stay attached; btn_1 restores the stored values, and eh must hold at
            // least two handlers, for btn_2 and btn_3.
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_1);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_1, new RoutedEventHandler(UseInfo));

            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_2);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_2, eh[0]);

            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_3);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_3, eh[1]);
        }
        #endregion

        /// <summary>
        /// schedulerinfo must be set before AdjustComponent, since AdjustComponent calls UseInfo,
        /// which reads it; a null info throws there.
        /// </summary>
        public ScheduleUpdates(SchedulerInfo info)
        {
            this.schedulerinfo = info;
            InitializeComponent();
            AdjustComponent();
        }

        #region Methods

        /// <summary>
        /// Order matters: handlers are attached before the lists are filled and before UseInfo
        /// runs, so the code's own selections reach RunOnChanged and the other handlers, and
        /// UseInfo's closing EnableSaveAndReset(false) then clears the edited state those handlers
        /// set.
        /// </summary>
        private void AdjustComponent()
        {
            // Shows and enables all three shared buttons; UseInfo's EnableSaveAndReset(false)
            // hides the first one again until an edit is made.
            MainFrame.Instance.btn_1.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_3.Visibility = Visibility.Visible;

            MainFrame.Instance.btn_1.Focusable = true;
            MainFrame.Instance.btn_2.Focusable = true;
            MainFrame.Instance.btn_3.Focusable = true;

            MainFrame.Instance.btn_1.IsEnabled = true;
            MainFrame.Instance.btn_2.IsEnabled = true;
            MainFrame.Instance.btn_3.IsEnabled = true;

            // Attach the Enable/Disable logic to the scheduler checkbox
            cb_enable_scheduler.Checked += new RoutedEventHandler(EnableDisableComponents);
            cb_enable_scheduler.Unchecked += new RoutedEventHandler(EnableDisableComponents);

            // attach for changes to enable the save button
            cb_packagetype.SelectionChanged += new SelectionChangedEventHandler(PackageTypeChanged);
            cb_selectDay.SelectionChanged += new SelectionChangedEventHandler(RunOnChanged);
            rb_notify.Checked += new RoutedEventHandler(NotifySelected);
            rb_notify.Unchecked += new RoutedEventHandler(NotifySelected);
            rb_downloadinstall.Checked += new RoutedEventHandler(DownloadInstallSelected);
            rb_downloadinstall.Unchecked += new RoutedEventHandler(DownloadInstallSelected);
            cb_includereboot.Checked += new RoutedEventHandler(IncludeRebootChanged);
            cb_includereboot.Unchecked += new RoutedEventHandler(IncludeRebootChanged);

            SetNLSTexts();

            // Initial preparation of the form
            UseInfo(this, EventArgs.Empty);

            // Leaves Save disabled on first display.
            MainFrame.Instance.btn_2.IsEnabled = false;

            // When the scheduler is locked in the environment settings, every input is disabled
            // while the shared buttons are left as set above; SchedulerLock must not be null here.
            if (EnvironmentManager.Instance.SchedulerLock.Trim().ToUpper().Equals(LOCK))
            {
                Lock_Unlock_All_Components(false);
            }
        }

        /// <summary>
        /// Restores the component from the current configuration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void UseInfo(object sender, EventArgs args)
        {
            if (schedulerinfo.Enabled)
            {
                // If this changes the check box's state, its Checked handler first runs
                // EnableDisableComponents, which picks defaults and a random day; the lines below
                // then overwrite them with the stored values.
                cb_enable_scheduler.IsChecked = true;
                
                switch (schedulerinfo.NotifyOptions)
                {
                    // Setting IsChecked can run DownloadInstallSelected, which forces the reboot
                    // box to true, so the stored IncludeReboot must be applied after it.
                    case 0:
                        rb_downloadinstall.IsEnabled = true;
                        rb_downloadinstall.IsChecked = true;
                        cb_includereboot.IsChecked = schedulerinfo.IncludeReboot;
                        cb_includereboot.IsEnabled = true;
                        break;
                    case 1:
                        rb_notify.IsChecked = true;
                        cb_includereboot.IsEnabled = false;
                        break;
                }

                // The stored int is cast straight to the enum; values other than the two the
                // setter handles leave the package selection unchanged.
                SelectedPackageType = (SchedulerInfo.UpdateTypeEnum)schedulerinfo.TypeOfUpdates;
                // Selecting index 1 first makes RunOnChanged drop the placeholder if it is still
                // present, so the indices below line up with stored days: monthly RunOn 15 gives
                // index 14, item "15", and weekly RunOn 0 gives Sunday.
                cb_selectDay.SelectedIndex = 1;
                if(schedulerinfo.Frequency == 1)
                {
                    cb_selectDay.SelectedIndex = schedulerinfo.RunOn - 1;
                }
                else
                {
                    cb_selectDay.SelectedIndex = schedulerinfo.RunOn;
                }
            }
            else
            {
                // Unchecking can run EnableDisableComponents, which sets its own defaults; the
                // following lines then set the disabled layout: first package entry, placeholder
                // day, and download and install plus reboot checked but not editable.
                cb_enable_scheduler.IsChecked = false;
                cb_packagetype.SelectedIndex = 0;
                cb_selectDay.SelectedIndex = 0;
                rb_notify.IsEnabled = false;
                rb_downloadinstall.IsEnabled = false;
                rb_downloadinstall.IsChecked = true;
                cb_includereboot.IsEnabled = false;
                cb_includereboot.IsChecked = true;

            }

            // A restore is not an edit, so Save is disabled and the reset button hidden, which
            // makes ChangesMade false.
            EnableSaveAndReset(false);
        }

        // Translate the screen to te cuttent language
        private void SetNLSTexts()
        {
            // Any failure while loading strings is swallowed, leaving the remaining texts and
            // lists as they were.
            try
            {
                MainFrame.Instance.btn_1.Content = ResourceManager.GetString("RESET_TEXT", "0");
                MainFrame.Instance.btn_2.Content = ResourceManager.GetString("SAVE_TEXT", "0");
                MainFrame.Instance.btn_3.Content = ResourceManager.GetString("CANCEL_TEXT", "0");

                tb_schedule_title.Text = ResourceManager.GetString("SCHEDULE_UPDATES_HEADING_TEXT");
                if(EnvironmentManager.Instance.SchedulerFrecuency == "WEEKLY")
                {
                    cb_enable_scheduler.Content = ResourceManager.GetString("ENABLE_WEEKLY_SCHEDULER_TEXT");
                }
                else
                {
                    cb_enable_scheduler.Content = ResourceManager.GetString("ENABLE_SCHEDULER_TEXT");
                }

                
                tb_includereboot.Text = ResourceManager.GetString("INCLUDE_REBOOT_UPDATES_TEXT");

                tb_packagetype.Text = ResourceManager.GetString("SCHEDULER_PACKAGES_TYPE_TEXT");
                // Index 0 is the combined critical and recommended entry and index 1 is critical
                // only, matching SelectedPackageType.
                cb_packagetype.Items.Clear();
                cb_packagetype.Items.Add(ResourceManager.GetString("CRITICAL_RECOMMENDED_UPDATES_TEXT"));
                cb_packagetype.Items.Add(ResourceManager.GetString("CRITICAL_UPDATES_TEXT"));

                tb_selectDay.Text = ResourceManager.GetString("RUN_ON_TEXT");

                cb_selectDay.Items.Clear();
            
                // The weekly list holds a placeholder plus seven days, 8 items; the monthly list
                // holds a placeholder plus days 1 to 28, 29 items. RunOnChanged removes the
                // placeholder once another item is chosen.
                if(EnvironmentManager.Instance.SchedulerFrecuency == "WEEKLY")
                {
                    cb_selectDay.Items.Add(ResourceManager.GetString("NONE_SELECTED_MONTHLY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("SUNDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("MONDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("TUESDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("WEDNESDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("THURSDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("FRIDAY_TEXT"));
                    cb_selectDay.Items.Add(ResourceManager.GetString("SATURDAY_TEXT"));
                }
                else
                {
                    cb_selectDay.Items.Add(ResourceManager.GetString("NONE_SELECTED_MONTHLY_TEXT"));
                    cb_selectDay.Items.Add(1.ToString());
                    cb_selectDay.Items.Add(2.ToString());
                    cb_selectDay.Items.Add(3.ToString());
                    cb_selectDay.Items.Add(4.ToString());
                    cb_selectDay.Items.Add(5.ToString());
                    cb_selectDay.Items.Add(6.ToString());
                    cb_selectDay.Items.Add(7.ToString());
                    cb_selectDay.Items.Add(8.ToString());
                    cb_selectDay.Items.Add(9.ToString());
                    cb_selectDay.Items.Add(10.ToString());
                    cb_selectDay.Items.Add(11.ToString());
                    cb_selectDay.Items.Add(12.ToString());
                    cb_selectDay.Items.Add(13.ToString());
                    cb_selectDay.Items.Add(14.ToString());
                    cb_selectDay.Items.Add(15.ToString());
                    cb_selectDay.Items.Add(16.ToString());
                    cb_selectDay.Items.Add(17.ToString());
                    cb_selectDay.Items.Add(18.ToString());
                    cb_selectDay.Items.Add(19.ToString());
                    cb_selectDay.Items.Add(20.ToString());
                    cb_selectDay.Items.Add(21.ToString());
                    cb_selectDay.Items.Add(22.ToString());
                    cb_selectDay.Items.Add(23.ToString());
                    cb_selectDay.Items.Add(24.ToString());
                    cb_selectDay.Items.Add(25.ToString());
                    cb_selectDay.Items.Add(26.ToString());
                    cb_selectDay.Items.Add(27.ToString());
                    cb_selectDay.Items.Add(28.ToString());

                }

                gb_notificationPref.Header = ResourceManager.GetString("NOTIFICATION_TEXT");
                rb_downloadinstall.Content = ResourceManager.GetString("DOWNLOAD_AND_INSTALL_TEXT");
                tb_notify.Text = ResourceManager.GetString("NOTIFY_TEXT");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enables Disables all the appropiate set of screen components
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void EnableDisableComponents(object sender, EventArgs args)
        {
            // The cast throws if IsChecked is null.
            bool enabled = (bool)cb_enable_scheduler.IsChecked;

            if (enabled)
            {
                cb_packagetype.IsEnabled = true;
                // Both branches select index 1, critical updates only.
                cb_packagetype.SelectedIndex = 1;

                cb_selectDay.IsEnabled = true;

                if (EnvironmentManager.Instance.SchedulerFrecuency == "WEEKLY")
                {
                    // A random day is chosen only once the placeholder is gone, when the weekly
                    // list holds 7 items; Next(1000) % 7 gives 0..6. With the placeholder still
                    // there, index 0 selects the placeholder, and RunOnChanged then leaves it in
                    // place.
                    if (cb_selectDay.Items.Count == 7)
                    {
                        Random rand = new Random();
                        int r = rand.Next(1000) % 7;
                        cb_selectDay.SelectedIndex = r;
                    }
                    else
                    {
                        cb_selectDay.SelectedIndex = 0;
                    }
                }
                else if (cb_selectDay.Items.Count == 28)
                {
                    // Monthly works the same way with 28 items: % 28 gives index 0..27, which is
                    // day 1 to 28.
                    Random rand = new Random();
                    int r = rand.Next(1000) % 28;
                    cb_selectDay.SelectedIndex = r;
                }
                else
                {
                    cb_selectDay.SelectedIndex = 0;
                }
                // Enabling also resets the notification choice to download and install with
                // reboot.
                rb_downloadinstall.IsEnabled = true;
                rb_downloadinstall.IsChecked = true;
                cb_includereboot.IsEnabled = true;
                cb_includereboot.IsChecked = true;
                rb_notify.IsEnabled = true;
            }
            else
            {
                // Disabling clears the download and install option and the reboot box and makes
                // them read-only.
                cb_packagetype.IsEnabled = false;
                cb_packagetype.SelectedIndex = 1;

                cb_selectDay.IsEnabled = false;

                rb_downloadinstall.IsEnabled = false;
                rb_downloadinstall.IsChecked = false;
                cb_includereboot.IsEnabled = false;
                cb_includereboot.IsChecked = false;
                rb_notify.IsEnabled = false;
            }

            // Either toggle counts as an edit.
            EnableSaveAndReset(true);
        }

        /// <summary>
        /// Sets IsEnabled on every input and label at once; it is only called with false here, for
        /// a locked scheduler.
        /// </summary>
        private void Lock_Unlock_All_Components(bool b)
        {
            cb_enable_scheduler.IsEnabled = b;
            cb_includereboot.IsEnabled = b;
            tb_packagetype.IsEnabled = b;
            cb_packagetype.IsEnabled = b;
            tb_selectDay.IsEnabled = b;
            cb_selectDay.IsEnabled = b;
            gb_notificationPref.IsEnabled = b;
            rb_downloadinstall.IsEnabled = b;
            rb_notify.IsEnabled = b;
        }

        /// <summary>
        /// Runs on any package selection change, including those made by UseInfo and
        /// EnableDisableComponents, and enables download and install whatever the scheduler box's
        /// state.
        /// </summary>
        private void PackageTypeChanged(object sender, EventArgs args)
        {
            EnableSaveAndReset(true);
            rb_downloadinstall.IsEnabled = true;
        }

        private void RunOnChanged(object sender, EventArgs args)
        {
            // The first selection of a non-placeholder item removes item 0 for good; since
            // SetNLSTexts runs only once, the placeholder doesn't come back on this instance.
            // Removing it moves the chosen item down by one index.
            if (this.runondefault)
            {
                if (cb_selectDay.SelectedIndex != 0)
                {
                    cb_selectDay.Items.RemoveAt(0);
                    runondefault = false;
                }
            }
            EnableSaveAndReset(true);
        }

        /// <summary>
        /// Runs on both Checked and Unchecked, and acts only while the scheduler is enabled,
        /// turning the reboot box on and making it editable.
        /// </summary>
        private void DownloadInstallSelected(object sender, EventArgs args)
        {
            if (cb_enable_scheduler.IsChecked == true)
            {
                cb_includereboot.IsEnabled = true;
                cb_includereboot.IsChecked = true;
                EnableSaveAndReset(true);
            }
        }

        private void IncludeRebootChanged(object sender, EventArgs args)
        {
            EnableSaveAndReset(true);
        }

        /// <summary>
        /// Mirror of DownloadInstallSelected: while the scheduler is enabled, the reboot box is
        /// cleared and made read-only.
        /// </summary>
        private void NotifySelected(object sender, EventArgs args)
        {
            if (cb_enable_scheduler.IsChecked == true)
            {
                cb_includereboot.IsEnabled = false;
                cb_includereboot.IsChecked = false;
                EnableSaveAndReset(true);
            }
        }

        /// <summary>
        /// With enable true, Save is enabled only if the placeholder is gone or the scheduler is
        /// checked; for example, unchecking the scheduler before any day was picked leaves Save
        /// disabled. Reset is shown. With false, both are turned off.
        /// </summary>
        private void EnableSaveAndReset(bool enable)
        {
            if (enable)
            {
                if (!runondefault || cb_enable_scheduler.IsChecked == true)
                {
                    MainFrame.Instance.btn_2.IsEnabled = true;
                }
                else
                {
                    MainFrame.Instance.btn_2.IsEnabled = false;
                }
                MainFrame.Instance.btn_1.Visibility = Visibility.Visible;
                MainFrame.Instance.btn_1.Focusable = true;
            }
            else
            {
                MainFrame.Instance.btn_2.IsEnabled = false;
                MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
                MainFrame.Instance.btn_1.Focusable = false;
            }
        }

        /// <summary>
        /// Moves focus to the third shared button once the control has loaded.
        /// </summary>
        private void ScheduleUpdate_Loaded(object sender, RoutedEventArgs e)
        {
            MainFrame.Instance.btn_3.Focus();
        }

        #endregion
    }
}
