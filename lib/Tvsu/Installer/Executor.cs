using System;
using System.IO;
using System.Text.RegularExpressions;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Tvsu.Installer
{
    /// <summary>
    /// Runs a utility program described by a script of the form
    /// <c> /execute &lt;exe&gt; /arguments &lt;args&gt; /directory &lt;dir&gt; /type COMMAND</c>:
    /// the program &lt;dir&gt;\&lt;exe&gt; is started in &lt;dir&gt; with &lt;args&gt; as one argument, and
    /// waited for.
    /// </summary>
    public class Executor
    {
        private static readonly Regex ScriptPattern = new Regex(
            @"^\s*/execute\s+(?<exe>.*?)\s+/arguments(?:\s+(?<args>.*?))?\s+/directory\s+(?<dir>.*?)\s+/type\s+\S+\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string script;
        private readonly string program;
        private readonly string arguments;
        private readonly string workingDirectory;

        /// <summary>
        /// Parses the script. A script that does not follow the form throws <see cref="ArgumentException"/>.
        /// </summary>
        public Executor(string script)
        {
            this.script = script;
            Match m = ScriptPattern.Match(script ?? string.Empty);
            if (!m.Success)
            {
                throw new ArgumentException("Invalid executor script: " + script, "script");
            }
            program = m.Groups["exe"].Value.Trim();
            arguments = m.Groups["args"].Value.Trim();
            workingDirectory = m.Groups["dir"].Value.Trim();
        }

        /// <summary>
        /// Starts the program, waits for it and returns its exit code. A program that cannot be
        /// started throws (after being logged).
        /// </summary>
        public int Execute()
        {
            string file = Path.Combine(workingDirectory, program);
            TvsuLogger.Instance.Info("Executor: running " + script);
            try
            {
                int code = Tools.RunAndWait(file, arguments.IndexOf(' ') >= 0 && !arguments.StartsWith("\"") ? "\"" + arguments + "\"" : arguments, workingDirectory);
                TvsuLogger.Instance.Info("Executor: " + program + " exited with code " + code);
                return code;
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Severe("Executor: cannot run " + file, e);
                throw;
            }
        }
    }
}
