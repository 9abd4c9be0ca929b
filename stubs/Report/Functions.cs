// Stand-in for the report module's function catalogue (another assembly of the report module): a
// small replacement over the custom-function tables. A custom function (T_CR_CUSTOMFUNCTION, its
// parameters in T_CR_FUNCTIONPARAM, its data settings in T_CR_FUNCTIONDATASETTING) sums the stored
// item amounts of its items and data types in the year (parameter id 3) and period (4 or 5) that
// its arguments give, for the organisation of the account book its arguments name (parameter id
// 18), else for the report's organisation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.KDSCaculateService.Function
{
    /// <summary>A catalogue entry: one custom function.</summary>
    public class CustomFuncData
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string GroupNumber { get; set; }
        public int SourceType { get; set; }
        /// <summary>The parameter ids, in argument order.</summary>
        public List<int> ParameterIds { get; set; } = new List<int>();
    }

    public class FunctionElement
    {
        public FunctionElement(CustomFuncData data)
        {
            Data = data;
        }

        public CustomFuncData Data { get; private set; }
    }

    /// <summary>A function as the formula editor shows it.</summary>
    public class FunctionElementAdpter
    {
        public FunctionElementAdpter(FunctionElement element)
        {
            Name = element.Data.Number;
            Caption = element.Data.Name;
            Group = element.Data.GroupNumber;
            ArgCount = element.Data.ParameterIds.Count;
        }

        public string Name { get; private set; }
        public string Caption { get; private set; }
        public string Group { get; private set; }
        public int ArgCount { get; private set; }
    }

    /// <summary>The catalogue of each database, read once and kept until refreshed.</summary>
    public class FunctionObjectCache
    {
        private readonly ConcurrentDictionary<string, Dictionary<string, CustomFuncData>> functions = new ConcurrentDictionary<string, Dictionary<string, CustomFuncData>>();

        public static FunctionObjectCache Instance { get; } = new FunctionObjectCache();

        public Dictionary<string, CustomFuncData> GetFunctionDatas(Context ctx)
        {
            return functions.GetOrAdd(ctx.DBId, id => Read(ctx, null).ToDictionary(f => f.Number, StringComparer.OrdinalIgnoreCase));
        }

        public FunctionElement GetFunctionElement(Context ctx, string functionName, bool fromCache)
        {
            CustomFuncData data;
            if (!fromCache)
            {
                data = Read(ctx, functionName).FirstOrDefault();
            }
            else if (!GetFunctionDatas(ctx).TryGetValue(functionName, out data))
            {
                data = null;
            }
            return data == null ? null : new FunctionElement(data);
        }

        /// <summary>Group number to group name.</summary>
        public Dictionary<string, string> GetFunctionGroups(Context ctx)
        {
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT G.FNUMBER,L.FNAME FROM T_CR_FUNCTIONGROUP G LEFT JOIN T_CR_FUNCTIONGROUP_L L ON L.FID=G.FID AND L.FLOCALEID=@L ORDER BY G.FNUMBER",
                    null, null, CommandType.Text, new SqlParam("@L", KDDbType.Int32, ctx.UserLocale.LCID))
                .ToDictionary(r => Convert.ToString(r["FNUMBER"]), r => Convert.ToString(r["FNAME"]));
        }

        public void Refresh(Context ctx)
        {
            Dictionary<string, CustomFuncData> old;
            functions.TryRemove(ctx.DBId, out old);
        }

        public void Update(Context ctx, string functionName)
        {
            var data = Read(ctx, functionName).FirstOrDefault();
            if (data != null)
            {
                GetFunctionDatas(ctx)[data.Number] = data;
            }
        }

        public void Delete(Context ctx, string functionName)
        {
            GetFunctionDatas(ctx).Remove(functionName);
        }

        private static List<CustomFuncData> Read(Context ctx, string number)
        {
            var rows = DBUtils.ExecuteDynamicObject(ctx, @"SELECT F.FID,F.FNUMBER,L.FNAME,F.FGROUPNUMBER,F.FSOURCETYPE FROM T_CR_CUSTOMFUNCTION F
                LEFT JOIN T_CR_CUSTOMFUNCTION_L L ON L.FID=F.FID AND L.FLOCALEID=@L
                WHERE F.FFORBIDSTATUS='A' AND F.FDOCUMENTSTATUS!='Z' AND (@N IS NULL OR F.FNUMBER=@N)", null, null, CommandType.Text,
                new SqlParam("@L", KDDbType.Int32, ctx.UserLocale.LCID), new SqlParam("@N", KDDbType.String, number));
            return rows.Select(r => new CustomFuncData
            {
                Id = Convert.ToInt64(r["FID"]),
                Number = Convert.ToString(r["FNUMBER"]),
                Name = Convert.ToString(r["FNAME"]),
                GroupNumber = Convert.ToString(r["FGROUPNUMBER"]),
                SourceType = DbValue.To(r["FSOURCETYPE"], 0),
                ParameterIds = DBUtils.ExecuteEnumerable(ctx, "SELECT FPARAMETERID FROM T_CR_FUNCTIONPARAM WHERE FID=@ID ORDER BY FSEQ", CommandType.Text, new SqlParam("@ID", KDDbType.Int64, r["FID"]))
                    .Select(p => DBReaderUtils.GetValue<int>(p, 0)).ToList(),
            }).ToList();
        }
    }

    /// <summary>The functions the catalogue holds, by number.</summary>
    public class KDSFunctionFactory
    {
        private KDSFunctionFactory(Dictionary<string, CustomFuncData> functions)
        {
            Functions = functions;
        }

        public Dictionary<string, CustomFuncData> Functions { get; private set; }

        public static KDSFunctionFactory Instance(Context ctx)
        {
            return new KDSFunctionFactory(FunctionObjectCache.Instance.GetFunctionDatas(ctx));
        }
    }

    public class FunctionElementFactory
    {
        public FunctionElement GetFunctionElement(Context ctx, string functionName, bool fromCache)
        {
            return FunctionObjectCache.Instance.GetFunctionElement(ctx, functionName, fromCache);
        }
    }

    public interface IFunctionDataService
    {
        FunctionElement FunctionElement { get; set; }
        ReportProperty ReportProperty { get; set; }
        object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args);
    }

    /// <summary>A function with a fixed argument range, its defaults and checks.</summary>
    public abstract class AbstractCustomServicePlugIn : IFunctionDataService
    {
        public FunctionElement FunctionElement { get; set; }
        public ReportProperty ReportProperty { get; set; }
        public Context Context { get; set; }
        public KDSContext KDSContext { get; set; }
        public int MinArgs { get; protected set; }
        public int MaxArgs { get; protected set; }

        public virtual void SetDefaultValue(string[] args)
        {
        }

        public virtual void Validate(string[] args)
        {
        }

        public abstract object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args);
    }

    /// <summary>Evaluates a custom function of the catalogue; a function the catalogue lacks has no value.</summary>
    public class CustomFunctionDataService : AbstractCustomServicePlugIn
    {
        public CustomFunctionDataService(FunctionElement element, int argCount)
        {
            FunctionElement = element;
            MinArgs = element == null ? argCount : element.Data.ParameterIds.Count;
            MaxArgs = MinArgs;
        }

        public override void Validate(string[] args)
        {
            int number;
            foreach (var arg in args.Where((a, i) => FunctionElement != null && new[] { 3, 4, 5 }.Contains(FunctionElement.Data.ParameterIds[i])))
            {
                if (!int.TryParse(arg, out number))
                {
                    throw new KDException("#####", "Not a number: " + arg);
                }
            }
        }

        public override object GetFunctionValue(Context ctx, KDSContext kdsContext, string[] args)
        {
            if (FunctionElement == null)
            {
                return null;
            }
            var ids = FunctionElement.Data.ParameterIds;
            Func<int[], int> arg = parameterIds => Enumerable.Range(0, ids.Count).Where(i => parameterIds.Contains(ids[i])).Select(i => int.Parse(args[i])).FirstOrDefault();
            long orgId = ReportProperty == null ? 0 : ReportProperty.OrgId;
            int book = ids.IndexOf(18);
            if (book >= 0 && book < args.Length && !string.IsNullOrWhiteSpace(args[book]))
            {
                orgId = DBUtils.ExecuteScalar(ctx, "SELECT FACCOUNTORGID FROM T_BD_ACCOUNTBOOK WHERE FNUMBER=@B", -1L, new SqlParam("@B", KDDbType.String, args[book]));
            }
            return DBUtils.ExecuteScalar(ctx, @"SELECT SUM(D.FAMOUNT) FROM T_KDS_RPTITEMDATA D
                INNER JOIN T_CR_FUNCTIONDATASETTING S ON S.FITEMID=D.FRPTITEMID AND S.FITEMDATATYPE=D.FITEMDATATYPEID
                WHERE S.FID=@F AND D.FYEAR=@Y AND D.FPERIOD=@P AND (@O=0 OR D.FORGID=@O)", 0m,
                new SqlParam("@F", KDDbType.Int64, FunctionElement.Data.Id), new SqlParam("@Y", KDDbType.Int32, arg(new[] { 3 })),
                new SqlParam("@P", KDDbType.Int32, arg(new[] { 4, 5 })), new SqlParam("@O", KDDbType.Int64, orgId));
        }
    }

    public class KDSFunctionServiceFactory
    {
        public IFunctionDataService GetFunctionService(Context ctx, string functionName, string[] args)
        {
            return new CustomFunctionDataService(FunctionObjectCache.Instance.GetFunctionElement(ctx, functionName, true), args.Length);
        }
    }
}
