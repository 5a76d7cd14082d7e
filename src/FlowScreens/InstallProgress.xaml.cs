/*
 * Shows install progress: three steps, a detail line with its bar, and an overall bar. A
 * ProgressThread gets this screen as its ProgressScreen and drives the display through the setters
 * and Set methods. Each of them wraps its change in an Action and runs it synchronously through
 * Dispatcher.Invoke, so callers on other threads block until the UI has been updated. Start must
 * follow the ProgressThread assignment, because it starts that thread together with two
 * stopwatches. The stopwatches limit how often a bar's Tag copies the current text.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using Tvsu.Util.Log;
using Tvsu.Environment;

using Tvsukernel.CustomControls;
using Tvsukernel.Logic;



namespace Tvsukernel.FlowScreens
{
  /// <summary>
  /// Interaction logic for InstallProgress.xaml
  /// </summary>
  public partial class InstallProgress : UserControl, Tvsukernel.Logic.FocusScreen, Tvsukernel.Logic.ProgressScreen
  {
    private TvsuLogger logger = TvsuLogger.Instance;

    private ProgressThread progressthread;
    /// <summary>
    /// Runs on the UI thread so that the link back to this screen is set before any worker call
    /// arrives. Start fails if this setter was never used.
    /// </summary>
    public ProgressThread ProgressThread
    {
      set
      {
        Dispatcher.Invoke(() => 
                                              {
        progressthread = value;
        progressthread.ProgressScreen = this; });
      }
    }

    public int Percentage
    {
      set 
      {
        Action work = () =>
        {
          // A value of 0 or less shows a single space, not "0 percent", while the bar is still set
          // to the value.
          if (value > 0) details.Text = ResourceManager.GetString("PERCENT_COMPLETE_TEXT", "" + value);
          else details.Text = " ";

          pb_progress_install.Value = value;

          // The bar's Tag copies the detail text at most once every 3 seconds, measured by
          // watchDetails. SetInstallNumber uses 5 seconds and SetPercentage 10; all three share
          // lLastWatchTimeDetails.
          if (watchDetails.ElapsedMilliseconds - lLastWatchTimeDetails > 3000)
          {
            this.pb_progress_install.Tag = details.Text;
            lLastWatchTimeDetails = watchDetails.ElapsedMilliseconds;
          }

          // Stopping the watch freezes the elapsed time that the Tag throttle compares against.
          if ((value >= 99) && (watchDetails.IsRunning))
            watchDetails.Stop();
        };

        Dispatcher.Invoke(work);
      }
    }

    /// <summary>
    /// Steps 1 and 2 show the pause button and step 3 hides it; other values of which change
    /// nothing. SetPauseButtonVisible's own Dispatcher.Invoke runs inline here, because this work
    /// is already on the dispatcher thread.
    /// </summary>
    public void SetBoldStep(int which, bool bold)
    {
      Action work = () =>
      {
        switch (which)
        {
          case 1:
            step1.Bold = bold;
            SetPauseButtonVisible(true);
            break;

          case 2:
            step2.Bold = bold;
            SetPauseButtonVisible(true);
            break;

          case 3:
            step3.Bold = bold;
            SetPauseButtonVisible(false);
            break;
        }
      };
      
      Dispatcher.Invoke(work);
    }

    public void SetStepImage(int which, Step.StepImage image)
    {
      Action work = () =>
      {
        switch (which)
        {
          case 1:
            step1.Image = image;
            SetPauseButtonVisible(true);
            break;

          case 2:
            step2.Image = image;
            SetPauseButtonVisible(true);
            break;

          case 3:
            step3.Image = image;
            SetPauseButtonVisible(false);
            break;
        }
      };
      
      Dispatcher.Invoke(work);
    }
    
    /// <summary>
    /// For example, current 2 and total 5 are passed as strings into the INSTALLING_STEP_TEXT
    /// resource. The bar's Tag copies the detail line, not this step text, at most every 5 seconds.
    /// </summary>
    public void SetInstallNumber(int current, int total, int progress)
    {
      Action work = () =>
      {
        step3.Text = ResourceManager.GetString("INSTALLING_STEP_TEXT", "" + current, "" + total);
        pb_progress_install.Value = progress;

        if (watchDetails.ElapsedMilliseconds - lLastWatchTimeDetails > 5000)
        {
          this.pb_progress_install.Tag = details.Text;
          lLastWatchTimeDetails = watchDetails.ElapsedMilliseconds;
        }

        if ((progress >= 99) && (watchDetails.IsRunning))
          watchDetails.Stop();
      };
      
      Dispatcher.Invoke(work);
    }
    
    /// <summary>
    /// Changes only the detail text. The bar's Tag picks it up at the next throttled refresh in
    /// another method.
    /// </summary>
    public string InstallingUpdate
    {
      set 
      {
        Action work = () =>
        {
          details.Text = ResourceManager.GetString("INSTALLING_PACKAGE_TEXT", value);
        };
        
        Dispatcher.Invoke(work);
      }
    }
    
    /// <summary>
    /// The byte texts always replace the detail line, but the bar and its Tag change only when val
    /// is above 0.
    /// </summary>
    public void SetPercentage(int val, string downloaded, string total, string remaining)
    {
      Action work = () =>
      {
        details.Text = ResourceManager.GetString("BYTES_DOWNLOADED_TEXT", downloaded, total, remaining);
        if (val > 0)
        {
          pb_progress_install.Value = val;

          if (watchDetails.ElapsedMilliseconds - lLastWatchTimeDetails > 10000)
          {
            this.pb_progress_install.Tag = details.Text;
            lLastWatchTimeDetails = watchDetails.ElapsedMilliseconds;
          }

          if ((val >= 99) && (watchDetails.IsRunning)) 
            watchDetails.Stop();
        }
      };
      
      Dispatcher.Invoke(work);
    }
    
    public System.Windows.Controls.Image ProgressImage
    {
      set 
      {
        Action work = () =>
        {
        };

        Dispatcher.Invoke(work);
      }
    }

    /// <summary>
    /// Uses its own stopwatch and last-update time, so refreshes of the overall Tag do not affect
    /// the detail throttle.
    /// </summary>
    public int OverallProgress
    {
      set
      {
        Action work = () =>
        {
          overall.Text = ResourceManager.GetString("OVERALL_PROGRESS_TEXT", "" + value);
          pb_progress_overall.Value = value;

          if ((watchOverall.ElapsedMilliseconds - lLastWatchTimeOverall) > 5000)
          {
            this.pb_progress_overall.Tag = overall.Text;
            lLastWatchTimeOverall = watchOverall.ElapsedMilliseconds;
          }

          if ((value >= 99) && (watchOverall.IsRunning))
            watchOverall.Stop();
        };
          
        Dispatcher.Invoke(work);
      }
    }
    
    /// <summary>
    /// Hidden keeps the button's layout space. Turning off Focusable keeps keyboard focus off the
    /// hidden button.
    /// </summary>
    public void SetPauseButtonVisible(bool visible)
    {
      Action work = () =>
      {
        if (MainFrame.Instance.btn_2.IsVisible != visible)
        {
          if (visible)
          {
            MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_2.Focusable = true;
          }
          else
          {
            MainFrame.Instance.btn_2.Visibility = Visibility.Hidden;
            MainFrame.Instance.btn_2.Focusable = false;
          }
        }
      };
      
      Dispatcher.Invoke(work);
    }

    /// <summary>
    /// Lets the caller run any action synchronously on this control's UI thread.
    /// </summary>
    public void InvokeMethod(Action invoker)
    {
      Dispatcher.Invoke(invoker);
    }

    /// <summary>
    /// The watches start before the thread, so the first progress callback already measures elapsed
    /// time.
    /// </summary>
    public void Start()
    {
      watchDetails.Start();
      watchOverall.Start();
      progressthread.Start();
    }

    /// <summary>
    /// Stops both watches and disables btn_3, the button that SetActions labels as cancel.
    /// </summary>
    public void Cancel()
    {
      if (watchDetails.IsRunning) watchDetails.Stop();
      if (watchOverall.IsRunning) watchOverall.Stop();

      Action work = () =>
      {
        MainFrame.Instance.btn_3.IsEnabled = false;
      };
      
      Dispatcher.Invoke(work);
    }

    public void SetFocusScreen()
    {
      Dispatcher.Invoke(() => 
                                            {
        MainFrame.Instance.btn_3.Focus(); });
    }
    
    /// <summary>
    /// Each button is cleared and then given one handler: eh[1] on btn_2, labelled PAUSE_TEXT, and
    /// eh[0] on btn_3, labelled CANCEL_TEXT. eh must hold at least two entries.
    /// </summary>
    public void SetActions(RoutedEventHandler[] eh)
    {
      MainFrame.ClearButtonEvent(MainFrame.Instance.btn_2);
      MainFrame.AddButtonEvent(MainFrame.Instance.btn_2, eh[1]);

      MainFrame.ClearButtonEvent(MainFrame.Instance.btn_3);
      MainFrame.AddButtonEvent(MainFrame.Instance.btn_3, eh[0]);

      MainFrame.Instance.btn_2.Content = ResourceManager.GetString("PAUSE_TEXT", "0");
      MainFrame.Instance.btn_3.Content = ResourceManager.GetString("CANCEL_TEXT", "0");
    }

    private PickList.PickListMode mode;
    
    /// <summary>
    /// The mode is stored before AdjustComponent runs, because SetNLSTexts reads it to choose the
    /// heading.
    /// </summary>
    public InstallProgress(PickList.PickListMode m)
    {
      mode = m;
      
      InitializeComponent();
      AdjustComponent();      
    }

    /// <summary>
    /// Timing state for the Tag throttles. lLastWatchTimeDetails is shared by Percentage,
    /// SetInstallNumber and SetPercentage.
    /// </summary>
    private Stopwatch watchDetails = new Stopwatch();
    private Stopwatch watchOverall = new Stopwatch();
    private long lLastWatchTimeDetails = 0;
    private long lLastWatchTimeOverall = 0;

    /// <summary>
    /// The pause button is disabled when BDefaultUpdate is true and enabled otherwise. Step 1
    /// starts out marked DONE.
    /// </summary>
    private void AdjustComponent()
    {
      MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
      MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
      MainFrame.Instance.btn_3.Visibility = Visibility.Visible;

      MainFrame.Instance.btn_1.Focusable = false;
      MainFrame.Instance.btn_2.Focusable = true;
      MainFrame.Instance.btn_3.Focusable = true;
      if (EnvironmentManager.BDefaultUpdate == true)
        MainFrame.Instance.btn_2.IsEnabled = false;
      else
        MainFrame.Instance.btn_2.IsEnabled = true;
      MainFrame.Instance.btn_3.IsEnabled = true;
      step1.Image = Step.StepImage.DONE;

      SetNLSTexts();
    }

    private void SetNLSTexts()
    {
      try
      {
        // NORMAL mode uses the download-and-install heading and any other mode uses the
        // install-only heading. When a reboot is delayed, the power reminder is appended in either
        // case.
        if (mode.Equals(PickList.PickListMode.NORMAL))
        {
          if (EnvironmentManager.HasRebootDelayed)
            tb_head.Text = ResourceManager.GetString ("DOWNLOADING_AND_INSTALLING_HEADING_TEXT") + ResourceManager.GetString ("REMIND_FOR_NOT_REMOVE_POWER");
          else
            tb_head.Text = ResourceManager.GetString("DOWNLOADING_AND_INSTALLING_HEADING_TEXT");
        }
        else
        {
          if (EnvironmentManager.HasRebootDelayed)
            tb_head.Text = ResourceManager.GetString("INSTALLING_HEADING_TEXT") + ResourceManager.GetString("REMIND_FOR_NOT_REMOVE_POWER");
          else
            tb_head.Text = ResourceManager.GetString("INSTALLING_HEADING_TEXT");
        }

        step1.Text = ResourceManager.GetString("CONNECTING_TO_SERVER_STEP_TEXT");
        step2.Text = ResourceManager.GetString("DOWNLOADING_STEP_TEXT");
        step3.Text = ResourceManager.GetString("INSTALLING_NONE_STEP_TEXT");

        // Any exception while loading texts is swallowed. Texts set before the failure stay, and
        // the rest keep their XAML values.
        details.Text = " ";
        overall.Text = ResourceManager.GetString("OVERALL_PROGRESS_TEXT", "0");
      }
      catch
      {
      }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
     
    }
  }
}
