using DBUtility;
using Common.Commands;
using Business.PortFactory;
using Common;

namespace Business.DeviceInfors
{
    /// <summary>
    /// 设备状态
    /// </summary>
    public enum DeviceStateFrom
    {
        /// <summary>
        /// 来自服务端的命令
        /// </summary>
        FromServer = 1,
        /// <summary>
        /// 设备状态来自设备本身
        /// </summary>
        FromDevice = 2,
        /// <summary>
        /// 设备来自于当前控制命令
        /// </summary>
        FromCtrl = 3,
        /// <summary>
        /// 设备状态来源不明
        /// </summary>
        UnKnow = 0
    }
    /// <summary>
    /// 环境仪器数据获取方法
    /// </summary>
    public delegate void EnviroInforHandler(EnviroInfor infor);
    /// <summary>
    /// 待同步状态
    /// </summary>
    public enum SyncState
    {
        /// <summary>
        /// 不需要同步
        /// </summary>
        DontSync = 0,
        /// <summary>
        /// 同步到服务器
        /// </summary>
        SyncToServer = 1,
        /// <summary>
        /// 同步到本地
        /// </summary>
        SyncToDevice = 2,
        /// <summary>
        /// 都需要同步
        /// </summary>
        SyncToAll = 3
    }
}
