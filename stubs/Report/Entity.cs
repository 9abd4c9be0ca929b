// Stand-in for the report module's entity model (another assembly of the report module): plain
// classes with the members the service layer uses. A report's sheets hold their content as the
// zipped XML of the spreadsheet stand-in; cells tagged "Item(number,...,dataType)" are its items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.KDSReportEntity.Entity
{
    [Serializable]
    public class EKDReport
    {
        private FormulaDefaultParams formulaDefaultParams = new FormulaDefaultParams();
        private WorkBookExtProperty workBookExtProperty = new WorkBookExtProperty();

        public Guid FRptID { get; set; }
        public string FNumber { get; set; }
        public string FName { get; set; }
        public KDSEnums.enuReportType FRptType { get; set; }
        public KDSEnums.enuRptStyleType FRptStyleType { get; set; }
        public KDSEnums.enuCycle FCycleID { get; set; }
        public KDSEnums.KDSCreateStyle FCreateStyle { get; set; }
        public KDSEnums.RptOpenType FRptOpenType { get; set; }
        public long FAcctSystemId { get; set; }
        public long FAcctPolicyId { get; set; }
        public long FOrgId { get; set; }
        public long FProfitCenterId { get; set; }
        public long FCreateOrgId { get; set; }
        public long FUseOrgId { get; set; }
        public long FCurrencyID { get; set; }
        public long FCurrUnitID { get; set; }
        public int FYear { get; set; }
        public int FPeriod { get; set; }
        public DateTime FDay { get; set; }
        public Guid FSampleID { get; set; }
        public Guid FRelateRptID { get; set; }
        public string FDescription { get; set; }
        public string FDocumentStatus { get; set; }
        public string FForbidStatus { get; set; }
        public bool FChecked { get; set; }
        public bool FDeleted { get; set; }
        public long FCreatorId { get; set; }
        public DateTime FCreateDate { get; set; }
        public long FModifierId { get; set; }
        public DateTime FModifyDate { get; set; }
        public bool VerifyStatus { get; set; }
        public bool FIsSample { get; set; }
        public bool FIsAutoCreate { get; set; }
        public bool FIsMain { get; set; }
        public bool FIsAdjustBackup { get; set; }
        public string FSourceId { get; set; }
        public string FVersion { get; set; }
        public string FMultOrg { get; set; }
        public string FMultScope { get; set; }
        public byte[] FRptStyle { get; set; }
        public byte[] FJsonContent { get; set; }
        public byte[] FExtProperty { get; set; }
        public string FKeyword { get; set; }
        public DateTime? FRecalTime { get; set; }
        public bool IsFileMode { get; set; }
        public bool IsFillDimensionData { get; set; }
        public string TitleInfo { get; set; }
        public List<EKDSheet> Sheets { get; set; } = new List<EKDSheet>();

        /// <summary>The sheet of that name, or null.</summary>
        public EKDSheet this[string sheetName]
        {
            get { return Sheets.FirstOrDefault(s => s.FName == sheetName); }
        }

        /// <summary>The whole workbook as the spreadsheet's XML; set, it gives each sheet its part.</summary>
        public byte[] Blob
        {
            get
            {
                using (var spread = TurnToSpread())
                using (var stream = new MemoryStream())
                {
                    SpreadSerializer.SaveXml(spread, stream, false);
                    return stream.ToArray();
                }
            }
            set
            {
                var spread = new FpSpread();
                SpreadSerializer.LoadXml(spread, new MemoryStream(value));
                for (int i = 0; i < spread.Sheets.Count && i < Sheets.Count; i++)
                {
                    Sheets[i].SetDefaultDataModel(new KDDefaultSheetDataModel(spread.Sheets[i]));
                }
            }
        }

        public long FAuditorId { get; set; }
        public DateTime FAuditDate { get; set; }

        /// <summary>The report's accounting properties: its organisation, system and period (no book of its own).</summary>
        public Kingdee.BOS.KDSReportEntity.Model.ReportProperty GetReportProperty()
        {
            return new Kingdee.BOS.KDSReportEntity.Model.ReportProperty { OrgId = FOrgId, AcctSystemId = FAcctSystemId, Year = FYear, Period = FPeriod };
        }

        public string CycleName
        {
            get { return FCycleID.ToString(); }
        }

        public void SetEKDReportFormulaDefaultParams(FormulaDefaultParams defaultParams, bool isNew = false)
        {
            formulaDefaultParams = defaultParams;
        }

        /// <summary>The report as the web client's JSON: its heading and each sheet's item cells.</summary>
        public Kingdee.BOS.JSON.JSONObject GetJSON()
        {
            var sheets = new Kingdee.BOS.JSON.JSONArray();
            foreach (var group in GetEKDReportItemList().Values.GroupBy(i => i.FSheetName))
            {
                var items = new Kingdee.BOS.JSON.JSONArray();
                items.AddRange(group.Select(i => new Kingdee.BOS.JSON.JSONObject { { "ItemNumber", i.FItemNumber }, { "ItemDataTypeNumber", i.FItemDataTypeNumber }, { "Row", i.FRowIndex }, { "Column", i.FColumnIndex }, { "Amount", i.FAmount } }));
                sheets.Add(new Kingdee.BOS.JSON.JSONObject { { "SheetName", group.Key }, { "Items", items } });
            }
            return new Kingdee.BOS.JSON.JSONObject { { "RptID", FRptID.ToString() }, { "Number", FNumber }, { "Name", FName }, { "Year", FYear }, { "Period", FPeriod }, { "Sheets", sheets } };
        }

        /// <summary>
        /// One table a sheet ("index#sheet name"): row 0 the column keys, row 1 their captions, then
        /// one row an item cell with its names from the dictionaries.
        /// </summary>
        public System.Data.DataSet GetRptItemToDataSet(Dictionary<string, string> itemNames, Dictionary<string, string> dataTypeNames, Dictionary<string, string> dimensionNames)
        {
            var keys = new[] { "ItemDataNumber", "ItemDataName", "DataTypeNumber", "DataTypeName", "DimensionNumbers", "DimensionValueNumbers", "Amount" };
            var set = new System.Data.DataSet();
            var items = GetEKDReportItemList().Values.ToList();
            for (int i = 0; i < Sheets.Count; i++)
            {
                var table = new System.Data.DataTable((i + 1) + "#" + Sheets[i].FName);
                foreach (var key in keys)
                {
                    table.Columns.Add(key, typeof(object));
                }
                table.Rows.Add(keys);
                table.Rows.Add(keys);
                string name;
                foreach (var item in items.Where(t => t.FSheetID == Sheets[i].FSheetID))
                {
                    table.Rows.Add(item.FItemNumber, itemNames.TryGetValue(item.FItemNumber, out name) ? name : "", item.FItemDataTypeNumber,
                        dataTypeNames.TryGetValue(item.FItemDataTypeNumber, out name) ? name : "", item.FRptDimensionNumbers, item.FRptDimensionValueNumbers, item.FAmount);
                }
                set.Tables.Add(table);
            }
            return set;
        }

        public WorkBookExtProperty GetEKDReportWorkBookExtProperty()
        {
            return workBookExtProperty;
        }

        public void SetWorkBookExtProperty(WorkBookExtProperty property)
        {
            workBookExtProperty = property;
        }

        /// <summary>The workbook of the report's sheets, as the spreadsheet holds them; its tag is the workbook's extra property.</summary>
        public FpSpread TurnToSpread()
        {
            var spread = new FpSpread { Tag = workBookExtProperty };
            var zip = new KDZipLib();
            foreach (var sheet in Sheets)
            {
                if (sheet.FRptContent != null && sheet.FRptContent.Length > 0)
                {
                    var part = new FpSpread();
                    SpreadSerializer.LoadXml(part, new MemoryStream(zip.UnZip(sheet.FRptContent)));
                    foreach (var view in part.Sheets)
                    {
                        spread.Sheets.Add(view);
                    }
                }
                else
                {
                    spread.Sheets.Add(new SheetView { SheetName = sheet.FName });
                }
            }
            return spread;
        }

        /// <summary>Gives the workbook's sheets the report's sheet names where they have none.</summary>
        public void InitKDSStyle(FpSpread spread)
        {
            for (int i = 0; i < spread.Sheets.Count && i < Sheets.Count; i++)
            {
                if (string.IsNullOrEmpty(spread.Sheets[i].SheetName))
                {
                    spread.Sheets[i].SheetName = Sheets[i].FName;
                }
            }
        }

        /// <summary>The workbook of the report's sheets; its tag is the workbook's extra property.</summary>
        public KDSWorkBook WorkBook
        {
            get { return new KDSWorkBook(TurnToSpread()) { Tag = workBookExtProperty }; }
        }

        /// <summary>The report's item cells, keyed by sheet, row and column.</summary>
        public Dictionary<string, EKDItem> GetEKDReportItemList()
        {
            return GetEKDReportItemList(false);
        }

        /// <summary>The item cells of the sheet of that name (the part after '#').</summary>
        public Dictionary<string, EKDItem> GetEKDReportItemList(string sheetName)
        {
            return GetEKDReportItemList(false).Where(p => p.Value.FSheetName == sheetName).ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>The item cells; with notSaveZeroValue, those holding zero are left out.</summary>
        public Dictionary<string, EKDItem> GetEKDReportItemList(bool notSaveZeroValue)
        {
            var items = new Dictionary<string, EKDItem>();
            using (var spread = TurnToSpread())
            {
                for (int index = 0; index < spread.Sheets.Count && index < Sheets.Count; index++)
                {
                    var view = spread.Sheets[index];
                    var sheet = Sheets[index];
                    foreach (var pair in view.UsedCells)
                    {
                        string tag = pair.Value.Tag as string;
                        if (tag == null || !tag.StartsWith("Item(", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string[] parts = tag.Substring(5).TrimEnd(')').Split(',');
                        decimal amount = pair.Value.Value == null ? 0m : Convert.ToDecimal(pair.Value.Value, CultureInfo.InvariantCulture);
                        if (notSaveZeroValue && amount == 0m)
                        {
                            continue;
                        }
                        items[string.Format("{0}|{1}|{2}", index, pair.Key.Item1, pair.Key.Item2)] = new EKDItem
                        {
                            FItemNumber = parts[0].Trim(),
                            FItemDataTypeNumber = parts[parts.Length - 1].Trim(),
                            FYear = sheet.FYear,
                            FPeriod = sheet.FPeriod,
                            FRptDimension = " ",
                            FAmount = amount,
                            FRptTitle = TitleInfo,
                            FRptID = FRptID,
                            FSheetID = sheet.FSheetID,
                            FSheetName = sheet.FName,
                            ItemFormulaExpression = tag,
                            FRowIndex = pair.Key.Item1,
                            FColumnIndex = pair.Key.Item2,
                        };
                    }
                }
            }
            return items;
        }

        public FormulaDefaultParams GetEKDReportFormulaDefaultParams()
        {
            return formulaDefaultParams;
        }
    }

    [Serializable]
    public class EKDSheet
    {
        public Guid FSheetID { get; set; }
        public Guid FRptID { get; set; }
        public Guid FSampleID { get; set; }
        public Guid FSampleSheetID { get; set; }
        public int FIndex { get; set; }
        public string FName { get; set; }
        public KDSEnums.enuSheetType FSheetType { get; set; }
        public KDSEnums.enuCycle FCycleID { get; set; }
        public long FCurrencyID { get; set; }
        public long FCurrUnit { get; set; }
        public int FYear { get; set; }
        public int FPeriod { get; set; }
        public DateTime FDay { get; set; }
        public bool FIsVisible { get; set; }
        public bool FIsLocked { get; set; }
        public byte[] FRptContent { get; set; }
        public EKDSheetRecalulateResult SheetRecalulateResult { get; set; }
        public FormulaDefaultParams SheetFormulaDefaultParams { get; set; }

        /// <summary>The workbook of this sheet alone.</summary>
        public KDSWorkBook WorkBook
        {
            get
            {
                var spread = new FpSpread();
                spread.Sheets.Add(GetDefaultDataModel().Sheet);
                return new KDSWorkBook(spread);
            }
        }

        /// <summary>The sheet's cells as a data model.</summary>
        public KDDefaultSheetDataModel GetDefaultDataModel()
        {
            var spread = new FpSpread();
            if (FRptContent != null && FRptContent.Length > 0)
            {
                SpreadSerializer.LoadXml(spread, new MemoryStream(new KDZipLib().UnZip(FRptContent)));
            }
            return new KDDefaultSheetDataModel(spread.Sheets.Count > 0 ? spread.Sheets[0] : new SheetView { SheetName = FName });
        }

        /// <summary>Stores the model's cells as the sheet's content.</summary>
        public void SetDefaultDataModel(KDDefaultSheetDataModel model)
        {
            var spread = new FpSpread();
            spread.Sheets.Add(model.Sheet);
            using (var stream = new MemoryStream())
            {
                SpreadSerializer.SaveXml(spread, stream, false);
                FRptContent = new KDZipLib().Zip(stream.ToArray());
            }
        }
    }

    /// <summary>How a sheet's last recalculation ended.</summary>
    [Serializable]
    public class EKDSheetRecalulateResult
    {
        public bool Scucess { get; set; }
        public string ResultMessage { get; set; }
    }

    /// <summary>One sheet's cells: sizes and formulas.</summary>
    public class KDDefaultSheetDataModel
    {
        public KDDefaultSheetDataModel(SheetView sheet)
        {
            Sheet = sheet;
        }

        public SheetView Sheet { get; private set; }

        public int RowCount
        {
            get { return Sheet.RowCount; }
        }

        public int ColumnCount
        {
            get { return Sheet.ColumnCount; }
        }

        public void SetFormula(int row, int column, string formula)
        {
            Sheet.GetCell(row, column).Formula = formula;
        }

        public object GetValue(int row, int column)
        {
            return Sheet.GetValue(row, column);
        }

        public void SetValue(int row, int column, object value)
        {
            Sheet.SetValue(row, column, value);
        }

        /// <summary>The cells as XML: one Cell element (row, column, value) per cell that holds a value.</summary>
        public string GetXml()
        {
            var root = new System.Xml.Linq.XElement("Sheet", Sheet.UsedCells.Where(c => c.Value.Value != null)
                .Select(c => new System.Xml.Linq.XElement("Cell", new System.Xml.Linq.XAttribute("row", c.Key.Item1), new System.Xml.Linq.XAttribute("column", c.Key.Item2), Convert.ToString(c.Value.Value))));
            return root.ToString();
        }
    }

    /// <summary>One item cell of a report.</summary>
    [Serializable]
    public class EKDItem
    {
        public long FItemID { get; set; }
        public string FItemNumber { get; set; }
        public long FItemDataTypeID { get; set; }
        public string FItemDataTypeNumber { get; set; }
        public int FYear { get; set; }
        public int FPeriod { get; set; }
        public string FRptDimension { get; set; }
        public string FRptDimensionIds { get; set; }
        public string FRptDimensionNumbers { get; set; }
        public string ItemFormulaExpression { get; set; }
        public string FRptDimensionValueIds { get; set; }
        public string FRptDimensionValueNumbers { get; set; }
        public string FRptDimensionValueNames { get; set; }
        public int FItemFormulaType { get; set; }
        public decimal FAmount { get; set; }
        public string FRptTitle { get; set; }
        public Guid FRptID { get; set; }
        public Guid FSheetID { get; set; }
        public string FSheetName { get; set; }
        public int FRowIndex { get; set; }
        public int FColumnIndex { get; set; }
    }

    [Serializable]
    public class KDSEKDSReport : EKDReport
    {
    }

    [Serializable]
    public class KDSEKDSheet : EKDSheet
    {
    }

    [Serializable]
    public class CREKDReport : EKDReport
    {
        public long FScopeTypeId { get; set; }
        public long FScopeId { get; set; }
        public string FReportStatus { get; set; }
    }

    /// <summary>A file attached to a report.</summary>
    public class EKDAttachment
    {
        public Guid RptID { get; set; }
        public Guid FileID { get; set; }
        public string FileName { get; set; }
        public decimal FileSize { get; set; }
        public string FileExtend { get; set; }
        public string FileDesc { get; set; }
        public byte[] FileBody { get; set; }
        public long CreatorID { get; set; }
        public DateTime CreateDate { get; set; }
        public long ModifierID { get; set; }
        public DateTime ModifyDate { get; set; }
    }

    /// <summary>What a workbook carries beside its sheets: options, print settings, rules and the adjusting entries made on it.</summary>
    [Serializable]
    public class WorkBookExtProperty
    {
        public string RptOptions { get; set; }
        public Dictionary<int, string> RptPrintInfo { get; set; }
        public RptVerificationCollection RptVerificationCollection { get; set; }
        public bool HasSetNewAdjustEntryByRecalItem { get; set; }
        public AdjustEntryCollection NewAdjustEntryInRpt { get; set; }
        public ManualAdjustEntryCollection ManualAdjustEntryCollection { get; set; }
    }

    [Serializable]
    public class RptVerificationEntry
    {
        public int CONTROLNODE { get; set; }
        public int CONTROLSTRENGTH { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
        public string Message { get; set; }
        public int SheetIndex { get; set; }
    }

    [Serializable]
    public class RptVerificationCollection : List<RptVerificationEntry>
    {
    }

    /// <summary>A PDF written for one sheet.</summary>
    public class KDSReportPdfFileInfo
    {
        public string FileName { get; set; }
        public string FileFullPath { get; set; }
        public KDSEnums.enuCycle ReportCycle { get; set; }
        public string ReportName { get; set; }
    }

    public class CloseAccountEntry
    {
        public long FSCOPETYPEID { get; set; }
        public int FCYCLEID { get; set; }
        public int FCLOSEYEAR { get; set; }
        public int FCLOSEPERIOD { get; set; }
    }

    /// <summary>The report's workbook as the report module sees it: sheets with their tags.</summary>
    public class KDSWorkBook
    {
        private readonly FpSpread spread;

        public KDSWorkBook(FpSpread spread)
        {
            this.spread = spread;
        }

        public object Tag { get; set; }

        public KDSWorkSheet GetSheet(int index)
        {
            return new KDSWorkSheet { SheetTag = spread.Sheets[index].Tag };
        }
    }

    public class KDSWorkSheet
    {
        public object SheetTag { get; set; }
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
            KDS_ItemInRpt = "T_KDS_ITEMINRPT" + suffix;
            CR_RptItemData = "T_CR_RPTITEMDATA" + suffix;
        }

        public string KDS_RptItemData { get; private set; }
        public string KDS_ItemInRpt { get; private set; }
        public string CR_RptItemData { get; private set; }
    }

    /// <summary>One scheme (or one scheme entry) to auto-create reports for, and when.</summary>
    [Serializable]
    public class AutoCreateReportParameter
    {
        public long SchemeId { get; set; }
        public long SchemeEntryId { get; set; }
        public bool IsCreateByEntry { get; set; }
        public DateTime ExecuteTime { get; set; }
    }

    /// <summary>The choice of an adjustment-table summary: organisations, items, data types and periods.</summary>
    public class AmbSummaryReportParam
    {
        public long AcctSystemId { get; set; }
        public List<long> OrgIds { get; set; }
        public List<long> RptItemIds { get; set; }
        public List<long> ItemDataTypeIds { get; set; }
        public long AcctPolicyId { get; set; }
        public long CurrencyId { get; set; }
        public long CurrencyUnitId { get; set; }
        public int ReportCycle { get; set; }
        public int Year { get; set; }
        public int StartPeriod { get; set; }
        public int EndPeriod { get; set; }
        public bool IsShowDimension { get; set; }
    }

    [Serializable]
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

    [Serializable]
    public class AdjustEntryCollection : List<AdjustEntry>
    {
    }

    [Serializable]
    public class ManualAdjustEntry
    {
        public string RptItemNumber { get; set; }
        public string RptItemDataTypeNumber { get; set; }
        public decimal FAmount { get; set; }
    }

    [Serializable]
    public class ManualAdjustEntryCollection : List<ManualAdjustEntry>
    {
    }

    [Serializable]
    public class FormulaDefaultParams
    {
        public int Year { get; set; }
        public int StartPeriod { get; set; }
        public int EndPeriod { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool RecalWithItemSum { get; set; }
        public string MultAcctBookID { get; set; }
        public string AcctBookNumber { get; set; }
        public bool IncludeUnPostVch { get; set; }
        public bool IncludeUnAuditBill { get; set; }
        public string CurrencyNumber { get; set; }
    }

    /// <summary>An item whose stored amount differs from the report's cell.</summary>
    public class CauseRecalItem
    {
        public string ItemNumber { get; set; }
        public string ItemDataTypeNumber { get; set; }
        public string RptDimension { get; set; }
        public int Year { get; set; }
        public int Period { get; set; }
        public decimal DiffAmount { get; set; }
        public string ItemFormulaAdrr { get; set; }
    }

    public class CauseRecalItemCollection : List<CauseRecalItem>
    {
    }

    /// <summary>An item formula that stands more than once.</summary>
    public class RepeatItemData
    {
        public string rptName { get; set; }
        public string rptNumber { get; set; }
        public string sheetName { get; set; }
        public int row { get; set; }
        public int column { get; set; }
        public long kdsItemDataId { get; set; }
        public long crItemDataId { get; set; }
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
