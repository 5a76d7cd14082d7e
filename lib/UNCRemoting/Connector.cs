using System;

namespace UNCRemoting
{
    /// <summary>
    /// The actions the user-context process (UNCServer.exe) performs for the kernel.
    /// </summary>
    public enum UNCAction
    {
        /// <summary>
        /// Opens a web site (the argument is its URL) in the user's browser.
        /// </summary>
        OpenWebsiteAction,

        /// <summary>
        /// Opens the URL argument in the user's browser.
        /// </summary>
        OpenURLWithBrowser,

        /// <summary>
        /// Launches the URL argument in the user's browser.
        /// </summary>
        LaunchURL,

        /// <summary>
        /// Calls the user's browser with the URL argument.
        /// </summary>
        CallBrowser,

        /// <summary>
        /// Shows the URL argument in the user's browser.
        /// </summary>
        ShowUrl
    }

    /// <summary>
    /// The object UNCServer.exe publishes over IPC remoting; the kernel calls it through a proxy
    /// so that the action runs in the signed-in user's context.
    /// </summary>
    public class Connector : MarshalByRefObject
    {
        /// <summary>
        /// The IPC port name under which UNCServer.exe registers its channel.
        /// </summary>
        public const string PortName = "TvsuUNCServer";

        /// <summary>
        /// The URI under which UNCServer.exe publishes its Connector.
        /// </summary>
        public const string ObjectUri = "Connector";

        /// <summary>
        /// Performs the action in this (the user's) process; every URL action opens argument in
        /// the user's default browser.
        /// </summary>
        public void DoEvent(UNCAction action, string argument)
        {
            switch (action)
            {
                case UNCAction.OpenWebsiteAction:
                case UNCAction.OpenURLWithBrowser:
                case UNCAction.LaunchURL:
                case UNCAction.CallBrowser:
                case UNCAction.ShowUrl:
                    System.Diagnostics.Process.Start(argument);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("action");
            }
        }

        /// <summary>
        /// The published object lives as long as UNCServer.exe.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
