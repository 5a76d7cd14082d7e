using Tvsu.Beans;

namespace Tvsukernel.Logic
{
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
            /// <summary>Download and install now.</summary>
            FLOW_INSTALL,
            /// <summary>Download now, install later.</summary>
            FLOW_DEFER,
            /// <summary>Hidden by the user.</summary>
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
