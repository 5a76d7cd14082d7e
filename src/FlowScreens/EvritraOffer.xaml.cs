/*
 * Shows a single offer package as a WPF wizard screen and records the user's answer in static
 * fields, so the answer outlives this control and is restored when a new instance is built. The
 * constructor first creates the XAML controls, then AdjustComponent restores earlier answers onto
 * the radios and the shared MainFrame buttons, then InitializeContent fills in the localized
 * title, description (with inline hyperlinks), radio labels and image from
 * EnvironmentManager.OfferPackage. The radio and checkbox handlers update bTryForFree and
 * bDeclined, keep EnvironmentManager's declined-offer list in step, and enable the shared Next
 * button once an answer exists. The caller supplies the Back/Next/Cancel handlers through
 * SetActions.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvt.Util.Log;
using Tvsukernel.Logic;
using Tvsu.Environment;

namespace Tvsukernel.FlowScreens
{
    /// <summary>
    /// Interaction logic for EvritraOffer.xaml
    /// </summary>
    public partial class EvritraOffer : UserControl, FocusScreen
    {
        /// <summary>
        /// Tri-state answer: null until a radio is picked, then true for yes and false for no.
        /// </summary>
        private static bool? bTryForFree = new bool?();
        /// <summary>
        /// Mirrors the decline checkbox; static like bTryForFree, so it is restored when the screen
        /// is rebuilt.
        /// </summary>
        private static bool bDeclined = false;
        /// <summary>
        /// This class only stores and returns these static update values; AllUpdateDetails is the
        /// one member that combines them.
        /// </summary>
        private static UpdateDetails[] criticalDetails;
        private static UpdateDetails[] recommendedDetails;
        private static UpdateDetails[] optionalDetails;
        private static UpdateDetails[] allUpdateDetailsFromReviewUpdate;
        private static PickList.PickListMode mode;
        private static long diskSpaceNeeded;
        private TvsuLogger tvsuLog = TvsuLogger.Instance;

        public static UpdateDetails[] CriticalDetails
        {
            get { return criticalDetails; }
            set { criticalDetails = value; }
        }
        public static UpdateDetails[] RecommendedDetails
        {
            get { return recommendedDetails; }
            set { recommendedDetails = value; }
        }
        public static UpdateDetails[] OptionalDetails
        {
            get { return optionalDetails; }
            set { optionalDetails = value; }
        }
        public static UpdateDetails[] AllUpdateDetailsFromReviewUpdate
        {
            get { return allUpdateDetailsFromReviewUpdate; }
            set { allUpdateDetailsFromReviewUpdate = value; }
        }
        public static PickList.PickListMode Mode
        {
            get { return mode; }
            set { mode = value; }
        }
        public static long DiskSpaceNeeded
        {
            get { return diskSpaceNeeded; }
            set { diskSpaceNeeded = value; }
        }
        /// <summary>
        /// True only after a yes answer; both null (no answer yet) and false give false.
        /// </summary>
        public static bool IsTryForFree()
        {
            if ((true == bTryForFree) && (true == bTryForFree.HasValue))
            {
                return true;
            }
            return false;
        }
        public static UpdateDetails[] AllUpdateDetails
        {
            // Joins critical, recommended and optional, in that order; for example, 2, 1 and 3
            // entries give a 5-element array. ArrayList.AddRange throws on a null collection, so
            // all three arrays must be set before this is read.
            get
            {
                ArrayList arrayList = new ArrayList();
                arrayList.AddRange(criticalDetails);
                arrayList.AddRange(recommendedDetails);
                arrayList.AddRange(optionalDetails);

                return (UpdateDetails[])arrayList.ToArray(typeof(UpdateDetails));
            }
        }
        public static bool BDeclined
        {
            get { return bDeclined; }
            set { bDeclined = value; }
        }

        public EvritraOffer()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it touches rb_yes, rb_no and cb_decline.
            AdjustComponent();
            InitializeContent();
        }

        #region - Private Methods -
        private void AdjustComponent()
        {
            // The Back, Next and Cancel buttons belong to MainFrame and are shared across screens,
            // so this screen re-shows and re-enables them.
            MainFrame.Instance.btn_1.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_2.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_3.Visibility = Visibility.Visible;
            MainFrame.Instance.btn_1.Focusable = true;
            MainFrame.Instance.btn_2.Focusable = true;
            MainFrame.Instance.btn_3.Focusable = true;
            // Setting IsChecked raises rb_yes_Checked or rb_no_Checked, which write the same value
            // back to bTryForFree.
            if ((true == bTryForFree) &&
                (true == bTryForFree.HasValue))
            {
                rb_yes.IsChecked = true;                
            }
            else if ((false == bTryForFree) &&
                (true == bTryForFree.HasValue))
            {
                rb_no.IsChecked = true;
            }
            if (true == bDeclined)
            {
                rb_yes.IsEnabled = false;
                rb_no.IsEnabled = false;
                // This raises cb_decline_Checked, which calls SetDeclinedOffer again. Its Contains
                // check keeps the offer id from being appended twice.
                cb_decline.IsChecked = true;
            }

            // Next is enabled once the offer is declined or either radio has been chosen;
            // otherwise it stays disabled and focus goes to the yes radio.
            if (true == bDeclined || bTryForFree.HasValue)
            {

                SetButton2State(true);
            }
            else
            {

                SetButton2State(false);
            }


        }

        private void InitializeContent()
        {
            string language = EnvironmentManager.Instance.ActiveLanguage;
            // ENUS is the default; if Enum.Parse throws for an unknown language code, the empty
            // catch leaves lang at ENUS.
            Tvt.XmlPackageProcessor.Language lang = Tvt.XmlPackageProcessor.Language.ENUS;
            try
            {
                // "PT" is mapped to PTBR explicitly instead of being parsed.
                if ("PT" == language.ToUpper())
                {
                    lang = Tvt.XmlPackageProcessor.Language.PTBR;
                }
                else
                {
                    lang = (Tvt.XmlPackageProcessor.Language)Enum.Parse(typeof(Tvt.XmlPackageProcessor.Language), language, true);
                }
            }
            catch (Exception)
            {

            }
            // The package's first external file is used as the ad image; its path is resolved
            // under the package's LocalPath.
            Tvt.XmlPackageProcessor.FileElement adImg = EnvironmentManager.OfferPackage.Package.Files.Externals[0];
            string adImgPath = Path.Combine(EnvironmentManager.OfferPackage.LocalPath, adImg.Name);
            string description = "";
            string english_description = "";
            string title = "";
            string english_title = "";
            string radio_yes = "";
            string english_radio_yes = "";
            string radio_no = "";
            string english_radio_no = "";

            // Stops at the first entry for the active language. Any ENUS entry seen before that
            // point is kept as a fallback. If no entry matches, description is left empty and
            // takes the English text, which may itself be empty.
            foreach (Tvt.XmlPackageProcessor.TextElement desc in EnvironmentManager.OfferPackage.Package.Summary.Descs)
            {
                if (desc.Id == lang)
                {
                    description = desc.Desc;
                    break;
                }
                else if (desc.Id == Tvt.XmlPackageProcessor.Language.ENUS)
                {
                    english_description = desc.Desc;
                }
            }

            if ("" == description)
            {
                description = english_description;
            }

            // Same lookup as for the description, but it reads Value. When lang is ENUS, the match
            // breaks before english_title is set, which does not matter because title is already
            // filled.
            for (int i = 0; i < EnvironmentManager.OfferPackage.Package.Title.Descs.Length; ++i)
            {

                if (lang == EnvironmentManager.OfferPackage.Package.Title.Descs[i].Id)
                {
                    title = EnvironmentManager.OfferPackage.Package.Title.Descs[i].Value;
                    break;
                } if (EnvironmentManager.OfferPackage.Package.Title.Descs[i].Id == Tvt.XmlPackageProcessor.Language.ENUS)
                {
                    english_title = EnvironmentManager.OfferPackage.Package.Title.Descs[i].Value;
                }
            }
            if ("" == title)
            {
                title = english_title;
            }

            // OfferRadio1 is optional; without it radio_yes stays empty and the resource string is
            // used below.
            if (null != EnvironmentManager.OfferPackage.Package.OfferRadio1)
            {
                foreach (Tvt.XmlPackageProcessor.TextElement desc in EnvironmentManager.OfferPackage.Package.OfferRadio1.Descs)
                {
                    if (desc.Id == lang)
                    {
                        radio_yes = desc.Desc;
                        break;
                    }
                    else if (desc.Id == Tvt.XmlPackageProcessor.Language.ENUS)
                    {
                        english_radio_yes = desc.Desc;
                    }
                }

                if ("" == radio_yes)
                {
                    radio_yes = english_radio_yes;
                }
            }


            // Same optional lookup for the "no" label.
            if (null != EnvironmentManager.OfferPackage.Package.OfferRadio2)
            {
                foreach (Tvt.XmlPackageProcessor.TextElement desc in EnvironmentManager.OfferPackage.Package.OfferRadio2.Descs)
                {
                    if (desc.Id == lang)
                    {
                        radio_no = desc.Desc;
                        break;
                    }
                    else if (desc.Id == Tvt.XmlPackageProcessor.Language.ENUS)
                    {
                        english_radio_no = desc.Desc;
                    }
                }

                if ("" == radio_no)
                {
                    radio_no = english_radio_no;
                }
            }

            if ("" == radio_yes)
            {
                rb_yes.Content = Logic.ResourceManager.GetString("EvritraOffer_YES");
            }
            else
            {
                // Package text gets a "(_T)" suffix; in WPF content the underscore makes the next
                // letter the access key (T here, O for the no radio).
                rb_yes.Content = radio_yes + "(_T)";
            }
            if ("" == radio_no)
            {
                rb_no.Content = Logic.ResourceManager.GetString("EvritraOffer_NO");
            }
            else
            {
                rb_no.Content = radio_no + "(_O)";
            }
            tb_title.Text = title;        
            // UriKind.Absolute means the Uri constructor throws unless LocalPath gives an absolute
            // path.
            BitmapImage adBmp = new BitmapImage(new Uri(adImgPath, UriKind.Absolute));
            img_ad.Source = adBmp;
            
            cb_decline.Content = Logic.ResourceManager.GetString("EvritraOffer_DECLINE");
            bool isWebLink = true;
            // Braces mark link segments. Splitting on them gives pieces that alternate plain text
            // and link, starting with plain text, so "Read {terms$uri} first" gives "Read ",
            // "terms$uri", " first". Empty pieces still flip isWebLink, so "{a}{b}" gives "", "a",
            // "", "b", "" and the alternation holds.
            string[] url_desc = description.Split(new Char[] { '{', '}' });
            tb_description.Inlines.Clear();

            foreach (string d in url_desc)
            {
                if (isWebLink)
                {
                    if (string.Empty != d)
                    {
                        Run run = new Run(d);
                        tb_description.Inlines.Add(run);
                    }
                    isWebLink = false;
                }
                else
                {
                    if (string.Empty != d)
                    {
                        // In a link piece, the text before '$' is shown and the text after it is
                        // the target. With no target, or a target that fails to parse, the
                        // Hyperlink has no NavigateUri; UriFormatException derives from
                        // FormatException, so a parse failure is logged here.
                        string[] sub_url = d.Split(new Char[] { '$' });
                        Run run = new Run(sub_url[0]);
                        Hyperlink link = new Hyperlink(run);
                        if (sub_url.Length > 1 && string.Empty != sub_url[1])
                        {
                            try
                            {
                                link.NavigateUri = new Uri(sub_url[1]);
                            }
                            catch (System.FormatException iex)
                            {
                                tvsuLog.Logger.Log(Level.ERROR, "Invalid Uri Format", iex);
                            }
                            
                        }
                        link.RequestNavigate += new RequestNavigateEventHandler(hyperlink_RequestNavigate);
                        tb_description.Inlines.Add(link);
                    }
                    isWebLink = true;
                }
            }
        }

        /// <summary>
        /// Does not let WPF navigate. It passes the absolute URI to the UNC connector as a
        /// LaunchURL event and marks the event handled.
        /// </summary>
        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            UNCRemoting.Connector conn = Tvt.UNC_Authenticator.UNCAuthenticator.UNCConnector;
            conn.DoEvent(UNCRemoting.UNCAction.LaunchURL, e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        /// <summary>
        /// Empty member of FocusScreen; focus is set by the Loaded handler and by SetButton2State.
        /// </summary>
        public void SetFocusScreen()
        {
        }

        #endregion


        #region - Public Methods -

        /// <summary>
        /// eh must hold at least three handlers, in the order back, next, cancel. Each shared
        /// button has its handlers cleared through ClearButtonEvent before the new one is added.
        /// </summary>
        public void SetActions(RoutedEventHandler[] eh)
        {
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_1);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_1, eh[0]);
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_2);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_2, eh[1]);
            MainFrame.ClearButtonEvent(MainFrame.Instance.btn_3);
            MainFrame.AddButtonEvent(MainFrame.Instance.btn_3, eh[2]);
            MainFrame.Instance.btn_1.Content = Logic.ResourceManager.GetString("BACK_TEXT", "0");
            MainFrame.Instance.btn_2.Content = Logic.ResourceManager.GetString("NEXT_TEXT", "0");
            MainFrame.Instance.btn_3.Content = Logic.ResourceManager.GetString("CANCEL_TEXT", "0");
        }

        #endregion

        /// <summary>
        /// Reads IsChecked, so it gives the right result whether it is raised on check or on
        /// uncheck. Declining disables the radios but leaves bTryForFree as it was, so undeclining
        /// brings the earlier answer back.
        /// </summary>
        private void cb_decline_Checked(object sender, RoutedEventArgs e)
        {
            if (true == cb_decline.IsChecked)
            {
                rb_yes.IsEnabled = false;
                rb_no.IsEnabled = false;
                bDeclined = true;
            }
            else
            {
                rb_yes.IsEnabled = true;
                rb_no.IsEnabled = true;
                bDeclined = false;
            }
            SetDeclinedOffer();
            if (true == bDeclined || bTryForFree.HasValue)
            {

                SetButton2State(true);
            }
            else
            {
                SetButton2State(false);
            }
        }

        /// <summary>
        /// DeclinedOffer is a list of offer ids, each followed by a comma; matching on "id," adds
        /// each offer only once.
        /// </summary>
        private void SetDeclinedOffer()
        {
            if(true == bDeclined)
            {
                if (false == EnvironmentManager.Instance.DeclinedOffer.Contains(EnvironmentManager.OfferPackage.Id + ","))
                {
                    EnvironmentManager.Instance.DeclinedOffer += EnvironmentManager.OfferPackage.Id + ",";
                }
            }
            else
            {
                // Un-declining drops this offer's entry wherever it stands: "a,b,c," becomes "a,c,"
                // for offer b.
                string declined = "," + EnvironmentManager.Instance.DeclinedOffer;
                // Putting a comma in front lets the first entry match ",id," as well; Substring(1)
                // then removes that added comma. For a list holding only this id, "a," becomes
                // ",a,", then ",", then "".
                EnvironmentManager.Instance.DeclinedOffer = declined.Replace("," + EnvironmentManager.OfferPackage.Id + ",", ",").Substring(1);
            }
        }

        private void rb_yes_Checked(object sender, RoutedEventArgs e)
        {
            // Picking either radio gives an answer, so Next is enabled.
            bTryForFree = true;
            SetButton2State(true);
        }

        private void rb_no_Checked(object sender, RoutedEventArgs e)
        {
            bTryForFree = false;
            SetButton2State(true);
        }

        /// <summary>
        /// Enabling Next also moves focus to it. Disabling it moves focus to the yes radio, so
        /// keyboard focus does not stay on a disabled button.
        /// </summary>
        private void SetButton2State(bool isEnabled)
        {
            if (isEnabled)
            {
                MainFrame.Instance.btn_2.IsEnabled = true;
                MainFrame.Instance.btn_2.Focus();
            }
            else
            {
                MainFrame.Instance.btn_2.IsEnabled = false;
                rb_yes.Focus();           
            }
        }

        /// <summary>
        /// On load, focus goes to Next if it is already enabled (an answer was restored), otherwise
        /// to the yes radio. This follows the same rule as SetButton2State but leaves the enabled
        /// state unchanged.
        /// </summary>
        private void lenovooffer_loaded(object sender, RoutedEventArgs e)
        {
            if (true == MainFrame.Instance.btn_2.IsEnabled)
            {
                MainFrame.Instance.btn_2.Focus();
            }
            else
            {
                rb_yes.Focus();
            }

        }
    }
}
