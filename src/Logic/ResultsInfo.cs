using System.Collections.Generic;
using Tvsu.Beans;
using Tvt.XmlPackageProcessor;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The summary of a finished installation shown by the Results screen.
    /// </summary>
    public class ResultsInfo
    {
        private int installed;
        private Update[] failed;
        private int deferred;
        private int downloadFailed;
        private int hidden;
        private bool rebootNeeded;
        private bool forceRebootNeeded;
        private Update[] ignoredDueToACNotPlugged;

        /// <summary>
        /// Creates the summary from the counts of the run.
        /// </summary>
        public ResultsInfo(int installed, Update[] failed, int deferred, int downloadFailed, int hidden, bool rebootNeeded, bool forceRebootNeeded)
        {
            this.installed = installed;
            this.failed = failed;
            this.deferred = deferred;
            this.downloadFailed = downloadFailed;
            this.hidden = hidden;
            this.rebootNeeded = rebootNeeded;
            this.forceRebootNeeded = forceRebootNeeded;
        }

        /// <summary>
        /// Builds the summary of an install run from the statuses the SDK left on its updates:
        /// installed (SUCCESS, INSTALLED, NEEDS_REBOOT, ForcedReboot), failed (INSTALL_FAILED), deferred
        /// (DOWNLOADED), download failed (DOWNLOAD_FAILED). An installed update in ForcedReboot forces
        /// the reboot; one in NEEDS_REBOOT or of reboot type RebootRequired asks for it, unless noReboot.
        /// </summary>
        public static ResultsInfo FromUpdates(Update[] installed, Update[] deferred, int hidden, bool noReboot)
        {
            int installedCount = 0, deferredCount = 0, downloadFailed = 0;
            bool rebootNeeded = false, forceRebootNeeded = false;
            List<Update> failed = new List<Update>();
            foreach (Update u in installed ?? new Update[0])
            {
                switch (u.Status)
                {
                    case UpdateStatus.SUCCESS:
                    case UpdateStatus.INSTALLED:
                    case UpdateStatus.NEEDS_REBOOT:
                    case UpdateStatus.ForcedReboot:
                        installedCount++;
                        forceRebootNeeded |= u.Status == UpdateStatus.ForcedReboot;
                        rebootNeeded |= u.Status == UpdateStatus.NEEDS_REBOOT
                            || (u.Package != null && u.Package.Reboot != null && u.Package.Reboot.Type == RebootType.RebootRequired);
                        break;
                    case UpdateStatus.INSTALL_FAILED:
                        failed.Add(u);
                        break;
                    case UpdateStatus.DOWNLOAD_FAILED:
                        downloadFailed++;
                        break;
                }
            }

            foreach (Update u in deferred ?? new Update[0])
            {
                if (u.Status == UpdateStatus.DOWNLOADED)
                {
                    deferredCount++;
                }
                else if (u.Status == UpdateStatus.DOWNLOAD_FAILED)
                {
                    downloadFailed++;
                }
            }

            return new ResultsInfo(installedCount, failed.Count == 0 ? null : failed.ToArray(), deferredCount, downloadFailed, hidden, rebootNeeded && !noReboot, forceRebootNeeded);
        }

        /// <summary>Gets the number of installed updates.</summary>
        public int InstalledUpdates
        {
            get { return this.installed; }
        }

        /// <summary>Gets the updates that failed to install (null when none).</summary>
        public Update[] FailedUpdates
        {
            get { return this.failed; }
        }

        /// <summary>Gets the number of updates downloaded for a later install.</summary>
        public int DeferredUpdates
        {
            get { return this.deferred; }
        }

        /// <summary>Gets the number of updates whose download failed.</summary>
        public int DownloadFailedUpdates
        {
            get { return this.downloadFailed; }
        }

        /// <summary>Gets the number of updates the user hid.</summary>
        public int HiddenUpdates
        {
            get { return this.hidden; }
        }

        /// <summary>Gets or sets the updates skipped because the machine ran on battery (null when none).</summary>
        public Update[] IgnoredUpdatesDueToACNotPlugged
        {
            get { return this.ignoredDueToACNotPlugged; }
            set { this.ignoredDueToACNotPlugged = value; }
        }

        /// <summary>Gets whether an installed update asks for a reboot.</summary>
        public bool RebootNeeded
        {
            get { return this.rebootNeeded; }
        }

        /// <summary>Gets whether an installed update forces a reboot.</summary>
        public bool ForceRebootNeeded
        {
            get { return this.forceRebootNeeded; }
        }
    }
}
