/*
 * Computes the Modbus RTU CRC-16 over the first bytes of a buffer and parses hex address strings
 * into bytes.
 */
using System;

namespace Common
{
    /// <summary>
    /// MODBUS-RTU CRC16校验
    /// </summary>
    public static class CRC16
    {
        /// <summary>
        /// 计算CRC（多项式0xA001，初值0xFFFF），帧中先低字节后高字节
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="length">参与计算的长度</param>
        /// <param name="crcHi">CRC高字节（帧最后一个字节）</param>
        /// <param name="crcLo">CRC低字节（帧倒数第二个字节）</param>
        public static void CalculateCRC(byte[] data, int length, out byte crcHi, out byte crcLo)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                // Each byte is XORed into the low byte and then shifted out bit by bit; whenever a
                // 1 falls off, the reflected polynomial 0xA001 is applied.
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }
            // The low byte is sent first in the frame. A length of 0 leaves 0xFFFF, which gives FF
            // FF.
            crcHi = (byte)(crc >> 8);
            crcLo = (byte)(crc & 0xFF);
        }

        /// <summary>
        /// 十六进制字符串转字节，如"0A"->0x0A
        /// </summary>
        /// <param name="hex">1-2位十六进制字符串</param>
        /// <returns>字节</returns>
        public static byte HexStrToByte(string hex)
        {
            // Convert.ToByte with base 16 throws on non-hex text or on values above FF.
            return Convert.ToByte(hex, 16);
        }
    }
}
