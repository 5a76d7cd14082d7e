namespace Tvsukernel.CustomControls
{
    using System.Windows;
    using System.Windows.Controls;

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
            /// <summary>The step has not started.</summary>
            NONE,
            /// <summary>The step is running.</summary>
            CURRENT,
            /// <summary>The step is finished.</summary>
            DONE,
            /// <summary>The step failed.</summary>
            ERROR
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
                switch (value)
                {
                    case StepImage.CURRENT:
                        this.tb_image.Text = "\u25BA";
                        break;
                    case StepImage.DONE:
                        this.tb_image.Text = "\u2714";
                        break;
                    case StepImage.ERROR:
                        this.tb_image.Text = "\u2716";
                        break;
                    default:
                        this.tb_image.Text = string.Empty;
                        break;
                }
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
