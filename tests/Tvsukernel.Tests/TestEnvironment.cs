using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tvsukernel.Tests
{
    /// <summary>
    /// Points ALLUSERSPROFILE at a temporary folder of this test run, so the app-data
    /// folder of the product lies there, and makes scratch folders for the tests.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly string root = CreateRoot();

        /// <summary>The temporary folder ALLUSERSPROFILE points at.</summary>
        public static string Root
        {
            get { return root; }
        }

        /// <summary>A new empty folder under the test run's temporary folder.</summary>
        public static string NewFolder(string name)
        {
            string path = Path.Combine(root, name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        private static string CreateRoot()
        {
            string path = Path.Combine(Path.GetTempPath(), "tvsutests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", path);
            return path;
        }
    }
}
