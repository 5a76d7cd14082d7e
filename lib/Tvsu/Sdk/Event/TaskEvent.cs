namespace Tvsu.Sdk.Event
{
    /// <summary>
    /// Snapshot of the running engine task: percentage and the current process detail.
    /// </summary>
    public class TaskEvent
    {
        /// <summary>Makes a snapshot.</summary>
        public TaskEvent(int progress, ProcessEvent processEvent)
        {
            Progress = progress;
            Event = processEvent;
        }

        /// <summary>Percentage done, 0-100.</summary>
        public int Progress { get; private set; }

        /// <summary>The current process group and download counters.</summary>
        public ProcessEvent Event { get; private set; }
    }

    /// <summary>
    /// The process group a task is in ("RecognizerGroup" for a search, "DownloadGroup",
    /// "InstallGroup" for an install) and its download counters.
    /// </summary>
    public class ProcessEvent
    {
        /// <summary>Makes a detail.</summary>
        public ProcessEvent(string groupProcessName, DownloadEvent downloadEvent)
        {
            GroupProcessName = groupProcessName;
            DownloadEvent = downloadEvent;
        }

        /// <summary>Name of the current process group.</summary>
        public string GroupProcessName { get; private set; }

        /// <summary>Download counters; null when nothing is downloading.</summary>
        public DownloadEvent DownloadEvent { get; private set; }
    }

    /// <summary>Byte counters of a running download.</summary>
    public class DownloadEvent
    {
        /// <summary>Makes counters.</summary>
        public DownloadEvent(long bytesDownloaded, long totalBytesToDownload)
        {
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
        }

        /// <summary>Bytes downloaded so far.</summary>
        public long BytesDownloaded { get; private set; }

        /// <summary>Total bytes of the download (never 0 while a download event is reported).</summary>
        public long TotalBytesToDownload { get; private set; }
    }
}
