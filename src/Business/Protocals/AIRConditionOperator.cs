/*
 * Drives an air conditioner controller over a serial port using frames of a head byte, ASCII hex
 * text (version, address, CID1, CID2, a length field with its own check digit, info, a four-digit
 * checksum) and an end byte. GetCommand builds a request, PortFactories sends it and returns the
 * reply, and CheckResponse validates the reply and extracts its length field plus info.
 * Function_GetRunState runs three queries in turn and publishes the merged result through the
 * locked RunState property; the control and set-point functions send one command each and succeed
 * only on a "0000" reply. Port name and address come from SqliteConfig in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Business.PortFactory;

namespace Business.Protocals
{
    /// <summary>
    /// 空调控制器
    /// </summary>
    public sealed class AIRConditionOperator
    {
        #region 属性
        /// <summary>
        /// 空调运行状态 
        /// </summary>
        public AIRConditionRunState RunState
        {
            // Returns a clone under the lock so callers hold a snapshot; it is null until
            // Function_GetRunState has completed once.
            get
            {
                lock (LockObj)
                {
                    return _RunState == null ? null : (AIRConditionRunState)_RunState.Clone();
                }
            }
            private set
            {
                lock (LockObj)
                {
                    // Only Function_GetRunState assigns this, always with a freshly built object,
                    // so snapshots already handed out are never changed.
                    _RunState = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// HEAD_BYTE and END_BYTE wrap every frame, and CheckResponse rejects replies whose first
        /// or last byte differs.
        /// </summary>
        private byte HEAD_BYTE = 0x7e;//头部
        private byte END_BYTE = 0x0D;//结尾
        /// <summary>
        /// Each of these codes is two ASCII characters inserted as text into the frame; VER is also
        /// compared against every reply.
        /// </summary>
        private string VER = "20"; //版本
        /// <summary>
        /// Replaced in the constructor by the configured address, which must be two characters,
        /// since CheckResponse compares it with characters 2 and 3 of each reply.
        /// </summary>
        private string ADR = "01"; //设备地址
        private string CID1 = "60"; //设备目标类型
        private string CID2_GETDATA = "42";//获取遥测量
        private string CID2_GETRUNSTATE = "43";//获取远程开关机/化状态
        private string CID2_GETWARNINGS = "44"; //获取各种告警信息
        private string CID2_CTRL = "45";  //远程开关机/化
        private string CID2_GETPARAMS = "47";//获取制冷/制热温度
        private string CID2_SETPARAMS = "49";//设置制冷/制热温度

        AIRConditionRunState _RunState;
        object LockObj = new object();

        string portName = string.Empty;
        /// <summary>
        /// 初始化空调控制器
        /// </summary>
        public AIRConditionOperator()
        {
            // Both settings are read once per instance; a changed setting takes effect only in a
            // new instance.
            portName = Common.SqliteConfig.GetConfig("AIRConditionPort");
            ADR = Common.SqliteConfig.GetConfig("AIRConditionAdr");
        }

        ///**************CHKSUM校验码 */
        ///求上方各值的和, 对和求反加1
        /// <summary>
        /// 计算途中CHKSUM字段
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string SumCheck(string str)
        {
            // The checksum runs over the ASCII codes of the text, not over the values of the hex
            // digits.
            byte[] buffer = Encoding.ASCII.GetBytes(str);
            return SumCheck(buffer);
        }

        /// <summary>
        /// 计算途中CHKSUM字段
        /// </summary>
        /// <param name="contents"></param>
        /// <returns></returns>
        private string SumCheck(byte[] contents)
        {
            //求和
            UInt16 hexsum = 0;
            // Produces the two's complement of the 16-bit sum of all bytes as four uppercase hex
            // digits, high byte first. Example: "20" gives 0x32 + 0x30 = 0x62, inverted 0xFF9D,
            // plus one 0xFF9E, so "FF9E". The UInt16 sum wraps modulo 65536.
            foreach (byte b in contents)
            {
                hexsum += b;
            }
            
            byte[] CHKSUM = BitConverter.GetBytes(hexsum).ToArray();
            //求和位 求反
            for (int i = 0; i < CHKSUM.Length; i++)
            {
                // Inverting both bytes and rebuilding the value with the same BitConverter byte
                // order equals a bitwise NOT of the whole sum.
                CHKSUM[i] = (byte)~CHKSUM[i];
            }

            // A sum of 0 gives 0xFFFF + 1, which wraps to 0 and yields "0000".
            hexsum = (UInt16)(BitConverter.ToUInt16(CHKSUM, 0) + 1);

            // Reversing puts the high byte first on a little-endian host.
            byte[] checkSum = BitConverter.GetBytes(hexsum).Reverse().ToArray();

            // ByteArrayToHexString pads each byte to two digits, so once spaces are removed the
            // result is always four characters.
            return ByteArrayToHexString(checkSum).Replace(" ", "");
        }

        //LENCHKSUM校验码 */
        //先对数据长度求和，然后对和求模数16,得到LCHECKSUM，之后将得到的和连同校验码，一起放在length字段里面 
        private string LengthCheck(UInt16 length)
        {
            //对length取后3个十六进制数(后12位二进制数)
            //对数据长度求和
            byte[] sources = new byte[] { (byte)(length >> 8 & 0x0F), (byte)(length >> 4 & 0x0F), (byte)(length & 0x0F) };
            // Builds the four-character length field: a check digit followed by the low 12 bits of
            // the length as three hex digits. The check digit is (16 - nibble sum mod 16) mod 16.
            // Example: length 4 gives nibbles 0, 0, 4, sum 4, check 12, so "C004"; length 0 gives
            // "0000". Lengths above 4095 lose their high bits.
            UInt16 sum = 0;
            foreach (byte b in sources)
            {
                sum += b;
            }

            //对求得的和求模数16
            sum %= 16;

            //取反加1（4位）
            byte LENCHKSUM = (byte)((~BitConverter.GetBytes(sum)[0] + 1) & 0x0F);

            //将校验码连接到length字段开始
            List<byte> list = new List<byte>();
            // Every value is below 16, so the "X" format yields exactly one digit per entry.
            list.Add(LENCHKSUM);
            list.AddRange(sources);

            //每个值为一个十六进制数
            return string.Concat(list.Select(b => b.ToString("X")));
        }


        /// <summary>
        /// Turns each byte into two uppercase hex digits followed by a space, e.g. {0x0A, 0xFF}
        /// becomes "0A FF " with a trailing space, which callers strip.
        /// </summary>
        private string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// 16进制带空格字符串转16进制字节数组
        /// </summary>
        /// <param name="s">16进制带空格字符串，如：8A 59 50 74 55</param>
        /// <returns>16进制字节数组</returns>
        public byte[] HexStringToByteArray(string s)
        {
            // Spaces are removed first, then each pair of digits becomes one byte, e.g. "01 F4"
            // gives {0x01, 0xF4}; an even number of digits is expected.
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
            {
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }
            return buffer;
        }

        #region 读取空调运行状态

        /// <summary>
        /// 读取空调运行状态
        /// </summary>
        public void Function_GetRunState()
        {
            // Fields whose query fails or whose reply is too short keep their defaults, false or
            // 0, and the object is still published at the end.
            AIRConditionRunState runState = new AIRConditionRunState();
            // "0000" is sent as the info text of all three queries, so each request carries the
            // length field "C004".
            string infor = "0000";
            //获取远程开关机/化状态
            byte[] command = GetCommand(CID2_GETRUNSTATE, infor);

            //准备接收过程
            byte[] buffer = null;
            SerialPortResult result = PortFactories.GetInstance().PortToWork(portName, command, true, out buffer);
            if (result == SerialPortResult.Success)
            {
                //检验
                ProtocalCheckResult checkResult = CheckResponse(buffer);
                if (checkResult.IsFix)
                {
                    //获取
                    string content1 = Encoding.ASCII.GetString(checkResult.ContentInfor);

                    // The four flags are two-character fields counted from the end of the content,
                    // the last pair first; only "01" counts as on.
                    if (content1.Length >= 12)
                    {
                        runState.IsHotOn = content1.Substring(content1.Length - 2, 2) == "01";
                        runState.IsOutsitePumpOn = content1.Substring(content1.Length - 4, 2) == "01";
                        runState.IsInsidePumpOn = content1.Substring(content1.Length - 6, 2) == "01";
                        runState.IsDevOn = content1.Substring(content1.Length - 8, 2) == "01";
                    }

                }
            }

            //获取遥测量
            command = GetCommand(CID2_GETDATA, infor);

            //准备接收过程
            buffer = null;
            result = PortFactories.GetInstance().PortToWork(portName, command, true, out buffer);
            if (result == SerialPortResult.Success)
            {
                //检验
                ProtocalCheckResult checkResult = CheckResponse(buffer);
                if (checkResult.IsFix)
                {
                    //获取
                   byte[] subBuffer1 = checkResult.ContentInfor.Skip(6).ToArray();
                    //得到信息
                   string content1 = Encoding.ASCII.GetString(subBuffer1);
                    if (content1.Length >= 16)
                    {
                        // Each field is a big-endian 16-bit value in hex, reversed for
                        // BitConverter on a little-endian host, then divided by 100 with integer
                        // division: "0A5A" is 2650 and becomes 26.
                        byte[] buffer1 = HexStringToByteArray(content1.Substring(0, 4));
                        UInt16 temper = BitConverter.ToUInt16(buffer1.Reverse().ToArray(), 0);
                        runState.InSideTemper = temper / 100;

                        buffer1 = HexStringToByteArray(content1.Substring(4, 4));
                        temper = BitConverter.ToUInt16(buffer1.Reverse().ToArray(), 0);
                        runState.AirTemper = temper / 100;

                        buffer1 = HexStringToByteArray(content1.Substring(8, 4));
                        temper = BitConverter.ToUInt16(buffer1.Reverse().ToArray(), 0);
                        runState.Power_V = temper / 100;

                        buffer1 = HexStringToByteArray(content1.Substring(12, 4));
                        temper = BitConverter.ToUInt16(buffer1.Reverse().ToArray(), 0);
                        runState.Power_A = temper / 100;
                    }

                }
            }

            //获取各种告警信息

            command = GetCommand(CID2_GETWARNINGS, infor);

            ///准备接收过程

            buffer = null;
            result = PortFactories.GetInstance().PortToWork(portName, command, true, out buffer);
            if (result == SerialPortResult.Success)
            {
                //检验
                ProtocalCheckResult checkResult = CheckResponse(buffer);
                if (checkResult.IsFix)
                {
                    //获取
                    byte[] subBuffer1 = checkResult.ContentInfor.Skip(6).ToArray();
                    //得到信息
                    string content1 = Encoding.ASCII.GetString(subBuffer1);
                    // Seven two-character fields follow the skipped prefix; any value other than
                    // "00" marks that warning as active.
                    if (content1.Length >= 14)
                    {
                        runState.Warning_Cooling = content1.Substring(0, 2) == "00" ? false : true;
                        runState.Warning_HighTemper = content1.Substring(2, 2) == "00" ? false : true;
                        runState.Warning_LowTemper = content1.Substring(4, 2) == "00" ? false : true;
                        runState.Warning_Heat = content1.Substring(6, 2) == "00" ? false : true;
                        runState.Warning_TemperEletric = content1.Substring(8, 2) == "00" ? false : true;
                        runState.Warning_High_V = content1.Substring(10, 2) == "00" ? false : true;
                        runState.Warning_Low_V = content1.Substring(12, 2) == "00" ? false : true;
                    }
                }
            }

            // Published under the lock even if every query failed.
            RunState = runState;
        }

        #endregion

        #region 远程开关机/化
        public bool Function_CtrlDevice(AirConditionTarget target, bool isTurnOn)
        {
            //获取数据域
            string data = ((int)target).ToString();//获取目标

            if (isTurnOn)//判断是否开机
            {
                data += "0";
            }
            else
            {
                data += "F";
            }

            //拼接命令
            byte[] command = GetCommand(CID2_CTRL, data);

            //准备接收过程
            byte[] buffer = null;

            SerialPortResult result = PortFactories.GetInstance().PortToWork(portName, command, true, out buffer);
            if (result == SerialPortResult.Success)
            {
                //检验
                ProtocalCheckResult checkResult = CheckResponse(buffer);
                // Success needs a valid reply whose content, length field plus info, is exactly
                // "0000", that is a reply carrying no info.
                if (checkResult.IsFix && Encoding.ASCII.GetString(checkResult.ContentInfor) == "0000")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 设置设定温度
        /// <summary>
        /// 设置设定温度
        /// </summary>
        /// <param name="temper"></param>
        public bool Function_SetParams(AirConditionParams conditionParams, int temper)
        {
            //将摄氏度 转换为szmex格式
            // 摄氏度数乘以100 变成 UInt16 并且高位在先,转正16进制
            UInt16 szmmHex = (UInt16)(temper * 100);

            //求得数据区
            string data = ByteArrayToHexString(BitConverter.GetBytes(szmmHex).Reverse().ToArray()).Replace(" ", "");
            // The parameter's integer value goes in front of the four hex digits: temperature 25
            // becomes 2500 = 0x09C4, and with a parameter value of 1 the info is "109C4".
            // Temperatures outside 0 to 655 wrap modulo 65536 under the default unchecked
            // conversion.
            data = ((int)conditionParams).ToString() + data;

            //拼接命令
            byte[] command = GetCommand(CID2_SETPARAMS, data);

            //准备接收过程
            byte[] buffer = null;
            SerialPortResult result = PortFactories.GetInstance().PortToWork(portName, command, true, out buffer);
            if (result == SerialPortResult.Success)
            {
                //检验
                ProtocalCheckResult checkResult = CheckResponse(buffer);
                // As in Function_CtrlDevice, only a content of exactly "0000" counts as accepted.
                if (checkResult.IsFix && Encoding.ASCII.GetString(checkResult.ContentInfor) == "0000")
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region 生成命令
        /// <summary>
        /// 得到指定格式命令
        /// </summary>
        /// <param name="CID2"></param>
        /// <param name="infor"></param>
        /// <returns></returns>
        private byte[] GetCommand(string CID2, string infor)
        {


            List<byte> commandInfor = new List<byte>();

            // Builds the text VER, ADR, CID1, CID2, then the length field and info; null or empty
            // info gets "0000", the same field LengthCheck(0) would give. The checksum covers this
            // whole text but neither frame byte. Example for the run-state query with address
            // "01": "20016043C0040000" followed by its four checksum digits.
            string toFix = VER + ADR + CID1 + CID2;

            if (string.IsNullOrEmpty(infor))
            {
                toFix += "0000";
            }
            else
            {
                toFix += LengthCheck((UInt16)infor.Length) + infor;
            }

            toFix += SumCheck(toFix);

            // The head and end markers are raw bytes; everything between them is ASCII text.
            commandInfor.Add(HEAD_BYTE); //数据帧标记
            commandInfor.AddRange(Encoding.ASCII.GetBytes(toFix));
            commandInfor.Add(END_BYTE); //数据帧标记

            return commandInfor.ToArray();

        }
        #endregion

        #region 检验接收命令的正确性
        /// <summary>
        /// Checks run in a fixed order and the first failure returns with IsFix false and a
        /// message. The reply is read as VER, ADR, CID1, a return code, the length field, info and
        /// checksum, all as ASCII text between the frame bytes.
        /// </summary>
        private ProtocalCheckResult CheckResponse(byte[] buffer)
        {
            ProtocalCheckResult checkResult = new ProtocalCheckResult();
            if (buffer[0] != HEAD_BYTE || buffer[buffer.Length - 1] != END_BYTE) //数据帧标记
            {
                checkResult.WarningMessage = "头部校验或尾部校验错误";
                return checkResult;
            }
            byte[] subBuffer = buffer.Skip(1).Take(buffer.Length - 2).ToArray();
            //得到信息
            string content = Encoding.ASCII.GetString(subBuffer);
            if (content.Substring(0, 2) != VER)
            {
                checkResult.WarningMessage = "指令版本不匹配";
                return checkResult;
            }
            if (content.Substring(2, 2) != ADR)
            {
                checkResult.WarningMessage = "设备地址不匹配";
                return checkResult;
            }
            // Characters 6 and 7 hold the return code, which sits where a request carries CID2;
            // anything but "00" is treated as an error.
            if (content.Substring(6, 2) != "00")
            {
                checkResult.WarningMessage = "RTN显示执行错误";
                return checkResult;
            }
            // The checksum is recomputed over everything but the last four characters and compared
            // as uppercase text with those four.
            if (SumCheck(content.Substring(0, content.Length - 4)) != content.Substring(content.Length - 4, 4))
            {
                checkResult.WarningMessage = "CHKSUM不正确";
                return checkResult;
            }
            // Drops the eight leading header characters and the four checksum characters, so
            // ContentInfor is the length field plus info; a minimal reply with length "0000" and
            // no info yields "0000".
            int length = subBuffer.Length - 12;

            checkResult.IsFix = true;
            checkResult.ContentInfor = subBuffer.Skip(8).Take(length).ToArray();
            return checkResult;
        }
        #endregion
    }

    #region ProtocalCheckResult
    /// <summary>
    /// 协议检验结果
    /// </summary>
    class ProtocalCheckResult
    {
        /// <summary>
        /// 检验是否通过
        /// </summary>
        public bool IsFix { get; set; }

        /// <summary>
        /// 警告信息
        /// </summary>
        public string WarningMessage { get; set; }

        /// <summary>
        /// 数据信息
        /// </summary>
        public byte[] ContentInfor { get; set; }
    }
    #endregion

    #region AIRConditionRunState
    /// <summary>
    /// 空调运行状态
    /// </summary>
    public sealed class AIRConditionRunState : ICloneable
    {
        /// <summary>
        /// 设备状态
        /// </summary>
        [System.ComponentModel.Description("设备状态")]
        public bool IsDevOn { get; set; }

        /// <summary>
        /// 制冷状态
        /// </summary>
        [System.ComponentModel.Description("制冷状态")]
        public bool IsCoolingOn { get; set; }

        /// <summary>
        /// 制热状态
        /// </summary>
        [System.ComponentModel.Description("制热状态")]
        public bool IsHotOn { get; set; }

        /// <summary>
        /// 内风机状态
        /// </summary>
        [System.ComponentModel.Description("内风机状态")]
        public bool IsInsidePumpOn { get; set; }

        /// <summary>
        /// 外风机状态
        /// </summary>
        [System.ComponentModel.Description("外风机状态")]
        public bool IsOutsitePumpOn { get; set; }

        /// <summary>
        /// 内机温度
        /// </summary>
        [System.ComponentModel.Description("内机温度")]
        public int InSideTemper { get; set; }

        /// <summary>
        /// 送风温度
        /// </summary>
        [System.ComponentModel.Description("送风温度")]
        public int AirTemper { get; set; }

        /// <summary>
        /// 供电电压
        /// </summary>
        [System.ComponentModel.Description("供电电压")]
        public int Power_V { get; set; }

        /// <summary>
        /// 供电电流
        /// </summary>
        [System.ComponentModel.Description("供电电流")]
        public int Power_A { get; set; }

        /// <summary>
        /// 制冷
        /// </summary>
        [System.ComponentModel.Description("制冷警告")]
        public bool Warning_Cooling { get; set; }

        /// <summary>
        /// 高温
        /// </summary>
        [System.ComponentModel.Description("高温警告")]
        public bool Warning_HighTemper { get; set; }

        /// <summary>
        /// 低温
        /// </summary>
        [System.ComponentModel.Description("低温警告")]
        public bool Warning_LowTemper { get; set; }

        /// <summary>
        /// 热
        /// </summary>
        [System.ComponentModel.Description("加热器故障警告")]
        public bool Warning_Heat { get; set; }

        /// <summary>
        /// 电
        /// </summary>
        [System.ComponentModel.Description("温度传感器故障警告")]
        public bool Warning_TemperEletric { get; set; }

        /// <summary>
        /// 供电高压
        /// </summary>
        [System.ComponentModel.Description("供电高压警告")]
        public bool Warning_High_V { get; set; }

        /// <summary>
        /// 供电低压
        /// </summary>
        [System.ComponentModel.Description("供电低压警告")]
        public bool Warning_Low_V { get; set; }


        /// <summary>
        /// 克隆一个空调运行状态
        /// </summary>
        /// <returns>空调运行状态</returns>
        public object Clone()
        {
            // A shallow copy is a full copy here because every property is a bool or int.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// 将对象转换为字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {

            // Builds one line per public instance property, labelled with its Description text or
            // "未知属性".
            StringBuilder sb = new StringBuilder();
            string toFix = "  【{0}】: {1}  \n";
            string chName = string.Empty;
            string chValue = string.Empty;
            foreach (var Item in typeof(AIRConditionRunState).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                //获取属性名称
                var chNameObjs = Item.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
                if (chNameObjs.Length > 0)
                {
                    chName = ((System.ComponentModel.DescriptionAttribute)chNameObjs[0]).Description;
                }
                else
                {
                    chName = "未知属性";
                }
                //得到属性值
                object tempValue = Item.GetValue(this, null);
                // Bools read 有/无 when the label contains 警告, else 开启/关闭; ints get ℃ for labels
                // containing 温度, V for 电压 and A otherwise.
                if (tempValue is bool)
                {
                    if (chName.IndexOf("警告") >= 0)
                        chValue = ((bool)tempValue ? "有" : "无");
                    else
                    {

                        chValue = ((bool)tempValue ? "开启" : "关闭");
                    }
                }
                else if (tempValue is int)
                {
                    chValue = ((int)tempValue) + (chName.IndexOf("温度") >= 0 ? " ℃" : (chName.IndexOf("电压") >= 0 ? " V" : " A"));
                }
                sb.Append(string.Format(toFix, chName, chValue));
            }
            // Removes the final "\n" of the last line.
            return sb.Remove(sb.Length - 1, 1).ToString();

        }
    }
    #endregion
}
