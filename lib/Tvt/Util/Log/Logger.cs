using System;
using System.IO;
using System.Text;

namespace Tvt.Util.Log
{
    /// <summary>
    /// Appends time-stamped records to one log file. A record that cannot be written is
    /// dropped: logging never throws to its callers.
    /// </summary>
    public class Logger
    {
        private readonly object sync = new object();
        private readonly string filePath;
        private StreamWriter writer;

        /// <summary>
        /// Creates a logger writing to <paramref name="filePath"/>; the file and its folder are
        /// created at the first record.
        /// </summary>
        public Logger(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>Writes one record.</summary>
        public void Log(Level level, string message)
        {
            Log(level, message, null);
        }

        /// <summary>Writes one record followed by the exception and its stack trace.</summary>
        public void Log(Level level, string message, Exception e)
        {
            StringBuilder text = new StringBuilder();
            text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(message);
            if (e != null)
            {
                text.Append(System.Environment.NewLine).Append(e);
            }
            lock (sync)
            {
                try
                {
                    if (writer == null)
                    {
                        string folder = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                        writer = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                    }
                    writer.WriteLine(text.ToString());
                    writer.Flush();
                }
                catch (Exception)
                {
                    CloseWriter();
                }
            }
        }

        /// <summary>
        /// Flushes and closes the file. A later record opens it again.
        /// </summary>
        public void Close()
        {
            lock (sync)
            {
                CloseWriter();
            }
        }

        private void CloseWriter()
        {
            try
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
            }
            catch (Exception)
            {
            }
            writer = null;
        }
    }
}
