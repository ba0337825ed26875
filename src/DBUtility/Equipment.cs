/*
 * Loads instrument rows from the Equipment table, one by ID through the public constructor or all
 * of them through GetEquipmentList. Both paths share SelectSql and Load, so a new column must be
 * added to both. An ID with no row gives an object holding default values rather than an error.
 */
using System.Collections.Generic;
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 仪器（表Equipment）
    /// </summary>
    public class Equipment
    {
        #region 属性
        /// <summary>
        /// 仪器ID
        /// </summary>
        public int Eq_ID { get; set; }

        /// <summary>
        /// 仪器名称
        /// </summary>
        public string Eq_Name { get; set; }

        /// <summary>
        /// 通讯协议ID（EquipProtocol.Ep_ID）
        /// </summary>
        public int Eq_ProtocolID { get; set; }

        /// <summary>
        /// 设备类型名称（En_DeviceType）
        /// </summary>
        public string Eq_Remark { get; set; }

        /// <summary>
        /// 串口名称
        /// </summary>
        public string Eq_ComName { get; set; }
        #endregion

        #region 构造
        /// <summary>
        /// 按仪器ID加载
        /// </summary>
        /// <param name="eqID">仪器ID</param>
        public Equipment(int eqID)
        {
            // A missing ID leaves Eq_ID at 0 and the strings null.
            DataRow row = DbValue.FirstRow(SelectSql + " Where Eq_ID=" + eqID);
            if (row != null)
            {
                this.Load(row);
            }
        }

        /// <summary>
        /// Used by GetEquipmentList to build each object from a row it has already fetched, without
        /// another query.
        /// </summary>
        private Equipment(DataRow row)
        {
            this.Load(row);
        }
        #endregion

        #region 方法
        private const string SelectSql = "Select Eq_ID,Eq_Name,Eq_ProtocolID,Eq_Remark,Eq_ComName From Equipment";

        /// <summary>
        /// 获取全部仪器
        /// </summary>
        /// <returns>仪器列表</returns>
        public static List<Equipment> GetEquipmentList()
        {
            List<Equipment> list = new List<Equipment>();
            // One query fetches all rows ordered by Eq_ID; an empty table gives an empty list.
            foreach (DataRow row in DbHelperSQL.Query(SelectSql + " Order By Eq_ID").Tables[0].Rows)
            {
                list.Add(new Equipment(row));
            }
            return list;
        }

        private void Load(DataRow row)
        {
            // Every column read here must appear in SelectSql, or the row indexer throws.
            this.Eq_ID = DbValue.ToInt(row["Eq_ID"]);
            this.Eq_Name = DbValue.ToText(row["Eq_Name"]);
            this.Eq_ProtocolID = DbValue.ToInt(row["Eq_ProtocolID"]);
            this.Eq_Remark = DbValue.ToText(row["Eq_Remark"]);
            this.Eq_ComName = DbValue.ToText(row["Eq_ComName"]);
        }
        #endregion
    }
}
