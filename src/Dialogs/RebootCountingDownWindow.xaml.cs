/*
 * Shows a topmost modal restart prompt with a five-minute on-screen countdown and returns whether
 * the user chose to restart now. ShowWindow builds the window and attaches it to the main frame
 * or, when none exists, to the current foreground window. A one-second timer drives the countdown
 * text, and each tick is marshalled onto the window's dispatcher. Choice starts as CANCEL and only
 * the restart button changes it to ACCEPT, so closing the window any other way returns CANCEL.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using Tvsu.Environment;
using Tvsu.Nls;
using Tvsu.Util.Log;
using System.Runtime.InteropServices;
using Tvsukernel.FlowScreens;
using Tvsukernel.Logic;

namespace Tvsukernel.Dialogs
{
    /// <summary>
    /// Interaction logic for RebootCountingDownWindow.xaml
    /// </summary>
    public partial class RebootCountingDownWindow : Window
    {
        private Messages.MessageChoice choice;
        
        public Messages.MessageChoice Choice { get { return this.choice; } }
        private TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Holds the window most recently created by ShowWindow; the timer callback and the final
        /// return both read it.
        /// </summary>
        static private RebootCountingDownWindow instance;
       
        /// <summary>
        /// Win32 call that returns the handle of the window currently in the foreground; the
        /// search-path attribute limits loading the library to the system directory.
        /// </summary>
        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public extern static IntPtr GetForegroundWindow();
        
        public RebootCountingDownWindow()
        {
            InitializeComponent();
            SetContent();
        }

        private int timeout = 5;

        private void SetContent()
        {
            this.choice = Messages.MessageChoice.CANCEL;
            this.infoIcon.Source = ResourceManager.Warning;
            this.btn_OK.Content = NlsResources.Instance.TranslatedStrings.GetString("REBOOT_NOW");
            // The minutes argument is fixed at "5", which matches the 5:00 start of the countdown
            // in ShowWindow.
            this.tb_content.Text = NlsResources.Instance.TranslatedStrings.GetString("Force_RebootSystem_WithMinutes", new string[1] { "5" });
            this.tb_description.Text = NlsResources.Instance.TranslatedStrings.GetString("Force_RebootSystem_MessageBox_Content") + "\n\n" + NlsResources.Instance.TranslatedStrings.GetString("DontSuspendReminderText");

            AutomationProperties.SetName(this.btn_OK, this.btn_OK.Content.ToString());
            AutomationProperties.SetName(this.tb_content, this.tb_content.Text);
            AutomationProperties.SetName(this.tb_description, this.tb_description.Text);
        }

        public static Messages.MessageChoice ShowWindow()
        {
            bool needRetry = false;
            try
            {
                instance = new RebootCountingDownWindow();
                instance.Topmost = true;
                if (MainFrame.Instance == null)
                {
                    // Without a main frame there is no WPF owner, so the foreground window's
                    // native handle is set as owner through WindowInteropHelper.
                    WindowInteropHelper owner = new WindowInteropHelper(instance);
                    owner.Owner = GetForegroundWindow();
                }
                else
                {
                    instance.Owner = MainFrame.Instance; 
                }
                instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Starts at 5:00, matching the initial XAML text, and decreases by one second per
                // tick down to 0:00, where the timer stops; for example, 4:59 is shown as "4:59",
                // with seconds padded to two digits.
                TimeSpan remains = new TimeSpan(0,5,0);
                TimeSpan interval = new TimeSpan(0, 0, 1);
                // A System.Timers.Timer raises Elapsed on a thread-pool thread, so each tick goes
                // through Dispatcher.Invoke before it touches the text block.
                Timer t = new Timer(1000);
                Task.Factory.StartNew(() =>
                {
                    t.Enabled = true;
                    t.Elapsed += new ElapsedEventHandler((o,e) =>
                    {
                        instance.Dispatcher.Invoke(()=>
                        {
                            remains -= interval;
                            // At or below zero the timer is disabled and 0:00 is shown, while the
                            // window stays open and Choice is unchanged. For 4:59 the
                            // screen-reader name reads "4Minutes59seconds before restart".
                            if (remains <= TimeSpan.Zero)
                            {
                                t.Enabled = false;
                            }
                            instance.tb_countingdown.Text = string.Format("{0:D1}",remains.Minutes) + ":" + string.Format("{0:D2}", remains.Seconds);
                            AutomationProperties.SetName(instance.tb_countingdown, remains.Minutes.ToString() + "Minutes" + remains.Seconds.ToString() + "seconds before restart");
                        });
                    });
                });


                instance.ShowDialog();
                // ShowDialog blocks until the window closes, and only then is the timer stopped
                // and released.
                t.Enabled = false;
                t.Close();
                
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the first window leads to one more
                // attempt below.
                needRetry = true;
            }
            if (needRetry)
            {
                // The retry window has no owner and no countdown timer, so its countdown text
                // stays as set in the XAML.
                instance = new RebootCountingDownWindow();
                instance.Topmost = true;
                instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                instance.ShowDialog();
            }

            return instance.Choice;
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            this.choice = Messages.MessageChoice.ACCEPT;
            this.Close();
        }

       private void OnWindowMinimizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnWindowBKLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        
    }
}
