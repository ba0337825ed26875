/*
 * Console entry point. It gets the single WaterStationSystem and routes its run, data and upload
 * events to console lines. It records the start time in config, starts the system and, when a
 * reading flow exists, the environment thread. It then blocks on input before stopping. Handlers
 * are attached before StartSystem so messages raised during startup are printed.
 */
using System;
using Business.DeviceInfors;

namespace Business
{
    /// <summary>
    /// 程序入口：启动总体调度系统，标准输入结束（或读到一行）时停止
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            WaterStationSystem system = WaterStationSystem.GetInstance();
            system.SystemRunMessages += (sender, e) => Console.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] {1}", e.MsgTime, e.MsgContent);
            system.DataSampled += (sender, e) => Console.WriteLine("[数据] 项目{0} {1} {2} {3:yyyy-MM-dd HH:mm:ss}", e.ItemID, e.Data, e.DataFlag, e.DataTime);
            system.SocketThreadMessage += message => Console.WriteLine("[上传] {0}", message);
            system.RemoteServerError += (remote, local, action, message) => Console.WriteLine("[上传错误] {0} {1} {2}", remote, action, message);
            //开机时间，上传平台2081使用
            Common.SqliteConfig.SetConfig("SystemLastStartTime", "RestartTime=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            system.StartSystem();
            //环境数据采集使用PLC配置中的数据读取流程
            if (GloabArgs.DataReaderFlow != null)
                EnvirInforThread.GetInstance().Start();
            // Blocks until a line is entered or input ends.
            Console.ReadLine();
            system.StopSystem();
            // Ends the process even if threads started by the system are still running.
            Environment.Exit(0);
        }
    }
}
