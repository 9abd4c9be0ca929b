using System;
using System.Collections.Generic;
using Kingdee.BOS.KDSReportCommon.Enums;

namespace Kingdee.BOS.App.KDSService
{
    #region RptItemFillInfo
    /// <summary>
    /// Batch-fill settings for report items: the fill direction, auto-indent, and the items in fill
    /// order.
    /// </summary>
    public class RptItemFillInfo
    {
        public KDSEnums.KDBatchFillDirection BatchFillDirection { get; set; }

        public bool IsAutoIndent { get; set; }

        /// <summary>
        /// Each entry carries an item's identity, its display text, formula and layout flag for one
        /// filled cell position.
        /// </summary>
        public List<RptItemParams> ListRptItemParams { get; set; }
    }


    public class RptItemParams
    {

        /// <summary>
        /// 报表项目ID
        /// </summary>
        public long RptItemID { get; set; }

        /// <summary>
        /// 项目编码
        /// </summary>
        public string RptItemNumber { get; set; }

        /// <summary>
        /// 报表项目名称
        /// </summary>
        public string RptItemName { get; set; }

        /// <summary>
        /// 报表项目显示名称
        /// </summary>
        public string ItemShowName { get; set; }

        /// <summary>
        /// 项目类型
        /// </summary>
        public string ItemTypeName { get; set; }

        /// <summary>
        /// 指标是否计算
        /// </summary>
        public bool IsCalculate { get; set; }

        /// <summary>
        /// 项目数据来源
        /// </summary>
        public string ItemDataSource { get; set; }

        /// <summary>
        /// 单元格公式
        /// </summary>
        public string ItemCellFormula { get; set; }

        /// <summary>
        /// 是否从新行或列开始
        /// </summary>
        public bool IsStartNewRowOrCol { get; set; }
    }
    #endregion

    #region ItemDataTypeFillInfo
    /// <summary>
    /// Options for batch-filling item data types: which kinds of value and which formula kinds are
    /// written, plus the data type list and its grouping.
    /// </summary>
    public class ItemDataTypeFillInfo
    {
        /// <summary>
        /// 是否按报表项填充
        /// </summary>
        public bool IsFillRptItem { get; set; }

        /// <summary>
        /// 是否按指标填充
        /// </summary>
        public bool IsFillItemDataType { get; set; }

        /// <summary>
        /// 是否按指标填充指标公式
        /// </summary>
        public bool IsFillItemFormula { get; set; }

        /// <summary>
        /// 是否按指标填充单元格公式
        /// </summary>
        public bool IsFillCellFormula { get; set; }

        /// <summary>
        /// Flag for filling custom formulas, set alongside the item and cell formula flags.
        /// </summary>
        public bool IsFillCustomFormula { get; set; }

        /// <summary>
        /// 是否填充单体数
        /// </summary>
        public bool IsFillSingle { get; set; }

        /// <summary>
        /// 是否填充汇总数
        /// </summary>
        public bool IsFillSummary { get; set; }

        /// <summary>
        /// 是否填充调整数
        /// </summary>
        public bool IsFillAdjust { get; set; }

        /// <summary>
        /// 是否填充抵销数
        /// </summary>
        public bool IsFillElimination { get; set; }

        /// <summary>
        /// 是否填充合并数
        /// </summary>
        public bool IsFillConsolidate { get; set; }

        /// <summary>
        /// 指标填充数据分组方式
        /// </summary>
        public string FillGroupBy { get; set; }

        /// <summary>
        /// 是否为第一列
        /// </summary>
        public bool IsFirstColumn { get; set; }

        /// <summary>
        /// 指标参数集合
        /// </summary>
        public List<ItemDataTypeParams> ListItemDataTypeParams { get; set; }

        /// <summary>
        /// 指标参数列表
        /// </summary>
        public List<AddItemDataTypeParams> ListAddItemDataTypeParams { get; set; }


    }

    /// <summary>
    /// One item data type to fill, with the year, period and date it reads and the formula it
    /// references.
    /// </summary>
    public class ItemDataTypeParams
    {
        /// <summary>
        /// 指标ID
        /// </summary>
        public long ItemDataTypeID { get; set; }

        /// <summary>
        /// 指标编码
        /// </summary>
        public string ItemDataTypeNumber { get; set; }

        /// <summary>
        /// 指标名称
        /// </summary>
        public string ItemDataTypeName { get; set; }

        /// <summary>
        /// 指标年度
        /// </summary>
        public int ItemYear { get; set; }

        /// <summary>
        /// 指标期间
        /// </summary>
        public int ItemPeriod { get; set; }

        /// <summary>
        /// 指标日期
        /// </summary>
        public int ItemDate { get; set; }

        /// <summary>
        /// 取数方式
        /// </summary>
        public bool AutoGetData { get; set; }

        /// <summary>
        /// 指标公式
        /// </summary>
        public string RefFormula { get; set; }
    }

    /// <summary>
    /// Adds no members; it is a separate type so added entries can be kept in their own list on
    /// ItemDataTypeFillInfo.
    /// </summary>
    public class AddItemDataTypeParams : ItemDataTypeParams
    {

    }

    #endregion

    #region CreateRptLog
    /// <summary>
    /// Log entry for one report build: scheme, report, status, timing, audit check result and any
    /// messages.
    /// </summary>
    public class CreateRptLog
    {
        /// <summary>
        /// 项目方案ID
        /// </summary>
        public long SchemeId { get; set; }

        /// <summary>
        /// 是否手动操作
        /// </summary>
        public bool IsManul { get; set; }

        /// <summary>
        /// 报表标识
        /// </summary>
        public string RptId { get; set; }

        /// <summary>
        /// 报表名称
        /// </summary>
        public string RptName { get; set; }

        /// <summary>
        /// 创建状态
        /// </summary>
        public RptCreateStatus CreateStatus { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime BeginDateTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndDateTime { get; set; }

        /// <summary>
        /// 审核操作时检查是否可审，0 可审，1 不可审
        /// </summary>
        public RptAuditCheck AuditCheck { get; set; }

        /// <summary>
        /// 审核操作时检查是否可审的消息提示
        /// </summary>
        public string AuditCheckMsg { get; set; }

        /// <summary>
        /// 创建时填充数据提示信息
        /// </summary>
        public string TipMsg { get; set; }

        /// <summary>
        /// 异常错误信息
        /// </summary>
        public string ExceptionMsg { get; set; }
    }
    #endregion

    #region 报表项目语法解析时使用的模型

    /// <summary>
    /// Pairs a bill field mapping with the SQL filter text produced for it while report item syntax
    /// is parsed.
    /// </summary>
    public class SQLFilterModel
    {
        public BillFieldModel BillField { get; set; }

        public string FSQlString { get; set; }
    }

    public class SQLFilterList
    {
        public List<SQLFilterModel> SQLFilterModelList { get; set; }
    }

    public class BillFieldModel
    {
        public string ValueType { get; set; }

        public string SourceBillKey { get; set; }

        public string MappingFieldName { get; set; }

        public string FilterName { get; set; }
    }

    /// <summary>
    /// Links a bill field mapping to the temporary table name that holds its base data.
    /// </summary>
    public class BDTempTableName
    {
        public BillFieldModel BillField { get; set; }

        public string TempTableName { get; set; }
    }

    /// <summary>
    /// One row of flex dimension values for a company; Dimensions is kept as a single string.
    /// </summary>
    public class FlexRow
    {
        public long CompanyId { get; set; }

        public string Dimensions { get; set; }
    }


    #endregion
}
