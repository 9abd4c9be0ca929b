// Stand-in for the report module's enumerations (another assembly of the report module). One
// numbering; where the files use one value under two names, both names carry it.
using System.ComponentModel;

namespace Kingdee.BOS.KDSReportCommon.Enums
{
    public static class KDSEnums
    {
        public enum enuReportType
        {
            Custom = 0,
            KDSRpt = 1,
            ProfitCenterBalance = 2,
            IndependentReport = 3,
            ProfitCenter = 4,
            AdjustReport = 5,
            SingleRpt = 10,
            AmendReport = 11,
            SummaryRpt = 12,
            WorkingPaperRpt = 13,
            ParallelReport = 18,
        }

        /// <summary>Report cycles; FCYCLEID 4 is the monthly (accounting period) cycle.</summary>
        public enum enuCycle
        {
            Year = 0,
            Day = 1,
            DAY = 1,
            Weekly = 2,
            Biweekly = 3,
            Month = 4,
            Monthly = 4,
            PERIOD = 4,
            Quarter = 5,
            Quarterly = 5,
            QUARTER = 5,
            halfTerminateReport = 6,
            SEMIANNUAL = 6,
            Annual = 7,
            YEAR = 7,
            Period = 8,
            DATETIMEEXTENDVALUE = 9,
        }

        public enum KDOperNumber
        {
            [Description("保存")]
            Save = 1,
            [Description("删除")]
            Delete = 2,
        }

        public enum KDBatchFillDirection
        {
            Row = 0,
            Column = 1,
        }
    }
}
