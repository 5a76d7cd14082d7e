/*
 * Builds the end-of-session results screen from a ResultsInfo. The constructor first replaces the
 * info's list of updates skipped for lack of AC power with the one held by EnvironmentManager.
 * AdjustComponent then hides the shared frame's buttons, logs a summary, fills singular or plural
 * localized count lines, shrinks lines whose count is zero, and adds one panel per failed or
 * ignored update. A failed-update panel may carry a link whose click runs a manual installer for
 * the Update stored in the link's Tag. Meanwhile the process current directory is switched to the
 * update's location and then restored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsukernel.CustomControls;
using Tvsukernel.Logic;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// This page shows end results for TVSU
    /// </summary>
    public partial class Results : UserControl, FocusScreen 
    {
        /// <summary>
        /// Shared by every method below; the constructor changes one of its fields, so the caller's
        /// object is altered too.
        /// </summary>
        private ResultsInfo info;
        TvsuLogger logger = TvsuLogger.Instance;

        #region Default Constructor

        public Results(ResultsInfo info)
        {
            this.info = info;
            // Must come before AdjustComponent, because logging, texts, visibility and panels all
            // read this list; whatever the caller had put here is overwritten.
            this.info.IgnoredUpdatesDueToACNotPlugged = EnvironmentManager.UpdatesToIgnoreDueToNoACPower;
            InitializeComponent();
            // Runs after InitializeComponent because it uses the named elements (tb_header,
            // sp_manuallInstall and others) that InitializeComponent creates.
            AdjustComponent();
        }

        #endregion

        #region Flow_Screen Implementation Method's

        ///<summary>
        /// This function used to adjust all components.
        ///</summary> 
        private void AdjustComponent()
        {
            //hide the buttons and make them not focusable

            MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
            // Hidden still reserves layout space in WPF, unlike Collapsed; the frame's buttons are
            // only made invisible, not removed.
            MainFrame.Instance.btn_2.Visibility = Visibility.Hidden;
            MainFrame.Instance.btn_3.Visibility = Visibility.Hidden;

            // Not focusable, so keyboard Tab navigation cannot land on the invisible buttons.
            MainFrame.Instance.btn_1.Focusable = false;
            MainFrame.Instance.btn_2.Focusable = false;
            MainFrame.Instance.btn_3.Focusable = false;

            //logs the info
            System.Text.StringBuilder failedUpdatesString = new System.Text.StringBuilder();
            // Each list is logged as its count followed by one indented id per line; a null list
            // is logged as 0. For example, failed ids A and B give "2\n    A\n    B\n".
            if (info.FailedUpdates!= null)
            {
                failedUpdatesString.Append(info.FailedUpdates.Length + "\n");
                foreach (Update update in info.FailedUpdates)
                {
                    failedUpdatesString.Append("    " + update.Id + "\n");
                }
            }
            else
            {
                failedUpdatesString.Append(0 + "\n");
            }

            System.Text.StringBuilder ignoredUpdatesString = new System.Text.StringBuilder();
            if (info.IgnoredUpdatesDueToACNotPlugged != null)
            {
                ignoredUpdatesString.Append(info.IgnoredUpdatesDueToACNotPlugged.Length + "\n");
                foreach (Update update in info.IgnoredUpdatesDueToACNotPlugged)
                {
                    ignoredUpdatesString.Append("    " + update.Id + "\n");
                }
            }
            else
            {
                ignoredUpdatesString.Append(0 + "\n");
            }
      
            // Installed, deferred, download-failed and hidden values are counts and are written as
            // numbers, while the two lists use the strings built above.
            logger.Info("System updated: \n\n" +
                "\tInstalled=" + info.InstalledUpdates + "\n" +
                "\tNot Installed=" + failedUpdatesString.ToString() + "\n" +
                "\tCancelled due to no AC power=" + ignoredUpdatesString.ToString() + "\n" +                
                "\tDeferred=" + info.DeferredUpdates + "\n" +
                "\tDownload Failed=" + info.DownloadFailedUpdates + "\n" +
                "\tHidden=" + info.HiddenUpdates);

            SetNLSTexts();
            ArrangeItems();

            // Panels are added only after the texts and visibility are set; a null list adds
            // nothing.
            if (info.FailedUpdates != null)
            {
                foreach (Update update in info.FailedUpdates)
                {
                    AddFailedInstallPanel(update);
                }
            }

            if (info.IgnoredUpdatesDueToACNotPlugged != null)
            {
                foreach (Update update in info.IgnoredUpdatesDueToACNotPlugged)
                {
                    AddIgnoredInstallPanel(update);
                }
            }
        }

        /// <summary>
        /// sets the nls translated text for this screen
        /// </summary>
        private void SetNLSTexts()
        {
            tb_header.Text = ResourceManager.GetString("RESULTS_HEADING_TEXT");
            tb_title.Text = ResourceManager.GetString("RESULTS_SESSION_TEXT");
            // The singular key is used only when the count is exactly 1; both 0 and values above 1
            // take the plural key. The count is passed as a string through "" + value.
            if (info.InstalledUpdates == 1)
            {
                this.tb_sucess.Text = ResourceManager.GetString("RESULTS_INSTALLED_TEXT", "" + info.InstalledUpdates);
            }
            else
            {
                this.tb_sucess.Text = ResourceManager.GetString("RESULTS_INSTALLED_PLURAL_TEXT", "" + info.InstalledUpdates);
            }

            // A null FailedUpdates array counts as zero failures, which selects the plural text.
            int updatesToManuallyInstall = info.FailedUpdates == null ? 0 : info.FailedUpdates.Length;

            if (updatesToManuallyInstall == 1)
            {
                this.tb_failedInstall.Text = ResourceManager.GetString("RESULTS_FAILED_TEXT", "" + updatesToManuallyInstall);
            }
            else
            {
                this.tb_failedInstall.Text = ResourceManager.GetString("RESULTS_FAILED_PLURAL_TEXT", "" + updatesToManuallyInstall);
            }

            // Same null-as-zero rule for the list of updates skipped for lack of AC power.
            int ignoredUpdatesDueToNoACPower = info.IgnoredUpdatesDueToACNotPlugged == null ? 0 : info.IgnoredUpdatesDueToACNotPlugged.Length;
            if (ignoredUpdatesDueToNoACPower == 1)
            {
                this.tb_ignoredDueToNoACPower.Text = ResourceManager.GetString("RESULTS_IGNORED_DUETO_NOACPOWER_TEXT", "" + ignoredUpdatesDueToNoACPower);
            }
            else
            {
                this.tb_ignoredDueToNoACPower.Text = ResourceManager.GetString("RESULTS_IGNORED_DUETO_NOACPOWER_PLURAL_TEXT", "" + ignoredUpdatesDueToNoACPower);
            }

            if (info.DeferredUpdates == 1)
            {
                this.tb_defer.Text = ResourceManager.GetString("RESULTS_DEFERRED_TEXT", "" + info.DeferredUpdates);
            }
            else
            {
                this.tb_defer.Text = ResourceManager.GetString("RESULTS_DEFERRED_PLURAL_TEXT", "" + info.DeferredUpdates);
            }

            if (info.DownloadFailedUpdates == 1)
            {
                this.tb_failedDownload.Text = ResourceManager.GetString("RESULTS_DOWNLOADFAILED_TEXT", "" + info.DownloadFailedUpdates);
            }
            else
            {
                this.tb_failedDownload.Text = ResourceManager.GetString("RESULTS_DOWNLOADFAILED_PLURAL_TEXT", "" + info.DownloadFailedUpdates);
            }

            if (info.HiddenUpdates == 1)
            {
                this.tb_hidden.Text = ResourceManager.GetString("RESULTS_HIDDEN_TEXT", "" + info.HiddenUpdates);
            }
            else
            {
                this.tb_hidden.Text = ResourceManager.GetString("RESULTS_HIDDEN_PLURAL_TEXT", "" + info.HiddenUpdates);
            }
        }

        /// <summary>
        /// show the results and hide out from the result and adjust the space.
        /// </summary>
        private void ArrangeItems()
        {
            // Hidden alone would leave a blank gap, so a hidden line also gets height 0. For
            // example, DeferredUpdates = 0 hides tb_defer and sets its height to 0, closing the
            // gap.
            tb_defer.Visibility = (info.DeferredUpdates > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_defer.Visibility == Visibility.Hidden)
            {
                tb_defer.Height = 0;
            }

            tb_failedDownload.Visibility = (info.DownloadFailedUpdates > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_failedDownload.Visibility == Visibility.Hidden)
            {
                tb_failedDownload.Height = 0;
            }

            tb_hidden.Visibility = (info.HiddenUpdates > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_hidden.Visibility == Visibility.Hidden)
            {
                tb_hidden.Height = 0;
            }

            tb_sucess.Visibility = (info.InstalledUpdates > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_sucess.Visibility == Visibility.Hidden)
            {
                tb_sucess.Height = 0;
            }

            // When nothing failed to install, the manual-install list container is also shrunk to
            // zero height along with its heading line.
            tb_failedInstall.Visibility = (info.FailedUpdates != null && info.FailedUpdates.Length > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_failedInstall.Visibility == Visibility.Hidden)
            {
                tb_failedInstall.Height = 0;
                sp_manuallInstall.Height = 0;
            }

            tb_ignoredDueToNoACPower.Visibility = (info.IgnoredUpdatesDueToACNotPlugged != null && info.IgnoredUpdatesDueToACNotPlugged.Length > 0) ? Visibility.Visible : Visibility.Hidden;
            if (tb_ignoredDueToNoACPower.Visibility == Visibility.Hidden)
            {
                tb_ignoredDueToNoACPower.Height = 0;
            }
        }

        /// <summary>
        /// Set proper focus to button
        /// </summary>
        public void SetFocusScreen()
        {
        }

        /// <summary>
        /// Sets event handler to button
        /// </summary>
        public void SetActions(RoutedEventHandler[] eh)
        {
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Builds a StackPanel for one failed update. Children are inserted at index 0, so the name
        /// ends up above the link. Each panel also goes to the top of sp_manuallInstall, so panels
        /// appear in the reverse order of FailedUpdates.
        /// </summary>
        private void AddFailedInstallPanel(Update u)
        {
            TextBlock tb_UpdateName = new TextBlock();
            TextBlock tb_InstallLink = new TextBlock();
            SUHyperLink hl_InstallLink = new SUHyperLink();
            StackPanel manualPanel = new StackPanel();

            tb_UpdateName.Name = "tb_UpdateName";
            tb_UpdateName.HorizontalAlignment = HorizontalAlignment.Left;
            tb_UpdateName.Text = u.Title;
            tb_UpdateName.ToolTip = u.Title;

            hl_InstallLink.Name = "hl_InstallLink";
            hl_InstallLink.Inlines.Clear();
            hl_InstallLink.Inlines.Add(ResourceManager.GetString("RESULTS_MANUALINSTALL_LINK_TEXT"));
            // The Update is kept in Tag so the shared click handler can tell which update the
            // clicked link belongs to.
            hl_InstallLink.Tag = u;
            hl_InstallLink.Click += new RoutedEventHandler(hl_InstallLink_Click);

            tb_InstallLink.Name = "tb_InstallLink";
            tb_InstallLink.HorizontalAlignment = HorizontalAlignment.Left;
            tb_InstallLink.Inlines.Clear();
            tb_InstallLink.Inlines.Add(hl_InstallLink);

            // The install link is added only when the package defines a manual install and the
            // update's id is not in EnvironmentManager's signature-failed list; otherwise only the
            // title is shown.
            if ((u.Package.ManualInstall!=null) && !EnvironmentManager.UpdatesSignatureFailed.Contains(u.Id))
            {              
                manualPanel.Children.Insert(0, tb_InstallLink);
            }

            manualPanel.Children.Insert(0, tb_UpdateName);

            manualPanel.Margin = new Thickness(0, 0, 0, 10);
            manualPanel.Name = "manualPanel";

            sp_manuallInstall.Children.Insert(0, manualPanel);
        }

        /// <summary>
        /// Adds the title of one update skipped for lack of AC power; insertion at index 0 again
        /// reverses the list's order on screen.
        /// </summary>
        private void AddIgnoredInstallPanel(Update u)
        {
            TextBlock tb_UpdateName = new TextBlock();
            tb_UpdateName.Name = "tb_UpdateName";
            tb_UpdateName.HorizontalAlignment = HorizontalAlignment.Left;
            tb_UpdateName.Text = u.Title;
            tb_UpdateName.ToolTip = u.Title;
            sp_ignoredInstall.Children.Insert(0, tb_UpdateName);
        }

        /// <summary>
        /// Registered on every manual-install link; the sender is cast to SUHyperLink, and
        /// ManualInstall is checked again before installing.
        /// </summary>
        private void hl_InstallLink_Click(object sender, EventArgs e)
        {
            SUHyperLink link = (SUHyperLink)sender;
            if (link.Tag != null)
            {
                Update update = (Update)link.Tag;
                if (update != null && update.Package.ManualInstall != null)
                {
                    ManualInstallUpdate(update);
                }
            }
        }

        private void ManualInstallUpdate(Update update)
        {
            // The installer comes from the factory for this specific update and is created before
            // the working directory is changed.
            Tvsu.GenericPackageInstaller.GenericPackageInstaller gpi = Tvsu.GenericPackageInstaller.GenericPackageInstallerFactory.GetManualInstaller(update);

            String original=System.Environment.CurrentDirectory;
            try
            {
                // LESS repositories use ServerURL as the working directory and other repository
                // types use LocalPath, so the installer runs from the update's own location.
                if (update.RepositoryType == RepositoryTypes.LESS)
                {
                    System.Environment.CurrentDirectory = update.ServerURL;
                }
                else
                {
                    System.Environment.CurrentDirectory = update.LocalPath;
                }

                // exitCode is filled by the installer through ref but is not read afterwards.
                int exitCode = 0;
                gpi.InstallUpdate(ref exitCode);                       
            }
            catch (System.IO.FileNotFoundException)
            {
                logger.Logger.Log(Tvt.Util.Log.Level.ERROR, "File not found");
            }
            catch (Exception e)
            {
                logger.Logger.Log(Tvt.Util.Log.Level.ERROR, String.Format("Unknown error ocurred while installing {0}", update.Title), e);
            }
            finally{
                // Runs on success and on failure: egather data is invalidated after any attempt,
                // and the saved directory is restored so the rest of the process does not keep
                // running inside the update's folder.
                EgatherManager.InvalidateEgather();
                System.Environment.CurrentDirectory = original;
            }
            
        }
        #endregion
        #region UI Events

       

       

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the header when the control is loaded, since the frame's buttons were
            // made non-focusable.
            tb_header.Focus();
		}
        #endregion
    }
}
