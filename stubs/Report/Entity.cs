// Stand-in for the report module's entity model (another assembly of the report module): plain
// classes with the members the service layer uses.
using System;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.KDSReportEntity.Entity
{
    public class EKDReport
    {
        public string FNumber { get; set; }
        public string FName { get; set; }
        public KDSEnums.enuReportType FRptType { get; set; }
        public KDSEnums.enuCycle FCycleID { get; set; }
        public long FAcctSystemId { get; set; }
        public long FOrgId { get; set; }
        public long FProfitCenterId { get; set; }
        public bool FIsSample { get; set; }
        public string TitleInfo { get; set; }
        public List<EKDSheet> Sheets { get; set; } = new List<EKDSheet>();
    }

    public class EKDSheet
    {
        public long FCurrencyID { get; set; }
        public long FCurrUnit { get; set; }
        public int FYear { get; set; }
        public int FPeriod { get; set; }
    }

    public class CREKDReport : EKDReport
    {
        public long FScopeId { get; set; }
    }

    public class CloseAccountEntry
    {
        public long FSCOPETYPEID { get; set; }
        public int FCYCLEID { get; set; }
        public int FCLOSEYEAR { get; set; }
        public int FCLOSEPERIOD { get; set; }
    }
}

namespace Kingdee.BOS.KDSReportEntity.BusinessClass
{
    /// <summary>The item-data tables of one archive year (0: the live tables).</summary>
    public class ItemDataFileTableModel
    {
        public ItemDataFileTableModel(int fiscalYear)
        {
            string suffix = fiscalYear > 0 ? "_" + fiscalYear : string.Empty;
            KDS_RptItemData = "T_KDS_RPTITEMDATA" + suffix;
        }

        public string KDS_RptItemData { get; private set; }
    }

    public class AdjustEntry
    {
        public long RptItemId { get; set; }
        public string RptItemNumber { get; set; }
        public long ParentRptItemId { get; set; }
        public string ParentRptItemNumber { get; set; }
        public long ItemDataTypeId { get; set; }
        public string ItemDataTypeNumber { get; set; }
        public decimal TotalAdjustAmount { get; set; }
    }

    public class AdjustEntryCollection : List<AdjustEntry>
    {
    }
}

namespace Kingdee.BOS.App.KDSService.Master
{
    /// <summary>One main statement's item data, as the common service hands it to outside callers.</summary>
    public class MainRptItemData
    {
        public string RecordId { get; set; }
        public long OrgId { get; set; }
        public string OrgNumber { get; set; }
        public string OrgName { get; set; }
        public string RptName { get; set; }
        public string RptType { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        public string CurrencyNumber { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public string CurrUnitNumber { get; set; }
        public string CurrUnitName { get; set; }
        public string ModifyDate { get; set; }
        public List<ItemData> ItemDataList { get; set; } = new List<ItemData>();
    }

    public class ItemData
    {
        public ItemData(string itemNumber, string itemName, string itemDataTypeNumber, string itemDataTypeName, decimal amount)
        {
            ItemNumber = itemNumber;
            ItemName = itemName;
            ItemDataTypeNumber = itemDataTypeNumber;
            ItemDataTypeName = itemDataTypeName;
            Amount = amount;
        }

        public string ItemNumber { get; private set; }
        public string ItemName { get; private set; }
        public string ItemDataTypeNumber { get; private set; }
        public string ItemDataTypeName { get; private set; }
        public decimal Amount { get; private set; }
    }

    public class CSRptSampleModel
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string SampleNumber { get; set; }
        public string SampleName { get; set; }
        public byte[] Content { get; set; }
    }
}
