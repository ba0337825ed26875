/*
 * Tests instrument polling, device control, the water sampler and the serial port layer against
 * instrument endpoints started through Station.StandIn. Each test first seeds configuration rows
 * with Instrument and writes register maps as JSON with Map and the hex helpers. It then either
 * starts the whole system, or loads configuration only with Load and calls private polling methods
 * by reflection with Poll. Results are checked through database rows, DataSampled events and the
 * hex frame lines collected in Station.Lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Business;
using Business.DeviceInfors;
using Business.PortFactory;
using Common;
using DBUtility;
using Xunit;

namespace WaterStation.Tests
{
    /// <summary>
    /// 仪器与留样器（stubs/instruments.py 替身）
    /// </summary>
    public class InstrumentTests
    {
        #region 辅助

        /// <summary>加一台仪器（一个监测项目），ID同时用作仪器、协议、项目ID</summary>
        private static void Instrument(Station s, int id, string protocol, string type, string link, string addr, string code,
            string regUp = "1000", string regLen = "40", int number = 0, int version = 0)
        {
            // One id serves as the protocol, equipment, item and EquipItem key, so each instrument
            // added here maps to exactly one monitored item. The type goes into Eq_Remark and the
            // link path into Eq_ComName. Values are concatenated straight into SQL, so no argument
            // may contain a single quote.
            s.Sql("Insert into EquipProtocol(Ep_ID,Ep_Code) values (" + id + ",'" + protocol + "')");
            s.Sql("Insert into Equipment(Eq_ID,Eq_Name,Eq_ProtocolID,Eq_Remark,Eq_ComName) values (" + id + ",'dev" + id + "'," + id + ",'" + type + "','" + link + "')");
            s.Sql("Insert into Item(Item_ID,Item_Name,Item_GCode) values (" + id + ",'item" + id + "','" + code + "')");
            // Register start and length are stored as quoted strings, while number and version are
            // stored as integers. StartDevice passes version 3 to give a second ODMeasure device a
            // different protocol version.
            s.Sql("Insert into EquipItem(Ei_EqID,Ei_ItemID,Ei_addr,Ei_RegisterUp,Ei_RegisterLength,Ei_Number,Ei_ProtocalVersion) values ("
                + id + "," + id + ",'" + addr + "','" + regUp + "','" + regLen + "'," + number + "," + version + ")");
        }

        /// <summary>写寄存器表 JSON：键、值（值为JSON字面量）交替</summary>
        private static string Map(Station s, string name, params string[] pairs)
        {
            // Pairs alternate between a key and a raw JSON literal, and an odd count throws on
            // pairs[i + 1]. For example, ("0010", Q("41480000")) produces {"0010":"41480000"}.
            var items = new List<string>();
            for (int i = 0; i < pairs.Length; i += 2)
                items.Add("\"" + pairs[i] + "\":" + pairs[i + 1]);
            string path = s.File(name);
            System.IO.File.WriteAllText(path, "{" + string.Join(",", items) + "}");
            return path;
        }

        /// <summary>
        /// Wraps the text in double quotes without escaping, which makes it a JSON string literal
        /// for Map.
        /// </summary>
        private static string Q(string text) { return "\"" + text + "\""; }

        private static string Words(params int[] words)
        {
            // Each value is cast to ushort and written as four lowercase hex digits, so negative
            // values wrap around. For example, Words(2024, 1) gives "07e80001".
            return string.Concat(words.Select(w => ((ushort)w).ToString("x4")));
        }

        private static string Float(float f)
        {
            // On little-endian hosts BitConverter yields the low byte first, so the reversal gives
            // the big-endian IEEE bytes. For example, 12.5f becomes "41480000".
            return string.Concat(BitConverter.GetBytes(f).Reverse().Select(b => b.ToString("x2")));
        }

        private static string Time(DateTime t)
        {
            // Produces six words in the order year, month, day, hour, minute, second, each as a
            // plain integer rather than BCD.
            return Words(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        /// <summary>MODBUS-RTU(HSJ) 结果记录（19个寄存器）</summary>
        private static string Record(EN_DataFlag flag, DateTime t, float value, string guidByte, OrderFromEn from, ActionToDoEn action)
        {
            // Builds 1 flag word, 6 time words, 2 float words, 8 words from the 16 repeated
            // guidByte bytes, then the from and action words, for 19 registers in total. A
            // guidByte of "11" yields the 32-character "111…1" measure GUID that PollAndStore
            // asserts.
            return Words((int)flag) + Time(t) + Float(value) + string.Concat(Enumerable.Repeat(guidByte, 16)) + Words((int)from, (int)action);
        }

        /// <summary>程序加载仪器配置（StartSystem 的初始化部分，不启动轮询线程）</summary>
        private static WaterStationSystem Load()
        {
            // Invokes the non-public InitSystem so the devices are built from the seeded tables
            // without the polling threads StartSystem would run. The tests then trigger each poll
            // step themselves.
            var wss = WaterStationSystem.GetInstance();
            typeof(WaterStationSystem).GetMethod("InitSystem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wss, null);
            return wss;
        }

        private static List<MeasureDevice> Devices(WaterStationSystem wss)
        {
            // Reads the non-public instance property that holds the measuring devices built by
            // InitSystem.
            return (List<MeasureDevice>)typeof(WaterStationSystem).GetProperty("Lst_MeasureDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wss, null);
        }

        /// <summary>调用轮询循环中调用的私有方法</summary>
        private static void Poll(WaterStationSystem wss, string code, params string[] methods)
        {
            // Single throws unless exactly one device has the code. The named methods run in the
            // given order on that one device, so later steps see the state earlier ones left.
            var dev = Devices(wss).Single(x => x.DeviceCode == code);
            foreach (string m in methods)
                typeof(MeasureDevice).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dev, null);
        }

        private static object Single(string sql)
        {
            // Maps DBNull to null so Assert.Null can check that a row or value is absent. The
            // PlatformTests helper of the same name does not do this.
            object o = DbHelperSQL.GetSingle(sql);
            return DBNull.Value.Equals(o) ? null : o;
        }

        private static bool Sent(Station s, string hexStart)
        {
            // Matches the text after " < " anywhere in a logged line, so a caller may pass only a
            // frame's prefix and leave out its CRC.
            return s.Lines.Any(l => l.Contains(" < " + hexStart));
        }

        /// <summary>等程序的任务读完最后一个返回（替身关闭后伪终端号会被下一个测试重用）</summary>
        private static void Settle()
        {
            // A fixed 300 ms pause.
            System.Threading.Thread.Sleep(300);
        }

        #endregion

        /// <summary>各协议轮询入库，DataSampled；CRC错误的返回不入库且连接异常</summary>
        [Fact]
        public void PollAndStore()
        {
            using (var s = new Station())
            {
                DateTime now = DateTime.Now;
                // The LiHe block is 12 timestamp digits, then 3.25f with its two 16-bit words
                // swapped ("40500000" becomes "00004050"), then 24 zero digits. Item 4 is expected
                // to read 3.25 from it.
                string lihe = now.ToString("yyMMddHHmmss") + Float(3.25f).Substring(4) + Float(3.25f).Substring(0, 4) + new string('0', 24);
                // Each entry has the form path=protocol:address:map. The MODBUS-RTU endpoint
                // answers at addresses 1 and 2, and address 2's map adds the badcrc key, under
                // which item 2 is expected to store nothing and end in ErrorConnect.
                s.StandIn("instruments.py",
                    s.File("mb") + "=MODBUS-RTU:1:" + Map(s, "mb.json", "0010", Q(Float(12.5f))),
                    s.File("mb") + "=MODBUS-RTU:2:" + Map(s, "bad.json", "0010", Q(Float(12.5f)), "badcrc", "3"),
                    s.File("eh") + "=MODBUS-RTU(E+H):1:" + Map(s, "eh.json", "0010", Q("00004148")),
                    s.File("lihe") + "=MODBUS-RTU(LiHe):1:" + Map(s, "lihe.json", "0100", Q(lihe)),
                    s.File("hsj2") + "=HSJ-II:01:" + Map(s, "hsj2.json", "value", Q("1.23")),
                    s.File("emcc") + "=EMCC_4-20mA:1:" + Map(s, "emcc.json", "mA", "[12.0]"),
                    s.File("hsj") + "=MODBUS-RTU(HSJ):1:" + Map(s, "ouman.json", "1040", Q(
                        Record(EN_DataFlag.MeasureResult, now, 7.5f, "11", OrderFromEn.Plan, ActionToDoEn.AutoSample)
                        + Record(EN_DataFlag.Blank, now, 0.1f, "22", OrderFromEn.Plan, ActionToDoEn.水质校验))),
                    s.File("hsj") + "=MODBUS-RTU(HSJ):2:" + Map(s, "od.json", "1000", Q(
                        Record(EN_DataFlag.MeasureResult, now.AddSeconds(-1), 0.5f, "00", OrderFromEn.Plan, ActionToDoEn.工作测量)
                        + Record(EN_DataFlag.SpikeResult, now, 1.5f, "00", OrderFromEn.Plan, ActionToDoEn.水质校验))));
                Instrument(s, 1, "MODBUS-RTU", "TNTP", s.File("mb"), "1", "w01001", "0010", "02");
                Instrument(s, 2, "MODBUS-RTU", "TNTP", s.File("mb"), "2", "w01002", "0010", "02");
                // The E+H map holds "00004148", the word-swapped form of 12.5f, and item 3 is
                // asserted to read 12.5 just like item 1.
                Instrument(s, 3, "MODBUS-RTU(E+H)", "TNTP", s.File("eh"), "1", "w01003", "0010", "02");
                Instrument(s, 4, "MODBUS-RTU(LiHe)", "WaterTOC", s.File("lihe"), "1", "w01004", "0100", "0B");
                Instrument(s, 5, "HSJ-II", "TNTP", s.File("hsj2"), "01", "w01005");
                // The EMCC instrument passes "0" and "100" as register start and length with
                // number 1. The expected value of 50 matches 12 mA placed within 4–20 mA on a
                // 0–100 scale.
                Instrument(s, 6, "EMCC_4-20mA", "TNTP", s.File("emcc"), "1", "w01006", "0", "100", 1);
                Instrument(s, 7, "MODBUS-RTU(HSJ)", "Ouman", s.File("hsj"), "1", "w01018");
                Instrument(s, 8, "MODBUS-RTU(HSJ)", "ODMeasure", s.File("hsj"), "2", "w21003");
                // Each string splits at '=' into a ConfigKey and a value stored for item code
                // w21003. These rows belong to the ODMeasure device whose spike record feeds
                // MeasureRecovery.
                foreach (var kv in new[] { "MRSourceConc=100", "MRSampleVol=10", "MRSourceVol=1" })
                    s.Sql("Insert into Configs values ('" + kv.Split('=')[0] + "','w21003','" + kv.Split('=')[1] + "')");

                var wss = WaterStationSystem.GetInstance();
                var sampled = new List<int>();
                // The handler locks the list because DataSampled is raised from polling threads
                // while the test thread reads it.
                wss.DataSampled += (o, e) => { lock (sampled) sampled.Add(e.ItemID); };
                wss.StartSystem();
                try
                {
                    Func<int, object> data = item => Single("Select Rd_Data From RealTimeData Where Rd_ItemID=" + item);
                    // Waits up to 40 s until items 1 and 3–8 have real-time data, a
                    // MeasureRecovery row exists and item 2's device reports ErrorConnect.
                    Assert.True(Station.WaitFor(() => new[] { 1, 3, 4, 5, 6, 7, 8 }.All(i => data(i) != null) && Single("Select RATE From MeasureRecovery") != null
                        && Devices(wss).Single(x => x.MeasureItemID == 2).ConnectionState == DeviceConnectionState.ErrorConnect, 40000));
                    Assert.Equal(12.5, Convert.ToDouble(data(1)), 3);
                    // Item 2's reply is sent with a bad CRC, so no real-time row may exist for it.
                    Assert.Null(data(2));
                    Assert.Equal(12.5, Convert.ToDouble(data(3)), 3);
                    Assert.Equal(3.25, Convert.ToDouble(data(4)), 3);
                    Assert.Equal(1.23, Convert.ToDouble(data(5)), 3);
                    Assert.Equal(50, Convert.ToDouble(data(6)), 3);
                    Assert.Equal(7.5, Convert.ToDouble(data(7)), 3);
                    Assert.Equal(new string('1', 32), Single("Select MeasureGuid From RealTimeData Where Rd_ItemID=7"));
                    // The Ouman record flagged Blank is stored in QualityData with Rd_Type 0, not
                    // as a measurement.
                    Assert.Equal(0.1, Convert.ToDouble(Single("Select Rd_Data From QualityData Where Rd_ItemID=7 and Rd_Type=0")), 3);
                    // Of the two ODMeasure records, the MeasureResult value 0.5 becomes the
                    // real-time data, while the SpikeResult record produces the recovery rate.
                    Assert.Equal(0.5, Convert.ToDouble(data(8)), 3);
                    Assert.Equal(0.11, Convert.ToDouble(Single("Select RATE From MeasureRecovery Where RD_ItemID=8")), 3);
                    Assert.True(Station.WaitFor(() => { lock (sampled) return sampled.Contains(7) && sampled.Contains(8); }, 2000));
                }
                finally
                {
                    // Runs even when an assertion fails, stopping every device and then the system
                    // so no polling outlives this test.
                    Devices(wss).ForEach(d => d.Stop());
                    wss.StopSystem();
                }
            }
        }

        /// <summary>Ouman 状态、设置、运行日志、加标回收入库</summary>
        [Fact]
        public void AnalyserStateLogAndRecovery()
        {
            using (var s = new Station())
            {
                // The state block fills register 0x1080. Assertions read i12001=1 and i12003=80.5
                // from it, i13001 as "0-100" from the floats 0 and 100, i13006 from five time
                // words with seconds appended as "00", i13008=1.5 and i13013 from the last five
                // words.
                string state = Words(1, 0) + Float(80.5f) + Words(0) + Float(0) + Float(100) + Words(3, 60) + Float(165) + Words(15)
                    + Words(2024, 1, 2, 3, 4) + Float(0.01f) + Float(1.5f) + Float(0.05f) + Float(0.8f) + Float(0.999f) + Words(2024, 1, 3, 4, 5);
                // The log record is a 32-character flow GUID, six time words, a marks word of 1,
                // then the UTF-8 bytes of the content as hex.
                string log = new string('a', 32) + Words(2024, 1, 2, 3, 4, 5) + Words(1)
                    + string.Concat(Encoding.UTF8.GetBytes("消解完成").Select(b => b.ToString("x2")));
                // The recovery block is five time words, the floats 0.5, 1.5, 100 and 10, one word
                // of 20, then 0.11f.
                string recovery = Words(2024, 1, 2, 3, 0) + Float(0.5f) + Float(1.5f) + Float(100) + Float(10) + Words(20) + Float(0.11f);
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):1:" + Map(s, "ouman.json", "1080", Q(state), "1100", Q(log), "1140", Q(recovery)));
                Instrument(s, 7, "MODBUS-RTU(HSJ)", "Ouman", s.File("hsj"), "1", "w01018");
                var wss = Load();

                // Runs the three private poll steps once each, in this order, on w01018.
                Poll(wss, "w01018", "GetWorkState", "GetDeviceRunLog", "GetMeasureRecovery");

                Func<string, object> stateValue = code => Single("Select StateValue From DeviceStateInfor Where DeviceCode='w01018' and StateCode='" + code + "'");
                Assert.Equal("1", stateValue("i12001"));
                Assert.Equal("80.5", stateValue("i12003"));
                Assert.Equal("0-100", stateValue("i13001"));
                Assert.Equal("20240102030400", stateValue("i13006"));
                Assert.Equal("1.5", stateValue("i13008"));
                Assert.Equal("20240103040500", stateValue("i13013"));
                var row = DbHelperSQL.Query("Select Rd_FlowGuid,FlowTime,FlowContent,Marks From DeviceRunLogs Where Rd_ItemID=7").Tables[0].Rows[0];
                Assert.Equal(new object[] { new string('a', 32), "2024-01-02 03:04:05", "消解完成", "1" }, row.ItemArray);
                var rec = DbHelperSQL.Query("Select RD_DataTime,C0,C1,C2,V0,V1,RATE,C02 From MeasureRecovery Where RD_ItemID=7").Tables[0].Rows[0];
                Assert.Equal("2024-01-02 03:00:00", rec[0]);
                // Skip(1) drops RD_DataTime, and rounding to 3 places absorbs float-to-double
                // error. RATE is 0.115, which is not in the map and equals (1.5×11 −
                // 0.5×10)/(100×1). The device's own 0.11 lands in C02.
                Assert.Equal(new[] { 0.5, 1.5, 100, 10, 1, 0.115, 0.11 }, rec.ItemArray.Skip(1).Select(x => Math.Round(Convert.ToDouble(x), 3)).ToArray());

                // Reading the same log record again, with the same flow GUID, must leave exactly
                // one DeviceRunLogs row.
                Poll(wss, "w01018", "GetDeviceRunLog");
                Assert.Equal(1, Convert.ToInt32(Single("Select Count(*) From DeviceRunLogs")));
            }
        }

        /// <summary>StartDevToDo 的启动帧到达仪器，运行日志记录结果</summary>
        [Fact]
        public void StartDevice()
        {
            using (var s = new Station())
            {
                // All three addresses share one endpoint and have no register maps.
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):1", s.File("hsj") + "=MODBUS-RTU(HSJ):2", s.File("hsj") + "=MODBUS-RTU(HSJ):3");
                Instrument(s, 7, "MODBUS-RTU(HSJ)", "Ouman", s.File("hsj"), "1", "w01018");
                Instrument(s, 8, "MODBUS-RTU(HSJ)", "ODMeasure", s.File("hsj"), "2", "w21003");
                // w21011 shares address 2 with w21003 but uses protocol version 3. Its MRSourceVol
                // of 2.5 is the value sent in the multi-register write checked below.
                Instrument(s, 9, "MODBUS-RTU(HSJ)", "ODMeasure", s.File("hsj"), "2", "w21011", version: 3);
                s.Sql("Insert into Configs values ('MRSourceVol','w21011','2.5')");
                var wss = Load();
                string info = "平台指令";

                // Only the first call's return value is asserted. Completion of all three starts
                // is judged by the three run-log rows.
                Assert.True(wss.StartDevToDo("w01018", State_i12001.Measuring, ActionToDoEn.工作测量, OrderFromEn.平台, ref info));
                wss.StartDevToDo("w21003", State_i12001.启动, ActionToDoEn.工作测量, OrderFromEn.平台, ref info);
                wss.StartDevToDo("w21011", State_i12001.StandSample, ActionToDoEn.水质校验, OrderFromEn.平台, ref info);

                Assert.True(Station.WaitFor(() => Convert.ToInt32(Single("Select Count(*) From DeviceRunLogs")) == 3, 15000));
                Assert.Equal("[平台指令][Measuring]->[启动成功]", Single("Select FlowContent From DeviceRunLogs Where Rd_ItemID=7"));
                Assert.Equal("[平台指令][启动]->[启动成功]", Single("Select FlowContent From DeviceRunLogs Where Rd_ItemID=8"));
                // These prefixes include the CRC bytes, so the entire frame must match.
                Assert.True(Sent(s, "01 06 00 19 02 01 98 ad"));
                Assert.True(Sent(s, "01 06 00 21 00 01 18 00"));
                Assert.True(Sent(s, "02 06 00 21 00 0a"));
                // 加标体积：写3个寄存器（0x006E，2.5 按CDAB），发往仪器地址
                Assert.True(Sent(s, "02 10 00 00 00 03 06 00 6e 00 00 40 20"));
                // Three write frames with this prefix must be logged.
                Assert.True(Station.WaitFor(() => s.Lines.Count(l => l.StartsWith("hsj > 02 10 00 00 00 03 06")) == 3, 5000));
                // Waits for the program's tasks to read their last reply before the endpoint is
                // closed.
                Settle();
            }
        }

        /// <summary>HSJ-II 数据帧过短时校验返回错误；计划项目按完整ID匹配（13不含3）</summary>
        [Fact]
        public void ShortFrameAndPlanItemIds()
        {
            using (var s = new Station())
            {
                // CheckResponse must reject this HSJ-II frame because it is too short.
                Assert.False(new Business.Protocals.HSJProtocol().CheckResponse(Encoding.ASCII.GetBytes(">010002401020304" + "1N\r")));

                Instrument(s, 3, "MODBUS-RTU(HSJ)", "Ouman", s.File("none"), "1", "w01003");
                // Both plans use the Zero channel, at hour 10 with items "13," and at hour 11 with
                // items "3,13,". Item 3 must match only the hour-11 plan.
                s.Sql("Insert into MeasurePlan(StartHour,MeasureChannel,MeaItems) values (10,'Zero','13,'),(11,'Zero','3,13,')");
                var dev = Devices(Load()).Single();
                MethodInfo check = typeof(MeasureDevice).GetMethod("CheckIsPlanHour", BindingFlags.NonPublic | BindingFlags.Instance);
                // Calls CheckIsPlanHour with ZeroAuto, a time five minutes past the given hour
                // today, and null as the third argument.
                Func<int, bool> planned = hour => (bool)check.Invoke(dev, new object[] { QulityDataType.ZeroAuto, DateTime.Today.AddHours(hour).AddMinutes(5), null });
                Assert.False(planned(10));
                Assert.True(planned(11));
            }
        }

        /// <summary>读取、同步仪器时钟</summary>
        [Fact]
        public void DeviceClock()
        {
            using (var s = new Station())
            {
                // Register 0x0012 holds six time words for 2024-01-02 03:04:05.
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):1:" + Map(s, "ouman.json", "0012", Q(Words(2024, 1, 2, 3, 4, 5))));
                Instrument(s, 7, "MODBUS-RTU(HSJ)", "Ouman", s.File("hsj"), "1", "w01018");
                var wss = Load();

                // 20250607080910 must go out as a function 0x10 write of 6 registers (0x0c bytes)
                // at 0x0012: 07e9 0006 0007 0008 0009 000a.
                Assert.True(wss.SyncDeviceTime("w01018", "20250607080910"));
                Assert.True(Station.WaitFor(() => s.Lines.Any(l => l.StartsWith("hsj > 01 10 00 12 00 06 0c 07 e9 00 06 00 07 00 08 00 09 00 0a"))));
                // The time read back is the map's value, formatted as yyyyMMddHHmmss.
                Assert.Equal("20240102030405", wss.GetDeviceTime("w01018"));
            }
        }

        /// <summary>上报仪器状态与设置，修改设置（ODMeasure）</summary>
        [Fact]
        public void ReportAndChangeSettings()
        {
            using (var s = new Station())
            {
                // Swaps the two words of the big-endian float, so 50f ("42480000") becomes
                // "00004248".
                Func<float, string> cdab = f => Float(f).Substring(4) + Float(f).Substring(0, 4);
                // Maps are provided at 0x1083, 0x10a0 and 0x10c2, holding the words and CDAB
                // floats that the settings assertions read back.
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):2:" + Map(s, "od.json",
                    "1083", Q(Words(0, 0)),
                    "10a0", Q(Words(3, 160, 30) + Words(0, 0) + cdab(50) + cdab(1.5f) + cdab(0.02f)),
                    "10c2", Q(cdab(0.998f) + "00500000" + cdab(0.7f) + new string('0', 24) + cdab(0.03f))));
                Instrument(s, 8, "MODBUS-RTU(HSJ)", "ODMeasure", s.File("hsj"), "2", "w21003");
                // Seeds an empty i13003 row, which the final assertion expects to read as 30 after
                // SaveAttributeSettings runs.
                s.Sql("Insert into DeviceStateInfor(DeviceCode,StateCode,StateValue) values ('w21003','i13003','')");
                var wss = Load();
                // Sets the work state directly before polling.
                Devices(wss)[0].WorkState = State_i12001.Measuring;

                Poll(wss, "w21003", "GetWorkState");

                // The state string has the form "PolId=code,key-Info=value,...;". Passing a state
                // code limits the string to that single entry.
                Assert.Equal("PolId=w21003,i12001-Info=0,i12002-Info=0,i12003-Info=80,i12031-Info=0;", wss.GetMeasureDeviceRunState("w21003"));
                Assert.Equal("PolId=w21003,i12003-Info=80;", wss.GetMeasureDeviceRunState("w21003", "i12003"));
                string settings = wss.GetMeasureDeviceSettingInfor("w21003");
                Assert.Contains("i13001-Info=50,i13002-Info=3,", settings);
                Assert.Contains("i13007-Info=0.02,i13008-Info=1.5,i13009-Info=0.03,i13010-Info=0.7,i13011-Info=0.998,", settings);

                // The new value appears in the settings string at once, but reaches
                // DeviceStateInfor only when SaveAttributeSettings is polled.
                Assert.True(wss.UpdateSettingsToDevice("w21003", "i13003", "30"));
                Assert.Contains("i13003-Info=30,", wss.GetMeasureDeviceSettingInfor("w21003"));
                Poll(wss, "w21003", "SaveAttributeSettings");
                Assert.Equal("30", Single("Select StateValue From DeviceStateInfor Where DeviceCode='w21003' and StateCode='i13003'"));
            }
        }

        /// <summary>控制仪器模块的帧</summary>
        [Fact]
        public void ControlModule()
        {
            using (var s = new Station())
            {
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):1");
                Instrument(s, 7, "MODBUS-RTU(HSJ)", "Ouman", s.File("hsj"), "1", "w01018");
                var wss = Load();

                // Raw numbers are cast to the enums, and the expected frame carries 0x30 as the
                // register and 02 01 as the value.
                Assert.True(wss.ControlDevEletricToDo("w01018", (EletricCtrlTargetEn)0x30, (EletricCtrlActionEn)1, 2));
                Assert.True(Station.WaitFor(() => s.Lines.Any(l => l.StartsWith("hsj > 01 06 00 30 02 01"))));
                Settle();
            }
        }

        /// <summary>留样器留样、排空、AA命令</summary>
        [Fact]
        public void WaterSampler()
        {
            using (var s = new Station())
            {
                // The sampler answers at address 3, and register 0000 holds ff00.
                s.StandIn("instruments.py", s.File("sampler") + "=SAMPLER:3:" + Map(s, "sampler.json", "0000", Q("ff00")));
                SqliteConfig.SetConfig("SamplePort", s.File("sampler"));
                // SampleLastTime is set to 1.
                SqliteConfig.SetConfig("SampleLastTime", "1");
                var sampler = WaterSamplerDevice.GetInstance();
                Func<int> records = () => Convert.ToInt32(Single("Select Count(*) From SamplerRecord"));

                // A sampling run must log two records, the previous result and the start for
                // bottle 1, and send the read, coil and register frames asserted below.
                sampler.TaskToSampleOrOut(true);
                Assert.True(Station.WaitFor(() => records() == 2));
                Assert.True(Sent(s, "03 04 00 00 00 01 30 28"));
                Assert.True(Sent(s, "03 05 00 01 ff 00 dc 18"));
                Assert.True(Sent(s, "03 06 00 02 00 0a a9 ef"));
                Assert.Equal("上次留样结果：成功", Single("Select RecordContents From SamplerRecord Order By AutoID limit 1"));
                Assert.Equal("留样器启动成功：【留样】瓶号[1]", Single("Select RecordContents From SamplerRecord Order By AutoID desc limit 1"));

                // A drain run adds a third record for bottle 2 and stores "2" under the key
                // SamleLastBottle, spelled as shown.
                sampler.TaskToSampleOrOut(false);
                Assert.True(Station.WaitFor(() => records() == 3));
                Assert.Equal("留样器启动成功：【排空】瓶号[2]", Single("Select RecordContents From SamplerRecord Order By AutoID desc limit 1"));
                Assert.True(Sent(s, "03 06 00 00 00 03"));
                Assert.True(Sent(s, "03 05 00 02 00 00"));
                Assert.Equal("2", SqliteConfig.GetConfig("SamleLastBottle"));

                sampler.TaskToDoSample();
                // Each of TaskToDoSample and TaskToInitSample adds one "sampler > cc dd" line, so
                // the counts reach 1 and then 2.
                Assert.True(Station.WaitFor(() => s.Lines.Count(l => l == "sampler > cc dd") == 1));
                sampler.TaskToInitSample();
                Assert.True(Station.WaitFor(() => s.Lines.Count(l => l == "sampler > cc dd") == 2));
                Assert.True(Sent(s, "aa 39 31 bb"));
            }
        }

        /// <summary>串口代理：打不开、空命令不发送、无返回</summary>
        [Fact]
        public void PortResults()
        {
            using (var s = new Station())
            {
                s.StandIn("instruments.py", s.File("hsj") + "=MODBUS-RTU(HSJ):1");
                byte[] read;
                var ports = PortFactories.GetInstance();
                // A missing port gives CantOpen.
                Assert.Equal(SerialPortResult.CantOpen, ports.PortToWork(s.File("none"), new byte[] { 1 }, false, out read));
                // A null command gives UnKnow.
                Assert.Equal(SerialPortResult.UnKnow, ports.PortToWork(s.File("hsj"), null, false, out read));
                // A frame with a zero CRC gives NoReturn.
                Assert.Equal(SerialPortResult.NoReturn, ports.PortToWork(s.File("hsj"), new byte[] { 1, 3, 0, 0, 0, 1, 0, 0 }, false, out read));
                // The frame with the correct CRC 84 0A gives Success and fills read.
                Assert.Equal(SerialPortResult.Success, ports.PortToWork(s.File("hsj"), new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, false, out read));
                Assert.Equal("01-03-02-00-00-B8-44", BitConverter.ToString(read));
                // Only the last two calls produce "hsj <" lines.
                Assert.Equal(2, s.Lines.Count(l => l.StartsWith("hsj <")));
            }
        }
    }
}
