namespace Tvsu.Sdk
{
    /// <summary>
    /// The machine description gathered before a search.
    /// </summary>
    public class SystemProperties
    {
        /// <summary>Makes the description.</summary>
        public SystemProperties(string mtm, string os, string osLanguage)
        {
            Mtm = mtm;
            Os = os;
            OsLanguage = osLanguage;
        }

        /// <summary>Machine type-model (empty when WMI does not answer).</summary>
        public string Mtm { get; private set; }

        /// <summary>Operating system.</summary>
        public string Os { get; private set; }

        /// <summary>Operating system UI language.</summary>
        public string OsLanguage { get; private set; }
    }
}
