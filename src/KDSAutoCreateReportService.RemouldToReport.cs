/*
 * Builds an automatically generated report from a sample report, and sets or clears the lock flag
 * of automatic-creation schemes in the database. RemouldToReport starts from a copy of the sample.
 * It rebuilds the spreadsheet blob through GetDealBlob when flex refresh is requested and through
 * GetAMBBlob for AMB samples, then resets ids, status, period and currency fields on the report
 * and on every sheet. GetDealBlob loads the sample into a FarPoint spread and makes two passes
 * over each sheet's dynamic range schemes. The first pass forms the Cartesian product of each
 * scheme's dimension data and drops combinations already present; the second inserts rows or
 * columns, fills items and summaries, and locks the final area. Rows inserted for one scheme shift
 * the row indexes of the schemes after it, and the updated positions are written back to the sheet
 * tag before the spread is serialized to XML bytes.
 */
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSCaculateService;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Const;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 自动生成报表服务
    /// </summary>
    public partial class KDSAutoCreateReportService : IKDSAutoCreateReportService, IComputeTaskExecutor
    {
        /// <summary>
        /// 读取自动生成方案数据
        /// </summary>
        private Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection GetSchemeInfo(Kingdee.BOS.Context ctx, IList<long> lstSchemeIds)
        {
            // Duplicate ids are removed first so the id table holds each scheme once. The ids go
            // in as a single integer-table parameter, so the query text does not grow with the
            // number of schemes.
            long[] ids = lstSchemeIds.Distinct().ToArray();
            string idStr = Kingdee.BOS.Util.StringUtils.GetSqlWithCardinality(ids.Length, "@FID", 1, true);

            // Because of the inner join, an id with no matching scheme row is simply absent from
            // the result rather than raising an error. The result includes the lock flag and the
            // last execution time.
            string sql = "SELECT T0.FID,T0.FNUMBER,T0.FDOCUMENTSTATUS,T0.FFORBIDSTATUS,T0.FENABLESTATUS,T0.FISAUTOLOCKED,T0.FLASTEXECUTETIME FROM T_KDS_AUTOCREATESCHEME T0 INNER JOIN " + idStr + " x on x.FID = T0.FID ";

            Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection lst = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, new SqlParam("@FID", Kingdee.BOS.KDDbType.udt_inttable, ids));
            return lst;
        }


        /// <summary>
        /// 锁定方案
        /// </summary>
        private void LockScheme(Kingdee.BOS.Context ctx, IList<long> lstSchemeIds)
        {
            // A null or empty list returns without touching the database. An empty list would
            // otherwise produce "IN ()" with nothing inside.
            if ((lstSchemeIds == null) || (lstSchemeIds.Count == 0))
            {
                return;
            }

            // The timestamp comes from the time service for this context, not from the local
            // clock.
            ITimeService iTimeService = ServiceFactory.GetTimeService(ctx);
            DateTime now = iTimeService.GetSystemDateTime(ctx);
            // The ids are joined straight into the IN list, so [5, 9] gives "FID IN (5,9)". One
            // statement sets the lock flag to '1' and stamps the execution time for all of them.
            string sql = string.Format("UPDATE T_KDS_AUTOCREATESCHEME SET FISAUTOLOCKED='1',FLASTEXECUTETIME= @FLASTEXECUTETIME WHERE FID IN ({0})", string.Join(",", lstSchemeIds));

            DBUtils.Execute(ctx, sql, new SqlParam("@FLASTEXECUTETIME", Kingdee.BOS.KDDbType.DateTime, now));

        }

        /// <summary>
        /// 解锁方案
        /// </summary>
        private void UnlockScheme(Kingdee.BOS.Context ctx, IList<long> lstSchemeIds)
        {
            if ((lstSchemeIds == null) || (lstSchemeIds.Count == 0))
            {
                return;
            }

            // Only the lock flag is cleared. FLASTEXECUTETIME keeps the value written by
            // LockScheme.
            string sql = string.Format("UPDATE T_KDS_AUTOCREATESCHEME SET FISAUTOLOCKED='0' WHERE FID IN ({0})", string.Join(",", lstSchemeIds));

            DBUtils.Execute(ctx, sql);

        }

        /// <summary>
        /// 获取报表
        /// </summary>
        private EKDReport RemouldToReport(AutoDetail detail)
        {
            // The report starts from CreateCopy of the sample entity. Every field assigned below
            // overwrites the value that came from the sample.
            EKDReport report = ObjectUtils.CreateCopy(detail.SampleEntity) as EKDReport; //从模板创建的
            // The two blob passes run in this order on the same report object, so when both flags
            // are set the AMB pass runs after the flex pass has replaced the blob.
            if (detail.IsRefreshFlex)
            {
                report.Blob = GetDealBlob(detail.Context, detail, report);
            }
            if (detail.IsAMBSample)
            {
                report.Blob = GetAMBBlob(detail, report);
            }
            // This branch expects the copy to be a CREKDReport, because both assignments
            // dereference the result of the "as" cast.
            if (detail.KDSContext.IsFromCR && detail.IsUseSampleSource)
            {
                (report as CREKDReport).FScopeTypeId = detail.ScopeTypeId;
                (report as CREKDReport).FScopeId = detail.ScopeId;
            }

            // The new report points back to its sample through FSampleID. It is marked as a
            // non-sample, and its id is cleared so it carries no report id from the sample.
            report.FSampleID = detail.SampleId;
            report.FProfitCenterId = detail.ProfitCenterId;
            report.FIsSample = false;
            report.FRptID = Guid.Empty;
            //查询模板的类型为管理报表，而非通用的EKR，后面需要再转为EKR
            report.FRptType = GetRptTypeBySample(detail.SampleEntity.FRptType);
            // FDay and FCreateDate both take ReportCreateDate.
            report.FDay = detail.ReportCreateDate;
            report.FYear = detail.Year;
            report.FPeriod = detail.Period;
            report.FCurrencyID = detail.CurrencyId;
            report.FCurrUnitID = detail.CurrencyUnitId;
            report.FCreatorId = detail.ReportCreatorId;
            report.FCreateDate = detail.ReportCreateDate;
            // Document and forbid status are reset to status A, and the modifier and auditor
            // fields are zeroed, so the generated report starts without audit information.
            report.FDocumentStatus = KDSCommConst.LetterStatus_A;
            report.FForbidStatus = KDSCommConst.LetterStatus_A;
            report.FModifierId = 0;
            report.FIsAutoCreate = true;
            report.FCreateStyle = KDSEnums.KDSCreateStyle.AutoTask;
            report.FSourceId = "";
            report.FAcctPolicyId = detail.AcctPolicyId;
            report.FAcctSystemId = detail.AcctSysId;
            report.FOrgId = detail.AcctOrgId;
            report.FAuditorId = 0;
            report.FAuditDate = DateTime.MinValue;

            // Each sheet takes the report's period, currency and unit values. FSampleSheetID must
            // be copied from FSheetID before FSheetID is cleared; otherwise the link to the sample
            // sheet would be lost.
            foreach (EKDSheet sheet in report.Sheets)
            {
                sheet.FCurrUnit = report.FCurrUnitID;
                sheet.FCurrencyID = report.FCurrencyID;
                sheet.FDay = report.FDay;
                sheet.FPeriod = report.FPeriod;
                sheet.FRptID = Guid.Empty;
                sheet.FSampleID = detail.SampleId;
                sheet.FSampleSheetID = sheet.FSheetID;
                sheet.FSheetID = Guid.Empty;
                sheet.FYear = report.FYear;
            }
            return report;
        }

        /// <summary>
        /// 获取工作表公式默认参数集合
        /// </summary>
        private Dictionary<Guid, FormulaDefaultParams> GetSheetDefaultParam(EKDReport reportSample)
        {
            // The dictionary is keyed by the sample sheet id of the report sheet at the same index
            // as the spread sheet. This relies on reportSample.Sheets and the spread's sheets
            // sharing one order.
            Dictionary<Guid, FormulaDefaultParams> dic = new Dictionary<Guid, FormulaDefaultParams>();
            using (FarPoint.Win.Spread.FpSpread reportCtl = reportSample.TurnToSpread())
            {
                for (int i = 0; i < reportCtl.Sheets.Count; i++)
                {
                    FarPoint.Win.Spread.SheetView sheetView = reportCtl.Sheets[i];
                    // The trailing sheet named "LastEmptySheet" is skipped, so its index never
                    // reaches reportSample.Sheets.
                    if (!StringUtils.EqualsIgnoreCase(sheetView.SheetName, "LastEmptySheet"))
                    {//报表填充时需要去除最末工作表后方的灰色列区域
                        Dictionary<string, object> tag = sheetView.Tag as Dictionary<string, object>;
                        // A sheet contributes an entry only when its tag is a dictionary that
                        // holds "SheetFormulaDefaultParams". The stored value is null when that
                        // entry is not a FormulaDefaultParams, and a repeated key keeps the last
                        // sheet's value.
                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(tag) && tag.ContainsKey("SheetFormulaDefaultParams"))
                        {
                            dic[reportSample.Sheets[i].FSampleSheetID] = tag["SheetFormulaDefaultParams"] as FormulaDefaultParams;
                        }
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// 处理Blob
        /// </summary>
        private byte[] GetDealBlob(Context ctx, AutoDetail detail, EKDReport reportSample)
        {
            // The spread is built from the sample and disposed when the method ends. The returned
            // XML bytes are the method's only output.
            using (FarPoint.Win.Spread.FpSpread reportCtl = reportSample.TurnToSpread())
            {
                // bookNumber stays empty for every report type except AcctRpt. It is used only
                // when DealDimenFlexItems runs further down.
                string bookNumber = string.Empty;
                //当关联模板有账簿编码时，取关联的账簿，没有账簿编码的，取KDS参数配置的账簿，如果KDS参数配置的账簿编码也没有的，则取系统账簿服务获取默认账簿。
                if (reportSample.FRptType == KDSEnums.enuReportType.AcctRpt)
                {
                    ReportProperty rptProperty = reportSample.GetReportProperty();
                    if (rptProperty != null)
                    {
                        bookNumber = ObjectUtils.IsNullOrEmptyOrWhiteSpace(rptProperty.AcctParameter.AcctBookNumber)
                            ? KDSCalSvcCommonFunction.GetDefaultAcctBookNumber(ctx, rptProperty.AcctSystemId, rptProperty.OrgId)
                            : rptProperty.AcctParameter.AcctBookNumber;
                        // The user-based lookup runs only when the earlier result equals
                        // string.Empty.
                        if (bookNumber == string.Empty)
                        {
                            bookNumber = GetAcctBookNumberByUser(ctx);
                        }
                    }
                }

                // InitKDSStyle works on the spread control, and the report's stored style is then
                // emptied as the existing comment notes.
                reportSample.InitKDSStyle(reportCtl);
                reportSample.FRptStyle = new byte[0]; //重新初始化后置空样式
                //把blob转化为一个这样的字典，这是单次请求中的一个缓存。
                //reportSamples内部没有缓存
                Dictionary<int, KDDynamicRangeSchemeGroup> schemeInfoByIndex = new RptInfoServiceFunc().GetDynamicReportSchemes(reportSample);
                //交叉取数维度和其范围方案的Guid的对应字典
                var schemeIdAndDimDatas = GetDynamicReportDimensionDatas(ctx, reportSample, schemeInfoByIndex);
                // 响应范围方案生成报表
                for (int i = 0; i < reportCtl.Sheets.Count; i++)
                {
                    SheetView sheet = reportCtl.Sheets[i];
                    if (!schemeInfoByIndex.TryGetValue(i, out KDDynamicRangeSchemeGroup schemeGroup)) { continue; }

                    //获取交叉资料范围方案对应的维度资料组合
                    Dictionary<Guid, List<List<KDDynamicDimensionData>>> schemeIdAndDimDataCombs = new Dictionary<Guid, List<List<KDDynamicDimensionData>>>();
                    foreach (KDDynamicRangeScheme scheme in schemeGroup)
                    {
                        List<List<KDDynamicDimensionData>> dimDatas = new List<List<KDDynamicDimensionData>>();

                        // On a miss, TryGetValue sets dimDatas to null, which is why the following
                        // null check is needed.
                        schemeIdAndDimDatas.TryGetValue(scheme.RangeSchemeID, out dimDatas);
                        if (dimDatas == null || dimDatas.Count == 0) { continue; }

                        // Two dimensions with 3 and 4 values give 12 combinations, and each
                        // combination is a list of 2 dimension data items.
                        List<List<KDDynamicDimensionData>> dimDataComp = CartesianProduct<KDDynamicDimensionData>(dimDatas);
                        if (dimDataComp.Count == 0) { continue; }

                        // More than 100000 combinations throws a business exception. The exception
                        // leaves GetDealBlob and ends generation for the whole report, not just
                        // for this scheme.
                        if (dimDataComp.Count > 100000)//资料组合超过10w，会卡死
                        {
                            throw new KDBusinessException("", ResManager.LoadKDString("交叉填充维度组合数已超过系统设置的【10万】上限，自动生成失败。", "002408000016393", SubSystemType.FORM));
                        }
                        // Lock state and background are reset over the scheme's current rectangle
                        // so it can be rewritten. The second pass locks and greys the final
                        // rectangle again.
                        for (int rowIndex = scheme.StartRowIndex; rowIndex <= scheme.EndRowIndex; rowIndex++)
                        {
                            for (int columnIndex = scheme.StartColumnIndex; columnIndex <= scheme.EndColumnIndex; columnIndex++)
                            {
                                sheet.Cells[rowIndex, columnIndex].ResetLocked();
                                sheet.Cells[rowIndex, columnIndex].ResetBackColor();
                            }
                        }

                        // Horizontally, items are rows below the title rows. The summary defaults
                        // to the last scheme row; a header summary takes the first item row and
                        // pushes items down by one. With StartRowIndex 2, TitleCount 1 and
                        // EndRowIndex 6, items start at row 3 with the summary at row 6; with a
                        // header summary, the summary is row 3 and items start at row 4.
                        if (scheme.DataItemDirection == (int)KDSEnums.DataItemDirection.Horizontal)
                        {
                            bool summaryInHeader = scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Header;
                            int itemInsertPos = scheme.StartRowIndex + scheme.TitleCount;
                            int summaryInsertPos = scheme.EndRowIndex;
                            if (summaryInHeader)
                            {
                                summaryInsertPos = itemInsertPos;
                                itemInsertPos++;
                            }

                            if (detail.AdditionalRefresh)
                            {
                                if (scheme.ExistsSummary)
                                {
                                    // On an additional refresh the old summary row is cleared
                                    // across the scheme's columns, formatting included, because
                                    // dataOnly is false.
                                    sheet.ClearRange(summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                }
                            }

                            // The returned list replaces dimDataComp. It is checked right below,
                            // and only the remaining combinations are filled in the second pass.
                            dimDataComp = DeleteExistFlexHorizontal(sheet, itemInsertPos, scheme.EndRowIndex, scheme.StartColumnIndex, dimDataComp, detail.AdditionalRefresh);


                            //添加完后，如果为空就清空合计和项目公式
                            if (dimDataComp.Count == 0)
                            {
                                if (scheme.ExistsSummary)
                                {
                                    int sampleItemStartPos = scheme.StartRowIndex + scheme.TitleCount;
                                    // For a footer summary, items run from the first item row to
                                    // the row above the summary. For a header summary they run
                                    // from the row after the summary to EndRowIndex.
                                    int sampleItemEndPos = summaryInsertPos - 1;
                                    if (summaryInHeader)
                                    {
                                        sampleItemStartPos++;
                                        sampleItemEndPos = scheme.EndRowIndex;
                                    }
                                    sheet.CopyRange(sampleItemStartPos, scheme.StartColumnIndex, summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                    sheet.ClearRange(summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, true);

                                    FillSummaryHorizontal(sheet, summaryInsertPos, sampleItemStartPos, sampleItemEndPos, scheme);
                                }
                            }
                            else
                            {
                                // Add throws if two schemes in one group share a RangeSchemeID, so
                                // those ids must be unique within a sheet.
                                schemeIdAndDimDataCombs.Add(scheme.RangeSchemeID, dimDataComp);
                            }

                        }
                        else
                        {
                            // Vertically, the scheme's first column is kept as a heading column
                            // and items start one column to its right. TitleCount is not used
                            // here, and a header summary takes the first item column.
                            bool summaryInHeader = scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Header;
                            int itemInsertPos = scheme.StartColumnIndex + 1;
                            int summaryInsertPos = scheme.EndColumnIndex;
                            if (summaryInHeader)
                            {
                                summaryInsertPos = itemInsertPos;
                                itemInsertPos++;
                            }

                            if (detail.AdditionalRefresh)
                            {
                                if (scheme.ExistsSummary)
                                {
                                    sheet.ClearRange(scheme.StartRowIndex, summaryInsertPos, scheme.EndRowIndex - scheme.StartRowIndex + 1, 1, false);
                                }
                            }
                            dimDataComp = DeleteExistFlexVertical(sheet, itemInsertPos, scheme.EndColumnIndex, scheme.StartRowIndex, dimDataComp, detail.AdditionalRefresh);

                            if (dimDataComp.Count == 0)
                            {
                                //添加完后，如果为空就清空合计和项目公式
                                if (scheme.ExistsSummary)
                                {
                                    int sampleItemStartPos = scheme.StartColumnIndex + 1;
                                    int sampleItemEndPos = summaryInsertPos - 1;
                                    if (summaryInHeader)
                                    {
                                        sampleItemStartPos++;
                                        sampleItemEndPos = scheme.EndColumnIndex;
                                    }
                                    // Unlike the horizontal branch, the summary column is not
                                    // copied or cleared here before FillSummaryVertical runs.
                                    FillSummaryVertical(sheet, summaryInsertPos, sampleItemStartPos, sampleItemEndPos, scheme);
                                }
                            }
                            else
                            {
                                schemeIdAndDimDataCombs.Add(scheme.RangeSchemeID, dimDataComp);
                            }

                        }
                    }

                    // dif accumulates the rows inserted for earlier schemes on this sheet and is
                    // added to each later scheme's row indexes. Column inserts do not change it,
                    // and column indexes are never shifted.
                    int dif = 0;
                    //遍历范围方案，Sheet中已经按范围方案排序放好了
                    foreach (KDDynamicRangeScheme scheme in schemeGroup)
                    {
                        schemeIdAndDimDataCombs.TryGetValue(scheme.RangeSchemeID, out List<List<KDDynamicDimensionData>> dimCols);
                        // A null value here means the first pass found no data for the scheme or
                        // found nothing left to add.
                        if (dimCols == null) { continue; }

                        DynamicObject dynObj = null;
                        string autoFlexItem = string.Empty;

                        // 更新非交叉填充维度项
                        if (reportSample.FRptType == KDSEnums.enuReportType.AcctRpt)
                        {
                            // The wizard data is looked up by the first source scheme id, or by 0
                            // when the scheme has none. Scope type, scope and organization are
                            // fixed at 0, and the last loaded record wins when several match.
                            long schemeId = 0;
                            if (scheme.SourceSchemeIds != null && scheme.SourceSchemeIds.Count > 0)
                            {
                                schemeId = scheme.SourceSchemeIds.First();
                            }
                            IViewService iVsSvr = ServiceFactory.GetViewService(ctx);
                            DynamicObject[] dynObjs = iVsSvr.Load(ctx, "CR_WizardDimeData", SelectorItemInfo.CreateItems("FData"), OQLFilter.CreateHeadEntityFilter(string.Format("FScopeTypeId={0} AND FScopeId={1} AND FOrgId={2} AND FSchemeId={3}", 0, 0, 0, schemeId)));
                            if (dynObjs.Length > 0)
                            {
                                dynObj = dynObjs[dynObjs.Length - 1];
                            }

                            bool containChildOrg = false;
                            if (dynObj != null)
                            {
                                XmlDocument dataSrcXmlDoc = KDSReportCommon.Util.XmlUtil.LoadXmlSafely(dynObj["Data"].ToString());
                                // The stored XML must have a root element named Data; a missing
                                // root leaves dataSrcXmlNode null, and reading its attributes
                                // would then throw.
                                XmlNode dataSrcXmlNode = dataSrcXmlDoc.SelectSingleNode("./Data");
                                XmlNode autoFlexItemNode = dataSrcXmlNode.Attributes.GetNamedItem("AutoFlexItem");
                                if (autoFlexItemNode != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(autoFlexItemNode.Value))
                                {
                                    autoFlexItem = autoFlexItemNode.Value;
                                }

                                XmlNode containChildOrgNode = dataSrcXmlNode.Attributes.GetNamedItem("ContainChildOrg");
                                // Child organizations are included only when the attribute equals
                                // "true", ignoring case; a missing attribute means false.
                                containChildOrg = (containChildOrgNode != null && StringUtils.EqualsIgnoreCase(containChildOrgNode.Value, "true"));
                            }

                            // Flex items are adjusted only when the wizard data names an
                            // AutoFlexItem. dimCols is passed along with the organization and the
                            // book number resolved earlier.
                            if (autoFlexItem != string.Empty)
                            {

                                long orgId = reportSample.FOrgId;
                                //体系下创建的报表未设置核算组织
                                if (reportSample.FOrgId == 0)
                                {
                                    orgId = ctx.CurrentOrganizationInfo.ID;
                                }
                                DealDimenFlexItems(ctx, dimCols, autoFlexItem, orgId, bookNumber, containChildOrg);
                            }
                        }

                        // Rows inserted for earlier schemes push this scheme down. With 2 rows
                        // inserted above it, a scheme at rows 10 to 14 moves to rows 12 to 16.
                        scheme.StartRowIndex += dif;
                        scheme.EndRowIndex += dif;

                        KDDynamicReportItemGroup itemGroup = scheme.Items; //备份
                        List<CustomFunction> allCustomFuncs = new List<CustomFunction>();
                        List<CustomFormulaInfo> allFormulaInfos = new List<CustomFormulaInfo>();
                        // This is the same report type that RemouldToReport assigns to the copied
                        // report.
                        KDSEnums.enuReportType rptType = GetRptTypeBySample(detail.SampleEntity.FRptType);
                        // Formula infos and custom functions are loaded for each scheme's items
                        // and passed to the fill calls below.
                        GetFormulaInfos(ctx, itemGroup, reportCtl, rptType, detail.ProfitCenterId, detail.SampleEntity.FOrgId, out allFormulaInfos, out allCustomFuncs);

                        bool summaryInHeader = scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Header;

                        if (scheme.DataItemDirection == (int)KDSEnums.DataItemDirection.Horizontal)
                        {
                            // The fold path appends after rows that are already filled. It runs
                            // only on an additional refresh when the scheme already has filled
                            // rows; otherwise the items area is rebuilt from scratch.
                            if (detail.AdditionalRefresh && IsHaveFilledHorizontal(sheet, scheme))
                            {
                                #region 折叠

                                int rowInsertPos = FindEmptyRowIndexInRangeScheme(sheet, scheme);
                                int samplePos = scheme.StartRowIndex + scheme.TitleCount + (summaryInHeader ? 1 : 0);
                                // New rows are needed only where the fill would run past
                                // EndRowIndex. With EndRowIndex 10, first empty row 8 and 5
                                // combinations, 8 + 5 - 10 = 3 rows are inserted at row 8, and dif
                                // grows by 3.
                                int insertItemCount = rowInsertPos + dimCols.Count - scheme.EndRowIndex;
                                //维度数据列多了，先从末尾添加列
                                if (insertItemCount > 0)
                                {
                                    sheet.Rows.Add(rowInsertPos, insertItemCount);

                                    dif += insertItemCount;

                                    // The sample item row, formatting included, is copied into
                                    // rows rowInsertPos through EndRowIndex + insertItemCount - 1,
                                    // which is rows 8 to 12 in the example. The following clear
                                    // then removes data but keeps formatting in the first
                                    // insertItemCount of those rows.
                                    for (int index = rowInsertPos; index < scheme.EndRowIndex + insertItemCount; index++)
                                    {
                                        //添加完后，先将最后多出来的列全部设为跟样本列一致
                                        sheet.CopyRange(samplePos, scheme.StartColumnIndex, index, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                    }
                                    //删除数据，不包括列复制过来的
                                    sheet.ClearRange(rowInsertPos, scheme.StartColumnIndex, insertItemCount, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, true);
                                }

                                //开始填充
                                AppendDimensionDataHorizontal(dimCols, itemGroup, reportCtl, rptType, detail.SampleEntity.FCycleID, sheet, rowInsertPos, scheme.StartColumnIndex, scheme.EndRowIndex, scheme.EndColumnIndex, detail.ProfitCenterId, detail.SampleEntity.FOrgId, allFormulaInfos, allCustomFuncs, scheme.IsFillItemFormula);
                                // The scheme now ends at its last filled row, plus one row for a
                                // summary that is not in the header. In the example that is 8 + 5
                                // - 1 = 12, or 13 with a footer summary.
                                scheme.EndRowIndex = rowInsertPos + dimCols.Count - 1;
                                if (scheme.ExistsSummary && scheme.SummaryPosition != KDSEnums.SummaryPosition.Header)
                                {
                                    scheme.EndRowIndex += 1;
                                }

                                // The summary row takes the first item row's layout with its data
                                // cleared. FillSummaryHorizontal then totals the item rows from
                                // the first item down to the last appended row.
                                if (scheme.ExistsSummary)
                                {
                                    int sampleItemStartPos = scheme.StartRowIndex + scheme.TitleCount;
                                    int sampleItemEndPos = rowInsertPos + dimCols.Count - 1;
                                    int summaryInsertPos = scheme.EndRowIndex;
                                    if (summaryInHeader)
                                    {
                                        summaryInsertPos = scheme.StartRowIndex + scheme.TitleCount;
                                        sampleItemStartPos++;
                                    }

                                    sheet.CopyRange(sampleItemStartPos, scheme.StartColumnIndex, summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                    sheet.ClearRange(summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, true);
                                    FillSummaryHorizontal(sheet, summaryInsertPos, sampleItemStartPos, sampleItemEndPos, scheme);
                                }

                                #endregion 折叠
                            }
                            else
                            {
                                #region 完全替换

                                // The replace path clears data but keeps formatting in every row
                                // below the titles through EndRowIndex, across all scheme columns.
                                sheet.ClearRange(scheme.StartRowIndex + scheme.TitleCount, scheme.StartColumnIndex,
                                    scheme.EndRowIndex - (scheme.StartRowIndex + scheme.TitleCount) + 1,
                                    scheme.EndColumnIndex - scheme.StartColumnIndex + 1, true); //清空
                                int samplePos = scheme.StartRowIndex + scheme.TitleCount + (summaryInHeader ? 1 : 0);
                                // This counts the existing item rows, which are the rows below the
                                // titles less one for a summary. With StartRowIndex 2, TitleCount
                                // 1, EndRowIndex 6 and a summary, that is 6 - 3 + 1 - 1 = 3.
                                int insertItemCount = scheme.EndRowIndex - (scheme.StartRowIndex + scheme.TitleCount) + 1 - (scheme.ExistsSummary ? 1 : 0);
                                //资料组合数大于等于了插入数时，不动到样本中的其他数据
                                if (dimCols.Count - insertItemCount > 0)
                                {
                                    // Extra rows go in at EndRowIndex, above a footer summary row.
                                    // With 5 combinations and 3 item rows, 2 rows are inserted,
                                    // dif grows by 2, and the sample row is copied into rows
                                    // samplePos + 1 through 8. When there are fewer combinations
                                    // than rows, no rows are removed.
                                    sheet.Rows.Add(scheme.EndRowIndex, dimCols.Count - insertItemCount);
                                    int addColCount = scheme.EndRowIndex + (dimCols.Count - insertItemCount);

                                    dif += dimCols.Count - insertItemCount;

                                    for (int index = samplePos + 1; index <= addColCount; index++)
                                    {
                                        //添加完后，先将最后多出来的列全部设为跟样本列一致
                                        sheet.CopyRange(samplePos, scheme.StartColumnIndex, index, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                    }
                                }

                                AppendDimensionDataHorizontal(dimCols, itemGroup, reportCtl, rptType, detail.SampleEntity.FCycleID, sheet, samplePos, scheme.StartColumnIndex, scheme.EndRowIndex, scheme.EndColumnIndex, detail.ProfitCenterId, detail.SampleEntity.FOrgId, allFormulaInfos, allCustomFuncs, scheme.IsFillItemFormula);
                                // With samplePos 3 and 5 combinations, the scheme ends at row 7,
                                // or at row 8 with a footer summary.
                                scheme.EndRowIndex = samplePos + dimCols.Count - 1;
                                if (scheme.ExistsSummary && scheme.SummaryPosition != KDSEnums.SummaryPosition.Header)
                                {
                                    scheme.EndRowIndex += 1;
                                }

                                if (scheme.ExistsSummary)
                                {
                                    int sampleItemStartPos = scheme.StartRowIndex + scheme.TitleCount;
                                    int sampleItemEndPos = sampleItemStartPos + dimCols.Count - 1;
                                    int summaryInsertPos = scheme.EndRowIndex;
                                    // For a header summary, the summary takes the first row below
                                    // the titles, and both ends of the item range move down one
                                    // row to match the fill that started at samplePos.
                                    if (summaryInHeader)
                                    {
                                        summaryInsertPos = scheme.StartRowIndex + scheme.TitleCount;
                                        sampleItemStartPos++;
                                        sampleItemEndPos++;
                                    }
                                    sheet.CopyRange(sampleItemStartPos, scheme.StartColumnIndex, summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                    sheet.ClearRange(summaryInsertPos, scheme.StartColumnIndex, 1, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, true);

                                    FillSummaryHorizontal(sheet, summaryInsertPos, sampleItemStartPos, sampleItemEndPos, scheme);
                                }
                                #endregion 完全替换
                            }
                        }
                        else
                        {
                            // The vertical fold path appends columns after the filled ones. It
                            // runs only on an additional refresh when the scheme already has
                            // filled columns.
                            if (detail.AdditionalRefresh && IsHaveFilledVertical(sheet, scheme))
                            {
                                #region 折叠
                                int columnInsertPos = FindEmptyColumnIndexInRangeScheme(sheet, scheme);
                                // The column count is measured against the whole sheet, not the
                                // scheme, with one more column for a summary. With ColumnCount 10,
                                // insert position 7, 4 combinations and a summary, 7 + 4 - 10 + 1
                                // = 2, so 3 columns are added before the sheet's last column.
                                int insertItemCount = columnInsertPos + dimCols.Count - sheet.ColumnCount;
                                if (scheme.ExistsSummary)
                                {
                                    insertItemCount++;
                                }

                                if (insertItemCount >= 0)
                                { //可能方案中已有合计栏，添加少一列
                                    sheet.Columns.Add(sheet.ColumnCount - 1, insertItemCount + 1);
                                }

                                AppendDimensionDataVertical(dimCols, itemGroup, reportCtl, rptType, detail.SampleEntity.FCycleID, sheet, scheme.StartRowIndex, columnInsertPos, scheme.EndRowIndex, scheme.EndColumnIndex, detail.ProfitCenterId, detail.SampleEntity.FOrgId, allFormulaInfos, allCustomFuncs, scheme.IsFillItemFormula);
                                // Only a Footer summary extends EndColumnIndex by one here, while
                                // the horizontal branches test for any position other than Header.
                                scheme.EndColumnIndex = columnInsertPos + dimCols.Count - 1;
                                if (scheme.ExistsSummary && scheme.SummaryPosition == KDSEnums.SummaryPosition.Footer)
                                {
                                    scheme.EndColumnIndex += 1;
                                }
                                if (scheme.ExistsSummary)
                                {
                                    // The summary totals the item columns from the first item
                                    // column through the last appended one. A header summary sits
                                    // at the first item column, and the item range starts one
                                    // column after it.
                                    int sampleItemStartPos = scheme.StartColumnIndex + 1;
                                    int sampleItemEndPos = columnInsertPos + dimCols.Count - 1;
                                    int summaryInsertPos = scheme.EndColumnIndex;
                                    if (summaryInHeader)
                                    {
                                        summaryInsertPos = scheme.StartColumnIndex + 1;
                                        sampleItemStartPos++;
                                    }
                                    FillSummaryVertical(sheet, summaryInsertPos, sampleItemStartPos, sampleItemEndPos, scheme);
                                }
                                #endregion 折叠
                            }
                            else
                            {
                                #region 完全替换

                                // The first scheme column is kept as the heading. Data in all
                                // later scheme columns is cleared, and their formatting is kept.
                                sheet.ClearRange(scheme.StartRowIndex, scheme.StartColumnIndex + 1,
                                    scheme.EndRowIndex - scheme.StartRowIndex + 1,
                                    scheme.EndColumnIndex - scheme.StartColumnIndex, true); //清空

                                int columnInsertPos = scheme.StartColumnIndex + 1;
                                if (summaryInHeader)
                                {
                                    columnInsertPos++;
                                }

                                int sampleItemEndPos = columnInsertPos + dimCols.Count - 1;
                                // The extra column is added whenever the summary is not in the
                                // header, including when the scheme has no summary. With
                                // StartColumnIndex 1, 5 combinations and ColumnCount 8, the value
                                // is 2 + 5 - 8 + 1 = 0, so 1 column is added at index 7.
                                int insertItemCount = columnInsertPos + dimCols.Count - sheet.ColumnCount;
                                if (!summaryInHeader)
                                {
                                    insertItemCount++;
                                }

                                if (insertItemCount >= 0)
                                { //可能方案中已有合计栏，添加少一列
                                    sheet.Columns.Add(sheet.ColumnCount - 1, insertItemCount + 1);
                                }
                                AppendDimensionDataVertical(dimCols, itemGroup, reportCtl, rptType, detail.SampleEntity.FCycleID, sheet, scheme.StartRowIndex, columnInsertPos, scheme.EndRowIndex, scheme.EndColumnIndex, detail.ProfitCenterId, detail.SampleEntity.FOrgId, allFormulaInfos, allCustomFuncs, scheme.IsFillItemFormula);
                                // The scheme ends at the last item column, plus one reserved
                                // column unless the summary is in the header. Here too the reserve
                                // does not depend on ExistsSummary.
                                scheme.EndColumnIndex = sampleItemEndPos;
                                if (!summaryInHeader)
                                {
                                    scheme.EndColumnIndex += 1;
                                }

                                if (scheme.ExistsSummary)
                                {
                                    int summaryInsertPos = scheme.EndColumnIndex;
                                    if (summaryInHeader)
                                    {
                                        summaryInsertPos = scheme.StartColumnIndex + 1;
                                    }
                                    // The summary range is always columnInsertPos through
                                    // sampleItemEndPos, which already skips a header summary
                                    // column.
                                    FillSummaryVertical(sheet, summaryInsertPos, columnInsertPos, sampleItemEndPos, scheme);
                                }
                                #endregion 完全替换
                            }
                        }
                        // The final rectangle, with the updated indexes, is locked and greyed so
                        // filled cells cannot be edited.
                        for (int rowIndex = scheme.StartRowIndex; rowIndex <= scheme.EndRowIndex; rowIndex++)
                        {
                            for (int columnIndex = scheme.StartColumnIndex; columnIndex <= scheme.EndColumnIndex; columnIndex++)
                            {
                                sheet.Cells[rowIndex, columnIndex].Locked = true;
                                sheet.Cells[rowIndex, columnIndex].BackColor = KDSCommConst.LockedCellBackColor;  //设置背景为灰色
                            }
                        }
                    }
                    // The shifted scheme positions are saved back only when the tag already holds
                    // "DynamicRangeSchemes". Otherwise the serialized spread keeps the old
                    // positions.
                    Dictionary<string, object> tag = sheet.Tag as Dictionary<string, object>;
                    if (tag != null && tag.ContainsKey("DynamicRangeSchemes"))
                    {
                        tag["DynamicRangeSchemes"] = schemeGroup;
                        sheet.Tag = tag;
                    }
                }
                // The spread is saved as XML into memory and the stream is rewound so Read starts
                // from the first byte. Convert.ToInt32 throws OverflowException for a stream
                // longer than Int32.MaxValue bytes.
                using (MemoryStream stream = new MemoryStream())
                {
                    FarPoint.Win.Spread.Model.SpreadSerializer.SaveXml(reportCtl, stream, false);
                    stream.Position = 0;
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, Convert.ToInt32(stream.Length));
                    return data;
                }
            }
        }

        /// <summary>
        /// 让AMB科目取数支持查看维度
        /// </summary>
        private byte[] GetAMBBlob(AutoDetail detail, EKDReport reportSample)
        {
            // Every sheet is scanned from cell (0, 0) over its non-empty row and column counts.
            using (FarPoint.Win.Spread.FpSpread reportCtl = reportSample.TurnToSpread())
            {
                foreach (SheetView sheet in reportCtl.Sheets)
                {
                    int rowCount = sheet.NonEmptyRowCount;
                    int colCount = sheet.NonEmptyColumnCount;
                    //遍厉sheet中的所取数函数
                    for (int row = 0; row < rowCount; row++)
                    {
                        for (int col = 0; col < colCount; col++)
                        {
                            string reportFormula = sheet.GetFormula(row, col);
                            // Each non-blank formula is written back after the rewrite, even when
                            // UpdateAMBAcctFormula leaves it unchanged.
                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(reportFormula))
                            {
                                string formulaAfter = UpdateAMBAcctFormula(reportFormula, detail.ProfitCenterNumber);
                                sheet.Cells[row, col].Formula = formulaAfter;
                            }
                        }
                    }
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    FarPoint.Win.Spread.Model.SpreadSerializer.SaveXml(reportCtl, stream, false);
                    stream.Position = 0;
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, Convert.ToInt32(stream.Length));
                    stream.Close();
                    stream.Dispose();


                    return data;
                }
            }
        }

        /// <summary>
        /// 更新AMB科目取数函数
        /// </summary>
        private string UpdateAMBAcctFormula(string formula, string profitCenterNumber)
        {
            // A formula that Expression cannot parse is returned unchanged.
            string result = formula;
            Expression expr;
            try
            {
                expr = new Expression(formula);
            }
            catch
            {
                return result;
            }

            StringBuilder beforePar = new StringBuilder(256);
            StringBuilder afterPar = new StringBuilder(256);

            // For each parsed function whose name matches AMBACCT, ignoring case, the text is
            // rebuilt from the function name and argument texts. It is then rebuilt again with the
            // first argument swapped for the quoted profit center number, so with number P1,
            // AMBACCT(a,b) becomes AMBACCT("P1",b).
            foreach (FunctionExpression func in expr.ListFunctions)
            {
                if (StringUtils.EqualsIgnoreCase(func.Name, AMBACCT))
                {
                    beforePar.Append(func.Name + "(");
                    afterPar.Append(func.Name + "(");
                    int count = 0;
                    foreach (ValueExpression item in func.Expressions)
                    {
                        beforePar.Append(item.Text + ",");
                        if (count == 0)
                        {
                            afterPar.Append("\"" + profitCenterNumber + "\",");
                        }
                        else
                        {
                            afterPar.Append(item.Text + ",");
                        }

                        count++;
                    }

                    //替换函数中第一个参数：利润中心
                    result = result.Replace(beforePar.ToString().TrimEnd(',') + ")", afterPar.ToString().TrimEnd(',') + ")");
                    // Both builders are emptied so the next matching function is rebuilt from
                    // scratch.
                    beforePar.Clear();
                    afterPar.Clear();
                }
            }

            return result;
        }

        private void GetFormulaInfos(Context ctx, KDDynamicReportItemGroup reportItemGroup, FpSpread reportCtl, KDSEnums.enuReportType rptType, long ProfitCenterId, long orgId, out List<CustomFormulaInfo> customFormulaInfos, out List<CustomFunction> allCustomFuncs)
        {
            // Custom formula details are resolved for each item's id and data-type id. The custom
            // function ids from all of them are then loaded in one call.
            customFormulaInfos = GetCusotmFormulaInfos(ctx, reportItemGroup.Select(r => r.ItemID), reportItemGroup.Select(r => r.ItemDataTypeID), reportCtl, rptType, ProfitCenterId, orgId);
            // Ids from all formula infos are gathered without removing duplicates before the
            // custom functions are loaded.
            List<long> allCustomFuncIds = new List<long>();
            foreach (CustomFormulaInfo fi in customFormulaInfos)
            {
                allCustomFuncIds.AddRange(fi.CustomFuncIds);
            }

            allCustomFuncs = CustomFormulaInfo.GetCustomFunction(ctx, allCustomFuncIds);
        }

    }
}
