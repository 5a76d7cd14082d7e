/*
 * Runs command-line jobs through CommandLineParameters.StartCommandLineParameters against a fresh
 * folder repository of shell-installer packages. Each test builds packages with Pkg, runs one job
 * with Run, and then checks four things: which updates the job kept, the status the DataBase
 * stored for each, which installers really ran (installed.txt), and what the download folder, task
 * list and secondary database hold. Run resets the static "updates" field by reflection before
 * each job and reads the filtered list from it afterwards. The constructor clears DISPLAY before
 * any job runs, and Dispose puts the license notice back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvt.XmlPackageProcessor;
using Xunit;

namespace Tvsukernel.Tests
{
    /// <summary>The -search/-action jobs, run as Startup.LaunchCommandLine runs them (without a display the tray balloon and the AC-power check fail, and there the job ends).</summary>
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own repository folder
        /// and its own installed.txt.
        /// </summary>
        private readonly string repo = TestEnvironment.NewFolder("clrepo");

        public CommandLineTests()
        {
            // A shown balloon would block in Application.Run.
            System.Environment.SetEnvironmentVariable("DISPLAY", null);
        }

        /// <summary>-nolicense switches the license notice off until the process exits; the test host may end without that event.</summary>
        public void Dispose()
        {
            if (EnvironmentManager.BRollbackLicenseDisplay)
            {
                EnvironmentManager.Instance.DisplayLicenseNotice = "YES";
            }
        }

        /// <summary>Adds a package whose installer appends its id to the repository's installed.txt; returns the id.</summary>
        private string Pkg(string severity, string reboot, string extra = "")
        {
            // The id is "L" followed by the first 10 hex digits of a new GUID, upper-cased, for 11
            // characters; the package folder under repo takes that name.
            string id = "L" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(), dir = Path.Combine(repo, id);
            Directory.CreateDirectory(dir);
            // Every installer appends its id to installed.txt at the repository root, so
            // Installed() can tell which packages actually ran.
            File.WriteAllText(Path.Combine(dir, "install.sh"), "echo " + id + " >> " + Path.Combine(repo, "installed.txt") + "\n");
            // The Installer size is read from the install.sh just written, so it matches the real
            // file; extra is placed right after the Reboot element (for example Coreqs or
            // PackageType).
            File.WriteAllText(Path.Combine(dir, id + ".xml"), "<Package id=\"" + id + "\" version=\"1\"><Severity type=\"" + severity + "\"/><Reboot type=\"" + reboot + "\"/>" + extra
                + "<Install>/bin/sh install.sh</Install><Files><Installer name=\"install.sh\" size=\"" + new FileInfo(Path.Combine(dir, "install.sh")).Length + "\"/></Files></Package>");
            // The index is rebuilt from every package folder on each call, so it always lists all
            // packages created so far, with "/" as the path separator.
            File.WriteAllText(Path.Combine(repo, "index.xml"), "<Index>" + string.Concat(Directory.GetDirectories(repo).Select(d => "<Package>" + Path.GetFileName(d) + "/" + Path.GetFileName(d) + ".xml</Package>")) + "</Index>");
            return id;
        }

        /// <summary>Runs the job as Startup.LaunchCommandLine does; returns the ids of the job's (filtered) update list.</summary>
        private string Run(string args)
        {
            // Emptying the static list first keeps a list left by an earlier job out of this
            // test's result.
            FieldInfo updates = typeof(CommandLineParameters).GetField("updates", BindingFlags.NonPublic | BindingFlags.Static);
            updates.SetValue(null, new Update[0]);
            // Any argument text containing "scheduler", such as the "-scheduler" switch, runs the
            // job in SCHEDULER mode.
            SuSdk.StartMode = args.Contains("scheduler") ? "SCHEDULER" : "MANUAL";
            // The arguments are split on single spaces, so args must not hold double spaces and
            // the repository path must contain no space.
            new CommandLineParameters().StartCommandLineParameters((args + " -repository " + repo).Split(' '));
            return Ids(((Update[])updates.GetValue(null)).Select(u => u.Id).ToArray());
        }

        private static string Ids(params string[] ids)
        {
            // Ids are sorted, so comparisons do not depend on the order of the job or of the file.
            return string.Join(" ", ids.OrderBy(s => s));
        }

        private string Stored(string id)
        {
            // Reloading first makes the statuses written by the job visible here.
            DataBase.Instance.Reload();
            Update u = DataBase.Instance.GetUpdate(id);
            return u == null ? "none" : u.Status.ToString();
        }

        private string Installed()
        {
            string file = Path.Combine(repo, "installed.txt");
            // An empty string means that no installer ran.
            return File.Exists(file) ? Ids(File.ReadAllLines(file)) : string.Empty;
        }

        /// <summary>Installed (Default), installed (RebootRequired), optional, RebootForced, Default needing the forced one, Default needing a RebootDelayed one and the first, already downloaded.</summary>
        [Theory]
        [InlineData("-search A -action INSTALL", "INSTALLED NEEDS_REBOOT INSTALLED none none none DOWNLOADED")]
        [InlineData("-search C -action INSTALL", "INSTALLED none none none none none DOWNLOADED")]
        [InlineData("-search C -action INSTALL -bogus", "none none none none none none DOWNLOADED")]
        public void InstallJobInstallsTheFilteredFirstRound(string args, string expected)
        {
            // The packages f (RebootForced), a, d (RebootDelayed) and c are made first so the
            // later packages can name them as coreqs; d is not in ids and is never checked.
            string f = Pkg("CRITICAL", "RebootForced"), a = Pkg("CRITICAL", "Default"), d = Pkg("CRITICAL", "RebootDelayed"), c = Pkg("CRITICAL", "Default");
            string[] ids = { c, Pkg("RECOMMENDED", "RebootRequired"), Pkg("OPTIONAL", "Default"), f, Pkg("CRITICAL", "Default", "<Coreqs><Id>" + f + "</Id></Coreqs>"),
                Pkg("CRITICAL", "Default", "<Coreqs><Id>" + d + "</Id><Id>" + c + "</Id></Coreqs>"), a };
            // Package a goes through SuSdk.InstallUpdates before the job; every row expects it
            // stored as DOWNLOADED, and the installed check below looks only at the first six ids.
            SuSdk.Instance.InstallUpdates(null, new[] { new Update(DescriptorParser.Parse(Path.Combine(repo, a, a + ".xml")), Path.Combine(repo, a), RepositoryTypes.LOCAL) });
            // With "-search A", c, the RebootRequired package and the optional one are installed.
            // "-search C" keeps only c. The unknown "-bogus" switch installs nothing. The coreq
            // packages stay unstored in every row.
            Run(args + " -noicon -nolicense -includerebootpackages 3 -noreboot");
            Assert.Equal(expected, string.Join(" ", ids.Select(Stored)));
            // An installer ran for exactly those of the first six ids that have a stored record.
            Assert.Equal(Ids(ids.Take(6).Where(id => Stored(id) != "none").ToArray()), Installed());
        }

        /// <summary>Critical, recommended driver, recommended non-driver, optional driver: a scheduled "-search R" keeps the first two.</summary>
        private string[] ScheduledRepo()
        {
            string driver = "<PackageType type=\"driver\"/>";
            return new[] { Pkg("CRITICAL", "Default"), Pkg("RECOMMENDED", "Default", driver), Pkg("RECOMMENDED", "Default"), Pkg("OPTIONAL", "Default", driver) };
        }

        [Fact]
        public void ScheduledDownloadJobDownloadsTheFilteredUpdatesAndListsThemAsTask()
        {
            string[] ids = ScheduledRepo();
            // Critical and the recommended driver pass "-search R"; the recommended non-driver and
            // the optional driver do not.
            Assert.Equal(Ids(ids[0], ids[1]), Run("-search R -action DOWNLOAD -nolicense -scheduler -schtask"));
            Assert.Equal("DOWNLOADED DOWNLOADED none none", string.Join(" ", ids.Select(Stored)));
            // Installer files land under the AppData updates folder only for the two kept
            // packages.
            Assert.Equal(new[] { true, true, false, false }, ids.Select(id => File.Exists(Path.Combine(EnvironmentManager.GetAppDataFolder(), "updates", id, "install.sh"))));
            XDocument list = XDocument.Load(EnvironmentManager.GetAppDataFolder() + UpdateTaskListDataBase.FileName);
            Assert.Equal(Ids(ids[0], ids[1]), Ids(list.Root.Elements("Update").Where(e => (string)e.Attribute("status") == "Downloaded").Select(e => (string)e.Attribute("id")).ToArray()));
            // A DOWNLOAD action runs no installer.
            Assert.Empty(Installed());
        }

        [Fact]
        public void ScheduledListJobSavesTheSearchAndListsTheFilteredUpdates()
        {
            string[] ids = ScheduledRepo();
            // Without "-scheduler" this job runs in MANUAL mode.
            Assert.Equal(Ids(ids[0], ids[1]), Run("-search R -action LIST -schtask"));
            Dictionary<string, Update> saved = null;
            Dictionary<Update, string> index = null;
            SecondaryDataBase.Instance.GetDataBase(ref saved, ref index);
            // The secondary database keeps all four searched updates, not only the two kept by the
            // filter.
            Assert.Equal(Ids(ids), Ids(saved.Keys.ToArray()));
            // A LIST job leaves no pending task list and stores no DataBase record.
            Assert.Null(UpdateTaskListDataBase.Instance.GetTaskPendingUpdateList());
            Assert.Equal("none none none none", string.Join(" ", ids.Select(Stored)));
        }
    }
}
