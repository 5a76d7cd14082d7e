/*
 * Shows a consent window for usage metrics and saves the user's choice. AdjustComponent fills the
 * texts and sets the checkbox. When no policy applies, the box follows the stored MetricsEnabled
 * value; when a policy decides, the box follows the policy and is locked. Btn_OK_Click writes a
 * changed choice back and reports it, but only when no policy applies, and the policy link opens a
 * privacy page chosen by the active language.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Tvsu.Environment;
using Tvsu.Util.Log;
using Tvsukernel.Logic;
using Tvt.UNC_Authenticator;
using UNCRemoting;

namespace Tvsukernel.Dialogs
{
    /// <summary>
    ///     Interaction logic for Metrics.xaml
    /// </summary>
    public partial class Metrics
    {
        private TvsuLogger logger = TvsuLogger.Instance;

        public Metrics()
        {
            logger.Fine("Creating Metrics Dialog");

            InitializeComponent();
            AdjustComponent();
        }

        private void AdjustComponent()
        {
            // The policy query returns a nullable bool; null means no policy, so the stored value
            // decides and the user may change it.
            if (EnvironmentManager.IsMetricsEnabledByPolicy() == null)
            {
                // Only the exact string YES counts as enabled; any other stored value, null
                // included, leaves the box unticked.
                if ("YES" == EnvironmentManager.Instance.MetricsEnabled)
                {
                    cb_accept.IsChecked = true;
                }
                else
                {
                    cb_accept.IsChecked = false;
                }
            }
            else
            {
                // when disabled by policy set to false
                if (EnvironmentManager.IsMetricsEnabledByPolicy() == true)
                {
                    cb_accept.IsChecked = true;
                }
                else if (EnvironmentManager.IsMetricsEnabledByPolicy() == false)
                {
                    cb_accept.IsChecked = false;
                }

                // Under a policy the box is locked so the user cannot change it.
                cb_accept.IsEnabled = false;
            }

            btn_OK.Content = ResourceManager.GetString("OK_TEXT");

            at_accept.Text = ResourceManager.GetString("EvritraMetrics_content");

            hl_policy.TextContent = ResourceManager.GetString("EvritraMetrics_policy");
            hl_policy.ToolTip = ResourceManager.GetString("EvritraMetrics_policy");
            tb_statement.Text = ResourceManager.GetString("EvritraMetrics_statement");
            hl_policy.MyParent = this;
        }

        private void Btn_OK_Click(object sender, RoutedEventArgs e)
        {
            // Under a policy nothing is written and the window just closes.
            if (EnvironmentManager.IsMetricsEnabledByPolicy() == null)
            {
                string action = "";
                bool change = false;
                // Writes and reports only on a real change: stored NO with the box ticked becomes
                // YES and reports on, while stored YES with the box ticked does nothing. An
                // unticked box with any stored value other than NO, an unset one included, is
                // written as NO and reports off.
                if (cb_accept.IsChecked == true)
                {
                    if ("YES" != EnvironmentManager.Instance.MetricsEnabled)
                    {
                        change = true;
                        action = "on";
                        EnvironmentManager.Instance.MetricsEnabled = "YES";
                    }
                }
                else
                {
                    if ("NO" != EnvironmentManager.Instance.MetricsEnabled)
                    {
                        change = true;
                        action = "off";
                        EnvironmentManager.Instance.MetricsEnabled = "NO";
                    }
                }

                if (change)
                    Tvsu.Util.MetricCollection.UpdateMetricsStatus(action);
            }

            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btn_OK.Focus();
        }

        private void OnWindowCloseClick(object sender, RoutedEventArgs e)
        {
            // Closing from the title bar saves nothing, whatever the checkbox state.
            Close();
        }

        private void OnWindowBKLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Picks a privacy page by the active language code, compared in lower case. For cht it
        /// chooses between two regional pages by whether the current culture is zh-HK, and any
        /// unlisted code falls back to the English page. ActiveLanguage must be non-null, since
        /// ToLower is called on it directly.
        /// </summary>
        private void hl_policy_Click(object sender, RoutedEventArgs e)
        {
            string language = EnvironmentManager.Instance.ActiveLanguage.ToLower();
            string url = "";

            if ("ko" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/kr/ko/";
            }
            else if ("da" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/dk/da";
            }
            else if ("pt" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/br/pt/";
            }
            else if ("sv" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/se/sv/";
            }
            else if ("en" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/us/en";
            }
            else if ("chs" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/cn/zh/";
            }
            else if ("cht" == language.ToLower())
            {
                if ("zh-hk" == CultureInfo.CurrentCulture.Name.ToLower())
                    url = "https://www.vendor.example/privacy/hk/zh/";
                else
                    url = "https://www.vendor.example/privacy/tw/zh/";
            }
            else if ("de" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/de/de";
            }
            else if ("es" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/es/es";
            }
            else if ("fi" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/fi/fi";
            }
            else if ("fr" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/fr/fr";
            }
            else if ("it" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/it/it";
            }
            else if ("jp" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/jp/ja";
            }
            else if ("nl" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/nl/nl";
            }
            else if ("no" == language.ToLower())
            {
                url = "https://www.vendor.example/privacy/no/no";
            }
            else
            {
                url = "https://www.vendor.example/privacy/us/en";
            }

            // The page is opened through the same connector event that the support link in
            // Messages uses.
            Connector connector = UNCAuthenticator.UNCConnector;
            connector.DoEvent(UNCAction.OpenWebsiteAction, url);
        }
    }
}
