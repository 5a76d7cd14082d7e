namespace Tvt.ConnectionSettings
{
    /// <summary>
    /// Connection settings shared by the whole run.
    /// </summary>
    public static class ConnectionSettings
    {
        /// <summary>
        /// Whether the proxy/connection settings dialog may be shown in this run: false for silent
        /// command-line runs, true once a GUI is opened.
        /// </summary>
        public static bool ShowDialog { get; set; }
    }
}
