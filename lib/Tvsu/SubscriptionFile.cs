using System;
using System.Collections.Generic;
using Tvsu.Environment;
using Tvsu.Nls;

namespace Tvsu
{
    /// <summary>
    /// The downloaded subscription (web policy) settings: <c>&lt;AppData&gt;subscription.txt</c>,
    /// lines <c>Name=Value</c> in the format of the NLS tables (names case-insensitive),
    /// e.g. <c>SchedulerFrequency=WEEKLY</c>.
    /// </summary>
    public static class SubscriptionFile
    {
        /// <summary>Name of the subscription settings file in the app-data folder.</summary>
        public const string FileName = "subscription.txt";

        private static Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads the file (read as an NLS table); false when it is missing, unreadable or empty.</summary>
        public static bool InitSettings()
        {
            settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in NlsStringTable.Load(EnvironmentManager.GetAppDataFolder() + FileName))
            {
                settings[pair.Key] = pair.Value.Trim();
            }
            return settings.Count > 0;
        }

        /// <summary>The value of a setting; empty when absent.</summary>
        public static string GetSetting(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
