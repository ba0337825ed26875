/*
 * Drives the station's HJ 212 link against a platform process started with Station.StandIn. Open
 * reads the process's listening port from its "ready" line, stores it as the upload server, starts
 * the system and can connect SocketThread 1 at once. Command writes complete HJ 212 command lines
 * to the process's standard input, and Frames parses every logged "< " line into QN, CN and CP.
 * Answer checks the 9011 acknowledgement, the optional reply and the 9012 result. Each test calls
 * Close in finally so the singleton system and socket thread are stopped before the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Business;
using Business.NetClient;
using DBUtility;
using Xunit;

namespace WaterStation.Tests
{
    /// <summary>
    /// HJ 212 平台链路与平台命令：站点连到 stubs/hj212platform.py
    /// </summary>
    public class PlatformTests
    {
        /// <summary>收到的一帧（替身打印的 "&lt; DATA"）</summary>
        private class Frame
        {
            /// <summary>
            /// These hold the QN and CN from the frame header and the CP text between
            /// "CP=&amp;&amp;" and the last "&amp;&amp;".
            /// </summary>
            public string QN, CN, CP;
        }

        /// <summary>启动平台替身，配置上传服务器，启动站点；connect时立即连接（不等主循环的10秒）</summary>
        private static Process Open(Station station, bool connect = true)
        {
            Process platform = station.StandIn("hj212platform.py", "0");
            // The port is the text after the first six characters of the first "ready" line.
            string port = station.Lines.First(x => x.StartsWith("ready")).Substring(6);
            // The MN code and password must equal the MN and PW that Command puts in each command
            // line.
            station.Sql("Insert Into TB_UploadServerConfig (ServerIP,ServerPort,InUse,MNCode,MNPass) Values ('127.0.0.1'," + port + ",1,'MN0001','123456')");
            WaterStationSystem.GetInstance().StartSystem();
            // Connects immediately instead of waiting about 10 s for the main loop to connect.
            if (connect)
                Assert.True(SocketThread.GetInstance(1).Connect());
            return platform;
        }

        private static void Close()
        {
            WaterStationSystem.GetInstance().StopSystem();
            // Stops the system scheduler and then the platform socket thread.
            SocketThread.GetInstance(1).Stop();
        }

        private static List<Frame> Frames(Station station)
        {
            var frames = new List<Frame>();
            foreach (string line in station.Lines.Where(x => x.StartsWith("< ")))
            {
                // A "< " line without "CP=&&" makes IndexOf return -1, and Substring then throws.
                // A header key that appears twice makes ToDictionary throw.
                int cp = line.IndexOf("CP=&&");
                // Takes the text between "< " and "CP=&&", splits it on ';' and keeps the
                // key=value parts. For example, "QN=1;ST=21;CN=2081;" gives QN "1" and CN "2081".
                var head = line.Substring(2, cp - 2).Split(';').Where(x => x.Contains("="))
                    .ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
                frames.Add(new Frame { QN = head["QN"], CN = head["CN"], CP = line.Substring(cp + 5, line.LastIndexOf("&&") - cp - 5) });
            }
            return frames;
        }

        /// <summary>
        /// 平台依次发出命令 (CN, CP)，等到最后一条的9012（命令按序执行），返回各命令收到的帧
        /// </summary>
        private static List<List<Frame>> Command(Station station, Process platform, params string[][] commands)
        {
            // Each QN is the start time in yyyyMMddHHmmss followed by a three-digit index, so the
            // commands in one call get distinct QNs in order.
            string qn0 = DateTime.Now.ToString("yyyyMMddHHmmss");
            var qns = new List<string>();
            for (int i = 0; i < commands.Length; i++)
            {
                qns.Add(qn0 + i.ToString("000"));
                // The fixed ST, PW, MN and Flag values go with the MN and password that Open
                // stores.
                platform.StandardInput.WriteLine("QN=" + qns[i] + ";ST=32;CN=" + commands[i][0] + ";PW=123456;MN=MN0001;Flag=5;CP=&&" + commands[i][1] + "&&");
            }
            platform.StandardInput.Flush();
            // Waits 5 s plus 0.5 s per command for the last command's 9012. The wait result is
            // ignored, and missing answers surface as failed assertions in Answer.
            Station.WaitFor(() => Frames(station).Any(f => f.QN == qns.Last() && f.CN == "9012"), 5000 + 500 * commands.Length);
            var frames = Frames(station);
            // Returns one list per command, in command order, holding only the frames with that
            // command's QN.
            return qns.Select(q => frames.Where(f => f.QN == q).ToList()).ToList();
        }

        /// <summary>9011在前，需要时应答（同CN），最后9012；返回应答CP（无应答为null）</summary>
        private static string Answer(List<Frame> answers, string cn, int exeRtn)
        {
            Assert.True(answers.Count > 0, "no answer to CN " + cn);
            Assert.Equal("9011", answers[0].CN);
            Assert.Equal("QnRtn=1", answers[0].CP);
            Assert.Equal("9012", answers.Last().CN);
            Assert.Equal("ExeRtn=" + exeRtn, answers.Last().CP);
            var reply = answers.Where(f => f.CN == cn).ToList();
            // At most one reply frame with the command's CN is allowed. The result is null when
            // the command sends no reply.
            Assert.True(reply.Count <= 1);
            return reply.Count == 0 ? null : reply[0].CP;
        }

        private static object Single(string sql)
        {
            // DBNull is not mapped here, so callers convert the result with ToString or Convert.
            return DbHelperSQL.GetSingle(sql);
        }

        /// <summary>测试开始时刻，整点都由它算出</summary>
        private readonly DateTime now = DateTime.Now;

        /// <summary>
        /// Every hour derives from the single now field, so inserted rows and expected DataTime
        /// strings stay in step even if the clock crosses an hour while the test runs.
        /// </summary>
        private string Hour(int hoursAgo, string format = "yyyy-MM-dd HH:00:00")
        {
            return this.now.AddHours(-hoursAgo).ToString(format);
        }

        /// <summary>监测项目 w01018，两个整点的测量值，各类质控、回收率记录</summary>
        private void StoreData(Station station)
        {
            // The real-time rows sit 5 and 1 hours back. Quality rows of types 1, 0, 2 and 3 sit
            // 2, 3, 4 and 6 hours back, and the recovery row 7 hours back. KDSpanValue 20 becomes
            // SpanValue=20.0000 in 2065 and 2066.
            station.Sql("Insert Into Item (Item_ID,Item_Name,Item_GCode) Values (1,'COD','w01018')");
            station.Sql("Insert Into RealTimeData (Rd_ItemID,Rd_DateTime,Rd_Data,Rd_Flag) Values (1,'" + Hour(5) + "',12.5,'N')");
            station.Sql("Insert Into RealTimeData (Rd_ItemID,Rd_DateTime,Rd_Data,Rd_Flag) Values (1,'" + Hour(1) + "',21.25,'N')");
            // Rd_Type 1 质控样 / 0 零点 / 2 量程 / 3 留样，各在不同时刻
            station.Sql("Insert Into QualityData (Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (1,'" + Hour(2) + "',1,5.5,5)");
            station.Sql("Insert Into QualityData (Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (1,'" + Hour(3) + "',0,0.25,0)");
            station.Sql("Insert Into QualityData (Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (1,'" + Hour(4) + "',2,19.75,20)");
            station.Sql("Insert Into QualityData (Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (1,'" + Hour(6) + "',3,8.5,8)");
            station.Sql("Insert Into Configs (ConfigKey,ItemCode,ConfigValue) Values ('KDSpanValue','w01018','20')");
            station.Sql("Insert Into MeasureRecovery (RD_ItemID,RD_DataTime,C0,C1,C2,V0,V1) Values (1,'" + Hour(7) + "',1.5,2.5,10,100,1)");
        }

        /// <summary>
        /// 启动后连接平台、发出2081；定时上传的2011/2061/2062/2065/2066所用的同一组构造（CP为空）带出存储的记录
        /// </summary>
        [Fact]
        public void StartSendsNoticeAndPeriodicPacketsCarryStoredRows()
        {
            using (var station = new Station())
            {
                StoreData(station);
                // The platform is expected to receive this stored value as the CP of 2081.
                Common.SqliteConfig.SetConfig("SystemLastStartTime", "20300101080000");
                // Does not connect here, leaving the connection to the main loop's first pass.
                var platform = Open(station, false);
                try
                {
                    // 主循环第一轮（10秒）连接并发出2081，CP为上次启动时间
                    Assert.True(Station.WaitFor(() => Frames(station).Any(f => f.CN == "2081"), 15000));
                    Assert.Equal("20300101080000", Frames(station).First(f => f.CN == "2081").CP);
                    // The second header field is "ST=…", and Substring(3) strips "ST=", so the
                    // 2081 frame must carry ST 21.
                    Assert.Equal("21", station.Lines.First(x => x.Contains("CN=2081")).Split(';')[1].Substring(3));

                    // 平台请求的应答与整5分钟/偶数分钟的定时上传用同一组构造；哪一个先带出记录都可以
                    var expected = new[]
                    {
                        new[] { "2011", "DataTime=" + Hour(1, "yyyyMMddHH0000") + ";w01018-Rtd=21.2500,w01018-Flag=N" },
                        new[] { "2061", "DataTime=" + Hour(1, "yyyyMMddHH0000") + ";w01018-Avg=21.2500,w01018-Flag=N" },
                        new[] { "2062", "DataTime=" + Hour(2, "yyyyMMddHH0000") + ";w01018-Check=5.5000,w01018-StandardValue=5.0000,w01018-Flag=N" },
                        new[] { "2065", "DataTime=" + Hour(3, "yyyyMMddHH0000") + ";w01018-Check=0.2500,w01018-StandardValue=0.0000,w01018-SpanValue=20.0000,w01018-Flag=N" },
                        new[] { "2066", "DataTime=" + Hour(4, "yyyyMMddHH0000") + ";w01018-Check=19.7500,w01018-StandardValue=20.0000,w01018-SpanValue=20.0000,w01018-Flag=N" },
                    };
                    // Each request has an empty CP, matching what the scheduled uploads build.
                    var answers = Command(station, platform, expected.Select(x => new[] { x[0], "" }).ToArray());
                    for (int i = 0; i < expected.Length; i++)
                    {
                        Answer(answers[i], expected[i][0], 1);
                        // Searches every frame with this CN, because either the scheduled upload
                        // or the reply may carry the row.
                        Assert.Contains(expected[i][1], Frames(station).Where(f => f.CN == expected[i][0]).Select(f => f.CP));
                    }
                    // Types 1, 0 and 2 are sent by 2062, 2065 and 2066 and marked uploaded. The
                    // type 3 row is not, so the count is 3.
                    Assert.Equal(3L, Convert.ToInt64(Single("Select count(*) From QualityData Where UploadFlag=1")));
                }
                finally
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// 各手动上传发出对应报文并标记已上传；指定整点的2011取该整点的值
        /// </summary>
        [Fact]
        public void ManualUploadsSendTheirPacketAndMarkTheRow()
        {
            using (var station = new Station())
            {
                StoreData(station);
                station.Sql("Insert Into QualityData_Hand (Rd_ID,Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (7,1,'" + Hour(8) + "',0,4.5,4)");
                station.Sql("Insert Into QualityData5Params (Rd_ID,Rd_ItemID,Rd_DateTime,Rd_Type,Rd_Data,Rd_Standard) Values (9,1,'" + Hour(9) + "',2,9.5,10)");
                Open(station);
                try
                {
                    var system = WaterStationSystem.GetInstance();
                    // Requests the hour 5 hours back, so 2011 must carry 12.5 rather than the
                    // newer 21.25.
                    system.ToUploadWaterData(DateTime.Parse(Hour(5)));
                    system.ToUploadQulityData(1);
                    system.ToUploadQulityDataHD(7, 0);
                    system.ToUploadQulityData5Params(9);
                    system.ToUploadRecoveryData(1);
                    Assert.True(Station.WaitFor(() => Frames(station).Count >= 5));
                    var frames = Frames(station);
                    Assert.Equal("DataTime=" + Hour(5, "yyyyMMddHH0000") + ";w01018-Rtd=12.5000,w01018-Flag=N", frames.Single(f => f.CN == "2011").CP);
                    Assert.Contains("DataTime=" + Hour(2, "yyyyMMddHH0000") + ";w01018-Check=5.5000,w01018-StandardValue=5.0000,w01018-Flag=N", frames.Where(f => f.CN == "2062").Select(f => f.CP));
                    // The hand-entered row goes out as 2062 with its flag ending in "hd".
                    Assert.Contains(frames, f => f.CN == "2062" && f.CP.Contains("w01018-Check=4.5000") && f.CP.EndsWith("-Flag=hd"));
                    Assert.Contains(frames, f => f.CN == "2066" && f.CP.StartsWith("DataTime=" + Hour(9, "yyyyMMddHH")) && f.CP.Contains("w01018-Check=9.5000"));
                    // The recovery row's C0, C1 and C2 (1.5, 2.5, 10) must appear as Water, Check
                    // and Chroma.
                    Assert.Contains(frames, f => f.CN == "2063" && f.CP.Contains("w01018-Water=1.5,w01018-Check=2.5,w01018-Chroma=10"));
                    Assert.Equal("1", Single("Select UploadFlag From QualityData Where Rd_ID=1").ToString());
                    Assert.Equal("1", Single("Select UploadFlag From QualityData_Hand Where Rd_ID=7").ToString());
                    Assert.Equal("1", Single("Select UploadFlag From QualityData5Params Where Rd_ID=9").ToString());
                    Assert.Equal("1", Single("Select UploadFlag From MeasureRecovery Where AutoID=1").ToString());
                }
                finally
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// 需要应答的命令：9011、应答（同QN同CN）、9012
        /// </summary>
        [Fact]
        public void CommandsWithReplyGetAckReplyAndResult()
        {
            using (var station = new Station())
            {
                StoreData(station);
                station.Sql("Insert Into DeviceRunLogs (Rd_ItemID,FlowTime,FlowContent) Values (0,'" + Hour(1) + "','系统启动')");
                Common.SqliteConfig.SetConfig("Lng", "120.15");
                Common.SqliteConfig.SetConfig("Lat", "30.28");
                var platform = Open(station);
                try
                {
                    // Columns are CN, request CP, and a substring the reply CP must contain. Times
                    // that vary are left open at the end of the substring.
                    var table = new[]
                    {
                        new[] { "1011", "PolId=w01018", "PolId=w01018;SystemTime=" },   // 未配置该仪器：时间为空
                        new[] { "1061", "", "RtdInterval=10" },
                        new[] { "2011", "BeginTime=" + Hour(5, "yyyyMMddHH0000") + ";EndTime=" + Hour(5, "yyyyMMddHH0000"), "DataTime=" + Hour(5, "yyyyMMddHH0000") + ";w01018-Rtd=12.5000,w01018-Flag=N" },
                        new[] { "2063", "", "DataTime=" + Hour(7, "yyyyMMddHH0000") + ";w01018-WaterTime=" },
                        new[] { "2064", "", "DataTime=" + Hour(6, "yyyyMMddHH0000") + ";w01018-WaterTime=" },
                        new[] { "3020", "PolId=w00000;InfoId=i21001", "DataTime=" + Hour(1, "yyyyMMddHH0000") + ";PolId=w00000,i21001-Info=//系统启动//" },
                        new[] { "3040", "", "RunMode=0;RtdInterval=10;RunInterval=4;SystemAlarm=0;SystemTime=" },
                        new[] { "3041", "", ";Lng=120.15;Lat=30.28" },
                    };
                    var answers = Command(station, platform, table.Select(x => new[] { x[0], x[1] }).ToArray());
                    for (int i = 0; i < table.Length; i++)
                    {
                        string reply = Answer(answers[i], table[i][0], 1);
                        Assert.True(reply != null && reply.Contains(table[i][2]), table[i][0] + ": " + reply);
                    }
                    // The 2063 and 3020 replies must also mark their source rows as uploaded.
                    Assert.Equal("1", Single("Select UploadFlag From MeasureRecovery Where AutoID=1").ToString());
                    Assert.Equal("1", Single("Select UploadFlag From DeviceRunLogs Where AutoID=1").ToString());
                }
                finally
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// 不需要应答的命令：9011、9012带执行结果及可见的效果；参数缺失答InvalidValue；
        /// 执行时抛出异常的命令不影响其后的命令
        /// </summary>
        [Fact]
        public void CommandsWithoutReplyAnswerTheirResult()
        {
            using (var station = new Station())
            {
                var platform = Open(station);
                try
                {
                    // Columns are CN, request CP and the expected ExeRtn. "-" marks the row that
                    // only receives 9011.
                    var table = new[]
                    {
                        new[] { "1011", "", "-" },                           // CP不足6个字符：抛出异常，只有9011
                        new[] { "1012", "PolId=w01018;SystemTime=20300101000000", "3" },   // 仪器不存在
                        new[] { "1062", "RtdInterval=30", "1" },
                        new[] { "3021", "PolId=w01018;InfoId=i13004;i13004-Info=5", "2" }, // 仪器不存在
                        new[] { "3042", "RunMode=", "3" },
                        new[] { "3042", "RunMode=1", "1" },
                        new[] { "3044", "", "5" },                           // 未配置PLC：视为忙
                        new[] { "3046", "", "2" },                           // 未配置PLC
                        new[] { "3056", "RunInterval=6", "1" },
                        new[] { "3057", "PumpState=1", "1" },
                        new[] { "3058", "Pump1=1", "1" },
                        new[] { "3059", "Valve2=0", "1" },
                        new[] { "3015", "", "1" },
                        new[] { "3080", "PolId=w01018", "1" },
                    };
                    var answers = Command(station, platform, table.Select(x => new[] { x[0], x[1] }).ToArray());
                    // The first command gets only 9011, yet every later command is still answered.
                    Assert.Equal(new[] { "9011" }, answers[0].Select(f => f.CN));
                    for (int i = 1; i < table.Length; i++)
                    {
                        Assert.Null(Answer(answers[i], table[i][0], int.Parse(table[i][2])));
                    }
                    var system = WaterStationSystem.GetInstance();
                    // Each assertion checks a lasting effect: 1062 sets RtdInterval, 3042 with
                    // RunMode=1 sets 定时运行, 3056 writes RunIntervalHours and 3057 writes PumpState.
                    Assert.Equal(30, system.RtdInterval);
                    Assert.Equal(Common.En_RunMode.定时运行, system.SystemRunMode);
                    Assert.Equal("6", Common.SqliteConfig.GetConfig("RunIntervalHours"));
                    Assert.Equal("1", Common.SqliteConfig.GetConfig("PumpState"));
                }
                finally
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// 发送出错后重新连接；旧连接随后关闭，新连接照常收到平台数据
        /// </summary>
        [Fact]
        public void ReconnectAfterSendErrorKeepsTheNewConnection()
        {
            // Uses a bare TcpListener on a free loopback port, without Station or the platform
            // process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = new SocketClient();
                var received = new List<string>();
                // The handler locks the list because the socket raises it on another thread.
                client.ServerRevicedDataOver += (remote, local, action, sc) => { lock (received) received.Add(Encoding.ASCII.GetString(sc.Command)); };
                client.ConnectServer((IPEndPoint)listener.LocalEndpoint);
                TcpClient first = listener.AcceptTcpClient();
                // Sending null must cause a second connection, which AcceptTcpClient waits for.
                client.ToSendData((byte[])null);
                TcpClient second = listener.AcceptTcpClient();
                // After the first connection closes, data written on the second must still reach
                // the handler, and no third connection may be pending.
                first.Close();
                Thread.Sleep(500);
                second.GetStream().Write(Encoding.ASCII.GetBytes("##0000"), 0, 6);
                Assert.True(Station.WaitFor(() => { lock (received) return received.Contains("##0000"); }, 3000));
                Assert.False(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// CN 1015 经操作系统时钟替身设置站点时间（不改真实时钟）
        /// </summary>
        [Fact]
        public void Command1015SetsTheClockThroughTheStandIn()
        {
            using (var station = new Station())
            {
                // Points the clock setting at a file in the station folder. The variable is
                // cleared in finally so later tests do not inherit it.
                Environment.SetEnvironmentVariable("KERNEL32_CLOCK", station.File("clock"));
                var platform = Open(station);
                try
                {
                    var answers = Command(station, platform, new[] { "1015", "SystemTime=20300102030405" });
                    Assert.Null(Answer(answers[0], "1015", 1));
                    // The file must record SetLocalTime with the time from the command.
                    Assert.Equal("SetLocalTime 2030-01-02 03:04:05", File.ReadAllText(station.File("clock")).Trim());
                }
                finally
                {
                    Close();
                    Environment.SetEnvironmentVariable("KERNEL32_CLOCK", null);
                }
            }
        }

        /// <summary>
        /// CN 3045 停止站点调度
        /// </summary>
        [Fact]
        public void Command3045StopsTheScheduler()
        {
            using (var station = new Station())
            {
                var platform = Open(station);
                try
                {
                    var answers = Command(station, platform, new[] { "3045", "" });
                    Assert.Null(Answer(answers[0], "3045", 1));
                    var messages = new List<string>();
                    // Subscribes after 3045 has run, so the StopSystem message shows the scheduler
                    // was already stopped.
                    WaterStationSystem.GetInstance().SystemRunMessages += (s, e) => messages.Add(e.MsgContent);
                    WaterStationSystem.GetInstance().StopSystem();
                    Assert.Contains("系统未启动运行", messages);
                }
                finally
                {
                    Close();
                }
            }
        }
    }
}
