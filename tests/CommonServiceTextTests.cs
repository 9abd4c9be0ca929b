/*
 * Exercises the common report service against a per-test database. It checks that item names and
 * cell texts are read per locale and that base-data names are registered once per record. Preset
 * samples are fetched from a local HTTP server and then read from a table, upgrade samples come
 * from folder listings, and voucher entries are queried and filtered. Each test seeds SQL through
 * TestDb, then checks either the service's return values or the tables it wrote, using scalar
 * queries. The sample tests point the service at a temp folder and URL through HostConfig, which
 * Dispose clears after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.Util;
using Xunit;

namespace KDSService.Tests
{
    /// <summary>Common-service jobs: multilingual cell texts, preset samples, voucher drill-down.</summary>
    public class CommonServiceTextTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test on a fresh class instance; HostConfig outlives the
        /// instance, so values left here would reach later tests.
        /// </summary>
        public void Dispose()
        {
            HostConfig.Set("RptDownloadUrl", null);
            HostConfig.Set("TempFilePath", null);
        }

        /// <summary>
        /// Each call builds a fresh service for the test database's context; the service methods
        /// still take db.Ctx as their first argument.
        /// </summary>
        private static IKDSCommonService Service(TestDb db) => ServiceFactory.GetKDSCommonService(db.Ctx);

        /// <summary>
        /// Registers lookup form TST_Brand in T_META_LOOKUPCLASS with localized names
        /// (FNAMEISLOCALE '1'): record 7001 has names in locales 2052 and 1033, record 7002 only in
        /// 2052. Both the base-data test and the flex-item voucher test reuse this seed.
        /// </summary>
        private const string BrandTable = @"CREATE TABLE T_TST_BRAND (FBRANDID BIGINT PRIMARY KEY, FNUMBER VARCHAR(30));
            CREATE TABLE T_TST_BRAND_L (FPKID BIGINT, FBRANDID BIGINT, FLOCALEID INT, FNAME NVARCHAR(255));
            INSERT INTO T_META_LOOKUPCLASS (FFORMID,FTABLENAME,FPKFIELDNAME,FNUMBERFIELDNAME,FNAMEFIELDNAME,FNAMEISLOCALE) VALUES ('TST_Brand','T_TST_BRAND','FBRANDID','FNUMBER','FNAME','1');
            INSERT INTO T_TST_BRAND VALUES (7001,'B01'); INSERT INTO T_TST_BRAND VALUES (7002,'B02');
            INSERT INTO T_TST_BRAND_L VALUES (1,7001,2052,'品牌甲'); INSERT INTO T_TST_BRAND_L VALUES (2,7001,1033,'Brand A');
            INSERT INTO T_TST_BRAND_L VALUES (3,7002,2052,'品牌乙')";

        [Fact]
        public void ItemNamesAreReadInTheUserLocale()
        {
            using (var db = new TestDb())
            {
                // Item I01 has rows in locales 2052 and 1033, while I02 has a row only in 1033;
                // the fourth and fifth columns hold two names per locale.
                db.Seed(@"INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES (1,'I01'); INSERT INTO T_BD_RPTITEM (FITEMID,FNUMBER) VALUES (2,'I02');
                          INSERT INTO T_BD_RPTITEM_L VALUES (1,1,2052,'货币资金','货币资金(显示)'); INSERT INTO T_BD_RPTITEM_L VALUES (2,1,1033,'Cash','Cash (shown)');
                          INSERT INTO T_BD_RPTITEM_L VALUES (3,2,1033,'Stock','Stock (shown)')");
                // The request mixes a duplicate number (I01) and an unknown one (I99) to show that
                // the result is keyed once per number found.
                var names = Service(db).GetItemNameByNumber(db.Ctx, new List<string> { "I01", "I02", "I01", "I99" });
                // Only I01 survives, with its fifth-column name in locale 2052. I02 has no 2052
                // row and I99 has no item row, so the test context's locale is 2052 and no
                // fallback to another locale is made.
                Assert.Equal(new Dictionary<string, string> { { "I01", "货币资金(显示)" } }, names);
                // An empty number list yields an empty dictionary rather than an error.
                Assert.Empty(Service(db).GetItemNameByNumber(db.Ctx, new List<string>()));
            }
        }

        [Fact]
        public void CellTextsAreWrittenThenReadBackByLocale()
        {
            using (var db = new TestDb())
            {
                var svc = Service(db);
                // Id 0 marks a new text, so each such tuple gets its own FID; the next assertions
                // find a nonzero id for the first text and a different one for the second. The
                // call returns true on success.
                Assert.True(svc.UpdateNotItemInfo(db.Ctx, "R1", null, new List<Tuple<long, int, string>> { Tuple.Create(0L, 2052, "合计"), Tuple.Create(0L, 1033, "Total") }));
                long id = db.Scalar<long>("SELECT FID FROM T_KDS_RPTLOCALE_L WHERE FTEXT='合计'");
                Assert.NotEqual(0L, id);
                Assert.NotEqual(id, db.Scalar<long>("SELECT FID FROM T_KDS_RPTLOCALE_L WHERE FTEXT='Total'"));
                // An existing id: its text is overwritten, a new locale is added, the header is not repeated.
                svc.UpdateNotItemInfo(db.Ctx, "R1", null, new List<Tuple<long, int, string>> { Tuple.Create(id, 2052, "总计"), Tuple.Create(id, 1033, "Sum") });
                // The null sheet id is stored as a single space in FSHEETID, and the header row
                // for this id and report R1 stays at one.
                Assert.Equal(1L, db.Scalar<long>($"SELECT COUNT(1) FROM T_KDS_RPTLOCALE WHERE FID={id} AND FRPTID='R1' AND FSHEETID=' '"));
                Assert.Equal(2L, db.Scalar<long>($"SELECT COUNT(1) FROM T_KDS_RPTLOCALE_L WHERE FID={id}"));
                // The old 2052 text is replaced rather than kept beside the new one, so the id
                // still has exactly two locale rows.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(1) FROM T_KDS_RPTLOCALE_L WHERE FTEXT='合计'"));

                // Lookup is by text, and a text with no stored row simply adds no key. The result
                // is indexed by id, then locale, then locale again to reach the text.
                var all = svc.GetMultLocaleShowName(db.Ctx, new List<string> { "总计", "无此文本" });
                Assert.Equal(new[] { id }, all.Keys.ToArray());
                Assert.Equal("总计", all[id][2052][2052]);
                Assert.Equal("Sum", all[id][1033][1033]);
                // Passing 1033 restricts the inner dictionary for the id to that single locale.
                var english = svc.GetMultLocaleShowName(db.Ctx, new List<string> { "总计" }, 1033);
                Assert.Equal(new[] { 1033 }, english[id].Keys.ToArray());
            }
        }

        [Fact]
        public void BaseDataNamesAreFilledOncePerRecord()
        {
            using (var db = new TestDb())
            {
                // Row 900 already holds record 7002's only name, and TST_Other is registered on
                // the same table without number or name fields.
                db.Seed(BrandTable + @";INSERT INTO T_KDS_RPTLOCALE_L (FPKID,FID,FLOCALEID,FTEXT) VALUES (900,900,2052,'品牌乙');
                    INSERT INTO T_META_LOOKUPCLASS (FFORMID,FTABLENAME,FPKFIELDNAME) VALUES ('TST_Other','T_TST_BRAND','FBRANDID')");
                var svc = Service(db);
                // An unregistered form id makes the call return false.
                Assert.False(svc.DealFlexFillMul(db.Ctx, "R2", "S2", new Dictionary<string, IList<long>> { { "TST_Unknown", new List<long> { 7001 } } }));
                var form = new Dictionary<string, IList<long>> { { "TST_Brand", new List<long> { 7001, 7002 } }, { "TST_Other", new List<long>() } };
                // The call succeeds even though TST_Other comes with an empty id list.
                Assert.True(svc.DealFlexFillMul(db.Ctx, "R2", "S2", form));
                long id = db.Scalar<long>("SELECT FID FROM T_KDS_RPTLOCALE_L WHERE FTEXT='品牌甲'");
                // Both locale names of record 7001 share one FID.
                Assert.Equal(id, db.Scalar<long>("SELECT FID FROM T_KDS_RPTLOCALE_L WHERE FTEXT='Brand A' AND FLOCALEID=1033"));
                // One header row ties that id to report R2 and sheet S2.
                Assert.Equal(1L, db.Scalar<long>($"SELECT COUNT(1) FROM T_KDS_RPTLOCALE WHERE FID={id} AND FRPTID='R2' AND FSHEETID='S2'"));
                // Record 7002's name matches existing row 900, so it is not inserted a second
                // time.
                Assert.Equal(1L, db.Scalar<long>("SELECT COUNT(1) FROM T_KDS_RPTLOCALE_L WHERE FTEXT='品牌乙'"));
                // Names already registered are not added again.
                Assert.False(svc.DealFlexFillMul(db.Ctx, "R2", "S2", form));
                Assert.Equal(4L, db.Scalar<long>("SELECT COUNT(1) FROM T_KDS_RPTLOCALE_L"));
            }
        }

        /// <summary>
        /// The service is expected to report this entry name as the sample's SampleName; the zip
        /// stores it under a Samples/ folder.
        /// </summary>
        private const string SampleName = "2019资产负债表(已执行).xml";

        /// <summary>
        /// Builds in memory the zip that FileServer serves: the sample XML under Samples/ plus a
        /// one-byte readme entry.
        /// </summary>
        private static byte[] SampleZip(byte[] xml)
        {
            using (var buffer = new MemoryStream())
            {
                // Disposing the ZipOutputStream writes the zip's central directory, so
                // buffer.ToArray must come after this block; MemoryStream.ToArray still works once
                // the stream is closed.
                using (var zip = new ZipOutputStream(buffer))
                {
                    zip.PutNextEntry(new ZipEntry("Samples/" + SampleName));
                    zip.Write(xml, 0, xml.Length);
                    // The single-sample assertion in the download test shows this non-XML entry is
                    // not returned as a sample.
                    zip.PutNextEntry(new ZipEntry("Samples/readme.txt"));
                    zip.Write(new byte[] { 65 }, 0, 1);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>A one-file HTTP server on 127.0.0.1 that answers every request with the given status and body.</summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Thread thread;
            /// <summary>
            /// Incremented with Interlocked on the server thread for every request, and read by the
            /// test to count downloads.
            /// </summary>
            public int Hits;
            public string Url { get; }

            public FileServer(int status, byte[] body)
            {
                // Binding to port 0 makes the OS pick a free loopback port, which is read and then
                // released so HttpListener can claim it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes must end with a slash. The path in Url below is arbitrary
                // because every request gets the same answer.
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Url = $"http://127.0.0.1:{port}/samples.zip";
                // A background thread, so a server left running cannot keep the test process
                // alive.
                thread = new Thread(() =>
                {
                    try
                    {
                        // GetContext blocks until a request arrives. When Dispose stops the
                        // listener it throws, the empty catch absorbs it, and the thread ends.
                        while (listener.IsListening)
                        {
                            var c = listener.GetContext();
                            Interlocked.Increment(ref Hits);
                            // The status is set before the body is written, because the headers go
                            // out with the first write.
                            c.Response.StatusCode = status;
                            c.Response.OutputStream.Write(body, 0, body.Length);
                            // Closing the response completes the request so the client's download
                            // finishes.
                            c.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            /// <summary>
            /// Stopping unblocks the pending GetContext; the join is bounded at five seconds so a
            /// stuck thread cannot hang the test.
            /// </summary>
            public void Dispose()
            {
                listener.Stop();
                listener.Close();
                thread.Join(5000);
            }
        }

        [Fact]
        public void PresetSamplesAreDownloadedOnceThenRead()
        {
            using (var db = new TestDb())
            {
                byte[] xml = Encoding.UTF8.GetBytes("<Report/>");
                using (var server = new FileServer(200, SampleZip(xml)))
                {
                    // Both settings are read by the service: the temp folder receives the
                    // downloaded zip and the URL says where to fetch it.
                    HostConfig.Set("TempFilePath", db.Folder);
                    HostConfig.Set("RptDownloadUrl", server.Url);
                    var svc = Service(db);
                    // T_KDS_DOWNLOADRPTSAMPLE starts empty, so this first call downloads, stores
                    // and returns the samples.
                    var samples = svc.GetCSRptSample(db.Ctx, KDSEnums.enuReportType.SingleRpt);
                    var sample = Assert.Single(samples);
                    Assert.Equal(SampleName, sample.SampleName);
                    // The service assigns the sample number and the type list checked next;
                    // neither is taken from the zip.
                    Assert.Equal("BBMB201800", sample.SampleNumber);
                    Assert.Equal(xml, sample.Content);
                    Assert.Equal("3;10", db.Scalar<string>("SELECT FRPTTYPES FROM T_KDS_DOWNLOADRPTSAMPLE"));
                    // The downloaded zip does not remain in the temp folder after extraction.
                    Assert.Empty(Directory.GetFiles(db.Folder, "*.zip"));

                    // Rows present: read as stored (empty type list = every type), no download.
                    db.Seed("INSERT INTO T_KDS_DOWNLOADRPTSAMPLE (FID,FCATEGORYID,FSAMPLENUMBER,FSAMPLENAME,FRPTTYPES,FSOURCETYPE) VALUES (99,0,'X1','all types',' ','0')");
                    // Snapshot of the request count before the reads from stored rows.
                    int hits = server.Hits;
                    // The downloaded row is typed 3;10 and does not match AmendReport, so only the
                    // all-types row X1 comes back.
                    Assert.Equal(new[] { "X1" }, svc.GetCSRptSample(db.Ctx, KDSEnums.enuReportType.AmendReport).Select(s => s.SampleNumber));
                    // SingleRpt matches both the downloaded row and X1.
                    Assert.Equal(2, svc.GetCSRptSample(db.Ctx, KDSEnums.enuReportType.SingleRpt).Count);
                    // Exactly one request is made over the whole test, because stored rows stop
                    // any further download.
                    Assert.Equal(1, hits);
                    Assert.Equal(hits, server.Hits);
                }
            }
        }

        [Fact]
        public void FailedDownloadIsRefusedWithTheUrl()
        {
            using (var db = new TestDb())
            using (var server = new FileServer(404, new byte[0]))
            {
                HostConfig.Set("TempFilePath", db.Folder);
                HostConfig.Set("RptDownloadUrl", server.Url);
                // The failure surfaces as a business exception whose message carries a fixed text
                // and the URL tried.
                var e = Assert.Throws<KDBusinessException>(() => Service(db).GetCSRptSample(db.Ctx, KDSEnums.enuReportType.SingleRpt));
                Assert.Contains("未找到预置模板", e.Message);
                Assert.Contains(server.Url, e.Message);
                // Nothing is stored and no zip is left in the temp folder.
                Assert.Equal(0L, db.Scalar<long>("SELECT COUNT(1) FROM T_KDS_DOWNLOADRPTSAMPLE"));
                Assert.Empty(Directory.GetFiles(db.Folder, "*.zip"));
            }
        }

        [Fact]
        public void UpgradeSamplesAreReadFromTheDatabaseFolderOrTheSharedOne()
        {
            using (var db = new TestDb())
            {
                HostConfig.Set("TempFilePath", db.Folder);
                var svc = Service(db);
                // With no samples folder at all the result is empty.
                Assert.Empty(svc.GetUpgradeXMLSample("DB1", KDSEnums.enuReportType.SingleRpt));

                // The shared folder is ReportSamples directly under TempFilePath.
                string shared = Path.Combine(db.Folder, "ReportSamples");
                Directory.CreateDirectory(shared);
                // RptInfo.txt lists one sample per line as name|types, with types split by ';'.
                // The key keeps the &1 suffix while the file read is a.xml. b.xml is typed 11 and
                // is not returned for SingleRpt.
                File.WriteAllText(Path.Combine(shared, "RptInfo.txt"), "a.xml&1|3;10\nb.xml|11\n");
                File.WriteAllText(Path.Combine(shared, "a.xml"), "<A/>");
                File.WriteAllText(Path.Combine(shared, "b.xml"), "<B/>");
                var found = svc.GetUpgradeXMLSample("DB1", KDSEnums.enuReportType.SingleRpt);
                Assert.Equal(new[] { "a.xml&1" }, found.Keys.ToArray());
                // Values are compressed bytes, so they are unpacked with KDZipLib before
                // comparing.
                Assert.Equal("<A/>", Encoding.UTF8.GetString(new KDZipLib().UnZip(found["a.xml&1"])));

                // Once a folder named after the database exists under TempFilePath, its list
                // replaces the shared one: only c.xml is returned and a.xml&1 disappears.
                string own = Path.Combine(db.Folder, "DB1", "ReportSamples");
                Directory.CreateDirectory(own);
                File.WriteAllText(Path.Combine(own, "RptInfo.txt"), "c.xml|10\n");
                File.WriteAllText(Path.Combine(own, "c.xml"), "<C/>");
                Assert.Equal(new[] { "c.xml" }, svc.GetUpgradeXMLSample("DB1", KDSEnums.enuReportType.SingleRpt).Keys.ToArray());
            }
        }

        /// <summary>
        /// Accounts 11, 12 and 13 are 1001, its child 1001.01 and 1002, all with third column 1;
        /// account 21 repeats number 1001 with third column 2. Vouchers 1 to 3 are in book 1: 2 is
        /// unposted and 3 is an adjustment in group PZ2. Voucher 4 is invalid, 5 has status Z, 6 is
        /// dated on the queries' end bound, and 7 is in book 2. Entry 801 belongs to voucher 3 and
        /// sits on account 21.
        /// </summary>
        private const string Vouchers = @"INSERT INTO T_BD_ACCOUNT VALUES (11,'1001',1); INSERT INTO T_BD_ACCOUNT VALUES (12,'1001.01',1);
            INSERT INTO T_BD_ACCOUNT VALUES (13,'1002',1); INSERT INTO T_BD_ACCOUNT VALUES (21,'1001',2);
            INSERT INTO T_BD_VOUCHERGROUP VALUES (1,'PZ1'); INSERT INTO T_BD_VOUCHERGROUP VALUES (2,'PZ2');
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FVOUCHERGROUPID,FVOUCHERGROUPNO,FPOSTED,FISADJUSTVOUCHER) VALUES (1,'2024-01-10 00:00:00',1,1,5,1,'0');
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FVOUCHERGROUPID,FVOUCHERGROUPNO,FPOSTED,FISADJUSTVOUCHER) VALUES (2,'2024-01-20 00:00:00',1,1,6,0,'0');
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FVOUCHERGROUPID,FVOUCHERGROUPNO,FPOSTED,FISADJUSTVOUCHER) VALUES (3,'2024-01-25 00:00:00',1,2,5,1,'1');
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FINVALID,FPOSTED) VALUES (4,'2024-01-11 00:00:00',1,'1',1);
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FDOCUMENTSTATUS,FPOSTED) VALUES (5,'2024-01-11 00:00:00',1,'Z',1);
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FPOSTED) VALUES (6,'2024-02-01 00:00:00',1,1);
            INSERT INTO T_GL_VOUCHER (FVOUCHERID,FDATE,FACCOUNTBOOKID,FPOSTED) VALUES (7,'2024-01-11 00:00:00',2,1);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FDETAILID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT,FDEBIT,FCREDIT,FBASEUNITQTY) VALUES (101,1,11,501,1,1,100,100,100,0,3);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FDETAILID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT,FDEBIT,FCREDIT,FBASEUNITQTY) VALUES (102,1,12,0,2,-1,50,350,0,350,2);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FDETAILID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (103,1,13,0,1,1,9,9);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FDETAILID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (201,2,11,502,1,1,30,30);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FDETAILID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (301,3,11,0,1,1,40,40);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (401,4,11,1,1,1,1);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (501,5,11,1,1,1,1);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (601,6,11,1,1,1,1);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (701,7,11,1,1,1,1);
            INSERT INTO T_GL_VOUCHERENTRY (FENTRYID,FVOUCHERID,FACCOUNTID,FCURRENCYID,FDC,FAMOUNTFOR,FAMOUNT) VALUES (801,3,21,1,1,1,1)";

        /// <summary>
        /// Entry ids are sorted so assertions don't depend on the order the query returns rows.
        /// </summary>
        private static long[] Entries(System.Data.DataTable table) =>
            table.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r["FENTRYID"])).OrderBy(v => v).ToArray();

        [Fact]
        public void VoucherEntriesOfAnAccountRangeAreRead()
        {
            using (var db = new TestDb())
            {
                db.Seed(Vouchers);
                // The arguments are book 1, currency 0 (any), a date range, account range 1001 to
                // 1001, three flags and a final 1. Entry 103 is on 1002, 401 and 501 are on the
                // invalid voucher and the status-Z one, 601 is on the end bound, 701 is in book 2
                // and 801 is on account 21. So child account 1001.01 is included but the other
                // 1001 is not.
                var table = Service(db).GetDataFromVch(db.Ctx, 1, 0, "2024-01-01", "2024-02-01", "1001", "1001", true, false, false, 1);
                Assert.Equal(new long[] { 101, 102, 201, 301 }, Entries(table));
                // Entry 102 is a credit (FDC -1) on 1001.01 with foreign amount 50, local amount
                // 350 and quantity 2.
                var credit = table.Rows.Cast<System.Data.DataRow>().Single(r => Convert.ToInt64(r["FENTRYID"]) == 102);
                Assert.Equal("1001.01", credit["FACCTNUMBER"]);
                // Foreign amounts are split by side, so the debit column holds 0 and the credit
                // column 50. FAMOUNT2 and FBASEUNITQTY2 carry the side's sign, giving -350 and -2,
                // while FCBASEUNITQTY keeps the unsigned 2.
                Assert.Equal(0m, Convert.ToDecimal(credit["FDAMOUNTFOR"]));
                Assert.Equal(50m, Convert.ToDecimal(credit["FCAMOUNTFOR"]));
                Assert.Equal(-350m, Convert.ToDecimal(credit["FAMOUNT2"]));
                Assert.Equal(2m, Convert.ToDecimal(credit["FCBASEUNITQTY"]));
                Assert.Equal(-2m, Convert.ToDecimal(credit["FBASEUNITQTY2"]));
            }
        }

        [Fact]
        public void VoucherEntriesAreNarrowedByCurrencyPostingAndAdjustment()
        {
            using (var db = new TestDb())
            {
                db.Seed(Vouchers);
                var svc = Service(db);
                // Tracing against the full result 101, 102, 201, 301: currency 1 drops 102
                // (currency 2), the first flag false drops 201 from unposted voucher 2, and the
                // second flag true drops 301 from adjusting voucher 3.
                Assert.Equal(new long[] { 101, 201, 301 }, Entries(svc.GetDataFromVch(db.Ctx, 1, 1, "2024-01-01", "2024-02-01", "1001", "1001", true, false, false, 1)));
                Assert.Equal(new long[] { 101, 102, 301 }, Entries(svc.GetDataFromVch(db.Ctx, 1, 0, "2024-01-01", "2024-02-01", "1001", "1001", false, false, false, 1)));
                Assert.Equal(new long[] { 101, 102, 201 }, Entries(svc.GetDataFromVch(db.Ctx, 1, 0, "2024-01-01", "2024-02-01", "1001", "1001", true, true, false, 1)));
            }
        }

        [Fact]
        public void VouchersAreFilteredByAccountGroupAndDate()
        {
            using (var db = new TestDb())
            {
                db.Seed(Vouchers);
                var svc = Service(db);
                var none = new List<string>();
                var ids = new List<long> { 1, 2, 3 };
                // Filters a given id list by account number: 1001.01 matches only voucher 1,
                // through entry 102. Distinct keeps the assertion independent of repeated ids.
                Assert.Equal(new long[] { 1 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, "1001.01", null, null, null, null, none, none).Distinct());
                // 1001 matches its child too, and voucher 3 through entry 301, so all three ids
                // return.
                Assert.Equal(new long[] { 1, 2, 3 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, "1001", null, null, null, null, none, none).Distinct().OrderBy(v => v));
                // 100 matches nothing, so the number is not matched as a plain string prefix.
                Assert.Empty(svc.GetVchIdExistsToFilter(db.Ctx, ids, "100", null, null, null, null, none, none));
                // The compact date bounds cover the dates of vouchers 2 and 3 but not voucher 1's,
                // leaving 2 and 3.
                Assert.Equal(new long[] { 2, 3 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, "1001", null, null, "20240115", "20240131", none, none).Distinct().OrderBy(v => v));
                // Voucher number 5 alone matches vouchers 1 and 3; group PZ1 then leaves voucher
                // 1, since voucher 3 is in PZ2.
                Assert.Equal(new long[] { 1 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, null, "5", "PZ1", null, null, none, none).Distinct());
            }
        }

        [Fact]
        public void VouchersAreFilteredByFlexItems()
        {
            using (var db = new TestDb())
            {
                // Flex item FLEX_BRAND points at TST_Brand through column FFLEX4, and FLEX_ASST at
                // assistant data through FFLEX8. Detail 501 (entry 101, voucher 1) holds brand
                // 7001, numbered B01. Detail 502 (entry 201, voucher 2) holds assistant entry AE1,
                // numbered A01.
                db.Seed(Vouchers + ";" + BrandTable + @";
                    INSERT INTO T_BD_FLEXITEMPROPERTY VALUES ('F1','FLEX_BRAND','TST_Brand','0','FFLEX4');
                    INSERT INTO T_BD_FLEXITEMPROPERTY VALUES ('F2','FLEX_ASST','BOS_ASSISTANTDATA','1','FFLEX8');
                    INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES ('AE1','A01','一类'); INSERT INTO T_BAS_ASSISTANTDATAENTRY VALUES ('AE2','A02','二类');
                    INSERT INTO T_BD_FLEXITEMDETAILV (FID,FFLEX4) VALUES (501,7001); INSERT INTO T_BD_FLEXITEMDETAILV (FID,FFLEX8) VALUES (502,'AE1')");
                var svc = Service(db);
                var ids = new List<long> { 1, 2, 3 };
                // A flex type with an empty value list matches any voucher that carries that flex
                // item at all, and only voucher 1 has a brand.
                Assert.Equal(new long[] { 1 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, null, null, null, null, null, new List<string> { "FLEX_BRAND" }, new List<string>()).Distinct());
                // No detail holds brand B02, so nothing matches.
                Assert.Empty(svc.GetVchIdExistsToFilter(db.Ctx, ids, null, null, null, null, null, new List<string> { "FLEX_BRAND" }, new List<string> { "B02" }));
                // Types and values line up by position: B01 finds voucher 1 and A01 finds voucher
                // 2, and the result holds both.
                Assert.Equal(new long[] { 1, 2 }, svc.GetVchIdExistsToFilter(db.Ctx, ids, null, null, null, null, null, new List<string> { "FLEX_BRAND", "FLEX_ASST" }, new List<string> { "B01", "A01" }).Distinct().OrderBy(v => v));
            }
        }
    }
}
