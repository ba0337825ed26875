/*
 * Builds Modbus RTU request frames and parses replies. Each frame is the device address, a
 * function code and a payload, followed by a CRC16 written low byte first; CheckResponse expects
 * that same order. Read replies with function 0x03 are decoded into floats in groups of four
 * bytes. Each group is tried in four byte orders, and the most plausible value is kept. Every
 * frame builder reuses the instance's list_command, and GetCommandForData also overwrites
 * Register_From and Register_Length, so calls on one instance should not overlap. Operations this
 * plain Modbus protocol does not offer return null, an empty string or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBUtility;
using Common;

namespace Business.Protocals
{
    /// <summary>
    /// Modbus协议
    /// </summary>
    public class ModbusProtocol : IDevProtocol
    {
        /// <summary>
        /// 协议代码
        /// </summary>
        public string ProtocolCode
        {
            // Returns the protected field, which is "MODBUS-RTU" unless a derived class assigns
            // another code.
            get { return this.protocolCode; }
        }

        /// <summary>
        /// 在线协议需要远程控制
        /// </summary>
        protected bool _NeedRemoteCtrl = false;

        /// <summary>
        /// 需要远程控制
        /// </summary>
        public bool NeedRemoteCtrl
        {
            get
            {
                // Always false here; the protected field lets a derived protocol turn it on.
                return this._NeedRemoteCtrl;
            }
        }

        /// <summary>
        /// 协议代码
        /// </summary>
        protected string protocolCode = "MODBUS-RTU";

        /// <summary>
        /// 初始化寄存器起始地址
        /// </summary>
        protected byte[] Register_From = new byte[] { 0x00, 0x01 };

        /// <summary>
        /// 初始化寄存器数量
        /// </summary>
        byte[] Register_Length = new byte[] { 0x00, 0x02 };

        /// <summary>
        /// 命令
        /// </summary>
        List<byte> list_command = new List<byte>();

        /// <summary>
        /// 校验返回值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool CheckResponse(byte[] data)
        {
            // Five bytes is the minimum: address, function, at least one data byte, and two CRC
            // bytes.
            if (data.Length < 5)
            {
                return false;
            }
            byte High;
            byte Low;
            // The CRC covers every byte except the trailing two.
            CRC16.CalculateCRC(data, data.Length - 2, out High, out Low);

            // The reply holds the CRC low byte first, the same order the builders below use when
            // they append Low then High.
            if (High == data[data.Length - 1] && Low == data[data.Length - 2])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检测设备地址是否匹配
        /// </summary>
        /// <param name="data"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool CheckDeviceAddress(byte[] data, byte[] address)
        {
            // Only a one-byte address can match; any other length gives false.
            if (address.Length != 1)
            {
                return false;
            }
            if (data.Length < 1)
            {
                return false;
            }

            // The slave address is the first byte of the frame.
            return data[0] == address[0];
        }

        /// <summary>
        /// OCR数据返回值
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public DBUtility.DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            // Accepts only function 0x03 replies whose byte count (third byte) is at least 4 and
            // fits in the frame. The CRC is not checked here. For example, 01 03 08 followed by
            // eight data bytes yields two values.
            if (returnbytes.Length >= 3 && returnbytes[1] == 0x03 && returnbytes[2] >= 0x04
                && returnbytes.Length >= 3 + returnbytes[2])
            {
                List<DisplayDataResult> list = new List<DisplayDataResult>();

                byte[] bytes = new byte[returnbytes[2]];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = returnbytes[3 + i];
                }

                byte[] floatArray = new byte[4];
                // A byte count that is not a multiple of 4 (for example 6) returns an empty array
                // rather than null.
                if (bytes.Length % 4 == 0)
                {
                    for (int n = 0; n < bytes.Length / 4; n++)
                    {
                        DisplayDataResult tem = new DisplayDataResult();

                        for (int j = 0; j < 4; j++)
                        {
                            floatArray[j] = bytes[n * 4 + j];
                        }
                        tem.Data = ParserByteToFloat(floatArray);
                        tem.DataFlag = EN_DataFlag.Normal;

                        // The timestamp is the local parse time, not a time from the device.
                        tem.DataTime = DateTime.Now;
                        list.Add(tem);
                    }
                }
               
                return list.ToArray();
            }

            // Null for anything else, including replies whose function byte is not 0x03.
            return null;
        }

        /// <summary>
        /// 将byte[]转换为float，后有规则原则
        /// </summary>
        /// <param name="dataArray"></param>
        /// <returns></returns>
        float ParserByteToFloat(byte[] dataArray)
        {
            // Collects up to four candidate readings of the same bytes, then picks one.
            List<float> listF = new List<float>();
            //参数不符合规定则不解析
            if (dataArray.Length == 0)
            {
                // An empty input yields NaN.
                return float.NaN;
            }
            //当参数不足4位时，补0到4位。当字节数大于4位时，取前4位进行解析
            if (dataArray.Length < 4)
            {
                // Shorter input is padded with zero bytes on the right; for example, 3F 80 becomes
                // 3F 80 00 00.
                byte[] t = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    if (i < dataArray.Length)
                    {
                        t[i] = dataArray[i];
                    }
                    else
                    {
                        t[i] = 0;
                    }
                }
                dataArray = t;
            }

            //按字节倒序解析
            try
            {
                // BitConverter reads in host byte order. On a little-endian host, the reversed
                // copy reads the bytes as big-endian (ABCD), and the next attempt reads them as-is
                // (DCBA).
                listF.Add(BitConverter.ToSingle(dataArray.Reverse().ToArray(), 0));
            }
            catch
            {
            }

            //按字节顺序解析
            try
            {
                listF.Add(BitConverter.ToSingle(dataArray.ToArray(), 0));
            }
            catch
            {

            }

            //高低字交换后倒序解析

            byte[] t1 = new byte[4];
            // Swaps the two 16-bit words, so A B C D becomes C D A B, for devices that send the
            // low word first.
            t1[0] = dataArray[2];
            t1[1] = dataArray[3];
            t1[2] = dataArray[0];
            t1[3] = dataArray[1];
            try
            {
                listF.Add(BitConverter.ToSingle(t1.Reverse().ToArray(), 0));
            }
            catch
            {

            }


            //高低字交换后顺序解析
            try
            {
                listF.Add(BitConverter.ToSingle(t1.ToArray(), 0));
            }
            catch
            {

            }

            // Keeps candidates strictly between 1e-7 and 100000, smallest first. NaN fails both
            // comparisons and drops out.
            List<float> lf = listF.Where(x => x > 0.0000001 && x < 100000f).OrderBy(x => x).ToList();
            if (lf.Count > 0)
            {
                // Prefers the smallest value in (0.0001, 1000). A result of 0 is FirstOrDefault's
                // default, meaning none matched; for candidates {5000, 20000} it returns 5000.
                float vv = lf.FirstOrDefault(x => x > 0.0001 && x < 1000f);
                if (vv != 0f)
                {
                    return vv;
                }
                else
                {
                    return lf.FirstOrDefault();
                }
            }
            else
            {
                // If no candidate is plausible, returns the smallest positive one, or 0 if every
                // candidate is zero, negative or NaN.
                return listF.Where(x => x > 0f).OrderBy(x => x).FirstOrDefault();
            }
        }


        /// <summary>
        /// 写命令返回值
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public bool OCRResult(byte[] returnbytes)
        {
            // Only the function byte is checked, for 0x06 (write single register) or 0x10 (write
            // multiple registers); the address and CRC are not checked.
            if (returnbytes.Length >= 2 && (returnbytes[1] == 0x06 || returnbytes[1] == 0x10))
            {
                return true;
            }

            return false;
        }

        #region 组合指令


        /// <summary>
        /// 组合寻址指令
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public byte[] GetCommandForData(EquipItem item)
        {
            //指令码
            byte Order = 0x03;
            //从机地址
            byte Address = CRC16.HexStrToByte(item.Ei_addr);
            //寄存器起始地址
            if (item.Ei_RegisterUp.Length == 2)
            {
                // A two-character hex start gives high byte 0, so "1A" becomes 00 1A. Otherwise
                // the first four characters give both bytes, so "0102" becomes 01 02. This
                // overwrites the instance field.
                this.Register_From[0] = 0x00;
                this.Register_From[1] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(0, 2));
            }
            else
            {
                this.Register_From[0] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(0, 2));
                this.Register_From[1] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(2, 2));
            }
            //寄存器数量
            if (item.Ei_RegisterLength.Length == 2)
            {
                // The register count is parsed the same way as the start address.
                this.Register_Length[0] = 0x00;
                this.Register_Length[1] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(0, 2));
            }
            else
            {
                this.Register_Length[0] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(0, 2));
                this.Register_Length[1] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(2, 2));
            }

            // Builds the 8-byte frame: address, 0x03, start high and low, count high and low, then
            // the CRC.
            this.list_command.Clear();
            this.list_command.Add(Address);
            this.list_command.Add(Order);
            this.list_command.AddRange(this.Register_From);
            this.list_command.AddRange(this.Register_Length);
            byte High;
            byte Low;
            // The CRC is computed over the six bytes already in the list.
            Common.CRC16.CalculateCRC(this.list_command.ToArray(), this.list_command.Count, out High, out Low);
            this.list_command.Add(Low);
            this.list_command.Add(High);

            // ToArray returns a separate array, so later reuse of list_command does not change the
            // returned frame.
            return this.list_command.ToArray();
        }

        /// <summary>
        /// 获取写寄存器命令
        /// </summary>
        /// <param name="address"></param>
        /// <param name="registStart"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            //指令码
            byte Order = 0x06;

            // The frame is the address, 0x06, the register start bytes and the value bytes as
            // given; their lengths are not checked.
            this.list_command.Clear();
            this.list_command.Add(address);
            this.list_command.Add(Order);
            this.list_command.AddRange(registStart);
            this.list_command.AddRange(value);
            byte High;
            byte Low;
            Common.CRC16.CalculateCRC(this.list_command.ToArray(), this.list_command.Count, out High, out Low);
            this.list_command.Add(Low);
            this.list_command.Add(High);

            return this.list_command.ToArray();
        }

        /// <summary>
        /// 获取命令
        /// </summary>
        /// <param name="address"></param>
        /// <param name="order"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public byte[] GetCommand(byte address, byte order, byte[] content)
        {
            // Generic frame: the content is placed unchanged between the function code and the
            // CRC.
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(order);
            list_command.AddRange(content);
            byte High;
            byte Low;
            Common.CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out High, out Low);
            list_command.Add(Low);
            list_command.Add(High);
            return list_command.ToArray();
        }

        /// <summary>
        /// 获取命令返回内容
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public byte[] GetCommandContent(byte[] buffer)
        {
            if (CheckResponse(buffer))
            {
                // Drops the address and function bytes at the front and the CRC at the end. For
                // example, 01 03 02 00 64 lo hi becomes 02 00 64, which keeps the byte count. It
                // returns null when the CRC fails or the frame is under 5 bytes.
                return buffer.Skip(2).Reverse().Skip(2).Reverse().ToArray();
            }
            return null;
        }

        /// <summary>
        /// 构造读寄存器的命令
        /// </summary>
        /// <param name="address">设备地址</param>
        /// <param name="registerStart">读寄存器的起始地址</param>
        /// <param name="registerLength">读寄存器的长度</param>
        /// <returns>返回的命令</returns>
        public byte[] GetCommandForReadRegister(byte address, byte[] registerStart, byte[] registerLength)
        {
            //默认为读寄存器
            byte order = 0x03;

            // Defaults to function 0x03 and delegates to the overload below.
            return GetCommandForReadRegister(address, order, registerStart, registerLength);
        }

        /// <summary>
        /// 构造读寄存器的命令
        /// </summary>
        /// <param name="address"></param>
        /// <param name="order"></param>
        /// <param name="registerStart"></param>
        /// <param name="registerLength"></param>
        /// <returns></returns>
        public byte[] GetCommandForReadRegister(byte address, byte order, byte[] registerStart, byte[] registerLength)
        {
            // Same layout as GetCommandForData, but the caller supplies the function code and the
            // raw start and length bytes.
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(order);
            list_command.AddRange(registerStart);
            list_command.AddRange(registerLength);
            byte High;
            byte Low;
            Common.CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out High, out Low);
            list_command.Add(Low);
            list_command.Add(High);
            return list_command.ToArray();
        }
        #endregion
            #region 普通Modbus仪表不支持的操作

        /// <summary>
        /// The members from here on give fixed answers: an empty log, null commands, and a recovery
        /// parse that always fails.
        /// </summary>
        public string OCRDeviceRunLog(byte[] returnbytes)
        {
            return string.Empty;
        }

        public byte[] GetCommandForRecoveryData(EquipItem item)
        {
            return null;
        }

        public byte[] GetCommandForSetChannel(EquipItem item, MeasureChannelEn channel)
        {
            return null;
        }

        public byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype)
        {
            return null;
        }

        public byte[] GetCommandForSetAddRangeMeasure(EquipItem item)
        {
            return null;
        }

        public bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate)
        {
            // Every out value is set to a neutral value before returning false, so callers must
            // check the result before using them.
            dt = DateTime.MinValue;
            c0 = 0;
            c1 = 0;
            c2 = 0;
            v0 = 0;
            v1 = 0;
            rate = 0;
            return false;
        }

        public byte[] GetCommandForDeviceRunLog(EquipItem item)
        {
            return null;
        }

        public byte[] GetCommandForSyncDatetime(EquipItem item)
        {
            return null;
        }
        #endregion
    }
}
