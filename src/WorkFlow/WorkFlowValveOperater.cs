/*
 * Opens or closes one valve through the PLC and keeps a static table of the commanded valve
 * states. SetParam sets the valve number and the wanted state. SetRun builds the operate command
 * and exchanges it with escape false. On success it records the requested state with
 * PushValveState and raises the static EletricStateChange event. The table holds the commanded
 * state, not a read-back, and every instance shares it and its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Business.Protocals;
using System.Threading;


namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 工作流程_阀操作者
    /// </summary>
    public class WorkFlowValveOperater : WorkFlowBase
    {
        #region 静态属性
        #region 静态字段
        //阀开关状态
        public static Dictionary<int, bool> ValveListState = new Dictionary<int, bool>();
        //查锁
        static ReaderWriterLockSlim LockListState = new ReaderWriterLockSlim();
        #endregion
        #endregion
        
        #region 静态事件
        /// <summary>
        /// Static and shared by all operators. It is a separate event from the same-named ones on
        /// the reader classes.
        /// </summary>
        public static event EletricStateHandler EletricStateChange;
        #endregion
        #region 静态方法
        /// <summary>
        /// 压入阀电磁阀状态
        /// </summary>
        /// <param name="address"></param>
        /// <param name="isOpen"></param>
        public void PushValveState(int address, bool isOpen)
        {
            LockListState.EnterWriteLock();
            try
            {
                if (ValveListState.Keys.Contains(address))
                {
                    ValveListState[address] = isOpen;
                }
                else
                {
                    ValveListState.Add(address, isOpen);
                }
            }
            finally
            {
                LockListState.ExitWriteLock();
            }
        }
        /// <summary>
        /// 获取阀门状态
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool PullValveState(int address)
        {
            LockListState.EnterReadLock();
            try
            {
                if(ValveListState.Keys.Contains(address))
                {
                    return ValveListState[address];
                }else
                    return false;
            }
            finally
            {
                LockListState.ExitReadLock();
            }
        }
        #endregion
        #region 字段
        short valveNumber;
        bool isOrderOpen;
        byte plcAddress;
        string portName;
        #endregion
        #region 方法
        private void OnValveStateChange()
        {
            // The short valve number is widened to the int key.
            PushValveState(valveNumber, isOrderOpen);
            if (EletricStateChange != null)
            {
                // The name is "F" plus the number, for example "F5".
                EletricStateChange(EletricDeviceType.Valve, "F" + valveNumber.ToString(), valveNumber, isOrderOpen, 0);
            }
        }
        #endregion
        #region 构造
        public WorkFlowValveOperater(string portName, byte plcAddress)
        {
            this.portName = portName;
            this.plcAddress = plcAddress;
        }
        #endregion

       
        #region 方法
        /// <summary>
        /// 设置阀操作参数
        /// </summary>
        /// <param name="valveNumber"></param> ///
        /// <param name="isOpen"></param>
        public void SetParam(short valveNumber, bool isOpen)
        {
            // Ignored while a run is active.
            if (isRun)
                return;
            this.valveNumber = valveNumber;
            this.isOrderOpen = isOpen;
        }
        #endregion

        #region Override
        public override WorkFlowBase Copy()
        {
            // The copy keeps the port and address but not the valve number or the wanted state.
            return new WorkFlowValveOperater(this.portName, this.plcAddress);
        }
        public override bool SetRun()
        {
            try
            {
                this.isRun = true;
                byte[] queryCmd = protocal.GetOperateValveCmd(plcAddress, valveNumber, isOrderOpen);
                if (queryCmd != null)
                {
                    OnFlowMessage(this, new MsgEventArgs("准备操作F#" + valveNumber + "状态" + (isOrderOpen ? "[开启]" : "[关闭]") + ",指令为[" + BitConverter.ToString(queryCmd) + "]"));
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
                        // The table and the event change only on success.
                        OnValveStateChange();      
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
                return false;
            }
        }
        #endregion
    }
}
