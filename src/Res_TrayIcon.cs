using System.Drawing;
using System.IO;

namespace Tvsukernel
{
    /// <summary>
    /// The tray icon shown during command-line runs (embedded Resources/trayIcon.ico).
    /// </summary>
    internal static class Res_TrayIcon
    {
        private const string RESOURCE = "Tvsukernel.Resources.trayIcon.ico";
        private static Icon icon;

        /// <summary>
        /// Gets the tray icon.
        /// </summary>
        internal static Icon trayIcon
        {
            get
            {
                if (icon == null)
                {
                    using (Stream stream = typeof(Res_TrayIcon).Assembly.GetManifestResourceStream(RESOURCE))
                    {
                        icon = new Icon(stream);
                    }
                }

                return icon;
            }
        }
    }
}
