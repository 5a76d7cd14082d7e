using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Sdk;
using Tvsu.Util.Log;
using Tvsukernel.Logic;

namespace Tvsukernel
{
    /// <summary>
    /// The CONTINUEINSTALL launch mode: after the reboot an install step asked for, continues the
    /// installation in the install-progress GUI with the updates it left to install.
    /// </summary>
    public class ContinueAfterReboot
    {
        private const string SCHEDULER = "scheduler";
        private TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Moves the updates saved for resume (RESUME) back to READY_TO_INSTALL and, when any update
        /// is left to install, shows the install progress on them; otherwise does nothing.
        /// </summary>
        /// <param name="arguments">The launch arguments after the CONTINUEINSTALL token.</param>
        public void StartAfterReboot(string[] arguments)
        {
            logger.Info("Continuing the installation after a reboot: " + string.Join(" ", arguments ?? new string[0]));
            SuSdk.StartMode = "MANUAL";
            foreach (string argument in arguments ?? new string[0])
            {
                if (argument.EndsWith(SCHEDULER))
                {
                    SuSdk.StartMode = "SCHEDULER";
                }
            }

            SuSdk sdk = SuSdk.Instance;
            foreach (Update update in sdk.GetUpdatesByStatus(UpdateStatus.RESUME))
            {
                DataBase.Instance.ChangeStatus(update, UpdateStatus.READY_TO_INSTALL);
            }

            if (sdk.GetUpdatesByStatus(UpdateStatus.READY_TO_INSTALL).Length == 0)
            {
                logger.Info("No installation is left to continue.");
                return;
            }

            GUIManager.StartInstallProgressGUI();
        }
    }
}
