using System;

namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// Severity of a package. Each value has one name: callers compare the names as text.
    /// </summary>
    [Serializable]
    public enum SeverityType
    {
        /// <summary>Critical update.</summary>
        CRITICAL,
        /// <summary>Recommended update.</summary>
        RECOMMENDED,
        /// <summary>Optional update.</summary>
        OPTIONAL,
        /// <summary>No severity given.</summary>
        NONE,
        /// <summary>Extra (additional software).</summary>
        Extra,
        /// <summary>An offer package shown on the offer screen.</summary>
        Offer
    }

    /// <summary>
    /// Reboot behaviour of a package. The names are compared case-sensitively as text.
    /// </summary>
    [Serializable]
    public enum RebootType
    {
        /// <summary>No reboot needed.</summary>
        Default,
        /// <summary>The installer restarts the machine itself.</summary>
        RebootForced,
        /// <summary>A restart is needed after the install.</summary>
        RebootRequired,
        /// <summary>The machine shuts down after the install.</summary>
        Shutdown,
        /// <summary>A restart is needed, delayed to the user's choice; needs mains power.</summary>
        RebootDelayed
    }

    /// <summary>
    /// Category of a package.
    /// </summary>
    [Serializable]
    public enum PackageType
    {
        /// <summary>A driver.</summary>
        driver,
        /// <summary>An application.</summary>
        application,
        /// <summary>A BIOS or firmware update.</summary>
        firmware,
        /// <summary>Any other package.</summary>
        other
    }

    /// <summary>
    /// Language of a descriptor text. Names are matched ignoring case against the active
    /// language code ("PT" is mapped to PTBR by the caller).
    /// </summary>
    [Serializable]
    public enum Language
    {
        /// <summary>English.</summary>
        ENUS,
        /// <summary>Brazilian Portuguese.</summary>
        PTBR,
        /// <summary>Danish.</summary>
        DA,
        /// <summary>German.</summary>
        DE,
        /// <summary>Spanish.</summary>
        ES,
        /// <summary>Finnish.</summary>
        FI,
        /// <summary>French.</summary>
        FR,
        /// <summary>Italian.</summary>
        IT,
        /// <summary>Japanese.</summary>
        JP,
        /// <summary>Korean.</summary>
        KO,
        /// <summary>Dutch.</summary>
        NL,
        /// <summary>Norwegian.</summary>
        NO,
        /// <summary>Swedish.</summary>
        SV,
        /// <summary>Simplified Chinese.</summary>
        CHS,
        /// <summary>Traditional Chinese.</summary>
        CHT
    }
}
