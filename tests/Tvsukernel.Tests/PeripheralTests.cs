/*
 * Checks the signature status of files and the IPC link that UNCAuthenticator uses to reach a
 * Connector. The remoting test first expects the lookup to fail with nothing published. It then
 * registers an IPC server channel named by Connector.PortName, marshals a Connector at
 * Connector.ObjectUri in this process and expects the lookup to succeed. The finally block
 * unpublishes and unregisters so no server is left behind.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Evritra.CertificateValidation;
using Tvt.UNC_Authenticator;
using UNCRemoting;
using Xunit;

namespace Tvsukernel.Tests
{
    /// <summary>
    /// File signature check and the channel to UNCServer.exe.
    /// </summary>
    public class PeripheralTests
    {
        public PeripheralTests()
        {
            Assert.NotNull(TestEnvironment.Root);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetTrustStatus_UnsignedOrMissingFile_IsNotSigned(bool exists)
        {
            string path = Path.Combine(TestEnvironment.NewFolder("sig"), "tvsukernel.exe");
            if (exists)
            {
                // A file of a few bytes with no signature and a path with no file both report
                // NotSigned rather than throwing.
                File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A, 0x90, 0x00, 0x03 });
            }

            Assert.Equal(TrustStatus.NotSigned, FileValidator.GetTrustStatus(path));
        }

        [Fact]
        public void UNCConnector_FailsWithoutServer_AndReachesAPublishedConnector()
        {
            Assert.Throws<ConnectionFailureException>(() => UNCAuthenticator.UNCConnector);

            // What UNCServer.exe does (the test project does not reference System.Runtime.Remoting).
            Type serverType = Type.GetType("System.Runtime.Remoting.Channels.Ipc.IpcServerChannel, System.Runtime.Remoting, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
            IChannel server = (IChannel)Activator.CreateInstance(serverType, "test ipc server", Connector.PortName);
            ChannelServices.RegisterChannel(server, false);
            Connector published = new Connector();
            RemotingServices.Marshal(published, Connector.ObjectUri);
            try
            {
                // Succeeds only while the Connector is marshalled and the channel registered.
                Assert.NotNull(UNCAuthenticator.UNCConnector);
            }
            finally
            {
                RemotingServices.Disconnect(published);
                ChannelServices.UnregisterChannel(server);
            }
        }
    }
}
