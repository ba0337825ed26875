namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 设备仪器配套板块类型
    /// </summary>
    public enum FlowBoardType
    {
        /// <summary>
        /// 通用设备
        /// </summary>
        CommonBord = 1,
        /// <summary>
        /// 叶绿素测量设备
        /// </summary>
        MeasureBord_I,
        /// <summary>
        /// 蓝绿藻测量设备
        /// </summary>
        MeasureBord_II,
        /// <summary>
        /// 流程路径连接
        /// </summary>
        FlowPathBord
    }
    /// <summary>
    /// 流程类型
    /// </summary>
    public enum FlowType
    {
        /// <summary>
        /// 叶子节点
        /// </summary>
        Leaf = 1,
        /// <summary>
        /// 父节点
        /// </summary>
        Parent,
        /// <summary>
        /// 方法
        /// </summary>
        Function
    }
}
