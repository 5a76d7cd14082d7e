using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using Tvsu.Util.Log;
using Tvsukernel.FlowScreens;
using Tvsukernel.Logic;

namespace Tvsukernel.Dialogs
{
    /// <summary>
    /// Modal dialog showing the product's license notices and the license or readme files of
    /// packages.
    /// </summary>
    public partial class LicenseNotice : Window
    {
        private Choice choice = Choice.DECLINE;

        /// <summary>
        /// The answer given in the dialog.
        /// </summary>
        public enum Choice
        {
            /// <summary>Accepted.</summary>
            ACCEPT,
            /// <summary>Declined or closed.</summary>
            DECLINE,
            /// <summary>Accepted, and the notice is not to be shown again.</summary>
            DONOTSHOW
        }

        /// <summary>
        /// What the dialog shows.
        /// </summary>
        public enum LicenseType
        {
            /// <summary>The notice shown before updates are picked.</summary>
            PicklistLicense,
            /// <summary>The notice shown before the scheduler installs on its own.</summary>
            ScheduleLicense,
            /// <summary>The license file of a package (Accept/Decline).</summary>
            PackageLicense,
            /// <summary>A readme or license file shown for reading only (OK).</summary>
            Readme
        }

        private LicenseNotice(string title, LicenseType type)
        {
            InitializeComponent();
            this.Title = title;
            this.tb_title.Text = title;
            if (type == LicenseType.Readme)
            {
                this.btn_accept.Content = ResourceManager.GetString("OK_TEXT");
                this.btn_decline.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.btn_accept.Content = ResourceManager.GetString("ACCEPT_TEXT");
                this.btn_decline.Content = ResourceManager.GetString("DECLINE_TEXT");
            }
        }

        /// <summary>
        /// Shows the pick-list or scheduler notice of the product with Accept, Decline and "do not
        /// show again".
        /// </summary>
        public static Choice ShowLicenseNotice(LicenseType type)
        {
            LicenseNotice notice = new LicenseNotice(ResourceManager.ProductName, type);
            string key = type == LicenseType.ScheduleLicense ? "SCHEDULE_LICENSE_NOTICE_TEXT" : "PICKLIST_LICENSE_NOTICE_TEXT";
            notice.rtb_text.Document = new FlowDocument(new Paragraph(new Run(ResourceManager.GetString(key))));
            notice.at_donotshow.Text = ResourceManager.GetString("DO_NOT_SHOW_MESSAGE_TEXT");
            notice.cb_donotshow.Visibility = Visibility.Visible;
            return notice.ShowModal();
        }

        /// <summary>
        /// Shows a text or RTF file (package license, readme); a missing file leaves the box empty.
        /// </summary>
        public static Choice ShowTextDialog(string filePath, string title, LicenseType type)
        {
            LicenseNotice notice = new LicenseNotice(title, type);
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        TextRange range = new TextRange(notice.rtb_text.Document.ContentStart, notice.rtb_text.Document.ContentEnd);
                        range.Load(stream, string.Compare(Path.GetExtension(filePath), ".rtf", true) == 0 ? DataFormats.Rtf : DataFormats.Text);
                    }
                }
                catch (Exception e)
                {
                    TvsuLogger.Instance.Severe("Could not load " + filePath, e);
                }
            }
            else
            {
                TvsuLogger.Instance.Info("License or readme file not found: " + filePath);
            }

            return notice.ShowModal();
        }

        /// <summary>
        /// Shows the dialog modally over the main window, or over the foreground window when there
        /// is none (command line); if the owner cannot be attached, it is shown without one.
        /// </summary>
        private Choice ShowModal()
        {
            try
            {
                if (MainFrame.Instance == null)
                {
                    new WindowInteropHelper(this).Owner = Messages.GetForegroundWindow();
                }
                else
                {
                    this.Owner = MainFrame.Instance;
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Info("License dialog shown without owner: " + e.Message);
            }

            this.Topmost = true;
            this.ShowDialog();
            return this.choice;
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            this.choice = this.cb_donotshow.IsChecked == true ? Choice.DONOTSHOW : Choice.ACCEPT;
            this.Close();
        }

        private void OnDeclineClick(object sender, RoutedEventArgs e)
        {
            this.choice = Choice.DECLINE;
            this.Close();
        }
    }
}
