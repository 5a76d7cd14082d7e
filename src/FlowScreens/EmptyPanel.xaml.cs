/*
 * Placeholder flow screen that only shows a message. Both FocusScreen methods are empty. Once
 * loaded, the panel hides the main frame's three buttons, removes them from keyboard focus and
 * focuses its own text instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tvsukernel.Logic;
using Tvsu.Util.Log;

namespace Tvsukernel.FlowScreens
{
		/// <summary>
		/// Interaction logic for EmptyPanel.xaml
		/// </summary>
		public partial class EmptyPanel : UserControl, FocusScreen
		{
				private TvsuLogger logger = TvsuLogger.Instance;

				/// <summary>
				/// Write-only; sets the same text block that the string constructor fills.
				/// </summary>
				public String Message
				{
						set
						{
								this.tb_content.Text = value;
						}
				}

				public void SetFocusScreen()
				{
				}
				
				public void SetActions(RoutedEventHandler[] eh)
				{
				}
		
				public EmptyPanel()
				{
						InitializeComponent();
				}
				
				public EmptyPanel(String m)
				{
						InitializeComponent();
						this.tb_content.Text = m;
						
				}
				
				private void UserControl_Loaded(object sender, RoutedEventArgs e)
				{
						// Relies on MainFrame.Instance already existing when the panel loads.
						MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_2.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_3.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_1.Focusable = false;
						MainFrame.Instance.btn_2.Focusable = false;
						MainFrame.Instance.btn_3.Focusable = false;						
						
						this.tb_content.Focus();
				}
		}
}
