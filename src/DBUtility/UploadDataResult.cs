using System;

namespace DBUtility
{
    /// <summary>
    /// 待上传的一条数据
    /// </summary>
    public class UploadDataResult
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
        /// 数据值
        /// </summary>
        public float Data { get; set; }

        /// <summary>
        /// 标准值（Rd_Standard）
        /// </summary>
        public float StandardValue { get; set; }

        /// <summary>
        /// 数据时间
        /// </summary>
        public DateTime DataTime { get; set; }
    }
}
