namespace Business.DeviceInfors
{
    /// <summary>
    /// Plain holder for one environment reading; nothing is validated, and an unset EnviroValue
    /// reads 0.
    /// </summary>
    public class EnviroInfor
    {

        /// <summary>
        /// 获得的环境信息
        /// </summary>
        public DBUtility.MonitorItem Item { get; set; }

        /// <summary>
        /// 环境 Item名称
        /// </summary>
        public string Item_Name{ get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 获得的环境值
        /// </summary>
        public float EnviroValue { get; set; }


    }
}
