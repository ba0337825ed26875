/*
 * Holds one spike-recovery row: the item ID and code, the data time and the five values C0, C1,
 * C2, V0 and V1, with no behaviour of its own.
 */
using System;

namespace DBUtility
{
    /// <summary>
    /// 加标回收数据（表MeasureRecovery的一行）
    /// </summary>
    public class MeasureRecoveryResult
    {
        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int ItemID { get; set; }

        /// <summary>
        /// 监测项目编码（Item_GCode）
        /// </summary>
        public string ItemCode { get; set; }

        /// <summary>
        /// 数据时间（RD_DataTime）
        /// </summary>
        public DateTime DataTime { get; set; }

        public float C0 { get; set; }

        public float C1 { get; set; }

        public float C2 { get; set; }

        public float V0 { get; set; }

        public float V1 { get; set; }
    }
}
