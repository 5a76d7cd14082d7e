using System.Windows;
using System.Windows.Controls;
using Tvsukernel.Logic;

namespace Tvsukernel.CustomControls
{
    /// <summary>
    /// A row of the review and hidden lists (fixed height: HiddenUpdates sums the row heights).
    /// </summary>
    public partial class ReviewUpdate : UserControl
    {
        private UpdateDetails details;

        /// <summary>
        /// Builds the row; a hidden update (FLOW_HIDDEN) gets a restore button.
        /// </summary>
        public ReviewUpdate(UpdateDetails details)
        {
            InitializeComponent();
            this.details = details;
            this.tb_title.Text = details.Update.Title;
            this.tb_title.ToolTip = details.Update.Title;
            this.hl_details.TextContent = ResourceManager.GetString("DETAILS_TEXT");
            this.hl_details.MyParent = this;
            this.hl_license.TextContent = ResourceManager.GetString("LICENSE_TEXT");
            this.hl_license.MyParent = this;
            this.btn_restore.MyParent = this;
            if (details.Type == UpdateDetails.ReviewType.FLOW_HIDDEN)
            {
                this.btn_restore.Content = ResourceManager.GetString("RESTORE_TEXT");
                this.btn_restore.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets the update shown and the list it belongs to.
        /// </summary>
        public UpdateDetails UpdateDetails
        {
            get { return this.details; }
        }

        /// <summary>
        /// Joins the row to the controller's update events: [0] details, [1] license, [3] restore;
        /// the links in the description raise [4] with the URL as sender.
        /// </summary>
        public void SetUpdateActions(RoutedEventHandler[] updateEvents)
        {
            this.hl_details.Click += updateEvents[0];
            this.hl_license.Click += updateEvents[1];
            this.btn_restore.Click += updateEvents[3];
            UpdatePanel.FillDescription(this.tb_description, this, UpdatePanel.Description(this.details.Update), updateEvents[4]);
        }

        /// <summary>
        /// Adds the handler the screen runs after the restore button was pressed.
        /// </summary>
        public void SetReviewAction(RoutedEventHandler handler)
        {
            this.btn_restore.Click += handler;
        }
    }
}
