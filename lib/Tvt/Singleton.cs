using System;
using System.Threading;

namespace Tvt
{
    /// <summary>
    /// System-wide named mutexes: one that keeps the kernel to a single instance, one that marks
    /// the command line's tray icon as shown.
    /// </summary>
    public static class Singleton
    {
        private static Mutex appMutex;
        private static Mutex trayMutex;

        /// <summary>
        /// Takes the named mutex <paramref name="appName"/>. True when this is the first holder;
        /// false when the mutex already exists (another instance runs).
        /// </summary>
        public static bool AmIFirst(string appName)
        {
            bool createdNew;
            Mutex m = new Mutex(true, appName, out createdNew);
            if (!createdNew)
            {
                m.Dispose();
                return false;
            }
            appMutex = m;
            return true;
        }

        /// <summary>
        /// Releases and closes the instance mutex taken by <see cref="AmIFirst"/>, if any.
        /// </summary>
        public static void Dispose()
        {
            Close(ref appMutex);
        }

        /// <summary>
        /// Creates and holds the named tray mutex while the tray icon is shown.
        /// </summary>
        public static void CreateMutexForTray(string name)
        {
            Close(ref trayMutex);
            bool createdNew;
            trayMutex = new Mutex(true, name, out createdNew);
        }

        /// <summary>
        /// Releases and closes the tray mutex; its name disappears once no handle is open.
        /// </summary>
        public static void ReleaseMutexForTray()
        {
            Close(ref trayMutex);
        }

        private static void Close(ref Mutex mutex)
        {
            Mutex m = Interlocked.Exchange(ref mutex, null);
            if (m == null)
            {
                return;
            }
            try
            {
                m.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not owned by this thread: closing the handle is enough.
            }
            m.Dispose();
        }
    }
}
