using System;
using System.IO;
using System.Reflection;
using System.Text;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Usage metrics. While metrics are enabled (the policy, else the user's MetricsEnabled
    /// "YES"), each event is appended as one line to <c>&lt;AppData&gt;QualityStats\metrics.txt</c>:
    /// <c>UTC time TAB event TAB name=value;name=value...</c>.
    /// </summary>
    public static class MetricCollection
    {
        /// <summary>Name of the metrics file in the QualityStats folder.</summary>
        public const string FileName = "metrics.txt";

        private static readonly object sync = new object();

        /// <summary>How the kernel was launched: "manual", "auto" or "eservice".</summary>
        public static string LaunchMode { get; set; }

        /// <summary>The kind of repository searched: "SUPPORTCENTER", "UNC" or "LOCAL".</summary>
        public static string RepoType
        {
            get
            {
                string[] folders = Tvsu.Sdk.SuSdk.GetRepositoryFolders();
                if (folders.Length == 0)
                {
                    return "SUPPORTCENTER";
                }
                return folders[0].StartsWith(@"\\") ? "UNC" : "LOCAL";
            }
        }

        /// <summary>True while metrics may be recorded.</summary>
        public static bool Enabled
        {
            get
            {
                bool? policy = EnvironmentManager.IsMetricsEnabledByPolicy();
                return policy.HasValue ? policy.Value : "YES" == EnvironmentManager.Instance.MetricsEnabled;
            }
        }

        /// <summary>Records the running kernel version (after a possible self update).</summary>
        public static void SelfUpdate()
        {
            Record("SelfUpdate", "version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        /// <summary>Records an internal failure.</summary>
        public static void Exception(string message)
        {
            Record("Exception", "message", message);
        }

        /// <summary>Records that the application opened.</summary>
        public static void AppOpened(string launchMode)
        {
            Record("AppOpened", "launchmode", launchMode);
        }

        /// <summary>Records the outcome and duration of a search.</summary>
        public static void CheckForUpdates(string launchMode, string repoType, string result, string seconds)
        {
            Record("CheckForUpdates", "launchmode", launchMode, "repotype", repoType, "result", result, "seconds", seconds);
        }

        /// <summary>Records the outcome of one update's install.</summary>
        public static void InstallUpdate(string launchMode, string id, string title, string severity, string status, string repoType, string versions, string loginMode, string reason, string extra)
        {
            Record("InstallUpdate", "launchmode", launchMode, "id", id, "title", title, "severity", severity, "status", status,
                "repotype", repoType, "versions", versions, "loginmode", loginMode, "reason", reason, "extra", extra);
        }

        /// <summary>Records the scheduler settings.</summary>
        public static void ScheduledUpdates(string enabled, string updateEnabled, string action)
        {
            Record("ScheduledUpdates", "enabled", enabled, "updateenabled", updateEnabled, "action", action);
        }

        /// <summary>Records a change of the metrics opt-in ("on"/"off").</summary>
        public static void UpdateMetricsStatus(string onOff)
        {
            Record("MetricsStatus", "status", onOff);
        }

        private static void Record(string eventName, params string[] pairs)
        {
            try
            {
                if (!Enabled)
                {
                    return;
                }
                StringBuilder line = new StringBuilder(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")).Append('\t').Append(eventName).Append('\t');
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                {
                    string value = (pairs[i + 1] ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace(';', ',');
                    line.Append(i == 0 ? string.Empty : ";").Append(pairs[i]).Append('=').Append(value);
                }
                string folder = EnvironmentManager.GetAppDataFolder() + @"QualityStats\";
                lock (sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(folder + FileName, line.ToString() + "\r\n", Encoding.UTF8);
                }
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("Cannot record metric " + eventName, e);
            }
        }
    }

    /// <summary>Result names of a search that go into the metrics.</summary>
    public class MetricCollectionSub
    {
        /// <summary>Outcome of a check for updates.</summary>
        public enum CheckResult
        {
            /// <summary>The search succeeded.</summary>
            NONE,
            /// <summary>The search failed.</summary>
            ERROR,
            /// <summary>The search failed on the network or the host key.</summary>
            NETWORK_HOSTKEY_ERROR
        }
    }
}
