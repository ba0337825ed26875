using DBUtility;

namespace Business.Protocals
{
    /// <summary>
    /// 设备命令
    /// </summary>
    public enum EletricDeviceOrders
    {
        /// <summary>
        /// 读信号
        /// </summary>
        ReadSignal = 0x02,
        /// <summary>
        /// 操作阀门
        /// </summary>
        OperateValve = 0x05,
        /// <summary>
        /// 读取阀门状态
        /// </summary>
        ReadValve = 0x01,
        /// <summary>
        /// 读取电表
        /// </summary>
        ReadMeter = 0x04,
        /// <summary>
        /// 读取PLC寄存器
        /// </summary>
        ReadRegister = 0x03
    }
    /// <summary>
    /// 开关装置类型
    /// </summary>
    public enum EletricDevices
    {
        /// <summary>
        /// 电表
        /// </summary>
        Meter = 0x01,
        /// <summary>
        /// PLC
        /// </summary>
        PLC = 0x02,
        /// <summary>
        /// 模数转换
        /// </summary>
        AnalogToDigital = 0x03
    }
}
