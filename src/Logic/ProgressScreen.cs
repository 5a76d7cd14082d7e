using System;
using Tvsukernel.CustomControls;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// A screen that shows the progress of a ProgressThread.
    /// </summary>
    public interface ProgressScreen
    {
        /// <summary>Sets the thread that reports to this screen.</summary>
        ProgressThread ProgressThread { set; }

        /// <summary>Sets the percentage of the current step.</summary>
        int Percentage { set; }

        /// <summary>Sets the name of the update being processed.</summary>
        string InstallingUpdate { set; }

        /// <summary>Sets the overall percentage.</summary>
        int OverallProgress { set; }

        /// <summary>Makes a step bold or normal.</summary>
        void SetBoldStep(int which, bool bold);

        /// <summary>Sets the state image of a step.</summary>
        void SetStepImage(int which, Step.StepImage image);

        /// <summary>Shows which update of how many is processed.</summary>
        void SetInstallNumber(int current, int total, int progress);

        /// <summary>Shows the download percentage and sizes.</summary>
        void SetPercentage(int val, string downloaded, string total, string remaining);

        /// <summary>Runs an action on the screen's dispatcher.</summary>
        void InvokeMethod(Action invoker);

        /// <summary>Starts the screen's work (starts its ProgressThread).</summary>
        void Start();

        /// <summary>Cancels the screen's work.</summary>
        void Cancel();
    }
}
