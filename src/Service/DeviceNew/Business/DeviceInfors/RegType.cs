namespace Business.DeviceInfors
{
    /// <summary>
    /// PLC register areas with explicit values 0 to 12. rtVB, rtVW and rtVD read variable memory as
    /// 8-, 16- and 32-bit units, so the register type also fixes the width of the value read.
    /// </summary>
    public enum RegType
    {
        /// <summary>
        /// 输入继电器
        /// </summary>
        rtI = 0,
        /// <summary>
        /// 输出继电器
        /// </summary>
        rtQ = 1,
        /// <summary>
        /// 辅助继电器
        /// </summary>
        rtM = 2,
        /// <summary>
        /// 状态继电器
        /// </summary>
        rtS = 3,
        /// <summary>
        /// 特殊辅助继电器
        /// </summary>
        rtSM = 4,
        /// <summary>
        /// 定时器
        /// </summary>
        rtT = 5,
        /// <summary>
        /// 计数器
        /// </summary>
        rtC = 6,
        /// <summary>
        /// V数据存储器
        /// </summary>
        rtV = 7,
        /// <summary>
        /// 变量存储器，字节
        /// </summary>
        rtVB = 8,
        /// <summary>
        /// 变量存储器，字 16为整数
        /// </summary>
        rtVW = 9,
        /// <summary>
        /// 变量存储器，双字，32位整数
        /// </summary>
        rtVD = 10,
        /// <summary>
        /// 模拟量输入映像器，只读
        /// </summary>
        rtAI = 11,
        /// <summary>
        /// 模拟量输出映像
        /// </summary>
        rtAQ = 12
    }
}
