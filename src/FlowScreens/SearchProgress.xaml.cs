/*
 * Shows the progress of an update search with step labels, a percentage text, a progress bar and a
 * status line. Every member that touches controls goes through Dispatcher.Invoke, so a
 * ProgressThread running on another thread can report through this screen. The ProgressThread
 * setter links the thread back to this screen, and Start, which must come after that setter,
 * starts a Stopwatch and then the thread. The stopwatch limits how often the bar's Tag is
 * refreshed, and it stops at 99 percent or on Cancel. Only the third shared MainFrame button, a
 * cancel, is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tvsu.Util.Log;
using System.Diagnostics;

using Tvsukernel;
using Tvsukernel.CustomControls;
using Tvsukernel.Logic;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// Interaction logic for SearchProgress.xaml
    /// </summary>
    public partial class SearchProgress : UserControl, FocusScreen, ProgressScreen
    {
        #region Private Attributes

        /// <summary>
        /// Set through the ProgressThread property; Start calls it, so it must be set first.
        /// </summary>
        private ProgressThread progressthread;
        private RoutedEventHandler[] eh;
        private TvsuLogger logger = TvsuLogger.Instance;
        /// <summary>
        /// Started by Start and stopped at 99 percent or by Cancel; lLastWatchTime holds its
        /// elapsed milliseconds at the last Tag refresh.
        /// </summary>
        private Stopwatch watch = new Stopwatch();
        long lLastWatchTime = 0;
        #endregion

        #region Public Properties

        public ProgressThread ProgressThread
        {
            set
            {
                // Invoke runs synchronously on the UI thread, so the caller blocks until the link
                // is made; the thread then reports through this screen.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressthread = value;
                    this.progressthread.ProgressScreen = this;
                }));
            }
        }

        public int Percentage
        {
            set
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    percentaje.Text = ResourceManager.GetString("PERCENT_COMPLETE_TEXT", value + "");
                    pb_progress.Value = value;
                    // Tag is refreshed only when more than 3000 ms have passed since the last
                    // refresh: a last refresh at 2000 and a current time of 5500 give 3500, so it
                    // updates and the last refresh becomes 5500.
                    if (watch.ElapsedMilliseconds - lLastWatchTime > 3000)
                    {
                        // Need to change value to force estimation recalculation
                        this.pb_progress.Tag = percentaje.Text;
                        lLastWatchTime = watch.ElapsedMilliseconds;
                    }
                    // At 99 or more the stopwatch stops, which freezes the elapsed time used by
                    // the check above.
                    if (value >= 99 && watch.IsRunning == true)
                        watch.Stop();
                    // The status line is blanked with a space rather than emptied.
                    downloadxofy.Text = " ";
                }));
            }
        }

        public string InstallingUpdate
        {
            set
            {
            }
        }

        public Image ProgressImage
        {
            set
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                }));
            }
        }

        /// <summary>
        /// Same behaviour as Percentage, but the value is passed as an invoke argument instead of
        /// being captured.
        /// </summary>
        public int OverallProgress
        {
            set
            {
                this.Dispatcher.Invoke(new Action<int>(p =>
                {
                    percentaje.Text = ResourceManager.GetString("PERCENT_COMPLETE_TEXT", p + "");
                    pb_progress.Value = p;
                    if (watch.ElapsedMilliseconds - lLastWatchTime > 3000)
                    {
                        // Need to change value to force estimation recalculation
                        this.pb_progress.Tag = percentaje.Text;
                        lLastWatchTime = watch.ElapsedMilliseconds;
                    }
                    if (p >= 99 && watch.IsRunning == true)
                        watch.Stop();
                    downloadxofy.Text = " ";
                }), value);
            }
        }

        #endregion
        public SearchProgress()
        {
            InitializeComponent();
            AdjustComponent();
        }

        #region Public Methods

        /// <summary>
        /// Specifies that a step should be bold
        /// </summary>
        /// <param name="which">Which step</param>
        /// <param name="bold">Bold or not</param>
        public void SetBoldStep(int which, bool bold)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Steps 1 and 2 both map to step1; any other number is ignored.
                switch (which)
                {
                    case 1:
                    case 2:
                        this.step1.Bold = bold;
                        break;
                    case 3:
                        this.step3.Bold = bold;
                        break;
                    case 4:
                        this.step4.Bold = bold;
                        break;
                }
            }));
        }

        /// <summary>
        /// Sets the image for a specific step
        /// </summary>
        /// <param name="which">Which step</param>
        /// <param name="image">Step image</param>
        public void SetStepImage(int which, Step.StepImage image)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // As in SetBoldStep, steps 1 and 2 share step1 and other numbers are ignored.
                switch (which)
                {
                    case 1:
                    case 2:
                        this.step1.Image = image;
                        break;
                    case 3:
                        this.step3.Image = image;
                        break;
                    case 4:
                        this.step4.Image = image;
                        break;
                }
            }));
        }

        public void SetInstallNumber(int current, int total, int progress)
        {
        }

        public void SetPercentage(int val, string downloaded, string total, string remaining)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The percent text changes only for values above 0, so 0 keeps the previous text,
                // while the bar and byte counts are always updated.
                if (val > 0)
                {
                    percentaje.Text = ResourceManager.GetString("PERCENT_COMPLETE_TEXT", val + "");
                }
                downloadxofy.Text = ResourceManager.GetString("BYTES_DOWNLOADED_TEXT", downloaded, total, remaining);
                pb_progress.Value = val;
                if (watch.ElapsedMilliseconds - lLastWatchTime > 3000)
                {
                    // Need to change value to force estimation recalculation
                    this.pb_progress.Tag = percentaje.Text;
                    lLastWatchTime = watch.ElapsedMilliseconds;
                }
                if (val >= 99 && watch.IsRunning == true)
                    watch.Stop();
            }));
        }

        public void OnSearchingRepFolder(string repName, string folderName)
        {
            // The lambda's parameters receive the same two values, but the body reads the captured
            // repName and folderName.
            this.Dispatcher.Invoke(new Action<string, string>((rep, folder) =>
                {
                    if (repName != null)
                    {
                        string strDownloadText = string.Format("{0}: {1}",
                            ResourceManager.GetString("DOWNLOADING_INFORMATION_STEP_TEXT"),
                            repName);
                        // The step label is set only when its text differs.
                        if(strDownloadText != this.step3.Text)
                            this.step3.Text = strDownloadText;
                    }

                    // If building the searching text throws, the error is logged and the
                    // repository name is shown instead.
                    try
                    {
                        if (folderName != null)
                        {
                            this.downloadxofy.Text = ResourceManager.GetString("SEARCHING_TEXT", folderName);
                        }
                    }
                    catch
                    {
                        logger.Logger.Log(Tvt.Util.Log.Level.ERROR, "An exception occurs in OnSearchingRepFolder.");
                        this.downloadxofy.Text = repName;
                    }

                }), repName, folderName);
        }
        /// <summary>
        /// Invokes a method on the GUI
        /// </summary>
        /// <param name="invoker">The action</param>
        public void InvokeMethod(Action invoker)
        {
            // Runs the action synchronously on the UI thread, blocking the caller until it
            // returns.
            this.Dispatcher.Invoke(invoker);
        }

        /// <summary>
        /// Starts the search operation
        /// </summary>
        public void Start()
        {
            // The stopwatch starts before the thread so that timing covers the whole search;
            // progressthread must already be set.
            watch.Start();
            this.progressthread.Start();
        }

        /// <summary>
        /// Stops the search operation
        /// </summary>
        public void Cancel()
        {
            // Stops timing, then disables the cancel button on the UI thread so it can't be
            // pressed again.
            if(watch.IsRunning == true)
                watch.Stop();

            this.Dispatcher.Invoke(new Action(() =>
            {
                MainFrame.Instance.btn_3.IsEnabled = false;
            }));
        }

        #endregion

        #region FocusScreen Members
        /// <summary>
        /// Called from the constructor; hides the first two shared buttons and leaves only the
        /// third enabled and focused before the texts load.
        /// </summary>
        public void AdjustComponent()
        {
            MainFrame.Instance.btn_1.Visibility = System.Windows.Visibility.Hidden;
            MainFrame.Instance.btn_2.Visibility = System.Windows.Visibility.Hidden;
            MainFrame.Instance.btn_3.Visibility = System.Windows.Visibility.Visible;

            MainFrame.Instance.btn_1.Focusable = false;
            MainFrame.Instance.btn_2.Focusable = false;
            MainFrame.Instance.btn_3.Focusable = true;
            MainFrame.Instance.btn_3.IsEnabled = true;
            MainFrame.Instance.btn_3.Focus();
            SetNLSTexts();
        }

        public void SetFocusScreen()
        {
            MainFrame.Instance.btn_3.Focus();
        }

        // Sets the actions that each button is associated to (ALWAYS A "CANCEL")
        public void SetActions(RoutedEventHandler[] eh)
        {
            // eh must hold at least one handler; eh[0] becomes the only action of the third
            // button, whose caption is set to the cancel text.
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_3);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_3, eh[0]);
            MainFrame.Instance.btn_3.Content = ResourceManager.GetString("CANCEL_TEXT", "0");
            this.eh = eh;
        }

        #endregion FocusScreen Members

        #region Private Methods
        // Sets the GUI Text with current culture specified strings
        private void SetNLSTexts()
        {
            // Failures while loading strings are swallowed; no text is set for a second step,
            // which SetBoldStep and SetStepImage map onto step1.
            try
            {
                this.tb_head.Text = ResourceManager.GetString("SEARCHING_FOR_UPDATES_HEADING_TEXT");
                this.step1.Text = ResourceManager.GetString("SEARCHING_AGENT_STEP_TEXT");
                this.step3.Text = ResourceManager.GetString("DOWNLOADING_INFORMATION_STEP_TEXT");
                this.step4.Text = ResourceManager.GetString("PROCESSING_INFORMATION_STEP_TEXT");
                this.percentaje.Text = ResourceManager.GetString("PERCENT_COMPLETE_TEXT", "0");
                this.downloadxofy.Text = " ";
            }
            catch
            {
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void InitProcess()
        {

        }

        private void UserCancel(object sender, EventArgs args)
        {
        }
        #endregion
    }
}
