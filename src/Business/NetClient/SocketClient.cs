/*
 * Wraps one IPv4 TCP socket that connects to a server, keeps a read pending for as long as the
 * connection lasts, and sends raw buffers or SocketCommand objects asynchronously, reporting every
 * outcome through events instead of exceptions. ConnectServer stores the endpoint and replaces the
 * socket, then starts the receive loop. Each RecivedOver callback re-arms the next read on the
 * current socket. Any read or write failure clears IsConnected and calls ConnectServer again with
 * the stored endpoint. The fields client, remoteEndPoint and IsConnected are shared by all these
 * paths, so the events may fire from socket callback threads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Common;

namespace Business.NetClient
{
    public class SocketClient
    {
        /// <summary>
        /// 服务器有连接错误
        /// </summary>
        public event SocketErrorHandler ServerConnectError;
        /// <summary>
        /// 服务器断开连接错误
        /// </summary>
        public event SocketErrorHandler ServerDisConnectError;
        /// <summary>
        /// 服务器写数据错误
        /// </summary>
        public event SocketErrorHandler ServerWriteDataError;
        /// <summary>
        /// 服务器读数据错误
        /// </summary>
        public event SocketErrorHandler ServerReviceDataError;
        /// <summary>
        /// 服务器读数据完成
        /// </summary>
        public event SocketActionHandler ServerRevicedDataOver;
        /// <summary>
        /// 服务器写数据完成
        /// </summary>
        public event SocketActionHandler ServerWriteDataOver;

        /// <summary>
        /// 读缓存
        /// </summary>
        byte[] bufferRecive = new byte[2048];
        /// <summary>
        /// Current socket. ConnectServer replaces it and DisConnectServer sets it to null, so the
        /// receive callbacks compare against it to tell the live socket from a closed one.
        /// </summary>
        Socket client;
        /// <summary>
        /// Endpoint from the last ConnectServer call, reused by every automatic reconnect.
        /// </summary>
        IPEndPoint remoteEndPoint;

        /// <summary>
        /// SocketClient构造函数
        /// </summary>
        public SocketClient()
        {
            //创建TCP Socket
            client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //用于判断是否已经与服务器连通
            IsConnected = false;
        }
        /// <summary>
        /// 本地终结点
        /// </summary>
        public EndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// 是否已经和远程Socket连接
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// 连接到指定的远程主机
        /// </summary>
        /// <param name="endPoint"></param>
        public void ConnectServer(IPEndPoint endPoint)
        {
            // Stored before the try, so the error events and later reconnects use this endpoint
            // even when connecting fails.
            remoteEndPoint = endPoint;
            try
            {
                //关闭被替换的Socket，不留下旧连接
                if (client != null)
                {
                    // Closing the old socket ends its pending read with an error, which
                    // RecivedOver then ignores because that socket is no longer client.
                    client.Close();
                }
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The error paths set IsConnected to false before calling here so that this branch
                // runs; Connect blocks until the TCP handshake finishes or fails.
                if (!IsConnected)
                {
                    client.Connect(remoteEndPoint);
                    IsConnected = client.Connected;
                    LocalEndPoint = client.LocalEndPoint;

                }
                if (IsConnected)
                {
                    // The receive loop starts only after a successful connect; on failure the
                    // catch blocks below report it and nothing is rethrown.
                    BeginReciveData();
                }
            }
            catch (ArgumentNullException ex)
            {
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }
            catch (SocketException ex)
            {
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }
            catch (ObjectDisposedException ex)
            {
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }
            catch (InvalidOperationException ex)
            {
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Every catch branch raises ServerConnectError with SocketAction.Connect and the
                // message. LocalEndPoint may still hold the previous connection's value or be
                // null.
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }
        }

        /// <summary>
        /// 要与远程主机断开socket连接
        /// </summary>
        public void DisConnectServer()
        {
            try
            {
                client.Disconnect(true);
                client.Dispose();
                // With client null and IsConnected false, the next send goes through ConnectServer
                // and opens a fresh socket.
                client = null;
                IsConnected = false;
            }
            catch (Exception ex)
            {
                if (ServerDisConnectError != null)
                {
                    // If client is already null, Disconnect throws inside the try, so the call
                    // ends here and IsConnected is left unchanged.
                    ServerDisConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
            }

        }

        /// <summary>
        /// 发送一个命令数组
        /// </summary>
        /// <param name="sc"></param>
        public void ToSendData(SocketCommand sc)
        {
            // Returns immediately; completion and failure arrive only through ServerWriteDataOver
            // and ServerWriteDataError.
            BeginSend(sc);
        }

        /// <summary>
        /// 发送一个缓存数组
        /// </summary>
        /// <param name="buffer"></param>
        public void ToSendData(byte[] buffer)
        {
            BeginSend(buffer);
        }

        #region 公用函数

        /// <summary>
        /// 开始准备读数据
        /// </summary>
        void BeginReciveData()
        {
            try
            {
                // A fresh array for each read means the buffer handed to a finished read is not
                // overwritten by the next one. At most 4092 bytes arrive per callback, so a longer
                // message spans several ServerRevicedDataOver events.
                bufferRecive = new byte[4092];
                // Captured so the callback knows which socket started this read, even after
                // ConnectServer replaces client.
                Socket socket = client;
                // The buffer also travels as AsyncState, which is where RecivedOver reads the data
                // from.
                client.BeginReceive(bufferRecive, 0, bufferRecive.Length, SocketFlags.None, ar => RecivedOver(socket, ar), bufferRecive);
            }
            catch (ObjectDisposedException ex)
            {
                if (ServerConnectError != null)
                {
                    ServerConnectError(remoteEndPoint, LocalEndPoint, SocketAction.Connect, ex.Message);
                }
                IsConnected = false;
                // A successful reconnect calls BeginReciveData again, so the loop resumes on the
                // new socket.
                ConnectServer(remoteEndPoint);
            }
            catch (Exception ex)
            {
                if (ServerReviceDataError != null)
                {
                    ServerReviceDataError(remoteEndPoint, LocalEndPoint, SocketAction.ReciveData, ex.Message);
                }
                IsConnected = false;
                ConnectServer(remoteEndPoint);
            }
        }

        /// <summary>
        /// 读数据结束
        /// </summary>
        /// <param name="socket">开始读数据的Socket</param>
        /// <param name="ar"></param>
        void RecivedOver(Socket socket, IAsyncResult ar)
        {
            try
            {
                // Ends the read on the socket that started it, not on the current client.
                int length = socket.EndReceive(ar);

                byte[] datas = null;
                if (ar.AsyncState is byte[])
                {
                    datas = ar.AsyncState as byte[];
                    // Trims the buffer to the bytes actually read; for example, 12 bytes read into
                    // 4092 gives a 12-byte array.
                    datas = datas.Take(length).ToArray();
                }
                //重新连接时旧Socket已在ConnectServer中关闭：它读到的数据照常处理，不影响当前连接
                if (socket == client)
                {
                    //远程Socket已经终止
                    if (length == 0)
                    {
                        // A zero-length read means the peer closed the connection. Client becomes
                        // null, and the event below still fires with an empty array.
                        DisConnectServer();
                    }
                    else
                    {
                        // The next read is already pending while the event handlers below run.
                        BeginReciveData();
                    }
                }

                // Data from a replaced socket is still delivered here, always with Result true.
                SocketCommand sc = new SocketCommand(datas) { Result = true, Action = SocketAction.ReciveData };
                if (ServerRevicedDataOver != null)
                {
                    ServerRevicedDataOver(remoteEndPoint, LocalEndPoint, SocketAction.ReciveData, sc);
                }
            }
            catch (Exception ex)
            {
                //旧Socket（已关闭）读数据出错，不影响当前连接
                if (socket != client)
                {
                    // Errors on a socket that was already replaced are dropped silently, with no
                    // event and no reconnect.
                    return;
                }
                if (ServerReviceDataError != null)
                {
                    ServerReviceDataError(remoteEndPoint, LocalEndPoint, SocketAction.ReciveData, ex.Message);
                }
                IsConnected = false;
                // The read failed on the live socket, so it reconnects to the stored endpoint.
                ConnectServer(remoteEndPoint);
            }
        }

        /// <summary>
        /// 开始准备写数据
        /// </summary>
        /// <param name="sc"></param>
        void BeginSend(SocketCommand sc)
        {
            try
            {
                //不要发送空数据
                if (sc.Command == null || sc.Command.Length == 0)
                {
                    // Empty or null commands are dropped without any event.
                    return;
                }
                //如果当前client不可用，则重新创建一个client
                if (client == null || !client.Connected || !IsConnected)
                {
                    // Reconnects lazily before sending, using the endpoint from the last
                    // ConnectServer call.
                    ConnectServer(remoteEndPoint);
                }
                // The command is passed as state so SendOver can mark it and hand it to
                // ServerWriteDataOver.
                client.BeginSend(sc.Command, 0, sc.Command.Length, SocketFlags.None, SendOver, sc);
            }
            catch (Exception ex)
            {
                if (ServerWriteDataError != null)
                {
                    ServerWriteDataError(remoteEndPoint, LocalEndPoint, SocketAction.WriteData, ex.Message);
                }
                IsConnected = false;
                ConnectServer(remoteEndPoint);
            }
        }

        /// <summary>
        /// 重载方法
        /// </summary>
        /// <param name="buffer"></param>
        void BeginSend(byte[] buffer)
        {
            try
            {
                //如果当前client不可用，则重新创建一个client
                if (client == null || !client.Connected || !IsConnected)
                {
                    ConnectServer(remoteEndPoint);
                }
                // Unlike the command overload, this has no empty check, and the state is null, so
                // SendOver raises no ServerWriteDataOver for raw buffers.
                client.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, SendOver, null);
            }
            catch (Exception ex)
            {
                if (ServerWriteDataError != null)
                {
                    ServerWriteDataError(remoteEndPoint, LocalEndPoint, SocketAction.WriteData, ex.Message);
                }
                IsConnected = false;
                // Any send failure reports the error, then reconnects.
                ConnectServer(remoteEndPoint);
            }
        }

        /// <summary>
        /// 发送数据结束
        /// </summary>
        /// <param name="ar"></param>
        void SendOver(IAsyncResult ar)
        {
            try
            {
                //完成发送
                client.EndSend(ar);
                // Only sends from the SocketCommand overload carry a command here; that same
                // object is updated in place and passed to the handler.
                SocketCommand sc = ar.AsyncState as SocketCommand;
                if (sc != null)
                {
                    sc.Result = true;
                    sc.Action = SocketAction.WriteData;
                    if (ServerWriteDataOver != null)
                    {
                        ServerWriteDataOver(remoteEndPoint, LocalEndPoint, SocketAction.WriteData, sc);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ServerWriteDataError != null)
                {
                    ServerWriteDataError(remoteEndPoint, LocalEndPoint, SocketAction.WriteData, ex.Message);
                }
                IsConnected = false;
                // A failed completion is treated like a failed start: report, clear IsConnected,
                // reconnect.
                ConnectServer(remoteEndPoint);
            }
        }

        #endregion

    }
}
