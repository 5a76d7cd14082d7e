/*
 * Shows a sortable list of past updates, one row per update with name, version, date and status.
 * The constructor loads localized texts and then wraps each Update in a MiniUpdate, which the
 * ListView binds through UpdateCollection. MiniUpdate gets its status text from the static
 * History.ParseStatus, so the status strings must be loaded before any row is built. Header clicks
 * route through SortClick, which keeps one SortAdorner arrow on the active column. On load the
 * control hides the main frame's buttons and sorts by date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Tvsukernel.Logic;
using Tvsu.Util.Log;
using Tvsu.Beans;
using Tvsu.Environment;

using Tvsukernel.FlowScreens;

namespace Tvsukernel.FlowScreens
{
  /// <summary>
  /// Interaction logic for History.xaml
  /// </summary>
  public partial class History : UserControl, FocusScreen
  {
    /// <summary>
    /// Shared logger instance.
    /// </summary>
    private TvsuLogger logger = TvsuLogger.Instance;
    
    // Text information for available updates screen
    // which will contain the texts from the nls files
    private static string installedtext;
    /// <summary>
    /// Static, so every History instance and every MiniUpdate reads the texts set by the most
    /// recent SetNLSTexts call.
    /// </summary>
    private static string installfailedtext;
    private static string downloadfailedtext;

    // Collection to bind with the ListView
    public ObservableCollection<MiniUpdate> UpdateCollection
    {
      get { return updateCollection; }
    }
    private ObservableCollection<MiniUpdate> updateCollection = new ObservableCollection<MiniUpdate>();
      
    /// <summary>
    /// Column currently sorted and its arrow adorner; both stay null until the first sort.
    /// </summary>
    private GridViewColumnHeader _CurSortCol;
    private SortAdorner _CurAdorner;
    
    public History (Update[] ud)
    {
      InitializeComponent();
      // Must run before BindingData, because each MiniUpdate calls ParseStatus, which returns
      // these static texts and would return null if they were not loaded yet.
      SetNLSTexts();
      BindingData(ud);
    }

    /// <summary>
    /// Statuses other than the three listed fall through to the literal "Unknown", which is not
    /// localized.
    /// </summary>
    public static string ParseStatus(UpdateStatus status)
    {
      string returnValue = "Unknown";

      switch (status)
      {
        case UpdateStatus.INSTALLED:
          returnValue = installedtext;
          break;
          
        case UpdateStatus.INSTALL_FAILED:
          returnValue = installfailedtext;
          break;
          
        case UpdateStatus.DOWNLOAD_FAILED:
          returnValue = downloadfailedtext;
          break;
      }

      return returnValue;
    }
    
    /// <summary>
    /// It is required as Interface for the Screens so that the system sets the focus on this screen
    /// </summary>
    public void SetFocusScreen()
    {
      lv_history.Focus();
    }

    public void SetActions(RoutedEventHandler[] eh)
    {}

    private void SetNLSTexts()
    {
      tb_title.Text = ResourceManager.GetString("HISTORY_HEADING_TEXT");

      head_name.Content = ResourceManager.GetString("NAME_TEXT");
      head_version.Content = ResourceManager.GetString("HISTORY_VERSION_TEXT");
      head_date.Content = ResourceManager.GetString("DATE_TEXT");
      head_status.Content = ResourceManager.GetString("HISTORY_STATUS_TEXT");

      installedtext = ResourceManager.GetString("INSTALLED_TEXT");
      installfailedtext = ResourceManager.GetString("INSTALL_FAILED_TEXT");
      downloadfailedtext = ResourceManager.GetString("DOWNLOAD_FAILED_TEXT");
    }
    
    /// <summary>
    /// Rows keep the order of the input array; the displayed order comes from the sort applied in
    /// SortClick.
    /// </summary>
    private void BindingData(Update[] updates)
    {
    	foreach (Update ud in updates)
    	{
    		updateCollection.Add(new MiniUpdate(ud));
    	}
    }
    
    /// <summary>
    /// The clicked header's Tag holds the MiniUpdate property name used as the sort key, such as
    /// Date. Clicking the same column while it is ascending switches it to descending; clicking it
    /// while descending, or clicking any other column, sorts ascending. The old adorner and sort
    /// descriptions are removed first, so only one arrow and one sort key are active at a time.
    /// </summary>
    private void SortClick(object sender, RoutedEventArgs e)
    {      
      GridViewColumnHeader column = (sender as GridViewColumnHeader);
      string sortBy = column.Tag as string;

      if (_CurSortCol != null)
      {
        AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
        lv_history.Items.SortDescriptions.Clear();
      }
      
      ListSortDirection newDir = ListSortDirection.Ascending;
      if (_CurSortCol == column && _CurAdorner.Direction == newDir)
        newDir = ListSortDirection.Descending;

      _CurSortCol = column;
      _CurAdorner = new SortAdorner(_CurSortCol, newDir);
      AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
      lv_history.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
    }

    /// <summary>
    /// Called with null event arguments, which SortClick does not read.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
      MainFrame.Instance.btn_2.Visibility = Visibility.Hidden;
      MainFrame.Instance.btn_3.Visibility = Visibility.Hidden;
      MainFrame.Instance.btn_1.Focusable = false;
      MainFrame.Instance.btn_2.Focusable = false;
      MainFrame.Instance.btn_3.Focusable = false;

      // By default, everything is sorted by date in the history
      SortClick(head_date, null);

      tb_title.Focus();
    }
  }

  /// <summary>
  /// Flat row object for the history list. Its properties are the names that the column headers'
  /// Tags refer to when sorting.
  /// </summary>
  public class MiniUpdate
  {
    private string name;
    private string updateVersion;
    private DateTime date;
    private string status;
    
    public string Name
    {
      set { name = value; }
      get { return name; }
    }
    
    public string UpdateVersion
    {
      set { updateVersion = value; }
      get { return updateVersion; }
    }
    
    public DateTime Date
    {
      set { date = value; }
      get { return date; }
    }
    
    public string Status
    {
      set { status = value; }
      get { return status; }
    }
      
    public MiniUpdate(Update ud)
    {
      name = ud.Title;
      updateVersion = ud.Package.Version;
      // Uses DateTime's ticks constructor, so InstallDate is read as a count of 100-nanosecond
      // ticks.
      date = new DateTime(ud.InstallDate);
      
      status = History.ParseStatus(ud.Status);
    }
    
    public override string ToString()
    {
      // Labels and values are joined with no separators, for example
      // "nameFooversion1.0date...statusInstalled".
      return "name" + name + "version" + updateVersion + "date" + date + "status" + status;
    }
  }

  /// <summary>
  /// An adorner for sorting a colum
  /// </summary>
  [SuppressMessage("Microsoft.Maintainability", "CA1501")]
  [SuppressMessage("Microsoft.Maintainability", "CA1502")]
  [SuppressMessage("Microsoft.Maintainability", "CA1506")]
  public class SortAdorner : Adorner
  {
    public ListSortDirection Direction { get; private set; }
      
    public SortAdorner(UIElement element, ListSortDirection dir)
      : base(element)
    {
      Direction = dir;
    }
      
    /// <summary>
    /// The Asc shape points down and the Desc shape points up. Both are 10 units wide and 5 high.
    /// </summary>
    static readonly Geometry AscGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");
    static readonly Geometry DescGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

    protected override void OnRender(DrawingContext drawingContext)
    {
      base.OnRender(drawingContext);

      // Headers narrower than 20 pixels get no arrow.
      if (AdornedElement.RenderSize.Width < 20)
        return;
        
      // Places the triangle 15 pixels in from the right edge and centers it vertically; a 100x25
      // header puts it at (85, 10), covering x 85–95 and y 10–15.
      drawingContext.PushTransform(
        new TranslateTransform(
            AdornedElement.RenderSize.Width - 15,
            (AdornedElement.RenderSize.Height - 5) / 2)); 
            
      // An ascending sort draws the upward-pointing Desc shape, and a descending sort draws the
      // downward Asc shape.
      drawingContext.DrawGeometry(Brushes.Black, null, Direction == ListSortDirection.Ascending ? DescGeometry :  AscGeometry);
      drawingContext.Pop();
    }
  }
}
