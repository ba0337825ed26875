/*
 * Holds one instrument's monitoring item and its communication settings, filled by the constructor
 * from the first EquipItem row for a given item ID. When no row matches, every property keeps its
 * default: zero numbers, null strings and a null unit ID.
 */
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 仪器的监测项目及通讯参数（表EquipItem）
    /// </summary>
    public class EquipItem
    {
        #region 属性
        /// <summary>
        /// 所属仪器ID
        /// </summary>
        public int Ei_EqID { get; set; }

        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int Ei_ItemID { get; set; }

        /// <summary>
        /// 仪器地址
        /// </summary>
        public string Ei_addr { get; set; }

        /// <summary>
        /// 单位ID，可为空
        /// </summary>
        public int? Ei_IuID { get; set; }

        /// <summary>
        /// 起始寄存器（十六进制）
        /// </summary>
        public string Ei_RegisterUp { get; set; }

        /// <summary>
        /// 寄存器数量（十六进制）
        /// </summary>
        public string Ei_RegisterLength { get; set; }

        /// <summary>
        /// 通道序号
        /// </summary>
        public int Ei_Number { get; set; }

        /// <summary>
        /// 协议版本（加标写入时的地址）
        /// </summary>
        public int Ei_ProtocalVersion { get; set; }
        #endregion

        #region 构造
        /// <summary>
        /// 按监测项目ID加载
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        public EquipItem(int itemID)
        {
            // Ordering by Ei_ID with limit 1 picks the lowest-ID row when several rows share the
            // item ID.
            DataRow row = DbValue.FirstRow("Select Ei_EqID,Ei_ItemID,Ei_addr,Ei_IuID,Ei_RegisterUp,Ei_RegisterLength,Ei_Number,Ei_ProtocalVersion From EquipItem Where Ei_ItemID=" + itemID + " Order By Ei_ID limit 1");
            if (row != null)
            {
                this.Ei_EqID = DbValue.ToInt(row["Ei_EqID"]);
                this.Ei_ItemID = DbValue.ToInt(row["Ei_ItemID"]);
                // The address is kept as text; the protocol command builders parse it as hex to
                // get the slave address byte.
                this.Ei_addr = DbValue.ToText(row["Ei_addr"]);
                // The unit ID is the only column whose NULL is kept as null; the other numeric
                // NULLs become 0 through DbValue.ToInt.
                this.Ei_IuID = row.IsNull("Ei_IuID") ? (int?)null : DbValue.ToInt(row["Ei_IuID"]);
                // Register start and length stay as hex text here, without being parsed.
                this.Ei_RegisterUp = DbValue.ToText(row["Ei_RegisterUp"]);
                this.Ei_RegisterLength = DbValue.ToText(row["Ei_RegisterLength"]);
                this.Ei_Number = DbValue.ToInt(row["Ei_Number"]);
                this.Ei_ProtocalVersion = DbValue.ToInt(row["Ei_ProtocalVersion"]);
            }
        }
        #endregion
    }
}
