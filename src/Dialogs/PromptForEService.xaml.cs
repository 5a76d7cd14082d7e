/*
 * Modal prompt asking whether to install a service now, with its three captions taken from the
 * translated string table. Callers use ShowConfirmationDialog, which can add a power reminder to
 * the text and then blocks until a button sets DialogResult.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;

using Tvsu.Util;
using Tvsu.Nls;
using Tvsu.Environment;


namespace Tvsukernel.Dialogs
{
		/// <summary>
		/// Interaction logic for PromptForEService.xaml
		/// </summary>
		public partial class PromptForEService : Window
		{
				public PromptForEService()
				{
						InitializeComponent();
						tb_content.Text = NlsResources.Instance.TranslatedStrings.GetString("ESERVICE_INSTALL_PROMPT");
                        bt_install.Content = NlsResources.Instance.TranslatedStrings.GetString("AU_INSTALL_NOW_TEXT");
                        bt_cancel.Content = NlsResources.Instance.TranslatedStrings.GetString("CANCEL_TEXT");
						
				}

				private void bt_install_Click(object sender, RoutedEventArgs e)
				{
						// Setting DialogResult on a window shown with ShowDialog closes it and
						// makes ShowDialog return this value.
						this.DialogResult = true;
				}

				private void bt_cancel_Click(object sender, RoutedEventArgs e)
				{
						this.DialogResult = false;
				}

				private void OnWindowBKLeftButtonDown(object sender, MouseButtonEventArgs e)
				{
						if (Mouse.LeftButton == MouseButtonState.Pressed)
						{
								this.DragMove();
						}
				}

				public void ShowConfirmationDialog(bool hasRebootDelayed)
				{
						if (hasRebootDelayed)
						{
								// The reminder is appended directly with no separator, and the
								// automation name is refreshed so screen readers announce the
								// longer text.
								tb_content.Text = NlsResources.Instance.TranslatedStrings.GetString("ESERVICE_INSTALL_PROMPT") + NlsResources.Instance.TranslatedStrings.GetString("REMIND_FOR_NOT_REMOVE_POWER");
								AutomationProperties.SetName(tb_content, tb_content.Text);
						}

						this.ShowDialog();
				}
		}
}
