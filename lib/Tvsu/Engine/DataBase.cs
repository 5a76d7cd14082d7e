using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Tvsu.Beans;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    /// <summary>
    /// The persistent per-update store: one record (the Update with its Status and InstallDate)
    /// per update id, saved with BinaryFormatter to &lt;AppData&gt;UpdateDataBase.dat after every
    /// change, so declined, downloaded, paused and installed states survive a restart and the
    /// History screen can list them.
    /// </summary>
    public class DataBase
    {
        private static readonly object sync = new object();
        private static DataBase instance;
        private List<Update> records = new List<Update>();

        private DataBase()
        {
            Reload();
        }

        /// <summary>The single store, loaded from its file on first use.</summary>
        public static DataBase Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new DataBase();
                    }
                    return instance;
                }
            }
        }

        /// <summary>Path of the store file.</summary>
        public static string FilePath
        {
            get { return Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "UpdateDataBase.dat"); }
        }

        /// <summary>Sets the status of the update and stores it as the record of its id.</summary>
        public void ChangeStatus(Update u, UpdateStatus status)
        {
            lock (sync)
            {
                u.Status = status;
                Put(u);
            }
        }

        /// <summary>Stores the update's InstallDate (now when it is 0) as the record of its id.</summary>
        public void ChangeInstallDate(Update u)
        {
            lock (sync)
            {
                if (u.InstallDate == 0)
                {
                    u.InstallDate = DateTime.Now.Ticks;
                }
                Put(u);
            }
        }

        /// <summary>The stored records with the given status (never null).</summary>
        public Update[] GetUpdates(UpdateStatus status)
        {
            lock (sync)
            {
                return records.FindAll(r => r.Status == status).ToArray();
            }
        }

        /// <summary>The stored record of an id, or null.</summary>
        public Update GetUpdate(string id)
        {
            lock (sync)
            {
                return records.Find(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Deletes the record of an id.</summary>
        public void Remove(string id)
        {
            lock (sync)
            {
                if (records.RemoveAll(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    Save();
                }
            }
        }

        /// <summary>Drops the records in memory and reads the file again (empty when it is missing or unreadable).</summary>
        public void Reload()
        {
            lock (sync)
            {
                records = LoadFile<List<Update>>(FilePath) ?? new List<Update>();
            }
        }

        private void Put(Update u)
        {
            int i = records.FindIndex(r => string.Equals(r.Id, u.Id, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                records[i] = u;
            }
            else
            {
                records.Add(u);
            }
            Save();
        }

        private void Save()
        {
            SaveFile(FilePath, records);
        }

        /// <summary>Writes a graph to a file with BinaryFormatter, creating the file's folder.</summary>
        internal static void SaveFile(string path, object graph)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fs = File.Create(path))
            {
                new BinaryFormatter().Serialize(fs, graph);
            }
        }

        /// <summary>Reads a graph written by SaveFile; null when the file is missing or unreadable.</summary>
        internal static T LoadFile<T>(string path) where T : class
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    return (T)new BinaryFormatter().Deserialize(fs);
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Severe("Store unreadable, starting empty: " + path, e);
                return null;
            }
        }
    }
}
