/*
 * Abstract base for PLC work flows. Each subclass does one operation in SetRun and makes a fresh
 * instance in Copy. PortToCommand sends a command on a named serial port through PortFactory,
 * checks the reply with this instance's PLCProtocal, and reports the final outcome through the
 * static PLCCommunicationHandler. FlowRetry runs another flow's SetRun again, with 50 ms pauses,
 * until it succeeds or the retries run out. Progress text goes out through FlowMessage.
 */
using Common;
using Business.Protocals;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 流程基类
    /// </summary>
    public abstract class WorkFlowBase
    {
        #region 字段
        /// <summary>
        /// Subclasses set this true while SetRun runs and set it back to false on each exit path.
        /// Their SetParam methods return without change while it is true.
        /// </summary>
        protected bool isRun = false;

        #region 公共静态变量
        /// <summary>
        /// Static, so every instance of every subclass shares one subscriber list. PortToCommand
        /// raises it once per call, with the final success flag.
        /// </summary>
        public static event PLCTransHandler PLCCommunicationHandler;
        #endregion
        #endregion
        #region 属性
        /// <summary>
        /// 获取流程名称
        /// </summary>
        public string FlowName
        {
            get { return this.flowName; }
        }
        #endregion

        #region 事件
        public event MsgEventHandler FlowMessage;
        #endregion

        #region 构造
        protected WorkFlowBase() { }
        #endregion

        #region 方法
        //事件触发
        private void OnPLCCommunicationHandler(bool isSuccess)
        {
            if (PLCCommunicationHandler != null)
            {
                PLCCommunicationHandler(isSuccess);
            }
        }

        /// <summary>
        /// Public so that another object's FlowMessage can be chained into this one, as
        /// WorkFlowStepRunner does with the FlowStepControl singleton.
        /// </summary>
        public void OnFlowMessage(object sender,MsgEventArgs e)
        {
            if (FlowMessage != null)
            {
                FlowMessage(sender,e);
            }
        }

        /// <summary>
        /// 失败重试默认次数为3次
        /// </summary>
        /// <param name="flow"></param>
        /// <returns></returns>
        protected bool FlowRetry(WorkFlowBase flow)
        {
            return FlowRetry(flow,3);
        }
        /// <summary>
        /// 失败重试
        /// </summary>
        /// <param name="flow"></param>
        /// <returns></returns>
        protected bool FlowRetry(WorkFlowBase flow,int retry)
        {
            // Example with retry 3 and every attempt failing: SetRun runs four times in all, one
            // first try and then retries reported as 1, 2 and 3, each after a 50 ms pause.
            int count = retry;
            // A zero or negative retry count means a single attempt, with no pause and no retry
            // messages.
            if (count <= 0)
            {
                if (flow.SetRun())
                {
                    return true;
                }
                else
                {
                    OnFlowMessage(this, new MsgEventArgs(flowName + "失败"));
                    return false;
                   
                }
            }

            bool success = flow.SetRun();
            while (!success && count > 0)
            {
                count--;
                System.Threading.Thread.Sleep(50);
                // count has already been decremented, so retry minus count gives the 1-based retry
                // number.
                OnFlowMessage(this,new MsgEventArgs("【" + flow.flowName + "】第" + (retry-count).ToString()+"次重试..."));
                success = flow.SetRun();
            }
            if (!success)
            {
                // The failure message uses this flow's name, while the retry messages above use
                // the target flow's name.
                OnFlowMessage(this, new MsgEventArgs(flowName + "失败"));
                return false;
            }
            return true;
        }


        /// <summary>
        /// 用于发送PLC指令和接收PLC反馈合一的方法,失败会默认执行3次
        /// </summary>
        /// <param name="portName">串口名称</param>
        /// <param name="inBuffer">输入指令</param>
        /// <param name="escape">是否验证时跳过</param>
        /// <returns>操作结果</returns>
        protected ExeResult PortToCommand(string portName, byte[] inBuffer, bool escape, out byte[] outBuffer)
        {
            // Returned as it stands if no attempt completes a port exchange.
            ExeResult exeResult = new ExeResult() { IsSuccess = false, Message = "未开始执行" };
            outBuffer = null;
            // Makes up to three exchanges. It leaves early only when escape is true and the reply
            // passes CheckResponse. With escape false all three run, and exeResult holds the check
            // of the last exchange the port reported as successful.
            for(int i =0;i<3;i++ )
            {
                // outBuffer is reassigned on each attempt, so the caller gets the last attempt's
                // reply even when exeResult came from an earlier attempt.
                PortFactory.SerialPortResult state = PortFactory.PortFactories.GetInstance().PortToWork(portName, inBuffer,false,out outBuffer);
                if (state == PortFactory.SerialPortResult.Success)
                {
                    exeResult = protocal.CheckResponse(outBuffer);
                    if (exeResult.IsSuccess)
                    {
                        if (escape)
                            break;
                    }
                }
                // 50 ms pause after each attempt that does not break out.
                System.Threading.Thread.Sleep(50);
            }
            // Subscribers see only the final outcome, not each attempt.
            OnPLCCommunicationHandler(exeResult.IsSuccess);
            return exeResult;
        }
        #endregion

        #region 需要子类实现的方法
        /// <summary>
        /// 拷贝该流程
        /// </summary>
        /// <returns></returns>
        public abstract WorkFlowBase Copy();
        /// <summary>
        /// 设置流程启动
        /// </summary>
        /// <returns></returns>
        public abstract bool SetRun();

        #endregion
        #region Protected 字段
        //流程名称
        protected string flowName = ""; 
        /// <summary>
        /// WorkFlowPLCFlowSetMeasure sets this to a new value for each run.
        /// </summary>
        protected string FlowGuid = string.Empty;
        /// <summary>
        /// Each flow has its own protocol object, which builds the command bytes and checks the
        /// replies.
        /// </summary>
        protected PLCProtocal protocal = new PLCProtocal();
        #endregion
    }
}
