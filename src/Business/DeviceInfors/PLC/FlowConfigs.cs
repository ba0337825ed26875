/*
 * Wraps DbHelperSQL for the flow configuration tables. Queries and writes catch every exception
 * and report failure as null or false, while GetSingle lets exceptions pass through.
 * GetDefinedExtralStep uses GetDataFromConfigs to find the first step tied to a given extra flow
 * and loads it as a FlowSteps object.
 */
using System;
using System.Data;
using DBUtility;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// PLC流程配置的数据访问（表SystemFlowConfigs、FlowStepTags）
    /// </summary>
    public static class FlowConfigs
    {
        /// <summary>
        /// 查询流程配置，出错返回null
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <returns>查询结果</returns>
        public static DataTable GetDataFromConfigs(string sql)
        {
            try
            {
                return DbHelperSQL.Query(sql).Tables[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 执行新增、修改、删除
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns>有记录被修改返回true</returns>
        public static bool DoConfigOperate(string sql)
        {
            try
            {
                // Zero affected rows also gives false, so an UPDATE that matches nothing looks the
                // same as a statement that threw.
                return DbHelperSQL.ExecuteSql(sql) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 查询单个值
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <returns>第一行第一列</returns>
        public static object GetSingle(string sql)
        {
            // There is no try/catch here, so database errors propagate; an empty result comes back
            // as DBNull.Value rather than null.
            return DbHelperSQL.GetSingle(sql);
        }

        /// <summary>
        /// 获取预定义的额外流程：FlowStepTags中RelyOnConfig为该流程名称的步骤，未配置返回null
        /// </summary>
        /// <param name="flowExtral">额外流程</param>
        /// <returns>流程步骤</returns>
        public static FlowSteps GetDefinedExtralStep(MeasureFlowExtral flowExtral)
        {
            // Concatenating the enum inserts its name, not its number, so RelyOnConfig must hold
            // the member name. Ordering by MeasureOrderIndex then AutoID with limit 1 picks the
            // earliest step when several rely on the same flow.
            DataTable dt = GetDataFromConfigs("Select FlowStepID From FlowStepTags Where RelyOnConfig='" + flowExtral + "' Order By MeasureOrderIndex,AutoID limit 1");
            if (dt == null || dt.Rows.Count == 0 || dt.Rows[0].IsNull(0))
            {
                return null;
            }
            FlowSteps step = new FlowSteps(Convert.ToInt32(dt.Rows[0][0]));
            // A loaded step whose AutoID is -1 is treated as not found and mapped to null.
            return step.AutoID == -1 ? null : step;
        }
    }
}
