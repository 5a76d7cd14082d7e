/*
 * Tests update search through SuSdk against repositories written by Repo: an index.xml listing one
 * descriptor per folder, each folder with a three-byte install.sh. Pkg's descriptors detect a
 * Version value under DetectRoot plus the id in HKLM, so writing that value decides the installed
 * version. Repo also points EnvironmentManager's local repository list at the new folder. The
 * constructor clears the detection keys, so each test starts with nothing detected. The tests
 * cover status, filtering out expired, broken and other-machine packages, coreq ordering, decline
 * and restore, and a missing index.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvt.Helpcenter.LocalRepositoryIndexProcessor;
using Tvt.XmlPackageProcessor;
using Xunit;

namespace Tvsukernel.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// The trailing backslash lets Pkg append the id directly; the constructor trims it before
        /// deleting the tree.
        /// </summary>
        private const string DetectRoot = @"SOFTWARE\Evritra\System Update\tests\search\";
        private readonly SuSdk sdk;

        public SearchTests()
        {
            Assert.NotNull(TestEnvironment.Root);
            sdk = SuSdk.Instance;
            Registry.LocalMachine.DeleteSubKeyTree(DetectRoot.TrimEnd('\\'), false);
        }

        /// <summary>Descriptor of a package with one installer file, detected under DetectRoot\id.</summary>
        private static string Pkg(string id, string version = "2.2", string extra = "")
        {
            // The declared installer size of 3 matches the "ok\n" that Repo writes to install.sh.
            return "<Package id=\"" + id + "\" version=\"" + version + "\"><Title><Desc id=\"ENUS\">" + id + "</Desc></Title>"
                + "<Severity type=\"CRITICAL\"/><Detection key=\"" + DetectRoot + id + "\" value=\"Version\"/>"
                + "<Install>install.sh</Install><Files><Installer name=\"install.sh\" size=\"3\"/></Files>" + extra + "</Package>";
        }

        /// <summary>Writes a repository (index + one folder per descriptor) and makes the search use it.</summary>
        private static string Repo(params string[] descriptors)
        {
            string root = TestEnvironment.NewFolder("repo");
            string index = "<Index>";
            foreach (string d in descriptors)
            {
                // Splitting on quotes puts the id at index 1 because id is the first attribute in
                // every descriptor built here.
                string id = d.Split('"')[1];
                Directory.CreateDirectory(Path.Combine(root, id));
                File.WriteAllText(Path.Combine(root, id, id + ".xml"), d);
                File.WriteAllText(Path.Combine(root, id, "install.sh"), "ok\n");
                // Index entries are paths relative to the repository root, in the form id\id.xml.
                index += "<Package>" + id + "\\" + id + ".xml</Package>";
            }
            File.WriteAllText(Path.Combine(root, "index.xml"), index + "</Index>");
            EnvironmentManager.Instance.RepositorySwitch = true;
            // Each call replaces the singleton's list, so only the latest repository is searched.
            EnvironmentManager.Instance.AryStrLocalRepositories = new[] { root };
            return root;
        }

        private static string NewId()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }

        /// <summary>
        /// The package version is 2.2. No value or 2.1.9 is Applicable; 2.2 and 2.10 are
        /// NotApplicable, so versions are compared part by part as numbers (10 &gt; 2), not as
        /// strings.
        /// </summary>
        [Theory]
        [InlineData(null, UpdateStatus.Applicable)]
        [InlineData("2.1.9", UpdateStatus.Applicable)]
        [InlineData("2.2", UpdateStatus.NotApplicable)]
        [InlineData("2.10", UpdateStatus.NotApplicable)]
        public void StatusFollowsDetectedVersion(string installed, UpdateStatus expected)
        {
            string id = NewId();
            if (installed != null)
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(DetectRoot + id))
                {
                    k.SetValue("Version", installed);
                }
            }
            Repo(Pkg(id));
            bool runningDuringSearch = false;
            // The callback runs during the search and records that a task was running with
            // progress available; afterwards no task may remain.
            Update u = sdk.GetApplicableUpdates(folder => runningDuringSearch = sdk.IsTaskRunning() && sdk.getCurrentTaskProgress() != null, null).Single(x => x.Id == id);
            Assert.True(runningDuringSearch);
            Assert.False(sdk.IsTaskRunning());
            Assert.Equal(expected, u.Status);
            // With no registry value, InstalledVersion is an empty string, not null.
            Assert.Equal(installed ?? string.Empty, u.Package.InstalledVersion);
        }

        [Fact]
        public void ExpiredAndMissingFilesAreKeptOutOfTheResultAndDeletable()
        {
            string expired = NewId(), broken = NewId();
            // The 2001 expiration date is already past. The second package loses its installer
            // file on the next line.
            string root = Repo(Pkg(expired, extra: "<ExpirationDate>2001-01-01</ExpirationDate>"), Pkg(broken));
            File.Delete(Path.Combine(root, broken, "install.sh"));
            // Records the expired package as INSTALLED before the search; that record must survive
            // the deletion below.
            DataBase.Instance.ChangeStatus(new Update(DescriptorParser.Parse(Path.Combine(root, expired, expired + ".xml")), root, RepositoryTypes.LOCAL), UpdateStatus.INSTALLED);
            Assert.Empty(sdk.GetApplicableUpdates());
            Assert.Contains(sdk.GetUpdatesByStatus(UpdateStatus.EXPIRED), u => u.Id == expired);
            Assert.Contains(sdk.GetUpdatesByStatus(UpdateStatus.INVALID_REPOSITORY), u => u.Id == broken);
            // Clears the EXPIRED and INVALID_REPOSITORY entries but leaves the INSTALLED one.
            sdk.DeleteExpiredAndNotSupportedUpdates();
            Assert.Empty(sdk.GetUpdatesByStatus(UpdateStatus.EXPIRED));
            Assert.Empty(sdk.GetUpdatesByStatus(UpdateStatus.INVALID_REPOSITORY));
            Assert.Contains(sdk.GetUpdatesByStatus(UpdateStatus.INSTALLED), u => u.Id == expired);
        }

        /// <summary>
        /// "Optional" maps to SeverityType.OPTIONAL; without a Reboot element, Package.Reboot is
        /// null.
        /// </summary>
        [Theory]
        [InlineData("<Severity type=\"Optional\"/><Reboot type=\"RebootDelayed\"/>", SeverityType.OPTIONAL, "RebootDelayed")]
        [InlineData("<Severity type=\"Offer\"/>", SeverityType.Offer, null)]
        public void SeverityAndRebootAreReadFromTheDescriptor(string elements, SeverityType severity, string reboot)
        {
            string file = Path.Combine(TestEnvironment.NewFolder("desc"), "p.xml");
            File.WriteAllText(file, "<Package id=\"P1\" version=\"1\">" + elements + "<Files/></Package>");
            Package p = DescriptorParser.Parse(file);
            Assert.Equal(severity, p.Severity.Type);
            Assert.Equal(reboot, p.Reboot == null ? null : p.Reboot.Type.ToString());
        }

        [Fact]
        public void PackagesForOtherMachineTypesAreLeftOut()
        {
            string mine = NewId(), other = NewId();
            string mtm = sdk.GetSystemProperties().Mtm;
            // The first four characters of this machine's MTM become the allowed type. A shorter
            // MTM gives no restriction, while ZZ99 excludes the other package.
            Repo(Pkg(mine, extra: mtm.Length >= 4 ? "<MachineTypes><MachineType>" + mtm.Substring(0, 4) + "</MachineType></MachineTypes>" : ""),
                 Pkg(other, extra: "<MachineTypes><MachineType>ZZ99</MachineType></MachineTypes>"));
            string[] ids = sdk.GetApplicableUpdates().Select(u => u.Id).ToArray();
            Assert.Equal(new[] { mine }, ids);
        }

        [Fact]
        public void CoreqsAreOrderedBeforeTheUpdatesThatNeedThem()
        {
            string a = NewId(), b = NewId(), c = NewId();
            // a needs b and b needs c, a two-level coreq chain.
            Repo(Pkg(a, extra: "<Coreqs><Id>" + b + "</Id></Coreqs>"), Pkg(b, extra: "<Coreqs><Id>" + c + "</Id></Coreqs>"), Pkg(c));
            Update[] found = sdk.GetApplicableUpdates();
            // The detector lists only the direct coreq, b, not c.
            Assert.Equal(b, found.Single(u => u.Id == a).Detector.CoreqUpdates.Single().Id);
            Update[] ordered = new OrderOfInstallProcessor().ProcessUpdates(found);
            // Install order puts the deepest dependency first: c, then b, then a.
            Assert.Equal(new[] { c, b, a }, ordered.Select(u => u.Id).ToArray());
        }

        [Fact]
        public void DeclineAndRestoreSurviveReloadAndSearch()
        {
            string id = NewId();
            Repo(Pkg(id));
            sdk.DeclineUpdate(sdk.GetApplicableUpdates().Single(u => u.Id == id));
            // The decline is stored, so it survives a reload and keeps the update out of search
            // results.
            sdk.ReloadUpdateData();
            Assert.Contains(sdk.GetUpdatesByStatus(UpdateStatus.DECLINED), u => u.Id == id);
            Assert.DoesNotContain(sdk.GetApplicableUpdates(), u => u.Id == id);

            sdk.ReloadUpdateData();
            sdk.RestoreDeclinedUpdates(sdk.GetUpdatesByStatus(UpdateStatus.DECLINED).Where(u => u.Id == id).ToArray());
            // After restore and reload the update is no longer declined and is found as Applicable
            // again.
            sdk.ReloadUpdateData();
            Assert.DoesNotContain(sdk.GetUpdatesByStatus(UpdateStatus.DECLINED), u => u.Id == id);
            Assert.Equal(UpdateStatus.Applicable, sdk.GetApplicableUpdates().Single(u => u.Id == id).Status);
        }

        [Fact]
        public void MissingIndexRaisesTheDatabaseError()
        {
            // Repo with no descriptors still writes an index. Deleting it makes the search throw,
            // and the task must not stay running.
            File.Delete(Path.Combine(Repo(), "index.xml"));
            Assert.Throws<LocalRepositoryDatabaseException>(() => sdk.GetApplicableUpdates());
            Assert.False(sdk.IsTaskRunning());
        }
    }
}
