// Stand-in for the platform's database layer: rewrites the platform's SQL dialect into SQLite's
// just before a statement runs. Only the constructs the service layer's SQL uses are handled.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.App.Data
{
    internal static class SqlDialect
    {
        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static List<string> Translate(string sql)
        {
            sql = sql.Replace('\u3000', ' ');
            // TABLE(fn_StrSplit(@p, ',', n)) : the array parameter is bound as JSON text.
            sql = Regex.Replace(sql, @"TABLE\s*\(\s*fn_StrSplit\s*\(\s*(@\w+)\s*,\s*'[^']*'\s*,\s*\d+\s*\)\s*\)", "(SELECT value AS FID FROM json_each($1))", Opt);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Opt);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", Opt);
            sql = Regex.Replace(sql, @"\bNEWID\s*\(\s*\)", "lower(hex(randomblob(16)))", Opt);
            sql = Regex.Replace(sql, @"\bTO_CHAR\s*\(", "CAST_TEXT(", Opt);
            sql = ReplaceCall(sql, "CAST_TEXT", inner => "CAST(" + inner + " AS TEXT)");
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)(\w+)\s+WHERE\b", "DELETE FROM $1 WHERE", Opt);
            // DELETE alias FROM t1 a JOIN t2 b ON ... WHERE ...: the rows of the aliased table that the join finds.
            var aliasDelete = Regex.Match(sql, @"^\s*DELETE\s+(?!FROM\b)(\w+)\s+FROM\s+(.*)$", Opt);
            if (aliasDelete.Success)
            {
                string alias = aliasDelete.Groups[1].Value;
                string table = Regex.Match(aliasDelete.Groups[2].Value, @"(\w+)\s+" + alias + @"\b", Opt).Groups[1].Value;
                sql = string.Format("DELETE FROM {0} WHERE rowid IN (SELECT {1}.rowid FROM {2})", table, alias, aliasDelete.Groups[2].Value.TrimEnd().TrimEnd(';'));
            }
            sql = Regex.Replace(sql, @"ALTER\s+TABLE\s+(\w+)\s+ADD\s+CONSTRAINT\s+(\w+)\s+PRIMARY\s+KEY\s+(?:CLUSTERED|NONCLUSTERED)?\s*\(([^)]*)\)", "CREATE UNIQUE INDEX $2 ON $1 ($3)", Opt);
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "TEXT", Opt);
            // INSERT INTO t(cols) (SELECT ...): SQLite takes the SELECT without the parentheses.
            sql = Regex.Replace(sql, @"^(\s*INSERT\s+INTO\s+\w+\s*\([^)]*\))\s*\(\s*(SELECT\b.*)\)\s*;?\s*$", "$1 $2", Opt);
            // SELECT TOP n (or TOP(n)): LIMIT n at the end of that SELECT, the statement or the parenthesised subquery it opens.
            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", Opt)).Success)
            {
                string before = sql.Substring(0, top.Index).TrimEnd();
                int end = before.EndsWith("(") ? FindClose(sql, before.Length - 1) : sql.TrimEnd().TrimEnd(';').Length;
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length).TrimEnd()
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end).TrimEnd().TrimEnd(';');
            }
            if (Regex.IsMatch(sql, @"^\s*MERGE\s+INTO\b", Opt))
            {
                return TranslateMerge(sql);
            }
            return new List<string> { sql };
        }

        /// <summary>Replaces NAME(args) with the text the builder makes of args, minding nested parentheses.</summary>
        private static string ReplaceCall(string sql, string name, Func<string, string> builder)
        {
            int at;
            while ((at = sql.IndexOf(name + "(", StringComparison.Ordinal)) >= 0)
            {
                int start = at + name.Length + 1;
                int end = FindClose(sql, start - 1);
                sql = sql.Substring(0, at) + builder(sql.Substring(start, end - start)) + sql.Substring(end + 1);
            }
            return sql;
        }

        private static int FindClose(string sql, int open)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = open; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == '(')
                {
                    depth++;
                }
                else if (!quoted && c == ')' && --depth == 0)
                {
                    return i;
                }
            }
            throw new ArgumentException("Unbalanced parentheses in SQL: " + sql);
        }

        /// <summary>
        /// MERGE INTO t A USING (src) B ON (cond) [WHEN MATCHED THEN UPDATE SET ...]
        /// [WHEN NOT MATCHED THEN INSERT (cols) VALUES (vals)] becomes an UPDATE ... FROM and an
        /// INSERT ... SELECT ... WHERE NOT EXISTS.
        /// </summary>
        private static List<string> TranslateMerge(string sql)
        {
            var head = Regex.Match(sql, @"^\s*MERGE\s+INTO\s+(\w+)\s+(?:AS\s+)?(\w+)\s+USING\s*", Opt);
            string table = head.Groups[1].Value;
            string target = head.Groups[2].Value;
            int pos = head.Length;
            string source;
            if (sql[pos] == '(')
            {
                int close = FindClose(sql, pos);
                source = sql.Substring(pos, close - pos + 1);
                pos = close + 1;
            }
            else
            {
                var name = Regex.Match(sql.Substring(pos), @"^(\w+)");
                source = name.Value;
                pos += name.Length;
            }
            var alias = Regex.Match(sql.Substring(pos), @"^\s*(?:AS\s+)?(\w+)\s+ON\s*", Opt);
            string sourceAlias = alias.Groups[1].Value;
            pos += alias.Length;
            string condition;
            if (sql[pos] == '(')
            {
                int close = FindClose(sql, pos);
                condition = sql.Substring(pos + 1, close - pos - 1);
                pos = close + 1;
            }
            else
            {
                int when = Regex.Match(sql.Substring(pos), @"\bWHEN\b", Opt).Index;
                condition = sql.Substring(pos, when);
                pos += when;
            }
            string rest = sql.Substring(pos);
            var result = new List<string>();
            var update = Regex.Match(rest, @"WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(.*?)(?=WHEN\s+NOT\s+MATCHED|$)", Opt);
            if (update.Success)
            {
                string sets = Regex.Replace(update.Groups[1].Value.Trim(), @"(^|,)\s*" + target + @"\.(\w+)\s*=", "$1 $2 =", Opt);
                result.Add(string.Format("UPDATE {0} AS {1} SET {2} FROM {3} AS {4} WHERE {5}", table, target, sets, source, sourceAlias, condition));
            }
            var insert = Regex.Match(rest, @"WHEN\s+NOT\s+MATCHED\s+THEN\s+INSERT\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)\s*;?\s*$", Opt);
            if (insert.Success)
            {
                result.Add(string.Format("INSERT INTO {0} ({1}) SELECT {2} FROM {3} AS {4} WHERE NOT EXISTS (SELECT 1 FROM {0} AS {5} WHERE {6})",
                    table, insert.Groups[1].Value, insert.Groups[2].Value, source, sourceAlias, target, condition));
            }
            return result;
        }
    }
}
