using System.Collections.Generic;

namespace DBUtility
{
    /// <summary>
    /// 测量计划（表MeasurePlan）
    /// </summary>
    public class MeasurePlan
    {
        /// <summary>
        /// 测量通道
        /// </summary>
        public MeasureChannelEn MeasureChannel { get; set; }

        /// <summary>
        /// 测量的监测项目ID，格式：1,2,
        /// </summary>
        public string MeaEleIDS { get; set; }

        /// <summary>
        /// 补测的监测项目
        /// </summary>
        public List<Element> MeasurItems { get; set; }
    }
}
