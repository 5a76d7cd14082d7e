using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Util
{
    /// <summary>
    /// Process utilities of the kernel: splash, EULA state, exit, the update service, OS and
    /// vendor detection, list helpers.
    /// </summary>
    public class Tools
    {
        /// <summary>Name of the product's update service.</summary>
        public const string ServiceName = "SUService";

        /// <summary>Title of the launcher's splash window.</summary>
        public const string SplashWindowTitle = "SystemUpdateSplash";

        private const uint WM_CLOSE = 0x0010;
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Maker of the machine.</summary>
        public enum Vendor
        {
            /// <summary>An Evritra machine.</summary>
            Evritra,
            /// <summary>Any other maker, or unknown.</summary>
            Other
        }

        /// <summary>How far an administrator locked the scheduler settings.</summary>
        public enum SchedulerLockOption
        {
            /// <summary>Not locked.</summary>
            None,
            /// <summary>Partly locked.</summary>
            Partial,
            /// <summary>Fully locked.</summary>
            Full
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Closes the launcher's splash window if it is shown.</summary>
        public static void KillSplash()
        {
            try
            {
                IntPtr splash = FindWindow(null, SplashWindowTitle);
                if (splash != IntPtr.Zero)
                {
                    PostMessage(splash, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("Cannot close the splash window", e);
            }
        }

        /// <summary>True when the new EULA was accepted (General value NewEULAAccepted is true/yes).</summary>
        public static bool NewEULAAccepted()
        {
            return ParseTrueFalse(EnvironmentManager.ReadValue(EnvironmentManager.GeneralKey, "NewEULAAccepted", string.Empty));
        }

        /// <summary>Closes the log and ends the process.</summary>
        public static void SUExitEnvironment()
        {
            TvsuLogger.Instance.Info("System Update exits");
            TvsuLogger.Instance.Close();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Makes the update service start on network availability
        /// (<c>sc.exe triggerinfo SUService start/networkon</c>, run in the install folder).
        /// True when sc.exe succeeds.
        /// </summary>
        public static bool SetServiceTriggerStart(string installDir)
        {
            try
            {
                int code = RunAndWait("sc.exe", "triggerinfo " + ServiceName + " start/networkon", installDir);
                TvsuLogger.Instance.Info("Set service trigger start, exit code " + code);
                return code == 0;
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("Cannot set the service trigger start", e);
                return false;
            }
        }

        /// <summary>Runs a program without a window in a folder, waits for it and returns its exit code; throws when it cannot start.</summary>
        internal static int RunAndWait(string file, string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>True on Windows 8 (NT 6.2) or later, which have the full-screen toast.</summary>
        public static bool IsWin8()
        {
            OperatingSystem os = System.Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }

        /// <summary>Starts the update service and waits until it runs; a failure is logged.</summary>
        public static void StartService()
        {
            ChangeService(ServiceName, false, true);
        }

        /// <summary>Stops the update service and waits until it stopped; a failure is logged.</summary>
        public static void StopService()
        {
            ChangeService(ServiceName, true, false);
        }

        /// <summary>Restarts the management instrumentation service (Winmgmt); a failure is logged.</summary>
        public static void RestartWMIService()
        {
            ChangeService("Winmgmt", true, true);
        }

        private static void ChangeService(string name, bool stop, bool start)
        {
            try
            {
                using (ServiceController service = new ServiceController(name))
                {
                    if (stop && service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                    }
                    if (start && service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                    }
                }
            }
            catch (System.Exception e)
            {
                TvsuLogger.Instance.Info("Cannot " + (stop ? (start ? "restart" : "stop") : "start") + " service " + name, e);
            }
        }

        /// <summary>
        /// Records for the full-screen toast app how many critical updates are pending
        /// (EnvironmentManager.NumberOfCriticalPending).
        /// </summary>
        public static void RecordCriticalUpdateForMetro(Update[] updates)
        {
            int critical = 0;
            foreach (Update u in updates ?? new Update[0])
            {
                if (u.Package != null && u.Package.Severity != null && u.Package.Severity.Type == SeverityType.CRITICAL)
                {
                    critical++;
                }
            }
            EnvironmentManager.Instance.NumberOfCriticalPending = critical;
        }

        /// <summary>The updates of both arrays, a first; a null array counts as empty.</summary>
        public static Update[] JoinLists(Update[] a, Update[] b)
        {
            a = a ?? new Update[0];
            b = b ?? new Update[0];
            Update[] result = new Update[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        /// <summary>True for "YES" or "TRUE" (any case, trimmed); false otherwise and for null.</summary>
        public static bool ParseTrueFalse(string value)
        {
            string v = (value ?? string.Empty).Trim().ToUpperInvariant();
            return v == "YES" || v == "TRUE";
        }

        /// <summary>The machine's maker from WMI (Win32_ComputerSystem.Manufacturer); Other when unknown.</summary>
        public static Vendor SystemVendor
        {
            get
            {
                string maker = EnvironmentManager.QueryWmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
                return maker.IndexOf("Evritra", StringComparison.OrdinalIgnoreCase) >= 0 ? Vendor.Evritra : Vendor.Other;
            }
        }
    }
}
