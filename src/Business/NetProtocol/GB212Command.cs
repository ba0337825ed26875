/*
 * Models one command message exchanged between a data-acquisition device and a server, and
 * serializes it as semicolon-separated key=value pairs with the CP payload wrapped in "&&". Each
 * of the three Get...Return methods builds a new reply command that carries over this command's
 * QN, PW and MN, so a reply can be matched to the request it answers. ReturnTimes is a plain
 * counter that none of the methods here read or change.
 */
using System;
using System.Linq;
using System.Text;
using DBUtility;

namespace Business.NetProtocol
{
    /// <summary>
    /// 数采仪与服务器交互的报文格式
    /// </summary>
    public class GB212Command
    {
        /// <summary>
        /// 请求编码
        /// </summary>
        public string QN { get; set; }
        /// <summary>
        /// 系统编码
        /// </summary>
        public string ST { get; set; }
        /// <summary>
        /// 命令编码
        /// </summary>
        public string CN { get; set; }
        /// <summary>
        /// 访问密码
        /// </summary>
        public string PW { get; set; }
        /// <summary>
        /// 设备唯一标识
        /// </summary>
        public string MN { get; set; }

        public string Flag { get; set; }
        /// <summary>
        /// 根据命令的不同，需要放不同的信息
        /// CP=&&&&
        /// </summary>
        public string CP { get; set; }

        /// <summary>
        /// 重发次数
        /// </summary>
        private int _ReturnTimes = 0;
        /// <summary>
        /// 重发次数
        /// </summary>
        public int ReturnTimes
        {
            get { return _ReturnTimes; }
            set { _ReturnTimes = value; }
        }

        /// <summary>
        /// 实现报文转换为字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output order is fixed: QN, ST, CN, PW, MN, Flag, then CP. A null field just yields
            // an empty value, such as "PW=;".
            StringBuilder sb = new StringBuilder();
            sb.Append("QN=" + this.QN + ";");
            sb.Append("ST=" + this.ST + ";");
            sb.Append("CN=" + this.CN + ";");
            sb.Append("PW=" + this.PW + ";");
            sb.Append("MN=" + this.MN + ";");
            sb.Append("Flag=" + this.Flag + ";");

            // CP must be non-null here. Only one trailing ';' or ',' is removed, and the trimmed
            // text is written back to the property, so ToString changes the object: CP "a=1;b=2;"
            // becomes "a=1;b=2" and serializes as "CP=&&a=1;b=2&&".
            if (this.CP.EndsWith(";") || this.CP.EndsWith(","))
            {
                this.CP = this.CP.Substring(0, this.CP.Length - 1);
            }
            sb.Append("CP=&&" + this.CP + "&&");
            return sb.ToString();
        }

        /// <summary>
        /// 对收到的命令转换为接收的返回命令
        /// </summary>
        /// <returns></returns>
        public GB212Command GetReciveReturn()
        {
            // Acknowledges receipt with ST "91", CN "9011", Flag "8" and CP "QnRtn=1". The
            // request's own ST and CN are not carried over.
            return new GB212Command { QN = this.QN, ST = "91", CN = "9011", PW = this.PW, MN = this.MN, Flag = "8", CP = "QnRtn=1" };
        }
        /// <summary>
        /// 合并发送指令或设备运行信息返回指令
        /// </summary>
        /// <param name="result">操作结果</param>
        /// <returns></returns>
        internal GB212Command GetExeReturn(En_ActionResult result)
        {
            // Has the same shape as the receipt reply but uses CN "9012" and the result enum's
            // numeric value, so a result of 1 gives CP "ExeRtn=1".
            return new GB212Command { QN = this.QN, ST = "91", CN = "9012", PW = this.PW, MN = this.MN, Flag = "8", CP = "ExeRtn=" + (int)result };
        }
        /// <summary>
        /// 转换为拷贝命令
        /// </summary>
        /// <returns></returns>
        internal GB212Command GetCopyReturn()
        {
            // Copies only the five header fields, so Flag and CP stay null and ReturnTimes starts
            // at 0. CP therefore has to be set before this copy is passed to ToString.
            return new GB212Command { QN = this.QN, ST = this.ST, CN = this.CN, PW = this.PW, MN = this.MN };
        }
    }
}
