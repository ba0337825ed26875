/*
 * Runs PLC measurement flows on a background thread and tracks what the station is doing.
 * ToStartPLCMeasureFlow stores a flow in CurFlow when the device is idle, and the MainProduce loop
 * picks it up within about 50 ms, runs it to completion and clears it, raising WorkStateChanged at
 * both ends. Phase notifications from the static WorkFlowPLCFlowSetMeasure.FlowStateChange event
 * are mapped onto CurTask, written to the DeviceRunLogs table under the current run's Guid and
 * re-raised through PLCMessageHandler. ToStopPLCMeasureFlow aborts the worker, clears the flow and
 * starts a new worker.
 */
using System;
using System.Threading;
using DBUtility;
using Business.DeviceInfors.PLC;
using Common;

namespace Business.DeviceInfors
{
    /// <summary>
    /// PLC 设备
    /// </summary>
    public class PLCDevice
    {
        /// <summary>
        /// 设备运转状态改变
        /// </summary>
        public event PLCWorkStateChange WorkStateChanged;
        /// <summary>
        /// Raised with true when a flow is accepted, and with false when the worker finishes it,
        /// when a flow throws, or on a manual stop.
        /// </summary>
        private void OnWorkStateChanged(bool isBusy)
        {
            PLCWorkStateChange handler = WorkStateChanged;
            if (handler != null)
            {
                handler(isBusy);
            }
        }

        /// <summary>
        /// 准备启动测试主设备时
        /// </summary>
        public event EventHandler ToStartMeasureDeviceRegOn;

