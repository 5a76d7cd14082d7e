using System;
using Tvt.Util.Log;

namespace Tvsu.Util.Log
{
    /// <summary>
    /// The product log: <c>%ALLUSERSPROFILE%\Evritra\SystemUpdate\tvsu.log</c>, written through a
    /// <see cref="Tvt.Util.Log.Logger"/>. Never throws to its callers.
    /// </summary>
    public class TvsuLogger
    {
        /// <summary>Name of the product log file in the app-data folder.</summary>
        public const string LogFileName = "tvsu.log";

        private static readonly object sync = new object();
        private static TvsuLogger instance;
        private readonly Logger logger;

        private TvsuLogger()
        {
            logger = new Logger(Tvsu.Environment.EnvironmentManager.GetAppDataFolder() + LogFileName);
        }

        /// <summary>The single product logger.</summary>
        public static TvsuLogger Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new TvsuLogger();
                    }
                    return instance;
                }
            }
        }

        /// <summary>The low-level writer behind this logger.</summary>
        public Logger Logger
        {
            get { return logger; }
        }

        /// <summary>Writes a detailed trace record.</summary>
        public void Fine(string message)
        {
            logger.Log(Level.Fine, message);
        }

        /// <summary>Writes an information record.</summary>
        public void Info(string message)
        {
            logger.Log(Level.Info, message);
        }

        /// <summary>Writes an information record with an exception.</summary>
        public void Info(string message, Exception e)
        {
            logger.Log(Level.Info, message, e);
        }

        /// <summary>Writes a warning record.</summary>
        public void Warning(string message)
        {
            logger.Log(Level.Warning, message);
        }

        /// <summary>Writes an error record.</summary>
        public void Severe(string message)
        {
            logger.Log(Level.ERROR, message);
        }

        /// <summary>Writes an error record with an exception.</summary>
        public void Severe(string message, Exception e)
        {
            logger.Log(Level.ERROR, message, e);
        }

        /// <summary>Flushes and closes the log file; later records reopen it.</summary>
        public void Close()
        {
            logger.Close();
        }
    }
}
