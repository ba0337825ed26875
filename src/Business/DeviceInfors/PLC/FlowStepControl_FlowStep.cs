/*
 * Runs configured PLC flow steps by walking FlowSteps records. Parent steps run their leaf IDs in
 * order and stop at the first failure. Leaf steps open valves, wait, then close valves. Function
 * steps dispatch on a keyword in FlowStepStart, covering signal waits, data range checks,
 * conditional branches, alarms, resets and device requests. Step execution and every FlowRetry run
 * share one static lock, and nested calls on the same thread re-enter it because C# locks are
 * reentrant. Valve moves and signal reads go through copies of GloabArgs workflow objects, whose
 * FlowMessage events are re-raised through this class's FlowMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBUtility;
using System.Threading;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 以流程类型方式存储的流程步骤
    /// </summary>
    public class FlowStepControl
    {
        /// <summary>
        /// Created on the first GetInstance call; the constructor is private, so GetInstance is the
        /// only way to obtain an instance.
        /// </summary>
        private static FlowStepControl _instance = null;

        /// <summary>
        /// 专用于互斥执行操作
        /// </summary>
        private static object LockObj = new object();
        /// <summary>
        /// 请求测试的命令
        /// </summary>
        public static event RequestDeviceHandler GlobalDevToDo;

        /// <summary>
        /// 流程信息的显示事件
        /// </summary>
        public event MsgEventHandler FlowMessage;

        /// <summary>
        /// 组合流程信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnFlowMessage(Object sender, MsgEventArgs e)
        {
            // Copying the delegate to a local means a handler removed by another thread between
            // the null check and the call cannot cause a null invocation.
            MsgEventHandler handler = this.FlowMessage;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
        #region 步骤内执行的常用流程声明

        #region 开关阀门
        /// <summary>
        /// Reused for every valve open and close: DoValveOperate sets address and state on it and
        /// then runs it, so two valve moves must not interleave, which LockObj prevents.
        /// </summary>
        private WorkFlowValveOperater valveFlow;
        #endregion

        #region 读取阀门信息
        private WorkFlowValveReader valveReader;
        #endregion

        #region 读取开关变量
        /// <summary>
        /// DoSingleOperate sets the signal number on this reader and then repeatedly runs it and
        /// reads SignalIsOpen.
        /// </summary>
        private WorkFlowSignalReader signalReader;
        #endregion
        #region 读取设备数据
        private WorkFlowReadDataOperater dataReadFlow;
        #endregion

        #region 复位阀门

        /// <summary>
        /// Run only through ResetAllEletrics, for the INIT_SYSTEM and RESETVALVE keywords.
        /// </summary>
        private WorkFlowResetValve resetValveFlow;

        #endregion
        #endregion

        /// <summary>
        /// 获取步骤执行类别
        /// </summary>
        /// <returns></returns>
        public static FlowStepControl GetInstance()
        {
            // Lazy creation on first use; every later call returns the same object.
            if (_instance == null)
            {
                _instance = new FlowStepControl();
   
            }
            return _instance;
        }
        /// <summary>
        /// Set from FlowStepEnd by leaf steps that start with "E:" and by several function
        /// keywords; cleared again at the start of every step, nested ones included.
        /// </summary>
        private string ErrorMsg = string.Empty;
        private string CurStepName = string.Empty;
        private FlowStepControl()
        {
            //为步骤前置预设步骤
            
            #region 开关阀门
                valveFlow = (WorkFlowValveOperater)GloabArgs.VavleFlow.Copy();
                // Each flow object comes from Copy() on a GloabArgs template, and its FlowMessage
                // is subscribed so its messages reach listeners of this instance's FlowMessage
                // together with the step messages.
                valveFlow.FlowMessage += new MsgEventHandler(OnFlowMessage);
            #endregion
            #region 复位阀门

                resetValveFlow = (WorkFlowResetValve)GloabArgs.ResetFlow.Copy();
                resetValveFlow.FlowMessage += new MsgEventHandler(OnFlowMessage);

            #endregion
            
            #region 读取开关变量
                signalReader = (WorkFlowSignalReader)GloabArgs.SignalReader.Copy();
                signalReader.FlowMessage += new MsgEventHandler(OnFlowMessage);
            #endregion

            #region 读取阀门信息
                 valveReader = (WorkFlowValveReader)GloabArgs.VavleReader.Copy();
                 valveReader.FlowMessage += new MsgEventHandler(OnFlowMessage);
            #endregion


            #region 读取设备数据
            dataReadFlow = (WorkFlowReadDataOperater)GloabArgs.DataReaderFlow.Copy();
            dataReadFlow.FlowMessage += new MsgEventHandler(OnFlowMessage);
            #endregion
        }
 
        /// <summary>
        /// 执行步骤
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        public bool ExcuteFlowStep(FlowSteps step)
        {
            // Set for every step, nested ones included, so after a parent step these fields
            // describe the last leaf that ran rather than the parent.
            CurStepName = step.FlowStepName;
            ErrorMsg = string.Empty;
            CurStepId = step.AutoID;

            lock (LockObj)
            {
                //执行错误次数-1
                if (ErrorCnt==0)
                {
                    ErrorMsg = string.Empty;
                }
                if (ErrorCnt>0)
                {
                    ErrorCnt--;
                }
   


                #region 父步骤执行

                // Every step, including each nested leaf, raises a start message and then exactly
                // one success or failure message, except for the early return in the leaf branch.
                OnFlowMessage(this, new MsgEventArgs("开始执行步骤" + step.FlowStepName));
               
                // Starts true, so a step type or a function keyword that matches no branch below
                // counts as success.
                bool isOk = true;
                //父步骤执行
                if (step.FlowStepType == FlowType.Parent)
                {
                    // FlowStepLeaves holds the child AutoIDs. Each child is loaded and run
                    // recursively under the lock this thread already holds.
                    int[] leaves=GetLeavesID(step.FlowStepLeaves);
                    foreach (int item in leaves)
                    {
                        FlowSteps leaf = new FlowSteps(item);
                        // A child whose AutoID is -1 is not run and leaves isOk unchanged.
                        if (leaf.AutoID!=-1)
                        {
                            //如果上步骤执行失败，本步骤不再执行，直接返回失败
                            isOk = isOk && ExcuteFlowStep(leaf);
                        }

                        // Once any child fails, the remaining children are not run and the parent
                        // reports failure.
                        if (isOk==false)
                        {
                            //如果上步骤执行失败，本步骤不再执行
                            break;
                        }
                       
                    }
                }
                    #endregion

                #region 子叶执行
                else if (step.FlowStepType == FlowType.Leaf)
                {
                    // A FlowStepEnd such as "E:text" stores "text" as ErrorMsg. The same string is
                    // still passed to DoStepOperate below, where only '+'-separated parts starting
                    // with 'F' act.
                    if (step.FlowStepEnd.StartsWith("E:"))
                    {
                        ErrorMsg = step.FlowStepEnd.Substring(2);
                    }
                    //先阀门开启
                    isOk = DoStepOperate(step.FlowStepStart, step.FlowStepBord, true);
                    // If opening fails, the method returns at once and skips the wait, the close
                    // and the success or failure message. Otherwise it sleeps FlowStepLasted
                    // seconds while holding LockObj (5 gives 5000 ms), then closes the FlowStepEnd
                    // valves, and that result becomes the step's result.
                    if (isOk==false)
                        return isOk;

                    //再停顿N秒
                    Thread.Sleep(step.FlowStepLasted *1000);
                    
                    //再阀门关闭
                    isOk = DoStepOperate(step.FlowStepEnd, step.FlowStepBord, false);
                    
                }
                #endregion

                #region 函数执行

                else if (step.FlowStepType == FlowType.Function)
                {
                    #region 信号为真阻塞执行
                    // Keywords are matched case-insensitively through ToUpper. SIGNAL_TODO,
                    // WAITSIGNAL and NEXTSTEPERROR match as prefixes and all other keywords must
                    // match exactly.
                    if (step.FlowStepStart.ToUpper().StartsWith("SIGNAL_TODO"))
                    {
                        // Blocks with no timeout until the signal numbered FlowStepLasted reads
                        // open, then closes the FlowStepEnd valves.
                        isOk = DoSingleOperate(step,true);
                    }
                    #endregion

                    #region 信号为否阻塞执行
                    else if (step.FlowStepStart.ToUpper().StartsWith("WAITSIGNAL"))
                    {
                        // Polls the signal until it opens or a timeout taken from FlowStepEnd runs
                        // out.
                        isOk = DoSingleOperate(step, false);
                    }
                    #endregion

                    #region 数据判定流程
                    else if (step.FlowStepStart.ToUpper() == "CHECKDATARANGE")
                    {
                        
                        // FlowStepLasted selects the data item and FlowStepEnd gives its bounds.
                        isOk = CheckDataRange(step);
                    }
                    #endregion

                    #region 条件跳转流程
                    else if (step.FlowStepStart.ToUpper() == "IF_ELSE")
                    {
                        try
                        {
                            // FlowStepLasted is the AutoID of the judging step and FlowStepEnd
                            // holds "trueId:falseId". For example, "12:15" runs step 12 when the
                            // judging step succeeds and step 15 otherwise.
                            FlowSteps judgeStep = new FlowSteps(step.FlowStepLasted);
                            string[] leaves = step.FlowStepEnd.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            int stepAutoIdTrue = int.Parse(leaves[0]);
                            int stepAutoIdFalse = int.Parse(leaves[1]);

                            // The judging step's result only chooses the branch; the IF_ELSE
                            // step's own result is the result of the chosen step.
                            if (ExcuteFlowStep(judgeStep))
                            {
                                isOk= ExcuteFlowStep(new FlowSteps(stepAutoIdTrue));
                            }
                            else
                            {
                                isOk= ExcuteFlowStep(new FlowSteps(stepAutoIdFalse));
                            }
                        }
                        catch
                        {
                            // The catch covers a bad FlowStepEnd (fewer than two parts, or
                            // non-numeric IDs) and also any exception thrown while running the
                            // judging step or the chosen branch.
                            ErrorMsg = "指令格式不符合规范";
                            isOk = false;
                        }
                    }
                    #endregion

                    #region 采样问题
                    else if (step.FlowStepStart.ToUpper() == "SAMPLE_ERROR")
                    {
                        //采样堵塞问题
                        WaterStationSystem.GetInstance().SystemAlarm = Common.En_SystemAlarm.ChouYangDo;
                        // Marks a sampling fault on the station and in its run state. Returning
                        // false stops any parent step that contains this one.
                        WaterStationSystem.GetInstance().StationRunState = Common.StationRunState.Error;
                        ErrorMsg = step.FlowStepEnd.ToString();

                        //返回错误
                        isOk = false;
                    }
                    #endregion

                    #region 预处理问题
                    else if (step.FlowStepStart.ToUpper() == "PRE_ERROR")
                    {
                        //预处理问题
                        WaterStationSystem.GetInstance().SystemAlarm = Common.En_SystemAlarm.YuChuLiDo;
                        // Same as SAMPLE_ERROR, but with the pretreatment alarm.
                        WaterStationSystem.GetInstance().StationRunState = Common.StationRunState.Error;
                        ErrorMsg = step.FlowStepEnd.ToString();
                        //返回错误
                        isOk = false;
                    }
                    #endregion

                    #region 系统初始化
                    else if (step.FlowStepStart.ToUpper() == "INIT_SYSTEM")
                    {
                        // Clears the alarm, returns the station to Monitoring and resets the
                        // valves. The step reports success whatever the reset outcome, because
                        // ResetAllEletrics swallows failures.
                        WaterStationSystem.GetInstance().SystemAlarm = Common.En_SystemAlarm.NoAlarm;
                        WaterStationSystem.GetInstance().StationRunState = Common.StationRunState.Monitoring;
                        ErrorMsg = step.FlowStepEnd.ToString();
                        //复位阀门
                        ResetAllEletrics();
                        //返回成功
                        isOk = true;
                    }
                    #endregion

                    #region 复位阀门信息
                    else if (step.FlowStepStart.ToUpper() == "RESETVALVE")
                    {
                        ResetAllEletrics();
                        // Succeeds even if every reset attempt failed.
                        isOk = true;
                    }
                    #endregion

                    #region 组合指令调度（5参数检查）
                    else if (step.FlowStepStart.ToUpper() == "CALL5PARAMSSAMPLE")
                    {
                        try
                        {
                            if (GlobalDevToDo!=null)
                            {
                                // Raised for the FiveDev type with the flags false and true.
                                // Having no subscribers still counts as success.
                                GlobalDevToDo(Common.En_DeviceType.FiveDev, false, true);
                            }

                            isOk = true;
                        }
                        catch
                        {
                            isOk = false;
                        }
                    }
                    #endregion

                    #region 独立指令调度
                    else if (step.FlowStepStart.ToUpper() == "CALLDEVSSAMPLE")
                    {
                        try
                        {
                            if (GlobalDevToDo != null)
                            {
                                // Same as above, but for CodDev with the flags reversed (true,
                                // false).
                                GlobalDevToDo(Common.En_DeviceType.CodDev, true,false);
                            }
                            isOk = true;
                        }
                        catch
                        {
                            isOk = false;
                        }
                    }
                    #endregion
                    #region 下一步骤错误
                    else if (step.FlowStepStart.ToUpper().StartsWith("NEXTSTEPERROR"))
                    {
                        ErrorMsg = step.FlowStepEnd.ToString();
                        // Arms the countdown for the following steps. The NEXTSTEPERROR step
                        // itself always succeeds.
                        ErrorCnt = step.FlowStepLasted;
                        isOk = true;
                    }
                    #endregion
                }
                #endregion
                
                // Both outcomes raise a message through FlowMessage, which also carries the
                // forwarded workflow messages.
                if (isOk)
                {
                    OnFlowMessage(this, new MsgEventArgs("执行步骤" + step.FlowStepName + "成功"));
                }
                else
                {
                    OnFlowMessage(this, new MsgEventArgs("执行步骤" + step.FlowStepName + "失败"));
                }
                return isOk;
            }
        }
        /// <summary>
        /// 当前步骤ID
        /// </summary>
        private int CurStepId = 0;
        /// <summary>
        /// 错误次数记数
        /// </summary>
        private int ErrorCnt = 0;
        /// <summary>
        /// Runs the reset flow with up to three attempts. Its result is ignored and exceptions are
        /// swallowed, so callers cannot tell whether the valves were reset.
        /// </summary>
        private void ResetAllEletrics()
        {
            try
            {

                // FlowRetry takes LockObj again, which is fine because the thread already holds it
                // when called from ExcuteFlowStep.
                FlowRetry(this.resetValveFlow);
               
                //等待数据恢复的时间，预处理数值异常时所涉及的设计
                Thread.Sleep(20);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 检查数据是否在合理范围内
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private bool CheckDataRange(FlowSteps step)
        {
            try
            {
                //检查数据范围
                string[] range = step.FlowStepEnd.Split(new string[] { ":", "~" }, StringSplitOptions.RemoveEmptyEntries);

                //数据编号
                int dataid = step.FlowStepLasted;

                //上下限
                float min=0;
                float max=0;

                // FlowStepEnd is split on ':' and '~', with empty parts dropped, and must give
                // exactly two numbers. For example, "6~9" or "6:9" give min 6 and max 9, and
                // "-1~5" also works because '-' is not a separator.
                if (range.Length==2)
                {
                    min = float.Parse(range[0]);
                    max = float.Parse(range[1]);
                }
                else
                {
                    return false;
                }
                //数据
               DisplayDataResult ret= WaterStationSystem.GetInstance().PullData(dataid);

               // No data available for the item ID counts as out of range.
               if (ret == null)
                   return false;

               // Both bounds are inclusive: with "6~9", a value of 9 passes and 9.01 fails.
               if (ret.Data >= min && ret.Data <= max)
               {
                   return true;
               }
               else
               {
                   return false;
               }
               

            }
            catch
            {
                // Any exception, such as an unparseable bound or a failure inside PullData, is
                // reported as out of range.
                return false;
            }
         
        }



        #region 单步信号操作
        /// <summary>
        /// 执行单指针操作指令
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isSignalToDo"></param>
        /// <returns></returns>
        private bool DoSingleOperate(FlowSteps step,bool isSignalToDo)
        {
            // Handles both signal keywords. The SIGNAL_TODO path blocks without limit; the
            // WAITSIGNAL path has a timeout and a configurable result when the timeout expires.
            bool isOk = true;
            //信号置为真阻塞
            if (isSignalToDo)
            {
                // FlowStepLasted is cast to short, so it must fit in the short range to keep its
                // meaning.
                signalReader.SetParam((short)step.FlowStepLasted);

                //信号反馈为真才算成功
                bool isOpen=false;
                // No timeout: if the signal never opens, this loop polls every 3 s forever while
                // ExcuteFlowStep holds LockObj, so every other step and FlowRetry caller waits as
                // well.
                while (!isOpen)
                {
                    //启动
                    signalReader.SetRun();
                    //检查
                    isOpen= signalReader.SignalIsOpen;

                    //循环等待信号时间
                    Thread.Sleep(1* 3000);
                }

                //执行成功，关闭
                isOk = this.DoStepOperate(step.FlowStepEnd,  FlowBoardType.CommonBord, false);

                // The result is only that of closing the FlowStepEnd valves, because reaching this
                // point means the signal opened.
                return isOk;
            }
            else
            {
                signalReader.SetParam((short)step.FlowStepLasted);

                //信号反馈默认为真才算成功
                bool isresult = false;

                // Defaults used when FlowStepEnd is empty or is not of the form "flag:seconds":
                // wait 600 s and report failure on timeout.
                int timeout= 600;

                //确定信号状态和超时时间
                string[] finishSettting;
                if (!string.IsNullOrEmpty( step.FlowStepEnd ))
                {
                    // For example, "1:120" means wait up to 120 s and report success if the signal
                    // never opens; "0:30" means wait 30 s and report failure.
                    finishSettting = step.FlowStepEnd.Split(new char[] { ':' });
                    if (finishSettting.Length==2)
                    {
                        isresult = finishSettting[0]=="1";
                        // If the seconds part does not parse, TryParse sets timeout to 0, so the
                        // loop polls only once.
                        int.TryParse(finishSettting[1], out timeout);
                    }

                   
                }
                
                 DateTime startTime = DateTime.Now;
                 bool isOpen = true;
                 // The loop always polls at least once, and the elapsed time is checked after each
                 // 3 s sleep. With timeout 10, polls happen at about 0, 3, 6 and 9 s, and the
                 // check at about 12 s ends the loop.
                 do
                 {
                     //启动
                     signalReader.SetRun();
                     //检查
                     isOpen = signalReader.SignalIsOpen;

                     //直到检查到打开状态下可以执行下一步
                     if (isOpen)
                     {
                         break;
                     }
                     //循环等待信号时间
                     Thread.Sleep(1 * 3000);

                 } while ((DateTime.Now - startTime).TotalSeconds <= timeout);

                 if (!isOpen)
                 {
                     // The signal never opened, so the result is the configured flag rather than a
                     // fixed failure.
                     return isresult;
                 }

                 return isOk;
                
            }
        }
        #endregion
        /// <summary>
        /// Splits args on '+' and moves each valve named "F&lt;number&gt;". For example, "F3+F7"
        /// opens or closes valves 3 and 7 in order. Parts without a leading 'F' are ignored, and an
        /// empty string returns true.
        /// </summary>
        private bool DoStepOperate(string args, FlowBoardType type, bool isOpen)
        {
            string[] arguments = args.Split(new char[] { '+' });
            bool isOk = true;
            byte addr = 0;
            foreach (string item in arguments)
            {
                // StartsWith is tested on the untrimmed part, so a part with a space before the
                // 'F' is ignored.
                if (!string.IsNullOrEmpty(item.Trim()) && item.StartsWith("F"))
                {
                    // byte.Parse throws for a non-number or a value above 255. The exception
                    // leaves this method and ExcuteFlowStep without a failure message.
                    addr = byte.Parse(item.Substring(1));

                    // The first failure stops the loop; valves already moved stay in their new
                    // state.
                    isOk = this.DoValveOperate(addr,  isOpen, type);

                    //每个修改操作失败，必须全部重新操作，已保证下次执行不发生错误
                    if (isOk == false)
                        break;
                }
            }
            return isOk;
        }

        /// <summary>
        /// The type argument is not used here; valveFlow.SetParam receives only the address and the
        /// state.
        /// </summary>
        private bool DoValveOperate(byte address, bool isOpen, FlowBoardType type)
        {
            
                
            this.valveFlow.SetParam(address,  isOpen);
            // Each move takes between 100 ms (first attempt succeeds) and 250 ms (all attempts
            // fail), counting the 50 ms pause below.
            bool isresult = FlowRetry(this.valveFlow);

            //给阀门留出开关时间
            Thread.Sleep(50);
            
            return isresult;
        }

        /// <summary>
        /// 解析出所有叶子步骤
        /// </summary>
        /// <param name="leaves"></param>
        /// <returns></returns>
        public int[] GetLeavesID(string leaves)
        {
            // Splits on FlowSteps.FlowStepLeafSperator and drops blank entries, so separators at
            // either end or doubled separators are tolerated.
            string[] ids = leaves.Split(new char[] { FlowSteps.FlowStepLeafSperator });
            List<int> idValues = new List<int>();
            foreach (string id in ids)
            {
                if (!string.IsNullOrEmpty(id.Trim()))
                {
                    // int.Parse throws on any non-numeric entry, which aborts the whole parent
                    // step.
                    idValues.Add(int.Parse(id.Trim()));
                }
            }
            return idValues.ToArray();

        }

        /// <summary>
        /// 尝试3次内执行是否可以成功
        /// </summary>
        /// <param name="flow"></param>
        private bool FlowRetry(WorkFlowBase flow)
        {
            try
            {
                lock (LockObj)
                {
                    // Up to three SetRun attempts, 50 ms apart. Success returns after a further 50
                    // ms; three failures return false after about 200 ms in total.
                    for  (int i = 0; i < 3; i++)
                    {
                        if (flow.SetRun())
                        {
                            //给系统留操作时间
                            Thread.Sleep(50);
                            return true;
                        }
                        Thread.Sleep(50);
                    }
                    //给系统留操作时间
                    Thread.Sleep(50);
                    return false;

                }
            }
            catch
            {
                // Any exception from SetRun counts as failure, with no further attempts.
                Thread.Sleep(50);
                return false;
            }
        }

    }
}
