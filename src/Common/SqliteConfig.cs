/*
 * Reads and writes key/value settings in the SystemConfig table through DbHelperSQL, doubling
 * single quotes in every text spliced into the SQL. GetIntConfig builds on GetConfig, and
 * SetConfig upserts with SQLite's INSERT OR REPLACE.
 */
using System;

namespace Common
{
    /// <summary>
    /// 本地键值配置（表SystemConfig）
    /// </summary>
    public static class SqliteConfig
    {
        /// <summary>
        /// 读取配置，不存在时返回null
        /// </summary>
        /// <param name="key">配置键</param>
        /// <returns>配置值</returns>
        public static string GetConfig(string key)
        {
            object obj = DBUtility.DbHelperSQL.GetSingle("Select ConfigValue From SystemConfig Where ConfigKey='" + EscapeSql(key) + "'");
            // DbHelperSQL.GetSingle returns DBNull.Value when there is no row, so both a missing
            // key and a stored NULL map to null.
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }
            return obj.ToString();
        }

        /// <summary>
        /// 读取整数配置，不存在或非数字时返回0
        /// </summary>
        /// <param name="key">配置键</param>
        /// <returns>配置值</returns>
        public static int GetIntConfig(string key)
        {
            int value;
            // int.TryParse also fails on null, so a missing key, non-numeric text or an
            // overflowing number all give 0, which looks the same as a stored 0.
            if (!int.TryParse(GetConfig(key), out value))
            {
                return 0;
            }
            return value;
        }

        /// <summary>
        /// 写入配置（不存在则新增）
        /// </summary>
        /// <param name="key">配置键</param>
        /// <param name="value">配置值</param>
        public static void SetConfig(string key, string value)
        {
            // A null value escapes to null and concatenates as nothing between the quotes, so it
            // is stored as an empty string, not NULL.
            DBUtility.DbHelperSQL.ExecuteSql("Insert or Replace Into SystemConfig(ConfigKey,ConfigValue) Values('" + EscapeSql(key) + "','" + EscapeSql(value) + "')");
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="text">原始文本</param>
        /// <returns>转义后的文本</returns>
        private static string EscapeSql(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }
    }
}
