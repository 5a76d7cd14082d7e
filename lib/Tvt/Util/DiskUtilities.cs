using System.IO;

namespace Tvt.Util
{
    /// <summary>
    /// File-system helpers.
    /// </summary>
    public static class DiskUtilities
    {
        /// <summary>
        /// Deletes a folder with everything in it, clearing read-only attributes on the way.
        /// A missing folder is nothing to do; any other failure throws.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                return;
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                DeleteDirectory(sub.FullName);
            }
            dir.Attributes = FileAttributes.Directory;
            dir.Delete(false);
        }
    }
}
