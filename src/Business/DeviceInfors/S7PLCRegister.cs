using Common;

namespace Business.DeviceInfors
{
    /// <summary>
    /// This is a data holder for one PLC register row, and no property validates its value.
    /// </summary>
    public class S7PLCRegister
    {
        /// <summary>
        /// 序号
        /// </summary>
        public int AutoID { set; get; }

        /// <summary>
        /// 寄存器地址高位
        /// </summary>
        public int AddressHigh { set; get; }

        /// <summary>
        /// 寄存器地址低位
        /// </summary>
        public int AddressLow { set; get; }

        /// <summary>
        /// 寄存器显示名称
        /// </summary>
        public string RegisterName { set; get; }

        /// <summary>
        /// 寄存器类型
        /// </summary>
        public En_RegisterType RegisterType { set; get; }

        /// <summary>
        /// PLC标识寄存器是否可写或者远程指令
        /// </summary>
        public En_RegisterWriteAble RegisterMark { set; get; }

        /// <summary>
        /// 寄存器状态
        /// </summary>
        public int CurState
        {
            get;
            set;
        }

        private int _curValue = 0;
        /// <summary>
        /// 寄存器值
        /// </summary>
        public int CurValue
        {
            get { return _curValue; }
            set
            {
                // The change check has no side effect, so assigning a value is the same as storing
                // it directly.
                if (_curValue != value)
                {
                    this._curValue = value;
                }
            }
        }

        /// <summary>
        /// 寄存器的依附类型
        /// </summary>
        public En_RegisterRelationType RelationType { set; get; }

        /// <summary>
        /// 寄存器的依附扩展信息
        /// 例如报警是依附报警分类模块下
        /// 监测和回收，校准数据是依附质控质检数据下
        /// 
        /// </summary>
        public string RelationExtend { set; get; }

        /// <summary>
        /// 远程指令
        /// </summary>
        public string RemoteCommand { get; set; }
    }
}
