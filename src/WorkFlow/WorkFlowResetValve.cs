/*
 * Sends one reset-all-valves command to the PLC at plcAddress over portName. When the reply passes
 * the protocol check, it raises the static ResetAllVavle event with a fixed valve-type notice. The
 * run follows the pattern shared by the other operators: set isRun, build the command, exchange
 * through PortToCommand, log the reply, clear isRun.
 */
using System;
using Common;
using Business.Protocals;
using System.Threading;


namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 工作流程_重置阀
    /// </summary>
    public class WorkFlowResetValve : WorkFlowBase
    {
        #region 静态属性
        #region 静态字段
        //查锁
        static ReaderWriterLockSlim LockListState = new ReaderWriterLockSlim();
        #endregion
        #endregion
        #region 静态事件
        /// <summary>
        /// Static, so it is shared by all instances. It is raised with fixed arguments: Valve type,
        /// the reset text, number 0, state false, and 0.
        /// </summary>
        public static event EletricStateHandler ResetAllVavle;
        #endregion

        #region 静态方法

        #endregion
        #region 字段
        byte plcAddress;
        string portName;
        #endregion
        #region 方法
        private void OnResetAllValveSuccess()
        {
            if (ResetAllVavle != null)
            {
                // State false matches the "[关闭]" wording of the command log below.
                ResetAllVavle(EletricDeviceType.Valve, "重置所有阀", 0, false, 0);
            }
        }
        #endregion
        #region 构造
        public WorkFlowResetValve(string portName, byte plcAddress)
        {
            this.portName = portName;
            this.plcAddress = plcAddress;
        }
        #endregion

        #region Override
        public override WorkFlowBase Copy()
        {
            // The copy keeps the port and PLC address, which are all the state this flow has.
            return new WorkFlowResetValve(this.portName, this.plcAddress);
        }
        public override bool SetRun()
        {
            try
            {
                this.isRun = true;
                byte[] queryCmd = protocal.GetResetValveCmd(plcAddress);
                if (queryCmd != null)
                {
                    OnFlowMessage(this, new MsgEventArgs("准备重置所有阀状态[关闭],指令为[" + BitConverter.ToString(queryCmd) + "]"));
                    byte[] response = null;
                    // With escape false, all three exchanges are made.
                    Protocals.ExeResult exeResult = PortToCommand(portName, queryCmd, false, out response);
                    if (response != null)
                    {
                        OnFlowMessage(this, new MsgEventArgs(exeResult.Message + ",回复指令为[" + BitConverter.ToString(response) + "]"));
                    }
                    else
                    {
                        OnFlowMessage(this, new MsgEventArgs(exeResult.Message + ",回复指令为Null"));
                    }
                    if (exeResult.IsSuccess)
                    {
                        // Subscribers hear only of successful resets.
                        OnResetAllValveSuccess();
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
                // Any exception clears isRun and reports failure.
                this.isRun = false;
                return false;
            }
        }
        #endregion
    }
}
