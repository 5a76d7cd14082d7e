namespace Common
{
    /// <summary>
    /// Step a search plug-in reports progress for.
    /// </summary>
    public enum CURRENT_STEP_TYPE
    {
        /// <summary>Looking for the plug-in's agent package.</summary>
        SearchAgentPackage,
        /// <summary>Downloading package descriptors.</summary>
        DownloadPackageInfo,
        /// <summary>Processing package descriptors.</summary>
        ProcessPackageInfo
    }

    /// <summary>
    /// Action a download-and-install plug-in reports progress for.
    /// </summary>
    public enum CURRENT_ACTION_TYPE
    {
    }

    /// <summary>
    /// Search progress of a plug-in: the current step and its percentage.
    /// </summary>
    public delegate void pluginsearchprogressDelegate(CURRENT_STEP_TYPE step, int percentage);

    /// <summary>
    /// Download-and-install progress of a plug-in: the current action, the package and its percentage.
    /// </summary>
    public delegate void plugindownloadandinstallprogressDelegate(CURRENT_ACTION_TYPE action, string packageId, int percentage);
}
