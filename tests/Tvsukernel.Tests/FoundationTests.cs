/*
 * Tests the framework's low-level helpers one at a time: registry reads and writes, XML files
 * built node by node, the command-line Executor, named mutexes, the logger, UNC disconnect,
 * directory deletion, directory ACL setup and killing processes by image name. Most tests make
 * their own key, folder, mutex or program name from a fresh GUID, so repeated or parallel runs
 * cannot see each other's leftovers. Shared state such as registry keys, mutex claims and the
 * EnvironmentManager repository list is undone in finally blocks. Two tests read the same log file
 * beneath the test root and close the logger first so the text is on disk. The executor and kill
 * tests start programs through /bin/sh, /bin/sleep and chmod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Common.tvt_util;
using Microsoft.Win32;
using Tvsu.Installer;
using Tvsu.Util.Log;
using Tvt;
using Tvt.Util;
using Xunit;
using XmlHelp = Tvt.XmlHelp.XmlHelp;

namespace Tvsukernel.Tests
{
    /// <summary>
    /// Registry, XML, executor, mutex and logging helpers of the framework.
    /// </summary>
    public class FoundationTests
    {
        /// <summary>
        /// Shared test root; the logger's file is expected beneath it, and it holds no none.xml or
        /// none.sh for the failure tests.
        /// </summary>
        private readonly string root = TestEnvironment.Root;

        [Fact]
        public void Registry_WriteReadDelete_ReturnCodes()
        {
            // The "N" format gives 32 hex digits without dashes, so each run writes under a subkey
            // nobody has used before.
            string sub = @"SOFTWARE\Evritra\System Update\Tests\" + Guid.NewGuid().ToString("N");
            try
            {
                // Writing returns 0 on success. The write uses the _KEY enum member while the read
                // and delete use the plain one, and the raw check below shows both reach the local
                // machine hive.
                Assert.Equal(0, RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY, sub, "WindowState", "Maximized"));
                Assert.Equal("Maximized", RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, sub, "WindowState"));
                // Reads back through Microsoft.Win32 directly, so the helper must have written the
                // real HKLM value and not only returned a copy.
                Assert.Equal("Maximized", Registry.LocalMachine.OpenSubKey(sub).GetValue("WindowState"));
                Assert.Equal(0, RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, sub, "WindowState", false));
                // After deletion ReadSZ returns an empty string for the missing name rather than
                // null or an exception.
                Assert.Equal("", RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, sub, "WindowState"));
                // Deleting a name under a subkey that does not exist returns 1, so callers can
                // tell this case from success.
                Assert.Equal(1, RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY, sub + @"\Missing", "WindowState", false));
            }
            finally
            {
                // Passing false makes cleanup skip quietly if an assert failed before the subkey
                // was created.
                Registry.LocalMachine.DeleteSubKeyTree(sub, false);
            }
        }

        [Fact]
        public void XmlHelp_BuildsSearchProgressFile_AsProgressThreadWritesIt()
        {
            // The sessionSE folder does not exist yet, so CreateXmlFolder has to create it before
            // the document can be saved there.
            string file = Path.Combine(TestEnvironment.NewFolder("xml"), "sessionSE", "searchprogress.xml");
            Assert.True(XmlHelp.CreateXmlFolder(file));
            Assert.True(XmlHelp.CreateXmlDocument(file, "Progress", "utf-8", null));
            // Each call appends a child to Progress. The final OuterXml check depends on the
            // children staying in call order.
            XmlHelp.InsertNode(file, "Progress", "Stage", false, null, "Search", null, null);
            XmlHelp.InsertNode(file, "Progress", "Percentage", false, null, "0", null, null);
            // Step starts empty. The final XML shows only the text set on the next UpdateNode
            // call, so UpdateNode replaces the inner text rather than appending to it.
            XmlHelp.InsertNode(file, "Progress", "Step", false, null, "", null, null);
            // UpdateNode returns true when the named child exists under the parent.
            Assert.True(XmlHelp.UpdateNode(file, "Progress", "Percentage", "100"));
            XmlHelp.UpdateNode(file, "Progress", "Step", "Exit with exception:System.Exception");
            XmlHelp.InsertNode(file, "Progress", "LocaleExceptionMessage", false, null, "failed", null, null);

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // FirstChild is only an XmlDeclaration because CreateXmlDocument writes the
            // declaration ahead of the root element.
            Assert.Equal("utf-8", ((XmlDeclaration)doc.FirstChild).Encoding);
            // Comparing the whole root element checks the order and the text of all four children
            // at once.
            Assert.Equal("<Progress><Stage>Search</Stage><Percentage>100</Percentage><Step>Exit with exception:System.Exception</Step>"
                + "<LocaleExceptionMessage>failed</LocaleExceptionMessage></Progress>", doc.DocumentElement.OuterXml);
        }

        [Fact]
        public void XmlHelp_BuildsResultFiles_WithAttributesAndChildren()
        {
            string folder = TestEnvironment.NewFolder("xml");
            string install = Path.Combine(folder, "installresult.xml");
            XmlHelp.CreateXmlDocument(install, "DownloadAndInstall", "utf-8", null);
            // One dictionary gives Progress="0" to both the Download and the InstallResult
            // elements.
            Dictionary<string, string> props = new Dictionary<string, string> { { "Progress", "0" } };
            XmlHelp.InsertNode(install, "DownloadAndInstall", "Download", true, props, null, null, null);
            XmlHelp.InsertNode(install, "DownloadAndInstall", "InstallResult", true, props, null, null, null);
            // The same id/result pair is inserted under each named parent, giving one Package
            // beneath Download and one beneath InstallResult.
            props = new Dictionary<string, string> { { "id", "P1" }, { "result", "NOT_STARTED" } };
            XmlHelp.InsertNode(install, "Download", "Package", true, props, null, null, null);
            XmlHelp.InsertNode(install, "InstallResult", "Package", true, props, null, null, null);
            XmlDocument doc = new XmlDocument();
            doc.Load(install);
            // The self-closing Package elements show that a null text argument writes no text
            // content.
            Assert.Equal("<DownloadAndInstall><Download Progress=\"0\"><Package id=\"P1\" result=\"NOT_STARTED\" /></Download>"
                + "<InstallResult Progress=\"0\"><Package id=\"P1\" result=\"NOT_STARTED\" /></InstallResult></DownloadAndInstall>",
                doc.DocumentElement.OuterXml);

            string search = Path.Combine(folder, "searchresult.xml");
            XmlHelp.CreateXmlDocument(search, "Packages", "utf-8");
            // Each dictionary entry becomes a child element of Package. The empty Url value comes
            // out as <Url></Url>, not as a self-closing tag.
            Dictionary<string, string> children = new Dictionary<string, string> { { "Title", "BIOS" }, { "Url", "" } };
            XmlHelp.InsertNode(search, "Packages", "Package", true, new Dictionary<string, string> { { "id", "A" } }, null, children, null);
            // A second Package with the same name is added as a sibling rather than replacing the
            // first, hence the count of 2.
            XmlHelp.InsertNode(search, "Packages", "Package", true, new Dictionary<string, string> { { "id", "B" } }, null, children, null);
            doc.Load(search);
            Assert.Equal(2, doc.DocumentElement.ChildNodes.Count);
            Assert.Equal("<Package id=\"B\"><Title>BIOS</Title><Url></Url></Package>", doc.DocumentElement.LastChild.OuterXml);
        }

        [Fact]
        public void XmlHelp_FailsQuietly_WhenTheFileIsMissing()
        {
            // An empty path makes UpdateNode report false instead of throwing.
            Assert.False(XmlHelp.UpdateNode("", "Progress", "Percentage", "5"));
            // A file that was never created under root makes InsertNode return false.
            Assert.False(XmlHelp.InsertNode(Path.Combine(root, "none.xml"), "Progress", "Step", false, null, "x", null, null));
        }

        /// <summary>
        /// The script echoes "$#|$1". The long argument text arrives as one argument with its
        /// spaces kept (count 1). Empty /arguments gives 0 arguments and an empty $1.
        /// </summary>
        [Theory]
        [InlineData("update time=2000-01-01T20:00:00 day=2 frequency=0 argument=6", "1|update time=2000-01-01T20:00:00 day=2 frequency=0 argument=6")]
        [InlineData("", "0|")]
        public void Executor_RunsProgramInItsFolderWithArguments(string args, string expected)
        {
            // The folder name contains a space, so the /directory value must be taken whole and
            // not split at whitespace.
            string dir = TestEnvironment.NewFolder("exec dir");
            string script = Path.Combine(dir, "tool.sh");
            // The script writes its argument count and first argument, then its working directory,
            // and exits with 3 so the test can check the exit code is returned.
            File.WriteAllText(script, "#!/bin/sh\necho \"$#|$1\" > out.txt\npwd >> out.txt\nexit 3\n");
            // WaitForExit makes sure the execute bit is set before Executor starts the script.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            // The leading and doubled spaces around the switches check that the parser tolerates
            // extra whitespace.
            int rc = new Executor(" /execute tool.sh  /arguments " + args + " /directory " + dir + " /type COMMAND").Execute();

            Assert.Equal(3, rc);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "out.txt"));
            Assert.Equal(expected, lines[0]);
            // The pwd line matching dir shows the program ran with /directory as its working
            // directory, which is also where the relative out.txt was written.
            Assert.Equal(dir, lines[1]);
        }

        [Fact]
        public void Executor_Throws_WhenScriptIsMalformedOrProgramMissing()
        {
            // A script without the expected switches is rejected when the Executor is built, not
            // when Execute is called.
            Assert.Throws<ArgumentException>(() => new Executor("/run tool.sh"));
            // Construction succeeds even with empty /arguments; the failure only appears in
            // Execute because none.sh does not exist in root. ThrowsAny accepts any exception
            // type.
            Executor missing = new Executor(" /execute none.sh /arguments /directory " + root + " /type COMMAND");
            Assert.ThrowsAny<Exception>(() => missing.Execute());
        }

        [Fact]
        public void Singleton_SecondClaimFails_UntilDisposed()
        {
            // A unique name keeps stale handles from other runs from changing the outcome.
            string name = "TvsuTest_" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.True(Singleton.AmIFirst(name));
                // A second claim from the same process returns false, so the owner claiming again
                // does not count as first.
                Assert.False(Singleton.AmIFirst(name));
            }
            finally
            {
                // Dispose in finally releases the claim even if an assert failed. The claim on the
                // next lines shows the name becomes free again.
                Singleton.Dispose();
            }
            Assert.True(Singleton.AmIFirst(name));
            // Releases the second claim so later tests start without it.
            Singleton.Dispose();
        }

        [Fact]
        public void TrayMutex_IsVisibleWhileHeld()
        {
            string name = "TvsuTrayTest_" + Guid.NewGuid().ToString("N");
            Singleton.CreateMutexForTray(name);
            // OpenExisting succeeds only while the named mutex exists. The opened handle is
            // disposed at once so it cannot keep the mutex alive for the final check.
            Mutex.OpenExisting(name).Dispose();
            Singleton.ReleaseMutexForTray();
            // Once ReleaseMutexForTray has run and no handle is open, opening the mutex by name
            // throws.
            Assert.Throws<WaitHandleCannotBeOpenedException>(() => Mutex.OpenExisting(name));
        }

        [Fact]
        public void Logger_WritesAppDataLog_AndSurvivesClose()
        {
            string mark = Guid.NewGuid().ToString("N");
            // Closing before logging checks that the singleton reopens its file on the next write.
            TvsuLogger.Instance.Close();
            TvsuLogger.Instance.Severe("severe " + mark, new InvalidOperationException("boom"));
            // Closing again writes the entry out before the file is read.
            TvsuLogger.Instance.Close();
            string text = File.ReadAllText(Path.Combine(root, "Evritra", "SystemUpdate", TvsuLogger.LogFileName));
            // Severe writes at the ERROR level, as "[ERROR] " followed by the message.
            Assert.Contains("[ERROR] severe " + mark, text);
            // The exception is written as its type name, a colon and its message.
            Assert.Contains("InvalidOperationException: boom", text);

            // A plain file named "file" is later used as a directory, so the log path beneath it
            // can never be created.
            string blocker = Path.Combine(TestEnvironment.NewFolder("log"), "file");
            File.WriteAllText(blocker, "");
            // The logger must swallow the failure; the test passes only if Log does not throw.
            new Tvt.Util.Log.Logger(Path.Combine(blocker, "x.log")).Log(Tvt.Util.Log.Level.Info, "lost");
        }

        [Fact]
        public void Disconnect_CancelsOnlyUncRepositories_AndLogsTheFailure()
        {
            Tvsu.Environment.EnvironmentManager env = Tvsu.Environment.EnvironmentManager.Instance;
            // A GUID in the server name makes the later log line unique to this run, and the
            // server cannot be reached.
            string unc = @"\\server" + Guid.NewGuid().ToString("N") + @"\repo";
            string local = Path.Combine(root, "repo" + Guid.NewGuid().ToString("N"));
            // Disconnect reads this switch and the repository list from the EnvironmentManager
            // singleton.
            env.RepositorySwitch = true;
            env.AryStrLocalRepositories = new string[] { unc, local };
            try
            {
                UNCAccessWithCredentials.Disconnect();
            }
            finally
            {
                // Resets the shared singleton so other tests do not inherit these repositories.
                env.RepositorySwitch = false;
                env.AryStrLocalRepositories = null;
            }
            // Closes the logger so its buffered lines are on disk before reading.
            TvsuLogger.Instance.Close();
            string text = File.ReadAllText(Path.Combine(root, "Evritra", "SystemUpdate", TvsuLogger.LogFileName));
            // The UNC entry must be logged as a disconnect attempt, while the local path must not
            // appear at all, so only UNC repositories are touched.
            Assert.Contains("Disconnect " + unc, text);
            Assert.DoesNotContain(local, text);
        }

        [Fact]
        public void DeleteDirectory_RemovesTreeWithReadOnlyFiles()
        {
            string dir = TestEnvironment.NewFolder("del");
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            string file = Path.Combine(dir, "a", "b", "f.txt");
            File.WriteAllText(file, "x");
            // The read-only file deep in the tree is the case under test: DeleteDirectory must
            // still remove the whole folder.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            DiskUtilities.DeleteDirectory(dir);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SetDirectoryPrivilege_CreatesFolder_AndReportsAnAclFailureByCode()
        {
            string dir = Path.Combine(TestEnvironment.NewFolder("priv"), "sessionSE");
            // int.MinValue acts as a marker showing whether the method wrote a code at all.
            int code = int.MinValue;
            bool ok = DirPrivilege.SetDirectoryPrivilege(dir, ref code);
            Assert.True(Directory.Exists(dir));
            // Either success with code 0 or failure with a nonzero code that the method set; both
            // outcomes pass.
            Assert.True(ok ? code == 0 : code != 0 && code != int.MinValue);
        }

        [Fact]
        public void KillProcessFunc_EndsProcessesOfTheImageName()
        {
            // "tvsuk" plus 8 hex digits gives an image name no other running process should share.
            string name = "tvsuk" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string copy = Path.Combine(TestEnvironment.NewFolder("kill"), name);
            // The process runs under the copied name, so killing by that name can only hit this
            // process.
            File.Copy("/bin/sleep", copy);
            Process.Start("chmod", "+x " + copy).WaitForExit();
            using (Process p = Process.Start(copy, "60"))
            {
                // The short wait lets the process start before the kill looks it up by name.
                Thread.Sleep(300);
                // The ".exe" suffix is added although the copy has none; the test expects the kill
                // to match the running image anyway.
                DllImportWrapper.KillProcessFunc(name + ".exe");
                // A 5-second limit, far below sleep's 60 seconds, shows the process was ended by
                // the kill.
                Assert.True(p.WaitForExit(5000));
            }
        }
    }
}
