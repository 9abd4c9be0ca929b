/*
 * Represents a report cell formula's context and loads the definitions of the custom functions it
 * calls, so that a function argument can be resolved to a dimension number. The static
 * GetCustomFunction queries the CR_CustomFunction form, which returns one row per function
 * parameter. It groups those rows by FID into CustomFunction objects, each holding its
 * CustomFunctionParameter list. InitCustomFuncInfo must run before GetFunction or GetFlexNumber,
 * because it filters the loaded set down to CustomFuncIds and creates the CustomFunctions list
 * those lookups read. GetFlexNumber finds the function by name, then the parameter by sequence,
 * then the dimension entry whose id matches the parameter's rule value, and returns an empty
 * string at any miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.App.Core.Query;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 自定义公式相关信息,包含函数定义规则
    /// </summary>
    public class CustomFormulaInfo
    {
        /// <summary>
        /// Only the two organisation lists start out empty; CustomFuncIds and CustomFunctions stay
        /// null until InitCustomFuncInfo runs.
        /// </summary>
        public CustomFormulaInfo()
        {
            OrgIds = new List<long>();
            ProfitCenterIds = new List<long>();
        }

        /// <summary>
        /// 次级项目ID
        /// </summary>
        public long ItemId { get; set; }

        /// <summary>
        /// 次级项目数据类型ID
        /// </summary>
        public long ItemDataTypeId { get; set; }

        /// <summary>
        /// 引用类型 1、编制组织 2、利润中心 3、事业部
        /// </summary>
        public string UseType { get; set; }

        /// <summary>
        /// 编制组织
        /// </summary>
        public List<long> OrgIds { get; set; }

        /// <summary>
        /// 利润中心
        /// </summary>
        public List<long> ProfitCenterIds { get; set; }

        /// <summary>
        /// 单元格公式
        /// </summary>
        public string Formual { get; set; }

        /// <summary>
        /// True only when UseType is exactly the string "3", the third reference type listed on
        /// UseType; any other value, including null, gives false.
        /// </summary>
        public bool IsAmibaReport
        {
            get
            {
                return UseType == "3";
            }
        }

        /// <summary>
        /// 单元格包含自定义函数ID
        /// </summary>
        public List<long> CustomFuncIds { get; set; }

        /// <summary>
        /// 函数列表
        /// </summary>
        private List<CustomFunction> CustomFunctions { get; set; }

        /// <summary>
        /// 从所有函数定义中获取当前单元格公式中函数定义
        /// </summary>
        /// <param name="allCustomFunc"></param>
        public void InitCustomFuncInfo(List<CustomFunction> allCustomFunc)
        {
            // A null id list is replaced with an empty one so that the Count check and Contains
            // filter below do not throw.
            if(CustomFuncIds == null)
            {
                CustomFuncIds = new List<long>();
            }

            // The list is rebuilt on every call, so a second call replaces the earlier selection.
            // Creating it before the early return means GetFunction works and returns null even
            // when nothing matched.
            CustomFunctions = new List<CustomFunction>();
            if(allCustomFunc.Count == 0 || CustomFuncIds.Count == 0)
            {
                return;
            }
            // Keeps every loaded function whose Id appears in CustomFuncIds. Ids with no loaded
            // definition are simply absent.
            CustomFunctions.AddRange(allCustomFunc.Where(p => CustomFuncIds.Contains(p.Id)));
        }

        /// <summary>
        /// 从数据库中获取对应函数详情
        /// </summary>
        /// <param name="funcIds"></param>
        public static List<CustomFunction> GetCustomFunction(Context ctx, List<long> funcIds)
        {
            // An empty id list returns an empty result without running any query.
            if(funcIds.Count == 0)
            {
                return new List<CustomFunction>();
            }

            var queryService = new QueryService();
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.FormId = "CR_CustomFunction";
            // The parameter entry is selected together with the header, so the query yields one
            // row per parameter, and each row repeats FID and FNumber.
            queryBuilderParemeter.SelectItems = SelectorItemInfo.CreateItems("FID,FNumber,FParameterEntry_FSeq,FDefValueRule");
            // The ids are joined into an IN clause; for example, ids 5 and 9 give " FID in (5,9)
            // ".
            queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FID in ({0}) ", string.Join(",", funcIds));
            DynamicObjectCollection dynamicObjectCollection = queryService.GetDynamicObjectCollection(ctx, queryBuilderParemeter, null);
            List<CustomFunction> list = new List<CustomFunction>();
            // Grouping by FID folds the per-parameter rows into one CustomFunction each, with the
            // group key becoming its Id. Functions appear in the order their FID first occurs in
            // the result.
            foreach (var group in dynamicObjectCollection.GroupBy(p => Convert.ToInt64(p["FID"])))
            {
                list.Add(new CustomFunction(group));
            }
            return list;
        }

        /// <summary>
        /// Matches Name, which comes from FNumber, ignoring case, and returns null when nothing
        /// matches. It requires InitCustomFuncInfo to have run first, since CustomFunctions is null
        /// before that.
        /// </summary>
        public CustomFunction GetFunction(string funcName)
        {
            return CustomFunctions.FirstOrDefault(p => p.Name.Equals(funcName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves in three steps: function by name, parameter by seq, then number from the
        /// dimension list. A missing function or parameter yields an empty string, not null.
        /// </summary>
        public string GetFlexNumber(string funcName, int seq, List<KDDynamicDimensionData> dimensionData)
        {
            var function = GetFunction(funcName);
            if(function == null)
            {
                return string.Empty;
            }
            var param = function.GetParameterBySeq(seq);
            if(param == null)
            {
                return string.Empty;
            }
            return param.GetFlexNumber(dimensionData);
        }

        /// <summary>
        /// Follows the same resolution chain as the list overload but searches a dimension data
        /// group instead.
        /// </summary>
        public string GetFlexNumber(string funcName, int seq, KDDynamicDimensionDataGroup dimensionDataGroup)
        {
            var function = GetFunction(funcName);
            if (function == null)
            {
                return string.Empty;
            }
            var param = function.GetParameterBySeq(seq);
            if (param == null)
            {
                return string.Empty;
            }
            return param.GetFlexNumber(dimensionDataGroup);
        }


    }

    /// <summary>
    /// 自定义函数
    /// </summary>
    public class CustomFunction
    {
        public long Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// 自定义函数参数
        /// </summary>
        public List<CustomFunctionParameter> CustomFunctionParameters { get; set; }

        /// <summary>
        /// 读取指定行中的信息
        /// </summary>
        /// <param name="dataGroup">整行的信息，列头：FID,FNumber,FParameterEntry_FSeq,FDefValueRule</param>
        public CustomFunction(IGrouping<long,DynamicObject> dataGroup)
        {
            // The group key is the FID shared by all rows, and the name is read from the first row
            // only.
            Id = dataGroup.Key;
            Name = Convert.ToString(dataGroup.First()["FNumber"]);
            InitParameter(dataGroup);
        }

        /// <summary>
        /// Returns the first parameter whose Seq matches, or null if there is none.
        /// </summary>
        public CustomFunctionParameter GetParameterBySeq(int seq)
        {
            return CustomFunctionParameters.FirstOrDefault(p => p.Seq == seq);
        }

        /// <summary>
        /// 从自定义函数定义表中获取参数定义
        /// </summary>
        /// <param name="paramDatas">来自自定义函数定义表的参数行</param>
        private void InitParameter(IEnumerable<DynamicObject> paramDatas)
        {
            // Each row of the group becomes one parameter, in row order.
            CustomFunctionParameters = new List<CustomFunctionParameter>();
            foreach (var data in paramDatas)
            {
                CustomFunctionParameters.Add(new CustomFunctionParameter(data));
            }
        }
    }

    /// <summary>
    /// 自定义函数参数
    /// </summary>
    public class CustomFunctionParameter
    {
        public CustomFunctionParameter(DynamicObject data)
        {
            Init(data);
        }
        public int Seq { get; private set; }
        public string DefValRule { get; private set; }
        public string DefValRuleType { get; private set; }
        public long DefValRuleValue { get; private set; }


        private void Init(DynamicObject data)
        {
            Seq = Convert.ToInt32(data["FParameterEntry_FSeq"]);
            DefValRule = Convert.ToString(data["FDefValueRule"]);
            // A blank rule leaves the type empty and the value 0, so both GetFlexNumber overloads
            // return an empty string for this parameter.
            if (string.IsNullOrWhiteSpace(DefValRule))
            {
                DefValRuleType = string.Empty;
                DefValRuleValue = 0;
                return;
            }
            // The rule is JSON whose ValueType is kept as a string and whose Value is converted to
            // long. For example, {"ValueType":"2","Value":100} gives type "2" and value 100.
            var jo = KDObjectConverter.DeserializeObject<JSONObject>(DefValRule);

            DefValRuleType = Convert.ToString(jo["ValueType"]);
            DefValRuleValue = Convert.ToInt64(jo["Value"]);

        }
        #region GetFlexNumber
        /// <summary>
        /// 获取当前参数号码类型的查询条件代码
        /// </summary>
        /// <param name="dimensionData"></param>
        /// <returns></returns>
        public string GetFlexNumber(List<KDDynamicDimensionData> dimensionData)
        {
            // Only rule type "2" resolves to a number; any other type, including an empty one,
            // returns an empty string.
            if (DefValRuleType != "2")
            {
                return string.Empty;
            }
            // Each entry's DimensionId is converted to long and compared with the rule value, and
            // the first match wins. For example, with rule value 100 and entries for dimensions 50
            // and 100, the Number of the second entry is returned.
            var numberData = dimensionData.FirstOrDefault(p => Convert.ToInt64(p.DimensionItem.DimensionId) == DefValRuleValue);
            if (numberData == null)
            {
                return string.Empty;
            }
            return numberData.Number;
        }

        /// <summary>
        /// 获取当前参数号码类型的查询条件代码
        /// </summary>
        /// <param name="dimensionDataGroup"></param>
        /// <returns></returns>
        public string GetFlexNumber(KDDynamicDimensionDataGroup dimensionDataGroup)
        {
            if (DefValRuleType != "2")
            {
                return string.Empty;
            }
            // Uses the same first-match rule as the list overload, applied to the entries of the
            // group.
            var numberData = dimensionDataGroup.FirstOrDefault(p => Convert.ToInt64(p.DimensionItem.DimensionId) == DefValRuleValue);
            if (numberData == null)
            {
                return string.Empty;
            }
            return numberData.Number;
        }
        #endregion



    }
}
