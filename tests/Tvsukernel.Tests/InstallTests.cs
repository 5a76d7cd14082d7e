/*
 * Runs the SDK's install, download-only, pause/cancel and reboot paths against throwaway local
 * repositories built by Pkg. Each package's install script first writes ran.txt, so Ran can tell
 * whether installation reached the script at all. Record reloads the update database and reads the
 * stored entry, so tests compare what was persisted with the status on the in-memory Update. The
 * task list tests follow its stage through Checking, Downloading, Searching and Idle as ids are
 * canceled or fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.GenericPackageInstaller;
using Tvsu.Sdk;
using Tvsu.UpdateHistory;
using Tvt.Util;
using Tvt.XmlPackageProcessor;
using Xunit;

namespace Tvsukernel.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// After a forced reboot the test expects a ContinueAfterReboot value under this Run key.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private readonly SuSdk sdk;

        public InstallTests()
        {
            Assert.NotNull(TestEnvironment.Root);
            sdk = SuSdk.Instance;
        }

        /// <summary>An update whose repository folder holds install.sh (the script body) and readme.txt.</summary>
        internal static Update Pkg(string script, string reboot = "Default")
        {
            // "I" plus 10 uppercase hex digits gives an id that is new on every call and also
            // names the descriptor file.
            string id = "I" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            string dir = TestEnvironment.NewFolder("repo");
            // The ran.txt line comes before the caller's script, so Ran is true even when the
            // script then exits nonzero.
            File.WriteAllText(Path.Combine(dir, "install.sh"), "echo ran > ran.txt\n" + script + "\n");
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "readme");
            // The installer size is measured from the file just written. The readme size of 6
            // matches "readme" exactly, which the wrong-size test breaks.
            File.WriteAllText(Path.Combine(dir, id + ".xml"), "<Package id=\"" + id + "\" version=\"1\"><Reboot type=\"" + reboot + "\"/>"
                + "<Install>/bin/sh install.sh</Install><Files><Installer name=\"install.sh\" size=\"" + new FileInfo(Path.Combine(dir, "install.sh")).Length
                + "\"/><Readme name=\"readme.txt\" size=\"6\"/></Files></Package>");
            // dir is the repository folder (later read back as ServerURL). Downloads land in
            // LocalPath, which is where ran.txt and the copied readme are checked.
            return new Update(DescriptorParser.Parse(Path.Combine(dir, id + ".xml")), dir, RepositoryTypes.LOCAL);
        }

        private static bool Ran(Update u)
        {
            return File.Exists(Path.Combine(u.LocalPath, "ran.txt"));
        }

        private static Update Record(Update u)
        {
            // Reload drops cached entries so GetUpdate returns what the database holds now.
            DataBase.Instance.Reload();
            return DataBase.Instance.GetUpdate(u.Id);
        }

        /// <summary>
        /// Exit 0 with Default, RebootRequired or Shutdown gives SUCCESS, NEEDS_REBOOT or
        /// ForcedReboot. History stores INSTALLED for the first and NEEDS_REBOOT for both reboot
        /// cases. Exit 1 gives INSTALL_FAILED whatever the reboot type.
        /// </summary>
        [Theory]
        [InlineData("exit 0", "Default", UpdateStatus.SUCCESS, UpdateStatus.INSTALLED)]
        [InlineData("exit 0", "RebootRequired", UpdateStatus.NEEDS_REBOOT, UpdateStatus.NEEDS_REBOOT)]
        [InlineData("exit 0", "Shutdown", UpdateStatus.ForcedReboot, UpdateStatus.NEEDS_REBOOT)]
        [InlineData("exit 1", "RebootForced", UpdateStatus.INSTALL_FAILED, UpdateStatus.INSTALL_FAILED)]
        public void InstallSetsStatusFromExitCodeAndRebootTypeAndRecordsHistory(string script, string reboot, UpdateStatus status, UpdateStatus recorded)
        {
            Update u = Pkg(script, reboot);
            long reported = 0;
            // The callback reads the current task's download total while the task is still live;
            // it must equal the update's DownloadSize.
            Update[] result = sdk.InstallUpdates(new[] { u }, null, done => reported = sdk.getCurrentTaskProgress().Event.DownloadEvent.TotalBytesToDownload);
            // The same instance comes back, so the status checks read the object the caller passed
            // in.
            Assert.Same(u, result.Single());
            Assert.Equal(status, u.Status);
            Assert.True(Ran(u));
            Assert.Equal(u.DownloadSize, reported);
            Assert.False(sdk.IsTaskRunning());
            Assert.Equal(recorded, Record(u).Status);
            Assert.True(Record(u).InstallDate > 0);
            // Exporting history after the install must not throw with the new entry present.
            new UpdateHistoryManager().ExportUpdateHistoryToWmi();
        }

        [Fact]
        public void DownloadOnlyCopiesTheFilesWithoutInstalling()
        {
            Update u = Pkg("exit 0");
            // The task list is created first. After the run its stage is expected to be back at
            // Idle.
            UpdateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(new[] { u });
            // A null install array means nothing is installed; the second array is only
            // downloaded.
            sdk.InstallUpdates(null, new[] { u });
            Assert.Equal(UpdateStatus.DOWNLOADED, u.Status);
            Assert.Equal("readme", File.ReadAllText(Path.Combine(u.LocalPath, "readme.txt")));
            Assert.False(Ran(u));
            Assert.Equal(UpdateStatus.DOWNLOADED, Record(u).Status);
            Assert.Equal(UpdateTaskStage.Idle.ToString(), UpdateTaskListDataBase.Instance.GetUpdateTaskStage());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MissingOrWrongSizedFileFailsTheDownload(bool delete)
        {
            Update u = Pkg("exit 0");
            // ServerURL is the repository folder, so changing readme.txt here changes the source
            // the download copies.
            string readme = Path.Combine(u.ServerURL, "readme.txt");
            if (delete)
            {
                File.Delete(readme);
            }
            else
            {
                // Appending "more" makes the file 10 bytes against the declared 6.
                File.AppendAllText(readme, "more");
            }
            sdk.InstallUpdates(new[] { u });
            Assert.Equal(UpdateStatus.DOWNLOAD_FAILED, u.Status);
            Assert.False(Ran(u));
            Assert.Equal(UpdateStatus.DOWNLOAD_FAILED, Record(u).Status);
        }

        [Fact]
        public void PauseSavesTheRestForResumeAndCancelStopsIt()
        {
            Update slow = Pkg("sleep 2"), rest = Pkg("exit 0");
            // With no task running there is nothing to pause, so the call returns false.
            Assert.False(sdk.PauseCurrentTask(true));
            Thread worker = new Thread(() => sdk.InstallUpdates(new[] { slow, rest }));
            worker.Start();
            // Polls for up to 500 × 20 ms = 10 s until slow's script has started, so the pause
            // arrives while it is running.
            for (int i = 0; i < 500 && !Ran(slow); i++)
            {
                Thread.Sleep(20);
            }
            Assert.True(sdk.PauseCurrentTask(true));
            // Pausing saves the not-yet-installed update with RESUME status.
            Assert.Contains(sdk.GetUpdatesByStatus(UpdateStatus.RESUME), u => u.Id == rest.Id);
            // Cancel ends the task: slow's running script still finishes as SUCCESS, rest becomes
            // INSTALL_CANCELLED without running, and the RESUME list empties.
            sdk.CancelCurrentTask();
            worker.Join();
            Assert.Equal(UpdateStatus.SUCCESS, slow.Status);
            Assert.Equal(UpdateStatus.INSTALL_CANCELLED, rest.Status);
            Assert.False(Ran(rest));
            Assert.Empty(sdk.GetUpdatesByStatus(UpdateStatus.RESUME));
        }

        [Fact]
        public void TaskListKeepsStageAndPendingIds()
        {
            UpdateTaskListDataBase db = UpdateTaskListDataBase.Instance;
            db.DeleteUpdateTaskList();
            // With no task list there is no pending list: null, not empty.
            Assert.Null(db.GetTaskPendingUpdateList());
            db.CreatUpateTaskListBeforeSchedulerSearch();
            Assert.Equal(UpdateTaskStage.Checking.ToString(), db.GetUpdateTaskStage());
            Update a = Pkg("exit 0"), b = Pkg("exit 0");
            db.CreateUpdateTaskListBeforeDownloadAndInstall(new[] { a, b });
            Assert.Equal(UpdateTaskStage.Downloading.ToString(), db.GetUpdateTaskStage());
            // Right after the list is created for download, no refresh is flagged.
            Assert.False(db.NeedToRefreshUpdateList());
            db.ChangeUpdateTaskStatus(a.Id, UpdateTaskStatus.Canceled);
            // A scheduler search while a download list exists moves the stage to Searching instead
            // of Checking and flags that the update list needs refreshing.
            db.CreatUpateTaskListBeforeSchedulerSearch();
            Assert.Equal(UpdateTaskStage.Searching.ToString(), db.GetUpdateTaskStage());
            Assert.True(db.NeedToRefreshUpdateList());
            // a was canceled, so only b remains pending.
            Assert.Equal(new[] { b.Id }, db.GetTaskPendingUpdateList());
            db.ChangeUpdateTaskStatus(b.Id, UpdateTaskStatus.Failed);
            // Once the last pending id has failed, the stage drops to Idle and the pending list is
            // empty rather than null.
            Assert.Equal(UpdateTaskStage.Idle.ToString(), db.GetUpdateTaskStage());
            Assert.Empty(db.GetTaskPendingUpdateList());
        }

        [Fact]
        public void ManualInstallRunsInTheCurrentFolderAndMissingProgramThrows()
        {
            Update u = Pkg("exit 5");
            u.Package.ManualInstall = "/bin/sh install.sh";
            string original = System.Environment.CurrentDirectory;
            int exitCode = 0;
            try
            {
                // The manual installer runs in the current directory, so the test switches into
                // the repository and restores the old directory in finally.
                System.Environment.CurrentDirectory = u.ServerURL;
                GenericPackageInstallerFactory.GetManualInstaller(u).InstallUpdate(ref exitCode);
            }
            finally
            {
                System.Environment.CurrentDirectory = original;
            }
            // The script's exit code 5 is handed back through the ref parameter.
            Assert.Equal(5, exitCode);
            Assert.True(File.Exists(Path.Combine(u.ServerURL, "ran.txt")));
            u.Package.ManualInstall = "nosuchsetup.exe /s";
            // A command naming a program that cannot be found throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => GenericPackageInstallerFactory.GetManualInstaller(u).InstallUpdate(ref exitCode));
        }

        [Fact]
        public void AForcedRebootLeavesTheRestForAfterTheRestart()
        {
            Update delayed = Pkg("exit 0", "RebootDelayed"), next = Pkg("exit 0");
            sdk.InstallUpdates(new[] { delayed, next });
            // RebootDelayed does not stop the batch; the following update still installs.
            Assert.Equal(UpdateStatus.SUCCESS, next.Status);
            Update forced = Pkg("exit 0", "RebootForced"), rest = Pkg("exit 0");
            sdk.InstallUpdates(new[] { forced, rest });
            Assert.Equal(UpdateStatus.ForcedReboot, forced.Status);
            // RebootForced stops the batch after that update. The rest stay READY_TO_INSTALL in
            // memory and in the database and are not run.
            Assert.Equal(UpdateStatus.READY_TO_INSTALL, rest.Status);
            Assert.False(Ran(rest));
            Assert.Equal(UpdateStatus.READY_TO_INSTALL, Record(rest).Status);
            Assert.EndsWith("Tvsukernel.exe /CONTINUEINSTALL", RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, RunKey, "ContinueAfterReboot"));
            // Removes the value so later runs do not find it left over.
            RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, RunKey, "ContinueAfterReboot", false);
        }
    }
}
