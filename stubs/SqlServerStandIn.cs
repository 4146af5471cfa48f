// Stand-in for SQL Server, which cannot be had here: an ADO.NET provider whose connections are SQLite
// connections (Microsoft.Data.Sqlite) and whose commands rewrite only the T-SQL that SQLite lacks and the
// engine emits. SQLite does the work.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStandInFactory : DbProviderFactory
    {
        public const string ProviderName = "CoreQuery.SqlServerStandIn";
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public static void Register()
        {
            DbProviderFactories.RegisterFactory(ProviderName, Instance);
        }

        public override DbConnection CreateConnection()
        {
            return new SqlServerStandInConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerStandInCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqliteParameter();
        }
    }

    public class SqlServerStandInConnection : SqliteConnection
    {
        public override SqliteCommand CreateCommand()
        {
            return new SqlServerStandInCommand { Connection = this };
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }
    }

    public class SqlServerStandInCommand : SqliteCommand
    {
        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = Rewrite(value); }
        }

        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            sql = Regex.Replace(sql, @"\bSET\s+DATEFIRST\s+\d+\s*;", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\boption\s*\(\s*maxdop\s+\d+\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY", "LIMIT $2 OFFSET $1", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"\bselect\s+(top\s+(\d+))\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                // TOP n of the outer select becomes a LIMIT at the end of the statement
                sql = sql.Remove(top.Groups[1].Index, top.Groups[1].Length);
                sql = Regex.Replace(sql, @"--[^\n]*", "").TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            }
            return sql;
        }
    }
}
