using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tvsu.Environment;
using Tvsu.Nls;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The kernel's face of the NLS strings and of its shared images and files.
    /// It holds no field of a WPF type, so the command line can use its strings where WPF is absent.
    /// </summary>
    public static class ResourceManager
    {
        private const string PRODUCT_NAME = "Evritra System Update";
        private const string ACTIVE_UPDATE_NAME = "Evritra Active Update";
        private const string WELCOME_FOLDER = "Welcome";
        private const string WELCOME_FILE = "Welcome.rtf";
        private const string WELCOME_NO_SCHEDULER_FILE = "WelcomeNoScheduler.rtf";
        private static NlsResources nls;

        /// <summary>
        /// Sets the NLS tables the strings come from (GUIManager.InitializeGUI sets them).
        /// </summary>
        public static NlsResources Nls
        {
            set { nls = value; }
        }

        /// <summary>
        /// Gets the translated text of a key with its "?????" markers filled in order by the arguments;
        /// surplus arguments are ignored. Throws while the NLS tables are not set.
        /// </summary>
        public static string GetString(string key, params string[] args)
        {
            return nls.TranslatedStrings.GetString(key, args);
        }

        /// <summary>Gets the product name used as window and message title.</summary>
        public static string ProductName
        {
            get { return PRODUCT_NAME; }
        }

        /// <summary>Gets the name of the Active Update client, the title of its messages.</summary>
        public static string ActiveUpdateName
        {
            get { return ACTIVE_UPDATE_NAME; }
        }

        /// <summary>Gets the error icon.</summary>
        public static ImageSource Error
        {
            get { return FromIcon(SystemIcons.Error); }
        }

        /// <summary>Gets the warning icon.</summary>
        public static ImageSource Warning
        {
            get { return FromIcon(SystemIcons.Warning); }
        }

        /// <summary>Gets the information icon.</summary>
        public static ImageSource Info
        {
            get { return FromIcon(SystemIcons.Information); }
        }

        /// <summary>Gets the question icon.</summary>
        public static ImageSource Question
        {
            get { return FromIcon(SystemIcons.Question); }
        }

        /// <summary>Gets the path of the welcome text (language folder first, then the default one).</summary>
        public static string WelcomeText
        {
            get { return WelcomeFile(WELCOME_FILE); }
        }

        /// <summary>Gets the path of the welcome text used when the scheduler is locked.</summary>
        public static string WelcomeTextNoScheduler
        {
            get { return WelcomeFile(WELCOME_NO_SCHEDULER_FILE); }
        }

        /// <summary>
        /// Measures a single line of text in the message font at the given size.
        /// </summary>
        public static System.Windows.Size MeasureTextSize(string text, double fontSize)
        {
            Typeface typeface = new Typeface(System.Windows.SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, System.Windows.Media.Brushes.Black, 1.0);
            return new System.Windows.Size(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
        }

        private static ImageSource FromIcon(Icon icon)
        {
            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }

        private static string WelcomeFile(string name)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WELCOME_FOLDER);
            string localized = Path.Combine(Path.Combine(folder, EnvironmentManager.Instance.ActiveLanguage ?? string.Empty), name);
            return File.Exists(localized) ? localized : Path.Combine(folder, name);
        }
    }
}
