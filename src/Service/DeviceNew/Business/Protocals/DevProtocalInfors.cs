using System;
using DBUtility;
using Common;

namespace Business.Protocals
{
    /// <summary>
    /// 设备通讯协议接口
    /// </summary>
    public interface IDevProtocol
    {
        /// <summary>
        /// 协议编号
        /// </summary>
        string ProtocolCode { get; }
        /// <summary>
        /// 需要远程控制标识
        /// </summary>
        bool NeedRemoteCtrl { get; }
        /// <summary>
        /// 返回校验通过
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool CheckResponse(byte[] data);
        /// <summary>
        /// Kept apart from CheckResponse, so response validation and address matching can be
        /// decided independently. The contract fixes no address length, so each protocol decides
        /// how many bytes it compares and where they lie in data.
        /// </summary>
        bool CheckDeviceAddress(byte[] data, byte[] address);
        /// <summary>
        /// 测量数据解读
        /// </summary>
        /// <param name="returnbytes">原始协议返回的字节数组</param>
        /// <returns>数据库提取数据结构</returns>
        DisplayDataResult[] OCRData(byte[] returnbytes);
        /// <summary>
        /// 解读设备运行日志
        /// </summary>
        /// <param name="returnbytes">原始协议返回的字节数组</param>
        /// <returns>日志字符串</returns>
        string OCRDeviceRunLog(byte[] returnbytes);
        /// <summary>
        /// 操作结果解读
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        bool OCRResult(byte[] returnbytes);
        /// <summary>
        /// 编译获取电表数据命令
        /// </summary>
        /// <param name="item">设备通讯标识</param>
        /// <returns>命令包</returns>
        byte[] GetCommandForData(EquipItem item);
        /// <summary>
        /// 编译获取设备采集数据恢复条件命令包
        /// </summary>
        /// <param name="item">设备通讯标识</param>
        /// <returns></returns>
        byte[] GetCommandForRecoveryData(EquipItem item);
        /// <summary>
        /// 编译设置寄存器命令测试
        /// </summary>
        /// <param name="address">地址</param>
        /// <param name="registStart">寄存地址起始</param>
        /// <param name="value">设置值字节数组，1024 = { 0x04,0x00}</param>
        /// <returns>命令包</returns>
        byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value);
        /// <summary>
        /// 编译获取寄存器命令
        /// </summary>
        /// <param name="address">地址</param>
        /// <param name="registerStart">寄存地址起始</param>
        /// <param name="registerLength">寄存地址</param>
        /// <returns>命令包</returns>
        byte[] GetCommandForReadRegister(byte address, byte[] registerStart, byte[] registerLength);
        /// <summary>
        /// 编译命令
        /// </summary>
        /// <param name="item"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        byte[] GetCommandForSetChannel(EquipItem item, MeasureChannelEn channel);
        /// <summary>
        /// 开启测量设备
        /// </summary>
        /// <param name="item"></param>
        /// <param name="worktype"></param>
        /// <returns></returns>
        byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype);
        /// <summary>
        /// 以范围测量模式测试次数
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        byte[] GetCommandForSetAddRangeMeasure(EquipItem item);
        /// <summary>
        /// 解读PLC恢复采集运行时间
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <param name="dt"></param>
        /// <param name="c0"></param>
        /// <param name="c1"></param>
        /// <param name="c2"></param>
        /// <param name="v0"></param>
        /// <param name="v1"></param>
        /// <param name="rate"></param>
        /// <returns></returns>
        bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate);
        /// <summary>
        /// 编译获取设备运行日志数据命令
        /// </summary>
        /// <param name="item">设备通讯标识</param>
        /// <returns>命令包</returns>
        byte[] GetCommandForDeviceRunLog(EquipItem item);
        /// <summary>
        /// 设备对时
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        byte[] GetCommandForSyncDatetime(EquipItem item);
    }
    /// <summary>
    /// 空调参数
    /// </summary>
    public enum AirConditionParams { CoolingOn_Temper = 0x50, CoolingOff_Temper, HeatOn_Temper, HeatOff_Temper, Warning_HighTemper, Warning_LowTemper }
    /// <summary>
    /// 空调配料目标
    /// </summary>
    public enum AirConditionTarget { Device = 0x01, CoolingModule, HeatModule}

}
