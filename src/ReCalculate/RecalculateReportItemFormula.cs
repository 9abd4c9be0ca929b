/*
 * Re-fetches report item values and recalculates a report or one of its sheets with them.
 * Debt-and-debit summary reports are recalculated sheet by sheet through RecalculateSheet, and
 * item data is read per sheet. Other reports set the "IsGetAdjustEntryForReCalcuItem" flag in the
 * context's custom parameters and read item data once for the whole report. They are then
 * recalculated and have their zero values formatted. Errors are not rethrown: they are written
 * into the sheets' recalculation results, and the adjusted entry data kept in the workbook's Tag
 * is cleared.
 */
using System;
using System.Windows.Forms;
using System.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Enums;

using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using System.Runtime.Remoting.Messaging;
using Kingdee.BOS.App.KDSCaculateService;

namespace Kingdee.BOS.App.KDSService.ReCalculate
{
    //报表项目重新取值
    public class RecalculateReportItemFormula : IRecalculateReport
    {
        #region ==============IReCalculateReport接口实现================
        /// <summary>
        /// 重算项目
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">报表上下文</param>
        /// <param name="report">要重算的报表</param>
        /// <returns>重算完的报表</returns>
        public EKDReport RecalculateReport(Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report)
        {
            // The result starts as the input report, so on failure the caller gets the same report
            // with its sheets marked as failed.
            EKDReport reportResult = report;
            DataTable itemData = null;
            KDSReportInfoService kdsReportInfoService = null;
            IKDSCaculateService kdsCaculateService = new KDSCaculateService.KDSCaculateService();
            try
            {
                kdsReportInfoService = new KDSReportInfoService();

                // Debt-and-debit summary reports are handled one sheet at a time, using item data
                // read for each sheet.
                if (reportResult.FRptType == KDSEnums.enuReportType.enuDEBTDEBIT && reportResult.FRptStyleType == KDSEnums.enuRptStyleType.SUMMARY)
                {
                    for (int i = 0; i < report.Sheets.Count; i++)
                    {
                        // Each sheet's FIndex is passed as the sheet index. Errors are caught
                        // inside RecalculateSheet, so they are recorded per sheet instead of
                        // reaching the catch below.
                        reportResult.Sheets[i] = this.RecalculateSheet(ctx, kdsContext, report, report.Sheets[i].FIndex);
                    }
                    // This path returns early, so zero-value formatting is not applied to summary
                    // reports here.
                    return reportResult;
                }
                else
                {
                    //KDSCaculateService中取得Entry取到AdjustEntry变化后的情况
                    if (kdsContext.CustomParams.ContainsKey("IsGetAdjustEntryForReCalcuItem"))
                    {
                        // Checking for the key first means Add is only used when the key is not
                        // there yet, and an existing entry is overwritten instead.
                        kdsContext.CustomParams["IsGetAdjustEntryForReCalcuItem"] = true;
                    }
                    else
                    {
                        kdsContext.CustomParams.Add("IsGetAdjustEntryForReCalcuItem", true);
                    }

                    // Item data is read for the whole report after the flag is set, so the
                    // calculation sees it.
                    itemData = kdsReportInfoService.GetItemData(ctx, kdsContext, report);
                    reportResult = kdsCaculateService.RecalculateReportItem(ctx, kdsContext, report, itemData);
                    //格式化报表零值
                    KDSCalSvcCommonFunction.ParseEKDReportZeroFormate(reportResult);
                }
                
            }
            catch (Exception ex)
            {
                // One exception marks every sheet as failed with the same message.
                foreach (EKDSheet sheet in reportResult.Sheets)
                {
                    sheet.SheetRecalulateResult = new EKDSheetRecalulateResult()
                    {
                        Scucess = false,
                        ResultMessage = ex.Message
                    };
                }
                //错误则清空在报表中保存裁剪后的分录汇总数据
                ClearAdjustEntryCollection(reportResult.WorkBook);
            }
            return reportResult;
        }

        /// <summary>
        /// 重算某张工作表
        /// </summary>
        /// <param name="ctx">用户上下文</param>
        /// <param name="kdsContext">报表上下文</param>
        /// <param name="report">要重算的报表</param>
        /// <param name="sheetIndex">要重算的WorkSheet Index</param>
        /// <returns>重算完的工作表</returns>
        public EKDSheet RecalculateSheet(Context ctx, Kingdee.BOS.KDSContext kdsContext, EKDReport report, int sheetIndex)
        {
            // Starts from the report's sheet at this index, so a failure is recorded on that sheet
            // object.
            EKDSheet sheetResult = report.Sheets[sheetIndex];
            IKDSCaculateService kdsCaculateService = new KDSCaculateService.KDSCaculateService();
            try
            {
                DataTable itemData = null;
                KDSReportInfoService kdsReportInfoService = new KDSReportInfoService();
                // The indexer sets the flag again when the summary path of RecalculateReport calls
                // this once per sheet.
                kdsContext.CustomParams["IsGetAdjustEntryForReCalcuItem"] = true;//KDSCaculateService中取得Entry取到AdjustEntry变化后的情况

                // The report type decides whether item data is read for this sheet only or for the
                // whole report.
                if (report.FRptType == KDSEnums.enuReportType.enuDEBTDEBIT && report.FRptStyleType == KDSEnums.enuRptStyleType.SUMMARY)
                {
                    itemData = kdsReportInfoService.GetItemData(ctx, kdsContext, report, sheetIndex);
                }
                else
                {
                    itemData = kdsReportInfoService.GetItemData(ctx, kdsContext, report);
                }
                // The item data passed in, per sheet or whole report, depends on the branch above.
                sheetResult = kdsCaculateService.RecalculateSheetItem(ctx, kdsContext, report, itemData, sheetIndex);
                
            }
            catch (Exception ex)
            {
                // The exception message is stored in the sheet result instead of being thrown.
                sheetResult.SheetRecalulateResult = new EKDSheetRecalulateResult()
                {
                    Scucess = false,
                    ResultMessage = ex.Message
                };
                //错误则清空在报表中保存裁剪后的分录汇总数据
                ClearAdjustEntryCollection(sheetResult.WorkBook);
            }
            return sheetResult;
        }
        #endregion

        #region ==============辅助方法==============
        /// <summary>
        /// 清空报表中保存的分录汇总数据
        /// </summary>
        /// <param name="workBook"></param>
        private static void ClearAdjustEntryCollection(KDSWorkBook workBook)
        {
            // Only a Tag of type WorkBookExtProperty is cleared. Any other Tag, or null, leaves
            // the workbook unchanged.
            WorkBookExtProperty workBookExtProperty = workBook.Tag as WorkBookExtProperty;
            if (workBookExtProperty == null)
                return;

            // Resets the flag and drops the stored adjusted entries, so a failed recalculation
            // leaves no partial entry data behind.
            workBookExtProperty.HasSetNewAdjustEntryByRecalItem = false;
            workBookExtProperty.NewAdjustEntryInRpt = null;
            // The same object is written back to the Tag after its fields are reset.
            workBook.Tag = workBookExtProperty;
        }

        #endregion
    }
}
