/*
 * Opens the "Pt" database through the MySqlConnector provider. It also copies a DataTable into a
 * MySQL temporary table, which exists only on the caller's already opened connection. The caller
 * must keep that same connection open and query the returned table name on it, because another
 * connection cannot see the table and it is gone once the session ends.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using MySqlConnector;

namespace Torvoza.Core
{
    public class DatabaseService
    {
        /// <summary>
        /// 配置文件中 "Pt" 连接串的数据库
        /// </summary>
        public static Database NewPtDatabase()
        {
            return new GenericDatabase(ConfigurationManager.ConnectionStrings["Pt"].ConnectionString, MySqlConnectorFactory.Instance);
        }

        /// <summary>
        /// 在已打开的连接上建临时表, 写入 DataTable 的列与行, 返回表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dataTable)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a distinct name
            // that needs no quoting.
            string tableName = "tmp_" + Guid.NewGuid().ToString("N");
            // Column names are wrapped in backquotes and reused unchanged in both the CREATE and
            // the INSERT statements.
            var columns = dataTable.Columns.Cast<DataColumn>().Select(c => "`" + c.ColumnName + "`");
            DbCommand cmd = conn.CreateCommand();
            // Every column is created as VARCHAR(255), so all values are stored as text whatever
            // their type in the DataTable.
            cmd.CommandText = string.Format("CREATE TEMPORARY TABLE {0} ({1})", tableName, string.Join(", ", columns.Select(c => c + " VARCHAR(255)")));
            cmd.ExecuteNonQuery();
            // The INSERT has one positional parameter per column. For example, three columns give
            // VALUES (@p0, @p1, @p2), and row[i] is bound to @p{i} below.
            cmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableName, string.Join(", ", columns),
                string.Join(", ", Enumerable.Range(0, dataTable.Columns.Count).Select(i => "@p" + i)));
            foreach (DataRow row in dataTable.Rows)
            {
                // The same command is reused for every row, so the previous row's parameters must
                // be removed first or the names would repeat. With no rows, only the empty table
                // is created.
                cmd.Parameters.Clear();
                for (int i = 0; i < dataTable.Columns.Count; i++)
                    db.AddInParameter(cmd, "@p" + i, DbType.String, row[i]);
                cmd.ExecuteNonQuery();
            }
            return tableName;
        }
    }
}
