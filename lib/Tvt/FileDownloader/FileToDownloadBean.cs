using System;

namespace Tvt.FileDownloader
{
    /// <summary>
    /// One file of a package to fetch from its repository into the update's download folder.
    /// </summary>
    [Serializable]
    public class FileToDownloadBean
    {
        /// <summary>Size in bytes given by the descriptor.</summary>
        public long Size { get; set; }

        /// <summary>Full path of the file in the repository (local or UNC path).</summary>
        public string ServerPath { get; set; }

        /// <summary>Full path the file is downloaded to (under Update.LocalPath).</summary>
        public string LocalPath { get; set; }
    }
}
