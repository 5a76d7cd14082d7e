using System;
using System.Runtime.InteropServices;
using Tvsu.Util.Log;

namespace Tvt
{
    /// <summary>
    /// Drops the network-share connections made to reach UNC update repositories.
    /// </summary>
    public static class UNCAccessWithCredentials
    {
        /// <summary>Makes the cancellation also remove a remembered connection.</summary>
        private const int CONNECT_UPDATE_PROFILE = 0x1;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Cancels the connection to every configured repository path that is a UNC path
        /// (starts with \\). A failure is logged and does not stop the others.
        /// </summary>
        public static void Disconnect()
        {
            foreach (string path in Tvsu.Sdk.SuSdk.GetRepositoryFolders())
            {
                if (!path.StartsWith(@"\\"))
                {
                    continue;
                }
                try
                {
                    int rc = WNetCancelConnection2(path.TrimEnd('\\'), CONNECT_UPDATE_PROFILE, true);
                    TvsuLogger.Instance.Info("Disconnect " + path + ": WNetCancelConnection2 returned " + rc);
                }
                catch (Exception e)
                {
                    TvsuLogger.Instance.Info("Disconnect " + path + " failed", e);
                }
            }
        }
    }
}
