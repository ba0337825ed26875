namespace Business.PortFactory
{
    /// <summary>
    /// 消息行为
    /// </summary>
    public enum PortActionType { Read, Write, Close }
    /// <summary>
    /// Callback for one port action. It carries the port name, the PortActionType and the raw bytes
    /// involved.
    /// </summary>
    public delegate void PortMessage(string portName, PortActionType actionType, byte[] buffer);
    /// <summary>
    /// 串口读取结果
    /// </summary>
    public enum SerialPortResult
    {
        /// <summary>
        /// 不能打开错误
        /// </summary>
        CantOpen,
        /// <summary>
        /// 成功返回
        /// </summary>
        Success, 
        /// <summary>
        /// 无返回结果
        /// </summary>
        NoReturn,
        /// <summary>
        /// 未知错误
        /// </summary>
        UnKnow
    }
}
