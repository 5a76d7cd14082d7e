using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Environment;
using Tvsukernel.CustomControls;
using Tvsukernel.Logic;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// Shows the chosen updates split into those installed now and those downloaded now and
    /// installed later; the offer package joins the first list when the user chose to try it.
    /// </summary>
    public partial class ReviewUpdates : UserControl, FocusScreen
    {
        private UpdateDetails[] toInstall;
        private UpdateDetails[] toDefer;
        private UpdateDetails[] all;

        /// <summary>
        /// Builds the lists from EvritraOffer's static details, one ReviewUpdate row each, wired
        /// to the controller's update events.
        /// </summary>
        public ReviewUpdates(RoutedEventHandler[] updateEvents)
        {
            InitializeComponent();
            List<UpdateDetails> install = new List<UpdateDetails>();
            List<UpdateDetails> defer = new List<UpdateDetails>();
            List<UpdateDetails> chosen = new List<UpdateDetails>(EvritraOffer.AllUpdateDetails);
            if (EnvironmentManager.OfferPackage != null && EvritraOffer.IsTryForFree() && !EvritraOffer.BDeclined)
            {
                chosen.Add(new UpdateDetails(EnvironmentManager.OfferPackage));
            }

            foreach (UpdateDetails ud in chosen)
            {
                ReviewUpdate row = new ReviewUpdate(ud);
                row.SetUpdateActions(updateEvents);
                if (ud.Type == UpdateDetails.ReviewType.FLOW_DEFER)
                {
                    defer.Add(ud);
                    this.sp_defer.Children.Add(row);
                }
                else
                {
                    install.Add(ud);
                    this.sp_install.Children.Add(row);
                }
            }

            this.toInstall = install.ToArray();
            this.toDefer = defer.ToArray();
            this.all = chosen.ToArray();
            EvritraOffer.AllUpdateDetailsFromReviewUpdate = this.all;

            this.tb_title.Text = ResourceManager.GetString("REVIEW_HEADING_TEXT");
            this.tb_install.Text = ResourceManager.GetString("REVIEW_INSTALL_TEXT", "" + this.toInstall.Length);
            this.tb_defer.Text = ResourceManager.GetString("REVIEW_DEFER_TEXT", "" + this.toDefer.Length);
            MainFrame.Instance.btn_1.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_3.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_1.Focusable = true;
            MainFrame.Instance.btn_2.Focusable = true;
            MainFrame.Instance.btn_3.Focusable = true;
            MainFrame.Instance.btn_1.IsEnabled = true;
            MainFrame.Instance.btn_2.IsEnabled = this.all.Length > 0;
            MainFrame.Instance.btn_3.IsEnabled = true;
        }

        /// <summary>
        /// Gets the updates to download and install now.
        /// </summary>
        public UpdateDetails[] UpdatesToInstall
        {
            get { return this.toInstall; }
        }

        /// <summary>
        /// Gets the updates to download now and install later.
        /// </summary>
        public UpdateDetails[] UpdatesToDefer
        {
            get { return this.toDefer; }
        }

        /// <summary>
        /// Gets every update shown.
        /// </summary>
        public UpdateDetails[] AllUpdates
        {
            get { return this.all; }
        }

        /// <summary>
        /// Puts the focus on Install.
        /// </summary>
        public void SetFocusScreen()
        {
            MainFrame.Instance.btn_2.Focus();
        }

        /// <summary>
        /// eh[0] Back on btn_1, eh[1] Install on btn_2, eh[2] Cancel on btn_3.
        /// </summary>
        public void SetActions(RoutedEventHandler[] eh)
        {
            MainFrame.SetButtonAction(MainFrame.Instance.btn_1, eh[0], "BACK_TEXT");
            MainFrame.SetButtonAction(MainFrame.Instance.btn_2, eh[1], "INSTALL_TEXT");
            MainFrame.SetButtonAction(MainFrame.Instance.btn_3, eh[2], "CANCEL_TEXT");
        }
    }
}