        private DateTime lastStartTime = DateTime.MinValue;
        /// <summary>
        /// Throttles the request to start the measuring device. Because lastStartTime starts at
        /// MinValue, the first request always fires; after that, a request 15 minutes after the
        /// last raised one is dropped and one after 21 minutes is raised.
        /// </summary>
        private void OnToStartMeasureDevice()
        {
            if ((DateTime.Now - lastStartTime).TotalMinutes > 20)
            {
                EventHandler handler = ToStartMeasureDeviceRegOn;
                if (handler != null)
                {
                    handler(null, null);
                }
                lastStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// PLC消息处理
        /// </summary>
        public event MsgEventHandler PLCMessageHandler;


        private object LockCurState = new object();
        /// <summary>
        /// Guarded by LockCurState because the worker thread and the flow state handler both write
        /// it.
        /// </summary>
        private En_SystemTask _CurTask = En_SystemTask.NoAction;
        /// <summary>
        /// 维护模式
        /// </summary>
        private bool isDebug = false;
        /// <summary>
        /// 当前设备工作状态
        /// </summary>
        public En_SystemTask CurTask
        {
            get
            {
                lock (LockCurState)
                {
                    // While debug mode is on, readers always see the maintenance value, whatever
                    // the flows set underneath.
                    return isDebug ? En_SystemTask.系统维护 : _CurTask;
                }
            }
            set
            {
                lock (LockCurState)
                {
                    _CurTask = value;
                }
            }
        }

        /// <summary>
        /// 当前执行流程标识
        /// </summary>
        private Guid CurGuid = Guid.Empty;
        /// <summary>
        /// 构造函数
        /// </summary>
        public PLCDevice()
        {
            try
            {

                // The event is static, so this device reacts to phase changes from every
                // WorkFlowPLCFlowSetMeasure instance.
                WorkFlowPLCFlowSetMeasure.FlowStateChange += new MeasureFlowStepHandler(AutoMesureFlow_FlowStateChange);
                // A background thread, so it does not keep the process alive on exit.
                thrd = new Thread(MainProduce);
                thrd.IsBackground = true;
                thrd.Start();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 流程状态改变
        /// </summary>
        /// <param name="flowName"></param>
        /// <param name="flowIndex"></param>
        /// <param name="flowExtral"></param>
        /// <param name="state"></param>
        void AutoMesureFlow_FlowStateChange(string flowName,int flowIndex, MeasureFlowExtral flowExtral, FlowState state)
        {
            // The three cleaning phases all map to BufferClean, and any unlisted phase maps to
            // NoAction.
            switch (flowExtral)
            {
                case MeasureFlowExtral.Begin:
                    CurTask = En_SystemTask.InitSystem;
                    break;
                case MeasureFlowExtral.AirCleanFlow:
                    CurTask = En_SystemTask.AirClean;
                    break;
                case MeasureFlowExtral.AlgaeCleanFlow:
                    CurTask = En_SystemTask.AlgaeClean;
                    break;
                case MeasureFlowExtral.BoxCleanFlow:
                case MeasureFlowExtral.CellCleanFlow:
                case MeasureFlowExtral.CleanBothFlow:
                    CurTask = En_SystemTask.BufferClean;
                    break;
                case MeasureFlowExtral.End:
                    CurTask = En_SystemTask.NoAction;
                    break;
                case MeasureFlowExtral.PreparementFlow:
                    CurTask = En_SystemTask.Preparement;

                    break;
                case MeasureFlowExtral.SamplingFlow:
                    CurTask = En_SystemTask.Sampling;
                    break;
                case MeasureFlowExtral.ToStartDevMeasure:
                    CurTask = En_SystemTask.InitDevMeasure;
                    // Only the Start notification of this phase asks for the measuring device, and
                    // OnToStartMeasureDevice may still drop the request.
                    if (state == FlowState.Start)
                    {
                        //通知启动主设备测量
                        OnToStartMeasureDevice();
                    }
                    break;
                default:
                    CurTask = En_SystemTask.NoAction;
                    break;
            }

            string rtn = flowName;
            // The message is prefixed with the phase state: completed, started, or a plain notice
            // for any other state.
            if (state == FlowState.Over)
            {
                rtn = "[执行完成]->" + rtn;
            }
            else if (state == FlowState.Start)
            {
                rtn = "[启动执行]->" + rtn;
            }
            else
            {
                rtn = "[消息通知]->" + rtn;
            }

            //转为运行日志
            InsertChangeLog(rtn);
            // The message is logged only when a run Guid is set, but it is forwarded to listeners
            // in either case.
            if (PLCMessageHandler!=null)
            {
                PLCMessageHandler(this, new MsgEventArgs(rtn));
            }
        }

        private WorkFlowBase _CurFlow;


        /// <summary>
        /// 启动工作线程
        /// </summary>
        private Thread thrd;

        /// <summary>
        /// 专用于互斥执行操作
        /// </summary>
        private object LockWorker = new object();

        /// <summary>
        /// 当前的流程
        /// </summary>
        private WorkFlowBase CurFlow
        {
            get
            {
                lock (LockWorker)
                {
                    return this._CurFlow;
                }
            }
            set
            {
                lock (LockWorker)
                {
                    this._CurFlow = value;
                }
            }
        }


        /// <summary>
        /// 生产工作线程
        /// </summary>
        private void MainProduce()
        {
            while (true)
            {
                try
                {
                    // Polls every 50 ms. SetRun blocks until the flow ends, and only then is
                    // CurFlow cleared, so IsBusy stays true for the whole run.
                    if (this.CurFlow != null)
                    {
                        this.CurTask = En_SystemTask.InitSystem;
                        //阻塞执行
                        this.CurFlow.SetRun();

                        this.CurFlow = null;
                        OnWorkStateChanged(false);
                    }
                    // After each pass the task is reset to NoAction, replacing whatever the last
                    // phase notification set.
                    this.CurTask = En_SystemTask.NoAction;
                    Thread.Sleep(50);

                }
                catch (ThreadAbortException)
                {
                    //手动中止：由ToStopPLCMeasureFlow释放当前流程
                }
                catch
                {
                    //流程执行异常：释放当前流程，不再重复执行
                    if (this.CurFlow != null)
                    {
                        // A flow that throws is dropped rather than retried on the next pass.
                        this.CurFlow = null;
                        OnWorkStateChanged(false);
                    }
                }
            }
        }

        /// <summary>
        /// 是否正在执行测试操作
        /// </summary>
        public bool IsBusy
        {
            get
            {

                // True from the moment a flow is accepted until the worker or a manual stop clears
                // it.
                return (CurFlow != null);
            }
        }


        /// <summary>
        /// 设置流程
        /// </summary>
        /// <param name="toSetFlow"></param>
        /// <returns></returns>
        public bool ToStartPLCMeasureFlow(WorkFlowPLCFlowSetMeasure toSetFlow)
        {
            // Only one flow at a time: the call is refused while a flow is pending or running.
            if (IsBusy) return false;
            // A new Guid is set before logging, so the start entry and every phase message of this
            // run share one Guid.
            CurGuid = Guid.NewGuid();
            InsertChangeLog("PLC流程【" + toSetFlow.FlowName + "】启动运行");
            this.CurFlow = toSetFlow;
            OnWorkStateChanged(true);
            return true;


        }

        /// <summary>
        /// 中止流程
        /// </summary>
        /// <returns></returns>
        public bool ToStopPLCMeasureFlow()
        {
            try
            {


                // Abort raises ThreadAbortException in the worker, which MainProduce catches; the
                // runtime raises it again at the end of the catch, so the old thread ends.
                thrd.Abort();
                thrd = null;
                //释放当前CurFlow
                CurFlow = null;
                OnWorkStateChanged(false);

                // Logged while CurGuid still holds the run's value, so the stop entry goes under
                // the aborted run's Guid; clearing it afterwards stops further logging until the
                // next start.
                InsertChangeLog("PLC流程手动中止");
                CurGuid = Guid.Empty;

                //重启线程
                thrd = new Thread(MainProduce);
                // A replacement worker is started so that later ToStartPLCMeasureFlow calls are
                // still picked up.
                thrd.IsBackground = true;
                thrd.Start();

                this.CurTask = En_SystemTask.NoAction;
                return true;

            }
            catch
            {
                return false;
            }
        }

        #region 记录流程执行日志
        /// <summary>
        /// 插入流程日志信息
        /// </summary>
        /// <param name="content"></param>
        private void InsertChangeLog(string content)
        {
            // Nothing is written when no run Guid is set, which is the case before the first start
            // and after a manual stop.
            if (CurGuid != Guid.Empty)
            {
                // Single quotes are doubled so the content can sit inside the SQL string literal;
                // null becomes an empty string. The Guid uses the "N" format of 32 hex digits, and
                // the time is the database server's getdate().
                string safeContent = (content ?? string.Empty).Replace("'", "''");
                string sql = "Insert into [DeviceRunLogs]([Rd_ItemID],[Rd_FlowGuid],[FlowTime],[FlowContent],[Marks]) " +
                        "values (0,'" +
                        CurGuid.ToString("N") + "',getdate(),'" +
                        safeContent + "','');";

                DbHelperSQL.ExecuteSql(sql);
            }
        }
        #endregion
        internal char[] GetPLCSettingInfor()
        {
            // Always returns an empty array.
            return new char[0];
        }

        internal void SetDebugState(bool isDebug)
        {
            // Uses the same lock as CurTask, so a reader never sees a half-applied switch of the
            // debug override.
            lock (LockCurState)
            {
                this.isDebug = isDebug;
            }
        }
    }
}
