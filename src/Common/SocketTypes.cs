using System.Net;

namespace Common
{
    /// <summary>
    /// Socket操作类型
    /// </summary>
    public enum SocketAction
    {
        Connect,
        ReciveData,
        WriteData,
        Receive,
        Send
    }

    /// <summary>
    /// Socket收发的命令
    /// </summary>
    public class SocketCommand
    {
        public SocketCommand(byte[] command)
        {
            this.Command = command;
        }

        /// <summary>
        /// 命令字节
        /// </summary>
        public byte[] Command { get; set; }

        /// <summary>
        /// 是否完成
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// 完成的操作
        /// </summary>
        public SocketAction Action { get; set; }
    }

    /// <summary>
    /// Socket错误
    /// </summary>
    public delegate void SocketErrorHandler(IPEndPoint remote, EndPoint local, SocketAction action, string message);

    /// <summary>
    /// Socket操作完成
    /// </summary>
    public delegate void SocketActionHandler(IPEndPoint remote, EndPoint local, SocketAction action, SocketCommand message);

    /// <summary>
    /// Socket消息
    /// </summary>
    public delegate void SocketMessageHandler(string message);
}
