using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu
{
    /// <summary>
    /// The downloaded subscription (web policy) settings: <c>&lt;AppData&gt;subscription.txt</c>,
    /// UTF-8 lines <c>Name=Value</c> (names case-insensitive; blank lines and '#' lines skipped),
    /// e.g. <c>SchedulerFrequency=WEEKLY</c>.
    /// </summary>
    public static class SubscriptionFile
    {
        /// <summary>Name of the subscription settings file in the app-data folder.</summary>
        public const string FileName = "subscription.txt";

        private static Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads the file; false when it is missing or unreadable.</summary>
        public static bool InitSettings()
        {
            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = EnvironmentManager.GetAppDataFolder() + FileName;
            try
            {
                if (!File.Exists(path))
                {
                    settings = loaded;
                    return false;
                }
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (!line.TrimStart().StartsWith("#") && eq > 0)
                    {
                        loaded[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                settings = loaded;
                return true;
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Info("Cannot read subscription file " + path, e);
                settings = loaded;
                return false;
            }
        }

        /// <summary>The value of a setting; empty when absent.</summary>
        public static string GetSetting(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : string.Empty;
        }
    }
}
