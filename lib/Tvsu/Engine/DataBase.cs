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
                records = new List<Update>();
                if (!File.Exists(FilePath))
                {
                    return;
                }
                try
                {
                    using (FileStream fs = File.OpenRead(FilePath))
                    {
                        records = (List<Update>)new BinaryFormatter().Deserialize(fs);
                    }
                }
                catch (Exception e)
                {
                    TvsuLogger.Instance.Severe("Update database unreadable, starting empty: " + FilePath, e);
                }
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
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (FileStream fs = File.Create(FilePath))
            {
                new BinaryFormatter().Serialize(fs, records);
            }
        }
    }
}
