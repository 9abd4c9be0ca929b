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
        public string Table;
        public string Pk;
        public string[] LocaleColumns = new string[0];
        /// <summary>ORM property name to column, for properties whose name is not the column's.</summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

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
            new FormDef { FormId = "Org_AccountSystem", Table = "T_ORG_ACCOUNTSYSTEM", Pk = "FACCTSYSTEMID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "ORG_Organizations", Table = "T_ORG_ORGANIZATIONS", Pk = "FORGID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_ProfitCenter", Table = "T_BD_PROFITCENTER", Pk = "FPROFITCENTERID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_Currency", Table = "T_BD_CURRENCY", Pk = "FCURRENCYID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "KDS_AmountUnit", Table = "T_BD_AMOUNTUNIT", Pk = "FID", LocaleColumns = new[] { "FNAME" } },
            new FormDef { FormId = "BD_AccountBook", Table = "T_BD_ACCOUNTBOOK", Pk = "FBOOKID", LocaleColumns = new[] { "FNAME" } },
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
        }.ToDictionary(f => f.FormId, StringComparer.OrdinalIgnoreCase);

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
            return new DynamicObjectType(Form.FormId);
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

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return keys.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => new SelectorItemInfo(k)).ToList();
        }
    }

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
    }

    public class QuickLookupParemeter : QueryBuilderParemeter
    {
        public string ParentFormId { get; set; }
        public bool IsLookUp { get; set; }
        public bool RequiresDataPermission { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class OQLFilter
    {
        public string HeadFilter { get; private set; }

        public static OQLFilter CreateHeadEntityFilter(string filter)
        {
            return new OQLFilter { HeadFilter = filter };
        }
    }
}
