using System;
using System.Collections.Generic;
using System.Management;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Util.Log;

namespace Tvsu.UpdateHistory
{
    /// <summary>
    /// Publishes the update history kept in <see cref="DataBase"/> to WMI, for fleet-management
    /// tools: every instance of <c>root\Evritra:Evritra_UpdateHistory</c> is replaced by one per
    /// history record (PackageID, Title, Version, Status, InstallDate as yyyy-MM-dd HH:mm:ss).
    /// </summary>
    public class UpdateHistoryManager
    {
        /// <summary>WMI namespace of the history class.</summary>
        public const string WmiNamespace = @"root\Evritra";

        /// <summary>WMI class that receives the history.</summary>
        public const string WmiClass = "Evritra_UpdateHistory";

        private static readonly UpdateStatus[] HistoryStatuses =
        {
            UpdateStatus.INSTALLED, UpdateStatus.NEEDS_REBOOT, UpdateStatus.INSTALL_FAILED,
            UpdateStatus.DOWNLOAD_FAILED, UpdateStatus.INSTALL_CANCELLED
        };

        private readonly TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Writes the history records into the WMI class. Where WMI refuses (no such namespace or
        /// class, no WMI service) the failure is logged and nothing else happens.
        /// </summary>
        public void ExportUpdateHistoryToWmi()
        {
            List<Update> history = new List<Update>();
            foreach (UpdateStatus status in HistoryStatuses)
            {
                history.AddRange(DataBase.Instance.GetUpdates(status));
            }
            logger.Info("Exporting " + history.Count + " history records to WMI " + WmiNamespace + ":" + WmiClass);
            try
            {
                using (ManagementClass wmiClass = new ManagementClass(WmiNamespace, WmiClass, null))
                {
                    foreach (ManagementObject old in wmiClass.GetInstances())
                    {
                        old.Delete();
                    }
                    foreach (Update u in history)
                    {
                        using (ManagementObject record = wmiClass.CreateInstance())
                        {
                            record["PackageID"] = u.Id;
                            record["Title"] = u.Title;
                            record["Version"] = u.Package.Version;
                            record["Status"] = u.Status.ToString();
                            record["InstallDate"] = new DateTime(u.InstallDate).ToString("yyyy-MM-dd HH:mm:ss");
                            record.Put();
                        }
                    }
                }
                logger.Info("Update history exported to WMI");
            }
            catch (Exception e)
            {
                logger.Severe("Update history could not be exported to WMI", e);
            }
        }
    }
}
