// Stand-in for the report module's enumerations (another assembly of the report module). One
// numbering; where the files use one value under two names, both names carry it.
using System.ComponentModel;
using Kingdee.BOS.Resource;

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
            Summary = 12,
            CA = 11,
            SU = 30,
            RP = 31,
            FINREPORTREAL = 32,
            FINREPORTSTD = 33,
            EXCELREPORT = 34,
            FINANALYSEREPORT = 35,
            MANAGEREPORT = 36,
            CUSTOM = 0,
            REAL = 1,
            SINGLESAMPLE = 37,
            SINGLESAMPLE_CP = 38,
            CONSOLIDATION_CP = 39,
            SYNTHESIZE = 40,
            BalanceReport = 41,
            BalanceSubReport = 42,
            BalanceReportByRecalItem = 43,
            IncomeStatement = 44,
            SummaryRptDetail = 45,
            TransWriteReport = 46,
            SQLREPORT = 47,
            DYNAMICDATA = 48,
            WorkingPaper = 16,
            ExtendRpt = 49,
            FormTemplateEDW = 50,
            EDWRelationForm = 52,
            FormTemplateZeroAccount = 53,
            enuDEBTDEBIT = 54,
            Unknow = -1,
            rtCustmStatement = 60,
            rtContrastStatement = 61,
            rtStandardCapStat = 62,
            rtCustmSummaryStat = 63,
            rtSummaryStatement = 64,
            rtCostPartial = 65,
            rtProfitCenter = 66,
            rtFlowStatement = 67,
            rtInvestStatement = 68,
            rtAmortCalc = 69,
            rtPresetStatement = 70,
            Org = 1,
            OrgIFRS = 17,
            CreditRating = 14,
            CreditRatingCfs = 15,
            CreditRatingWorkBook = 16,
            CREliminate = 19,
            AmbCompare = 20,
            OrgSample = 21,
            OrgIFRSSample = 22,
            CreditRatingSample = 23,
            CreditRatingCfsSample = 24,
            CreditRatingWorkBookSample = 25,
            CREliminateSample = 26,
            AmbCompareSample = 27,
            BD_MSEXCEL = 101,
            BD_MSEXCELNEW = 102,
            KDSEXCELR1 = 103,
            KDSEXCELO2 = 104,
            ExpenseTotalBudgetCompletionRatio = 105,
            ExpenseItemBudgetCompletionRatio = 106,
            SalesDailySummary = 107,
            ApprovalSummary = 108,
            AcctRpt = 109,
            InternalElimination = 110,
            BelongsSubject = 111,
            SampleReport = 112,
            NormalReport = 113,
            TreeSampleReport = 114,
            TreeReport = 115,
            ProfitSysReport = 116,
            ProfitSysTreeReport = 117,
            ManagementSysReport = 118,
            ManagementSysTreeReport = 119,
            CapsuleReport = 120,
            EliminationPlan = 121,
            C = 122,
            AMB = 123,
        }

        /// <summary>Where a dynamic range's summary line stands: before (Top, Header, FirstColumn) or after its items.</summary>
        public enum SummaryPosition
        {
            Top = 0,
            Header = 0,
            FirstColumn = 0,
            Bottom = 1,
            Footer = 1,
            LastColumn = 1,
        }

        /// <summary>Whether a mail was sent.</summary>
        public enum SendStatus
        {
            Failed = 0,
            Success = 1,
        }

        /// <summary>The state of a report in the recalculation queue.</summary>
        public enum enuRecalStatus
        {
            未重算 = 0,
            正在重算 = 1,
            重算成功 = 2,
            重算失败 = 3,
        }

        public enum RptExportType
        {
            Excel = 0,
            MetaFile = 1,
            FixLocalTemplateExport = 2,
            RptItemTemplateExport = 3,
            Json = 4,
            JsonRptItem = 5,
            ExcelData = 6,
            ExcelDataOnly = 7,
            ItemData = 8,
        }

        /// <summary>Excel formats; the name is written as the file's extension.</summary>
        public enum ExcelType
        {
            xls = 0,
            xlsx = 1,
            Ex2003 = 2,
            V2007 = 3,
        }

        /// <summary>The resource subsystems of the report module's texts.</summary>
        public static class ResSubSystemType
        {
            public const SubSystemType CR = SubSystemType.CR;
        }

        public enum DataItemDirection
        {
            Horizontal = 0,
            Vertical = 1,
        }

        public enum enuRptStyleType
        {
            ACC = 0,
            CUSTOMIZE = 1,
            Dynamic = 2,
            SUMMARY = 3,
            OutPut = 4,
            Old = 5,
        }

        /// <summary>How a report was made; FCREATESTYLE 5 is the EDW style.</summary>
        public enum KDSCreateStyle
        {
            None = 0,
            K3Cloud = 1,
            COpy = 2,
            Share = 3,
            AutoTask = 4,
            EDW = 5,
            ShangKai = 6,
            tmpCreate = 7,
        }

        public enum enuSheetType
        {
            Normal = 0,
        }

        public enum RptOpenType
        {
            Default = 0,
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
            ctMonthCycle = 4,
            ctQuarterCycle = 5,
            ctYearCycle = 7,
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

    /// <summary>Which formulas a recalculation runs.</summary>
    public enum KDSRecalcType
    {
        Formula_BOS = 0,
        Formula_KDS = 1,
        FY = 2,
    }

    /// <summary>Whether a verification rule blocks the operation it is attached to.</summary>
    public enum enuControlStrength
    {
        IsNoEffect = 0,
        IsEffective = 1,
    }

    /// <summary>The recalculation queue's states, as BatchReportRecalService writes them.</summary>
    public enum BatchReportCalStateEnum
    {
        Waiting = 0,
        Calculating = 1,
        Success = 2,
        Failed = 3,
    }
}
