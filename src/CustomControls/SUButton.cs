using System.Windows.Controls;

namespace Tvsukernel.CustomControls
{
    /// <summary>
    /// A button that knows the row it belongs to.
    /// </summary>
    public class SUButton : Button
    {
        /// <summary>
        /// Gets or sets the row (a ReviewUpdate) that owns the button.
        /// </summary>
        public object MyParent { get; set; }
    }
}
