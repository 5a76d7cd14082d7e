using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using UNCRemoting;

namespace Tvt.UNC_Authenticator
{
    /// <summary>
    /// Access to UNCServer.exe, the process that runs in the signed-in user's context.
    /// </summary>
    public static class UNCAuthenticator
    {
        private static readonly object channelLock = new object();
        private static IpcClientChannel channel;

        /// <summary>
        /// The Connector published by UNCServer.exe; throws ConnectionFailureException when that
        /// process cannot be reached.
        /// </summary>
        public static Connector UNCConnector
        {
            get
            {
                string url = "ipc://" + Connector.PortName + "/" + Connector.ObjectUri;
                try
                {
                    lock (channelLock)
                    {
                        if (channel == null)
                        {
                            IpcClientChannel client = new IpcClientChannel();
                            ChannelServices.RegisterChannel(client, false);
                            channel = client;
                        }
                    }
                    Connector connector = (Connector)Activator.GetObject(typeof(Connector), url);
                    // The proxy connects lazily: one round trip tells whether the server is there.
                    connector.GetLifetimeService();
                    return connector;
                }
                catch (Exception e)
                {
                    throw new ConnectionFailureException("Cannot reach UNCServer at " + url, e);
                }
            }
        }
    }
}
