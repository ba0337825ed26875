/*
 * Tests that drive WaterStationSystem against scripts run through Station.StandIn: plc.py for the
 * PLC, environ.py for instruments and sensors, and aircon.py for the air conditioner. Each test
 * seeds SQLite tables and config keys, then asserts on the lines the scripts record in
 * station.Lines and on DeviceRunLogs rows. The system comes from GetInstance, so every test starts
 * it with Start and tears it down with Stop in a finally block. That stops state left by one test
 * from reaching the next. Private members such as CheckTasks, thrd and FlowStateChange are reached
 * through reflection with the Hidden flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Business;
using Business.DeviceInfors;
using Business.DeviceInfors.PLC;
using Business.Protocals;
using Common;
using DBUtility;
using Xunit;

namespace WaterStation.Tests
{
    /// <summary>
    /// PLC流程、调度、环境数据、空调（stubs/plc.py、environ.py、aircon.py）
    /// </summary>
    public class PlcTests
    {
        #region 辅助
        /// <summary>
        /// Combining NonPublic with both Instance and Static lets one value find the private
        /// instance members (CheckTasks, thrd, Lst_MeasureDevice) and the private static
        /// FlowStateChange field.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>写JSON映射文件，返回路径</summary>
        private static string Json(Station station, string name, string text)
        {
            // Any existing file is overwritten, so a test can rewrite a map while the system runs
            // to change what the script reports next, as the flow test does to turn input 4 on.
            File.WriteAllText(station.File(name), text);
            return station.File(name);
        }

        /// <summary>启动PLC替身（从站1，映射plc.json）并启动站点</summary>
        private static WaterStationSystem Start(Station station)
        {
            // The PLC script is passed "link=1:map", so it answers as slave 1 on the link path and
            // reads its state from plc.json.
            string link = station.File("plc");
            string map = station.File("plc.json");
            // The empty map is written only when none exists, so a test that wrote plc.json before
            // calling Start keeps its coils and inputs.
            if (!File.Exists(map))
                Json(station, "plc.json", "{}");
            station.StandIn("plc.py", link + "=1:" + map);
            // Both port keys are set before StartSystem so the started system opens the script's
            // paths rather than ports left in config.
            SqliteConfig.SetConfig("SystemSerialPort", link);
            SqliteConfig.SetConfig("EnvironSerialPort", station.File("environ"));
            WaterStationSystem system = WaterStationSystem.GetInstance();
            system.StartSystem();
            return system;
        }

        /// <summary>停止调度、仪器线程和PLC工作线程（PLC线程没有停止方法），清除静态流程事件</summary>
        private static void Stop(WaterStationSystem system)
        {
            // StopSystem is followed by stopping each measure device and aborting the PLC thread,
            // because those keep running otherwise.
            system.StopSystem();
            foreach (MeasureDevice dev in (List<MeasureDevice>)typeof(WaterStationSystem).GetProperty("Lst_MeasureDevice", Hidden).GetValue(system))
                dev.Stop();
            // PLCSystem is checked for null so Stop still works when startup did not create the
            // PLC.
            if (system.PLCSystem != null)
                ((Thread)typeof(PLCDevice).GetField("thrd", Hidden).GetValue(system.PLCSystem)).Abort();
            // Nulling the static event's backing field drops every handler a test attached, such
            // as the throwing one in StopPLCStopsRunningFlow, before the next test runs.
            typeof(WorkFlowPLCFlowSetMeasure).GetField("FlowStateChange", Hidden).SetValue(null, null);
        }

        /// <summary>替身做过的动作（去掉连续重复：每个写指令发送3次）</summary>
        private static List<string> Did(Station station, string prefix)
        {
            // Only consecutive duplicates are dropped. For example, "plc coil 6 on" ×3, "plc coil
            // 8 on" ×3 and "plc coil 6 off" ×3 become three entries. Two separate identical
            // commands in a row would also collapse into one.
            var result = new List<string>();
            foreach (string line in station.Lines)
                if (line.StartsWith(prefix) && (result.Count == 0 || result[result.Count - 1] != line))
                    result.Add(line);
            return result;
        }

        private static int Count(string sql)
        {
            // GetSingle's result is converted to int; the callers pass only count(*) queries.
            return Convert.ToInt32(DbHelperSQL.GetSingle(sql));
        }

        private static bool Logged(string content)
        {
            // The match is exact on FlowContent, so the text must equal the logged message,
            // brackets included.
            return Count("Select count(*) From DeviceRunLogs Where FlowContent = '" + content + "'") > 0;
        }

        private static void Step(Station station, int id, string name, FlowType type, string start, int lasted, string end, string leaves = "")
        {
            // FlowBord is always 1. For Leaf rows, start and end are valve expressions: "F3+F5"
            // turns coils 3 and 5 on, then off. For Function rows, start names the function and
            // lasted and end carry its arguments. In these tests lasted is the input number for
            // WAITSIGNAL and the item id for CHECKDATARANGE.
            station.Sql("Insert Into SystemFlowConfigs(AutoID,FlowName,FlowType,FlowBord,FlowStart,FlowLasted,FlowEnd,FlowStepLeaves) Values("
                + id + ",'" + name + "'," + (int)type + ",1,'" + start + "'," + lasted + ",'" + end + "','" + leaves + "')");
        }

        private static void Tag(Station station, int stepId, int isMeasure, int order, string relyOn, int setId)
        {
            // ChannelTag is always 'All'. The last argument goes into the ExpectSecs column and
            // acts as the flow set number that the CycledMesureFlow config selects: set "1" runs
            // steps 3 then 4, and set "2" runs only step 4.
            station.Sql("Insert Into FlowStepTags(FlowStepID,IsMeasureItem,MeasureOrderIndex,ChannelTag,RelyOnConfig,ExpectSecs) Values("
                + stepId + "," + isMeasure + "," + order + ",'All','" + relyOn + "'," + setId + ")");
        }
        #endregion

        /// <summary>
        /// 调度：本小时的测量计划启动其仪器；周期、整点、清洗、除藻流程到时启动；清洗间隔天数不被上次运行日覆盖
        /// </summary>
        [Fact]
        public void SchedulerStartsDuePlanAndFlows()
        {
            using (var station = new Station())
            {
                // Both instruments share the inst path; environ.py answers slaves 5 and 6 from
                // inst.json, matching the Ei_addr values '05' and '06'.
                string inst = station.File("inst");
                station.StandIn("environ.py", inst + "=" + Json(station, "inst.json", "{\"5\": {}, \"6\": {}}"));
                station.Sql("Insert Into EquipProtocol(Ep_ID,Ep_Code) Values(1,'MODBUS-RTU(LiHe)')");
                station.Sql("Insert Into Item(Item_ID,Item_Name,Item_GCode) Values(1,'化学需氧量','w01018'),(2,'氨氮','w21003')");
                station.Sql("Insert Into Equipment(Eq_ID,Eq_Name,Eq_ProtocolID,Eq_Remark,Eq_ComName) Values(1,'氨氮仪',1,'过程仪器','" + inst + "'),(2,'COD仪',1,'过程仪器','" + inst + "')");
                //计划外的仪器排在前面：若未按计划筛选，它先被启动；计划中的12不含2
                station.Sql("Insert Into EquipItem(Ei_EqID,Ei_ItemID,Ei_addr,Ei_RegisterUp,Ei_RegisterLength) Values(1,2,'06','0000','2'),(2,1,'05','0000','2')");
                // MeaItems uses a comma-separated id list with a trailing comma. Item 1 (COD) must
                // start, and item 2 must never be logged; this is checked at 130.
                station.Sql("Insert Into MeasurePlan(StartHour,MeasureChannel,MeaItems) Values(" + DateTime.Now.Hour + ",'MD_COD','1,12,')");
                // Cleaning is due at 10:30 with a 2-day span; the later assertions check that
                // running it leaves the span at "2".
                SqliteConfig.SetConfig("CleanFlowTimedHour", "10:30");
                SqliteConfig.SetConfig("TimedCleanFlowSpanDay", "2");

                WaterStationSystem system = Start(station);
                // frees counts finished flows, because each flow ends with
                // WorkStateChanged(false). Interlocked is used since the event is raised on
                // another thread.
                int frees = 0;
                system.WorkStateChanged += busy => { if (!busy) Interlocked.Increment(ref frees); };
                MethodInfo check = typeof(WaterStationSystem).GetMethod("CheckTasks", Hidden);
                // The same args array is reused for every call, so anything Invoke writes back
                // into the two DateTime slots carries over to the next tick.
                object[] args = { null, DateTime.MinValue, DateTime.MinValue };
                Action<DateTime> at = now => { args[0] = now; check.Invoke(system, args); };
                // A fixed day makes each tick's hour and minute independent of when the test runs.
                DateTime day = new DateTime(2024, 6, 10);
                try
                {
                    //08:00 周期运行，8 % 4 == 0
                    at(day.AddHours(8));
                    // Each tick waits for frees to reach the next count before the following tick,
                    // so flows never overlap and no tick finds the PLC busy.
                    Assert.True(Station.WaitFor(() => frees == 1));
                    Assert.True(Logged("PLC流程【周期性运行流程】启动运行"));

                    //09:00 测量计划启动计划中的仪器，整点上水
                    at(day.AddHours(9));
                    Assert.True(Station.WaitFor(() => frees == 2));
                    Assert.True(Logged("PLC流程【整点上水流程】启动运行"));
                    // The COD instrument logs exactly one plan start, while 08:00's periodic flow
                    // is checked at 131 as not re-run at 09:00.
                    Assert.True(Station.WaitFor(() => Count("Select count(*) From DeviceRunLogs Where Rd_ItemID=1 and FlowContent='[计划任务][COD采样]->[启动成功]'") == 1));
                    Assert.Contains(station.Lines, l => l.StartsWith("environ slave 5 fc 10 register 4608"));
                    Assert.Equal(0, Count("Select count(*) From DeviceRunLogs Where Rd_ItemID=2"));
                    Assert.Equal(1, Count("Select count(*) From DeviceRunLogs Where FlowContent='PLC流程【周期性运行流程】启动运行'"));
                    // Removing the plan keeps the later 10:30 ticks from starting instruments
                    // again.
                    station.Sql("Delete From MeasurePlan");

                    //10:30 全流路清洗，记录运行日，不改间隔天数
                    at(day.AddHours(10.5));
                    Assert.True(Station.WaitFor(() => frees == 3));
                    Assert.True(Logged("PLC流程【定期全流路清洗流程】启动运行"));
                    Assert.Equal("2", SqliteConfig.GetConfig("TimedCleanFlowSpanDay"));

                    //同一天再到10:30：清洗未到间隔，除藻到时
                    SqliteConfig.SetConfig("AlgaeRemovalFlowTimedHour", "10:30");
                    SqliteConfig.SetConfig("TimedAlgaeRemovalFlowSpanDay", "1");
                    at(day.AddHours(10.5));
                    Assert.True(Station.WaitFor(() => frees == 4));
                    Assert.True(Logged("PLC流程【定期除藻流程】启动运行"));
                    Assert.Equal(1, Count("Select count(*) From DeviceRunLogs Where FlowContent='PLC流程【定期全流路清洗流程】启动运行'"));
                    Assert.Equal("1", SqliteConfig.GetConfig("TimedAlgaeRemovalFlowSpanDay"));
                }
                finally
                {
                    // Stop runs in finally so a failed assertion cannot leave threads or static
                    // handlers behind.
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// 流程集：父步骤（叶子+等待信号）、数据判定依次驱动阀门并写运行日志；数据超范围时走失败流程（清洗）
        /// </summary>
        [Fact]
        public void FlowSetDrivesValvesWaitsForSignalAndFailsOutOfRange()
        {
            using (var station = new Station())
            {
                // Step 3 is a parent whose leaves "*1*2*" are step 1 (valves 3 and 5) and step 2
                // (wait for input 4). Step 4 checks item 104 against 0~50. Step 5 is the
                // CleanBothFlow step run on failure.
                Step(station, 1, "进水", FlowType.Leaf, "F3+F5", 0, "F3+F5");
                Step(station, 2, "等待液位", FlowType.Function, "WAITSIGNAL", 4, "0:20");
                Step(station, 3, "预处理", FlowType.Parent, "", 0, "", "*1*2*");
                Step(station, 4, "检查温度", FlowType.Function, "CHECKDATARANGE", 104, "0~50");
                Step(station, 5, "清洗", FlowType.Leaf, "F9", 0, "F9");
                Tag(station, 3, 1, 1, "", 1);
                Tag(station, 4, 1, 2, "", 1);
                Tag(station, 4, 1, 1, "", 2);
                Tag(station, 5, 0, 9, "CleanBothFlow", 0);
                SqliteConfig.SetConfig("CycledMesureFlow", "1");

                WaterStationSystem system = Start(station);
                try
                {
                    // The reading is pushed before the flow starts so CHECKDATARANGE finds 25,
                    // inside 0~50.
                    system.PushData(new DisplayDataResult { ItemID = 104, Data = 25, DataTime = DateTime.Now });
                    string msg = string.Empty;
                    Assert.True(system.StartPLCToDo(GloabArgs.CycledMesureFlow, ref msg));
                    // The flow is held at the input 4 wait, and the parent has not logged
                    // completion yet. Rewriting plc.json then turns the input on and releases it.
                    Assert.True(Station.WaitFor(() => station.Lines.Contains("plc read input 4 off")));
                    Assert.False(Logged("[执行完成]->预处理"));
                    Json(station, "plc.json", "{\"inputs\": {\"4\": 1}}");
                    // The longer 20000 ms timeout covers the wait step and the remaining steps.
                    Assert.True(Station.WaitFor(() => Logged("[消息通知]->PLC流程执行正常结束"), 20000));
                    // The leaf's start expression switches both coils on and its end switches both
                    // off, in this order.
                    Assert.Equal(new[] { "plc coil 3 on", "plc coil 5 on", "plc coil 3 off", "plc coil 5 off" }, Did(station, "plc coil"));
                    Assert.True(Logged("PLC流程【周期性运行流程】启动运行"));
                    Assert.True(Logged("[执行完成]->预处理"));
                    Assert.True(Logged("[执行完成]->检查温度"));

                    //超出范围：流程失败，执行CleanBothFlow步骤
                    Assert.True(Station.WaitFor(() => !system.IsPLCBusy));
                    // 80 lies outside 0~50, and set "2" runs only the range check, so the flow
                    // fails.
                    system.PushData(new DisplayDataResult { ItemID = 104, Data = 80, DataTime = DateTime.Now });
                    SqliteConfig.SetConfig("CycledMesureFlow", "2");
                    Assert.True(system.StartPLCToDo(GloabArgs.CycledMesureFlow, ref msg));
                    Assert.True(Station.WaitFor(() => Logged("[消息通知]->PLC流程执行因异常结束")));
                    Assert.True(Logged("[消息通知]->PLC流程执行中发生异常"));
                    // The first four entries belong to the first run; the next two are the failure
                    // step's coil 9.
                    Assert.Equal(new[] { "plc coil 9 on", "plc coil 9 off" }, Did(station, "plc coil").GetRange(4, 2));
                }
                finally
                {
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// StopPLC中止运行中的流程：PLC空闲、记录中止日志、工作状态改变（忙、闲）
        /// </summary>
        [Fact]
        public void StopPLCStopsRunningFlow()
        {
            using (var station = new Station())
            {
                // A 30-second leaf keeps the flow running long enough for StopPLC to interrupt it.
                Step(station, 1, "长时间进水", FlowType.Leaf, "F2", 30, "F2");
                Tag(station, 1, 1, 1, "", 1);
                SqliteConfig.SetConfig("CycledMesureFlow", "1");
                WaterStationSystem system = Start(station);
                var states = new List<bool>();
                // states is locked because WorkStateChanged is raised off the test thread.
                system.WorkStateChanged += busy => { lock (states) states.Add(busy); };
                try
                {
                    string msg = string.Empty;
                    Assert.True(system.StartPLCToDo(GloabArgs.CycledMesureFlow, ref msg));
                    Assert.True(Station.WaitFor(() => station.Lines.Contains("plc coil 2 on")));
                    Assert.True(system.IsPLCBusy);
                    Assert.True(system.StopPLC(ref msg));
                    Assert.True(Station.WaitFor(() => !system.IsPLCBusy && Logged("PLC流程手动中止"), 3000));
                    lock (states) Assert.Equal(new[] { true, false }, states);
                    // A stopped leaf never runs its end expression, so coil 2 is left on.
                    Assert.DoesNotContain("plc coil 2 off", station.Lines);
                    // The PLC thread is background, so it cannot keep the test process alive after
                    // Stop.
                    Assert.True(((Thread)typeof(PLCDevice).GetField("thrd", Hidden).GetValue(system.PLCSystem)).IsBackground);

                    //流程执行抛出异常：释放流程，PLC空闲
                    MeasureFlowStepHandler fail = (name, index, extral, state) => { throw new InvalidOperationException(name); };
                    WorkFlowPLCFlowSetMeasure.FlowStateChange += fail;
                    Assert.True(system.StartPLCToDo(GloabArgs.CycledMesureFlow, ref msg));
                    Assert.True(Station.WaitFor(() => { lock (states) return states.Count == 4; }, 3000));
                    lock (states) Assert.Equal(new[] { true, false, true, false }, states);
                    Assert.False(system.IsPLCBusy);
                }
                finally
                {
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// ControlPLCDevice（CN 3058/3059）按RegisterSettings开关对应线圈
        /// </summary>
        [Fact]
        public void ControlPLCDeviceSwitchesCoilFromRegisterSettings()
        {
            using (var station = new Station())
            {
                // Both rows share Address_High 2. In the calls below, the third argument true
                // switches the Valve row (coil 6) and false switches the Pump row (coil 8), while
                // the second argument chooses on or off.
                station.Sql("Insert Into RegisterSettings(Address_Low,Address_High,RemoteCommand,RelationType,RegistType) Values(6,2,'Valve','DeviceState',2),(8,2,'Pump','DeviceState',2)");
                WaterStationSystem system = Start(station);
                try
                {
                    //每个写指令发送3次，等第3次后再发下一个
                    Assert.True(system.ControlPLCDevice(2, true, true));
                    // The exact count of 3 shows the whole repeated write was sent before the next
                    // command goes out.
                    Assert.True(Station.WaitFor(() => station.Lines.FindAll(l => l == "plc coil 6 on").Count == 3));
                    Assert.True(system.ControlPLCDevice(2, true, false));
                    Assert.True(Station.WaitFor(() => station.Lines.FindAll(l => l == "plc coil 8 on").Count == 3));
                    Assert.True(system.ControlPLCDevice(2, false, true));
                    Assert.True(Station.WaitFor(() => station.Lines.Contains("plc coil 6 off")));
                    // Did collapses each triple, leaving one entry per command in send order.
                    Assert.Equal(new[] { "plc coil 6 on", "plc coil 8 on", "plc coil 6 off" }, Did(station, "plc coil"));
                }
                finally
                {
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// InitEletricState（启动时）读取阀门和信号状态
        /// </summary>
        [Fact]
        public void InitEletricStateReadsValvesAndSignals()
        {
            using (var station = new Station())
            {
                // The map is written before Start because the states are read at startup. Coil 7
                // and input 5 are absent from the map, so they read as off.
                Json(station, "plc.json", "{\"coils\": {\"6\": 1}, \"inputs\": {\"4\": 1}}");
                // Published names are "F" or "S" plus Address_Low (F6, F7, S4, S5); Address_High
                // does not appear in them.
                station.Sql("Insert Into RegisterSettings(Address_Low,Address_High,RemoteCommand,RelationType,RegistType) Values(6,2,'Valve','DeviceState',2),(7,3,'Valve','DeviceState',2),(4,1,'Signal','ExceptionState',3),(5,2,'Signal','ExceptionState',3)");
                var states = new Dictionary<string, bool>();
                // Handlers are attached to the static events before Start so the startup reads are
                // not missed, and they are removed in finally.
                EletricStateHandler handler = (type, name, index, isOn, value) => { lock (states) states[name] = isOn; };
                WorkFlowValveReader.EletricStateChange += handler;
                WorkFlowSignalReader.EletricStateChange += handler;
                WaterStationSystem system = null;
                try
                {
                    system = Start(station);
                    // states is keyed by name, so a count of 4 means each of the four settings was
                    // published at least once.
                    Assert.True(Station.WaitFor(() => { lock (states) return states.Count == 4; }));
                    Assert.True(states["F6"]);
                    Assert.False(states["F7"]);
                    Assert.True(states["S4"]);
                    Assert.False(states["S5"]);

                    //读取失败（串口打不开）：不发布状态
                    int published = 0;
                    EletricStateHandler count = (type, name, index, isOn, value) => Interlocked.Increment(ref published);
                    WorkFlowValveReader.EletricStateChange += count;
                    WorkFlowSignalReader.EletricStateChange += count;
                    // No script serves the "none" path, so SetRun must fail for both readers and
                    // publish nothing.
                    var valve = new WorkFlowValveReader(station.File("none"), 1);
                    var signal = new WorkFlowSignalReader(station.File("none"), 1);
                    valve.SetParam(6);
                    signal.SetParam(4);
                    Assert.False(valve.SetRun());
                    Assert.False(signal.SetRun());
                    WorkFlowValveReader.EletricStateChange -= count;
                    WorkFlowSignalReader.EletricStateChange -= count;
                    Assert.Equal(0, published);
                }
                finally
                {
                    WorkFlowValveReader.EletricStateChange -= handler;
                    WorkFlowSignalReader.EletricStateChange -= handler;
                    // system stays null when Start throws, and Stop is then skipped.
                    if (system != null)
                        Stop(system);
                }
            }
        }

        /// <summary>
        /// SetPLCRunMode进入/退出维护状态；CN 3048–3054运行配置的步骤，CN 3055/3060–3066设置步骤时长
        /// </summary>
        [Fact]
        public void RunModeAndFlowItemCommands()
        {
            using (var station = new Station())
            {
                Step(station, 1, "返回清洗", FlowType.Leaf, "F2", 0, "F2");
                // Config keys "3049" and "3060" name step 1. The unset keys "3050" and "3061" make
                // the calls below return false.
                SqliteConfig.SetConfig("3049", "1");
                SqliteConfig.SetConfig("3060", "1");
                WaterStationSystem system = Start(station);
                try
                {
                    system.SetPLCRunMode(true);
                    // Mode changes are checked after a fixed pause rather than a wait loop.
                    Thread.Sleep(200);
                    Assert.Equal(En_SystemTask.系统维护, system.PLCSystem.CurTask);

                    Assert.True(system.ControlPLCToRunFlowItem("3049", true));
                    Assert.True(Station.WaitFor(() => station.Lines.Contains("plc coil 2 off")));
                    Assert.Equal(new[] { "plc coil 2 on", "plc coil 2 off" }, Did(station, "plc coil"));
                    Assert.False(system.ControlPLCToRunFlowItem("3050", true));

                    Assert.True(system.SetPLCFlowItemRunTime("3060", 45));
                    // A new FlowSteps(1) reads the stored row, confirming the new time was saved
                    // and not just held in memory.
                    Assert.Equal(45, new FlowSteps(1).FlowStepLasted);
                    Assert.False(system.SetPLCFlowItemRunTime("3061", 45));

                    system.SetPLCRunMode(false);
                    Thread.Sleep(200);
                    Assert.Equal(En_SystemTask.NoAction, system.PLCSystem.CurTask);
                }
                finally
                {
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// 环境数据线程读取模数模块和电表，保存EquipInfoData，PullData返回数值
        /// </summary>
        [Fact]
        public void EnvirInforThreadReadsStoresAndPushesSensors()
        {
            using (var station = new Station())
            {
                // Slave 3, register 0 holds the module's raw reading, and slave 2, register 2
                // holds the meter's 220.5. The assertions expect 25.0 and 220.5.
                station.StandIn("environ.py", station.File("environ") + "=" + Json(station, "environ.json", "{\"3\": {\"0\": 32768}, \"2\": {\"2\": 220.5}}"));
                station.Sql("Insert Into Item(Item_ID,Item_Name) Values(104,'温度'),(107,'电压')");
                station.Sql("Insert Into ItemUnit(Iu_ID,Iu_Name) Values(1,'℃'),(2,'V')");
                // MI_Addr matches the register keys 0 and 2, and MI_SampleFrom selects the module
                // or the meter for each item.
                station.Sql("Insert Into MonitorItem(MI_ItemID,MI_IuID,MI_Addr,MI_SampleFrom,MI_MinArea,MI_MaxArea) Values(104,1,0,'模数转化模块',0,50),(107,2,2,'电表',0,0)");
                WaterStationSystem system = Start(station);
                try
                {
                    // EnvirInforThread is started separately from the system and stopped in
                    // finally before Stop.
                    EnvirInforThread.GetInstance().Start();
                    // Exactly two rows are expected, one for each MonitorItem.
                    Assert.True(Station.WaitFor(() => Count("Select count(*) From EquipInfoData") == 2));
                    Assert.Equal(25.0, Convert.ToDouble(DbHelperSQL.GetSingle("Select Ed_Data From EquipInfoData Where Ed_ItemID=104")), 2);
                    Assert.Equal(220.5, Convert.ToDouble(DbHelperSQL.GetSingle("Select Ed_Data From EquipInfoData Where Ed_ItemID=107")), 2);
                    // PullData is polled because the pushed value may lag the database write.
                    Assert.True(Station.WaitFor(() => system.PullData(107) != null));
                    Assert.Equal(25.0, system.PullData(104).Data, 2);
                    Assert.Equal(220.5, system.PullData(107).Data, 2);
                }
                finally
                {
                    EnvirInforThread.GetInstance().Stop();
                    Stop(system);
                }
            }
        }

        /// <summary>
        /// 空调：运行状态、遥测量、告警，开关机，设定温度
        /// </summary>
        [Fact]
        public void AirConditionerReportsSwitchesAndSetsTemperature()
        {
            using (var station = new Station())
            {
                string link = station.File("aircon");
                // The script answers at address 01 with four analog values and seven alarm flags,
                // of which only the second is set.
                station.StandIn("aircon.py", link + "=01:" + Json(station, "aircon.json", "{\"analog\": [26.5, 25, 232, 1.5], \"alarms\": [0, 1, 0, 0, 0, 0, 0]}"));
                SqliteConfig.SetConfig("AIRConditionPort", link);
                // The operator is built directly and reads AIRConditionPort; no WaterStationSystem
                // is started here.
                var air = new AIRConditionOperator();

                air.Function_GetRunState();
                AIRConditionRunState state = air.RunState;
                Assert.True(state.IsDevOn && state.IsInsidePumpOn && state.IsOutsitePumpOn);
                Assert.False(state.IsHotOn);
                // The fields are integers, and 26.5 and 1.5 come back as 26 and 1, so fractional
                // parts are dropped.
                Assert.Equal(new[] { 26, 25, 232, 1 }, new[] { state.InSideTemper, state.AirTemper, state.Power_V, state.Power_A });
                // Only Warning_HighTemper is expected set, matching the single 1 in the alarm
                // list.
                Assert.True(state.Warning_HighTemper);
                Assert.False(state.Warning_Cooling || state.Warning_LowTemper || state.Warning_Low_V);

                Assert.True(air.Function_CtrlDevice(AirConditionTarget.Device, false));
                Assert.True(air.Function_SetParams(AirConditionParams.CoolingOn_Temper, 28));
                Assert.Contains("aircon device off", station.Lines);
                Assert.Contains("aircon set 80 = 28.00", station.Lines);
                // Re-reading after the switch-off shows the script kept the new device state.
                air.Function_GetRunState();
                Assert.False(air.RunState.IsDevOn);
            }
        }
    }
}
