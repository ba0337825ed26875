/*
 * Tests station start and stop, persisted station settings, and flow step editing against a fresh
 * database created by Station. Each test seeds tables with SQL, then drives the business
 * singletons. It reads private fields and properties by reflection to check internal state such as
 * the scheduler thread and the loaded instrument list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Business;
using Business.DeviceInfors;
using Business.DeviceInfors.PLC;
using Xunit;

namespace WaterStation.Tests
{
    /// <summary>
    /// 站点启动停止、站点设置、流程步骤编辑
    /// </summary>
    public class StationTests
    {
        /// <summary>
        /// Looks only at private instance fields declared on the runtime type of the target, and
        /// throws if the name is absent.
        /// </summary>
        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void StartLoadsInstrumentsSkipsUnknownProtocolAndStopStopsScheduler()
        {
            using (var station = new Station())
            {
                station.Sql("Insert Into TB_UploadServerConfig(ServerIP,ServerPort,InUse,MNCode,MNPass) Values('127.0.0.1',9,0,'MN01','123456')");
                // Only protocol ID 1 exists. The total phosphorus instrument below points at
                // protocol 9, so startup should skip it and report a protocol error.
                station.Sql("Insert Into EquipProtocol(Ep_ID,Ep_Code) Values(1,'MODBUS-RTU')");
                station.Sql("Insert Into Item(Item_ID,Item_Name,Item_GCode) Values(1,'化学需氧量','w01018'),(2,'氨氮','w21003'),(3,'总磷','w21011')");
                // The serial port names are files that don't exist in the test folder, so the
                // instruments load but no device answers.
                station.Sql("Insert Into Equipment(Eq_ID,Eq_Name,Eq_ProtocolID,Eq_Remark,Eq_ComName) Values(1,'COD仪',1,'过程仪器','" + station.File("none1") + "'),(2,'氨氮仪',1,'多参数数采仪','" + station.File("none2") + "'),(3,'总磷仪',9,'过程仪器','" + station.File("none3") + "')");
                station.Sql("Insert Into EquipItem(Ei_EqID,Ei_ItemID,Ei_addr) Values(1,1,'1'),(2,2,'2'),(3,3,'3')");

                var system = WaterStationSystem.GetInstance();
                var messages = new List<string>();
                system.SystemRunMessages += (s, e) => { lock (messages) messages.Add(e.MsgContent); };
                system.StartSystem();
                try
                {
                    // With the empty-string argument, the state text is expected to list the two
                    // loaded pollutant codes (w01018, w21003) and leave out the skipped w21011.
                    string state = system.GetMeasureDeviceRunState("");
                    Assert.Contains("PolId=w01018,", state);
                    Assert.Contains("PolId=w21003,", state);
                    Assert.DoesNotContain("w21011", state);
                    Assert.Contains(messages, m => m.Contains("【总磷仪】通讯协议配置错误"));
                    Assert.True(((Thread)Field(system, "thrd")).IsAlive);
                    Assert.True(Business.NetClient.SocketThread.GetInstance(1).IsStart);

                    //再次启动：提示后返回，不另起主线程
                    object thrd = Field(system, "thrd");
                    system.StartSystem();
                    Assert.Contains("系统已经启动运行，不能重复启动", messages);
                    Assert.Same(thrd, Field(system, "thrd"));
                }
                finally
                {
                    system.StopSystem();
                    // Instruments and upload thread 1 are stopped here, after StopSystem, because
                    // the test doesn't rely on StopSystem to end them.
                    foreach (MeasureDevice dev in (List<MeasureDevice>)typeof(WaterStationSystem).GetProperty("Lst_MeasureDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system))
                        dev.Stop();
                    Business.NetClient.SocketThread.GetInstance(1).Stop();
                }
                // After stopping, the thread field is null, and a second StopSystem only reports
                // that the system isn't running.
                Assert.Null(Field(system, "thrd"));
                system.StopSystem();
                Assert.Contains("系统未启动运行", messages);
            }
        }

        [Fact]
        public void RunIntervalAndPumpModePersistAndAreReported()
        {
            using (var station = new Station())
            {
                var system = WaterStationSystem.GetInstance();
                // A fresh database reports a run interval of 4.
                Assert.Contains("RunInterval=4;", system.GetSystemInfor());
                system.RunInterval = 6;
                system.SetPLCPumpStateMode(Common.En_PumpState.B_Pump);
                system.SystemRunMode = Common.En_RunMode.定时运行;

                // Each setter writes to the config table at once: RunInterval under
                // RunIntervalHours, and the pump mode under PumpState as its integer value.
                Assert.Equal("6", Common.SqliteConfig.GetConfig("RunIntervalHours"));
                Assert.Equal(((int)Common.En_PumpState.B_Pump).ToString(), Common.SqliteConfig.GetConfig("PumpState"));
                string infor = system.GetSystemInfor();
                Assert.Contains("RunInterval=6;", infor);
                // The run mode is reported as the integer value of the enum, not its name.
                Assert.Contains("RunMode=" + (int)Common.En_RunMode.定时运行 + ";", infor);
                Assert.StartsWith("PolId=w00000,i22001-Info=", system.GetStationRunState());
            }
        }

        [Fact]
        public void FlowStepIsSavedChangedAndDeletedUnlessAnotherStepListsIt()
        {
            using (var station = new Station())
            {
                var parent = new FlowSteps { FlowStepName = "上水", FlowStepType = FlowType.Parent, FlowStepBord = FlowBoardType.FlowPathBord, FlowStepStart = "1", FlowStepEnd = "1" };
                var leaf = new FlowSteps { FlowStepName = "开阀1", FlowStepType = FlowType.Leaf, FlowStepBord = FlowBoardType.FlowPathBord, FlowStepStart = "1", FlowStepLasted = 3, FlowStepEnd = "1" };
                // In a fresh database, the first two saves insert rows with IDs 1 and 2.
                Assert.True(parent.Save());
                Assert.True(leaf.Save());
                //再次保存新增的步骤是修改
                Assert.True(parent.Save());
                Assert.Equal(2L, Convert.ToInt64(DBUtility.DbHelperSQL.GetSingle("Select count(*) From SystemFlowConfigs")));
                parent = new FlowSteps(1);
                leaf = new FlowSteps(2);
                Assert.Equal("上水", parent.FlowStepName);

                leaf.FlowStepLasted = 5;
                Assert.True(leaf.Save());
                Assert.Equal(5, new FlowSteps(2).FlowStepLasted);

                Assert.True(parent.AddLeaf(leaf));
                // The parent stores the IDs of its leaves wrapped in asterisks, so leaf 2 is
                // stored as *2*.
                Assert.Equal("*2*", new FlowSteps(1).FlowStepLeaves);
                // The delete is refused while another step lists the leaf, and row 2 still loads.
                Assert.False(leaf.Delete());
                Assert.Equal(2, new FlowSteps(2).AutoID);

                Assert.True(parent.DeleteLeaf(2));
                Assert.True(leaf.Delete());
                // Loading an ID that has no row leaves AutoID at -1.
                Assert.Equal(-1, new FlowSteps(2).AutoID);
            }
        }
    }
}
