/*
 * Defines the event argument classes, delegate signatures and enums that carry device messages,
 * measured values, PLC states and measurement-flow progress between parts of the service, plus
 * Win32 interop for the local system clock. A SYSTEMTIME is filled from a DateTime and passed by
 * reference to SetLocalTime or GetLocalTime. GloabArgs holds static references to PLC workflow
 * objects, so every reader in the process sees the same instances; they stay null until something
 * assigns them.
 */
using System;
using System.Runtime.InteropServices;
using DBUtility;

namespace Business
{
    /// <summary>
    /// Thin P/Invoke wrappers over Kernel32. SetLocalTime reports success through its bool result,
    /// and GetLocalTime writes the current local time into the struct passed by reference.
    /// </summary>
    public class Win32API
    {
        //设置操作系统操作时间
        [DllImport("Kernel32.dll")]
        public static extern bool SetLocalTime(ref SYSTEMTIME Time);
        //获取操作系统操作时间
        [DllImport("Kernel32.dll")]
        public static extern void GetLocalTime(ref SYSTEMTIME Time);
    }
    public class MsgEventArgs : EventArgs
    {
        private DateTime msgTime;
        /// <summary>
        /// Read-only: the timestamp is fixed when the args are built, while MsgContent can still be
        /// replaced afterwards.
        /// </summary>
        public DateTime MsgTime
        {
            get { return msgTime; }
        }
        private string msgContent;
        public string MsgContent
        {
            get { return msgContent; }
            set { msgContent = value; }
        }
        /// <summary>
        /// Stamps the message with the local DateTime.Now by chaining to the two-argument
        /// constructor.
        /// </summary>
        public MsgEventArgs(string msgContent)
            : this(DateTime.Now, msgContent)
        {
        }
        public MsgEventArgs(DateTime msgTime, string msgContent)
        {
            this.msgTime = msgTime;
            this.msgContent = msgContent;
        }
    }
    public class DataExhibitEventArgs : EventArgs
    {
        private int dataType;
        public int DataType
        {
            get { return dataType; }
        }
        private string itemName;
        public string ItemName
        {
            get { return itemName; }
        }
        private double data;
        public double Data
        {
            get { return data; }
        }
        private string unit;
        public string Unit
        {
            get { return unit; }
        }
        private int itemid;
        /// <summary>
        /// The only settable property here, and the constructor does not set it, so it stays 0
        /// until a caller assigns it.
        /// </summary>
        public int ItemID
        {
            get { return itemid; }
            set { itemid = value; }
        }
        public DataExhibitEventArgs(int dataType, string itemName, double data, string unit)
        {
            this.dataType = dataType;
            this.itemName = itemName;
            this.data = data;
            this.unit = unit;
        }
    }
    #region 设备数据刷新事件
    /// <summary>
    /// The handler receives a DisplayDataResult rather than DataExhibitEventArgs.
    /// </summary>
    public delegate void DataExhibitEventHandler(object sender, DBUtility.DisplayDataResult e);
    #endregion
    public delegate void MsgEventHandler(object sender, MsgEventArgs e);
    /// <summary>
    /// PLC写入命令是否成功
    /// </summary>
    /// <param name="isSuccess"></param>
    public delegate void PLCTransHandler(bool isSuccess);
    /// <summary>
    /// PLC工作状态变化（忙/闲）
    /// </summary>
    /// <param name="isBusy"></param>
    public delegate void PLCWorkStateChange(bool isBusy);
    /// <summary>
    /// 系统时间结构（Win32 SYSTEMTIME）
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        /// <summary>
        /// With LayoutKind.Sequential, the order and the ushort width of these eight fields decide
        /// the marshalled layout, so reordering them would scramble the values the Kernel32 calls
        /// read and write.
        /// </summary>
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
        /// <summary>
        /// Copies each component with a plain cast and no time-zone conversion, so the struct holds
        /// whatever clock the DateTime is in. DayOfWeek's numbering (Sunday 0 through Saturday 6)
        /// passes straight through, so a Saturday gives wDayOfWeek 6. Every component fits in a
        /// ushort, since years stop at 9999 and milliseconds at 999.
        /// </summary>
        public void FromDateTime(DateTime dt)
        {
            this.wYear = (ushort)dt.Year;
            this.wMonth = (ushort)dt.Month;
            this.wDayOfWeek = (ushort)dt.DayOfWeek;
            this.wDay = (ushort)dt.Day;
            this.wHour = (ushort)dt.Hour;
            this.wMinute = (ushort)dt.Minute;
            this.wSecond = (ushort)dt.Second;
            this.wMilliseconds = (ushort)dt.Millisecond;
        }
    }
    /// <summary>
    /// 流程状态
    /// </summary>
    public enum FlowState
    {
        /// <summary>
        /// Reported with each step through MeasureFlowStepHandler, together with the
        /// MeasureFlowExtral stage.
        /// </summary>
        Start = 0,
        Over = 1,
        Notice = 2
    }
    /// <summary>
    /// 测量流程环节
    /// </summary>
    public enum MeasureFlowExtral
    {
        /// <summary>
        /// Explicit values 0 to 11, so casting between these members and their numbers is stable.
        /// </summary>
        Begin = 0,
        SamplingFlow = 1,
        PreparementFlow = 2,
        ToStartDevMeasure = 3,
        CleanBothFlow = 4,
        CellCleanFlow = 5,
        BoxCleanFlow = 6,
        AlgaeCleanFlow = 7,
        AirCleanFlow = 8,
        End = 9,
        Exception = 10,
        CustomFlow = 11
    }
    /// <summary>
    /// 流程步骤运行
    /// </summary>
    /// <param name="flowName">流程名称</param>
    /// <param name="flowIndex">流程执行步骤</param>
    public delegate void MeasureFlowStepHandler(string flowName, int flowIndex, MeasureFlowExtral flowExtral, FlowState state);
    /// <summary>
    /// 事件处理
    /// </summary>
    /// <param name="eleid">电器ID</param>
    /// <param name="channel">电器通道</param>
    public delegate void DeviceNeedRepairMeasure(int eleid, MeasureChannelEn channel);

    public delegate void EquipFlowEventHandler(object sender, EquipFlowEventArgs e);
    /// <summary>
    /// 通知设备运行流程
    /// </summary>
    public class EquipFlowEventArgs : EventArgs
    {
        private string flowName;
        public string FlowName
        {
            get { return flowName; }
        }
        public EquipFlowEventArgs(string flowName)
            : base()
        {
            this.flowName = flowName;
        }

    }
    #region 设备命令开启事件
    /// <summary>
    /// 设备命令开启事件
    /// </summary>
    /// <param name="type"></param>
    public delegate void RequestDeviceHandler(Common.En_DeviceType type, bool isSample, bool isSave);
    #endregion
    #region PLC开关量事件
    /// <summary>
    /// 开关量运行状态类型
    /// </summary>
    public enum EletricDeviceType { Valve = 0, Signal = 1 ,Digital = 2}
    /// <summary>
    /// 开关装置运行状态类型
    /// </summary>
    public delegate void EletricStateHandler(EletricDeviceType eledevice, string name, int index, bool isOn, float value);
    #endregion
    #region 全局委托
    /// <summary>
    /// Static fields shared across the process. Four of them have the same
    /// WorkFlowPLCFlowSetMeasure type and differ only by field name (cycled, uncycled, timed clean
    /// and timed algae removal), so callers must pick the field deliberately.
    /// </summary>
    public class GloabArgs
    {
        public static DeviceInfors.PLC.WorkFlowValveOperater VavleFlow;
        public static DeviceInfors.PLC.WorkFlowResetValve ResetFlow;
        public static DeviceInfors.PLC.WorkFlowValveReader VavleReader;
        public static DeviceInfors.PLC.WorkFlowSignalReader SignalReader;
        public static DeviceInfors.PLC.WorkFlowReadDataOperater DataReaderFlow;
        public static DeviceInfors.PLC.WorkFlowPLCFlowSetMeasure CycledMesureFlow;
        public static DeviceInfors.PLC.WorkFlowPLCFlowSetMeasure UnCycledMesureFlow;
        public static DeviceInfors.PLC.WorkFlowPLCFlowSetMeasure TimedCleanFlow;
        public static DeviceInfors.PLC.WorkFlowPLCFlowSetMeasure TimedAlgaeRemovalFlow;
    }
    #endregion
}
