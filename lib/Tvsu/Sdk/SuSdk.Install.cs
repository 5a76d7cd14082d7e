using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Sdk.Event;
using Tvt.FileDownloader;
using Tvt.Util;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Sdk
{
    /// <summary>
    /// Download and install. Each update's files are copied from its repository folder
    /// (Update.ServerURL) into its download folder (Update.LocalPath, &lt;AppData&gt;updates\&lt;id&gt;),
    /// then its install command runs there. Results are set on the passed Update objects and
    /// recorded in the DataBase (a copy of the update with the history status and install date)
    /// and in the scheduled job's task list. A paused install is saved as DataBase records with
    /// status RESUME (to install) and RESUMEDEFERRED (to download only), which a later run offers
    /// to resume. After a package that forces a restart, the updates still to install are
    /// recorded READY_TO_INSTALL and the Run value ContinueAfterReboot starts
    /// "Tvsukernel.exe /CONTINUEINSTALL" at the next logon. In E-Service mode each package's
    /// result and each phase's progress are also written into XmlHelp.StrXmlFileForEService.
    /// </summary>
    public partial class SuSdk
    {
        /// <summary>Exit code of an installer that succeeded and needs a restart.</summary>
        private const int ExitCodeRebootRequired = 3010;
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private readonly object installSync = new object();
        private readonly object pendingSync = new object();
        private readonly ManualResetEvent resumeSignal = new ManualResetEvent(true);
        private volatile bool cancelRequested;
        private List<Update> pendingInstall;
        private List<Update> pendingDownload;

        /// <summary>Downloads and installs the updates (see the three-argument overload).</summary>
        public Update[] InstallUpdates(Update[] updates)
        {
            return InstallUpdates(updates, null, null);
        }

        /// <summary>Downloads and installs the first updates and only downloads the second (either may be null).</summary>
        public Update[] InstallUpdates(Update[] downloadAndInstall, Update[] downloadOnly)
        {
            return InstallUpdates(downloadAndInstall, downloadOnly, null);
        }

        /// <summary>
        /// Copies the files of every update into its download folder, checking each file's size
        /// (a missing or wrong-sized file: DOWNLOAD_FAILED), then runs the install command of each
        /// update of <paramref name="downloadAndInstall"/> in order. Status set in place: SUCCESS,
        /// NEEDS_REBOOT (RebootRequired or exit code 3010), ForcedReboot (RebootForced, Shutdown,
        /// RebootDelayed), INSTALL_FAILED, DOWNLOADED (download only), INSTALL_CANCELLED
        /// (cancelled), READY_TO_INSTALL (left for after the restart). Blocks until done;
        /// <paramref name="onDownload"/> gets the bytes copied so far. Returns the updates of both lists.
        /// </summary>
        public Update[] InstallUpdates(Update[] downloadAndInstall, Update[] downloadOnly, Action<long> onDownload)
        {
            List<Update> install = new List<Update>(downloadAndInstall ?? new Update[0]);
            List<Update> all = new List<Update>(install);
            all.AddRange(downloadOnly ?? new Update[0]);
            lock (installSync)
            {
                lock (pendingSync)
                {
                    cancelRequested = false;
                    resumeSignal.Set();
                    pendingInstall = new List<Update>(install);
                    pendingDownload = new List<Update>(downloadOnly ?? new Update[0]);
                }
                BeginTask("DownloadGroup");
                try
                {
                    Download(all, install, onDownload);
                    SetTaskGroup("InstallGroup");
                    for (int i = 0; i < install.Count && WaitWhilePaused(); i++)
                    {
                        Update u = install[i];
                        if (pendingInstall.Contains(u))
                        {
                            Install(u);
                            lock (pendingSync)
                            {
                                pendingInstall.Remove(u);
                                if (u.Status == UpdateStatus.ForcedReboot && u.Package.Reboot.Type != RebootType.RebootDelayed && pendingInstall.Count > 0)
                                {
                                    LeaveForRestart();
                                }
                            }
                        }
                        ReportToEService("InstallResult", u.Id, u.Status.ToString(), 100 * (i + 1) / install.Count);
                        SetTaskProgress(50 + 50 * (i + 1) / install.Count, null);
                    }
                    if (cancelRequested)
                    {
                        DeletePauseUpdates();
                        foreach (Update u in pendingInstall.ToArray())
                        {
                            SetResult(u, UpdateStatus.INSTALL_CANCELLED, UpdateStatus.INSTALL_CANCELLED, UpdateTaskStatus.Canceled);
                        }
                        foreach (Update u in pendingDownload)
                        {
                            UpdateTaskListDataBase.Instance.ChangeUpdateTaskStatus(u.Id, UpdateTaskStatus.Canceled);
                        }
                    }
                }
                finally
                {
                    lock (pendingSync)
                    {
                        pendingInstall = null;
                        pendingDownload = null;
                    }
                    EndTask();
                }
            }
            return all.ToArray();
        }

        /// <summary>
        /// Stops the running download/install after the current package; the packages not
        /// installed become INSTALL_CANCELLED.
        /// </summary>
        public void CancelCurrentTask()
        {
            logger.Info("Cancel of the running install requested");
            cancelRequested = true;
            resumeSignal.Set();
        }

        /// <summary>
        /// Pauses (true) the running download/install after the current package, saving
        /// the updates not yet installed as RESUME and those not yet downloaded as RESUMEDEFERRED,
        /// or resumes it (false), dropping that saved state. False when no install runs.
        /// </summary>
        public bool PauseCurrentTask(bool pause)
        {
            lock (pendingSync)
            {
                if (pendingInstall == null || cancelRequested)
                {
                    return false;
                }
                logger.Info(pause ? "Pausing the install" : "Resuming the install");
                if (!pause)
                {
                    DeletePauseUpdates();
                    resumeSignal.Set();
                    return true;
                }
                resumeSignal.Reset();
                foreach (Update u in pendingInstall)
                {
                    DataBase.Instance.ChangeStatus(Copy(u), UpdateStatus.RESUME);
                }
                foreach (Update u in pendingDownload)
                {
                    DataBase.Instance.ChangeStatus(Copy(u), UpdateStatus.RESUMEDEFERRED);
                }
                return true;
            }
        }

        /// <summary>Deletes the saved pause state: the DataBase records with status RESUME or RESUMEDEFERRED.</summary>
        public void DeletePauseUpdates()
        {
            foreach (Update u in DataBase.Instance.GetUpdates(UpdateStatus.RESUME))
            {
                DataBase.Instance.Remove(u.Id);
            }
            foreach (Update u in DataBase.Instance.GetUpdates(UpdateStatus.RESUMEDEFERRED))
            {
                DataBase.Instance.Remove(u.Id);
            }
        }

        /// <summary>Waits while paused; false when the task was cancelled.</summary>
        private bool WaitWhilePaused()
        {
            resumeSignal.WaitOne();
            return !cancelRequested;
        }

        /// <summary>Copies the files of the updates (first half of the task's progress).</summary>
        private void Download(List<Update> all, List<Update> install, Action<long> onDownload)
        {
            long total = 0;
            long done = 0;
            int handled = 0;
            foreach (Update u in all)
            {
                total += u.DownloadSize;
            }
            foreach (Update u in all)
            {
                if (!WaitWhilePaused())
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(u.LocalPath);
                    foreach (FileToDownloadBean f in u.AllFiles())
                    {
                        FileInfo target = new FileInfo(f.LocalPath);
                        if (!target.Exists || target.Length != f.Size)
                        {
                            File.Copy(f.ServerPath, f.LocalPath, true);
                            target.Refresh();
                        }
                        if (target.Length != f.Size)
                        {
                            throw new IOException("Size of " + f.LocalPath + " is " + target.Length + ", expected " + f.Size);
                        }
                        done += f.Size;
                        if (total > 0)
                        {
                            SetTaskProgress((int)(50 * done / total), new DownloadEvent(done, total));
                            if (onDownload != null)
                            {
                                onDownload(done);
                            }
                        }
                    }
                    logger.Info("Downloaded " + u.Id + " to " + u.LocalPath);
                    if (!install.Contains(u))
                    {
                        SetResult(u, UpdateStatus.DOWNLOADED, UpdateStatus.DOWNLOADED, UpdateTaskStatus.Downloaded);
                    }
                    ReportToEService("Download", u.Id, UpdateStatus.DOWNLOADED.ToString(), 100 * ++handled / all.Count);
                }
                catch (Exception e)
                {
                    logger.Severe("Download of " + u.Id + " failed", e);
                    SetResult(u, UpdateStatus.DOWNLOAD_FAILED, UpdateStatus.DOWNLOAD_FAILED, UpdateTaskStatus.Failed);
                    ReportToEService("Download", u.Id, UpdateStatus.DOWNLOAD_FAILED.ToString(), 100 * ++handled / all.Count);
                    lock (pendingSync)
                    {
                        pendingInstall.Remove(u);
                    }
                }
                lock (pendingSync)
                {
                    pendingDownload.Remove(u);
                }
            }
        }

        /// <summary>Runs the update's install command in its download folder and sets its result.</summary>
        private void Install(Update u)
        {
            int exitCode = -1;
            try
            {
                new Tvsu.GenericPackageInstaller.GenericPackageInstaller(u.Package.InstallCommand, u.LocalPath).InstallUpdate(ref exitCode);
            }
            catch (Exception e)
            {
                logger.Severe("Install of " + u.Id + " could not run", e);
            }
            RebootType reboot = u.Package.Reboot == null ? RebootType.Default : u.Package.Reboot.Type;
            if (exitCode != 0 && exitCode != ExitCodeRebootRequired)
            {
                SetResult(u, UpdateStatus.INSTALL_FAILED, UpdateStatus.INSTALL_FAILED, UpdateTaskStatus.Failed);
            }
            else if (reboot == RebootType.RebootForced || reboot == RebootType.Shutdown || reboot == RebootType.RebootDelayed)
            {
                SetResult(u, UpdateStatus.ForcedReboot, UpdateStatus.NEEDS_REBOOT, UpdateTaskStatus.Installed);
            }
            else if (reboot == RebootType.RebootRequired || exitCode == ExitCodeRebootRequired)
            {
                SetResult(u, UpdateStatus.NEEDS_REBOOT, UpdateStatus.NEEDS_REBOOT, UpdateTaskStatus.Installed);
            }
            else
            {
                SetResult(u, UpdateStatus.SUCCESS, UpdateStatus.INSTALLED, UpdateTaskStatus.Installed);
            }
        }

        /// <summary>
        /// Ends the install after a RebootForced or Shutdown package (a RebootDelayed one lets the
        /// rest install first, its restart comes after the round): the updates not installed become
        /// READY_TO_INSTALL and the Run value ContinueAfterReboot continues them after the restart.
        /// </summary>
        private void LeaveForRestart()
        {
            lock (pendingSync)
            {
                foreach (Update u in pendingInstall)
                {
                    u.Status = UpdateStatus.READY_TO_INSTALL;
                    DataBase.Instance.ChangeStatus(Copy(u), UpdateStatus.READY_TO_INSTALL);
                }
                logger.Info(pendingInstall.Count + " updates left to install after the restart");
                pendingInstall.Clear();
            }
            RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, RunKey, "ContinueAfterReboot",
                EnvironmentManager.InstallDirectory + "Tvsukernel.exe /CONTINUEINSTALL");
        }

        /// <summary>
        /// Sets the status the caller reads, and records a copy of the update with the history
        /// status and the install date in the DataBase and the task status in the task list.
        /// </summary>
        private void SetResult(Update u, UpdateStatus status, UpdateStatus recorded, UpdateTaskStatus task)
        {
            logger.Info("Update " + u.Id + ": " + status);
            u.Status = status;
            u.InstallDate = DateTime.Now.Ticks;
            Update record = Copy(u);
            DataBase.Instance.ChangeStatus(record, recorded);
            UpdateTaskListDataBase.Instance.ChangeUpdateTaskStatus(u.Id, task);
        }

        /// <summary>
        /// In E-Service mode, sets the Progress (percent of the phase done) of the element
        /// <paramref name="phase"/> ("Download" or "InstallResult") of the E-Service result file and
        /// the result of its Package element of the given id. A failed write is logged.
        /// </summary>
        private void ReportToEService(string phase, string id, string result, int progress)
        {
            string file = Tvt.XmlHelp.XmlHelp.StrXmlFileForEService;
            if (!EnvironmentManager.BEServiceMode || string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlElement element = doc.DocumentElement[phase];
                element.SetAttribute("Progress", progress.ToString());
                foreach (XmlElement package in element.GetElementsByTagName("Package"))
                {
                    if (string.Equals(package.GetAttribute("id"), id, StringComparison.OrdinalIgnoreCase))
                    {
                        package.SetAttribute("result", result);
                    }
                }
                doc.Save(file);
            }
            catch (Exception e)
            {
                logger.Severe("Could not write the " + phase + " result of " + id + " to " + file, e);
            }
        }

        /// <summary>A deep copy of the update, so that DataBase records and the callers' objects stay apart.</summary>
        private static Update Copy(Update u)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter f = new BinaryFormatter();
                f.Serialize(ms, u);
                ms.Position = 0;
                return (Update)f.Deserialize(ms);
            }
        }
    }
}
