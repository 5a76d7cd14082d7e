using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tvt.FileDownloader;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Beans
{
    /// <summary>
    /// One update found in a repository: its parsed descriptor, origin, download folder, files,
    /// status and coreq/child relations. Saved with BinaryFormatter by the callers.
    /// </summary>
    [Serializable]
    public class Update
    {
        private readonly List<FileToDownloadBean> installerFiles = new List<FileToDownloadBean>();
        private readonly List<FileToDownloadBean> readmeFiles = new List<FileToDownloadBean>();
        private readonly List<FileToDownloadBean> licenseFiles = new List<FileToDownloadBean>();
        private readonly List<FileToDownloadBean> externalFiles = new List<FileToDownloadBean>();

        /// <summary>
        /// Makes the update of a package whose descriptor lies in <paramref name="repositoryFolder"/>;
        /// its download folder is &lt;AppData&gt;updates\&lt;id&gt;.
        /// </summary>
        public Update(Package package, string repositoryFolder, RepositoryTypes repositoryType)
        {
            Package = package;
            ServerURL = repositoryFolder;
            RepositoryType = repositoryType;
            LocalPath = Path.Combine(Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "updates"), package.Id);
            Status = UpdateStatus.Applicable;
            AddFiles(installerFiles, package.Files.Installers);
            AddFiles(readmeFiles, package.Files.Readmes);
            AddFiles(licenseFiles, package.Files.Licenses);
            AddFiles(externalFiles, package.Files.Externals);
        }

        /// <summary>Package id.</summary>
        public string Id
        {
            get { return Package.Id; }
        }

        /// <summary>The parsed descriptor (InstallCommand, Files with sizes, Reboot, ...).</summary>
        public Package Package { get; private set; }

        /// <summary>Kind of repository the update came from.</summary>
        public RepositoryTypes RepositoryType { get; private set; }

        /// <summary>True when the package carries a licence the user must accept.</summary>
        public bool LicenseAvailable
        {
            get { return licenseFiles.Count > 0; }
        }

        /// <summary>Current status; the SDK and the install engine change it in place.</summary>
        public UpdateStatus Status { get; set; }

        /// <summary>Version detected on this machine (string.Empty when none); kept in Package.</summary>
        public string InstalledVersion
        {
            get { return Package.InstalledVersion; }
            set { Package.InstalledVersion = value; }
        }

        /// <summary>Coreq and child relations; filled by LoadUpdateDetector/LoadUpdateCoreqs.</summary>
        public Detector Detector { get; private set; }

        /// <summary>English title (else the first title, else the id).</summary>
        public string Title
        {
            get
            {
                TextElement[] descs = Package.Title.Descs;
                foreach (TextElement t in descs)
                {
                    if (t.Id == Language.ENUS)
                    {
                        return t.Value;
                    }
                }
                return descs.Length > 0 ? descs[0].Value : Id;
            }
        }

        /// <summary>Repository folder holding the descriptor and the package files.</summary>
        public string ServerURL { get; private set; }

        /// <summary>Download folder of the update (&lt;AppData&gt;updates\&lt;id&gt;); install runs there.</summary>
        public string LocalPath { get; private set; }

        /// <summary>Install (or cancel) date in ticks; 0 when none.</summary>
        public long InstallDate { get; set; }

        /// <summary>Total size of all files of the package.</summary>
        public long DownloadSize
        {
            get
            {
                long size = 0;
                foreach (FileToDownloadBean f in AllFiles())
                {
                    size += f.Size;
                }
                return size;
            }
        }

        /// <summary>Disk space the download folder needs (all files).</summary>
        public long DiskSpaceNeeded
        {
            get { return DownloadSize; }
        }

        /// <summary>Installer files (the install command runs the first).</summary>
        public IList GetInstallerFiles()
        {
            return installerFiles.ToArray();
        }

        /// <summary>Readme files.</summary>
        public IList GetReadmeFiles()
        {
            return readmeFiles.ToArray();
        }

        /// <summary>Licence files.</summary>
        public IList GetLicenseFiles()
        {
            return licenseFiles.ToArray();
        }

        /// <summary>External files.</summary>
        public IList GetExternalFiles()
        {
            return externalFiles.ToArray();
        }

        /// <summary>Every file of the package, installer files first.</summary>
        public List<FileToDownloadBean> AllFiles()
        {
            List<FileToDownloadBean> all = new List<FileToDownloadBean>(installerFiles);
            all.AddRange(readmeFiles);
            all.AddRange(licenseFiles);
            all.AddRange(externalFiles);
            return all;
        }

        /// <summary>Fills Detector (resolved against GUR2.CandidateUpdates) unless it is loaded.</summary>
        public void LoadUpdateDetector()
        {
            if (Detector == null)
            {
                LoadUpdateCoreqs();
            }
        }

        /// <summary>Resolves the coreq and child ids against GUR2.CandidateUpdates; unknown ids are dropped, and a list that resolves to nothing stays null.</summary>
        public void LoadUpdateCoreqs()
        {
            Update[] pool = Tvsu.Gur.GUR2.CandidateUpdates ?? new Update[0];
            Detector = new Detector(Resolve(Package.CoreqIds, pool), Resolve(Package.ChildIds, pool));
        }

        private static Update[] Resolve(string[] ids, Update[] pool)
        {
            List<Update> found = new List<Update>();
            foreach (string id in ids)
            {
                foreach (Update u in pool)
                {
                    if (string.Equals(u.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(u);
                        break;
                    }
                }
            }
            return found.Count == 0 ? null : found.ToArray();
        }

        private void AddFiles(List<FileToDownloadBean> list, FileElement[] files)
        {
            foreach (FileElement f in files)
            {
                list.Add(new FileToDownloadBean { Size = f.Size, ServerPath = Path.Combine(ServerURL, f.Name), LocalPath = Path.Combine(LocalPath, f.Name) });
            }
        }
    }

    /// <summary>The dependency graph of one update.</summary>
    [Serializable]
    public class Detector
    {
        /// <summary>Makes a detector with resolved coreqs and children.</summary>
        public Detector(Update[] coreqs, Update[] children)
        {
            CoreqUpdates = coreqs;
            ChildUpdates = children;
        }

        /// <summary>Updates to install before this one; null when there are none.</summary>
        public Update[] CoreqUpdates { get; private set; }

        /// <summary>Child updates (skipped with their parent); null when there are none.</summary>
        public Update[] ChildUpdates { get; private set; }
    }
}
