using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Tvsu.Beans;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    /// <summary>
    /// Snapshot of the updates a scheduled search found, keyed by id, saved with BinaryFormatter
    /// to &lt;AppData&gt;SecondaryDataBase.dat so PENDINGTASK can rebuild them after a restart.
    /// </summary>
    public class SecondaryDataBase
    {
        private static readonly SecondaryDataBase instance = new SecondaryDataBase();

        private SecondaryDataBase()
        {
        }

        /// <summary>The single instance.</summary>
        public static SecondaryDataBase Instance
        {
            get { return instance; }
        }

        private static string FilePath
        {
            get { return Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "SecondaryDataBase.dat"); }
        }

        /// <summary>Saves the updates by id (the index is rebuilt from them on load).</summary>
        public void SaveDatabase(Dictionary<string, Update> byId, Dictionary<Update, string> index)
        {
            lock (instance)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (FileStream fs = File.Create(FilePath))
                {
                    new BinaryFormatter().Serialize(fs, byId);
                }
            }
        }

        /// <summary>Fills both tables from the file; they are left empty when it is missing or unreadable.</summary>
        public void GetDataBase(ref Dictionary<string, Update> byId, ref Dictionary<Update, string> index)
        {
            byId = new Dictionary<string, Update>();
            index = new Dictionary<Update, string>();
            lock (instance)
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                try
                {
                    using (FileStream fs = File.OpenRead(FilePath))
                    {
                        byId = (Dictionary<string, Update>)new BinaryFormatter().Deserialize(fs);
                    }
                }
                catch (Exception e)
                {
                    TvsuLogger.Instance.Severe("Secondary database unreadable: " + FilePath, e);
                    return;
                }
            }
            foreach (KeyValuePair<string, Update> pair in byId)
            {
                index[pair.Value] = pair.Key;
            }
        }
    }
}
