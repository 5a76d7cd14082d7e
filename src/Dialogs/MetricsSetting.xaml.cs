/*
 * Shows a consent dialog for usage metrics and turns the user's answer into the stored metrics
 * setting. The constructor fills every caption from localized resources once the XAML controls
 * exist, and the loaded handler puts keyboard focus on the accept button. Accepting writes "YES"
 * and reports "on". Cancelling and the close handler both write "NO" and report "off". All three
 * write only when no policy value is set, and only when the stored value actually changes. The
 * policy link opens a language-specific page through the shared connector.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Tvsukernel.Logic;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvt.UNC_Authenticator;
using UNCRemoting;

namespace Tvsukernel.Dialogs
{
		/// <summary>
		/// Interaction logic for MetricsSetting.xaml
		/// </summary>
		public partial class MetricsSetting : Window
		{
				/// <summary>
				/// Shared logger singleton, used here only to trace the creation of the dialog.
				/// </summary>
				private Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;					
				public MetricsSetting()
				{
						logger.Fine("Creating MetricsSetting Dialog");
						// InitializeComponent must run before AdjustComponent, because the named
						// controls such as btn_OK are created from the XAML only by this call.
						InitializeComponent();
						AdjustComponent();
						this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				}				

				/// <summary>
				/// Replaces the XAML captions with localized strings; each statement block joins
				/// two resource strings with a single space. The link's tooltip repeats its own
				/// text, and the link gets this window as its MyParent.
				/// </summary>
				private void AdjustComponent()
				{
						btn_OK.Content = ResourceManager.GetString("EvritraMetrics_Choice_OK");			
						btn_Cancel.Content = ResourceManager.GetString("EvritraMetrics_Choice_NO");	
						hl_policy.TextContent = ResourceManager.GetString("EvritraMetrics_policy");						
						hl_policy.ToolTip = ResourceManager.GetString("EvritraMetrics_policy");
						tb_statement.Text = ResourceManager.GetString("EvritraMetrics_statement2") + " " + ResourceManager.GetString("EvritraMetrics_statement3");											
						tb_statement2.Text = ResourceManager.GetString("EvritraMetrics_statement4") + " " + ResourceManager.GetString("EvritraMetrics_statement5");
						this.hl_policy.MyParent = this;
				}

				private void Window_Loaded(object sender, RoutedEventArgs e)
				{
						btn_OK.Focus();
				}

				private void OnWindowBKLeftButtonDown(object sender, MouseButtonEventArgs e)
				{
						// WPF's DragMove throws unless the left button is down, so this check
						// guards the call made from a mouse-down on the background.
						if(Mouse.LeftButton == MouseButtonState.Pressed)
						{
								this.DragMove();
						}
				}
				
        private void hl_policy_Click(object sender, RoutedEventArgs e)
        {
            // The active language code is lower-cased and matched against a fixed list, where each
            // code picks a region-specific privacy page and any unlisted code falls back to the
            // same page as "en". Traditional Chinese ("cht") also checks the current culture:
            // "zh-hk" selects the Hong Kong page, and any other culture selects the Taiwan page.
            String lang=EnvironmentManager.Instance.ActiveLanguage.ToLower();
            String url="";
            if("ko"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/kr/ko/";
            }
            else if("da"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/dk/da";
            }
            else if("pt"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/br/pt/";
            }
            else if("sv"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/se/sv/";
            }
            else if("en"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/us/en";
            }
            else if("chs"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/cn/zh/";
            }
            else if("cht"==lang.ToLower())
            {
                if("zh-hk"==System.Globalization.CultureInfo.CurrentCulture.Name.ToLower())
                {
                    url="https://www.evritra.com/privacy/hk/zh/";
                }
                else
                {
                    url="https://www.evritra.com/privacy/tw/zh/";
                }
            }
            else if("de"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/de/de";
            }
            else if("es"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/es/es";
            }             
            else if("fi"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/fi/fi";
            }   
            else if("fr"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/fr/fr";
            }  
            else if("it"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/it/it";
            }    
            else if("jp"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/jp/ja";
            }  
            else if("nl"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/nl/nl";
            }    
            else if("no"==lang.ToLower())
            {
                url="https://www.evritra.com/privacy/no/no";
            }
            else
            {
                url="https://www.evritra.com/privacy/us/en";
            }
            // The page is not opened here; the chosen address is handed to the shared connector
            // with the OpenURLWithBrowser action.
            UNCRemoting.Connector conn = Tvt.UNC_Authenticator.UNCAuthenticator.UNCConnector;								
            conn.DoEvent(UNCAction.OpenURLWithBrowser,url);
        }
        
				private void OnWindowCloseClick(object sender, RoutedEventArgs e)
				{
						// A policy value (any non-null result) overrides the user, so the stored
						// setting is left as it is and the window only closes.
						if (!EnvironmentManager.IsMetricsEnabledByPolicy().HasValue)
						{
								String action = "";
								bool modified = false;
								// Any stored value other than "NO", null included, counts as
								// enabled. For example, "YES" becomes "NO" and
								// UpdateMetricsStatus("off") is sent once, while an existing "NO"
								// sends nothing.
								if ("NO" != EnvironmentManager.Instance.MetricsEnabled)
								{
										modified = true;
										action = "off";
										EnvironmentManager.Instance.MetricsEnabled = "NO";
								}
								if (modified)
								{
										MetricCollection.UpdateMetricsStatus(action);
								}
						}
						this.Close();
				}

				private void btn_OK_Click(object sender, RoutedEventArgs e)
				{
						if (!EnvironmentManager.IsMetricsEnabledByPolicy().HasValue)
						{
								String action = "";
								bool modified = false;
								// Mirror of the decline path: only a value other than "YES" is
								// rewritten, so accepting when the value is already "YES" sends no
								// status update.
								if ("YES" != EnvironmentManager.Instance.MetricsEnabled)
								{
										modified = true;
										action = "on";
										EnvironmentManager.Instance.MetricsEnabled = "YES";
								}
								if (modified)
								{
										MetricCollection.UpdateMetricsStatus(action);
								}
						}
						this.Close();
				}

				/// <summary>
				/// Declining through this button is stored and reported exactly like closing the
				/// window.
				/// </summary>
				private void btn_Cancel_Click(object sender, RoutedEventArgs e)
				{
						if (!EnvironmentManager.IsMetricsEnabledByPolicy().HasValue)
						{
								String action = "";
								bool modified = false;
								if ("NO" != EnvironmentManager.Instance.MetricsEnabled)
								{
										modified = true;
										action = "off";
										EnvironmentManager.Instance.MetricsEnabled = "NO";
								}
								if (modified)
								{
										MetricCollection.UpdateMetricsStatus(action);
								}
						}
						this.Close();
				}
		}
				
}
