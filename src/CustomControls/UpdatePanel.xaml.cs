using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsukernel.Logic;

namespace Tvsukernel.CustomControls
{
    /// <summary>
    /// One pick-list row: the update to select, whether to install it later, and its links.
    /// </summary>
    public partial class UpdatePanel : UserControl
    {
        private Update update;

        /// <summary>
        /// Builds the row. Its links raise the controller's update events with the link as
        /// sender (MyParent = this row): [0] details, [1] license, [2] hide; the links inside the
        /// description raise [4] with the URL as sender. Expired updates and updates of an invalid
        /// repository are shown but cannot be selected.
        /// </summary>
        public UpdatePanel(Update u, bool canDefer, RoutedEventHandler[] updateEvents)
        {
            InitializeComponent();
            this.update = u;
            this.tb_title.Text = u.Title + " " + u.Package.Version;
            this.run_size.Text = ResourceManager.GetString("SIZE_TEXT", (u.DownloadSize / 1024).ToString("N0"));
            this.SetLink(this.hl_details, "DETAILS_TEXT", updateEvents[0]);
            this.SetLink(this.hl_license, "LICENSE_TEXT", updateEvents[1]);
            this.SetLink(this.hl_hide, "HIDE_TEXT", updateEvents[2]);
            this.hl_hide.Click += new RoutedEventHandler(this.OnHideClick);
            FillDescription(this.tb_description, this, Description(u), updateEvents[4]);

            bool selectable = u.Status != UpdateStatus.EXPIRED && u.Status != UpdateStatus.INVALID_REPOSITORY;
            this.cb_select.IsEnabled = selectable;
            this.cb_select.IsChecked = selectable && u.Package.Severity.Type != Tvt.XmlPackageProcessor.SeverityType.OPTIONAL;
            this.cb_select.Checked += new RoutedEventHandler(this.OnCheckChanged);
            this.cb_select.Unchecked += new RoutedEventHandler(this.OnCheckChanged);
            if (canDefer && selectable)
            {
                this.at_defer.Text = ResourceManager.GetString("DEFER_TEXT");
                this.cb_defer.Visibility = Visibility.Visible;
                this.cb_defer.IsEnabled = this.cb_select.IsChecked == true;
                this.cb_defer.Checked += new RoutedEventHandler(this.OnCheckChanged);
                this.cb_defer.Unchecked += new RoutedEventHandler(this.OnCheckChanged);
            }
        }

        /// <summary>
        /// Raised after the selection or the install-later choice changed.
        /// </summary>
        public event RoutedEventHandler SelectionChanged;

        /// <summary>
        /// Raised after the update was hidden (declined) through the row's link.
        /// </summary>
        public event RoutedEventHandler Hidden;

        /// <summary>
        /// Gets the update of the row.
        /// </summary>
        public Update Update
        {
            get { return this.update; }
        }

        /// <summary>
        /// Gets whether the update is selected.
        /// </summary>
        public bool IsSelected
        {
            get { return this.cb_select.IsChecked == true; }
        }

        /// <summary>
        /// Gets whether the selected update is to be downloaded now and installed later.
        /// </summary>
        public bool IsDeferred
        {
            get { return this.IsSelected && this.cb_defer.IsChecked == true; }
        }

        /// <summary>
        /// Writes a package description into a text block; each "{label$url}" part becomes a link
        /// that raises showUrl with the URL as sender.
        /// </summary>
        public static void FillDescription(TextBlock tb, object parent, string description, RoutedEventHandler showUrl)
        {
            string[] parts = description.Split('{', '}');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                {
                    continue;
                }

                string[] link = parts[i].Split('$');
                if (i % 2 == 1 && link.Length > 1 && link[1].Length > 0)
                {
                    SUHyperLink hl = new SUHyperLink();
                    hl.TextContent = link[0];
                    hl.MyParent = parent;
                    string url = link[1];
                    hl.Click += (s, e) => showUrl(url, e);
                    tb.Inlines.Add(hl);
                }
                else
                {
                    tb.Inlines.Add(new Run(i % 2 == 1 ? link[0] : parts[i]));
                }
            }
        }

        /// <summary>
        /// Gets the package summary in the active language, or else in English.
        /// </summary>
        public static string Description(Update u)
        {
            string english = string.Empty;
            if (u.Package == null || u.Package.Summary == null || u.Package.Summary.Descs == null)
            {
                return english;
            }

            string active = EnvironmentManager.Instance.ActiveLanguage;
            Tvt.XmlPackageProcessor.Language lang;
            if ("PT" == active.ToUpper())
            {
                lang = Tvt.XmlPackageProcessor.Language.PTBR;
            }
            else if (!Enum.TryParse(active, true, out lang))
            {
                lang = Tvt.XmlPackageProcessor.Language.ENUS;
            }

            foreach (Tvt.XmlPackageProcessor.TextElement desc in u.Package.Summary.Descs)
            {
                if (desc.Id == lang)
                {
                    return desc.Desc ?? string.Empty;
                }

                if (desc.Id == Tvt.XmlPackageProcessor.Language.ENUS)
                {
                    english = desc.Desc ?? string.Empty;
                }
            }

            return english;
        }

        private void SetLink(SUHyperLink link, string key, RoutedEventHandler handler)
        {
            link.TextContent = ResourceManager.GetString(key);
            link.MyParent = this;
            link.Click += handler;
        }

        private void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            this.cb_defer.IsEnabled = this.IsSelected;
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, e);
            }
        }

        private void OnHideClick(object sender, RoutedEventArgs e)
        {
            if (this.Hidden != null)
            {
                this.Hidden(this, e);
            }
        }
    }
}
