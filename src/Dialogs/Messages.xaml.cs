/*
 * Shows a modal message window for a given text, title and MessageType, and reports the user's
 * choice. ShowStaticMessage builds the window through the private constructor. That constructor
 * stores the checkbox flag, then has AdjustComponent pick the icon, an optional support-site line
 * and the button labels through SetButtons. The window is owned by MainFrame when one exists,
 * otherwise by the current foreground window, and is shown with ShowDialog. Button, title-bar and
 * checkbox handlers set the choice field before closing, and the static method returns it; the
 * last created window stays in a static field, which HideMessage uses to close it from code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Tvsukernel.FlowScreens;
using Tvsukernel.Logic;
using Tvt.UNC_Authenticator;
using UNCRemoting;

namespace Tvsukernel.Dialogs
{
    /// <summary>
    ///     Interaction logic for Messages.xaml
    /// </summary>
    public partial class Messages
    {
        /// <summary>
        /// Result read by ShowStaticMessage after the dialog closes; AdjustComponent presets it to
        /// CANCEL, so any close path that does not set it reports CANCEL.
        /// </summary>
        private MessageChoice choice;
        private TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Most recently created dialog, shared by every Messages object; ShowStaticMessage
        /// overwrites it on each call and HideMessage acts on it.
        /// </summary>
        private static Messages instance;
        /// <summary>
        /// Whether the do-not-show-again checkbox is offered; SetButtons and Window_Loaded both
        /// read it.
        /// </summary>
        private bool showcheckbox;
        /// <summary>
        /// Decides the icon, the button labels and whether pressing OK counts as ACCEPT; on the
        /// parameterless constructor path it is never assigned and keeps its default, the first
        /// member ErrorShowSupportLink.
        /// </summary>
        private MessageType type;

        public enum MessageChoice
        {
            ACCEPT,
            CANCEL,
            DONOTSHOW,
            /// <summary>
            /// Alias with the same underlying value as ACCEPT, so OK and ACCEPT compare equal.
            /// </summary>
            OK = ACCEPT
        }

        public enum MessageType
        {
            ErrorShowSupportLink,
            ERROR,
            QUESTION,
            WARNING,
            INFORMATION,
            LICENSE,
            RETRY,
            INSTALLNOW,
            INFORMATIONWITHCANCEL
        }

        /// <summary>
        /// Win32 call returning the handle of the window the user is working in, used as the owner
        /// when no MainFrame exists; the search-path attribute limits loading of user32.dll to the
        /// System32 folder.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Private, so outside code sees the result only through ShowStaticMessage's return value.
        /// </summary>
        private MessageChoice Choice
        {
            get { return choice; }
        }

        public Messages()
        {
            logger.Fine("Creating Message Dialog");

            InitializeComponent();
            // Fallback path: no text, title, type or button labels are set here, only the default
            // choice and the OK handler.
            AdjustComponent();
        }

        private Messages(string m, string title, MessageType t, bool check)
        {
            logger.Fine("Creating Message Dialog");

            InitializeComponent();

            // Must be stored before AdjustComponent runs, because SetButtons, called from there,
            // reads this flag.
            showcheckbox = check;

            AdjustComponent(m, title, t);
        }

        private void AdjustComponent(string m, string title, MessageType t)
        {
            logger.Fine("Adjusting Message");

            // load content and title
            tb_content.Text = m;
            tb_title.Text = title;
            // Stored before the switch and SetButtons, which both read the field rather than the
            // parameter.
            type = t;

            // Collapsed by default; only the ErrorShowSupportLink branch can make it visible, and
            // only when its resource string splits as expected.
            tb_SupportSite.Visibility = Visibility.Collapsed;

            // change the icon dependent on MessageType
            switch (type)
            {
                case MessageType.ErrorShowSupportLink:
                    infoIcon.Source = ResourceManager.Error;
                    InitEvritraSupportWebSite();
                    break;
                case MessageType.ERROR:
                    infoIcon.Source = ResourceManager.Error;
                    break;
                case MessageType.WARNING:
                    infoIcon.Source = ResourceManager.Warning;
                    break;
                case MessageType.INFORMATION:
                case MessageType.RETRY:
                case MessageType.INFORMATIONWITHCANCEL:
                    infoIcon.Source = ResourceManager.Info;
                    break;
                case MessageType.QUESTION:
                case MessageType.LICENSE:
                case MessageType.INSTALLNOW:
                    infoIcon.Source = ResourceManager.Question;
                    break;
            }

            SetButtons();

            // Preset so that Cancel, the title-bar close button or any other way of closing leaves
            // CANCEL unless an OK path changes it.
            choice = MessageChoice.CANCEL;

            // Attached after SetButtons, so for INFORMATIONWITHCANCEL the btn_OK_Click handler
            // added there runs first and UserAccepted second.
            btn_OK.Click += UserAccepted;
        }
        /// <summary>
        /// Builds the support line from a localized sentence containing a marker: the text before
        /// the marker, then a hyperlink, then the text after it.
        /// </summary>
        private void InitEvritraSupportWebSite()
        {
            string text = ResourceManager.GetString("VISIT_EVRITRA_SUPPORT_FOR_MORE");
            string marker = "?????";
            // RemoveEmptyEntries drops empty pieces, so a missing marker, a marker at the very
            // start or end, or two markers all give a count other than 2, and the line stays
            // collapsed.
            string[] splittext = text.Split(new string[] { marker }, StringSplitOptions.RemoveEmptyEntries);
            if (splittext != null && splittext.Length == 2)
            {
                tb_SupportSite.Inlines.Add(splittext[0]);
                Hyperlink supportLink = new Hyperlink();
                if (text.Contains(marker))
                {
                    // Screen readers get the whole sentence with the marker replaced by a fixed
                    // site name, while the visible link text comes from a separate resource.
                    string accessibleName = text.Replace(marker, "Evritra Support Website");
                    AutomationProperties.SetName(supportLink, accessibleName);
                }
                supportLink.Inlines.Add(ResourceManager.GetString("EVRITRA_SUPPORT_WEBSITE"));
                supportLink.Click += link_Click;
                tb_SupportSite.Inlines.Add(supportLink);
                tb_SupportSite.Inlines.Add(splittext[1]);
                tb_SupportSite.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens the support site through the connector; when both EnvironmentManager.MTM and
        /// SerialNumber are non-empty they are appended as sn and mtm query parameters, otherwise
        /// the bare base address is opened.
        /// </summary>
        private void link_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://support.vendor.example/";
            if (!string.IsNullOrEmpty(EnvironmentManager.Instance.MTM) && !string.IsNullOrEmpty(EnvironmentManager.Instance.SerialNumber))
            {
                url += "qrcode?";
                url += "sn=" + EnvironmentManager.Instance.SerialNumber;
                url += "&";
                url += "mtm=" + EnvironmentManager.Instance.MTM;
            }
            // Any exception from fetching the connector or raising the event is caught and
            // dropped, so the click then has no visible effect.
            try
            {
                Connector connector = UNCAuthenticator.UNCConnector;
                connector.DoEvent(UNCAction.OpenWebsiteAction, url);
            }
            catch
            {
            }
        }

        //  Fallback
        private void AdjustComponent()
        {
            logger.Fine("Adjusting Message");

            // Gives the parameterless window the same CANCEL default and OK handler; because type
            // keeps ErrorShowSupportLink, pressing OK here yields CANCEL unless the checkbox is
            // ticked.
            choice = MessageChoice.CANCEL;
            btn_OK.Click += UserAccepted;
        }

        /// <summary>
        /// A ticked "do not show again" box wins over the type; ERROR, ErrorShowSupportLink and
        /// WARNING leave the choice at CANCEL even when the OK button is pressed.
        /// </summary>
        private void UserAccepted(object sender, EventArgs args)
        {
            // INFORMATIONWITHCANCEL is in neither branch, so it keeps the ACCEPT that btn_OK_Click
            // set just before.
            if (cb_acceptAlways.IsChecked == true)
                choice = MessageChoice.DONOTSHOW;
            else if (type.Equals(MessageType.QUESTION) || type.Equals(MessageType.LICENSE) || type.Equals(MessageType.INSTALLNOW) || type.Equals(MessageType.INFORMATION) || type.Equals(MessageType.RETRY))
                choice = MessageChoice.ACCEPT;

            Close();
        }

        /// <summary>
        /// Blocks until the dialog closes and returns its choice. The first attempt assigns an
        /// owner; if anything there throws, ShowDialog included, a fresh window is built and shown
        /// without an owner. An exception in that second attempt is not caught and reaches the
        /// caller.
        /// </summary>
        public static MessageChoice ShowStaticMessage(string message, string title, MessageType t, bool check = false)
        {
            bool needRetry = false;

            try
            {
                instance = new Messages(message, title, t, check);
                // The full message text is written to the log at Info level.
                TvsuLogger.Instance.Info("Showing " + t + " Message: < " + message + " >");
                instance.Topmost = true;

                // Without MainFrame there is no WPF window to own the dialog, so the native
                // foreground handle is set as owner through WindowInteropHelper.
                if (MainFrame.Instance == null)
                {
                    var interop = new WindowInteropHelper(instance);
                    interop.Owner = GetForegroundWindow();
                }
                else
                {
                    //attach the parent window to MainFrame window, if message window is child of parent window it will minimize with its parent
                    instance.Owner = MainFrame.Instance;
                }

                instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                instance.ShowDialog();
            }
            catch (Exception)
            {
                needRetry = true;
            }

            // The retry repeats the setup but assigns no owner.
            if (needRetry)
            {
                instance = new Messages(message, title, t, check);
                TvsuLogger.Instance.Info("Showing " + t + " Message: < " + message + " >");
                instance.Topmost = true;

                instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                instance.ShowDialog();
            }

            // After a failed first attempt this is the choice from the retry window.
            return instance.Choice;
        }



        /// <summary>
        /// ERROR, ErrorShowSupportLink, WARNING and INFORMATION get only an OK button; the other
        /// types show Cancel as well, with type-specific labels on both buttons.
        /// </summary>
        private void SetButtons()
        {
            //check box visible
            if (showcheckbox)
            {
                cb_acceptAlways.Visibility = Visibility.Visible;
                cb_acceptAlways.Focusable = true;

                tb_acceptAlways.Text = ResourceManager.GetString("DO_NOT_SHOW_MESSAGE_TEXT");
            }
            else
            {
                cb_acceptAlways.Visibility = Visibility.Hidden;
                cb_acceptAlways.Focusable = false;
                // Hidden still reserves layout space, so the height is also set to 0 to take the
                // box out of the layout.
                cb_acceptAlways.Height = 0;
            }


            // default set to "OK"
            if (type == MessageType.ERROR
                || type == MessageType.ErrorShowSupportLink
                || type == MessageType.WARNING
                || type == MessageType.INFORMATION
                )
            {
                // Only the OK_TEXT lookup is guarded here; if it throws, the failure is logged and
                // a literal OK is used.
                try
                {
                    // try to get from we the OK_TEXT
                    btn_OK.Content = ResourceManager.GetString("OK_TEXT");
                }
                catch (Exception e)
                {
                    // OK_TEXT Value not available.. using hardcoded value
                    logger.Severe("No Nls object was found, using hardcoded 'OK'", e);
                    btn_OK.Content = "OK";
                }
                // Cancel is hidden and removed from keyboard focus, leaving OK as the only button;
                // closing by other means still yields CANCEL.
                btn_Cancel.Visibility = Visibility.Hidden;
                btn_Cancel.Focusable = false;
            }

            // if Message is of Type Question then set to YES/No buttons
            else if (type == MessageType.QUESTION)
            {
                btn_OK.Content = ResourceManager.GetString("YES_TEXT");
                btn_Cancel.Content = ResourceManager.GetString("NO_TEXT");
                btn_Cancel.Visibility = Visibility.Visible;
                btn_Cancel.Focusable = true;
            }

            // if Message is of Type License then set to ACCEPT/DECLINE buttons
            else if (type == MessageType.LICENSE)
            {
                btn_OK.Content = ResourceManager.GetString("ACCEPT_TEXT");
                btn_Cancel.Content = ResourceManager.GetString("DECLINE_TEXT");
                btn_Cancel.Visibility = Visibility.Visible;
                btn_Cancel.Focusable = true;
            }
            else if (type == MessageType.RETRY)
            {
                // RETRY pairs its retry label with the same decline text that LICENSE uses.
                btn_OK.Content = ResourceManager.GetString("AU_RETRY_TEXT");
                btn_Cancel.Content = ResourceManager.GetString("DECLINE_TEXT");
                btn_Cancel.Visibility = Visibility.Visible;
                btn_Cancel.Focusable = true;
            }
            else if (type == MessageType.INSTALLNOW)
            {
                btn_OK.Content = ResourceManager.GetString("AU_INSTALL_NOW_TEXT");
                btn_Cancel.Content = ResourceManager.GetString("AU_INSTALL_LATER_TEXT");
                btn_Cancel.Visibility = Visibility.Visible;
                btn_Cancel.Focusable = true;
            }
            else if (type == MessageType.INFORMATIONWITHCANCEL)
            {
                try{
                    // try to get from we the cancel_text
                    btn_OK.Content = ResourceManager.GetString("OK_TEXT");
                    // Extra handler only for this type, since UserAccepted alone would leave
                    // CANCEL for INFORMATIONWITHCANCEL; this one sets ACCEPT and closes before
                    // UserAccepted runs.
                    btn_OK.Click += btn_OK_Click;
                    btn_Cancel.Content = ResourceManager.GetString("CANCEL_TEXT");
                }
                catch (Exception e)
                {
                    // A failure in any of the three lookups falls back to literal labels on both
                    // buttons.
                    logger.Severe("No Nls object was found, using hardcoded 'OK'", e);
                    btn_OK.Content = "OK";
                    btn_Cancel.Content = "Cancel";
                }

                btn_Cancel.Visibility = Visibility.Visible;
                btn_OK.Focusable = true;


            }
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            choice = MessageChoice.ACCEPT;
            Close();
        }

        /// <summary>
        /// Closes the dialog from code by raising the Click event on the Cancel button of the
        /// window in the static field, so the result is whatever that button's handlers set.
        /// Dispatcher.Invoke runs this on the UI thread of the object it is called on, and any
        /// exception inside is swallowed.
        /// </summary>
        public void HideMessage()
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (instance != null)
                    {
                        instance.btn_Cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            choice = MessageChoice.CANCEL;
            Close();
        }

        /// <summary>
        /// Sets automation names from the displayed texts, then sizes the content column and row to
        /// the message.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // set accessibilityname of TextBlock if it is used for the accessibilityname of
            // certain controls.
            tb_title.SetValue(AutomationProperties.NameProperty, tb_title.Text);
            tb_content.SetValue(AutomationProperties.NameProperty, tb_content.Text);

            double width = 0;
            // Multi-line text: the column takes the width of the widest line measured at size
            // 10.5, and the row grows by 20 per line break from a base of 35, so two line breaks
            // give 35 + 2 * 20 = 75.
            if (tb_content.Text.Contains("\n"))
            {
                double lineBreaks;
                string[] lines = tb_content.Text.Split('\n');
                foreach (var line in lines)
                {
                    if (line != null && ResourceManager.MeasureTextSize(line, 10.5).Width > width)
                    {
                        width = ResourceManager.MeasureTextSize(line, 10.5).Width;
                    }
                }

                lineBreaks = System.Text.RegularExpressions.Regex.Matches(tb_content.Text, "\n").Count;

                columnMiddle.Width = new GridLength(width);
                RowContent.Height = new GridLength(35 + 20 * lineBreaks);
            }
            else
            {
                // Single-line text gets half its measured width, so a measured width of 400 gives
                // a 200-wide column.
                columnMiddle.Width = new GridLength(ResourceManager.MeasureTextSize(tb_content.Text, 10.5).Width / 2);
            }

            if (btn_Cancel.Visibility != Visibility.Visible)
            {
                btn_OK.Margin = new Thickness(0, 5, 7, 12);
            }

            if (!showcheckbox)
            {
                // Without the checkbox its row shrinks to a height of 10.
                RowCheckbox.Height = new GridLength(10);
            }

            btn_OK.Focus();
        }
        /// <summary>
        /// Control window buttons in titlebar: close button
        /// </summary>
        private void OnWindowCloseClick(object sender, RoutedEventArgs e)
        {
            // Title-bar close always reports CANCEL, even with the checkbox ticked.
            choice = MessageChoice.CANCEL;
            Close();
        }
        /// <summary>
        /// Drag window
        /// </summary>
        private void OnWindowBKLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so the button state is checked
            // before calling it.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
