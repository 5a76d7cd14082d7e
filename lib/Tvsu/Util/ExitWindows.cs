/*
 * Restarts Windows for an installation: the code opens the current process token, enables the
 * shutdown privilege on it, closes the token, then asks ExitWindowsEx for a planned reboot. Any
 * step that fails throws a Win32Exception carrying the last Win32 error, and the one catch turns
 * it into a log record, so callers never see an exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Restarts the machine through ExitWindowsEx after enabling the shutdown privilege.
    /// </summary>
    public static class ExitWindows
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint EWX_REBOOT = 0x00000002;
        private const uint EWX_FORCEIFHUNG = 0x00000010;
        private const uint SHTDN_REASON_MAJOR_APPLICATION = 0x00040000;
        private const uint SHTDN_REASON_MINOR_INSTALLATION = 0x00000002;
        private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;

        /// <summary>
        /// Pack = 4 puts the 8-byte Luid at offset 4, right after the count, so the struct matches
        /// the native layout with a single privilege entry: 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, uint length, IntPtr previous, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        /// <summary>Asks the OS to restart now; a failure is logged.</summary>
        public static void RestartSystem()
        {
            try
            {
                IntPtr token;
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                    // One entry, because the struct has room for only one.
                    privileges.PrivilegeCount = 1;
                    privileges.Attributes = SE_PRIVILEGE_ENABLED;
                    // A null system name looks up the privilege on the local machine. Because of
                    // the short-circuit, AdjustTokenPrivileges runs only after the lookup
                    // succeeds.
                    if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid)
                        || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    // The handle is released on both success and failure. The privilege stays
                    // enabled on the process token, so the restart call below can use it.
                    CloseHandle(token);
                }
                // The flags force a reboot even when applications hang. The reason code marks the
                // restart as a planned application installation.
                if (!ExitWindowsEx(EWX_REBOOT | EWX_FORCEIFHUNG,
                    SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_INSTALLATION | SHTDN_REASON_FLAG_PLANNED))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // This line is reached once the request is accepted, which can be before the
                // machine goes down.
                TvsuLogger.Instance.Info("System restart requested");
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Severe("Cannot restart the system", e);
            }
        }
    }
}
