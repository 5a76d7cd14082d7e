using System.Windows;
using System.Windows.Controls;

namespace Tvsukernel.CustomControls
{
    /// <summary>
    /// One row of a progress checklist: a state mark and a text, bold while the step runs.
    /// </summary>
    public partial class Step : UserControl
    {
        /// <summary>
        /// The state mark shown before the step text.
        /// </summary>
        public enum StepImage
        {
            /// <summary>The step is finished.</summary>
            DONE
        }

        /// <summary>
        /// Creates an empty, not started step.
        /// </summary>
        public Step()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets whether the text is bold (the running step).
        /// </summary>
        public bool Bold
        {
            set
            {
                this.tb_text.FontWeight = value ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Sets the state mark.
        /// </summary>
        public StepImage Image
        {
            set
            {
                this.tb_image.Text = value == StepImage.DONE ? "\u2714" : string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the step text.
        /// </summary>
        public string Text
        {
            get
            {
                return this.tb_text.Text;
            }
            set
            {
                this.tb_text.Text = value;
            }
        }
    }
}
