/*
 * Builds command frames for a device that is addressed by one byte and parses the device's
 * replies. Each builder writes the following into the shared list_command buffer: the device
 * address, a function code, a two-byte big-endian address and a two-byte argument. It then appends
 * a CRC16, low byte first, and returns the buffer as an array. CheckResponse checks a reply's
 * length, CRC and function code. It then returns an ExeResult holding success, an on/off state or
 * the raw register bytes, and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common;

namespace Business.Protocals
{

    public class PLCProtocal
    {
        /// <summary>
        /// Scratch buffer shared by every builder. Each builder clears it first, so calls on one
        /// instance must not overlap or frames would mix.
        /// </summary>
        private List<byte> list_command = new List<byte>();

        /// <summary>
        /// GetOperateValveCmd writes this pair after the valve address to open, and ValveClose to
        /// close. CheckResponse treats an echoed FF 00 as open.
        /// </summary>
        byte[] ValveOpen = new byte[] { 0xff, 0 };
        byte[] ValveClose = new byte[] { 0x00, 0x00 };

        /// <summary>
        /// Builds a ten-byte frame: the address, eight fixed bytes beginning with function code
        /// 0x00, then the CRC low and high bytes.
        /// </summary>
        public byte[] GetResetValveCmd(byte devAddr)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(0x00);
            list_command.Add(0x00);
            list_command.Add(0x01);
            list_command.Add(0x00);
            list_command.Add(0x02);
            list_command.Add(0x00);
            list_command.Add(0x00);
            byte crc_h, crc_l;
            // The CRC covers every byte added so far and is appended low byte first, the order
            // CheckResponse expects.
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        public byte[] GetOperateValveCmd(byte devAddr, short ValveAddr, bool isOpen)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(Convert.ToByte(EletricDeviceOrders.OperateValve));

            // BitConverter returns host byte order. On a little-endian host, reversing gives
            // big-endian, so 0x0102 is sent as 01 02.
            list_command.AddRange(BitConverter.GetBytes(ValveAddr).Reverse().ToArray());
            if (isOpen)
            {               
                list_command.AddRange(this.ValveOpen);
            }
            else
            {
                list_command.AddRange(this.ValveClose);
            }
            byte crc_h, crc_l;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        public byte[] GetReadValveStateCmd(byte devAddr, short ValveAddr)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(Convert.ToByte(EletricDeviceOrders.ReadValve));


            list_command.AddRange(BitConverter.GetBytes(ValveAddr).Reverse().ToArray());
            list_command.Add(0x00);
            list_command.Add(0x01);
            byte crc_h, crc_l;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        public byte[] GetReadSignalCmd(byte devAddr, short signalAddress)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(Convert.ToByte(EletricDeviceOrders.ReadSignal));

            list_command.AddRange(BitConverter.GetBytes(signalAddress).Reverse().ToArray());
            list_command.Add(0x00);
            list_command.Add(0x01);
            byte crc_h, crc_l;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        public byte[] GetReadRegisterCmd(byte devAddr, short startReg)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(Convert.ToByte(EletricDeviceOrders.ReadRegister));
            list_command.AddRange(BitConverter.GetBytes(startReg).Reverse().ToArray());
            list_command.Add(0x00);
            list_command.Add(0x01);
            byte crc_h, crc_l;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        public byte[] GetReadMeterCmd(byte devAddr, short startReg)
        {
            list_command.Clear();
            list_command.Add(devAddr);
            list_command.Add(Convert.ToByte(EletricDeviceOrders.ReadMeter));
            list_command.AddRange(BitConverter.GetBytes(startReg).Reverse().ToArray());
            list_command.Add(0x00);
            // Identical to GetReadRegisterCmd except that the trailing argument is 00 02 instead
            // of 00 01.
            list_command.Add(0x02);
            byte crc_h, crc_l;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out crc_h, out crc_l);
            list_command.Add(crc_l);
            list_command.Add(crc_h);
            return list_command.ToArray();
        }

        /// <summary>
        /// Any failed check returns early with IsSuccess false and a message that ends with the
        /// reply as hex.
        /// </summary>
        public ExeResult CheckResponse(byte[] data)
        {
            ExeResult result = new ExeResult() { IsSuccess = false, IsOpen = false, Message = string.Empty };
            // Fewer than five bytes cannot hold the address, function code, one payload byte and
            // the CRC pair.
            if (data.Length < 5)
            {
                result.IsSuccess = false;
                result.Message = "指令长度错误：" + BitConverter.ToString(data);
                return result;
            }
            byte crc_h, crc_l;
            // Recomputes the CRC over everything except the last two bytes. The high byte must
            // equal the last byte and the low byte the one before it.
            CRC16.CalculateCRC(data, data.Length - 2, out crc_h, out crc_l);
            if (crc_h != data[data.Length - 1] || crc_l != data[data.Length - 2])
            {
                result.IsSuccess = false;
                result.Message = "指令校验错误：" + BitConverter.ToString(data);
                return result;
            }
            // Only the five function codes the builders send are accepted. Any other code fails
            // here.
            if (data[1] != (byte)EletricDeviceOrders.ReadValve && data[1] != (byte)EletricDeviceOrders.OperateValve && data[1] != (byte)EletricDeviceOrders.ReadSignal && data[1] != (byte)EletricDeviceOrders.ReadRegister && data[1] != (byte)EletricDeviceOrders.ReadMeter)
            {
                result.IsSuccess = false;
                result.Message = "指令命令不在范围内：" + BitConverter.ToString(data);
                return result;
            }

            result.IsSuccess = true;

            if (data[1] == (byte)EletricDeviceOrders.ReadSignal)
            {
                // A value of 1 at index 3 means a signal is present. Any other value reads as no
                // signal.
                result.IsOpen = data[3] == 0x01;
                result.Message = "读取信号位成功：" + (result.IsOpen ? "[有信号]" : "[无信号]");
            }
            else if (data[1] == (byte)EletricDeviceOrders.OperateValve)
            {
                // IsOpen is true only if bytes 4 and 5 echo FF 00. Any other pair leaves it false.
                if (data[4] == 0xff && data[5] == 0x00)
                {
                    result.IsOpen = true;
                }
                result.Message = "操作阀、泵成功：" + (result.IsOpen ? "[开启]" : "[关闭]");
            }
            else if (data[1] == (byte)EletricDeviceOrders.ReadValve)
            {
                result.IsOpen = data[3] == 0x01;
                result.Message = "读取阀、泵状态成功：" + (result.IsOpen ? "[开启]" : "[关闭]");
            }
            else if (data[1] == (byte)EletricDeviceOrders.ReadMeter || data[1] == (byte)EletricDeviceOrders.ReadRegister)
            {
                // Drops the first three bytes and the trailing two CRC bytes. For a 9-byte reply,
                // Result is bytes 3 to 6.
                result.Result = data.Skip(3).Reverse().Skip(2).Reverse().ToArray();
                result.Message = "读取数据成功：" + BitConverter.ToString(result.Result).Replace('-', ' ');
            }

            return result;
        }

    }

    /// <summary>
    /// IsOpen is set only for signal, valve-state and valve-operate replies. Result is set only for
    /// register and meter reads and stays null otherwise.
    /// </summary>
    public struct ExeResult
    {
        public bool IsSuccess { get; set; }

        public bool IsOpen { get; set; }

        public string Message { get; set; }

        public byte[] Result { get; set; }
    }
}
