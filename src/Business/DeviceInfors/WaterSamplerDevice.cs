/*
 * Drives a water sampler over a serial port. Each public command runs on a newly started Task,
 * sends frames through PortFactories, and reports every write, read and outcome through
 * WaterSamplerRunMessages. TaskToDoSample and TaskToInitSample send a fixed raw frame up to three
 * times until the device answers CC DD. TaskToSampleOrOut reads its settings from SqliteConfig and
 * advances and saves the bottle number. It then either queries the previous result, opens the
 * bottle valve and starts sampling, or runs a valve–pump–wait–stop drain cycle. Modbus frames come
 * from the shared ModbusProtocol instance, and results are written to the SamplerRecord table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using Business.Protocals;
using Business.PortFactory;

namespace Business.DeviceInfors
{
    public class WaterSamplerDevice
    {
        /// <summary>
        /// Carries every progress and error text from this class; handlers run synchronously on the
        /// background task thread that raises them.
        /// </summary>
        public event MsgEventHandler WaterSamplerRunMessages;

        /// <summary>
        /// The obj argument is ignored; subscribers always receive this instance as sender.
        /// </summary>
        private void OnWaterSamplerRunMessages(object obj, MsgEventArgs e)
        {
            if (WaterSamplerRunMessages != null)
            {
                WaterSamplerRunMessages(this, e);
            }
        }

        private static WaterSamplerDevice _instance = null;

        /// <summary>
        /// Serial port name loaded once by the constructor and used for every exchange; it stays
        /// empty if reading the config throws.
        /// </summary>
        private string SamplePort = string.Empty;
        private string SamplePortBaud = string.Empty;

        /// <summary>
        /// Builds every valve, pump and sample frame with GetCommand and validates replies with
        /// CheckResponse.
        /// </summary>
        private ModbusProtocol protocal = new ModbusProtocol();


        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static WaterSamplerDevice GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WaterSamplerDevice();
            }
            return _instance;
        }


        /// <summary>
        /// Private so callers go through GetInstance; any SqliteConfig exception is swallowed and
        /// both settings stay empty strings.
        /// </summary>
        private WaterSamplerDevice()
        {
            try
            {
                SamplePort = SqliteConfig.GetConfig("SamplePort");
                SamplePortBaud = SqliteConfig.GetConfig("SamplePortBaud");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects the command in CtrlPump and CtrlValve; CtrlValve sends the Close payload for
        /// Right and Left.
        /// </summary>
        private enum DevAction
        {
            Open = 0,
            Close = 1,
            Right = 2,
            Left = 3
        }


        #region 对外服务暴露接口
        /// <summary>
        /// Returns as soon as the task starts; failures surface only as event messages, never to
        /// the caller.
        /// </summary>
        public void TaskToDoSample()
        {
            Task task = new Task(() =>
                {
                    try
                    {
                        byte[] btSend = new byte[] { 0xAA, 0x39, (byte)50,0xBB };
                        // Three attempts; a failed port result, a null reply or any reply other
                        // than exactly CC DD moves on to the next try, and using up all tries is
                        // not reported.
                        for (int i = 0; i < 3; i++)
                        {
                            // Frames are logged as hex bytes separated by spaces, for example AA
                            // 39 32 BB.
                            OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]写入" + BitConverter.ToString(btSend).Replace("-", " ")));
                            byte[] readbuffer;
                            SerialPortResult portResult = PortFactories.GetInstance().PortToWork(SamplePort, btSend, true, out readbuffer);
                            if (portResult == SerialPortResult.Success && readbuffer != null)
                            {
                                OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]读取" + BitConverter.ToString(readbuffer).Replace("-", " ")));
                                if (readbuffer.Length == 2)
                                {
                                    if (readbuffer[0] == 0xCC && readbuffer[1] == 0xDD)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器执行留样中报错,信息:" + ex.Message));
                    }
                });
            task.Start();
        }

        /// <summary>
        /// Uses the same retry loop as TaskToDoSample and differs only in the third byte of the
        /// frame.
        /// </summary>
        public void TaskToInitSample()
        {
            Task task = new Task(() =>
            {
                try
                {
                    byte[] btSend = new byte[] { 0xAA, 0x39, (byte)49, 0xBB };
                    for (int i = 0; i < 3; i++)
                    {
                        OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]写入" + BitConverter.ToString(btSend).Replace("-", " ")));
                        byte[] readbuffer;
                        SerialPortResult portResult = PortFactories.GetInstance().PortToWork(SamplePort, btSend, true, out readbuffer);
                        if (portResult == SerialPortResult.Success && readbuffer != null)
                        {
                            OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]读取" + BitConverter.ToString(readbuffer).Replace("-", " ")));
                            if (readbuffer.Length == 2)
                            {
                                if (readbuffer[0] == 0xCC && readbuffer[1] == 0xDD)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器执行留样中报错,信息:" + ex.Message));
                }
            });
            task.Start();
        }

        /// <summary>
        /// 启动留样或排空，瓶号自动顺延
        /// </summary>
        /// <param name="isSample"></param>
        public void TaskToSampleOrOut(bool isSample)
        {
            // Passes -1, which lies outside 1..bottleCount, so the explicit-bottle override is
            // skipped and the next bottle in rotation is used.
            TaskToSampleOrOut(isSample, -1);
        }

        /// <summary>
        /// A bottleNO within 1..bottleCount replaces the rotated bottle; the caller returns
        /// immediately while the task runs.
        /// </summary>
        public void TaskToSampleOrOut(bool isSample,int bottleNO)
        {
            Task task = new Task(() =>
                {
                    // Settings are read again on every call, so config changes apply to the next
                    // run; SamplePort is not re-read.
                    string devAddrConfig = SqliteConfig.GetConfig("SampleDevAddr");
                    string lastTimeConfig = SqliteConfig.GetConfig("SampleLastTime");
                    string bottleconfig = SqliteConfig.GetConfig("SamleBottleCount");
                    string currentBottleNoconfig = SqliteConfig.GetConfig("SamleLastBottle");
                    string sampleVolsConfig = SqliteConfig.GetConfig("SampleVols");

                    byte devAddr;
                    int lastSecond;
                    int bottleCount;
                    int currentBottleNo = 1;
                    ushort sampleVols;

                    //配置缺失或非数字时使用默认值
                    if (!byte.TryParse(devAddrConfig, out devAddr)) devAddr = 0x03;
                    if (!int.TryParse(lastTimeConfig, out lastSecond)) lastSecond = 10;
                    if (!int.TryParse(bottleconfig, out bottleCount)) bottleCount = 6;
                    // No default is applied here: on failure TryParse sets currentBottleNo to 0,
                    // so the increment below yields bottle 1.
                    int.TryParse(currentBottleNoconfig, out currentBottleNo);
                    if (!ushort.TryParse(sampleVolsConfig, out sampleVols)) sampleVols = 10;

                    // Rotation example: last bottle 6 with bottleCount 6 gives 7, which wraps to
                    // 1; last bottle 2 gives 3.
                    currentBottleNo = currentBottleNo + 1;
                    if (currentBottleNo > bottleCount)
                    {
                        currentBottleNo = 1;
                    }

                    // Example: bottleNO 4 with bottleCount 6 selects bottle 4; values of 0,
                    // negative values and values above the count are ignored.
                    if (bottleNO>0&&bottleNO<=bottleCount)
                    {
                        currentBottleNo = bottleNO;
                    }

                    // Saved before any device command, so the next call moves past this bottle
                    // even if this run fails or throws.
                    SqliteConfig.SetConfig("SamleLastBottle", currentBottleNo.ToString());
                    try
                    {
                        bool isSampleOk = false;
                        if (isSample)
                        {
                            // Queries and records the previous run's result first; a false answer
                            // does not stop the new sample.
                            if (DoReqSampleResult(devAddr))
                            {
                                SaveSampleActionContent("上次留样结果：成功");
                            }
                            else
                            {
                                SaveSampleActionContent("上次留样结果：未知或失败");
                            }

                            // Sampling starts only if the valve for this bottle confirms opening.
                            isSampleOk = CtrlValve(devAddr,(byte)currentBottleNo, WaterSamplerDevice.DevAction.Open);

                            if (isSampleOk)
                            {
                                isSampleOk = DoSampleAction(devAddr, sampleVols);
                            }
                        }
                        else
                        {
                            // The drain path always passes isLetOut true, so the pump turns Right
                            // and the wait is stretched by 1.2.
                            isSampleOk = DoWorkFlow(true, lastSecond, devAddr, (byte)currentBottleNo);
                        }

                        // One summary goes to both the event and SamplerRecord; false covers both
                        // a refused valve and a refused sample start.
                        string sbOverContent = string.Format("留样器启动{0}：【{1}】瓶号[{2}]", isSampleOk ? "成功" : "失败", isSample ? "留样" : "排空", currentBottleNo);
                        OnWaterSamplerRunMessages(this, new MsgEventArgs(sbOverContent));
                        SaveSampleActionContent(sbOverContent);

                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the device steps are recorded with mode and bottle
                        // number in SamplerRecord and sent through the event.
                        string sbOverContent = string.Empty;
                        if (isSample)
                        {
                            sbOverContent = "留样器执行【留样】瓶号[" + currentBottleNo + "]发生异常：";
                        }
                        else
                        {
                            sbOverContent = "留样器执行【排空】瓶号[" + currentBottleNo + "]发生异常：";
                        }
                        SaveSampleActionContent(sbOverContent + ex.Message);
                        OnWaterSamplerRunMessages(this, new MsgEventArgs(sbOverContent + ex.Message));
                    }
                });
            task.Start();
        }
        #endregion


        #region 内部子函数

        /// <summary>
        /// Runs one timed cycle: open the valve, start the pump, wait, stop the pump, close the
        /// valve; returns true only if every command is confirmed.
        /// </summary>
        private bool DoWorkFlow(bool isLetOut,int lastSec,byte devAddr, byte bottleNO)
        {
            // Example: lastSec 10 gives 10000 ms, raised to 12000 ms when letting out.
            int lastMilliseconds = lastSec * 1000;
            if (isLetOut)
            {
                lastMilliseconds = Convert.ToInt32(lastMilliseconds * 1.2);
            }
            bool isSampleOk = true;
            // The loop condition ends the sequence at the first unconfirmed step and skips the
            // rest; the wait step never changes isSampleOk.
            for (int i = 0; isSampleOk && i < 5;i++ )
            {
                switch (i)
                {
                    case 0://打开电磁阀X
                        isSampleOk = CtrlValve(devAddr, bottleNO, DevAction.Open);
                        break;
                    case 1://打开蠕动泵X
                        isSampleOk = CtrlPump(devAddr, isLetOut ? DevAction.Right : DevAction.Left);
                        break;
                    case 2://延时X秒
                        System.Threading.Thread.Sleep(lastMilliseconds);
                        break;
                    case 3://停止蠕动泵X
                        isSampleOk=CtrlPump(devAddr,DevAction.Close);
                        break;
                    case 4://关闭电磁阀X
                        isSampleOk=CtrlValve(devAddr, bottleNO, DevAction.Close);
                        break;
                }
                // A 50 ms pause follows every step, including the last one.
                System.Threading.Thread.Sleep(50);
            }
            // After a failure both valve and pump are sent Close whichever step failed; their
            // results are ignored and false is still returned.
            if (!isSampleOk)
            {
                CtrlValve(devAddr, bottleNO, DevAction.Close);
                CtrlPump(devAddr, DevAction.Close);
            }
            return isSampleOk;
        }

        private void SaveSampleActionContent(string sbOverContent)
        {
            // Doubling single quotes keeps the text inside the SQL string literal; the timestamp
            // is local time.
            string sql = "Insert into SamplerRecord(RecordTime,RecordContents) values ('" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sbOverContent.Replace("'", "''") + "');";
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }



        #region 基础串口操作函数
        /// <summary>
        /// 串口访问
        /// </summary>
        /// <param name="sendBuffer">发送的数据</param>
        /// <param name="readBuffer">返回的数据</param>
        /// <returns></returns>
        public SerialPortResult SendAndRead(byte[] sendBuffer, out byte[] readBuffer)
        {
            // Set first so that after an exception the caller gets null together with UnKnow.
            readBuffer = null;
            try
            {
                OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]写入" + BitConverter.ToString(sendBuffer).Replace("-", " ")));
                SerialPortResult portResult = PortFactories.GetInstance().PortToWork(SamplePort, sendBuffer, true, out readBuffer);
                if (portResult == SerialPortResult.Success && readBuffer != null)
                {
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("留样器串口[" + SamplePort + "]读取" + BitConverter.ToString(readBuffer).Replace("-", " ")));
                }
                return portResult;
            }
            catch { return SerialPortResult.UnKnow; }
        }
        #endregion


        /// <summary>
        /// 打开或或停止采样泵
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        private bool CtrlPump(byte devAddr, DevAction action)
        {
            // The last payload byte picks the action: Open 1, Close 2, Right 3, Left 4; any other
            // value falls back to 2.
            byte[] data = new byte[2];
            switch (action)
            {
                case DevAction.Open:
                    data = new byte[] { 0, 0, 0, 1 };
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器泵打开"));
                    break;
                case DevAction.Close:
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器泵关闭"));
                    data = new byte[] { 0, 0, 0, 2 };
                    break;
                case DevAction.Right:
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器泵右转"));
                    data = new byte[] { 0, 0, 0, 3 };
                    break;
                case DevAction.Left:
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器泵左转"));
                    data = new byte[] { 0, 0, 0, 4 };
                    break;
                default:
                    data = new byte[] { 0, 0, 0, 2 };
                    break;
            }
            // Function 0x06 is the Modbus write-single-register code.
            byte[] btSend = protocal.GetCommand(devAddr, 0x06, data);
            byte[] readbuffer;
            SerialPortResult portResult = this.SendAndRead(btSend, out readbuffer);
            // For Modbus functions 05 and 06 the device echoes the request, so a reply of equal
            // length is compared byte by byte and any mismatch becomes UnKnow; the comparison runs
            // only when the lengths match.
            if (portResult == SerialPortResult.Success && protocal.CheckResponse(readbuffer))
            {
                if (readbuffer != null && readbuffer.Length == btSend.Length)
                {
                    for (int i = 0; i < btSend.Length; i++)
                    {
                        if (btSend[i] != readbuffer[i])
                        {
                            portResult = SerialPortResult.UnKnow;
                            break;
                        }
                    }
                }
            }
            else
            {
                portResult = SerialPortResult.UnKnow;
            }
            return portResult == SerialPortResult.Success ? true : false;
        }


        /// <summary>
        /// 打开或关闭指定的阀门
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="bottleNo"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private bool CtrlValve(byte devAddr, byte bottleNo, DevAction action)
        {
            // Uses Modbus write-single-coil layout: coil address 00 plus bottle number, then FF 00
            // for on or 00 00 for off; for example, opening bottle 3 sends 00 03 FF 00.
            byte[] data = new byte[4];
            switch (action)
            {
                case DevAction.Open:
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器打开阀[" + bottleNo + "]"));
                    data = new byte[] { 0, bottleNo, 0xFF, 0 };
                    break;
                case DevAction.Close:
                    OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器关闭阀[" + bottleNo + "]"));
                     data = new byte[] { 0, bottleNo, 0, 0 };
                    break;
                default:
                    data = new byte[] { 0, bottleNo, 0, 0 };
                    break;

            }
            byte[] btSend = protocal.GetCommand(devAddr, 0x05, data);
            byte[] readbuffer;
            SerialPortResult portResult = this.SendAndRead(btSend, out readbuffer);
            // Confirmed with the same echo comparison as CtrlPump.
            if (portResult == SerialPortResult.Success && protocal.CheckResponse(readbuffer))
            {
                if (readbuffer != null && readbuffer.Length == btSend.Length)
                {
                    for (int i = 0; i < btSend.Length; i++)
                    {
                        if (btSend[i] != readbuffer[i])
                        {
                            portResult = SerialPortResult.UnKnow;
                            break;
                        }
                    }
                }
            }
            else
            {
                portResult = SerialPortResult.UnKnow;
            }
            return portResult == SerialPortResult.Success ? true : false;
        }

        /// <summary>
        /// 执行采样动作
        /// </summary>
        /// <param name="devAddr"></param>
        /// <param name="sampleVols"></param>
        /// <returns></returns>
        private bool DoSampleAction(byte devAddr, ushort sampleVols)
        {
            //启动采样
            List<byte> lstData = new List<byte>();
            // Payload example: 10 ml becomes 00 02 00 0A and 300 ml becomes 00 02 01 2C.
            lstData.Add(0);
            lstData.Add(2);//参数1：采样标志：固定值2
            // On a little-endian machine BitConverter emits the low byte first, so Reverse puts
            // the high byte in front.
            lstData.AddRange(BitConverter.GetBytes(sampleVols).Reverse().ToArray());//参数2：采样量（ml），2个字节，高位在前
            OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器启动留样[" + sampleVols + "ml]"));
            byte[] btSend = protocal.GetCommand(devAddr, 6, lstData.ToArray());
            byte[] readbuffer;
            SerialPortResult portResult = this.SendAndRead(btSend, out readbuffer);
            // Confirmed with the same echo comparison as the valve and pump commands.
            if (portResult == SerialPortResult.Success && protocal.CheckResponse(readbuffer))
            {
                if (readbuffer != null && readbuffer.Length == btSend.Length)
                {
                    for (int i = 0; i < btSend.Length; i++)
                    {
                        if (btSend[i] != readbuffer[i])
                        {
                            portResult = SerialPortResult.UnKnow;
                            break;
                        }
                    }
                }
            }
            else
            {
                portResult = SerialPortResult.UnKnow;
            }
            return portResult == SerialPortResult.Success ? true : false;
        }

        /// <summary>
        /// 询问上次采样是否成功
        /// </summary>
        /// <param name="devAddr"></param>
        /// <returns></returns>
        private bool DoReqSampleResult(byte devAddr)
        {
            // Function 4 with data 00 00 00 01 requests one register starting at address 0.
            List<byte> lstData = new List<byte>();
            lstData.Add(0);
            lstData.Add(0);
            lstData.Add(0);
            lstData.Add(1);
            OnWaterSamplerRunMessages(this, new MsgEventArgs("控制留样器询问上次留样结果"));
            byte[] btSend = protocal.GetCommand(devAddr, 4, lstData.ToArray());
            byte[] readbuffer;
            SerialPortResult portResult = this.SendAndRead(btSend, out readbuffer);
            if (portResult == SerialPortResult.Success && protocal.CheckResponse(readbuffer))
            {
                if (readbuffer != null && readbuffer.Length > 0)
                {
                    // A Modbus function 4 reply begins with address, function and byte count, so
                    // skipping 3 bytes gives the first register's two bytes; only FF 00 counts as
                    // success, and shorter replies return false.
                    byte[] result = readbuffer.Skip(3).Take(2).ToArray();
                    if (result.Length >= 2 && result[0] == 255 && result[1] == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
