using System;

namespace Tvsu.Beans
{
    /// <summary>
    /// Life-cycle state of an update, kept by the SDK and the DataBase. Names are spelled as
    /// the callers spell them.
    /// </summary>
    [Serializable]
    public enum UpdateStatus
    {
        /// <summary>Found by a search; its version is newer than the installed one.</summary>
        Applicable,
        /// <summary>Found by a search; already at (or above) its version.</summary>
        NotApplicable,
        /// <summary>Found by a search; downloaded earlier (DataBase DOWNLOADED, files in LocalPath).</summary>
        AlreadyDownloaded,
        /// <summary>The downloaded files could not be unpacked.</summary>
        ShrinkingError,
        /// <summary>Installed successfully.</summary>
        SUCCESS,
        /// <summary>Installed; the machine must restart now.</summary>
        ForcedReboot,
        /// <summary>Install of a delayed-reboot package cancelled by the user.</summary>
        CanceledByUserNBRebootDelayed,
        /// <summary>Installed (history).</summary>
        INSTALLED,
        /// <summary>Install failed (history).</summary>
        INSTALL_FAILED,
        /// <summary>Download failed (history).</summary>
        DOWNLOAD_FAILED,
        /// <summary>The repository does not hold the package's files.</summary>
        INVALID_REPOSITORY,
        /// <summary>The package is past its expiration date.</summary>
        EXPIRED,
        /// <summary>Saved by a paused install, to be installed on resume.</summary>
        RESUME,
        /// <summary>Saved by a paused install, to be deferred on resume.</summary>
        RESUMEDEFERRED,
        /// <summary>Hidden by the user.</summary>
        DECLINED,
        /// <summary>Downloaded and deferred.</summary>
        DOWNLOADED,
        /// <summary>Install cancelled (history).</summary>
        INSTALL_CANCELLED,
        /// <summary>Installed; needs a restart (history).</summary>
        NEEDS_REBOOT,
        /// <summary>Chosen for install, waiting for the install screen.</summary>
        READY_TO_INSTALL,
        /// <summary>Deferred because the machine had no mains power.</summary>
        DEFERRED_NO_POWER,
        /// <summary>Deferred.</summary>
        DEFERRED
    }

    /// <summary>Where an update came from.</summary>
    [Serializable]
    public enum RepositoryTypes
    {
        /// <summary>A local folder repository.</summary>
        LOCAL,
        /// <summary>A network share (UNC) repository.</summary>
        UNC,
        /// <summary>Cache of a user job.</summary>
        CACHE_USERJOB,
        /// <summary>Cache of a system job.</summary>
        CACHE_SYSTEMJOB,
        /// <summary>Installed manually from ServerURL.</summary>
        LESS,
        /// <summary>The vendor's support center.</summary>
        SUPPORTCENTER
    }
}
