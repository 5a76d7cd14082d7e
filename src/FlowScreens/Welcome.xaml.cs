/*
 * Builds the welcome screen. The constructor shows only the third shared MainFrame button and
 * loads a welcome document into the rich text box; the scheduler lock option picks which document.
 * If the formatted load throws, the same file is read again as plain text. The document's plain
 * text becomes the box's accessible name. The FocusScreen methods wire the third button as the
 * Next action and focus it. A hyperlink asks the UNC connector to open a fixed support page in a
 * browser.
 */
namespace Tvsukernel.FlowScreens
{
    using Tvsu.Util.Log;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Navigation;
    using Tvsukernel.Logic;
    using Tvt.UNC_Authenticator;
    using UNCRemoting;
    using System.Windows.Automation;

    /// <summary>
    /// This is the main content for Welcome
    /// </summary>
    public partial class Welcome : UserControl, FocusScreen
    {
        #region Fields
        TvsuLogger logger = TvsuLogger.Instance;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Welcome(Tvsu.Util.Tools.SchedulerLockOption schedulerlock)
        {
            InitializeComponent();
            // Runs after InitializeComponent, because SetNLSTexts fills rtb_welcome, noteHyperLink
            // and hyperLinkTxt, which that call creates.
            AdjustComponent(schedulerlock);
        }

        #endregion

        #region FocusScreen Implementation

        public void SetFocusScreen()
        {
            MainFrame.Instance.btn_3.Focus();
        }

        public void SetActions(System.Windows.RoutedEventHandler[] eh)
        {
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_3);
            // Clearing first stops handlers added by earlier screens to the shared button from
            // also firing. eh must hold at least one handler.
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_3, eh[0]);
            MainFrame.Instance.btn_3.Content = ResourceManager.GetString("NEXT_TEXT", "0");
        }

        #endregion

        #region Methods
        /// <summary>
        /// Adjusts the frame buttons and loads the welcome texts
        /// </summary>
        private void AdjustComponent(Tvsu.Util.Tools.SchedulerLockOption schedulerlock)
        {

            logger.Fine("Adjusting Welcome Panel");
            MainFrame.Instance.btn_1.Visibility = System.Windows.Visibility.Collapsed;
            MainFrame.Instance.btn_2.Visibility = System.Windows.Visibility.Collapsed;
            MainFrame.Instance.btn_3.Visibility = System.Windows.Visibility.Visible;

            MainFrame.Instance.btn_1.Focusable = false;
            MainFrame.Instance.btn_2.Focusable = false;
            MainFrame.Instance.btn_3.Focusable = true;
            MainFrame.Instance.btn_3.IsEnabled = true;
            SetNLSTexts(schedulerlock);

        }

        private void SetNLSTexts(Tvsu.Util.Tools.SchedulerLockOption schedulerlock)
        {
            logger.Fine("Loading Welcome Panel NLS Strings");

            string raw_rtb = "";

            try
            {
                // A Partial or Full lock selects the NoScheduler text; any other option uses the
                // standard welcome text.
                if (schedulerlock == Tvsu.Util.Tools.SchedulerLockOption.Partial || schedulerlock == Tvsu.Util.Tools.SchedulerLockOption.Full)
                    LoadFile(ResourceManager.WelcomeTextNoScheduler, rtb_welcome, ref raw_rtb);
                else
                    LoadFile(ResourceManager.WelcomeText, rtb_welcome, ref raw_rtb);
            }
            catch (FileNotFoundException ex)
            {
                // No retry is made in this case, so raw_rtb keeps its empty value.
                logger.Severe("Welcome file was not found!", ex);
            }
            catch (System.Exception ex)
            {
                // The retry reads the same file as plain text.
                logger.Info("Error trying to load Welcome text as RTF, will use Plain stream type", ex);
                // An exception thrown by this retry is not caught here and escapes from the
                // constructor.
                if (schedulerlock == Tvsu.Util.Tools.SchedulerLockOption.Partial || schedulerlock == Tvsu.Util.Tools.SchedulerLockOption.Full)
                    LoadFile(ResourceManager.WelcomeTextNoScheduler, rtb_welcome, ref raw_rtb, true);
                else
                    LoadFile(ResourceManager.WelcomeText, rtb_welcome, ref raw_rtb, true);
            }

            rtb_welcome.IsDocumentEnabled = true;
            AutomationProperties.SetName(noteHyperLink, ResourceManager.GetString("CLICK_HERE_TO_LEARN_MORE_TEXT"));
            hyperLinkTxt.Text = ResourceManager.GetString("CLICK_HERE_TO_LEARN_MORE_TEXT");
            // raw_rtb holds the loaded document's plain text, so screen readers announce the
            // welcome content. It stays empty if no file was loaded.
            rtb_welcome.SetValue(AutomationProperties.NameProperty, raw_rtb);

            MainFrame.Instance.btn_1.Content = ResourceManager.GetString("NEXT_TEXT");
            MainFrame.Instance.btn_2.Content = ResourceManager.GetString("NEXT_TEXT");
            MainFrame.Instance.btn_3.Content = ResourceManager.GetString("NEXT_TEXT");

        }

        /// <summary>
        /// Loads a text, rtf or xaml file (any file as text when plainText is set) into the rich
        /// text box and returns its plain text
        /// </summary>
        private static void LoadFile(string filename, RichTextBox richTextBox, ref string documentText, bool plainText = false)
        {
            // A null, empty or missing path returns silently, leaving both the box and
            // documentText unchanged.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return;

            using (FileStream stream = File.OpenRead(filename))
            {
                // The range spans the whole document, so Load replaces the existing content
                // instead of appending to it.
                TextRange range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                string dataFormat = DataFormats.Text;
                // An empty extension matches neither comparison below, which forces
                // DataFormats.Text. For example, welcome.rtf loaded with plainText true shows its
                // RTF control words as literal text.
                string extension = plainText ? string.Empty : Path.GetExtension(filename);

                if (string.Compare(extension, ".xaml", true) == 0)
                    dataFormat = DataFormats.Xaml;
                else if (string.Compare(extension, ".rtf", true) == 0)
                    dataFormat = DataFormats.Rtf;

                range.Load(stream, dataFormat);
                // Read after Load, so the result is the parsed text without markup.
                documentText = range.Text;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Connector conn = UNCAuthenticator.UNCConnector;
                // The link's own target in e is not used; this fixed address is always sent. The
                // empty catch means a failed connector lookup or call leaves the click with no
                // effect and no log entry.
                conn.DoEvent(UNCAction.CallBrowser, @"https://support.example/docs/HT102010");
            }
            catch { } 
        }

        #endregion

    }

}
