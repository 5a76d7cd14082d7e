using System;
using System.Collections.Generic;
using System.Management;
using Tvsu.Beans;
using Tvsu.Util.Log;
using Tvt.Util;

namespace Tvsu.Environment
{
    /// <summary>
    /// Process-wide configuration and run state. The instance settings live in HKLM under
    /// <c>SOFTWARE\Evritra\System Update\Preferences\UserSettings</c> and are read at each get and
    /// written at each set; the static members hold the state of the current run.
    /// </summary>
    public class EnvironmentManager
    {
        #region constants

        /// <summary>Product registry root under HKLM.</summary>
        public const string RootKey = @"SOFTWARE\Evritra\System Update";

        /// <summary>Key of the general user settings.</summary>
        public const string GeneralKey = RootKey + @"\Preferences\UserSettings\General";

        /// <summary>Key of the scheduler settings (also written directly by the kernel).</summary>
        public const string SchedulerKey = RootKey + @"\Preferences\UserSettings\Scheduler";

        /// <summary>Key of the machine policies set by an administrator.</summary>
        public const string PolicyKey = @"SOFTWARE\Policies\Evritra\System Update";

        #endregion

        #region static run state

        private static readonly object sync = new object();
        private static EnvironmentManager instance;
        private static bool rollbackLicenseDisplay;
        private static readonly List<string> updatesSignatureFailed = new List<string>();

        /// <summary>True when the update history is exported to WMI at the end of the run.</summary>
        public static bool ExportToWmi { get; set; }

        /// <summary>False when the launch arguments ask for an install (no offer is shown then); null when not decided.</summary>
        public static bool? BOfferEnabled { get; set; }

        /// <summary>True for a default (OOBE) update run, which installs without the pick list.</summary>
        public static bool BDefaultUpdate { get; set; }

        /// <summary>True for an out-of-box-experience update run.</summary>
        public static bool BOOBEUpdate { get; set; }

        /// <summary>True when the kernel runs for the E-Service client.</summary>
        public static bool BEServiceMode { get; set; }

        /// <summary>The updates a default update run installs.</summary>
        public static Update[] UpdatesToInstallForOOBE { get; set; }

        /// <summary>True when an update with a delayed reboot is being installed.</summary>
        public static bool HasRebootDelayed { get; set; }

        /// <summary>Updates skipped because the machine ran on battery (null when none).</summary>
        public static Update[] UpdatesToIgnoreDueToNoACPower { get; set; }

        /// <summary>The offer package found by the search; null when there is none.</summary>
        public static Update OfferPackage { get; set; }

        /// <summary>True when the user chose the package to install himself.</summary>
        public static bool PackageFromUser { get; set; }

        /// <summary>Name of the user-context helper process.</summary>
        public static string UncServerProcess
        {
            get { return "UNCServer.exe"; }
        }

        /// <summary>Ids of the updates whose signature check failed in this run.</summary>
        public static List<string> UpdatesSignatureFailed
        {
            get { return updatesSignatureFailed; }
        }

        /// <summary>
        /// True when the license notice was switched off for this run only (-nolicense): the stored
        /// DisplayLicenseNotice is set back to "YES" when the process exits.
        /// </summary>
        public static bool BRollbackLicenseDisplay
        {
            get { return rollbackLicenseDisplay; }
            set
            {
                if (value && !rollbackLicenseDisplay)
                {
                    AppDomain.CurrentDomain.ProcessExit += delegate { RollbackLicenseDisplay(); };
                }
                rollbackLicenseDisplay = value;
            }
        }

