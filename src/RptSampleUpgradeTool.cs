/*
 * Downloads a zip of preset report samples from a configured address and reloads the sample table
 * from it. DownloadRptSample saves the zip under the temp folder, and DealSampleFile unpacks it
 * into a fixed ReportSampleFiles folder beside it. Each file in the first extracted folder becomes
 * SQL: .sql files are split into statements, and .xml files become insert rows. All statements run
 * in one batch, led by a delete of earlier rows with source type '0'. The zip is deleted whether
 * or not processing succeeds.
 */
using ICSharpCode.SharpZipLib.Zip;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Kingdee.BOS.App.KDSService
{
    public class RptSampleUpgradeTool
    {
        /// <summary>
        /// Static so every instance shares it. The extraction folder name is fixed, so the
        /// delete-and-unzip step runs one at a time across concurrent runs.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Set to the folder the sample files were read from.
        /// </summary>
        string sampleUnZipPath = String.Empty;
        private Context _context;
        /// <summary>
        /// Returns without action when no download address is configured.
        /// </summary>
        public void DownloadRptSample(Context ctx)
        {
            this._context = ctx;
            CultureInfoUtils.SetCurrentLanguage(ctx);
            string url = GetRptDownloadUrl();
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            // Seconds since 1970 give each run its own zip name, e.g.
            // ReportSampleFiles1700000000.zip.
            string timeSTamp = GetTimeStamp();
            string savePath = GetSavePath($"ReportSampleFiles{timeSTamp}.zip");
            try
            {
                Download(url, savePath);
                DealSampleFile(savePath);
            }
            finally
            {
                // Runs even when Download or DealSampleFile throws, so a partly written zip is
                // removed as well.
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
            }
        }
        /// <summary>
        /// 处理预置表样文件
        /// </summary>
        /// <param name="fileName">预置表样压缩文件</param>
        private void DealSampleFile(string fileName)
        {
            // The folder sits beside the zip and has a fixed name, so each run first removes
            // whatever an earlier run left there.
            string path = Path.GetDirectoryName(fileName) + "\\ReportSampleFiles";
            DirectoryInfo objDir = new DirectoryInfo(path);
            lock (_lockObject)
            {
                if (objDir.Exists)
                {
                    objDir.Delete(true);
                }
                bool isSuccess = UnZipFile(fileName, path);
                if (!isSuccess)
                {
                    return;
                }
            }

            var objSampleDir = new DirectoryInfo(path);
            var sampleSubSystem = objSampleDir.GetFileSystemInfos();
            // Only the first entry is used, and it must be a folder. Files lying directly under
            // ReportSampleFiles are ignored.
            if (sampleSubSystem.Length == 0 || !(sampleSubSystem[0] is DirectoryInfo))
            {
                return;
            }

            this.sampleUnZipPath = ((DirectoryInfo)sampleSubSystem[0]).FullName;

            var sampleFileDir = ((DirectoryInfo)sampleSubSystem[0]).GetFiles();
            if (sampleFileDir != null && sampleFileDir.Length > 0)
            {
                var seqReader = new SequenceReader(this._context);

                // Asks for one sequence value per file, .sql and other files included, so
                // iiRange[i] goes to the i-th file.
                var iiRange = seqReader.GetSequence<int>("T_KDS_DOWNLOADRPTSAMPLE", sampleFileDir.Length).ToArray();

                var lstSql = new List<SqlObject>();
                // Queued first in the batch, so rows of source type '0' are replaced by those
                // inserted below. Rows of other source types are kept.
                lstSql.Add(new SqlObject("delete T_KDS_DOWNLOADRPTSAMPLE where FSOURCETYPE='0'", new List<SqlParam>()));

                var index = 0;
                foreach (var file in sampleFileDir)
                {
                    DealExecuteFile(file, lstSql, iiRange[index++]);
                }

                if (lstSql.Count > 0)
                {
                    // The delete, the inserts and the script statements all go to the database
                    // together in one ExecuteBatch call.
                    DBUtils.ExecuteBatch(this._context, lstSql);
                }
            }
        }

        private void DealExecuteFile(FileInfo file, List<SqlObject> lstSql,int fileDetailId)
        {
            // Upper-cased so .xml and .XML match alike. Other extensions add nothing but still
            // take up an id.
            var extension = file.Extension.ToUpperInvariant();
            switch (extension)
            {
                case ".SQL":
                    GetSqlList(file.FullName, lstSql);
                    break;
                case ".XML":
                    lstSql.Add(GetSaveXmlFileSql(file, fileDetailId));
                    break;
                default:
                    break;
            }
        }

        private SqlObject GetSaveXmlFileSql(FileInfo file, int fileDetailId)
        {
            // Stores the whole file as binary content, with the file name as the sample name.
            // FSOURCETYPE '0' is the value the delete in DealSampleFile removes.
            var matchSql = @"INSERT INTO T_KDS_DOWNLOADRPTSAMPLE(FID,FITEMID,FCATEGORYID,FCAGEGORYNAME,FSAMPLENUMBER,FSAMPLENAME,FCONTENT,FRPTTYPES,FSOURCETYPE,FMODIFYTIME) 
                                           VALUES(@FID,@FITEMID,@FCATEGORYID,@FCAGEGORYNAME,@FSAMPLENUMBER,@FSAMPLENAME,@FCONTENT,@FRPTTYPES,@FSOURCETYPE,@FMODIFYTIME)";
            var paraList = new List<SqlParam>();
            paraList.Add(new SqlParam("@FID", KDDbType.Int32, fileDetailId));
            paraList.Add(new SqlParam("@FITEMID", KDDbType.Int32, 0));
            paraList.Add(new SqlParam("@FCATEGORYID", KDDbType.Int32, 0));
            paraList.Add(new SqlParam("@FCAGEGORYNAME", KDDbType.String, "一般企业模板"));
            paraList.Add(new SqlParam("@FSAMPLENUMBER", KDDbType.String, GetSampleNumberByName(file.Name)));
            paraList.Add(new SqlParam("@FSAMPLENAME", KDDbType.String, file.Name));
            paraList.Add(new SqlParam("@FCONTENT", KDDbType.Binary, File.ReadAllBytes(file.FullName)));
            // Joined with ';', e.g. "3;10" for a name that has neither marker.
            paraList.Add(new SqlParam("@FRPTTYPES", KDDbType.AnsiString, String.Join(";", GetRptSampleTypes(file.Name))));
            paraList.Add(new SqlParam("@FSOURCETYPE", KDDbType.String, "0"));
            paraList.Add(new SqlParam("@FMODIFYTIME", KDDbType.DateTime, DateTime.Now));

            return new SqlObject(matchSql, paraList);

        }

        /// <summary>
        /// Builds "BBMB", then four digits derived from the year prefix, then a digit for the
        /// execution variant and one for the statement kind. Example: "利润表.xml" has no numeric
        /// prefix, so the year is 1000. 4074342/1000 is 4074 in integer division, and the result is
        /// "BBMB40741".
        /// </summary>
        private string GetSampleNumberByName(string sampleName)
        {
            var sampleNumber = new StringBuilder("BBMB");

            var sampleYear = GetSampleYear(sampleName);
            sampleNumber.Append(StringUtils.SubStr((4074342 / sampleYear).ToString(), 0, 4));
            // When a name holds both markers, the earlier test wins. When it holds neither, no
            // digit is added and the number is one character shorter.
            if (sampleName.Contains("已执行")) sampleNumber.Append("0");
            else if (sampleName.Contains("未执行")) sampleNumber.Append("1");

            if (sampleName.Contains("资产负债表")) sampleNumber.Append("0");
            else if (sampleName.Contains("利润表")) sampleNumber.Append("1");
            else if (sampleName.Contains("现金流量表")) sampleNumber.Append("2");
            else if (sampleName.Contains("所有者权益")) sampleNumber.Append("3");

            return sampleNumber.ToString();
        }

        private int GetSampleYear(string sampleName)
        {
            // The first four characters of the name count as the year when they form an integer;
            // otherwise 1000 is used.
            if (StringUtils.IsInt(StringUtils.SubStr(sampleName, 0, 4)))
            {
                return Convert.ToInt32(StringUtils.SubStr(sampleName, 0, 4));
            }
            return 1000;
        }

        private List<int> GetRptSampleTypes(string fileName)
        {
            List<int> types = new List<int>();
            // The first matching name marker decides. Names with neither marker get both types, 3
            // and 10.
            if (fileName.Contains("合并报表"))
            {
                types.Add(11);
            }
            else if (fileName.Contains("工作底稿"))
            {
                types.Add(13);
            }
            else
            {
                types.Add(3);
                types.Add(10);
            }

            return types;
        }

        private void GetSqlList(string path, List<SqlObject> lstSql)
        {
            StringBuilder sbFile = new StringBuilder();
            // Read with Encoding.Default. Each line is trimmed, and blank lines are dropped before
            // splitting.
            using (StreamReader sr = new StreamReader(path, Encoding.Default))
            {
                while (sr.Peek() > -1)
                {//读取每行数据
                    var strLine = sr.ReadLine().Trim();
                    if (string.IsNullOrWhiteSpace(strLine))
                    {
                        continue;
                    }
                    sbFile.AppendLine(strLine);
                }
            }
            if (sbFile.Length > 0)
            {
                // Statements are split on the text "END;" and closed again with " END", so the
                // semicolon is dropped. Example: the line "BEGIN x=1; END;" yields "BEGIN x=1;
                // END", and the whitespace-only remainder is skipped.
                var strSql = sbFile.ToString().Split(new string[] { "END;" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sql in strSql)
                {
                    if (string.IsNullOrWhiteSpace(sql.Trim()))
                    {
                        continue;
                    }
                    lstSql.Add(new SqlObject(sql.Trim() + " END", new List<SqlParam>()));
                }
            }
        }

        /// <summary>
        /// UnZipFile 解压文件
        /// </summary>
        /// <param name="TargetFile">压缩文件名</param>
        /// <param name="fileDir">解压文件保存目录</param>
        private bool UnZipFile(string TargetFile, string fileDir)
        {
            // Returns true whenever it returns at all, since any failure is rethrown. Entries
            // whose path would resolve outside fileDir are skipped.
            bool rootFile = true;
            try
            {
                using (FileStream fs = new FileStream(TargetFile.Trim(), FileMode.Open, FileAccess.Read))
                {
                    using (ZipInputStream zipStream = new ZipInputStream(fs))
                    {
                        ZipEntry entry;
                        string fileName;
                        string targetDirectory = fileDir;
                        string one = " ";
                        while ((entry = zipStream.GetNextEntry()) != null)
                        {
                            if (!IsInsideFolder(fileDir, entry.Name))
                            {
                                continue;
                            }
                            // one holds the entry's first folder level, with a trailing backslash
                            // when the entry is nested deeper.
                            one = Path.GetDirectoryName(entry.Name);
                            if (one.IndexOf("\\") >= 0)
                            {
                                one = one.Substring(0, one.IndexOf("\\") + 1);
                            }
                            //1、目录和文件都在根目录下无目录
                            // 获取文件目录
                            string directoryName = Path.GetDirectoryName(entry.Name);
                            // 获取文件名，这里不适用Path.GetFileNameWithoutExtension因为有些zip包含的文件名的
                            //没有扩展名
                            string fileNamem = Path.GetFileName(entry.Name);

                            //2、有目录
                            #region 解压文件
                            if (directoryName != " ")
                            {
                                //如果该目录在存放目录下不存在
                                if (!Directory.Exists(fileDir + "\\" + directoryName))
                                {
                                    // 创建文件目录路径
                                    targetDirectory = fileDir + "\\" + directoryName;
                                    // 创建目录
                                    Directory.CreateDirectory(targetDirectory);
                                }
                            }
                            else if (directoryName == " " && fileNamem != "")
                            {
                                targetDirectory = fileDir;
                            }
                            else if (directoryName != " " && fileNamem != "" && directoryName.IndexOf("\\") > 0)
                            {
                                targetDirectory = fileDir + "\\" + directoryName;
                            }

                            // targetDirectory carries over from earlier entries and changes only
                            // in the branches above or here. An entry one folder deep, or at the
                            // root, is written under fileDir joined with that first level.
                            if (directoryName == one)
                            {
                                targetDirectory = fileDir + "\\" + one;
                            }
                            // Folder entries have an empty file name and create no file.
                            if (fileNamem != String.Empty)
                            {
                                fileName = targetDirectory + "\\" + fileNamem;
                                using (FileStream streamWriter = File.Create(fileName))
                                {
                                    //定义大小为2048的缓冲字节数组
                                    int bufferSize = 2048;
                                    // Copies the current entry in 2048-byte chunks. Read returns 0
                                    // at the end of that entry, not at the end of the archive.
                                    byte[] data = new byte[2048];
                                    while (true)
                                    {
                                        //从压缩文件中读取内容(Read方法直接返回读取的实际大小)
                                        bufferSize = zipStream.Read(data, 0, data.Length);
                                        if (bufferSize > 0)
                                        {
                                            //将读取的内容写入文件
                                            streamWriter.Write(data, 0, bufferSize);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    streamWriter.Close();
                                }
                            }
                            #endregion
                        }
                        if (entry != null)
                            entry = null;
                    }
                }
            }
            catch (Exception ex)
            {
                rootFile = false;
                throw ex;
            }
            return rootFile;
        }

        /// <summary>
        /// Resolves both paths to full form and compares prefixes, ignoring case. The base gets a
        /// trailing separator, so a sibling folder whose name merely starts with the base name does
        /// not count as inside.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string entryName)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void Download(String url, String localfile)
        {
            // Removes a leftover file of the same name; FileMode.Create below would also truncate
            // it.
            if (File.Exists(localfile))
            {
                File.Delete(localfile);
            }
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                using (var writeStream = new FileStream(localfile, FileMode.Create))
                {
                    using (var readStream = webRequest.GetResponse().GetResponseStream())
                    {
                        // Streams the response in 10 KB chunks until Read returns 0.
                        Byte[] bytArrayRead = new Byte[10 * 1024];
                        var readLen = readStream.Read(bytArrayRead, 0, bytArrayRead.Length);
                        while (readLen > 0)
                        {
                            writeStream.Write(bytArrayRead, 0, readLen);
                            readLen = readStream.Read(bytArrayRead, 0, bytArrayRead.Length);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure in the request, the response or the file write is replaced by a
                // business exception. It tells the user to download the zip from this URL by hand,
                // and the original exception is not kept.
                var msg = new StringBuilder();
                msg.AppendLine(ResManager.LoadKDString("未找到预置模板，请在以下网址下载压缩包并在“报表->预置表样更新”上传更新模板。", "00215139000015281", SubSystemType.KDS, new object[0]));
                msg.AppendLine(url);                

                throw new KDBusinessException("", msg.ToString());
            }
        }

        private string GetTimeStamp()
        {
            // Uses local DateTime.Now rather than UTC, so the count is shifted by the server's
            // time zone.
            return Convert.ToInt64((DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }

        private string GetRptDownloadUrl()
        {
            // An empty result makes DownloadRptSample stop early.
            return CommonUtil.GetTypeKeyConfig("RptDownloadUrl");
        }

        private string GetSavePath(string fileName)
        {
            // Places the file name under the temporary-file folder given by KeyConst.TEMPFILEPATH.
            return PathUtils.GetPhysicalPath(KeyConst.TEMPFILEPATH, fileName);
        }
    }
}
