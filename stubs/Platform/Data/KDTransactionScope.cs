// Stand-in for the platform's transaction scope: a transaction on each SQLite connection used
// inside the outermost Required scope; nested Required scopes join it, Suppress opens none.
using System;
using System.Collections.Generic;
using System.Transactions;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic]
        private static KDTransactionScope current;

        private readonly KDTransactionScope parent;
        private readonly KDTransactionScope root;
        private readonly List<SqliteConnection> enlisted = new List<SqliteConnection>();
        private bool completed;
        private bool doomed;

        public KDTransactionScope(TransactionScopeOption option)
        {
            parent = current;
            if (option != TransactionScopeOption.Suppress)
            {
                root = (option == TransactionScopeOption.Required && parent != null && parent.root != null) ? parent.root : this;
            }
            current = this;
        }

        internal static void Enlist(SqliteConnection conn)
        {
            var scope = current == null ? null : current.root;
            if (scope == null || scope.enlisted.Contains(conn))
            {
                return;
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "BEGIN";
                cmd.ExecuteNonQuery();
            }
            scope.enlisted.Add(conn);
        }

        public void Complete()
        {
            completed = true;
        }

        public void Dispose()
        {
            if (root == this)
            {
                foreach (var conn in enlisted)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = completed && !doomed ? "COMMIT" : "ROLLBACK";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            else if (root != null && !completed)
            {
                root.doomed = true;
            }
            current = parent;
        }
    }
}
