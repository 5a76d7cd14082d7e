// Stand-in for the product's UNCServer.exe: publishes a UNCRemoting.Connector over IPC remoting.
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using UNCRemoting;

namespace UNCServer
{
    /// <summary>
    /// Registers the IPC channel the kernel connects to and serves a Connector until killed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        public static void Main()
        {
            ChannelServices.RegisterChannel(new IpcServerChannel(Connector.PortName), false);
            RemotingServices.Marshal(new Connector(), Connector.ObjectUri);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
