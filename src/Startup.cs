/*
 * Starts the application, decides whether this process may run at all, and prepares registry
 * values, folders and schedule settings. It then hands off to a GUI, command-line,
 * reboot-continuation, search or history mode chosen from the first argument. Main runs these
 * steps in a fixed order inside one try whose catch swallows every exception, and its finally
 * block releases the singleton, closes the splash, removes the UNC temp folder and, unless
 * bKillUNCServer was cleared, kills the UNC server process. The registry value LastLaunchedArgs is
 * shared between processes: SetLastLaunchArgs writes it on dispatched launches, and a later second
 * instance reads it through LAUNCH_ARGS to pick its dialog. Schedule values come from the
 * subscription file or from random defaults, go to susetsched.exe, and are then written back into
 * the registry and EnvironmentManager.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using Tvsu;
using Tvsu.Environment;
using Tvsu.Installer;
using Tvsu.Sdk;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsukernel.Dialogs;
using Tvsukernel.Logic;
using Tvt;
using Tvt.ConnectionSettings;
using Tvt.Util;
using Common.tvt_util;

namespace Tvsukernel
{
    public class Startup
    {
        #region const fields

        /// <summary>
        /// HKLM path read for InstallationDir and LastLaunchedArgs, holding the IsUTSProcess value
        /// that ClearReg removes, and the prefix that REGISTRY_TVSU_RUNTIME is appended to for
        /// InvokeStyle.
        /// </summary>
        private const string REGISTRY_TVSU_ROOT_ENTRY = @"Software\Evritra\System Update";
        private const string REGISTRY_INSTALL_DIRECTORY_ENTRY = @"InstallationDir";

        /// <summary>
        /// Task names are compared against the first argument after every '/' and '-' is removed.
        /// TVT, SCHEDULER, CONTINUEINSTALL, BeginSearch and ShowHistory compare case-sensitively,
        /// PACKAGE is compared after upper-casing, and CM goes through StringUtilities.Compare.
        /// </summary>
        private const string TVT = "TVT";
        private const string SCHEDULER = "SCHEDULER";
        private const string GUI = "GUI";
        private const string MESSAGE = "MESSAGE";
        private const string COMMANDLINE = "CM";
        private const string CONTINUE_INSTALLING = "CONTINUEINSTALL";
        private const string BEGIN_SEARCH = "BeginSearch";
        private const string SHOWHISTORY = "ShowHistory";
        private const string PACKAGE = "PACKAGE";

        private const string FIREWALL_REGISTRY_STANDARD = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List";
        private const string FIREWALL_REGISTRY_DOMAIN = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";
        private const string APPNAME = "Tvsu";
        private const string LAST_LAUNCH_ARGS = "LastLaunchedArgs";
        private const string REGISTRY_TVSU_RUNTIME = @"\Preferences\UCSettings\RunTime";
        private const string INVOKE_STYLE = "InvokeStyle";
        /// <summary>
        /// Process name passed to DllImportWrapper.KillProcessFunc, both after a UTS launch and in
        /// Main's finally block.
        /// </summary>
        private const string UNC_SERVER_NAME = "UNCServer.exe";
        /// <summary>
        /// Fixed session folder that Main's finally block deletes whenever it exists.
        /// </summary>
        private const string UNC_TEMP_PATH = @"C:\TvsuSession";

        #endregion

        #region readonly fields

        private static readonly string INSTALL_DIRECTORY = GetInstallDirectory;

        /// <summary>
        /// Working folder for the UTS executable under the application data folder. LaunchUTS moves
        /// uts.exe out of it into its temp subfolder before running it, or deletes the folder when
        /// uts.exe is absent.
        /// </summary>
        private static readonly string UTS_FILE_DIRECTORY = Path.Combine(EnvironmentManager.GetAppDataFolder(),
            @"sessionSE\newclient");

        private static readonly string UTS_FILE = UTS_FILE_DIRECTORY + @"\uts.exe";
        private static readonly string UTS_CONFIG_FILE = UTS_FILE_DIRECTORY + @"\uts.exe.config";
        private static readonly string UTS_TEMP_DIRECTORY = Directory.GetParent(UTS_FILE).FullName + @"\temp";
        private static readonly string UTS_TEMP_FILE = UTS_TEMP_DIRECTORY + @"\uts.exe";
        private static readonly string UTS_CONFIG_TEMP_FILE = UTS_TEMP_DIRECTORY + @"\uts.exe.config";

        /// <summary>
        /// Folder under the all-users profile that LaunchUTS deletes once the EULA gate passes,
        /// before any UTS launch.
        /// </summary>
        private static readonly string UTS_EXECUTE_DIRECTORY =
            Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\TVSUUTS");

        /// <summary>
        /// Read once from LastLaunchedArgs when the static fields initialize, and never null
        /// because GetLastLaunchArgs falls back to an empty string. It is only consumed by
        /// ShowSingletonMessage, on a path where this process writes nothing to that value, so
        /// there it holds the arguments recorded by another launch.
        /// </summary>
        private static readonly string LAUNCH_ARGS = GetLastLaunchArgs;

        #endregion

        /// <summary>
        /// Holds the CommandLineParameters object that LaunchCommandLine creates and starts.
        /// </summary>
        private CommandLineParameters cmdLine;

        private static App app = null;

        /// <summary>
        /// Gets or sets the app.
        /// </summary>
        /// <value>The app.</value>
        public static App MyApp
        {
            get { return (app); }
            set { app = value; }
        }

        /// <summary>
        /// Cleared on the paths where another instance or the tray is already running, so Main's
        /// finally block does not kill the UNC server process in those cases.
        /// </summary>
        private static bool bKillUNCServer = true;

        /// <summary>
        // Gets or sets a value indicating whether [b kill UNC server].
        /// </summary>
        /// <value><c>true</c> if [b kill UNC server]; otherwise, <c>false</c>.</value>
        public static bool BKillUNCServer
        {
            get { return bKillUNCServer; }
            set { bKillUNCServer = value; }
        }

        /// <summary>
        /// Both imports are resolved only from System32, per the search-path attribute;
        /// SendMessageToTray uses them to reach the tray's hidden window.
        /// </summary>
        [DllImport("User32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Defines the entry point of the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            catch
            {
            }

            // Every exception in startup ends here silently, and the finally block runs on all
            // exits, including each early return below.
            try
            {
                //let the 'Tvsu_tray' mutex show that tray is running before tray draws his ICON
                //as TVSU is starting now later

                bool trayMutex = false;
                // Opening the named mutex succeeds only when another process has created
                // 'Tvsu_tray'; a missing mutex throws and leaves trayMutex false.
                try
                {
                    System.Threading.Mutex.OpenExisting("Tvsu_tray");
                    trayMutex = true;
                }
                catch (Exception) { /*tray not running*/ }

                // With the tray present, this process only forwards a click to it and returns. The
                // return still runs the finally block, and clearing bKillUNCServer first keeps
                // that block from killing the UNC server.
                if (trayMutex)
                {
                    bKillUNCServer = false;
                    SendMessageToTray();
                    return;
                }
                //CR68593 -- change the process name to Tvsukernel.exe.
                try
                {
                    // The list includes this process, so more than one entry means another
                    // Tvsukernel is alive.
                    Process[] processes = System.Diagnostics.Process.GetProcessesByName("Tvsukernel");

                    if (processes != null && processes.Length > 1)
                    {
                        TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Tvsukernel already running, wait for 5 sec!");

                        //      Two instances of Tvsukernel are running, arguments below means one for running when pops up, replaced by Copyrightlauncher.exe
                        //      "/CM TVT /REBOOTREQUIRED" and one for currently installing. Considering that, I leave message after whole installation.
                        //      To cleanup the two instances, I call Thread.Sleep(5000) to make sure one of them leaves context without popping up balloon.
                        Thread.Sleep(5000);

                        // The list is read again after the wait because one of the processes may
                        // have ended meanwhile.
                        processes = System.Diagnostics.Process.GetProcessesByName("Tvsukernel");

                        // Exits only when a second process is still alive after the wait and the
                        // call is a command-line one with at least two arguments whose first
                        // contains /CM. For example, {"/CM","TVT"} exits here, while a launch with
                        // no arguments goes on to the singleton check.
                        if ((processes != null && processes.Length > 1) && (args != null && args.Length > 1 && args[0].Contains("/CM")))
                        {
                            TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Tvsukernel are still running after wait for 5 sec, will exit silently.");

                            return;
                        }
                    }
                }
                catch (Exception) { /* acceptable exception, including mutex lock over 5s*/ }

                // AmIFirst decides ownership by APPNAME. A later instance shows a dialog chosen
                // from its own first argument and the recorded LastLaunchedArgs, then returns
                // without killing the UNC server.
                if (!Singleton.AmIFirst(APPNAME))
                {
                    bKillUNCServer = false;
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "AmIFirst:ShowSingletonMessage");
                    ShowSingletonMessage(args);
                    return;
                }
                try
                {
                    RichTextBox test = new RichTextBox();
                }
                catch (Exception) { }

                // Removes the ContinueAfterReboot and TVSUAfterExternalReboot values from the HKLM
                // Run key when present. Neither method catches its own exceptions, so a registry
                // failure here lands in Main's catch and skips the rest of startup.
                ClearContinueAfterReboot();

                // CR69095 LXDRM00175
                ClearTVSUAfterExternalReboot();

                try
                {
                    // CleanTempFunc is an optional delegate; it runs only when set, and any
                    // failure inside it is ignored.
                    if (DllImportWrapper.CleanTempFunc != null)
                        DllImportWrapper.CleanTempFunc();
                }
                catch { }

                ClearReg();

                // Each of the three permission steps rethrows after showing an error dialog, which
                // ends startup through Main's catch. A plain false result only logs a warning, and
                // startup continues.
                CheckFolderExist();

                CheckQualityStatsFolderExist();

                //CR69031, not all OS support "C:\Windows\Temp", So use alternative folder: C:\Windows\TempInst
                CheckTmpFolderExist();

                // Runs before CheckFirstRun and LaunchApplication, so a pending uts.exe is moved
                // and executed before any mode starts.
                LaunchUTS();

                CheckFirstRun();

                MetricCollection.SelfUpdate();//AccessQA

                // Mode dispatch happens only after every preparation step above has completed
                // without throwing.
                new Startup().LaunchApplication(args);

                UNCAccessWithCredentials.Disconnect();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every exit path, including the early returns for the tray and
                // second-instance cases.
                Singleton.Dispose();
                // CR69121 - TVSU cannot kill the pop-up alert when reboot notify command
                Tools.KillSplash();

                if (Directory.Exists(UNC_TEMP_PATH))
                    DiskUtilities.DeleteDirectory(UNC_TEMP_PATH);

                // Skipped when bKillUNCServer was cleared for another running instance, and when
                // no KillProcessFunc delegate is set.
                if (bKillUNCServer && DllImportWrapper.KillProcessFunc != null) DllImportWrapper.KillProcessFunc(UNC_SERVER_NAME);

                //Export update history to SCCM WMI
                //Write log and collect metric in ExportToWmi function
                if (EnvironmentManager.ExportToWmi)
                {
                    new UpdateHistoryManager().ExportUpdateHistoryToWmi();
                }
            }
        }

        /// <summary>
        /// Grants folder permissions on &lt;Windows folder, lower-cased&gt;\TempInst through
        /// DirPrivilege. resultCode starts at int.MinValue, so a warning that logs that value means
        /// the call reported failure without setting a code.
        /// </summary>
        private static void CheckTmpFolderExist()
        {
            string tmpPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower(), "TempInst");
            int resultCode = int.MinValue;
            try
            {
                bool result = DirPrivilege.SetDirectoryPrivilege(tmpPath, ref resultCode);
                if (false == result)
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Set folder " + tmpPath + " permission failed, error code:"
                            + resultCode);
            }
            catch (Exception ex)
            {
                // A thrown exception records a metric, shows the path in an error dialog, and is
                // rethrown into Main's catch, which skips the remaining startup steps.
                MetricCollection.Exception("Failed to set TMP folder permission");
                Messages.ShowStaticMessage(string.Format(permissionExceptionMessage, tmpPath), "Evritra System Update",
                    Dialogs.Messages.MessageType.ERROR, false);
                throw ex;
            }
        }

        // CR69031 - unHidden registry values.
        private static void ClearReg()
        {
            try
            {
                // OpenSubKey returns null when the key is missing, and DeleteValue throws when the
                // value is missing. Both cases land in the empty catch, so the call does nothing
                // then.
                Registry.LocalMachine.OpenSubKey(REGISTRY_TVSU_ROOT_ENTRY, true).DeleteValue("IsUTSProcess");
            }
            catch { } // do noting.
        }
        /// <summary>
        /// Checks if TVSU was invoked directly by the user - BAT230 <br />
        /// TVSU was NOT invoked directly by the user if its parent process is restart manager ('rstrui.exe') in Restore mode<br />
        /// In Restore mode, only "rstrui.exe" is there and no explorer.exe
        /// </summary>
        private static bool InvokedDirectly()
        {
            try
            {
                Process parentProcess = Process.GetProcessById(GetParentProcessID());
                if (parentProcess != null)
                {
                    string processPath = parentProcess.MainModule.FileName;
                    if (Path.GetFileName(processPath).ToLower() == "explorer.exe")
                        return (true);
                }
            }
            catch (Exception) { } //noting to do

            return (false);
        }
        //BAT 230 - Parent Process ID get
        private static int GetParentProcessID()
        {
            int current = Process.GetCurrentProcess().Id;
            int result = 0;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * from win32_process where handle=" + current);
                if (searcher != null)
                {
                    ManagementObjectCollection processObjects = searcher.Get();
                    if (processObjects != null)
                    {
                        foreach (ManagementObject processObject in processObjects)
                        {
                            if (processObject["ParentProcessId"] != null)
                            {
                                int.TryParse(processObject["ParentProcessId"].ToString(), out result);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return result;
        }

        private static Boolean IsTvsuKernelRunning()
        {
            Process[] processes = System.Diagnostics.Process.GetProcessesByName("Tvsukernel");

            if (processes != null && processes.Length > 1)
            {
                return true;
            }else
            {
                return false;
            }
        }
        
        private static void ClearContinueAfterReboot()
        {
            if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false) != null)
            {
                if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false).GetValue("ContinueAfterReboot") != null)
                {
                    RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "ContinueAfterReboot", false);
                }
            }
        }

        // CR69095 LXDRM00175
        private static void ClearTVSUAfterExternalReboot()
        {
            if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false) != null)
            {
                if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false).GetValue("TVSUAfterExternalReboot") != null)
                {
                    RegistryUtilities.DeleteRegName(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "TVSUAfterExternalReboot", false);
                }
            }
        }

        private static bool IsUTSProcess()
        {
            string tempPath = Path.Combine(EnvironmentManager.GetAppDataFolder(), "sessionSE\\NEWCLIENT\\temp\\uts.exe");
            string path = Path.Combine(EnvironmentManager.GetAppDataFolder(), "sessionSE\\NEWCLIENT\\uts.exe");
            if (File.Exists(tempPath) || File.Exists(path))
            {
                return true;
            }

            return false;
        }

        private static void SendMessageToTray()
        {
            // The tray is located by its hidden window title, and nothing is sent when FindWindow
            // returns zero. Each message is WM_USER with wParam 1, then 2, and lParam
            // WM_LBUTTONUP, following the notify-icon callback layout in which lParam holds the
            // mouse event.
            IntPtr WM_LBUTTONUP = new System.IntPtr(0x0202); //WM_LBUTTONUP
            IntPtr firstWParam = new System.IntPtr(0x1);
            IntPtr secondWParam = new System.IntPtr(0x2);
            string lpWindowName = "Hidden NotifyIconTarget Window";
            IntPtr trayWindow = FindWindow(null, lpWindowName);
            if (!trayWindow.Equals(System.IntPtr.Zero))
            {
                SendMessage(trayWindow, 0x400, firstWParam, WM_LBUTTONUP); //0x0400 WM_USER
                SendMessage(trayWindow, 0x400, secondWParam, WM_LBUTTONUP); //0x0400 WM_USER
            }
        }

        /// <summary>
        /// Same permission step as CheckTmpFolderExist, applied to sessionSE under the all-users
        /// profile folder.
        /// </summary>
        private static void CheckFolderExist()
        {
            var path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\SystemUpdate\sessionSE");
            int resultCode = int.MinValue;
            try
            {

                bool result = DirPrivilege.SetDirectoryPrivilege(path, ref resultCode);
                if (false == result)
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Set folder " + path + " permission failed, error code:"
                             + resultCode);
            }
            catch (Exception ex)
            {
                MetricCollection.Exception("Failed to set sessionSE folder permission");
                Messages.ShowStaticMessage(string.Format(permissionExceptionMessage, path), "Evritra System Update",
                    Dialogs.Messages.MessageType.ERROR, false);
                throw ex;
            }
        }

        /// <summary>
        /// Same permission step again, applied to QualityStats under the all-users profile folder.
        /// </summary>
        private static void CheckQualityStatsFolderExist()
        {
            var path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\SystemUpdate\QualityStats");
            int resultCode = int.MinValue;
            try
            {

                bool result = DirPrivilege.SetDirectoryPrivilege(path, ref resultCode);
                if (false == result)
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Set folder " + path + " permission failed, error code:"
                             + resultCode);
            }
            catch (Exception ex)
            {
                MetricCollection.Exception("Failed to set QualityStats folder permission");
                Messages.ShowStaticMessage(string.Format(permissionExceptionMessage, path), "Evritra System Update",
                    Dialogs.Messages.MessageType.ERROR, false);
                throw ex;
            }
        }

        // CR69031
        private const string permissionExceptionMessage = "The folder \"{0}\" is locked by another process and cannot be modified.\u00A0" +
            "Please delete the folder manually or restart your computer. Then, launch System Update again.";

        /// <summary>
        /// Picks the dialog for a second instance from its first argument, and for TVT also from
        /// the arguments the running instance recorded.
        /// </summary>
        private static void ShowSingletonMessage(string[] args)
        {
            string parameter = "";
            if (args != null && args.Length > 0)
            {
                // Every '/' and '-' is removed, so '/TVT' and '-TVT' both become 'TVT'; with no
                // arguments the parameter stays empty.
                parameter = args[0].Replace("/", "");
                parameter = parameter.Replace("-", "");
            }

            if (TVT == parameter)
            {
                GUIManager.InitializeGUI();

                string runningMode = "";
                if (LAUNCH_ARGS.Length > 0)
                {
                    // Like the task name, the recorded string loses every '/' and '-'. For
                    // example, '/CM -search A -scheduler' becomes 'CM search A scheduler', whose
                    // upper-case form contains SCHEDULER.
                    runningMode = LAUNCH_ARGS.Trim().Replace("/", "");
                    runningMode = runningMode.Replace("-", "");
                }

                // An empty record, which SetLastLaunchArgs writes for a bare GUI launch, or an
                // exact 'BeginSearch' gives the close message. A record containing SCHEDULER in
                // any case gives the scheduler message, and anything else gives the generic
                // already-running error.
                if (runningMode == "" || runningMode == BEGIN_SEARCH)
                {
                    Messages.ShowStaticMessage(ResourceManager.GetString("AU_SU_CLOSE_MESSAGE"),
                        ResourceManager.ActiveUpdateName, Dialogs.Messages.MessageType.INFORMATION, false);
                }
                else if (runningMode.ToUpper().IndexOf(SCHEDULER) >= 0)
                {
                    Messages.ShowStaticMessage(ResourceManager.GetString("AU_SCHEDULER_IS_RUNNING_MESSAGE"),
                        ResourceManager.ActiveUpdateName, Dialogs.Messages.MessageType.INFORMATION, false);
                }
                else
                {
                    Messages.ShowStaticMessage(ResourceManager.GetString("MSG_PREVIOUS_INSTANCE_RUNNING"),
                        ResourceManager.ProductName, Dialogs.Messages.MessageType.ERROR, false);
                }
            }
            else if (!(StringUtilities.Compare(parameter, COMMANDLINE, true)))
            {
                // Any other first argument except CM gets the generic already-running error; a CM
                // launch returns with no dialog.
                GUIManager.InitializeGUI();
                Messages.ShowStaticMessage(ResourceManager.GetString("MSG_PREVIOUS_INSTANCE_RUNNING"),
                    ResourceManager.ProductName, Dialogs.Messages.MessageType.ERROR, false);
            }
        }

        /// <summary>
        /// Records the arguments as one space-separated string in LastLaunchedArgs, then replaces
        /// the caller's array through ref.
        /// </summary>
        private void SetLastLaunchArgs(ref string[] arguments)
        {
            string arrayPrint = "";
            if ((arguments != null) && (arguments.Length > 0))
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    arrayPrint = arrayPrint + arguments[i] + " ";
                }

                // The check runs on the joined, lower-cased string, so any argument containing
                // 'install' in any case turns off BOfferEnabled, e.g. {"/CM","-INSTALL"}.
                if (arrayPrint.ToLower().Contains("install"))
                {
                    EnvironmentManager.BOfferEnabled = false;
                }
            }

            // Written even for a null or empty array, which stores an empty string;
            // ShowSingletonMessage later treats that value like a BeginSearch launch.
            Tvt.Util.RegistryUtilities.WriteRegistryValue(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY,
                REGISTRY_TVSU_ROOT_ENTRY,
                LAST_LAUNCH_ARGS,
                arrayPrint.Trim());


            int index = 0;
            if ((arguments != null) && (arguments.Length > 0))
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    // Only an exact, case-sensitive '/extra1' counts; index stays 0 both when it
                    // is missing and when it is the first argument.
                    if (arguments[i] == "/extra1")
                    {
                        index = i;
                        break;
                    }
                }
                if (index != 0)
                {
                    // The kept array is four shorter than the original and receives the arguments
                    // before '/extra1'. For example, {"/CM","-search","/extra1","a","b","c"} has
                    // /extra1 at index 2 and yields {"/CM","-search"}.
                    string[] keptArguments = new string[arguments.Length - 4];
                    for (int i = 0; i < index; i++)
                    {
                        keptArguments[i] = arguments[i];
                    }
                    // The caller's array is replaced through ref. LaunchApplication computes
                    // modeArgs before calling this, so the launch modes still get their original
                    // arguments.
                    arguments = keptArguments;
                }
                else
                {
                    // Without an '/extra1' marker after the first position, the caller's array
                    // becomes empty.
                    arguments = new String[0];
                }
            }
        }

        private static void LaunchUTS()
        {
            string installDirectory = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update").GetValue(REGISTRY_INSTALL_DIRECTORY_ENTRY) as string;

            if (installDirectory != null)
            {
                // The NEWCLIENT folder under the install directory and both tvsuinstaller folders
                // are removed on every start, before the EULA gate.
                if (Directory.Exists(Path.Combine(installDirectory, "NEWCLIENT")))
                {
                    DiskUtilities.DeleteDirectory(Path.Combine(installDirectory, "NEWCLIENT"));
                }
            }
            if (Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\tvsuinstaller")))
            {
                DiskUtilities.DeleteDirectory(Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), @"Evritra\tvsuinstaller"));
            }
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Evritra\tvsuinstaller")))
            {
                DiskUtilities.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Evritra\tvsuinstaller"));
            }
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General");

            // Proceeds when utsaccepted is present under the General settings key or
            // Tools.NewEULAAccepted() returns true; with neither, nothing past this point runs.
            if ((key == null || key.GetValue("utsaccepted") == null) && !Tools.NewEULAAccepted())
            {
                return;
            }

            if (Directory.Exists(UTS_EXECUTE_DIRECTORY))
            {
                DiskUtilities.DeleteDirectory(UTS_EXECUTE_DIRECTORY);
            }

            // With uts.exe present, it and its config file move into the temp subfolder first, and
            // a failed move returns without launching.
            if (File.Exists(UTS_FILE))
            {
                if (!Directory.Exists(UTS_TEMP_DIRECTORY))
                    Directory.CreateDirectory(UTS_TEMP_DIRECTORY);

                try
                {
                    // move file to tememp folder
                    File.Move(UTS_FILE, UTS_TEMP_FILE);
                    if (File.Exists(UTS_CONFIG_FILE))
                        File.Move(UTS_CONFIG_FILE, UTS_CONFIG_TEMP_FILE);
                }
                catch (Exception) { /*move failed not need do lanch */ return; }

                try
                {
                    RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update");

                    string installationdirectory = baseKey.GetValue(REGISTRY_INSTALL_DIRECTORY_ENTRY) as string;

                    string utsDir = Path.Combine(UTS_FILE_DIRECTORY, @"temp");

                    // Example with <appdata>: ' /execute uts.exe /arguments /directory
                    // <appdata>\sessionSE\newclient\temp /type COMMAND', which points Executor at
                    // the folder the file was just moved into.
                    String execScript = " /execute uts.exe /arguments /directory " + utsDir + " /type COMMAND";

                    Executor executor = new Executor(execScript);
                    executor.Execute();

                    // After UTS starts, the UNC server is killed and the thread waits ten seconds
                    // before calling Tools.SUExitEnvironment. Failures anywhere in this block are
                    // ignored.
                    if (DllImportWrapper.KillProcessFunc != null) DllImportWrapper.KillProcessFunc(UNC_SERVER_NAME);
                    Thread.Sleep(10 * 1000);//Sleep 10 seconds

                    //CR67830
                    Tools.SUExitEnvironment();
                }
                catch (Exception) { }
            }
            else if (Directory.Exists(UTS_FILE_DIRECTORY))
            {
                // Retries every 5 seconds until the folder is gone, three tries at most, so a
                // folder that stays locked does not block startup.
                int tries = 0;
                do
                {
                    try
                    {
                        DiskUtilities.DeleteDirectory(UTS_FILE_DIRECTORY);
                    }
                    catch (Exception) { Thread.Sleep(5000); }
                } while (Directory.Exists(UTS_FILE_DIRECTORY) && ++tries < 3);
            }
        }

        /// <summary>
        /// Returns null when InstallationDir is absent or not a string, and an empty string only
        /// when reading throws, for example when OpenSubKey returns null for a missing key.
        /// </summary>
        private static string GetInstallDirectory
        {
            get
            {
                try
                {
                    RegistryKey evritraHKLMroot =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_TVSU_ROOT_ENTRY);

                    return evritraHKLMroot.GetValue(REGISTRY_INSTALL_DIRECTORY_ENTRY) as string;
                }
                catch (Exception) { }

                return ("");
            }
        }

        /// <summary>
        /// Unlike GetInstallDirectory, this also falls back to an empty string when the value is
        /// missing, so LAUNCH_ARGS is never null.
        /// </summary>
        private static string GetLastLaunchArgs
        {
            get
            {
                try
                {
                    RegistryKey evritraHKLMroot =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_TVSU_ROOT_ENTRY);
                    return evritraHKLMroot.GetValue(LAST_LAUNCH_ARGS) as string ?? "";
                }
                catch (Exception) { }
                return "";
            }
        }

        /// <summary>
        /// Marks the run as MANUAL in both SuSdk and the InvokeStyle registry value before opening
        /// the main window.
        /// </summary>
        private void LaunchGUI()
        {
            SuSdk.StartMode = "MANUAL";
            SetInvokeStyleInRegistry("MANUAL");
            GUIManager.StartGUI();
        }

        private void LaunchScheduler(string[] arguments)
        {
            PrintArray("Launching SCHEDULER with parameters", arguments);
        }


        private void LaunchCommandLine(string[] arguments)
        {
            PrintArray("Launching COMMAND LINE with parameters", arguments);
            SuSdk.StartMode = "MANUAL";
            SetInvokeStyleInRegistry("MANUAL");

            // Mode defaults to MANUAL and switches to SCHEDULER when any argument ends with
            // lower-case 'scheduler'. For example, {"-search","A","-scheduler"} runs as SCHEDULER,
            // while "-SCHEDULER" does not match.
            foreach (string item in arguments)
            {
                if (item.EndsWith("scheduler"))
                {
                    SuSdk.StartMode = SCHEDULER;
                    SetInvokeStyleInRegistry(SCHEDULER);
                    break;
                }
            }

            // The same modeArgs are handed to CommandLineParameters, and the object is kept in
            // cmdLine.
            cmdLine = new CommandLineParameters();
            cmdLine.StartCommandLineParameters(arguments);
        }

        private void LaunchContinueInstallingAfterReboot(string[] arguments)
        {
            ContinueAfterReboot continueAfterReboot = new ContinueAfterReboot();
            continueAfterReboot.StartAfterReboot(arguments);
        }

        /// <summary>
        /// Same MANUAL marking as LaunchGUI, but opens the search-progress window instead of the
        /// main one.
        /// </summary>
        private void LaunchSearchingAfterUTS()
        {
            SuSdk.StartMode = "MANUAL";
            SetInvokeStyleInRegistry("MANUAL");
            GUIManager.StartSearchProgressGUI();
        }

        private void PrintArray(string title, string[] arrayPrint)
        {
            try
            {
                StringBuilder arrayPrintBuilder = new StringBuilder(title);
                arrayPrintBuilder.Append(" ");
                for (int i = 0; i < arrayPrint.Length; i++)
                {
                    arrayPrintBuilder.Append(arrayPrint[i]);
                    arrayPrintBuilder.Append(" ");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ensures a scheduler configuration exists, syncs it with the subscription file, then
        /// dispatches on the first argument.
        /// </summary>
        private void LaunchApplication(string[] args)
        {
            // A Scheduler key missing any required value gets a random weekly default before
            // anything else in this method runs.
            if (UserSchedulerExist() == false)
            {
                CreateUserDefaultSchedulerReg();
            }

            bool isBeginSearch = false;
            // ConnectionSettings.ShowDialog is true for a bare launch or when any argument
            // contains 'beginsearch' in any case, and false for every other argument list.
            if ((args == null) || (args.Length == 0))
            {
                ConnectionSettings.ShowDialog = true;
            }
            else
            {
                foreach (string arg in args)
                {
                    if (arg.ToLower().Contains("beginsearch"))
                    {
                        isBeginSearch = true;
                    }
                }

                if (isBeginSearch)
                {
                    ConnectionSettings.ShowDialog = true;
                }
                else
                {
                    ConnectionSettings.ShowDialog = false;
                }
            }

            // Begin-search launches skip the subscription schedule step; all other launches, bare
            // ones included, run it.
            if (!isBeginSearch)
            {
                ProcessScheduleSettingsInSubscriptionFile();
            }

            //launch manual
            if ((args == null) || (args.Length == 0))
            {
                // Metric collection
                MetricCollection.LaunchMode = "manual";
                MetricCollection.AppOpened(MetricCollection.LaunchMode);

                // With no arguments, this records an empty LastLaunchedArgs before the GUI starts.
                SetLastLaunchArgs(ref args);
                LaunchGUI();
                return;
            }

            PrintArray("User Parameters: ", args);
            // The task name is the first argument with every '/' and '-' removed; for example,
            // '/CM' becomes 'CM' and '-ShowHistory' becomes 'ShowHistory'.
            string taskName = args[0];
            taskName = taskName.Replace("/", "");
            taskName = taskName.Replace("-", "");

            ArrayList remainingArgs = new ArrayList(args);
            // Removes the first element equal to the stripped name, which matches the first
            // argument only when it carried no '/' or '-'. For example, {"TVT"} leaves nothing, so
            // modeArgs is empty.
            remainingArgs.Remove(taskName);
            string[] modeArgs;
            if (remainingArgs.Count == 0)
                modeArgs = new string[0];
            else
            {
                // This removes the original first argument. For {"/CM","-search","A"}, modeArgs
                // is {"-search","A"}.
                remainingArgs.Remove(args[0]);
                modeArgs = (String[])remainingArgs.ToArray(typeof(String));
            }

            // Metric collection
            if (!StringUtilities.Compare(COMMANDLINE, taskName, true))
            {
                // Every launch with arguments except CM counts as 'auto' for metrics; bare
                // launches were counted as 'manual' above.
                MetricCollection.LaunchMode = "auto";
                MetricCollection.AppOpened(MetricCollection.LaunchMode);
            }

            // TVT and PACKAGE only record the arguments and start no mode. An unrecognized task
            // name records nothing and starts nothing, and the process then runs Main's remaining
            // steps and exits.
            if (TVT == taskName)
            {
                SetLastLaunchArgs(ref args);
            }
            else if (PACKAGE == taskName.ToUpper())
            {
                SetLastLaunchArgs(ref args);
            }
            else if (SCHEDULER == taskName)
            {
                SetLastLaunchArgs(ref args);
                LaunchScheduler(modeArgs);
            }
            else if (StringUtilities.Compare(COMMANDLINE, taskName, true))
            {
                SetLastLaunchArgs(ref args);
                LaunchCommandLine(modeArgs);
            }
            else if (CONTINUE_INSTALLING == taskName)
            {
                SetLastLaunchArgs(ref args);
                LaunchContinueInstallingAfterReboot(modeArgs);
            }
            else if (BEGIN_SEARCH == taskName)
            {
                SetLastLaunchArgs(ref args);
                LaunchSearchingAfterUTS();
            }
            else if (SHOWHISTORY == taskName)
            {
                SetLastLaunchArgs(ref args);
                GUIManager.StartHistoryGUI();
            }
        }

        /// <summary>
        /// Brings the scheduled task in line with the subscription file's schedule, keeping user
        /// choices where the user has changed them.
        /// </summary>
        private void ProcessScheduleSettingsInSubscriptionFile()
        {
            try
            {
                // A SchedulerAbility of exactly 'NO' leaves the scheduled task untouched.
                if (EnvironmentManager.Instance.SchedulerAbility == "NO")
                {
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "Schedule task is disabled");
                    return;
                }

                string frequency = String.Empty;
                string searchMode = String.Empty;
                string notifyOption = String.Empty;
                string time = String.Empty;
                string day = String.Empty;
                Random random = new Random();
                // random.Next(1000) % 9 gives 0 to 8; zero is redrawn, and adding 9 yields an hour
                // from 10 to 17.
                int randomHour = random.Next(1000) % 9;
                while (0 == randomHour)
                {
                    randomHour = random.Next(1000) % 9;
                }
                randomHour += 9;

                // Minute and second each come out from 1 to 58, because the remainder by 59 is 0
                // to 58 and zero is redrawn.
                int randomTimeMinute = random.Next(1000) % 59;
                while (0 == randomTimeMinute)
                {
                    randomTimeMinute = random.Next(1000) % 59;
                }

                int randomTimeSecond = random.Next(1000) % 59;
                while (0 == randomTimeSecond)
                {
                    randomTimeSecond = random.Next(1000) % 59;
                }

                // The weekday comes out from 1 to 4, which DayOfWeek names MONDAY to THURSDAY; the
                // month day below comes out from 1 to 27.
                int randomWeekday = random.Next(1000) % 5;
                while (0 == randomWeekday)
                {
                    randomWeekday = random.Next(1000) % 5;
                }

                int randomMonthday = random.Next(1000) % 28;
                while (0 == randomMonthday)
                {
                    randomMonthday = random.Next(1000) % 28;
                }

                // Example: hour 13, minute 7 and second 45 give '13:07:45'; weekday 2 gives
                // 'TUESDAY'; month day 5 gives '05'.
                string defaultTime = randomHour.ToString("00") + ":" + randomTimeMinute.ToString("00") + ":" + randomTimeSecond.ToString("00");
                string defaultWeekday = Enum.GetName(typeof(DayOfWeek), randomWeekday).ToUpper();
                string defaultMonthday = randomMonthday.ToString("00");

                string subscriptionFrequency = string.Empty;
                string subscriptionSearchMode = string.Empty;
                string subscriptionNotifyOption = string.Empty;
                // The schedule changes only when the subscription file loads and supplies a
                // non-empty SchedulerFrequency; otherwise the outcome is only logged.
                if (SubscriptionFile.InitSettings())
                {
                    subscriptionFrequency = SubscriptionFile.GetSetting("SchedulerFrequency");
                    subscriptionSearchMode = SubscriptionFile.GetSetting("SchedulerSearchMode");
                    subscriptionNotifyOption = SubscriptionFile.GetSetting("SchedulerNotifyOptions");

                    if (subscriptionFrequency != string.Empty)
                    {
                        frequency = subscriptionFrequency;

                        // Unless the user has marked their own settings with 'YES', search mode
                        // and notify option come from the subscription file, and a changed
                        // frequency also gets a random default time.
                        if (EnvironmentManager.Instance.SchedulerSettingChangedByUser != "YES")
                        {
                            TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "User haven't set own setting, Update schedule task with web settings");

                            searchMode = subscriptionSearchMode;
                            notifyOption = subscriptionNotifyOption;
                            // The frequency match ignores case. A match keeps the current RunOn
                            // and RunAt, while a change picks a random weekday for WEEKLY or a
                            // random month day otherwise.
                            if (String.Compare(subscriptionFrequency,
                                EnvironmentManager.Instance.SchedulerFrecuency, true) == 0)
                            {
                                day = EnvironmentManager.Instance.SchedulerRunOn;
                                time = EnvironmentManager.Instance.SchedulerRunAt;
                            }
                            else
                            {
                                day = (frequency == "WEEKLY") ? defaultWeekday : defaultMonthday;
                                time = defaultTime;
                            }
                        }
                        else
                        {
                            TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "User have set own setting, Update schedule task with user settings");
                            // With user settings, search mode, notify option and time are kept
                            // from the current settings; only the day is picked again when the
                            // frequency changed.
                            searchMode = EnvironmentManager.Instance.SchedulerSearchMode;
                            notifyOption = EnvironmentManager.Instance.SchedulerNotifyOptions;

                            if (String.Compare(subscriptionFrequency,
                               EnvironmentManager.Instance.SchedulerFrecuency, true) == 0)
                            {
                                day = EnvironmentManager.Instance.SchedulerRunOn;
                                time = EnvironmentManager.Instance.SchedulerRunAt;
                            }
                            else
                            {
                                day = (frequency == "WEEKLY") ? defaultWeekday : defaultMonthday;
                                time = EnvironmentManager.Instance.SchedulerRunAt;
                            }
                        }

                        // Maps mode and option to the scheduler argument: CRITICAL gives 1 to 3
                        // and RECOMMENDED gives 4 to 6, for NOTIFY, DOWNLOADANDINSTALL and
                        // DOWNLOADANDINSTALL -INCLUDEREBOOT in that order. Any other combination
                        // keeps 6.
                        int argument = 6;
                        if (searchMode == "CRITICAL")
                        {
                            if (notifyOption == "NOTIFY")
                            {
                                argument = 1;
                            }
                            else if (notifyOption == "DOWNLOADANDINSTALL")
                            {
                                argument = 2;
                            }
                            else if (notifyOption == "DOWNLOADANDINSTALL -INCLUDEREBOOT")
                            {
                                argument = 3;
                            }
                        }
                        else if (searchMode == "RECOMMENDED")
                        {
                            if (notifyOption == "NOTIFY")
                            {
                                argument = 4;
                            }
                            else if (notifyOption == "DOWNLOADANDINSTALL")
                            {
                                argument = 5;
                            }
                            else if (notifyOption == "DOWNLOADANDINSTALL -INCLUDEREBOOT")
                            {
                                argument = 6;
                            }

                        }

                        // Only the exact string WEEKLY yields 0; every other frequency is passed
                        // as 1 and takes a month day.
                        int intFrequency = (frequency == "WEEKLY") ? 0 : 1;

                        string directory = EnvironmentManager.InstallDirectory;
                        // A trailing backslash is removed from the install directory before it
                        // becomes the /directory value.
                        if (directory.EndsWith(@"\"))
                        {
                            directory = directory.Substring(0, directory.Length - 1);
                        }

                        string strDay = string.Empty;
                        if (frequency == "WEEKLY")
                        {
                            // Weekly day names are turned into their DayOfWeek number ignoring
                            // case; for example, 'TUESDAY' gives '2'. A name that is not a
                            // DayOfWeek member throws and ends in the catch below, which only
                            // logs.
                            int intDay = (int)Enum.Parse(typeof(DayOfWeek), day, true);
                            strDay = intDay.ToString("0");
                        }
                        else
                        {
                            strDay = day;
                        }

                        // Both values must be plain digit strings, hh:mm:ss for the time and one
                        // or two digits for the day, before they go into the command text;
                        // otherwise nothing is run or stored.
                        if (!Regex.IsMatch(time ?? string.Empty, @"^\d{2}:\d{2}:\d{2}$")
                            || !Regex.IsMatch(strDay ?? string.Empty, @"^\d{1,2}$"))
                        {
                            TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Warning, "Invalid schedule time or day, schedule task not updated");
                            return;
                        }

                        // Example: time '13:07:45', weekly on TUESDAY, RECOMMENDED with NOTIFY
                        // gives 'update time=2000-01-01T13:07:45 day=2 frequency=0 argument=4'.
                        string updateScheduleScript = "update time=2000-01-01T" + time
                            + " day=" + strDay
                            + " frequency=" + intFrequency.ToString("0")
                            + " argument=" + argument.ToString("0");

                        string execScript = " /execute susetsched.exe "
                            + " /arguments " + updateScheduleScript
                            + " /directory " + directory
                            + " /type COMMAND";

                        // When all five values equal the current settings, the task already
                        // matches and susetsched.exe is not run again. These comparisons are
                        // case-sensitive, unlike the frequency check above.
                        if ((EnvironmentManager.Instance.SchedulerFrecuency == frequency)
                            && (EnvironmentManager.Instance.SchedulerNotifyOptions == notifyOption)
                            && (EnvironmentManager.Instance.SchedulerSearchMode == searchMode)
                            && (EnvironmentManager.Instance.SchedulerRunAt == time)
                            && (EnvironmentManager.Instance.SchedulerRunOn == day))
                        {
                            return;
                        }

                        {
                            // If Execute throws, nothing below is stored. Otherwise the five
                            // values go into EnvironmentManager and the registry along with
                            // SchedulerAbility YES and SchedulerLock SHOW, so UserSchedulerExist
                            // finds a complete key next time.
                            Executor executor = new Executor(execScript);
                            executor.Execute();

                            EnvironmentManager.Instance.SchedulerFrecuency = frequency;
                            EnvironmentManager.Instance.SchedulerNotifyOptions = notifyOption;
                            EnvironmentManager.Instance.SchedulerSearchMode = searchMode;
                            EnvironmentManager.Instance.SchedulerRunAt = time;
                            EnvironmentManager.Instance.SchedulerRunOn = day;

                            // CreateSubKey ensures the Scheduler key exists before the SetValue
                            // calls below open it for writing.
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings", true).CreateSubKey("Scheduler");
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("Frequency", frequency);
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("NotifyOptions", notifyOption);
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("RunAt", time);
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("RunOn", day);
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SchedulerAbility", "YES");
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SchedulerLock", "SHOW");
                            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SearchMode", searchMode);
                        }
                    }
                    else
                    {
                        TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "not get frequency from Subscription file");
                    }
                }
                else
                {
                    TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "Init Subscritpion Setting failed");
                }

            }
            catch (Exception ex)
            {
                // Any failure in this method is logged at Info level, and startup continues.
                TvsuLogger.Instance.Logger.Log(Tvt.Util.Log.Level.Info, "Process Subscritpion got exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Reports false when the Scheduler key is missing or lacks any of Frequency,
        /// NotifyOptions, SchedulerAbility, SchedulerLock or SearchMode; RunAt and RunOn are not
        /// checked. A registry exception leaves the result true, so no default schedule is created
        /// then.
        /// </summary>
        private static Boolean UserSchedulerExist()
        {
            bool returnValue = true;
            try
            {
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler") == null
                    || Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler").GetValue("Frequency") == null
                    || Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler").GetValue("NotifyOptions") == null
                    || Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler").GetValue("SchedulerAbility") == null
                    || Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler").GetValue("SchedulerLock") == null
                    || Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler").GetValue("SearchMode") == null)
                {
                    returnValue = false;
                }
            }
            catch (Exception)
            {
            }
            return returnValue;
        }

        /// <summary>
        /// Creates a weekly default schedule at a random time, using the same ranges as
        /// ProcessScheduleSettingsInSubscriptionFile, and records it in the Scheduler key.
        /// </summary>
        private static void CreateUserDefaultSchedulerReg()
        {
            try
            {
                Random random = new Random();
                int randomHour = random.Next(1000) % 9;
                while (0 == randomHour)
                {
                    randomHour = random.Next(1000) % 9;
                }
                randomHour += 9;

                int randomTimeMinute = random.Next(1000) % 59;
                while (0 == randomTimeMinute)
                {
                    randomTimeMinute = random.Next(1000) % 59;
                }

                int randomTimeSecond = random.Next(1000) % 59;
                while (0 == randomTimeSecond)
                {
                    randomTimeSecond = random.Next(1000) % 59;
                }
                int randomWeekday = random.Next(1000) % 5;
                while (0 == randomWeekday)
                {
                    randomWeekday = random.Next(1000) % 5;
                }

                string defaultTime = randomHour.ToString("00") + ":" + randomTimeMinute.ToString("00") + ":" + randomTimeSecond.ToString("00");

                string directory = EnvironmentManager.InstallDirectory;
                if (directory.EndsWith(@"\"))
                {
                    directory = directory.Substring(0, directory.Length - 1);
                }

                // Example: weekday 3 and time 10:22:05 give 'update time=2000-01-01T10:22:05 day=3
                // frequency=0 argument=6', and RunOn is stored as WEDNESDAY, which later weekly
                // parsing turns back into 3.
                string updateScheduleScript = "update time=2000-01-01T" + defaultTime
                    + " day=" + randomWeekday.ToString()
                    + " frequency=0"
                    + " argument=6";

                string execScript = " /execute susetsched.exe "
                    + " /arguments " + updateScheduleScript
                    + " /directory " + directory
                    + " /type COMMAND";

                Executor executor = new Executor(execScript);
                executor.Execute();

                // The stored pair RECOMMENDED with DOWNLOADANDINSTALL -INCLUDEREBOOT is the one
                // that maps to argument 6, matching the command above. Any exception, including
                // one from Executor, is ignored, so an incomplete key is created again on the next
                // start.
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings", true).CreateSubKey("Scheduler");
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("Frequency", "WEEKLY");
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("NotifyOptions", "DOWNLOADANDINSTALL -INCLUDEREBOOT");
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("RunAt", defaultTime);
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("RunOn", Enum.GetName(typeof(DayOfWeek), randomWeekday).ToUpper());
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SchedulerAbility", "YES");
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SchedulerLock", "SHOW");
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler", true).SetValue("SearchMode", "RECOMMENDED");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes InvokeStyle under the root key plus REGISTRY_TVSU_RUNTIME. Write failures are
        /// ignored, so the SuSdk start mode set beside it still applies.
        /// </summary>
        private void SetInvokeStyleInRegistry(string val)
        {
            try
            {
                Tvt.Util.RegistryUtilities.WriteRegistryValue(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY,
                    REGISTRY_TVSU_ROOT_ENTRY + REGISTRY_TVSU_RUNTIME,
                    INVOKE_STYLE,
                    val);
            }
            catch (Exception)
            {
            }
        }

        private static void CheckFirstRun()
        {
            try
            {
                // Runs the trigger-start setup while FirstTimeRun is missing or reads TRUE in any
                // case. Only a true result from Tools.SetServiceTriggerStart writes 'false', so a
                // false result leads to another try on the next start.
                if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update").GetValue("FirstTimeRun") == null ||
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update").GetValue("FirstTimeRun").ToString().ToUpper() == "TRUE")
                {
                    bool result = Tools.SetServiceTriggerStart(
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\System Update").GetValue(REGISTRY_INSTALL_DIRECTORY_ENTRY).ToString());
                    if (result == true)
                    {
                        Tvt.Util.RegistryUtilities.WriteRegistryValue(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY,
                            @"SOFTWARE\Evritra\System Update",
                            "FirstTimeRun",
                            "false");
                    }
                }
            }
            catch
            {
                // Any exception, such as a missing product key or InstallationDir value, writes
                // 'true' so the setup is tried again on the next start.
                Tvt.Util.RegistryUtilities.WriteRegistryValue(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY,
                       @"SOFTWARE\Evritra\System Update",
                       "FirstTimeRun",
                       "true");
            }
        }
    }
}
