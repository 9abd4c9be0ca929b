/*
 * Exports reports into Excel workbooks, FarPoint XML (.fml) files, JSON files, PDFs and two kinds
 * of Excel import templates, and imports those templates back as new reports. ExportRpt splits the
 * requested ids into batches and sends each batch to one format method. Each format method loads
 * the report details, usually turns them into a FarPoint spread, writes files into the temp folder
 * under names built by FormartFileName, and zips the files when a batch has more than one id,
 * splitting archives by a size limit in CompressFile. InputRpt goes the other way: it reads
 * workbooks into DataSets, checks the property sheet, builds and saves a new report from the
 * referenced template, writes the imported values into its spread, stores the serialized spread,
 * recalculates and saves again, and deletes the new report if a later step throws. State is shared
 * only within a call, through the name-lookup cache list passed to FormartFileName and the
 * metadata dictionary used during import.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;
using ICSharpCode.SharpZipLib.Zip;
using Kingdee.BOS.App.Core.Query;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.KDSService.Calendar;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.ExcelToolHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon;
using Kingdee.BOS.KDSReportCommon.Const;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportCommon.Util;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.KDSReportEntity.Expressions;
using Kingdee.BOS.KDSReportEntity.Util;
using KDSCalSvcCommonFunction = Kingdee.BOS.App.KDSCaculateService.KDSCalSvcCommonFunction;

namespace Kingdee.BOS.App.KDSService
{
    [HotUpdate]
    public class RptExportService : IRptExportService
    {
        /// <summary>
        /// Font family name used as the default font of generated sheets and of the whole spread
        /// before an Excel save. It is a static field rather than a const, and two of the save
        /// methods pass the same name as a literal, so changing it here does not reach them.
        /// </summary>
        static string FONT_STYLE = "宋体";

        /// <summary>
        /// Point size paired with FONT_STYLE for the instruction and property sheets only;
        /// DataTableToSheetView and the save methods pass 11 directly, so changing this value does
        /// not affect them.
        /// </summary>
        private const int FONT_SIZE = 11;

        /// <summary>
        /// Metadata form id that InputRpt loads to get the BusinessInfo used both to read the
        /// template's dynamic-listing rows and to save the copies made for the new report.
        /// </summary>
        private const string FORM_CR_DynamicRptData = "CR_DynamicRptData";


        //报表引出
        public List<string> ExportRpt(Context ctx, string[] rptIds, KDSEnums.RptExportType exportType, string suffix)
        {
            // Entry point for every export format. It returns bare file names, not paths; the
            // files themselves sit under KeyConst.TEMPFILEPATH. When several files come back they
            // are sorted and renamed with a "partN_" prefix. A null or empty id array returns an
            // empty list before any database access.
            var lstResultFiles = new List<string>();
            if (rptIds == null || rptIds.Length == 0)
            {
                return lstResultFiles;
            }

            //每批引出的报表数量可通过系统参数FBatchExportRptCount配置
            var batchExportRptCount = this.GetBatchExportRptCount(ctx);
            // The ids are de-duplicated and cut into groups of the configured batch size, between
            // 1 and 100 with a default of 50. Each group is exported on its own, so a multi-report
            // group yields one zip per group (or several, if it exceeds the zip size limit).
            var listSplitByPieces = SplitList(rptIds, batchExportRptCount);

            try
            {
                foreach (var splitedRptIds in listSplitByPieces)
                {
                    // ItemData and JsonRptItem share one writer. ExcelData keeps formulas through
                    // the isKeepFormulas overload, and ExcelDataOnly saves values only. Export
                    // types not listed here add no files, so the call returns an empty list for
                    // them.
                    switch (exportType)
                    {
                        case KDSEnums.RptExportType.Excel:
                            lstResultFiles.AddRange(ExportToExcelFile(ctx, splitedRptIds.ToArray(), suffix));
                            break;
                        case KDSEnums.RptExportType.MetaFile:
                            lstResultFiles.AddRange(ExportToFmlFile(ctx, splitedRptIds.ToArray()));
                            break;
                        case KDSEnums.RptExportType.FixLocalTemplateExport:
                            lstResultFiles.AddRange(ExportFixLocalTemplateToExcel(ctx, splitedRptIds.ToArray()));
                            break;
                        case KDSEnums.RptExportType.RptItemTemplateExport:
                            lstResultFiles.AddRange(ExportRptItemTemplateToExcel(ctx, splitedRptIds.ToArray()));
                            break;
                        case KDSEnums.RptExportType.Json:
                            lstResultFiles.AddRange(ExportToJsonFile(ctx, splitedRptIds.ToArray()));
                            break;
                        case KDSEnums.RptExportType.ItemData:
                        case KDSEnums.RptExportType.JsonRptItem:
                            lstResultFiles.AddRange(ExportRptItemToJsonFile(ctx, splitedRptIds.ToArray()));
                            break;
                        case KDSEnums.RptExportType.ExcelData:
                            lstResultFiles.AddRange(ExportToExcelFile(ctx, splitedRptIds.ToArray(), suffix, true));
                            break;
                        case KDSEnums.RptExportType.ExcelDataOnly:
                            lstResultFiles.AddRange(ExportToExcelFile(ctx, splitedRptIds.ToArray(), suffix, false, true));
                            break;
                    }
                }
            }
            catch (OutOfMemoryException oex)
            {
                // The message depends on the size of the whole request, not of the failing batch:
                // with more than one id the user is told to select fewer reports, and with a
                // single id to open the report in the client first. The original exception is kept
                // as the inner exception.
                if (rptIds.Length > 1)
                {
                    throw new KDException("", ResManager.LoadKDString("报表引出异常，建议选择少量报表进行引出。", "002408030037373", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), oex, true);
                }
                throw new KDException("", ResManager.LoadKDString("报表文件过大，建议先用报表客户端打开再执行引出。", "002408030037374", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), oex, true);

            }

            // Sorting by ordinal file name comes before renaming, so the part numbers follow
            // alphabetical order. For example ["b.zip","a.zip"] becomes
            // ["part1_a.zip","part2_b.zip"]. A single file keeps its own name.
            if (lstResultFiles.Count > 1)
            {
                var lstOrderFileName = lstResultFiles.OrderBy(f => f).ToList();
                ReNameFileName(lstOrderFileName);
                return lstOrderFileName;
            }

            return lstResultFiles;
        }

        private IEnumerable<string> ExportRptItemToJsonFile(Context ctx, string[] rptIds)
        {
            // Writes one JSON array per report. Each element holds the item's position, number,
            // data type, year, period, amount and formula, plus the item and data type names
            // looked up by number. Ids that do not parse as Guid make the Guid constructor throw
            // before anything is loaded.
            var lstResultFiles = new List<string>();
            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);
            foreach (var objRpt in lstEkdReport)
            {
                var dctRoptItem = objRpt.GetEKDReportItemList();
                Dictionary<string, string> dctRptItemNumberName;
                Dictionary<string, string> dctDataTypeNumberName;
                Dictionary<string, string> dctDimensionDataNumberName;
                // Looks up the names for every distinct item and data type number in one query per
                // form, rather than one query per item. The dimension map is filled too but not
                // used by this writer.
                this.GetItemNumberNameGroup(ctx, dctRoptItem, out dctRptItemNumberName, out dctDataTypeNumberName, out dctDimensionDataNumberName);
                var addArray = new JSONArray();
                foreach (var dictRptItem in dctRoptItem)
                {
                    var rptObject = new JSONObject();
                    rptObject.Add("Row", dictRptItem.Value.FRowIndex);
                    rptObject.Add("Column", dictRptItem.Value.FColumnIndex);
                    rptObject.Add("ItemNumber", dictRptItem.Value.FItemNumber);
                    string itemName = "";
                    // On a miss TryGetValue sets itemName to null, so an unknown number produces a
                    // null ItemName in the JSON rather than the empty string set on the line
                    // before.
                    dctRptItemNumberName.TryGetValue(dictRptItem.Value.FItemNumber, out itemName);
                    rptObject.Add("ItemName", itemName);

                    rptObject.Add("ItemDataTypeNumber", dictRptItem.Value.FItemDataTypeNumber);
                    string dataTypeName = "";
                    dctDataTypeNumberName.TryGetValue(dictRptItem.Value.FItemDataTypeNumber, out dataTypeName);
                    rptObject.Add("ItemDataTypeName", dataTypeName);


                    rptObject.Add("Year", dictRptItem.Value.FYear);
                    rptObject.Add("Period", dictRptItem.Value.FPeriod);
                    rptObject.Add("Amount", dictRptItem.Value.FAmount);
                    rptObject.Add("ItemFormula", dictRptItem.Value.ItemFormulaExpression);

                    addArray.Add(rptObject);
                }

                // A Json export type falls into FormartFileName's general branch, so the name
                // carries year, period, organisation, currency, report name and a timestamp.
                // lstResult caches looked-up names across the reports in this call.
                var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.Json, lstResult, "json");
                rptData = PathUtils.GetValidFileName(rptData);
                var rptFilePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, rptData);
                // AppendAllText creates the file when it is missing and appends when it exists.
                // The timestamp in the name, down to hundredths of a second, is what normally
                // keeps names distinct.
                File.AppendAllText(rptFilePath, addArray.ToJSONString());
                lstResultFiles.Add(rptData);
            }
            return lstResultFiles;
        }

        private IEnumerable<string> ExportToJsonFile(Context ctx, string[] rptIds)
        {
            // Serializes each whole report object through GetJSON into its own file; no spread is
            // built. The Excel export type is passed for naming, which takes the same timestamped
            // branch as Json.
            var lstResultFiles = new List<string>();
            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);
            foreach (var objRpt in lstEkdReport)
            {
                var rpt = objRpt.GetJSON().ToJSONString();
                var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.Excel, lstResult, "json");
                rptData = PathUtils.GetValidFileName(rptData);
                var rptFilePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, rptData);
                File.AppendAllText(rptFilePath, rpt);
                lstResultFiles.Add(rptData);
            }
            return lstResultFiles;
        }

        private static void ReNameFileName(List<string> lstOrderFileName)
        {
            // Prefixes each existing temp file with its 1-based position, e.g. index 0 "x.zip"
            // becomes "part1_x.zip". Names whose file is missing stay unchanged in the list.
            for (int i = 0; i < lstOrderFileName.Count; i++)
            {
                string fileName = lstOrderFileName[i];
                string physicalPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                if (File.Exists(physicalPath))
                {
                    FileInfo f = new FileInfo(physicalPath);
                    string partFileName = String.Format("part{0}_{1}", i + 1, fileName);
                    var rptFilePathMove = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, partFileName);
                    // Both the file on disk and the list entry are updated, so the returned names
                    // keep pointing at the files as they now exist.
                    f.MoveTo(rptFilePathMove);
                    lstOrderFileName[i] = partFileName;
                }
            }

        }

        private static List<List<string>> SplitList(string[] oriList, int size)
        {
            // Duplicates are removed first, so each report is exported at most once even if its id
            // was passed several times.
            IEnumerable<string> array = oriList.Distinct();
            List<List<string>> result = new List<List<string>>();
            int mySize = size;
            // For 120 distinct ids and size 50 the loop runs for i = 0, 50 and 100. It yields
            // Take(50).Skip(0), Take(100).Skip(50) and Take(150).Skip(100), i.e. groups of 50, 50
            // and 20.
            for (int i = 0; i < array.Count(); i += size)
            {
                List<string> rptIds = new List<string>();
                rptIds = array.Take(mySize).Skip(i).ToList();
                mySize = mySize + size;
                result.Add(rptIds);
            }
            return result;
        }



        //报表引出
        public List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix)
        {
            // The shortest overload exports with formulas removed and the full data-plus-formula
            // path.
            return ExportToExcelFile(ctx, rptIds, suffix, false);
        }

        //报表引出__增加isKeepFormulas参数
        public List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix, bool isKeepFormulas = false)
        {
            return ExportToExcelFile(ctx, rptIds, suffix, isKeepFormulas, false);
        }
        
        public List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix, bool isKeepFormulas = false, bool dataOnly = false)
        {
            // Reports are processed one by one, and each file goes to lstCompressFile by its full
            // path for the later zip step. When the call received several ids, the plain names in
            // lstResultFiles are thrown away and only zip names are returned.
            var lstResultFiles = new List<string>(); //如果只有一个文件则直接返回，有多个则先压缩成压缩包返回
            var lstCompressFile = new List<string>();
            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);
            foreach (var objRpt in lstEkdReport)
            {
                #region 获取信息报表数据对象EKDReport

                // A report with no sheets produces no file and is skipped silently.
                if (objRpt.Sheets.Count > 0)
                {

                        //处理sheet，锁定sheet，修改PrintInfo
                        var rptOptions = GetRptOptions(objRpt);
                        // The options come from the report's workbook extended property before the
                        // spread exists. The spread is disposed in the finally block, whether or
                        // not saving succeeds.
                        var spread = objRpt.TurnToSpread();


                        try
                        {
                            objRpt.InitKDSStyle(spread);
                            for (int index = 0; index < spread.Sheets.Count; index++)
                            {
                                // Relies on spread sheet i matching objRpt.Sheets[i]: the print
                                // settings are looked up with that report sheet's own id and its
                                // template sheet id.
                                spread.Sheets[index].PrintInfo = this.GetPrintInfo(ctx, objRpt.FIsSample, objRpt.Sheets[index].FSheetID.ToString(), objRpt.Sheets[index].FSampleSheetID.ToString());
                                // When the report's options hide grid lines, both horizontal and
                                // vertical lines on every sheet get a GridLineType.None line.
                                if (!rptOptions.ShowGridLine)
                                {
                                    GridLine gridLine = new GridLine(GridLineType.None);
                                    spread.Sheets[index].HorizontalGridLine = gridLine;
                                    spread.Sheets[index].VerticalGridLine = gridLine;
                                }

                                if (!rptOptions.ShowZero)
                                {
                                    var numberCellType = new GeneralCellType();
                                    // The third section of the number format applies to zero and
                                    // shows an empty string. For example 1234.5 displays as
                                    // "1,234.50", -3 as "-3.00" and 0 as blank.
                                    numberCellType.FormatString = "#,##0.00;-#,##0.00;\"\"";

                                    // Only the non-empty range is scanned, and only cells whose
                                    // text parses as a decimal equal to zero get the format. "0",
                                    // "0.00" and a numeric 0 all qualify, while text and non-zero
                                    // numbers keep their cell type.
                                    for (int rowIndex = 0; rowIndex < spread.Sheets[index].NonEmptyRowCount; rowIndex++)
                                    {
                                        for (int columnIndex = 0; columnIndex < spread.Sheets[index].NonEmptyColumnCount; columnIndex++)
                                        {
                                            object data = spread.Sheets[index].GetValue(rowIndex, columnIndex);
                                            decimal value;
                                            if (data != null && decimal.TryParse(data.ToString(), out value) && value == 0)
                                            {
                                                spread.Sheets[index].Cells[rowIndex, columnIndex].CellType = numberCellType;
                                            }
                                        }
                                    }
                                }
                            }


                            #region 导出文件处理
                            // The name is made before saving and then passed through
                            // GetValidFileName, so characters not allowed in file names do not
                            // reach File.Create.
                            var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.Excel, lstResult, suffix);
                            rptData = PathUtils.GetValidFileName(rptData);
                            // Three saves: dataOnly writes values with no formulas and re-protects
                            // the sheets; isKeepFormulas writes every formula; the default removes
                            // only formulas that use the platform's own functions and then puts
                            // them back on the spread.
                            if (dataOnly)
                            {
                                if (this.SaveExcelDataOnly(rptData, spread, suffix, out var rptFilePath))
                                {
                                    lstResultFiles.Add(rptData);
                                    lstCompressFile.Add(rptFilePath);
                                }
                            }
                            else if (isKeepFormulas)
                            {
                                if (this.SaveExcel(rptData, spread, suffix, out var rptFilePath, isKeepFormulas))
                                {
                                    lstResultFiles.Add(rptData);
                                    lstCompressFile.Add(rptFilePath);
                                }
                            }
                            else
                            {
                                if (this.SaveExcel(ctx, rptData, spread, suffix, out var rptFilePath))
                                {
                                    lstResultFiles.Add(rptData);
                                    lstCompressFile.Add(rptFilePath);
                                }
                            }
                        }
                        finally
                        {
                            if (spread != null)
                                spread.Dispose();
                        }






                        #endregion

                }

                #endregion
            }
            //如果大于1则合并后返回
            if (rptIds.Length > 1)
            {
                // Runs whenever more than one id was passed, even if only one report produced a
                // file, so a batch can still return a single zip.
                lstResultFiles.Clear();
                // The zip name uses the server's system time from ITimeService, formatted the same
                // way as the report file timestamps.
                var now = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<string> lstAfterCompressFile = new List<string>();

                this.CompressFile(ctx, lstCompressFile, lstAfterCompressFile, ResManager.LoadKDString("报表批量引出Excel", "002408030037369", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), now);
                lstResultFiles.AddRange(lstAfterCompressFile);
            }

            return lstResultFiles;
        }


        /// <summary>
        /// 查询报表打印设置
        /// </summary>
        /// <param name="ctx">
        /// 上下文
        /// </param>
        /// <param name="sheetId">
        /// 报表ID或者报表对应的SheetId，参数不允许为空
        /// </param>
        /// <param name="byUser"></param>
        /// <returns>
        /// </returns>
        private string LoadPrintPageSetting(Context ctx, string sheetId, bool byUser = false)
        {
            // Looks up the print setting stored under this sheet id for the current user, and if
            // that is blank, the one stored under user id 0. The byUser flag is not consulted, so
            // both calling forms do the same lookup.
            IUserParameterService upService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IUserParameterService>(ctx);
            var result = upService.Load(ctx, sheetId, ctx.UserId, "KDS_PrintInfo");

            if (string.IsNullOrWhiteSpace(result))
            {
                result = upService.Load(ctx, sheetId, 0, "KDS_PrintInfo");
            }

            return result;
        }

        private string GetPrintInfos(Context ctx, bool isSample, string sheetId, string sampleSheetId)
        {
            // Raw-string form of GetPrintInfo's lookup, used by ExportPrintInf to embed the XML
            // text itself. A template looks only at its own sheet id; a report tries its own sheet
            // first and falls back to its template sheet when nothing is stored.
            string printInfo = string.Empty;
            if (isSample)
            {
                printInfo = LoadPrintPageSetting(ctx, sheetId);
            }
            else
            {
                if (!sheetId.Equals(Guid.Empty))
                {
                    printInfo = LoadPrintPageSetting(ctx, sheetId, true);
                    if (string.IsNullOrWhiteSpace(printInfo) && !sampleSheetId.Equals(Guid.Empty))
                    {
                        printInfo = LoadPrintPageSetting(ctx, sampleSheetId);
                    }
                }
                else if (!sampleSheetId.Equals(Guid.Empty))
                {
                    printInfo = LoadPrintPageSetting(ctx, sampleSheetId);
                }
            }

            return printInfo;
        }

        private PrintInfo GetPrintInfo(Context ctx, bool isSample, string sheetId, string sampleSheetId)
        {

            // Resolves the stored print setting in the same order as GetPrintInfos, then turns it
            // into a FarPoint PrintInfo. When nothing usable is found, the result falls back to
            // SetDefaultPrintInfo.
            string printInfo = string.Empty;
            PrintInfo printInfoObj = null;
            if (isSample)
            {
                printInfo = LoadPrintPageSetting(ctx, sheetId);
            }
            else
            {
                if (!sheetId.Equals(Guid.Empty))
                {
                    printInfo = LoadPrintPageSetting(ctx, sheetId, true);
                    if (string.IsNullOrWhiteSpace(printInfo) && !sampleSheetId.Equals(Guid.Empty))
                    {
                        printInfo = LoadPrintPageSetting(ctx, sampleSheetId);
                    }
                }
                else if (!sampleSheetId.Equals(Guid.Empty))
                {
                    printInfo = LoadPrintPageSetting(ctx, sampleSheetId);
                }
            }
            if (!string.IsNullOrWhiteSpace(printInfo))
            {
                // The stored XML uses a different root element name, and it is renamed so
                // XmlSerializer accepts it as a PrintInfo.
                printInfo = printInfo.Replace("KDPrintInfo", "PrintInfo");

                // An XML declaration is put in front because the stored text starts directly at
                // the root element.
                using (StringReader stringReader = new StringReader("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + printInfo))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PrintInfo));
                    printInfoObj = (PrintInfo)serializer.Deserialize(stringReader);
                }

                //特殊处理
                if (printInfoObj != null)
                {
                    // The deserialized Header and Footer hold compressed text, not FarPoint header
                    // syntax, so they are rebuilt before the object is used.
                    ParseHeaderAndFooter(printInfoObj, printInfoObj.Header, printInfoObj.Footer);
                }

            }

            if (printInfoObj == null)
            {
                // This default also covers the case where nothing was stored, since printInfo then
                // stays empty and no deserialization happens.
                printInfoObj = SetDefaultPrintInfo();
            }

            return printInfoObj;

        }

        private void ParseHeaderAndFooter(PrintInfo printInfo, string header, string footer)
        {
            // Header and footer are each zip-compressed, UTF-16 encoded fragments with optional
            // left, center and right elements. Each is decompressed, wrapped and parsed, and the
            // six parts are handed to HeaderAndFooterParser, whose header, footer and color output
            // replaces the values on printInfo.
            var lz = new KDZipLib();
            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, LoadXml does not fetch external entities or DTDs
            // referenced by the stored text.
            doc.XmlResolver = null;
            var repSplit = "_x26_";
            // Every "&" becomes the token "_x26_" before parsing, because a bare ampersand is not
            // valid XML. The token is turned back into "&" after InnerText is read, so FarPoint's
            // "&"-based header codes survive the round trip.
            var headerUnzip = Encoding.Unicode.GetString(lz.UnZipText(header)).Replace("&", repSplit);
            // The fragment may have several sibling elements, so it is wrapped in a single root
            // element to form one well-formed document.
            doc.LoadXml(string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root>{0}</root>", headerUnzip));
            var xlNod = doc.SelectSingleNode("/root/left");
            // A missing left, center or right element gives an empty string for that part rather
            // than null.
            var headerLeft = xlNod == null ? string.Empty : xlNod.InnerText.Replace(repSplit, "&");
            var xcNod = doc.SelectSingleNode("/root/center");
            var headerCenter = xcNod == null ? string.Empty : xcNod.InnerText.Replace(repSplit, "&");
            var xrNod = doc.SelectSingleNode("/root/right");
            var headerRight = xrNod == null ? string.Empty : xrNod.InnerText.Replace(repSplit, "&");

            var footerUnzip = Encoding.Unicode.GetString(lz.UnZipText(footer)).Replace("&", repSplit);
            doc.LoadXml(string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><root>{0}</root>", footerUnzip));
            var xlNodF = doc.SelectSingleNode("/root/left");
            var footerLeft = xlNodF == null ? string.Empty : xlNodF.InnerText.Replace(repSplit, "&");
            var xcNodF = doc.SelectSingleNode("/root/center");
            var footerCenter = xcNodF == null ? string.Empty : xcNodF.InnerText.Replace(repSplit, "&");
            var xrNodF = doc.SelectSingleNode("/root/right");
            var footerRight = xrNodF == null ? string.Empty : xrNodF.InnerText.Replace(repSplit, "&");
            HeaderAndFooterParser hfParse = new HeaderAndFooterParser();
            hfParse.Parse(headerLeft, headerCenter, headerRight, footerLeft, footerCenter, footerRight);
            printInfo.Header = hfParse.Header;
            printInfo.Footer = hfParse.Footer;
            printInfo.Colors = hfParse.Colors;

        }

        private PrintInfo SetDefaultPrintInfo()
        {
            // Used when no print setting is stored. It hides row and column headers and sets
            // margins given in centimetres, converted to pixels by Tools.CentimetreToPixelsWidth:
            // 1.8 cm left and top, 1.9 cm right and bottom, 0.8 cm for header and footer.
            PrintInfo printInfo = new PrintInfo();

            int left = Tools.CentimetreToPixelsWidth(1.8M);
            int right = Tools.CentimetreToPixelsWidth(1.9M);
            int top = Tools.CentimetreToPixelsWidth(1.8M);
            int bottom = Tools.CentimetreToPixelsWidth(1.9M);
            int head = Tools.CentimetreToPixelsWidth(0.8M);
            int foot = Tools.CentimetreToPixelsWidth(0.8M);
            PrintMargin printMargin = new PrintMargin(left, right, top, bottom, head, foot);
            printInfo.Margin = printMargin;

            printInfo.ShowColumnHeader = PrintHeader.Hide;
            printInfo.ShowRowHeader = PrintHeader.Hide;

            // Paper sizes come from the machine's default printer settings. The first size whose
            // name contains "A4" is used; if no printer offers one, PaperSize keeps the PrintInfo
            // default.
            using (var defaultFontPrintProvider = new System.Drawing.Printing.PrintDocument())
            {
                var paperSizes = defaultFontPrintProvider.PrinterSettings.PaperSizes;
                foreach (System.Drawing.Printing.PaperSize item in paperSizes)
                {
                    if (item.PaperName.Contains("A4"))
                    {
                        printInfo.PaperSize = item;

                        return printInfo;
                    }
                }
            }

            return printInfo;

        }

        private RptOptions GetRptOptions(EKDReport report)
        {
            // Returns a default RptOptions when the report has no extended property or no stored
            // options string, so callers can read ShowGridLine and ShowZero without null checks.
            RptOptions rptOptions = new RptOptions();

            WorkBookExtProperty workBookExtProperty = report.GetEKDReportWorkBookExtProperty();
            workBookExtProperty = workBookExtProperty != null ? workBookExtProperty : new WorkBookExtProperty();
            var rptOptionStr = workBookExtProperty.RptOptions;
            if (!string.IsNullOrWhiteSpace(rptOptionStr))
            {
                // Options appear in two stored forms. Text with a Root or StringRoot wrapper is
                // JSON inside those tags: the tags are removed and the rest is deserialized with
                // KDObjectConverter. Anything else is read as XML for RptOptions.
                bool isJson = Regex.IsMatch(rptOptionStr, @"\<Root\>|\<StringRoot\>");
                if (isJson)
                {
                    rptOptionStr = rptOptionStr.Replace("<Root>", "");
                    rptOptionStr = rptOptionStr.Replace("</Root>", "");
                    rptOptionStr = rptOptionStr.Replace("<StringRoot>", "");
                    rptOptionStr = rptOptionStr.Replace("</StringRoot>", "");
                    rptOptions = KDObjectConverter.DeserializeObject<RptOptions>(rptOptionStr);

                }
                else
                {
                    // The XML form has no declaration of its own, so one is put in front before
                    // deserializing.
                    StringReader stringReader = new StringReader("<?xml version=\"1.0\" ?>" + rptOptionStr);
                    XmlSerializer serializer = new XmlSerializer(typeof(RptOptions));  // 实例化一个xml序列化操作的对象
                    rptOptions = (RptOptions)serializer.Deserialize(stringReader);  //将对序列化XML文件进行反序列化操作并将结果赋值给RptOptions对象
                }


            }


            return rptOptions;

        }

        public List<string> ExportToFmlFile(Context ctx, string[] rptIds)
        {
            // Writes each report as a FarPoint XML file with the .fml extension. When the
            // IsTestOutputPdf parameter is set, PDFs of its visible sheets are added. Several ids
            // lead to one zip (or numbered zips) of all produced files.
            var files = new List<string>();
            var fileFullPaths = new List<string>();

            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);

            foreach (var objRpt in lstEkdReport)
            {
                // Verification rules and print settings are written into the report's workbook
                // extended property before TurnToSpread, so they are part of the report state when
                // it is serialized.
                ExportVerification(ctx, objRpt);
                ExportPrintInf(ctx, objRpt);
                using (var spread = objRpt.TurnToSpread())
                {
                    objRpt.InitKDSStyle(spread);
                    using (var ms = new MemoryStream())
                    {
                        using (var sw = new StreamWriter(ms, System.Text.Encoding.UTF8))
                        {
                            // SpreadSerializer.SaveXml writes into the memory stream; the position
                            // is then reset to 0 so the whole buffer can be copied into a byte
                            // array of the stream's length.
                            FarPoint.Win.Spread.Model.SpreadSerializer.SaveXml(spread, ms, false);
                            ms.Position = 0;
                            var byteArray = new byte[ms.Length];
                            ms.Read(byteArray, 0, Convert.ToInt32(ms.Length));
                            var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.MetaFile, lstResult, "fml");
                            rptData = PathUtils.GetValidFileName(rptData);
                            string rptFilePath;
                            // Only a successful write adds the file. SaveFml reports failure only
                            // for a KDException; other exceptions propagate out of the export.
                            if (this.SaveFml(rptData, byteArray, out rptFilePath))
                            {
                                files.Add(rptData);
                                fileFullPaths.Add(rptFilePath);
                            }
                        }
                    }
                }

                // The extra PDF output is added only when the parameter is exactly "true".
                if (GetIsTestOutputPdf(ctx))
                {
                    var extFileInfos = TestOutputPdf(ctx, objRpt);
                    extFileInfos.ForEach(f=>
                    {
                        files.Add(f.Item1);
                        fileFullPaths.Add(f.Item2);
                    });
                }

            }
            // As in the Excel export, several ids replace the individual names, including any test
            // PDFs, by the zip names; the zips are built from the full paths.
            if (rptIds.Length > 1)
            {
                files.Clear();
                var now = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<string> lstAfterCompressFile = new List<string>();
                this.CompressFile(ctx, fileFullPaths, lstAfterCompressFile, ResManager.LoadKDString("报表批量引出", "002408030037370", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), now);
                files.AddRange(lstAfterCompressFile);
            }


            return files;
        }


        /// <summary>
        /// 测试输出Pdf
        /// </summary>
        private static bool GetIsTestOutputPdf(Context ctx)
        {
            // Reads the value stored under the key "IsTestOutputPdf" with user id 0 and an empty
            // parameter name.
            var userParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetUserParameterService(ctx);
            var value = userParameterService.Load(ctx, "IsTestOutputPdf", 0, "");
            // This returns true only when the parameter is exactly "true".
            return !ObjectUtils.IsNullOrEmptyOrWhiteSpace(value) && value == "true";
        }

        private void ExportPrintInf(Context ctx, EKDReport report)
        {
            // Collects each sheet's stored print setting text into a dictionary keyed by the
            // sheet's FIndex and saves it as RptPrintInfo on the workbook extended property. A
            // report without sheets is left unchanged.
            var sheetViews = report.Sheets;
            if (sheetViews.Count > 0)
            {
                WorkBookExtProperty workBookExtProperty = report.GetEKDReportWorkBookExtProperty();
                workBookExtProperty = workBookExtProperty ?? new WorkBookExtProperty();
                var dicRptPrintInfo = new Dictionary<int, string>();
                foreach (EKDSheet sheetView in sheetViews)
                {
                    var printInfo = GetPrintInfos(ctx, report.FIsSample, sheetView.FSheetID.ToString(),
                        sheetView.FSampleSheetID.ToString());
                    // Sheets with no stored setting are left out. If two sheets share an FIndex,
                    // the first one met keeps its entry.
                    if (!dicRptPrintInfo.ContainsKey(sheetView.FIndex) && !string.IsNullOrEmpty(printInfo))
                    {
                        dicRptPrintInfo.Add(sheetView.FIndex, printInfo);
                    }
                }
                workBookExtProperty.RptPrintInfo = dicRptPrintInfo;
                report.SetWorkBookExtProperty(workBookExtProperty);
            }
        }

        private void ExportVerification(Context ctx, EKDReport report)
        {
            // Copies this report's verification rules from kds_rptverification into a new
            // RptVerificationCollection on the workbook extended property. Each rule is tagged
            // with the FIndex of the sheet it belongs to, and this collection replaces any
            // collection stored before.
            var rptId = report.FRptID.ToString();
            var sheetViews = report.Sheets;
            if (sheetViews.Count > 0)
            {
                WorkBookExtProperty workBookExtProperty = report.GetEKDReportWorkBookExtProperty();
                workBookExtProperty = workBookExtProperty ?? new WorkBookExtProperty();
                RptVerificationCollection rptVerificationCollection_New = new RptVerificationCollection();
                var vfields = "FID,FSHEETID,FCONTROLNODE,FCONTROLSTRENGTH,FCODE,FNAME,FFORMULA,FMESSAGE";
                // The filter embeds the report's Guid text in quotes, so the query returns the
                // rules for all sheets of this report at once.
                var vfilter = String.Format("FRPTID='{0}'", rptId);
                DataTable rptVerificationInfo = CommonFunction.GetInfoWithQueryService(ctx, "kds_rptverification", vfields, vfilter);
                for (int i = 0; i < rptVerificationInfo.Columns.Count; i++)
                {
                    // Column names are lowercased so the lowercase indexers used below match,
                    // whatever case the query service returns.
                    rptVerificationInfo.Columns[i].ColumnName = rptVerificationInfo.Columns[i].ColumnName.ToLowerInvariant();
                }
                foreach (EKDSheet sheetView in sheetViews)
                {
                    var sheetId = sheetView.FSheetID.ToString();
                    // Rules are matched to a sheet by comparing the stored sheet id text with the
                    // sheet Guid's ToString form; rules for sheets not in the report are dropped.
                    var query = from e in rptVerificationInfo.AsEnumerable()
                                where e["fsheetid"].ToString() == sheetId
                                select e;
                    foreach (var rptVerificationEntity in query)
                    {
                        var rptVerificationObj = new RptVerificationEntry();
                        // Control node and strength go through Convert.ToInt32 on their text, so a
                        // non-numeric value throws and stops the export.
                        rptVerificationObj.CONTROLNODE = Convert.ToInt32(rptVerificationEntity["fcontrolnode"].ToString());
                        rptVerificationObj.CONTROLSTRENGTH = Convert.ToInt32(rptVerificationEntity["fcontrolstrength"].ToString());
                        rptVerificationObj.Code = rptVerificationEntity["fcode"].ToString();
                        rptVerificationObj.Name = rptVerificationEntity["fname"].ToString();
                        rptVerificationObj.Formula = rptVerificationEntity["fformula"].ToString();
                        rptVerificationObj.Message = rptVerificationEntity["fmessage"].ToString();
                        rptVerificationObj.SheetIndex = sheetView.FIndex;
                        rptVerificationCollection_New.Add(rptVerificationObj);
                    }
                }
                workBookExtProperty.RptVerificationCollection = rptVerificationCollection_New;
                report.SetWorkBookExtProperty(workBookExtProperty);
            }
        }

        public List<KDSReportPdfFileInfo> ExportToPdfFile(Context ctx, List<string> lstTemplateId, long acctBookId, int year, int period)
        {
            // Builds one PDF per visible, non-empty sheet of every report found for the templates,
            // account book, year and period. It returns file name, full path, report cycle and
            // sheet name for each PDF, or an empty list when no report matches.
            var files = new List<KDSReportPdfFileInfo>();

            var rptIds = GetRptIdList(ctx, lstTemplateId, acctBookId, year, period);
            if (rptIds.Count == 0)
            {
                return files;
            }

            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);

            foreach (var objRpt in lstEkdReport)
            {
                using (var spread = objRpt.TurnToSpread())
                {
                    objRpt.InitKDSStyle(spread);

                    foreach (SheetView sheet in spread.Sheets)
                    {
                        // The helper sheet named LastEmptySheet and hidden sheets are not printed;
                        // sheets without data in either direction are skipped too.
                        if (!sheet.Visible || sheet.SheetName == "LastEmptySheet")
                        {
                            continue;
                        }
                        if (sheet.NonEmptyColumnCount == 0 || sheet.NonEmptyRowCount == 0)
                        {
                            continue;
                        }
                        try
                        {
                            // Random Guid names keep PDFs of sheets with the same name, or of
                            // repeated exports, from overwriting each other.
                            var fileName = Guid.NewGuid().ToString() + ".pdf";
                            var filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                            List<EKDSheet> sheetFormats = objRpt.Sheets;
                            // The report sheet is found by name to read its stored print settings;
                            // First throws if no report sheet has that name.
                            var sheetFormat = sheetFormats.First(s => s.FName == sheet.SheetName);
                            // The first attempt uses the sheet's stored print settings, adjusted
                            // for PDF output.
                            var printInfo = this.GetPrintInfo(ctx, objRpt.FIsSample, sheetFormat.FSheetID.ToString(), sheetFormat.FSampleSheetID.ToString(), true);
                            printInfo.PdfFileName = filePath;
                            sheet.PrintInfo = printInfo;

                            // The sheet is printed through SafePrint by its index in the spread,
                            // and the output goes to the file named in PdfFileName.
                            spread.SafePrint(spread, spread.Sheets.IndexOf(sheet));
                            files.Add(new KDSReportPdfFileInfo() { FileName = fileName, FileFullPath = filePath, ReportCycle = objRpt.FCycleID, ReportName = sheet.SheetName });
                        }
                        catch (Exception e)
                        {
                            // On failure the error is logged and the sheet is printed once more
                            // with a new file name and the plain landscape, horizontally centered
                            // settings. An exception in this second try is not caught here.
                            LoggerWithContext.Error(ctx, "KDS", e.Message, e);

                            // 打印失败时改用横向居中的默认打印设置再尝试一次
                            var fileName = Guid.NewGuid().ToString() + ".pdf";
                            var filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                            List<EKDSheet> sheetFormats = objRpt.Sheets;
                            var sheetFormat = sheetFormats.First(s => s.FName == sheet.SheetName);
                            var printInfo = this.GetPrintInfo(ctx, objRpt.FIsSample, sheetFormat.FSheetID.ToString(), sheetFormat.FSampleSheetID.ToString(), false);
                            printInfo.PdfFileName = filePath;
                            sheet.PrintInfo = printInfo;

                            spread.SafePrint(spread, spread.Sheets.IndexOf(sheet));
                            files.Add(new KDSReportPdfFileInfo() { FileName = fileName, FileFullPath = filePath, ReportCycle = objRpt.FCycleID, ReportName = sheet.SheetName });
                        }
                    }
                }
            }

            return files;
        }

        private List<Tuple<string, string>> TestOutputPdf(Context ctx, EKDReport report)
        {
            // Same per-sheet PDF output as ExportToPdfFile for a single report, used by the .fml
            // export when the test parameter is on. It returns (file name, full path) pairs so
            // they can join the .fml file list and zip.
            var files = new List<Tuple<string, string>>();
            using (var spread = report.TurnToSpread())
            {
                report.InitKDSStyle(spread);


                foreach (SheetView sheet in spread.Sheets)
                {
                    if (!sheet.Visible || sheet.SheetName == "LastEmptySheet")
                    {
                        continue;
                    }
                    if (sheet.NonEmptyColumnCount == 0 || sheet.NonEmptyRowCount == 0)
                    {
                        continue;
                    }
                    try
                    {
                        var fileName = Guid.NewGuid().ToString() + ".pdf";
                        var filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                        List<EKDSheet> sheetFormats = report.Sheets;
                        var sheetFormat = sheetFormats.First(s => s.FName == sheet.SheetName);
                        var printInfo = this.GetPrintInfo(ctx, report.FIsSample, sheetFormat.FSheetID.ToString(), sheetFormat.FSampleSheetID.ToString(), true);
                        printInfo.PdfFileName = filePath;
                        sheet.PrintInfo = printInfo;
                        spread.SafePrint(spread, spread.Sheets.IndexOf(sheet));
                        files.Add(new Tuple<string, string>(fileName, filePath));
                    }
                    catch (Exception e)
                    {
                        LoggerWithContext.Error(ctx, "KDS", e.Message, e);

                        // 打印失败时改用横向居中的默认打印设置再尝试一次
                        var fileName = Guid.NewGuid().ToString() + ".pdf";
                        var filePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                        List<EKDSheet> sheetFormats = report.Sheets;
                        var sheetFormat = sheetFormats.First(s => s.FName == sheet.SheetName);
                        var printInfo = this.GetPrintInfo(ctx, report.FIsSample, sheetFormat.FSheetID.ToString(), sheetFormat.FSampleSheetID.ToString(), false);
                        printInfo.PdfFileName = filePath;
                        sheet.PrintInfo = printInfo;

                        spread.SafePrint(spread, spread.Sheets.IndexOf(sheet));
                        files.Add(new Tuple<string, string>(fileName, filePath));
                    }
                }
            }

            return files;
        }

        private PrintInfo GetPrintInfo(Context ctx, bool isSample, string sheetId, string sampleSheetID, bool isUseSmartPrint)
        {
            // With isUseSmartPrint, the stored or default settings are kept for margins, paper and
            // header text, and only the output is switched to a new PDF file with no borders,
            // headers or preview. Without it, a fresh landscape setting centered horizontally is
            // returned, ignoring anything stored.
            if (isUseSmartPrint)
            {
                var printInfo = this.GetPrintInfo(ctx, isSample, sheetId, sampleSheetID);

                printInfo.ShowBorder = false;
                printInfo.ShowColumnHeader = PrintHeader.Hide;
                printInfo.ShowRowHeader = PrintHeader.Hide;
                printInfo.PrintToPdf = true;
                printInfo.PdfWriteMode = PdfWriteMode.New;
                printInfo.PdfWriteTo = PdfWriteTo.File;
                printInfo.Preview = false;
                return printInfo;
            }

            return new PrintInfo()
            {
                ShowBorder = false,
                ShowColumnHeader = PrintHeader.Hide,
                ShowRowHeader = PrintHeader.Hide,
                PrintToPdf = true,
                PdfWriteMode = PdfWriteMode.New,
                PdfWriteTo = PdfWriteTo.File,
                Preview = false,
                Centering = Centering.Horizontal,
                Orientation = PrintOrientation.Landscape
            };
        }

        private static List<string> GetRptIdList(Context ctx, List<string> lstTemplateId, long acctBookId, int year, int period)
        {
            // Finds the ids of reports made from the given templates for the account book's
            // organisation, currency and accounting system in the given year. An empty template
            // list returns an empty list without querying.
            var rptIds = new List<string>();

            if (lstTemplateId.Count == 0)
            {
                return rptIds;
            }

            var sql = new StringBuilder();

            // Only strings that parse as Guid are placed into the IN list; this filter is what
            // allows the ids to be written straight into the SQL text.
            var validTemplateIds = lstTemplateId.Where(id => Guid.TryParse(id, out _));
            // For template ids "a" and "b" the join gives IN('a','b'). The report must also have
            // FCURRUNITID = 1, and its organisation, currency and accounting system must match the
            // account book's.
            sql.AppendFormat(@"select R.FRPTID from T_KDS_RPT R INNER JOIN T_BD_ACCOUNTBOOK AB on R.FORGID=AB.FACCOUNTORGID AND R.FCURRENCYID=AB.FCURRENCYID AND R.FACCTSYSTEMID=AB.FACCTSYSTEMID
                where R.FCURRUNITID=1 AND R.FSAMPLEID IN('{0}') and R.FYEAR=@FYEAR and AB.FBOOKID=@FBOOKID ", String.Join("','", validTemplateIds));

            // The OR group matches monthly reports of the exact period, quarterly reports of the
            // quarter that contains that period, and yearly reports regardless of period.
            sql.Append("AND(");

            // 月度/期
            sql.AppendFormat("(R.FCYCLEID={0} and R.FPERIOD=@FPERIOD) ", (int)KDSEnums.enuCycle.ctMonthCycle);
            sql.Append(" OR ");

            // 季度
            sql.AppendFormat("(R.FCYCLEID={0} and R.FPERIOD=@QUARTERFPERIOD) ", (int)KDSEnums.enuCycle.ctQuarterCycle);
            sql.Append(" OR ");

            sql.AppendFormat("(R.FCYCLEID={0}) ", (int)KDSEnums.enuCycle.ctYearCycle);

            sql.Append(")");

            var pars = new List<SqlParam>();
            // 期间取值
            pars.Add(new SqlParam("@FYEAR", KDDbType.Int32, year));
            pars.Add(new SqlParam("@FBOOKID", KDDbType.Int64, acctBookId));
            pars.Add(new SqlParam("@FPERIOD", KDDbType.Int32, period));
            // The month period is turned into its quarter, e.g. period 8 gives quarter 3, so
            // quarterly reports match.
            pars.Add(new SqlParam("@QUARTERFPERIOD", KDDbType.Int32, GetQuarterPeriodByMonth(period)));

            using (var iterator = DBUtils.ExecuteReader(ctx, sql.ToString(), pars))
            {
                while (iterator.Read())
                {
                    // Ids are read as strings because the caller turns them back into Guids for
                    // GetReportDetail.
                    rptIds.Add(Convert.ToString(iterator["FRPTID"]));
                }
            }

            return rptIds;
        }

        private static int GetQuarterPeriodByMonth(int monthPeriod)
        {
            // Maps month 1-3 to 1, 4-6 to 2, 7-9 to 3 and 10-12 to 4. Any value outside 1-12,
            // including 0 or 13, gives 1.
            int quarterIndex = 1;

            if (monthPeriod >= 1 && monthPeriod <= 3)
            {
                quarterIndex = 1;
            }
            else if (monthPeriod >= 4 && monthPeriod <= 6)
            {
                quarterIndex = 2;
            }
            else if (monthPeriod >= 7 && monthPeriod <= 9)
            {
                quarterIndex = 3;
            }
            else if (monthPeriod >= 10 && monthPeriod <= 12)
            {
                quarterIndex = 4;
            }

            return quarterIndex;

        }

        #region 导出模板

        public List<string> ExportFixLocalTemplateToExcel(Context ctx, string[] rptIds)
        {
            // Produces a fixed-position import template: the report's own sheets with every
            // formula removed so the cells keep only values. An instruction sheet and a property
            // sheet are put in front, and the workbook is saved as .xls with a template-style name
            // that has no timestamp.
            var lstResultFiles = new List<string>();
            var lstCompressFile = new List<string>();
            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);
            foreach (var objRpt in lstEkdReport)
            {
                using (var spread = objRpt.TurnToSpread())
                {
                    objRpt.InitKDSStyle(spread);
                    foreach (SheetView objSheet in spread.Sheets)
                    {
                        for (int i = 0; i < objSheet.NonEmptyRowCount; i++)
                        {
                            for (int j = 0; j < objSheet.NonEmptyColumnCount; j++)
                            {
                                // Removing the formulas means values typed into the template
                                // cannot be overwritten by recalculation; on import the cell
                                // coordinates of these sheets are used directly.
                                if (!string.IsNullOrWhiteSpace(objSheet.Cells[i, j].Formula))
                                {
                                    objSheet.Cells[i, j].Formula = string.Empty;
                                }
                            }
                        }


                    }
                    //指引
                    var instructionMsg = GetInstructionMsg(ctx, objRpt);
                    // GetInstructionMsg always appends some lines, so the instruction sheet
                    // normally becomes sheet 0 and the property sheet is then inserted at index 1.
                    // The import skips the instruction sheet because all its text is in one
                    // column.
                    if (!string.IsNullOrWhiteSpace(instructionMsg))
                    {
                        SheetView instructionSheet = GetInstructionSheet(instructionMsg);
                        spread.Sheets.Insert(0, instructionSheet);
                    }

                    //报表属性
                    spread.Sheets.Insert(1, GetRptPropertySheet(ctx, objRpt, KDSEnums.RptExportType.FixLocalTemplateExport));

                    var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.FixLocalTemplateExport, lstResult, KDSEnums.ExcelType.xls.ToString());
                    rptData = PathUtils.GetValidFileName(rptData);
                    string rptFilePath;
                    // Saved as .xls with no formulas through the overload without context; the
                    // formulas were already removed above.
                    if (this.SaveExcel(rptData, spread, KDSEnums.ExcelType.xls.ToString(), out rptFilePath))
                    {
                        lstResultFiles.Add(rptData);
                        lstCompressFile.Add(rptFilePath);
                    }


                }
            }
            if (rptIds.Length > 1)
            {
                lstResultFiles.Clear();
                var now = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<string> lstAfterCompressFile = new List<string>();
                this.CompressFile(ctx, lstCompressFile, lstAfterCompressFile,
                    ResManager.LoadKDString("报表固定位置数据模板批量引出", "002408030037371", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), now);
                lstResultFiles.AddRange(lstAfterCompressFile);
            }
            // Cleared after all reports are done; ClearCache works on the calculation service's
            // cache in the context.
            KDSCalSvcCommonFunction.ClearCache(ctx);
            return lstResultFiles;
        }

        private FarPoint.Win.Spread.SheetView DataTableToSheetView(DataTable dt)
        {
            // Turns a table from GetRptItemToDataSet into a sheet: 150-pixel columns, the table's
            // values copied cell by cell, and the first two rows styled as header rows. The sheet
            // is unprotected so users can fill it in.
            var retSheet = new SheetView(dt.TableName);
            retSheet.DefaultStyle.Font = new System.Drawing.Font(FONT_STYLE, 11);
            retSheet.Protect = false;
            if (retSheet.RowCount < dt.Rows.Count)
            {
                retSheet.RowCount = dt.Rows.Count;
            }

            if (retSheet.ColumnCount < dt.Columns.Count)
            {
                retSheet.ColumnCount = dt.Columns.Count;
            }

            var side = new ComplexBorderSide(System.Drawing.Color.Black, 1, System.Drawing.Drawing2D.DashStyle.Solid);
            var border = new ComplexBorder(side, side, side, side);
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                retSheet.Columns[i].Width = 150;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    // Rows 0 and 1 are the code row and the caption row, given a border and a
                    // light blue background; data starts at row 2, which is where the import
                    // starts reading.
                    if (j <= 1)
                    {
                        retSheet.Cells[j, i].Border = border;
                        retSheet.Cells[j, i].BackColor = ExcelHelper.String2Color("#C5D9F1");
                        retSheet.Cells[j, i].ForeColor = ExcelHelper.String2Color("#000000");
                    }
                    retSheet.SetValue(j, i, dt.Rows[j][i]);
                }
            }

            // Two leading and two trailing rows and columns are frozen, keeping the code and
            // caption rows in view while scrolling.
            retSheet.FrozenColumnCount = 2;
            retSheet.FrozenRowCount = 2;
            retSheet.FrozenTrailingColumnCount = 2;
            retSheet.FrozenTrailingRowCount = 2;

            retSheet.PrintInfo.ShowColumnHeader = PrintHeader.Hide;
            retSheet.PrintInfo.ShowRowHeader = PrintHeader.Hide;

            return retSheet;
        }

        public List<string> ExportRptItemTemplateToExcel(Context ctx, string[] rptIds)
        {
            // Produces a report-item import template. It starts from an empty spread, so the
            // report layout is not included: only the instruction sheet, the property sheet and
            // one sheet per item data table. The file is saved as .xls and zipped when several ids
            // were passed.
            var lstResultFiles = new List<string>();
            var lstCompressFile = new List<string>();
            var lstResult = new List<Tuple<int, long, string>>();
            var reportInfoService = new KDSReportInfoService();
            var lstEkdReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rptIds.Select(p => new Guid(p)).ToList(), true);
            foreach (var objRpt in lstEkdReport)
            {
                using (var spread = new FpSpread())
                {
                    //指引
                    var instructionMsg = GetInstructionMsg(ctx, objRpt);
                    if (!string.IsNullOrWhiteSpace(instructionMsg))
                    {
                        var instructionSheet = GetInstructionSheet(instructionMsg);
                        spread.Sheets.Insert(0, instructionSheet);
                    }

                    //报表属性
                    spread.Sheets.Insert(1, GetRptPropertySheet(ctx, objRpt, KDSEnums.RptExportType.RptItemTemplateExport));

                    //报表项目数据
                    var dctRoptItem = objRpt.GetEKDReportItemList();
                    Dictionary<string, string> dctRptItemNumberName;
                    Dictionary<string, string> dctDataTypeNumberName;
                    Dictionary<string, string> dctDimensionDataNumberName;
                    // Item, data type and dimension names are looked up by number so the data
                    // tables can show readable names next to the codes.
                    this.GetItemNumberNameGroup(ctx, dctRoptItem, out dctRptItemNumberName, out dctDataTypeNumberName, out dctDimensionDataNumberName);
                    var dataset = objRpt.GetRptItemToDataSet(dctRptItemNumberName, dctDataTypeNumberName, dctDimensionDataNumberName);
                    // Each DataTable becomes a sheet named after the table; the import maps a
                    // sheet back to a report sheet by that name.
                    foreach (DataTable dt in dataset.Tables)
                    {
                        spread.Sheets.Add(this.DataTableToSheetView(dt));
                    }

                    var rptData = this.FormartFileName(ctx, objRpt, KDSEnums.RptExportType.RptItemTemplateExport, lstResult, KDSEnums.ExcelType.xls.ToString());
                    rptData = PathUtils.GetValidFileName(rptData);
                    string rptFilePath;
                    if (this.SaveExcel(rptData, spread, KDSEnums.ExcelType.xls.ToString(), out rptFilePath))
                    {
                        lstResultFiles.Add(rptData);
                        lstCompressFile.Add(rptFilePath);
                    }

                }
            }
            if (rptIds.Length > 1)
            {
                lstResultFiles.Clear();
                var now = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);
                List<string> lstAfterCompressFile = new List<string>();
                this.CompressFile(ctx, lstCompressFile, lstAfterCompressFile,
                    ResManager.LoadKDString("报表项目数据模板批量引出", "002408030037372", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), now);
                lstResultFiles.AddRange(lstAfterCompressFile);
            }

            KDSCalSvcCommonFunction.ClearCache(ctx);
            return lstResultFiles;
        }

        private SheetView GetInstructionSheet(string message)
        {
            // Builds a sheet named with the localized instruction title. Six empty rows come
            // first, then one row per line of the message, all in column 0; keeping the text in
            // one column is what makes the import's BuildTable skip this sheet.
            var sheetView = new SheetView(ResManager.LoadKDString("引入模板说明", "002037030014440", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            sheetView.DefaultStyle.Font = new Font(FONT_STYLE, FONT_SIZE);
            sheetView.Protect = false;
            sheetView.AddUnboundRows(sheetView.NonEmptyRowCount, 6);
            var msgArr = message.Split('\n');
            // On a new sheet NonEmptyRowCount is 0, so the text starts at row 6.
            var nextIndex = sheetView.NonEmptyRowCount + 6;
            foreach (var item in msgArr)
            {
                sheetView.AddRows(nextIndex, 1);
                sheetView.SetValue(nextIndex, 0, item);
                nextIndex++;
            }
            return sheetView;
        }

        private static string GetInstructionMsg(Context ctx, EKDReport rpt)
        {
            // Text shown on the instruction sheet: fixed guidance lines, two blank lines, then the
            // template's name, number, type and accounting system, plus scope, organisation or
            // profit center lines depending on the report type. Lookups that find nothing simply
            // leave out their lines.
            EKDReport sheetReport = null;
            if (!rpt.FIsSample)
            {
                var reportInfoService = new KDSReportInfoService();
                // A report shows its template's name and number, so the template is loaded through
                // FSampleID; a template is used as it is.
                sheetReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rpt.FSampleID, true);
            }
            else
            {
                sheetReport = rpt;
            }
            var msg = new StringBuilder();
            msg.AppendLine(ResManager.LoadKDString("模板前两行不允许修改", "002408000007473", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            msg.AppendLine(ResManager.LoadKDString("带*的字段为必填字段，编码字段必须与Cloud系统中相对应基础资料的编码一致", "002408000007474", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            msg.AppendLine(string.Empty);
            msg.AppendLine(string.Empty);
            msg.AppendLine(string.Format(ResManager.LoadKDString("报表模板名称：{0}", "002408000008317", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), sheetReport.FName));
            msg.AppendLine(string.Format(ResManager.LoadKDString("报表模板编码：{0}", "002408000008318", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), sheetReport.FNumber));
            msg.AppendLine(string.Format(ResManager.LoadKDString("报表类型名称：{0}", "002408000008319", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), CommonHelper.GetFormNameByRptType(sheetReport.FRptType)));
            var acctSys = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "Org_AccountSystem", "FNumber,FName",
                string.Format("FAcctSystemId={0}", sheetReport.FAcctSystemId)).FirstOrDefault();
            if (acctSys != null)
            {
                msg.AppendLine(string.Format(ResManager.LoadKDString("核算体系名称：{0}", "002408000008320", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), acctSys["FName"]));
                msg.AppendLine(string.Format(ResManager.LoadKDString("核算体系编码：{0}", "002408000008321", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), acctSys["FNumber"]));
            }
            // Scope type and scope lines are added only when the template loads as a CREKDReport;
            // other report objects skip this block without error.
            if (rpt.FRptType == KDSEnums.enuReportType.rtCustmStatement ||
                rpt.FRptType == KDSEnums.enuReportType.rtContrastStatement ||
                rpt.FRptType == KDSEnums.enuReportType.rtStandardCapStat ||
                rpt.FRptType == KDSEnums.enuReportType.rtCustmSummaryStat ||
                rpt.FRptType == KDSEnums.enuReportType.rtCustmStatement)
            {
                var crReport = sheetReport as CREKDReport;
                if (crReport != null)
                {
                    var scopeType = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "CR_ScopeType", "FNumber,FName",
                        string.Format("FID={0}", crReport.FScopeTypeId)).FirstOrDefault();
                    if (scopeType != null)
                    {
                        // The lookup selects FNumber then FName, so index 1 is the name and index
                        // 0 the number.
                        msg.AppendLine(string.Format(ResManager.LoadKDString("合并方案名称：{0}", "002408000008322", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), scopeType[1]));
                        msg.AppendLine(string.Format(ResManager.LoadKDString("合并方案编码：{0}", "002408000008323", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), scopeType[0]));
                    }
                    var scope = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "CR_Scope", "FNumber,FName",
                        string.Format("FEntryId={0}", crReport.FScopeId)).FirstOrDefault();
                    if (scope != null)
                    {
                        msg.AppendLine(string.Format(ResManager.LoadKDString("合并范围名称：{0}", "002408000008324", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), scope[1]));
                        msg.AppendLine(string.Format(ResManager.LoadKDString("合并范围编码：{0}", "002408000008325", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), scope[0]));
                    }
                }
            }
            // Contrast statements are in this list and in the scope list above, so they get both
            // scope and organisation lines.
            if (rpt.FRptType == KDSEnums.enuReportType.rtSummaryStatement ||
                rpt.FRptType == KDSEnums.enuReportType.rtCostPartial ||
                rpt.FRptType == KDSEnums.enuReportType.rtContrastStatement)
            {
                var org = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "ORG_Organizations", "FNumber,FName",
                            string.Format("FOrgId={0}", sheetReport.FOrgId)).FirstOrDefault();
                if (org != null)
                {
                    msg.AppendLine(string.Format(ResManager.LoadKDString("所属组织名称：{0}", "002408000008326", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), org[1]));
                    msg.AppendLine(string.Format(ResManager.LoadKDString("所属组织编码：{0}", "002408000008327", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), org[0]));
                }
            }
            if (rpt.FRptType == KDSEnums.enuReportType.rtProfitCenter)
            {
                var profitCenter = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "BD_ProfitCenter", "FNumber,FName",
                            string.Format("FProfitCenterID={0}", sheetReport.FProfitCenterId)).FirstOrDefault();
                if (profitCenter != null)
                {
                    msg.AppendLine(string.Format(ResManager.LoadKDString("利润中心名称：{0}", "002408000008328", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), profitCenter[1]));
                    msg.AppendLine(string.Format(ResManager.LoadKDString("利润中心编码：{0}", "002408000008329", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), profitCenter[0]));
                }
            }
            return msg.ToString();
        }

        private SheetView GetRptPropertySheet(Context ctx, EKDReport rpt, KDSEnums.RptExportType exportType)
        {
            // Builds the property sheet from GetRptPropertyTable: code row, caption row, then the
            // value row. Rows 0-1 are blue header cells; in later rows the first three columns
            // (template type, template id, report type) are grey because the export fills them and
            // the import depends on them.
            var sheetView = new SheetView(ResManager.LoadKDString("报表属性", "002408000007475", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            sheetView.DefaultStyle.Font = new Font(FONT_STYLE, FONT_SIZE);
            sheetView.Protect = false;
            var dt = GetRptPropertyTable(ctx, rpt, exportType);
            var side = new ComplexBorderSide(System.Drawing.Color.Black, 1, System.Drawing.Drawing2D.DashStyle.Solid);
            var border = new ComplexBorder(side, side, side, side);

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                sheetView.Columns[i].Width = 150;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    if (j <= 1)
                    {
                        sheetView.Cells[j, i].Border = border;
                        sheetView.Cells[j, i].BackColor = ExcelHelper.String2Color("#C5D9F1");
                        sheetView.Cells[j, i].ForeColor = ExcelHelper.String2Color("#000000");
                    }
                    else if (i <= 2)
                    {
                        sheetView.Cells[j, i].BackColor = ExcelHelper.String2Color("#A6A6A6");
                        sheetView.Cells[j, i].ForeColor = ExcelHelper.String2Color("#000000");
                    }
                    sheetView.SetValue(j, i, dt.Rows[j][i]);
                }
            }
            return sheetView;
        }

        private DataTable GetRptPropertyTable(Context ctx, EKDReport rpt, KDSEnums.RptExportType exportType)
        {
            // Produces a three-row table: row 0 holds the field codes, row 1 the localized
            // captions, row 2 the values. On import the codes become column names, and
            // BuildInputRptProperty reads the value row through them.
            EKDReport sheetReport = null;
            if (!rpt.FIsSample)
            {
                var reportInfoService = new KDSReportInfoService();
                sheetReport = reportInfoService.GetReportDetail(ctx, new KDSContext { SubSystemName = "CR" }, rpt.FSampleID, true);
            }
            else
            {
                sheetReport = rpt;
            }
            var dt = new DataTable(ResManager.LoadKDString("报表属性", "002408000007475", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));

            var dcFTemplateType = new DataColumn("FTemplateType");
            dt.Columns.Add(dcFTemplateType);
            var dcFRptTemplateID = new DataColumn("FRptTemplateID");
            dt.Columns.Add(dcFRptTemplateID);
            var dcFRptType = new DataColumn("FRptType");
            dt.Columns.Add(dcFRptType);
            var dcFAcctPolicyName = new DataColumn("FAcctPolicyName");
            dt.Columns.Add(dcFAcctPolicyName);
            var dcFAcctPolicyNumber = new DataColumn("FAcctPolicyNumber");
            dt.Columns.Add(dcFAcctPolicyNumber);
            var dcFYear = new DataColumn("FYear");
            dt.Columns.Add(dcFYear);
            var dcFPeriod = new DataColumn("FPeriod");
            dt.Columns.Add(dcFPeriod);
            var dcFCurrencyName = new DataColumn("FCurrencyName");
            dt.Columns.Add(dcFCurrencyName);
            var dcFCurrencyNumber = new DataColumn("FCurrencyNumber");
            dt.Columns.Add(dcFCurrencyNumber);
            var dcFCurrUnitName = new DataColumn("FCurrUnitName");
            dt.Columns.Add(dcFCurrUnitName);
            var dcFCurrUnitNumber = new DataColumn("FCurrUnitNumber");
            dt.Columns.Add(dcFCurrUnitNumber);

            var drNumber = dt.NewRow();
            // The code row repeats the column names so they appear in the sheet; BuildTable turns
            // row 0 back into column names when the sheet is read.
            drNumber[dcFTemplateType] = "FTemplateType";
            drNumber[dcFRptTemplateID] = "FRptTemplateID";
            drNumber[dcFRptType] = "FRptType";
            drNumber[dcFAcctPolicyName] = "FAcctPolicyName";
            drNumber[dcFAcctPolicyNumber] = "FAcctPolicyNumber";
            drNumber[dcFYear] = "FYear";
            drNumber[dcFPeriod] = "FPeriod";
            drNumber[dcFCurrencyName] = "FCurrencyName";
            drNumber[dcFCurrencyNumber] = "FCurrencyNumber";
            drNumber[dcFCurrUnitName] = "FCurrUnitName";
            drNumber[dcFCurrUnitNumber] = "FCurrUnitNumber";
            dt.Rows.Add(drNumber);

            var drHeader = dt.NewRow();
            // A trailing asterisk in a caption marks the field as required; BuildInputRptProperty
            // rejects the file when those values are empty.
            drHeader[dcFTemplateType] = ResManager.LoadKDString("填充类型*", "002408000007499", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFRptTemplateID] = ResManager.LoadKDString("报表模板ID*", "002408000007478", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFRptType] = ResManager.LoadKDString("报表类型ID*", "002408000007480", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFAcctPolicyName] = ResManager.LoadKDString("会计政策名称", "002408000007491", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFAcctPolicyNumber] = ResManager.LoadKDString("会计政策编码*", "002408000007492", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFYear] = ResManager.LoadKDString("年度*", "002408000007493", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFPeriod] = ResManager.LoadKDString("期间*", "002408000007494", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFCurrencyName] = ResManager.LoadKDString("币别名称", "002408000007495", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFCurrencyNumber] = ResManager.LoadKDString("币别编码*", "002408000007496", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFCurrUnitName] = ResManager.LoadKDString("金额单位名称", "002408000007497", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            drHeader[dcFCurrUnitNumber] = ResManager.LoadKDString("金额单位编码*", "002408000007498", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            dt.Rows.Add(drHeader);

            // The template type text written here is compared word for word with the localized
            // "fixed position" or "report item" text on import.
            var newRow = dt.NewRow();
            //填充类型
            if ((exportType == KDSEnums.RptExportType.FixLocalTemplateExport))
            {
                newRow[dcFTemplateType] = ResManager.LoadKDString("固定位置", "002408000007468", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            }
            else if (exportType == KDSEnums.RptExportType.RptItemTemplateExport)
            {
                newRow[dcFTemplateType] = ResManager.LoadKDString("报表项目", "002408000007469", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
            }

            //报表模板ID
            newRow[dcFRptTemplateID] = sheetReport.FRptID;
            //报表类型ID
            newRow[dcFRptType] = (int)sheetReport.FRptType;

            // Accounting policy comes from the template's organisation or consolidation scope type
            // through GetDefAcctPolicy; when none is found both policy cells stay empty.
            var acctPolicy = GetDefAcctPolicy(ctx, sheetReport);
            if (acctPolicy != null)
            {
                //会计政策编码
                newRow[dcFAcctPolicyNumber] = acctPolicy["FAcctPolicyNumber"];
                //会计政策名称
                newRow[dcFAcctPolicyName] = acctPolicy["FAcctPolicyName"];
            }

            
            // A report filters currency by its own currency id; a template uses no filter, so the
            // first currency the query returns is written.
            string filter = string.Empty;
            if (!rpt.FIsSample)
            {
                filter = string.Format("FCurrencyId={0}", rpt.FCurrencyID);
            }

            var currency = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "BD_Currency", "FNumber,FName", filter).FirstOrDefault();
            if (currency != null)
            {
                //币别编码
                newRow[dcFCurrencyNumber] = currency["FNumber"];
                //币别名称
                newRow[dcFCurrencyName] = currency["FName"];
            }

            filter = string.Empty;
            if (!rpt.FIsSample)
            {
                filter = string.Format("FID={0}", rpt.FCurrUnitID);
            }

            // Same rule for the amount unit: filtered by the report's unit id, or unfiltered for a
            // template.
            var currUnit = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "KDS_AmountUnit", "FNumber,FName", filter).FirstOrDefault();
            if (currUnit != null)
            {
                //金额单位编码
                newRow[dcFCurrUnitNumber] = currUnit["FNumber"];
                //金额单位名称
                newRow[dcFCurrUnitName] = currUnit["FName"];
            }

            dt.Rows.Add(newRow);
            return dt;
        }

        private static DynamicObject GetDefAcctPolicy(Context ctx, EKDReport report)
        {
            // Statement, cost and profit center types take the default policy of the accounting
            // system and organisation. The consolidation types take it from the scope type. Any
            // other type returns null.
            DynamicObject acctPolicy = null;
            switch (report.FRptType)
            {
                case KDSEnums.enuReportType.rtCostPartial:
                case KDSEnums.enuReportType.rtSummaryStatement:
                case KDSEnums.enuReportType.rtProfitCenter:
                    {
                        acctPolicy = KDSCalSvcCommonFunction.GetDefAcctPolicy4Kds(ctx, report.FAcctSystemId, report.FOrgId);
                        break;
                    }
                case KDSEnums.enuReportType.rtCustmStatement:
                case KDSEnums.enuReportType.rtCustmSummaryStat:
                case KDSEnums.enuReportType.rtStandardCapStat:
                case KDSEnums.enuReportType.rtContrastStatement:
                    {
                        var crReport = report as CREKDReport;
                        // The as-cast yields null when the report is not a CREKDReport, and
                        // FScopeTypeId is then read from null.
                        acctPolicy = KDSCalSvcCommonFunction.GetDefAcctPolicy4CR(ctx, crReport.FScopeTypeId);
                        break;
                    }
            }

            return acctPolicy;
        }

        private void GetItemNumberNameGroup(Context ctx, Dictionary<string, EKDItem> dctRptItem,
            out Dictionary<string, string> dctRptItemNumberName,
            out Dictionary<string, string> dctDataTypeNumberName,
            out Dictionary<string, string> dctDimensionDataNumberName)
        {
            // Fills three number-to-name maps for the given items with at most three queries:
            // report items, item data types, and dimensions when any item lists dimension numbers.
            // Each number is queried once, and a name found twice keeps the last value.
            dctRptItemNumberName = new Dictionary<string, string>();
            dctDataTypeNumberName = new Dictionary<string, string>();
            dctDimensionDataNumberName = new Dictionary<string, string>();
            var rptItemNumberHash = new HashSet<string>();
            var dataTypeNumberHash = new HashSet<string>();
            var dimensionNumberHash = new HashSet<string>();
            foreach (var item in dctRptItem.Values)
            {
                rptItemNumberHash.Add(item.FItemNumber);
                dataTypeNumberHash.Add(item.FItemDataTypeNumber);
                if (item.FRptDimensionNumbers != null)
                {
                    // Comma-separated dimension numbers are split so each dimension is looked up
                    // by itself, e.g. "D1,D2" adds D1 and D2.
                    if (item.FRptDimensionNumbers.IndexOf(',') > 0)
                    {
                        var strs = item.FRptDimensionNumbers.Split(',');
                        foreach (var str in strs)
                        {
                            dimensionNumberHash.Add(str);
                        }
                    }
                    else
                    {
                        dimensionNumberHash.Add(item.FRptDimensionNumbers);
                    }
                }
            }
            // Single quotes in numbers are doubled by EscapeSqlValue before the list is placed
            // inside the quoted IN clause.
            var rptItemLs = this.GetDyCollectionWithQueryService(ctx, "KDS_RptItem", "FNumber,FName",
                string.Format("FNumber in('{0}')", string.Join("','", rptItemNumberHash.Select(EscapeSqlValue))));
            var dataTypeLs = this.GetDyCollectionWithQueryService(ctx, "KDS_RptItemDataType", "FNumber,FName",
                string.Format("FNumber in('{0}')", string.Join("','", dataTypeNumberHash.Select(EscapeSqlValue))));
            // The dimension query is skipped when no item has dimensions, so the map stays empty
            // instead of running IN('').
            if (dimensionNumberHash.Count > 0)
            {
                var dimensionLs = this.GetDyCollectionWithQueryService(ctx, "CR_Dimension", "FNumber,FName",
                    string.Format("FNumber in('{0}')", string.Join("','", dimensionNumberHash.Select(EscapeSqlValue))));
                foreach (var item in dimensionLs)
                {
                    dctDimensionDataNumberName[item[0].ToString()] = item[1].ToString();
                }
            }
            foreach (var item in rptItemLs)
            {
                dctRptItemNumberName[item[0].ToString()] = item[1].ToString();
            }

            foreach (var item in dataTypeLs)
            {
                dctDataTypeNumberName[item[0].ToString()] = item[1].ToString();
            }
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles single quotes for a quoted SQL literal, e.g. A'B becomes A''B; null passes
            // through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        private DynamicObjectCollection GetDyCollectionWithQueryService(Context ctx, string formId, string selectKeys, string filter = "")
        {
            // Runs a query-service read of the given form's fields with an optional key-based
            // filter and returns rows indexed in the order of selectKeys.
            var param = new QueryBuilderParemeter();

            param.FormId = formId;
            param.SelectItems = SelectorItemInfo.CreateItems(selectKeys);
            param.FilterClauseWihtKey = filter;

            var service = new QueryService();

            var dy = service.GetDynamicObjectCollection(ctx, param);

            return dy;
        }

        #endregion

        #region 压缩文件
        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="files"></param>
        /// <param name="lstCompressFile">返回压缩包文件名</param>
        /// <param name="fixFileName"></param>
        /// <param name="now"></param>
        /// <param name="compressCount">递归层数</param>
        /// <param name="parentDepth"></param>
        private void CompressFile(Context ctx, List<string> files, List<string> lstCompressFile, string fixFileName, DateTime now, int compressCount = 1, int parentDepth = 0)
        {
            // The name joins the given prefix, the timestamp and, from the second archive on, a
            // counter in parentheses, e.g. prefix + 16-digit timestamp + "(2).zip". All archives
            // of one call share the timestamp.
            var rptCompressFileName = string.Format("{0}{1}{2}.zip", fixFileName, now.ToString("yyyyMMddHHmmssff"), (compressCount>1)?string.Format("({0})",compressCount):"");
            var rptFilePath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, rptCompressFileName);
            // unCompleteList starts as a copy of files and loses each file once written; when the
            // size limit is reached, what remains goes to the next archive.
            var unCompleteList = new List<string>();
            unCompleteList.AddRange(files);
            var currentCompressedFileCount = 0;
            using (var fsOut = new FileStream(rptFilePath, FileMode.Create))
            {
                using (var zipStream = new ZipOutputStream(fsOut))
                {
                    foreach (var file in files)
                    {
                        var fi = new FileInfo(file);
                        var newEntry = new ZipEntry(fi.Name);
                        // IsUnicodeText marks the entry name as Unicode, so non-ASCII report names
                        // stay readable in the archive.
                        newEntry.IsUnicodeText = true;
                        zipStream.PutNextEntry(newEntry);

                        // Each file is read whole into memory and written as one zip entry; the
                        // count grows by the uncompressed bytes read, not by the compressed size.
                        using (var stream = fi.Open(FileMode.Open))
                        {
                            var buffer = new byte[stream.Length];
                            int size = stream.Read(buffer, 0, buffer.Length);
                            zipStream.Write(buffer, 0, size);
                            currentCompressedFileCount += size;
                        }


                        unCompleteList.Remove(file);

                        // The limit is read again for every file. With the default of 5 MB the
                        // threshold is 5 × 1,048,576 = 5,242,880 bytes, so the first file that
                        // brings the total to that value or more closes this archive.
                        var maxExportRptZipSize = this.GetMaxExportRptZipSize(ctx);
                        if (currentCompressedFileCount >= 1 * 1024 * 1024 * maxExportRptZipSize)
                        {
                            // The remaining files go into the next archive through recursion with
                            // counter + 1. RecursionLimitUtils.Run receives the depth and a limit
                            // of 200; the loop then breaks so this archive holds only the files
                            // written so far.
                            var myParentDepth = parentDepth;
                            RecursionLimitUtils.Run(ref myParentDepth, 200, "RptExportService.CompressFile");
                            CompressFile(ctx, unCompleteList, lstCompressFile, fixFileName, now, compressCount + 1, myParentDepth);
                            break;
                        }

                    }
                }
            }



            // The name is added after the nested call returns, so the list ends with the first
            // archive and begins with the last one; ExportRpt sorts names afterwards.
            lstCompressFile.Add(rptCompressFileName);

        }
        #endregion

        #region
        /// <summary>
        /// 保存Excel
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="spread"></param>
        /// <param name="suffix"></param>
        /// <param name="fileFullPath"></param>
        /// <param name="isKeepFormulas"></param>
        /// <returns></returns>
        private bool SaveExcel(string fileName, FpSpread spread, string suffix, out string fileFullPath, bool isKeepFormulas = false)
        {
            // Writes the spread to an Excel file in the temp folder, with an outer SimSun 11 font
            // set first. Every sheet is unprotected and stays unprotected after this method. A
            // sheet named LastEmptySheet, matched without regard to case, is removed and disposed
            // before the save.
            spread.Font = new Font(FONT_STYLE, 11);  //最外层字体设置，缺省为宋体11号，避免导出文档的字体导致打印分页
            fileFullPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
            using (Stream stream = File.Create(fileFullPath))
            {
                //名为"LastEmptySheet"的sheet会导致下载后的报表右键刷新报错，删除后再保存
                SheetView rptLastEmptySheet = null;
                foreach (SheetView sheetView in spread.Sheets)
                {
                    sheetView.Protect = false;
                    if (StringUtils.EqualsIgnoreCase(sheetView.SheetName, "LastEmptySheet"))
                        rptLastEmptySheet = sheetView;
                }
                if (rptLastEmptySheet != null)
                    spread.Sheets.Remove(rptLastEmptySheet);
                if (rptLastEmptySheet != null) rptLastEmptySheet.Dispose();

                // Flag choice: xlsx with formulas gives UseOOXMLFormat, xlsx without gives
                // UseOOXMLFormat | NoFormulas, xls with formulas gives no flags, xls without gives
                // NoFormulas. Any suffix other than "xlsx" is saved in the binary format.
                ExcelSaveFlags excelSaveFlags = ExcelSaveFlags.NoFlagsSet;
                if (suffix == KDSEnums.ExcelType.xlsx.ToString())
                {
                    if (isKeepFormulas)
                    {
                        excelSaveFlags = ExcelSaveFlags.UseOOXMLFormat;
                    }
                    else
                    {
                        excelSaveFlags = ExcelSaveFlags.UseOOXMLFormat | ExcelSaveFlags.NoFormulas;
                    }
                }
                else
                {
                    if (!isKeepFormulas)
                    {
                        excelSaveFlags = ExcelSaveFlags.NoFormulas;
                    }
                }

                // The bool from FpSpread.SaveExcel is returned as is; the caller only records the
                // file when it is true.
                bool rtnNo = spread.SaveExcel(stream, excelSaveFlags);

                return rtnNo;

            }
        }

        private bool SaveExcelDataOnly(string fileName, FpSpread spread, string suffix, out string fileFullPath)
        {
            // Saves values without any formulas in either format, then protects every sheet again,
            // as the report spread had it, before returning.
            spread.Font = new Font("宋体", 11);  //最外层字体设置，缺省为宋体11号，避免导出文档的字体导致打印分页
            fileFullPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
            using (Stream stream = File.Create(fileFullPath))
            {
                //名为"LastEmptySheet"的sheet会导致下载后的报表右键刷新报错，删除后再保存
                SheetView rptLastEmptySheet = null;
                foreach (SheetView sheetView in spread.Sheets)
                {
                    sheetView.Protect = false;
                    if (StringUtils.EqualsIgnoreCase(sheetView.SheetName, "LastEmptySheet"))
                        rptLastEmptySheet = sheetView;
                }

                if (rptLastEmptySheet != null)
                    spread.Sheets.Remove(rptLastEmptySheet);
                if (rptLastEmptySheet != null) rptLastEmptySheet.Dispose();

                ExcelSaveFlags excelSaveFlags = ExcelSaveFlags.NoFlagsSet;
                if (suffix == KDSEnums.ExcelType.xlsx.ToString())
                {
                    excelSaveFlags = ExcelSaveFlags.UseOOXMLFormat;
                }

                // NoFormulas is added for both xls and xlsx, so the file holds only the values.
                excelSaveFlags |= ExcelSaveFlags.NoFormulas;

                var rtnNo = spread.SaveExcel(stream, excelSaveFlags);

                foreach (SheetView sheetView in spread.Sheets)
                {
                    sheetView.Protect = true;
                }

                return rtnNo;
            }
        }

        private bool SaveExcel(Context ctx, string fileName, FpSpread spread, string suffix, out string fileFullPath)
        {

            // Default Excel save: formulas that call the platform's own functions are taken off
            // the cells before saving and put back afterwards. Standard Excel formulas stay in the
            // file, and the spread ends in the same formula state it started in, with sheets
            // protected again.
            spread.Font = new Font("宋体", 11);  //最外层字体设置，缺省为宋体11号，避免导出文档的字体导致打印分页
            fileFullPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
            // The function names are read once for the whole workbook, not per sheet.
            var allKDFormulas = this.GetAllKDFormula(ctx);
            var oldSheetKds = new Dictionary<string, Dictionary<Tuple<int, int>, string>>();

            using (Stream stream = File.Create(fileFullPath))
            {
                //名为"LastEmptySheet"的sheet会导致下载后的报表右键刷新报错，删除后再保存
                SheetView rptLastEmptySheet = null;
                foreach (SheetView sheetView in spread.Sheets)
                {
                    sheetView.Protect = false;
                    // The removed formulas are stored per sheet name and cell, including those of
                    // LastEmptySheet, which is taken out right after.
                    oldSheetKds.Add(sheetView.SheetName, GetSheetViewKDFormula(sheetView, allKDFormulas));
                    if (StringUtils.EqualsIgnoreCase(sheetView.SheetName, "LastEmptySheet"))
                        rptLastEmptySheet = sheetView;
                }

                if (rptLastEmptySheet != null)
                    spread.Sheets.Remove(rptLastEmptySheet);
                if (rptLastEmptySheet != null) rptLastEmptySheet.Dispose();

                ExcelSaveFlags excelSaveFlags = ExcelSaveFlags.NoFlagsSet;
                if (suffix == KDSEnums.ExcelType.xlsx.ToString())
                {
                    excelSaveFlags = ExcelSaveFlags.UseOOXMLFormat;
                }

                // The save flags never include NoFormulas here, so every formula still on the
                // sheets is written.
                var rtnNo = spread.SaveExcel(stream, excelSaveFlags);
                // After saving, the sheets are protected again and each removed formula is written
                // back at its row and column.
                foreach (SheetView sheetView in spread.Sheets)
                {
                    sheetView.Protect = true;

                    if (oldSheetKds.ContainsKey(sheetView.SheetName))
                    {
                        foreach (var kds in oldSheetKds[sheetView.SheetName])
                        {
                            sheetView.Cells[kds.Key.Item1, kds.Key.Item2].Formula = kds.Value;
                        }
                    }
                }


                return rtnNo;
            }
        }

        private bool SaveFml(string fileName, byte[] blob, out string fileFullPath)
        {
            // Writes the serialized spread bytes to the temp folder. Only a KDException is caught,
            // which clears the path and returns false; any other I/O exception propagates.
            var isSuccess = true;
            try
            {
                fileFullPath = PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
                // OpenOrCreate writes from offset 0 into an existing file and does not truncate
                // it; the timestamped names normally mean the file is new.
                using (var fsStream = File.Open(fileFullPath, FileMode.OpenOrCreate))
                {
                    fsStream.Write(blob, 0, blob.Length);
                    fsStream.Flush();
                    fsStream.Close();
                }
            }
            catch (KDException)
            {
                fileFullPath = string.Empty;
                isSuccess = false;
            }
            return isSuccess;
        }
        #endregion

        #region 格式化文件名
        /// <summary>
        /// 格式化引出文件名
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        /// <param name="exportType"></param>
        /// <param name="idNameCacheDic"></param>
        /// <param name="suffix">后缀名</param>
        /// <returns></returns>
        private string FormartFileName(Context ctx, EKDReport report, KDSEnums.RptExportType exportType, List<Tuple<int, long, string>> idNameCacheDic, string suffix = "xls")
        {
            // The current language is set from the context first, so the localized parts of the
            // name follow the user's language.
            Kingdee.BOS.Util.CultureInfoUtils.SetCurrentLanguage(ctx);
            var orgName = string.Empty;
            var currencyName = string.Empty;
            var currUnitName = string.Empty;
            var scopeTypeName = string.Empty;
            var scopeName = string.Empty;
            var profitCenterName = string.Empty;
            var finOrgName = string.Empty;
            // Cache entries are (category, id, text): 1 organisation name, 4 organisation number,
            // 2 currency name, 3 amount unit name. Scope type and scope names are also stored
            // under 2 and profit center names under 1, so an id equal to one already cached in the
            // same category reuses that text.
            var tuple = idNameCacheDic.FirstOrDefault(p => p.Item1 == 1 && p.Item2 == report.FOrgId);
            if (tuple != null)
            {
                orgName = tuple.Item3;
            }
            else if (report.FOrgId > 0)
            {
                // Names come from the localized table filtered by the user's locale id; a missing
                // row gives an empty string, which is cached as well.
                const string orgNameSql = "select fname from t_org_organizations_l where forgid=@orgid And FLocaleId = @localeId ";
                var orgNameParameters = new SqlParam[]
                {
                    new SqlParam("@orgid", KDDbType.Int64, report.FOrgId),
                    new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                };

                orgName = DBUtils.ExecuteScalar<string>(ctx, orgNameSql, string.Empty, orgNameParameters);

                idNameCacheDic.Add(Tuple.Create(1, report.FOrgId, orgName));
            }

            var tupleFinOrgName = idNameCacheDic.FirstOrDefault(p => p.Item1 == 4 && p.Item2 == report.FOrgId);
            if (tupleFinOrgName != null)
            {
                finOrgName = tupleFinOrgName.Item3;
            }
            else if (report.FOrgId > 0)
            {
                // The organisation number is what the names call finOrgName; it comes from the
                // organisation table itself, not the localized one.
                const string orgNameSql = "select fnumber from t_org_organizations where forgid=@orgid ";
                var orgNameParameters = new SqlParam[]
                {
                    new SqlParam("@orgid", KDDbType.Int64, report.FOrgId)
                };

                finOrgName = DBUtils.ExecuteScalar<string>(ctx, orgNameSql, string.Empty, orgNameParameters);

                idNameCacheDic.Add(Tuple.Create(4, report.FOrgId, finOrgName));
            }

            var tupleCurrency = idNameCacheDic.FirstOrDefault(p => p.Item1 == 2 && p.Item2 == report.FCurrencyID);
            if (tupleCurrency != null)
            {
                currencyName = tupleCurrency.Item3;
            }
            else if (report.FCurrencyID > 0)
            {
                const string currencySql = "select FName from T_BD_Currency_L where FCurrencyId=@currencyid And FLocaleId = @localeId ";
                var currencyUnitParameters = new SqlParam[]
                {
                    new SqlParam("@currencyid", KDDbType.Int64, report.FCurrencyID),
                    new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                };

                currencyName = DBUtils.ExecuteScalar<string>(ctx, currencySql, string.Empty, currencyUnitParameters);

                idNameCacheDic.Add(Tuple.Create(2, report.FCurrencyID, currencyName));
            }

            var tupleCurrUnit = idNameCacheDic.FirstOrDefault(p => p.Item1 == 3 && p.Item2 == report.FCurrUnitID);
            if (tupleCurrUnit != null)
            {
                currUnitName = tupleCurrUnit.Item3;
            }
            else if (report.FCurrUnitID > 0)
            {
                const string currUnitSql = "select FName from T_BD_AmountUnit_L where FID=@currunitid  And FLocaleId = @localeId  ";
                var currUnitParameters = new SqlParam[]
                {
                    new SqlParam("@currunitid", KDDbType.Int64, report.FCurrUnitID),
                    new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                };

                currUnitName = DBUtils.ExecuteScalar<string>(ctx, currUnitSql, string.Empty, currUnitParameters);

                idNameCacheDic.Add(Tuple.Create(3, report.FCurrUnitID, currUnitName));
            }

            // Scope type and scope names are only looked up for CREKDReport objects; for other
            // reports they stay empty.
            var crReport = report as CREKDReport;
            if (crReport != null)
            {
                var tupleScopeType = idNameCacheDic.FirstOrDefault(p => p.Item1 == 2 && p.Item2 == crReport.FScopeTypeId);
                if (tupleScopeType != null)
                {
                    scopeTypeName = tupleScopeType.Item3;
                }
                else if (crReport.FScopeTypeId > 0)
                {
                    const string scopeTypeNameSql = "select FName from T_CR_ScopeType_L where FID=@FID And FLocaleId = @localeId ";
                    var scopeTypeParameters = new SqlParam[]
                    {
                        new SqlParam("@FID", KDDbType.Int64, crReport.FScopeTypeId),
                        new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                    };

                    scopeTypeName = DBUtils.ExecuteScalar<string>(ctx, scopeTypeNameSql, string.Empty, scopeTypeParameters);

                    idNameCacheDic.Add(Tuple.Create(2, crReport.FScopeTypeId, scopeTypeName));
                }

                var tupleScope = idNameCacheDic.FirstOrDefault(p => p.Item1 == 2 && p.Item2 == crReport.FScopeId);
                if (tupleScope != null)
                {
                    scopeName = tupleScope.Item3;
                }
                else if (crReport.FScopeId > 0)
                {
                    const string scopeNameSql = "select FName from T_CR_Scope_L where FENTRYID=@FENTRYID And FLocaleId = @localeId ";
                    var scopeParameters = new SqlParam[]
                    {
                        new SqlParam("@FENTRYID", KDDbType.Int64, crReport.FScopeId),
                        new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                    };

                    scopeName = DBUtils.ExecuteScalar<string>(ctx, scopeNameSql, string.Empty, scopeParameters);

                    idNameCacheDic.Add(Tuple.Create(2, crReport.FScopeId, scopeName));
                }

            }

            var tupleProfitCenter = idNameCacheDic.FirstOrDefault(p => p.Item1 == 1 && p.Item2 == report.FProfitCenterId);
            if (tupleProfitCenter != null)
            {
                profitCenterName = tupleProfitCenter.Item3;
            }
            else if (report.FProfitCenterId > 0)
            {
                const string orgNameSql = "select fname from T_BD_ProfitCenter_L where FProfitCenterID=@FProfitCenterID And FLocaleId = @localeId ";
                var orgNameParameters = new SqlParam[]
                {
                    new SqlParam("@FProfitCenterID", KDDbType.Int64, report.FProfitCenterId),
                    new SqlParam("localeId", KDDbType.Int32, ctx.UserLocale.LCID),
                };

                profitCenterName = DBUtils.ExecuteScalar<string>(ctx, orgNameSql, string.Empty, orgNameParameters);

                idNameCacheDic.Add(Tuple.Create(1, report.FProfitCenterId, profitCenterName));
            }

            var rptData = string.Empty;
            // Template exports get a name without a timestamp, so exporting the same template
            // again produces the same name. The pattern depends on the report type, and types in
            // none of the lists get an empty name.
            if ((exportType == KDSEnums.RptExportType.RptItemTemplateExport) || (exportType == KDSEnums.RptExportType.FixLocalTemplateExport))
            {
                var strExportType = exportType == KDSEnums.RptExportType.RptItemTemplateExport ? ResManager.LoadKDString("报表项目数据模板", "002408000007470", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR) : ResManager.LoadKDString("固定位置数据模板", "002408000007500", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
                if (report.FRptType == KDSEnums.enuReportType.rtCustmStatement ||
                    report.FRptType == KDSEnums.enuReportType.rtStandardCapStat ||
                    report.FRptType == KDSEnums.enuReportType.rtCustmSummaryStat ||
                    report.FRptType == KDSEnums.enuReportType.rtCustmStatement ||
                    report.FRptType == KDSEnums.enuReportType.rtContrastStatement)
                {
                    rptData = string.Format("{0}_{1}_{2}_{3}.{4}", scopeTypeName, scopeName, report.FName, strExportType, suffix);
                }
                // A contrast statement matches this check and the previous one; this assignment
                // comes later, so its organisation-based name is the one kept.
                if (report.FRptType == KDSEnums.enuReportType.rtSummaryStatement ||
                    report.FRptType == KDSEnums.enuReportType.rtCostPartial ||
                    report.FRptType == KDSEnums.enuReportType.rtContrastStatement)
                {
                    rptData = string.Format("{0}_{1}_{2}_{3}.{4}", finOrgName, orgName, report.FName, strExportType, suffix);
                }
                if (report.FRptType == KDSEnums.enuReportType.rtProfitCenter)
                {
                    rptData = string.Format("{0}_{1}_{2}.{3}", profitCenterName, report.FName, strExportType, suffix);
                }
            }
            else
            {
                // All other exports start with the localized year-and-period text, followed by
                // cycle name, organisation number, organisation name, currency with amount unit in
                // parentheses, report name, a 16-digit timestamp and the suffix.
                string exportTime = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx).ToString("yyyyMMddHHmmssff");
                var exportDateFormatWhenInRptExport = Kingdee.BOS.Resource.ResManager.LoadKDString("{0}年{1}期", "002408030040997", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
                exportDateFormatWhenInRptExport = exportDateFormatWhenInRptExport + " {2}_{3}_{4}_{5}({6})_{7}_{8}.{9}";
                // With a profit center the same pattern gets the profit center name inserted after
                // the cycle name, which shifts the remaining placeholders by one.
                if (string.IsNullOrWhiteSpace(profitCenterName))
                {
                    rptData = string.Format(exportDateFormatWhenInRptExport, report.FYear, report.FPeriod, report.CycleName, finOrgName, orgName, currencyName, currUnitName, report.FName, exportTime, suffix);
                }
                else
                {
                    exportDateFormatWhenInRptExport = Kingdee.BOS.Resource.ResManager.LoadKDString("{0}年{1}期", "002408030040997", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
                    exportDateFormatWhenInRptExport = exportDateFormatWhenInRptExport + " {2}_{3}_{4}_{5}_{6}({7})_{8}_{9}.{10}";
                    rptData = string.Format(exportDateFormatWhenInRptExport, report.FYear, report.FPeriod, report.CycleName, profitCenterName, finOrgName, orgName, currencyName, currUnitName, report.FName, exportTime, suffix);
                }
                // Flow statements also get the scope type and scope names in front; for reports
                // that are not a CREKDReport these are empty, leaving "__" at the start.
                if (report.FRptType == KDSEnums.enuReportType.rtFlowStatement)
                {
                    rptData = string.Format("{0}_{1}_{2}", scopeTypeName, scopeName, rptData);
                }
            }

            // Angle brackets, plus signs, spaces, colons and question marks are dropped, and
            // parentheses become underscores. "CNY(Yuan)" becomes "CNY_Yuan_", and the space after
            // the period text disappears.
            rptData = rptData.Replace("<", "").Replace(">", "").Replace("+", "").Replace(" ", "").Replace(":", "").Replace("?", "").Replace("(", "_").Replace(")", "_");
            return rptData;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 获取批量引出时每批的报表数量
        /// 如果没有从系统参数配置，默认50个
        /// 配置值大于100时，最多只支持100
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <returns></returns>
        private int GetBatchExportRptCount(Context ctx)
        {
            // Reads FBatchExportRptCount; ExecuteScalar returns the default 0 when the row is
            // missing, which then becomes 50.
            var cheSql = "SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FBatchExportRptCount'";
            var checkRuleCount = DBUtils.ExecuteScalar<int>(ctx, cheSql,0);
            if (checkRuleCount <= 0)
            {
                checkRuleCount = 50;
            }

            // Values above 100 are capped, so at most 100 reports go into one batch.
            if (checkRuleCount > 100)
            {
                checkRuleCount = 100;
            }

            return checkRuleCount;
        }

        private int GetMaxExportRptZipSize(Context ctx)
        {
            // 压缩包大小上限（M），默认5M，最大50M
            string sql = "SELECT TOP 1 FVALUE FROM T_CR_SYSPARAMETER WHERE FKEY='FMaxExportRptZipSize_MB'";
            // Reads FMaxExportRptZipSize_MB in megabytes; missing or non-positive values give 5,
            // values above 50 give 50.
            var size = DBUtils.ExecuteScalar<int>(ctx, sql, 0);
            if (size <= 0)
            {
                size = 5;
            }

            if (size > 50)
            {
                size = 50;
            }

            return size;
        }

        /// <summary>
        /// 获取报表涉及的格式公式
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private HashSet<string> GetAllKDFormula(Context ctx)
        {
            // Collects the names that mark a formula as using the platform's own functions: the
            // numbers of all custom functions, minus those named like standard Excel functions,
            // plus "itemdatatype". SaveExcel removes formulas containing any of these before the
            // Excel save.
            var outFuncService = new KDSFunctionInfoService();
            var customFuncs = outFuncService.GetCustomFuncDatas(ctx);
            var allKDSFormulas = customFuncs.Select(x => x.Number).ToList();
            // These names are left out, compared without regard to case, so a formula using only
            // standard functions such as SUM is not taken as a platform formula.
            var unArgetFormulas = new HashSet<string>()
            {
                "Date",
                "Now",
                "Sum",
                "Min",
                "Max",
                "Average",
                "Count"
            };

            var allKdFormulas = new HashSet<string>();
            foreach (var item in allKDSFormulas)
            {
                // Duplicates differing only in case are added once; the Contains call with a
                // comparer scans the set linearly.
                if (!allKdFormulas.Contains(item, StringComparer.OrdinalIgnoreCase) && !unArgetFormulas.Contains(item, StringComparer.OrdinalIgnoreCase))
                {
                    allKdFormulas.Add(item);
                }
            }
            allKdFormulas.Add("itemdatatype");

            return allKdFormulas;
        }

        private static Dictionary<Tuple<int, int>, string> GetSheetViewKDFormula(SheetView sheetView, HashSet<string> allKDFormulas)
        {
            // Returns the formulas that mention any of the given names and also clears them on the
            // sheet, so this call changes the sheet. The match is a case-insensitive substring
            // test: with "XYZ" in the set, "=XYZ(1)+2" and "=ABCXYZ()" are both removed.
            var dicResult = new Dictionary<Tuple<int, int>, string>();
            for (int i = 0; i < sheetView.NonEmptyRowCount; i++)
            {
                for (int j = 0; j < sheetView.NonEmptyColumnCount; j++)
                {
                    var cellFormula = sheetView.Cells.Get(i, j).Formula;
                    if (!string.IsNullOrWhiteSpace(cellFormula))
                    {
                        if (allKDFormulas.Any(f => cellFormula.IndexOf(f, StringComparison.OrdinalIgnoreCase) > -1))
                        {
                            sheetView.SetFormula(i, j, "");
                            dicResult.Add(new Tuple<int, int>(i, j), cellFormula);
                        }
                    }
                }
            }

            return dicResult;
        }

        #endregion

        #region 导入模板
        /// <summary>
        /// Values read from a template's property sheet and passed through validation, report
        /// building and filling. AcctSystemID is filled from the loaded template rather than from
        /// the file.
        /// </summary>
        private class InputRptProperty
        {
            public string RptTemplateID { get; set; }
            public KDSEnums.enuReportType RptType { get; set; }
            public long AcctSystemID { get; set; }
            public long ScopeTypeID { get; set; }
            public long ScopeID { get; set; }
            public long OrgID { get; set; }
            public long ProfitCenterID { get; set; }
            public long AcctPolicyID { get; set; }
            public int Year { get; set; }
            public int Period { get; set; }
            public long CurrencyID { get; set; }
            public long CurrUnitID { get; set; }
            public KDSEnums.RptExportType TemplateType { get; set; }
        }

        public IOperationResult InputRpt(Context ctx, List<Tuple<string, string>> lstFileInfo, KDSEnums.enuReportType[] filterRptTypes)
        {
            // Imports a list of (display name, file path) pairs and returns one result entry per
            // file. An error entry is added where a file fails a check, and that file is skipped
            // while the rest continue. An exception after the report was first saved deletes that
            // report and is rethrown.
            var rptInfoService = Kingdee.BOS.Contracts.ServiceFactory.GetKDSReportInfoService(ctx);
            var rptUpdateService = Kingdee.BOS.Contracts.ServiceFactory.GetKDSReportUpdateService(ctx);
            var calService = Kingdee.BOS.Contracts.ServiceFactory.GetKDSCaculateService(ctx);

            var opResult = new OperationResult();
            var dctFormMetadata = new Dictionary<string, FormMetadata>();


            // Files that cannot be read are already recorded in opResult; if none can be read the
            // whole import fails with a single extra message.
            var lstReadData = this.ReadDataFromFile(lstFileInfo, opResult);
            if (lstReadData.Count == 0)
            {
                opResult.OperateResult.Add(new OperateResult()
                {
                    Name = ResManager.LoadKDString("引入失败", "002014000007635", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR),
                    Message = ResManager.LoadKDString("读取模板失败", "002014000007636", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR),
                    SuccessStatus = false
                });
                opResult.IsSuccess = false;
                return opResult;
            }
            foreach (var item in lstReadData)
            {
                var fileName = item.Item1;
                var ds = item.Item2;
                // Table 0 is the property sheet: BuildTable drops the instruction sheet because
                // all its text is in one column, so the property sheet comes first.
                var propertyDt = ds.Tables[0];
                var inputRptProperty = new InputRptProperty();
                if (this.BuildInputRptProperty(ctx, opResult, fileName, propertyDt, inputRptProperty))
                {
                    // The type stored in the file is the template's type; it is mapped to the
                    // report type that will be created, and that type is checked against the
                    // allowed list.
                    var rptType = CommonHelper.GetRptTypeBySampleType(inputRptProperty.RptType);
                    var rptTypeName = CommonHelper.GetFormNameByRptType(rptType);
                    if (rptType == KDSEnums.enuReportType.Unknow)
                    {
                        AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("未知的报表类型，引入失败。", "002408000008379", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                        continue;
                    }

                    if (!filterRptTypes.Contains(rptType))
                    {
                        AddErrorOpResult(opResult, fileName, string.Format(ResManager.LoadKDString("报表模板类型：“{0}”，在当前报表列表不被支持。", "002408000008380", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), rptTypeName));
                        continue;
                    }
                    // These template types are loaded and saved under the CR subsystem name, all
                    // others under KDS.
                    var crReport = inputRptProperty.RptType == KDSEnums.enuReportType.rtSummaryStatement ||
                    inputRptProperty.RptType == KDSEnums.enuReportType.rtContrastStatement ||
                    inputRptProperty.RptType == KDSEnums.enuReportType.rtInvestStatement ||
                    inputRptProperty.RptType == KDSEnums.enuReportType.rtCustmSummaryStat ||
                    inputRptProperty.RptType == KDSEnums.enuReportType.rtCustmStatement;
                    var ctxService = new KDSContext();
                    ctxService.SubSystemName = crReport ? "CR" : "KDS";
                    var lstDyRptData = new List<DynamicObject>();
                    //先查询到模板，用于获取编码用
                    Guid rptTemplateId = Guid.Empty;

                    // A template id that is not a Guid gives the same "template not found" message
                    // as a missing template.
                    if (!Guid.TryParse(inputRptProperty.RptTemplateID, out rptTemplateId))
                    {
                        AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("获取报表模板失败，请检查对应的报表模板是否存在。", "002408000008112", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                        continue;
                    }
                    var rptTemplateEntitiy = rptInfoService.GetReportDetail(ctx, ctxService, rptTemplateId, true);
                    if (rptTemplateEntitiy == null)
                    {
                        AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("获取报表模板失败，请检查对应的报表模板是否存在。", "002408000008112", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                        continue;
                    }
                    // Only a template in document status "C" can produce reports; any other status
                    // adds an error entry for the file.
                    if (rptTemplateEntitiy.FDocumentStatus != "C")
                    {
                        AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("报表模板未审核，不允许新增报表。", "002408000008111", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                        continue;
                    }
                    // The year and period must resolve to a date in the calendar of the chosen
                    // accounting policy and the template's cycle. When no calendar is created, the
                    // check is skipped.
                    var calendar = Kingdee.BOS.App.KDSService.Calendar.RptCalendar.CreateInstance(ctx, inputRptProperty.AcctPolicyID, (int)rptTemplateEntitiy.FCycleID);
                    if (calendar != null)
                    {
                        if (calendar.GetDateByYearAndPeriod(inputRptProperty.Year, inputRptProperty.Period) == null)
                        {
                            AddErrorOpResult(opResult, fileName, string.Format(ResManager.LoadKDString("{0}年{1}期不在当前会计政策对应的会计日历内。", "002408000008381", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), inputRptProperty.Year, inputRptProperty.Period));
                            continue;
                        }
                    }
                    inputRptProperty.AcctSystemID = rptTemplateEntitiy.FAcctSystemId;

                    //启用多态新字段后
                    //将动态罗列存储为动态数据，所以要在新建报表之前填除新的动态数据类型字段值
                    var metaDataSvr = Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(ctx);
                    // The dynamic-data business info is needed both to load the template's
                    // dynamic-listing rows in BuildRptEntity and to save their copies in
                    // DoSaveRpt.
                    var dyRptDataBizInfo = ((FormMetadata)metaDataSvr.Load(ctx, FORM_CR_DynamicRptData, true)).BusinessInfo;
                    // BuildRptEntity changes the loaded template object into the new report (new
                    // ids, period, currency) and gathers the dynamic-listing rows to save with it.
                    var rptEntity = this.BuildRptEntity(ctx, ctxService, inputRptProperty, rptTemplateEntitiy, lstDyRptData, dyRptDataBizInfo);
                    // DoSaveRpt returns Guid.Empty when a report with the same attributes already
                    // exists; then nothing is filled and the file ends with only its error entry.
                    var currRptId = this.DoSaveRpt(ctx, ctxService, rptEntity, dyRptDataBizInfo, opResult, fileName, lstDyRptData);
                    try
                    {
                        if (currRptId != Guid.Empty)
                        {
                            #region 新增特性：动态罗列表数据填充放置到最外层，建立起模板和模板单元格的关系
                            // The spread is built from the saved entity; values are written into
                            // it, and it is serialized back into the entity's Blob before each
                            // save.
                            var reportCtl = rptEntity.TurnToSpread();
                            try
                            {
                                // Reports of the old style type handle dynamic listing areas
                                // through sheet tags, and both import paths treat them
                                // differently.
                                bool isOldModelReport = rptEntity.FRptStyleType == KDSEnums.enuRptStyleType.Old;
                                var lstDrData = new List<DataTable>();

                                //语句性质的引入只能引入数据填充到中间表
                                if (inputRptProperty.TemplateType == KDSEnums.RptExportType.RptItemTemplateExport)
                                {
                                    // Table 0 is the property sheet, so data tables start at index
                                    // 1; each is grouped so rows with the same key add up their
                                    // amounts.
                                    for (int i = 1; i < ds.Tables.Count; i++)
                                    {
                                        DataTable dt = GetGroupByDataTable(ds.Tables[i], isOldModelReport);
                                        lstDrData.Add(dt);

                                        //动态罗列表先单独处理
                                        if (isOldModelReport)
                                        {
                                            // Sheets are found by the table name, which
                                            // SheetNameToTableName took from the workbook sheet
                                            // name.
                                            var currSheet = reportCtl.Sheets[dt.TableName];
                                            var tagInfo = currSheet.Tag as Dictionary<string, object>;
                                            // Only sheets with tag data are treated as dynamic
                                            // listing sheets; others get their values later
                                            // through FindItemAndSetValue.
                                            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(tagInfo))
                                            {
                                                HashSet<string> dimensionNumbers = new HashSet<string>();
                                                foreach (DataRow dr in dt.Rows)
                                                {
                                                    // Each row's comma list is escaped and turned into a
                                                    // quoted list segment, e.g. "D1,D2" becomes D1','D2,
                                                    // so joining the segments yields IN('D1','D2',...).
                                                    dimensionNumbers.Add(EscapeSqlValue(dr["DimensionNumbers"] as string).Replace(",", "','"));
                                                }
                                                var dimensionData = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, "CR_Dimension", "FID,FNumber,FName,FBaseDataType", string.Format("FNumber in('{0}')", String.Join("','", dimensionNumbers)));
                                                //获取起始位置
                                                int rowStartIndex = 50;
                                                int colStartIndex = 50;
                                                var ranageScheme = new KDDynamicRangeSchemeGroup();

                                                if (tagInfo.ContainsKey("DynamicRangeSchemes"))
                                                {
                                                    ranageScheme = tagInfo["DynamicRangeSchemes"] as KDDynamicRangeSchemeGroup;
                                                }

                                                // Rows inserted for one listing area push every
                                                // later area down, so the running total is added to
                                                // each later area's start and end rows before use.
                                                var currentIncreatedRows = 0;
                                                foreach (var scheme in ranageScheme)
                                                {
                                                    //重设起始行列索引（插入行列可能导致起始行列索引改变
                                                    scheme.StartRowIndex = scheme.StartRowIndex + currentIncreatedRows;
                                                    scheme.EndRowIndex = scheme.EndRowIndex + currentIncreatedRows;
                                                    //获取整理好的维度值数据
                                                    var dimensionDataList = this.GetDimensionDataGroupList(ctx, dctFormMetadata, dt, dimensionData, currSheet, scheme);

                                                    var lstItem = scheme.Items;

                                                    //清空内容
                                                    currSheet.ClearRange(scheme.StartRowIndex + 1, scheme.StartColumnIndex, scheme.EndRowIndex - scheme.StartRowIndex, scheme.EndColumnIndex - scheme.StartColumnIndex + 1, false);
                                                    ResetLockedRange(currSheet, scheme.StartRowIndex, scheme.StartColumnIndex, scheme.EndRowIndex, scheme.EndColumnIndex);
                                                    //计算当前数据共有多少行数据
                                                    int currentRptContentRows = dimensionDataList.Count + scheme.TitleCount + (scheme.ExistsSummary ? 1 : 0);
                                                    // 如果导入的数据比原先区域的行数多，就插入行
                                                    int pre = scheme.StartRowIndex + currentRptContentRows - 1;
                                                    if (pre > scheme.EndRowIndex)
                                                    {
                                                        currSheet.Rows.Add(scheme.EndRowIndex, pre - scheme.EndRowIndex);
                                                        currentIncreatedRows += (pre - scheme.EndRowIndex);
                                                        scheme.EndRowIndex += (pre - scheme.EndRowIndex);
                                                    }
                                                    //否则缩小区域
                                                    else if (scheme.EndRowIndex - pre > 0)
                                                    {
                                                        scheme.EndRowIndex -= (scheme.EndRowIndex - pre);
                                                    }

                                                    //现在中间表返回的维度值数据和项目指标数据没有关系；
                                                    //新增了维度数据后，维度数据的起始行列偏移量初始值为0，但单元格行列索引不为0
                                                    //现在维度数据的单元格放在维度区域中，要将维度值的相对偏移量和单元格索引值统一起来；
                                                    //目前有公式的指标项只处理一行的情况，统一维度和项目的偏移量后，可以处理返回一行或多行的情况。
                                                    scheme.TitleCount = 1;
                                                    // Items are renumbered to follow the title column at
                                                    // relative positions 1, 2, 3 on the same row;
                                                    // FillSummary reads these positions to place its
                                                    // sums.
                                                    int dimCol = scheme.TitleCount;
                                                    foreach (var schemeItem in lstItem)
                                                    {
                                                        schemeItem.ColumnRelativePosition = dimCol++;
                                                        schemeItem.RowRelativePosition = 0;
                                                    }


                                                    List<CustomFunction> allCustomFuncs;
                                                    List<CustomFormulaInfo> customFormulaInfos;
                                                    // Custom formula definitions and their functions are
                                                    // loaded once per area and used for every row
                                                    // written below.
                                                    this.GetFormulaInfos(ctx, lstItem, reportCtl, rptEntity.FRptType, inputRptProperty.ProfitCenterID, inputRptProperty.OrgID, out customFormulaInfos, out allCustomFuncs);

                                                    //写入动态罗列表维度值
                                                    if (scheme.StartRowIndex + dimensionDataList.Count + 3 > rowStartIndex)
                                                    {
                                                        // Growth example: start row 10 with 60 groups needs
                                                        // 10 + 60 + 3 = 73 rows, above 50, so the sheet
                                                        // grows to 73; with 20 groups 33 stays below 50.
                                                        rowStartIndex = scheme.StartRowIndex + dimensionDataList.Count + 3;
                                                    }

                                                    if (scheme.StartColumnIndex + scheme.Items.Count + 1 > colStartIndex)
                                                    {
                                                        colStartIndex = scheme.StartColumnIndex + scheme.Items.Count + 1;
                                                    }

                                                    if (currSheet.RowCount < rowStartIndex)
                                                    {
                                                        currSheet.RowCount = rowStartIndex;
                                                    }
                                                    if (currSheet.ColumnCount < colStartIndex)
                                                    {
                                                        currSheet.ColumnCount = colStartIndex;
                                                    }

                                                    // Dimension rows start right under the single title
                                                    // row.
                                                    int startRowIndex = scheme.StartRowIndex + scheme.TitleCount;
                                                    this.AppendDimensionData(ctx, dimensionDataList, lstItem, reportCtl, rptEntity.FRptType, rptEntity.FCycleID, currSheet, startRowIndex, scheme.StartColumnIndex, inputRptProperty.ProfitCenterID, inputRptProperty.OrgID, customFormulaInfos, allCustomFuncs);
                                                    // The summary goes on the area's last row, which the
                                                    // resizing above already set aside.
                                                    if (scheme.ExistsSummary)
                                                    {
                                                        this.FillSummary(currSheet, scheme);
                                                    }

                                                }

                                                // The tag is replaced with the updated listing
                                                // areas, so their new row ranges are saved with the
                                                // spread.
                                                Dictionary<string, object> tagDy = new Dictionary<string, object>();
                                                tagDy.Add("DynamicRangeSchemes", ranageScheme);
                                                currSheet.Tag = tagDy;
                                            }


                                        }
                                    }
                                }
                                //固定位置导入，先转换值类型，如果目标单元是日期类型，则将值做下转换
                                else if (inputRptProperty.TemplateType == KDSEnums.RptExportType.FixLocalTemplateExport)
                                {
                                    // Fixed-position tables keep the sheet's layout starting from
                                    // row 0, so table row k and column j are the sheet's cell (k,
                                    // j).
                                    for (int i = 1; i < ds.Tables.Count; i++)
                                    {
                                        var currSheet = reportCtl.Sheets[ds.Tables[i].TableName];
                                        for (int j = 0; j < ds.Tables[i].Columns.Count; j++)
                                        {
                                            for (int k = 0; k < ds.Tables[i].Rows.Count; k++)
                                            {
                                                // Table columns are string-typed, so numbers from
                                                // the workbook arrive here as text.
                                                string value = ds.Tables[i].Rows[k][j] as string;

                                                //动态罗列列报表不填充动态维度值，以免覆盖原先记录的值导致动态行罗列表报错
                                                if (isOldModelReport)
                                                {
                                                    string tag = currSheet.GetTag(k, j) as string;
                                                    // On old-style sheets only cells whose tag contains
                                                    // ITEM( are written; other cells keep their content
                                                    // so the dynamic listing data stays intact.
                                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(tag) && tag.ToUpperInvariant().IndexOf("ITEM(") >= 0)
                                                    {
                                                        currSheet.SetFormula(k, j, "");
                                                        //模板维度值
                                                        if (!string.IsNullOrWhiteSpace(value) && value.ToString() != "#NAME?")
                                                        {
                                                            // Text that is not a decimal leaves d at 0, so a bad
                                                            // entry writes 0 rather than failing the import.
                                                            decimal d = 0;
                                                            decimal.TryParse(value, out d);
                                                            currSheet.SetValue(k, j, d);
                                                        }
                                                        else
                                                        {
                                                            currSheet.SetValue(k, j, 0);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // On newer sheets every cell covered by the table
                                                    // loses its formula, and non-blank values other than
                                                    // Excel's "#NAME?" error text are written as text;
                                                    // blank cells end up empty.
                                                    currSheet.SetFormula(k, j, "");
                                                    //模板维度值
                                                    if (!string.IsNullOrWhiteSpace(value) && value.ToString() != "#NAME?")
                                                    {
                                                        currSheet.SetValue(k, j, value);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                //先保存数据到数据库
                                UpdateBlob(rptEntity, reportCtl);

                                //指标模板特殊处理
                                if (inputRptProperty.TemplateType == KDSEnums.RptExportType.RptItemTemplateExport)
                                {

                                    // The spread was saved into the Blob once before values are
                                    // placed by item, then saved again after, so the entity's Blob
                                    // reflects the final values for recalculation.
                                    foreach (var drData in lstDrData)
                                    {
                                        var currSheet = reportCtl.Sheets[drData.TableName];
                                        // Each grouped item table writes its amounts into the
                                        // cells of the matching report items on its sheet.
                                        this.FindItemAndSetValue(drData, rptEntity, currSheet, isOldModelReport);
                                    }

                                    //先保存数据到数据库
                                    UpdateBlob(rptEntity, reportCtl);
                                }


                            }
                            finally
                            {
                                // The spread is disposed even when filling throws; the outer catch
                                // then deletes the report.
                                if (reportCtl != null)
                                    reportCtl.Dispose();
                            }
                            #endregion

                            // Sheet header fields are synced with the report entity before
                            // recalculation and the final save.
                            this.UpdateSheetProperty(rptEntity);
                            rptEntity = calService.RecalculateReport(ctx, ctxService, rptEntity);
                            var newRptId = rptUpdateService.Save(ctx, ctxService, rptEntity);

                            // IsSuccess becomes true as soon as one file imports, even if others
                            // failed earlier; the per-file entries carry each outcome.
                            opResult.IsSuccess = true;
                            OperateResult opResultData = new OperateResult();
                            opResultData.Name = fileName;
                            opResultData.Message = ResManager.LoadKDString("报表引入成功", "002408000007446", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
                            opResultData.PKValue = newRptId;
                            opResultData.SuccessStatus = true;
                            opResult.OperateResult.Add(opResultData);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception after the first save deletes the new report, then a
                        // KDException carrying the message and the original inner exception is
                        // thrown, which also ends the remaining files.
                        rptUpdateService.Delete(ctx, ctxService, currRptId);
                        throw new KDException("", ex.Message, ex.InnerException);
                    }
                }
            }
            KDSCalSvcCommonFunction.ClearCache(ctx);
            return opResult;
        }

        private static DataTable GetGroupByDataTable(DataTable dt, bool isDynamicRpt)
        {
            // Merges rows with the same key by adding their amounts. The key is item number and
            // data type number, plus dimension and dimension value numbers for dynamic reports.
            // For two rows A_01 with amounts 100 and 50, one row with 150 remains.
            var dicDataTable = new Dictionary<string, DataRow>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var key = string.Empty;
                if (isDynamicRpt)
                {
                    key = string.Format("{0}_{1}_{2}_{3}", dt.Rows[i]["ItemDataNumber"], dt.Rows[i]["DataTypeNumber"], dt.Rows[i]["DimensionNumbers"], dt.Rows[i]["DimensionValueNumbers"]);
                }
                else
                {
                    key = string.Format("{0}_{1}", dt.Rows[i]["ItemDataNumber"], dt.Rows[i]["DataTypeNumber"]);
                }
                if (dicDataTable.ContainsKey(key))
                {
                    // The first row met for a key is kept as the representative and its Amount is
                    // updated in place.
                    dicDataTable[key]["Amount"] = Convert.ToDecimal(dicDataTable[key]["Amount"]) + Convert.ToDecimal(dt.Rows[i]["Amount"]);

                }
                else
                {
                    dicDataTable.Add(key, dt.Rows[i]);
                }
            }

            // Clone copies only the schema, and the kept rows are added as value arrays, in the
            // order each key first appeared.
            var newDt = dt.Clone();
            foreach (var item in dicDataTable.Values)
            {
                newDt.Rows.Add(item.ItemArray);
            }

            return newDt;
        }

        private long GetAcctPolicyDefByOrg(Context ctx, long acctSystemId, long acctOrgId)
        {
            // Returns the default accounting policy of the accounting system entry for that main
            // organisation, or 0 when no row matches.
            const string acctPolicySql = "SELECT FDEFACCTPOLICY FROM T_ORG_ACCTSYSENTRY WHERE FACCTSYSTEMID=@FACCTSYSTEMID AND FMAINORGID=@FMAINORGID";
            var pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FACCTSYSTEMID", KDDbType.Int64, acctSystemId));
            pars.Add(new SqlParam("@FMAINORGID", KDDbType.Int64, acctOrgId));
            var acctPolicid = DBUtils.ExecuteScalar<long>(ctx, acctPolicySql, 0, pars.ToArray());

            return acctPolicid;
        }

        private long GetAcctPolicyByScopeType(Context ctx, long scopeTypeId)
        {
            // Returns the accounting policy of the latest version in the scope type's version
            // group, or 0 when none is found.
            const string acctPolicySql = "SELECT FACCTPOLICYID FROM T_CR_SCOPETYPE WHERE FISLASTEDVERSION='1' AND FVERSIONGROUPID=@FSCOPETYPEID";
            var pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FSCOPETYPEID", KDDbType.Int64, scopeTypeId));
            var acctPolicid = DBUtils.ExecuteScalar<long>(ctx, acctPolicySql, 0, pars.ToArray());

            return acctPolicid;
        }

        private static void UpdateBlob(EKDReport rptEntity, FpSpread mKDSCtrl)
        {
            // Serializes the spread as FarPoint XML into memory and stores the bytes as the
            // report's Blob, which is what the update service later saves.
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(memoryStream, System.Text.Encoding.UTF8);
            FarPoint.Win.Spread.Model.SpreadSerializer.SaveXml(mKDSCtrl, memoryStream, false);
            memoryStream.Position = 0;
            byte[] r_blob = new byte[memoryStream.Length];
            memoryStream.Read(r_blob, 0, Convert.ToInt32(memoryStream.Length));
            memoryStream.Close();
            memoryStream.Dispose();
            rptEntity.Blob = r_blob;
        }

        private void FillSummary(SheetView currSheet, KDSReportEntity.Model.KDDynamicRangeScheme scheme)
        {
            // Writes the localized total label in the area's first column of the last row, and a
            // SUM formula in each item column, then locks that row.
            currSheet.SetValue(scheme.EndRowIndex, scheme.StartColumnIndex, ResManager.LoadKDString("合计", "002417030020335", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            foreach (var item in scheme.Items)
            {
                var col = scheme.StartColumnIndex + item.ColumnRelativePosition;
                var chColName = Tools.ConvertFrom26(col);
                // Example: an area starting at row 5 (zero-based) with its summary at row 12 sums
                // A1-style rows 7 to 12, i.e. zero-based rows 6 to 11, which covers the data rows
                // under the title and stops before the summary row.
                currSheet.SetFormula(scheme.EndRowIndex, col, string.Format("sum({0}{1}:{0}{2})", chColName, scheme.StartRowIndex + 2, scheme.EndRowIndex));
            }

            // The summary row is locked from the area's first to last column so the totals cannot
            // be edited.
            this.LockRange(currSheet, scheme.EndRowIndex, scheme.StartColumnIndex, scheme.EndRowIndex, scheme.EndColumnIndex);
        }

        private void LockRange(SheetView currSheet, int rowIndex, int columnIndex, int rowIndex2, int columnIndex2)
        {
            // Locks every cell in the inclusive rectangle and gives it the shared locked
            // background color; both corners are included.
            for (int i = rowIndex; i <= rowIndex2; i++)
            {
                for (int j = columnIndex; j <= columnIndex2; j++)
                {
                    currSheet.Cells[i, j].Locked = true;
                    currSheet.Cells[i, j].BackColor = KDSCommConst.LockedCellBackColor;
                }
            }
        }

        private void ResetLockedRange(SheetView currSheet, int rowIndex, int columnIndex, int rowIndex2, int columnIndex2)
        {
            for (int i = rowIndex; i <= rowIndex2; i++)
            {
                for (int j = columnIndex; j <= columnIndex2; j++)
                {
                    // Indexes past the sheet's last row or column are clamped to the last one, so
                    // an area reaching beyond the sheet resets the edge cells instead of failing.
                    var row = i > (currSheet.RowCount - 1) ? (currSheet.RowCount - 1) : i;
                    var col = j > (currSheet.ColumnCount - 1) ? (currSheet.ColumnCount - 1) : j;
                    currSheet.Cells[row, col].ResetLocked();
                }
            }
        }

        private void FindItemAndSetValue(DataTable dt, EKDReport report, SheetView currSheet, bool isDynamicRpt)
        {
            // Takes the items of the sheet named like the table, then for each row finds the first
            // item with the same item and data type numbers, also matching dimension and dimension
            // value numbers on dynamic reports. The item's cell loses its formula and gets the
            // amount; rows without a match are ignored.
            var dctItem = report.GetEKDReportItemList(dt.TableName);
            foreach (DataRow dr in dt.Rows)
            {
                var inputItemDataNumber = dr["ItemDataNumber"] as string;
                var inputDataTypeNumber = dr["DataTypeNumber"] as string;
                var inputDimensionNumbers = string.Empty;
                var inputDimensionValueNumbers = string.Empty;
                if (isDynamicRpt)
                {
                    inputDimensionNumbers = dr["DimensionNumbers"] as string;
                    inputDimensionValueNumbers = dr["DimensionValueNumbers"] as string;
                }
                var currAmountStr = Convert.ToString(dr["Amount"]);
                decimal currAmount = 0;
                // An amount that does not parse stays 0, so a non-numeric cell writes 0.
                decimal.TryParse(currAmountStr, out currAmount);
                EKDItem item;
                if (isDynamicRpt)
                {
                    item = dctItem.Values.FirstOrDefault(d => d.FItemNumber == inputItemDataNumber && d.FItemDataTypeNumber == inputDataTypeNumber
                        && d.FRptDimensionNumbers == inputDimensionNumbers && d.FRptDimensionValueNumbers == inputDimensionValueNumbers);
                }
                else
                {
                    item = dctItem.Values.FirstOrDefault(d => d.FItemNumber == inputItemDataNumber && d.FItemDataTypeNumber == inputDataTypeNumber);
                }

                if (item != null)
                {
                    currSheet.SetFormula(item.FRowIndex, item.FColumnIndex, "");
                    currSheet.SetValue(item.FRowIndex, item.FColumnIndex, currAmount);
                }
            }
        }

        private void GetFormulaInfos(Context ctx, KDDynamicReportItemGroup reportItemGroup, FpSpread reportCtl, KDSEnums.enuReportType rptType, long ProfitCenterId, long orgId,
            out List<CustomFormulaInfo> customFormulaInfos, out List<CustomFunction> allCustomFuncs)
        {
            // Loads the custom formulas for all items and data types in the area, then the
            // functions they use, in one call each, so the per-cell work below needs no more
            // queries.
            customFormulaInfos = GetCustomFormulaInfos(ctx, reportItemGroup.Select(p => p.ItemID),
                reportItemGroup.Select(p => p.ItemDataTypeID), rptType, ProfitCenterId, orgId);
            List<long> customFuncIdList = new List<long>();

            foreach (var item in customFormulaInfos)
            {
                customFuncIdList.AddRange(item.CustomFuncIds);
            }


            allCustomFuncs = CustomFormulaInfo.GetCustomFunction(ctx, customFuncIdList);
        }

        internal static List<CustomFormulaInfo> GetCustomFormulaInfos(Context ctx,
           IEnumerable<long> itemIdList, IEnumerable<long> itemDataTypeIdList,
           KDSEnums.enuReportType RptType, long ProfitCenterId, long OrgId)
        {
            // Ids are de-duplicated and joined with commas for the formula query. Use type "3"
            // means calculation by profit center, so the profit center id is passed instead of the
            // organisation id.
            string itemIds = string.Join(",", itemIdList.Distinct());
            string itemDataTypeIds = string.Join(",", itemDataTypeIdList.Distinct());
            //公式使用类型;编制公式使用类型，"3"为按利润中心计算
            var customUseType = Kingdee.BOS.App.KDSCaculateService.CommonHelper.GetCustomFunctionUseType(RptType);
            var calOrgId = customUseType == "3" ? ProfitCenterId : OrgId;

            var dyFormulas = new KDSFunctionInfoService().GetCustomFormulas(ctx, itemIds, itemDataTypeIds, customUseType, calOrgId);

            var results = new List<CustomFormulaInfo>();
            // Rows come grouped by formula id: the first row gives the formula fields, and every
            // row in the group adds its organisation or profit center id.
            foreach (var itemGrp in dyFormulas.GroupBy(p => p["FID"]))
            {
                var dyFormulaInfo = itemGrp.First();
                var crFormulaInfo = new CustomFormulaInfo()
                {
                    ItemId = Convert.ToInt64(dyFormulaInfo["FItemId"]),
                    ItemDataTypeId = Convert.ToInt64(dyFormulaInfo["FItemDataType"]),
                    UseType = Convert.ToString(dyFormulaInfo["FUseType"]),
                    Formual = Convert.ToString(dyFormulaInfo["FExpress"]),
                    CustomFuncIds = Convert.ToString(dyFormulaInfo["FFunctionIds"])
                        .Split('_')
                        .Where(p => !string.IsNullOrWhiteSpace(p)
                            && !p.Contains(","))
                        .Select(p => Convert.ToInt64(p))
                        .Distinct()
                        .ToList()
                };


                if (customUseType == "3")
                {
                    crFormulaInfo.ProfitCenterIds.AddRange(itemGrp.Select(p => Convert.ToInt64(p["FOrgOrCenterId"])));
                }
                else
                {
                    crFormulaInfo.OrgIds.AddRange(itemGrp.Select(p => Convert.ToInt64(p["FOrgOrCenterId"])));
                }

                results.Add(crFormulaInfo);
            }

            return results;
        }


        /// <summary>
        /// 获取动态罗列表维度数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="dctFormMetadata"></param>
        /// <param name="dt"></param>
        /// <param name="dimensionData"></param>
        /// <param name="currSheet"></param>
        /// <param name="scheme"></param>
        /// <returns></returns>
        private List<KDDynamicDimensionDataGroup> GetDimensionDataGroupList(Context ctx, Dictionary<string, FormMetadata> dctFormMetadata, DataTable dt, DynamicObjectCollection dimensionData, SheetView currSheet, KDDynamicRangeScheme scheme)
        {
            // Loads the wizard schemes behind the area, collects their (item number, data type
            // number) pairs, and keeps the distinct dimension and value combinations of imported
            // rows that use one of those pairs. Each combination becomes one group, with a
            // dimension value object per position that resolves.
            var dctSchemeData =
               KDSCalSvcCommonFunction.GetWizardSchemeData(ctx, scheme.SourceSchemeIds.Distinct().ToList());

            var inputList = new List<Tuple<string, string>>();
            foreach (var schemeObj in dctSchemeData.Values)
            {
                var entity = schemeObj["CR_WizardItem"] as DynamicObjectCollection;
                foreach (var item in entity)
                {
                    var objItem = item["ItemId"] as DynamicObject;
                    var objItemDataType = item["ItemDataTypeID"] as DynamicObject;
                    if (objItem != null && objItemDataType != null)
                    {
                        inputList.Add(new Tuple<string, string>(objItem["Number"] as string, objItemDataType["Number"] as string));
                    }
                }
            }
            var inputHash = new HashSet<Tuple<string, string>>();
            foreach (DataRow dr in dt.Rows)
            {
                var itemDataNumber = dr["ItemDataNumber"] as string;
                var dataTypeNumber = dr["DataTypeNumber"] as string;
                // inputList is a list, so Contains is a linear scan per row; Tuple equality
                // compares both numbers.
                if (inputList.Contains(new Tuple<string, string>(itemDataNumber, dataTypeNumber)))
                {
                    inputHash.Add(new Tuple<string, string>(dr["DimensionNumbers"] as string, dr["DimensionValueNumbers"] as string));
                }
            }

            // The two comma lists of a row are paired by position, e.g. "D1,D2" with "V1,V2"
            // groups V1 under D1 and V2 under D2. The value list must have at least as many
            // entries as the dimension list.
            var dimensionNumberDimensionValueGrp = new Dictionary<string, List<string>>();
            foreach (var item in inputHash)
            {
                var dimensionNumbers = item.Item1;
                var dimensionValueNumbers = item.Item2;
                var dimensionNumberAry = dimensionNumbers.Split(',');
                var dimensionValueNumberAry = dimensionValueNumbers.Split(',');
                for (int i = 0; i < dimensionNumberAry.Count(); i++)
                {
                    var dimensionNumber = dimensionNumberAry[i];
                    if (dimensionNumberDimensionValueGrp.ContainsKey(dimensionNumber))
                    {
                        dimensionNumberDimensionValueGrp[dimensionNumber].Add(dimensionValueNumberAry[i]);
                    }
                    else
                    {
                        dimensionNumberDimensionValueGrp.Add(dimensionNumber, new List<string>() { dimensionValueNumberAry[i] });
                    }
                }
            }

            var dctDimensionDataNumberDynamicObject = new Dictionary<string, DynamicObject>();
            foreach (var item in dimensionNumberDimensionValueGrp)
            {
                var dimensionNumber = item.Key;
                var dimensionDataNumbers = item.Value;
                // SingleOrDefault throws if two dimensions share a number, so dimension numbers in
                // dimensionData must be unique.
                var dimensionDataDyObject = dimensionData.SingleOrDefault(d => d["FNumber"].ToString() == dimensionNumber);
                if (dimensionDataDyObject != null)
                {
                    var dataType = dimensionDataDyObject["FBaseDataType"] as string;
                    FormMetadata metaData;

                    // Base-data metadata is cached by data type in the dictionary shared across
                    // the whole import call, so each form's metadata is loaded once.
                    if (!dctFormMetadata.TryGetValue(dataType, out metaData))
                    {
                        var service = new Kingdee.BOS.App.Core.MetaDataService();
                        metaData = (FormMetadata)service.Load(ctx, dataType, true);
                        dctFormMetadata.Add(dataType, metaData);
                    }

                    var pkFieldName = metaData.BusinessInfo.GetForm().PkFieldName;
                    var numberFieldName = metaData.BusinessInfo.GetForm().NumberFieldKey;
                    var nameFieldName = metaData.BusinessInfo.GetForm().NameFieldKey;
                    // Assistant data is read through entry fields instead of the form's own key,
                    // number and name fields.
                    if (StringUtils.EqualsIgnoreCase(dataType, "BOS_ASSISTANTDATA_SELECT"))
                    {
                        pkFieldName = "FEntryID";
                        numberFieldName = "FNumber";
                        nameFieldName = "FEntryID";
                    }

                    var dimensionDataFilter = String.Format("{0} in('{1}')", numberFieldName, String.Join("','", dimensionDataNumbers.Select(EscapeSqlValue)));
                    var dimensionDataAllInfo = KDSCalSvcCommonFunction.GetDyCollectionWithQueryService(ctx, dataType, string.Format("{0},{1},{2}", pkFieldName, numberFieldName, nameFieldName), dimensionDataFilter);
                    foreach (var dimensionDataInfo in dimensionDataAllInfo)
                    {
                        // Values are keyed by value number alone; a number seen again for another
                        // dimension replaces the earlier entry.
                        dctDimensionDataNumberDynamicObject[dimensionDataInfo[1].ToString()] = dimensionDataInfo;
                    }
                }
            }

            var groups = new List<KDDynamicDimensionDataGroup>();
            // Builds a group for every combination, even one where no value resolved; positions
            // that fail to resolve are simply left out of that group.
            foreach (var item in inputHash)
            {
                var dimensionNumbers = item.Item1;
                var dimensionValueNumbers = item.Item2;
                var dimensionNumberAry = dimensionNumbers.Split(',');
                var dimensionValueNumberAry = dimensionValueNumbers.Split(',');

                var group = new KDDynamicDimensionDataGroup();
                for (int i = 0; i < dimensionNumberAry.Count(); i++)
                {
                    var dimensionNumber = dimensionNumberAry[i];
                    var dimensionValueNumber = dimensionValueNumberAry[i];
                    var dimensionDataDyObject = dimensionData.SingleOrDefault(d => d["FNumber"].ToString() == dimensionNumber);
                    if (dimensionDataDyObject != null)
                    {
                        var dimensionItem = new KDDynamicDimensionItem(Convert.ToInt32(dimensionDataDyObject[0]),
                            dimensionDataDyObject[1].ToString(),
                            dimensionDataDyObject[2].ToString());
                        // The dimension's position in the comma list becomes its column offset
                        // within the row.
                        dimensionItem.ColumnRelativePosition = i;

                        DynamicObject dyDimData;
                        if (dctDimensionDataNumberDynamicObject.TryGetValue(dimensionValueNumber, out dyDimData))
                        {
                            var dimensionValue = new KDDynamicDimensionData(dimensionItem,
                                Convert.ToString(dyDimData[0]),
                                dyDimData[1] as string,
                                dyDimData[2] as string);
                            group.Add(dimensionValue);
                        }
                    }
                }
                groups.Add(group);

            }
            return groups;
        }

        private void AppendDimensionData(Context ctx, List<KDDynamicDimensionDataGroup> dimensionDatas, KDDynamicReportItemGroup reportItemGroup, FpSpread reportCtl, KDSEnums.enuReportType reportType, KDSEnums.enuCycle cycleId, SheetView worksheet, int startRowIndex, int startColumnIndex,
            long profitCenterId, long orgId,
            List<CustomFormulaInfo> customFormulaInfos, List<CustomFunction> allCustomFuncs)
        {
            // Writes one row per dimension group. It places each dimension's name in the next
            // column with its data as JSON in the cell tag, locks that cell and writes any
            // extended values after it; item formulas follow in the next columns.
            var rowPosition = 0;
            foreach (var dimensionDataGroup in dimensionDatas)
            {
                var currentRow = startRowIndex + rowPosition++;
                var colPosition = 0;
                foreach (var dimension in dimensionDataGroup)
                {
                    // The tag keeps id, number and name, plus flex items when any exist, so the
                    // cell can later be traced back to its dimension value.
                    var dimensionDataJson = new JSONObject();
                    dimensionDataJson.Add("DimensionDataID", dimension.ID);
                    dimensionDataJson.Add("DimensionDataNumber", dimension.Number);
                    dimensionDataJson.Add("DimensionDataName", dimension.Name);

                    var flexItems = new JSONArray();
                    foreach (var flexItem in dimension.FlexItems)
                    {
                        var flexItemJson = new JSONObject();
                        flexItemJson.Add("FlexItemNumber", flexItem.Number);
                        flexItemJson.Add("FlexItemValue1", flexItem.ValueNumber1);
                        flexItemJson.Add("FlexItemValue2", flexItem.ValueNumber2);

                        flexItems.Add(flexItemJson);
                    }

                    if (flexItems.Count > 0)
                    {
                        dimensionDataJson.Add("FlexItems", flexItems);
                    }

                    var currentCol = startColumnIndex + colPosition++;
                    worksheet.SetTag(currentRow, currentCol, dimensionDataJson.ToJSONString());
                    worksheet.SetValue(currentRow, currentCol, dimension.Name);

                    this.LockRange(worksheet, currentRow, currentCol, currentRow, currentCol);

                    // Extended values take the columns right after the dimension name and move
                    // colPosition forward, so item columns start after all of them.
                    foreach (var item in (Dictionary<string, object>)dimension.ExtendPropertyData)
                    {
                        worksheet.SetValue(currentRow, ++currentCol, item.Value);
                        colPosition++;
                    }
                }

                // These four report types get formulas built from custom function definitions; all
                // other types use the item's access formula for the dimension group.
                bool isUseCustomFunction = false;

                //以下报表类型使用自定义函数公式
                if (reportType == KDSEnums.enuReportType.rtAmortCalc ||
                    reportType == KDSEnums.enuReportType.rtProfitCenter ||
                    reportType == KDSEnums.enuReportType.rtPresetStatement ||
                    reportType == KDSEnums.enuReportType.rtCustmSummaryStat)
                {
                    isUseCustomFunction = true;
                }

                var currentCol2 = startColumnIndex + colPosition;
                foreach (var dynRptItem in reportItemGroup)
                {
                    if (isUseCustomFunction)
                    {
                        // TryFillCustomFormula writes through reportCtl.ActiveSheet, so the target
                        // sheet is made active for the call and the previous active sheet restored
                        // afterwards.
                        var activeSheet = reportCtl.ActiveSheet;
                        reportCtl.ActiveSheet = worksheet;
                        this.TryFillCustomFormula(ctx, currentRow, currentCol2, dynRptItem, reportCtl, dimensionDataGroup, reportType, 
                            profitCenterId, orgId, customFormulaInfos, allCustomFuncs);
                        reportCtl.ActiveSheet = activeSheet;
                    }
                    else
                    {
                        worksheet.SetFormula(currentRow, currentCol2, dynRptItem.GetAccessFormulaExpression(dimensionDataGroup));
                    }

                    // The item formula expression is stored as the tag only when the single cell
                    // lies inside the sheet.
                    CellRange targetRange = new CellRange(currentRow, currentCol2, 1, 1);
                    if (targetRange.IsValidRange(worksheet))
                    {
                        worksheet.SetTag(currentRow, currentCol2, dynRptItem.GetItemFormulaExpression(cycleId, reportType, dimensionDataGroup, 0));
                    }
                    currentCol2++;
                }
            }
        }

        private void TryFillCustomFormula(Context ctx,
            int row,
            int col,
            KDDynamicReportItem dynRptItem,
            FpSpread reportCtl,
            KDDynamicDimensionDataGroup dimensionDataGroup,
            KDSEnums.enuReportType RptType,
            long ProfitCenterId, long OrgId,
            List<CustomFormulaInfo> customFormulaInfos, 
            List<CustomFunction> allCustomFuncs)
        {
            //先查自定义函数
            var customFormula = FindCustomFormulaInfo(customFormulaInfos, dynRptItem.ItemID, dynRptItem.ItemDataTypeID, reportCtl, RptType, ProfitCenterId, OrgId);
            // Writes a custom formula into the active sheet's cell only when one exists for the
            // item and its function text can be rewritten; otherwise the cell is left unchanged.
            if (customFormula == null)
            {
                return;
            }

            // The function definitions are bound to this formula before its text is rewritten.
            customFormula.InitCustomFuncInfo(allCustomFuncs);

            string formulaItemStr;
            if (!TryAddItemDataTypeNumber(allCustomFuncs, customFormula, out formulaItemStr, dynRptItem.ItemDataTypeNumber,
                dimensionDataGroup))
            {
                return;
            }

            // The target cell is addressed on ActiveSheet, which AppendDimensionData set to the
            // worksheet being filled.
            reportCtl.ActiveSheet.SetFormula(row, col, formulaItemStr);
        }

        private static CustomFormulaInfo FindCustomFormulaInfo(List<CustomFormulaInfo> customFormulaInfos, long itemId, long itemDataTypeId, FpSpread reportCtl, KDSEnums.enuReportType RptType, long ProfitCenterId, long OrgId)
        {
            // Picks a formula for the item and data type: by profit center for profit center and
            // amortization reports, otherwise by organisation. If no formula lists that id, the
            // first match is used; with no match at all it returns null.
            var formulaInfos = customFormulaInfos.Where(p => p.ItemId == itemId && p.ItemDataTypeId == itemDataTypeId).ToArray();
            if (formulaInfos.Length == 0)
            {
                return null;
            }

            var isCalByProfitCenter = RptType == KDSEnums.enuReportType.rtProfitCenter || RptType == KDSEnums.enuReportType.rtAmortCalc;
            var customFormula = isCalByProfitCenter ? 
                formulaInfos.FirstOrDefault(p => p.ProfitCenterIds.Contains(ProfitCenterId))
                : formulaInfos.FirstOrDefault(p => p.OrgIds.Contains(OrgId));


            if (customFormula == null)
            {
                customFormula = formulaInfos.First();
            }

            return customFormula;
        }

        private static bool TryAddItemDataTypeNumber(List<CustomFunction> allCustomFuncs, CustomFormulaInfo customFormula, out string newFormula, string itemDataTypeNumber, KDDynamicDimensionDataGroup dimensionDataGroup = null)
        {
            // Returns false when the formula text cannot be parsed, leaving the cell without a
            // custom formula. For each function call it rebuilds the call text as "Name(a,b)".
            // Blank arguments are replaced with flex numbers from the dimension group, and the
            // item's data type number is added as a last argument when the call has no more
            // arguments than the function declares.
            newFormula = customFormula.Formual;
            Expression expression;
            try
            {
                expression = new Expression(customFormula.Formual);
            }
            catch (Exception)
            {
                return false;
            }
            var funcDesc = new StringBuilder(256);
            var funcNum = new StringBuilder(256);

            foreach (FunctionExpression func in expression.ListFunctions)
            {
                funcDesc.Append(func.Name + "(");
                funcNum.Append(func.Name + "(");
                int i = 1;
                foreach (ValueExpression item in func.Expressions)
                {
                    funcDesc.Append(item.Text + ",");
                    // An argument that is empty or only quotes, e.g. "", is replaced with the
                    // quoted flex number for that function and position.
                    if (dimensionDataGroup != null
                        && string.IsNullOrWhiteSpace(item.Text.Trim().Trim('"')))
                    {
                        var flexNumber = customFormula.GetFlexNumber(func.Name, i, dimensionDataGroup);
                        funcNum.Append("\"" + flexNumber + "\",");
                    }
                    else
                    {
                        funcNum.Append(item.Text + ",");
                    }
                    i++;
                }

                // The text to replace is rebuilt from the parsed arguments, so the replacement
                // only happens where the formula contains exactly that text.
                string old = funcDesc.ToString().TrimEnd(',') + ")";

                // Example: for F("A","") with three declared parameters and data type "DT1" the
                // call becomes F("A","flex","DT1"). With more arguments than declared, the call is
                // closed without adding the data type. A function name missing from allCustomFuncs
                // makes FirstOrDefault return null here.
                if (func.Expressions.Count > allCustomFuncs.Where(p => p.Name.Equals(func.Name)).FirstOrDefault().CustomFunctionParameters.Count)
                {
                    funcNum.Remove(funcNum.Length - 1, 1);
                    funcNum.Append(")");
                }
                else
                {
                    funcNum.AppendFormat("\"{0}\")", itemDataTypeNumber);
                }

                newFormula = newFormula.Replace(old, funcNum.ToString());

                funcDesc.Clear();
                funcNum.Clear();
            }

            return true;
        }

        /// <summary>
        /// 保存报表
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kdsCtx"></param>
        /// <param name="rptEntity"></param>
        /// <param name="dyRptDataBizInfo"></param>
        /// <param name="opResult"></param>
        /// <param name="fileName"></param>
        /// <param name="lstToSaveDyRptData"></param>
        /// <returns></returns>
        private Guid DoSaveRpt(Context ctx, KDSContext kdsCtx, EKDReport rptEntity, BusinessInfo dyRptDataBizInfo, IOperationResult opResult, string fileName, IList<DynamicObject> lstToSaveDyRptData)
        {
            // Saves the new report only when no report with the same attributes exists; then the
            // dynamic-listing rows for its sheets are saved as well. A failed dynamic save adds an
            // error entry but still returns the new id, so the import goes on.
            var infoService = Kingdee.BOS.Contracts.ServiceFactory.GetKDSReportInfoService(ctx);
            var id = infoService.CheckSingleExist(ctx, kdsCtx, rptEntity);
            if (id == Guid.Empty)
            {
                var updateService = Kingdee.BOS.Contracts.ServiceFactory.GetKDSReportUpdateService(ctx);
                var currRptId = updateService.Save(ctx, kdsCtx, rptEntity);
                if (currRptId != Guid.Empty && lstToSaveDyRptData.Count > 0)
                {
                    var dySaveSvr = Kingdee.BOS.Contracts.ServiceFactory.GetSaveService(ctx);
                    var dySavedRes = dySaveSvr.Save(ctx, dyRptDataBizInfo, lstToSaveDyRptData.ToArray());
                    if (!dySavedRes.IsSuccess)
                    {
                        AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("保存动态罗列表数据失败，请重新保存报表！", "002408000007447", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                    }
                }
                return currRptId;
            }

            // When a matching report already exists an error entry is added and Guid.Empty is
            // returned, which makes InputRpt skip filling for this file.
            AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("新建报表失败，此报表模板在所选期间已生成相同属性的报表，请在报表列查看或删除已有的报表。相同属性报表定义：报表模板、核算体系、所属算组织、周期、会计政策、年度、期间、币别、金额单元都相同的报表。", "002014000007405", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            return Guid.Empty;
        }

        private KDSReportEntity.Entity.EKDReport BuildRptEntity(Context ctx, KDSContext kdsCtx, InputRptProperty inputRptProperty, EKDReport rptEntity, IList<DynamicObject> lstToSaveDyRptData, BusinessInfo dyRptDataBizInfo)
        {
            // Changes the loaded template object in place into a new report: the template id moves
            // to FSampleID, new report and sheet ids are made, and period, currency, unit and
            // policy come from the file. Each sheet's dynamic-listing data from the template is
            // copied and pointed at the new ids.
            var templateType = rptEntity.FRptType;
            var rptType = CommonHelper.GetRptTypeBySampleType(templateType);

            //获取模板的动态报表业务数据
            var viewSvr = Kingdee.BOS.Contracts.ServiceFactory.GetViewService(ctx);
            // All dynamic-listing rows of the template are loaded once and filtered per sheet
            // below.
            var rptDynamicInfo = viewSvr.Load(ctx, dyRptDataBizInfo, null, OQLFilter.CreateHeadEntityFilter(string.Format("FRptId='{0}'", inputRptProperty.RptTemplateID)));
            //转换报表实体
            rptEntity.FAuditorId = 0;
            // The new report starts in document status "A", with no auditor and
            // created-from-template style, and an empty-Guid source id.
            rptEntity.FDocumentStatus = "A";
            rptEntity.FCreateStyle = KDSReportCommon.Enums.KDSEnums.KDSCreateStyle.tmpCreate;
            //设置来源账套标志
            rptEntity.FSourceId = Guid.Empty.ToString();
            // FSampleID must be set from FRptID before FRptID is replaced, or the link to the
            // template would be lost.
            rptEntity.FSampleID = rptEntity.FRptID;
            rptEntity.FRptID = Guid.NewGuid();
            rptEntity.FIsSample = false;

            rptEntity.FRptType = rptType;
            rptEntity.FAcctPolicyId = inputRptProperty.AcctPolicyID;
            // InputRpt already rejected periods outside the calendar, so the date lookup here
            // finds a value whenever a calendar exists.
            var calendar = Kingdee.BOS.App.KDSService.Calendar.RptCalendar.CreateInstance(ctx, inputRptProperty.AcctPolicyID, (int)rptEntity.FCycleID);
            if (calendar != null)
            {
                var yq = calendar.GetDateByYearAndPeriod(inputRptProperty.Year, inputRptProperty.Period);
                rptEntity.FDay = yq.Item2;
            }
            rptEntity.FYear = inputRptProperty.Year;
            rptEntity.FPeriod = inputRptProperty.Period;
            rptEntity.FCurrencyID = inputRptProperty.CurrencyID;
            rptEntity.FCurrUnitID = inputRptProperty.CurrUnitID;
            rptEntity.FVersion = "2";
            foreach (KDSReportEntity.Entity.EKDSheet sheetView in rptEntity.Sheets)
            {
                //保存前保留原先的Id，设置到sampleID
                sheetView.FSampleSheetID = sheetView.FSheetID;
                // The template's sheet id is kept both in FSampleSheetID and in this local, which
                // is used to find that sheet's dynamic-listing row before the sheet gets a new id.
                var sourceSheetId = sheetView.FSheetID.ToString();
                //保存前重新设置下Id
                sheetView.FRptID = rptEntity.FRptID;
                sheetView.FSheetID = Guid.NewGuid();
                sheetView.FYear = rptEntity.FYear;
                sheetView.FPeriod = rptEntity.FPeriod;
                sheetView.FDay = rptEntity.FDay;
                sheetView.FCycleID = rptEntity.FCycleID;
                sheetView.FCurrencyID = rptEntity.FCurrencyID;
                sheetView.FCurrUnit = rptEntity.FCurrUnitID;
                sheetView.FSampleID = rptEntity.FSampleID;

                if (rptDynamicInfo != null && rptDynamicInfo.Length > 0)
                {
                    // Rows are matched on the template's report id and the original sheet id; only
                    // the first match per sheet is copied.
                    var sheetDynamicData = rptDynamicInfo
                        .Select(drd => new { drd, tmpRptId = drd["RptID_Id"].ToString() })
                        .Select(a => new { a, tmpSheetId = a.drd["SheetID"].ToString() })
                        .Where(a => a.a.tmpRptId == inputRptProperty.RptTemplateID.ToString() && a.tmpSheetId == sourceSheetId)
                        .Select(a => a.a.drd);

                    if (sheetDynamicData.Count() > 0)
                    {
                        // The clone gets the new report and sheet ids so it belongs to the new
                        // report when DoSaveRpt saves it.
                        var currDrd = (DynamicObject)Kingdee.BOS.Orm.OrmUtils.Clone(sheetDynamicData.First(), false, true);
                        //改为新报表对应的动态罗列表数据
                        currDrd["RptID_Id"] = sheetView.FRptID.ToString();
                        currDrd["SheetID"] = sheetView.FSheetID.ToString();
                        lstToSaveDyRptData.Add(currDrd);
                    }
                }
            }

            //默认取数区间为报表日期所在月
            var defaultParams = rptEntity.GetEKDReportFormulaDefaultParams();
            defaultParams.Year = 0;
            defaultParams.StartPeriod = 0;
            defaultParams.EndPeriod = 0;
            // The default data range becomes the calendar month of the report day. For a day of
            // 17, AddDays(1 - 17) gives day 1, and adding one month then subtracting one day gives
            // that month's last day.
            var startDate = rptEntity.FDay.AddDays(1 - rptEntity.FDay.Day);
            var endDate = rptEntity.FDay.AddDays(1 - rptEntity.FDay.Day).AddMonths(1).AddDays(-1);

            defaultParams.StartDate = startDate;
            defaultParams.EndDate = endDate;
            rptEntity.SetEKDReportFormulaDefaultParams(defaultParams, true);
            return rptEntity;
        }

        private void UpdateSheetProperty(EKDReport rptEntity)
        {
            // Copies the report's id, period, day, cycle, currency, unit and template id onto
            // every sheet, so sheets match the header before the recalculation and final save.
            foreach (KDSReportEntity.Entity.EKDSheet sheetView in rptEntity.Sheets)
            {
                sheetView.FRptID = rptEntity.FRptID;
                sheetView.FYear = rptEntity.FYear;
                sheetView.FPeriod = rptEntity.FPeriod;
                sheetView.FDay = rptEntity.FDay;
                sheetView.FCycleID = rptEntity.FCycleID;
                sheetView.FCurrencyID = rptEntity.FCurrencyID;
                sheetView.FCurrUnit = rptEntity.FCurrUnitID;
                sheetView.FSampleID = rptEntity.FSampleID;
            }
        }

        private bool BuildInputRptProperty(Context ctx, IOperationResult opResult, string fileName, DataTable propertyDt, InputRptProperty inputRptProperty)
        {
            // Fixed-position files are read from row 0, so code row, caption row and value row are
            // all in the table and the values are at index 2. Report-item files are read from row
            // 2, so the value row is at index 0.
            var rowIndex = 0;
            if (fileName.IndexOf(ResManager.LoadKDString("固定位置", "002408000007468", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR)) > -1)
            {
                rowIndex = 2;
            }

            var headRowInfo = propertyDt.Rows[rowIndex];
            var rptTemplateId = Convert.ToString(headRowInfo["FRptTemplateID"]);
            if (string.IsNullOrWhiteSpace(rptTemplateId))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("报表模板ID不能为空", "002408000007449", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            var rptTypeStr = Convert.ToString(headRowInfo["FRptType"]);
            if (string.IsNullOrWhiteSpace(rptTypeStr))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("报表类型ID不能为空", "002408000007450", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }
            // The type number is cast to the enum without a range check; unknown values are caught
            // later when GetRptTypeBySampleType returns Unknow.
            var rptType = (KDSEnums.enuReportType)Convert.ToInt32(rptTypeStr);

            var acctPolicyCode = headRowInfo["FAcctPolicyNumber"] as string;
            if (string.IsNullOrWhiteSpace(acctPolicyCode))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("会计政策编码不能为空", "002408000007456", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            // The year must be exactly four characters; Convert.ToInt32 below still throws on four
            // non-digit characters.
            string yearStr = headRowInfo["FYear"] as string;
            if (string.IsNullOrWhiteSpace(yearStr) || yearStr.Length != 4)
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("年度不能为空", "002408000007457", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            string periodStr = headRowInfo["FPeriod"] as string;
            // A period of "0" is rejected like an empty one.
            if (string.IsNullOrWhiteSpace(periodStr) || periodStr == "0")
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("期间不能为空", "002408000007458", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }
            int year = Convert.ToInt32(yearStr);
            int period = Convert.ToInt32(periodStr);
            var currencyNumber = Convert.ToString(headRowInfo["FCurrencyNumber"]);
            if (string.IsNullOrWhiteSpace(currencyNumber))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("币别编码不能为空", "002408000007459", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            var currUnitNumber = Convert.ToString(headRowInfo["FCurrUnitNumber"]);
            if (string.IsNullOrWhiteSpace(currUnitNumber))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("金额编码不能为空", "002408000007460", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            // The template type must match one of the two localized texts exactly, as written by
            // GetRptPropertyTable.
            var templateTypeName = Convert.ToString(headRowInfo["FTemplateType"]);
            if (templateTypeName != ResManager.LoadKDString("固定位置", "002408000007468", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR) && templateTypeName != ResManager.LoadKDString("报表项目", "002408000007469", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR))
            {
                AddErrorOpResult(opResult, fileName, ResManager.LoadKDString("引出模板类型必须是“固定位置”或“报表项目”", "002408000007461", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
                return false;
            }

            // Policy, currency and unit numbers are turned into ids by the calculation helpers;
            // what they return for an unknown number decides what gets stored.
            var acctPolicyId = KDSCalSvcCommonFunction.GetAcctPolicyIdByNumber(ctx, acctPolicyCode);
            var currencyId = KDSCalSvcCommonFunction.GetCurrencyIDByNumber(ctx, currencyNumber);
            var currUnitId = KDSCalSvcCommonFunction.GetCurrUnitIDByNumber(ctx, currUnitNumber);
            KDSEnums.RptExportType templateType = KDSEnums.RptExportType.RptItemTemplateExport;
            if (templateTypeName == ResManager.LoadKDString("固定位置", "002408000007468", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR))
            {
                templateType = KDSEnums.RptExportType.FixLocalTemplateExport;
            }
            else if (templateTypeName == ResManager.LoadKDString("报表项目", "002408000007469", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR))
            {
                templateType = KDSEnums.RptExportType.RptItemTemplateExport;
            }
            inputRptProperty.RptType = rptType;
            inputRptProperty.AcctPolicyID = acctPolicyId;
            inputRptProperty.CurrencyID = currencyId;
            inputRptProperty.CurrUnitID = currUnitId;
            inputRptProperty.Period = period;
            inputRptProperty.RptTemplateID = rptTemplateId;
            inputRptProperty.TemplateType = templateType;
            inputRptProperty.Year = year;
            return true;
        }

        private void AddErrorOpResult(IOperationResult opResult, string strName, string strMsg)
        {
            // Adds a failed result entry named after the file; it does not change
            // opResult.IsSuccess.
            var opResultData = new OperateResult();
            opResultData.Name = strName;
            opResultData.Message = strMsg;
            opResultData.SuccessStatus = false;
            opResult.OperateResult.Add(opResultData);
        }

        /// <summary>
        /// 解析导入文件并转换为DataSet
        /// </summary>
        /// <param name="lstFileInfo"></param>
        /// <param name="opResult"></param>
        /// <returns></returns>
        private List<Tuple<string, DataSet>> ReadDataFromFile(List<Tuple<string, string>> lstFileInfo, IOperationResult opResult)
        {
            // Without a caller's result object, messages go into a local one that is not returned,
            // so only the DataSets reach the caller.
            if (opResult == null)
            {
                opResult = new OperationResult();
            }
            var lstTenantDs = new List<Tuple<string, DataSet>>();
            foreach (var item in lstFileInfo)
            {
                DataSet ds = null;
                try
                {
                    var fileName = item.Item2;
                    // The read mode comes from the file name: a name with the fixed-position
                    // keyword reads from row 0 with generated column names; the report-item
                    // keyword reads from row 2 with names from row 0.
                    if (fileName.IndexOf(ResManager.LoadKDString("固定位置", "002014000007631", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR)) > -1)
                    {
                        ds = this.ReadDataFromFile(fileName, 0);
                    }
                    else if (fileName.IndexOf(ResManager.LoadKDString("报表项目", "002014000007632", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR)) > -1)
                    {
                        // Report-item files use row 0 (the code row) as column names and row 2 as
                        // the first data row, skipping the caption row.
                        ds = this.ReadDataFromFile(fileName, 2, 0);
                    }
                    else
                    {
                        var opResultMsg = ResManager.LoadKDString("引入文件名称没有包含“固定位置”或“报表项目”关键字，无法确认引入方式。", "002014000007633", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR);
                        AddErrorOpResult(opResult, item.Item1, opResultMsg);
                        continue;
                    }

                    lstTenantDs.Add(new Tuple<string, DataSet>(item.Item1, ds));
                }
                catch (Exception e)
                {
                    // A file that cannot be opened or parsed adds an error entry and is skipped;
                    // the other files are still read.
                    var opResultMsg = String.Format(ResManager.LoadKDString("引入过程遇到未知错误：{0}", "002014000007634", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR), e.Message);
                    AddErrorOpResult(opResult, item.Item1, opResultMsg);
                }
            }

            return lstTenantDs;
        }

        private DataSet ReadDataFromFile(string filePath, int dataStartIndex, int colNameIndex = -1)
        {
            // Opens the workbook with empty trailing rows and columns dropped and turns each sheet
            // that has enough data into a table. Sheets with too little data, including the
            // one-column instruction sheet, are left out.
            var spread = new FpSpread();
            // OpenExcel returning false becomes an exception, which the list-level reader records
            // as an error for this file.
            if (spread.OpenExcel(filePath, ExcelOpenFlags.TruncateEmptyRowsAndColumns) == false)
            {
                throw new Exception(Kingdee.BOS.Resource.ResManager.LoadKDString("打开Excel失败！", "002037030014443", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR));
            }
            var ds = new DataSet();
            foreach (SheetView sheet in spread.Sheets)
            {
                var dt = this.BuildTable(sheet, colNameIndex);
                if (dt != null)
                {
                    this.FillData(dt, sheet, dataStartIndex);
                    ds.Tables.Add(dt);
                }
            }
            spread.Dispose();

            return ds;
        }

        private DataTable BuildTable(SheetView view, int colNameIndex)
        {
            // Creates a table with one string column per sheet column up to the last one with
            // data. It returns null when the sheet's last data row is below 2 (fewer than three
            // rows) or only column 0 has data.
            var dt = new DataTable();
            dt.TableName = SheetNameToTableName(view.SheetName);
            var row = view.GetLastNonEmptyRow(NonEmptyItemFlag.Data);
            var col = view.GetLastNonEmptyColumn(NonEmptyItemFlag.Data);
            if (row < 2 || col == 0)
            {
                return null;
            }

            // The property sheet always takes its column names from row 0, its code row, even in
            // fixed-position mode, so BuildInputRptProperty can read fields by code.
            if (view.SheetName == ResManager.LoadKDString("报表属性", "002408000007475", KDSReportCommon.Enums.KDSEnums.ResSubSystemType.CR))
            {
                colNameIndex = 0;
            }

            // Columns added without a type are strings, so every cell value is stored as text;
            // with colNameIndex -1 the names are generated by DataTable.
            for (int i = 0; i <= col; i++)
            {
                if (colNameIndex == -1)
                {
                    dt.Columns.Add();
                }
                else
                {
                    dt.Columns.Add(Convert.ToString(view.GetValue(colNameIndex, i)));
                }
            }
            return dt;
        }

        private string SheetNameToTableName(string sheetName)
        {
            // A sheet named "prefix#name" maps to the segment after the first '#', e.g.
            // "3#Balance" gives "Balance"; names without '#' stay as they are.
            var strs = sheetName.Split('#');
            if (strs.Length > 1)
            {
                return strs[1];
            }
            return sheetName;
        }

        private void FillData(DataTable dataTable, SheetView view, int dataStartIndex)
        {
            // Copies every row from dataStartIndex to the last data row into the table, all
            // columns up to the last one with data; empty cells become DBNull or empty values in
            // the string columns.
            var row = view.GetLastNonEmptyRow(NonEmptyItemFlag.Data);
            var col = view.GetLastNonEmptyColumn(NonEmptyItemFlag.Data);
            for (int i = dataStartIndex; i <= row; i++)
            {
                DataRow dr = dataTable.NewRow();
                for (int j = 0; j <= col; j++)
                {
                    dr[j] = view.GetValue(i, j);
                }
                dataTable.Rows.Add(dr);
            }
        }

        #endregion
    }
}
