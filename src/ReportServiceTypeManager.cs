/*
 * Resolves report service implementations by subsystem name and type name, and caches one instance
 * per key. The static constructor fills a fixed table that maps each key to an assembly-qualified
 * type name. GetReportService looks the key up, creates the instance through reflection on the
 * first request and reuses it afterward. The table-name methods return fixed names whatever
 * context is passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Kingdee.BOS.App.KDSService
{
    public class ReportServiceTypeManager
    {
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Key: subsystem name followed by a type name. Value: assembly-qualified type name, loaded
        /// on demand.
        /// </summary>
        private static Dictionary<string, string> _reportServiceManager = null;
        private static ConcurrentDictionary<string, object> _reportServiceTypeManager = null;

        static ReportServiceTypeManager()
        {
            _reportServiceManager = new Dictionary<string, string>();
            lock (_lockObject)
            {
                RegisteReportServices();
            }
            _reportServiceTypeManager = new ConcurrentDictionary<string, object>();
        }

        /// <summary>
        /// Example: SubSystemName "CR" with a type named "RptInfoServiceFunc" gives the key
        /// "CRRptInfoServiceFunc". Keys not in the table return default(T), which is null for
        /// interfaces and classes.
        /// </summary>
        public static T GetReportService<T>(KDSContext kdsContext)
        {
            T result = default(T);

            string key = kdsContext.SubSystemName + typeof(T).Name;
            string value;
            if (_reportServiceManager.TryGetValue(key, out value))
            {
                object oReturn;
                if (!_reportServiceTypeManager.TryGetValue(key, out oReturn))
                {
                    // If Type.GetType cannot resolve the name, it returns null and CreateInstance
                    // throws.
                    oReturn = Activator.CreateInstance(Type.GetType(value));
                    _reportServiceTypeManager.AddOrUpdate(key, oReturn, (k, v) => oReturn);
                }
                result = (T)oReturn;
            }
            return result;
        }

        private static void RegisteReportServices()
        {
            _reportServiceManager.Add("KDSRptUpdateServiceFunc", "Kingdee.BOS.App.KDSService.KDSRptUpdateServiceFunc,Kingdee.BOS.App.KDSService");
            _reportServiceManager.Add("KDSRptInfoServiceFunc", "Kingdee.BOS.App.KDSService.KDSRptInfoServiceFunc,Kingdee.BOS.App.KDSService");

            _reportServiceManager.Add("CRRptUpdateServiceFunc", "Kingdee.K3.FIN.CR.App.Core.Rpt.CRRptUpdateServiceFunc,Kingdee.K3.FIN.CR.App.Core");
            _reportServiceManager.Add("CRRptInfoServiceFunc", "Kingdee.K3.FIN.CR.App.Core.Rpt.CRRptInfoServiceFunc,Kingdee.K3.FIN.CR.App.Core");
        }

        public static string GetRptTableName(KDSContext context)
        {
            return "T_KDS_RPT";
        }

        public static string GetSheetTableName(KDSContext context)
        {
            return "T_KDS_SHEET";
        }

        public static string GetItemDataTableName(KDSContext context)
        {
            return "t_Kds_RptItemData";
        }
    }
}
