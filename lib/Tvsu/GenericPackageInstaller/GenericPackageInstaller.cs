using System.ComponentModel;
using System.IO;
using Tvsu.Beans;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Tvsu.GenericPackageInstaller
{
    /// <summary>
    /// Runs a package command line (install or manual install): the first token (quoted or up to
    /// the first blank) is the program, found in the working folder first, the rest its arguments.
    /// The install engine and the Results screen's manual install both run packages through it.
    /// </summary>
    public class GenericPackageInstaller
    {
        private readonly string command;
        private readonly string workingDirectory;

        /// <summary>
        /// Makes an installer for <paramref name="command"/> run in <paramref name="workingDirectory"/>
        /// (null: the process's current folder when InstallUpdate runs).
        /// </summary>
        public GenericPackageInstaller(string command, string workingDirectory)
        {
            this.command = command;
            this.workingDirectory = workingDirectory;
        }

        /// <summary>
        /// Runs the command, waits for it and puts its exit code into <paramref name="exitCode"/>.
        /// Throws FileNotFoundException when there is no command or its program does not exist.
        /// </summary>
        public void InstallUpdate(ref int exitCode)
        {
            string line = (command ?? string.Empty).Trim();
            string folder = NativePath(workingDirectory ?? System.Environment.CurrentDirectory);
            int split = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            if (split <= 0)
            {
                split = line.Length;
            }
            string program = NativePath(line.Substring(0, split).Trim('"'));
            if (program.Length == 0)
            {
                throw new FileNotFoundException("The package has no install command");
            }
            string local = Path.Combine(folder, program);
            TvsuLogger.Instance.Info("Running \"" + line + "\" in " + folder);
            try
            {
                exitCode = Tools.RunAndWait(File.Exists(local) ? local : program, line.Substring(split).Trim(), folder);
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 2 || e.NativeErrorCode == 3)
            {
                throw new FileNotFoundException("Install program not found: " + program, program, e);
            }
            TvsuLogger.Instance.Info("\"" + line + "\" exited with code " + exitCode);
        }

        /// <summary>The path with the platform's folder separator (the descriptors write backslashes).</summary>
        private static string NativePath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Makes the installers of updates.
    /// </summary>
    public static class GenericPackageInstallerFactory
    {
        /// <summary>
        /// The installer of the update's manual-install command (Package.ManualInstall), run in the
        /// current folder (the Results screen sets it to the update's ServerURL or LocalPath).
        /// </summary>
        public static GenericPackageInstaller GetManualInstaller(Update update)
        {
            return new GenericPackageInstaller(update.Package.ManualInstall, null);
        }
    }
}
