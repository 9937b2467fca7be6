/*
 * Holds one shared SQLite connection to a database file in the executing assembly's folder. Init
 * opens the connection and creates both tables. Execute and Query build commands that bind
 * positional values as @p0, @p1 and so on, so Init must succeed before either is used.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DataCenterPlug
{
    /// <summary>
    /// 本地数据库（程序集旁的 DataCenterPlug.db）
    /// </summary>
    public static class SQLiteManager
    {
        static SqliteConnection m_connection = null;

        /// <summary>
        /// 打开（不存在则创建）数据库并建表
        /// </summary>
        public static bool Init()
        {
            try
            {
                // The assembly's location, not the working directory, decides where the file
                // lives.
                string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DataCenterPlug.db");
                m_connection = new SqliteConnection("Data Source=" + file);
                m_connection.Open();
                // IF NOT EXISTS lets Init run against an existing file without error or data loss.
                Execute("CREATE TABLE IF NOT EXISTS temp_value (name TEXT PRIMARY KEY, value TEXT)");
                Execute("CREATE TABLE IF NOT EXISTS update_file (name TEXT, grp TEXT, hash TEXT, file TEXT, datas BLOB, updateTime INTEGER)");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = m_connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // For example, Execute(sql, "a", null) binds @p0 to "a" and @p1 to SQL NULL, since
                // null is passed as DBNull.Value.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// 执行SQL，参数依次为 @p0 @p1 ...
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                // ExecuteNonQuery returns the number of affected rows.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询，每行为一个数组
        /// </summary>
        public static List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand command = CreateCommand(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    // All rows are read into memory before returning, and NULL columns appear as
                    // DBNull in the arrays.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
