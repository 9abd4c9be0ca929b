// Stand-in for the platform's key sequences: one counter row per table in T_BAS_SEQUENCE.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.App.Core
{
    public class SequenceReader
    {
        private readonly Context ctx;

        public SequenceReader(Context ctx)
        {
            this.ctx = ctx;
        }

        public IEnumerable<T> GetSequence<T>(string tableName, int count)
        {
            return Next(ctx, tableName, count).Select(v => (T)DbValue.ChangeType(v, typeof(T))).ToList();
        }

        internal static List<long> Next(Context ctx, string tableName, int count)
        {
            long last = DBUtils.ExecuteScalar(ctx, "SELECT FVALUE FROM T_BAS_SEQUENCE WHERE FTABLENAME=@T", 0L, new SqlParam("@T", KDDbType.String, tableName.ToUpperInvariant()));
            DBUtils.Execute(ctx, "INSERT OR REPLACE INTO T_BAS_SEQUENCE (FTABLENAME, FVALUE) VALUES (@T, @V)", new List<SqlParam>
            {
                new SqlParam("@T", KDDbType.String, tableName.ToUpperInvariant()),
                new SqlParam("@V", KDDbType.Int64, last + count),
            });
            return Enumerable.Range(1, count).Select(i => last + i).ToList();
        }
    }
}
