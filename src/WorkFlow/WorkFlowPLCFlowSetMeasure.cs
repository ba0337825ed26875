/*
 * Runs a whole configured measurement sequence. SetRun reads the id of the linked flow set from
 * SqliteConfig under ToTargetAttribute and initialises MeasureFlowSet with it. It then reads the
 * pump mode and hands it to RunMeasureFlow, which walks the steps in order and runs each one
 * through FlowStepControl. Progress goes out through the static FlowStateChange event: index 0 for
 * the begin notice, 1 upward for the steps, and -1 for other notices and extra flows. If the walk
 * fails, the CleanBothFlow extra flow is run with retries before the end notice.
 */
using System;
using System.Linq;
using Common;
using Business;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 步骤级测量流程
    /// </summary>
    public class WorkFlowPLCFlowSetMeasure : WorkFlowBase
    {
        #region 静态事件
        /// <summary>
        /// Static, so it is shared by every instance. Handlers get the step name or notice text,
        /// the index, the extra-flow kind and the state.
        /// </summary>
        public static event MeasureFlowStepHandler FlowStateChange;
        #endregion
        #region 静态方法

        #endregion
        #region 字段
        /// <summary>
        /// 目标属性
        /// </summary>
        public string ToTargetAttribute { get; private set; }
        #endregion
        #region 构造
        /// <summary>
        /// targetAttr is the config key whose stored value must be a positive integer flow-set id.
        /// </summary>
        public WorkFlowPLCFlowSetMeasure(string flowName, string targetAttr)
        {
            this.flowName = flowName;
            this.ToTargetAttribute = targetAttr;
        }
        #endregion
        #region Override
        public override WorkFlowBase Copy()
        {
            // The copy gets the same name and key; no run state is carried over.
            return new WorkFlowPLCFlowSetMeasure(this.flowName, this.ToTargetAttribute);
        }


        /// <summary>
        /// 开始流程状态
        /// </summary>
        /// <param name="flowName"></param>
        /// <param name="flowIndex"></param>

        private void OnFlowState(string flowName, int flowIndex,MeasureFlowExtral flowExtral,FlowState state)
        {
            if (FlowStateChange != null)
            {
                FlowStateChange(flowName, flowIndex,flowExtral,state);
            }
        }
        public override bool SetRun()
        {
            string idstr = Common.SqliteConfig.GetConfig(this.ToTargetAttribute);
            int id = -1;
            // A missing, non-numeric, zero or negative id stops the run before anything executes
            // and sends an End notice with index -1.
            if (!int.TryParse(idstr, out id) || id <= 0)
            {
                OnFlowState("当前流程集未能关联，请再【PLC配置】中进行关联后重试",-1,MeasureFlowExtral.End,FlowState.Notice);
                return false;
            }
            //添加会话时钟
            this.FlowGuid = System.Guid.NewGuid().ToString("N");
            WorkFlowStepRunner stepFlow = new WorkFlowStepRunner();
            //初始化流程
            MeasureFlowSet.GetInstance().Init(id);
            //等待数据库备份完成
            System.Threading.Thread.Sleep(100);
            OnFlowState("PLC流程准备开始执行",0,MeasureFlowExtral.Begin,FlowState.Notice);
            // This default stays when the PumpState key is empty or int.Parse throws, since the
            // exception is swallowed.
            En_PumpState eState = En_PumpState.A_B_Pump ;
            try
            {
                string estr = SqliteConfig.GetConfig("PumpState");
                if (!string.IsNullOrEmpty(estr))
                {
                    // The config holds the enum's integer value.
                    eState = (En_PumpState)int.Parse(estr);
                }
            }
            catch { }
            if (RunMeasureFlow(eState))
            {
                OnFlowState("PLC流程执行正常结束", -1, MeasureFlowExtral.End, FlowState.Notice);
                return true;
            }
            else
            {
                OnFlowState("PLC流程执行中发生异常", -1, MeasureFlowExtral.Exception, FlowState.Notice);
                // The cleanup extra flow runs only on the failure path.
                RunDefinedExtralFlow(MeasureFlowExtral.CleanBothFlow);
                OnFlowState("PLC流程执行因异常结束", -1, MeasureFlowExtral.End, FlowState.Notice);
                return false;
            }
      
        }
        //执行测量流程
        private bool RunMeasureFlow(En_PumpState state)
        {
            // Any exception during the walk returns false, which SetRun handles like a failed
            // step.
            try
            {
                //初始化计数
                int nextIndex = 0;
                bool isOk = true;
                //开始执行测量流程，直到流程结束
                if (MeasureFlowSet.GetInstance().MeasureFlowCnt == 0)
                {
                    OnFlowMessage(this, new MsgEventArgs("当前测量流程未进行配置"));
                    isOk = false;
                }else
                {
                    // Starting from position 0, GetNextMeasureFlow returns the candidate items for
                    // the next position. The loop ends when it returns null or an empty array.
                    MeasureFlowItem[] lastMeasureArray = MeasureFlowSet.GetInstance().GetNextMeasureFlow(nextIndex);
                    MeasureFlowItem lastMeasureItem = null;
                    while (lastMeasureArray != null && lastMeasureArray.Length > 0)
                    {
                        // A single candidate is used whatever the pump mode. Several candidates
                        // are channel variants chosen by mode: A_Pump gives "A", B_Pump gives "K",
                        // A_B_Pump gives "All". If SingleOrDefault finds more than one match it
                        // throws, and the outer catch returns false.
                        if (lastMeasureArray.Length == 1)
                        {
                            lastMeasureItem = lastMeasureArray[0];
                        }
                        else 
                        {
                            if (state == En_PumpState.A_Pump)
                                lastMeasureItem = lastMeasureArray.SingleOrDefault(x => x.Channel == "A");
                            else if (state == En_PumpState.B_Pump)
                                lastMeasureItem = lastMeasureArray.SingleOrDefault(x => x.Channel == "K");
                            else if (state == En_PumpState.A_B_Pump)
                                lastMeasureItem = lastMeasureArray.SingleOrDefault(x => x.Channel == "All");
                        }

                        // When no variant matches, the step is skipped and the walk moves on by
                        // the first candidate's order index.
                        if (lastMeasureItem != null)
                        {
                            MeasureFlowExtral extral = MeasureFlowExtral.CustomFlow;
                            // RelyOnConfig names a MeasureFlowExtral member. Enum.Parse is
                            // case-sensitive and also accepts numeric strings; an empty or
                            // unparseable value gives CustomFlow.
                            if (!string.IsNullOrEmpty(lastMeasureItem.RelyOnConfig))
                            {
                                try
                                {
                                    extral = (MeasureFlowExtral)Enum.Parse(typeof(MeasureFlowExtral), lastMeasureItem.RelyOnConfig);
                                }
                                catch
                                {
                                    extral = MeasureFlowExtral.CustomFlow;
                                }
                            }
                            // The pre-increment numbers the first executed step 1. Skipped
                            // positions do not advance the count, and Over reuses the same number.
                            OnFlowState(lastMeasureItem.FlowStep.FlowStepName, ++nextIndex, extral, FlowState.Start);
                            // The first failing step ends the walk; no Over is raised for it.
                            if (!FlowStepControl.GetInstance().ExcuteFlowStep(lastMeasureItem.FlowStep))
                            {
                                isOk = false;
                                OnFlowMessage(this, new MsgEventArgs("【" + lastMeasureItem.FlowStep.FlowStepName + "】执行失败"));
                                break;
                            }
                            OnFlowState(lastMeasureItem.FlowStep.FlowStepName, nextIndex, extral, FlowState.Over);
                            // The next lookup is keyed by the executed item's MeasureOrderIndex.
                            lastMeasureArray = MeasureFlowSet.GetInstance().GetNextMeasureFlow(lastMeasureItem.MeasureOrderIndex);
                        }
                        else
                        {
                            lastMeasureArray = MeasureFlowSet.GetInstance().GetNextMeasureFlow(lastMeasureArray[0].MeasureOrderIndex);
                        }
                        // A 2 s pause after every position, skipped ones included, before the next
                        // lookup.
                        System.Threading.Thread.Sleep(2000);
                    }
                }
              
                return isOk;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 执行自定义的额外流程
        /// </summary>
        /// <param name="flowExtral"></param>
        public void RunDefinedExtralFlow(MeasureFlowExtral flowExtral)
        {
            // Constructing a runner subscribes it to the FlowStepControl singleton's FlowMessage.
            WorkFlowStepRunner stepFlow = new WorkFlowStepRunner();
            // Null when no step is configured for this kind; then nothing runs and no events are
            // raised.
            stepFlow.RunStep = FlowConfigs.GetDefinedExtralStep(flowExtral);
            if (stepFlow.RunStep != null)
            {
                OnFlowState(stepFlow.RunStep.FlowStepName,-1, flowExtral, FlowState.Start);
                // The outcome of the three retries is ignored; Over is raised either way.
                FlowRetry(stepFlow, 3);
                OnFlowState(stepFlow.RunStep.FlowStepName, -1, flowExtral, FlowState.Over);
            }
        }
        #endregion
    }
}
