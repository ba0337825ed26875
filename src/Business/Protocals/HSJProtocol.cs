/*
 * Builds request frames for an analyzer and checks and parses its ASCII replies. A request is "#"
 * + address + a command digit + CR; a reply starts with '>', ends with CR, carries the address in
 * characters 1–2 and a frame type at index 3. Type '0' frames hold a ten-digit yyMMddHHmm time at
 * index 6 and four-character values from index 16; types '1' and '2' hold a code at index 4.
 * CheckProtocol validates a reply, and CheckResponse, CheckDeviceAddress and OCRData rely on that
 * layout. Members for recovery data, registers, channels, run logs and clock sync return null,
 * false, NaN or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DBUtility;
using Common;

namespace Business.Protocals
{
    /// <summary>
    /// HSJ-II 仪器协议
    /// </summary>
    public class HSJProtocol : IDevProtocol
    {
        #region 实现接口
        public string Unit
        {
            get
            {
                return unit;
            }
            set
            {
                unit = value;
            }
        }

        /// <summary>
        /// 协议名称
        /// </summary>
        public string ProtocolCode
        {
            get { return protocolCode; }
        }

        /// <summary>
        /// 检测数据个数
        /// </summary>
       public int ItemCount
        {
            get { return itemCount; }
            set { itemCount = value; }
        }

        #endregion

        /// <summary>
        /// The parameterless constructor checks one value per data frame.
        /// </summary>
        public HSJProtocol()
            : this(1)
        {

        }
        /// <summary>
        /// The fields are protected, so a derived protocol can change the name, delimiters, item
        /// count or unit.
        /// </summary>
        protected string protocolCode = "HSJ-II";
        protected string head = "#";
        /// <summary>
        /// Replies are checked against different start and end bytes in CheckProtocol.
        /// </summary>
        protected string foot = "\r";
        protected int itemCount = 1;
        protected string unit = "";

        /// <summary>
        /// 带检测值个数
        /// </summary>
        /// <param name="itemCount"></param>
        public HSJProtocol(int itemCount)
        {
            this.itemCount = itemCount;
        }

        /// <summary>
        ///  CODcr，NH3-N，TN，TP。这四项测定过程中，在测定完成后，
        ///  无累积误差， 所以在采样测定时，不需要在发送启动测定命令。
        /// 而CODmn，总氮碱性。这两项测定过程中，在测定完成后，
        /// 会有0.001的累积误差， 所以在采样测定时，需要在发送启动测定命令。
        /// </summary>
        /// <returns></returns>
        public bool IsNeedToSendMeasureCmd()
        {
            // Always false, so callers never send an extra start-measurement command for this
            // device.
            return false;
        }
        
        /// <summary>
        /// 测试日期
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private bool CheckDate(string d)
        {
            // Expects exactly ten characters: two-digit year (any number), month 1–12, day 1–31,
            // hour 0–23 and minute 0–59. For example, a month field of 13 or a minute field of 60
            // fails.
            if (d.Length != 10)
            {
                return false;
            }
            int tmp;
            if (int.TryParse(d.Substring(0, 2), out tmp))
            {

            }
            else
            {
                return false;
            }

            if (int.TryParse(d.Substring(2, 2), out tmp))
            {
                if (tmp >= 1 && tmp <= 12)
                {

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (int.TryParse(d.Substring(4, 2), out tmp))
            {
                if (tmp >= 1 && tmp <= 31)
                {

                }
                else
                {
                    return false;
                }

            }
            else
            {
                return false;
            }

            if (int.TryParse(d.Substring(6, 2), out tmp))
            {
                if (tmp >= 0 && tmp <= 23)
                {

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            if (int.TryParse(d.Substring(8, 2), out tmp))
            {
                if (tmp >= 0 && tmp <= 59)
                {

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 监测数值
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private bool CheckData(string d)
        {
            // Accepts a value with a leading or trailing dot. For example, ".123" becomes "0.123"
            // and "123." becomes "123" before parsing. Replace acts on every '.' in the string,
            // not just the first. The caller always passes four characters, so the Substring calls
            // stay in range.
            if (d.Substring(0, 1).ToString() == ".")
            {
                //出现.开始的，补0
                d = d.Replace(".", "0.");
            }
            if (d.Substring(d.Length - 1, 1) == ".")
            {
                //出现.结尾的，去掉
                d = d.Remove(d.Length - 1);
            }
            double tmp;
            if (double.TryParse(d, out tmp))
            {

            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 核对协议
        /// </summary>
        /// <param name="recvData"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public string CheckProtocol(string recvData, int count)
        {

            //默认检查一个监测数据
            if (count > 0)
            {
                // A positive count overwrites the itemCount field and it keeps that value, so a
                // later OCR call or check sees the last count used; CheckResponse always passes 1.
                itemCount = count;
            }

            //字符长度不可以为0
            if (recvData.Length == 0)
            {
                return "协议内容为空";
            }


            // Six characters cover the header, the two address characters, the type, the code and
            // the trailer; this also keeps the index 3 and index 4 reads in range.
            if (recvData.Length < 6)
            {
                return "协议长度不正确";
            }

            // Replies must start with '>' even though requests start with "#".
            if (recvData[0] != 0x3e)
            {
                return "协议头不正确";
            }

            if (recvData[recvData.Length - 1] != 0x0d)
            {
                return "协议尾不正确";
            }



            #region 检查标识位
            // The type at index 3 selects the layout: '0' is a data frame, '1' an error frame and
            // '2' a cleaning frame.
            if (recvData[3] == 0x30)
            {
                //长度需包含测试时间、全部监测数据及协议尾
                if (recvData.Length < 17 + itemCount * 4)
                {
                    // 6 header characters + 10 time characters + 4 per value + 1 trailer. For
                    // example, one value needs at least 21 characters and three values need 29.
                    return "协议长度不正确";
                }
                //测试时间(6,10)
                //检查格式为10位数字
                if (!CheckDate(recvData.Substring(6, 10)))
                {
                    return "时间格式不正确";
                }
                for (int i = 0; i < itemCount; i++)
                {
                    //监测数据(16,4)
                    if (!CheckData(recvData.Substring(16 + i * 4, 4)))
                    {
                        return "数据格式不正确";
                    }
                }
            }
            else if (recvData[3] == 0x31)
            {
                //异常识别码位
                byte[] check = new byte[] { 0x70, 0x71, 0x72, 0x73 };
                // The error code at index 4 must be one of the four listed codes.
                if (!check.Contains((byte)recvData[4]))
                {
                    return "数据段格式不正确";
                }

            }
            else if (recvData[3] == 0x32)
            {
                //清洗识别码位
                byte[] check = new byte[] { 0x70, 0x71, 0x72, 0x73 };
                // Same four codes as the error frame, checked for the cleaning code.
                if (!check.Contains((byte)recvData[4]))
                {
                    return "数据段格式不正确";
                }
            }
            else
            {
                //出现非已定义的数据格式
                return "协议指令不正确";
            }
            
            #endregion

            // An empty string means the reply is valid; any other return value is a reason to
            // show.
            return "";
        }

        /// <summary>
        /// 检查
        /// 接收到的分析器返回信息是否正确
        /// </summary>
        /// <param name="data">接收到的分析器返回信息</param>
        /// <returns></returns>
        public bool CheckResponse(byte[] data)
        {
            // Decodes as ASCII and validates with a single value, which also resets itemCount to
            // 1.
            string s = Encoding.ASCII.GetString(data);

            string msg = CheckProtocol(s, 1);

            return string.IsNullOrEmpty(msg);
        }
          
        /// <summary>
        ///获取检测下数据报文
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public byte[] GetCommandForData(EquipItem item)
        {
            // Uses Encoding.Default to build the bytes, while replies are decoded with ASCII.
            string str = SendCommand_GetData(item.Ei_addr);
            return Encoding.Default.GetBytes(str);
        }

        public string SendCommand_GetData(string addr)
        {
            // For example, address "01" gives "#010" followed by CR; the "0" digit requests data.
            return head + addr + "0" + foot;
        }

        public bool NeedRemoteCtrl 
        {
            // Always true, so the device is treated as remotely controllable.
            get { return true;}

        }
        /// <summary>
        /// 检查下发设备地址和返回结果中的设备地址是否一致
        /// </summary>
        /// <param name="data"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool CheckDeviceAddress(byte[] data, byte[] address)
        {
            // Reads reply characters 1–2 as a decimal number and compares it with address[0] as a
            // number. For example, a reply starting ">05" matches address byte 5. Only the parsing
            // is inside the try, so data shorter than three bytes throws to the caller.
            string b = Encoding.ASCII.GetString(data, 1, 2);
            string a = address[0].ToString();
            try
            {
                return int.Parse(b) == int.Parse(a) ;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 类型转换测试时间
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private DateTime GetDatetime(string str)
        {
            try
            {
                // The two-digit year is offset by 2000 and seconds are fixed at 0. Any parse
                // error, or a day that does not exist in the month, reaches the caller because the
                // catch rethrows.
                int yy = int.Parse(str.Substring(0, 2)) + 2000;
                int mm = int.Parse(str.Substring(2, 2));
                int dd = int.Parse(str.Substring(4, 2));
                int hh = int.Parse(str.Substring(6, 2));
                int mi = int.Parse(str.Substring(8, 2));

                return new DateTime(yy, mm, dd, hh, mi, 0);
            }
            catch
            {
                
                throw;
            }
        }
        /// <summary>
        /// 解析检测数据
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            try
            {
                string s = Encoding.ASCII.GetString(returnbytes);

                // Only the first value at index 16 is parsed, so a single-item array is returned
                // even when itemCount is higher. A leading dot gains a "0" in front and a trailing
                // dot gains a "0" after it, so ".5" becomes "0.5" and "12." becomes "12.0".
                string nowValue = s.Substring(16, 4);
                if (nowValue.StartsWith("."))
                {
                    nowValue = "0" + nowValue;
                }
                else if (nowValue.EndsWith("."))
                {
                    nowValue = nowValue + "0";
                }

                string resultFlag = s.Substring(20, 1);
                string resultTime = s.Substring(6, 10);

                DisplayDataResult item = new DisplayDataResult();
                // Every value parsed here is marked NORMAL.
                item.DataFlag = EN_DataFlag.NORMAL;
                item.Data = float.Parse(nowValue);
                item.DataTime = GetDatetime(resultTime);

                return new DisplayDataResult[] { item };

            }
            catch
            {
                // Parse errors and too-short replies reach the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// 解析检测结果
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public bool OCRResult(byte[] returnbytes)
        {
            // Always false; result frames are not parsed.
            return false;
        }

        /// <summary>
        /// 组合恢复数据
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public byte[] GetCommandForRecoveryData(EquipItem item)
        {
            // Returns null, as do the set-register, set-channel, add-range, run-log, clock-sync
            // and read-register builders below.
            return null;
        }
        /// <summary>
        /// 组合寄存器设置指令
        /// </summary>
        /// <param name="address"></param>
        /// <param name="registStart"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            return null;
        }
        /// <summary>
        /// 组合设置当前监测通道
        /// </summary>
        /// <returns></returns>
        public byte[] GetCommandForSetChannel(EquipItem item, MeasureChannelEn channel)
        {
            // Callers must handle a null frame.
            return null;  
        }
        /// <summary>
        /// 组合设置当前工作模式
        /// </summary>
        /// <param name="item"></param>
        /// <param name="worktype"></param>
        /// <returns></returns>
        public byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype)
        {
            //设置工作模式（消解，进样，进样后查看水样结果清洗，测量，盲样等）
            return Encoding.ASCII.GetBytes(this.head +item.Ei_addr+ "1" + this.foot);
        }
        /// <summary>
        /// 组合设置加标范围时的寄存器数据
        /// </summary>
        /// <returns></returns>
        public byte[] GetCommandForSetAddRangeMeasure(EquipItem item)
        {
            // Returns null, so callers get no frame for the add-range setting.
            return null;
        }
        /// <summary>
        /// 解析恢复数据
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
        public bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate)
        {
            dt = DateTime.Now;
            c0 = float.NaN;
            c1 = float.NaN;
            c2 = float.NaN;
            v0 = float.NaN;
            v1 = float.NaN;
            rate = float.NaN;
            // Fills every out value with NaN and the time with DateTime.Now, and returns false so
            // callers can tell that no data was read.
            return false;
        }
        /// <summary>
        /// 解析设备运行日志
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public string  OCRDeviceRunLog(byte[] returnbytes)
        {
            // Always empty; no run log is read from this device.
            return string.Empty;
        }

        /// <summary>
        /// 组合设备运行日志
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public byte[] GetCommandForDeviceRunLog(EquipItem item)
        {
            return null;
        }

        /// <summary>
        /// 同步时间
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public byte[] GetCommandForSyncDatetime(EquipItem item)
        {
            return null;
        }

        /// <summary>
        /// 组合读取设备寄存器
        /// </summary>
        /// <param name="address"></param>
        /// <param name="registerStart"></param>
        /// <param name="registerLength"></param>
        /// <returns></returns>
        public byte[] GetCommandForReadRegister(byte address, byte[] registerStart, byte[] registerLength)
        {
            return null;
        }

      
    }
}
