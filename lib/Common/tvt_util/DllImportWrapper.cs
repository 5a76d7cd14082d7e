using System;
using System.IO;
using Tvt.Util;

namespace Common.tvt_util
{
    /// <summary>
    /// Hooks for the utility jobs of the native helper library, bound to managed code doing the
    /// same work. A hook may be set to null when the job is not available.
    /// </summary>
    public static class DllImportWrapper
    {
        /// <summary>
        /// Empties the product's temporary install folder (%WINDIR%\tempinst).
        /// </summary>
        public static Action CleanTempFunc = CleanTemp;

        /// <summary>
        /// Ends every process of the given image name (for example "UNCServer.exe").
        /// </summary>
        public static Action<string> KillProcessFunc = KillProcess;

        /// <summary>
        /// The temporary install folder, lower-cased as Startup prepares it.
        /// </summary>
        private static string TempInstFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows).ToLower(), "TempInst"); }
        }

        private static void CleanTemp()
        {
            DirectoryInfo dir = new DirectoryInfo(TempInstFolder);
            if (!dir.Exists)
            {
                return;
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                try
                {
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch (Exception)
                {
                    // A file in use stays; the rest is cleaned.
                }
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                try
                {
                    DiskUtilities.DeleteDirectory(sub.FullName);
                }
                catch (Exception)
                {
                    // A folder in use stays; the rest is cleaned.
                }
            }
        }

        private static void KillProcess(string imageName)
        {
            foreach (System.Diagnostics.Process p in ProcessRunningUtil.GetProcesses(imageName))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception)
                {
                    // Already gone or not ours to end.
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
    }
}
