/*
 * Shows the up-to-date result screen. The constructor fills three text blocks with localized
 * resource strings. As a FocusScreen, it hides all three shared MainFrame buttons and makes them
 * unfocusable, so the user has no button to press here. When the control loads, keyboard focus
 * goes to the title text block.
 */
namespace Tvsukernel.FlowScreens
{
    using Tvsu.Util.Log;
    using System.Windows;
    using System.Windows.Controls;
    using Tvsukernel.Logic;

    /// <summary>
    /// This is the main content for up_to_date
    /// </summary>
    public partial class UpToDate : UserControl, FocusScreen
    {
        #region Constructor
        public UpToDate()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates the tb_ fields that this method
            // assigns.
            SetNLSTexts();
        }
        #endregion

        #region Methods

        private void SetNLSTexts()
        {
            tb_title.Text = ResourceManager.GetString("UP_TO_DATE_HEADING_TEXT");
            tb_desc1.Text = ResourceManager.GetString("RESULTS_SESSION_TEXT");
            tb_result.Text = ResourceManager.GetString("UP_TO_DATE_EXP_TEXT");

        }

        #region FocusScreen Implementation
        public void SetFocusScreen()
        {

        }

        /// <summary>
        /// The handler array is ignored, because this screen wires no actions to the frame buttons.
        /// </summary>
        public void SetActions(System.Windows.RoutedEventHandler[] eh)
        {

            MainFrame.Instance.btn_1.Visibility = System.Windows.Visibility.Collapsed;
            MainFrame.Instance.btn_2.Visibility = System.Windows.Visibility.Collapsed;
            MainFrame.Instance.btn_3.Visibility = System.Windows.Visibility.Collapsed;

            MainFrame.Instance.btn_1.Focusable = false;
            MainFrame.Instance.btn_2.Focusable = false;
            MainFrame.Instance.btn_3.Focusable = false;

        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            tb_title.Focus();

        }



        #endregion

    }
}
