using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Nls
{
    /// <summary>
    /// The translated UI strings. Loads <c>strings_&lt;language&gt;.txt</c> of
    /// <see cref="EnvironmentManager.ActiveLanguage"/> from the folder of the Tvsu assembly, with
    /// <c>strings_en.txt</c> behind it for every key the language lacks.
    /// </summary>
    public class NlsResources
    {
        private static readonly object sync = new object();
        private static NlsResources instance;
        private readonly NlsStringTable translatedStrings;

        private NlsResources()
        {
            // CodeBase is the assembly's original place even when the runtime shadow-copies it.
            string folder = Path.GetDirectoryName(new Uri(typeof(NlsResources).Assembly.CodeBase).LocalPath);
            Dictionary<string, string> english = NlsStringTable.Load(Path.Combine(folder, "strings_en.txt"));
            string language = EnvironmentManager.Instance.ActiveLanguage.Trim().ToLowerInvariant();
            Dictionary<string, string> active = language == "en" || language.Length == 0
                ? new Dictionary<string, string>()
                : NlsStringTable.Load(Path.Combine(folder, "strings_" + language + ".txt"));
            translatedStrings = new NlsStringTable(active, english);
        }

        /// <summary>The single instance; loads the tables on first use.</summary>
        public static NlsResources Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new NlsResources();
                    }
                    return instance;
                }
            }
        }

        /// <summary>The string table of the active language.</summary>
        public NlsStringTable TranslatedStrings
        {
            get { return translatedStrings; }
        }
    }

    /// <summary>
    /// A string table by key. A text may hold the marker <c>?????</c>; the arguments of
    /// <see cref="GetString"/> replace the markers in order.
    /// </summary>
    public class NlsStringTable
    {
        /// <summary>The placeholder marker inside the texts.</summary>
        public const string Marker = "?????";

        private readonly Dictionary<string, string> active;
        private readonly Dictionary<string, string> fallback;

        /// <summary>A table that looks a key up in <paramref name="active"/>, then in <paramref name="fallback"/>.</summary>
        public NlsStringTable(Dictionary<string, string> active, Dictionary<string, string> fallback)
        {
            this.active = active;
            this.fallback = fallback;
        }

        /// <summary>The raw text of a key (markers kept).</summary>
        public string this[string key]
        {
            get { return GetString(key); }
        }

        /// <summary>
        /// The text of a key with its markers filled by <paramref name="args"/> in order; surplus
        /// arguments are ignored. Throws KeyNotFoundException for a key neither table holds.
        /// </summary>
        public string GetString(string key, params string[] args)
        {
            string text;
            if (!active.TryGetValue(key, out text) && !fallback.TryGetValue(key, out text))
            {
                throw new KeyNotFoundException("NLS key not found: " + key);
            }
            if (args == null)
            {
                return text;
            }
            StringBuilder result = new StringBuilder();
            int start = 0;
            foreach (string arg in args)
            {
                int at = text.IndexOf(Marker, start, StringComparison.Ordinal);
                if (at < 0)
                {
                    break;
                }
                result.Append(text, start, at - start).Append(arg);
                start = at + Marker.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }

        /// <summary>
        /// Reads a table file: UTF-8 lines <c>KEY=text</c>; blank lines and lines starting with
        /// '#' are skipped; <c>\n</c> in a text stands for a line break. A missing or unreadable
        /// file gives an empty table.
        /// </summary>
        public static Dictionary<string, string> Load(string path)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(path))
                {
                    return table;
                }
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq <= 0)
                    {
                        continue;
                    }
                    table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
                }
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("Cannot read NLS table " + path, e);
            }
            return table;
        }
    }
}
