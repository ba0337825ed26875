/*
 * Builds Modbus RTU request frames for an analyser and decodes its function-03 read responses into
 * result records, run-log text and spike-recovery values. Each decoder takes a whole response
 * frame: byte 1 must be 0x03, byte 2 is the payload byte count, and the payload starts at index 3.
 * The command builders parse EquipItem.Ei_addr as the slave address and hand framing to the
 * inherited GetCommand and GetCommandForReadRegister. Multi-byte fields are read high byte first.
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
    /// MODBUS-RTU(HSJ)协议（Ouman、ODMeasure分析仪）
    /// 读03；写单个寄存器06，写多个寄存器10（地址 10 起始 数量 字节数 数据）；整数、浮点均高字节在前（ABCD）。
    /// 结果表：0x1000起3条、0x1040起3条（各64个寄存器），按测量先后排列，每条19个寄存器：
    ///   +0 数据标识（EN_DataFlag数值，0为空记录），+1~+6 年 月 日 时 分 秒，+7~+8 测量值（浮点），
    ///   +9~+16 测量编号MeasureGuid（16字节，按32位十六进制显示），+17 指令来源（OrderFromEn），+18 动作类型（ActionToDoEn）。
    /// 运行日志：0x1100起64个寄存器：字节0~15 流程编号，16~27 年 月 日 时 分 秒，28~29 标记，30~127 内容（UTF-8，0补齐）；年为0表示无日志。
    /// 加标回收：0x1140起16个寄存器：年 月 日 时 分，c0、c1、c2、v0（浮点），v1（×0.05），回收率（浮点）。
    /// 启动工作：寄存器0x0021写入工作状态码（State_i12001数值）；范围（标样）测量：0x0021写入StandSample。
    /// 时钟：0x0012起6个寄存器，年 月 日 时 分 秒。
    /// </summary>
    public class HSJModbusProtocal : ModbusProtocol, IDevProtocol
    {
        /// <summary>
        /// 单条结果字节数
        /// </summary>
        private const int RecordLength = 38;

        public HSJModbusProtocal()
        {
            this.protocolCode = "MODBUS-RTU(HSJ)";
        }

        #region 解析

        /// <summary>
        /// 解析结果表
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public new DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            // Rejects frames that are too short, are not a function-03 reply, or are shorter than
            // their declared byte count. For example, a 0x80-byte payload needs a frame of at
            // least 131 bytes.
            if (returnbytes.Length < 3 || returnbytes[1] != 0x03 || returnbytes.Length < 3 + returnbytes[2])
            {
                return null;
            }
            List<DisplayDataResult> list = new List<DisplayDataResult>();
            // Steps through whole 38-byte records only. With a 128-byte payload the loop visits
            // offsets 3, 41 and 79, and the trailing 14 bytes are ignored.
            for (int index = 3; index + RecordLength <= 3 + returnbytes[2]; index += RecordLength)
            {
                // A zero data flag marks an empty slot and is skipped, so the returned array holds
                // only filled records; it may be empty but is not null.
                int flag = this.ToInt16(returnbytes, index);
                if (flag == 0)
                {
                    continue;
                }
                DisplayDataResult ddr = new DisplayDataResult();
                ddr.DataFlag = (EN_DataFlag)flag;
                // Reads six 16-bit fields starting at +2. A field outside DateTime's range makes
                // the constructor throw, and the exception leaves this method.
                ddr.DataTime = this.ToDateTime(returnbytes, index + 2);
                // The four bytes at +14 arrive high byte first, so they are reversed before
                // BitConverter reads them; for example, bytes 41 20 00 00 decode to 10.0.
                ddr.Data = BitConverter.ToSingle(returnbytes.Skip(index + 14).Take(4).Reverse().ToArray(), 0);
                // The sixteen bytes at +18 become 32 lowercase hex digits, two per byte, in order.
                ddr.MeasureGuid = string.Concat(returnbytes.Skip(index + 18).Take(16).Select(b => b.ToString("x2")));
                // Offsets +34 and +36 are the last two registers of the record. Their raw numbers
                // are cast to the enums without any range check.
                ddr.OrderFrom = (OrderFromEn)this.ToInt16(returnbytes, index + 34);
                ddr.ActionToDo = (ActionToDoEn)this.ToInt16(returnbytes, index + 36);
                list.Add(ddr);
            }
            return list.ToArray();
        }

        /// <summary>
        /// 解析运行日志，格式 FlowGuid:..;FlowTime:..;FlowContent:..;Marks:..
        /// </summary>
        /// <param name="returnbytes"></param>
        /// <returns></returns>
        public new string OCRDeviceRunLog(byte[] returnbytes)
        {
            // Besides the frame checks, the payload must hold at least the 30-byte header (16-byte
            // flow id, six date registers, marks). A zero year register at payload offset 16 means
            // there is no log.
            if (returnbytes.Length < 3 || returnbytes[1] != 0x03 || returnbytes[2] < 30 || returnbytes.Length < 3 + returnbytes[2] || this.ToInt16(returnbytes, 3 + 16) == 0)
            {
                return string.Empty;
            }
            string guid = string.Concat(returnbytes.Skip(3).Take(16).Select(b => b.ToString("x2")));
            DateTime dt = this.ToDateTime(returnbytes, 3 + 16);
            int marks = this.ToInt16(returnbytes, 3 + 28);
            // The content is everything after the 30-byte header; a 128-byte payload gives 98
            // bytes of UTF-8, and the trailing NUL padding is trimmed.
            string content = Encoding.UTF8.GetString(returnbytes, 3 + 30, returnbytes[2] - 30).TrimEnd('\0');
            return "FlowGuid:" + guid + ";FlowTime:" + dt.ToString("yyyy-MM-dd HH:mm:ss") + ";FlowContent:" + content + ";Marks:" + marks;
        }

        /// <summary>
        /// 解析加标回收数据（与LiHe协议同布局）
        /// </summary>
        public new bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate)
        {
            // Decoding goes to a new LiHeModbusProtocol instance, and its return value and out
            // values are passed through unchanged.
            return new LiHeModbusProtocol().OCRRecoveryData(returnbytes, out dt, out c0, out c1, out c2, out v0, out v1, out rate);
        }

        private int ToInt16(byte[] bytes, int index)
        {
            // Combines two bytes high byte first and casts to short, so values from 0x8000 upward
            // come back negative; for example, FF FE yields -2.
            return (short)(bytes[index] << 8 | bytes[index + 1]);
        }

        private DateTime ToDateTime(byte[] bytes, int index)
        {
            // Registers are year, month, day, hour, minute and second, at 2-byte steps.
            return new DateTime(this.ToInt16(bytes, index), this.ToInt16(bytes, index + 2), this.ToInt16(bytes, index + 4),
                this.ToInt16(bytes, index + 6), this.ToInt16(bytes, index + 8), this.ToInt16(bytes, index + 10));
        }

        #endregion

        #region 组合指令

        /// <summary>
        /// 写寄存器：单个寄存器06，多个寄存器10（起始为4字节时已含数量）
        /// </summary>
        public new byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            List<byte> content = new List<byte>(registStart);
            // A 2-byte start with a 2-byte value means one register, sent with function 06 as the
            // address followed by the value.
            if (registStart.Length == 2 && value.Length == 2)
            {
                content.AddRange(value);
                return this.GetCommand(address, 0x06, content.ToArray());
            }
            // With a 2-byte start, the register count value.Length / 2 is appended as two bytes; a
            // 4-byte start is taken to already include the count. The byte count and the data
            // follow. For example, start 00 21 with value 00 01 00 02 gives 00 21 00 02 04 00 01
            // 00 02.
            if (registStart.Length == 2)
            {
                content.AddRange(new byte[] { 0x00, (byte)(value.Length / 2) });
            }
            content.Add((byte)value.Length);
            content.AddRange(value);
            return this.GetCommand(address, 0x10, content.ToArray());
        }

        public new byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype)
        {
            // Writes the State_i12001 code into register 0x0021 as a single-register function-06
            // write: a zero high byte, then the code's low byte.
            return this.GetCommandForSetRegist(CRC16.HexStrToByte(item.Ei_addr), new byte[] { 0x00, 0x21 }, new byte[] { 0x00, (byte)worktype });
        }

        public new byte[] GetCommandForSetAddRangeMeasure(EquipItem item)
        {
            // Range measurement is the same single-register write with StandSample, whose code is
            // 4.
            return this.GetCommandForSetWork(item, State_i12001.StandSample);
        }

        public new byte[] GetCommandForDeviceRunLog(EquipItem item)
        {
            // Reads 0x40 (64) registers from 0x1100, which gives the 128-byte payload that
            // OCRDeviceRunLog decodes.
            return this.GetCommandForReadRegister(CRC16.HexStrToByte(item.Ei_addr), new byte[] { 0x11, 0x00 }, new byte[] { 0x00, 0x40 });
        }

        public new byte[] GetCommandForRecoveryData(EquipItem item)
        {
            // Reads 0x10 (16) registers from 0x1140, for OCRRecoveryData.
            return this.GetCommandForReadRegister(CRC16.HexStrToByte(item.Ei_addr), new byte[] { 0x11, 0x40 }, new byte[] { 0x00, 0x10 });
        }

        #endregion
    }
}
