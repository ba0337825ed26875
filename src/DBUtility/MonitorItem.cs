/*
 * Describes one environmental monitoring point and loads it by ID from the MonitorItem table.
 * GetModel returns null when the ID has no row, and NULL columns become 0 or null instead of
 * failing.
 */
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 环境监测项（表MonitorItem）
    /// </summary>
    public class MonitorItem
    {
        #region 属性
        /// <summary>
        /// 环境监测项ID
        /// </summary>
        public int MI_ID { get; set; }

        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int MI_ItemID { get; set; }

        /// <summary>
        /// 采集来源：模数转化模块或电表
        /// </summary>
        public string MI_SampleFrom { get; set; }

        /// <summary>
        /// 寄存器地址或通道
        /// </summary>
        public int MI_Addr { get; set; }

        /// <summary>
        /// 4-20mA量程下限
        /// </summary>
        public double MI_MinArea { get; set; }

        /// <summary>
        /// 4-20mA量程上限
        /// </summary>
        public double MI_MaxArea { get; set; }
        #endregion

        #region 方法
        /// <summary>
        /// 按ID加载，不存在返回null
        /// </summary>
        /// <param name="miID">环境监测项ID</param>
        /// <returns>环境监测项</returns>
        public static MonitorItem GetModel(int miID)
        {
            DataRow row = DbValue.FirstRow("Select MI_ID,MI_ItemID,MI_SampleFrom,MI_Addr,MI_MinArea,MI_MaxArea From MonitorItem Where MI_ID=" + miID);
            if (row == null)
            {
                return null;
            }
            MonitorItem model = new MonitorItem();
            model.MI_ID = DbValue.ToInt(row["MI_ID"]);
            model.MI_ItemID = DbValue.ToInt(row["MI_ItemID"]);
            model.MI_SampleFrom = DbValue.ToText(row["MI_SampleFrom"]);
            model.MI_Addr = DbValue.ToInt(row["MI_Addr"]);
            // Both bounds pass through DbValue.ToFloat and are widened to double, so they keep
            // only float precision; for example, 0.1 becomes 0.10000000149011612.
            model.MI_MinArea = DbValue.ToFloat(row["MI_MinArea"]);
            model.MI_MaxArea = DbValue.ToFloat(row["MI_MaxArea"]);
            return model;
        }
        #endregion
    }
}
