/*
 * Lists hidden updates in three tabs by severity and lets the user unhide them one at a time. The
 * constructor stores the updates and their action handlers, builds the XAML, then wraps each
 * update in a ReviewUpdate row whose review button calls UnhideUpdate. Tab headers carry the row
 * counts and are rebuilt after each removal. When the last row goes, the handler given through
 * SetActions is invoked instead. Unhiding a critical update raises the environment's pending
 * critical count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tvsukernel.Logic;
using Tvsu.Beans;
using Tvsu.Util;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsukernel.FlowScreens
{
		/// <summary>
		/// Interaction logic for HiddenUpdates.xaml
		/// </summary>
		public partial class HiddenUpdates : UserControl, FocusScreen
		{
				private TvsuLogger logger = TvsuLogger.Instance;
				private EnvironmentManager env = EnvironmentManager.Instance;

				/// <summary>
				/// Handlers passed on to the update buttons of every row.
				/// </summary>
				private RoutedEventHandler[] updateactions;
				/// <summary>
				/// Taken from SetActions and invoked once no hidden rows remain.
				/// </summary>
				private RoutedEventHandler showhidden;
				private Update[] updates;

				public HiddenUpdates()
				{
						InitializeComponent();
				}

				public HiddenUpdates(Update[] ud, RoutedEventHandler[] eh)
				{
						this.updates = ud;
						this.updateactions = eh;

						// Fields are set first, and the panels are filled only after
						// InitializeComponent, because the stack panels and tab headers come from
						// the XAML.
						InitializeComponent();

						this.SetNLSTexts();
						this.SetUpdates();
				}

				/// <summary>
				/// Selects the first non-empty tab in the order critical, recommended, optional;
				/// when all three are empty it still selects the optional tab.
				/// </summary>
				public void SetFocusScreen()
				{
						if (this.sp_critical_updates.Children.Count > 0)
						{
								this.tabControl1.SelectedIndex = 0; //select the critical tab
						}
						else
						{
								if (this.sp_recommended_updates.Children.Count > 0)
								{
										this.tabControl1.SelectedIndex = 1; //select the recommended tab
								}
								else
								{
										this.tabControl1.SelectedIndex = 2; //select the optional tab									
								}
						}
				}

				public void SetActions(RoutedEventHandler[] eh)
				{
						// Only the first handler is used, and an empty array makes this line
						// throw.
						this.showhidden = eh[0];
				}

				private void SetUpdates()
				{
						if (this.updates != null)
						{
								foreach (Update eachupdate in this.updates)
								{
										UpdateDetails ud = new UpdateDetails(eachupdate);

										ud.Type = UpdateDetails.ReviewType.FLOW_HIDDEN; //We do this here to avoid having to create method with lots of parameters.

										// Updates whose severity is none of the three listed types
										// get no row, so they are not counted in any tab header.
										switch (eachupdate.Package.Severity.Type)
										{
												case Tvt.XmlPackageProcessor.SeverityType.CRITICAL:
														AddUpdate(this.sp_critical_updates, ud);
														break;

												case Tvt.XmlPackageProcessor.SeverityType.RECOMMENDED:
														AddUpdate(this.sp_recommended_updates, ud);
														break;
												case Tvt.XmlPackageProcessor.SeverityType.OPTIONAL:
														AddUpdate(this.sp_optional_updates, ud);
														break;

												default:
														break;
										}
								}
						}

						// Each header gets its panel's row count as a string argument; for
						// example, three critical rows pass "3".
						this.tabCriticalHeader.Header = ResourceManager.GetString("CRITICAL_TAB_TEXT", "" + this.sp_critical_updates.Children.Count);
						this.tabRecommendedHeader.Header = ResourceManager.GetString("RECOMMENDED_TAB_TEXT", "" + this.sp_recommended_updates.Children.Count);
						this.tabOptionalHeader.Header = ResourceManager.GetString("OPTIONAL_TAB_TEXT", "" + this.sp_optional_updates.Children.Count);
				}

				private void SetNLSTexts()
				{
						this.tb_title.Text = ResourceManager.GetString("RESTORE_UPDATES_HEADING_TEXT");
				}

				private void AddUpdate(StackPanel p, UpdateDetails ud)
				{
						CustomControls.ReviewUpdate ru = new CustomControls.ReviewUpdate(ud);
						ru.SetUpdateActions(this.updateactions); //ReviewUpdate overwrites the action for Details button with its own internal button. So we move this up to line one.
						ru.SetReviewAction(new RoutedEventHandler(UnhideUpdate));

						p.Children.Add(ru);
						// Each row adds its own height to the panel, and UnhideUpdate subtracts it
						// again on removal.
						p.Height = p.Height + ru.Height;

				}

				private void UnhideUpdate(Object sender, EventArgs args)
				{

						//Unhide this specific update
						CustomControls.ReviewUpdate ru = (CustomControls.ReviewUpdate)((CustomControls.SUButton)sender).MyParent;
						StackPanel sp = (StackPanel)ru.Parent;
						sp.Children.Remove(ru);

						//Update the panel height
						sp.Height = sp.Height - ru.Height;

						int criticalcount = this.sp_critical_updates.Children.Count;
						int recocount = this.sp_recommended_updates.Children.Count;
						int opcount = this.sp_optional_updates.Children.Count;

						// When the total reaches zero the headers are not refreshed; instead the
						// showhidden handler runs with a null sender and null arguments.
						if (criticalcount + recocount + opcount == 0)
						{
								this.Dispatcher.Invoke(this.showhidden, null, null);
						}
						else
						{
								//Set the new tab headers
								this.tabCriticalHeader.Header = ResourceManager.GetString("CRITICAL_TAB_TEXT", "" + this.sp_critical_updates.Children.Count);
								this.tabRecommendedHeader.Header = ResourceManager.GetString("RECOMMENDED_TAB_TEXT", "" + this.sp_recommended_updates.Children.Count);
								this.tabOptionalHeader.Header = ResourceManager.GetString("OPTIONAL_TAB_TEXT", "" + this.sp_optional_updates.Children.Count);
						}

						//Update outstanding critical updates
						if (ru.UpdateDetails.Update.Package != null && ru.UpdateDetails.Update.Package.Severity.Type == Tvt.XmlPackageProcessor.SeverityType.CRITICAL)
						{

								this.env.NumberOfCriticalPending++;							
								if (this.env.NumberOfCriticalPending < 0)
								{
										this.env.NumberOfCriticalPending = 0;
								}
						}
				}

				private void UserControl_Loaded(object sender, RoutedEventArgs e)
				{
						MainFrame.Instance.btn_1.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_2.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_3.Visibility = Visibility.Hidden;
						MainFrame.Instance.btn_1.Focusable = false;
						MainFrame.Instance.btn_2.Focusable = false;
						MainFrame.Instance.btn_3.Focusable = false;
						this.tabControl1.Focus();

				}
		}
}
