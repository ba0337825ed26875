/*
 * Parses and builds framed text messages of the form "##", four-digit length, header fields,
 * "CP=&&" data "&&", four hex CRC characters and CRLF. AnalysisCommand strips the frame prefix,
 * cuts out the CP data between the first "CP=&&" and the last "&&", then reads keyed header fields
 * into a GB212Command. The two GetCommandProtocol overloads go the other way: they encode the body
 * with code page 936, prefix its byte count, and append a CRC computed over those same bytes by
 * CalculateCRC and rendered by ToHexString. Parsing does not check the length field or the CRC.
 */
using System;
using System.Linq;
using System.Text;

namespace Business.NetProtocol
{
    /// <summary>
    /// GB212协议
    /// </summary>
    public class GB212Protocol
    {
        /// <summary>
        /// 将GB212格式的指令Index[6]之后进行解析
        /// </summary>
        /// <param name="remoteCommand"></param>
        /// <returns></returns>
        public GB212Command AnalysisCommand(string remoteCommand)
        {
            // Any exception ends in a null result, including null input, a string shorter than six
            // characters, or a key that appears twice in the header, which makes SingleOrDefault
            // throw.
            try
            {
                if (!remoteCommand.StartsWith("##"))
                {
                    return null;
                }
                // ##0226QN=<TIME>;PW=<PW>;MN=<MN>;Flag=<Flag >;CP=&&< 数据区>&&DataLength - DataLength - XXXX
                remoteCommand = remoteCommand.Substring(6);

                GB212Command cmd = new GB212Command();

                int indexLast = remoteCommand.LastIndexOf("&&");
                int indexCp = remoteCommand.IndexOf("CP=&&");
                if (indexCp != -1 && indexLast != -1)
                {
                    indexCp += 5;
                    // With no closing "&&", LastIndexOf finds the pair inside "CP=&&" itself, at
                    // three past the original indexCp, so after the +5 this test fails and null is
                    // returned.
                    if (indexCp <= indexLast)
                    {
                        cmd.CP = remoteCommand.Substring(indexCp, indexLast - indexCp);
                        // Keeps only the header text before "CP=&&", so semicolons inside the data
                        // area never become header fields.
                        remoteCommand = remoteCommand.Substring(0, indexCp - 5);

                        string[] contents = remoteCommand.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (contents == null || contents.Length == 0)
                        {
                            return null;
                        }

                        // A field missing from the header leaves its property unset; prefixes are
                        // matched case-sensitively.
                        string search = contents.SingleOrDefault(x => x.StartsWith("QN="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.QN = search.Substring(3);
                        }

                        search = contents.SingleOrDefault(x => x.StartsWith("ST="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.ST = search.Substring(3);
                        }

                        search = contents.SingleOrDefault(x => x.StartsWith("CN="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.CN = search.Substring(3);
                        }

                        search = contents.SingleOrDefault(x => x.StartsWith("PW="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.PW = search.Substring(3);
                        }

                        search = contents.SingleOrDefault(x => x.StartsWith("MN="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.MN = search.Substring(3);
                        }

                        search = contents.SingleOrDefault(x => x.StartsWith("Flag="));
                        if (!string.IsNullOrEmpty(search))
                        {
                            cmd.Flag = search.Substring(5);
                        }

                        return cmd;
                    }
                    return null;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 得到指令的原本信息
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public byte[] GetCommandProtocol(GB212Command cmd)
        {
            if (cmd != null)
            {
                string returnCommand;

                // The same code page is used for counting and for the output bytes, so the length
                // field and CRC describe exactly the bytes sent.
                Encoding coding = Encoding.GetEncoding(936);
                string rCommand = cmd.ToString();

                byte[] data = coding.GetBytes(rCommand);

                // Counts encoded bytes, not characters: a body of 80 ASCII characters plus 2
                // Chinese characters, two bytes each in this code page, gives "0084". Above 9999
                // bytes the field grows to five digits, since PadLeft never truncates.
                string lenCommand = data.Length.ToString().PadLeft(4, '0');
                byte hi, lo;
                this.CalculateCRC(data, data.Length, out hi, out lo);

                // The CRC is written high byte first, each byte as two uppercase hex digits, so a
                // checksum of 0x1A2B becomes "1A2B".
                returnCommand = "##" + lenCommand + rCommand + ToHexString(new byte[] { hi, lo }) + "\r\n";

                rCommand = string.Empty;
                return Encoding.GetEncoding(936).GetBytes(returnCommand);
            }
            return null;
        }

        /// <summary>
        /// 得到指令的原本信息
        /// </summary>
        /// <param name="orderstr"></param>
        /// <returns></returns>
        public byte[] GetCommandProtocol(string orderstr)
        {
            // Same framing as the command overload, but the caller's text is used as the body as
            // given, without any check of its layout.
            if (orderstr != null)
            {
                string returnCommand;

                Encoding coding = Encoding.GetEncoding(936);

                byte[] data = coding.GetBytes(orderstr);

                string lenCommand = data.Length.ToString().PadLeft(4, '0');
                byte hi, lo;
                this.CalculateCRC(data, data.Length, out hi, out lo);

                returnCommand = "##" + lenCommand + orderstr + ToHexString(new byte[] { hi, lo }) + "\r\n";

                return Encoding.GetEncoding(936).GetBytes(returnCommand);
            }
            return null;
        }

        /// <summary>
        /// 将字节转换为Hex字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private string ToHexString(byte[] bytes)
        {
            string str = string.Empty;
            if (bytes != null)
            {
                StringBuilder builder = new StringBuilder();
                // Each byte becomes exactly two uppercase hex digits, so two bytes always give
                // four characters.
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("X2"));
                }
                str = builder.ToString();
                Encoding.Default.GetBytes(str);
            }
            return str;
        }

        /// <summary>
        /// Starts from 0xFFFF and, for each of the first nNumberOfBytes bytes, XORs the byte in and
        /// shifts right eight times, XORing in 40961 whenever the bit shifted out was 1.
        /// </summary>
        private void CalculateCRC(byte[] pByte, int nNumberOfBytes, out ushort pChecksum)
        {
            pChecksum = 0xffff;
            for (int i = 0; i < nNumberOfBytes; i++)
            {
                // Before each byte is folded in, the running value is reduced to its upper eight
                // bits moved down, discarding the previous low byte; for example 0xABCD becomes
                // 0x00AB.
                pChecksum = GetHiByte(pChecksum);
                pChecksum = (ushort)(pChecksum ^ pByte[i]);
                for (int j = 0; j < 8; j++)
                {
                    ushort lowBit;
                    if ((pChecksum & 1) == 1)
                    {
                        lowBit = 1;
                    }
                    else
                    {
                        lowBit = 0;
                    }
                    pChecksum = (ushort)(pChecksum >> 1);
                    if (lowBit != 0)
                    {
                        pChecksum = (ushort)(pChecksum ^ 40961);
                    }
                }
            }
        }

        /// <summary>
        /// Overlays Value with its two bytes; HighByte at offset 1 is the upper byte only on
        /// little-endian hardware.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct UShortHiByte
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public ushort Value;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public byte LowByte;
            [System.Runtime.InteropServices.FieldOffset(1)]
            public byte HighByte;
        }

        /// <summary>
        /// Reads the upper byte back through the overlay, so 0xABCD gives 0xAB on a little-endian
        /// machine.
        /// </summary>
        private static ushort GetHiByte(ushort data)
        {
            UShortHiByte byte2 = new UShortHiByte();
            byte2.Value = data;
            return byte2.HighByte;
        }

        /// <summary>
        /// Splits the 16-bit checksum for the caller; 65280 masks the upper eight bits before they
        /// are shifted down into hi.
        /// </summary>
        private void CalculateCRC(byte[] pByte, int nNumberOfBytes, out byte hi, out byte lo)
        {
            ushort checksum;
            this.CalculateCRC(pByte, nNumberOfBytes, out checksum);
            lo = (byte)(checksum & 0xff);
            hi = (byte)((checksum & 65280) >> 8);
        }
    }
}
