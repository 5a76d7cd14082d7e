/*
 * Checks how the product's settings move between the HKLM registry keys, the app-data folder, a
 * translated string table, the subscription file and the metrics log. Most tests change
 * machine-wide state, either registry values or the ALLUSERSPROFILE variable that TestEnvironment
 * sets to a temporary folder, and then read it back through the product classes. Each test deletes
 * the values it depends on before it starts, so it does not rely on what earlier tests left
 * behind.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Tvsu;
using Tvsu.Environment;
using Tvsu.Nls;
using Tvsu.Util;
using Xunit;

namespace Tvsukernel.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// This is the folder ALLUSERSPROFILE points at; the app-data test puts the variable back
        /// to it afterwards.
        /// </summary>
        private readonly string root = TestEnvironment.Root;

        /// <summary>
        /// Passing false makes a missing value a no-op, and a missing key is skipped, so resetting
        /// state never fails on a clean machine.
        /// </summary>
        private static void DeleteValue(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (k != null)
                {
                    k.DeleteValue(name, false);
                }
            }
        }

        /// <summary>
        /// Gives null when either the key or the value is absent.
        /// </summary>
        private static object RegistryValue(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            {
                return k == null ? null : k.GetValue(name);
            }
        }

        [Fact]
        public void SchedulerSettingsShareTheRegistryValuesStartupWrites()
        {
            EnvironmentManager env = EnvironmentManager.Instance;
            // Each setter writes straight to the registry under SchedulerKey, as the next asserts
            // read back.
            env.SchedulerFrecuency = "MONTHLY";
            env.SchedulerRunAt = "14:07:33";
            Assert.Equal("MONTHLY", RegistryValue(EnvironmentManager.SchedulerKey, "Frequency"));
            Assert.Equal("14:07:33", RegistryValue(EnvironmentManager.SchedulerKey, "RunAt"));

            // The getters must read the registry on every call, since values written outside the
            // manager show up at once.
            Registry.LocalMachine.CreateSubKey(EnvironmentManager.SchedulerKey).SetValue("Frequency", "WEEKLY");
            Registry.LocalMachine.CreateSubKey(EnvironmentManager.SchedulerKey).SetValue("SchedulerLock", "LOCK");
            Assert.Equal("WEEKLY", env.SchedulerFrecuency);
            Assert.Equal("LOCK", env.SchedulerLock);
        }

        [Fact]
        public void MissingValuesGiveTheDefaultsCallersExpect()
        {
            // These deletions force every getter below onto its default.
            DeleteValue(EnvironmentManager.SchedulerKey, "SchedulerLock");
            DeleteValue(EnvironmentManager.GeneralKey, "DeclinedOffer");
            DeleteValue(EnvironmentManager.GeneralKey, "NotifyInterval");
            DeleteValue(EnvironmentManager.GeneralKey, "NumberOfCriticalPending");
            DeleteValue(EnvironmentManager.PolicyKey, "MetricsEnabled");
            EnvironmentManager env = EnvironmentManager.Instance;
            Assert.Equal("SHOW", env.SchedulerLock);
            Assert.Equal("", env.DeclinedOffer);
            Assert.Equal("300", env.NotifyInterval);
            Assert.Equal(0, env.NumberOfCriticalPending);
            // Null means no policy value exists, while a present "no" gives false. The value is
            // deleted afterwards so later tests see no policy.
            Assert.Null(EnvironmentManager.IsMetricsEnabledByPolicy());

            Registry.LocalMachine.CreateSubKey(EnvironmentManager.PolicyKey).SetValue("MetricsEnabled", "no");
            Assert.False(EnvironmentManager.IsMetricsEnabledByPolicy());
            DeleteValue(EnvironmentManager.PolicyKey, "MetricsEnabled");
        }

        [Fact]
        public void AppDataFolderFollowsAllUsersProfileAtEachCall()
        {
            string other = TestEnvironment.NewFolder("profile");
            System.Environment.SetEnvironmentVariable("ALLUSERSPROFILE", other);
            try
            {
                // The folder is computed from the variable at each call and is not cached.
                Assert.Equal(other + @"\Evritra\SystemUpdate\", EnvironmentManager.GetAppDataFolder());
            }
            finally
            {
                // This is restored in finally so the next assert and later tests still see the
                // run's root.
                System.Environment.SetEnvironmentVariable("ALLUSERSPROFILE", root);
            }
            Assert.Equal(root + @"\Evritra\SystemUpdate\", EnvironmentManager.GetAppDataFolder());
        }

        [Fact]
        public void StringTableFillsMarkersInOrderAndFallsBackToEnglish()
        {
            string file = Path.Combine(TestEnvironment.NewFolder("nls"), "strings_xx.txt");
            // The file holds a literal backslash-n, which the table turns into a real newline; the
            // comment line is skipped.
            File.WriteAllText(file, "# comment\nA=????? of ?????\nB=line\\nnext\n");
            NlsStringTable table = new NlsStringTable(NlsStringTable.Load(file),
                new Dictionary<string, string> { { "A", "english" }, { "C", "only english" } });

            // Markers are filled left to right and the surplus third argument is ignored, while
            // the indexer returns the text unfilled.
            Assert.Equal("1 of 2", table.GetString("A", "1", "2", "surplus"));
            Assert.Equal("????? of ?????", table["A"]);
            Assert.Equal("line\nnext", table.GetString("B"));
            // C is missing from the file, so the English dictionary supplies it; D is in neither,
            // so it throws.
            Assert.Equal("only english", table["C"]);
            Assert.Throws<KeyNotFoundException>(() => table["D"]);

            NlsStringTable shipped = NlsResources.Instance.TranslatedStrings;
            Assert.Equal("OK", shipped["OK_TEXT"]);
            Assert.Equal(2, shipped["VISIT_EVRITRA_SUPPORT_FOR_MORE"].Split(new[] { "?????" }, System.StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void SubscriptionFileGivesEmptyForMissingSettings()
        {
            string path = EnvironmentManager.GetAppDataFolder() + SubscriptionFile.FileName;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is removed so InitSettings reports false and GetSetting gives "" instead of
            // throwing.
            File.Delete(path);
            Assert.False(SubscriptionFile.InitSettings());
            Assert.Equal("", SubscriptionFile.GetSetting("SchedulerFrequency"));

            // Values are taken whole after the first equals sign, including spaces and dashes.
            File.WriteAllText(path, "SchedulerFrequency=WEEKLY\nSchedulerNotifyOptions=DOWNLOADANDINSTALL -INCLUDEREBOOT\n");
            Assert.True(SubscriptionFile.InitSettings());
            Assert.Equal("WEEKLY", SubscriptionFile.GetSetting("SchedulerFrequency"));
            Assert.Equal("DOWNLOADANDINSTALL -INCLUDEREBOOT", SubscriptionFile.GetSetting("SchedulerNotifyOptions"));
            Assert.Equal("", SubscriptionFile.GetSetting("SchedulerSearchMode"));
        }

        [Fact]
        public void MetricsAreWrittenOnlyWhileEnabled()
        {
            string file = EnvironmentManager.GetAppDataFolder() + @"QualityStats\" + MetricCollection.FileName;
            // Clears any policy value left by another test.
            DeleteValue(EnvironmentManager.PolicyKey, "MetricsEnabled");
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            EnvironmentManager.Instance.MetricsEnabled = "NO";
            MetricCollection.AppOpened("manual");
            Assert.False(File.Exists(file));

            EnvironmentManager.Instance.MetricsEnabled = "YES";
            MetricCollection.AppOpened("auto");
            string[] lines = File.ReadAllLines(file);
            Assert.Single(lines);
            // Single proves the earlier call made while set to NO wrote nothing. Fields are
            // tab-separated, with the event name followed by key=value data.
            Assert.Contains("\tAppOpened\tlaunchmode=auto", lines[0]);
        }
    }
}
