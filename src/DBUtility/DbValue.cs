/*
 * Converts values into SQL literal text and converts query results back, mapping DBNull to 0, 0f,
 * DateTime.MinValue or null. FirstRow wraps DbHelperSQL.Query for the single-row reads that the
 * model classes use.
 */
using System;
using System.Data;
using System.Globalization;

namespace DBUtility
{
    /// <summary>
    /// 数据模型读写SQL用的值转换
    /// </summary>
    internal static class DbValue
    {
        #region 写入
        /// <summary>
        /// 文本（单引号转义）
        /// </summary>
        public static string Text(string value)
        {
            // Null becomes an empty string, so NULL cannot be written through this helper.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// 数值（不受区域设置影响）
        /// </summary>
        public static string Num(float value)
        {
            // The "R" format round-trips the float, and the invariant culture keeps a dot
            // separator; for example, 1.5 stays 1.5 where a comma culture would give 1,5.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 时间（yyyy-MM-dd HH:mm:ss）
        /// </summary>
        public static string Date(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion

        #region 读取
        /// <summary>
        /// 查询第一行，无记录返回null
        /// </summary>
        public static DataRow FirstRow(string sql)
        {
            DataTable dt = DbHelperSQL.Query(sql).Tables[0];
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        public static int ToInt(object value)
        {
            return DBNull.Value.Equals(value) ? 0 : Convert.ToInt32(value);
        }

        public static float ToFloat(object value)
        {
            // Parsing uses the invariant culture, so stored text such as "2.5" reads the same
            // under any locale.
            return DBNull.Value.Equals(value) ? 0f : Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDate(object value)
        {
            return DBNull.Value.Equals(value) ? DateTime.MinValue : Convert.ToDateTime(value);
        }

        public static string ToText(object value)
        {
            return DBNull.Value.Equals(value) ? null : value.ToString();
        }
        #endregion
    }
}
