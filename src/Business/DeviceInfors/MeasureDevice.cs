/*
 * Polls one serially connected analyser on a background thread. It turns the replies into
 * measurement, quality-control and status records in the database, and sends work, time and
 * control commands back to the analyser. FreshData wakes every 20 seconds, builds a request
 * through the IDevProtocol and sends it through FlowRetry and the shared port factory. It then
 * routes the decoded results to SaveHasky5Data or SaveData by device type. Every fifth pass it
 * also reads status registers and pushes the host clock, and for the Ouman and ODMeasure types it
 * stores run logs, recovery records or settings. Properties tagged with InformationCode are found
 * by reflection, loaded from DeviceStateInfor at construction and reported as 'code-Info=value'
 * strings, while commands from a global flow-step event run on separate tasks beside the polling
 * thread and touch the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.IO.Ports;
using Common;
using DBUtility;
using Business.Protocals;
using Business.PortFactory;

namespace Business.DeviceInfors
{
    /// <summary>
    /// One instance per monitored item. The constructor reads the item's connection record and
    /// stored settings and hooks the global flow event, Start launches the polling loop and Stop
    /// ends it. The InformationCode-tagged properties are the device's reported state (WorkState
    /// type) and its settings (Setting type). Every Setting-tagged property is declared as string,
    /// which is what InitSettings, SaveAttributeSettings and OnUpdateValueToDevice read and assign.
    /// </summary>
    public class MeasureDevice
    {
        /// <summary>
        /// 事件存在于类中，给本类中的其他线程抛消息，用于显示数据
        /// </summary>
        public event DataExhibitEventHandler DataExhibit;

        /// <summary>
        /// 端口名称
        /// </summary>
        public string PortName
        {
            // Taken from the equipment record's Eq_ComName in the constructor. FlowRetry passes it
            // to the port factory on every request, so it selects the serial line the commands go
            // out on.
            get;
            protected set;
        }

        /// <summary>
        /// 协议
        /// </summary>
        public IDevProtocol _protocol;

        /// <summary>
        /// 协议属性
        /// </summary>
        public IDevProtocol Protocol
        {
            // Reads and writes of the protocol reference are serialised under LockProtocol.
            // FreshData, GetWorkState, FlowRetry and the command methods fetch it through this
            // property, both from the polling thread and from tasks started by Global_DevToDo.
            get
            {
                lock (LockProtocol)
                {
                    return _protocol;
                }
            }
            set
            {
                lock (LockProtocol)
                {
                    _protocol = value;
                }
            }
        }

        /// <summary>
        /// 设备类型
        /// </summary>
        public En_DeviceType DeviceType
        {
            // Fixed at construction. It picks the request built in FreshData, the save routine,
            // which status read GetWorkState runs and how ActionDeviceToWork encodes commands.
            // Ouman, ODMeasure, Hask5, TNTP and WaterTOC are the values the code branches on.
            get;
            protected set;
        }

        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName
        {
            get;
            protected set;
        }

        /// <summary>
        /// 设备编号
        /// </summary>
        public string DeviceCode
        {
            // Key for the DeviceStateInfor rows and for Configs lookups such as ZeroStandard or
            // MRSourceVol. It also selects the per-code thresholds in SaveHasky5Data and
            // CheckNeedRepairMeasure, and appears as PolId in the status strings.
            get;
            protected set;
        }

        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int MeasureItemID
        {
            // Passed to EquipItem in the constructor. It is the item key in the RealTimeData,
            // QualityData, MeasureRecovery, DeviceRunLogs and MeasurePlan queries.
            get;
            protected set;
        }

        /// <summary>
        /// 工作状态i12001
        /// </summary>
        [InformationCode("i12001",En_InforType.WorkState,"工作状态")]
        public State_i12001 WorkState
        {
            // Written in three places: by GetWorkState from the device, by FreshData when a poll
            // fails (set to Free), and by ActionDeviceToWork after a command is accepted.
            // GetDeviceStateInfor reports it as its integer value.
            get;
            set;
        }

        /// <summary>
        /// 连接状态i12002
        /// </summary>
        [InformationCode("i12002", En_InforType.WorkState, "连接状态")]
        public DeviceConnectionState ConnectionState
        {
            // Set to ErrorConnect by FreshData when the data request gets no accepted reply in
            // three attempts. It is refreshed by GetWorkState on the status pass.
            get;
            set;
        }

        /// <summary>
        /// 分析仪试剂余量，i12003
        /// </summary>
        [InformationCode("i12003", En_InforType.WorkState, "试剂余量")]
        public float ReagentPercent
        {
            // The one float among the WorkState-type properties; GetDeviceStateInfor appends its
            // ToString text. For ODMeasure it is filled from a 32-bit integer read, so it holds
            // whole numbers there.
            get;
            set;
        }

        /// <summary>
        /// 分析仪报警状态,i12031 
        /// </summary>
        [InformationCode("i12031", En_InforType.WorkState, "分析仪报警状态")]
        public State_i12031 WarningState
        {
            // Reset to Normal when a poll fails and on a successful ODMeasure status read. For
            // Ouman it is taken from the device reply.
            get;
            set;
        }

        /// <summary>
        /// 系统时间
        /// </summary>
        private string SystemTime
        {
            // Holds the last time string sent by SetSystemTime or read by GetSystemTime, in
            // yyyyMMddHHmmss form. It carries no InformationCode, so the reflection-based methods
            // do not see it.
            get;
            set;
        }

        /// <summary>
        /// 测量量程,i13001
        /// </summary>
        [InformationCode("i13001", En_InforType.Setting, "设备当前量程")]
        public string MeasureRange
        {
            // Settings i13001 to i13013 are strings so that InitSettings can assign the stored
            // DeviceStateInfor text directly. The Ouman status read writes the range as
            // 'low-high', so low 0 and high 50 give '0-50'. The ODMeasure read writes a single
            // number.
            get;
            set;
        }

        /// <summary>
        /// 测量精度,i13002
        /// </summary>
        [InformationCode("i13002", En_InforType.Setting, "设备测量精度")]
        public string MeasureAccuracy
        {
            get;
            set;
        }

        /// <summary>
        /// 测量间隔,i13003
        /// </summary>
        [InformationCode("i13003", En_InforType.Setting, "设备测量间隔（分钟）")]
        public string MeasureTimeSpan
        {
            // Filled only by the Ouman status read, from a 16-bit value. ODMeasure leaves it at
            // whatever InitSettings loaded.
            get;
            set;
        }

        /// <summary>
        /// 消解温度(℃),i13004
        /// </summary>
        [InformationCode("i13004", En_InforType.Setting, "消解温度（摄氏度）")]
        public string DispelTemper
        {
            get;
            set;
        }

        /// <summary>
        /// 消解时长（分钟）,i13005
        /// </summary>
        [InformationCode("i13005", En_InforType.Setting, "消解时长（分钟）")]
        public string DispelMinutes
        {
            get;
            set;
        }

        /// <summary>
        /// 上次空白校正时间（分钟）,i13006
        /// </summary>
        [InformationCode("i13006", En_InforType.Setting, "上次空白校正时间（分钟）")]
        public string LastCZTime
        {
            // A yyyyMMddHHmm00 string built from five 16-bit fields in the Ouman status reply, or
            // fourteen zeros when those fields do not form a valid date. The ODMeasure read does
            // not update it.
            get;
            set;
        }

        /// <summary>
        /// 截距
        /// </summary>
        [InformationCode("i13007", En_InforType.Setting, "曲线截距")]
        public string LineIntercept
        {
            get;
            set;
        }

        /// <summary>
        /// 斜率
        /// </summary>
        [InformationCode("i13008", En_InforType.Setting, "曲线斜率")]
        public string LineSlope
        {
            get;
            set;
        }

        /// <summary>
        /// 测量检出限
        /// </summary>
        [InformationCode("i13009", En_InforType.Setting, "测量检出限")]
        public string MeasureLimit
        {
            get;
            set;
        }

        /// <summary>
        /// 测量信号值
        /// </summary>
        [InformationCode("i13010", En_InforType.Setting, "测量特征值（吸光度）")]
        public string MeasureSignalValue
        {
            get;
            set;
        }

        /// <summary>
        /// 线性系数
        /// </summary>
        [InformationCode("i13011", En_InforType.Setting, "线性相关系数（R²）")]
        public string R2Value
        {
            get;
            set;
        }

        /// <summary>
        /// 二次曲线系数
        /// </summary>
        [InformationCode("i13012", En_InforType.Setting, "二次多项式系数")]
        public string Equation2
        {
            // Set to the literal '0' by both status reads; nothing is read from the device for it.
            get;
            set;
        }

        /// <summary>
        /// 最近标样测试时间
        /// </summary>
        [InformationCode("i13013", En_InforType.Setting, "标准样校准时间")]
        public string LastCSTime
        {
            // Like LastCZTime, filled only by the Ouman status read, with the same fourteen-zero
            // fallback.
            get;
            set;
        }

        /// <summary>
        /// 设备管理锁
        /// </summary>
        private object LockProtocol = new object();

        /// <summary>
        /// 上次参数保存时间
        /// </summary>
        private DateTime LastParamsSave = DateTime.MinValue;

        /// <summary>
        /// 设备连接参数
        /// </summary>
        private EquipItem equipitem;

        /// <summary>
        /// 插入设备运行日志SQL
        /// </summary>
        private string sqlInsertDeviceLog = "Insert into DeviceRunLogs(Rd_ItemID,Rd_FlowGuid,FlowTime,FlowContent,Marks) values ('{0}','{1}','{2}','{3}','{4}');";

        /// <summary>
        /// 插入加样回收率数据
        /// </summary>
        private string sqlInsertMeasureRecovery = "Insert into MeasureRecovery(RD_ItemID,RD_DataTime,C0,C1,C2,V0,V1,RATE,C02) values ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}');";

        /// <summary>
        /// 数据采集线程
        /// </summary>
        private Thread thrd;

        /// <summary>
        /// 五参数数据池
        /// </summary>
        private List<DisplayDataResult> Param5DataList = new List<DisplayDataResult>();

        /// <summary>
        /// 重新定标判断SQL
        /// </summary>
        private string sqlForcheckRepair = @"Select Rd_Data from QualityData 
where Rd_DateTime < '{0}'  and UploadFlag >=0 and Rd_Type = {1} and Rd_ItemID={2}  and ((ABS(rd_data-rd_standard)/Rd_Standard < 0.1) or Rd_Standard=0) order by Rd_DateTime desc limit 1";
        /// <summary>
        /// 上次氨氮浓度(用于回收率计算)
        /// </summary>
        private float LastNConc ;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        /// <param name="protocol">设备协议</param>
        /// <param name="type">设备类型</param>
        /// <param name="deviceCode">设备编号</param>
        public MeasureDevice(string deviceName, IDevProtocol protocol, En_DeviceType type,string deviceCode,int measureItemID)
        {
            // The identity values are set first because the EquipItem, Equipment and InitSettings
            // calls below depend on MeasureItemID and DeviceCode.
            this.DeviceName = deviceName;
            this.Protocol = protocol;
            this.DeviceType = type;
            this.DeviceCode = deviceCode;
            this.MeasureItemID = measureItemID;

            // The item record supplies the equipment ID, the device address (Ei_addr) and the unit
            // ID used later in polling. The equipment record supplies the serial port name.
            equipitem = new EquipItem(measureItemID);
            Equipment equipment = new Equipment(equipitem.Ei_EqID);
            this.PortName = equipment.Eq_ComName;
            // Loads every Setting-type property from the database, so these start with stored
            // values, or empty strings, until the device is first read.
            InitSettings();

            // Each instance adds its own handler. Stop does not remove it, so the instance keeps
            // answering flow-step requests after polling stops.
            PLC.FlowStepControl.GlobalDevToDo += new RequestDeviceHandler(Global_DevToDo);
        }

        /// <summary>
        /// 全局操作设备事件接收
        /// </summary>
        /// <param name="type">设备类型</param>
        /// <param name="isSample">工作指令</param>
        /// <param name="isSave">保存参数指令</param>
        private void Global_DevToDo(En_DeviceType type, bool isSample, bool isSave)
        {
            // The work runs on a new task so the code raising the event is not held up by serial
            // retries. Exceptions inside the task are swallowed. Requests for other device types
            // are ignored, and isSave is looked at only when isSample is false.
            Task ts = new Task(() =>
            {
                try
                {
                    if (this.DeviceType == type)
                    {
                        if (isSample)
                        {
                            this.ActionDeviceToWork(State_i12001.Measuring, ActionToDoEn.AutoSample, OrderFromEn.Plan);
                        }
                        else if (isSave)
                        {
                            // A save request only stamps LastParamsSave, at most once per three
                            // minutes. The Hask5 branch of SaveData reads that stamp to decide
                            // whether to write an averaged record, then resets it to MinValue, so
                            // the first request after such a write always stamps again.
                            if ((DateTime.Now - LastParamsSave).TotalMinutes > 3)
                            {
                                LastParamsSave = DateTime.Now;
                            }
                        }
                    }
                }
                catch
                { }
            });
            ts.Start();
        }

        /// <summary>
        /// 启动设备监听
        /// </summary>
        public void Start()
        {
            // Each call starts a new thread running FreshData and stores it in thrd, replacing any
            // earlier reference. Exceptions while starting are swallowed.
            try
            {
                thrd = new Thread(new ThreadStart(FreshData));
                thrd.Start();
            }
            catch
            { }
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Stop()
        {
            // Aborts the stored polling thread, then clears the reference. Exceptions are
            // swallowed; if Abort throws, the catch skips the clearing step.
            try
            {
                if (thrd != null)
                {
                    thrd.Abort();
                }
                thrd = null;
            }
            catch
            {

            }

        }

        public void FreshData()
        {
            // Runs forever on the thread from Start. pollCountdown starts at 5 and is decremented
            // before use, so five passes see 4, 3, 2, 1 and 0. The pass that reaches 0 resets it
            // and runs the slower status work. With 20 seconds between passes, the status work
            // runs about every 100 seconds plus port time.
            byte[] requestBuffer = null;
            byte[] resultBuffer = null;
            int pollCountdown = 5;
            while (true)
            {
                // The sleep comes before the first request, so nothing is read for the first 20
                // seconds after Start.
                Thread.Sleep(20 * 1000);//20秒
                pollCountdown--;
                //搜集数据
                try
                {
                    // Ouman devices alternate between two read requests. Odd countdown values (3
                    // and 1) send the {0x10,0x00} request and even ones (4, 2, 0) send the
                    // {0x10,0x40} request, so per five-pass cycle one is sent twice and the other
                    // three times.
                    if (DeviceType == En_DeviceType.Ouman)
                    {
                        if (pollCountdown % 2 == 1)
                        {
                            // Ei_addr is parsed as a decimal byte here. A non-numeric or
                            // out-of-range value throws, and the pass falls into the catch below.
                            requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0x00 }, new byte[] { 0x00, 0x40 });
                        }
                        else
                        {
                            requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0x40 }, new byte[] { 0x00, 0x40 });
                        }
                    }
                    else if (DeviceType == En_DeviceType.ODMeasure)
                    {
                        // ODMeasure and every other non-Ouman type use the protocol's general data
                        // request.
                        requestBuffer = Protocol.GetCommandForData(equipitem);
                    }
                    else
                    {
                        requestBuffer = Protocol.GetCommandForData(equipitem);
                    }
                    // escape is true, so FlowRetry stops at the first reply that passes
                    // Protocol.CheckResponse. After three failures the device is shown as
                    // disconnected, idle and without alarm.
                    if (!FlowRetry(requestBuffer, true, false, out resultBuffer))
                    {
                        ConnectionState = DeviceConnectionState.ErrorConnect;
                        WorkState = State_i12001.Free;
                        WarningState = State_i12031.Normal;
                    }
                    else
                    {
                        // Protocol.OCRData turns the raw reply into zero or more results. Null
                        // entries are skipped, and each kept result is tagged with the equipment
                        // record's item ID before the unit handling and saving.
                        DisplayDataResult[] displayDataResults = Protocol.OCRData(resultBuffer);
                        if (displayDataResults != null && displayDataResults.Length > 0)
                        {
                            foreach (DisplayDataResult r in displayDataResults)
                            {
                                if (r != null)
                                {
                                    r.ItemID = equipitem.Ei_ItemID;

                                    //TOC量纲兼容处理
                                    if (equipitem.Ei_IuID != null && equipitem.Ei_IuID.Value == 3)
                                    {
                                        // With unit ID 3 and an HSJProtocol device the value is
                                        // divided by 1000, so a reading of 2500 is stored as 2.5.
                                        if (Protocol is HSJProtocol)//实验室 单位为ug/L，量纲为1000倍
                                        {
                                            r.Data = r.Data / 1000.0f;
                                        }
                                    }

                                    //TN量纲兼容处理
                                    if (equipitem.Ei_IuID != null && equipitem.Ei_IuID.Value == 7)
                                    {
                                        // With unit ID 7, device code w01014 and an EHProtocol
                                        // device the value is multiplied by 1000, so 0.8 becomes
                                        // 800. Other codes or protocols keep the raw value.
                                        if (this.DeviceCode == "w01014")//水质总氮单位为 mg/L，量纲为1*1000倍
                                        {
                                            if (Protocol is EHProtocol)
                                            {
                                                r.Data = r.Data * 1000.0f;
                                            }
                                        }
                                    }
                                    // Ouman results go through SaveHasky5Data; every other type
                                    // goes through SaveData. SaveData branches on ODMeasure, Hask5
                                    // and TNTP/WaterTOC and stores nothing for other types.
                                    if (DeviceType == En_DeviceType.Ouman)
                                    {
                                        SaveHasky5Data(r);
                                    }
                                    else
                                    {
                                        SaveData(r);
                                    }
                                }
                            }

                            //数据试图
                            DisplayDataResult dr = displayDataResults.FirstOrDefault(x => x.DataFlag == EN_DataFlag.MeasureResult);//测量结果用于显示
                            // Only the first MeasureResult in the reply is raised to DataExhibit,
                            // and only when a handler is attached. It is raised on the polling
                            // thread.
                            if (dr != null && DataExhibit != null)
                            {
                                this.DataExhibit(this, dr);
                            }
                        }
                    }
                }
                catch
                {

                }
                // The status steps sit in separate try blocks, so a failure in one does not skip
                // the next. Each step waits one second first, which spaces out consecutive
                // requests on the port.
                if (pollCountdown == 0)
                {
                    pollCountdown = 5;
                    #region 用于五参数获取数据
                    //读取工作状态
                    //获取报警信息
                    if (DeviceType == En_DeviceType.Ouman)
                    {
                        //获取当前工作状态和ERROR状态
                        try
                        {
                            Thread.Sleep(1 * 1000);
                            // Reads the status block into the properties and the database, then
                            // writes the host clock to the device. The formatted string is exactly
                            // the 14 digits that SetSystemTime slices.
                            GetWorkState();
                            SetSystemTime(DateTime.Now.ToString("yyyyMMddHHmmss"));
                        }
                        catch
                        { }
                        //获取当前仪器的运行日志信息
                        try
                        {
                            Thread.Sleep(1 * 1000);
                            // Run-log and recovery reads are made only for Ouman. Both return
                            // early when the protocol builds no request.
                            GetDeviceRunLog();
                        }
                        catch
                        { }
                        //读取回收率记录
                        try
                        {
                            Thread.Sleep(1 * 1000);
                            GetMeasureRecovery();
                        }
                        catch
                        { }
                    }
                    #endregion

                    #region 用于LD505读取信息
                    else if (DeviceType == En_DeviceType.ODMeasure)
                    {
                        ////获取当前设备的状态信号
                        try
                        {
                            Thread.Sleep(1 * 1000);
                            GetWorkState();
                            SetSystemTime(DateTime.Now.ToString("yyyyMMddHHmmss"));
                        }
                        catch
                        { }
                        //获取设备储存的参数数据
                        try
                        {
                            Thread.Sleep(1 * 1000);
                            // For ODMeasure, the values GetWorkState just put into the properties
                            // are written back to DeviceStateInfor here. That status read does not
                            // touch the database itself.
                            SaveAttributeSettings();
                        }
                        catch
                        { }
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// 初始化配置信息
        /// </summary>
        private void InitSettings()
        {
            // Finds the public properties tagged with InformationCode by reflection and, for the
            // Setting ones, assigns the stored text. A missing or NULL row gives an empty string.
            // SetValue with a string matches the declared type, since every Setting-tagged
            // property here is a string.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforType == En_InforType.Setting)
                {
                    string s = GetDeviceSetingsFromDB(ic.InforCode);
                    p.SetValue(this, s, null);
                }
            }
        }

        /// <summary>
        /// 保存属性配置到数据库
        /// </summary>
        private void SaveAttributeSettings()
        {
            // Mirrors InitSettings in the other direction: each non-null Setting string, empty
            // ones included, is written with an UPDATE keyed on DeviceCode and the code. An UPDATE
            // changes nothing when no row matches, so the DeviceStateInfor rows must already exist
            // for the values to be kept.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();//提取属性方程
            /*提取含有特定特性的属性*/
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforType == En_InforType.Setting)
                {
                    object o = p.GetValue(this, null);
                    if (o != null && o is string)
                    {
                        SaveDeviceSetingsToDB(ic.InforCode, o.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="text">原始文本</param>
        /// <returns>转义后的文本</returns>
        private static string EscapeSql(string text)
        {
            // Doubles single quotes so values can sit inside the quoted literals these queries
            // concatenate; for example a'b becomes a''b. Null stays null and concatenates as
            // nothing.
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// 通过设备编码和参数索引获取配置信息
        /// </summary>
        /// <param name="settingCode">参数索引</param>
        /// <returns>返回值</returns>
        private string GetDeviceSetingsFromDB(string settingCode)
        {
            // Returns the StateValue for this device and code, or an empty string when the query
            // gives null or DBNull.
            object o = DBUtility.DbHelperSQL.GetSingle("Select [StateValue] From [DeviceStateInfor] Where DeviceCode='" + EscapeSql(this.DeviceCode) + "' and [StateCode]='" + EscapeSql(settingCode) + "' ");
            if (o == null || DBNull.Value.Equals(o))
            {
                return string.Empty;
            }
            else
            {
                return o.ToString();
            }
        }

        /// <summary>
        /// 保存配置信息到数据库
        /// </summary>
        /// <param name="settingCode">参数索引</param>
        /// <param name="value">值</param>
        private void SaveDeviceSetingsToDB(string settingCode, string value)
        {
            // Overwrites StateValue for this device and code. When no row matches, nothing is
            // written.
            DBUtility.DbHelperSQL.ExecuteSql("Update [DeviceStateInfor] Set [StateValue]='" + EscapeSql(value) + "' Where DeviceCode='" + EscapeSql(this.DeviceCode) + "' and [StateCode]='" + EscapeSql(settingCode) + "' ");
        }

        /// <summary>
        /// 尝试一定次数的请求
        /// </summary>
        /// <param name="inBuffer">请求命令</param>
        /// <param name="escape">是否可以打断尝试</param>
        /// <param name="outBuffer">输出</param>
        /// <returns>解析成功，单次尝试的时候，才能会直接退出循环</returns>
        private bool FlowRetry(byte[] inBuffer, bool escape, bool isShowlog, out byte[] outBuffer)
        {
            // Sends the request up to three times through the shared port factory and checks each
            // reply with Protocol.CheckResponse. With escape true it stops at the first accepted
            // reply. With escape false it sends all three times, returns true if any reply was
            // accepted and leaves the last reply in outBuffer. A one-second pause follows each
            // attempt that does not break out, so a full failure costs about three seconds plus
            // port time.
            bool r = false;
            outBuffer = null;
            for (int i = 0; i < 3; i++)
            {
                SerialPortResult result = PortFactories.GetInstance().PortToWork(PortName, inBuffer, isShowlog, out outBuffer);
                if (result == SerialPortResult.Success)
                {
                    if (Protocol.CheckResponse(outBuffer))
                    {
                        r = true;
                        if (escape)
                            break;
                    }
                }
                Thread.Sleep(1 * 1000);
            }
            return r;
        }

        /// <summary>
        /// 更新到数据库
        /// </summary>
        /// <param name="statecode"></param>
        /// <param name="statevalue"></param>
        /// <param name="statename"></param>
        /// <param name="extend"></param>
        private void UpdateStateToDB(string statecode, string statevalue, string statename, string extend)
        {
            // Packs one status value into a DeviceStateInfor model keyed by DeviceCode and the
            // state code, with a display name and an extra text, and hands it to UpdateToDB.
            DeviceStateInfor dsi = new DeviceStateInfor();
            dsi.DeviceCode = DeviceCode;
            dsi.StateCode = statecode;
            dsi.StateValue = statevalue;
            dsi.Extend = extend;
            dsi.StateName = statename;
            dsi.UpdateToDB();
        }

        /// <summary>
        /// 获取设备工作状态
        /// </summary>
        private void GetWorkState()
        {
            // Reads the device's status and settings into the properties. Ouman and ODMeasure use
            // different requests and reply layouts; other types do nothing. Both decoders skip the
            // first three reply bytes and read at fixed offsets, so the reply must be long enough.
            // A shorter one throws IndexOutOfRangeException, which FreshData's catch absorbs.
            byte[] requestBuffer = null;
            byte[] responseBuffer = null;
            if (DeviceType == En_DeviceType.Ouman)
            {
                // The Ouman block is read in this order: work state, connection state, reagent
                // float, alarm state, range low and high floats, accuracy, interval, digestion
                // temperature float, digestion minutes, blank-calibration time as five 16-bit
                // parts, then the intercept, slope, detection-limit, signal and R² floats, then
                // the standard-calibration time as five parts. That is 68 bytes after the three
                // skipped, so the reply needs at least 71.
                requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0x80 }, new byte[] { 0x00, 0x22 });
                if (FlowRetry(requestBuffer, true, false, out responseBuffer))
                {
                    byte[] btw = new byte[2];
                    byte[] btv = new byte[4];
                    int curIndex = 3;
                    // Each 16-bit value arrives high byte first. Storing it into btw[1] and then
                    // btw[0] gives the little-endian order BitConverter expects on a little-endian
                    // host, so bytes 0x00 0x05 become 5.
                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    this.WorkState = (State_i12001)BitConverter.ToInt16(btw, 0);
                    // Each value decoded in this branch is mirrored to DeviceStateInfor through
                    // UpdateStateToDB. The three state values also carry their enum names as the
                    // extra text.
                    UpdateStateToDB("i12001", BitConverter.ToInt16(btw, 0).ToString(), "工作状态", (this.WorkState.ToString()));
                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    this.ConnectionState = (DeviceConnectionState)BitConverter.ToInt16(btw, 0);
                    UpdateStateToDB("i12002", ((int)this.ConnectionState).ToString(), "通讯状态", (this.ConnectionState.ToString()));
                    // Four-byte floats arrive most significant byte first and are reversed into
                    // btv the same way, so 0x3F 0x80 0x00 0x00 decodes as 1.0.
                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    float f = BitConverter.ToSingle(btv, 0);
                    UpdateStateToDB("i12003", f.ToString(), "试剂余量", string.Empty);
                    this.ReagentPercent = f;
                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    this.WarningState = (State_i12031)BitConverter.ToInt16(btw, 0);
                    UpdateStateToDB("i12031", ((int)WarningState).ToString(), "分析仪报警状态", (this.WarningState.ToString()));

                    #region 量程

                    string str = string.Empty;
                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    float ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    // The range is stored as 'low-high'; low 0 and high 50 give '0-50'.
                    str += "-" + BitConverter.ToSingle(btv, 0).ToString();
                    UpdateStateToDB("i13001", str, "测量量程", string.Empty);
                    this.MeasureRange = str;
                    #endregion

                    #region 精度
                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    Int16 int16 = BitConverter.ToInt16(btw, 0);
                    str = int16.ToString();
                    UpdateStateToDB("i13002", str, "测量精度", string.Empty);
                    this.MeasureAccuracy = str;
                    #endregion

                    #region 间隔

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    Int16 int16tim = BitConverter.ToInt16(btw, 0);
                    str = int16tim.ToString();
                    UpdateStateToDB("i13003", str, "测量间隔", string.Empty);
                    this.MeasureTimeSpan = str;
                    #endregion

                    #region 消解温度

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    this.DispelTemper = str;
                    UpdateStateToDB("i13004", str, "消解温度", string.Empty);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    int16 = BitConverter.ToInt16(btw, 0);
                    str = int16.ToString();
                    this.DispelMinutes = str;
                    UpdateStateToDB("i13005", str, "消解时长", string.Empty);

                    Int16 year;
                    Int16 month;
                    Int16 day;
                    Int16 hour;
                    Int16 minu;

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    year = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    month = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    day = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    hour = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    minu = BitConverter.ToInt16(btw, 0);

                    DateTime mDt;
                    try
                    {
                        // Parts that do not form a valid date, such as month 0, make the DateTime
                        // constructor throw, and the catch stores fourteen zeros instead. Seconds
                        // are written as a literal 00 because no seconds part is read.
                        mDt = new DateTime(year, month, day, hour, minu, 0);
                        str = mDt.ToString("yyyyMMddHHmm00");
                    }
                    catch
                    {
                        str = "00000000000000";
                    }
                    this.LastCZTime = str;
                    UpdateStateToDB("i13006", str, "空白校准时间", string.Empty);
                    #endregion

                    #region 截距

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    this.LineIntercept = str;
                    UpdateStateToDB("i13007", str, "曲线截距", string.Empty);
                    #endregion

                    #region 斜率

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    this.LineSlope = str;
                    UpdateStateToDB("i13008", str, "曲线斜率", string.Empty);
                    #endregion

                    #region 检出限

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    this.MeasureLimit = str;
                    UpdateStateToDB("i13009", str, "测量检出限", string.Empty);
                    #endregion

                    #region 信号值

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    this.MeasureSignalValue = str;
                    UpdateStateToDB("i13010", str, "测量信号值", string.Empty);
                    #endregion

                    #region 线性系数

                    btv[3] = responseBuffer[curIndex++];
                    btv[2] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    ftempF = BitConverter.ToSingle(btv, 0);
                    str = ftempF.ToString();
                    UpdateStateToDB("i13011", str, "线性相关系数", string.Empty);
                    this.R2Value = str;

                    // Equation2 is set to '0' and stored under i13012; nothing is read from the
                    // reply for it.
                    this.Equation2 = "0";
                    UpdateStateToDB("i13012", "0", "二次多项式系数", string.Empty);
                    #endregion

                    #region 标样校准时间

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    year = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    month = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    day = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    hour = BitConverter.ToInt16(btw, 0);

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    minu = BitConverter.ToInt16(btw, 0);

                    try
                    {
                        // Same parsing and zero fallback as the blank-calibration time above.
                        mDt = new DateTime(year, month, day, hour, minu, 0);
                        str = mDt.ToString("yyyyMMddHHmm00");
                    }
                    catch
                    {
                        str = "00000000000000";
                    }
                    this.LastCSTime = str;
                    UpdateStateToDB("i13013", str, "标准样校准时间", string.Empty);
                    #endregion
                }
            }
            else if (DeviceType == En_DeviceType.ODMeasure)
            {
                #region Ld505
                // ODMeasure is read in three separate requests. Each group decodes only if its own
                // FlowRetry succeeds, so a failed request leaves that group of properties
                // unchanged. Nothing in this branch goes to the database; SaveAttributeSettings
                // writes the Setting strings afterwards.
                responseBuffer = null;
                requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0x83 }, new byte[] { 0x00, 0x02 });
                if (FlowRetry(requestBuffer, true, false, out responseBuffer))
                {
                    // Bytes 3 and 4 both zero mark the device idle; any other value leaves
                    // WorkState as it was. Any accepted reply also resets the connection and alarm
                    // state to Normal.
                    if (responseBuffer[4] == 0 && responseBuffer[3] == 0)
                    {
                        this.WorkState = State_i12001.Free;
                    }

                    this.ConnectionState = DeviceConnectionState.Normal;
                    this.WarningState = State_i12031.Normal;
                }
                responseBuffer = null;
                requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0xA0 }, new byte[] { 0x00, 0x14 });
                if (FlowRetry(requestBuffer, true, false, out responseBuffer))
                {
                    // Reads three 16-bit values (accuracy, digestion temperature, digestion
                    // minutes) high byte first, skips four bytes, then reads three floats for
                    // range, slope and intercept. This needs a reply of at least 25 bytes.
                    int curIndex = 3;
                    byte[] btw = new byte[2];
                    byte[] btv = new byte[4];
                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    short tempInt16 = BitConverter.ToInt16(btw, 0);
                    this.MeasureAccuracy = tempInt16.ToString();

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    short dispelTemper = BitConverter.ToInt16(btw, 0);
                    this.DispelTemper = dispelTemper.ToString();

                    btw[1] = responseBuffer[curIndex++];
                    btw[0] = responseBuffer[curIndex++];
                    short dispelMinutes = BitConverter.ToInt16(btw, 0);
                    this.DispelMinutes = dispelMinutes.ToString();

                    curIndex += 4;

                    // These floats come low word first, each word high byte first. The bytes are
                    // placed as [b2,b3,b0,b1] and reversed to [b1,b0,b3,b2], which BitConverter
                    // reads as b2 b3 b0 b1, most significant first. For 1.0 the device sends 0x00
                    // 0x00 0x3F 0x80.
                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    float tempSingle = BitConverter.ToSingle(btv.Reverse().ToArray(), 0);
                    // Unlike the Ouman read, the range here is a single number, not 'low-high'.
                    this.MeasureRange = tempSingle.ToString();

                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    float guideCoef = BitConverter.ToSingle(btv.Reverse().ToArray(), 0);
                    this.LineSlope = guideCoef.ToString();

                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    float dlGuideCoef = BitConverter.ToSingle(btv.Reverse().ToArray(), 0);
                    this.LineIntercept = dlGuideCoef.ToString();
                }
                //获取当前的线性系数
                responseBuffer = null;
                requestBuffer = Protocol.GetCommandForReadRegister(byte.Parse(equipitem.Ei_addr), new byte[] { 0x10, 0xC2 }, new byte[] { 0x00, 0x1c });
                if (FlowRetry(requestBuffer, true, false, out responseBuffer))
                {
                    // Third block: an R² float, a 32-bit integer copied into ReagentPercent, a
                    // signal float, twelve skipped bytes, then the detection-limit float. At least
                    // 31 bytes are needed.
                    int curIndex = 3;
                    byte[] btv = new byte[4];
                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    R2Value = BitConverter.ToSingle(btv.Reverse().ToArray(), 0).ToString();

                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    // The integer uses the same word-swapped byte order as the floats. The int
                    // result is widened to float on assignment.
                    ReagentPercent = BitConverter.ToInt32(btv.Reverse().ToArray(), 0);

                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    MeasureSignalValue = BitConverter.ToSingle(btv.Reverse().ToArray(), 0).ToString();

                    curIndex += 8 + 4;

                    btv[2] = responseBuffer[curIndex++];
                    btv[3] = responseBuffer[curIndex++];
                    btv[0] = responseBuffer[curIndex++];
                    btv[1] = responseBuffer[curIndex++];
                    MeasureLimit = BitConverter.ToSingle(btv.Reverse().ToArray(), 0).ToString();

                    Equation2 = "0";
                }
                #endregion
            }
        }

        /// <summary>
        /// 获取运行日志
        /// </summary>
        private void GetDeviceRunLog()
        {
            //初始化参数
            byte[] requestBuffer = null;
            byte[] resultBuffer = null;
            // Asks the device for one run-log entry and stores it if it is new. Protocols that
            // build no run-log request give null, and nothing is read.
            requestBuffer = Protocol.GetCommandForDeviceRunLog(equipitem);
            if (requestBuffer == null)
            {
                return;
            }
            if (FlowRetry(requestBuffer, true, false, out resultBuffer))
            {
                string ocrRunLog = Protocol.OCRDeviceRunLog(resultBuffer);

                if (!string.IsNullOrEmpty(ocrRunLog))
                {
                    // OCRDeviceRunLog must yield exactly four ';'-separated pieces, each taken
                    // from after its first ':'. So 'a:1;b:2;c:3;d:4' gives flow GUID 1, time 2,
                    // content 3 and marks 4. A piece without ':' is used whole, because IndexOf
                    // gives -1 and Substring(0) returns all of it.
                    string[] logPieceArray = ocrRunLog.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    if (logPieceArray.Length == 4)
                    {
                        string flowGuid = EscapeSql(logPieceArray[0].Substring(logPieceArray[0].IndexOf(":") + 1));
                        string flowTime = EscapeSql(logPieceArray[1].Substring(logPieceArray[1].IndexOf(":") + 1));
                        string flowContent = EscapeSql(logPieceArray[2].Substring(logPieceArray[2].IndexOf(":") + 1));
                        string marks = EscapeSql(logPieceArray[3].Substring(logPieceArray[3].IndexOf(":") + 1));
                        // An entry counts as a duplicate when item, GUID, time and content all
                        // match; marks are not compared. Insertion happens only when the count
                        // query returns exactly zero, so a null result also skips it.
                        string countsql = "Select Count(*) From DeviceRunLogs Where Rd_ItemID='" + MeasureItemID + "' and Rd_FlowGuid='" + flowGuid + "' and FlowTime='" + flowTime + "' and FlowContent='" + flowContent + "'";
                        object r = DBUtility.DbHelperSQL.GetSingle(countsql);
                        if (r != null && Convert.ToInt32(r) == 0)
                        {
                            DBUtility.DbHelperSQL.ExecuteSql(string.Format(sqlInsertDeviceLog, MeasureItemID, flowGuid, flowTime, flowContent, marks));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取加样回收率
        /// </summary>
        private void GetMeasureRecovery()
        {
            byte[] requestBuffer = null;
            byte[] responseBuffer = null;
            // Asks for the device's latest spike-recovery record and adds it to MeasureRecovery
            // unless a row with the same item and timestamp exists. Protocols that build no
            // request give null, and nothing is read.
            requestBuffer = Protocol.GetCommandForRecoveryData(equipitem);
            if (requestBuffer == null)
            {
                return;
            }
            if (FlowRetry(requestBuffer, true, false, out responseBuffer))
            {
                DateTime dt = DateTime.MinValue;
                float v0, c0, c1, v1, rate, c02;
                // OCRRecoveryData fills the timestamp and seven values; a false return skips the
                // write.
                if (Protocol.OCRRecoveryData(responseBuffer, out dt, out v0, out c0, out c1, out v1, out rate, out c02))
                {
                    object r = DBUtility.DbHelperSQL.GetSingle("Select Count(*) From MeasureRecovery Where [RD_DataTime]='" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "' And RD_ItemID='" + MeasureItemID + "'");
                    // cval = ((c0 − v0)·v1 + c0·rate)/(c1·rate). With c0 2, v0 1, v1 10, rate 5
                    // and c1 4 this gives (10 + 10)/20 = 1. It is computed before the duplicate
                    // check and goes into the RATE column.
                    float cval = ((c0 - v0) * v1 + c0 * rate) / (c1 * rate);
                    if (r != null && Convert.ToInt32(r) == 0)
                    {
                        // Format arguments fill the columns in order: v0→C0, c0→C1, c1→C2, v1→V0,
                        // rate→V1, cval→RATE, c02→C02. The timestamp uses yyyy-MM-dd HH:mm:ss, the
                        // same form the duplicate query compares against.
                        DBUtility.DbHelperSQL.ExecuteSql(string.Format(sqlInsertMeasureRecovery, MeasureItemID, dt.ToString("yyyy-MM-dd HH:mm:ss"), v0, c0, c1, v1, rate, cval, c02));
                    
                    }
                }
            }
        }

        /// <summary>
        /// 检查是否为中控室安排的计划任务
        /// </summary>
        /// <param name="dtRecord"></param>
        /// <returns></returns>
        private bool CheckIsPlanHour(DBUtility.QulityDataType type,DateTime dtRecord,out DateTime dtTarget)
        {
            // Decides whether a quality-control sample belongs to a planned hour. A time past
            // minute 45 is moved forward 15 minutes and counts toward the next hour, so 10:50
            // becomes 11:05, hour 11. Times up to minute 45 keep their own hour. On a match,
            // dtTarget is the top of that hour (11:00 in the example); otherwise it stays the
            // sample time. Any exception gives false.
            try
            {
                dtTarget = dtRecord;
                int hour = dtRecord.Hour;
                if (dtRecord.Minute > 45)
                {
                    dtRecord = dtRecord.AddMinutes(15);
                    hour = dtRecord.Hour;
                }
                else if (dtRecord.Minute <20)
                {
                    hour = dtRecord.Hour;
                }

                bool r = false;
                // The LIKE patterns match the ID at the start of the list ('5,...') or between
                // commas (',5,'). An ID with no comma after it does not match.
                object o = DBUtility.DbHelperSQL.GetSingle("Select Count(*) From MeasurePlan Where (MeaItems like '" + this.MeasureItemID + ",%' or MeaItems like '%," + this.MeasureItemID + ",%')  and StartHour = " + hour);
                // Only a count of exactly one counts as planned; two or more are treated like
                // zero.
                r = Convert.ToInt32(o) == 1;
                if (r)
                {
                    // Truncates to the top of the hour by formatting minutes and seconds as 00 and
                    // parsing the text back.
                    dtTarget = Convert.ToDateTime(dtRecord.ToString("yyyy-MM-dd HH:00:00"));
                }
                return r;
            }
            catch
            {
                dtTarget = dtRecord;
                return false;
            }
        }

        /// <summary>
        /// 保存五参数
        /// </summary>
        /// <param name="toSaveModel">保存信息</param>
        private void SaveHasky5Data(DisplayDataResult toSaveModel)
        {
            //系统设置的监测间隔
            int RunInter = WaterStationSystem.GetInstance().RunInterval;

            //目标时间
            DateTime dt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, RunInter * (DateTime.Now.Hour / RunInter), 0, 0);

            // Stores one Ouman result. dt is the start of the current run interval today:
            // RunInterval 4 at hour 10 gives 4 × (10 / 4) = 8, so 08:00. RunInterval must be
            // positive or the division throws. A result whose MeasureGuid differs from the literal
            // compared here is dropped if that GUID already appears in QualityData,
            // QualityData_Hand or RealTimeData. Results carrying the literal take the lower
            // branch, which deduplicates by comparing timestamps with the latest stored record.
            if (toSaveModel.MeasureGuid != "00000000000000000000000000000000")
            {
                string sqlTest = "Select Count(*) from QualityData where MeasureGuid='" + EscapeSql(toSaveModel.MeasureGuid) + "'";
                bool r = Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle(sqlTest)) > 0;
                if (r)
                {
                    return;
                }
                sqlTest = "Select Count(*) from QualityData_Hand where MeasureGuid='" + EscapeSql(toSaveModel.MeasureGuid) + "'";
                r = Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle(sqlTest)) > 0;
                if (r)
                {
                    return;
                }
                sqlTest = "Select Count(*) from RealTimeData where MeasureGuid='" + EscapeSql(toSaveModel.MeasureGuid) + "'";
                r = Convert.ToInt32(DBUtility.DbHelperSQL.GetSingle(sqlTest)) > 0;
                if (r)
                {
                    return;
                }

                if (!r)
                {
                    //测量数据单独保存
                    if (toSaveModel.DataFlag == EN_DataFlag.MeasureResult)
                    {
                        // A MeasureResult becomes the interval's RealTimeData row, stamped dt
                        // rather than the sample time, when no row exists yet for dt and the
                        // sample lies between dt and dt plus RunInterval hours inclusive.
                        // Otherwise it is kept as a ShuiAnaliysis quality record.
                        RealTimeData measdata = RealTimeData.GetItemModelByIDAndDate(MeasureItemID, dt);//查询管理信息
                        if (measdata.Rd_ID <= 0 && toSaveModel.DataTime >= dt && toSaveModel.DataTime <= dt.AddHours(RunInter))
                        {
                            measdata.Rd_ItemID = toSaveModel.ItemID;
                            measdata.Rd_Flag = toSaveModel.DataFlag.ToString();
                            measdata.Rd_DateTime = dt;
                            measdata.Rd_Data = toSaveModel.Data;
                            measdata.Rd_Channel = toSaveModel.DataFlag.ToString();
                            measdata.Rd_Upload = 0;
                            measdata.MeasureGuid = toSaveModel.MeasureGuid;
                            measdata.OrderFrom = toSaveModel.OrderFrom;
                            measdata.ActionToDo = toSaveModel.ActionToDo;
                            measdata.Rd_ID = measdata.Add();
                        }
                        else
                        {
                            //测量数据单独保存
                            QualityData_Auto autoData = new QualityData_Auto();
                            autoData.Rd_Type = QulityDataType.ShuiAnaliysis;
                            autoData.Rd_ItemID = toSaveModel.ItemID;
                            // The item's latest stored value serves as this record's standard.
                            // float.MinValue from GetItemLastValue is replaced by -1.
                            float itemLast = RealTimeData.GetItemLastValue(toSaveModel.ItemID);
                            if (itemLast == float.MinValue)
                            {
                                itemLast = -1.0f;
                            }
                            autoData.Rd_Standard = itemLast;

                            autoData.Rd_Data = toSaveModel.Data;
                            autoData.Rd_DateTime = toSaveModel.DataTime;

                            autoData.MeasureGuid = toSaveModel.MeasureGuid;
                            autoData.OrderFrom = toSaveModel.OrderFrom;
                            autoData.ActionToDo = toSaveModel.ActionToDo;
                            // Only self-planned runs get UploadFlag 0; results from every other
                            // source get -1.
                            autoData.UploadFlag = -1;
                            if (autoData.OrderFrom == OrderFromEn.SelfPlan)
                            {
                                autoData.UploadFlag = 0;
                            }
                            autoData.Add();
                        }
                    }
                    else
                    {
                        // Non-measurement results become quality records, with the flag picking
                        // the configured standard and type. Blank and BiaoDingBlank use
                        // ZeroStandard and ZeroAuto. Standard and StandardWater use SCStandard and
                        // SCAuto. CalibrationPoint uses KDStandard and KDAuto. Other flags leave
                        // the standard text empty and Rd_Type as the new object has it, and an
                        // empty or unparsable standard becomes 0 through TryParse.
                        QualityData_Auto qadata = new QualityData_Auto();
                        qadata.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = string.Empty;
                        if (toSaveModel.DataFlag == EN_DataFlag.Blank || toSaveModel.DataFlag == EN_DataFlag.BiaoDingBlank)
                        {
                            std = Configs.GetConfig("ZeroStandard", DeviceCode);
                            qadata.Rd_Type = QulityDataType.ZeroAuto;
                        }
                        else if (toSaveModel.DataFlag == EN_DataFlag.Standard || toSaveModel.DataFlag == EN_DataFlag.StandardWater)
                        {
                            std = Configs.GetConfig("SCStandard", DeviceCode);
                            qadata.Rd_Type = QulityDataType.SCAuto;
                        }
                        else if (toSaveModel.DataFlag == EN_DataFlag.CalibrationPoint)
                        {
                            std = Configs.GetConfig("KDStandard", DeviceCode);
                            qadata.Rd_Type = QulityDataType.KDAuto;
                        }

                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        qadata.Rd_Standard = fstd;
                        qadata.MeasureGuid = toSaveModel.MeasureGuid;
                        qadata.OrderFrom = toSaveModel.OrderFrom;
                        qadata.ActionToDo = toSaveModel.ActionToDo;

                        qadata.Rd_Data = toSaveModel.Data;

                        //采样来源计划测量，并设置上传标志
                        if (toSaveModel.OrderFrom == OrderFromEn.Plan)
                        {
                            ///按time-s获取整小时的数据，便于数据查询
                            if (qadata.Rd_Type == QulityDataType.ZeroAuto)
                            {
                                // Planned zero checks keep the hour-truncated time and pass
                                // (UploadFlag 0) when the value is at or below the device code's
                                // limit. For w21011, a blank of 0.015 passes and 0.025 does not.
                                // Codes not listed get -1.
                                qadata.Rd_DateTime = new DateTime(toSaveModel.DataTime.Year, toSaveModel.DataTime.Month, toSaveModel.DataTime.Day, toSaveModel.DataTime.Hour, 0, 0);
                                //超标判定
                                switch (this.DeviceCode)
                                {
                                    case "w21003"://FM测定阈值0.2（氨氮）
                                        qadata.UploadFlag = toSaveModel.Data <= 0.2 ? 0 : -1;
                                        break;
                                    case "w21011"://FM测定阈值0.02（总磷）
                                        qadata.UploadFlag = toSaveModel.Data <= 0.02 ? 0 : -1;
                                        break;
                                    case "w21001"://FM测定阈值0.3（COD）
                                        qadata.UploadFlag = toSaveModel.Data <= 0.3 ? 0 : -1;
                                        break;
                                    case "w01019"://FN测定阈值1.0(总氮)
                                        qadata.UploadFlag = toSaveModel.Data <= 1.0 ? 0 : -1;
                                        break;
                                    default://无超标
                                        qadata.UploadFlag = -1;
                                        break;
                                }
                            }
                            else
                            {
                                // Other planned checks pass when the value is within 10% of a
                                // nonzero standard. With standard 10, a reading of 10.8 gives 0.08
                                // and passes, and 11.5 gives 0.15 and fails. A zero standard
                                // fails. Both outcomes use the hour-truncated time.
                                if (fstd != 0 && Math.Abs(toSaveModel.Data - fstd) / fstd < 0.1)//标准偏差在10%以内
                                {
                                    qadata.UploadFlag = 0;
                                    qadata.Rd_DateTime = new DateTime(toSaveModel.DataTime.Year, toSaveModel.DataTime.Month, toSaveModel.DataTime.Day, toSaveModel.DataTime.Hour, 0, 0);
                                }
                                else
                                {
                                    qadata.UploadFlag = -1;
                                    qadata.Rd_DateTime = new DateTime(toSaveModel.DataTime.Year, toSaveModel.DataTime.Month, toSaveModel.DataTime.Day, toSaveModel.DataTime.Hour, 0, 0);
                                }
                            }
                        }
                        else if (toSaveModel.OrderFrom == OrderFromEn.SelfPlan)
                        {
                            // Self-planned results always get 0 and keep the exact sample time.
                            // Results from other sources also keep the time but are marked -1.
                            qadata.UploadFlag = 0;
                            qadata.Rd_DateTime = toSaveModel.DataTime;
                        }
                        else
                        {
                            qadata.UploadFlag = -1;
                            qadata.Rd_DateTime = toSaveModel.DataTime;
                        }
                        qadata.Add();
                    }
                }
            }
            else
            {
                //测量数据单独保存
                if (toSaveModel.DataFlag == EN_DataFlag.MeasureResult)
                {
                    // For results carrying the compared GUID literal, a MeasureResult fills the
                    // interval's RealTimeData row when none exists and the sample is not older
                    // than dt. Unlike the branch above, there is no upper bound here.
                    RealTimeData measdata = RealTimeData.GetItemModelByIDAndDate(MeasureItemID, dt);//查询管理信息
                    if (measdata.Rd_ID <= 0 && toSaveModel.DataTime >= dt)
                    {
                        measdata.Rd_ItemID = toSaveModel.ItemID;
                        measdata.Rd_Flag = toSaveModel.DataFlag.ToString();
                        measdata.Rd_DateTime = dt;
                        measdata.Rd_Data = toSaveModel.Data;
                        measdata.Rd_Channel = toSaveModel.DataFlag.ToString();
                        measdata.Rd_Upload = 0;
                        measdata.Rd_ID = measdata.Add();
                    }
                    else
                    {
                        // When the interval row already exists, a differing value is kept as a
                        // ShuiAnaliysis record unless the latest such record already has this
                        // sample time. A reading polled again on later passes is therefore stored
                        // once.
                        if (toSaveModel.Data != measdata.Rd_Data)//数据有更新
                        {
                            //记录不在本记录中的
                            //测量数据单独保存
                            QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.ShuiAnaliysis);

                            if (autoData == null || toSaveModel.DataTime != autoData.Rd_DateTime)
                            {
                                autoData = new QualityData_Auto();
                                autoData.Rd_Type = QulityDataType.ShuiAnaliysis;
                                autoData.Rd_ItemID = toSaveModel.ItemID;
                                float itemLast = RealTimeData.GetItemLastValue(toSaveModel.ItemID);
                                if (itemLast == float.MinValue)
                                {
                                    itemLast = -1.0f;
                                }
                                autoData.Rd_Standard = itemLast;
                                autoData.UploadFlag = -1;

                                autoData.Rd_Data = toSaveModel.Data;
                                autoData.Rd_DateTime = toSaveModel.DataTime;
                                autoData.Add();
                            }
                        }
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.CalibrationPoint)
                {
                    //读取最近一次的结果
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.KDAuto);

                    // A calibration point is new when no KDAuto record exists or the latest one
                    // has a different time. Inside a planned hour its time becomes the top of the
                    // hour, and it gets -2 when CheckNeedRepairMeasure asks for recalibration,
                    // otherwise 0. Outside a plan it gets -1 with its own time, whether or not a
                    // repair plan exists.
                    if (autoData == null || toSaveModel.DataTime != autoData.Rd_DateTime)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.KDAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("KDStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        //判定是否为自动巡检任务
                        //首页数据为整点时间，因此反向对巡检任务时间进行判定，误差半小时范围内，重新计算首页数据数据时间
                        DateTime sampleDt = toSaveModel.DataTime;
                        DateTime recordDt = toSaveModel.DataTime;
                        if (CheckIsPlanHour(QulityDataType.KDAuto, sampleDt, out recordDt))
                        {
                            if(CheckNeedRepairMeasure(QulityDataType.KDAuto, toSaveModel.Data))//需要重新定标
                                autoData.UploadFlag = -2;
                            else
                                autoData.UploadFlag = 0;
                        }
                        else if (WaterStationSystem.GetInstance().CheckHasRepairMeaPlan(MeasureChannelEn.Kd, MeasureItemID))
                        {
                            autoData.UploadFlag = -1;
                        }
                        else
                        { 
                            //存储定标成功结果
                            autoData.UploadFlag = -1;
                        }
                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = recordDt;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.Blank)
                {
                    //读取最近一次的结果
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.ZeroAuto);

                    // Blank results follow the calibration-point rules, using ZeroStandard and
                    // ZeroAuto. BiaoDingBlank is not handled in this branch.
                    if (autoData == null || toSaveModel.DataTime != autoData.Rd_DateTime)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.ZeroAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("ZeroStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        //判定是否为自动巡检任务
                        //首页数据为整点时间，因此反向对巡检任务时间进行判定，误差半小时范围内，重新计算首页数据数据时间
                        DateTime sampleDt = toSaveModel.DataTime;
                        DateTime recordDt = toSaveModel.DataTime;
                        if (CheckIsPlanHour(QulityDataType.ZeroAuto, sampleDt, out recordDt))
                        {
                            if (CheckNeedRepairMeasure(QulityDataType.ZeroAuto, toSaveModel.Data))//需要重新定标
                                autoData.UploadFlag = -2;
                            else
                                autoData.UploadFlag = 0;
                        }
                        else if (WaterStationSystem.GetInstance().CheckHasRepairMeaPlan(MeasureChannelEn.Zero, MeasureItemID))
                        {
                            autoData.UploadFlag = -1;
                        }
                        else
                        {
                            //存储空白成功结果
                            autoData.UploadFlag = -1;
                        }

                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = recordDt;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.StandardWater)
                {
                    //读取最近一次的结果
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.SCAuto);

                    // Standard-water results use SCStandard and SCAuto. Inside a planned hour they
                    // get 0 without a recalibration check; otherwise -1. The Standard flag is not
                    // handled here.
                    if (autoData == null || toSaveModel.DataTime != autoData.Rd_DateTime)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.SCAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("SCStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        //判定是否为自动巡检任务
                        //首页数据为整点时间，因此反向对巡检任务时间进行判定，误差半小时范围内，重新计算首页数据数据时间
                        DateTime sampleDt = toSaveModel.DataTime;
                        DateTime recordDt = toSaveModel.DataTime;
                        if (CheckIsPlanHour(QulityDataType.SCAuto, sampleDt, out recordDt))
                        {
                            autoData.UploadFlag = 0;
                        }
                        else 
                        {
                            autoData.UploadFlag = -1;
                        }
                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = recordDt;
                        autoData.Add();
                    }
                }
            }
        }

        /// <summary>
        /// 保存首页数据
        /// </summary>
        /// <param name="toSaveModel">本次采集的数据</param>
        private void SaveData(DisplayDataResult toSaveModel)
        {
            //系统设置的监测间隔
            int RunInter = WaterStationSystem.GetInstance().RunInterval;

            //目标时间
            DateTime dt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, RunInter * (DateTime.Now.Hour / RunInter), 0, 0);

            // Stores one result for the non-Ouman types. dt, the start of the current run
            // interval, is computed as in SaveHasky5Data and needs a positive RunInterval.
            // ODMeasure keeps measurements in RealTimeData and quality results in
            // QualityData_Auto. Hask5 averages samples per minute group, and TNTP and WaterTOC
            // keep one reading per interval.
            if (this.DeviceType == En_DeviceType.ODMeasure)
            {
                if (toSaveModel.DataFlag == EN_DataFlag.MeasureResult)
                {
                    // LastNConc lives only in memory and is used by the next SpikeResult. Before
                    // the first measurement in this process it is 0.
                    LastNConc = toSaveModel.Data;//记录最近一次的氨氮值

                    //此处计算回收率修改为按整点计算数据时间，否则加样解析的回收率不上传
                    DateTime dtRec = new DateTime(toSaveModel.DataTime.Year, toSaveModel.DataTime.Month, toSaveModel.DataTime.Day, RunInter * (toSaveModel.DataTime.Hour / RunInter), 0, 0);

                    //按小时判定数据记录时间
                    RealTimeData measdata = RealTimeData.GetItemModelByIDAndDate(MeasureItemID, dtRec);//查询管理信息
                    // dtRec is the interval start for the sample's own time rather than the
                    // current time, so a late reading still lands in its own interval. At most one
                    // row is added per interval.
                    if (measdata.Rd_ID <= 0 && toSaveModel.DataTime >= dtRec)
                    {
                        measdata.Rd_ItemID = toSaveModel.ItemID;
                        measdata.Rd_Flag = toSaveModel.DataFlag.ToString();
                        //按time-s获取整小时的数据，便于数据查询
                        measdata.Rd_DateTime = dtRec;
                        measdata.Rd_Data = toSaveModel.Data;
                        measdata.Rd_Channel = toSaveModel.DataFlag.ToString();
                        measdata.Rd_Upload = 0;
                        measdata.Rd_ID = measdata.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.CleanZero)
                {
                    // ODMeasure quality results are added only when the lookup for this item, type
                    // and sample time returns null, so a reading polled again is not duplicated.
                    // CleanZero results go in as ShuiAnaliysis, with the item's last value as the
                    // standard (-1 when it is float.MinValue). All ODMeasure quality records get
                    // UploadFlag 0.
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.ShuiAnaliysis, toSaveModel.DataTime);

                    if (autoData == null)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.ShuiAnaliysis;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        float itemLast = RealTimeData.GetItemLastValue(toSaveModel.ItemID);
                        if (itemLast == float.MinValue)
                        {
                            itemLast = -1.0f;
                        }
                        autoData.Rd_Standard = itemLast;
                        autoData.UploadFlag = 0;
                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = toSaveModel.DataTime;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.StandardWater)
                {
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.SCAuto, toSaveModel.DataTime);

                    if (autoData == null)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.SCAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("SCStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        autoData.UploadFlag = 0;

                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = toSaveModel.DataTime;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.CalibrationPoint)
                {
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.KDAuto, toSaveModel.DataTime);

                    if (autoData == null)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.KDAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("KDStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        autoData.UploadFlag = 0;

                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = toSaveModel.DataTime;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.Blank)
                {
                    QualityData_Auto autoData = QualityData_Auto.GetLastQulityData(MeasureItemID, QulityDataType.ZeroAuto, toSaveModel.DataTime);

                    if (autoData == null)
                    {
                        autoData = new QualityData_Auto();
                        autoData.Rd_Type = QulityDataType.ZeroAuto;
                        autoData.Rd_ItemID = toSaveModel.ItemID;
                        //标样值定义值
                        string std = Configs.GetConfig("ZeroStandard", DeviceCode);
                        float fstd = 0f;
                        float.TryParse(std, out fstd);
                        autoData.Rd_Standard = fstd;
                        autoData.UploadFlag = 0;

                        autoData.Rd_Data = toSaveModel.Data;
                        autoData.Rd_DateTime = toSaveModel.DataTime;
                        autoData.Add();
                    }
                }
                else if (toSaveModel.DataFlag == EN_DataFlag.SpikeResult)
                {
                    // A spike result is stored once per item and timestamp in MeasureRecovery.
                    object o = DbHelperSQL.GetSingle("Select Count(*) From MeasureRecovery Where [RD_DataTime]='" + toSaveModel.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "' And RD_ItemID='" + MeasureItemID + "'");
                    if (o != null && Convert.ToInt32(o) == 0)
                    {
                        try
                        {
                            //计算回收率，需要传入上次氨氮检测指
                            float nh0 = LastNConc;
                            float nh1 = toSaveModel.Data;
                            float c0 = Convert.ToSingle(Configs.GetConfig("MRSourceConc", DeviceCode));
                            float v0 = Convert.ToSingle(Configs.GetConfig("MRSampleVol", DeviceCode));
                            float v1 = Convert.ToSingle(Configs.GetConfig("MRSourceVol", DeviceCode));
                            // Recovery rate = (nh1 − nh0)·(v0 + v1)/(c0·v1), with nh0 the last
                            // measurement and c0, v0, v1 taken from MRSourceConc, MRSampleVol and
                            // MRSourceVol. With nh0 0.5, nh1 1.5, v0 10, v1 1 and c0 10: 1.0 ×
                            // 11/10 = 1.1. Non-numeric settings make Convert.ToSingle throw, and
                            // the catch skips the record. A zero c0 or v1 gives an infinite or NaN
                            // rate without an exception.
                            float rate = (nh1 - nh0) * (v0 + v1) / (c0 * v1);

                            // Arguments fill C0=nh0, C1=nh1, C2=c0, V0=v0 and V1=v1, and the rate
                            // goes into both RATE and C02.
                            DbHelperSQL.ExecuteSql(string.Format(sqlInsertMeasureRecovery, MeasureItemID, toSaveModel.DataTime.ToString("yyyy-MM-dd HH:mm:ss"), nh0, nh1, c0, v0, v1, rate, rate));
                        }
                        catch
                        { }
                    }
                }
            }
            else if (DeviceType == En_DeviceType.Hask5)
            {
                if (this.DeviceType == En_DeviceType.Hask5)
                {
                    // Samples are grouped by the minute of their timestamp. When a sample from
                    // another minute arrives, the previous group is closed. If LastParamsSave
                    // holds a stamp and the new sample is more than two minutes from it, the
                    // group's average is written as an 'N' row at the top of the hour and the
                    // stamp is cleared; 7.0, 7.2 and 7.4 give 7.2. The group then restarts with
                    // the new sample.
                    if (Param5DataList.Count == 0)
                    {
                        Param5DataList.Add(toSaveModel);
                    }
                    else
                    {
                        DateTime lastTime = Param5DataList.Last().DataTime;
                        if (lastTime.Minute != toSaveModel.DataTime.Minute)
                        {
                            //判定一次数据已完毕
                            if (LastParamsSave != DateTime.MinValue)
                            {
                                if (Math.Abs((toSaveModel.DataTime - LastParamsSave).TotalMinutes) > 2)
                                {
                                    RealTimeData data = new RealTimeData();
                                    data.Rd_ItemID = toSaveModel.ItemID;
                                    data.Rd_Flag = "N";
                                    data.Rd_DateTime = Convert.ToDateTime(toSaveModel.DataTime.ToString("yyyy-MM-dd HH:00:00"));//数据按小时保存
                                    data.Rd_Data = Param5DataList.Average(x => x.Data);
                                    // Item ID and channel come from the sample that closed the
                                    // group, not from the averaged ones.
                                    data.Rd_Channel = toSaveModel.DataFlag.ToString();
                                    data.Rd_Upload = 0;
                                    data.Add();
                                    LastParamsSave = DateTime.MinValue;
                                }
                            }
                            Param5DataList.Clear();
                            Param5DataList.Add(toSaveModel);
                        }
                        else
                        {
                            Param5DataList.Add(toSaveModel);
                        }
                    }
                }
            }
            else if (DeviceType == En_DeviceType.TNTP || DeviceType == En_DeviceType.WaterTOC)
            {
                // Recomputes the current interval start and compares it with the item's latest
                // RealTimeData row. A new row stamped at the interval start is added when none
                // exists, or when the latest row is older than that start and the sample is not.
                // With RunInterval 2 at 15:10 the start is 14:00, so a 14:30 sample is added when
                // the latest row is from 12:00.
                DateTime toTime = DateTime.Now;
                dt = new DateTime(toTime.Year, DateTime.Now.Month, DateTime.Now.Day, RunInter * (DateTime.Now.Hour / RunInter), 0, 0);
                RealTimeData measdata = RealTimeData.GetItemLastModel(MeasureItemID);
                if (measdata.Rd_ID <= 0 || (measdata.Rd_DateTime < dt && toSaveModel.DataTime >= dt))
                {
                    measdata.Rd_ItemID = toSaveModel.ItemID;
                    measdata.Rd_Flag = toSaveModel.DataFlag.ToString();
                    measdata.Rd_DateTime = dt;
                    measdata.Rd_Data = toSaveModel.Data;
                    measdata.Rd_Channel = toSaveModel.DataFlag.ToString();
                    measdata.Rd_Upload = 0;
                    measdata.Rd_ID = measdata.Add();
                }
            }
        }
        /// <summary>
        /// 检查样品是否需要重新定标
        /// </summary>
        /// <param name="datatype">质控数据类型</param>
        /// <param name="curValue">本次测量值</param>
        private bool CheckNeedRepairMeasure(QulityDataType datatype, float curValue)
        {
            // Decides whether a planned blank or calibration-point result calls for recalibration.
            // It compares the current value with the configured standard and with the most recent
            // earlier QualityData value of the same type that was uploadable and within 10% of its
            // own standard, or had a zero standard. Without such an earlier value, or with an
            // unparsable standard, the result is false. SCAuto and other types are never flagged.
            bool bRepair = false;
            //根据规则判定定标结果是否超阈值，需要重新定标
            //转换为datatime起始时间
            string sql =string.Format(sqlForcheckRepair,DateTime.Now.ToString("yyyy-MM-dd"),(int)datatype,MeasureItemID );
            object o = DbHelperSQL.GetSingle(sql);
            // fStd is the absolute tolerance for blanks: 0.2 by default, 1.5 for w01019, 0.03 for
            // w21011 and 0.3 for w21001.
            float fStd = 0.2f;
            if (DeviceCode == "w01019")
            {
                fStd = 1.5f;
            }
            else if (DeviceCode == "w21011")
            {
                fStd = 0.03f;
            }
            else if (DeviceCode == "w21001")
            {
                fStd = 0.3f;
            }
            if (o != null && !DBNull.Value.Equals(o))
            {
                float ftemp;
                ftemp = Convert.ToSingle(o);
                float fStandard = 0;
                if (datatype == QulityDataType.ZeroAuto)
                {
                    string strStand = Configs.GetConfig("ZeroStandard", DeviceCode);
                    if (float.TryParse(strStand, out fStandard))
                    {
                        // Blank rules; any one flags: the value differs from the standard by more
                        // than fStd; the earlier value is nonzero and below fStd and the value is
                        // more than 10% from it; or the standard is nonzero and the value is more
                        // than 10% from it. With standard 0, fStd 0.2, earlier 0.1 and current
                        // 0.15, the first test passes (0.15 ≤ 0.2), but |0.15 − 0.1|/0.1 = 0.5 >
                        // 0.1 flags recalibration.
                        if (Math.Abs(curValue - fStandard) > fStd)
                            bRepair = true;

                        if (ftemp != 0 && ftemp < fStd && (Math.Abs(curValue - ftemp) / ftemp) > 0.1)
                        {
                            bRepair = true;
                        }

                        if (fStandard != 0 && (Math.Abs(curValue - fStandard) / fStandard) > 0.1)
                        {
                            bRepair = true;
                        }
                    }
                }
                else if (datatype == QulityDataType.KDAuto)
                {
                    string strStand = Configs.GetConfig("KDStandard", DeviceCode);
                    if (float.TryParse(strStand, out fStandard))
                    {
                        // Calibration-point rules: flag when the value is more than 10% from the
                        // nonzero earlier value or from the nonzero standard. fStd is not used
                        // here.
                        if (ftemp != 0 && (Math.Abs(curValue - ftemp) / ftemp) > 0.1)
                        {
                            //记录数据判定超标异常
                            bRepair = true;
                        }
                        if (fStandard != 0 && (Math.Abs(curValue - fStandard) / fStandard) > 0.1)
                        {
                            //记录数据判定超标异常
                            bRepair = true;
                        }
                    }
                }
            }
            return bRepair;
        }

        #region 供上层调用的方法

        /// <summary>
        /// 请求设备工作
        /// </summary>
        /// <param name="work">请求状态</param>
        /// <param name="actionTodo">工作模式</param>
        /// <param name="orderFrom">启动方式</param>
        /// <returns></returns>
        public bool ActionDeviceToWork(State_i12001 work, ActionToDoEn actionTodo, OrderFromEn orderFrom)
        {
            // Sends a work request and reports whether the device accepted it. Hask5 returns true
            // without sending anything. Stop, Free and Pause send nothing and return false,
            // StandSample has its own path, and other states go out as a work command. Write
            // commands use FlowRetry with escape false, so each is sent three times. Exceptions
            // are swallowed and give false.
            try
            {
                if (DeviceType == En_DeviceType.Hask5)//五参数不直接控制
                {
                    return true;
                }
                byte[] inBuffer = null, outBuffer = null;
                if (work != State_i12001.StandSample && work != State_i12001.Stop && work != State_i12001.Free && work != State_i12001.Pause)
                {
                    if (DeviceType == En_DeviceType.Ouman)
                    {
                        // Ouman first writes the order source and a measure type: 1 for Measuring
                        // or Measuring_IR, 2 for Maintenace, GetWater or Measuring_Lightness, 3
                        // for Blank, and 4 for the remaining states.
                        byte measureType;
                        if (work == State_i12001.Measuring || work == State_i12001.Measuring_IR)
                            measureType = 0x01;
                        else if (work == State_i12001.Maintenace || work == State_i12001.GetWater || work == State_i12001.Measuring_Lightness || work == State_i12001.Maintenace)
                            measureType = 0x02;
                        else if (work == State_i12001.Blank)
                            measureType = 0x03;
                        else
                            measureType = 0x04;
                        //写入控制流程请求
                        byte addr = CRC16.HexStrToByte(equipitem.Ei_addr);
                        inBuffer = Protocol.GetCommandForSetRegist(addr, new byte[] { 0x00, 0x19 }, new byte[] { (byte)orderFrom, measureType });

                        // If this first write is not accepted, the run request is not sent.
                        if (!FlowRetry(inBuffer, false, false, out outBuffer))
                        {
                            return false;
                        }
                        //写入执行控制请求
                        if (actionTodo == ActionToDoEn.AutoSample)
                        {
                            // AutoSample uses the protocol's work command. Any other action writes
                            // {0x00,0x01} with {0x00,0x21} instead. WorkState changes only when
                            // this second write is accepted.
                            inBuffer = Protocol.GetCommandForSetWork(equipitem, work);
                        }
                        else
                        {
                            inBuffer = Protocol.GetCommandForSetRegist(addr, new byte[] { 0x00, 0x21 }, new byte[] { 0x00, 0x01 });
                        }
                        if (!FlowRetry(inBuffer, false, false, out outBuffer))
                        {
                            return false;
                        }
                        else
                        {
                            this.WorkState = work;
                            return true;
                        }
                    }
                    else if (DeviceType == En_DeviceType.ODMeasure)
                    {
                        // ODMeasure and the remaining types send a single protocol-built work
                        // command and record the state on success.
                        inBuffer = Protocol.GetCommandForSetWork(equipitem, work);

                        if (!FlowRetry(inBuffer, false, false, out outBuffer))
                        {
                            return false;
                        }
                        else
                        {
                            this.WorkState = work;
                            return true;
                        }

                    }
                    else
                    {
                        inBuffer = Protocol.GetCommandForSetWork(equipitem, work);
                        if (!FlowRetry(inBuffer, false, false, out outBuffer))
                        {
                            return false;
                        }
                        else
                        {
                            this.WorkState = work;
                            return true;
                        }
                    }
                }
                else if (work == State_i12001.StandSample)
                {
                    if (DeviceType == En_DeviceType.Ouman)
                    {
                        //写入控制流程请求
                        byte addr = CRC16.HexStrToByte(equipitem.Ei_addr);
                        // Ouman standard sample: the control write carries measure type 1,
                        // followed by the protocol's add-range command. WorkState becomes
                        // StandSample only when both are accepted; otherwise the method returns
                        // false.
                        inBuffer = Protocol.GetCommandForSetRegist(addr, new byte[] { 0x00, 0x19 }, new byte[] { (byte)orderFrom, 0x01 });

                        if (FlowRetry(inBuffer, false, false, out outBuffer))
                        {
                            inBuffer = Protocol.GetCommandForSetAddRangeMeasure(equipitem);
                            if (FlowRetry(inBuffer, false, false, out outBuffer))
                            {
                                WorkState = State_i12001.StandSample;
                                return true;
                            }
                        }
                    }
                    else if (DeviceType == En_DeviceType.ODMeasure)
                    {

                        // The ODMeasure standard sample runs in the background, and the method
                        // returns true at once, before anything is sent; failures inside the task
                        // are not reported back. The task writes the configured MRSourceVol, waits
                        // five minutes after a successful write, then sends the standard-sample
                        // command. Each step is tried up to three times with five seconds between,
                        // on top of FlowRetry's own three attempts.
                        Task t =new Task(()=>
                        {
                            //写入加标体积参数
                            float fval = System.Convert.ToSingle(Configs.GetConfig("MRSourceVol", DeviceCode));
                            // The volume float is made big-endian, then laid out low word first
                            // ([2],[3],[0],[1]) after the two leading bytes, matching the float
                            // order decoded in GetWorkState. A volume of 1.0 becomes 0x00 0x00
                            // 0x3F 0x80.
                            byte[] bc1 = BitConverter.GetBytes(fval).Reverse().ToArray();
                            byte[] setbuff = new byte[] { 0x00, 0x6e, bc1[2], bc1[3], bc1[0], bc1[1] };
                            byte addr = CRC16.HexStrToByte(equipitem.Ei_addr);
                            bool bRet = false;
                            for (int i = 0; i < 3; i++)
                            {
                                inBuffer = Protocol.GetCommandForSetRegist(addr, new byte[] { 0x00, 0x00, 0x00, 0x03 }, setbuff);
                                bRet = FlowRetry(inBuffer, false, false, out outBuffer);
                                if (bRet)
                                    break;
                                Thread.Sleep(5 * 1000);
                            }
                            if (bRet)
                            {
                                // WorkState changes to StandSample as soon as the volume write
                                // succeeds, before the five-minute wait and whatever the outcome
                                // of the later command.
                                this.WorkState = State_i12001.StandSample;
                                Thread.Sleep(5 * 60 * 1000);

                                //发送标样测量指令
                                bRet = false;
                                for (int i = 0; i < 3; i++)
                                {
                                    inBuffer = Protocol.GetCommandForSetWork(equipitem, State_i12001.StandSample);
                                    bRet = FlowRetry(inBuffer, false, false, out outBuffer);
                                    if (bRet)
                                        break;
                                    Thread.Sleep(5 * 1000);
                                }
                            }
                        });
                        t.Start();
                        return true;
                    }
                }
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// 读取设备状态
        /// </summary>
        /// <returns>拼装参数</returns>
        public string GetDeviceStateInfor()
        {
            // Builds the status string from the WorkState-type properties:
            // 'PolId=<code>,<code>-Info=<value>,...;'. Enums appear as integers and other values
            // as text, while nulls and empty text are skipped. With code w21003 and values 1, 0,
            // 85.5 and 0 the result is
            // 'PolId=w21003,i12001-Info=1,i12002-Info=0,i12003-Info=85.5,i12031-Info=0;'. Entries
            // follow the order GetProperties returns.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;

            StringBuilder sbInfo = new StringBuilder();
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforType == En_InforType.WorkState)
                {
                    object o = p.GetValue(this, null);
                    if (o is Enum)
                    {
                        sbInfo.Append(ic.InforCode + "-Info=" + (int)(o) + ",");
                    }
                    else if (o != null && !string.IsNullOrEmpty(o.ToString()))
                    {
                        sbInfo.Append(ic.InforCode + "-Info=" + (o.ToString()) + ",");
                    }
                }
            }
            // Any entry is longer than five characters, so this test means at least one entry was
            // added. Insert adds the prefix and Remove drops the trailing comma; Length is read
            // after Insert, so it points at the last character. Then ';' closes the string. With
            // no entries the result is an empty string.
            if (sbInfo.Length > 5)
                return sbInfo.Insert(0, "PolId=" + DeviceCode + ",").Remove(sbInfo.Length - 1, 1).Append(";").ToString();
            return string.Empty;
        }


        /// <summary>
        /// 单个状态信息
        /// </summary>
        /// <param name="stateCode"></param>
        /// <returns></returns>
        public string GetDeviceStateInforByCode(string stateCode)
        {
            // Same format for a single WorkState-type code. A Setting code or an unknown code
            // gives an empty string.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;

            StringBuilder sbInfo = new StringBuilder();
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforType == En_InforType.WorkState)
                {
                    if (ic.InforCode == stateCode)
                    {
                        object o = p.GetValue(this, null);
                        if (o is Enum)
                        {
                            sbInfo.Append(ic.InforCode + "-Info=" + (int)(o) + ",");
                        }
                        else if (o != null && !string.IsNullOrEmpty(o.ToString()))
                        {
                            sbInfo.Append(ic.InforCode + "-Info=" + (o.ToString()) + ",");
                        }
                    }
                }
            }
            if (sbInfo.Length > 5)
                return sbInfo.Insert(0, "PolId=" + DeviceCode + ",").Remove(sbInfo.Length - 1, 1).Append(";").ToString();
            return string.Empty;
        }


        /// <summary>
        /// 读取设备设置
        /// </summary>
        /// <returns>拼装参数</returns>
        public string GetDeviceSettingInfor()
        {
            // Same format over the Setting strings. Empty ones, such as values InitSettings found
            // missing, are left out.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;

            StringBuilder sbInfo = new StringBuilder();
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforType == En_InforType.Setting)
                {
                    object o = p.GetValue(this, null);
                    if (o is Enum)
                    {
                        sbInfo.Append(ic.InforCode + "-Info=" + (int)(o) + ",");
                    }
                    else if (o != null && !string.IsNullOrEmpty(o.ToString()))
                    {
                        sbInfo.Append(ic.InforCode + "-Info=" + (o.ToString()) + ",");
                    }
                }
            }
            if (sbInfo.Length > 5)
                return sbInfo.Insert(0, "PolId=" + DeviceCode + ",").Remove(sbInfo.Length - 1, 1).Append(";").ToString();
            return string.Empty;
        }

        /// <summary>
        /// 远程读取设备时间
        /// </summary>
        /// <returns>返回的时间</returns>
        public string GetSystemTime()
        {
            // Reads six 16-bit values (year, month, day, hour, minute, second), each high byte
            // first, starting at offset 3 of the reply. It returns them as yyyyMMddHHmmss and also
            // stores that in SystemTime. When the read fails it returns the host's current time
            // instead. Values that do not form a valid date make the DateTime constructor throw,
            // and that exception reaches the caller.
            byte[] resultBuffer = null;
            byte[] requestBuffer = null;
            requestBuffer = Protocol.GetCommandForReadRegister(CRC16.HexStrToByte(equipitem.Ei_addr), new byte[] { 0x00, 18 }, new byte[] { 0x00, 6 });
            if (FlowRetry(requestBuffer, true, false, out resultBuffer))
            {
                byte[] bt = new byte[2];
                int curIndex = 3;
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 year = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转s
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 month = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 day = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 hour = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 minute = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转
                bt[1] = resultBuffer[curIndex++];
                bt[0] = resultBuffer[curIndex++];
                Int16 second = BitConverter.ToInt16(bt, 0);//向高精度转换 需要现将数组反转

                DateTime dtResult = new DateTime(year, month, day, hour, minute, second);
                SystemTime = dtResult.ToString("yyyyMMddHHmmss");
                return dtResult.ToString("yyyyMMddHHmmss");
            }
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// 设置系统时间
        /// </summary>
        /// <param name="setValue">格式： yyyyMMddhhmmss;</param>
        /// <returns>是否设置成功</returns>
        public bool SetSystemTime(string setValue)
        {
            // SystemTime is overwritten before any checks. setValue must be at least 14 characters
            // in yyyyMMddHHmmss form; a shorter string makes Substring throw.
            this.SystemTime = setValue;
            Int16 year = 0;
            Int16 month = 0;
            Int16 day = 0;
            Int16 hour = 0;
            Int16 minute = 0;
            Int16 second = 0;


            string strYear = setValue.Substring(0, 4);
            string strMonth = setValue.Substring(4, 2);
            string strDay = setValue.Substring(6, 2);
            string strHour = setValue.Substring(8, 2);
            string strMinute = setValue.Substring(10, 2);
            string strSecond = setValue.Substring(12, 2);

            // A part that does not parse as Int16 returns false without sending anything.
            if (Int16.TryParse(strYear, out year)
                && Int16.TryParse(strMonth, out month)
                && Int16.TryParse(strDay, out day)
                && Int16.TryParse(strHour, out hour)
                && Int16.TryParse(strMinute, out minute)
                 && Int16.TryParse(strSecond, out second))
            {
                List<byte> bt = new List<byte>();
                // Each part is sent as two bytes, high byte first, so 300 becomes 0x01 0x2C. The
                // six values go out in one write at the same {0x00,18} argument that GetSystemTime
                // reads.
                bt.AddRange(BitConverter.GetBytes(year).Reverse());
                bt.AddRange(BitConverter.GetBytes(month).Reverse());
                bt.AddRange(BitConverter.GetBytes(day).Reverse());
                bt.AddRange(BitConverter.GetBytes(hour).Reverse());
                bt.AddRange(BitConverter.GetBytes(minute).Reverse());
                bt.AddRange(BitConverter.GetBytes(second).Reverse());

                byte[] resultBuffer = null;
                byte[] requestBuffer = null;
                requestBuffer = Protocol.GetCommandForSetRegist(CRC16.HexStrToByte(equipitem.Ei_addr), new byte[] { 0x00, 18 }, bt.ToArray());
                // escape is true, so the write stops at the first accepted reply.
                return FlowRetry(requestBuffer, true, false, out resultBuffer);
            }

            return false;
        }
        /// <summary>
        /// 执行设备模块操作
        /// </summary>
        /// <param name="devType">设备类型</param>
        /// <param name="action">操作方式</param>
        /// <param name="address">设备地址</param>
        public void ActionDeviceToControl(EletricCtrlTargetEn devType, EletricCtrlActionEn action, byte address)
        {
            // Writes one control value to the device. The target enum becomes the second byte of
            // the register argument, and the address and action form the two data bytes. The
            // FlowRetry result is ignored, so callers get no indication of failure.
            byte[] resultBuffer = null;
            byte[] requestBuffer = null;
            requestBuffer = Protocol.GetCommandForSetRegist(CRC16.HexStrToByte(equipitem.Ei_addr),
                new byte[] { 0x00, (byte)devType },
                new byte[] { address, (byte)action });
            FlowRetry(requestBuffer, true, false, out resultBuffer);
        }

        /// <summary>
        /// 远程上位机更新控制参数
        /// </summary>
        /// <param name="settingCode">参数代码</param>
        /// <param name="value">值</param>
        public void OnUpdateValueToDevice(string settingCode, string value)
        {
            // Assigns the given text to the property whose InformationCode matches, stopping at
            // the first match; unknown codes change nothing. SetValue needs the value to fit the
            // property type: the Setting properties are strings, but ReagentPercent (i12003) is a
            // float and rejects a string. Nothing is sent to the device here. For ODMeasure the
            // value reaches DeviceStateInfor through the next SaveAttributeSettings, unless
            // GetWorkState overwrites it first.
            PropertyInfo[] propertyInfoArray = typeof(MeasureDevice).GetProperties();//提取属性方程
            /*提取含有特定特性的属性*/
            var codedProperties = from property in propertyInfoArray
                      where Attribute.GetCustomAttribute(property, typeof(InformationCode)) != null
                      select property;
            foreach (PropertyInfo p in codedProperties)
            {
                InformationCode ic = (InformationCode)Attribute.GetCustomAttribute(p, typeof(InformationCode));
                if (ic.InforCode == settingCode)
                {
                    p.SetValue(this, value, null);
                    break;
                }
            }
        }
        #endregion

    }
}
