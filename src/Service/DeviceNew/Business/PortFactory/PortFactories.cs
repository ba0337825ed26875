/*
 * Shares serial ports by name between callers. PortToWork looks up or creates the port under a
 * lock on the dictionary. It then holds a lock on that port for one whole send and receive, so two
 * callers never interleave on one line. Framing depends on timing: it waits up to ReplyTimeout for
 * the first byte, then reads until the line is silent for QuietTime. Ports stay open between calls
 * and are closed only after an I/O error, then reopened on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Business.PortFactory
{
    /// <summary>
    /// 串口管理：每个串口名一个串口对象、一把锁，仪表线程、PLC流程和任务共用
    /// </summary>
    public class PortFactories
    {
        #region 单例
        private static PortFactories instance;
        private static readonly object instanceLock = new object();
        public static PortFactories GetInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                    instance = new PortFactories();
                return instance;
            }
        }
        private PortFactories()
        {
        }
        #endregion

        #region 自定义变量
        /// <summary>
        /// 已使用的串口
        /// </summary>
        private readonly Dictionary<string, SerialPort> dicPorts = new Dictionary<string, SerialPort>();
        /// <summary>
        /// 等待首个返回字节的时间(毫秒)
        /// </summary>
        private const int ReplyTimeout = 1000;
        /// <summary>
        /// 线路静默多久视为一帧结束(毫秒)
        /// </summary>
        private const int QuietTime = 60;
        /// <summary>
        /// 串口收发消息（isShowLog 为真时）
        /// </summary>
        public event PortMessage PortMessages;
        #endregion

        /// <summary>
        /// 发送命令并读取返回
        /// </summary>
        /// <param name="portName">串口名称</param>
        /// <param name="inBuffer">发送命令</param>
        /// <param name="isShowLog">是否输出收发消息</param>
        /// <param name="outBuffer">返回数据</param>
        /// <returns>操作结果</returns>
        public SerialPortResult PortToWork(string portName, byte[] inBuffer, bool isShowLog, out byte[] outBuffer)
        {
            outBuffer = null;
            // Returns UnKnow without touching any port, and outBuffer stays null.
            if (inBuffer == null || string.IsNullOrEmpty(portName))
                return SerialPortResult.UnKnow;
            SerialPort port;
            // The dictionary lock is held only for lookup or creation, so exchanges on different
            // ports do not block each other.
            lock (this.dicPorts)
            {
                if (!this.dicPorts.TryGetValue(portName, out port))
                {
                    // Every port gets these fixed settings: 9600 baud, no parity, 8 data bits, one
                    // stop bit.
                    port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
                    this.dicPorts.Add(portName, port);
                }
            }
            lock (port)
            {
                try
                {
                    if (!port.IsOpen)
                        port.Open();
                }
                catch
                {
                    // The SerialPort object stays in the dictionary, so Open is tried again on the
                    // next call.
                    return SerialPortResult.CantOpen;
                }
                try
                {
                    // Drops bytes left from an earlier exchange so they are not taken as this
                    // reply.
                    port.DiscardInBuffer();
                    port.Write(inBuffer, 0, inBuffer.Length);
                    this.OnPortMessages(isShowLog, portName, PortActionType.Write, inBuffer);
                    List<byte> read = new List<byte>();
                    DateTime lastTime = DateTime.Now;
                    // The limit switches from 1000 to 60 ms once bytes arrive. For example, if a
                    // reply starts at 300 ms and its last byte comes at 340 ms, the loop ends near
                    // 400 ms. With no reply it ends after about 1000 ms. A device that pauses more
                    // than 60 ms mid-frame gets its reply cut short.
                    while ((DateTime.Now - lastTime).TotalMilliseconds < (read.Count == 0 ? ReplyTimeout : QuietTime))
                    {
                        int count = port.BytesToRead;
                        if (count > 0)
                        {
                            byte[] buffer = new byte[count];
                            count = port.Read(buffer, 0, count);
                            for (int i = 0; i < count; i++)
                                read.Add(buffer[i]);
                            // Resetting the timer on each chunk keeps the frame open while data
                            // keeps arriving.
                            lastTime = DateTime.Now;
                        }
                        else
                            Thread.Sleep(10);
                    }
                    if (read.Count == 0)
                        return SerialPortResult.NoReturn;
                    outBuffer = read.ToArray();
                    this.OnPortMessages(isShowLog, portName, PortActionType.Read, outBuffer);
                    return SerialPortResult.Success;
                }
                catch
                {
                    // After any error during the exchange the port is closed, so the next call
                    // reopens it.
                    port.Close();
                    this.OnPortMessages(isShowLog, portName, PortActionType.Close, null);
                    return SerialPortResult.UnKnow;
                }
            }
        }

        private void OnPortMessages(bool isShowLog, string portName, PortActionType actionType, byte[] buffer)
        {
            // Handlers run on the caller's thread while the port lock is still held.
            if (isShowLog && this.PortMessages != null)
                this.PortMessages(portName, actionType, buffer);
        }
    }
}
