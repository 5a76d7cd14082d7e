using System.Collections.Generic;
using System.IO;
using Tvsu.Beans;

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
                DataBase.SaveFile(FilePath, byId);
            }
        }

        /// <summary>Fills both tables from the file; they are left empty when it is missing or unreadable.</summary>
        public void GetDataBase(ref Dictionary<string, Update> byId, ref Dictionary<Update, string> index)
        {
            lock (instance)
            {
                byId = DataBase.LoadFile<Dictionary<string, Update>>(FilePath) ?? new Dictionary<string, Update>();
            }
            index = new Dictionary<Update, string>();
            foreach (KeyValuePair<string, Update> pair in byId)
            {
                index[pair.Value] = pair.Key;
            }
        }
    }
}
