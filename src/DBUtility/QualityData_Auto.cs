/*
 * Maps one row of the QualityData table to an object and back. Add builds an INSERT from the
 * current property values. Each static lookup builds a filtered, ordered SELECT and hands it to
 * GetModel, which reads the first row into a new object. Enums are stored as their integer values
 * and cast back when read. When no row matches, a lookup returns null rather than an empty object.
 */
using System;
using System.Data;

namespace DBUtility
{
    /// <summary>
    /// 自动质控数据（表QualityData）
    /// </summary>
    public class QualityData_Auto
    {
        #region 属性
        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int Rd_ItemID { get; set; }

        /// <summary>
        /// 质控类型
        /// </summary>
        public QulityDataType Rd_Type { get; set; }

        /// <summary>
        /// 数据时间
        /// </summary>
        public DateTime Rd_DateTime { get; set; }

        /// <summary>
        /// 测量值
        /// </summary>
        public float Rd_Data { get; set; }

        /// <summary>
        /// 标准值
        /// </summary>
        public float Rd_Standard { get; set; }

        /// <summary>
        /// 上传标志：-2需重新定标，-1不上传，0待上传，1已上传
        /// </summary>
        public int UploadFlag { get; set; }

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
        /// Both lookups use this column list, and GetModel reads columns by these names, so a new
        /// property must be added here, in Add and in GetModel. Rd_ID is used for ordering but is
        /// not selected.
        /// </summary>
        private const string SelectSql = "Select Rd_ItemID,Rd_Type,Rd_DateTime,Rd_Data,Rd_Standard,UploadFlag,MeasureGuid,OrderFrom,ActionToDo From QualityData";

        /// <summary>
        /// 新增记录
        /// </summary>
        public void Add()
        {
            // Enum properties are written as integers through (int) casts, and GetModel casts them
            // back, so changing an enum's numeric values would misread rows already stored.
            // Nothing is returned, so the new row's ID stays unknown.
            DbHelperSQL.ExecuteSql("Insert into QualityData(Rd_ItemID,Rd_Type,Rd_DateTime,Rd_Data,Rd_Standard,UploadFlag,MeasureGuid,OrderFrom,ActionToDo) values ("
                + this.Rd_ItemID + "," + (int)this.Rd_Type + ",'" + DbValue.Date(this.Rd_DateTime) + "','" + DbValue.Num(this.Rd_Data) + "','"
                + DbValue.Num(this.Rd_Standard) + "'," + this.UploadFlag + ",'" + DbValue.Text(this.MeasureGuid) + "'," + (int)this.OrderFrom + "," + (int)this.ActionToDo + ")");
        }

        /// <summary>
        /// 获取监测项目该类型最新的质控数据，不存在返回null
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        /// <param name="type">质控类型</param>
        public static QualityData_Auto GetLastQulityData(int itemID, QulityDataType type)
        {
            // Orders newest first by time. When two rows share one Rd_DateTime, the higher Rd_ID
            // comes first, so the later-inserted row is returned.
            return GetModel(SelectSql + " Where Rd_ItemID=" + itemID + " and Rd_Type=" + (int)type + " Order By Rd_DateTime desc,Rd_ID desc limit 1");
        }

        /// <summary>
        /// 获取监测项目该类型指定时间的质控数据，不存在返回null
        /// </summary>
        /// <param name="itemID">监测项目ID</param>
        /// <param name="type">质控类型</param>
        /// <param name="dt">数据时间</param>
        public static QualityData_Auto GetLastQulityData(int itemID, QulityDataType type, DateTime dt)
        {
            // Matches the formatted time exactly, so dt must give the same DbValue.Date text that
            // Add stored. If several rows share that time, the highest Rd_ID is taken.
            return GetModel(SelectSql + " Where Rd_ItemID=" + itemID + " and Rd_Type=" + (int)type + " and Rd_DateTime='" + DbValue.Date(dt) + "' Order By Rd_ID desc limit 1");
        }

        /// <summary>
        /// Any SQL passed in must select the columns named in SelectSql, or the row indexers below
        /// fail.
        /// </summary>
        private static QualityData_Auto GetModel(string sql)
        {
            DataRow row = DbValue.FirstRow(sql);
            if (row == null)
            {
                // No match gives null, so callers must check the result before using it.
                return null;
            }
            QualityData_Auto model = new QualityData_Auto();
            model.Rd_ItemID = DbValue.ToInt(row["Rd_ItemID"]);
            // The stored integer is cast straight to the enum, and a number the enum does not
            // define still casts without error.
            model.Rd_Type = (QulityDataType)DbValue.ToInt(row["Rd_Type"]);
            model.Rd_DateTime = DbValue.ToDate(row["Rd_DateTime"]);
            model.Rd_Data = DbValue.ToFloat(row["Rd_Data"]);
            model.Rd_Standard = DbValue.ToFloat(row["Rd_Standard"]);
            model.UploadFlag = DbValue.ToInt(row["UploadFlag"]);
            model.MeasureGuid = DbValue.ToText(row["MeasureGuid"]);
            model.OrderFrom = (OrderFromEn)DbValue.ToInt(row["OrderFrom"]);
            model.ActionToDo = (ActionToDoEn)DbValue.ToInt(row["ActionToDo"]);
            return model;
        }
        #endregion
    }
}
