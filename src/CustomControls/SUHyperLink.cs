using System.Windows.Documents;

namespace Tvsukernel.CustomControls
{
    /// <summary>
    /// A hyperlink that knows the view owning it (the row or window it sits in).
    /// </summary>
    public class SUHyperLink : Hyperlink
    {
        /// <summary>
        /// Gets or sets the view that owns the link; the controller reads it back to find the
        /// update of the row.
        /// </summary>
        public object MyParent { get; set; }

        /// <summary>
        /// Sets the link text, replacing whatever the link showed before.
        /// </summary>
        public string TextContent
        {
            set
            {
                this.Inlines.Clear();
                this.Inlines.Add(new Run(value));
            }
        }
    }
}
