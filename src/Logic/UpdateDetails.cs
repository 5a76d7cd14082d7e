namespace Tvsukernel.Logic
{
    using Tvsu.Beans;

    /// <summary>
    /// View model of one update row and the list it is shown in.
    /// </summary>
    public class UpdateDetails
    {
        private Update update;
        private ReviewType type;

        /// <summary>
        /// The list a row belongs to: to install now, to download and install later, hidden.
        /// </summary>
        public enum ReviewType
        {
            FLOW_INSTALL,
            FLOW_DEFER,
            FLOW_HIDDEN
        }

        /// <summary>
        /// Creates the details of an update chosen for install.
        /// </summary>
        public UpdateDetails(Update u)
        {
            this.update = u;
            this.type = ReviewType.FLOW_INSTALL;
        }

        /// <summary>
        /// Gets the update.
        /// </summary>
        public Update Update
        {
            get { return this.update; }
        }

        /// <summary>
        /// Gets or sets the list the row belongs to.
        /// </summary>
        public ReviewType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }
}
