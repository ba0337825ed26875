/*
 * Gives the program a single SQLite access point. Each call opens a new connection, runs one
 * command and disposes the connection, all under one static lock, so database work is serialized
 * across threads. Opening creates the database file and runs the schema script when the file does
 * not yet exist. A getdate() SQL function is registered so that scripts and queries can call it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace DBUtility
{
    /// <summary>
    /// 主数据库访问（SQLite）
    /// </summary>
    public static class DbHelperSQL
    {
        #region 字段
        /// <summary>
        /// 连接字符串：App.config中connectionStrings的WaterStation，未配置时为程序当前目录的WaterStation.db
        /// </summary>
        public static string connectionString = GetConfigConnectionString();

        /// <summary>
        /// 数据库访问锁
        /// </summary>
        private static readonly object LockObj = new object();
        #endregion

        #region 构造
        static DbHelperSQL()
        {
            // The static constructor runs before any member of the class is first used, so the
            // connections opened here can call getdate().
            SQLiteFunction.RegisterFunction(typeof(GetDateFunction));
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataSet</returns>
        public static DataSet Query(string SQLString)
        {
            // The lock also covers opening, so first-time database creation cannot run twice at
            // once.
            lock (LockObj)
            {
                using (SQLiteConnection connection = Open())
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(SQLString, connection))
                {
                    DataSet ds = new DataSet();
                    // Results go into a table named "ds", and callers read Tables[0].
                    adapter.Fill(ds, "ds");
                    return ds;
                }
            }
        }

        /// <summary>
        /// 执行查询语句，返回第一行第一列；无记录或值为空时返回DBNull.Value
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>查询结果</returns>
        public static object GetSingle(string SQLString)
        {
            lock (LockObj)
            {
                using (SQLiteConnection connection = Open())
                using (SQLiteCommand cmd = new SQLiteCommand(SQLString, connection))
                {
                    object obj = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when there is no row; mapping that to
                    // DBNull.Value leaves callers with a single sentinel to test.
                    return obj ?? DBNull.Value;
                }
            }
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <returns>影响的记录数</returns>
        public static int ExecuteSql(string SQLString)
        {
            lock (LockObj)
            {
                using (SQLiteConnection connection = Open())
                using (SQLiteCommand cmd = new SQLiteCommand(SQLString, connection))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 读取App.config中的连接字符串
        /// </summary>
        private static string GetConfigConnectionString()
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["WaterStation"];
            // Without a WaterStation entry, the relative path resolves against the process's
            // current directory.
            return setting != null ? setting.ConnectionString : "Data Source=WaterStation.db";
        }

        /// <summary>
        /// 打开连接；数据库文件不存在时按程序目录下db/WaterStation.sql建库
        /// </summary>
        private static SQLiteConnection Open()
        {
            // The data source decides whether the schema must be created; in-memory and empty
            // sources are never scripted.
            string file = new SQLiteConnectionStringBuilder(connectionString).DataSource;
            bool isNew = !string.IsNullOrEmpty(file) && file != ":memory:" && !File.Exists(file);
            // The script is read before connecting, because opening a file-backed connection
            // creates the file. A missing script therefore throws before any file exists.
            string script = isNew ? File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db", "WaterStation.sql")) : null;
            SQLiteConnection connection = new SQLiteConnection(connectionString);
            connection.Open();
            if (isNew)
            {
                try
                {
                    // The whole script runs in one transaction, so a partial schema is never
                    // committed.
                    using (SQLiteTransaction tran = connection.BeginTransaction())
                    using (SQLiteCommand cmd = new SQLiteCommand(script, connection, tran))
                    {
                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
                catch
                {
                    // On failure the connection is disposed and the new file deleted, so the next
                    // Open tries creation again instead of using an empty database; the exception
                    // is then rethrown.
                    connection.Dispose();
                    File.Delete(file);
                    throw;
                }
            }
            return connection;
        }
        #endregion

        #region getdate()
        /// <summary>
        /// SQL函数getdate()：本地时间yyyy-MM-dd HH:mm:ss
        /// </summary>
        [SQLiteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDateFunction : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                // Local time as text, in the same format as DbValue.Date.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        #endregion
    }
}
