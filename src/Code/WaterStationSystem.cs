/*
 * Coordinates a water monitoring station from one shared instance. InitSystem builds measuring
 * devices from database tables and the PLC workflows from SQLite settings. StartSystem then starts
 * each device, a main loop and the upload socket threads. The main loop about every 20 seconds
 * runs CheckTasks, which starts PLC flows and measurement plans by clock and run mode. It also
 * runs a one-shot over-limit check after each PLC-triggered sampling and may make the water
 * sampler keep a sample. Device results flow through OnDataSampled into a cached pool and on to
 * subscribers. Shared state is split across LockSys, Devs_Lock, PLC_Lock, LockPool and
 * LockForRepairPlan.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Business.DeviceInfors;
using Business.DeviceInfors.PLC;
using Business.NetClient;
using Common;
using DBUtility;
namespace Business
{
    /// <summary>
    /// 总体调度系统
    /// </summary>
    public partial class WaterStationSystem
    {
        #region 自定义变量

        /// <summary>
        /// 错误消息
        /// </summary>
        public event MsgEventHandler SystemRunMessages;
        /// <summary>
        /// Also wired to the water sampler's and the PLC's message events, so all run messages
        /// leave through the one SystemRunMessages event; with no subscriber the message is
        /// dropped.
        /// </summary>
        private void OnSystemRunMessages(object sender, MsgEventArgs e)
        {
            if (this.SystemRunMessages != null)
                this.SystemRunMessages(sender, e);
        }

        /// <summary>
        /// 测量数据采集完毕
        /// </summary>
        public event DataExhibitEventHandler DataSampled;
        /// <summary>
        /// LockPool lets many PullData readers run together while PushData takes exclusive access;
        /// LastDataPool keeps only the latest result per measuring item ID.
        /// </summary>
        ReaderWriterLockSlim LockPool = new ReaderWriterLockSlim();
        public Dictionary<int, DisplayDataResult> LastDataPool = new Dictionary<int, DisplayDataResult>();

        /// <summary>
        /// Replaces any earlier entry with the same ItemID, so the pool never holds more than one
        /// result per item; the stored object is a Copy, so later changes to the caller's object do
        /// not reach the pool.
        /// </summary>
        public void PushData(DisplayDataResult data)
        {
            this.LockPool.EnterWriteLock();
            try
            {
                this.LastDataPool[data.ItemID] = data.Copy();
            }
            finally
            {
                this.LockPool.ExitWriteLock();
            }
        }

        /// <summary>
        /// Hands back a Copy so callers cannot change the pooled result; returns null when no
        /// result for that item has been pushed yet.
        /// </summary>
        public DisplayDataResult PullData(int itemID)
        {
            this.LockPool.EnterReadLock();
            try
            {
                if (this.LastDataPool.Keys.Contains(itemID))
                {
                    return this.LastDataPool[itemID].Copy();
                }
                return null;
            }
            finally
            {
                this.LockPool.ExitReadLock();
            }
        }

        /// <summary>
        /// Subscribed to every device's DataExhibit in InitSystem. The pool is updated before
        /// DataSampled is raised, so a subscriber that calls PullData from inside the event already
        /// sees the new value. Subscribers receive the device's own object e, not the pooled copy.
        /// </summary>
        private void OnDataSampled(object sender, DisplayDataResult e)
        {
            this.PushData(e.Copy());
            if (this.DataSampled != null)
                this.DataSampled(sender, e);
        }

        /// <summary>
        /// 上传通讯出错
        /// </summary>
        public event SocketErrorHandler RemoteServerError;
        /// <summary>
        /// 上报消息完毕
        /// </summary>
        public event SocketActionHandler RemoteServerDataOver;

        /// <summary>
        /// Forwards each socket thread's completion event unchanged; the constructor subscribes
        /// this to every SocketThread it creates.
        /// </summary>
        private void OnRemoteServerDataOver(IPEndPoint remoteEndpoint, EndPoint localEndPoint, SocketAction action, SocketCommand message)
        {
            if (this.RemoteServerDataOver != null)
                this.RemoteServerDataOver(remoteEndpoint, localEndPoint, action, message);
        }

        /// <summary>
        /// Forwards socket-thread error reports unchanged; with no subscriber the error is silently
        /// dropped.
        /// </summary>
        private void OnRemoteServerError(IPEndPoint remoteEndpoint, EndPoint localEndPoint, SocketAction action, string errormessage)
        {
            if (this.RemoteServerError != null)
                this.RemoteServerError(remoteEndpoint, localEndPoint, action, errormessage);
        }

        /// <summary>
        /// Socket日至信息
        /// </summary>
        public event SocketMessageHandler SocketThreadMessage;

        private void OnSocketThreadMessage(string message)
        {
            if (this.SocketThreadMessage != null)
                this.SocketThreadMessage(message);
        }

        /// <summary>
        /// 工作状态改变
        /// </summary>
        public event PLCWorkStateChange WorkStateChanged;
        /// <summary>
        /// Raised through the PLC's WorkStateChanged event, which LoadPLCConfig subscribes to;
        /// carries the PLC busy flag.
        /// </summary>
        private void OnWorkStateChanged(bool isBusy)
        {
            if (this.WorkStateChanged != null)
                this.WorkStateChanged(isBusy);
        }

        /// <summary>
        /// PLC系统启动采集
        /// </summary>
        public event EventHandler ToStartMeasureDeviceRegOn;

        /// <summary>
        /// DateTime.MinValue means no sampling check is pending. OnToStartMeasureDevice sets a time
        /// and MainProduce resets it to MinValue once its over-limit check has run or failed, so
        /// each PLC trigger is checked at most once.
        /// </summary>
        private DateTime _LastStartSampler = DateTime.MinValue;
        private DateTime LastStartSampler
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._LastStartSampler;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._LastStartSampler = value;
                }
            }
        }

        /// <summary>
        /// Runs when the PLC signals that measuring should start (subscribed in LoadPLCConfig). It
        /// re-raises the event, then starts every device of the two measuring types with periodic
        /// sampling. Finally it stamps LastStartSampler, which starts the SamleCheckMinute
        /// countdown in MainProduce. StartDeviceToDo only queues a background task, so the stamp is
        /// taken right away, not after the devices have started.
        /// </summary>
        private void OnToStartMeasureDevice(object sender, EventArgs e)
        {
            if (this.ToStartMeasureDeviceRegOn != null)
                this.ToStartMeasureDeviceRegOn(sender, e);
            var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
            StartDeviceToDo(StartDevlist, "PLC流程触发", Common.State_i12001.周期采样, DBUtility.ActionToDoEn.工作测量, DBUtility.OrderFromEn.测量任务指令);
            this.LastStartSampler = DateTime.Now;
        }

        /// <summary>
        /// Starts the listed devices one after another on a background task and returns as soon as
        /// the task is started; per-device outcomes are written to DeviceRunLogs. Each device gets
        /// up to three attempts. A false result sleeps 10 seconds and logs the attempt number
        /// before retrying; an exception is logged and retried with no sleep. Example: false,
        /// false, true takes about 20 seconds and logs two failures and then 启动成功. The Devs_Lock
        /// read lock is held for the whole run, so replacing Lst_MeasureDevice waits until every
        /// device has been tried.
        /// </summary>
        private bool StartDeviceToDo(List<MeasureDevice> toStartDeviceList, string OrderFromStr, Common.State_i12001 worktype, DBUtility.ActionToDoEn actionTodo, DBUtility.OrderFromEn orderFrom)
        {
            bool lastResult = true;
            Task sampTask = new Task(() =>
            {
                try
                {
                    this.Devs_Lock.EnterReadLock();
                    foreach (MeasureDevice dev in toStartDeviceList)
                    {
                        bool result = true;
                        // The loop leaves early only on success; after a third false result it
                        // still sleeps 10 seconds before giving up.
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                result = dev.ActionDeviceToWork(worktype, actionTodo, orderFrom);
                                if (!result)
                                {
                                    Thread.Sleep(10000);
                                    // regLogFormat gives entries such as
                                    // [PLC流程触发][周期采样]->[第2次启动失败。], with the State_i12001 value
                                    // printed by its enum name.
                                    this.InsertChangeLog(dev.MeasureItemID.ToString(), string.Format(this.regLogFormat, OrderFromStr, worktype, string.Concat("第", i + 1, "次启动失败。")));
                                    continue;
                                }
                                else
                                    break;
                            }
                            catch (Exception ex)
                            {
                                // An exception counts as a failed attempt; unlike a false result
                                // it does not wait before the next try.
                                result = false;
                                this.InsertChangeLog(dev.MeasureItemID.ToString(), string.Format(this.regLogFormat, OrderFromStr, worktype, string.Concat("发生异常：", ex.Message)));
                            }
                        }
                        if (result)
                            this.InsertChangeLog(dev.MeasureItemID.ToString(), string.Format(this.regLogFormat, OrderFromStr, worktype, "启动成功"));
                        else
                            this.InsertChangeLog(dev.MeasureItemID.ToString(), string.Format(this.regLogFormat, OrderFromStr, worktype, "启动失败"));
                        // Any one failing device turns the combined result false; success needs
                        // every device to start.
                        lastResult &= result;
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs even when the outer catch swallows an exception, so the read lock is
                    // always released for writers.
                    this.Devs_Lock.ExitReadLock();
                }
            });
            sampTask.Start();
            return lastResult;
        }

        /// <summary>
        /// 寄存器数值发生变化
        /// </summary>
        public event EventHandler RegisterValueChanged;

        private void OnRegisterValueChanged(object sender, EventArgs e)
        {
            if (this.RegisterValueChanged != null)
                this.RegisterValueChanged(sender, e);
        }

        /// <summary>
        /// PLC系统
        /// </summary>
        private DeviceInfors.PLCDevice _plcDev = null;
        /// <summary>
        /// Only the reference is guarded: PLC_Lock keeps reads and the assignment in LoadPLCConfig
        /// apart, but calls on the PLCDevice itself are not locked here.
        /// </summary>
        public DeviceInfors.PLCDevice PLCSystem
        {
            get
            {
                try
                {
                    this.PLC_Lock.EnterReadLock();
                    return this._plcDev;
                }
                finally
                {
                    this.PLC_Lock.ExitReadLock();
                }
            }
            set
            {
                this.PLC_Lock.EnterWriteLock();
                this._plcDev = value;
                this.PLC_Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 测量设备列表
        /// </summary>
        private List<MeasureDevice> _lstMeasureDev = null;
        /// <summary>
        /// Null until LoadMeasureDeviceConfig assigns it, so the lookup methods below need
        /// InitSystem to have run. The setter waits for any reader holding Devs_Lock (StartSystem,
        /// StartDeviceToDo) before swapping the list in; the getter reads without taking the lock.
        /// </summary>
        private List<MeasureDevice> Lst_MeasureDevice
        {
            get
            {
                return this._lstMeasureDev;
            }
            set
            {
                this.Devs_Lock.EnterWriteLock();
                this._lstMeasureDev = value;
                this.Devs_Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 远程服务器地址
        /// </summary>
        private List<SocketThread> socketThrdList = new List<SocketThread>();

        /// <summary>
        /// 站控单元内部访问同步访问对象
        /// </summary>
        private Object LockSys = new Object();
        /// <summary>
        /// Devs_Lock guards the device list; readers hold it for whole loops over the devices, not
        /// just the fetch.
        /// </summary>
        private ReaderWriterLockSlim Devs_Lock = new ReaderWriterLockSlim();
        private ReaderWriterLockSlim PLC_Lock = new ReaderWriterLockSlim();

        /// <summary>
        /// 系统运行模式
        /// </summary>
        private Common.En_RunMode _runMode;
        /// <summary>
        /// Picks the CheckTasks branch: 周期运行 uses the RunInterval hour grid plus plans and
        /// cleaning, and 定时运行 starts the cycled flow every hour.
        /// </summary>
        public Common.En_RunMode SystemRunMode
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._runMode;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._runMode = value;
                }
            }
        }

        /// <summary>
        /// 运行状态
        /// </summary>
        private Common.StationRunState _StationRunState;
        /// <summary>
        /// The InformationCode codes i22001–i22003 match the keys GetStationRunState writes for
        /// these three states.
        /// </summary>
        [InformationCode("i22001", Common.En_InforType.HighPriority, "工作状态")]
        public Common.StationRunState StationRunState
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._StationRunState;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._StationRunState = value;
                }
            }
        }

        /// <summary>
        /// 数据采集间隔时间(单位：秒)
        /// </summary>
        private int _RtdInterval = 10;
        public int RtdInterval
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._RtdInterval;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._RtdInterval = value;
                }
            }
        }

        /// <summary>
        /// 使用的用户信息
        /// </summary>
        private Business.UserInfor _LoginUser = new Business.UserInfor
        {
            DisplayName = "普通用户",
            UserType = Common.StationUserType.只读用户
        };
        /// <summary>
        /// Derived from the logged-in user's type; until LoginUser is set it reports the read-only
        /// default user.
        /// </summary>
        [InformationCode("i22002", Common.En_InforType.HighPriority, "用户状态")]
        public Common.StationUserType StationUserState
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._LoginUser.UserType;
                }
            }
        }

        /// <summary>
        /// 通讯状态
        /// </summary>
        private Common.StationConnectionState _StationConnectState;
        [InformationCode("i22003", Common.En_InforType.HighPriority, "通讯状态")]
        public Common.StationConnectionState StationConnectState
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._StationConnectState;
                }
            }
        }

        /// <summary>
        /// 执行循环间间隔时间
        /// </summary>
        public int RunInterval 
        {
            // Read from the SQLite setting RunIntervalHours on every access, not cached. A missing
            // or non-numeric value falls back to 4. CheckTasks divides the hour by it, so 4 gives
            // cycle starts at hours 0, 4, 8, 12, 16 and 20. A value of 0 or less turns off the
            // scheduled PLC flows there.
            get
            {
                lock (this.LockSys)
                {
                    int result;
                    var interval_str = Common.SqliteConfig.GetConfig("RunIntervalHours");
                    //配置缺失或非数字时默认4小时
                    if (!int.TryParse(interval_str, out result)) result = 4;
                    return result;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    // Writes straight to SQLite, so the new interval holds after restart and is
                    // picked up by the next CheckTasks call.
                    Common.SqliteConfig.SetConfig("RunIntervalHours", value.ToString());
                }
            }
        }

        /// <summary>
        /// 记录运行日志的格式
        /// </summary>
        private string regLogFormat = "[{0}][{1}]->[{2}]";

        private Common.En_SystemAlarm _SystemAlarm;
        /// <summary>
        /// 报警状态
        /// </summary>
        public Common.En_SystemAlarm SystemAlarm 
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._SystemAlarm;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._SystemAlarm = value;
                }
            }
        }

        /// <summary>
        /// 登录用户使用的账户
        /// </summary>
        public UserInfor LoginUser
        {
            get
            {
                lock (this.LockSys)
                {
                    return this._LoginUser;
                }
            }
            set
            {
                lock (this.LockSys)
                {
                    this._LoginUser = value;
                }
            }
        }

        /// <summary>
        /// PLC是否尚未工作结束
        /// </summary>
        public bool IsPLCBusy
        {
            // Reports true when no PLCDevice has been created yet, so every caller that checks
            // this flag refuses to start PLC work before LoadPLCConfig has run. Takes LockSys and
            // then, through PLCSystem, PLC_Lock, in that order.
            get
            {
                lock (this.LockSys)
                {
                    if (this.PLCSystem != null)
                        return this.PLCSystem.IsBusy;
                    else
                        return true;
                }
            }
        }

        /// <summary>
        /// 主调度线程
        /// </summary>
        private Thread thrd;

        /// <summary>
        /// 补测计划
        /// </summary>
        private DBUtility.MeasurePlan _CZRepairMeasurePlan = new DBUtility.MeasurePlan();
        /// <summary>
        /// The CZ plan holds MD_COD repair items and the CS plan holds MD_ZLX items;
        /// LockForRepairPlan guards both lists.
        /// </summary>
        private DBUtility.MeasurePlan _CSRepairMeasurePlan = new DBUtility.MeasurePlan();
        private object LockForRepairPlan = new object();
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        public WaterStationSystem()
        {
            // One SocketThread is created for each row of TB_UploadServerConfig, so the number of
            // upload targets equals the number of configured rows; a failed query throws out of
            // GetInstance.
            DataTable serverConfig = DBUtility.DbHelperSQL.Query("Select AutoID From TB_UploadServerConfig").Tables[0];
            if (serverConfig != null && serverConfig.Rows.Count > 0)
            {
                for (int i = 0; i < serverConfig.Rows.Count; i++)
                {
                    this.socketThrdList.Add(SocketThread.GetInstance(Convert.ToInt32(serverConfig.Rows[i][0])));
                }
            }
            foreach (var thrd in socketThrdList)
            {
                // Every socket thread's events are routed through this object's forwarders, so a
                // UI only subscribes here.
                thrd.RemoteServerError += new SocketErrorHandler(OnRemoteServerError);
                thrd.RemoteServerDataOver += new SocketActionHandler(OnRemoteServerDataOver);
                thrd.SocketThreadMessage += new SocketMessageHandler(OnSocketThreadMessage);
            }
            // The water sampler is also a shared instance; its messages join the system message
            // stream.
            var sam = DeviceInfors.WaterSamplerDevice.GetInstance();
            sam.WaterSamplerRunMessages += new MsgEventHandler(OnSystemRunMessages);
        }
        /// <summary>
        /// _hasInit is set only when InitSystem completes without an exception; _isStart is set
        /// only after StartSystem has started the main thread and all socket threads.
        /// </summary>
        private bool _hasInit = false;
        private bool _isStart = false;

        private static WaterStationSystem _instance = null;
        /// <summary>
        /// Creates the instance on first call and returns the same object afterwards. The first
        /// call runs the constructor's database query and the socket thread setup.
        /// </summary>
        public static WaterStationSystem GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WaterStationSystem();
            }
            return _instance;
        }

        #region 数据上报HTTP请求

        /// <summary>
        /// 数据上报给政府平台
        /// </summary>
        public void ToUploadWaterData(DateTime measureTime)
        {
            try
            {
                // One background task asks each socket thread in list order to upload the data for
                // the given measuring time. The surrounding catch covers only creating and
                // starting the task; an exception from one socket ends the loop for the sockets
                // after it and is not reported.
                Task upTask = new Task(() =>
                {
                    foreach (var sock in this.socketThrdList)
                    {
                        sock.ToUploadMeasureData(measureTime);
                    }
                });
                upTask.Start();
            }
            catch { }
        }

        /// <summary>
        /// 数据上报质控数据
        /// </summary>
        public void ToUploadQulityData(int recordID)
        {
            try
            {
                // Same fan-out as ToUploadWaterData, passing the quality-control record ID to each
                // socket thread in turn.
                Task upTask = new Task(() =>
                {
                    foreach (var sock in this.socketThrdList)
                    {
                        sock.ToUploadQulityData(recordID);
                    }
                });
                upTask.Start();
            }
            catch { }
        }
        public void ToUploadQulityDataHD(int recordID, int rd_type)
        {
            try
            {
                // Same fan-out, passing the record ID together with its rd_type to each socket
                // thread.
                Task upTask = new Task(() =>
                {
                    foreach (var sock in this.socketThrdList)
                    {
                        sock.ToUploadQulityDataHD(recordID, rd_type);
                    }
                });
                upTask.Start();
            }
            catch { }
        }
        public void ToUploadQulityData5Params(int recordID)
        {
            try
            {
                // Same fan-out for the five-parameter quality record with the given ID.
                Task upTask = new Task(() =>
                {
                    foreach (var sock in this.socketThrdList)
                    {
                        sock.ToUploadQulityData5Params(recordID);
                    }
                });
                upTask.Start();
            }
            catch { }
        }

        public void ToUploadRecoveryData(int recordID)
        {
            try
            {
                // Same fan-out for the recovery record with the given ID.
                Task upTask = new Task(() =>
                {
                    foreach (var sock in this.socketThrdList)
                    {
                        sock.ToUploadRecoveryData(recordID);
                    }
                });
                upTask.Start();
            }
            catch { }
        }


        #endregion

        /// <summary>
        /// 根据设备编码开启相应的操作
        /// </summary>
        /// <param name="devCode">设备编码</param>
        /// <param name="devType">电气设备编码类型</param>
        /// <param name="action">操作类型</param>
        /// <param name="address">寄存器地址</param>
        /// <returns></returns>
        public bool ControlDevEletricToDo(string devCode, DBUtility.EletricCtrlTargetEn devType, DBUtility.EletricCtrlActionEn action, byte address)
        {
            // Returns false only when no device has the code. SingleOrDefault throws if two
            // devices share it. Otherwise it returns true at once, and the control command runs on
            // a background task whose outcome is not reported back.
            bool result = true;
            var dev = this.Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == devCode);
            if (dev == null)
                return false;
            Task cmdTask = new Task(() =>
            {
                dev.ActionDeviceToControl(devType, action, address);
            });
            cmdTask.Start();
            return result;
        }

        /// <summary>
        /// 同步设备系统时间
        /// </summary>
        /// <param name="deviceCode">设备代码</param>
        public bool SyncDeviceTime(string deviceCode, string datetimestr)
        {
            // Like ControlDevEletricToDo: true means the device was found and the time string was
            // handed to a background task, not that the device accepted it.
            bool result = true;
            var dev = this.Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == deviceCode);
            if (dev == null)
                return false;
            Task cmdTask = new Task(() =>
            {
                dev.SetSystemTime(datetimestr);
            });
            cmdTask.Start();
            return result;
        }

        /// <summary>
        /// Unlike the setter this runs synchronously on the caller's thread; an unknown code yields
        /// an empty string.
        /// </summary>
        public string GetDeviceTime(string deviceCode)
        {
            var dev = this.Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == deviceCode);
            if (dev != null)
            {
                return dev.GetSystemTime();
            }
            return string.Empty;
        }

        /// <summary>
        /// 启动PLC退出自动运行状态，进入指定的执行流程动作
        /// </summary>
        /// <param name="toRunFlow">运行流程</param>
        /// <returns></returns>
        public bool StartPLCToDo(WorkFlowPLCFlowSetMeasure toRunFlow, ref string inforStr)
        {
            // Rejects the request while the PLC is busy. Otherwise it sets a user-facing message
            // in inforStr and runs the flow on a background task; true means only that the start
            // was handed off. CheckTasks calls this after its own IsBusy check, so the busy state
            // is tested twice there.
            if (this.IsPLCBusy)
            {
                inforStr = "PLC正在工作，不能响应启动要求";
                return false;
            }

            if (this.PLCSystem == null)
            {
                inforStr = "PLC没有进行完整的初始化";
                return false;
            }

            inforStr = "正在启动PLC执行指定的流程【" + toRunFlow.FlowName + "】，请等待。。。";
            Task startTask = new Task(() =>
            {
                this.PLCSystem.ToStartPLCMeasureFlow(toRunFlow);
            });
            startTask.Start();
            return true;
        }

        /// <summary>
        /// Has no busy check, so a running flow can be stopped; the stop itself runs on a
        /// background task.
        /// </summary>
        public bool StopPLC(ref string inforStr)
        {
            if (this.PLCSystem == null)
            {
                inforStr = "PLC没有进行完整的初始化";
                return false;
            }
            inforStr = "正在停止PLC，请等待。。。";
            Task stopTask = new Task(() =>
            {
                this.PLCSystem.ToStopPLCMeasureFlow();
            });
            stopTask.Start();
            return true;
        }

        /// <summary>
        /// 控制设备启动
        /// </summary>
        /// <param name="devCode">设备代码</param>
        /// <param name="workType">工作类型时(1i2001-周期采样)</param>
        /// <param name="actionTodo">指定启动动作类型(包含：工作测量、预热启动、清洗动作、多级清洗、维护控制、校准操作)</param>
        /// <param name="orderFrom">指令来源</param>
        /// <param name="inforStr">返回信息</param>
        /// <returns></returns>
        public bool StartDevToDo(string devCode, Common.State_i12001 workType, DBUtility.ActionToDoEn actionTodo, DBUtility.OrderFromEn orderFrom, ref string inforStr)
        {
            // inforStr is used as the log source label in StartDeviceToDo rather than being filled
            // in, and the method returns true even when no device matches the code (the list is
            // then empty and nothing is logged).
            var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceCode == devCode).ToList();
            StartDeviceToDo(StartDevlist, inforStr, workType, actionTodo, orderFrom);
            return true;
        }

        /// <summary>
        /// 初始化参数并开始启动运行
        /// </summary>
        public void StartSystem()
        {
            // Runs InitSystem on the first start, then checks both flags. It starts each device
            // under the read lock, then the main loop thread, then each socket thread, and only
            // then marks the system started. An exception partway is swallowed and leaves _isStart
            // false, so a later call runs these starts again.
            try
            {
                if (!this._hasInit)
                    this.InitSystem();
                if (!this._hasInit)
                {
                    this.OnSystemRunMessages(this, new MsgEventArgs("系统还未进行初始化，不能启动运行"));
                    return;
                }
                if (this._isStart)
                {
                    this.OnSystemRunMessages(this, new MsgEventArgs("系统已经启动运行，不能重复启动"));
                    return;
                }
                this.Devs_Lock.EnterReadLock();
                try
                {
                    foreach (var dev in this.Lst_MeasureDevice)
                    {
                        dev.Start();
                    }
                }
                finally
                {
                    this.Devs_Lock.ExitReadLock();
                }

                this.thrd = new Thread(new ThreadStart(MainProduce));
                this.thrd.Start();
                foreach (var sock in this.socketThrdList)
                {
                    sock.Start();
                }
                this._isStart = true;
            }
            catch { }
        }

        /// <summary>
        /// 停止系统运行
        /// </summary>
        public void StopSystem()
        {
            try
            {
                // Aborts only the main loop thread; devices and socket threads are left running,
                // and a later StartSystem calls Start on them again.
                if (!this._isStart || this.thrd == null)
                {
                    this.OnSystemRunMessages(this, new MsgEventArgs("系统未启动运行"));
                    return;
                }
                this.thrd.Abort();
                this.thrd = null;
                this._isStart = false;
            }
            catch { }
        }

        /// <summary>
        /// 获取系统状态
        /// 格式为 [状态码,状态值];[状态码,状态值];
        /// </summary>
        /// <returns></returns>
        public string GetStationRunState()
        {
            // The output has the form PolId=w00000,i22001-Info=1,i22002-Info=0,i22003-Info=2, each
            // value being the integer of its enum.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Concat("PolId=w00000,","i22001-Info=", (int)this.StationRunState, ",i22002-Info=", (int)this.StationUserState, ",i22003-Info=", (int)this.StationConnectState));
            return sb.ToString();
        }

        /// <summary>
        /// 修改改测量设备的参数值(数据库，设备通讯寄存器)
        /// </summary>
        /// <param name="deviceCode">设备全局编号</param>
        /// <param name="settingcode">参数</param>
        /// <param name="value">改变至的设置值</param>
        /// <returns></returns>
        public bool UpdateSettingsToDevice(string deviceCode, string settingcode, string value)
        {
            // Returns true as soon as the device is found; the change itself is passed to
            // OnUpdateValueToDevice, and this method does not check whether it was applied.
            var dev = this.Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == deviceCode);
            if (dev != null)
            {
                dev.OnUpdateValueToDevice(settingcode,value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 设置PLC设备的运行模式为维护模式或者标定状态
        /// </summary>
        /// <param name="isDebug"></param>
        public void SetPLCRunMode(bool isDebug)
        {
            // Needs LoadPLCConfig to have created PLCSystem; before that the call throws
            // NullReferenceException.
            this.PLCSystem.SetDebugState(isDebug);
        }

        /// <summary>
        /// 在PLC离线时启动控制PLC执行装置对应的流程项
        /// </summary>
        /// <param name="flowitemcommand">操作编码： Open:打开运行  Close:关闭停止</param>
        /// <param name="isOpen">true打开 false关闭</param>
        /// <returns></returns>
        public bool ControlPLCToRunFlowItem(string flowitemcommand, bool isOpen)
        {
            //配置项（以操作编码命名）保存流程步骤ID
            FlowSteps step = new FlowSteps(Common.SqliteConfig.GetIntConfig(flowitemcommand));
            // The SQLite setting named by the command holds a flow step ID; AutoID -1 is treated
            // as not found. The step is refused while the PLC is busy, otherwise it runs through
            // FlowStepControl on a background task.
            if (step.AutoID == -1 || this.IsPLCBusy)
                return false;
            Task cmdTask = new Task(() =>
            {
                FlowStepControl.GetInstance().ExcuteFlowStep(step);
            });
            cmdTask.Start();
            return true;
        }

        /// <summary>
        /// 设置PLC执行机构的工作时间
        /// </summary>
        /// <param name="flowitemcommand">参数代码</param>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public bool SetPLCFlowItemRunTime(string flowitemcommand, int value)
        {
            //配置项（以参数代码命名）保存流程步骤ID，工作时间单位：秒
            FlowSteps step = new FlowSteps(Common.SqliteConfig.GetIntConfig(flowitemcommand));
            if (step.AutoID == -1)
                return false;
            // Only the duration is changed before Save; the return value is whatever Save reports.
            step.FlowStepLasted = value;
            return step.Save();
        }

        /// <summary>
        /// 设置排水泵的工作状态
        /// </summary>
        /// <param name="state"></param>
        public void SetPLCPumpStateMode(Common.En_PumpState state)
        {
            // Stores the enum as its integer text under PumpState; nothing else is done here, so
            // code that reads that setting decides how the pump behaves.
            Common.SqliteConfig.SetConfig("PumpState", ((int)state).ToString());
        }

        /// <summary>
        /// 启动PLC工作动作
        /// </summary>
        /// <param name="index">序号</param>
        /// <param name="isValve">false=Pump true=Valve</param>
        /// <returns></returns>
        public bool ControlPLCDevice(int index, bool isOpen, bool isValve)
        {
            // Works on a copy of the shared valve flow so its parameters stay separate from other
            // users of GloabArgs.VavleFlow. The register is looked up by index and type: for index
            // 3 with isValve false it reads address_low of the Pump row with address_High 3. For
            // example 12 leads to SetParam(12, isOpen) and then SetRun. No row or a negative
            // address does nothing. True means only that the task was started; errors inside it
            // are not reported.
            try
            {
                Task cmdTask = new Task(() =>
                {
                    var flow = (DeviceInfors.PLC.WorkFlowValveOperater)GloabArgs.VavleFlow.Copy();
                    string regType = "Valve";
                    if (!isValve)
                        regType = "Pump";
                    object val = DBUtility.DbHelperSQL.GetSingle("Select address_low From [RegisterSettings] where address_High=" + index + " and RemoteCommand='" + regType + "' and RelationType='DeviceState' ");
                    if (val != null)
                    {
                        short address = Convert.ToInt16(val);
                        if (address >= 0)
                        {
                            flow.SetParam(address, isOpen);
                            flow.SetRun();
                        }
                    }
                });
                cmdTask.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取测量设备工作的状态
        /// </summary>
        /// <param name="devCode">仪器编号</param>
        /// <returns></returns>
        public string GetMeasureDeviceRunState(string devCode)
        {
            // An empty or null code concatenates the state strings of all devices of the two
            // measuring types in list order. A given code looks up that one device of any type and
            // returns an empty string if none matches.
            if (string.IsNullOrEmpty(devCode))
            {
                //GetAll
                var measdevs = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                StringBuilder strb = new StringBuilder();
                foreach (var dev in measdevs)
                {
                    strb.Append(dev.GetDeviceStateInfor());
                }
                return strb.ToString();
            }
            else
            {
                var dev = Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == devCode);
                if (dev != null)
                {
                    return dev.GetDeviceStateInfor();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取测量设备工作的状态
        /// </summary>
        /// <param name="stateCode">状态代码</param>
        /// <returns></returns>
        public string GetMeasureDeviceRunState(string devCode, string stateCode)
        {
            // Same selection as the single-argument overload, but each device reports only the
            // state with the given code.
            if (string.IsNullOrEmpty(devCode))
            {
                //GetAll
                var measdevs = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                StringBuilder strb = new StringBuilder();
                foreach (var dev in measdevs)
                {
                    strb.Append(dev.GetDeviceStateInforByCode(stateCode));
                }
                return strb.ToString();
            }
            else
            {
                var dev = Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == devCode);
                if (dev != null)
                {
                    return dev.GetDeviceStateInforByCode(stateCode);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取测量设备参数设置信息
        /// </summary>
        /// <param name="devCode">设备编码</param>
        /// <returns></returns>
        public string GetMeasureDeviceSettingInfor(string devCode)
        {
            // Same selection rules, returning each device's settings text instead of its state.
            if (string.IsNullOrEmpty(devCode))
            {
                var measdevs = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                StringBuilder strb = new StringBuilder();
                foreach (var dev in measdevs)
                {
                    strb.Append(dev.GetDeviceSettingInfor());
                }
                return strb.ToString();
            }
            else
            {
                var dev = Lst_MeasureDevice.SingleOrDefault(x => x.DeviceCode == devCode);
                if (dev != null)
                {
                    return dev.GetDeviceSettingInfor();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取系统信息
        /// </summary>
        /// <returns></returns>
        public string GetSystemInfor()
        {
            // Builds semicolon-terminated pairs in this order: RunMode, the PLC's own settings
            // text (only when a PLC exists), RtdInterval, RunInterval, SystemAlarm and SystemTime
            // as yyyyMMddHHmmss. RunInterval is read fresh from SQLite here.
            StringBuilder strb = new StringBuilder();
            strb.Append("RunMode=" + (int)this.SystemRunMode + ";");
            if (this.PLCSystem != null)
                strb.Append(this.PLCSystem.GetPLCSettingInfor());
            strb.Append("RtdInterval=" + this.RtdInterval + ";");
            strb.Append("RunInterval=" + this.RunInterval + ";");
            strb.Append("SystemAlarm=" + (int)this.SystemAlarm + ";");
            strb.Append("SystemTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";");
            return strb.ToString();
        }
        private void LoadPLCConfig()
        {
            //添加工作流程
            string SysPortConfig = Common.SqliteConfig.GetConfig("SystemSerialPort");
            string DataportConfig = Common.SqliteConfig.GetConfig("EnvironSerialPort");
            // PLCAddress is converted before the port check: a missing value becomes 0 through
            // Convert.ToInt32, and a non-numeric one throws, which InitSystem swallows and leaves
            // the system uninitialised.
            int plcBaseaddress = Convert.ToInt32(Common.SqliteConfig.GetConfig("PLCAddress"));
            // Without a PLC serial port no PLC objects are created, yet InitSystem still marks
            // itself initialised. PLCSystem then stays null, MainProduce never runs CheckTasks,
            // and IsPLCBusy stays true.
            if (string.IsNullOrEmpty(SysPortConfig))
            {
                OnSystemRunMessages(this, new MsgEventArgs("PLC通讯串口未配置"));
                return;
            }
            // The valve, signal and reset flows all share the PLC serial port and base address;
            // the data reader uses the separate environment port.
            GloabArgs.VavleFlow = new WorkFlowValveOperater(SysPortConfig, (byte)plcBaseaddress);
            GloabArgs.SignalReader = new WorkFlowSignalReader(SysPortConfig, (byte)plcBaseaddress);
            GloabArgs.VavleReader = new WorkFlowValveReader(SysPortConfig, (byte)plcBaseaddress);
            GloabArgs.ResetFlow = new WorkFlowResetValve(SysPortConfig, (byte)plcBaseaddress); //复位
            GloabArgs.DataReaderFlow = new WorkFlowReadDataOperater(DataportConfig);
            GloabArgs.CycledMesureFlow = new WorkFlowPLCFlowSetMeasure("周期性运行流程", "CycledMesureFlow");
            GloabArgs.UnCycledMesureFlow = new WorkFlowPLCFlowSetMeasure("整点上水流程", "UnCycledMesureFlow");
            GloabArgs.TimedCleanFlow = new WorkFlowPLCFlowSetMeasure("定期全流路清洗流程", "TimedCleanFlow");
            GloabArgs.TimedAlgaeRemovalFlow = new WorkFlowPLCFlowSetMeasure("定期除藻流程", "TimedAlgaeRemovalFlow");
            // The PLC is created only after the GloabArgs flows exist, and its events are wired
            // before InitEletricState reads the register states through those flows.
            this.PLCSystem = new PLCDevice();
            this.PLCSystem.ToStartMeasureDeviceRegOn += new EventHandler(OnToStartMeasureDevice);
            this.PLCSystem.WorkStateChanged += new PLCWorkStateChange(OnWorkStateChanged);
            this.PLCSystem.PLCMessageHandler += new MsgEventHandler(OnSystemRunMessages);
            this.InitEletricState();
        }

        /// <summary>
        /// On a background task it reads the current value of every DeviceState and ExceptionState
        /// register. RegistType 2 goes through the valve reader, 3 through the signal reader, and
        /// other types are skipped. The 50 ms pause between rows spaces out the requests that both
        /// readers send on the same serial port. Any failure is swallowed, and the method needs
        /// LoadPLCConfig to have created the readers.
        /// </summary>
        public void InitEletricState()
        {
            Task task = new Task(() =>
            {
                try
                {
                    string sqlst = @"Select [AutoID]
                        ,[Address_Low]
                        ,[RegistType]
                        from [RegisterSettings] 
                        Where RelationType = 'DeviceState' 
                        or RelationType = 'ExceptionState' ";
                    DataSet sqr = DBUtility.DbHelperSQL.Query(sqlst);
                    if (sqr != null && sqr.Tables.Count == 1 && sqr.Tables[0].Rows.Count > 0)
                    {
                        for (int i = 0; i < sqr.Tables[0].Rows.Count; i++)
                        {
                            if (Convert.ToInt32(sqr.Tables[0].Rows[i]["RegistType"]) == 2)
                            {
                                GloabArgs.VavleReader.SetParam(Convert.ToInt16(sqr.Tables[0].Rows[i]["Address_Low"]));
                                GloabArgs.VavleReader.SetRun();
                            }
                            else if (Convert.ToInt32(sqr.Tables[0].Rows[i]["RegistType"]) == 3)
                            {
                                GloabArgs.SignalReader.SetParam(Convert.ToInt16(sqr.Tables[0].Rows[i]["Address_Low"]));
                                GloabArgs.SignalReader.SetRun();
                            }
                            Thread.Sleep(50);
                        }
                    }
                }
                catch
                {
                }
            });
            task.Start();
        }

        private void LoadMeasureDeviceConfig()
        {
            //添加仪器
            List<DBUtility.Equipment> devlist = DBUtility.Equipment.GetEquipmentList();
            List<MeasureDevice> devListDev = new List<MeasureDevice>();
            string getProtocolstr = @"Select Ep_Code From EquipProtocol Where Ep_ID={0}";
            string equipChannel = @"Select Item_ID, Item_Name, Item_GCode from EquipItem,Item where item.Item_ID = ei_itemid and ei_eqid={0}";
            if (devlist != null && devlist.Count > 0)
            {
                for (int i = 0; i < devlist.Count; i++)
                {
                    // Looks up the protocol code for the equipment; a DBNull result skips that
                    // equipment with a message and the loop goes on to the next one.
                    object value = DBUtility.DbHelperSQL.GetSingle(string.Format(getProtocolstr, devlist[i].Eq_ProtocolID));
                    //仪器协议不存在忽略此仪器的编译
                    if (DBNull.Value.Equals(value))
                    {
                        OnSystemRunMessages(this, new MsgEventArgs("仪器配置中【" + devlist[i].Eq_Name + "】通讯协议配置错误，不存在该协议。"));
                        continue;
                    }
                    // Eq_Remark must hold the exact name of an En_DeviceType member; otherwise
                    // Enum.Parse throws and the whole load stops inside InitSystem's catch.
                    Common.En_DeviceType devType = (Common.En_DeviceType)Enum.Parse(typeof(Common.En_DeviceType), devlist[i].Eq_Remark);
                    DataSet dataEquip = DBUtility.DbHelperSQL.Query(string.Format(equipChannel, devlist[i].Eq_ID));
                    if (dataEquip != null && dataEquip.Tables != null && dataEquip.Tables.Count == 1 && dataEquip.Tables[0].Rows.Count > 0)
                    {
                        for (int j = 0; j < dataEquip.Tables[0].Rows.Count; j++)
                        {
                            // Each measuring channel gets its own protocol instance from the
                            // factory, so channels of one instrument do not share protocol state.
                            // An instrument with three linked items becomes three MeasureDevice
                            // objects.
                            Protocals.IDevProtocol devProxy = Protocals.DevProtocolFactory.CreateDevProtocol(value.ToString());
                            int itemid = Convert.ToInt32(dataEquip.Tables[0].Rows[j]["Item_ID"]);
                            object ggCode = dataEquip.Tables[0].Rows[j]["Item_GCode"];
                            string devname = dataEquip.Tables[0].Rows[j]["Item_Name"] + "在线监测仪";
                            string globalCode = string.Empty;
                            // A channel without a global code gets an empty string, not null.
                            if (!DBNull.Value.Equals(ggCode))
                            {
                                globalCode = ggCode.ToString();
                            }
                            MeasureDevice dev = new MeasureDevice(devname, devProxy, devType, globalCode, itemid);
                            devListDev.Add(dev);
                        }
                    }
                }
            }
            // The finished list is assigned once through the locked setter, so readers never see a
            // half-built list.
            Lst_MeasureDevice = devListDev;
        }
        /// <summary>
        /// 初始化系统
        /// </summary>
        private void InitSystem()
        {
            try
            {
                // Repeated calls return at once after a successful run; after a failed run the
                // whole load is repeated.
                if (this._hasInit)
                {
                    return;
                }
                this.LoadMeasureDeviceConfig();
                if (this.Lst_MeasureDevice != null && this.Lst_MeasureDevice.Count > 0)
                {
                    //监听表扬数据采集完成事件
                    foreach (var dev in this.Lst_MeasureDevice)
                    {
                        // Every loaded device reports results through OnDataSampled, which fills
                        // LastDataPool and raises DataSampled.
                        dev.DataExhibit += new DataExhibitEventHandler(OnDataSampled);
                    }
                }
                // Devices are loaded before the PLC, so when the PLC triggers
                // OnToStartMeasureDevice the device list already exists.
                this.LoadPLCConfig();
                this._hasInit = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 检查调度任务：测量计划、周期/整点流程、定期清洗/除藻流程
        /// </summary>
        /// <param name="now">检查时间</param>
        private void CheckTasks(DateTime now, ref DateTime LastPLCRunTime, ref DateTime LastDevRunTime)
        {
            //如果配置了自动循环调度任务
            if ((now - LastPLCRunTime).TotalMinutes > 45 && this.RunInterval > 0)
            {
                //检查是否0分0秒
                if (now.Minute == 0)
                {
                    // This branch, and everything below, runs only when over 45 minutes have
                    // passed since the last PLC start and RunInterval is positive. With
                    // RunInterval 4 at 08:00, 8 % 4 is 0, so the cycled flow starts and the call
                    // returns, skipping the plan and cleaning checks. Because checks come about
                    // every 20 seconds, minute 0 can be seen up to three times, and the 45-minute
                    // gate stops repeat starts.
                    if (now.Hour % this.RunInterval == 0 && this.SystemRunMode == En_RunMode.周期运行 && !this.PLCSystem.IsBusy)
                    {
                        LastPLCRunTime = now;
                        string inforStr = string.Empty;
                        this.StartPLCToDo(GloabArgs.CycledMesureFlow, ref inforStr);
                        return;
                    }
                }
                // In 定时运行 mode the cycled flow starts at minute 0 of every hour, still subject to
                // the 45-minute gate and a positive RunInterval.
                if (this.SystemRunMode == En_RunMode.定时运行 && !this.PLCSystem.IsBusy)
                {
                    if (now.Minute == 0)
                    {
                        LastPLCRunTime = now;
                        string inforStr = string.Empty;
                        this.StartPLCToDo(GloabArgs.CycledMesureFlow, ref inforStr);
                        return;
                    }
                }
                if (this.SystemRunMode == En_RunMode.周期运行)
                {
                    if ((now - LastDevRunTime).TotalMinutes > 20)
                    {
                        // A plan is looked for only when over 20 minutes have passed since the
                        // last plan start. LastDevRunTime is stamped whenever a plan is returned,
                        // even if no device ends up matching it.
                        var measPlan = this.GetCurrentPlan();
                        string inforStr = string.Empty;
                        if (measPlan != null)
                        {
                            LastDevRunTime = now;
                            if (measPlan.MeasureChannel == MeasureChannelEn.MD_COD)
                            {
                                var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                                for (int i = 0; i < StartDevlist.Count; i++)
                                {
                                    // MeaEleIDS is a comma list, and the leading comma lets its
                                    // first ID match. With "3,7," the text is ",3,7,": item 7
                                    // finds ",7," and stays, while items 1 and 37 are removed. An
                                    // ID only matches when a comma follows it. The i-- after
                                    // RemoveAt keeps the next device from being skipped.
                                    if (("," + measPlan.MeaEleIDS).IndexOf("," + StartDevlist[i].MeasureItemID + ",") == -1)
                                    {
                                        StartDevlist.RemoveAt(i);
                                        i--;
                                    }
                                }
                                //启动水质采样测定流程
                                StartDeviceToDo(StartDevlist,"计划任务",Common.State_i12001.COD采样,DBUtility.ActionToDoEn.工作测量,DBUtility.OrderFromEn.测量任务指令);
                            }
                            else if (measPlan.MeasureChannel == MeasureChannelEn.MD_ZLX)
                            {
                                var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                                for (int i = 0; i < StartDevlist.Count; i++)
                                {
                                    if (("," + measPlan.MeaEleIDS).IndexOf("," + StartDevlist[i].MeasureItemID + ",") == -1)
                                    {
                                        StartDevlist.RemoveAt(i);
                                        i--;
                                    }
                                }
                                // Same filtering as the COD branch; the total phosphorus plan
                                // starts the matching devices with 总磷采样.
                                StartDeviceToDo(StartDevlist, "计划任务", Common.State_i12001.总磷采样, DBUtility.ActionToDoEn.工作测量, DBUtility.OrderFromEn.测量任务指令);
                            }
                            else if (measPlan.MeasureChannel == MeasureChannelEn.MD_YL)
                            {
                                var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                                for (int i = 0; i < StartDevlist.Count; i++)
                                {
                                    if (("," + measPlan.MeaEleIDS).IndexOf("," + StartDevlist[i].MeasureItemID + ",") == -1)
                                    {
                                        StartDevlist.RemoveAt(i);
                                        i--;
                                    }
                                }
                                // Same filtering; the 氨氮 plan channel starts the matching devices
                                // with 氨氮采样.
                                StartDeviceToDo(StartDevlist, "计划任务", Common.State_i12001.氨氮采样, DBUtility.ActionToDoEn.工作测量, DBUtility.OrderFromEn.测量任务指令);
                            }
                            else if (measPlan.MeasureChannel == MeasureChannelEn.MD_ZD)
                            {
                                var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                                for (int i = 0; i < StartDevlist.Count; i++)
                                {
                                    if (("," + measPlan.MeaEleIDS).IndexOf("," + StartDevlist[i].MeasureItemID + ",") == -1)
                                    {
                                        StartDevlist.RemoveAt(i);
                                        i--;
                                    }
                                }
                                // Same filtering; the 总氮 plan channel starts the matching devices
                                // with 总氮采样.
                                StartDeviceToDo(StartDevlist, "计划任务", Common.State_i12001.总氮采样, DBUtility.ActionToDoEn.工作测量, DBUtility.OrderFromEn.测量任务指令);
                            }
                            else if (measPlan.MeasureChannel == MeasureChannelEn.MD_ZFX)
                            {
                                var StartDevlist = this.Lst_MeasureDevice.Where(x => x.DeviceType == En_DeviceType.多参数数采仪 || x.DeviceType == En_DeviceType.过程仪器).ToList();
                                for (int i = 0; i < StartDevlist.Count; i++)
                                {
                                    if (("," + measPlan.MeaEleIDS).IndexOf("," + StartDevlist[i].MeasureItemID + ",") == -1)
                                    {
                                        StartDevlist.RemoveAt(i);
                                        i--;
                                    }
                                }
                                // Same filtering; the heavy-metal plan channel starts the matching
                                // devices with 重金属采样.
                                StartDeviceToDo(StartDevlist, "计划任务", Common.State_i12001.重金属采样, DBUtility.ActionToDoEn.工作测量, DBUtility.OrderFromEn.测量任务指令);
                            }
                        }
                    }

                    if ((now - LastPLCRunTime).TotalMinutes > 10)
                    {
                        // Reached at minute 0 only when the cycled flow did not start earlier in
                        // this call. With RunInterval 4 that is hours like 09:00, or a grid hour
                        // while the PLC was busy, and then this check fails too.
                        if (now.Minute == 0 && !this.PLCSystem.IsBusy)
                        {
                            LastPLCRunTime = now;
                            string inforStr = string.Empty;
                            this.StartPLCToDo(GloabArgs.UnCycledMesureFlow, ref inforStr);
                        }
                    }
                    if (!this.PLCSystem.IsBusy)
                    {
                        int spanDayClean = Common.SqliteConfig.GetIntConfig("TimedCleanFlowSpanDay");
                        if (spanDayClean > 0)
                        {
                            // CleanFlowTimedHour must be in HH:mm form to match. The clean flow
                            // runs at that minute when the days since the last run reach the span
                            // or go negative across a year change. Example with span 7 and last
                            // day 100: day 105 gives 5 and is skipped, day 107 gives 7 and runs.
                            // Day 3 after a last day of 362 gives -359 and runs.
                            if (now.ToString("HH:mm") == Common.SqliteConfig.GetConfig("CleanFlowTimedHour"))
                            {
                                int dayofyearoflast = Common.SqliteConfig.GetIntConfig("TimedCleanFlowLastDay");
                                if (now.DayOfYear - dayofyearoflast < Common.SqliteConfig.GetIntConfig("TimedCleanFlowSpanDay") && now.DayOfYear - dayofyearoflast >= 0)
                                {
                                }
                                else
                                {
                                    // The day is stored before the start request, so later checks
                                    // in the same minute see a difference of 0 and do not start
                                    // the flow again.
                                    Common.SqliteConfig.SetConfig("TimedCleanFlowLastDay", now.DayOfYear.ToString());
                                    string inforStr = string.Empty;
                                    this.StartPLCToDo(GloabArgs.TimedCleanFlow, ref inforStr);
                                }
                            }
                        }

                        int spanTimedAlgaeRemovalFlowDay = Common.SqliteConfig.GetIntConfig("TimedAlgaeRemovalFlowSpanDay");
                        if (spanTimedAlgaeRemovalFlowDay > 0)
                        {
                            if (now.ToString("HH:mm") == Common.SqliteConfig.GetConfig("AlgaeRemovalFlowTimedHour"))
                            {
                                int dayofyearoflast = Common.SqliteConfig.GetIntConfig("TimedAlgaeRemovalFlowLastDay");
                                // Same day-span rule as the clean flow, using the algae removal
                                // settings and its own last-day record.
                                if (now.DayOfYear - dayofyearoflast < Common.SqliteConfig.GetIntConfig("TimedAlgaeRemovalFlowSpanDay") && now.DayOfYear - dayofyearoflast >= 0)
                                {
                                }
                                else
                                {
                                    Common.SqliteConfig.SetConfig("TimedAlgaeRemovalFlowLastDay", now.DayOfYear.ToString());
                                    string inforStr = string.Empty;
                                    this.StartPLCToDo(GloabArgs.TimedAlgaeRemovalFlow, ref inforStr);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 主线程任务执行
        /// </summary>
        private void MainProduce()
        {
            //PLC调度参数初始化
            DateTime LastPLCRunTime = DateTime.MinValue;
            //测量仪器调度初始化
            DateTime LastDevRunTime = DateTime.MinValue;

            // These three timestamps start at MinValue, so the first pass already counts as
            // overdue for every interval check.
            DateTime HandleGCTime = DateTime.MinValue;

            // Counts 500 ms passes; over 40 passes is about 20 seconds between CheckTasks runs.
            int TaskCheckCount = 0;
            while (true)
            {
                #region 调度维护设备进行电源点的循环检查监测
                // While the PLC is missing or in 系统维护 the counter keeps rising, so CheckTasks runs
                // on the first pass after maintenance ends.
                if (TaskCheckCount > 40 && this.PLCSystem != null && this.PLCSystem.CurTask != Common.En_SystemTask.系统维护)
                {
                    //每20秒检查一次调度任务
                    TaskCheckCount = 0;
                    // The lambda captures the two locals, so the ref updates made by CheckTasks
                    // are written back into them and carry over to the next check. CheckTasks runs
                    // on its own task so the 500 ms loop is not held up.
                    Task checkTasksTask = new Task(() => this.CheckTasks(DateTime.Now, ref LastPLCRunTime, ref LastDevRunTime));
                    checkTasksTask.Start();
                }
                #endregion

                // Forces a full garbage collection at most once every 10 minutes.
                if ((DateTime.Now - HandleGCTime).TotalMinutes > 10)
                {
                    GC.Collect();
                    HandleGCTime = DateTime.Now;
                }

                #region 监视是否已经触发了采样
                // Waits SamleCheckMinute minutes after a PLC-triggered start, then checks the
                // hour's real-time results once. A missing setting converts to 0, so the check
                // runs about a minute after the trigger; a non-numeric one throws into the catch.
                if (this.LastStartSampler != DateTime.MinValue && DateTime.Now > this.LastStartSampler)
                {
                    try
                    {
                        //判断是否触发采水器采水水样留存
                        int totalMinutes = Convert.ToInt32(Common.SqliteConfig.GetConfig("SamleCheckMinute"));
                        if ((DateTime.Now - this.LastStartSampler).TotalMinutes > totalMinutes)
                        {
                            // Results are matched by the trigger's hour, so start time 14:37 looks
                            // up rows stamped 14:00:00 of that day.
                            DataSet overLimit = DBUtility.DbHelperSQL.Query("Select Rd_ItemID,Item_Name,Rd_Data,ItemMinValue,ItemMaxValue from realtimedata, item where rd_datetime = '" + this.LastStartSampler.ToString("yyyy-MM-dd HH:00:00") + "' and item_id = rd_itemid");
                            bool hasOutLimit = false;
                            StringBuilder strb = new StringBuilder();
                            string formatOverInfor = "[{0}]测量结果{1}超标,设定标准为({2}～{3})。";
                            if (overLimit != null && overLimit.Tables.Count == 1 && overLimit.Tables[0].Rows.Count > 0)
                            {
                                double resultvalue = -1;
                                double minValue = -1;
                                double maxValue = -1;
                                for (int i = 0; i < overLimit.Tables[0].Rows.Count; i++)
                                {
                                    resultvalue = Convert.ToDouble(overLimit.Tables[0].Rows[i]["Rd_Data"]);
                                    minValue = Convert.ToDouble(overLimit.Tables[0].Rows[i]["ItemMinValue"]);
                                    maxValue = Convert.ToDouble(overLimit.Tables[0].Rows[i]["ItemMaxValue"]);
                                    // A limit of -1 means that side is not checked. With min -1,
                                    // max 0.5 and result 0.62 only the upper bound applies, and
                                    // 0.5 < 0.62 marks it over limit.
                                    if ((minValue != -1 && minValue > resultvalue) || (maxValue != -1 && maxValue < resultvalue))
                                    {
                                        hasOutLimit = true;
                                        strb.Append(string.Format(formatOverInfor, overLimit.Tables[0].Rows[i]["Item_Name"].ToString(), resultvalue.ToString("F2"), minValue, maxValue));
                                    }
                                }
                            }
                            if (hasOutLimit)
                            {
                                // Any single item over its limit is enough to ask the water
                                // sampler to take or keep a sample.
                                Business.DeviceInfors.WaterSamplerDevice.GetInstance().TaskToSampleOrOut(true);
                            }
                            // Cleared whether or not a limit was exceeded, so the next check waits
                            // for a new PLC trigger.
                            this.LastStartSampler = DateTime.MinValue;
                        }
                    }
                    catch
                    {
                        //检查出错时不再重复检查
                        this.LastStartSampler = DateTime.MinValue;
                    }
                }
                #endregion
                TaskCheckCount++;

                // The 500 ms sleep sets the loop's pace, which the 40-pass counter above relies
                // on.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 获得本季度第一天到现在的天数
        /// </summary>
        /// <returns></returns>
        private int GetDayOfSeason()
        {
            //若月份在1到3月
            if (DateTime.Now.Month <= 3)
            {
                // Returns a 1-based day within the current quarter. January to March uses
                // DayOfYear, so 3 February gives 34. 10 May gives 39 whole days after 1 April,
                // plus one, so 40.
                return DateTime.Now.DayOfYear;
            }
            if (DateTime.Now.Month <= 6)
            {
                DateTime quarterStart = new DateTime(DateTime.Now.Year, 4, 1);
                TimeSpan s = DateTime.Now - quarterStart;
                return s.Days + 1;
            }
            if (DateTime.Now.Month <= 9)
            {
                DateTime quarterStart = new DateTime(DateTime.Now.Year, 7, 1);
                TimeSpan s = DateTime.Now - quarterStart;
                return s.Days + 1;
            }
            {
                DateTime quarterStart = new DateTime(DateTime.Now.Year, 10, 1);
                TimeSpan s = DateTime.Now - quarterStart;
                return s.Days + 1;
            }
        }

        public int GetDayOfHalfYear()
        {
            if (DateTime.Now.Month <= 6)
            {
                // Returns a 1-based day within the current half-year. From July it counts from 1
                // July, so 1 August gives 31 whole days plus one, 32.
                return DateTime.Now.DayOfYear;
            }
            {
                DateTime halfYearStart = new DateTime(DateTime.Now.Year, 7, 1);
                TimeSpan s = DateTime.Now - halfYearStart;
                return s.Days + 1;
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="itemid">仪器编号</param>
        /// <param name="content">记录内容</param>
        private void InsertChangeLog(string itemid, string content)
        {
            // Both text values are escaped by doubling quotes. FlowTime comes from the database
            // server's getdate(), not the local clock.
            string sql = "Insert into [DeviceRunLogs]"
                + "([Rd_ItemID],[Rd_FlowGuid],[FlowTime],[FlowContent],[Marks]) "
                + "values ('" + EscapeSqlText(itemid) + "','" + Guid.Empty.ToString("N") + "',getdate(),'"
                + EscapeSqlText(content) + "'"
                + ",'');";
            DBUtility.DbHelperSQL.ExecuteSql(sql);
        }

        private static string EscapeSqlText(string value)
        {
            // Doubles each single quote, so a'b becomes a''b inside the SQL literal; null is
            // returned unchanged and then joins the string as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Only MD_ZLX (stored in the CS plan) and MD_COD (CZ plan) are kept; other channels are
        /// ignored. The list is created on first use, and adding the same ID twice stores two
        /// entries.
        /// </summary>
        private void ToAddRepairPlan(int ElementID, DBUtility.MeasureChannelEn channel)
        {
            if (channel == MeasureChannelEn.MD_ZLX)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CSRepairMeasurePlan.MeasurItems == null)
                    {
                        this._CSRepairMeasurePlan.MeasurItems = new List<DBUtility.Element>();
                    }
                    DBUtility.Element newele = new DBUtility.Element(ElementID);
                    if (newele != null)
                    {
                        this._CSRepairMeasurePlan.MeasurItems.Add(newele);
                    }
                }
            }
            else if (channel == MeasureChannelEn.MD_COD)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CZRepairMeasurePlan.MeasurItems == null)
                    {
                        this._CZRepairMeasurePlan.MeasurItems = new List<DBUtility.Element>();
                    }
                    DBUtility.Element newele = new DBUtility.Element(ElementID);
                    if (newele != null)
                    {
                        this._CZRepairMeasurePlan.MeasurItems.Add(newele);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the list of the given channel but keeps the list object; unsupported channels do
        /// nothing.
        /// </summary>
        private void RemoveRepairPlan(DBUtility.MeasureChannelEn channel)
        {
            if (channel == MeasureChannelEn.MD_ZLX)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CSRepairMeasurePlan.MeasurItems != null)
                    {
                        this._CSRepairMeasurePlan.MeasurItems.Clear();
                    }
                }
            }
            else if (channel == MeasureChannelEn.MD_COD)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CZRepairMeasurePlan.MeasurItems != null)
                    {
                        this._CZRepairMeasurePlan.MeasurItems.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or null when it is missing or empty or the
        /// channel is unsupported. An empty plan and no plan look the same to callers.
        /// </summary>
        private List<DBUtility.Element> GetRepairPlan(DBUtility.MeasureChannelEn channel)
        {
            if (channel == MeasureChannelEn.MD_COD)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CZRepairMeasurePlan.MeasurItems != null && this._CZRepairMeasurePlan.MeasurItems.Count > 0)
                    {
                        return this._CZRepairMeasurePlan.MeasurItems;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else if (channel == MeasureChannelEn.MD_ZLX)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CSRepairMeasurePlan.MeasurItems != null && this._CSRepairMeasurePlan.MeasurItems.Count > 0)
                    {
                        return this._CSRepairMeasurePlan.MeasurItems;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// True when the channel's plan holds at least one element with that ID; unsupported
        /// channels always give false.
        /// </summary>
        public bool CheckHasRepairMeaPlan(MeasureChannelEn channel, int eleID)
        {
            bool result = false;
            if (channel == MeasureChannelEn.MD_COD)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CZRepairMeasurePlan.MeasurItems != null)
                    {
                        if (this._CZRepairMeasurePlan.MeasurItems.Count(x => x.EleID == eleID) > 0)
                        {
                            result = true;
                        }
                    }
                }
            }
            else if (channel == MeasureChannelEn.MD_ZLX)
            {
                lock (this.LockForRepairPlan)
                {
                    if (this._CSRepairMeasurePlan.MeasurItems != null)
                    {
                        if (this._CSRepairMeasurePlan.MeasurItems.Count(x => x.EleID == eleID) > 0)
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }
    }
}
