/*
 * Reads one setting by key and monitoring-item code from the Configs table, returning null when
 * there is no row or the value is NULL.
 */
namespace DBUtility
{
    /// <summary>
    /// 监测项目配置（表Configs）
    /// </summary>
    public static class Configs
    {
        /// <summary>
        /// 读取监测项目的配置，不存在时返回null
        /// </summary>
        /// <param name="key">配置名称</param>
        /// <param name="itemCode">监测项目编码</param>
        /// <returns>配置值</returns>
        public static string GetConfig(string key, string itemCode)
        {
            // DbValue.Text turns a null argument into an empty string, so a null key matches rows
            // whose key is empty.
            object obj = DbHelperSQL.GetSingle("Select ConfigValue From Configs Where ConfigKey='" + DbValue.Text(key) + "' and ItemCode='" + DbValue.Text(itemCode) + "'");
            return DbValue.ToText(obj);
        }
    }
}
