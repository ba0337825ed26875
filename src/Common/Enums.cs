/*
 * Declares enums shared across the program for device types, instrument and station states,
 * connection states, pumps, run modes, alarms, system tasks and user types. Some members carry
 * explicit numbers that their summaries tie to instrument or platform codes; the others take their
 * numbers from declaration order. Four enums declare no members.
 */
namespace Common
{
    #region 设备

    /// <summary>
    /// 设备类型（名称与Equipment.Eq_Remark一致）
    /// </summary>
    public enum En_DeviceType
    {
        多参数数采仪,
        过程仪器,
        Ouman,
        ODMeasure,
        Hask5,
        TNTP,
        WaterTOC,
        FiveDev,
        CodDev
    }

    /// <summary>
    /// 信息类别
    /// </summary>
    public enum En_InforType
    {
        WorkState,
        Setting,
        HighPriority
    }

    /// <summary>
    /// 工作状态 i12001（数值为仪器状态码）
    /// </summary>
    public enum State_i12001
    {
        /// <summary>
        /// Free is 0 and each later member counts up by one, so inserting a member shifts the codes
        /// that HSJModbusProtocal writes to register 0x0021. For example, StandSample is 4 and Stop
        /// is 8.
        /// </summary>
        Free = 0,
        Measuring,
        Measuring_IR,
        Measuring_Lightness,
        StandSample,
        Blank,
        Maintenace,
        GetWater,
        Stop,
        Pause,
        启动,
        设备就位,
        清洗,
        采样,
        留样,
        空白,
        质控,
        周期采样,
        COD采样,
        总磷采样,
        氨氮采样,
        总氮采样,
        重金属采样,
        启动回来,
        取消即时,
        即时采样,
        ChangeProtocolBackToVer02,
        ChangeProtocolToVer03,
        累积量最新实时数据上送,
        过程量最新实时数据上送,
        改为每10min上送数据最新实时数据上送
    }

    /// <summary>
    /// 连接状态 i12002
    /// </summary>
    public enum DeviceConnectionState
    {
        Normal = 0,
        ErrorConnect = 1
    }

    /// <summary>
    /// 分析仪报警状态 i12031
    /// </summary>
    public enum State_i12031
    {
        Normal = 0
    }

    #endregion

    #region PLC寄存器

    /// <summary>
    /// 寄存器关联类型
    /// </summary>
    public enum En_RegisterRelationType
    {
    }

    /// <summary>
    /// 寄存器类型
    /// </summary>
    public enum En_RegisterType
    {
    }

    /// <summary>
    /// 寄存器读写属性
    /// </summary>
    public enum En_RegisterWriteAble
    {
    }

    #endregion

    #region 站点

    /// <summary>
    /// 进出泵状态（平台3057编码）
    /// </summary>
    public enum En_PumpState
    {
        /// <summary>
        /// These explicit values are the platform pump codes and stay fixed even if the members are
        /// reordered.
        /// </summary>
        A_B_Pump = 0,
        A_Pump = 1,
        B_Pump = 2
    }

    /// <summary>
    /// 系统运行模式（平台3042编码）
    /// </summary>
    public enum En_RunMode
    {
        周期运行 = 0,
        定时运行 = 1
    }

    /// <summary>
    /// 系统报警（3040上报）
    /// </summary>
    public enum En_SystemAlarm
    {
        NoAlarm = 0,
        ChouYangDo = 1,
        YuChuLiDo = 2
    }

    /// <summary>
    /// 系统当前任务
    /// </summary>
    public enum En_SystemTask
    {
        /// <summary>
        /// There are no explicit values, so NoAction is 0 and the rest follow declaration order.
        /// </summary>
        NoAction,
        InitSystem,
        AirClean,
        AlgaeClean,
        BufferClean,
        Preparement,
        Sampling,
        InitDevMeasure,
        系统维护
    }

    /// <summary>
    /// 站点工作状态 i22001
    /// </summary>
    public enum StationRunState
    {
        Monitoring = 0,
        Error = 1
    }

    /// <summary>
    /// 用户状态 i22002
    /// </summary>
    public enum StationUserType
    {
        超级用户 = 0,
        企业 = 1,
        只读用户 = 2
    }

    /// <summary>
    /// 站点通讯状态
    /// </summary>
    public enum StationConnectionState
    {
    }

    #endregion
}

namespace Common.Commands
{
}
