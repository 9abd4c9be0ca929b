/*
 * Supports the automatic report creation service by flattening operation results into text,
 * copying sheet cell values, building SQL column lists, and attaching flex (auxiliary accounting)
 * items to dimension data. DealDimenFlexItems gathers the distinct company IDs from the dimension
 * sets and loads flex item records for each value source through GetFlexObj. AutoFillDimension4Org
 * or AutoFillDimension4Other then writes or extends one FlexRow text per company in a shared list.
 * Flex items in that text are joined by "&&" and their parts by ","; SplitAcctDimensions parses
 * each segment back into KDDynamicFlexItem objects for the matching dimension entries.
 * DeleteFlexNotExistInScheme separately drops dimension sets whose IDs are not saved in the wizard
 * data for the org and schemes.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.App.KDSService
{
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// Builds
        /// "IsSuccess=True|||Name=a###Message=b###MessageType=0###SuccessStatus=True$$$Name=..."
        /// with one "###"-joined block per operate result and "$$$" between blocks; MessageType is
        /// written as its integer value.
        /// </summary>
        private string ToSerialize(IOperationResult operResult)
        {
            StringBuilder sbResult = new StringBuilder();
            sbResult.Append(string.Format("IsSuccess={0}", operResult.IsSuccess));

            // The "|||" separator is written only when entries follow, so a result with no entries
            // serializes as just "IsSuccess=False" or "IsSuccess=True".
            if (operResult.OperateResult.Count > 0)
            {
                sbResult.Append("|||");
            }
            IEnumerable<string> operResults = from r in operResult.OperateResult
                                              select string.Format("Name={0}###Message={1}###MessageType={2}###SuccessStatus={3}", new object[]
                                              {
                                                  r.Name,
                                                  r.Message,
                                                  (int)r.MessageType,
                                                  r.SuccessStatus.ToString()
                                              });
            sbResult.Append(string.Join("$$$", operResults));
            return sbResult.ToString();
        }

        /// <summary>
        /// Copies values from the source sheet's model into the target sheet's model, one per Cell
        /// node found in the source model's XML, at the same row and column. Target cells without a
        /// matching Cell node keep their values.
        /// </summary>
        private void UpdateSheetModelAfterCalculate(EKDSheet ekdSheet, EKDSheet tagSheet)
        {
            KDDefaultSheetDataModel originalModel = ekdSheet.GetDefaultDataModel();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(originalModel.GetXml());
            XmlNodeList xmlNodeList = xmlDoc.SelectNodes("//Cell");

            KDDefaultSheetDataModel targetModel = tagSheet.GetDefaultDataModel();

            foreach (XmlNode xmlNode in xmlNodeList)
            {
                // Each Cell node must carry integer row and column attributes; a missing or
                // non-numeric attribute throws.
                int row = Convert.ToInt32(xmlNode.Attributes["row"].Value);
                int column = Convert.ToInt32(xmlNode.Attributes["column"].Value);
                // The value is read from the source model by its coordinates, not from the XML
                // text, so only the cell positions come from the XML.
                targetModel.SetValue(row, column, originalModel.GetValue(row, column));
            }
            // The changed model is set back on the target sheet so that the sheet holds the copied
            // values.
            tagSheet.SetDefaultDataModel(targetModel);
        }

        /// <summary>
        /// 计算产品指标的详细运行时间
        /// </summary>
        private DateTime GetSchemeDetailTime(AutoDetail detail)
        {
            // Encodes the detail's recalculation hour, minute and second as a time of day on
            // DateTime.MinValue. For example, 2 hours, 30 minutes and 0 seconds give time of day
            // 02:30:00, and 25 hours would roll over into the following day.
            DateTime time = DateTime.MinValue;
            DateTime result = time.AddHours((double)detail.ReCalculationHour);
            return result.AddMinutes((double)detail.ReCalulationMinute).AddSeconds((double)detail.ReCalulationSecond);
        }

        /// <summary>
        /// 获取要返回的sql查询字段串
        /// </summary>
        private string GetSqlField(Context ctx, string tableName, List<string> fieldNames)
        {
            // Returns an empty string when there are no field names. Otherwise it returns a
            // comma-led list that can be appended to an existing select list.
            if (fieldNames == null || fieldNames.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder sbSql = new StringBuilder(",");
            foreach (string item in fieldNames)
            {
                // FNUMBER and FNAME are skipped in any letter case. A name found in tableName is
                // prefixed with alias A, and any other name with alias B, so the query using this
                // text must alias its tables as A and B. Example: ["FNumber","FPhone","FX"], where
                // only FPhone exists in the table, gives ",A.FPHONE,B.FX".
                if (!item.EqualsIgnoreCase("FNUMBER") && !item.EqualsIgnoreCase("FNAME"))
                {
                    if (DBUtils.IsExistTableField(ctx, tableName, item))
                    {
                        sbSql.AppendFormat("{0}.{1},", "A", item.ToUpperInvariant());
                    }
                    else
                    {
                        sbSql.AppendFormat("{0}.{1},", "B", item.ToUpperInvariant());
                    }
                }
            }
            // Trimming removes the trailing comma. When every name was FNUMBER or FNAME, the lone
            // leading "," is trimmed too and the result is empty.
            return sbSql.ToString().TrimEnd(new char[]
            {
                ','
            });
        }

        private DynamicObjectCollection GetDimensionData(Context ctx)
        {
            // Reads every wizard dimension row with scope type 0 and scope 0, for all
            // organizations and schemes.
            string sql = "SELECT FSCOPETYPEID,FSCOPEID,FORGID,FSCHEMEID,FDATA FROM T_CR_WIZARDDIMEDATA WHERE FSCOPETYPEID=0 AND FSCOPEID=0 ";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam[0]);
        }

        private List<List<KDDynamicDimensionData>> DeleteFlexNotExistInScheme(Context ctx, long orgId, List<long> lstSchemeId, List<List<KDDynamicDimensionData>> DimensionDatas)
        {
            // With no dimension sets or no scheme IDs, the input is returned unchanged and no
            // query runs.
            if (DimensionDatas == null || DimensionDatas.Count == 0 || lstSchemeId == null || lstSchemeId.Count == 0)
            {
                return DimensionDatas;
            }
            // Scheme IDs are deduplicated and written into the SQL text as numeric literals,
            // together with orgId.
            string sql = string.Format("SELECT FDATA FROM T_CR_WIZARDDIMEDATA WHERE FORGID = {0} AND FSCHEMEID IN ({1})", orgId, string.Join<long>(",", (from p in lstSchemeId
                                                                                                                                                       select p).Distinct<long>().ToArray<long>()));
            List<long> lstDimensionIds = new List<long>();
            using (IDataReader dr = DBUtils.ExecuteReader(ctx, sql, new SqlParam[0]))
            {
                while (dr.Read())
                {
                    // Each FDATA value is XML whose root element is Data. Its text is a JSON array
                    // of arrays of dimension objects, and the distinct positive "Id" values are
                    // collected from them.
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(Convert.ToString(dr["FDATA"]));
                    XmlNode xmlNodeItem = xmlDoc.SelectSingleNode("./Data");
                    string valueText = xmlNodeItem.InnerText;
                    if (!valueText.IsNullOrEmptyOrWhiteSpace())
                    {
                        JSONArray jsonArray = StringUtils.ToJSONArray(valueText);
                        foreach (object[] item in jsonArray)
                        {
                            foreach (Dictionary<string, object> dimension in item)
                            {
                                object objDimensionId;
                                if (dimension.TryGetValue("Id", out objDimensionId))
                                {
                                    // IDs that convert to 0 or less are not collected.
                                    long dimensionId = ObjectUtils.Object2Int64(objDimensionId, 0L);
                                    if (dimensionId > 0L && !lstDimensionIds.Contains(dimensionId))
                                    {
                                        lstDimensionIds.Add(dimensionId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            int i;
            for (i = 0; i < DimensionDatas.Count; i++)
            {
                List<KDDynamicDimensionData> dimensionData = DimensionDatas[i];
                List<long> IDList = (from o in dimensionData
                                     select Convert.ToInt64(o.ID)).ToList<long>();
                // A set is removed when any of its IDs is absent from the collected list. With
                // collected IDs {10,20}, a set with IDs {10,30} is removed and a set with {10} is
                // kept. When no IDs were collected, nothing is removed.
                if (lstDimensionIds.Count > 0 && (from p in IDList
                                                  select p).Except(lstDimensionIds).Count<long>() > 0)
                {
                    // The list is changed in place and is the same list that is returned.
                    // Decrementing i makes the next pass read the element that shifted into the
                    // removed slot.
                    DimensionDatas.Remove(dimensionData);
                    i--;
                }
            }
            return DimensionDatas;
        }

        /// <summary>
        /// 辅助核算：组别,编码替换名称,{XIAOZU,02:12}|{XIAOZU,02:12}
        /// </summary>
        private List<KDDynamicFlexItem> SplitAcctDimensions(string acctDimensions)
        {
            // Parses "number,name,value1:value2" segments separated by '|'. Example:
            // "A,Group,01:05|B" gives item A with Name "Group", ValueNumber1 "01" and ValueNumber2
            // "05", plus item B with only its number. Blank segments are skipped, and parts after
            // the third comma or second colon are ignored.
            List<KDDynamicFlexItem> FlexItems = new List<KDDynamicFlexItem>();
            if (!string.IsNullOrWhiteSpace(acctDimensions))
            {
                string[] items = acctDimensions.Split('|');
                for (int j = 0; j < items.Length; j++)
                {
                    string dimension = items[j];
                    if (!string.IsNullOrWhiteSpace(dimension))
                    {
                        string[] flexInfo = dimension.Split(',');
                        KDDynamicFlexItem flexItem = new KDDynamicFlexItem(flexInfo[0]);
                        if (flexInfo.Length >= 2)
                        {
                            flexItem.Name = flexInfo[1];
                        }
                        if (flexInfo.Length >= 3)
                        {
                            // Text such as "C01;C02" contains no ':', so all of it lands in
                            // ValueNumber1.
                            string[] Numbers = flexInfo[2].Split(':');
                            flexItem.ValueNumber1 = Numbers[0];
                            if (Numbers.Length >= 2)
                            {
                                flexItem.ValueNumber2 = Numbers[1];
                            }
                        }
                        FlexItems.Add(flexItem);
                    }
                }
            }
            return FlexItems;
        }

        /// <summary>
        /// autoFlexItem names one value source or several separated by commas. They are processed
        /// in order against the same listFlexRow, so a company's text gains one "&amp;&amp;"
        /// segment for each value source that produced a match for it.
        /// </summary>
        private void DealDimenFlexItems(Context ctx, List<List<KDDynamicDimensionData>> resData, string autoFlexItem, long forgId, string accountNumber, bool isContainChildOrg)
        {
            List<string> allCompanyIds = (from p in resData
                                          from h in p
                                          select h.ID).Distinct<string>().ToList<string>();
            List<FlexRow> listFlexRow = new List<FlexRow>();
            // Both branches do the same work for each value source. An empty autoFlexItem loads
            // nothing, which leaves listFlexRow empty so that no dimension entry is changed.
            if (autoFlexItem.Contains(","))
            {
                List<string> autoFlex = autoFlexItem.Split(new char[]
                {
                    ','
                }).ToList<string>();
                foreach (string item in autoFlex)
                {
                    DynamicObject[] flexObj = GetFlexObj(ctx, item);
                    // The organization value source maps companies directly to organization
                    // numbers. Any other value source goes through base data records that carry a
                    // corresponding organization.
                    if (item == "ORG_Organizations")
                    {
                        AutoFillDimension4Org(ctx, flexObj, allCompanyIds, listFlexRow);
                    }
                    else
                    {
                        AutoFillDimension4Other(ctx, flexObj, item, allCompanyIds, forgId, listFlexRow, accountNumber, isContainChildOrg);
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(autoFlexItem))
                {
                    DynamicObject[] flexObjSingle = GetFlexObj(ctx, autoFlexItem);
                    if (autoFlexItem == "ORG_Organizations")
                    {
                        AutoFillDimension4Org(ctx, flexObjSingle, allCompanyIds, listFlexRow);
                    }
                    else
                    {
                        AutoFillDimension4Other(ctx, flexObjSingle, autoFlexItem, allCompanyIds, forgId, listFlexRow, accountNumber, isContainChildOrg);
                    }
                }
            }
            // Each dimension entry whose ID matches a row's CompanyId has its FlexItemsGroup
            // replaced. Entries without a matching row keep their current groups.
            if (listFlexRow.Count > 0 && resData.Count > 0)
            {
                foreach (List<KDDynamicDimensionData> dimensionSet in resData)
                {
                    foreach (KDDynamicDimensionData data in dimensionSet)
                    {
                        FlexRow row = listFlexRow.FirstOrDefault((FlexRow q) => q.CompanyId == Convert.ToInt64(data.ID));
                        if (row != null && !row.Dimensions.IsNullOrEmptyOrWhiteSpace())
                        {
                            List<List<KDDynamicFlexItem>> flexItemsGroup = new List<List<KDDynamicFlexItem>>();
                            // Each "&&" segment becomes its own item list. For example,
                            // "D1,Dept,01&&D2,Org,100" yields two groups with one item each.
                            if (row.Dimensions.Contains("&&"))
                            {
                                List<string> lines = row.Dimensions.Split(new string[]
                                {
                                    "&&"
                                }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                                if (lines.Count > 0)
                                {
                                    foreach (string line in lines)
                                    {
                                        flexItemsGroup.Add(SplitAcctDimensions(line));
                                    }
                                }
                            }
                            else
                            {
                                flexItemsGroup.Add(SplitAcctDimensions(row.Dimensions));
                            }
                            // A Dimensions text made only of "&&" yields no groups, and the entry
                            // then keeps its previous FlexItemsGroup.
                            if (flexItemsGroup.Count > 0)
                            {
                                data.FlexItemsGroup = flexItemsGroup;
                            }
                        }
                    }
                }
            }
        }

        private DynamicObject[] GetFlexObj(Context ctx, string valueSource)
        {
            IViewService viewService = ServiceFactory.GetViewService(ctx);
            // Loads cached flex item property records whose FValueSource equals the given value,
            // with single quotes doubled for the filter literal. Callers read element 0, so a
            // matching record has to exist.
            DynamicObject[] flexObj = viewService.LoadFromCache(ctx, "BD_FLEXITEMPROPERTY", SelectorItemInfo.CreateItems(new string[]
            {
                "FNumber",
                "FName",
                "FValueSource"
            }), OQLFilter.CreateHeadEntityFilter("FValueSource='" + (valueSource ?? string.Empty).Replace("'", "''") + "'"));
            return flexObj;
        }
        private void AutoFillDimension4Org(Context ctx, DynamicObject[] flexObj, List<string> companyIdLst, List<FlexRow> rows)
        {
            // Company IDs arrive as strings and are converted and deduplicated before they are
            // passed as an integer table parameter.
            long[] companyIds = (from p in companyIdLst
                                 select Convert.ToInt64(p)).Distinct<long>().ToArray<long>();
            // Builds the table-source text for the @FID integer table parameter, which the query
            // joins as TEMPA.
            string fidField = StringUtils.GetSqlWithCardinality(companyIds.Length, "@FID", 1, true);

            string sql = string.Format("select FId,FNumber from T_ORG_ORGANIZATIONS O\r\n                    inner join {0} TEMPA ON O.FORGID=TEMPA.FID", fidField);

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FID", KDDbType.udt_inttable, companyIds));

            DynamicObjectCollection dyc = DBUtils.ExecuteDynamicObject(ctx, sql,
                null, null, CommandType.Text, pars.ToArray());

            // When none of the companies is found in the organization table, no rows are added.
            if (dyc.Count == 0)
            {
                return;
            }
            long[] array = companyIds;
            for (int i = 0; i < array.Length; i++)
            {
                long companyId = array[i];
                DynamicObject orgObj = (from p in dyc
                                        where Convert.ToInt64(p["FId"]) == companyId
                                        select p).FirstOrDefault<DynamicObject>();
                if (orgObj != null)
                {
                    // A company without a row gets a new "Number,Name,OrgNumber" row. An existing
                    // row is extended with "&&" only when its Dimensions is non-empty; an existing
                    // row with blank Dimensions is left unchanged.
                    FlexRow row = rows.FirstOrDefault((FlexRow q) => q.CompanyId == companyId);
                    string flexNo = orgObj["FNumber"].ToString();
                    if (row != null)
                    {
                        if (!row.Dimensions.IsNullOrEmptyOrWhiteSpace())
                        {
                            // Only the first flex item record supplies the number and name.
                            row.Dimensions = row.Dimensions + "&&" + string.Format("{0},{1},{2}", flexObj[0]["Number"].ToString(), flexObj[0]["Name"].ToString(), flexNo);
                        }
                    }
                    else
                    {
                        row = new FlexRow();
                        row.CompanyId = companyId;
                        row.Dimensions = string.Format("{0},{1},{2}", flexObj[0]["Number"].ToString(), flexObj[0]["Name"].ToString(), flexNo);
                        rows.Add(row);
                    }
                }
            }
        }

        private void AutoFillDimension4Other(Context ctx, DynamicObject[] flexObj, string valueSource, List<string> companyIdLst, long forgId, List<FlexRow> rows, string accountNumber, bool isContainOrg)
        {
            long[] companyIds = (from p in companyIdLst
                                 select Convert.ToInt64(p)).Distinct<long>().ToArray<long>();
            // Does nothing when the flex item has no value source form, or when that form has no
            // FCorrespondOrgId field.
            DynamicObject valueSourceObj = flexObj[0]["ValueSource"] as DynamicObject;
            if (valueSourceObj != null)
            {
                string formNumber = valueSourceObj["Number"].ToString();
                FormMetadata formMetadata = GetFormMetadata(ctx, formNumber);
                List<Field> fieldList = formMetadata.BusinessInfo.GetFieldList();
                if (fieldList.Any((Field f) => f.FieldName.Equals("FCorrespondOrgId", StringComparison.OrdinalIgnoreCase)))
                {
                    int type = ServiceHelper.GetService<IOrganizationService>().GetBaseDataType(ctx, formNumber);
                    string filter = "FCorrespondOrgId >0 ";
                    // Base data is limited to the given use organization for data type 2, and for
                    // type 3 only when forgId is positive; other types load records of every use
                    // organization.
                    if (type == 2 || (type == 3 && forgId > 0L))
                    {
                        filter += string.Format(" AND FUseOrgId={0} ", forgId);
                    }
                    IViewService viewService = ServiceFactory.GetViewService(ctx);
                    DynamicObject[] lstBaseObj = viewService.Load(ctx, formNumber, SelectorItemInfo.CreateItems(new string[]
                    {
                        "FNumber",
                        "FCorrespondOrgId"
                    }), OQLFilter.CreateHeadEntityFilter(filter));
                    // When no base data record has a corresponding organization, the method
                    // returns and rows stay unchanged.
                    if (lstBaseObj.Length == 0)
                    {
                        return;
                    }
                    long[] array = companyIds;
                    for (int i = 0; i < array.Length; i++)
                    {
                        long companyId = array[i];
                        // The first record whose corresponding organization equals the company
                        // supplies the company's flex number.
                        DynamicObject obj = lstBaseObj.FirstOrDefault((DynamicObject p) => Convert.ToInt64((p["CorrespondOrgId"] as DynamicObject)["ID"]) == companyId);
                        if (obj != null)
                        {
                            string flexNo = obj["Number"].ToString();
                            List<long> lstSubOrg = KDSCalSvcCommonFunction.GetSubOrgIds(ctx, accountNumber, companyId);
                            List<string> lstFlexNo = new List<string>();
                            // Sub-organization numbers are gathered only when isContainOrg is set
                            // and sub-organizations exist; otherwise lstFlexNo stays empty and the
                            // plain format is used. Example: company 100 numbered "C01", with
                            // sub-organizations numbered "C02" and "C03", gives
                            // "Number,Name,C01;C02;C03".
                            if (lstSubOrg.Count > 0)
                            {
                                if (isContainOrg)
                                {
                                    lstFlexNo = (from p in lstBaseObj.Where((DynamicObject p) => lstSubOrg.Contains(Convert.ToInt64((p["CorrespondOrgId"] as DynamicObject)["ID"])))
                                                 select Convert.ToString(p["Number"])).Distinct<string>().ToList<string>();
                                    if (lstFlexNo.Count > 0 && lstFlexNo.Contains(flexNo))
                                    {
                                        // The company's own number is removed so it is not
                                        // repeated after the semicolon; Distinct already left at
                                        // most one copy.
                                        lstFlexNo.Remove(flexNo);
                                    }
                                }
                            }
                            FlexRow row = rows.FirstOrDefault((FlexRow q) => q.CompanyId == companyId);
                            // Same rule as for organizations: a new row is created, or a non-empty
                            // existing row is extended with "&&", and a blank existing row is left
                            // unchanged.
                            if (row != null)
                            {
                                if (!row.Dimensions.IsNullOrEmptyOrWhiteSpace())
                                {
                                    if (lstFlexNo.Count > 0)
                                    {
                                        row.Dimensions = row.Dimensions + "&&" + string.Format("{0},{1},{2};{3}", new object[]
                                        {
                                            flexObj[0]["Number"].ToString(),
                                            flexObj[0]["Name"].ToString(),
                                            flexNo,
                                            string.Join(";", lstFlexNo)
                                        });
                                    }
                                    else
                                    {
                                        row.Dimensions = row.Dimensions + "&&" + string.Format("{0},{1},{2}", new object[]
                                        {
                                            flexObj[0]["Number"].ToString(),
                                            flexObj[0]["Name"].ToString(),
                                            flexNo
                                        });
                                    }
                                }
                            }
                            else
                            {
                                row = new FlexRow();
                                row.CompanyId = companyId;
                                if (lstFlexNo.Count > 0)
                                {
                                    row.Dimensions = string.Format("{0},{1},{2};{3}", new object[]
                                    {
                                        flexObj[0]["Number"].ToString(),
                                        flexObj[0]["Name"].ToString(),
                                        flexNo,
                                        string.Join(";", lstFlexNo)
                                    });
                                }
                                else
                                {
                                    row.Dimensions = string.Format("{0},{1},{2}", flexObj[0]["Number"].ToString(), flexObj[0]["Name"].ToString(), flexNo);
                                }
                                rows.Add(row);
                            }
                        }
                    }
                }
            }
        }

        public string GetAcctBookNumberByUser(Context ctx)
        {
            // Looks up the number of an account book with FBOOKTYPE 1, document status 'C' and
            // forbid status 'A' whose accounting organization is the context's current
            // organization, passed as a parameter.
            SqlParam[] sqlParams = new SqlParam[]
            {
                new SqlParam("@ORGID", KDDbType.Int64, ctx.CurrentOrganizationInfo.ID)
            };
            return DBUtils.ExecuteScalar<string>(ctx, "SELECT FNUMBER FROM T_BD_ACCOUNTBOOK WHERE FBOOKTYPE = 1 AND FACCOUNTORGID = @ORGID AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' ", "", sqlParams);
        }

        private FormMetadata GetFormMetadata(Context ctx, string formid)
        {
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            // The loaded metadata is cast to FormMetadata, so formid must name a form whose
            // metadata has that type.
            FormMetadata meta = (FormMetadata)metaService.Load(ctx, formid, true);
            return meta;
        }
        public IOperationResult CreateReport(Context ctx, KDSContext kdsContext, AutoCreateReportParameter schemeParam, bool isManul)
        {
            // Wraps the single parameter in a one-item list and delegates to the overload that
            // takes a list.
            return CreateReport(ctx, kdsContext, new List<AutoCreateReportParameter>
            {
                schemeParam
            }, isManul);
        }

    }
}
