/*
 * Builds a report of item amounts over each organisation's profit-center tree, staged in a session
 * temp table. Each public entry point sets _colAndItemMap, either from the caller or as every
 * report item id crossed with every data type id. InitParams then turns that map into the field
 * list and two SQL fragments that the later steps reuse, so it must run after the map is set and
 * before CreateTempTableData. CreateTempTableData creates the table and inserts one root row per
 * organisation with the center hierarchy below it. It then writes pivoted amounts onto the leaf
 * rows and sums them upward level by level. Results come back as DynamicObjects or as a DataTable.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Data.Object;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.App.KDSService.AMBService
{
    /// <summary>
    /// 调整表汇总报表取数服务
    /// 实现步骤：
    /// 1、根据参数获取合并组织
    /// 2、向临时表插入核算项目数（由于动态表单报表可根据报表项目设置的核算分类来组织报表的数据显示，因此仅需一条核算项目插入SQL）
    /// 3、根据合并组织，年，期间段，取合并报表中的数据
    /// 4、根据核算模型更新父核算项目数据
    /// </summary>
    public class AmbSummaryReportService: AbstractSysReportPlugIn
    {
        /// <summary>
        /// 存储的列名及对应的报表项目与指标数据类型
        /// 列名规则：F__{报表项目}_{指标数据类型}
        /// </summary>
        Dictionary<string, Tuple<long, long>> _colAndItemMap;
        /// <summary>
        /// 更新的指标临时表字段
        /// </summary>
        List<string> _updateItemFields;


        /// <summary>
        /// 计算行列转换字段Sql
        /// </summary>
        string _itemRowColConvertSql;

        /// <summary>
        /// Comma-separated "SUM(col) AS col" list over every item column, in map order, used by the
        /// grouped query of the parent roll-up.
        /// </summary>
        string _itemSumSql;

        /// <summary>
        /// 初始化列及指标的对应关系
        /// </summary>
        /// <param name="param"></param>
        void InitColumnAndItemMap(AmbSummaryReportParam param)
        {
            // Each report item id is crossed with each data type id, so 2 items and 3 types give 6
            // columns such as F__1001_2; a repeated id in either list repeats a key and
            // Dictionary.Add throws ArgumentException.
            _colAndItemMap = new Dictionary<string, Tuple<long, long>>();
            foreach (var rptItemId in param.RptItemIds)
            {
                foreach (var itemType in param.ItemDataTypeIds)
                {
                    var colName = $"F__{rptItemId}_{itemType}";

                    _colAndItemMap.Add(colName, new Tuple<long, long>(rptItemId, itemType));
                }
            }
        }


        /// <summary>
        /// 初始化参数，核心是动态获取报表项目的名称
        /// </summary>
        void InitParams()
        {
            _updateItemFields = new List<string>();

            StringBuilder rowColConvertSql = new StringBuilder();

            StringBuilder itemSumSql = new StringBuilder();

            int index = 0;
            foreach (var kv in _colAndItemMap)
            {
                // The post-increment makes the check false only for the first entry, so a comma
                // goes before every later column and both fragments stay valid select lists.
                if (0 < index++)
                {
                    rowColConvertSql.Append(",");
                    itemSumSql.Append(",");
                }

                var fieldName = kv.Key;

               
                // This list keeps the same order as both fragments; the dimension INSERT in
                // UpdateItemDatas relies on that to line its column list up with its select list.
                _updateItemFields.Add(fieldName);

                // For key F__1001_2 this yields SUM(CASE WHEN T0.FRPTITEMID=1001 AND
                // T0.FITEMDATATYPEID=2 THEN FAMOUNT ELSE 0 END) AS F__1001_2, which pivots
                // item-data rows into one column per pair once the query is grouped.
                rowColConvertSql.AppendFormat("SUM(CASE WHEN T0.FRPTITEMID={0} AND T0.FITEMDATATYPEID={1} THEN FAMOUNT ELSE 0 END) AS {2}",
                              kv.Value.Item1,
                              kv.Value.Item2,
                              kv.Key);

                itemSumSql.AppendFormat("SUM({0}) AS {0}", kv.Key);
            }

            _itemRowColConvertSql = rowColConvertSql.ToString();

            _itemSumSql = itemSumSql.ToString();


        }

        /// <summary>
        /// 获取调整表合并汇总后的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dynType"></param>
        /// <param name="columnAndItemMap"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetSummaryReportData(Context ctx, DynamicObjectType dynType, Dictionary<string, Tuple<long, long>> columnAndItemMap, AmbSummaryReportParam param)
        {
           

            #region 初始化参数
            // The caller's map is used as given; its keys become the temp table's item columns and
            // are copied back only where dynType has a simple property of the same name.
            _colAndItemMap = columnAndItemMap;
            InitParams();
            #endregion

            #region 核心数据处理

            using (new SessionScope())
            {
                #region 创建临时表
                string tmpTable = CreateTempTableData(ctx, param);
                #endregion

                #region 执行sql获取结果集
                DynamicObjectCollection returnDataObjs = new DynamicObjectCollection(dynType);

                using (var dr=DBUtils.ExecuteReader(ctx, $"SELECT * FROM {tmpTable}"))
                {
                    // Properties are matched to reader columns once, before the row loop, instead
                    // of once per row.
                    var fieldProps = GetValidFieldProperty(dynType, dr);
                    while (dr.Read())
                    {
                        
                        var dyObj = dynType.CreateInstance() as DynamicObject;

                        // When the entity supports ISupportInitialize, BeginInit and EndInit
                        // bracket the batch of property assignments for this row.
                        if (dyObj is ISupportInitialize init)
                        {
                            init.BeginInit();
                        }
                        foreach (var p in fieldProps)
                        {
                            // Values are read by column name, so the order of the temp table's
                            // columns does not have to match the order of the entity's properties.
                            p.SetValueFast(dyObj, dr[p.Name]);
                        }

                        if (dyObj is ISupportInitialize init2)
                        {
                            init2.EndInit();
                        }

                        returnDataObjs.Add(dyObj);
                    }
                }

                #endregion

                #region 删除临时表
                // The drop runs after the reader's using block has disposed the reader.
                DBUtils.DropDynamicSessionTemplateTable(ctx, tmpTable);
                #endregion
                return returnDataObjs;
            }
            #endregion
        }

        /// <summary>
        /// 获取有效数据库字段对应的属性，为了解决字段顺序跟实体属性不一致时，字段获取元数据属性后不能进行快速赋值
        /// 数据库 DataReader提供DataRecord.GetSchemaTable()获取字段的信息（信息中的列的顺序跟StmtId对应的查询语句返回的字段有关）
        /// 需将a字段的顺序转为元数据实体的顺序
        /// </summary>
        /// <param name="dynType"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        List<ISimpleProperty> GetValidFieldProperty(DynamicObjectType dynType, IDataReader dr)
        {
            // The lookup ignores case, so temp table columns such as FOrgID match properties whose
            // names differ only in case.
            Dictionary<string, ISimpleProperty> propByNameDict = new Dictionary<string, ISimpleProperty>(StringComparer.OrdinalIgnoreCase);
            //获取实体简单字段(Int,String,Long,Decimal,TimeStamp,DateTime,Boolean,Enume)对应的属性
            foreach (var dynProp in dynType.Properties)
            {
                if (dynProp is ISimpleProperty propI)
                {
                    propByNameDict.Add(dynProp.Name, propI);
                }
            }
            //将简单字段的字段名与属性值对应
            List<ISimpleProperty> jsonProps = new List<ISimpleProperty>();
            // The result follows the reader's column order, and columns with no simple property of
            // the same name are skipped, including item columns that dynType does not declare.
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (propByNameDict.TryGetValue(dr.GetName(i), out ISimpleProperty prop))
                {
                    jsonProps.Add(prop);
                }
            }
            return jsonProps;
        }




        /// <summary>
        /// 获取调整表合并汇总数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataTable GetSummaryReportData(Context ctx, AmbSummaryReportParam param)
        {
            #region 初始化参数
            // Unlike the other overload, this one builds the column map from param.RptItemIds and
            // param.ItemDataTypeIds.
            InitColumnAndItemMap(param);
            InitParams();
            #endregion

            #region 核心数据处理

            using (new SessionScope())
            {
                #region 创建临时表
                string tmpTable = CreateTempTableData(ctx, param);
                #endregion

                #region 执行sql获取结果集
                // The whole temp table is loaded into memory, and the first table of the returned
                // set is handed back.
                DataTable dt = DBUtils.ExecuteDataSet(ctx, $"SELECT * FROM {tmpTable}").Tables[0];
                #endregion

                return dt;
            }
            #endregion

        }

        /// <summary>
        /// 创建临时表并填充数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        string CreateTempTableData(Context ctx, AmbSummaryReportParam param)
        {
          

            // The steps depend on each other: the hierarchy insert yields maxProfitID, which is
            // the base for new dimension row ids, and maxLevel, where the roll-up starts.
            var tmpTable = CreateTempTableSchema(ctx, _colAndItemMap.Keys);


            InsertProfitCenters(ctx, tmpTable, param.AcctSystemId, param.OrgIds, out int maxLevel, out long maxProfitID);


            UpdateItemDatas(ctx, tmpTable, param, maxProfitID);


            if (param.IsShowDimension)
            {
                // maxLevel was read before the dimension rows went in at leaf level+1, so the
                // roll-up starts one level deeper to sum them into their leaves.
                maxLevel += 1;
            }
            UpdateParentProfitCenterItemData(ctx, tmpTable, maxLevel);

            return tmpTable;
        }

        /// <summary>
        /// 创建临时表结构
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="itemCols"></param>
        /// <returns></returns>
        string CreateTempTableSchema(Context ctx, IEnumerable<string> itemCols)
        {
            KDTempTable tmpTable = new KDTempTable();
            // FLevel 0 marks an organisation root row. FProfitDetailType is 1 for a leaf center, 0
            // for a parent or organisation row, and 2 for a dimension row added by
            // UpdateItemDatas.
            tmpTable.AddCol(new KDColumn("FOrgID", KSQLDataType.Int, false, new KDDefault(KSQLDataType.Int, "0")));
            tmpTable.AddCol(new KDColumn("FProfitID", KSQLDataType.Int, false, new KDDefault(KSQLDataType.Int, "0")));
            tmpTable.AddCol(new KDColumn("FParentProfitID", KSQLDataType.Int, false, new KDDefault(KSQLDataType.Int, "0")));
            tmpTable.AddCol(new KDColumn("FLevel", KSQLDataType.TinyInt, false, new KDDefault(KSQLDataType.TinyInt, "0")));
            tmpTable.AddCol(new KDColumn("FProfitDetailType", KSQLDataType.TinyInt, false, new KDDefault(KSQLDataType.TinyInt, "0")));
            tmpTable.AddCol(new KDColumn("FNumber", KSQLDataType.NVarChar, 80, 0, false, null));
            tmpTable.AddCol(new KDColumn("FName", KSQLDataType.NVarChar, 100, 0, false, null));
            tmpTable.AddCol(new KDColumn("FDimension", KSQLDataType.NVarChar, 500, 0, true, null));
          
            foreach (var col in itemCols)
            {
                // Item columns are non-null with default 0, so rows that get no data add zero to
                // the roll-up sums instead of null.
                tmpTable.AddCol(new KDColumn(col, KSQLDataType.Numeric, 23, 10, false, new KDDefault(KSQLDataType.Numeric, "0")));
            }
          
            string tmpTableStr = DBUtils.CreateDynamicSessionTempTable(ctx, tmpTable);

            return tmpTableStr;
        }


        void InsertProfitCenters(Context ctx, string tmpTable, long acctSystemId,List<long> orgIds,out int maxLevel,out long maxProfitID)
        {
            List<string> sqls = new List<string>();
            // The recursive CTE starts from top-level centers (parent 0) in the profit systems of
            // the given organisations under this account system, at level 1. Each child gets its
            // parent's level plus one and carries down the organisation id. The inner join on the
            // localized table keeps only centers that have a name in the user's locale.
            sqls.Add($@"/*dialect*/ WITH TMP(FPROFITCENTERID,FNUMBER,FPARENTPROFITCENTERID,FLEVEL,FORGID) AS 
    (
         SELECT T1.FPROFITCENTERID,T1.FNUMBER,T1.FPARENTPROFITCENTERID,1 AS FLEVEL,T2.FORGID FROM T_BD_PROFITCENTER T1 
         INNER JOIN T_BD_PROFITSYSTEM T2
         ON T1.FPROFITSYSTEMID=T2.FPROFITSYSTEMID
         WHERE T2.FACCTSYSTEMID={acctSystemId} AND T1.FPARENTPROFITCENTERID=0 AND T2.FORGID IN ({string.Join(",", orgIds)})
         UNION ALL
         SELECT T1.FPROFITCENTERID,T1.FNUMBER,T1.FPARENTPROFITCENTERID,TMP.FLEVEL+1,TMP.FORGID  FROM T_BD_PROFITCENTER T1 
         INNER JOIN TMP 
         ON T1.FPARENTPROFITCENTERID=TMP.FPROFITCENTERID
    )
    INSERT INTO {tmpTable}(FOrgID,FProfitID,FParentProfitID,FLevel,FProfitDetailType,FNumber,FName) 
    SELECT FOrgID,TMP.FPROFITCENTERID,FPARENTPROFITCENTERID,FLEVEL,1 as FProfitDetailType,FNumber,T3.FNAME FROM TMP
    INNER JOIN T_BD_PROFITCENTER_L T3
    ON TMP.FPROFITCENTERID=T3.FPROFITCENTERID AND T3.FLOCALEID={ctx.UserLocale.LCID}");


            //精确计算父核算项目
            sqls.Add($@"UPDATE {tmpTable} as T0 SET FProfitDetailType=0
WHERE EXISTS(SELECT 1 FROM {tmpTable} T1 WHERE T1.FParentProfitId=T0.FProfitId)");
            //由于调整表都是按核算项目而非组织进行填报的，因此如果是组织合并时，需插入根部合并组织内容，进行数据汇总，因此核算项目父ID都为空的情况下，修改为合并组织ID*-1
            sqls.Add($"UPDATE {tmpTable} SET FParentProfitID=FOrgID*(-1) WHERE FParentProfitID=0");


            // Organisation rows get FProfitID = -FOrgID, level 0 and parent 0. For example, org
            // 100 becomes row -100, and the earlier update gave its top-level centers parent -100.
            // That update runs before this insert, so it does not touch the root rows' own parent
            // 0.
            sqls.Add(
               $@"
INSERT INTO {tmpTable}(FOrgID,FProfitID,FParentProfitID,FLevel,FProfitDetailType,FNumber,FName)
SELECT T1.FORGID,T1.FORGID*(-1),0,0,0,T1.FNUMBER,T2.FNAME FROM T_ORG_ORGANIZATIONS T1
INNER JOIN T_ORG_ORGANIZATIONS_L T2
ON T1.FORGID=T2.FORGID AND T2.FLOCALEID={ctx.UserLocale.LCID}
WHERE T1.FORGID IN ({string.Join(",", orgIds)})");

        // The statements run in list order: the detail-type update needs the full hierarchy, and
        // the parent relink must come before the organisation rows exist.
        DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);

        maxLevel = 0;

        maxProfitID = 0;
           
                // maxLevel is the deepest center level, and maxProfitID is the largest id in the
                // table, from which dimension rows get fresh ids.
                using (var dr= DBUtils.ExecuteReader(ctx, $"SELECT MAX(FLEVEL) as FMaxLevel,MAX(FProfitID) as FMaxProfitID FROM {tmpTable}"))
                {
                    while (dr.Read())
                    {
                        maxLevel = dr.GetInt32(0);
                        maxProfitID = dr.GetInt64(1);
                    }
                }
            

        }

        /// <summary>
        /// 更新指标数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tmpTable"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        void UpdateItemDatas(Context ctx, string tmpTable, AmbSummaryReportParam param,long maxProfitId)
        {
            // With no items or data types the method returns early, and every item column stays at
            // its default of zero.
            if (param.RptItemIds == null ||
                param.RptItemIds.Count == 0 ||
                param.ItemDataTypeIds == null ||
                param.ItemDataTypeIds.Count == 0)
            {
                return;
            }

            #region 构造指标分列
            // model.KDS_RptItemData names the item-data table for the year returned by the common
            // service.
            var fileYear = ServiceFactory.GetKDSCommonService(ctx).GetItemDataFiledYear(ctx, param.Year);
            ItemDataFileTableModel model = new ItemDataFileTableModel(fileYear);
            #endregion

            #region 更新合并数据
            // The de-duplicated ids are bound as table parameters; the fragment from
            // GetSqlWithCardinality is joined as a table exposing FID.
            var itemIds = param.RptItemIds.Distinct().ToArray();
            var itemIdsParamSql = StringUtils.GetSqlWithCardinality(itemIds.Length, "@FITEMID");

            var itemTypeIds = param.ItemDataTypeIds.Distinct().ToArray();
            var itemTypeIdsParamSql = StringUtils.GetSqlWithCardinality(itemTypeIds.Length, "@FDATATYPEID");


            // Item data is aggregated per leaf center (FProfitDetailType=1) over the period range
            // StartPeriod..EndPeriod of the year, and also per FRPTDIMENSION in dimension mode.
            // The pivot fragment from InitParams supplies one summed column per item column.
            string inneSql =
                $@"
SELECT T0.FPROFITCENTERID,{(param.IsShowDimension ? "T0.FRPTDIMENSION," : "")}{_itemRowColConvertSql} FROM {model.KDS_RptItemData} T0 INNER JOIN {itemIdsParamSql} T1 
    ON T0.FRPTITEMID=T1.FID INNER JOIN {itemTypeIdsParamSql} T2
    ON T0.FITEMDATATYPEID=T2.FID INNER JOIN {tmpTable} T3
    ON T0.FPROFITCENTERID=T3.FProfitID
    WHERE T0.FACCTSYSTEMID=@FACCTSYSTEMID AND T0.FPOLICYID=@FPOLICYID AND T0.FCURRENCYID=@FCURRENCYID
    AND T0.FCURRUNITID=@FCURRUNITID
    AND T0.FRPTTYPE=@FRPTTYPE 
    AND T0.FCYCLEID=@FCYCLEID 
    AND T0.FYEAR=@FYEAR 
    AND T0.FPERIOD>=@FSTARTPERIOD 
    AND T0.FPERIOD<=@FENDPERIOD
    AND T0.FITEMFORMULATYPE=@FITEMFORMULATYPE
    AND T3.FProfitDetailType=1
    GROUP BY T0.FPROFITCENTERID {(param.IsShowDimension ? ",T0.FRPTDIMENSION" : "")} ";


            StringBuilder newUpdateSql = new StringBuilder();

            // Without dimensions, MERGE copies the pivoted amounts onto the matching leaf rows,
            // and centers with no data keep zero; with dimensions, new child rows are inserted
            // instead.
            if (param.IsShowDimension)
            {
                // Each leaf-and-dimension pair becomes a child row whose id is maxProfitId plus
                // its row number, with parent the leaf, level +1 and detail type 2; with
                // maxProfitId 500, three such rows get 501, 502 and 503. The leaf rows stay zero
                // until the roll-up sums their dimension rows into them.
                newUpdateSql.AppendFormat(@"
INSERT INTO {0}(FOrgID,FProfitID,FParentProfitID,FLevel,FProfitDetailType,FNumber,FName,FDimension,{1})
SELECT T0.FOrgID,{2}+(ROW_NUMBER() OVER(ORDER BY T0.FProfitID)),T0.FProfitID,T0.FLevel+1,2,T0.FNumber,T0.FName,T1.FRPTDIMENSION,{3} 
FROM {0} T0
INNER JOIN ({4}) T1
ON T0.FProfitID=T1.FPROFITCENTERID",
                    tmpTable,
                    string.Join(",", _updateItemFields),
                    maxProfitId,
                    string.Join(",", _updateItemFields.Select(p => "T1." + p)),
                    inneSql
                    );
            }
            else
            {
                //merge into比update在测试6万行数据时，大概有3ms的区别
                newUpdateSql.AppendFormat(@" 
MERGE INTO {0} T0 USING (
    {1}
) T1
ON (T0.FPROFITID=T1.FPROFITCENTERID)
WHEN MATCHED THEN 
    UPDATE SET {2}
",
    tmpTable,
    inneSql,
    string.Join(",", _updateItemFields.Select(p => $"{p}=T1.{p}")));
            }
           
            // The parameter names must match the placeholders in inneSql. FITEMFORMULATYPE is "1"
            // in dimension mode and "0" otherwise, matching the two query shapes.
            List<SqlParam> sqlparams = new List<SqlParam>
            {
                new SqlParam("@FITEMID", Kingdee.BOS.KDDbType.udt_inttable,itemIds),
                new SqlParam("@FDATATYPEID", Kingdee.BOS.KDDbType.udt_inttable,itemTypeIds),
                new SqlParam("@FACCTSYSTEMID", Kingdee.BOS.KDDbType.Int64,param.AcctSystemId),
                new SqlParam("@FPOLICYID", Kingdee.BOS.KDDbType.Int64, param.AcctPolicyId),
                new SqlParam("@FCURRENCYID", Kingdee.BOS.KDDbType.Int64, param.CurrencyId),
                new SqlParam("@FCURRUNITID", Kingdee.BOS.KDDbType.Int64, param.CurrencyUnitId),
                new SqlParam("@FRPTTYPE", Kingdee.BOS.KDDbType.Int32, 51),
                new SqlParam("@FCYCLEID", Kingdee.BOS.KDDbType.Int32,param.ReportCycle),
                new SqlParam("@FYEAR", Kingdee.BOS.KDDbType.Int32,param.Year),
                new SqlParam("@FSTARTPERIOD", Kingdee.BOS.KDDbType.Int32,param.StartPeriod),
                new SqlParam("@FENDPERIOD", Kingdee.BOS.KDDbType.Int32,param.EndPeriod),
                new SqlParam("@FITEMFORMULATYPE", Kingdee.BOS.KDDbType.String,param.IsShowDimension?"1":"0")
            };


            DBUtils.Execute(ctx, newUpdateSql.ToString(), sqlparams);

            #endregion
        }

        /// <summary>
        /// 更新核算项目父节点的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tmpTable"></param>
        void UpdateParentProfitCenterItemData(Context ctx, string tmpTable,int maxLevel)
        {
            List<string> sqls = new List<string>();
            // The loop runs from the deepest level up to 1, so each parent is summed only after
            // its own children have their totals. Level 1 then fills the organisation rows at
            // level 0.
            for (int i = maxLevel; i > 0; i--)
            {
                // Each level's rows are grouped by parent, and the sums overwrite the parent's
                // item columns rather than adding to them; children at level 3 holding 10 and 5
                // set their parent to 15. Organisation rows have parent 0, which matches no row,
                // so they receive values but never pass them on.
                sqls.Add($@"MERGE INTO {tmpTable} L USING 
                    (
                        SELECT FParentProfitID,{_itemSumSql}
                        FROM {tmpTable} T1
                        WHERE FLEVEL={i}
                        GROUP BY FParentProfitID
                    ) R
                    ON (L.FProfitID=R.FParentProfitID)
                    WHEN MATCHED THEn
                        UPDATE SET {string.Join(",", _updateItemFields.Select(p => $"{p}=R.{p}"))}
                    ");
            }

            // All level statements run in one batch inside a single transaction scope; Complete is
            // reached only after the batch returns.
            using (KDTransactionScope ts = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);
                ts.Complete();
            }

        }

        void UpdateDimensionNames()
        {
        }
    }
}
