/*
 * Connects the WPF main window to the update SDK and the shared GUI model, and drives the flow
 * from screen to screen. The constructor builds one array of RoutedEventHandler per screen.
 * SetScreen passes a screen name and its array to the MainFrame, so that buttons on that screen
 * call back into the private handlers here. Those handlers read update lists from the SDK, store
 * them in the model, start a ProgressThread for a search or an install, and then switch screens.
 * Dialogs work through shared fields: a caller sets message, title and type, invokes ShowMessage
 * on the dispatcher, and then reads messagechoice. StartGUI must run before anything that touches
 * the main frame.
 */
namespace Tvsukernel.Logic
{
    using Common.tvt_util;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Tvsu.Beans;
    using Tvsu.Coreq;
    using Tvsu.Engine;
    using Tvsu.Engine.Process;
    using Tvsu.Environment;
    using Tvsu.Installer;
    using Tvsu.Nls;
    using Tvsu.Sdk;
    using Tvsu.UpdateHistory;
    using Tvsu.Util;
    using Tvsu.Util.Log;
    using Tvt;
    using Tvt.ConnectionSettings;
    using Tvt.FileDownloader;
    using Tvt.Helpcenter;
    using Tvt.Helpcenter.Quest;
    using Tvt.UNC_Authenticator;
    using Tvt.Util;
    using Tvt.XmlPackageProcessor;
    using Tvsukernel;
    using Tvsukernel.Dialogs;
    using Tvsukernel.FlowScreens;
    using UNCRemoting;

    public class GUIController
    {
        /// <summary>
        /// The four parameter constants are joined in SaveTaskScheduler into one command line for
        /// Executor. Their leading and trailing spaces keep the tokens apart once they are
        /// concatenated.
        /// </summary>
        private const string ACTION_PARAM = " /execute ";
        private const string DIRECTORY_PARAM = " /directory ";
        private const string INSTALL_TYPE_PARAM = " /type COMMAND ";
        private const string ARGS_PARAM = " /arguments ";
        private const int REBOOT_TIMEOUT = 5;
        /// <summary>
        /// Shared logger singleton. ShutdownApplication and RebootSystem close it just before the
        /// process exits.
        /// </summary>
        private TvsuLogger logger = TvsuLogger.Instance;
        private SuSdk sdk;
        private MainFrame mainframe;
        private GUIModel model;
        private EnvironmentManager environment;
        /// <summary>
        /// Replaced each time a search or an install starts. Pause and Stop calls always act on the
        /// most recently created thread.
        /// </summary>
        private ProgressThread progressthread;
        /// <summary>
        /// The constructor fills this in the order back to main, search, deferred, scheduler,
        /// history and hidden. It is exposed through NavigationEvents for the navigation panel.
        /// </summary>
        private RoutedEventHandler[] navigationevents;
        private RoutedEventHandler[] searchevents;
        private RoutedEventHandler[] searchprogressevents;
        private RoutedEventHandler[] picklistevents;
        private RoutedEventHandler[] updateevents;
        private RoutedEventHandler[] reviewevents;
        private RoutedEventHandler[] evritraOfferevents;
        private RoutedEventHandler[] installevents;
        private RoutedEventHandler[] up2dateevents;
        private RoutedEventHandler[] resultsevents;
        private RoutedEventHandler[] settingsevents;
        private RoutedEventHandler[] hiddenevents;
        /// <summary>
        /// Dialog state shared with ShowMessage, ShowPackageLicense and ShowLicenseNotice. A caller
        /// writes the inputs, invokes the dialog method on the dispatcher, and then reads the
        /// choice field. Two callers interleaving would therefore overwrite each other's text or
        /// answer.
        /// </summary>
        private Tvsukernel.Dialogs.Messages.MessageType messagetype;
        private Tvsukernel.Dialogs.Messages.MessageChoice messagechoice;
        private LicenseNotice.Choice licensenoticechoice;
        private LicenseNotice.Choice licenseaccepted;
        private string message;
        private string title;
        private string masthead;
        private string filepath;
        private string dialogtitle;
        private string richHead = string.Empty;
        private string richBody = string.Empty;
        /// <summary>
        /// Set by SetPickList when expired or invalid-repository updates exist.
        /// DeleteExpiredAndNotSupportedUpdates clears it, so the notice and the deletion happen at
        /// most once per pick list.
        /// </summary>
        private bool expirednotsupported;
        private LicenseNotice.LicenseType licenseType;
        /// <summary>
        /// Written by SetScreen on every screen change. AskBeforeClosing uses it to decide whether
        /// a running ProgressThread has to be stopped before the window closes.
        /// </summary>
        private bool isprogressscreen;
        /// <summary>
        /// True once an install containing forced or required reboots has been started. It skips
        /// the close question in AskBeforeClosing and the reboot prompt in ShowRebootMessage. A
        /// successful cancel clears it.
        /// </summary>
        private bool rebooting;
        private bool forceRebootDueToRebootDelayed;
        /// <summary>
        /// Set when a close request could not stop a critical process. From then on
        /// AskBeforeClosing skips every check and returns false.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Mirrors the Pause/Continue button. Both cancel paths check it so that they can ask a
        /// separate question about a paused install.
        /// </summary>
        private bool pausing;
        /// <summary>
        /// Set when a close request stopped the progress thread. ShowErrorMessage then returns at
        /// once, so no error dialogs appear while the application shuts down.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Starts with a default value and is overwritten from Tools.SystemVendor in the
        /// constructor.
        /// </summary>
        private Tools.Vendor systemVendor = Tools.Vendor.Evritra;
        /// <summary>
        /// SendMessageToCredentialDialog uses this to look up a top-level window by its title
        /// alone; the class name is passed as null.
        /// </summary>
        [DllImport("User32"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPTStr)] string className, [MarshalAs(UnmanagedType.LPTStr)] string windowName);
        [DllImport("User32", EntryPoint="SendMessage"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [Description("Gets the ProgressThread that performs the progress report task.")]
        public ProgressThread ProgressThread
        {
            get
            {
                return this.progressthread;
            }
        }

        [Description("Gets the Sdk instance.")]
        public SuSdk Sdk
        {
            get
            {
                return this.sdk;
            }
        }

        [Description("Gets the GUIModel instance.")]
        public GUIModel Model
        {
            get
            {
                return this.model;
            }
        }

        [Description("Gets the Navigation Panel's events")]
        public RoutedEventHandler[] NavigationEvents
        {
            get
            {
                return this.navigationevents;
            }
        }

        /// <summary>
        /// Recomputed on every read, so each access queries the SDK for INVALID_REPOSITORY and
        /// EXPIRED updates again. Those queries are combined with the model's pick list through
        /// Tools.JoinLists.
        /// </summary>
        [Description("Gets the Updates to be displayed on the PickList screen. This array includes the Expired and Not Supported updates too.")]
        public Update[] PickListUpdates
        {
            get
            {
                return Tools.JoinLists(this.model.PickListUpdates, Tools.JoinLists(this.sdk.GetUpdatesByStatus(UpdateStatus.INVALID_REPOSITORY), this.sdk.GetUpdatesByStatus(UpdateStatus.EXPIRED)));
            }
        }

        [Description("Gets the events that each update can perform (show readme, license, hide...)")]
        public RoutedEventHandler[] UpdateEvents
        {
            get
            {
                return this.updateevents;
            }
        }

        /// <summary>Gets the free disk space, in bytes.</summary>
        [Description("Gets the free disk space, in bytes.")]
        private long FreeDiskSpace
        {
            // Reads the FreeSpace property of the WMI Win32_LogicalDisk entry for
            // model.LogicalDisk. On the first ManagementException it restarts the WMI service and
            // tries once more. The second failure is rethrown. The loop only leaves through the
            // break after a successful read or through the throw, so the initial "0" is never the
            // value returned.
            get
            {
                string number = "0";
                int i = 0;
    
                do 
                {
                    try
                    {
                        // Builds a WMI object path of the form win32_logicaldisk.deviceid="C:"
                        // around whatever drive string the model holds.
                        ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + model.LogicalDisk + "\"");
                        disk.Get();
                        number = disk["FreeSpace"].ToString();
                        break;
                    }
                    catch(ManagementException e)
                    {
                        // The counter allows exactly one retry. For example, the first attempt
                        // fails, i becomes 1 and WMI is restarted. If the second attempt also
                        // fails, i is no longer below 1 and the exception propagates.
                        if (i < 1)
                        {
                            i++;
                            Tools.RestartWMIService();
                        }
                        else
                        {
                            throw e;
                        }
                    }
                } while (true);
    
                // WMI returns the byte count as an unsigned 64-bit value, and it is parsed here as
                // a signed long.
                return Int64.Parse(number);
            }
        }

        /// <summary>
        /// Only stores the SDK, the model and the environment, and builds the handler arrays. The
        /// main frame does not exist until StartGUI runs, so no dialog or screen method works
        /// before that.
        /// </summary>
        public GUIController(SuSdk sdk, GUIModel model)
        {
            this.logger.Fine("Creating GUIController...");
            this.environment = EnvironmentManager.Instance;
            this.sdk = sdk;
            this.model = model;
            this.systemVendor = Tools.SystemVendor;

            // Each delegate is bound to this controller, so a click on any screen runs the
            // matching private handler below on the UI thread.
            this.navigationevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.BackToMain), new RoutedEventHandler(this.SearchUpdates), 
                new RoutedEventHandler(this.ShowDeferred), new RoutedEventHandler(this.ShowScheduler), 
                new RoutedEventHandler(this.ShowHistory), new RoutedEventHandler(this.ShowHidden) 
            };

