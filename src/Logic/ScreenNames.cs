namespace Tvsukernel.Logic
{
    /// <summary>
    /// Names of the screens MainFrame can show; stored in GUIModel.CurrentScreen.
    /// </summary>
    public static class ScreenNames
    {
        /// <summary>The welcome screen.</summary>
        public const string WELCOME = "WELCOME";
        /// <summary>The search progress screen.</summary>
        public const string SEARCH_PROGRESS = "SEARCH_PROGRESS";
        /// <summary>The pick list of the searched updates.</summary>
        public const string PICK_LIST = "PICK_LIST";
        /// <summary>The pick list of the deferred (downloaded) updates.</summary>
        public const string DEFERRED = "DEFERRED";
        /// <summary>The results screen.</summary>
        public const string RESULTS = "RESULTS";
        /// <summary>The install progress screen.</summary>
        public const string INSTALL_PROGRESS = "INSTALL_PROGRESS";
        /// <summary>The update history screen.</summary>
        public const string HISTORY = "HISTORY";
        /// <summary>The scheduler settings screen.</summary>
        public const string SCHEDULE_UPDATES = "SCHEDULE_UPDATES";
        /// <summary>The hidden updates screen.</summary>
        public const string HIDDEN = "HIDDEN";
        /// <summary>The up-to-date screen.</summary>
        public const string UP_TO_DATE = "UP_TO_DATE";
        /// <summary>The review screen (updates to install and to defer).</summary>
        public const string REVIEW_UPDATES = "REVIEW_UPDATES";
        /// <summary>The offer screen (EvritraOffer).</summary>
        public const string LENOVOOFFER = "EVRITRA_OFFER";
    }
}
