/*
 * Keeps one uploader per AutoID. Each reads a remote server address, MN, PW and an enable flag
 * from TB_UploadServerConfig and drives a SocketClient with GB212 commands. Start runs two
 * background threads: MainProduce wakes every 10 seconds and sends scheduled uploads chosen by the
 * clock minute and a countdown, and CommandProduce empties a queue that Client_ServerDataOver
 * fills with commands parsed from received data, then executes and answers them. The public
 * ToUpload methods send single records read from the quality-control and recovery tables on the
 * caller's thread. Every send goes through SendCommand under lockClient, and the command queue is
 * shared under lockPool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Common;
using System.Net;
using Business.NetProtocol;
using System.Threading;
using DBUtility;

namespace Business.NetClient
{
    /// <summary>
    /// 数据上传Socket线程类，用于创建一个和远程服务器的链接，并持续任务调度
    /// </summary>
    public class SocketThread
    {
        /// <summary>
        /// Raised for connect, disconnect, receive and write errors alike, because the constructor
        /// routes all four client error events through Client_ServerError.
        /// </summary>
        public event SocketErrorHandler RemoteServerError;              //当远程服务器连接错误
        /// <summary>
        /// Raised after every completed receive or write that the client reports, after any
        /// received command has been queued.
        /// </summary>
        public event SocketActionHandler RemoteServerDataOver;          //当数据传输或者接收完毕
        /// <summary>
        /// Carries the bracketed-tag texts produced by Start, Stop, both loops and SendCommand when
        /// they catch an exception.
        /// </summary>
        public event SocketMessageHandler SocketThreadMessage;          //当SocketThread有消息时
        /// <summary>
        /// GetInstance fills this lazily, one entry per AutoID, and nothing in this class removes
        /// an entry.
        /// </summary>
        private static Dictionary<int, SocketThread> _instanceMap =
            new Dictionary<int, SocketThread>();                        //客户端实例，以数采仪ID为索引

        /// <summary>
        /// Set only by Connect from the client's state, and reset to false by every
        /// InitServerConfig, which makes MainProduce call Connect again on its next active pass.
        /// </summary>
        public bool IsConnected { get; private set; }                   //表示连接是否成功

        public bool IsStart { get; private set; }                       //表示生成线程是否已经开始

        public int AutoID { get; private set; }                         //数采仪的ID

        /// <summary>
        /// Copied into the MN of every command that CreateCommand builds; it is reloaded from
        /// MNCode with the rest of the configuration.
        /// </summary>
        public string GB212MN                                           //表示远程服务器接受的MN
        {
            get { return _mn; }
            set { _mn = value; }
        }

        /// <summary>
        /// Copied into the PW of every command that CreateCommand builds; it is reloaded from
        /// MNPass.
        /// </summary>
        public string GB212PW                                           //表示远程服务器接受的PW
        {
            get { return _pw; }
            set { _pw = value; }
        }


        public string ServerIP                                          //获取或者设置远程服务器IP
        {
            get
            {
                if (remoteServer == null)
                {
                    return "0.0.0.0";
                }
                return remoteServer.Address.ToString();
            }
            set
            {
                // IPAddress.Parse throws on text it rejects, and the empty catch then keeps the
                // previous address, or no endpoint at all.
                try
                {
                    if (remoteServer == null)
                    {
                        // On the first assignment remoteServer is null, so ServerPort reads 0 and
                        // the endpoint starts with this address and port 0 until a port is set.
                        remoteServer = new IPEndPoint(IPAddress.Parse(value), ServerPort);
                    }
                    else
                    {
                        remoteServer.Address = IPAddress.Parse(value);
                    }
                }
                catch { }
                
            }
        }
        /// <summary>
        /// Reads 0 while no endpoint exists. A port outside the IPEndPoint range throws and is
        /// ignored by the empty catch, just like a bad address.
        /// </summary>
        public int ServerPort
        {
            get
            {
                if (remoteServer == null)
                {
                    return 0;
                }
                return remoteServer.Port;
            }
            set
            {
                try
                {
                    if (remoteServer == null)
                    {
                        remoteServer = new IPEndPoint(IPAddress.Parse(ServerIP), value);
                    }
                    else
                    {
                        remoteServer.Port = value;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 获取对应数采仪自动ID的对象
        /// </summary>
        /// <param name="AutoID">数采仪自动ID</param>
        /// <returns>表示到远程服务器的通讯对象</returns>
        public static SocketThread GetInstance(int AutoID)
        {
            // Repeated calls with the same AutoID return the same object. Only the first call pays
            // for the constructor's database read.
            if (!_instanceMap.Keys.Contains(AutoID))
            {
                SocketThread obj = new SocketThread(AutoID);
                _instanceMap[AutoID] = obj;
            }
            return _instanceMap[AutoID];
        }

        /// <summary>
        /// 异常命令发送缓存队列
        /// </summary>
        private List<GB212Command> toHandleCommandPool = new List<GB212Command>();

        /// <summary>
        /// 命令生成缓存锁
        /// </summary>
        private object lockPool = new object();

        /// <summary>
        /// 发送处理锁
        /// </summary>
        private object lockClient = new object();

        /// <summary>
        /// 表示远程服务器接受的MN
        /// </summary>
        private string _mn = string.Empty;

        /// <summary>
        /// 表示远程服务器接受的PW
        /// </summary>
        private string _pw = string.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        private SocketThread(int AutoID)
        {
            this.AutoID = AutoID;
            client = new SocketClient();
            protocol = new GB212Protocol();
            // The four error events share one handler and the two completion events share another,
            // so subscribers tell them apart by the action argument.
            client.ServerConnectError += new SocketErrorHandler(Client_ServerError);
            client.ServerDisConnectError += new SocketErrorHandler(Client_ServerError);
            client.ServerReviceDataError += new SocketErrorHandler(Client_ServerError);
            client.ServerWriteDataError += new SocketErrorHandler(Client_ServerError);
            client.ServerRevicedDataOver += new SocketActionHandler(Client_ServerDataOver);
            client.ServerWriteDataOver += new SocketActionHandler(Client_ServerDataOver);
            // Client and protocol must be assigned before this call, because the reload ends by
            // checking client and resetting IsConnected.
            InitServerConfig();
            IsConnected = false;
            IsStart = false;
        }

        /// <summary>
        /// 表示是否启用上传
        /// </summary>
        private bool InUse { get; set; }


        /// <summary>
        /// 初始化远程服务器连接
        /// </summary>
        private void InitServerConfig()
        {
            // Expects exactly one row for this AutoID. With zero or several rows every setting
            // keeps its previous value, and on a new instance InUse stays false, so MainProduce
            // uploads nothing.
            DataTable serverConfig = DBUtility.DbHelperSQL.Query(
                "Select ServerIP,ServerPort,InUse,MNCode,MNPass From TB_UploadServerConfig Where AUTOID="
                + this.AutoID.ToString()).Tables[0];
            if (serverConfig != null && serverConfig.Rows.Count == 1)
            {
                // ServerIP is assigned before ServerPort. The address creates or updates the
                // endpoint first, at port 0 on first load, and the port setter then fills in the
                // configured port.
                ServerIP = serverConfig.Rows[0]["ServerIP"].ToString();
                ServerPort = Convert.ToInt32(serverConfig.Rows[0]["ServerPort"]);
                GB212MN = serverConfig.Rows[0]["MNCode"].ToString();
                GB212PW = serverConfig.Rows[0]["MNPass"].ToString();
                // Only the stored value 1 enables uploading; any other number disables it.
                InUse = (Convert.ToInt32(serverConfig.Rows[0]["InUse"]) == 1);
            }
            if (client != null)
            {
                // Client is never null here, so every reload drops the connected flag, and the
                // next active MainProduce pass reconnects.
                IsConnected = false;
            }
        }

        /// <summary>
        /// 当数据传输或者接收完毕
        /// </summary>
        /// <param name="remoteEndpoint">远程节点IP</param>
        /// <param name="localEndPoint">本地节点IP</param>
        /// <param name="action">传输还是接收</param>
        /// <param name="message">传输消息体或者接收消息体</param>
        private void Client_ServerDataOver(IPEndPoint remoteEndpoint, EndPoint localEndPoint, SocketAction action, SocketCommand message)
        {
            //只要有数据送入了SocketClient时，
            //把最后收到的字符串解析为数采仪命令
            //如果符合条件，则送入异常处理队列。
            if (action == SocketAction.ReciveData && message.Result)
            {
                // The whole received buffer is decoded as gb2312 and then parsed as one command.
                string resultstring = Encoding.GetEncoding("gb2312").GetString(message.Command);
                if (!string.IsNullOrEmpty(resultstring))
                {
                    GB212Command cmd = protocol.AnalysisCommand(resultstring);
                    // Commands with CN 9011, 9012, 9013 or 9014 are only forwarded to
                    // RemoteServerDataOver; any other parsed command is also queued for
                    // CommandProduce to execute.
                    bool inDataCenter = (cmd.CN == "9011") || (cmd.CN == "9012") || (cmd.CN == "9013") || (cmd.CN == "9014");
                    if (!inDataCenter)
                    {
                        bool lockTaken = false;
                        try
                        {
                            // lockPool keeps this Add from running while CommandProduce copies and
                            // clears the queue. lockTaken makes the finally release the lock only
                            // if it was acquired.
                            Monitor.Enter(lockPool, ref lockTaken);
                            toHandleCommandPool.Add(cmd);
                        }
                        finally
                        {
                            if (lockTaken) 
                                Monitor.Exit(lockPool);
                        }
                    }
                }
            }
            // Subscribers are told about writes and unsuccessful receives too, not only the
            // receives that were parsed.
            if (RemoteServerDataOver != null)
            {
                RemoteServerDataOver(remoteEndpoint, localEndPoint, action, message);
            }
        }

        /// <summary>
        /// 当远程服务器连接错误，向外部通知错误事件
        /// </summary>
        /// <param name="remoteEndpoint">远程节点IP</param>
        /// <param name="localEndPoint">本地节点IP</param>
        /// <param name="action">操作类型</param>
        /// <param name="errormessage">错误消息</param>
        private void Client_ServerError(IPEndPoint remoteEndpoint, EndPoint localEndPoint, SocketAction action, string errormessage)
        {
            if (RemoteServerError != null)
            {
                RemoteServerError(remoteEndpoint, localEndPoint, action, errormessage);
            }
        }

        /// <summary>
        /// 向外部通知消息
        /// </summary>
        /// <param name="msg">外部消息情况</param>
        private void OnSocketMessage(string msg)
        {
            if (SocketThreadMessage != null)
            {
                SocketThreadMessage(msg);
            }
        }

        /// <summary>
        /// 链接服务器
        /// </summary>
        /// <returns>是否已经和远程服务器链接</returns>
        public bool Connect()
        {
            if (ServerIP != "0.0.0.0" && ServerPort != 0)
            {
                client.ConnectServer(remoteServer);
                // The flag copies the client's state right after the attempt.
                IsConnected = client.IsConnected;
                return IsConnected;
            }
            return false;
        }

        /// <summary>
        /// 启动主循环
        /// </summary>
        public void Start()
        {
            try
            {
                // Repeated Start calls do nothing while the threads run. IsStart is set only after
                // both threads have been started.
                if (!IsStart)
                {
                    this.thrd = new Thread(this.MainProduce);
                    thrd.Start();
                    this.cmdThrd = new Thread(this.CommandProduce);
                    cmdThrd.Start();
                    IsStart = true;
                }
            }
            catch (System.Exception ex)
            {
                IsStart = false;
                OnSocketMessage("[StartThreadException]" + ex.Message);
            }
        }

        /// <summary>
        /// 停止主循环
        /// </summary>
        public void Stop()
        {
            try
            {
                // Acts only after a successful Start. Both threads are aborted and their fields
                // cleared, so a later Start creates fresh threads and fresh loop state.
                if (this.thrd != null && IsStart)
                {
                    this.thrd.Abort();
                    this.thrd = null;
                    this.cmdThrd.Abort();
                    this.cmdThrd = null;
                    IsStart = false;
                }
            }
            catch (System.Exception ex)
            {
                OnSocketMessage("[StopThreadException]" + ex.Message);
            }
        }

        /// <summary>
        /// 主循环核心程序
        /// </summary>
        private void MainProduce()
        {
            //首先完成请求设备编码
            bool besendcode = true;
            //实时数据发送计数
            int Sendtime15 = 280;  //每隔280秒发送一次实时
            // Holds the last minute in which the five-minute block ran. Starting at 5 means a
            // first pass that falls in minute 5 skips the block.
            int Sendtime5 = 5;
            // Holds the last minute in which the configuration was reloaded. Starting at 3 means a
            // first pass in minute 3 skips the reload; the constructor has already read it.
            int SendserverConfig = 3;
            // -1 matches no minute, so the first even minute after start always sends.
            int Sendtime2 = -1;
            // Counts the one-second pauses after minute, hour and daily data sends, so the next
            // pass can take them off the 280-second countdown.
            int realDataCommandIntervalCount = 0;
            // One executer serves every scheduled command; each block points CurCommand at its
            // command before asking for a CP.
            GB212CommandExcuter excuter = new GB212CommandExcuter(null);
            while (true)
            {
                try
                {
                    // Every pass starts with this wait, so each schedule below has a resolution of
                    // about 10 seconds plus the time spent sending.
                    Thread.Sleep(10000);  //10秒钟进行一次主系统发送

                    #region 每3分钟重新读取远程服务器配置
                    // A minute lasts long enough for up to six passes, so storing the minute makes
                    // each minute-based block run once per matching minute. For example, the first
                    // pass in minute 9 reloads and stores 9, and the later passes in minute 9
                    // skip.
                    if (DateTime.Now.Minute % 3 == 0)
                    {
                        if (SendserverConfig != DateTime.Now.Minute)
                        {
                            SendserverConfig = DateTime.Now.Minute;
                            InitServerConfig();
                        }
                    }
                    #endregion

                    #region 启用上传通讯的数据传除中心上传协议
                    // With uploading disabled the pass has still reloaded the configuration above,
                    // so setting InUse to 1 in the table takes effect within about three minutes.
                    if (!InUse)
                    {
                        continue; //不必通讯时，不上传。
                    }
                    if (!IsConnected)
                    {
                        // The pass goes on whatever Connect returns, and the sends below still
                        // run.
                        Connect();
                    }
                    //每轮等待10秒，另加上一轮数据上传后各等待的1秒
                    Sendtime15 -= 10 + realDataCommandIntervalCount;
                    // Example: with no extra sends the countdown goes 280, 270 and so on down to
                    // 0, and reaches -10 on the 29th active pass, which sends 9015. A pass that
                    // sent minute, hour and daily data takes 3 more seconds off on the next pass.
                    realDataCommandIntervalCount = 0;
                    #endregion

                    #region 首次使用自动上传就发设备编码
                    if (besendcode)
                    {
                        // The flag is cleared before sending, so 2081 goes out once per thread
                        // run, on its first active pass, whether or not that send succeeds.
                        besendcode = false;
                        GB212Command cmd = CreateCommand("2081", String.Empty);
                        excuter.CurCommand = cmd;
                        cmd.CP = excuter.GetCP_2081();
                        SendCommand(cmd);
                    }
                    #endregion

                    #region 280秒发送实时执行命令
                    if (Sendtime15 < 0)
                    {
                        // The countdown restarts at 280 here. 9015 is sent with an empty CP.
                        Sendtime15 = 280;
                        GB212Command cmd = CreateCommand("9015", String.Empty);
                        SendCommand(cmd);
                    }
                    #endregion

                    #region 5分钟发送上下限，以及发送均值数据
                    // Runs once in each minute divisible by five. Each 2011 command is sent only
                    // when its CP is non-empty and is followed by a one-second pause.
                    if (DateTime.Now.Minute % 5 == 0)
                    {
                        if (Sendtime5 != DateTime.Now.Minute)
                        {
                            Sendtime5 = DateTime.Now.Minute;

                            //发送上下限
                            GB212Command cmd = CreateCommand("2011", String.Empty);
                            excuter.CurCommand = cmd;
                            cmd.CP = excuter.GetCP_2011(String.Empty);
                            if (!String.IsNullOrEmpty(cmd.CP))
                            {
                                SendCommand(cmd);
                                Thread.Sleep(1000);
                            }

                            //发送4周期上下限
                            cmd = CreateCommand("2011", String.Empty);
                            excuter.CurCommand = cmd;
                            cmd.CP = excuter.GetCP_2011_Cycle4();
                            if (!String.IsNullOrEmpty(cmd.CP))
                            {
                                SendCommand(cmd);
                                Thread.Sleep(1000);
                            }

                            //发送分钟数据
                            cmd = new GB212Command();
                            excuter.CurCommand = cmd;
                            string cp = excuter.GetCP_2062(String.Empty);
                            if (!string.IsNullOrEmpty(cp))
                            {
                                cmd = CreateCommand("2062", cp);
                                SendCommand(cmd);
                                // Only these three data sends add their pause to
                                // realDataCommandIntervalCount; the pauses after 2011 and 2061 are
                                // not counted.
                                realDataCommandIntervalCount += 1;
                                Thread.Sleep(1000);
                            }
                            //发送小时数据
                            cp = excuter.GetCP_2065(String.Empty);
                            if (!String.IsNullOrEmpty(cp))
                            {
                                cmd = CreateCommand("2065", cp);
                                SendCommand(cmd);
                                realDataCommandIntervalCount += 1;
                                Thread.Sleep(1000);
                            }
                            //发送日均值数据
                            cp = excuter.GetCP_2066(String.Empty);
                            if (!String.IsNullOrEmpty(cp))
                            {
                                cmd = CreateCommand("2066", cp);
                                SendCommand(cmd);
                                realDataCommandIntervalCount += 1;
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    #endregion

                    #region 每2分钟发送2061
                    DataTable data = DbHelperSQL.Query("Select Distinct item.Item_GCode from [EquipItem],Item where Ei_ItemID = item.Item_ID").Tables[0];
                    // Runs once in each even minute. Both 2061 commands are sent without checking
                    // whether their CP is empty.
                    if (DateTime.Now.Minute % 2 == 0)  //每逢偶数分钟触发
                    {
                        if (DateTime.Now.Minute != Sendtime2)
                        {
                            Sendtime2 = DateTime.Now.Minute;

                            //发送2061
                            GB212Command cmd = CreateCommand("2061", String.Empty);
                            excuter.CurCommand = cmd;
                            cmd.CP = excuter.GetCP_2061(String.Empty);
                            SendCommand(cmd);
                            Thread.Sleep(1000);

                            //发送2061_4周期
                            cmd = CreateCommand("2061", String.Empty);
                            excuter.CurCommand = cmd;
                            cmd.CP = excuter.GetCP_2061Cycle4();
                            SendCommand(cmd);
                            Thread.Sleep(1000);
                        }
                    }
                    #endregion
                }
                catch (System.Exception ex)
                {
                    // Any exception in a pass is reported, and the loop goes on with the next
                    // 10-second wait. Only an exception whose message equals this text is
                    // rethrown, which ends the thread.
                    OnSocketMessage("[ProduceRunException]" + ex.Message);
                    if (ex.Message == "正在中止线程。") //主动引发的线程已被停止异常，请向上传递
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// 平台命令处理循环：回复9011，执行命令，需要时回复应答，再回复9012
        /// </summary>
        private void CommandProduce()
        {
            while (true)
            {
                // A command queued by Client_ServerDataOver waits up to about one second before it
                // is handled.
                Thread.Sleep(1000);  //1秒钟处理一次平台命令
                List<GB212Command> cmds;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockPool, ref lockTaken);
                    // The queue is copied and cleared under lockPool, and the copy is handled
                    // outside the lock, so receiving can keep queuing while commands run and are
                    // answered.
                    cmds = new List<GB212Command>(toHandleCommandPool);
                    toHandleCommandPool.Clear();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(lockPool);
                }
                foreach (GB212Command cmd in cmds)
                {
                    try
                    {
                        // For each command the order is: receive acknowledgement, execution, the
                        // executer's response when needResponse is set, then the reply built from
                        // the execution result.
                        SendCommand(cmd.GetReciveReturn());
                        bool needResponse;
                        GB212Command responseCommand;
                        En_ActionResult result = new GB212CommandExcuter(cmd).ExcuteCommand(out needResponse, out responseCommand);
                        if (needResponse)
                        {
                            SendCommand(responseCommand);
                        }
                        SendCommand(cmd.GetExeReturn(result));
                    }
                    catch (System.Exception ex)
                    {
                        // A failing command is reported and skipped, and the rest of the batch
                        // still runs.
                        OnSocketMessage("[ExcuteCommandException]" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 上传一条质控命令
        /// </summary>
        /// <param name="dataid">命令在质控命令表中的ID</param>
        public void ToUploadQulityData(int dataid)
        {
            int recordtype;
            UploadDataResult obj = this.GetQualityData(dataid, out recordtype);
            // GetQualityData returns null with recordType -1 unless exactly one matching row
            // exists, so both checks guard the upload.
            if (obj != null && recordtype >= 0)
            {
                GB212Command cmd = new GB212Command();
                GB212CommandExcuter excuter = new GB212CommandExcuter(null);
                string cn = String.Empty;
                // The executer picks the CN from recordType and returns it through cn. An empty CP
                // means nothing is sent.
                string cp = excuter.GetCP_QulityRecord(recordtype, obj, out cn);
                if (!String.IsNullOrEmpty(cp))
                {
                    cmd = CreateCommand(cn, cp);
                    SendCommand(cmd);
                }
            }
        }


        /// <summary>
        /// 上传一条手动质控命令
        /// </summary>
        /// <param name="dataid">命令在手动质控命令表中的ID</param>
        /// <param name="rd_type">质控类型</param>
        public void ToUploadQulityDataHD(int dataid, int rd_type)
        {
            GB212Command cmd = new GB212Command();
            GB212CommandExcuter excuter = new GB212CommandExcuter(null);
            // Type 2 is built by GetCP_2063_HD straight from the record id and always goes out as
            // 2063. Other types read the row here and let the executer choose the CN.
            if (rd_type == 2)
            {
                string cp = excuter.GetCP_2063_HD(dataid);
                if (!String.IsNullOrEmpty(cp))
                {
                    cmd = CreateCommand("2063", cp);
                    SendCommand(cmd);
                }
            }
            else
            {
                UploadDataResult obj = this.GetQualityDataHD(dataid);
                if (obj != null)
                {
                    string cn = String.Empty;
                    string cp = excuter.GetCP_QulityRecordHD(rd_type, obj, out cn);
                    if (!String.IsNullOrEmpty(cp))
                    {
                        cmd = CreateCommand(cn, cp);
                        SendCommand(cmd);
                    }
                }
            }
        }

        /// <summary>
        /// 上传一条多参数质控命令
        /// </summary>
        /// <param name="dataid">命令在质控命令表中的ID</param>
        public void ToUploadQulityData5Params(int dataid)
        {
            int recordtype;
            UploadDataResult obj = this.GetQualityData5Params(dataid, out recordtype);
            // Same flow as ToUploadQulityData, but reading from QualityData5Params and building
            // the CP with GetCP_QulityRecord5Params.
            if (obj != null && recordtype >= 0)
            {
                GB212Command cmd = new GB212Command();
                GB212CommandExcuter excuter = new GB212CommandExcuter(null);
                string cn = String.Empty;
                string cp = excuter.GetCP_QulityRecord5Params(recordtype, obj, out cn);
                if (!String.IsNullOrEmpty(cp))
                {
                    cmd = CreateCommand(cn, cp);
                    SendCommand(cmd);
                }
            }
        }


        /// <summary>
        /// 上传一条回收率数据
        /// </summary>
        /// <param name="dataid">回收率数据记录</param>
        public void ToUploadRecoveryData(int dataid)
        {
            MeasureRecoveryResult obj = this.GetMeasureRecoveryData(dataid);
            if (obj != null)
            {
                GB212Command cmd = new GB212Command();
                GB212CommandExcuter excuter = new GB212CommandExcuter(null);
                // Recovery data always goes out with CN 2063, whatever the record holds.
                string cn = "2063";
                string cp = excuter.GetCPByRecoveryRecord(obj);
                if (!String.IsNullOrEmpty(cp))
                {
                    cmd = CreateCommand(cn, cp);
                    SendCommand(cmd);
                }
            }
        }


        /// <summary>
        /// 创建命令
        /// </summary>
        /// <param name="cn">命令号</param>
        /// <param name="cp">命令具体参数</param>
        /// <returns>创建好的命令实例</returns>
        private GB212Command CreateCommand(string cn, string cp)
        {
            // QN is the local time down to the millisecond, 17 digits, so two commands made in the
            // same millisecond share a QN. ST and Flag are the same for every command built here,
            // and MN and PW come from the current configuration.
            return new GB212Command()
            {
                QN = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                ST = "21",
                PW = this.GB212PW,
                MN = this.GB212MN,
                Flag = "9",
                CN = cn,
                CP = cp
            };
        }

        /// <summary>
        /// 从历史质控数据中获取数据
        /// </summary>
        /// <param name="recordId">质控数据的ID号</param>
        /// <param name="recordType">质控类型</param>
        /// <returns>读取到的数据</returns>
        private UploadDataResult GetQualityData(int recordId, out int recordType)
        {
            // Assigned first, so every path that returns null leaves -1 for the caller.
            recordType = -1;

            // The join keeps only items whose Item_GCode starts with w, and the record must match
            // exactly one row.
            string sql = "Select Item_ID,Rd_Data,Rd_Standard,Item_GCode, Rd_DateTime, Rd_Type from QualityData,item Where Rd_ID =" +
                        recordId.ToString() + "  and Rd_ItemID = Item_ID and item_GCode like 'w%'"; //新的集中版质控表查询语句
            DataSet ds = DbHelperSQL.Query(sql);
            // Zero or several rows both give null. A DBNull in any column read below makes Convert
            // throw to the caller.
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count == 1)
            {
                UploadDataResult obj = new UploadDataResult();
                obj.DataTime = Convert.ToDateTime(ds.Tables[0].Rows[0]["Rd_DateTime"]);
                obj.Data = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Data"]);
                obj.ItemCode = ds.Tables[0].Rows[0]["Item_GCode"].ToString();
                obj.ItemID = Convert.ToInt32(ds.Tables[0].Rows[0]["Item_ID"]);
                obj.StandardValue = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Standard"]);
                recordType = Convert.ToInt32(ds.Tables[0].Rows[0]["Rd_Type"]);
                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 从历史手动质控数据中获取数据
        /// </summary>
        /// <param name="recordId">质控数据的ID号</param>
        /// <returns>读取到的数据</returns>
        private UploadDataResult GetQualityDataHD(int recordId)
        {
            // Same lookup as GetQualityData, against QualityData_Hand; the record type comes from
            // ToUploadQulityDataHD's caller instead of the row.
            string sql = "Select Item_ID,Rd_Data,Rd_Standard,Item_GCode, Rd_DateTime, Rd_Type from QualityData_Hand,item Where Rd_ID =" +
                        recordId.ToString() + "  and Rd_ItemID = Item_ID and item_GCode like 'w%'"; //新的集中版质控表查询语句
            DataSet ds = DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count == 1)
            {
                UploadDataResult obj = new UploadDataResult();
                obj.DataTime = Convert.ToDateTime(ds.Tables[0].Rows[0]["Rd_DateTime"]);
                obj.Data = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Data"]);
                obj.ItemCode = ds.Tables[0].Rows[0]["Item_GCode"].ToString();
                obj.ItemID = Convert.ToInt32(ds.Tables[0].Rows[0]["Item_ID"]);
                obj.StandardValue = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Standard"]);
                return obj;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 从历史多参数质控数据中获取数据
        /// </summary>
        /// <param name="recordId">质控数据的ID号</param>
        /// <param name="recordType">质控类型</param>
        /// <returns>读取到的数据</returns>
        private UploadDataResult GetQualityData5Params(int recordId, out int recordType)
        {
            recordType = -1;

            // Same lookup and same single-row rule as GetQualityData, against QualityData5Params.
            string sql = "Select Item_ID,Rd_Data,Rd_Standard,Item_GCode, Rd_DateTime, Rd_Type from QualityData5Params,item Where Rd_ID =" +
                        recordId.ToString() + "  and Rd_ItemID = Item_ID and item_GCode like 'w%'"; //新的集中版质控表查询语句
            DataSet ds = DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count == 1)
            {
                UploadDataResult obj = new UploadDataResult();
                obj.DataTime = Convert.ToDateTime(ds.Tables[0].Rows[0]["Rd_DateTime"]);
                obj.Data = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Data"]);
                obj.ItemCode = ds.Tables[0].Rows[0]["Item_GCode"].ToString();
                obj.ItemID = Convert.ToInt32(ds.Tables[0].Rows[0]["Item_ID"]);
                obj.StandardValue = Convert.ToSingle(ds.Tables[0].Rows[0]["Rd_Standard"]);
                recordType = Convert.ToInt32(ds.Tables[0].Rows[0]["Rd_Type"]);
                return obj;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 从历史回收率数据中获取数据
        /// </summary>
        /// <param name="recordid">回收率数据ID号</param>
        /// <returns>回收率实验数据</returns>
        private MeasureRecoveryResult GetMeasureRecoveryData(int recordid)
        {
            // Finds the recovery record by its AutoID column, with the same item join and w prefix
            // filter. Exactly one row is required.
            string sql = "Select Item_ID,Item_GCode,C0,C1,C2,V0,V1,RD_DataTime from MeasureRecovery,item Where AutoID = " + recordid.ToString() +
                         " and Rd_ItemID = Item_ID and item_GCode like 'w%'";
            DataSet ds = DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count == 1)
            {
                MeasureRecoveryResult obj = new MeasureRecoveryResult();
                obj.DataTime = Convert.ToDateTime(ds.Tables[0].Rows[0]["RD_DataTime"]);
                obj.ItemCode = ds.Tables[0].Rows[0]["Item_GCode"].ToString();
                obj.ItemID = Convert.ToInt32(ds.Tables[0].Rows[0]["Item_ID"]);
                // C0, C1, C2, V0 and V1 are copied as floats; a DBNull in any of them throws to
                // the caller.
                obj.C0 = Convert.ToSingle(ds.Tables[0].Rows[0]["C0"]);
                obj.C1 = Convert.ToSingle(ds.Tables[0].Rows[0]["C1"]);
                obj.C2 = Convert.ToSingle(ds.Tables[0].Rows[0]["C2"]);
                obj.V0 = Convert.ToSingle(ds.Tables[0].Rows[0]["V0"]);
                obj.V1 = Convert.ToSingle(ds.Tables[0].Rows[0]["V1"]);
                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 按照指定测量时间手动发送上下限命令
        /// </summary>
        /// <param name="measureTime">测量开始时间</param>
        public void ToUploadMeasureData(DateTime measureTime)
        {
            // Runs on the caller's thread, including the one-second pause after a send.
            GB212CommandExcuter excuter = new GB212CommandExcuter(null);
            GB212Command cmd = CreateCommand("2011", null);
            excuter.CurCommand = cmd;
            // BeginTime and EndTime are both the given moment in yyyyMMddHHmmss, so the requested
            // range is that single time.
            cmd.CP = excuter.GetCP_2011("BeginTime=" + measureTime.ToString("yyyyMMddHHmmss") + ";EndTime=" + measureTime.ToString("yyyyMMddHHmmss"));
            if (!String.IsNullOrEmpty(cmd.CP))
            {
                SendCommand(cmd);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 发送上传命令
        /// </summary>
        /// <param name="cmd">发送的命令</param>
        private void SendCommand(GB212Command cmd)
        {
            try
            {
                // Formatting runs outside the lock. Only the hand-off to the client is serialized
                // on lockClient, which both loops and the public upload methods share.
                SocketCommand command = new SocketCommand(protocol.GetCommandProtocol(cmd));
                command.Action = SocketAction.WriteData;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(lockClient, ref lockTaken);
                    client.ToSendData(command);
                }
                finally
                {
                    if (lockTaken) 
                        Monitor.Exit(lockClient);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are reported through SocketThreadMessage and not rethrown, so callers
                // cannot tell from the call that a send failed.
                OnSocketMessage("[SendCommandException]" + ex.Message);
            }
        }

        /// <summary>
        /// 表示线程
        /// </summary>
        private Thread thrd;

        /// <summary>
        /// 平台命令处理线程
        /// </summary>
        private Thread cmdThrd;

        /// <summary>
        /// 通讯客户端
        /// </summary>
        private SocketClient client;

        /// <summary>
        /// 监控通讯协议
        /// </summary>
        private GB212Protocol protocol;

        /// <summary>
        /// 远程服务器IP
        /// </summary>
        private IPEndPoint remoteServer;



    }
}
