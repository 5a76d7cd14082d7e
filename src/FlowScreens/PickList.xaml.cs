using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Beans;
using Tvsukernel.CustomControls;
using Tvsukernel.Logic;
using Tvt.XmlPackageProcessor;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// The pick list: the updates found (or the deferred, downloaded ones) by severity, one
    /// UpdatePanel a row. The choice is handed on through EvritraOffer's static members.
    /// </summary>
    public partial class PickList : UserControl, FocusScreen
    {
        private PickListMode mode;
        private RoutedEventHandler[] eh;

        /// <summary>
        /// What the list holds.
        /// </summary>
        public enum PickListMode
        {
            /// <summary>The updates found by the search, to download and install.</summary>
            NORMAL,
            /// <summary>The updates downloaded earlier, to install now.</summary>
            DEFERRED
        }

        /// <summary>
        /// Builds the list (updates hidden meanwhile are left out, as when Back rebuilds it). In
        /// NORMAL mode each selected update can also be chosen to be downloaded now and installed later.
        /// </summary>
        public PickList(Update[] updates, PickListMode mode, RoutedEventHandler[] updateEvents)
        {
            InitializeComponent();
            this.mode = mode;
            this.tb_title.Text = ResourceManager.GetString(mode == PickListMode.NORMAL ? "PICK_LIST_HEADING_TEXT" : "DEFERRED_HEADING_TEXT");
            if (updates != null)
            {
                foreach (Update u in updates)
                {
                    if (u.Status == UpdateStatus.DECLINED)
                    {
                        continue;
                    }

                    StackPanel sp;
                    switch (u.Package.Severity.Type)
                    {
                        case SeverityType.CRITICAL:
                            sp = this.sp_critical;
                            break;
                        case SeverityType.RECOMMENDED:
                            sp = this.sp_recommended;
                            break;
                        case SeverityType.Offer:
                            continue;
                        default:
                            sp = this.sp_optional;
                            break;
                    }

                    UpdatePanel row = new UpdatePanel(u, mode == PickListMode.NORMAL, updateEvents);
                    row.SelectionChanged += new RoutedEventHandler(this.OnSelectionChanged);
                    row.Hidden += new RoutedEventHandler(this.OnHidden);
                    sp.Children.Add(row);
                }
            }

            MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
            MainFrame.Instance.btn_1.Focusable = false;
            MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_2.Focusable = true;
            MainFrame.Instance.btn_3.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_3.Focusable = true;
            MainFrame.Instance.btn_3.IsEnabled = true;
            this.HandOn();
        }

        /// <summary>
        /// Gets the disk space, in bytes, the selected updates need.
        /// </summary>
        public long DiskSpaceNeeded
        {
            get
            {
                long total = 0;
                foreach (UpdatePanel row in this.Rows(this.sp_critical, this.sp_recommended, this.sp_optional))
                {
                    if (row.IsSelected)
                    {
                        total += row.Update.DiskSpaceNeeded;
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Selects the first tab that has rows.
        /// </summary>
        public void SetFocusScreen()
        {
            this.tabControl1.SelectedIndex = this.sp_critical.Children.Count > 0 ? 0 : (this.sp_recommended.Children.Count > 0 ? 1 : 2);
        }

        /// <summary>
        /// eh[0] Next on btn_2, eh[1] Cancel on btn_3; eh[2] runs when the list becomes empty.
        /// </summary>
        public void SetActions(RoutedEventHandler[] eh)
        {
            this.eh = eh;
            MainFrame.SetButtonAction(MainFrame.Instance.btn_2, eh[0], "NEXT_TEXT");
            MainFrame.SetButtonAction(MainFrame.Instance.btn_3, eh[1], "CANCEL_TEXT");
        }

        private List<UpdatePanel> Rows(params StackPanel[] panels)
        {
            List<UpdatePanel> rows = new List<UpdatePanel>();
            foreach (StackPanel sp in panels)
            {
                foreach (UIElement child in sp.Children)
                {
                    rows.Add((UpdatePanel)child);
                }
            }

            return rows;
        }

        /// <summary>
        /// Hands the selected updates (to install, or to install later) on to the next screens,
        /// refreshes the tab counts and the disk space, and allows Next only with a selection.
        /// </summary>
        private void HandOn()
        {
            EvritraOffer.CriticalDetails = this.Selected(this.sp_critical);
            EvritraOffer.RecommendedDetails = this.Selected(this.sp_recommended);
            EvritraOffer.OptionalDetails = this.Selected(this.sp_optional);
            EvritraOffer.Mode = this.mode;
            EvritraOffer.DiskSpaceNeeded = this.DiskSpaceNeeded;
            this.tabCritical.Header = ResourceManager.GetString("CRITICAL_TAB_TEXT", "" + this.sp_critical.Children.Count);
            this.tabRecommended.Header = ResourceManager.GetString("RECOMMENDED_TAB_TEXT", "" + this.sp_recommended.Children.Count);
            this.tabOptional.Header = ResourceManager.GetString("OPTIONAL_TAB_TEXT", "" + this.sp_optional.Children.Count);
            this.tb_diskspace.Text = ResourceManager.GetString("DISK_SPACE_NEEDED_TEXT", (EvritraOffer.DiskSpaceNeeded / (1024 * 1024)).ToString("N0"));
            MainFrame.Instance.btn_2.IsEnabled = EvritraOffer.AllUpdateDetails.Length > 0;
        }

        private UpdateDetails[] Selected(StackPanel sp)
        {
            List<UpdateDetails> details = new List<UpdateDetails>();
            foreach (UpdatePanel row in this.Rows(sp))
            {
                if (row.IsSelected)
                {
                    UpdateDetails ud = new UpdateDetails(row.Update);
                    ud.Type = row.IsDeferred ? UpdateDetails.ReviewType.FLOW_DEFER : UpdateDetails.ReviewType.FLOW_INSTALL;
                    details.Add(ud);
                }
            }

            return details.ToArray();
        }

        private void OnSelectionChanged(object sender, RoutedEventArgs e)
        {
            this.HandOn();
        }

        /// <summary>
        /// Drops the row of a hidden update; an emptied list runs eh[2].
        /// </summary>
        private void OnHidden(object sender, RoutedEventArgs e)
        {
            UpdatePanel row = (UpdatePanel)sender;
            ((StackPanel)row.Parent).Children.Remove(row);
            this.HandOn();
            if (this.Rows(this.sp_critical, this.sp_recommended, this.sp_optional).Count == 0 && this.eh != null)
            {
                this.eh[2](this, e);
            }
        }
    }
}
