using System;

namespace DBUtility
{
    /// <summary>
    /// 仪器采集的一条数据
    /// </summary>
    public class DisplayDataResult
    {
        #region 属性
        /// <summary>
        /// 监测项目ID（Item.Item_ID）
        /// </summary>
        public int ItemID { get; set; }

        /// <summary>
        /// 数据值
        /// </summary>
        public float Data { get; set; }

        /// <summary>
        /// 数据标识
        /// </summary>
        public EN_DataFlag DataFlag { get; set; }

        /// <summary>
        /// 数据时间
        /// </summary>
        public DateTime DataTime { get; set; }

        /// <summary>
        /// 仪器测量编号，全0表示无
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

        #region 构造
        public DisplayDataResult()
        {
            this.MeasureGuid = Guid.Empty.ToString("N");
        }
        #endregion

        #region 方法
        /// <summary>
        /// 复制一份
        /// </summary>
        /// <returns>副本</returns>
        public DisplayDataResult Copy()
        {
            return (DisplayDataResult)this.MemberwiseClone();
        }
        #endregion
    }
}
