/*
 * Reads 4–20 mA style values over an ASCII protocol. A request is "#" plus a two-character address
 * plus a carriage return, and a reply is a 58-byte ">"…carriage-return frame holding eight
 * 7-character readings. GetCommandForData must run before OCRData, because it stores the item's
 * field number and range endpoints in fields that OCRData uses to pick and scale a reading. Most
 * other operations return null or false.
 */
using System;
using System.Text;
using DBUtility;
using Common;

namespace Business.Protocals
{
    class EMCCProtocol : IDevProtocol
    {
        //上送命令
        private byte SendCmd_Head = 0x23; //#
        private byte SendCmd_Foot = 0x0D;// \r
        private string head = "#";
        private string foot = "\r";

        //返回命令
        private byte ReturnCmd_Head = 0x3E; // >
        private byte ReturnCmd_Foot = 0x0D;// \r

        private int _DeviceAddress;

        /// <summary>
        /// One-based index of the reading field within the reply, set from Ei_Number.
        /// </summary>
        private int orderIndex;

        /// <summary>
        /// The values that readings of 4 and 20 map to, parsed from Ei_RegisterUp and
        /// Ei_RegisterLength.
        /// </summary>
        private float RangeF;
        private float RangeT;




        #region IDevProtocol 成员

        public string ProtocolCode
        {
            get { return "EMCC_4-20mA"; }
        }

        public bool NeedRemoteCtrl
        {
            get { return false; }
        }

        public bool CheckResponse(byte[] data)
        {
            if (data == null)
                return false;
            // 58 = 1 head byte + 8 fields of 7 characters + 1 foot byte.
            if (data.Length != 58)
                return false;
            if (data[0] != ReturnCmd_Head || data[data.Length - 1] != ReturnCmd_Foot)
                return false;
            return true;
        }

        public bool CheckDeviceAddress(byte[] data, byte[] address)
        {
            return true;
        }

        public DBUtility.DisplayDataResult[] OCRData(byte[] returnbytes)
        {
            string asciistr = Encoding.ASCII.GetString(returnbytes);
            // Field n starts at character 1 + (n-1)*7, so field 1 covers characters 1–7 and field
            // 8 covers characters 50–56.
            string ai = asciistr.Substring(1 + (orderIndex - 1) * 7, 7);

            try
            {
                float i = float.Parse(ai);
                // Readings at or below 4 clamp to RangeF, and readings at or above 20 clamp to
                // RangeT. In between the mapping is linear, so RangeF 0, RangeT 100 and a reading
                // of 12 give 100 * 8 / 16 = 50.
                if (i <= 4)
                {
                    i = RangeF;
                }
                else if (i >= 20)
                {
                    i = RangeT;
                }
                else
                {
                    i = RangeF + (RangeT - RangeF) * (i - 4) / 16;
                }
                DisplayDataResult ddr = new DisplayDataResult();
                ddr.DataFlag = EN_DataFlag.正向瞬时;
                ddr.Data = i;
                // The timestamp is floored to the start of today's four-hour block, so 14:37
                // becomes 12:00 and 03:59 becomes 00:00.
                ddr.DataTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 4 * (DateTime.Now.Hour / 4), 0, 0);
                return new DisplayDataResult[] { ddr };
            }
            catch
            {
                // A reading that fails to parse yields null rather than an exception.
                return null;
            }
        }

        public bool OCRResult(byte[] returnbytes)
        {
            return false;
        }

        public byte[] GetCommandForData(EquipItem item)
        {
            orderIndex = item.Ei_Number;
            RangeF = float.Parse(item.Ei_RegisterUp);
            RangeT = float.Parse(item.Ei_RegisterLength);
            string asciistr;
            // The address is padded to two characters, so "5" gives "#05\r".
            asciistr = head + item.Ei_addr.PadLeft(2, '0') + foot;

            return Encoding.ASCII.GetBytes(asciistr);
        }

        public byte[] GetCommandForRecoveryData(EquipItem item)
        {
            return null;
        }

        public byte[] GetCommandForSetRegist(byte address, byte[] registStart, byte[] value)
        {
            return null;
        }

        public byte[] GetCommandForSetChannel(EquipItem item, MeasureChannelEn channel)
        {
            return null;
        }

        public byte[] GetCommandForSetWork(EquipItem item, State_i12001 worktype)
        {
            string asciistr;
            // The work type is ignored and the address is not padded, so "5" gives "#51\r".
            asciistr = head + item.Ei_addr + "1" + foot;
            return Encoding.ASCII.GetBytes(asciistr);
        }

        public byte[] GetCommandForSetAddRangeMeasure(EquipItem item)
        {
            return null;
        }

        public bool OCRRecoveryData(byte[] returnbytes, out DateTime dt, out float c0, out float c1, out float c2, out float v0, out float v1, out float rate)
        {
            // The outputs are NaN with the current time, and the method returns false.
            dt = DateTime.Now;
            c0 = float.NaN;
            c1 = float.NaN;
            c2 = float.NaN;
            v0 = float.NaN;
            v1 = float.NaN;
            rate = float.NaN;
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

        public byte[] GetCommandForReadRegister(byte address, byte[] registerStart, byte[] registerLength)
        {
            return null;
        }

        #endregion
    }
}
