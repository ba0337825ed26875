/*
 * Maps a protocol name to a new IDevProtocol implementation by exact string match.
 */
using System.Collections.Generic;

namespace Business.Protocals
{
    public class DevProtocolFactory
    {
        public static Dictionary<int, string> UnitDic = new Dictionary<int, string>();

        /// <summary>
        /// Returns a new instance on every call, so callers never share one protocol object.
        /// </summary>
        public static IDevProtocol CreateDevProtocol(string protocolName)
        {
            if (protocolName == "MODBUS-RTU(HSJ)")
            {
                return new HSJModbusProtocal();
            }
            else if (protocolName == "MODBUS-RTU")
            {
                return new ModbusProtocol();
            }
            else if (protocolName == "MODBUS-RTU(E+H)")
            {
                return new EHProtocol();
            }
            else if (protocolName == "HSJ-II")
            {
                return new HSJProtocol();
            }
            else if (protocolName == "EMCC_4-20mA")
            {
                return new EMCCProtocol();
            }
            else if (protocolName == "MODBUS-RTU(LiHe)")
            {
                return new LiHeModbusProtocol();
            }
            else
            {
                // Any unmatched name, including null or an empty string, gets the same HSJ Modbus
                // protocol as "MODBUS-RTU(HSJ)".
                return new HSJModbusProtocal();
            }
        }

    }
}