        /// <summary>The single instance.</summary>
        public static EnvironmentManager Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new EnvironmentManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>Install folder of the product (registry value InstallationDir) ending in a backslash; empty when unknown.</summary>
        public static string InstallDirectory
        {
            get
            {
                string dir = ReadValue(RootKey, "InstallationDir", string.Empty);
                if (dir.Length > 0 && !dir.EndsWith(@"\"))
                {
                    dir += @"\";
                }
                return dir;
            }
        }

        #endregion

        #region static methods

        /// <summary>
        /// %ALLUSERSPROFILE%\Evritra\SystemUpdate\ with its trailing backslash, read from the
        /// environment at each call (the common application-data folder when it is unset).
        /// </summary>
        public static string GetAppDataFolder()
        {
            string root = System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            if (string.IsNullOrEmpty(root))
            {
                root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            }
            return root.TrimEnd('\\', '/') + @"\Evritra\SystemUpdate\";
        }

        /// <summary>The metrics policy: true or false when HKLM policy value MetricsEnabled is YES or NO, null otherwise.</summary>
        public static bool? IsMetricsEnabledByPolicy()
        {
            string value = ReadValue(PolicyKey, "MetricsEnabled", string.Empty).Trim();
            if (value.Equals("YES", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (value.Equals("NO", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return null;
        }

        private static void RollbackLicenseDisplay()
        {
            if (rollbackLicenseDisplay)
            {
                WriteValue(GeneralKey, "DisplayLicenseNotice", "YES");
                rollbackLicenseDisplay = false;
            }
        }

        /// <summary>Reads an HKLM string value; the default when the key or value is missing or unreadable.</summary>
        internal static string ReadValue(string subKey, string name, string defaultValue)
        {
            return RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, subKey, name, defaultValue);
        }

        /// <summary>Writes an HKLM string value, creating the key; a failure is logged.</summary>
        internal static void WriteValue(string subKey, string name, string value)
        {
            if (RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, subKey, name, value ?? string.Empty) != RegistryUtilities.SUCCESS)
            {
                TvsuLogger.Instance.Info("Cannot write registry value " + subKey + "\\" + name);
            }
        }

        #endregion

        #region instance run state

        private string mtm;
        private string serialNumber;

        private EnvironmentManager()
        {
            SearchStepReportToEService = string.Empty;
        }

        /// <summary>True once the license notice was accepted in this run.</summary>
        public bool IsLicenseShowed { get; set; }

        /// <summary>True when the -repository option names the repository to search.</summary>
        public bool RepositorySwitch { get; set; }

        /// <summary>The repositories named by the -repository option.</summary>
        public string[] AryStrLocalRepositories { get; set; }

        /// <summary>The search step reported to the E-Service client (set by the engine).</summary>
        public string SearchStepReportToEService { get; set; }

        /// <summary>Machine type-model from WMI (Win32_ComputerSystemProduct.Name); empty when unavailable.</summary>
        public string MTM
        {
            get
            {
                if (mtm == null)
                {
                    mtm = QueryWmi("SELECT Name FROM Win32_ComputerSystemProduct", "Name");
                }
                return mtm;
            }
        }

        /// <summary>Serial number from WMI (Win32_BIOS.SerialNumber); empty when unavailable.</summary>
        public string SerialNumber
        {
            get
            {
                if (serialNumber == null)
                {
                    serialNumber = QueryWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
                }
                return serialNumber;
            }
        }

        /// <summary>The first non-empty value of a property in the answer to a WMI query; empty when none or when WMI fails.</summary>
        internal static string QueryWmi(string query, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        object value = o[property];
                        if (value != null && value.ToString().Trim().Length > 0)
                        {
                            return value.ToString().Trim();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("WMI query failed: " + query, e);
            }
            return string.Empty;
        }

        #endregion

        #region scheduler settings (Preferences\UserSettings\Scheduler)

        /// <summary>Scheduler value Frequency: "WEEKLY" or "MONTHLY" (default WEEKLY).</summary>
        public string SchedulerFrecuency
        {
            get { return ReadValue(SchedulerKey, "Frequency", "WEEKLY"); }
            set { WriteValue(SchedulerKey, "Frequency", value); }
        }

        /// <summary>Scheduler value RunOn: weekday name or day of month (default empty).</summary>
        public string SchedulerRunOn
        {
            get { return ReadValue(SchedulerKey, "RunOn", string.Empty); }
            set { WriteValue(SchedulerKey, "RunOn", value); }
        }

        /// <summary>Scheduler value RunAt: time of day HH:MM:SS (default empty).</summary>
        public string SchedulerRunAt
        {
            get { return ReadValue(SchedulerKey, "RunAt", string.Empty); }
            set { WriteValue(SchedulerKey, "RunAt", value); }
        }

        /// <summary>Scheduler value SearchMode: "CRITICAL" or "RECOMMENDED" (default RECOMMENDED).</summary>
        public string SchedulerSearchMode
        {
            get { return ReadValue(SchedulerKey, "SearchMode", "RECOMMENDED"); }
            set { WriteValue(SchedulerKey, "SearchMode", value); }
        }

        /// <summary>Scheduler value NotifyOptions (default "DOWNLOADANDINSTALL -INCLUDEREBOOT").</summary>
        public string SchedulerNotifyOptions
        {
            get { return ReadValue(SchedulerKey, "NotifyOptions", "DOWNLOADANDINSTALL -INCLUDEREBOOT"); }
            set { WriteValue(SchedulerKey, "NotifyOptions", value); }
        }

        /// <summary>Scheduler value SchedulerAbility: "NO" disables the scheduler (default YES).</summary>
        public string SchedulerAbility
        {
            get { return ReadValue(SchedulerKey, "SchedulerAbility", "YES"); }
        }

        /// <summary>Scheduler value SchedulerLock: "LOCK" makes the schedule read-only (default SHOW; never null).</summary>
        public string SchedulerLock
        {
            get { return ReadValue(SchedulerKey, "SchedulerLock", "SHOW"); }
        }

        /// <summary>Scheduler value SchedulerSettingChangedByUser: "YES" once the user saved a schedule (default NO).</summary>
        public string SchedulerSettingChangedByUser
        {
            get { return ReadValue(SchedulerKey, "SchedulerSettingChangedByUser", "NO"); }
        }

        #endregion

        #region general settings (Preferences\UserSettings\General)

        /// <summary>General value DisplayLicenseNotice: "YES" shows the license notice before the pick list (default YES).</summary>
        public string DisplayLicenseNotice
        {
            get { return ReadValue(GeneralKey, "DisplayLicenseNotice", "YES"); }
            set { WriteValue(GeneralKey, "DisplayLicenseNotice", value); }
        }

        /// <summary>General value DisplayLicenseNoticeSU: "YES" shows the scheduler license notice (default YES).</summary>
        public string DisplayLicenseNoticeSU
        {
            get { return ReadValue(GeneralKey, "DisplayLicenseNoticeSU", "YES"); }
            set { WriteValue(GeneralKey, "DisplayLicenseNoticeSU", value); }
        }

        /// <summary>General value IgnoreLocalLicense: "YES" lets cache jobs skip the local license check (default NO).</summary>
        public string IgnoreLocalLicense
        {
            get { return ReadValue(GeneralKey, "IgnoreLocalLicense", "NO"); }
        }

        /// <summary>General value NotifyInterval: seconds between repeated balloons (default 300).</summary>
        public string NotifyInterval
        {
            get { return ReadValue(GeneralKey, "NotifyInterval", "300"); }
        }

        /// <summary>General value MetricsEnabled: "YES"/"NO"; empty until the user has chosen.</summary>
        public string MetricsEnabled
        {
            get { return ReadValue(GeneralKey, "MetricsEnabled", string.Empty); }
            set { WriteValue(GeneralKey, "MetricsEnabled", value); }
        }

        /// <summary>General value AskBeforeClosing: "YES" asks before the window closes (default YES).</summary>
        public string AskBeforeClosing
        {
            get { return ReadValue(GeneralKey, "AskBeforeClosing", "YES"); }
            set { WriteValue(GeneralKey, "AskBeforeClosing", value); }
        }

        /// <summary>General value Language: the product language code ("EN", "ko", "chs", "jp", ...; default EN).</summary>
        public string ActiveLanguage
        {
            get { return ReadValue(GeneralKey, "Language", "EN"); }
        }

        /// <summary>General value DeclinedOffer: comma-terminated ids of declined offers (default empty; never null).</summary>
        public string DeclinedOffer
        {
            get { return ReadValue(GeneralKey, "DeclinedOffer", string.Empty); }
            set { WriteValue(GeneralKey, "DeclinedOffer", value); }
        }

        /// <summary>General value NumberOfCriticalPending: count of pending critical updates (default 0).</summary>
        public int NumberOfCriticalPending
        {
            get
            {
                int n;
                return int.TryParse(ReadValue(GeneralKey, "NumberOfCriticalPending", "0"), out n) ? n : 0;
            }
            set { WriteValue(GeneralKey, "NumberOfCriticalPending", value.ToString()); }
        }

        /// <summary>General value RepositoryLocation: the configured repository folder(s), ';'-separated; empty for the vendor's server.</summary>
        public string RepositoryLocation
        {
            get { return ReadValue(GeneralKey, "RepositoryLocation", string.Empty); }
            set { WriteValue(GeneralKey, "RepositoryLocation", value); }
        }

        #endregion
    }
}
