/*
 * Covers three areas. The login task is deleted through an executor script found under the
 * registry's InstallationDir. The EService search and install paths write progress, search-result
 * and install-result XML files. ProgressThreadEService.HandleResultStatus maps exceptions to
 * result codes. Several tests point static fields (some through reflection) and EnvironmentManager
 * settings at test files. They put these back in finally blocks because the values are shared by
 * every test in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsukernel.Logic;
using Xunit;
using Status = Tvsukernel.Logic.ProgressThreadEService.ResultStatus;

namespace Tvsukernel.Tests
{
    public class EServiceAndTaskTests
    {
        public EServiceAndTaskTests()
        {
            // Each test starts only after TestEnvironment.Root has been read and found non-null.
            Assert.NotNull(TestEnvironment.Root);
        }

        /// <summary>
        /// "-search C -action LIST logintask" expects the executor to run with "deletelogintask".
        /// "logintask -search C -noicon" expects no run, so args.txt is never written.
        /// </summary>
        [Theory]
        [InlineData("-search C -action LIST logintask", true)]
        [InlineData("logintask -search C -noicon", false)]
        public void LoginTaskDeletesTheLogonTaskThroughTheExecutor(string args, bool runs)
        {
            string dir = TestEnvironment.NewFolder("install");
            // The fake executor is a shell script that writes its arguments to args.txt by a
            // relative path, so the check below finds that file only if the script runs with the
            // install folder as its working directory.
            File.WriteAllText(Path.Combine(dir, "ConfigScheduledTask.exe"), "#!/bin/sh\necho \"$@\" > args.txt\n");
            // Without the execute bit the script could not be started as a program.
            Process.Start("chmod", "+x " + Path.Combine(dir, "ConfigScheduledTask.exe")).WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentManager.RootKey))
            {
                // The previous InstallationDir is kept so the finally block can restore it, or
                // delete the value if there was none.
                object saved = key.GetValue("InstallationDir");
                key.SetValue("InstallationDir", dir + "\\");
                try
                {
                    new CommandLineParameters().StartCommandLineParameters(args.Split(' '));
                }
                finally
                {
                    if (saved == null)
                    {
                        key.DeleteValue("InstallationDir", false);
                    }
                    else
                    {
                        key.SetValue("InstallationDir", saved);
                    }
                }
            }
            string record = Path.Combine(dir, "args.txt");
            // An expected null means that args.txt must not exist.
            Assert.Equal(runs ? "deletelogintask" : null, File.Exists(record) ? File.ReadAllText(record).Trim() : null);
        }

        private static string NewId()
        {
            // The id is "E" followed by the first 10 hex digits of a new GUID, upper-cased.
            return "E" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }

        /// <summary>A folder repository with a critical package per id, coreqs[i] (when given and not empty) being the coreq of ids[i].</summary>
        private static string Repository(string[] ids, params string[] coreqs)
        {
            // Each installer holds "ok\n", which is 3 bytes and matches size="3" in its
            // descriptor.
            string repo = TestEnvironment.NewFolder("repo");
            string index = "";
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                Directory.CreateDirectory(Path.Combine(repo, id));
                File.WriteAllText(Path.Combine(repo, id, id + ".xml"), "<Package id=\"" + id + "\" version=\"1\"><Severity type=\"CRITICAL\"/><Reboot type=\"Default\"/>"
                    + "<Install>install.sh</Install><Files><Installer name=\"install.sh\" size=\"3\"/></Files>"
                    + (i < coreqs.Length && coreqs[i].Length > 0 ? "<Coreqs><Id>" + coreqs[i] + "</Id></Coreqs>" : "") + "</Package>");
                File.WriteAllText(Path.Combine(repo, id, "install.sh"), "ok\n");
                // Index entries use "\" as the path separator, unlike the command-line tests.
                index += "<Package>" + id + "\\" + id + ".xml</Package>";
            }
            File.WriteAllText(Path.Combine(repo, "index.xml"), "<Index>" + index + "</Index>");
            return repo;
        }

        /// <summary>An empty repository's search ends before the progress reporter has seen it run.</summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void EServiceSearchReturnsTheApplicableUpdatesAndWritesTheProgressFile(int packages)
        {
            // The rows run with one package and with none.
            string[] ids = Enumerable.Range(0, packages).Select(i => NewId()).ToArray();
            string repo = Repository(ids);
            string progress = EnvironmentManager.GetAppDataFolder() + "sessionSE\\searchprogress.xml";
            // Setting the private progress-file field makes the search write its progress to this
            // path; the finally block sets it back to "".
            FieldInfo field = typeof(CommandLineParameters).GetField("strProgressFileForEService", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, progress);
            // The repository switch and the local repository list send the search to the test
            // folder alone.
            EnvironmentManager.Instance.RepositorySwitch = true;
            EnvironmentManager.Instance.AryStrLocalRepositories = new[] { repo };
            try
            {
                Update[] found = new ProgressThreadEService(ProgressThreadEService.ProgressType.SEARCH).StartSearch();
                // Every package comes back with status Applicable, in the order of ids.
                Assert.Equal(ids.Select(id => id + " Applicable"), found.Select(u => u.Id + " " + u.Status));
                string text = "";
                // Polls up to 250 times at 20 ms intervals, about 5 seconds, until the file text
                // contains "Finished". An IOException is ignored because the file may still be in
                // use while it is being written.
                for (int i = 0; i < 250 && !text.Contains("Finished"); i++)
                {
                    Thread.Sleep(20);
                    try
                    {
                        text = File.ReadAllText(progress);
                    }
                    catch (IOException)
                    {
                    }
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                // The inner texts of the root's children are joined with spaces, giving "Search
                // 100 Finished".
                Assert.Equal("Search 100 Finished", string.Join(" ", doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText)));
            }
            finally
            {
                field.SetValue(null, "");
                // The XML root node name is shared static state, so it goes back to "root" for
                // later tests.
                CommandLineParameters.StrXmlFileRootNodeName = "root";
                EnvironmentManager.Instance.RepositorySwitch = false;
                EnvironmentManager.Instance.AryStrLocalRepositories = null;
            }
        }

        /// <summary>The second package names no reboot type.</summary>
        [Fact]
        public void EServiceSearchJobWritesEachApplicablePackageWithItsCoreqsAsDependency()
        {
            string a = NewId();
            string b = NewId();
            // Package a has no coreq and package b has a as its coreq.
            string repo = Repository(new[] { a, b }, "", a);
            string descriptor = Path.Combine(repo, b, b + ".xml");
            // Removing the Reboot element from b's descriptor shows how a package without a reboot
            // type is written.
            File.WriteAllText(descriptor, File.ReadAllText(descriptor).Replace("<Reboot type=\"Default\"/>", ""));
            EnvironmentManager.Instance.RepositorySwitch = true;
            EnvironmentManager.Instance.AryStrLocalRepositories = new[] { repo };
            try
            {
                new CommandLineParameters().StartCommandLineParametersForEService(new[] { "SEARCH" });
                XmlDocument doc = new XmlDocument();
                doc.Load(EnvironmentManager.GetAppDataFolder() + "sessionSE\\searchresult.xml");
                // Each package element is read as id, Dependency text and RebootType text, joined
                // by spaces. For a this gives "a  Default", with an empty dependency. For b it
                // gives "b a " with an empty reboot type.
                Assert.Equal(new[] { a + "  Default", b + " " + a + " " }, doc.DocumentElement.ChildNodes.Cast<XmlElement>()
                    .Select(p => p.GetAttribute("id") + " " + p["Dependency"].InnerText + " " + p["RebootType"].InnerText).ToArray());
            }
            finally
            {
                // The EService flags are reset so that later tests run outside EService mode.
                EnvironmentManager.BEServiceMode = false;
                EnvironmentManager.Instance.RepositorySwitch = false;
                EnvironmentManager.Instance.AryStrLocalRepositories = null;
            }
        }

        [Fact]
        public void EServiceInstallJobEndsWhenTheSessionDatabaseHoldsNoUpdate()
        {
            // A null static list means no earlier job's updates are available.
            typeof(CommandLineParameters).GetField("updates", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            string folder = EnvironmentManager.GetAppDataFolder();
            Directory.CreateDirectory(folder + "sessionSE");
            // Deleting the session file leaves the session database empty, while
            // packagetoinstall.xml still names a random, unknown id.
            File.Delete(folder + "sessionSE\\updateseservice.ser");
            File.WriteAllText(folder + "packagetoinstall.xml", "<PackagesToInstall><Package id=\"" + NewId() + "\"/></PackagesToInstall>");
            try
            {
                new CommandLineParameters().StartCommandLineParametersForEService(new[] { "INSTALL" });
            }
            finally
            {
                EnvironmentManager.BEServiceMode = false;
                typeof(CommandLineParameters).GetField("strXmlFileForEService", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
                Tvt.XmlHelp.XmlHelp.StrXmlFileForEService = null;
            }
            // With nothing to install, the job must not write confirmation.xml.
            Assert.False(File.Exists(folder + "confirmation.xml"));
        }

        [Fact]
        public void EServiceInstallWritesEachPackageResultAndEachPhaseProgress()
        {
            Update ok = InstallTests.Pkg("exit 0");
            Update failing = InstallTests.Pkg("exit 7");
            Update ignored = InstallTests.Pkg("exit 0");
            string file = EnvironmentManager.GetAppDataFolder() + "sessionSE\\installresult.xml";
            FieldInfo field = typeof(CommandLineParameters).GetField("strXmlFileForEService", BindingFlags.NonPublic | BindingFlags.Static);
            // The private field and XmlHelp both point at the same result file.
            field.SetValue(null, file);
            Tvt.XmlHelp.XmlHelp.StrXmlFileForEService = file;
            EnvironmentManager.BEServiceMode = true;
            try
            {
                // Packages ok and failing are passed as the updates to install and ignored as the
                // second array. The expected file lists ignored as Cancelled_NoPowerSource in both
                // phases.
                new ProgressThreadEService(ProgressThreadEService.ProgressType.INSTALL, new[] { ok, failing }, new[] { ignored }).StartDownloadAndInstall();
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // Two phase elements are expected, Download and then InstallResult, each at
                // Progress 100. The one whose installer exits 7 is downloaded and then ends as
                // INSTALL_FAILED.
                Assert.Equal(new[]
                {
                    "Download 100 " + ignored.Id + "=Cancelled_NoPowerSource " + ok.Id + "=DOWNLOADED " + failing.Id + "=DOWNLOADED",
                    "InstallResult 100 " + ignored.Id + "=Cancelled_NoPowerSource " + ok.Id + "=SUCCESS " + failing.Id + "=INSTALL_FAILED"
                }, doc.DocumentElement.ChildNodes.Cast<XmlElement>().Select(e => e.Name + " " + e.GetAttribute("Progress")
                    + string.Concat(e.ChildNodes.Cast<XmlElement>().Select(p => " " + p.GetAttribute("id") + "=" + p.GetAttribute("result"))))
                    .ToArray());
            }
            finally
            {
                EnvironmentManager.BEServiceMode = false;
                field.SetValue(null, "");
                Tvt.XmlHelp.XmlHelp.StrXmlFileForEService = null;
                CommandLineParameters.StrXmlFileRootNodeName = "root";
            }
        }

        /// <summary>
        /// FileNotFoundException gives FILE_NOT_FOUND_EXCEPTION only when its message is
        /// "SocksSSLConnector.dll"; with "other.dll" it gives UNKNOWN_EXCEPTION.
        /// </summary>
        [Theory]
        [InlineData(typeof(Tvsu.Engine.Process.EgatherException), null, Status.EGATER_EXCEPTION)]
        [InlineData(typeof(Tvsu.Engine.Process.HelloProcessException), null, Status.MAPPING_INTERFACE_EXCEPTION)]
        [InlineData(typeof(Tvsu.Engine.Process.MappingInterfaceException), null, Status.UNKNOWN_EXCEPTION)]
        [InlineData(typeof(Tvt.FileDownloader.CertificateValidationException), null, Status.CERTIFICATE_VALIDATION_EXCEPTION)]
        [InlineData(typeof(Tvt.FileDownloader.DownloadException), null, Status.DOWNLOAD_EXCEPTION)]
        [InlineData(typeof(Tvt.FileDownloader.ConnectException), null, Status.CONNECT_EXCEPTION)]
        [InlineData(typeof(Tvt.FileDownloader.NotEnoughDiskSpace), null, Status.NOT_ENOUGHDISKSPACE)]
        [InlineData(typeof(Tvt.ConnectionSettings.ProxyAuthenticationCanceledException), null, Status.PROXY_AUTHENTICATION_EXCEPTION)]
        [InlineData(typeof(Tvt.ConnectionSettings.ProxyConnectionException), null, Status.PROXY_CONNECTION_EXCEPTION)]
        [InlineData(typeof(Tvt.ConnectionSettings.SocksConnectionException), null, Status.PROXY_CONNECTION_EXCEPTION)]
        [InlineData(typeof(Tvt.ConnectionSettings.AutoScriptEvaluationException), null, Status.AUTOSCRIPT_EVALUATION_EXCEPTION)]
        [InlineData(typeof(Tvt.UNC_Authenticator.ConnectionFailureException), null, Status.LOCALREPOSITORY_CONNECTION_FAILURE_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.LocalRepositoryIndexProcessor.LocalRepositoryDatabaseException), null, Status.LOCALREPOSITORY_DATABASE_EXCEPTION)]
        [InlineData(typeof(Tvsu.Engine.Process.HelpCenterServiceDisableException), null, Status.HELPCENTER_SERVICE_DISABLE_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.UnknownException), null, Status.NETWORK_INTERRUPTED_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.NoResultsFoundException), null, Status.UP_TO_DATE)]
        [InlineData(typeof(Tvsu.Engine.Process.HelpCenterInvalidServerException), null, Status.HELPCENTER_INVALID_SERVER_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.CatalogNotFoundException), null, Status.CATALOG_NOT_FOUND_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.CatalogErrorException), null, Status.CATALOG_ERROR_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.CatalogDescNotFoundException), null, Status.CATALOG_DESC_NOT_FOUND_EXCEPTION)]
        [InlineData(typeof(Tvt.Helpcenter.Quest.CatalogDescEmptyException), null, Status.CATALOG_DESC_EMPTY_EXCEPTION)]
        [InlineData(typeof(Tvt.FileDownloader.PackageContentServerProtocolException), null, Status.HELPCENTER_INVALID_SERVER_EXCEPTION)]
        [InlineData(typeof(FileNotFoundException), "SocksSSLConnector.dll", Status.FILE_NOT_FOUND_EXCEPTION)]
        [InlineData(typeof(FileNotFoundException), "other.dll", Status.UNKNOWN_EXCEPTION)]
        public void HandleResultStatusMapsEachExceptionToItsResultCode(Type type, string message, Status status)
        {
            // Takes the constructor with the fewest parameters. When a message is given, that
            // constructor must take at least one parameter, so for example FileNotFoundException
            // gets a constructor it can pass "SocksSSLConnector.dll" to.
            ConstructorInfo c = type.GetConstructors().OrderBy(x => x.GetParameters().Length).First(x => message == null || x.GetParameters().Length > 0);
            // Every string parameter receives the message and every other parameter receives null.
            // With a null message, every argument is null.
            Exception e = (Exception)c.Invoke(c.GetParameters().Select(p => (object)(p.ParameterType == typeof(string) ? message : null)).ToArray());
            // The result is compared with the lower-cased name of the expected status.
            Assert.Equal(status.ToString().ToLower(), ProgressThreadEService.HandleResultStatus(e));
        }
    }
}
