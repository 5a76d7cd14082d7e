using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    /// <summary>
    /// Status of one update in the scheduled job's task list.
    /// </summary>
    public enum UpdateTaskStatus
    {
        /// <summary>Not handled yet: a later PENDINGTASK run resumes it.</summary>
        Pending,
        /// <summary>Downloaded by a download-only job.</summary>
        Downloaded,
        /// <summary>Installed.</summary>
        Installed,
        /// <summary>Cancelled by the user.</summary>
        Canceled,
        /// <summary>Failed, skipped or no longer applicable.</summary>
        Failed
    }

    /// <summary>
    /// Stage of the scheduled job; <see cref="UpdateTaskListDataBase.GetUpdateTaskStage"/> returns these names.
    /// </summary>
    public enum UpdateTaskStage
    {
        /// <summary>No update of the list is pending.</summary>
        Idle,
        /// <summary>The job was checking for updates with nothing pending from an earlier job.</summary>
        Checking,
        /// <summary>The job was searching while updates of an earlier job were still pending.</summary>
        Searching,
        /// <summary>The job was downloading and installing the listed updates.</summary>
        Downloading
    }

    /// <summary>
    /// The persisted state of a scheduled job: <c>&lt;AppData&gt;UpdateTaskList.xml</c> holds
    /// <c>&lt;UpdateTaskList stage=".." created="ticks"&gt;&lt;Update id=".." status=".."/&gt;..&lt;/UpdateTaskList&gt;</c>,
    /// so that <c>/CM PENDINGTASK</c> can resume or clean up after an interruption.
    /// </summary>
    public class UpdateTaskListDataBase
    {
        /// <summary>Name of the task list file in the app-data folder.</summary>
        public const string FileName = "UpdateTaskList.xml";

        private static readonly object sync = new object();
        private static UpdateTaskListDataBase instance;
        private readonly TvsuLogger logger = TvsuLogger.Instance;

        private UpdateTaskListDataBase()
        {
        }

        /// <summary>The single task list store; building it touches no file.</summary>
        public static UpdateTaskListDataBase Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new UpdateTaskListDataBase();
                    }
                    return instance;
                }
            }
        }

        private static string ListPath
        {
            get { return Tvsu.Environment.EnvironmentManager.GetAppDataFolder() + FileName; }
        }

        /// <summary>
        /// Marks the start of a scheduled search: ids still pending from an earlier job are kept
        /// (stage Searching), otherwise a new empty list is made (stage Checking).
        /// </summary>
        public void CreatUpateTaskListBeforeSchedulerSearch()
        {
            lock (sync)
            {
                XDocument doc = Load();
                bool pending = doc != null && PendingIds(doc).Length > 0;
                if (!pending)
                {
                    doc = NewList();
                }
                doc.Root.SetAttributeValue("stage", (pending ? UpdateTaskStage.Searching : UpdateTaskStage.Checking).ToString());
                Save(doc);
            }
        }

        /// <summary>
        /// Replaces the list with the updates about to be downloaded and installed, all pending (stage Downloading).
        /// </summary>
        public void CreateUpdateTaskListBeforeDownloadAndInstall(Update[] updates)
        {
            lock (sync)
            {
                XDocument doc = NewList();
                doc.Root.SetAttributeValue("stage", UpdateTaskStage.Downloading.ToString());
                foreach (Update u in updates ?? new Update[0])
                {
                    doc.Root.Add(new XElement("Update", new XAttribute("id", u.Id), new XAttribute("status", UpdateTaskStatus.Pending.ToString())));
                }
                Save(doc);
            }
        }

        /// <summary>
        /// Sets the status of a listed update; when none is pending any more the stage becomes Idle.
        /// Unknown ids and a missing list are ignored.
        /// </summary>
        public void ChangeUpdateTaskStatus(string id, UpdateTaskStatus status)
        {
            lock (sync)
            {
                XDocument doc = Load();
                XElement entry = doc == null ? null : doc.Root.Elements("Update").FirstOrDefault(e => string.Equals((string)e.Attribute("id"), id, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    return;
                }
                entry.SetAttributeValue("status", status.ToString());
                if (PendingIds(doc).Length == 0)
                {
                    doc.Root.SetAttributeValue("stage", UpdateTaskStage.Idle.ToString());
                }
                Save(doc);
            }
        }

        /// <summary>The stage name of the list (an <see cref="UpdateTaskStage"/> name), Idle when there is no list.</summary>
        public string GetUpdateTaskStage()
        {
            lock (sync)
            {
                XDocument doc = Load();
                return doc == null ? UpdateTaskStage.Idle.ToString() : (string)doc.Root.Attribute("stage") ?? UpdateTaskStage.Idle.ToString();
            }
        }

        /// <summary>The ids still pending, or null when there is no list.</summary>
        public string[] GetTaskPendingUpdateList()
        {
            lock (sync)
            {
                XDocument doc = Load();
                return doc == null ? null : PendingIds(doc);
            }
        }

        /// <summary>
        /// True when the pending ids must be checked against a new search: they predate an
        /// interrupted search (stage Searching) or the list is more than a day old.
        /// </summary>
        public bool NeedToRefreshUpdateList()
        {
            lock (sync)
            {
                XDocument doc = Load();
                if (doc == null)
                {
                    return false;
                }
                long created = (long?)doc.Root.Attribute("created") ?? 0;
                return (string)doc.Root.Attribute("stage") == UpdateTaskStage.Searching.ToString()
                    || DateTime.Now.Ticks - created > TimeSpan.TicksPerDay;
            }
        }

        /// <summary>Deletes the task list file.</summary>
        public void DeleteUpdateTaskList()
        {
            lock (sync)
            {
                try
                {
                    File.Delete(ListPath);
                }
                catch (Exception e)
                {
                    logger.Severe("Could not delete the update task list", e);
                }
            }
        }

        private static XDocument NewList()
        {
            return new XDocument(new XElement("UpdateTaskList", new XAttribute("created", DateTime.Now.Ticks)));
        }

        private static string[] PendingIds(XDocument doc)
        {
            return doc.Root.Elements("Update")
                .Where(e => (string)e.Attribute("status") == UpdateTaskStatus.Pending.ToString())
                .Select(e => (string)e.Attribute("id")).ToArray();
        }

        private XDocument Load()
        {
            try
            {
                return File.Exists(ListPath) ? XDocument.Load(ListPath) : null;
            }
            catch (Exception e)
            {
                logger.Severe("Could not read the update task list", e);
                return null;
            }
        }

        private void Save(XDocument doc)
        {
            try
            {
                Directory.CreateDirectory(Tvsu.Environment.EnvironmentManager.GetAppDataFolder());
                doc.Save(ListPath);
            }
            catch (Exception e)
            {
                logger.Severe("Could not write the update task list", e);
            }
        }
    }
}
