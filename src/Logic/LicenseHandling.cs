using System.Collections.Generic;
using Tvsu.Beans;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// Asks, through the controller, for the license of each update chosen for install and splits
    /// the review screen's choice into the install and defer lists.
    /// </summary>
    public class LicenseHandling
    {
        private UpdateDetails[] toInstall;
        private UpdateDetails[] toDefer;
        private UpdateDetails[] all;
        private GUIController controller;
        private Update[] installDetails = new Update[0];
        private Update[] deferDetails = new Update[0];

        /// <summary>
        /// Creates the handler for the updates of the review screen.
        /// </summary>
        public LicenseHandling(UpdateDetails[] toInstall, UpdateDetails[] toDefer, UpdateDetails[] all, GUIController controller)
        {
            this.toInstall = toInstall ?? new UpdateDetails[0];
            this.toDefer = toDefer ?? new UpdateDetails[0];
            this.all = all ?? new UpdateDetails[0];
            this.controller = controller;
        }

        /// <summary>Gets the updates to download and install (never null).</summary>
        public Update[] InstallDetails
        {
            get { return this.installDetails; }
        }

        /// <summary>Gets the updates to download now and install later (never null).</summary>
        public Update[] DeferDetails
        {
            get { return this.deferDetails; }
        }

        /// <summary>
        /// Walks the updates in the order of the review screen (all, then any chosen one it lacks):
        /// an update to install whose license is declined is dropped, the others go to the install or
        /// the defer list.
        /// </summary>
        public bool ProcessUpdates()
        {
            List<Update> seen = new List<Update>();
            List<Update> install = new List<Update>();
            List<Update> defer = new List<Update>();
            List<UpdateDetails> ordered = new List<UpdateDetails>(this.all);
            ordered.AddRange(this.toInstall);
            ordered.AddRange(this.toDefer);
            foreach (UpdateDetails details in ordered)
            {
                Update u = details.Update;
                if (seen.Contains(u))
                {
                    continue;
                }

                seen.Add(u);
                if (Contains(this.toInstall, u))
                {
                    if (!u.LicenseAvailable || this.controller.AskForLicenseAgreement(u))
                    {
                        install.Add(u);
                    }
                }
                else if (Contains(this.toDefer, u))
                {
                    defer.Add(u);
                }
            }

            this.installDetails = install.ToArray();
            this.deferDetails = defer.ToArray();
            return this.installDetails.Length + this.deferDetails.Length > 0;
        }

        private static bool Contains(UpdateDetails[] list, Update u)
        {
            foreach (UpdateDetails details in list)
            {
                if (details.Update == u)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
