/*
 * Runs single-parameter queries on the "Pt" database. Both public methods go through Select, which
 * builds a fresh Database and connection per call, binds the given string as @id and returns the
 * first result table.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    public class Generic
    {
        /// <summary>
        /// 读取选项值, 未设置时为 ""
        /// </summary>
        public static string GetOptions(string name)
        {
            DataTable dt = Select("SELECT OptionValue FROM Options WHERE OptionName = @id", name);
            // Yields "" both when no option row exists and when the stored value is NULL.
            return dt.Rows.Count > 0 ? ConvertService.ConvertToString(dt.Rows[0][0]) : "";
        }

        /// <summary>
        /// 按 idColumn = id 读取表中指定的列
        /// </summary>
        public static DataTable SelectTableDataByID(string tableName, string columns, string idColumn, string id)
        {
            // Columns, table and key column are placed into the SQL text as given. For example,
            // ("T", "A, B", "K", "7") gives "SELECT A, B FROM T WHERE K = @id" with @id = "7".
            return Select(string.Format("SELECT {0} FROM {1} WHERE {2} = @id", columns, tableName, idColumn), id);
        }

        private static DataTable Select(string sql, string id)
        {
            Database db = DatabaseService.NewPtDatabase();
            // The connection is never opened here. The data adapter's Fill opens a closed
            // connection itself and closes it again, and the using block disposes it.
            using (DbConnection conn = db.CreateConnection())
            {
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                db.AddInParameter(cmd, "@id", DbType.String, id);
                // Only the first result set is returned; any later ones are dropped.
                return db.ExecuteDataSet(cmd).Tables[0];
            }
        }
    }
}
