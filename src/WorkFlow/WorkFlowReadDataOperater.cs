/*
 * Reads one value from an electric meter or an analog-to-digital module. SetParam picks the start
 * register and device type, and looks up the device address in SqliteConfig under the type name
 * plus "Address". SetRun builds the matching read command, exchanges it through PortToCommand and
 * decodes the reply into DataResult, which is reset to NaN at the start of each run. TransValue
 * maps a 4–20 reading onto an engineering range.
 */
using System;
using System.Linq;
using Common;
using Business.Protocals;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 读取电表数据/数模
    /// </summary>
    public class WorkFlowReadDataOperater : WorkFlowBase
    {
        public float DataResult
        {
            get { return this.dataResult; }
        }
        /// <summary>
        /// Linear map with clamping. With range 0..100, a reading of 12 gives 0 + 100 * (12 - 4) /
        /// 16 = 50; 3 gives 0 and 25 gives 100. NaN is passed through.
        /// </summary>
        public float TransValue(float rangeMin,float rangeMax)
        {
            if (!float.IsNaN(dataResult))
            {
                if (dataResult <= 4)
                {
                    return rangeMin;
                }
                else if (dataResult >= 20)
                {
                    return rangeMax;
                }
                else
                    return rangeMin + (rangeMax - rangeMin) * (dataResult - 4) / 16;
            }
            else
                return dataResult;
        }
        #region 字段
        short startReg;
        EletricDevices eledevType;
        byte devAddress;
        string portName;
        /// <summary>
        /// NaN means no valid reading is held.
        /// </summary>
        float dataResult = float.NaN;
        #endregion
        #region 构造
        public WorkFlowReadDataOperater(string portName)
        {
            this.portName = portName;
        }
        #endregion
        #region 方法
        /// <summary>
        /// 设置读取参数
        /// </summary>
        /// <param name="startReg"></param>
        /// <param name="eledevType"></param>
        public void SetParam(short startReg,EletricDevices eledevType)
        {
            // Ignored while a run is active.
            if (isRun)
                return;
            this.startReg = startReg;
            this.eledevType = eledevType;
            // Convert.ToInt16 turns a null config value into 0 and throws on non-numeric text. The
            // byte cast keeps only the low byte.
            this.devAddress = (byte)Convert.ToInt16(SqliteConfig.GetConfig(eledevType.ToString() + "Address"));
        }
        /// <summary>
        /// 拷贝该流程
        /// </summary>
        /// <returns></returns>
        public override WorkFlowBase Copy()
        {
            // The copy keeps only the port; SetParam must be called again.
            return new WorkFlowReadDataOperater(this.portName);
        }
        /// <summary>
        /// 设置流程启动
        /// </summary>
        /// <returns></returns>
        public override bool SetRun()
        {
            try
            {
                this.isRun = true;
                this.dataResult = float.NaN;
                byte[] queryCmd = null;
                // Any other device type leaves queryCmd null, so the run logs a message and
                // returns false.
                if (eledevType == EletricDevices.Meter)
                {
                    queryCmd = protocal.GetReadMeterCmd(devAddress, startReg);
                }
                else if (eledevType == EletricDevices.AnalogToDigital)
                {
                    queryCmd = protocal.GetReadRegisterCmd(devAddress, startReg);
                }
                if (queryCmd != null)
                {
                    OnFlowMessage(this, new MsgEventArgs("准备读取数据" + eledevType + "值【" + startReg + "】,指令为[" + BitConverter.ToString(queryCmd) + "]"));
                    byte[] response = null;
                    // With escape false, PortToCommand always makes three exchanges.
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
                        if (eledevType == EletricDevices.Meter)
                        {
                            if (exeResult.Result != null && exeResult.Result.Length == 4)
                            {
                                // The four result bytes are reversed before BitConverter.ToSingle.
                                // On a little-endian host this reads them as a big-endian IEEE
                                // float. Any other length leaves NaN, though the run still reports
                                // success.
                                dataResult = BitConverter.ToSingle(exeResult.Result.Reverse().ToArray(), 0);
                            }

                        }else if(eledevType == EletricDevices.AnalogToDigital)
                        {
                            if (exeResult.Result != null && exeResult.Result.Length == 2)
                            {
                                // The two bytes are reversed and read as a big-endian UInt16, then
                                // scaled onto 4..20. For example 0 gives 4, 65535 gives 20, and
                                // 32768 gives 4 + 16 * 32768 / 65535 ≈ 12.0001.
                                dataResult = BitConverter.ToUInt16(exeResult.Result.Reverse().ToArray(), 0);
                                dataResult = 4 + 16 * dataResult / 65535;
                            }
                        }
                    }
                    this.isRun = false;
                    // Returns the communication result even when decoding left DataResult as NaN.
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
