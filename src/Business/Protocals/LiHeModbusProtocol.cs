/*
 * Builds and parses Modbus RTU frames for a device that keeps timestamped records, a clock and a
 * work-mode register. Reads use function 0x03 and writes use 0x10. Every frame is assembled in one
 * shared byte list that each builder clears first, with the CRC appended low byte then high byte.
 * OCRData decodes a block of 22-byte timestamped records into flagged values, OCRRecoveryData
 * decodes a single multi-field record, and OCRDeviceRunLog turns a reply's data bytes into text.
 * GetCommandForSetWork maps each requested mode to a value written into one control register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DBUtility;
using Common;

namespace Business.Protocals
{
    class LiHeModbusProtocol : IDevProtocol
    {
        /// <summary>
        /// Set to true by the constructor, so NeedRemoteCtrl reports true.
        /// </summary>
        protected bool _NeedRemoteCtrl;
        protected string protocolCode = "MODBUS-RTU(LiHe)";
        /// <summary>
        /// Hold the read start register and count, two bytes each, high byte first.
        /// GetCommandForData overwrites both on every call.
        /// </summary>
        protected byte[] Register_From = new byte[] { 0, 1 };
        private byte[] Register_Length = new byte[] { 0, 2 };
        /// <summary>
        /// Scratch buffer shared by every builder. The returned arrays come from ToArray, so a
        /// later call does not change an earlier frame.
        /// </summary>
        private List<byte> list_command = new List<byte>();

        public LiHeModbusProtocol()
        {
            protocolCode = "MODBUS-RTU(LiHe)";
            _NeedRemoteCtrl = true;
        }

        #region IDevProtocol成员

        public string ProtocolCode
        {
            get { return protocolCode; }
        }

        public bool NeedRemoteCtrl
        {
            get { return _NeedRemoteCtrl; }
        }

        public bool CheckResponse(byte[] data)
        {
            // A valid frame has at least an address, a function code, one data byte and a two-byte
            // CRC. The CRC computed over all but the last two bytes must match them, low byte
            // first.
            if (data.Length < 5) return false;

            byte crcHi, crcLo;
            CRC16.CalculateCRC(data, data.Length - 2, out crcHi, out crcLo);
            if (crcHi == data[data.Length - 1] && crcLo == data[data.Length - 2])
                return true;

            return false;
        }

        public bool CheckDeviceAddress(byte[] data, byte[] address)
        {
            // Only single-byte addresses are accepted, and the address is compared with the
            // frame's first byte.
            if (address.Length != 1) return false;
            if (data.Length < 1) return false;
            return data[0] == address[0];
        }


        public bool OCRResult(byte[] returnbytes)
        {
            // Write replies echo function 0x06 or 0x10. Anything else, including a Modbus
            // exception code, counts as failure.
            if (returnbytes[1] == 0x06 || returnbytes[1] == 0x10) return true;
            return false;
        }

        public byte[] GetCommandForData(EquipItem item)
        {
            byte command = 0x03;
            byte address = CRC16.HexStrToByte(item.Ei_addr);
            // "1A" gives register 00 1A, and a four-character string such as "0102" gives 01 02.
            // The length string follows the same rule.
            if (item.Ei_RegisterUp.Length == 2)
            {
                Register_From[0] = 0x00;
                Register_From[1] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(0, 2));
            }
            else
            {
                Register_From[0] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(0, 2));
                Register_From[1] = CRC16.HexStrToByte(item.Ei_RegisterUp.Substring(2, 2));
            }

            if (item.Ei_RegisterLength.Length == 2)
            {
                Register_Length[0] = 0x00;
                Register_Length[1] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(0, 2));
            }
            else
            {
                Register_Length[0] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(0, 2));
                Register_Length[1] = CRC16.HexStrToByte(item.Ei_RegisterLength.Substring(2, 2));
            }

            // The request is eight bytes: address, 0x03, start high/low, count high/low, CRC low,
            // CRC high.
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(command);
            list_command.AddRange(Register_From);
            list_command.AddRange(Register_Length);
            byte CRCHi, CRCLo;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out CRCHi, out CRCLo);

            list_command.Add(CRCLo);
            list_command.Add(CRCHi);


            return list_command.ToArray();

        }

        public byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            // Builds a function 0x10 frame laid out as address, 0x10, registStart, byte count,
            // values, CRC. registStart is appended as given, so callers pass four bytes (start
            // address then register count, high byte first), as GetCommandForSetWork does.
            byte command = 0x10;
            // The byte count is the length of value, which is 2 for one register.
            byte Register_Length = (byte)value.Length;

            list_command.Clear();
            list_command.Add(address);
            list_command.Add(command);
            list_command.AddRange(registStart);
            list_command.Add(Register_Length);
            list_command.AddRange(value);
            byte CRCHi, CRCLo;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out CRCHi, out CRCLo);

            list_command.Add(CRCLo);
            list_command.Add(CRCHi);


            return list_command.ToArray();
        }

        /// <summary>
        /// Packs a value from 0 to 99 into two BCD digits, so 45 becomes 0x45 (4 &lt;&lt; 4 | 5).
        /// </summary>
        public byte ConvertBCD(byte b)
        {
            byte hiB, loB;
            hiB = (byte)(b / 10);
            loB = (byte)(b % 10);
            return (byte)(hiB << 4 | loB);
        }

        /// <summary>
        /// Reverses ConvertBCD, so 0x45 becomes 4 * 10 + 5 = 45. Each nibble is taken to be a digit
        /// from 0 to 9.
        /// </summary>
        public byte ConvertBCDToInt(byte b)
        {
            byte hiB, loB;
            hiB = (byte)((b >> 4) & 0x0f);
            loB = (byte)(b & 0x0f);
            return (byte)(hiB * 10 + loB);
        }

        public DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            // Accepts a frame only if its length is 5 + byte count (address, function, count,
            // data, two CRC bytes) and its data is a whole number of 22-byte records. Otherwise it
            // returns null.
            if (returnbytes.Length == 5 + returnbytes[2] && returnbytes[2] % 22 == 0)
            {
                try
                {
                    List<byte> datetimes = new List<byte>();
                    datetimes.AddRange(returnbytes);

                    // Drops the two CRC bytes and the three header bytes, leaving only record
                    // data.
                    datetimes.RemoveRange(datetimes.Count - 2, 2);
                    datetimes.RemoveRange(0, 3);

                    int recordCount = datetimes.Count / 22;
                    List<byte> one = new List<byte>();
                    int year = 0;
                    int mon = 0;
                    int day = 1;
                    int hor = 0;
                    int min = 0;
                    int sec = 0;
                    List<DisplayDataResult> list = new List<DisplayDataResult>();
                    for (int i = 0; i < recordCount; i++)
                    {
                        // In each record, bytes 0–5 are BCD year, month, day, hour, minute and
                        // second, and bytes 6–9 are the float. The remaining twelve bytes are not
                        // read.
                        one = datetimes.Take(22).ToList<byte>();
                        datetimes.RemoveRange(0, 22);

                        // The year is 2000 plus the two BCD digits.
                        year = 2000 + ConvertBCDToInt(one[0]);
                        mon = ConvertBCDToInt(one[1]);
                        day = ConvertBCDToInt(one[2]);
                        hor = ConvertBCDToInt(one[3]);
                        min = ConvertBCDToInt(one[4]);
                        sec = ConvertBCDToInt(one[5]);

                        // A zero month or day would make an invalid date, so each is raised to 1.
                        if (mon == 0) mon = 1;
                        if (day == 0) day = 1;
                        // The float's bytes are regrouped so that record bytes 8–9 form the high
                        // word and bytes 6–7 the low word, each high byte first. For example, 00
                        // 00 41 20 at offsets 6–9 gives 0x41200000 = 10.0 on a little-endian host.
                        byte[] fs = new byte[4];
                        for (int j = 0; j < 2; j++)
                        {
                            fs[j + 2] = one[6 + j];
                        }
                        for (int j = 0; j < 2; j++)
                        {
                            fs[j] = one[8 + j];
                        }

                        DisplayDataResult ddr = new DisplayDataResult();
                        ddr.Data = BitConverter.ToSingle(fs.Reverse().ToArray(), 0);
                        // The flag depends on the record's position: 0 is 正向瞬时, 1 is 合计瞬时, 2 and 3
                        // are both 正向累积, 4 is 反向瞬时, 5 is 反向累积 and 6 is 合计累积. Records from the
                        // eighth onward keep DataResult's default flag.
                        if (i == 0)
                        {
                            ddr.DataFlag = EN_DataFlag.正向瞬时;
                        }
                        else if (i == 1)
                        {
                            ddr.DataFlag = EN_DataFlag.合计瞬时;
                        }
                        else if (i == 2)
                        {
                            ddr.DataFlag = EN_DataFlag.正向累积;
                        }
                        else if (i == 3)
                        {
                            ddr.DataFlag = EN_DataFlag.正向累积;
                        }
                        else if (i == 4)
                        {
                            ddr.DataFlag = EN_DataFlag.反向瞬时;
                        }
                        else if (i == 5)
                        {
                            ddr.DataFlag = EN_DataFlag.反向累积;
                        }
                        else if (i == 6)
                        {
                            ddr.DataFlag = EN_DataFlag.合计累积;
                        }

                        try
                        {
                            DateTime dt = new DateTime(year, mon, day, hor, min, sec);
                            // Adding ten minutes and then dropping minutes and seconds moves times
                            // near the end of an hour into the next hour: 13:52 becomes 14:00,
                            // while 13:45 becomes 13:00.
                            dt = dt.AddMinutes(10);
                            ddr.DataTime = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                        }
                        catch
                        {
                            // An impossible date, such as month 13, falls back to the current
                            // time, which is not rounded to the hour.
                            ddr.DataTime = DateTime.Now;
                        }
                        list.Add(ddr);
                    }
                    return list.ToArray();
                }
                catch
                {
                    // Any other decoding failure discards the whole block.
                    return null;
                }


            }
            return null;
        }


        public byte[] GetCommandForSetChannel(EquipItem item, MeasureChannelEn channel)
        {
            return null;
        }

        public byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype)
        {
            // Every mode writes one value to register 0x1200 with a count of 1. This gives an
            // eleven-byte frame: address, 0x10, 12 00, 00 01, 02, 00, value, CRC low, CRC high.
            byte address = CRC16.HexStrToByte(item.Ei_addr);
            switch (worktype)
            {
                case State_i12001.启动回来:
                    byte[] registStart2 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value2 = new byte[] { 0, 2 };
                    return GetCommandForSetRegist(address, registStart2, value2);

                case State_i12001.ChangeProtocolBackToVer02:
                    //迁移协议，每日00:00:00迁移上一日实时数据，恢复检测协议V2.0
                    //MODBUS-RTU(LiHe)	工作方式 = 5，迁移协议，每日00:00:00迁移上一日实时数据，
                    byte[] registStart3 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value3 = new byte[] { 0, 5 };
                    return GetCommandForSetRegist(address, registStart3, value3);

                case State_i12001.ChangeProtocolToVer03:
                    //迁移协议， 每日00:00:00迁移上一日实时数据，收到设置命令即上传上一小时数据
                    //MODBUS-RTU(LiHe)	工作方式 = 6，设置后马上上传上一个小时数据，每天00:00:10迁移上一日实时数据。
                    byte[] registStart4 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value4 = new byte[] { 0, 6 };
                    return GetCommandForSetRegist(address, registStart4, value4);

                case State_i12001.即时采样:
                    //MODBUS-RTU(LiHe)	工作方式 = 4，启动即时监测数据搜索包
                    //MODBUS-RTU(LiHe)	工作方式 = 3，暂停位置监测实时数据上传包
                    byte[] registStart = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value = new byte[] { 0, 4 };
                    return GetCommandForSetRegist(address, registStart, value);

                case State_i12001.取消即时:
                    byte[] registStart1 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value1 = new byte[] { 0, 3 };
                    return GetCommandForSetRegist(address, registStart1, value1);

                case State_i12001.累积量最新实时数据上送:
                    byte[] registStart5 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value5 = new byte[] { 0, 7 };
                    return GetCommandForSetRegist(address, registStart5, value5);

                case State_i12001.过程量最新实时数据上送:
                    byte[] registStart6 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value6 = new byte[] { 0, 8 };
                    return GetCommandForSetRegist(address, registStart6, value6);

                // Both the named case and any unlisted mode write the value 1.
                case State_i12001.改为每10min上送数据最新实时数据上送:
                default:
                    byte[] registStart7 = new byte[] { 0x12, 0x00, 0x00, 0x01 };
                    byte[] value7 = new byte[] { 0, 1 };
                    return GetCommandForSetRegist(address, registStart7, value7);

            }
        }

        public byte[] GetCommandForSetAddRangeMeasure(EquipItem item)
        {
            return null;
        }

        public byte[] GetCommandForRecoveryData(EquipItem item)
        {
            return null;
        }
        public byte[] GetCommandForDeviceRunLog(EquipItem item)
        {
            return null;
        }

        public bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate)
        {
            // The outputs start at MinValue and zeros, which is what the caller sees when the
            // length check fails and false is returned.
            dt = DateTime.MinValue;
            c0 = 0;
            c1 = 0;
            c2 = 0;
            v1 = 0;
            v0 = 0;
            rate = 0;
            // Requires a length of 5 + byte count. The fields below then occupy 32 bytes starting
            // at offset 3.
            if (returnbytes.Length == 5 + returnbytes[2])
            {
                byte[] t1 = new byte[2];
                int year = 0;
                int mon = 0;
                int day = 1;
                int hor = 0;
                int min = 0;
                int index = 3;
                // Each 16-bit field is sent high byte first. The first byte goes into t1[1] so the
                // little-endian ToInt16 reads it as the high byte; for example, 00 0C gives 12.
                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                year = BitConverter.ToInt16(t1, 0);
                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                mon = BitConverter.ToInt16(t1, 0);
                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                day = BitConverter.ToInt16(t1, 0);
                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                hor = BitConverter.ToInt16(t1, 0);
                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                min = BitConverter.ToInt16(t1, 0);

                // Seconds are not sent and are set to 0. An invalid date here throws to the
                // caller.
                dt = new DateTime(year, mon, day, hor, min, 0);
                byte[] ft = new byte[4];

                // Unlike in OCRData, these floats are plain big-endian: reversing 41 20 00 00
                // gives 00 00 20 41, which reads as 10.0.
                for (int i = 0; i < 4; i++)
                {
                    ft[i] = returnbytes[index++];
                }
                c0 = BitConverter.ToSingle(ft.Reverse().ToArray(), 0);
                for (int i = 0; i < 4; i++)
                {
                    ft[i] = returnbytes[index++];
                }
                c1 = BitConverter.ToSingle(ft.Reverse().ToArray(), 0);
                for (int i = 0; i < 4; i++)
                {
                    ft[i] = returnbytes[index++];
                }
                c2 = BitConverter.ToSingle(ft.Reverse().ToArray(), 0);
                for (int i = 0; i < 4; i++)
                {
                    ft[i] = returnbytes[index++];
                }
                v0 = BitConverter.ToSingle(ft.Reverse().ToArray(), 0);

                t1[1] = returnbytes[index++];
                t1[0] = returnbytes[index++];
                int rawV1 = BitConverter.ToInt16(t1, 0);
                // The raw 16-bit value is scaled by 0.05, so 240 gives 12.0.
                v1 = 0.05f * rawV1;

                for (int i = 0; i < 4; i++)
                {
                    ft[i] = returnbytes[index++];
                }
                rate = BitConverter.ToSingle(ft.Reverse().ToArray(), 0);
                return true;
            }
            return false;
        }

        public string OCRDeviceRunLog(byte[] returnbytes)
        {
            // Requires more than four data bytes and a length of 5 + byte count. The data bytes
            // are then decoded as UTF-8 text; otherwise an empty string is returned.
            if (returnbytes[2] > 4 && returnbytes.Length == 5 + returnbytes[2])
            {
                byte[] bytes = new byte[returnbytes[2]];
                for (int i = 0; i < returnbytes[2]; i++)
                {
                    bytes[i] = returnbytes[i + 3];
                }
                return Encoding.UTF8.GetString(bytes);
            }

            return string.Empty;
        }

        public byte[] GetCommandForSyncDatetime(EquipItem item)
        {
            // Writes the local clock as six registers starting at 0x0012. The frame is start 00
            // 12, count 00 06, byte count 0x0C = 12, then year, month, day, hour, minute and
            // second, each as a 16-bit value high byte first (month 3 gives 00 03), for 21 bytes
            // including the CRC.
            byte command = 0x10;
            byte address = CRC16.HexStrToByte(item.Ei_addr);
            byte[] registerFrom = new byte[] { 0x00, 0x12 };
            // These three bytes are the register count followed by the byte count, appended
            // together.
            byte[] registerLength = new byte[] { 0x00, 0x06, 0x0C };
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(command);
            list_command.AddRange(registerFrom);
            list_command.AddRange(registerLength);
            byte[] bs;
            DateTime dt = DateTime.Now;
        
                //年
                bs = BitConverter.GetBytes((Int16)dt.Year).Reverse().ToArray();
                list_command.AddRange(bs);

                //月
                bs = BitConverter.GetBytes((Int16)dt.Month).Reverse().ToArray();
                list_command.AddRange(bs);

                //日
                bs = BitConverter.GetBytes((Int16)dt.Day).Reverse().ToArray();
                list_command.AddRange(bs);

                //时
                bs = BitConverter.GetBytes((Int16)dt.Hour).Reverse().ToArray();
                list_command.AddRange(bs);

                //分
                bs = BitConverter.GetBytes((Int16)dt.Minute).Reverse().ToArray();
                list_command.AddRange(bs);

                //秒
                bs = BitConverter.GetBytes((Int16)dt.Second).Reverse().ToArray();
                list_command.AddRange(bs);
            
            byte CRCHi, CRCLo;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out CRCHi, out CRCLo);

            list_command.Add(CRCLo);
            list_command.Add(CRCHi);
            return list_command.ToArray();
        }


        /// <summary>
        /// Builds a raw read frame. The caller supplies a two-byte start and a two-byte count, high
        /// byte first, and gets eight bytes back.
        /// </summary>
        public byte[] GetCommandForReadRegister(byte address, byte[] registerStart, byte[] registerLength)
        {
            byte command = 0x03;
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(command);
            list_command.AddRange(registerStart);
            list_command.AddRange(registerLength);
            byte CRCHi, CRCLo;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out CRCHi, out CRCLo);

            list_command.Add(CRCLo);
            list_command.Add(CRCHi);

            return list_command.ToArray();

        }

        #endregion
    }

}
