/*
 * Drives an update run from command-line arguments. It searches for applicable updates through the
 * SDK, filters them with a chain of delegates, and then lists, downloads or installs them, with
 * tray balloons, license notices and reboot prompts around those steps. StartCommandLineParameters
 * is the single entry point and dispatches on the first argument. A leading SEARCH or INSTALL word
 * starts the two-step external-service flow, which serializes search results to a binary file that
 * a later INSTALL run reads back. PENDINGTASK resumes a scheduled task list. Anything else is
 * parsed as options by ValidateArguments, which must run before searching and filtering because
 * the filters read the mode and action it stores. The static updates array and sdk, and the reboot
 * flags set during installation, are the state shared by almost every method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using Tvsu.Environment;
using Tvsu.Nls;
using Tvsu.Sdk;
using Tvsu.Sdk.Exceptions;
using Tvt.Util;
using Tvt.Notification;
using Tvsu.Beans;
using Tvsukernel.Logic;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.UpdateHistory;
using Tvsu.Gur;
using Tvt.XmlPackageProcessor;
using Tvt.FileDownloader;
using System.Runtime.Serialization.Formatters.Binary;
using Tvsukernel.Dialogs;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Timers;

using Tvt.Helpcenter;
using Tvt.ConnectionSettings;
using Tvt.XmlHelp;
using Tvsu.Installer;
using Tvsu.Engine;
using Tvsu.Coreq;
using Evritra.CertificateValidation;
using Common.tvt_util;

namespace Tvsukernel
{
    /// <summary>
    /// Holds the parsed options, the reboot state of one run and the tray icon objects for a single
    /// command-line invocation. The static fields survive across instances, so the external-service
    /// and pending-task paths also see the last search result.
    /// </summary>
    public class CommandLineParameters
    {
        #region Member Variables

        /// <summary>
        /// Null until SearchForUpdates, the pending-task path or the external-service path assigns
        /// SuSdk.Instance. The shutdown and exit code therefore checks for null before calling it.
        /// </summary>
        private static SuSdk sdk = null;
        /// <summary>
        /// Shared working set, replaced at each stage: first the raw search result, then the
        /// filtered and reordered list, then the SDK's returned install results, and in some paths
        /// the list left after the AC-power filter.
        /// </summary>
        private static Update[] updates = null;

        /// <summary>
        /// Option and value tokens that ValidateArguments matches. After parsing, searchMode and
        /// notifyMethod are upper-cased, so the later == comparisons against C, R, LIST, DOWNLOAD
        /// and INSTALL match however the user typed them.
        /// </summary>
        private const string SEARCH = "-search";
        private const string CRITICAL = "C";
        private const string RECOMMENDED = "R";
        private const string ALL = "A";
        private const string ACTION = "-action";
        private const string LIST = "LIST";
        private const string DOWNLOAD = "DOWNLOAD";
        private const string INSTALL = "INSTALL";
        private const string REPOSITORY = "-repository";
        private const string SCHEDULER = "-scheduler";
        private const string NOUNCSERVER = "-nouncserver";
        private const string NOLICENSE = "-nolicense";
        private const string DEFAULTUPDATE = "-defaultupdate";
        private const string OOBEUPDATE = "-oobeupdate";
        /// <summary>
        /// These two schedule markers have no leading dash and are matched as bare words.
        /// </summary>
        private const string LOGINSCHEDULE = "logintask";
        private const string WEEKLYSCHEDULE = "weeklytask";
        private const string NOREBOOT = "-noreboot";
        private const string NOICON = "-noicon";
        private const string INCLUDEREBOOTPACKAGES = "-includerebootpackages";
        private const string EXPORTTOWMI = "-exporttowmi";
        private const string SCHTASK = "-schtask";

        /// <summary>
        /// Names compared against Package.Severity.Type.ToString() in FilterUpdatebySeverity.
        /// </summary>
        private const string SEVERITY_CRITICAL = "Critical";
        private const string SEVERITY_RECOMMENDED = "Recommended";
        private const string SEVERITY_OPTIONAL = "Optional";
        private const string SEVERITY_EXTRA = "Extra";
        private const string SEVERITY_OFFER = "Offer";

        //Alert notifications
        private static bool iconClicked = false;

        //update history states
        private bool noreboot = false;
        /// <summary>
        /// Set by -noicon. It suppresses the post-install balloon and the interactive reboot path.
        /// In the finally block of StartCommandLineParameters, it lets a required reboot happen
        /// without asking.
        /// </summary>
        private bool noicon = false;
        /// <summary>
        /// Set only when -includerebootpackages carries at least one accepted digit. While set,
        /// INSTALL accepts packages whose reboot type is in arrRebootType.
        /// </summary>
        private bool includerebootpackages = false;

        /// <summary>
        /// Set during INSTALL when any RebootForced or Shutdown package is present. After the
        /// second round it is cleared and recomputed so that it stays true only when such a package
        /// ended with status ForcedReboot.
        /// </summary>
        private bool rebootForced = false;
        /// <summary>
        /// True when a first-round RebootRequired package finished with a status other than
        /// SUCCESS. ShowUpdates clears it when the user declines the reboot, and that also cancels
        /// the reboot in the finally block.
        /// </summary>
        private bool rebootReqAfter = false;
        /// <summary>
        /// The three hasReboot flags record which deferred reboot kinds occur among the filtered
        /// updates. They choose the wording of the confirmation dialogs and whether the first
        /// LaunchBallon call happens.
        /// </summary>
        private bool hasRebootDelayed = false;
        private bool hasRebootForced = false;
        private bool hasRebootShutDown = false;
        /// <summary>
        /// Set only when the user answers OK to the reboot-required question in ShowUpdates.
        /// StartCommandLineParameters then calls RebootSystem after the message loop returns.
        /// </summary>
        private bool rebootNow = false;
        /// <summary>
        /// Created only in the INSTALL branch of LaunchBallon when a delayed or forced reboot is
        /// pending. It repeats the reminder balloon until ShowUpdates disables and closes it.
        /// </summary>
        private System.Timers.Timer balloonTimer;

        /// <summary>
        /// Set by -scheduler and by the pending-task path. While true, the download methods skip
        /// the license notice, and a forced-reboot run registers itself to run again after the
        /// external reboot.
        /// </summary>
        private bool showSchedulerLic = false;
        private static bool bDeleteSession = true;
        /// <summary>
        /// Switched on when the search raises RestartNeededException and the new EULA has not been
        /// accepted. It routes the run to a tray prompt instead of filtering and installing, and
        /// changes what a tray click does.
        /// </summary>
        private static bool bUTSTrayPrompt = false;

        /// <summary>
        /// Both stay null until ValidateArguments sees -search and -action. That method rejects the
        /// command line if either is missing.
        /// </summary>
        private string searchMode;
        private string notifyMethod;
        /// <summary>
        /// Raw digit string from -includerebootpackages. arrRebootType holds the reboot type names
        /// derived from it, and FilterUpdatebySeverity matches against those names.
        /// </summary>
        private string rebootType = "";
        private ArrayList arrRebootType = new ArrayList();

        /// <summary>
        /// Taken verbatim from the token after -repository. When present, it replaces the local
        /// repository list with this single entry.
        /// </summary>
        private string repositoryLocation;

        /// <summary>
        /// Tray icon and its context menu, built by InitializeComponents or
        /// InitializeExitOnlyComponents before any balloon is shown.
        /// </summary>
        private NotificationIcon notifyIcon;
        private ContextMenu contextMenu;
        private MenuItem menuItemExit;
        private MenuItem menuItemLaunch;

        /// <summary>
        /// Predicate over one update; returning false drops the update in FilterUpdates.
        /// </summary>
        public delegate bool FilterUpdate(Update up);
        /// <summary>
        /// Ordered list of FilterUpdate delegates. The constructor adds the severity and status
        /// filters, and SetFilterMethods appends more, which then run after those two.
        /// </summary>
        public ArrayList FilterUpdateFuncs;
        /// <summary>
        /// Login and weekly come from the bare tokens. IsSchedule comes from -schtask and turns on
        /// the task-list bookkeeping and the schedule-specific severity rules.
        /// </summary>
        public bool IsLoginSchedule = false;
        public bool IsWeeklySchedule = false;
        public bool IsSchedule = false;

        /// <summary>
        /// Folder for the serialized search result that the external-service SEARCH run writes and
        /// a later INSTALL run reads back.
        /// </summary>
        private string dbDirectory = EnvironmentManager.GetAppDataFolder() + "sessionSE\\";
        /// <summary>
        /// SaveDatabase writes the temp name first and then moves it over the real name. A failed
        /// serialization therefore leaves the earlier file in place.
        /// </summary>
        private const string dbFile = "updateseservice.ser";
        private const string dbFileTemp = "updateseservice_temp.ser";
        /// <summary>
        /// Result, progress and package-list XML paths for the external-service flow.
        /// StartCommandLineParametersForEService sets them and copies them into XmlHelp.
        /// </summary>
        private static string strXmlFileForEService = "";
        private static string strProgressFileForEService = "";
        private static string strPackageToInstallForEService = "";

        /// <summary>
        /// Root element name for the result XML. LogSearchResultForEService sets it to "Packages"
        /// before creating the document.
        /// </summary>
        private static string strXmlFileRootNodeName = "root";
        /// <summary>
        /// Scratch maps reused for every package node in LogSearchResultForEService. They are
        /// cleared at the start of each update so values from the previous update do not carry
        /// over.
        /// </summary>
        private Dictionary<string, string> childnodeList = new Dictionary<string, string>();
        private Dictionary<string, string> propertyList = new Dictionary<string, string>();
        #endregion


        #region Singletons
        /// <summary>
        /// Process-wide logger and task-list database shared with the rest of the program.
        /// </summary>
        private TvsuLogger tvsuLogger = TvsuLogger.Instance;
        private UpdateTaskListDataBase updatetaskdb = UpdateTaskListDataBase.Instance;
        #endregion

        /// <summary>
        /// Read-only view of the result XML path set by StartCommandLineParametersForEService.
        /// </summary>
        public static string StrXmlFileForEService
        {
            get { return CommandLineParameters.strXmlFileForEService; }
        }

        /// <summary>
        /// Unlike the path properties, this one is writable so the XML writer can choose the root
        /// name before creating the file.
        /// </summary>
        public static string StrXmlFileRootNodeName
        {
            get { return CommandLineParameters.strXmlFileRootNodeName; }
            set { strXmlFileRootNodeName = value; }
        }

        /// <summary>
        /// Progress XML path. LogSearchResultForEService marks it finished when the search finds
        /// nothing.
        /// </summary>
        public static string StrProgressFileForEService
        {
            get { return CommandLineParameters.strProgressFileForEService; }
        }


        /// <summary>
        /// Registers the two default filters in fixed order: severity first, then status. Because
        /// FilterUpdates stops at the first rejection, the status filter only sees updates the
        /// severity filter kept.
        /// </summary>
        public CommandLineParameters()
        {
            FilterUpdateFuncs = new ArrayList();
            FilterUpdateFuncs.Add(new FilterUpdate(FilterUpdatebySeverity));
            FilterUpdateFuncs.Add(new FilterUpdate(FilterUpdatebyStatus));
        }

        /// <summary>
        /// Method which searches for updates based on passed arguments
        /// </summary>
        private void SearchForUpdates()
        {            
            tvsuLogger.Info("Searching for Updates: " + searchMode);
            tvsuLogger.Info("Notify method: " + notifyMethod);

            // Assigns the static sdk that the download, install and shutdown calls later rely on.
            sdk = SuSdk.Instance;
            SystemProperties sProperties = sdk.GetSystemProperties();
            tvsuLogger.Info("The System Properties are:" + "\n" + sProperties.Mtm + "\n" + sProperties.Os + "\n" + sProperties.OsLanguage);

            // Replaces the shared array with every applicable update. Filtering happens separately
            // in FilterUpdates.
            updates = sdk.GetApplicableUpdates();

            // In schedule mode, the unfiltered result is saved to the secondary database keyed by
            // Id, so the pending-task path can rebuild updates by Id after a restart. For
            // duplicate Ids the first update wins, which keeps the two dictionaries consistent.
            if (IsSchedule)
            {
                Dictionary<string, Update> scheduleUpdateDB = new Dictionary<string, Update>();
                Dictionary<Update, string> scheduleIndexTable = new Dictionary<Update, string>();
                foreach (Update up in updates)
                {
                    if (!scheduleUpdateDB.ContainsKey(up.Id))
                    {
                        scheduleUpdateDB.Add(up.Id, up);
                        scheduleIndexTable.Add(up, up.Id);
                    }
                }
                SecondaryDataBase.Instance.SaveDatabase(scheduleUpdateDB, scheduleIndexTable);
            }
        }

        /// <summary>
        /// Method used to filter updates by severity type
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        private bool FilterUpdatebySeverity(Update u)
        {
            // Decides in two stages: severity against searchMode, then license and reboot rules
            // against notifyMethod. Any exception is logged and rethrown, which aborts
            // FilterUpdates.
            try
            {
                // A package with no reboot information yields "default". The reboot check below
                // treats that like an ordinary package that needs no reboot.
                string sType = (u.Package.Reboot == null) ? "default" : u.Package.Reboot.Type.ToString();
                // The local license is ignored only for updates from the two cache job repository
                // types, and only when the IgnoreLocalLicense setting equals "YES".
                bool IgnoreLocalLicense = ((u.RepositoryType == RepositoryTypes.CACHE_USERJOB) || (u.RepositoryType == RepositoryTypes.CACHE_SYSTEMJOB))
                    && StringUtilities.Compare(EnvironmentManager.Instance.IgnoreLocalLicense, "YES", true);
                // isAvailable is true whenever the local license is ignored. Otherwise it is true
                // exactly when the update's LicenseAvailable is false.
                bool isAvailable = IgnoreLocalLicense || (!IgnoreLocalLicense && !u.LicenseAvailable);
                bool isCritical = StringUtilities.Compare(u.Package.Severity.Type.ToString(), SEVERITY_CRITICAL, true);
                bool isRecommended = StringUtilities.Compare(u.Package.Severity.Type.ToString(), SEVERITY_RECOMMENDED, true);
                bool isOptional = StringUtilities.Compare(u.Package.Severity.Type.ToString(), SEVERITY_OPTIONAL, true);
                bool isExtra = StringUtilities.Compare(u.Package.Severity.Type.ToString(), SEVERITY_EXTRA, true);
                bool isOffer = StringUtilities.Compare(u.Package.Severity.Type.ToString(), SEVERITY_OFFER, true);
                bool supportcenter = StringUtilities.Compare("SUPPORTCENTER", u.RepositoryType.ToString().Trim(), true);
                // An INSTALL candidate passes the reboot rule when its type is the default one, or
                // when -includerebootpackages listed its type. For example, with
                // "-includerebootpackages 3", arrRebootType holds RebootRequired, so a
                // RebootRequired package passes.
                bool isrebootnoneed = StringUtilities.Compare(sType, "Default", true)
                    || (includerebootpackages && arrRebootType.Contains(sType));

                // Extra and Offer packages bypass every other rule: they are kept only for LIST
                // and dropped for DOWNLOAD and INSTALL, whatever the search mode.
                if (isExtra || isOffer)
                {
                    if (notifyMethod == LIST)
                    {
                        return true;
                    }
                    return false;
                }

                // Search mode A matches neither case, so no severity restriction applies and only
                // the action rules below decide.
                switch (searchMode)
                {
                    case CRITICAL:
                        if ( !isCritical)
                        {
                            tvsuLogger.Warning("Update is filter out since it it not a critical update, update id:" + u.Id);
                            return false;
                        }
                        break;
                    case RECOMMENDED:
                        // A scheduled recommended search keeps every critical update. A
                        // non-critical one is dropped if optional, and otherwise kept only when
                        // its PackageType is present and of type driver. For example, a
                        // recommended application package is dropped while a recommended driver
                        // passes.
                        if (IsSchedule)
                        {
                            if (!isCritical)
                            {
                                if (isOptional)
                                {
                                    return false;
                                }
                                if (null != u.Package.PackageType && (null == u.Package.PackageType|| (PackageType.driver == u.Package.PackageType.Type)))
                                {

                                }
                                else
                                {
                                    tvsuLogger.Warning("Update is filter out since only none critical driver needed, update id:" + u.Id);
                                    return false;

                                }
                            }
                        }
                        else if (isOptional)
                        {
                            tvsuLogger.Warning("Update is filter out since it it a optional update, update id:" + u.Id);
                            return false;
                        }
                        break;
                }

                // Action rules: LIST keeps every update that reached this point, DOWNLOAD also
                // requires isAvailable, and INSTALL requires isAvailable and the reboot rule.
                // Anything else ends at the final false.
                if (notifyMethod == LIST)
                {
                    return true;
                }
                else if (notifyMethod == DOWNLOAD)
                {
                    if (isAvailable)
                    {
                        return true;
                    }
                    else
                    {
                        tvsuLogger.Warning("Update is filter out since it doesn't meet license criteria, update id:" + u.Id);
                    }
                }
                else if (notifyMethod == INSTALL)
                {
                    if (isAvailable && isrebootnoneed)
                    {
                        return true;
                    }
                    // Both reasons are logged independently, so an update failing both rules
                    // produces two warnings.
                    if (!isAvailable)
                    {
                        tvsuLogger.Warning("Update is filter out since it doesn't meet license criteria, update id:" + u.Id);
                    }
                    if (!isrebootnoneed)
                    {
                        tvsuLogger.Warning("Update is filter out since it doesn't meet reboot criteria, update id:" + u.Id);
                    }
                }
                return false;
            }
            catch(Exception e)
            {
                tvsuLogger.Severe("Error on filtering updates process", e);
                // FilterUpdates catches this again, logs it a second time and rethrows it to
                // StartCommandLineParameters.
                throw e;
            }
        }

        /// <summary>
        /// Method used to filter updates by status type
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        private bool FilterUpdatebyStatus(Update u)
        {
            // LIST keeps only Applicable and NotApplicable updates, so RemoveUnneededUpdate can
            // still see NotApplicable co-requisites. DOWNLOAD and INSTALL drop updates that are
            // AlreadyDownloaded or in ShrinkingError. Any other action keeps everything.
            switch (notifyMethod)
            {
                case LIST:
                    if (u.Status == UpdateStatus.Applicable || u.Status == UpdateStatus.NotApplicable)
                    {
                        return true;
                    }
                    return false;
                case DOWNLOAD:
                case INSTALL:
                    if (u.Status == UpdateStatus.AlreadyDownloaded || u.Status == UpdateStatus.ShrinkingError)
                    {
                        return false;
                    }
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Filters updates by existing Filter Functions
        /// </summary>
        private void FilterUpdates()
        {
            // Runs every registered filter over the shared array, prunes the survivors, and
            // replaces updates with them in install order.
            IList newUpdates = new ArrayList();
            try
            {
                foreach (Update update in updates)
                {
                    bool passesFilters = true;
                    // Evaluation short-circuits: once a filter returns false, the later filters
                    // are not invoked for that update.
                    for (int i = 0; i < FilterUpdateFuncs.Count; i++)
                    {
                        passesFilters = passesFilters && ((FilterUpdate)FilterUpdateFuncs[i]).Invoke(update);
                        if (!passesFilters)
                        {
                            break;
                        }
                    }
                    if (passesFilters)
                    {
                        newUpdates.Add(update);
                    }

                }
                // Pruning happens before ordering, so OrderOfInstallProcessor only ever sees
                // updates that survived both the filters and the co-requisite rule.
                RemoveUnneededUpdate(ref newUpdates);

                AbstractUpdateProcessor aup = new OrderOfInstallProcessor();
                // The cast is valid because RemoveUnneededUpdate always assigns an ArrayList back
                // through the ref parameter.
                updates = aup.ProcessUpdates(ArrayListToUpdate((ArrayList)newUpdates));
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error on filtering updates process", e);
                throw e;
            }
        }

        /// <summary>
        /// Keeps every update that is not NotApplicable, and keeps a NotApplicable one only if some
        /// applicable update lists it as a co-requisite. If every kept update is an Offer, or
        /// nothing is kept, the list is emptied. Example: A (applicable, co-requisite B), B
        /// (NotApplicable), C (NotApplicable) gives [A, B]. If both A and B were Offers, the result
        /// would be empty.
        /// </summary>
        private void RemoveUnneededUpdate( ref IList updateList)
        {
            ArrayList filteredList = new ArrayList();
            ArrayList coreqlist = new ArrayList();
            bool needremove = true;
            for (int i = 0; i < updateList.Count; i++)
            {
                Update tmpUpdate = (Update)updateList[i];
                // The co-requisite Ids are gathered in a first pass, so the order of updates in
                // the list does not affect which NotApplicable updates survive.
                if (tmpUpdate.Status != UpdateStatus.NotApplicable && tmpUpdate.Detector.CoreqUpdates != null)
                {

                    foreach (Update coreq in tmpUpdate.Detector.CoreqUpdates)
                    {
                        if (!coreqlist.Contains(coreq.Id))
                        {
                            coreqlist.Add(coreq.Id);
                        }
                    }
                }
            }

          
            for (int i = 0; i < updateList.Count; i++)
            {
                Update updt = (Update)updateList[i];
                if (updt.Status != UpdateStatus.NotApplicable)
                {
                    filteredList.Add(updt);
                }
                else
                {
                    if (coreqlist.Contains(updt.Id))
                    {
                        filteredList.Add(updt);
                    }
                }
            }

            // needremove flips to false as soon as any kept update is not an Offer. An empty
            // filteredList leaves it true, which yields an empty list either way.
            foreach (object o in filteredList)
            {
                Update filtered =(Update) o;
                if (SeverityType.Offer != filtered.Package.Severity.Type)
                {
                    needremove = false;
                }
            }
            if (needremove)
            {
                updateList = new ArrayList();
            }
            else
            {
                updateList = filteredList;
            }
        }


        /// <summary>
        /// Converts ArrayList to array
        /// </summary>
        /// <param name="alist"></param>
        /// <returns></returns>
        private Update[] ArrayListToUpdate(ArrayList alist)
        {
            // Returns an empty array rather than null for a null list, so callers can safely read
            // Length.
            if (null != alist)
            {
                return (Update[])alist.ToArray(typeof(Update));
            }
            else
            {
                return (Update[])new ArrayList().ToArray(typeof(Update));
            }
        }

        /// <summary>
        /// Adds an extra filter that runs after the two defaults registered by the constructor.
        /// </summary>
        public void SetFilterMethods(FilterUpdate fuMethod)
        {
            this.FilterUpdateFuncs.Add(fuMethod);
        }

        /// <summary>
        /// Elapsed handler of balloonTimer. It repeats the "updates available" balloon at each
        /// interval until ShowUpdates stops the timer.
        /// </summary>
        private void BalloonInstall(object source, ElapsedEventArgs e)
        {
            string notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_LIST"];
            string title = ResourceManager.ProductName;
            notifyIcon.ShowBalloon(title, notification_text, NotificationIcon.NotifyInfoFlags.Info, 10000);
        }

        /// <summary>
        /// Download updates (if any) to the supportcenter cache
        /// </summary>
        private void DownloadUpdates()
        {
            // The pick-list license is shown only when there is something to download, the
            // DisplayLicenseNotice setting is "yes", and the run is not scheduler-driven.
            // Declining exits the application.
            try
            {
                if (updates.Length > 0 && StringUtilities.Compare(EnvironmentManager.Instance.DisplayLicenseNotice, "yes", true) && !showSchedulerLic)
                {
                    tvsuLogger.Info("Display pick list license notice? " + EnvironmentManager.Instance.DisplayLicenseNotice);
                    if (!ShowLicense(true))
                    {
                        ExitApplication();
                    }
                }

                // The returned array replaces the shared one, so later steps see the post-download
                // statuses. Any failure is logged and swallowed, and the caller continues to the
                // balloon.
                updates = sdk.InstallUpdates(null, updates);
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error on download updates process", e);
            }
        }

        /// <summary>
        /// Installs only the given subset and writes the SDK's result back through the ref
        /// parameter. The parameter shadows the static updates field, so the shared array is
        /// untouched here.
        /// </summary>
        private void DownloadAndInstallSpecificUpdates(ref Update[] updates)
        {
            try
            {
                tvsuLogger.Info("DownloadAndInstallSpecificUpdates: Update count" + updates.Length.ToString());
                // The IsLicenseShowed check keeps the notice to one showing across the first and
                // second install rounds, because ShowLicense sets that flag on ACCEPT.
                if (updates.Length > 0 && !EnvironmentManager.Instance.IsLicenseShowed
                    && StringUtilities.Compare(EnvironmentManager.Instance.DisplayLicenseNotice, "yes", true) && !showSchedulerLic)
                {
                    tvsuLogger.Info("Display pick list license notice? " + EnvironmentManager.Instance.DisplayLicenseNotice);
                    if (!ShowLicense(true))
                    {
                        ExitApplication();
                    }
                }

                updates = sdk.InstallUpdates(updates);
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error on download updates process", e);
            }
        }

        /// <summary>
        /// Same license gate as DownloadUpdates, but the whole shared array is installed and
        /// replaced by the SDK's result.
        /// </summary>
        private void DownloadAndInstallUpdates()
        {
            try
            {
                if (updates.Length > 0 && StringUtilities.Compare(EnvironmentManager.Instance.DisplayLicenseNotice, "yes", true) && !showSchedulerLic)
                {
                    tvsuLogger.Info("Display pick list license notice? " + EnvironmentManager.Instance.DisplayLicenseNotice);
                    if (!ShowLicense(true))
                    {
                        ExitApplication();
                    }
                }

                updates = sdk.InstallUpdates(updates);
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error on download updates process", e);
            }
        }

        private bool ValidateArguments(string[] args)
        {
            tvsuLogger.Info("Validating arguments: " + args);
            // At least four tokens are required, since both -search and -action need a value.
            // Shorter command lines fail before any state is set.
            if (args == null || args.Length < 4)
            {
                return false;
            }

            string updatehistoryevent = "";
            string command = "";
            for (int m = 0; m < args.Length; m++)
            {
                command += args[m] + " ";
            }

            for (int i = 0; i < args.Length; i++)
            {
                // An option that needs a value only matches when another token follows. A trailing
                // "-search" therefore falls through every branch to the final else and rejects the
                // whole command line.
                if (StringUtilities.Compare(args[i].Trim(), SEARCH, true) && i < args.Length - 1)
                {
                    if (StringUtilities.Compare(args[i + 1].Trim(), CRITICAL, true)
                        || StringUtilities.Compare(args[i + 1].Trim(), RECOMMENDED, true)
                        || StringUtilities.Compare(args[i + 1].Trim(), ALL, true))
                    {
                        // The value is stored as typed. The mode is upper-cased only after the
                        // loop, and i++ skips the consumed value.
                        searchMode = args[i + 1].Trim();
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (StringUtilities.Compare(args[i].Trim(), ACTION, true) && i < args.Length - 1)
                {
                    if (StringUtilities.Compare(args[i + 1].Trim(), LIST, true)
                        || StringUtilities.Compare(args[i + 1].Trim(), DOWNLOAD, true)
                        || StringUtilities.Compare(args[i+1].Trim(),INSTALL,true))
                    {
                        notifyMethod = args[i + 1].Trim();
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (StringUtilities.Compare(args[i].Trim(), REPOSITORY, true) && i < args.Length - 1)
                {
                    // The path is taken untrimmed and may contain any characters, since no
                    // validation is applied.
                    repositoryLocation = args[i + 1];
                    i++;
                }
                else if (StringUtilities.Compare(args[i].Trim(), NOICON, true))
                {
                    this.noicon = true;
                    updatehistoryevent += NOICON;
                }
                else if (StringUtilities.Compare(INCLUDEREBOOTPACKAGES, args[i].Trim(), true) && i < args.Length - 1)
                {
                    // The value is scanned for the digits 1, 3, 4 or 5 anywhere in it, so "1,3,4"
                    // and "134" parse alike. A value containing none of them, such as "2", rejects
                    // the command line.
                    if (args[i + 1].IndexOf("1") >= 0 || args[i + 1].IndexOf("3") >= 0
                        || args[i + 1].IndexOf("4") >= 0 || args[i + 1].IndexOf("5") >= 0)
                    {
                        this.includerebootpackages = true;
                        rebootType = args[i + 1];
                        arrRebootType.Clear();
                        // Mapping: 1 adds RebootForced, 3 adds RebootRequired, 4 adds Shutdown,
                        // and either 1 or 4 also adds RebootDelayed. Example: "1,3,4" gives
                        // [RebootForced, RebootRequired, Shutdown, RebootDelayed]. A value of "5"
                        // alone sets includerebootpackages but leaves the list empty.
                        if (rebootType.IndexOf("1") >= 0)
                        {
                            arrRebootType.Add("RebootForced");
                        }
                        if (rebootType.IndexOf("3") >= 0)
                        {
                            arrRebootType.Add("RebootRequired");
                        }
                        if (rebootType.IndexOf("4") >= 0)
                        {
                            arrRebootType.Add("Shutdown");
                        }
                        if (rebootType.IndexOf("1") >= 0 || rebootType.IndexOf("4") >= 0)
                        {
                            arrRebootType.Add("RebootDelayed");
                        }
                        i++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (StringUtilities.Compare(NOREBOOT, args[i].Trim(), true))
                {
                    this.noreboot = true;
                    updatehistoryevent += NOREBOOT;
                }
                else if (StringUtilities.Compare(args[i].Trim(), SCHEDULER, true))
                {
                    showSchedulerLic = true;
                }
                else if (StringUtilities.Compare(args[i].Trim(), SCHTASK, true))
                {
                    IsSchedule = true;
                }
                else if (StringUtilities.Compare(args[i].Trim(), NOUNCSERVER, true))
                {
                    updatehistoryevent += NOUNCSERVER;
                }
                else if (StringUtilities.Compare(args[i].Trim(), NOLICENSE, true))
                {
                    updatehistoryevent += NOLICENSE;
                    // Only the exact value "YES" is switched off, and BRollbackLicenseDisplay
                    // records that the change came from this option.
                    if (EnvironmentManager.Instance.DisplayLicenseNotice == "YES")
                    {
                        EnvironmentManager.Instance.DisplayLicenseNotice = "NO";
                        EnvironmentManager.BRollbackLicenseDisplay = true;
                    }
                }
                else if (StringUtilities.Compare(args[i].Trim(), DEFAULTUPDATE, true)
                    || StringUtilities.Compare(args[i].Trim(), OOBEUPDATE, true))
                {
                    EnvironmentManager.BDefaultUpdate = true;
                    // -oobeupdate implies -defaultupdate and additionally sets the OOBE flag.
                    if (StringUtilities.Compare(args[i].Trim(), OOBEUPDATE, true))
                    {
                        EnvironmentManager.BOOBEUpdate = true;
                    }
                }
                else if (StringUtilities.Compare(args[i].Trim(), LOGINSCHEDULE, true))
                {
                    IsLoginSchedule = true;
                }
                else if (StringUtilities.Compare(args[i].Trim(), WEEKLYSCHEDULE, true))
                {
                    IsWeeklySchedule = true;
                }
                else if (StringUtilities.Compare(EXPORTTOWMI, args[i].Trim(), true))
                {
                    EnvironmentManager.ExportToWmi = true;
                }
                else
                {
                    // Any unrecognised token rejects the entire command line, and
                    // StartCommandLineParameters then returns without searching.
                    return false;
                }
            }
            // -noreboot only survives together with -includerebootpackages. For example,
            // "-noreboot" alone ends with noreboot false.
            noreboot = noreboot && includerebootpackages;

            // A supplied repository replaces the local repository list with this single location
            // and turns the repository switch on.
            if (repositoryLocation != null)
            {
                EnvironmentManager.Instance.RepositorySwitch = true;
                EnvironmentManager.Instance.AryStrLocalRepositories = new string[] { repositoryLocation };
            }

            if (notifyMethod == null || searchMode == null)
            {
                return false;
            }
            // Upper-casing with a fixed en-US culture keeps the case mapping independent of the
            // machine's current culture. That lets LIST, DOWNLOAD, INSTALL, C and R compare with
            // == from here on.
            notifyMethod = notifyMethod.ToUpper(new CultureInfo("en-US", false));
            searchMode = searchMode.ToUpper(new CultureInfo("en-US", false));

            tvsuLogger.Info("The command is: " + command);

            return true;
        }

        private bool IsMetroMode()
        {
            try
            {
                // Runs the helper executable from the install directory and waits at most five
                // seconds. Only exit code 1 counts as the mode being active.
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Tvsu.Environment.EnvironmentManager.InstallDirectory + @"\IsMetroMode.exe";
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit(5000);
                // Reading ExitCode on a process that has not exited throws
                // InvalidOperationException. That exception, and any start failure, is swallowed
                // and the method returns false.
                if (process.ExitCode == 1)
                {
                    return true;
                }

            }
            catch (Exception)
            {
                
            }
           
            return false;
        }

        private void ShowToastMessage()
        {
            try
            {
                // Starts the toast helper with the translated text wrapped in quotes so it arrives
                // as one argument. The call does not wait, and any failure is ignored.
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Tvsu.Environment.EnvironmentManager.InstallDirectory + @"\SystemUpdateSearch.exe";
                startInfo.Arguments = "\"" + NlsResources.Instance.TranslatedStrings["CRITICAL_UPDATE_TOAST_TEXT"]+"\"";
                process.StartInfo = startInfo;
                process.Start();

            }
            catch (Exception)
            {

            }
        }

        private void LaunchBallon()
        {
            // A scheduled LIST run installs nothing, so the pending task list is deleted before
            // the tray appears.
            if (notifyMethod == LIST && IsSchedule)
            {
                updatetaskdb.DeleteUpdateTaskList();
            }

            if (notifyMethod == INSTALL)
            {
                // Reboot Delayed packages need pop a MessageBox notifying the users and offering them to
                // choose Reboot now or continue running the packages. We need block the scheduler job and
                // the command line call until the users make the choice.
                if ((rebootForced || hasRebootDelayed) && EnvironmentManager.BDefaultUpdate)
                {
                    if (Tools.IsWin8() && IsMetroMode())
                    {
                        ShowToastMessage();
                    }
                    // The dialog text is a translated header followed by one bullet line per
                    // delayed, forced or shutdown package title.
                    char symbol = '•';
                    string strMsg = String.Empty;
                    if (hasRebootDelayed)
                    {
                        strMsg = NlsResources.Instance.TranslatedStrings["SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT_FOR_REBOOTDELAYED"] + "\n\n";
                    }
                    else
                    {
                        // The header wording depends on the pending reboot: delayed reboots get
                        // their own text, and otherwise forced reboot and shutdown each get a word
                        // inserted into the shared text.
                        string strType = hasRebootForced ? NlsResources.Instance.TranslatedStrings["S_REBOOT"] : NlsResources.Instance.TranslatedStrings["S_SHUTDOWN"];
                        strMsg = ResourceManager.GetString("SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT", strType) + "\n\n";
                    }
                    string strRebootUpdate = String.Empty;
                    foreach (Update u in updates)
                    {
                        //List only the reboot delayed, reboot forced and shutdown packages
                        if (u.Package.Reboot != null)
                        {
                            if (u.Package.Reboot.Type == RebootType.RebootDelayed || u.Package.Reboot.Type == RebootType.RebootForced
                                || u.Package.Reboot.Type == RebootType.Shutdown)
                            {
                                strRebootUpdate += symbol + " " + u.Title + "\r\n";
                            }
                        }
                    }
                    strMsg += strRebootUpdate + "\r\n";

                    string title = ResourceManager.ProductName;
                    // Called through a delegate, so LaunchBallon names no WPF type and also runs where WPF is absent.
                    if (new Func<bool>(() => Tvsukernel.Dialogs.Messages.ShowStaticMessage(strMsg, title, Tvsukernel.Dialogs.Messages.MessageType.INFORMATIONWITHCANCEL) == Tvsukernel.Dialogs.Messages.MessageChoice.OK)())
                    {
                        ConnectionSettings.ShowDialog = true;
                        ArrayList secondRoundUpdateArray = new ArrayList();
                        secondRoundUpdateArray.AddRange(updates);
                        // The updates replace the shared array before StartGUI, which hands them
                        // to the install progress GUI when in default-update mode.
                        updates = ArrayListToUpdate(FilterRebootDelayedPackageIfNoACadapter(secondRoundUpdateArray));
                        this.StartGUI();
                    }
                    else
                    {
                        foreach (Update u in updates)
                        {
                            updatetaskdb.ChangeUpdateTaskStatus(u.Id, UpdateTaskStatus.Canceled);
                            if (u.Package.Reboot != null && u.Package.Reboot.Type == RebootType.RebootDelayed)
                            {
                                this.RecordMetricEventForRebootDelayedInstallation(u, "Cancelled-BeforeInstallationOfRebootDelayedPackagesUserCancelled");
                            }
                        }
                        // The helper process named in the call is killed only when the kill
                        // delegate has been provided.
                        if (null != DllImportWrapper.KillProcessFunc)
                        {
                            DllImportWrapper.KillProcessFunc.Invoke("UNCServer.exe");
                        }
                        Tools.SUExitEnvironment();
                    }
                }
            }

            // The tray mutex is taken before the icon is created. ShowUpdates releases it when the
            // user acts on the icon.
            Tvt.Singleton.CreateMutexForTray("Tvsu_tray");

            String notification_text = "";
            String balloonTitle = ResourceManager.ProductName;
            // In tray prompt mode the action is ignored and the generic "updates available" text
            // is shown.
            if (bUTSTrayPrompt)
            {
                notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_LIST"];
            }
            else
            {
                switch (notifyMethod)
                {
                    case LIST:
                        notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_LIST"];
                        break;
                    case DOWNLOAD:
                        notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_DOWNLOAD"];
                        break;
                    case INSTALL:
                        if (hasRebootDelayed || rebootForced)
                        {
                            notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_LIST"];
                            // NotifyInterval is in seconds and is multiplied by 1000. Values below
                            // 60 s or above 24 h fall back to 300000 ms. Example: "30" gives 30000
                            // and is replaced by 300000, while "600" gives 600000 and is kept. A
                            // non-numeric value throws before the assignment, so the 300000
                            // default remains.
                            double interval = 300000;
                            try
                            {
                                interval = Convert.ToDouble(EnvironmentManager.Instance.NotifyInterval) * 1000;
                                if (interval < 60000 || interval > 24 * 3600000)
                                {
                                    interval = 300000;
                                }
                            }
                            catch (Exception)
                            {
                                tvsuLogger.Info("The value of NotifyInterval is invalid, and use the default value 300s ");
                            }
                            // The timer repeats every interval and calls BalloonInstall until
                            // ShowUpdates stops it.
                            balloonTimer = new System.Timers.Timer(interval);
                            balloonTimer.Elapsed += new ElapsedEventHandler(BalloonInstall);
                            balloonTimer.AutoReset = true;
                            balloonTimer.Enabled = true;
                        }
                        else if (this.rebootReqAfter && !this.noreboot)
                        {
                            // A failed RebootRequired install offers a reboot unless -noreboot is
                            // in effect.
                            notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_REBOOT"];
                        }
                        else
                        {
                            notification_text = NlsResources.Instance.TranslatedStrings["CMD_LINE_INSTALL"];
                        }
                        break;

                }
            }
            // The icon must exist before ShowBalloon. Application.Run then blocks this thread
            // until ShowUpdates, or one of the exit paths, ends the message loop.
            InitializeComponents();
            notifyIcon.ShowBalloon(balloonTitle, notification_text, NotificationIcon.NotifyInfoFlags.Info, 10000);
            Application.Run();
        }

        /// <summary>
        /// Builds the tray icon with Launch at index 0 and Exit at index 1. Click, balloon click
        /// and the Launch item all end up in NotifyIcon_Click, and a double click does nothing.
        /// </summary>
        private void InitializeComponents()
        {
            contextMenu = new ContextMenu();
            menuItemExit = new MenuItem();
            menuItemLaunch = new MenuItem();

            // Initialize contextMenu
            this.contextMenu.MenuItems.AddRange(new MenuItem[] { this.menuItemExit, this.menuItemLaunch });

            // Initialize menuItemExit
            this.menuItemExit.Index = 1;
            this.menuItemExit.Text = NlsResources.Instance.TranslatedStrings["EXIT_TEXT"];
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);

            this.menuItemLaunch.Index = 0;
            this.menuItemLaunch.Text = NlsResources.Instance.TranslatedStrings["TRAY_ICON_LAUNCH"];
            this.menuItemLaunch.Click += new System.EventHandler(this.menuItemLaunch_Click);

            notifyIcon = new NotificationIcon();
            notifyIcon.Text = ResourceManager.ProductName;
            notifyIcon.Icon = Res_TrayIcon.trayIcon;
            notifyIcon.Visible = true;
            notifyIcon.ContextMenu = this.contextMenu;

            notifyIcon.Click += NotifyIcon_Click;
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
            notifyIcon.BalloonClick += NotifyIcon_BalloonClick;
        }

        /// <summary>
        /// Variant tray icon whose menu holds only Exit. A click, a balloon click or the Exit item
        /// all end the application.
        /// </summary>
        private void InitializeExitOnlyComponents()
        {
            contextMenu = new ContextMenu();
            menuItemExit = new MenuItem();

            // Initialize contextMenu
            this.contextMenu.MenuItems.AddRange(new MenuItem[] { this.menuItemExit });

            // Initialize menuItemExit
            this.menuItemExit.Index = 0;
            this.menuItemExit.Text = NlsResources.Instance.TranslatedStrings["EXIT_TEXT"];
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);


            notifyIcon = new NotificationIcon();
            notifyIcon.Text = ResourceManager.ProductName;
            notifyIcon.Icon = Res_TrayIcon.trayIcon;
            notifyIcon.Visible = true;
            notifyIcon.ContextMenu = this.contextMenu;

            notifyIcon.Click += ExitOnlyIcon_Click;
            notifyIcon.DoubleClick += ExitOnlyIcon_DoubleClick;
            notifyIcon.BalloonClick += ExitOnlyIcon_BalloonClick;
        }


        /// <summary>
        /// Runs when the user clicks the tray icon. Each branch either ends the message loop
        /// started in LaunchBallon or, when a confirmation is cancelled, leaves the icon in place.
        /// </summary>
        private void ShowUpdates()
        {
            if (hasRebootDelayed || rebootForced)
            {
                char symbol = '•';
                string strMsg = String.Empty;
                if (hasRebootDelayed)
                {
                    strMsg = NlsResources.Instance.TranslatedStrings["SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT_FOR_REBOOTDELAYED"] + "\n\n";
                }
                else
                {
                    string strType = hasRebootForced ? NlsResources.Instance.TranslatedStrings["S_RESTART"] : NlsResources.Instance.TranslatedStrings["S_SHUTDOWN"];
                    strMsg = NlsResources.Instance.TranslatedStrings["SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT"];
                    // The translated text carries a marker that is replaced by the restart or
                    // shutdown word chosen above.
                    strMsg = strMsg.Replace(@"?????", strType) + "\n\n";
                }
                string strRebootUpdate = String.Empty;
                foreach (Update u in updates)
                {
                    //List only the reboot delayed, reboot forced and shutdown packages
                    if (u.Package.Reboot != null)
                    {
                        if (u.Package.Reboot.Type == RebootType.RebootDelayed || u.Package.Reboot.Type == RebootType.RebootForced
                            || u.Package.Reboot.Type == RebootType.Shutdown)
                        {
                            strRebootUpdate += symbol + " " + u.Title + "\r\n";
                        }
                    }
                }
                strMsg += strRebootUpdate + "\r\n";

                string title = ResourceManager.ProductName;
                // OK releases the tray mutex, stops the reminder timer, removes the icon and ends
                // the message loop, so LaunchBallon returns to its caller. Cancel leaves the icon
                // and timer running for another try.
                if (Tvsukernel.Dialogs.Messages.ShowStaticMessage(strMsg, title, Tvsukernel.Dialogs.Messages.MessageType.INFORMATIONWITHCANCEL) == Tvsukernel.Dialogs.Messages.MessageChoice.OK)
                {
                    Tvt.Singleton.ReleaseMutexForTray();
                    balloonTimer.Enabled = false;
                    balloonTimer.Close();
                    notifyIcon.Dispose();
                    System.Windows.Forms.Application.ExitThread();
                }
            }
            else
            {
                // In every other case the mutex is released up front, because each branch below
                // ends the message loop.
                Tvt.Singleton.ReleaseMutexForTray();

                if (rebootReqAfter && !this.noreboot)
                {
                    string strMsg = NlsResources.Instance.TranslatedStrings["REBOOT_AFTER_INSTALL_MESSAGE"];
                    string title = ResourceManager.ProductName;
                    // OK sets rebootNow, which StartCommandLineParameters acts on after
                    // LaunchBallon returns. Cancel clears rebootReqAfter, which also stops the
                    // reboot in its finally block.
                    if (Tvsukernel.Dialogs.Messages.ShowStaticMessage(strMsg, title, Tvsukernel.Dialogs.Messages.MessageType.QUESTION) == Tvsukernel.Dialogs.Messages.MessageChoice.OK)
                    {
                        this.rebootNow = true;
                    }
                    else
                    {
                        this.rebootReqAfter = false;
                    }
                    notifyIcon.Dispose();
                    System.Windows.Forms.Application.ExitThread();
                }
                else
                {
                    notifyIcon.Dispose();

                    // Opening the pick list from the tray first shows the license notice when the
                    // setting is "yes". Declining closes the log and exits.
                    if (notifyMethod == LIST)
                    {
                        tvsuLogger.Info("Display pick list license notice? " + EnvironmentManager.Instance.DisplayLicenseNotice);
                        if (StringUtilities.Compare(EnvironmentManager.Instance.DisplayLicenseNotice, "yes", true) && (!ShowLicense(true)))
                        {
                            tvsuLogger.Close();
                            ExitApplication();
                        }
                    }

                    ConnectionSettings.ShowDialog = true;

                    // The GUI starts on a separate STA thread, as Windows Forms requires, while
                    // this thread ends its message loop. BKillUNCServer is set false so the helper
                    // process is not killed while the GUI runs.
                    System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(StartGUI));
                    t.TrySetApartmentState(System.Threading.ApartmentState.STA);
                    t.Name = "Command line start GUI";
                    t.Start();
                    Startup.BKillUNCServer = false;

                    System.Windows.Forms.Application.ExitThread();

                }
            }
        }

        private void StartGUI()
        {
            // Waits one second and starts the service before choosing a GUI from the run mode.
            System.Threading.Thread.Sleep(1000);

            Tools.StartService();

            // A default-update run always shows install progress. It hands the current updates and
            // the delayed-reboot flag over through EnvironmentManager instead of passing them as
            // arguments.
            if (EnvironmentManager.BDefaultUpdate)
            {
                EnvironmentManager.UpdatesToInstallForOOBE = updates;
                if (this.hasRebootDelayed)
                {
                    EnvironmentManager.HasRebootDelayed = true;
                }
                GUIManager.StartInstallProgressGUI();
            }
            else
            {
                switch (notifyMethod)
                {
                    case LIST:
                        GUIManager.StartPickListGUI(updates);
                        break;
                    case DOWNLOAD:
                    case INSTALL:
                        // DOWNLOAD shows the deferred GUI and returns. INSTALL passes the noreboot
                        // flag and the install results to the results GUI.
                        if (notifyMethod == DOWNLOAD)
                        {
                            GUIManager.StartDeferredGUI();
                            return;
                        }
                        else
                        {
                            GUIManager.noReboot = noreboot;
                            GUIManager.StartResultsGUI(updates);
                        }
                        break;
                }
            }
        }


        private bool ShowLicense(bool picklist)
        {
            // Returns false only when the user declines. DONOTSHOW saves "NO" to the pick-list or
            // schedule setting so the notice is not shown again. ACCEPT marks the license as shown
            // for this run, and any other choice counts as acceptance.
            Tvsukernel.Dialogs.LicenseNotice.Choice choice = Tvsukernel.Dialogs.LicenseNotice.Choice.ACCEPT;

            if (picklist)
            {
                choice = Tvsukernel.Dialogs.LicenseNotice.ShowLicenseNotice(Tvsukernel.Dialogs.LicenseNotice.LicenseType.PicklistLicense);
            }
            else
            {
                choice = Tvsukernel.Dialogs.LicenseNotice.ShowLicenseNotice(Tvsukernel.Dialogs.LicenseNotice.LicenseType.ScheduleLicense);
            }

            switch (choice)
            {
                case Tvsukernel.Dialogs.LicenseNotice.Choice.DECLINE:
                    tvsuLogger.Info("The license was declined");
                    return false;
                case Tvsukernel.Dialogs.LicenseNotice.Choice.DONOTSHOW:
                    tvsuLogger.Info("The license was acepted and will not show again");
                    if (picklist)
                    {
                        EnvironmentManager.Instance.DisplayLicenseNotice = "NO";
                    }
                    else
                    {
                        EnvironmentManager.Instance.DisplayLicenseNoticeSU = "NO";
                    }
                    break;
                case Tvsukernel.Dialogs.LicenseNotice.Choice.ACCEPT:
                    EnvironmentManager.Instance.IsLicenseShowed = true;
                    tvsuLogger.Info("The license was acepted");
                    break;
            }
            return true;
        }

        private void SearchForUpdatesEService()
        {
            // Search for the external-service flow. The progress thread returns the result, which
            // replaces the shared array.
            ProgressThreadEService pt = new ProgressThreadEService(ProgressThreadEService.ProgressType.SEARCH);
            updates = pt.StartSearch();
        }

        private void SaveDatabase()
        {
            FileStream fs = null;
            // Serializes the whole shared array to the temp file, closes it, then deletes the old
            // file and moves the temp file into place. File.Delete does nothing when the file is
            // missing, so the first run also works.
            try
            {
                fs = new FileStream(dbDirectory + dbFileTemp, FileMode.Create);

                //Create binary formatter and serialize updates.
                BinaryFormatter fmt = new BinaryFormatter();
                fmt.Serialize(fs, updates);
                fs.Close();
                fs = null;

                File.Delete(dbDirectory + dbFile);
                File.Move(dbDirectory + dbFileTemp, dbDirectory + dbFile);
            }
            catch (Exception e)
            {
                // Failures are only logged. The finally block closes the stream when an exception
                // occurred before fs was cleared.
                tvsuLogger.Severe("Error saving the database", e);
            }
            finally
            {
                //At least close if any saver crashes
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private void LogSearchResultForEService()
        {
            try
            {
                // The result document is only created here when CreateXmlFolder returns true. If
                // creating the document fails, nothing is written.
                if (XmlHelp.CreateXmlFolder(CommandLineParameters.StrXmlFileForEService))
                {
                    CommandLineParameters.StrXmlFileRootNodeName = "Packages";
                    if (!XmlHelp.CreateXmlDocument(CommandLineParameters.StrXmlFileForEService, CommandLineParameters.StrXmlFileRootNodeName, "utf-8"))
                    {
                        return;
                    }
                }

                if (updates != null && updates.Length > 0)
                {
                    // Each update becomes a Package node with an id attribute and child elements.
                    // Missing installer, readme or license files are written as empty strings.
                    foreach (Update updt in updates)
                    {
                        this.propertyList.Clear();
                        this.propertyList.Add("id", updt.Id);
                        this.childnodeList.Clear();
                        this.childnodeList.Add("Title", updt.Title);
                        IList installerFiles = updt.GetInstallerFiles();
                        if (installerFiles != null && installerFiles.Count > 0)
                        {
                            this.childnodeList.Add("Url", ((FileToDownloadBean)installerFiles[0]).ServerPath);
                        }
                        else
                        {
                            this.childnodeList.Add("Url", "");
                        }
                        if (updt.Detector.CoreqUpdates != null)
                        {
                            string dependencyID = "";
                            // The co-requisite Ids are joined with commas and the trailing comma
                            // is cut off. Example: co-requisites A and B build "A,B," and then
                            // "A,B".
                            for (int j = 0; j < updt.Detector.CoreqUpdates.Length; j++)
                            {
                                dependencyID = dependencyID + updt.Detector.CoreqUpdates[j].Id + ",";
                            }
                            this.childnodeList.Add("Dependency", dependencyID.Substring(0, dependencyID.Length - 1));
                        }
                        else
                        {
                            this.childnodeList.Add("Dependency", "");
                        }
                        this.childnodeList.Add("Version", updt.Package.Version);
                        this.childnodeList.Add("InstalledVersion", updt.Package.InstalledVersion);
                        this.childnodeList.Add("Severity", updt.Package.Severity.Type.ToString());
                        this.childnodeList.Add("RebootType", updt.Package.Reboot != null ? updt.Package.Reboot.Type.ToString() : "");
                        this.childnodeList.Add("DownloadSize", updt.DownloadSize.ToString());
                        this.childnodeList.Add("DiskSpaceNeeded", updt.DiskSpaceNeeded.ToString());
                        IList readmeFiles = updt.GetReadmeFiles();
                        if (readmeFiles != null && readmeFiles.Count > 0)
                        {
                            this.childnodeList.Add("ReadMe", ((FileToDownloadBean)readmeFiles[0]).ServerPath);
                        }
                        else
                        {
                            this.childnodeList.Add("ReadMe", "");
                        }
                        IList licenseFiles = updt.GetLicenseFiles();
                        if (licenseFiles != null && licenseFiles.Count > 0)
                        {
                            this.childnodeList.Add("License", ((FileToDownloadBean)licenseFiles[0]).ServerPath);
                        }
                        else
                        {
                            this.childnodeList.Add("License", "");
                        }
                        // The node is appended under the Packages root of the result file, using
                        // the property and child maps filled above.
                        XmlHelp.InsertNode(CommandLineParameters.strXmlFileForEService, "Packages", "Package", true, this.propertyList, null, this.childnodeList, null);
                    }
                }
                else
                {
                    // With no updates found, the progress file is marked 100 percent and Finished
                    // before the application exits.
                    XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Percentage", "100");
                    XmlHelp.UpdateNode(CommandLineParameters.StrProgressFileForEService, "Progress", "Step", "Finished");
                    ExitApplication();
                }
            }
            catch (Exception e)
            {
                // The original exception is replaced by a new one that keeps only its message.
                throw new Exception("LogSearchResultForEService catch an error:" + e.Message);
            }
        }


        private List<string> GetPackageToInstallList(string strPackageToInstallFile)
        {
            try
            {
                List<string> res = new List<string>();
                XPathDocument docPackageToInstallList = null;

                // Reads the package list XML with no resolver and DTDs ignored. The path comes
                // from strPackageToInstallForEService, which the caller set just before the call.
                StreamReader readerPackageToInstall = new StreamReader(strPackageToInstallForEService, true);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = null;
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.CloseInput = true;
                using (XmlReader xmlReader = XmlReader.Create(readerPackageToInstall, settings))
                {
                    docPackageToInstallList = new XPathDocument(xmlReader);
                }
                XPathNavigator naviPackageToInstallList = docPackageToInstallList.CreateNavigator();
                // Every /PackagesToInstall/Package element with a non-empty id contributes one
                // upper-cased Id. LoadSerializedDataBase relies on that upper-casing when it
                // matches Ids.
                XPathNodeIterator packageNode = naviPackageToInstallList.Select("/PackagesToInstall/Package");
                while (packageNode.MoveNext())
                {
                    if (packageNode.Current.HasAttributes)
                    {
                        string packageID = packageNode.Current.GetAttribute("id", String.Empty);
                        if (!String.IsNullOrEmpty(packageID))
                        {
                            res.Add(packageID.ToUpper());
                        }
                    }
                }
                return res;
            }
            catch (Exception e)
            {
                // Any read or parse failure returns null, and the caller then skips the whole
                // install.
                tvsuLogger.Severe("An error ocurred while reading the packages to install", e);
            }
            return null;
        }

        public void StartCommandLineParameters(string[] arguments)
        {

            // Dispatch on the first argument. Options begin with a dash, so "-search" upper-cases
            // to "-SEARCH" and does not start with SEARCH; such a command line reaches the option
            // parser.
            if (arguments[0].ToUpper().StartsWith("SEARCH") || arguments[0].ToUpper().StartsWith(INSTALL))
            {
                StartCommandLineParametersForEService(arguments);
            }
            else if (arguments[0].ToUpper().StartsWith("PENDINGTASK"))
            {
                StartCommandLineParametersForPendingTask(arguments);
            }
            else
            {
                try
                {
                    
                    // Initializes the GUI manager before parsing, so the dialogs and tray used
                    // later are available.
                    bDeleteSession = true;
                    GUIManager.InitializeGUI();

                    if (ValidateArguments(arguments) == false)
                    {
                        return;
                    }

                    // A login-schedule run only updates the scheduled task, unless the fixed work
                    // directory exists, and never searches.
                    if (IsLoginSchedule == true)
                    {
                        if (!Directory.Exists(@"c:\SWWORK\"))
                        {
                            this.UpdateScheduleTask();
                        }
                        return;
                    }

                    // Connection dialogs stay off during the unattended search. They are switched
                    // back on just before a GUI is started.
                    ConnectionSettings.ShowDialog = false;
                    Stopwatch sw = new Stopwatch();

                    try
                    {
                        // The launch mode recorded with the metrics is "auto" for scheduled runs.
                        // A scheduled run also creates the task list before searching.
                        Tvsu.Util.MetricCollection.LaunchMode = "manual";

                        // record metric event
                        if (IsSchedule)
                        {
                            Tvsu.Util.MetricCollection.LaunchMode = "auto";
                            this.updatetaskdb.CreatUpateTaskListBeforeSchedulerSearch();
                        }
                        Tvsu.Util.MetricCollection.AppOpened(Tvsu.Util.MetricCollection.LaunchMode);

                        sw.Start();
                        SearchForUpdates();
                        sw.Stop();
                        string result = "";
                        // Metrics get an up-to-date result when nothing was found. In a schedule
                        // with no results, the task list is deleted.
                        if (updates.Length == 0)
                        {
                            result = Tvsu.Util.MetricCollectionSub.CheckResult.NONE.ToString() + "(rc=" + ProgressThreadEService.ResultStatus.UP_TO_DATE.ToString().ToLower() + ")";
                            MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, result, sw.Elapsed.TotalSeconds.ToString());

                            if (this.IsSchedule)
                            {
                                this.tvsuLogger.Info("Schedule mode and found no update, delete task list");
                                this.updatetaskdb.DeleteUpdateTaskList();
                            }
                        }
                        else
                        {
                            MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, Tvsu.Util.MetricCollectionSub.CheckResult.NONE.ToString(), sw.Elapsed.TotalSeconds.ToString());
                        }

                    }
                    catch (Tvsu.Engine.Process.RestartNeededException e)
                    {
                        // Detect EULA has been updated in adaptive UI
                        if (!Tools.NewEULAAccepted())
                        {
                            bUTSTrayPrompt = true;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other search failure is recorded as an error metric with a return
                        // code and reason, then swallowed, and the run goes on to filtering.
                        string result = Tvsu.Util.MetricCollectionSub.CheckResult.ERROR.ToString() + string.Format("(rc={0},reason={1})", ProgressThreadEService.HandleResultStatus(e), e.Message);
                        MetricCollection.CheckForUpdates(MetricCollection.LaunchMode, MetricCollection.RepoType, result, sw.Elapsed.TotalSeconds.ToString());
                    }
                    if (bUTSTrayPrompt)
                    {
                        // Utilities UTS
                        LaunchBallon();
                    }
                    else
                    {
                        // Filtering must follow the search and happens before the action switch.
                        // All later steps work on the filtered, ordered array.
                        FilterUpdates();
                        Tools.RecordCriticalUpdateForMetro(updates);

                        switch (notifyMethod)
                        {
                            case LIST:
                                {
                                    // LIST only marks the session as kept when something was
                                    // found. The balloon after the switch shows the result.
                                    if (updates.Length > 0)
                                    {
                                        bDeleteSession = false;
                                    }
                                }
                                break;
                            case DOWNLOAD:
                                if (IsSchedule)
                                {
                                    // Scheduled DOWNLOAD and INSTALL runs record the task list
                                    // first, so an interrupted run can be resumed by the
                                    // pending-task path.
                                    updatetaskdb.CreateUpdateTaskListBeforeDownloadAndInstall(updates);
                                }
                                DownloadUpdates();
                                break;
                            case INSTALL:
                                if (IsSchedule)
                                {
                                    updatetaskdb.CreateUpdateTaskListBeforeDownloadAndInstall(updates);
                                }
                                tvsuLogger.Info("run after check notify method");
                                // First round: updates whose reboot type is Default or
                                // RebootRequired and whose co-requisite chain needs no delayed,
                                // forced or shutdown reboot. Updates with no reboot information go
                                // into neither round.
                                ArrayList firstRoundUpdateArray = new ArrayList();
                                foreach (Update firstRoundCandidate in updates)
                                {

                                    if (firstRoundCandidate.Package.Reboot != null)
                                    {
                                        if (firstRoundCandidate.Package.Reboot.Type == RebootType.Default || firstRoundCandidate.Package.Reboot.Type == RebootType.RebootRequired)
                                        {
                                            if (!FilterCoreqReboot(firstRoundCandidate))
                                            {
                                                firstRoundUpdateArray.Add(firstRoundCandidate);
                                            }
                                        }
                                    }
                                }

                                Update[] updatesToInstall = ArrayListToUpdate(firstRoundUpdateArray);
                                DownloadAndInstallSpecificUpdates(ref updatesToInstall);

                                // One RebootRequired package that did not finish SUCCESS is enough
                                // to mark that a reboot is needed.
                                foreach (Update upd in updatesToInstall)
                                {
                                    if (upd.Package.Reboot != null && upd.Package.Reboot.Type == RebootType.RebootRequired
                                        && upd.Status != UpdateStatus.SUCCESS)
                                    {
                                        rebootReqAfter = true;
                                        break;
                                    }
                                }
                               
                                // Flags are taken from the whole filtered list, not only from the
                                // first round. They decide whether a confirmation dialog follows.
                                foreach (Update upd in updates)
                                {
                                    if (upd.Package.Reboot != null)
                                    {
                                        if (upd.Package.Reboot.Type == RebootType.RebootDelayed)
                                        {
                                            this.hasRebootDelayed = true;
                                        }
                                        else if (upd.Package.Reboot.Type == RebootType.RebootForced)
                                        {
                                            this.hasRebootForced = true;
                                        }
                                        else if (upd.Package.Reboot.Type == RebootType.Shutdown)
                                        {
                                            this.hasRebootShutDown = true;
                                        }
                                    }
                                }

                                if (this.hasRebootForced || this.hasRebootShutDown)
                                {
                                    rebootForced = true;
                                }

                                ArrayList secondRoundUpdateArray = new ArrayList();
                                // Delayed reboots go straight to the confirmation in LaunchBallon.
                                // Forced or shutdown reboots may first register a Run value, then
                                // go there too.
                                if (this.hasRebootDelayed)
                                {
                                    LaunchBallon();
                                } 
                                else if (rebootForced)
                                {
                                    int nRegWriteResult = 1;
                                    if (this.showSchedulerLic)
                                    {
                                        // The Run value repeats this command line after the
                                        // install directory, so the same options run again after
                                        // an external reboot.
                                        string cmdline = EnvironmentManager.InstallDirectory + @"Tvsu.exe /CM";

                                        foreach (string arg in arguments)
                                        {
                                            cmdline += " ";
                                            cmdline += arg;
                                        }

                                        nRegWriteResult = RegistryUtilities.WriteRegistryValue(
                                            RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                                            "TVSUAfterExternalReboot",
                                            cmdline);
                                        // RegistryUtilities reports failure as 1. Only a
                                        // successful write, reported as 0, is later removed by
                                        // DeleteRegRun.
                                        if (1 == nRegWriteResult)
                                        {
                                            tvsuLogger.Info("Write Registry Run value TVSUAfterExternalReboot failed.");
                                        }
                                    }
                                    LaunchBallon();
                                    // If everything is okay in LaunchBallon, we can use the delete reg run value here
                                    if (0 == nRegWriteResult)
                                    {
                                        DeleteRegRun();
                                    }
                                }

                                // Second round: every update with reboot information not installed
                                // in the first round, minus delayed packages skipped on battery.
                                foreach (Update secondRoundCandidate in updates)
                                {
                                    if (secondRoundCandidate.Package.Reboot != null && !firstRoundUpdateArray.Contains(secondRoundCandidate))
                                    {
                                        secondRoundUpdateArray.Add(secondRoundCandidate);
                                    }
                                }
                                secondRoundUpdateArray = FilterRebootDelayedPackageIfNoACadapter(secondRoundUpdateArray);

                                Update[] updatesSecondround = ArrayListToUpdate(secondRoundUpdateArray);
                                DownloadAndInstallSpecificUpdates(ref updatesSecondround);

                                // After all installation, we need check whether there is any reboot delayed package which 
                                // we know whether the restart notification is needed or not.
                                bool isNeed = IsNeedForceRebootAfterRebootDelayedInstallation(updates);
                                if (isNeed)
                                {
                                    ShowRebootCountingDownWindow();
                                }

                                // rebootForced is recomputed from the final statuses. It stays
                                // true only when a forced or shutdown package actually reported
                                // ForcedReboot, and then suppresses the balloon below.
                                rebootForced = false;
                                foreach (Update upd in updates)
                                {
                                    if (upd.Package.Reboot != null)
                                    {
                                        if (upd.Package.Reboot.Type == RebootType.RebootForced || upd.Package.Reboot.Type == RebootType.Shutdown)
                                        {
                                            if (upd.Status == UpdateStatus.ForcedReboot)
                                            {
                                                this.rebootForced = true;
                                                break;
                                            }
                                        }
                                    }

                                }

                                if (!this.noicon)
                                {
                                    // With the icon allowed, a pending required reboot is offered
                                    // through the tray. The user's OK in ShowUpdates sets
                                    // rebootNow, which is handled straight after.
                                    if (rebootReqAfter && !this.noreboot && !this.rebootForced)
                                    {
                                        LaunchBallon();
                                    }

                                    if (this.rebootNow)
                                    {
                                        RebootSystem();
                                    }
                                }
                                break;
                        }

                        tvsuLogger.Info("Notify method:" + notifyMethod);
                        if (updates.Length > 0)
                        {
                            // For INSTALL, the balloon is skipped and the SDK is shut down when
                            // there is no icon, a forced reboot is pending, or a reboot was
                            // chosen. Every other run with results shows the balloon.
                            if (notifyMethod == INSTALL && (this.noicon || this.rebootForced || this.rebootNow))
                            {
                                if (sdk != null)
                                {
                                    sdk.ShutDownApplication();
                                }

                                tvsuLogger.Info("Packages found, and balloon been suppressed");
                            }
                            else
                            {
                                LaunchBallon();
                                tvsuLogger.Info("Packages found, and balloon been displayed");
                            }
                            
                        }
                        else
                        {
                            tvsuLogger.Info("Packages not found, and balloon been suppressed");
                        }
                    }
                }
                catch (Tvsu.Engine.Process.RestartNeededException)
                {
                    // A restart request shuts the SDK down and relaunches the application.
                    if (sdk != null)
                    {
                        sdk.ShutDownApplication();
                    }
                    SuSdk.RestartApplication();
                }
                catch (Tvsu.Engine.Process.HelpCenterServiceDisableException)
                {
                    // When the help center service is disabled, the run shuts down and exits.
                    // AnotherInstanceRunningException is ignored, and any other error is only
                    // logged.
                    if (sdk != null)
                    {
                        sdk.ShutDownApplication();
                    }
                    tvsuLogger.Close();
                    ExitApplication();

                }
                catch (AnotherInstanceRunningException)
                {
                }
                catch (Exception e)
                {
                    tvsuLogger.Severe("Error on command line parameters", e);
                }
                finally
                {
                    // Runs on every outcome: the WMI export when requested, then the service stop.
                    // An unattended INSTALL with -noicon reboots here when a required reboot is
                    // pending and -noreboot is not in effect.
                    if (EnvironmentManager.ExportToWmi)
                    {
                        new UpdateHistoryManager().ExportUpdateHistoryToWmi();
                    }

                    Tools.StopService();
                    
                    if (!noreboot && rebootReqAfter && noicon && INSTALL == notifyMethod)
                    {
                        RebootSystem();
                    }
                    else
                    {
                        tvsuLogger.Info("Installation completed, and reboot been suppressed");
                    }
                }
            }
        }

        private bool FilterCoreqReboot(Update upd)
        {
            // Returns true when any co-requisite at any depth has a delayed, forced or shutdown
            // reboot. Example: A needs B (Default), and B needs C (Shutdown); the recursion into B
            // finds C, so A is kept out of the first round.
            bool retResult = false;
            if (upd.Detector ==null)
            {
                // The detector is loaded on demand, because co-requisites are read from it.
                upd.LoadUpdateDetector();
            }
            if (upd.Detector != null && upd.Detector.CoreqUpdates != null)
            {
                foreach (Update coreq in upd.Detector.CoreqUpdates)
                {
                    if (coreq.Package.Reboot != null)
                    {
                        if (coreq.Package.Reboot.Type == RebootType.RebootDelayed || coreq.Package.Reboot.Type == RebootType.RebootForced
                            || coreq.Package.Reboot.Type == RebootType.Shutdown)
                        {
                            retResult = true;
                            // A matching co-requisite is not searched further, since the result is
                            // already true.
                            continue;
                        }
                    }
                    retResult |= FilterCoreqReboot(coreq);
                }
            }

            return retResult;
        }

        private bool IsNeedForceRebootAfterRebootDelayedInstallation(Update[] updates)
        {
            // Stops at the first delayed, forced or shutdown package whose status is ForcedReboot.
            // Statuses come from the install results, so this runs after installation.
            bool needRebootOrNot = false;
            foreach (Update upd in updates)
            {
                if (upd.Package.Reboot != null)
                {
                    if (upd.Package.Reboot.Type == RebootType.RebootDelayed && upd.Status == UpdateStatus.ForcedReboot)
                    {
                        needRebootOrNot = true;
                        break;
                    }
                    else if (upd.Package.Reboot.Type == RebootType.RebootForced || upd.Package.Reboot.Type == RebootType.Shutdown)
                    {
                        if (upd.Status == UpdateStatus.ForcedReboot)
                        {
                            needRebootOrNot = true;
                            break;
                        }
                    }
                }

            }
            return needRebootOrNot;
        }

        private void RecordMetricEventForRebootDelayedInstallation(Update upd, string reason)
        {
            // The login mode is "user" when the account name contains a fixed temporary-account
            // prefix, and "admin" otherwise.
            string loginmode = Environment.UserName.Contains(@"evritra_tmp_") ? "user" : "admin";  
            if (upd != null)
            {
                // Marks the update as canceled because of a delayed reboot, with the current time
                // as install date, and records a canceled-install metric with the given reason.
                upd.InstallDate = DateTime.Now.Ticks;
                DataBase.Instance.ChangeStatus(upd, UpdateStatus.CanceledByUserNBRebootDelayed);
                DataBase.Instance.ChangeInstallDate(upd);

                // Version field example: installed "" and new "1.2" give "none,1.2".
                string versionupdate = String.Empty == upd.Package.InstalledVersion ? "none" : upd.Package.InstalledVersion;
                versionupdate = versionupdate + "," + upd.Package.Version;
                MetricCollection.InstallUpdate(MetricCollection.LaunchMode, upd.Id, upd.Title,
                    upd.Package.Severity.Type.ToString(),
                    "canceled",
                    upd.RepositoryType.ToString(),
                    versionupdate,
                    loginmode,
                    reason,
                    "");
            }
        }

        private ArrayList FilterRebootDelayedPackageIfNoACadapter(ArrayList secondRoundUpdateArray)
        {
            // On AC power the list is returned unchanged and the ignored list in
            // EnvironmentManager is not touched. On battery, every delayed package and its child
            // updates are removed and published as ignored. Example: [A delayed with child B, C
            // forced] gives ignored [A, B] and returns [C].
            ArrayList retArray = secondRoundUpdateArray;
            PowerStatus powerStatus = SystemInformation.PowerStatus;
            if (powerStatus.PowerLineStatus != PowerLineStatus.Online)
            {
                EnvironmentManager.UpdatesToIgnoreDueToNoACPower = null;
                ArrayList updateToIgnore = new ArrayList();
                ArrayList newSecondRoundUpdateArray = new ArrayList();
                foreach (Update upt in secondRoundUpdateArray)
                {
                    if (upt != null && upt.Package.Reboot != null && upt.Package.Reboot.Type == RebootType.RebootDelayed)
                    {
                        ProcessACNotPluggedIgnoreUpdate(upt, updateToIgnore, secondRoundUpdateArray);
                    }
                }

                // Filter out the reboot delayed packages which we had ignored
                foreach (Update upt in secondRoundUpdateArray)
                {
                    // Removal uses a second pass, because the recursive call can add children that
                    // appear elsewhere in the list.
                    if (!updateToIgnore.Contains(upt))
                    {
                        newSecondRoundUpdateArray.Add(upt);
                    }
                }

                EnvironmentManager.UpdatesToIgnoreDueToNoACPower = ArrayListToUpdate(updateToIgnore);
                retArray = newSecondRoundUpdateArray;
            }
            return retArray;
        }

        private ArrayList FilterRebootDelayedPackageIfNoACadapterForEService(ArrayList secondRoundUpdateArray, ref ArrayList ignoredUpdates)
        {
            // Same filtering as FilterRebootDelayedPackageIfNoACadapter. The ignored updates are
            // also returned through the ref parameter. On AC power that parameter keeps the
            // caller's value, which is an empty list in the one call shown.
            ArrayList retArray = secondRoundUpdateArray;
            PowerStatus powerStatus = SystemInformation.PowerStatus;
            if (powerStatus.PowerLineStatus != PowerLineStatus.Online)
            {
                EnvironmentManager.UpdatesToIgnoreDueToNoACPower = null;
                ArrayList updateToIgnore = new ArrayList();
                ArrayList newSecondRoundUpdateArray = new ArrayList();
                foreach (Update upt in secondRoundUpdateArray)
                {
                    if (upt != null && upt.Package.Reboot != null && upt.Package.Reboot.Type == RebootType.RebootDelayed)
                    {
                        ProcessACNotPluggedIgnoreUpdate(upt, updateToIgnore, secondRoundUpdateArray);
                    }
                }

                // Filter out the reboot delayed packages which we had ignored
                foreach (Update upt in secondRoundUpdateArray)
                {
                    if (!updateToIgnore.Contains(upt))
                    {
                        newSecondRoundUpdateArray.Add(upt);
                    }
                }

                EnvironmentManager.UpdatesToIgnoreDueToNoACPower = ArrayListToUpdate(updateToIgnore);
                retArray = newSecondRoundUpdateArray;
                ignoredUpdates = updateToIgnore;
            }
            return retArray;
        }

            
        private void ProcessACNotPluggedIgnoreUpdate(Update upd, ArrayList ignoreList, ArrayList secondRoundUpdateArray)
        {
            // Each ignored update is recorded as a canceled install in metrics and as Failed in
            // the task list.
            ignoreList.Add(upd);
            RecordMetricEventForRebootDelayedInstallation(upd, "Cancelled-ACAdapterNotPluggedIn");
            UpdateTaskListDataBase.Instance.ChangeUpdateTaskStatus(upd.Id, UpdateTaskStatus.Failed);

            // Loading co-requisites for every current update fills Detector.ChildUpdates, which
            // the recursion below walks.
            GUR2.CandidateUpdates = updates;
            foreach (Update updt in updates)
            {
                updt.LoadUpdateCoreqs();
            }

            if ( upd.Detector != null && upd.Detector.ChildUpdates != null)
            {
                foreach (Update coreq in upd.Detector.ChildUpdates)
                {
                    ProcessACNotPluggedIgnoreUpdate(coreq, ignoreList, secondRoundUpdateArray);                    
                }
            }
        }


        private string GetSchedulerParam()
        {
            // Maps the stored scheduler preferences to a command line and sets notifyMethod. An
            // unknown notify option returns an empty string. Any failure, such as a missing key,
            // is swallowed and also returns empty.
            string schParam = string.Empty;

            try
            {
                string notifyOption = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\Scheduler").GetValue("NotifyOptions").ToString();
                // To get the reboot type option from scheduler settings.
                string upSearchType = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\Scheduler").GetValue("SearchMode").ToString();
                if (notifyOption == @"DOWNLOADANDINSTALL -INCLUDEREBOOT")
                {
                    notifyMethod = INSTALL;
                    // The include-reboot option runs critical updates with reboot types 1, 3 and
                    // 4, no icon, no reboot, no license and default-update mode.
                    schParam = @"/CM -search C -action INSTALL -includerebootpackages 1,3,4 -noicon -noreboot -nolicense -defaultupdate -schtask";
                }
                else if (notifyOption == @"DOWNLOADANDINSTALL")
                {
                    notifyMethod = INSTALL;
                    schParam = @"/CM -search C -action INSTALL -nolicense -schtask";
                }
                else if (notifyOption == "NOTIFY")
                {
                    notifyMethod = LIST;
                    // NOTIFY lists critical updates when SearchMode is CRITICAL, and recommended
                    // ones otherwise.
                    if (upSearchType == @"CRITICAL")
                    {
                        schParam = @"/CM -search C -action LIST -nolicense -schtask";
                    }
                    else
                    {
                        schParam = @"/CM -search R -action LIST -nolicense -schtask";
                    }
                }
            }
            catch
            {
            }

            return schParam;
        }

        private string[] GetRefreshedPendingUpdateList(string[] tempPendingList)
        {
            // Only refreshes when the task database asks for it. Otherwise, or after any error,
            // the input list is returned unchanged.
            string[] retList = tempPendingList;
            try
            {
                if (updatetaskdb.NeedToRefreshUpdateList())
                {
                    ArrayList pendingList = new ArrayList(tempPendingList);
                    ArrayList availableList = new ArrayList();
                
                    SystemProperties sProperties = SuSdk.Instance.GetSystemProperties();
                    Tvsu.Beans.Update[] applicableUpdates = SuSdk.Instance.GetApplicableUpdates();
                    Dictionary<string, Tvsu.Beans.Update> tmpSecondSourceUpdateDB = new Dictionary<string, Tvsu.Beans.Update>();
                    Dictionary<Tvsu.Beans.Update, string> tmpSecondSourceIndexTable = new Dictionary<Tvsu.Beans.Update, string>();
                    SecondaryDataBase.Instance.GetDataBase(ref tmpSecondSourceUpdateDB, ref tmpSecondSourceIndexTable);

                    // A fresh search adds newly applicable updates to the secondary database
                    // without replacing entries that are already stored.
                    foreach (Tvsu.Beans.Update applicableUpdate in applicableUpdates)
                    {
                        if (!tmpSecondSourceUpdateDB.ContainsKey(applicableUpdate.Id))
                        {
                            tmpSecondSourceUpdateDB.Add(applicableUpdate.Id, applicableUpdate);
                            tmpSecondSourceIndexTable.Add(applicableUpdate, applicableUpdate.Id);
                        }
                    }
                    SecondaryDataBase.Instance.SaveDatabase(tmpSecondSourceUpdateDB, tmpSecondSourceIndexTable);
                    // Pending Ids that are no longer applicable are marked Failed and dropped. The
                    // rest are kept once each. Example: pending [A, B, A] with only A applicable
                    // marks B Failed and returns [A].
                    foreach (string id in pendingList)
                    {
                        bool existOrNot = false;

                        foreach (Update applicableUpdate in applicableUpdates)
                        {
                            if (id == applicableUpdate.Id)
                            {
                                existOrNot = true;
                                break;
                            }
                        }

                        if (!existOrNot)
                        {
                            this.tvsuLogger.Info(string.Format("{0} need remove from list, set status install failed", id));
                            updatetaskdb.ChangeUpdateTaskStatus(id, UpdateTaskStatus.Failed);
                        }
                        else
                        {
                            if (!availableList.Contains(id))
                            {
                                availableList.Add(id);
                            }
                        }
                    }

                    retList = availableList.ToArray(typeof(string)) as string[];
                }

            }
            catch (Exception ex)
            {
                this.tvsuLogger.Severe("Exception: GetRefreshedPendingUpdateList " + ex.Message);
            }
            return retList;
        }

        private void StartCommandLineParametersForPendingTask(string[] arguments)
        {
            try
            {
                // Waits for a connection for up to about five minutes before giving up silently.
                if (!IsInternetConnected(true))
                {
                    this.tvsuLogger.Info("internet is not connected!");
                    return;
                }

                this.tvsuLogger.Info("Begin StartCommandLineParametersForPendingTask");
                // A pending task counts as scheduler-driven, so the license notice is skipped and
                // the launch is recorded as "auto".
                this.showSchedulerLic = true;

                Tvsu.Util.MetricCollection.LaunchMode = "auto";
                Tvsu.Util.MetricCollection.AppOpened(Tvsu.Util.MetricCollection.LaunchMode);

                string stage = updatetaskdb.GetUpdateTaskStage();
                this.tvsuLogger.Info("CheckUpdateTasklist get stage is " + stage);
                // An Idle stage means nothing is left to do, so the task list is removed.
                if (UpdateTaskStage.Idle.ToString() == stage)
                {
                    this.tvsuLogger.Info("Stage is Idle, delete udpate task list");
                    updatetaskdb.DeleteUpdateTaskList();
                    return;
                }

                // Downloading and Searching stages resume from the stored pending Ids, with update
                // details taken from the secondary database written during the scheduled search.
                if (UpdateTaskStage.Downloading.ToString() == stage
                    || UpdateTaskStage.Searching.ToString() == stage)
                {
                    this.tvsuLogger.Info(string.Format("Stage is {0}, check update task list", stage));
                    string[] pendingList = updatetaskdb.GetTaskPendingUpdateList();
                    if (pendingList == null || pendingList.Length == 0)
                    {
                        this.tvsuLogger.Info("can't get pending task list or list is empty");
                        updatetaskdb.DeleteUpdateTaskList();
                        return;
                    }

                    // Refresh pending list if needed and filter out the installed packages
                    string[] newList = GetRefreshedPendingUpdateList(pendingList);

                    if (newList != null && newList.Length > 0)
                    {
                        ArrayList firstRoundLists = new ArrayList();
                        ArrayList secondRoundLists = new ArrayList();
                        ArrayList thirdRoundLists = new ArrayList();

                        Dictionary<string, Tvsu.Beans.Update> secondSourceUpdateDB = new Dictionary<string, Tvsu.Beans.Update>();
                        Dictionary<Tvsu.Beans.Update, string> secondSourceIndexTable = new Dictionary<Tvsu.Beans.Update, string>();
                        SecondaryDataBase.Instance.GetDataBase(ref secondSourceUpdateDB, ref secondSourceIndexTable);
                        if (secondSourceUpdateDB == null || secondSourceUpdateDB.Count == 0)
                        {
                            this.tvsuLogger.Severe("Secondary database invalid, can't found update information");
                            return;
                        }
                        // Pending updates are sorted into three rounds: forced or shutdown,
                        // delayed, and the rest unless their co-requisites need such a reboot.
                        // Updates without reboot information are skipped.
                        foreach (string id in newList)
                        {
                            Tvsu.Beans.Update upt = secondSourceUpdateDB[id];
                            if (upt != null && upt.Package.Reboot != null)
                            {
                                this.tvsuLogger.Info("Add pending task:" + upt.Id);
                                if (upt.Package.Reboot.Type == RebootType.RebootForced || upt.Package.Reboot.Type == RebootType.Shutdown)
                                {
                                    this.tvsuLogger.Info(string.Format("{0} is reboot forced or shutdown, third round", upt.Id));
                                    thirdRoundLists.Add(upt);
                                    this.rebootForced = true;
                                }
                                else if (upt.Package.Reboot.Type == RebootType.RebootDelayed)
                                {
                                    this.tvsuLogger.Info(string.Format("{0} is reboot delayed, second round", upt.Id));
                                    secondRoundLists.Add(upt);
                                    this.hasRebootDelayed = true;
                                }
                                else if (!this.FilterCoreqReboot(upt))
                                {

                                    this.tvsuLogger.Info(string.Format("{0} is first round", upt.Id));
                                    firstRoundLists.Add(upt);


                                }

                            }
                        }

                        sdk = SuSdk.Instance;

                        // update first round
                        if (firstRoundLists.Count > 0)
                        {
                            Update[] firstRoundUpdate = this.ArrayListToUpdate(firstRoundLists);
                            this.DownloadAndInstallSpecificUpdates(ref firstRoundUpdate);
                        }

                        // With delayed reboots, the confirmation covers all delayed updates plus
                        // at most the first forced or shutdown update. Without them, only the
                        // first forced or shutdown update is offered. With neither, the run ends
                        // after the first round.
                        if (this.hasRebootDelayed)
                        {
                            ArrayList actUpdate = new ArrayList();
                            if (secondRoundLists.Count > 0)
                            {
                                actUpdate.AddRange(secondRoundLists);
                                if (this.rebootForced && thirdRoundLists.Count > 0)
                                {
                                    actUpdate.Add(thirdRoundLists[0]);
                                }
                                updates = this.ArrayListToUpdate(actUpdate);
                            }
                        }
                        else if (thirdRoundLists.Count == 0)
                        {
                            return;
                        }
                        else
                        {
                            Update[] temp = this.ArrayListToUpdate(thirdRoundLists);
                            updates = new Update[1];
                            updates[0] = temp[0];
                        }

                        // The GUI is only initialized here, after the unattended first round,
                        // because only the confirmation and the following install need it.
                        Tvsukernel.Logic.GUIManager.InitializeGUI();
                        if (Tools.IsWin8() && IsMetroMode())
                        {
                            ShowToastMessage();
                        }

                        string strMsg = string.Empty;
                        if (hasRebootDelayed)
                        {
                            strMsg = NlsResources.Instance.TranslatedStrings["SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT_FOR_REBOOTDELAYED"] + "\n\n";
                        }
                        else
                        {
                            string strType = hasRebootForced ? NlsResources.Instance.TranslatedStrings["S_RESTART"] : NlsResources.Instance.TranslatedStrings["S_SHUTDOWN"];
                            strMsg = Tvsukernel.Logic.ResourceManager.GetString("SCHEDULE_CRITICAL_MESSAGEBOX_CONTENT", strType) + "\n\n";
                        }
                        string title = Tvsukernel.Logic.ResourceManager.ProductName;
                        char symbol = '•';
                        string strRebootUpdate = String.Empty;
                        foreach (Update u in updates)
                        {
                            //List only the reboot delayed, reboot forced and shutdown packages
                            if (u.Package.Reboot != null)
                            {
                                if (u.Package.Reboot.Type == RebootType.RebootDelayed || u.Package.Reboot.Type == RebootType.RebootForced
                                    || u.Package.Reboot.Type == RebootType.Shutdown)
                                {
                                    strRebootUpdate += symbol + " " + u.Title + "\r\n";
                                }
                            }
                        }
                        strMsg += strRebootUpdate + "\r\n";

                        if (Tvsukernel.Dialogs.Messages.ShowStaticMessage(strMsg, title, Tvsukernel.Dialogs.Messages.MessageType.INFORMATIONWITHCANCEL) == Tvsukernel.Dialogs.Messages.MessageChoice.OK)
                        {
                            this.tvsuLogger.Info("Install pending task:" + updates[0].Id);
                            ConnectionSettings.ShowDialog = true;
                            // Default-update mode makes StartGUI show install progress for the
                            // confirmed updates.
                            EnvironmentManager.BDefaultUpdate = true;
                            ArrayList secondRoundUpdateArray = new ArrayList();
                            secondRoundUpdateArray.AddRange(updates);
                            updates = this.ArrayListToUpdate(FilterRebootDelayedPackageIfNoACadapter(secondRoundUpdateArray));
                            this.StartGUI();
                        }
                        else
                        {
                            foreach (Update u in updates)
                            {
                                // On cancel, each offered update is marked Canceled in the task
                                // list, and delayed ones are also recorded in metrics.
                                updatetaskdb.ChangeUpdateTaskStatus(u.Id, UpdateTaskStatus.Canceled);
                                if (u.Package.Reboot != null && u.Package.Reboot.Type == RebootType.RebootDelayed)
                                {
                                    this.RecordMetricEventForRebootDelayedInstallation(u, "Cancelled-BeforeInstallationOfRebootDelayedPackagesUserCancelled");
                                }
                            }
                        }
                    }
                }
                else if (UpdateTaskStage.Checking.ToString() == stage)
                {
                    this.tvsuLogger.Info(string.Format("Stage is checking, delete udpate list", stage));
                    // A Checking stage restarts the scheduled run from scratch, using the
                    // parameters stored for the scheduler. The executable is relaunched only when
                    // its signature validates as trusted; the run then exits.
                    updatetaskdb.DeleteUpdateTaskList();
                    string tvsuexePath = EnvironmentManager.InstallDirectory + string.Format("{0}", "tvsukernel.exe");
                    TrustStatus result = FileValidator.GetTrustStatus(tvsuexePath);
                    if (TrustStatus.Trusted == result)
                    {
                        string schParam = this.GetSchedulerParam();
                        this.tvsuLogger.Info("call schedule task again, param from registry");
                        ProcessStartInfo psInfo = new ProcessStartInfo();
                        Process p = new Process();
                        psInfo.FileName = tvsuexePath;
                        psInfo.Arguments = schParam;
                        psInfo.CreateNoWindow = true;
                        psInfo.UseShellExecute = false;
                        p.StartInfo = psInfo;
                        p.Start();
                    }

                    ExitApplication();
                }
            }
            catch (Exception ex)
            {
                this.tvsuLogger.Info("Exception: StartCommandLineParametersForPendingTask " + ex.Message);
            }
        }


        /// <summary>
        /// Delete the xml 
        /// </summary>
        private void CleanUpBeforeEServiceSearch()
        {
            try
            {
                // Deletes the earlier search, progress, install-result, confirmation and
                // package-list files. The first failed deletion stops the remaining ones and is
                // only logged.
                ArrayList filelist = new ArrayList();

                string xmlFileName = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"sessionSE\searchresult.xml");
                filelist.Add(xmlFileName);

                xmlFileName = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"sessionSE\searchprogress.xml");
                filelist.Add(xmlFileName);

                xmlFileName = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"sessionSE\installresult.xml");
                filelist.Add(xmlFileName);

                xmlFileName = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"confirmation.xml");
                filelist.Add(xmlFileName);

                xmlFileName = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"packagetoinstall.xml");
                filelist.Add(xmlFileName);

                foreach (string file in filelist)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch(Exception e)
            {
                tvsuLogger.Severe("An error ocurred while cleanup xml files",e);
            }
        }

        public void StartCommandLineParametersForEService(string[] arguments)
        {
            // Both flags stay set for the whole external-service run, and the launch is recorded
            // as "eservice".
            EnvironmentManager.BOOBEUpdate = true;
            EnvironmentManager.BEServiceMode = true;
            sdk = SuSdk.Instance;
            Tvsu.Util.MetricCollection.LaunchMode = "eservice";
            Tvsu.Util.MetricCollection.AppOpened(Tvsu.Util.MetricCollection.LaunchMode);

            if (arguments[0].ToUpper().StartsWith("SEARCH"))
            {
                // SEARCH: fixes the result and progress paths, clears old files, searches,
                // serializes the result for a later INSTALL run, and writes the result XML, in
                // that order.
                strXmlFileForEService = EnvironmentManager.GetAppDataFolder() + @"sessionSE\searchresult.xml";
                XmlHelp.StrXmlFileForEService = strXmlFileForEService;
                //Initial progress xml file path
                strProgressFileForEService = EnvironmentManager.GetAppDataFolder() + @"sessionSE\searchprogress.xml";
                XmlHelp.StrProgressFileForEService = strProgressFileForEService;

                this.CleanUpBeforeEServiceSearch();
                this.SearchForUpdatesEService();
                this.SaveDatabase();
                this.LogSearchResultForEService();
            }
            else if (arguments[0].ToUpper().StartsWith(INSTALL))
            {
                //Initial result xml file path
                strXmlFileForEService = EnvironmentManager.GetAppDataFolder() + @"sessionSE\installresult.xml";
                XmlHelp.StrXmlFileForEService = strXmlFileForEService;
                //checked and delete installresult.xml confirmation.xml 
                string strConfirmFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"confirmation.xml");

                try
                {
                    if (File.Exists(strConfirmFile))
                    {
                        File.Delete(strConfirmFile);
                    }

                    if (File.Exists(strXmlFileForEService))
                    {
                        File.Delete(strXmlFileForEService);
                    }                    
                }
                catch (Exception ex)
                {
                    tvsuLogger.Severe("An error ocurred while delete files", ex);
                }

                //Initial package to install xml file path
                strPackageToInstallForEService = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"packagetoinstall.xml");
                XmlHelp.StrPackageToInstallForEService = strPackageToInstallForEService;

                List<string> listPackageToInstall = this.GetPackageToInstallList(strPackageToInstallForEService);
                if (listPackageToInstall != null)
                {
                    this.InitializeDataBase(listPackageToInstall);
                    // updates stays null when the saved file is empty, so there is nothing to
                    // confirm.
                    if (updates == null)
                    {
                        tvsuLogger.Severe("The database holds no update to install.");
                        return;
                    }

                    foreach (Update updt in updates)
                    {
                        // The Id check ignores case. Any selected delayed-reboot package switches
                        // the confirmation dialog to its delayed-reboot text.
                        if (updt != null &&
                            listPackageToInstall.Exists(p => String.Compare(p, updt.Id, true) == 0 ) &&
                            updt.Package != null && 
                            updt.Package.Reboot != null)
                        {                            
                            if (updt.Package.Reboot.Type == RebootType.RebootDelayed)
                            {
                                this.hasRebootDelayed = true;
                                break;
                            }
                        }
                    }

                    // The window is made inside a delegate, so this method names no WPF type and its
                    // earlier steps also run where WPF is absent.
                    bool? dialogResult = new Func<bool?>(() =>
                    {
                        PromptForEService pfes = new PromptForEService();
                        pfes.ShowConfirmationDialog(this.hasRebootDelayed);
                        return pfes.DialogResult;
                    })();

                    // The answer is written to confirmation.xml as Yes or No. Errors while writing
                    // are ignored.
                    if (dialogResult == true && dialogResult != null)
                    {
                        try
                        {
                            string confirmationFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"confirmation.xml");
                            System.Xml.XmlDocument xdom = new System.Xml.XmlDocument();
                            System.Xml.XmlDeclaration xDecl = xdom.CreateXmlDeclaration("1.0", "utf-8", null);
                            System.Xml.XmlElement root = xdom.DocumentElement;
                            xdom.InsertBefore(xDecl, root);
                            System.Xml.XmlElement confirmation = xdom.CreateElement("Confirmation");
                            confirmation.InnerText = "Yes";
                            xdom.AppendChild(confirmation);
                            xdom.Save(confirmationFile);
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        try
                        {
                            string confirmationFile = Path.Combine(EnvironmentManager.GetAppDataFolder(), @"confirmation.xml");
                            System.Xml.XmlDocument xdom = new System.Xml.XmlDocument();
                            System.Xml.XmlDeclaration xDecl = xdom.CreateXmlDeclaration("1.0", "utf-8", null);
                            System.Xml.XmlElement root = xdom.DocumentElement;
                            xdom.InsertBefore(xDecl, root);
                            System.Xml.XmlElement confirmation = xdom.CreateElement("Confirmation");
                            confirmation.InnerText = "No";
                            xdom.AppendChild(confirmation);
                            xdom.Save(confirmationFile);
                        }
                        catch
                        {

                        }
                        // On No, delayed packages are recorded as canceled in metrics and the
                        // process exits with code 0.
                        foreach (Update upd in updates)
                        {
                            if (upd.Package.Reboot!= null && upd.Package.Reboot.Type == RebootType.RebootDelayed)
                            {
                                RecordMetricEventForRebootDelayedInstallation(upd, "Cancelled-BeforeInstallationOfRebootDelayedPackagesUserCancelled");
                            }
                        }
                        Environment.Exit(0);
                    }

                    ArrayList firstRequestUpdateArray = new ArrayList();
                    firstRequestUpdateArray.AddRange(updates);
                    ArrayList ignoredUpdatesArray = new ArrayList();
                    // Delayed packages are held back on battery. They are passed to the progress
                    // thread as ignored updates, and the rest become the shared array to install.
                    updates = ArrayListToUpdate(FilterRebootDelayedPackageIfNoACadapterForEService(firstRequestUpdateArray, ref ignoredUpdatesArray));

                    this.DownloadAndInstallUpdatesForEService(ArrayListToUpdate(ignoredUpdatesArray));
                    // After all installation, we need check whether there is any reboot delayed package which 
                    // we know whether the restart notification is needed or not.
                    bool isNeed = IsNeedForceRebootAfterRebootDelayedInstallation(updates);
                    if (isNeed)
                    {
                        ShowRebootCountingDownWindow();
                    }
                }
            }
        }

        private static void ShowRebootCountingDownWindow()
        {
            // Exports the update history first so it is recorded before the restart.
            if (Tvsu.Environment.EnvironmentManager.ExportToWmi)
            {
                new UpdateHistoryManager().ExportUpdateHistoryToWmi();
            }

            int timeout = 5;

            // A background task arms a timer for 5 × 60 × 1000 = 300000 ms that restarts the
            // system, whatever the user picks.
            Task.Factory.StartNew(() => 
            {
                System.Timers.Timer rebootTimer = new System.Timers.Timer(timeout * 60 * 1000);
                rebootTimer.Enabled = true;
                rebootTimer.Elapsed += (o, e) =>
                {
                    rebootTimer.Enabled = false;
                    rebootTimer.Close();
                    Tvsu.Util.ExitWindows.RestartSystem();
                };
            });

            // ACCEPT restarts immediately and exits. Any other choice blocks this thread for the
            // same 300 s, so the process stays alive until the timer's restart.
            if (RebootCountingDownWindow.ShowWindow() == Messages.MessageChoice.ACCEPT)
            {
                Tvsu.Util.ExitWindows.RestartSystem();
                if (null != DllImportWrapper.KillProcessFunc)
                {
                    DllImportWrapper.KillProcessFunc.Invoke("UNCServer.exe");
                }
                Tools.SUExitEnvironment();
            }
            else
            {
                Task.Delay(300 * 1000).Wait();
            }
        }

        private void InitializeDataBase(List<string> list)
        {
            try
            {
                // The folder is created when missing, and OpenOrCreate creates an empty file when
                // there is none.
                if (!Directory.Exists(dbDirectory))
                    Directory.CreateDirectory(dbDirectory);

                FileStream file = new FileStream(dbDirectory + dbFile, FileMode.OpenOrCreate);

                // An empty file means no saved search, so the stream is closed and updates is left
                // as it was. Otherwise LoadSerializedDataBase reads and closes the file.
                if (file.Length > 0)
                    LoadSerializedDataBase(file,list);
                else
                {
                    file.Close();
                    return;
                }

            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown to the external-service caller.
                tvsuLogger.Severe("The database could not be initialized.", ex);
                throw ex;
            }
        }

        private void LoadSerializedDataBase(FileStream file, List<string> list)
        {
            Update[] temp =null;
            List<Update> tempList = new List<Update>();
            try
            {
                BinaryFormatter fmt = new BinaryFormatter();
                //Read file
                temp = (Update[])fmt.Deserialize(file);
                file.Close();
                foreach(Update updt in temp)
                {
                    if(list.Contains(updt.Id.ToUpper()))
                    {
                        tempList.Add(updt);
                    }
                }
                updates = tempList.ToArray();
            }
            catch (Exception e)
            {
                //Keep track
                tvsuLogger.Severe("An error ocurred while loading the data base", e);
                //Cleanup
                if (file != null)
                    file.Close();
            }

        }

        private void DownloadAndInstallUpdatesForEService(Update[] ignoredUpdates)
        {
            try
            {
                // The progress thread downloads and installs the shared array and receives the
                // held-back updates separately. Errors are only logged.
                ProgressThreadEService pt = new ProgressThreadEService(ProgressThreadEService.ProgressType.INSTALL, updates, ignoredUpdates);
                pt.StartDownloadAndInstall();
            }
            catch (Exception e)
            {
                tvsuLogger.Severe("Error on download updates process", e);
            }
        }

        private bool IsInternetConnected(bool retry)
        {
            int val = 0;
            // With retry, up to 15 further checks are made with a 20-second sleep after each
            // failure, roughly 15 × 20 = 300 s in total. Without retry, a single check decides.
            bool status = InternetGetConnectedState(out val, 0);
            if (!status)
            {
                if (retry)
                {
                    for (int i = 0; i < 15; i++)
                    {
                        val = 0;
                        status = InternetGetConnectedState(out val, 0);
                        if (status)
                        {
                            break;
                        }
                        Thread.Sleep(20000);
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Import from the system wininet library, with the DLL search limited to System32. Only
        /// the boolean result is used, not the connection flags.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        private void RebootSystem()
        {
            // The restart is requested first, then the log is closed and the application exits.
            Tvsu.Util.ExitWindows.RestartSystem();
            tvsuLogger.Close();
            ExitApplication();
        }
        
        private void UpdateScheduleTask()
        {
            string execute = @" /execute ";
            string dir = @" /directory ";
            string type = @" /type COMMAND ";
            string args = @" /arguments ";
            
            // A trailing backslash is removed from the install folder before it goes into the
            // /directory argument.
            string installFolder = Tvsu.Environment.EnvironmentManager.InstallDirectory;
            if(installFolder.EndsWith(@"\"))
            {
                installFolder = installFolder.Substring(0,installFolder.Length-1);
            }
            // Builds one command string for Executor that runs the task configuration tool with
            // the deletelogintask argument, working in the install folder, as a COMMAND type.
            string strLogonTaskCmd = execute + @"ConfigScheduledTask.exe" + args + @" deletelogintask" + dir + installFolder + type;
            Executor executor = new Executor(strLogonTaskCmd);
            executor.Execute();
        }

        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            // In tray prompt mode a click shuts the SDK down and shows the EULA message. OK stores
            // the accepted flag in the registry, and the application restarts either way.
            if(bUTSTrayPrompt)
            {
                sdk.ShutDownApplication();
                tvsuLogger.Close();
                string strMsg = ResourceManager.GetString("MSG_UTS");
                string title = ResourceManager.GetString("TXT_UTS_TITLE");
                if (Tvsukernel.Dialogs.Messages.ShowStaticMessage(strMsg, title, Tvsukernel.Dialogs.Messages.MessageType.INFORMATION) == Tvsukernel.Dialogs.Messages.MessageChoice.OK)
                {
                    RegistryUtilities.WriteRegistryValue(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                        @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General",
                        "utsaccepted",
                        "true");
                }

                SuSdk.RestartApplication();
                Tools.SUExitEnvironment();
            }
            else
            {
                // iconClicked blocks re-entry while ShowUpdates has a modal dialog open, so
                // repeated clicks do not stack dialogs.
                if (!iconClicked)
                {
                    iconClicked = true;
                    ShowUpdates();
                    iconClicked = false;
                }
            }
        }
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A balloon click behaves exactly like a click on the icon.
        /// </summary>
        private void NotifyIcon_BalloonClick(object sender, EventArgs e)
        {
            NotifyIcon_Click(sender, e);
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            // The Run value is removed before exiting, so leaving through the menu stops the rerun
            // after reboot.
            DeleteRegRun();
            ExitApplication();
        }

        private void menuItemLaunch_Click(object sender, EventArgs e)
        {
            NotifyIcon_Click(sender, e);
        }

        /// <summary>
        /// In the exit-only tray, a click closes the log and exits.
        /// </summary>
        private void ExitOnlyIcon_Click(object sender, EventArgs e)
        {
            tvsuLogger.Close();
            ExitApplication();
        }
        private void ExitOnlyIcon_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A balloon click exits without closing the log first. ExitApplication closes it anyway.
        /// </summary>
        private void ExitOnlyIcon_BalloonClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Exit handler for the exit-only menu. It is the same as an icon click there.
        /// </summary>
        private void menuItemExit_ClickExitOnly(object sender, EventArgs e)
        {
            tvsuLogger.Close();
            ExitApplication();
        }

        private void DeleteRegRun()
        {
            // Removes the Run value that the forced-reboot path registered. A return of 1 means
            // failure, which is only logged.
            int nRegDelResult = RegistryUtilities.DeleteRegName(
                                RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE,
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                                "TVSUAfterExternalReboot",
                                false);

            if (1 == nRegDelResult)
            {
                tvsuLogger.Info("Delete Registry Run value TVSUAfterExternalReboot failed.");
            }
        }

        private void ExitApplication()
        {
            // Shutdown order: the SDK if it exists, then the log, then the named helper process
            // when a kill delegate is set, then the environment exit.
            if (null != sdk)
            {
                sdk.ShutDownApplication();
            }
            tvsuLogger.Close();
            if (null != DllImportWrapper.KillProcessFunc)
            {
                DllImportWrapper.KillProcessFunc.Invoke("UNCServer.exe");
            }
            Tools.SUExitEnvironment();
        }

        private Tvsukernel.Dialogs.Messages.MessageChoice IsContinueAfterPopNotifyRebootDelayedMessageBox(Update[] updates)
        {
            // The message is the translated text, a blank line, and one bullet line per delayed,
            // forced or shutdown package title. The user's choice from the question dialog is
            // returned unchanged.
            String messageBoxText = ResourceManager.GetString("REBOOTDELAYED_BEFORE_INSTALL_MESSAGE");
            char symbol = '•';
            string divisionStr = symbol + @"  ";
            string messageBoxForAllRebootDelayedPackageTitle = string.Empty;
            foreach( Update update in updates)
            {
                // Just a filter here, and for the reboot forced and shutdown
                if (update.Package.Reboot != null)
                {
                    if (update.Package.Reboot.Type == RebootType.RebootDelayed 
                        || update.Package.Reboot.Type == RebootType.RebootForced
                        || update.Package.Reboot.Type == RebootType.Shutdown)
                    {
                        messageBoxForAllRebootDelayedPackageTitle += divisionStr + update.Title + "\r\n";
                    }
                }
            }

            messageBoxText = messageBoxText + "\r\n\r\n" + messageBoxForAllRebootDelayedPackageTitle;
            string messageBoxCaption = ResourceManager.ProductName;

            return Tvsukernel.Dialogs.Messages.ShowStaticMessage(messageBoxText, messageBoxCaption, Tvsukernel.Dialogs.Messages.MessageType.QUESTION);
        }
    }

}
