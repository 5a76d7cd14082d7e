using System;
using Tvsu.Environment;

namespace Tvsukernel.Logic
{
    /// <summary>
    /// The settings of the scheduler form, as numbers and as the keywords of the scheduler registry values.
    /// </summary>
    public class SchedulerInfo
    {
        private const string WEEKLY = "WEEKLY";
        private const string RECOMMENDED = "RECOMMENDED";
        private const string CRITICAL = "CRITICAL";
        private const string NOTIFY = "NOTIFY";
        private const string DOWNLOADANDINSTALL = "DOWNLOADANDINSTALL";
        private const string INCLUDEREBOOT = " -INCLUDEREBOOT";

        /// <summary>
        /// The kinds of update the scheduled search looks for.
        /// </summary>
        public enum UpdateTypeEnum
        {
            /// <summary>Critical and recommended updates.</summary>
            RecomendedUpdates,
            /// <summary>Critical updates only.</summary>
            CriticalUpdates
        }

        /// <summary>Gets or sets whether the scheduled search is on.</summary>
        public bool Enabled { get; set; }

        /// <summary>Gets or sets the kind of update (an UpdateTypeEnum value).</summary>
        public int TypeOfUpdates { get; set; }

        private string typeOfUpdatesKey;

        /// <summary>
        /// Gets the search-mode keyword ("RECOMMENDED" or "CRITICAL"); set takes a keyword or an UpdateTypeEnum name.
        /// </summary>
        public string TypeOfUpdatesKey
        {
            get
            {
                UpdateTypeEnum type;
                if (this.typeOfUpdatesKey != null && Enum.TryParse(this.typeOfUpdatesKey, true, out type) && Enum.IsDefined(typeof(UpdateTypeEnum), type))
                {
                    return type == UpdateTypeEnum.CriticalUpdates ? CRITICAL : RECOMMENDED;
                }

                return this.typeOfUpdatesKey;
            }
            set { this.typeOfUpdatesKey = value; }
        }

        /// <summary>Gets or sets the frequency: 0 weekly, 1 monthly.</summary>
        public int Frequency { get; set; }

        /// <summary>Sets the frequency keyword ("WEEKLY" or "MONTHLY").</summary>
        public string FrequencyKey { get; set; }

        /// <summary>Gets or sets the run day: the DayOfWeek number when weekly, the 1-based day of the month when monthly.</summary>
        public int RunOn { get; set; }

        /// <summary>Sets the run time, "HH:mm:ss".</summary>
        public string RunAt { get; set; }

        /// <summary>Gets or sets the action: 0 download and install, 1 notify only, 2 download and install with reboot.</summary>
        public int NotifyOptions { get; set; }

        /// <summary>Gets or sets whether updates that need a reboot are installed too.</summary>
        public bool IncludeReboot { get; set; }

        /// <summary>Gets the run time keyword, "hh:mm:ss".</summary>
        public string RunAtKey
        {
            get { return this.RunAt; }
        }

        /// <summary>Gets the notify-options keyword: "NOTIFY", "DOWNLOADANDINSTALL" or "DOWNLOADANDINSTALL -INCLUDEREBOOT".</summary>
        public string NotifyOptionsKey
        {
            get
            {
                if (this.NotifyOptions == 1)
                {
                    return NOTIFY;
                }

                return (this.IncludeReboot || this.NotifyOptions == 2) ? DOWNLOADANDINSTALL + INCLUDEREBOOT : DOWNLOADANDINSTALL;
            }
        }

        /// <summary>Gets the run-on keyword: the upper-case day name when weekly, the two-digit day when monthly.</summary>
        public string RunOnKey
        {
            get
            {
                if (this.Frequency == 0)
                {
                    return ((DayOfWeek)this.RunOn).ToString().ToUpper();
                }

                return this.RunOn.ToString("00");
            }
        }

        /// <summary>
        /// Builds the settings from the scheduler values held by the EnvironmentManager.
        /// </summary>
        public static SchedulerInfo FromEnvironment()
        {
            EnvironmentManager env = EnvironmentManager.Instance;
            SchedulerInfo info = new SchedulerInfo();
            string notify = env.SchedulerNotifyOptions ?? string.Empty;
            string runOn = env.SchedulerRunOn ?? string.Empty;
            int day;

            info.Enabled = !"NO".Equals(env.SchedulerAbility, StringComparison.OrdinalIgnoreCase);
            info.TypeOfUpdatesKey = CRITICAL.Equals(env.SchedulerSearchMode, StringComparison.OrdinalIgnoreCase) ? CRITICAL : RECOMMENDED;
            info.TypeOfUpdates = (int)(info.TypeOfUpdatesKey == CRITICAL ? UpdateTypeEnum.CriticalUpdates : UpdateTypeEnum.RecomendedUpdates);
            info.FrequencyKey = env.SchedulerFrecuency;
            info.Frequency = env.SchedulerFrecuency == WEEKLY ? 0 : 1;
            if (info.Frequency == 0)
            {
                DayOfWeek dayOfWeek;
                info.RunOn = Enum.TryParse(runOn.Trim(), true, out dayOfWeek) ? (int)dayOfWeek : 0;
            }
            else
            {
                info.RunOn = int.TryParse(runOn.Trim(), out day) ? day : 1;
            }

            info.RunAt = env.SchedulerRunAt;
            info.NotifyOptions = NOTIFY.Equals(notify.Trim(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            info.IncludeReboot = notify.ToUpper().Contains(INCLUDEREBOOT.Trim());
            return info;
        }
    }
}
