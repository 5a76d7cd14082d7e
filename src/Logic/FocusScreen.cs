using System.Windows;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// A screen hosted by MainFrame.
    /// </summary>
    public interface FocusScreen
    {
        /// <summary>Moves the keyboard focus to the screen's first control.</summary>
        void SetFocusScreen();

        /// <summary>Wires the controller's handlers to the screen's buttons.</summary>
        void SetActions(RoutedEventHandler[] eh);
    }
}
