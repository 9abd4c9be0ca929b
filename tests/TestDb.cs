/*
 * Gives each test its own SQLite database in a uniquely named temp folder, registered under the
 * folder name as its database id, with schema.sql from the output folder run statement by
 * statement through a Context for user "tester". Seed and Scalar run further SQL through that same
 * Context, and Dispose closes every connection but leaves the folder on disk.
 */
using System;
using System.IO;
using System.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;

namespace KDSService.Tests
{
    /// <summary>A fresh SQLite database made from db/schema.sql, and a session on it.</summary>
    public sealed class TestDb : IDisposable
    {
        public Context Ctx { get; }
        public string Folder { get; }

        public TestDb(long userId = 100001)
        {
            Folder = Path.Combine(Path.GetTempPath(), "kds-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string dbId = Path.GetFileName(Folder);
            // Registering must come before any DBUtils call, because the Context finds its
            // database through DBId.
            DataCenter.Register(dbId, Path.Combine(Folder, "test.db"));
            Ctx = new Context { DBId = dbId, UserId = userId, UserName = "tester" };
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            // Splitting on ';' breaks a statement that holds ';' inside a literal, and Seed has
            // the same limit.
            foreach (var statement in schema.Split(';').Where(s => s.Trim().Length > 0))
            {
                DBUtils.Execute(Ctx, statement);
            }
        }

        /// <summary>Runs seed statements separated by ';'.</summary>
        public void Seed(string sql)
        {
            foreach (var statement in sql.Split(';').Where(s => s.Trim().Length > 0))
            {
                DBUtils.Execute(Ctx, statement);
            }
        }

        public T Scalar<T>(string sql)
        {
            // default(T) is the value returned in place of a result.
            return DBUtils.ExecuteScalar(Ctx, sql, default(T));
        }

        /// <summary>A one-sheet workbook as sheets are stored: its XML, zipped.</summary>
        public static byte[] SheetContent(SheetView sheet)
        {
            var spread = new FpSpread();
            spread.Sheets.Add(sheet);
            using (var stream = new MemoryStream())
            {
                SpreadSerializer.SaveXml(spread, stream, false);
                // Wraps the sheet in a workbook, saves its XML to memory and zips those bytes.
                return new KDZipLib().Zip(stream.ToArray());
            }
        }

        public void Dispose()
        {
            DBUtils.CloseAll();
        }
    }
}
