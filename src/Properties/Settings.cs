using System.Configuration;

namespace Tvsukernel.Properties
{
    /// <summary>
    /// The application settings of the kernel (no named entry; saved before a reboot).
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)ApplicationSettingsBase.Synchronized(new Settings());

        /// <summary>
        /// Gets the shared settings instance.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }
    }
}
