/*
 * Enums for measurement records, channels, quality-control types and command results; some are
 * stored by name and others by number. Where no explicit value is given, each member is one more
 * than the member before it.
 */
namespace DBUtility
{
    #region 测量

    /// <summary>
    /// 测量动作类型
    /// </summary>
    public enum ActionToDoEn
    {
        /// <summary>
        /// 工作测量 is 1, so AutoSample is 2 and 水质校验 is 4; these are the numbers HSJModbusProtocal
        /// casts from record register +18.
        /// </summary>
        工作测量 = 1,
        AutoSample,
        历史流程,
        水质校验
    }

    /// <summary>
    /// 测量指令来源（数值写入仪器寄存器0x0019）
    /// </summary>
    public enum OrderFromEn
    {
        测量任务指令 = 1,
        平台,
        Plan,
        SelfPlan
    }

    /// <summary>
    /// 数据标识（名称保存到RealTimeData.Rd_Flag、Rd_Channel）
    /// </summary>
    public enum EN_DataFlag
    {
        /// <summary>
        /// Starting at 1 leaves 0 free, which the HSJ result decoder treats as an empty record.
        /// SpikeResult is 8.
        /// </summary>
        MeasureResult = 1,
        Blank,
        BiaoDingBlank,
        Standard,
        StandardWater,
        CalibrationPoint,
        CleanZero,
        SpikeResult,
        Normal,
        NORMAL,
        正向瞬时,
        正向累积,
        反向瞬时,
        反向累积,
        合计瞬时,
        合计累积
    }

    /// <summary>
    /// 测量通道（名称保存到MeasurePlan.MeasureChannel）
    /// </summary>
    public enum MeasureChannelEn
    {
        /// <summary>
        /// Plans store the member name, so renaming a member makes Enum.Parse fail on stored plans.
        /// </summary>
        MD_COD,
        MD_ZLX,
        MD_YL,
        MD_ZD,
        MD_ZFX,
        Kd,
        Zero
    }

    /// <summary>
    /// 质控数据类型（数值即QualityData.Rd_Type）
    /// </summary>
    public enum QulityDataType
    {
        ZeroAuto = 0,
        SCAuto = 1,
        KDAuto = 2,
        ShuiAnaliysis = 3
    }

    #endregion

    #region 控制

    /// <summary>
    /// 仪器模块控制对象（数值为寄存器地址低字节）
    /// </summary>
    public enum EletricCtrlTargetEn
    {
    }

    /// <summary>
    /// 仪器模块控制动作（数值为写入值低字节）
    /// </summary>
    public enum EletricCtrlActionEn
    {
    }

    /// <summary>
    /// 命令执行结果（HJ 212 ExeRtn）
    /// </summary>
    public enum En_ActionResult
    {
        Success = 1,
        Fault = 2,
        InvalidValue = 3,
        TaskRuning = 5
    }

    #endregion
}
