// Stand-in for the platform's form metadata and query builder: each form the service layer
// queries, views or saves is described once here (table, key, localized columns, property map).
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>A form's storage: its table, key and the columns kept per language in TABLE_L.</summary>
    public class FormDef
    {
        public string FormId;
        public string Name;
        public string SubsysId;
        public string Table;
        public string Pk;
        public string[] LocaleColumns = new string[0];
        /// <summary>ORM property name to column, for properties whose name is not the column's.</summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The type an ORM property is read as (text when not given).</summary>
        public Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Reference properties: the property (its column holds the key) to the form of the referenced object.</summary>
        public Dictionary<string, string> References = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Entry (child) tables, read into a collection under the entry's form id.</summary>
        public List<FormDef> Entries = new List<FormDef>();
        /// <summary>For an entry: the column holding the parent's key.</summary>
        public string ParentColumn;
        /// <summary>For an entry: the key GetEntity finds it by, when not its form id.</summary>
        public string EntityKey;

        public string Column(string property)
        {
            string column;
            return Properties.TryGetValue(property, out column) ? column : property;
        }

        public bool IsLocale(string column)
        {
            return LocaleColumns.Contains(column, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The form's rows with the user's language columns joined in, as a table expression.</summary>
        public string Source(Context ctx)
        {
            if (LocaleColumns.Length == 0)
            {
                return Table;
            }
            return string.Format("(SELECT T.*, {0} FROM {1} T LEFT JOIN {1}_L L ON L.{2}=T.{2} AND L.FLOCALEID={3})",
                string.Join(",", LocaleColumns.Select(c => "L." + c)), Table, Pk, ctx.UserLocale.LCID);
        }
    }

    public static class FormRegistry
    {
        private static readonly Dictionary<string, FormDef> forms = new[]
        {
            new FormDef { FormId = "KDS_Report", Name = "报表", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "CR_ConsolidatedRpt", Name = "合并报表", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "CR_SummaryRpt", Name = "汇总报表", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "CR_WorkingPaperRpt", Name = "工作底稿", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "CR_SingleRpt", Name = "个别报表", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "KDS_AMBReport", Name = "阿米巴报表", Table = "T_KDS_RPT", Pk = "FRPTID" },
            new FormDef { FormId = "Org_AccountSystem", Table = "T_ORG_ACCOUNTSYSTEM", Pk = "FACCTSYSTEMID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "ORG_Organizations", Table = "T_ORG_ORGANIZATIONS", Pk = "FORGID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_ProfitCenter", Table = "T_BD_PROFITCENTER", Pk = "FPROFITCENTERID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_Currency", Table = "T_BD_CURRENCY", Pk = "FCURRENCYID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "KDS_AmountUnit", Table = "T_BD_AMOUNTUNIT", Pk = "FID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_AccountBook", Table = "T_BD_ACCOUNTBOOK", Pk = "FBOOKID", LocaleColumns = new[] { "FNAME" } },
            new FormDef
            {
                FormId = "KDS_RptItem", Table = "T_BD_RPTITEM", Pk = "FITEMID", LocaleColumns = new[] { "FITEMNAME" }, Properties = Map("Id=FITEMID,Number=FNUMBER,ParentId=FPARENTID,FName=FITEMNAME"),
                References = Map("ParentId=KDS_RptItem"),
            },
            new FormDef { FormId = "KDS_RptItemDataType", Table = "T_BD_RPTITEMDATATYPE", Pk = "FDATATYPEID", LocaleColumns = new[] { "FNAME" }, Properties = Map("Id=FDATATYPEID,Number=FNUMBER") },
            new FormDef { FormId = "CR_DynamicRptData", Table = "T_CR_DYNAMICRPTDATA", Pk = "FID", Properties = Map("Id=FID,RptID_Id=FRPTID,SheetID=FSHEETID") },
            new FormDef
            {
                FormId = "CR_AdjustEntryInRpt", Table = "T_CR_ADJUSTENTRYINRPT", Pk = "FID", Properties = Map("Id=FID,RptId=FRPTID"),
                Entries = new List<FormDef>
                {
                    new FormDef
                    {
                        FormId = "CR_AdjustEntryInRptEntry", Table = "T_CR_ADJUSTENTRYINRPTENTRY", Pk = "FENTRYID", ParentColumn = "FID",
                        Properties = Map("Id=FENTRYID,RptItemId=FRPTITEMID,ItemDataTypeId=FITEMDATATYPEID,TotalAmount=FTOTALAMOUNT"),
                        References = Map("RptItemId=KDS_RptItem,ItemDataTypeId=KDS_RptItemDataType"),
                    },
                },
            },
            new FormDef
            {
                FormId = "KDS_LoadRptData", Table = "T_KDS_RPT", Pk = "FRPTID",
                Properties = Map("Id=FRPTID,Number=FNUMBER,Name=FNAME,CycleId=FCYCLEID,RptType=FRPTTYPE,RptStyleType=FRPTSTYLETYPE,AcctSystemID_Id=FACCTSYSTEMID,"
                    + "CurrencyID_Id=FCURRENCYID,CurrUnitID_Id=FCURRUNITID,SampleID=FSAMPLEID,Description=FDESCRIPTION,DocumentStatus=FDOCUMENTSTATUS,ForbidStatus=FFORBIDSTATUS,"
                    + "OrgId_Id=FORGID,ProfitCenterId_Id=FPROFITCENTERID,Year=FYEAR,Period=FPERIOD,Day=FDAY,CreateOrgId_Id=FCREATEORGID,UseOrgId_Id=FUSEORGID,"
                    + "CreatorId_Id=FCREATORID,CreateDate=FCREATEDATE,ModifierId_Id=FMODIFIERID,FModifyDate=FMODIFYDATE,VerifyStatus=FVERIFYSTATUS,CreateStyle=FCREATESTYLE,"
                    + "PolicyId_Id=FPOLICYID,IsSample=FISSAMPLE,IsAutoCreate=FISAUTOCREATE,FISMAIN=FISMAIN,SourceId=FSOURCEID,FVersion=FVERSION,FRptStyle=FRPTSTYLE,"
                    + "PREOPENTYPE=FPREOPENTYPE,JSONCONTENT=FJSONCONTENT,EXTPROPERTY=FEXTPROPERTY,RelateRptId_Id=FRELATERPTID,IsAdjustBackup=FISADJUSTBACKUP"),
                Types = TypeMap("CycleId,RptType,RptStyleType,Year,Period,CreateStyle,PREOPENTYPE", typeof(int),
                    "AcctSystemID_Id,CurrencyID_Id,CurrUnitID_Id,OrgId_Id,ProfitCenterId_Id,CreateOrgId_Id,UseOrgId_Id,CreatorId_Id,ModifierId_Id,PolicyId_Id", typeof(long),
                    "Day,CreateDate,FModifyDate", typeof(DateTime), "VerifyStatus,IsSample,IsAutoCreate,FISMAIN,IsAdjustBackup", typeof(bool),
                    "FRptStyle,JSONCONTENT,EXTPROPERTY", typeof(byte[])),
                Entries = new List<FormDef>
                {
                    new FormDef
                    {
                        FormId = "KDS_Sheet", Table = "T_KDS_SHEET", Pk = "FSHEETID", ParentColumn = "FRPTID",
                        Properties = Map("Id=FSHEETID,Index=FINDEX,SheetCurrID_Id=FSHEETCURRID,SheetCurrUnit_Id=FSHEETCURRUNIT,SheetCycleID=FSHEETCYCLEID,SheetYear=FSHEETYEAR,"
                            + "SheetPeriod=FSHEETPERIOD,SheetDay=FSHEETDAY,SheetName=FSHEETNAME,RptContent=FRPTCONTENT,SheetType=FSHEETTYPE,SheetSampleSheetId=FSHEETSAMPLESHEETID,"
                            + "IsVisible=FISVISIBLE,IsLocked=FISLOCKED,SheetSampleID=FSHEETSAMPLEID"),
                        Types = TypeMap("Index,SheetCycleID,SheetYear,SheetPeriod,SheetType", typeof(int), "SheetCurrID_Id,SheetCurrUnit_Id", typeof(long),
                            "SheetDay", typeof(DateTime), "IsVisible,IsLocked", typeof(bool), "RptContent", typeof(byte[])),
                    },
                },
            },
            new FormDef
            {
                FormId = "kds_rptopenmoderecord", Table = "T_KDS_RPTOPENMODERECORD", Pk = "FID",
                Properties = Map("Id=FID,RptID=FRPTID,OpenerID_Id=FOPENERID,OpenMode=FOPENMODE,OpenTime=FOPENTIME"),
                Types = TypeMap("OpenerID_Id", typeof(long), "OpenTime", typeof(DateTime)),
            },
            new FormDef
            {
                FormId = "kds_rptverification", Table = "T_KDS_RPTVERIFYFUNC", Pk = "FID",
                Properties = Map("Id=FID,ReportID=FRPTID,SheetID=FSHEETID,Code=FCODE,Name=FNAME,Formula=FFORMULA,Message=FMESSAGE,IsGroupSetting=FGROUPSETTING,"
                    + "CONTROLNODE=FCONTROLNODE,CONTROLSTRENGTH=FCONTROLSTRENGTH,CreatorId_ID=FCREATORID,CreateDate=FCREATEDATE,ModifierId_ID=FMODIFIERID,"
                    + "ModifyDate=FMODIFYDATE,CreateOrgId_ID=FCREATEORGID,UseOrgId_ID=FUSEORGID"),
            },
            new FormDef
            {
                FormId = "CR_CustomFunction", Table = "T_CR_CUSTOMFUNCTION", Pk = "FID",
                Entries = new List<FormDef>
                {
                    new FormDef
                    {
                        FormId = "FParameterEntry", Table = "T_CR_FUNCTIONPARAM", ParentColumn = "FID",
                        Properties = Map("FParameterEntry_FSeq=FSEQ,FDefValueRule=FDEFVALUERULE"),
                    },
                },
            },
            new FormDef
            {
                FormId = "KDS_KPIDefinition", Table = "T_KDS_KPIDEFINITION", Pk = "FID", LocaleColumns = new[] { "FNAME" },
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Id", "FID" }, { "Name", "FNAME" }, { "ItemDataType_ID", "FITEMDATATYPE" }, { "ItemTypeID_ID", "FITEMTYPEID" },
                    { "Express", "FEXPRESS" }, { "ModifyDate", "FMODIFYDATE" }, { "CreateDate", "FCREATEDATE" },
                    { "CreatorId_Id", "FCREATORID" }, { "ModifierId_Id", "FMODIFIERID" },
                    { "DocumentStatus", "FDOCUMENTSTATUS" }, { "ForbidStatus", "FFORBIDSTATUS" },
                },
            },
            new FormDef
            {
                FormId = "KPI_KPICalculateValueList", Table = "T_KPI_KPICALCULATEVALUELIST", Pk = "FID",
                Properties = Map("Id=FID,KPISchemeID_id=FKPISCHEMEID,KPIID_id=FKPIID,Value=FVALUE,MODIFYDATE=FMODIFYDATE,ACCTSYSTEMID_id=FACCTSYSTEMID,YEAR=FYEAR,PERIOD=FPERIOD"),
                Types = TypeMap("Id,KPISchemeID_id,KPIID_id,ACCTSYSTEMID_id", typeof(long), "YEAR,PERIOD", typeof(int), "Value", typeof(decimal), "MODIFYDATE", typeof(DateTime)),
            },
            new FormDef
            {
                FormId = "KDS_AutoCreateReportLog", Table = "T_KDS_AUTORPTLOG", Pk = "FID",
                Properties = Map("Id=FID,BillNo=FBILLNO,AutoCreateRptScheme_Id=FSCHEMEID,CreateType=FCREATETYPE,FCreatorId_Id=FCREATORID,BeginDatetime=FBEGINDATETIME,"
                    + "EndDatetime=FENDDATETIME,RptCount=FRPTCOUNT,SucessCount=FSUCESSCOUNT,ErrorCount=FERRORCOUNT"),
                Entries = new List<FormDef>
                {
                    new FormDef
                    {
                        FormId = "AUTORPTLOGENTRY", EntityKey = "FEntity", Table = "T_KDS_AUTORPTLOGENTRY", Pk = "FENTRYID", ParentColumn = "FID",
                        Properties = Map("Id=FENTRYID,Seq=FSEQ,RptId=FRPTID,RPTNAME=FRPTNAME,CreateStatus=FCREATESTATUS,CostTime=FCOSTTIME,AuditCheck=FAUDITCHECK,"
                            + "AuditCheckMsg=FAUDITCHECKMSG,ExceptionMsg=FEXCEPTIONMSG,TipMsg=FTIPMSG"),
                    },
                },
            },
            // A parameter form: its fields are rows of T_BAS_SYSTEMPROFILE (FCATEGORY the form id, FKEY the field).
            new FormDef
            {
                FormId = "KDS_KPIAutoCalculateParam", Table = "T_BAS_SYSTEMPROFILE", Pk = "FKEY",
                Types = TypeMap("FFrequency,FDay,FHour,FMinute,FSecond", typeof(int), "FAutoPriorPeriodKPI,FContainUnpostVch,FAcctIncludeUnPostVch", typeof(bool)),
            },
        }.ToDictionary(f => f.FormId, StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, string> Map(string pairs)
        {
            return pairs.Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, Type> TypeMap(params object[] namesAndTypes)
        {
            var map = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < namesAndTypes.Length; i += 2)
            {
                foreach (var name in ((string)namesAndTypes[i]).Split(','))
                {
                    map[name] = (Type)namesAndTypes[i + 1];
                }
            }
            return map;
        }

        public static FormDef Get(string formId)
        {
            FormDef form;
            if (!forms.TryGetValue(formId, out form))
            {
                throw new KDException("", "No metadata for form " + formId);
            }
            return form;
        }
    }

    public class BusinessInfo
    {
        public BusinessInfo(FormDef form)
        {
            Form = form;
        }

        public FormDef Form { get; private set; }

        public DynamicObjectType GetDynamicObjectType()
        {
            return TypeOf(Form);
        }

        private static DynamicObjectType TypeOf(FormDef form)
        {
            var type = new DynamicObjectType(form.FormId);
            type.Entries.AddRange(form.Entries.Select(TypeOf));
            return type;
        }

        /// <summary>The header entity, then each entry, as the form lays them out.</summary>
        public List<Kingdee.BOS.Core.Metadata.EntityElement.Entity> Entrys
        {
            get
            {
                var list = new List<Kingdee.BOS.Core.Metadata.EntityElement.Entity> { new Kingdee.BOS.Core.Metadata.EntityElement.Entity(Form.FormId, GetDynamicObjectType()) };
                list.AddRange(Form.Entries.Zip(GetDynamicObjectType().Entries, (d, e) => new Kingdee.BOS.Core.Metadata.EntityElement.Entity(d.EntityKey ?? e.Name, e)));
                return list;
            }
        }

        public Kingdee.BOS.Core.Metadata.FormElement.Form GetForm()
        {
            return new Kingdee.BOS.Core.Metadata.FormElement.Form(Form);
        }

        public Kingdee.BOS.Core.Metadata.EntityElement.Entity GetEntryEntity(string key)
        {
            return Entrys.First(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Kingdee.BOS.Core.Metadata.EntityElement.Entity GetEntity(string key)
        {
            return GetEntryEntity(key);
        }

        /// <summary>The header's fields: the key and each mapped property, named by their columns.</summary>
        public List<Kingdee.BOS.Core.Metadata.FieldElement.Field> GetFieldList()
        {
            var fields = new List<Kingdee.BOS.Core.Metadata.FieldElement.Field> { new Kingdee.BOS.Core.Metadata.FieldElement.Field { Key = Form.Pk, FieldName = Form.Pk } };
            fields.AddRange(Form.Properties.Select(p => new Kingdee.BOS.Core.Metadata.FieldElement.Field { Key = p.Key, FieldName = p.Value }));
            return fields;
        }

        public Kingdee.BOS.Core.Metadata.FieldElement.Field GetField(string key)
        {
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase) || string.Equals(f.FieldName, key, StringComparison.OrdinalIgnoreCase));
        }

        public Kingdee.BOS.Core.Metadata.FieldElement.Field GetBillNoField()
        {
            return new Kingdee.BOS.Core.Metadata.FieldElement.Field { Key = "FNumber", FieldName = Form.Column("FNumber") };
        }
    }

    public class FormMetadata
    {
        public FormMetadata(FormDef form)
        {
            BusinessInfo = new BusinessInfo(form);
        }

        public BusinessInfo BusinessInfo { get; private set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        /// <summary>The name the selected column is given.</summary>
        public string PropertyName { get; set; }

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return keys.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => new SelectorItemInfo(k)).ToList();
        }

        public static List<SelectorItemInfo> CreateItems(string[] keys)
        {
            return CreateItems(string.Join(",", keys));
        }
    }

    /// <summary>A constant (an expression "value AS name") selected beside the form's columns.</summary>
    public class SelectorConstItemInfo : SelectorItemInfo
    {
        public SelectorConstItemInfo(string key) : base(key)
        {
        }
    }

    /// <summary>A column of a referenced object ("Field.Column").</summary>
    public class SelectorRefItemInfo : SelectorItemInfo
    {
        public SelectorRefItemInfo(string key) : base(key)
        {
        }
    }

    public class OQLFilter
    {
        public string HeadFilter { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string filter)
        {
            return new OQLFilter { HeadFilter = filter };
        }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    using System.Collections.Generic;
    using Kingdee.BOS.Core.Metadata;

    public class QueryBuilderParemeter
    {
        public enum JoinOption
        {
            INNER_JOIN = 0,
            InnerJoin = 0,
            RelationIn = 1,
        }

        public string FormId { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public string OrderByClauseWihtKey { get; set; }
        public List<ExtJoinTableDescription> ExtJoinTables { get; set; } = new List<ExtJoinTableDescription>();
        public List<SqlParam> SqlParams { get; set; } = new List<SqlParam>();
    }

    /// <summary>The parts of the SQL a query builds.</summary>
    public class QueryObject
    {
        public string SQLSelect { get; set; }
        public string SQLFrom { get; set; }
        public string SQLWhere { get; set; }
    }

    /// <summary>A table joined to the form's rows: TableNameAs.FieldName = the form's ScourceKey.</summary>
    public class ExtJoinTableDescription
    {
        public string FieldName { get; set; }
        public QueryBuilderParemeter.JoinOption JoinOption { get; set; }
        public string ScourceKey { get; set; }
        public string TableName { get; set; }
        public string TableNameAs { get; set; }
    }

    public class QuickLookupParemeter : QueryBuilderParemeter
    {
        public string ParentFormId { get; set; }
        public bool IsLookUp { get; set; }
        public bool RequiresDataPermission { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    /// <summary>How a base-data type is shared between organisations.</summary>
    public enum Enu_BaseDataStrategyType
    {
        None = 0,
        Share = 1,
        Assign = 2,
        Private = 3,
    }

    /// <summary>A field of a form: its key and the column it is stored in.</summary>
    public class Field
    {
        public string Key { get; set; }
        public string FieldName { get; set; }
    }

    public class AssistantField : Field
    {
    }

    public class BaseDataField : Field
    {
        /// <summary>True for the strategies that keep data apart per organisation.</summary>
        public static bool CheckOrgSeprStrategyType(Enu_BaseDataStrategyType type)
        {
            return type == Enu_BaseDataStrategyType.Assign || type == Enu_BaseDataStrategyType.Private;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    using Kingdee.BOS.Orm.Metadata.DataEntity;

    /// <summary>A form's header or one of its entries.</summary>
    public class Entity
    {
        public Entity(string key, DynamicObjectType type)
        {
            Key = key;
            DynamicObjectType = type;
        }

        public string Key { get; private set; }
        public DynamicObjectType DynamicObjectType { get; private set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    using Kingdee.BOS.Core.NetworkCtrl;

    public class Form
    {
        private readonly FormDef def;

        public Form(FormDef def)
        {
            this.def = def;
        }

        public string Id
        {
            get { return def.FormId; }
        }

        public string Name
        {
            get { return def.Name ?? def.FormId; }
        }

        public string SubsysId
        {
            get { return def.SubsysId; }
        }

        public string PkFieldName
        {
            get { return def.Pk; }
        }

        public string NumberFieldKey
        {
            get { return "FNumber"; }
        }

        public string NameFieldKey
        {
            get { return "FName"; }
        }

        /// <summary>Every operation of a form is under network control, by its own name.</summary>
        public FormOperation GetOperation(string operationName)
        {
            return new FormOperation { OperationName = operationName, NetworkCtrlObject = new NetworkCtrlObject { OperationId = operationName } };
        }
    }

    public class FormOperation
    {
        public string OperationName { get; set; }
        public NetworkCtrlObject NetworkCtrlObject { get; set; }
    }
}