            this.searchevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.SearchUpdates)
            };

            this.searchprogressevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.CancelSearch)
            };

            // Used by both the pick list screen and the deferred updates screen: forward to the
            // offer page, cancel, and the handler for an emptied list.
            this.picklistevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.EvritraOfferPage), new RoutedEventHandler(this.CancelPickList), new RoutedEventHandler(this.EmptyPickList)
            };

            // Per-update actions, exposed through UpdateEvents: details, license, hide, restore
            // and open URL.
            this.updateevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.ShowDetails), new RoutedEventHandler(this.ShowLicense), 
                new RoutedEventHandler(this.HideUpdate), new RoutedEventHandler(this.RestoreUpdate), new RoutedEventHandler(this.ShowUrl) 
            };

            // Review screen: back through EvritraOfferPage, install, and cancel.
            this.reviewevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.EvritraOfferPage), new RoutedEventHandler(this.InstallUpdates), new RoutedEventHandler(this.CancelPickList)
            };

            // Offer screen: back to the pick list, forward to review, and cancel.
            this.evritraOfferevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.SetPickList), new RoutedEventHandler(this.ReviewUpdates), new RoutedEventHandler(this.CancelPickList)
            };

            // Install progress screen: cancel, and a single button that toggles between pause and
            // continue.
            this.installevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.CancelInstall), new RoutedEventHandler(this.PauseInstall)
            };

            this.up2dateevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.BackToMain)
            };

            this.resultsevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.BackToMain)
            };

            // Used by the schedule updates screen, which ShowScheduler opens.
            this.settingsevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.SaveSettings), new RoutedEventHandler(this.CancelSettings)
            };

            this.hiddenevents = new RoutedEventHandler[] { 
                new RoutedEventHandler(this.ShowHidden)
            };
        }

        /// <summary>
        /// Flags progress screens, records the screen in the model, and then asks the main frame to
        /// show it. Any exception is only logged. If MainFrame.SetScreen throws,
        /// model.CurrentScreen already holds the new name even though the window did not change.
        /// </summary>
        private void SetScreen(string screen, RoutedEventHandler[] eh)
        {
            try
            {
                if (screen.Equals(ScreenNames.SEARCH_PROGRESS) || screen.Equals(ScreenNames.INSTALL_PROGRESS))
                {
                    this.isprogressscreen = true;
                }
                else
                {
                    this.isprogressscreen = false;
                }

                this.model.CurrentScreen = screen;
                this.mainframe.SetScreen(screen, eh);
            }
            catch (Exception e)
            {
                logger.Severe("Could not set the ActionScreen " + screen + " due to:" + e.ToString());
            }
        }

        /// <summary>
        /// Shows one blocking message box from the shared fields and stores the answer in
        /// messagechoice. The lock on model.Messages keeps callers from other threads from showing
        /// a second box at the same time.
        /// </summary>
        private void ShowMessage()
        {
            bool lock_taken = false;
            Tvsukernel.Dialogs.Messages msgs = null;
            try
            {
                // The lock object is captured in msgs at the moment of entry, so the finally block
                // exits the same object. lock_taken makes sure Exit runs only if Enter actually
                // succeeded.
                Monitor.Enter(msgs = this.model.Messages, ref lock_taken);
                this.messagechoice = Tvsukernel.Dialogs.Messages.ShowStaticMessage(this.message, this.title, this.messagetype, false);
            }
            finally
            {
                if (lock_taken)
                    Monitor.Exit(msgs);
            }
        }

        /// <summary>
        /// Reads filepath, dialogtitle and licenseType and stores the dialog result in
        /// licenseaccepted for AskForLicenseAgreement.
        /// </summary>
        private void ShowPackageLicense()
        {
            this.licenseaccepted = LicenseNotice.ShowTextDialog(this.filepath, this.dialogtitle, this.licenseType);
        }

        /// <summary>
        /// Stores the result in licensenoticechoice. DisplayLicenseNotice and SaveSettings read it
        /// after the dispatcher call returns.
        /// </summary>
        private void ShowLicenseNotice()
        {
            this.licensenoticechoice = LicenseNotice.ShowLicenseNotice(this.licenseType);
        }

        /// <summary>
        /// Asks whether the search should stop, but only when no other message is visible. While
        /// another message is showing, this returns false without asking, so the cancel click is
        /// ignored. On ACCEPT it also signals the login dialog.
        /// </summary>
        private bool CancelSearching()
        {
            bool choice = false;
            
            if(!model.Messages.IsVisible)
            {
                this.message = ResourceManager.GetString("STOP_SEARCH_UPDATES_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
                // Dispatcher.Invoke is synchronous, so messagechoice has been written by the time
                // the next line reads it.
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
                {
                    choice = true;
                    SendMessageToCredentialDialog();
                }
            }
            return choice;
        }

        /// <summary>
        /// Looks up a top-level window whose title is exactly "LoginDialog" and posts a custom
        /// message to it. If no such window exists, nothing is sent.
        /// </summary>
        private static void SendMessageToCredentialDialog()
        {
            IntPtr lParam = new IntPtr(0x800);
            IntPtr wParam = new IntPtr(8);
            string windowTitle = "LoginDialog";

            IntPtr loginWindow = FindWindow(null, windowTitle);
            if (!loginWindow.Equals(IntPtr.Zero))
            {
                SendMessage(loginWindow, 0x400, wParam, lParam);
            }
        }

        /// <summary>
        /// Same pattern as the other confirmation helpers: set the shared fields, show the
        /// question, and return true only for ACCEPT. Any other answer yields false.
        /// </summary>
        private bool CancelOperation()
        { 
            bool choice = false;
            this.message = ResourceManager.GetString("CANCEL_OPERATION_MESSAGE", new string[0]);
            this.title = ResourceManager.ProductName;
            this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
            this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
            if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
            {
                choice = true;
            }
            return choice;
        }

        private bool CancelInstallation()
        {
            bool choice = false;
            this.message = ResourceManager.GetString("CANCEL_INSTALLATION_MESSAGE", new string[0]);
            this.title = ResourceManager.ProductName;
            this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
            this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
            if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
            {
                choice = true;
            }
            return choice;
        }

        /// <summary>
        /// Asked in addition to the general cancel question when the install is paused. A false
        /// result makes the caller resume the thread before stopping it.
        /// </summary>
        private bool CancelPausedInstallation()
        { 
            bool choice = false;
            this.message = ResourceManager.GetString("CANCEL_PAUSED_INSTALLATION_MESSAGE", new string[0]);
            this.title = ResourceManager.ProductName;
            this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
            this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
            if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
            {
                choice = true;
            }
            return choice;
        }

        /// <summary>
        /// Shows a reboot notice with a Cancel option and returns true only for ACCEPT. Before
        /// returning true, it syncs the stored WindowState preference with the current window when
        /// ConnectionSettings.ShowDialog is set. Any exception in that registry block is swallowed,
        /// so the user's answer still counts.
        /// </summary>
        private bool RebootSystemMessage(string messageKey, string updateTitles = "")
        {
            bool result = false;
            // Example: the localized text, a blank line, and then one bullet line per update,
            // built by InstallUpdates as "•  Title\r\n". Callers after the install pass no titles,
            // which leaves only the trailing blank line.
            this.message = ResourceManager.GetString(messageKey, new string[0]) + "\r\n\r\n" + updateTitles;
            this.title = ResourceManager.ProductName;
            this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.INFORMATIONWITHCANCEL;
            mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
            if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
            {
                try
                {
                    if (Tvt.ConnectionSettings.ConnectionSettings.ShowDialog)
                    {
                        Tvsukernel.Properties.Settings.Default.Save();
                        // Read the registry key to make sure the GUI will show up after reboot
                        if (System.Windows.WindowState.Maximized == mainframe.WindowState)
                        {
                            // Maximized window with "Normal" stored: the value is rewritten to
                            // "Maximized". The else branch handles the opposite case. When the
                            // stored value already matches the window, nothing is written.
                            if ("Normal".Equals(RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "WindowState").ToString()))
                            {
                                RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                    "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "WindowState", "Maximized");
                            }
                        }
                        else if (System.Windows.WindowState.Maximized != mainframe.WindowState)
                        {
                            if ("Maximized".Equals(RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "WindowState").ToString()))
                            {
                                RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                    "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "WindowState", "Normal");
                            }
                        }
                    }
                }
                catch 
                {
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Exports update history to WMI first, while the SDK is still running, if that option is
        /// on. It then shuts the SDK down, requests the restart, closes the log, ends the UNCServer
        /// process when a kill function is registered, and finally exits the environment.
        /// </summary>
        private void RebootSystem()
        {
            if (EnvironmentManager.ExportToWmi)
            {
                UpdateHistoryManager uhm = new UpdateHistoryManager();
                uhm.ExportUpdateHistoryToWmi();
            }
            this.sdk.ShutDownApplication();
            Tvsu.Util.ExitWindows.RestartSystem();
            this.logger.Close();
            if (DllImportWrapper.KillProcessFunc != null)
            {
                DllImportWrapper.KillProcessFunc("UNCServer.exe");
            }
            Tools.SUExitEnvironment();
        }

        /// <summary>
        /// Creates the WPF App and MainFrame and registers this controller. It then opens the
        /// screen already named in model.CurrentScreen. Names not listed here, such as UP_TO_DATE,
        /// are not opened by this method. Run blocks until the application shuts down, so this call
        /// returns only at exit.
        /// </summary>
        public void StartGUI(bool showsplash)
        {
            Startup.MyApp = new App();
            Startup.MyApp.InitializeComponent();
            logger.Info("Starting GUI...");
            
            this.mainframe = new MainFrame();
            
            logger.Info("MainFrame created successfully");

            mainframe.SetController(this);

            // Each branch calls the same handler a button would use. This way a restored session
            // rebuilds its data, for example a new ProgressThread for search or install, rather
            // than only switching the view.
            if(this.model.CurrentScreen.Equals(ScreenNames.WELCOME))
            {
                logger.Info("GUI -- Welcome screen");
                this.BackToMain(this, EventArgs.Empty);
            }
            else if (this.model.CurrentScreen.Equals(ScreenNames.SEARCH_PROGRESS))
            {
                logger.Info("GUI -- Search Progress screen");
                this.SearchUpdates(this, EventArgs.Empty);
            }
            else if(this.model.CurrentScreen.Equals(ScreenNames.PICK_LIST))
            {
                logger.Info("GUI -- Pick List screen");
                this.SetPickList();
            }
            else if (this.model.CurrentScreen.Equals(ScreenNames.DEFERRED))
            {
                logger.Info("GUI -- Deferred screen");
                this.ShowDeferred(this, EventArgs.Empty);
            }
            else if (this.model.CurrentScreen.Equals(ScreenNames.RESULTS))
            {
                logger.Info("GUI -- Results screen");
                this.ShowResults();
            }
            else if (this.model.CurrentScreen.Equals(ScreenNames.INSTALL_PROGRESS))
            {
                logger.Info("GUI -- Install Progress screen");
                this.ShowInstallProgress(this, EventArgs.Empty);
            }
            else if (this.model.CurrentScreen.Equals(ScreenNames.HISTORY))
            {
                logger.Info("GUI -- HISTORY screen");
                this.ShowHistory(this, EventArgs.Empty);
            }

            // Pumps pending UI work so the first screen is drawn before the splash window is
            // removed.
            App.DoEvents();
            Tools.KillSplash();

            // The metrics consent dialog is offered only on a manual launch.
            // ShowMetricsConfirmationDialog applies its own policy checks as well.
            if(MetricCollection.LaunchMode == "manual")
            {
                this.ShowMetricsConfirmationDialog();
            }

            Startup.MyApp.Run(mainframe);
        }

        /// <summary>
        /// Returns whether the window may close. A failing question dialog counts as ACCEPT.
        /// DONOTSHOW also closes and stores "NO" so later closes skip the question. On a progress
        /// screen the thread is stopped with "EXIT". Only a CancelSuccessful result lets the window
        /// close; otherwise closing is set and this method keeps returning false.
        /// </summary>
        public bool AskBeforeClosing()
        {
            logger.Info("Close System Update?");
            bool closeApp = false;
            Tvsukernel.Dialogs.Messages.MessageChoice choice = Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT;

            if (!this.closing)
            {
                // The expired-update notice and deletion run before the close question, even if
                // the user then decides not to close.
                if (expirednotsupported)
                {
                    DeleteExpiredAndNotSupportedUpdates();
                }

                // The question is skipped while a reboot install is running or when the setting
                // says not to ask. closeApp is then true without any dialog.
                if (!this.rebooting && Tools.ParseTrueFalse(environment.AskBeforeClosing))
                {
                    try
                    {
                        choice = Tvsukernel.Dialogs.Messages.ShowStaticMessage(ResourceManager.GetString("CLOSE_APPLICATION_MESSAGE", new string[0]), ResourceManager.ProductName, Tvsukernel.Dialogs.Messages.MessageType.QUESTION, true);
                    }
                    catch(Exception)
                    {
                        choice = Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT;
                    }

                    if (choice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
                    {
                        closeApp = true;
                    }
                    else if (choice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.DONOTSHOW))
                    {
                        closeApp = true;
                        environment.AskBeforeClosing = "NO";
                    }
                }
                else
                {
                    closeApp = true;
                }

                if (closeApp && isprogressscreen)
                {
                    // A paused install gets its own question first. If the user does not confirm,
                    // the thread is resumed. In both cases Stop("EXIT") follows.
                    if (pausing)
                    {
                        pausing = false;

                        bool cancel = CancelPausedInstallation();

                        if (!cancel)
                        {
                            progressthread.Pause(false);
                        }
                    }

                    if (this.progressthread.Stop("EXIT").Equals(ProgressThread.ThreadStatus.CancelSuccessful))
                    {
                        this.exiting = true;
                        closeApp = true;
                    }
                    else
                    {
                        logger.Info("Critical process running... Application will close when the process finishes.");
                        this.closing = true;
                        closeApp = false;
                    }
                }
            }

            logger.Info("Application will close now? " + closeApp.ToString());

            return closeApp;
        }

        /// <summary>
        /// Called during license processing, so the dialogs are marshalled to the UI thread.
        /// Accepting the package license returns true. Declining gives a second-chance question,
        /// and only ACCEPT there returns true. Any other first choice returns false.
        /// </summary>
        public bool AskForLicenseAgreement(Update u)
        {
            logger.Info("Asking for user approval on a License agreement: " + u.Title);

            bool choice = false;
            // GetLicense supplies the path that ShowPackageLicense passes to the text dialog as
            // the content source.
            this.filepath = this.sdk.GetLicense(u);
            this.dialogtitle = u.Title;
            this.licenseType = LicenseNotice.LicenseType.PackageLicense;
            this.mainframe.Dispatcher.Invoke(new Action(this.ShowPackageLicense));
            if (this.licenseaccepted.Equals((object) LicenseNotice.Choice.DECLINE))
            {
                this.message = ResourceManager.GetString("PACKAGE_LICENSE_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
                logger.Info("A second-chance for accepting a package license is displayed for: " + u.Title);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                if (this.messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
                {
                    choice = true;
                }
            }
            else if (this.licenseaccepted.Equals((object) LicenseNotice.Choice.ACCEPT))
            {
                choice = true;
            }            
            logger.Info("User accepted " + u.Title + "? " + choice.ToString());
            return choice;
        }

        /// <summary>
        /// Any open message is hidden first so the notice is not stacked on top of it. ACCEPT
        /// clears only the session flag, so the notice can return in a later session. DONOTSHOW
        /// clears the persistent setting. Any other answer returns false. When the session flag is
        /// already off, the method returns true with no dialog.
        /// </summary>
        public bool DisplayLicenseNotice(LicenseNotice.LicenseType type)
        {
            logger.Info("Displaying License Notice.");

            //Hide any messages currently being displayed.
            this.model.Messages.HideMessage();
            
            bool choice = false;

            if (this.model.SessionDisplayLicenseOnPickList)
            {
                this.licenseType = type;
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowLicenseNotice));
                if (this.licensenoticechoice.Equals((object)LicenseNotice.Choice.ACCEPT))
                {
                    choice = true;
                    this.model.SessionDisplayLicenseOnPickList = false;
                }
                else if (this.licensenoticechoice.Equals((object)LicenseNotice.Choice.DONOTSHOW))
                {
                    choice = true;
                    this.model.DisplayLicenseOnPickList = false;
                }
            }
            else
            {
                choice = true;
            }

            return choice;
        }

        /// <summary>
        /// Maps an exception type to a localized message box. The first matching is-check wins, so
        /// a subclass must be tested before its base class or it takes the base class's text. A few
        /// types return without showing anything. Any unlisted type ends in the generic severe
        /// message at the bottom.
        /// </summary>
        public void ShowErrorMessage(Exception e)
        {
            if (this.exiting)
            {
                return;
            }
            this.model.Messages.HideMessage();

            // Whatever the user answers, the SDK is shut down, the application is restarted and
            // this process exits. ACCEPT only adds the utsaccepted registry value first.
            if (e is RestartNeededException)
            {
                this.message = ResourceManager.GetString("MSG_UTS", new string[0]);
                this.title = ResourceManager.GetString("TXT_UTS_TITLE", new string[0]);
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.INFORMATION;
                logger.Info("UTS will be applied.", e);
                
                //Ask user for Accepting the UTS
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                if (this.messagechoice == Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT)
                {
                    RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\General", "utsaccepted", "true");
                }

                // Shut down the application              
                this.sdk.ShutDownApplication();

                // The GUI is closed, now let's launch TVT again
                SuSdk.RestartApplication();

                this.logger.Close();
                Tools.SUExitEnvironment();
                return;
            }
            if (e is EgatherException)
            {
                this.message = ResourceManager.GetString("HELLO_ERR_PROCESS", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error while gathering user information.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if(e is MappingInterfaceException)
            {
                this.message = ResourceManager.GetString("HELLO_ERR_PROCESS", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error while gathering user information.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is HelloProcessException)
            {
                this.message = ResourceManager.GetString("HELLO_ERR_PROCESS", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error while gathering user information.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is CertificateValidationException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_INVALID_SERVER", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error establishing a trusted connection.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is DownloadException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_DOWNLOADING", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error while downloading packages.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is ConnectException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_HTTPS", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unable to connect.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is NotEnoughDiskSpace)
            {
                this.message = ResourceManager.GetString("MSG_ERR_NOT_ENGH_SPACE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Not enough disk space.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            // A proxy login the user cancelled is not reported as an error.
            if (e is ProxyAuthenticationCanceledException)
            {
                return;
            }
            if (e is ProxyAuthenticationException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_PROXY_PASSWORD", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Incorrect authentication information provided.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is ProxyConnectionException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_PROXY", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unable to connect to Proxy server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is SocksConnectionException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_SOCKS", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unable to connect to Socks server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is AutoScriptEvaluationException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_AUTOPROXY", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error evaluating autoconfiguration script.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is ConnectionFailureException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_CONNECT_FAILURE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unable to connect to the local repository.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is Tvt.Helpcenter.LocalRepositoryIndexProcessor.LocalRepositoryDatabaseException)
            {
                this.message = ResourceManager.GetString("CORRUPTED_DATABASE_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("The Local Repository database was deleted, or is corrupted.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is HelpCenterServiceDisableException)
            {
                this.message = ResourceManager.GetString("QUEST_DISABLED_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Contact Quest is disabled.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            // Only logged. No message is shown when nothing is found for this system.
            if (e is NoResultsFoundException)
            {
                logger.Info("No results found on Quest for the current system.", e);
                return;
            }
            if (e is HelpCenterInvalidServerException)
            {
                this.message = ResourceManager.GetString("QUEST_NO_HTTPS_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error trying to connect to an invalid Server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            // All three catalog lookup failures share one text, and the ErrorShowSupportLink type
            // adds a support link to the box.
            if (e is CatalogNotFoundException || e is CatalogDescNotFoundException || e is CatalogDescEmptyException)
            {
                this.message = ResourceManager.GetString("CATALOG_NOT_FOUND_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ErrorShowSupportLink;
                logger.Info("Error trying to connect to an invalid Server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is CatalogErrorException)
            {
                // Only this exact message text selects the CRC variant. Any other
                // CatalogErrorException gets the general catalog text.
                if (e.Message == "CRC Match Failed")
                {
                    this.message = ResourceManager.GetString("CATALOG_CRC_ERROR_MESSAGE", new string[0]);
                }
                else
                {
                    this.message = ResourceManager.GetString("CATALOG_ERROR_MESSAGE", new string[0]);
                }

                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error trying to connect to an invalid Server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is PackageContentServerProtocolException)
            {
                this.message = ResourceManager.GetString("MSG_ERR_INVALID_SERVER", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Error contacting the Content Server.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            // Only a FileNotFoundException naming SocksSSLConnector.dll gets the redistributable
            // notice. Other missing files fall through to the generic message.
            if (e is FileNotFoundException && e.Message != null && e.Message.Contains("SocksSSLConnector.dll"))
            {
                this.message = ResourceManager.GetString("REDISTRIBUTABLE_REQUIRED_TEXT", new string[0]) + "\n\nMicrosoft Visual C++ 2013 Redistributable Package (x86)\n\n" + ResourceManager.GetString("REDISTRIBUTABLE_REQUIRED2_TEXT", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unknown error was encountered.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            if (e is UnknownException)
            {
                this.message = ResourceManager.GetString("QUEST_UNAVAILABLE_MESSAGE", new string[0]);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                logger.Info("Unknown error was encountered.", e);
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            // User cancellation and hosted repository failures end silently here.
            if (e is Tvsu.Engine.UserCancelException)
            {
                return;
            }

            if (e is Tvsu.Engine.HostedRepositoryException)
            {
                return;
            }

            // This text is a fixed string and is not taken from the resources.
            this.message = "Exception Not Expected was encountered!";
            this.title = ResourceManager.ProductName;
            this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
            this.logger.Severe("This exception was NOT expected. This is supposed to never be logged.", e);
            this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
        }

        /// <summary>
        /// Same exit sequence as RebootSystem, without the WMI export and without the restart
        /// request.
        /// </summary>
        public void ShutdownApplication()
        {
            logger.Info("Shutting down the application");
            this.sdk.ShutDownApplication();
            logger.Close();
            if (DllImportWrapper.KillProcessFunc != null)
            {
                DllImportWrapper.KillProcessFunc("UNCServer.exe");
            }
            Tools.SUExitEnvironment();
        }

        /// <summary>
        /// Looks for updates left in the RESUME or RESUMEDEFERRED state. If there are any, the
        /// paused state is deleted from the SDK before the question, whatever the answer. The
        /// question is skipped and false returned when another message is visible. On ACCEPT an
        /// install thread is created for the saved lists and the install screen is shown. A true
        /// result makes SearchUpdates skip the search.
        /// </summary>
        public bool OnFirstRunResume()
        {
            bool choice = false;
            Update[] resumableUpdates = sdk.GetUpdatesByStatus(UpdateStatus.RESUME);
            Update[] deferredResumableUpdates = sdk.GetUpdatesByStatus(UpdateStatus.RESUMEDEFERRED);
            if (resumableUpdates.Length != 0 || deferredResumableUpdates.Length != 0)
            {
                sdk.DeletePauseUpdates();
                if (!model.Messages.IsVisible)
                {
                    message = ResourceManager.GetString("LAST_SAVED_INSTALLATION_MESSAGE", new string[0]);
                    title = ResourceManager.ProductName;
                    messagetype = Tvsukernel.Dialogs.Messages.MessageType.QUESTION;
                    mainframe.Dispatcher.Invoke(new Action(ShowMessage));
                    if (messagechoice.Equals(Tvsukernel.Dialogs.Messages.MessageChoice.ACCEPT))
                    {
                        choice = true;
                    }
                }
                if (choice)
                {
                    progressthread = new ProgressThread(this, ProgressThread.ProgressType.INSTALL);
                    model.UpdatesToInstall = resumableUpdates;
                    model.UpdatesToDefer = deferredResumableUpdates;
                    model.CurrentScreen = ScreenNames.INSTALL_PROGRESS;
                    // Switches the main frame into pause-and-resume mode before the install screen
                    // is set.
                    mainframe.SetPauseAndResumeMode();
                    SetScreen(ScreenNames.INSTALL_PROGRESS, installevents);
                }
            }
            return choice;
        }
        
        /// <summary>
        /// The consent dialog appears only when no policy decides the setting and the stored value
        /// is neither "YES" nor "NO", for example when it is unset. Any failure is swallowed, so
        /// the dialog simply does not appear.
        /// </summary>
        public void ShowMetricsConfirmationDialog()
        {
            try
            {
                if (null == EnvironmentManager.IsMetricsEnabledByPolicy() &&
                    !"YES".Equals(EnvironmentManager.Instance.MetricsEnabled) &&
                    !"NO".Equals(EnvironmentManager.Instance.MetricsEnabled))
                {
                    ResourceManager.Nls = NlsResources.Instance;
                    MetricsSetting ms = new MetricsSetting();
                    ms.ShowDialog();

                    MetricCollection.AppOpened("manual");
                }
            }
            catch
            {
            }

            return;
        }

        #region Business Logic that should be moved from the Logic layer!

        /// <summary>
        /// Returns true when at least one update is visible, not declined, not DOWNLOADED and not
        /// RECOMMENDED. It returns false for an empty array.
        /// </summary>
        public static bool HasImportantUpdates(Update[] ups)
        {
            bool findImportantUpdate = false;
            foreach (Update update in ups)
            {
                // Only RECOMMENDED is excluded, so CRITICAL and every other severity count as
                // important.
                if (!update.Package.Hide && 
                    update.Status != UpdateStatus.DECLINED && 
                    update.Status != UpdateStatus.DOWNLOADED && 
                    SeverityType.RECOMMENDED != update.Package.Severity.Type)
                {
                    findImportantUpdate = true;
                    break;
                }
            }
            return findImportantUpdate;
        }

        /// <summary>
        /// Same visibility and status filters as HasImportantUpdates, but only CRITICAL severity
        /// matches. Example: a hidden CRITICAL update and a visible RECOMMENDED one give false, and
        /// an empty array also gives false.
        /// </summary>
        public static bool HasCriticalUpdates(Update[] ups)
        {
            bool isCritical = false;
            foreach (Update update in ups)
            {
                if (!update.Package.Hide && 
                    update.Status != UpdateStatus.DECLINED && 
                    update.Status != UpdateStatus.DOWNLOADED && 
                    SeverityType.CRITICAL == update.Package.Severity.Type)
                {
                    isCritical = true;
                    break;
                }
            }

            return isCritical;
        }

        #endregion

        #region Event handlers. They are called when the user do something.

        /// <summary>
        /// A resumable install takes priority: when OnFirstRunResume starts it, no search is
        /// started.
        /// </summary>
        private void SearchUpdates(object sender, EventArgs args)
        {
            if (OnFirstRunResume())
            {
                return;
            }

            this.logger.Info("Starting the Search process...");
            // A new SEARCH thread replaces any earlier one before the progress screen appears.
            this.progressthread = new ProgressThread(this, ProgressThread.ProgressType.SEARCH);
            this.SetScreen(ScreenNames.SEARCH_PROGRESS, searchprogressevents);
        }

        /// <summary>
        /// Reloads update data from the SDK before reading DOWNLOADED updates. Those updates then
        /// pass through LoadCoreqsProcessor, and the screen is given the pick list handlers.
        /// </summary>
        private void ShowDeferred(object sender, EventArgs args)
        {
            this.logger.Info("Displaying the Deferred Updates screen...");
            sdk.ReloadUpdateData();
            Update[] deferred = this.sdk.GetUpdatesByStatus(UpdateStatus.DOWNLOADED);
            AbstractUpdateProcessor proc = new LoadCoreqsProcessor();
            this.model.DeferredUpdates = proc.ProcessUpdates(deferred);
            this.SetScreen(ScreenNames.DEFERRED, picklistevents);
        }

        private void ShowScheduler(object sender, EventArgs args)
        {
            this.logger.Info("Displaying the Schedule Updates screen...");
            this.SetScreen(ScreenNames.SCHEDULE_UPDATES, this.settingsevents);
        }

        private void ShowHistory(object sender, EventArgs args)
        {
            this.logger.Info("Displaying the Installation History screen...");
            // History is made of three status groups: installed, cancelled, and waiting for a
            // reboot. The screen is set with no handlers.
            this.model.HistoryUpdates = Tools.JoinLists(Tools.JoinLists(this.sdk.GetUpdatesByStatus(UpdateStatus.INSTALLED), this.sdk.GetUpdatesByStatus(UpdateStatus.INSTALL_CANCELLED)), this.sdk.GetUpdatesByStatus(UpdateStatus.NEEDS_REBOOT));
            
            this.SetScreen(ScreenNames.HISTORY, null);
        }

        private void ShowHidden(object sender, EventArgs args)
        {
            this.logger.Info("Displaying the Hidden Updates screen...");
            // Reloading first means updates declined earlier in this session show up in the hidden
            // list.
            sdk.ReloadUpdateData();
            this.model.HiddenUpdates = this.sdk.GetUpdatesByStatus(UpdateStatus.DECLINED);
            this.SetScreen(ScreenNames.HIDDEN, this.hiddenevents);
        }

        /// <summary>
        /// Used by StartGUI to restore an install in progress. The OOBE flag selects a preset list;
        /// otherwise READY_TO_INSTALL updates are used. rebooting is set without any prompt when
        /// any update needs a forced or required reboot, and nothing here clears it.
        /// </summary>
        private void ShowInstallProgress(object sender, EventArgs args)
        {
            this.logger.Info("Displaying the Install Progress screen...");

            this.progressthread = new ProgressThread(this, ProgressThread.ProgressType.INSTALL);

            if (Tvsu.Environment.EnvironmentManager.BDefaultUpdate)
            {
                model.UpdatesToInstall = Tvsu.Environment.EnvironmentManager.UpdatesToInstallForOOBE;
            }
            else
            {
                model.UpdatesToInstall = sdk.GetUpdatesByStatus(UpdateStatus.READY_TO_INSTALL);
            }

            if (model.UpdatesToInstall != null && model.UpdatesToInstall.Length > 0)
            {
                foreach (Update update in model.UpdatesToInstall)
                {
                    if (update.Package.Reboot != null)
                    {
                        if (update.Package.Reboot.Type == RebootType.RebootForced || update.Package.Reboot.Type == RebootType.RebootRequired)
                        {
                            rebooting = true;
                            break;
                        }
                    }
                }
            }

            this.model.CurrentScreen = ScreenNames.INSTALL_PROGRESS;
            this.SetScreen(ScreenNames.INSTALL_PROGRESS, installevents);
        }

        private void CancelSearch(object sender, EventArgs args)
        {
            this.logger.Info("Canceling the search process...");

            // Stop is called only after the user confirms. CancelSearching also returns false
            // while another message is visible.
            if (CancelSearching())
            {
                this.progressthread.Stop("CANCEL");
            }
        }

        /// <summary>
        /// Shows the pick list and then records whether expired or invalid-repository updates
        /// exist. This is the only place expirednotsupported becomes true.
        /// </summary>
        public void SetPickList()
        {
            this.logger.Info("Setting Pick List screen...");

            this.model.Messages.HideMessage();

            this.SetScreen(ScreenNames.PICK_LIST, picklistevents);

            if (sdk.GetUpdatesByStatus(UpdateStatus.EXPIRED).Length > 0 ||
                sdk.GetUpdatesByStatus(UpdateStatus.INVALID_REPOSITORY).Length > 0)
            {
                expirednotsupported = true;
            }
        }

        /// <summary>
        /// The hidden-update counter is reset on every return to the welcome screen. ShowResults
        /// resets it as well.
        /// </summary>
        public void BackToMain()
        {
            this.logger.Info("Setting Welcome screen...");
            this.SetScreen(ScreenNames.WELCOME, searchevents);
            this.model.HiddenUpdatesCount = 0;
        }

        public void ShowUpToDate()
        {
            this.logger.Info("Setting Up2Date screen...");

            this.model.Messages.HideMessage();
            
            this.SetScreen(ScreenNames.UP_TO_DATE, up2dateevents);
        }

        /// <summary>
        /// Without an offer package, the pick list must be the current control, because the cast
        /// below fails on any other screen.
        /// </summary>
        private void ReviewUpdates(object sender, EventArgs args)
        {
            this.logger.Info("Setting Review screen...");

            // When an offer package exists, the Review screen is opened without the expired-update
            // cleanup or the disk-space check. Those run in EvritraOfferPage before the offer
            // screen instead.
            if (null != EnvironmentManager.OfferPackage)
            {
                this.SetScreen(ScreenNames.REVIEW_UPDATES, reviewevents);
                return;
            }
            else
            {
                if (expirednotsupported)
                {
                    DeleteExpiredAndNotSupportedUpdates();
                }

                // Example: 3 GB needed against 2 GB free shows the warning and stays on the pick
                // list. With 2 GB needed and 3 GB free, the review screen opens.
                if (((PickList)mainframe.CurrentControl).DiskSpaceNeeded > FreeDiskSpace)
                {
                    logger.Info("Disk space alert!");
                    message = ResourceManager.GetString("DISK_SPACE_MESSAGE", new string[0]);
                    title = ResourceManager.ProductName;
                    messagetype = Tvsukernel.Dialogs.Messages.MessageType.WARNING;
                    // Event handlers run on the UI thread, so the message is shown directly and
                    // not through Dispatcher.Invoke.
                    ShowMessage();
                    return;
                }
                else
                {
                    this.SetScreen(ScreenNames.REVIEW_UPDATES, reviewevents);
                }
            }
        }

        /// <summary>
        /// Expired updates are deleted before the cancel question, so they are gone even when the
        /// user chooses to stay on the pick list.
        /// </summary>
        private void CancelPickList(object sender, EventArgs args)
        {
            this.logger.Info("Canceling Pick List...");

            if (expirednotsupported)
            {
                DeleteExpiredAndNotSupportedUpdates();
            }

            if (CancelInstallation())
            {
                this.BackToMain();
            }
        }

        /// <summary>
        /// Shows the notice, deletes through the SDK, and clears the flag, in that order. Callers
        /// check the flag first, so a second call in the same pick list session does not happen.
        /// </summary>
        private void DeleteExpiredAndNotSupportedUpdates()
        {
            logger.Info("Deleting Expired and Not Supported updates...");
            
            message = ResourceManager.GetString("INVALID_UPDATES_MESSAGE", new string[0]);
            title = ResourceManager.ProductName;
            messagetype = Tvsukernel.Dialogs.Messages.MessageType.INFORMATION;
            ShowMessage();

            sdk.DeleteExpiredAndNotSupportedUpdates();
            expirednotsupported = false;
        }

        /// <summary>
        /// The sender is the link control. Its MyParent is either an UpdatePanel or a ReviewUpdate,
        /// and anything else fails the cast. Every exception is swallowed, so a failure just shows
        /// no readme.
        /// </summary>
        private void ShowDetails(object sender, EventArgs args)
        {
            try
            {
                logger.Info("Displaying readme...");
                UserControl parent = (UserControl)(((Tvsukernel.CustomControls.SUHyperLink)sender).MyParent);
                Update upd = null;
                if (parent is Tvsukernel.CustomControls.UpdatePanel)
                {
                    upd = ((Tvsukernel.CustomControls.UpdatePanel)parent).Update;
                }
                else
                {
                    upd = ((Tvsukernel.CustomControls.ReviewUpdate)parent).UpdateDetails.Update;
                }
                LicenseNotice.ShowTextDialog(sdk.GetReadme(upd), upd.Title, LicenseNotice.LicenseType.Readme);
            }
            catch (Exception)
            {
            }
        }

        //this method shows the Package's license, NOT the system's license!
        private void ShowLicense(object sender, EventArgs args)
        {
            logger.Info("Displaying license...");

            UserControl parent = (UserControl)(((Tvsukernel.CustomControls.SUHyperLink)sender).MyParent);
            Update upd;
            if (parent is Tvsukernel.CustomControls.UpdatePanel)
            {
                upd = ((Tvsukernel.CustomControls.UpdatePanel)parent).Update;
            }
            else
            {
                upd = ((Tvsukernel.CustomControls.ReviewUpdate)parent).UpdateDetails.Update;
            }
            LicenseNotice.ShowTextDialog(sdk.GetLicense(upd), upd.Title, LicenseNotice.LicenseType.Readme);
        }

        private void HideUpdate(object sender, EventArgs args)
        {
            logger.Info("Hiding update: " + ((Tvsukernel.CustomControls.UpdatePanel)((Tvsukernel.CustomControls.SUHyperLink)sender).MyParent).Update.Title);
            Update declUpdate = ((Tvsukernel.CustomControls.UpdatePanel)((Tvsukernel.CustomControls.SUHyperLink)sender).MyParent).Update;

            // Declining through the SDK is what moves the update to the DECLINED list that
            // ShowHidden later shows. The counter feeds the results summary.
            Sdk.DeclineUpdate(declUpdate);
            this.model.HiddenUpdatesCount++;
        }

        private void EmptyPickList(object sender, EventArgs args)
        {            
            logger.Info("Pick List got empty...");

            if (expirednotsupported)
            {
                DeleteExpiredAndNotSupportedUpdates();
            }

            // Cleared so the results screen does not report updates skipped for missing AC power
            // from an earlier round.
            EnvironmentManager.UpdatesToIgnoreDueToNoACPower = null;
            // An empty summary: zero counts except for the updates hidden in this session, and no
            // reboot flags.
            this.model.InstallationSummary = new ResultsInfo(0, null, 0, 0, this.model.HiddenUpdatesCount, false, false);
            this.ShowResults();
        }

        /// <summary>
        /// Here the sender is the URL string itself, not a control. The request goes to the UNC
        /// server only when its process is running; otherwise nothing happens. An exception while
        /// sending shows the open-URL error.
        /// </summary>
        private void ShowUrl(object sender, EventArgs e)
        {
            logger.Info("Displaying url...");

            string url = (string)sender;
            try
            {
                if (ProcessRunningUtil.IsProcessRunning(EnvironmentManager.UncServerProcess))
                {
                    Connector conn = UNCAuthenticator.UNCConnector;
                    conn.DoEvent(UNCAction.ShowUrl, url);
                }
            }
            catch (Exception ex)
            {
                this.message = ResourceManager.GetString("MSG_ERR_OPEN_URL", new string[0]);
                logger.Info("Can open the url ", ex);
                this.title = ResourceManager.ProductName;
                this.messagetype = Tvsukernel.Dialogs.Messages.MessageType.ERROR;
                this.mainframe.Dispatcher.Invoke(new Action(this.ShowMessage));
                return;
            }
            
        }

        #endregion

        #region Event handlers.

        private void SetPickList(object sender, EventArgs args)
        {
            this.SetPickList();
        }

        /// <summary>
        /// With an offer package: clean up expired updates, and when coming from the pick list,
        /// check disk space before opening the offer screen. Without one, this acts as back or
        /// forward. From the pick list it goes to review; from any other screen, such as review, it
        /// goes back to the pick list.
        /// </summary>
        private void EvritraOfferPage(object sender, EventArgs args)
        {
            if (null != EnvironmentManager.OfferPackage)
            {
                if (expirednotsupported)
                {
                    DeleteExpiredAndNotSupportedUpdates();
                }

                // The type test comes first, so from the review screen the disk check is skipped
                // and the offer screen opens directly.
                if (this.mainframe.CurrentControl is PickList
                        && ((PickList)mainframe.CurrentControl).DiskSpaceNeeded > FreeDiskSpace)
                {
                    logger.Info("Disk space alert!");
                    message = ResourceManager.GetString("DISK_SPACE_MESSAGE", new string[0]);
                    title = ResourceManager.ProductName;
                    messagetype = Tvsukernel.Dialogs.Messages.MessageType.WARNING;
                    ShowMessage();
                    return;
                }
                else
                {
                    this.SetScreen(ScreenNames.LENOVOOFFER, evritraOfferevents);
                }
            }
            else
            {
                if (this.mainframe.CurrentControl is PickList)
                {
                    this.ReviewUpdates(null, null);
                }
                else
                {
                    this.SetPickList(null, null);
                }
            }
        }

        /// <summary>
        /// Requires the review screen as the current control. LicenseHandling decides which updates
        /// may be installed or deferred, and any failure there shows the error and returns to the
        /// welcome screen. When both result lists are empty, nothing happens. Otherwise reboot
        /// needs are checked, the user may be prompted, and an install thread starts only if the
        /// flow may go on.
        /// </summary>
        private void InstallUpdates(object sender, EventArgs args)
        {
            logger.Info("Installing updates...");

            Tvsukernel.FlowScreens.ReviewUpdates reviewScreen = (Tvsukernel.FlowScreens.ReviewUpdates)mainframe.CurrentControl;
            LicenseHandling licenseHandling;            
            
            try
            {
                licenseHandling = new LicenseHandling(reviewScreen.UpdatesToInstall, reviewScreen.UpdatesToDefer, reviewScreen.AllUpdates, this);
                licenseHandling.ProcessUpdates();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
                BackToMain();
                return;
            }

            // Example: 2 updates to install and 1 to defer give 3, so the install flow continues.
            // When both lists are empty, the method ends quietly.
            if (licenseHandling.InstallDetails.Length + licenseHandling.DeferDetails.Length > 0)
            {
                logger.Info("**About to Install " + licenseHandling.InstallDetails.Length +
                    " updates.\n**About to Defer " + licenseHandling.DeferDetails.Length + " updates.");

                //Check if the package is selected from aggregation screen.
                EnvironmentManager.PackageFromUser = true;
                this.model.UpdatesToInstall = licenseHandling.InstallDetails;
                this.model.UpdatesToDefer = licenseHandling.DeferDetails;

                bool rebootRequired = false, rebootDelayed = false, proceedToInstall = false;
                // One pass sets both flags. If any update is RebootDelayed, the delayed prompt
                // wins below even when forced or required updates are also present, and rebooting
                // is then not set.
                foreach (Update update in licenseHandling.InstallDetails)
                {
                    if (update.Package.Reboot != null)
                    {
                        if (update.Package.Reboot.Type == RebootType.RebootDelayed)
                        {
                            rebootDelayed = true;
                        }
                        else if (update.Package.Reboot.Type == RebootType.RebootForced ||
                            update.Package.Reboot.Type == RebootType.RebootRequired)
                        {
                            rebootRequired = true;
                        }
                    }
                }

                if (rebootDelayed || rebootRequired)
                {
                    // Example titles block: "•  Title A\r\n•  Title B\r\n", listing only the
                    // updates that carry one of the three reboot types.
                    char bullet = '\u2022';
                    String bulletIndentation = bullet + "  ";
                    String updateTitles = string.Empty;

                    foreach (Update u in licenseHandling.InstallDetails)
                    {
                        if (u.Package.Reboot != null)
                        {
                            if (u.Package.Reboot.Type == RebootType.RebootDelayed ||
                                u.Package.Reboot.Type == RebootType.RebootForced ||
                                u.Package.Reboot.Type == RebootType.RebootRequired)
                            {
                                updateTitles += bulletIndentation + u.Title + "\r\n";
                            }
                        }
                    }

                    logger.Info("Updates selected to install require a system reboot...");

                    if (rebootDelayed)
                    {
                        // Only an accepted prompt lets the install go ahead. If it is declined,
                        // proceedToInstall stays false and no ProgressThread is started, so the
                        // Review screen stays as it is.
                        if (RebootSystemMessage("REBOOTDELAYED_BEFORE_INSTALL_MESSAGE", updateTitles))
                        {
                            proceedToInstall = true;
                            this.forceRebootDueToRebootDelayed = true;
                            EnvironmentManager.HasRebootDelayed = true;
                        }
                    }
                    else if (RebootSystemMessage("REBOOT_BEFORE_INSTALL_MESSAGE2", updateTitles))
                    {
                        proceedToInstall = true;
                        this.rebooting = true;
                    }
                }
                // licenseHandling.InstallDetails has no updates which require reboot.
                else
                {
                    proceedToInstall = true;
                }
                
                // proceedToInstall is true when no reboot is needed or when the user accepted the
                // reboot prompt.
                if (proceedToInstall.Equals(true))
                {
                    #region RebootDelayed exclude update routine
                    // Cleared on every install attempt. It is filled again below only when running
                    // on battery with delayed-reboot updates.
                    EnvironmentManager.UpdatesToIgnoreDueToNoACPower = null;
                    if (rebootDelayed)
                    {
                        // If SU run without AC power connected, RebootDelayed updates will not be downloaded/installed.
                        if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online)
                        {
                            EnvironmentManager.UpdatesToIgnoreDueToNoACPower = null;
                            List<Update> ignoreDueToNoACPower = new List<Update>();
                            List<Update> updatesToInstallOnThisRound = new List<Update>();
                            // Each RebootDelayed update, together with its detector's child
                            // updates at any depth, goes to the ignore list and is marked as
                            // cancelled.
                            foreach (Update rebootDelayedUpdate in licenseHandling.InstallDetails)
                            {
                                if (rebootDelayedUpdate.Package.Reboot != null && rebootDelayedUpdate.Package.Reboot.Type == RebootType.RebootDelayed)
                                {
                                    IgnoreChildUpdates(rebootDelayedUpdate, ref ignoreDueToNoACPower);
                                }
                            }

                            // Keeps the remaining updates in their original order without
                            // duplicates. Example: [A delayed with child B, B, C] on battery gives
                            // ignore [A, B] and install [C].
                            foreach (Update update in licenseHandling.InstallDetails)
                            {
                                if (!ignoreDueToNoACPower.Contains(update)
                                    && !updatesToInstallOnThisRound.Contains(update))
                                {
                                    updatesToInstallOnThisRound.Add(update);
                                }
                            }

                            this.model.UpdatesToInstall = updatesToInstallOnThisRound.ToArray();
                            EnvironmentManager.UpdatesToIgnoreDueToNoACPower = ignoreDueToNoACPower.ToArray();
                        }
                    }
                    #endregion

                    // The picker mode selects the thread type: NORMAL gives a plain install, and
                    // any other mode installs deferred updates.
                    if (EvritraOffer.Mode.Equals(PickList.PickListMode.NORMAL))
                    {
                        this.progressthread = new ProgressThread(this, ProgressThread.ProgressType.INSTALL);
                    }
                    else
                    {
                        this.progressthread = new ProgressThread(this, ProgressThread.ProgressType.INSTALLDEFERRED);
                    }
                    this.SetScreen(ScreenNames.INSTALL_PROGRESS, installevents);
                }
            }
        }

        /// <summary>
        /// Walks depth first through the detector's child updates. The list is passed by reference
        /// and checked before each add, so an update reached twice is listed once.
        /// LoadUpdateDetector must run before Detector is read.
        /// </summary>
        private void IgnoreChildUpdates(Update u, ref List<Update> ignoreDueToNoACPower)
        {
            if (!ignoreDueToNoACPower.Contains(u))
            {
                ignoreDueToNoACPower.Add(u);
            }

            RecordInstallCancelledMetricEvent(u);

            u.LoadUpdateDetector();
            if (u.Detector != null && u.Detector.ChildUpdates != null)
            {
                foreach (Update child in u.Detector.ChildUpdates)
                {
                    IgnoreChildUpdates(child, ref ignoreDueToNoACPower);
                }
            }
        }

        /// <summary>
        /// A null update is skipped. Otherwise the update is stamped with the current time in
        /// ticks, marked INSTALL_CANCELLED in both databases, and reported to metrics as cancelled
        /// for missing AC power.
        /// </summary>
        private void RecordInstallCancelledMetricEvent(Update upd)
        {
            if (null != upd)
            {
                upd.InstallDate = DateTime.Now.Ticks;
                DataBase.Instance.ChangeStatus(upd, UpdateStatus.INSTALL_CANCELLED);
                DataBase.Instance.ChangeInstallDate(upd);
                UpdateTaskListDataBase.Instance.ChangeUpdateTaskStatus(upd.Package.Id, UpdateTaskStatus.Canceled);
                // An empty installed version is reported as "none". Example: no installed version
                // and new version 1.2 gives "none,1.2"; installed 1.0 gives "1.0,1.2".
                string version = string.Empty == upd.Package.InstalledVersion ? "none" : upd.Package.InstalledVersion;
                version = version + ","+ upd.Package.Version;               
                // A user name containing the temporary-account prefix is reported as "user", and
                // every other account as "admin".
                string installedBy = System.Environment.UserName.Contains("evritra_tmp_") ? "user" : "admin";
                Tvsu.Util.MetricCollection.InstallUpdate(Tvsu.Util.MetricCollection.LaunchMode, upd.Id, upd.Title, upd.Package.Severity.Type.ToString(), "canceled", upd.RepositoryType.ToString(),
                                  version, installedBy, "Cancelled-ACAdapterNotPluggedIn", "");
            }
        }

        /// <summary>
        /// Nothing happens unless the general cancel question is accepted. A paused install then
        /// gets the paused question, and a negative answer resumes the thread. Stop("CANCEL") is
        /// called in both cases. Only a successful cancel clears rebooting.
        /// </summary>
        private void CancelInstall(object sender, EventArgs args)
        {
            if (CancelInstallation())
            {
                if (pausing)
                {
                    pausing = false;

                    bool cancel = CancelPausedInstallation();

                    if (!cancel)
                    {
                        progressthread.Pause(false);
                    }
                }

                logger.Info("User canceled the installation...");

                if (this.progressthread.Stop("CANCEL").Equals(ProgressThread.ThreadStatus.CancelSuccessful))
                {
                    this.rebooting = false;
                }
            }
        }

        /// <summary>
        /// The sender must be a Button, otherwise nothing happens. The button is disabled during
        /// the call to block repeated clicks. Its label and the pausing flag change only when Pause
        /// reports success, so a failed toggle leaves both as they were.
        /// </summary>
        private void PauseInstall(object sender, EventArgs args)
        {
            Button button = sender as Button;
            if (button != null)
            {
                button.IsEnabled = false;

                if (!pausing)
                {
                    if(progressthread.Pause(true))
                    {
                        // The resource lookup receives a single "0" argument along with the key.
                        button.Content = ResourceManager.GetString("CONTINUE_TEXT", new string[] { "0" });
                        pausing = true;
                    }
                }
                else
                {
                    if (progressthread.Pause(false))
                    {
                        button.Content = ResourceManager.GetString("PAUSE_TEXT", new string[] { "0" });
                        pausing = false;
                    }
                }

                button.IsEnabled = true;
            }
        }

        public void ShowResults()
        {
            this.logger.Info("Displaying install results...");
            // Any open message is hidden first so it does not cover the results.
            this.model.Messages.HideMessage();
            
            this.SetScreen(ScreenNames.RESULTS, resultsevents);
            this.model.HiddenUpdatesCount = 0;
        }

        /// <summary>
        /// A forced reboot uses the countdown path. An optional reboot is offered only if no reboot
        /// was already agreed before the install, so the user is not asked twice: an agreed one
        /// restarts at once.
        /// </summary>
        public void ShowRebootMessage()
        {
            if (this.model.InstallationSummary.ForceRebootNeeded)
            {
                GUIManager.RebootSystemWithCountingDown();
            }
            else if (this.model.InstallationSummary.RebootNeeded)
            {
                // Declining the optional prompt leaves the system running, and nothing further
                // happens here.
                if (this.rebooting || RebootSystemMessage("REBOOT_AFTER_INSTALL_MESSAGE"))
                {
                    this.RebootSystem();
                }
            }
        }

        private void BackToMain(object sender, EventArgs args)
        {
            this.BackToMain();
        }

        /// <summary>
        /// NotifyOptions 0 or 2 need the schedule license notice while its session flag is set.
        /// ACCEPT clears the session flag, and DONOTSHOW clears the persistent one. Any other
        /// answer leaves choice false, so nothing is saved and the screen stays open. Other options
        /// save directly.
        /// </summary>
        private void SaveSettings(object sender, EventArgs args)
        {
            logger.Info("Save button pressed...");

            bool choice = false;
            SchedulerInfo scheInfo = ((ScheduleUpdates)this.mainframe.CurrentControl).SchedulerInfo;

            if (scheInfo.NotifyOptions == 0 || scheInfo.NotifyOptions == 2)
            {

                if (this.model.SessionDisplayLicenseOnSettings)
                {
                    this.licenseType = LicenseNotice.LicenseType.ScheduleLicense;
                    this.mainframe.Dispatcher.Invoke(new Action(this.ShowLicenseNotice));
                    if (this.licensenoticechoice.Equals((object)LicenseNotice.Choice.ACCEPT))
                    {
                        choice = true;
                        this.model.SessionDisplayLicenseOnSettings = false;
                    }
                    else if (this.licensenoticechoice.Equals((object)LicenseNotice.Choice.DONOTSHOW))
                    {
                        choice = true;
                        this.model.DisplayLicenseOnSettings = false;
                    }
                }
                else
                {
                    choice = true;
                }
            }
            else
            {
                choice = true;
            }
            if (choice)
            {
                // Metrics are recorded before the task is written, so they are sent even if
                // SaveTaskScheduler fails silently.
                ScheduleinfoMetricCollection(scheInfo);

                SaveTaskScheduler(scheInfo);
                logger.Info("Saving scheduler information...");
                this.model.SchedulerInfo = scheInfo;
                this.BackToMain();
            }
        }

        /// <summary>
        /// collection the schedule updates settings to metric
        /// </summary>
        private void ScheduleinfoMetricCollection(SchedulerInfo scheInfo)
        {
            // Example: enabled, TypeOfUpdates 1, NotifyOptions 0 and IncludeReboot gives ("on",
            // "on", "downloadinstall_includereboot"). When disabled, the action string stays
            // empty.
            string enabled = "";
            string updateEnabled = "";
            string actionString = "";

            if (scheInfo.Enabled == true)
            {
                // unlock all of the update type 
                if (scheInfo.TypeOfUpdates == 0)
                {
                    enabled = "on";
                    updateEnabled = "off";
                }
                else
                {
                    enabled = "on";
                    updateEnabled = "on";
                }

                if (scheInfo.NotifyOptions == 0)
                {
                    if (scheInfo.IncludeReboot == true)
                    {
                        actionString = "downloadinstall_includereboot";
                    }
                    else
                    {
                        actionString = "downloadinstall_excludereboot";
                    }
                }
                else
                {
                    actionString = "notifyonly";
                }
            }
            else
            {
                enabled = "off";
                updateEnabled = "off";
            }

            MetricCollection.ScheduledUpdates(enabled, updateEnabled, actionString);
        }

        /// <summary>
        /// Splits RunAtKey at ':' into hour, minute and second. A key with fewer than three parts
        /// throws, and that exception is swallowed like every other one here. An enabled schedule
        /// with any non-digit in those parts returns without writing anything. A disabled schedule
        /// sends "deleteone" to the scheduler tool.
        /// </summary>
        private void SaveTaskScheduler(SchedulerInfo scheInfo)
        {
            try
            {
                int argument = 6;
                string hour = scheInfo.RunAtKey.Split(':')[0];
                string minute = scheInfo.RunAtKey.Split(':')[1];
                string second = scheInfo.RunAtKey.Split(':')[2];
                string updateTask = "";

                if (scheInfo.Enabled)
                {
                    foreach (string part in new string[] { hour, minute, second })
                    {
                        foreach (char ch in part)
                        {
                            if (!char.IsDigit(ch))
                            {
                                return;
                            }
                        }
                    }

                    // RECOMMENDED maps NOTIFY, DOWNLOADANDINSTALL and the reboot variant to 4, 5
                    // and 6; other types map them to 1, 2 and 3. An unmatched key keeps the
                    // default of 6.
                    if (scheInfo.TypeOfUpdatesKey == "RECOMMENDED")
                    {
                        if (scheInfo.NotifyOptionsKey == "NOTIFY")
                        {
                            argument = 4;
                        }
                        if (scheInfo.NotifyOptionsKey == "DOWNLOADANDINSTALL")
                        {
                            argument = 5;
                        }
                        if (scheInfo.NotifyOptionsKey == "DOWNLOADANDINSTALL -INCLUDEREBOOT")
                        {
                            argument = 6;
                        }
                    }
                    else
                    {
                        if (scheInfo.NotifyOptionsKey == "NOTIFY")
                        {
                            argument = 1;
                        }
                        if (scheInfo.NotifyOptionsKey == "DOWNLOADANDINSTALL")
                        {
                            argument = 2;
                        }
                        if (scheInfo.NotifyOptionsKey == "DOWNLOADANDINSTALL -INCLUDEREBOOT")
                        {
                            argument = 3;
                        }
                    }

                    string day = string.Empty;
                    // Frequency 0 converts the day name through DayOfWeek, so "Monday" becomes
                    // "1". Otherwise RunOn is padded to two digits, so 5 becomes "05".
                    if (scheInfo.Frequency == 0) 
                    {
                        day = ((int)Enum.Parse(typeof(DayOfWeek), scheInfo.RunOnKey, true)).ToString();
                    }
                    else
                    {
                        day = scheInfo.RunOn.ToString("00");
                    }
                    // Example: hour 09, minute 30, second 00, day 1, frequency 0 and argument 2
                    // give "... T09:30:00 day=1 frequency=0 argument=2" after the fixed date
                    // prefix.
                    updateTask = "update time=2000-01-01T" + hour + ":" + minute + ":" + second + " day=" + day + " frequency=" + scheInfo.Frequency.ToString("0") + " argument=" + argument;
                    RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\Scheduler", "SchedulerSettingChangedByUser", "YES");
                }
                else
                {
                    updateTask = "deleteone";
                }
                
                string dir = EnvironmentManager.InstallDirectory;
                // A trailing backslash is removed, so "C:\Dir\" is passed as "C:\Dir".
                if (dir.EndsWith("\\"))
                {
                    dir = dir.Substring(0, dir.Length - 1);
                }

                // Example: " /execute susetsched.exe /arguments deleteone /directory C:\Dir /type
                // COMMAND ".
                string action = ACTION_PARAM + "susetsched.exe" + ARGS_PARAM + updateTask
                                + DIRECTORY_PARAM + dir + INSTALL_TYPE_PARAM;
                Executor ex = new Executor(action);
                ex.Execute();
            }
            catch
            {
            }
        }

        
        /// <summary>
        /// Asks for confirmation only when the schedule screen reports changes. Without changes it
        /// returns to the welcome screen at once.
        /// </summary>
        private void CancelSettings(object sender, EventArgs args)
        {
            logger.Info("Cancel button pressed...");
            if (((ScheduleUpdates)this.mainframe.CurrentControl).ChangesMade)
            {
                if (CancelOperation())
                {
                    this.BackToMain();
                }
            }
            else
            {
                this.BackToMain();
            }
        }

        /// <summary>
        /// The sender must be an SUButton whose MyParent is a ReviewUpdate. The update is read
        /// twice, once for the log line and once for the restore.
        /// </summary>
        private void RestoreUpdate(object sender, EventArgs args)
        {
            logger.Info("Restoring hidden update: " + ((Tvsukernel.CustomControls.ReviewUpdate)((Tvsukernel.CustomControls.SUButton)sender).MyParent).UpdateDetails.Update.Title);
            this.sdk.RestoreDeclinedUpdates(new Update[] 
            { 
                ((Tvsukernel.CustomControls.ReviewUpdate)((Tvsukernel.CustomControls.SUButton)sender).MyParent).UpdateDetails.Update 
            });
        }

        #endregion
    }
}
