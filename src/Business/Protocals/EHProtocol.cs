/*
 * Builds and parses Modbus RTU frames for a device read through holding registers.
 * GetCommandForData turns an equipment item's address and register strings into a read request
 * (function 0x03). CheckResponse and CheckDeviceAddress validate the reply, and OCRData decodes
 * its data bytes as 32-bit floats. Frames are assembled in one shared byte list that every builder
 * clears first, and the CRC is appended low byte then high byte. The channel, work-mode, range,
 * recovery, run-log and clock-sync operations return null, false or an empty string without
 * building anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBUtility;
using Common;

namespace Business.Protocals
{
    class EHProtocol : IDevProtocol
    {
        protected bool _NeedRemoteCtrl;

        protected string protocolCode = "MODBUS-RTU(E+H)";
        /// <summary>
        /// Hold the start register and register count, two bytes each, high byte first.
        /// GetCommandForData overwrites them on every call, so they keep the last request's values.
        /// </summary>
        protected byte[] Register_From = new byte[] { 0, 0 };
        private byte[] Register_Length = new byte[] { 0, 2 };
        /// <summary>
        /// Scratch buffer shared by every builder. Each builder returns a new array from ToArray,
        /// so a later call does not alter a frame that was already returned.
        /// </summary>
        private List<byte> list_command = new List<byte>();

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
            // Five bytes is the shortest frame that can hold an address, a function code, one data
            // byte and two CRC bytes.
            if (data.Length < 5) return false;

            byte crcHi, crcLo;
            // The CRC covers everything except the trailing two bytes, which must hold the low
            // byte followed by the high byte.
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
        public DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            // Handles only a function 0x03 reply carrying at least one 4-byte value; anything else
            // returns null. Byte 2 is the byte count, and the data starts at byte 3.
            if (returnbytes[1] == 3 && returnbytes[2] >= 4)
            {
                List<DisplayDataResult> lst = new List<DisplayDataResult>();
                byte[] data = new byte[returnbytes[2]];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = returnbytes[3 + i];
                }
                byte[] fs = new byte[4];
                // A byte count that is not a multiple of 4 yields an empty array rather than null.
                if (data.Length % 4 == 0)
                {
                    for (int i = 0; i < data.Length / 4; i++)
                    {
                        DisplayDataResult ddr = new DisplayDataResult();
                        for (int j = 0; j < 2; j++)
                        {
                            // Swaps the two bytes inside each 16-bit register so that, on a
                            // little-endian host, the first register becomes the low half of the
                            // float. For example, data 00 00 41 20 becomes 00 00 20 41 and is read
                            // as 0x41200000 = 10.0.
                            fs[j * 2 + 1] = data[i * 4 + j * 2 + 0];
                            fs[j * 2 + 0] = data[i * 4 + j * 2 + 1];
                        }
                        ddr.Data = BitConverter.ToSingle(fs, 0);
                        ddr.DataFlag = EN_DataFlag.正向瞬时;
                        // Every value is stamped with the local time at which it was decoded.
                        ddr.DataTime = DateTime.Now;
                        lst.Add(ddr);
                    }
                }
                return lst.ToArray();
            }
            return null;
        }

        public bool OCRResult(byte[] returnbytes)
        {
            // Write replies echo function 0x06 (single register) or 0x10 (multiple registers). Any
            // other code counts as failure.
            if (returnbytes[1] == 0x06 || returnbytes[1] == 0x10) return true;
            return false;
        }

        public byte[] GetCommandForData(EquipItem item)
        {
            byte command = 0x03;
            byte address = CRC16.HexStrToByte(item.Ei_addr);
            // A two-character register string gives the low byte with a high byte of 0, so "1A"
            // gives 00 1A. Otherwise the first four characters give the high byte then the low
            // byte, so "0102" gives 01 02. The length string follows the same rule.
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

            // The finished request is eight bytes: address, 0x03, start high/low, count high/low,
            // CRC low, CRC high.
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

        /// <param name="registStart">两个字节</param>
        public byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            // Writes one register with function 0x06. registStart and value are appended exactly
            // as given, so each should be two bytes, high byte first.
            byte command = 0x06;           
            list_command.Clear();
            list_command.Add(address);
            list_command.Add(command);
            list_command.AddRange(registStart);
            list_command.AddRange(value);
            byte CRCHi, CRCLo;
            CRC16.CalculateCRC(list_command.ToArray(), list_command.Count, out CRCHi, out CRCLo);
            list_command.Add(CRCLo);
            list_command.Add(CRCHi);
            return list_command.ToArray();
        }

        /// <summary>
        /// These builders produce no frame for this protocol.
        /// </summary>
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

        public byte[] GetCommandForRecoveryData(EquipItem item)
        {
            return null;
        }

        public bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0,out float v1, out float rate)
        {
            // The outputs are always reset, so callers see MinValue and zeros along with a false
            // result.
            dt = DateTime.MinValue;
            c0 = 0;
            c1 = 0;
            c2 = 0;
            v0 = 0;
            v1 = 0;
            rate = 0;
            return false;
        }

        public string OCRDeviceRunLog(byte[] returnbytes)
        {
            return string.Empty;
        }

        public byte[] GetCommandForDeviceRunLog(EquipItem item)
        {
            return null;

        }

        public byte[] GetCommandForSyncDatetime(EquipItem item)
        {
            return null;
        }

        /// <summary>
        /// Builds the same read frame as GetCommandForData, but the caller supplies raw start and
        /// count bytes instead of strings.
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
