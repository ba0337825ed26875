/*
 * Reads the state of one PLC signal bit. SetParam picks the signal number, and SetRun exchanges
 * the read command through PortToCommand with escape true, so the retries stop at the first reply
 * that passes the check. The reply's IsOpen is stored in SignalIsOpen, and the static
 * EletricStateChange event is raised only when the read succeeds.
 */
using System;
using Common;
using Business.Protocals;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 工作流程_信号读取者
    /// </summary>
    public class WorkFlowSignalReader : WorkFlowBase
    {
        #region 静态属性
       
        #endregion

        #region 静态事件
        /// <summary>
        /// Static and shared by all readers. It is a separate event from the same-named events on
        /// the valve classes.
        /// </summary>
        public static event EletricStateHandler EletricStateChange;
        #endregion
        #region 静态方法
        
        #endregion
        #region 字段
        short signalNumber;
        byte plcAddress;
        string portName;
        /// <summary>
        /// Starts closed, before any read.
        /// </summary>
        bool state = false; //表示关闭
        #endregion
        #region 方法
        private void OnSignalStateChange()
        {
            if (EletricStateChange != null)
            {
                // The name is "S" plus the number, for example "S3" for signal 3.
                EletricStateChange(EletricDeviceType.Signal,"S" + signalNumber.ToString(), signalNumber, state, 0);
            }
        }
        public bool SignalIsOpen
        {
            get { return this.state; }
            private set
            {
                this.state = value;
            }
        }
        #endregion
        #region 构造
        public WorkFlowSignalReader(string portName, byte plcAddress)
        {
            this.portName = portName;
            this.plcAddress = plcAddress;
        }
        #endregion
        #region 方法
        /// <summary>
        /// 设置信号读取参数
        /// </summary>
        /// <param name="signalNumber"></param> ///
       
        public void SetParam(short signalNumber)
        {
            // Ignored while a run is active.
            if (isRun)
                return;
            this.signalNumber = signalNumber;
        }
        #endregion

        #region Override
        public override WorkFlowBase Copy()
        {
            // The copy keeps the port and address but not the signal number.
            return new WorkFlowSignalReader(this.portName, this.plcAddress);
        }
        public override bool SetRun()
        {
            try
            {
                this.isRun = true;
                byte[] queryCmd = protocal.GetReadSignalCmd(plcAddress, signalNumber);
                if (queryCmd != null)
                {
                    OnFlowMessage(this, new MsgEventArgs("准备读取信号位#" + signalNumber + "状态,指令为[" + BitConverter.ToString(queryCmd) + "]"));
                    byte[] response = null;
                    // Escape true lets PortToCommand stop after the first good reply.
                    Protocals.ExeResult exeResult = PortToCommand(portName, queryCmd, true, out response);
                    if (response != null)
                    {
                        OnFlowMessage(this, new MsgEventArgs(exeResult.Message + ",回复指令为[" + BitConverter.ToString(response) + "]"));
                    }
                    else
                    {
                        OnFlowMessage(this, new MsgEventArgs(exeResult.Message + ",回复指令为Null"));
                    }
                  
                    // Set even when the read failed, from whatever IsOpen the returned result
                    // carries.
                    SignalIsOpen = exeResult.IsOpen;
                    //读取失败时不发布状态
                    if (exeResult.IsSuccess)
                    {
                        OnSignalStateChange();
                    }
                    this.isRun = false;
                    return exeResult.IsSuccess;
                }
                else
                {
                    OnFlowMessage(this, new MsgEventArgs("指令初始化失败"));
                    this.isRun = false;
                }
                return false;
            }
            catch
            {
                this.isRun = false;
                // isRun was just cleared, so this returns false.
                return isRun;
            }
        }
        #endregion
    }
}
