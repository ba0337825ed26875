/*
 * Wraps one FlowSteps item as a WorkFlowBase so that it can be retried through FlowRetry. RunStep
 * holds the step and names the flow after it, and SetRun hands the step to the shared
 * FlowStepControl singleton. Each constructor call subscribes this runner's OnFlowMessage to the
 * singleton's FlowMessage, so step messages come out through this runner's FlowMessage.
 */
using Common;
using Business;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 步骤级测量流程
    /// </summary>
    public class WorkFlowStepRunner:WorkFlowBase
    {
        #region 字段
        /// <summary>
        /// 操作步骤控制器
        /// </summary>
        protected FlowStepControl stepFlow =  FlowStepControl.GetInstance();
        #endregion
        private FlowSteps _RunStep;
        public FlowSteps RunStep
        {
            get { return _RunStep; }
            set {
                // A null step or one without a name clears the step and sets the name to "空白流程".
                if (value != null && !string.IsNullOrEmpty(value.FlowStepName))
                {
                    this._RunStep = value;
                    this.flowName = _RunStep.FlowStepName;
                
                }
                else
                {
                    this._RunStep = null;
                    this.flowName = "空白流程";
                }
            }
        }

        #region 构造
        public WorkFlowStepRunner()
        {
            this.flowName = "步骤执行流程";
            // Each new runner adds one more handler to the singleton's event.
            stepFlow.FlowMessage += OnFlowMessage;
        }
        #endregion
        #region Override
        public override WorkFlowBase Copy()
        {
            // The copy refers to the same FlowSteps object.
            return new WorkFlowStepRunner() { RunStep = this._RunStep };
        }
        public override bool SetRun()
        {
            try
            {
                // Only a step with a positive AutoID is executed.
                if (_RunStep != null && _RunStep.AutoID > 0)
                {
                    OnFlowMessage(this, new MsgEventArgs("开始" + flowName));
                    return stepFlow.ExcuteFlowStep(_RunStep);
                }
                else
                {
                    OnFlowMessage(this,new MsgEventArgs("当前没有需要执行的步骤"));
                }
                return false;
            }
            catch
            {
                // An exception is reported with the same message as when there is no step.
                OnFlowMessage(this, new MsgEventArgs("当前没有需要执行的步骤"));
                return false;
            }
        }
        #endregion
    }
}
