using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Gur;
using Tvsu.Sdk.Event;
using Tvsu.Util.Log;
using Tvt.FileDownloader;
using Tvt.Helpcenter.LocalRepositoryIndexProcessor;
using Tvt.Helpcenter.Quest;
using Tvt.Util;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Sdk
{
    /// <summary>
    /// The engine facade: search the repositories, keep per-update status, download and install
    /// (the install part is in SuSdk.Install.cs).
    ///
    /// Task/progress infrastructure (shared by the search and the install part):
    /// a task runs between <c>BeginTask(group)</c> and <c>EndTask()</c> (call EndTask in a
    /// finally). While it runs <see cref="IsTaskRunning"/> is true and
    /// <see cref="getCurrentTaskProgress"/> returns a <see cref="TaskEvent"/> snapshot, which the
    /// task updates with <c>SetTaskProgress(percent, download)</c> (download counters may be null;
    /// a DownloadEvent must have a non-zero total). The group name ("RecognizerGroup" for the
    /// search, e.g. "DownloadGroup"/"InstallGroup" for the install) is kept until the next
    /// BeginTask or <c>SetTaskGroup</c>.
    /// Status store: <see cref="DataBase"/> (ChangeStatus/ChangeInstallDate); the updates of the
    /// last search are held in <c>currentUpdates</c>; GetUpdatesByStatus joins both.
    /// </summary>
    public partial class SuSdk
    {
        private const string RepositoryIndexFile = "index.xml";
        private static readonly object instanceSync = new object();
        private static SuSdk instance;
        private readonly object taskSync = new object();
        private readonly object searchSync = new object();
        private readonly object updatesSync = new object();
        private TaskEvent currentTask;
        private List<Update> currentUpdates = new List<Update>();
        private readonly TvsuLogger logger = TvsuLogger.Instance;

        private SuSdk()
        {
        }

        /// <summary>The engine (created on first use).</summary>
        public static SuSdk Instance
        {
            get
            {
                lock (instanceSync)
                {
                    if (instance == null)
                    {
                        instance = new SuSdk();
                    }
                    return instance;
                }
            }
        }

        /// <summary>How the kernel was started: "MANUAL" or "SCHEDULER".</summary>
        public static string StartMode { get; set; }

        #region task infrastructure

        /// <summary>True while an engine task (search, download, install) runs.</summary>
        public bool IsTaskRunning()
        {
            lock (taskSync)
            {
                return currentTask != null;
            }
        }

        /// <summary>Snapshot of the running task; null when none runs.</summary>
        public TaskEvent getCurrentTaskProgress()
        {
            lock (taskSync)
            {
                return currentTask;
            }
        }

        /// <summary>Starts a task of the given process group at 0 %.</summary>
        internal void BeginTask(string group)
        {
            lock (taskSync)
            {
                currentTask = new TaskEvent(0, new ProcessEvent(group, null));
            }
        }

        /// <summary>Switches the process group of the running task.</summary>
        internal void SetTaskGroup(string group)
        {
            lock (taskSync)
            {
                int progress = currentTask == null ? 0 : currentTask.Progress;
                currentTask = new TaskEvent(progress, new ProcessEvent(group, null));
            }
        }

        /// <summary>Sets the percentage (clamped to 0-100) and download counters of the running task.</summary>
        internal void SetTaskProgress(int progress, DownloadEvent download)
        {
            lock (taskSync)
            {
                string group = currentTask == null ? null : currentTask.Event.GroupProcessName;
                currentTask = new TaskEvent(Math.Max(0, Math.Min(100, progress)), new ProcessEvent(group, download));
            }
        }

        /// <summary>Ends the running task.</summary>
        internal void EndTask()
        {
            lock (taskSync)
            {
                currentTask = null;
            }
        }

        #endregion

        #region system properties

        /// <summary>Machine type-model, OS and OS language; gathered once until EgatherManager.InvalidateEgather.</summary>
        public SystemProperties GetSystemProperties()
        {
            SystemProperties props = EgatherManager.Cached;
            if (props == null)
            {
                string mtm = EnvironmentManager.Instance.MTM;
                if (mtm.Length == 0)
                {
                    mtm = EnvironmentManager.QueryWmi("SELECT Model FROM Win32_ComputerSystem", "Model");
                }
                props = new SystemProperties(mtm, System.Environment.OSVersion.VersionString, CultureInfo.InstalledUICulture.Name);
                EgatherManager.Cached = props;
                logger.Info("System properties gathered: MTM=" + props.Mtm + " OS=" + props.Os + " Language=" + props.OsLanguage);
            }
            return props;
        }

        #endregion

        #region search

        /// <summary>Searches every configured repository (see the other overload).</summary>
        public Update[] GetApplicableUpdates()
        {
            return GetApplicableUpdates(null, null);
        }

        /// <summary>
        /// Reads the index of every configured repository and each package descriptor it lists,
        /// drops packages restricted to other machine types, detects the installed versions and
        /// sets each update's Status. Returns the Applicable, NotApplicable and AlreadyDownloaded
        /// updates; the DECLINED, EXPIRED and INVALID_REPOSITORY ones are only kept for
        /// GetUpdatesByStatus. <paramref name="onFolder"/> gets each repository folder,
        /// <paramref name="onPackageFolder"/> each (repository, descriptor folder) pair.
        /// Throws LocalRepositoryDatabaseException for a missing or unreadable index and
        /// CatalogNotFoundException when no repository is configured.
        /// </summary>
        public Update[] GetApplicableUpdates(Action<string> onFolder, Action<string, string> onPackageFolder)
        {
            lock (searchSync)
            {
                BeginTask("RecognizerGroup");
                try
                {
                    return Search(onFolder, onPackageFolder);
                }
                finally
                {
                    EndTask();
                }
            }
        }

        private Update[] Search(Action<string> onFolder, Action<string, string> onPackageFolder)
        {
            SystemProperties props = GetSystemProperties();
            string[] repositories = GetRepositoryFolders();
            if (repositories.Length == 0)
            {
                throw new CatalogNotFoundException("No repository is configured");
            }
            List<Update> found = new List<Update>();
            for (int r = 0; r < repositories.Length; r++)
            {
                string repository = repositories[r];
                logger.Info("Searching repository " + repository);
                EnvironmentManager.Instance.SearchStepReportToEService = "Searching " + repository;
                if (onFolder != null)
                {
                    onFolder(repository);
                }
                string[] descriptors = ReadRepositoryIndex(repository);
                for (int d = 0; d < descriptors.Length; d++)
                {
                    string descriptorPath = Path.Combine(repository, descriptors[d]);
                    string packageFolder = Path.GetDirectoryName(descriptorPath);
                    if (onPackageFolder != null)
                    {
                        onPackageFolder(repository, packageFolder);
                    }
                    Package package;
                    try
                    {
                        package = DescriptorParser.Parse(descriptorPath);
                    }
                    catch (Exception e)
                    {
                        logger.Severe("Package descriptor skipped: " + descriptorPath, e);
                        continue;
                    }
                    if (found.Exists(u => string.Equals(u.Id, package.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        logger.Info("Package " + package.Id + " already found in an earlier repository");
                    }
                    else if (!IsForMachine(package, props.Mtm))
                    {
                        logger.Info("Package " + package.Id + " is not for machine type " + props.Mtm);
                    }
                    else
                    {
                        found.Add(new Update(package, packageFolder, repository.StartsWith(@"\\") ? RepositoryTypes.UNC : RepositoryTypes.LOCAL));
                    }
                    SetTaskProgress((r * 100 + (d + 1) * 90 / descriptors.Length) / repositories.Length, null);
                }
            }
            GUR2.CandidateUpdates = found.ToArray();
            List<Update> result = new List<Update>();
            foreach (Update u in found)
            {
                u.LoadUpdateCoreqs();
                u.Status = DetectStatus(u);
                logger.Info("Update " + u.Id + " " + u.Package.Version + " (installed: " + u.InstalledVersion + ") is " + u.Status);
                if (u.Status == UpdateStatus.Applicable || u.Status == UpdateStatus.NotApplicable || u.Status == UpdateStatus.AlreadyDownloaded)
                {
                    result.Add(u);
                }
            }
            lock (updatesSync)
            {
                currentUpdates = found;
            }
            EnvironmentManager.OfferPackage = FindOffer(result);
            SetTaskProgress(100, null);
            return result.ToArray();
        }

        /// <summary>
        /// The repository folders: the -repository folders when RepositorySwitch is set, else the
        /// General value RepositoryLocation (several folders separated by ';').
        /// </summary>
        internal static string[] GetRepositoryFolders()
        {
            EnvironmentManager env = EnvironmentManager.Instance;
            string[] folders = env.RepositorySwitch && env.AryStrLocalRepositories != null
                ? env.AryStrLocalRepositories
                : (env.RepositoryLocation ?? string.Empty).Split(';');
            List<string> result = new List<string>();
            foreach (string folder in folders)
            {
                if (!string.IsNullOrEmpty(folder) && folder.Trim().Length > 0)
                {
                    result.Add(folder.Trim());
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads &lt;repository&gt;\index.xml: <c>&lt;Index&gt;&lt;Package&gt;relative\path.xml&lt;/Package&gt;...&lt;/Index&gt;</c>.
        /// </summary>
        private static string[] ReadRepositoryIndex(string repository)
        {
            string indexPath = Path.Combine(repository, RepositoryIndexFile);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(indexPath);
                if (doc.DocumentElement.Name != "Index")
                {
                    throw new FormatException("The root element is not Index");
                }
                List<string> entries = new List<string>();
                foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("Package"))
                {
                    entries.Add(e.InnerText.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
                }
                return entries.ToArray();
            }
            catch (Exception e)
            {
                throw new LocalRepositoryDatabaseException("Repository index missing or unreadable: " + indexPath, e);
            }
        }

        private static bool IsForMachine(Package package, string mtm)
        {
            if (package.MachineTypes.Length == 0)
            {
                return true;
            }
            foreach (string type in package.MachineTypes)
            {
                if (mtm.StartsWith(type, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// EXPIRED past the expiration date; INVALID_REPOSITORY when a file is missing from the
        /// repository; NotApplicable when the detected version is not older than the package's;
        /// DECLINED when the user hid it; AlreadyDownloaded when it was downloaded (DataBase
        /// DOWNLOADED) and its files are in LocalPath; else Applicable.
        /// </summary>
        private UpdateStatus DetectStatus(Update u)
        {
            u.InstalledVersion = DetectInstalledVersion(u.Package);
            if (u.Package.ExpirationDate < DateTime.Today)
            {
                return UpdateStatus.EXPIRED;
            }
            foreach (FileToDownloadBean f in u.AllFiles())
            {
                if (!File.Exists(f.ServerPath))
                {
                    logger.Warning("Repository file missing: " + f.ServerPath);
                    return UpdateStatus.INVALID_REPOSITORY;
                }
            }
            if (u.InstalledVersion.Length > 0 && CompareVersions(u.InstalledVersion, u.Package.Version) >= 0)
            {
                return UpdateStatus.NotApplicable;
            }
            Update record = DataBase.Instance.GetUpdate(u.Id);
            if (record != null && record.Status == UpdateStatus.DECLINED)
            {
                DataBase.Instance.ChangeStatus(u, UpdateStatus.DECLINED);
                return UpdateStatus.DECLINED;
            }
            if (record != null && record.Status == UpdateStatus.DOWNLOADED && u.AllFiles().TrueForAll(f => File.Exists(f.LocalPath)))
            {
                return UpdateStatus.AlreadyDownloaded;
            }
            return UpdateStatus.Applicable;
        }

        /// <summary>The string value HKLM\DetectKey\DetectValue; string.Empty when absent.</summary>
        private static string DetectInstalledVersion(Package package)
        {
            return string.IsNullOrEmpty(package.DetectKey) ? string.Empty : RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, package.DetectKey, package.DetectValue).Trim();
        }

        /// <summary>Compares dotted versions part by part, numerically where both parts are numbers.</summary>
        internal static int CompareVersions(string a, string b)
        {
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                string x = i < pa.Length ? pa[i] : "0";
                string y = i < pb.Length ? pb[i] : "0";
                long nx, ny;
                int c = long.TryParse(x, out nx) && long.TryParse(y, out ny) ? nx.CompareTo(ny) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                if (c != 0)
                {
                    return c;
                }
            }
            return 0;
        }

        /// <summary>
        /// The first Applicable offer package with an external file that is neither declined
        /// (EnvironmentManager.DeclinedOffer) nor disabled (BOfferEnabled false); its external
        /// files are copied to its LocalPath for the offer screen.
        /// </summary>
        private Update FindOffer(List<Update> updates)
        {
            if (EnvironmentManager.BOfferEnabled == false)
            {
                return null;
            }
            foreach (Update u in updates)
            {
                if (u.Package.Severity.Type == SeverityType.Offer && u.Status == UpdateStatus.Applicable
                    && u.Package.Files.Externals.Length > 0
                    && !(EnvironmentManager.Instance.DeclinedOffer ?? string.Empty).Contains(u.Id + ","))
                {
                    try
                    {
                        Directory.CreateDirectory(u.LocalPath);
                        foreach (FileToDownloadBean f in u.GetExternalFiles())
                        {
                            File.Copy(f.ServerPath, f.LocalPath, true);
                        }
                        return u;
                    }
                    catch (Exception e)
                    {
                        logger.Severe("Offer package files could not be copied: " + u.Id, e);
                    }
                }
            }
            return null;
        }

        #endregion

        #region status

        /// <summary>
        /// The updates with the given status: the DataBase records, then the updates of the last
        /// search whose id has no such record. Never null.
        /// </summary>
        public Update[] GetUpdatesByStatus(UpdateStatus status)
        {
            List<Update> result = new List<Update>(DataBase.Instance.GetUpdates(status));
            lock (updatesSync)
            {
                foreach (Update u in currentUpdates)
                {
                    if (u.Status == status && !result.Exists(r => string.Equals(r.Id, u.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(u);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>Reads the stored update states again from the DataBase file.</summary>
        public void ReloadUpdateData()
        {
            DataBase.Instance.Reload();
        }

        /// <summary>Hides the update: status DECLINED, stored, kept by later searches.</summary>
        public void DeclineUpdate(Update u)
        {
            DataBase.Instance.ChangeStatus(u, UpdateStatus.DECLINED);
            SetCurrentStatus(u.Id, UpdateStatus.DECLINED);
        }

        /// <summary>Shows the updates again: their stored DECLINED record is deleted and their status is Applicable.</summary>
        public void RestoreDeclinedUpdates(Update[] updates)
        {
            foreach (Update u in updates)
            {
                DataBase.Instance.Remove(u.Id);
                u.Status = UpdateStatus.Applicable;
                SetCurrentStatus(u.Id, UpdateStatus.Applicable);
            }
        }

        /// <summary>Drops the EXPIRED and INVALID_REPOSITORY updates from the last search (the DataBase never records these statuses, and keeps the history of their ids).</summary>
        public void DeleteExpiredAndNotSupportedUpdates()
        {
            lock (updatesSync)
            {
                currentUpdates.RemoveAll(u => u.Status == UpdateStatus.EXPIRED || u.Status == UpdateStatus.INVALID_REPOSITORY);
            }
        }

        private void SetCurrentStatus(string id, UpdateStatus status)
        {
            lock (updatesSync)
            {
                foreach (Update u in currentUpdates)
                {
                    if (string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        u.Status = status;
                    }
                }
            }
        }

        /// <summary>Path of the update's readme (downloaded copy, else the repository file); empty when it has none.</summary>
        public string GetReadme(Update u)
        {
            return FirstFile(u.GetReadmeFiles());
        }

        /// <summary>Path of the update's licence (downloaded copy, else the repository file); empty when it has none.</summary>
        public string GetLicense(Update u)
        {
            return FirstFile(u.GetLicenseFiles());
        }

        private static string FirstFile(System.Collections.IList files)
        {
            if (files.Count == 0)
            {
                return string.Empty;
            }
            FileToDownloadBean f = (FileToDownloadBean)files[0];
            return File.Exists(f.LocalPath) ? f.LocalPath : f.ServerPath;
        }

        #endregion

        #region application

        /// <summary>Releases the engine's state: the running task, the last search and the coreq pool.</summary>
        public void ShutDownApplication()
        {
            logger.Info("Shutting down the engine");
            lock (taskSync)
            {
                currentTask = null;
            }
            lock (updatesSync)
            {
                currentUpdates = new List<Update>();
            }
            GUR2.CandidateUpdates = null;
        }

        /// <summary>Starts the kernel again with the arguments of the current launch.</summary>
        public static void RestartApplication()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            StringBuilder line = new StringBuilder();
            for (int i = 1; i < args.Length; i++)
            {
                line.Append(i > 1 ? " " : string.Empty).Append(args[i].IndexOf(' ') >= 0 ? "\"" + args[i] + "\"" : args[i]);
            }
            Assembly entry = Assembly.GetEntryAssembly();
            try
            {
                string exe = entry != null ? entry.Location : args[0];
                TvsuLogger.Instance.Info("Restarting " + exe + " " + line);
                Process.Start(new ProcessStartInfo(exe, line.ToString()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Severe("The kernel could not be restarted", e);
            }
        }

        #endregion
    }
}
