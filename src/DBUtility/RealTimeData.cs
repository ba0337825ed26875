/*
 * Maps the RealTimeData measurement table to objects. Add inserts the current values and reads
 * back the new row ID in the same command. The lookups pass a filtered, ordered SELECT to
 * GetModel, which fills a new object from the first row. A missing row gives an empty object with
 * Rd_ID 0 rather than null. GetItemLastValue uses that Rd_ID to tell "no data" from a real value.
 */
using System;
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 测量数据（表RealTimeData）
    /// </summary>
    public class RealTimeData
    {
        #region 属性
        /// <summary>
        /// 记录ID，小于等于0表示未保存
        /// </summary>
        public int Rd_ID { get; set; }

        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int Rd_ItemID { get; set; }

        /// <summary>
        /// 数据时间
        /// </summary>
        public DateTime Rd_DateTime { get; set; }

        /// <summary>
        /// 数据值
        /// </summary>
        public float Rd_Data { get; set; }

        /// <summary>
        /// 数据标识
        /// </summary>
        public string Rd_Flag { get; set; }

        /// <summary>
        /// 数据通道
        /// </summary>
        public string Rd_Channel { get; set; }

        /// <summary>
        /// 上传标志，0未上传
        /// </summary>
        public int Rd_Upload { get; set; }

        /// <summary>
        /// 仪器测量编号
        /// </summary>
        public string MeasureGuid { get; set; }

        /// <summary>
        /// 指令来源
        /// </summary>
        public OrderFromEn OrderFrom { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public ActionToDoEn ActionToDo { get; set; }
        #endregion

        #region 方法
        /// <summary>
        /// Rd_ID is selected so that GetModel can fill it and callers can test Rd_ID &gt; 0 to see
        /// whether a row was found.
        /// </summary>
        private const string SelectSql = "Select Rd_ID,Rd_ItemID,Rd_DateTime,Rd_Data,Rd_Flag,Rd_Channel,Rd_Upload,MeasureGuid,OrderFrom,ActionToDo From RealTimeData";

        /// <summary>
        /// 新增记录
        /// </summary>
        /// <returns>新记录ID</returns>
        public int Add()
        {
            // Rd_ID is left out so the database assigns it. The trailing SQLite
            // last_insert_rowid() returns that ID from the same command.
            string sql = "Insert into RealTimeData(Rd_ItemID,Rd_DateTime,Rd_Data,Rd_Flag,Rd_Channel,Rd_Upload,MeasureGuid,OrderFrom,ActionToDo) values ("
                + this.Rd_ItemID + ",'" + DbValue.Date(this.Rd_DateTime) + "','" + DbValue.Num(this.Rd_Data) + "','" + DbValue.Text(this.Rd_Flag) + "','"
                + DbValue.Text(this.Rd_Channel) + "'," + this.Rd_Upload + ",'" + DbValue.Text(this.MeasureGuid) + "'," + (int)this.OrderFrom + "," + (int)this.ActionToDo
                + ");Select last_insert_rowid();";
            // The ID is only returned and is not written into this.Rd_ID, so a caller that needs
            // it on the object must store it there.
            return Convert.ToInt32(DbHelperSQL.GetSingle(sql));
        }

        /// <summary>
        /// 获取监测项目指定时间的记录，不存在时返回Rd_ID为0的新对象
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        /// <param name="dt">数据时间</param>
        public static RealTimeData GetItemModelByIDAndDate(int itemID, DateTime dt)
        {
            // Matches the time exactly. Among rows with that time, the highest Rd_ID wins.
            return GetModel(SelectSql + " Where Rd_ItemID=" + itemID + " and Rd_DateTime='" + DbValue.Date(dt) + "' Order By Rd_ID desc limit 1");
        }

        /// <summary>
        /// 获取监测项目最新的记录，不存在时返回Rd_ID为0的新对象
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        public static RealTimeData GetItemLastModel(int itemID)
        {
            // Newest by time, with Rd_ID breaking ties, so the last-inserted row of the latest
            // time is returned.
            return GetModel(SelectSql + " Where Rd_ItemID=" + itemID + " Order By Rd_DateTime desc,Rd_ID desc limit 1");
        }

        /// <summary>
        /// 获取监测项目最新的数据值，不存在时返回float.MinValue
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        public static float GetItemLastValue(int itemID)
        {
            RealTimeData model = GetItemLastModel(itemID);
            // Rd_ID decides between a found row and the empty object. With no rows, the result is
            // float.MinValue. A stored value of 0 with Rd_ID 5 returns 0, not the missing marker.
            return model.Rd_ID > 0 ? model.Rd_Data : float.MinValue;
        }

        private static RealTimeData GetModel(string sql)
        {
            // The object is created before the query, so an empty result still returns defaults:
            // Rd_ID 0, null strings and DateTime.MinValue.
            RealTimeData model = new RealTimeData();
            DataRow row = DbValue.FirstRow(sql);
            if (row != null)
            {
                model.Rd_ID = DbValue.ToInt(row["Rd_ID"]);
                model.Rd_ItemID = DbValue.ToInt(row["Rd_ItemID"]);
                model.Rd_DateTime = DbValue.ToDate(row["Rd_DateTime"]);
                model.Rd_Data = DbValue.ToFloat(row["Rd_Data"]);
                model.Rd_Flag = DbValue.ToText(row["Rd_Flag"]);
                model.Rd_Channel = DbValue.ToText(row["Rd_Channel"]);
                model.Rd_Upload = DbValue.ToInt(row["Rd_Upload"]);
                model.MeasureGuid = DbValue.ToText(row["MeasureGuid"]);
                model.OrderFrom = (OrderFromEn)DbValue.ToInt(row["OrderFrom"]);
                model.ActionToDo = (ActionToDoEn)DbValue.ToInt(row["ActionToDo"]);
            }
            return model;
        }
        #endregion
    }
}
