/*
 * Turns one parsed command into local actions and, for some codes, a reply command, choosing by
 * the command's CN code. ExcuteCommand is the entry point. It switches on CN and either changes
 * station state (through the WaterStationSystem singleton, PLC calls, configuration stores or the
 * system clock) or builds a reply. A reply is a copy of the command made with GetCopyReturn, whose
 * CP is filled by one of the GetCP_ builders. The builders read rows through DBUtility.DbHelperSQL
 * and format them as semicolon- and comma-separated key=value pairs; many then set UploadFlag=1 on
 * the rows they reported, which changes what later "newest un-uploaded" lookups return. The only
 * state kept between calls is the current command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data.SQLite;

namespace Business.NetProtocol
{
    /// <summary>
    /// 指令执行器
    /// </summary>
    class GB212CommandExcuter
    {
        /// <summary>
        /// The command that every ExcuteCommand call works on. It is set by the constructor or by
        /// CurCommand and is never checked for null, so a null command makes ExcuteCommand throw as
        /// soon as it reads CN.
        /// </summary>
        private GB212Command curCommand; //需要处理的指令对象

        /// <summary>
        /// Finds the newest Rd_DateTime in RealTimeData that is earlier than the database's
        /// getdate(). GetLastDataHour uses the scalar as the fallback hour when a request names no
        /// usable time range. It has no UploadFlag condition, so it keeps returning the same time
        /// until a newer row is stored.
        /// </summary>
        private string sql_Lasthour = @"Select max(Rd_DateTime)  From [RealTimeData] 
                                            Where 
                                            Rd_DateTime< getdate()";

        /// <summary>
        /// Format template with three slots: {0} and {1} take a table name (GetUploadData passes
        /// the same name twice) and {2} takes the timestamp text. For each Rd_ItemID the inner
        /// query keeps only the highest RD_ID stored at exactly that time, so several rows for one
        /// item and time collapse to the newest one. The join to item then keeps only items whose
        /// Item_GCode starts with w. The time test is an equality, so rows stored at any other
        /// second are not returned.
        /// </summary>
        private string sql_Select = @"Select Item_ID,Rd_Data,Rd_Flag,Item_GCode from {0},item Where rd_id in 
                                            (
                                            Select RD_ID FROM (Select MAX(RD_ID) RD_ID,[Rd_ItemID] FROM {1} WHERE [Rd_DateTime]='{2}' GROUP BY [Rd_ItemID]) T
                                            )
                                            and  Rd_ItemID=Item_ID and item_GCode like 'w%'";


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="command"></param>
        public GB212CommandExcuter(GB212Command command)
        {
            // Only stores the command; nothing is parsed or validated until ExcuteCommand runs.
            this.curCommand = command;
        }

        /// <summary>
        /// 当前处理的指令
        /// </summary>
        public GB212Command CurCommand
        {
            // Lets one executor be reused for successive commands by replacing the command before
            // each ExcuteCommand call.
            get { return this.curCommand; }
            set { this.curCommand = value; }
        }

        /// <summary>
        /// 执行当前指令
        /// </summary>
        /// <param name="needResponse"></param>
        /// <param name="responseCommand"></param>
        /// <returns></returns>
        public DBUtility.En_ActionResult ExcuteCommand(out bool needResponse, out GB212Command responseCommand)
        {
            // Defaults are Success and no reply. Each case overwrites only what it changes, so a
            // case that breaks out early keeps Success unless it has already set another result.
            DBUtility.En_ActionResult result = DBUtility.En_ActionResult.Success;
            responseCommand = null;
            needResponse = false;
            // CN is compared as an exact string, and unknown codes fall to default, which reports
            // Success and does nothing. No case catches exceptions, so a throwing Substring,
            // int.Parse or SingleOrDefault in any branch leaves ExcuteCommand without a result and
            // without setting the out values beyond their defaults.
            switch (curCommand.CN)
            {
                case "1000": //请求命令
                    {
                        // A plain request needs no local action; it is acknowledged as Success
                        // with no reply.
                        needResponse = false;
                        result = DBUtility.En_ActionResult.Success;
                        break;
                    }
                case "1011": //对时请求
                    {
                        // Takes everything after the first six characters of CP, which for a CP of
                        // the form PolId=code gives code. A CP shorter than six characters makes
                        // Substring throw, and a null CP throws before that.
                        string device = this.curCommand.CP.Substring(6);
                        string devTime = WaterStationSystem.GetInstance().GetDeviceTime(device);
                        // The device time has already been looked up with the possibly empty code.
                        // Only when CP is exactly six characters long is the device empty, and
                        // then that time is replaced by the local clock formatted as
                        // yyyyMMddHHmmss.
                        if (string.IsNullOrEmpty(device))
                        {
                            devTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        }
                        // The reply echoes the incoming CP and appends ;SystemTime=value, so the
                        // PolId sent in stays in the answer. Flag 8 is set on the copy, not on the
                        // request.
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = this.curCommand.CP + ";SystemTime=" + devTime;
                        needResponse = true;
                        break;
                    }
                case "1012"://对时命令
                    {
                        needResponse = false;
                        // CP must split on ';' into exactly two parts; PolId= and SystemTime= are
                        // recognised in either order. Any other part count returns InvalidValue
                        // before any device call.
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string device = string.Empty;
                        string time = string.Empty;
                        if (ALLParams.Length == 2)
                        {
                            for (int i = 0; i < ALLParams.Length; i++)
                            {
                                if (ALLParams[i].StartsWith("PolId="))
                                {
                                    device = ALLParams[i].Substring(6);
                                }
                                else if (ALLParams[i].StartsWith("SystemTime="))
                                {
                                    time = ALLParams[i].Substring(11);
                                }
                            }
                        }
                        else
                        {
                            result = DBUtility.En_ActionResult.InvalidValue; //参数的解析问题
                            break;
                        }
                        // Also rejects two well-formed parts that are both PolId or both
                        // SystemTime, or that carry empty values, since one of the two strings
                        // then stays empty.
                        if (string.IsNullOrEmpty(device) || string.IsNullOrEmpty(time))
                        {
                            result = DBUtility.En_ActionResult.InvalidValue; //参数的解析问题
                            break;
                        }

                        // The time text is passed on as a string and is not parsed here. A false
                        // return from SyncDeviceTime is reported as InvalidValue rather than
                        // Fault, and no reply is built in either case.
                        bool okValue = WaterStationSystem.GetInstance().SyncDeviceTime(device, time);
                        if (okValue)
                        {
                            result = DBUtility.En_ActionResult.Success;
                        }
                        else
                        {
                            result = DBUtility.En_ActionResult.InvalidValue;
                        }

                        break;
                    }
                case "1014": //检查设备状态请求
                    {

                        // Answers with the local clock of this machine, not a device clock,
                        // whatever the request CP contains.
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = "SystemTime=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        break;
                    }

                case "1015": //系统时间设置 系统时间
                    {
                        needResponse = false;
                        // Substring(11) skips an eleven-character prefix, the length of
                        // SystemTime=. ParseDatetime then reads the next fourteen characters as
                        // yyyyMMddHHmmss. Too few characters throws. Impossible field values give
                        // DateTime.MinValue, which is still converted and handed to SetLocalTime.
                        DateTime dt = this.ParseDatetime(this.curCommand.CP.Substring(11));
                        // SYSTEMTIME is filled from the parsed local DateTime and passed by
                        // reference to the Win32 SetLocalTime call, so this computer's clock is
                        // changed. A false return maps to Fault; no reply is sent either way.
                        SYSTEMTIME sysTime = new SYSTEMTIME();
                        sysTime.FromDateTime(dt);
                        bool returnValue = Win32API.SetLocalTime(ref sysTime);
                        if (returnValue)
                        {
                            result = DBUtility.En_ActionResult.Success;
                        }
                        else
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        break;
                    }
                case "1061": //RTD间隔查询
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // The reply CP is only RtdInterval=value taken from the WaterStationSystem
                        // singleton; the request CP is not echoed.
                        responseCommand.CP = "RtdInterval=" + WaterStationSystem.GetInstance().RtdInterval;
                        break ;
                    }
                case "1062": //RTD间隔设置
                    {
                        needResponse = false;
                        // An empty or null CP is accepted as Success with no change, here and in
                        // the 1072 and 3042 cases.
                        if (string.IsNullOrEmpty(this.curCommand.CP))
                        {
                            break;
                        }
                        // Uses the text after the first '='. With no '=', IndexOf gives -1 and the
                        // +1 makes the start 0, so the whole CP is used. int.Parse throws on
                        // non-numeric text, and that exception leaves ExcuteCommand.
                        string rtd = this.curCommand.CP.Substring(this.curCommand.CP.IndexOf("=") + 1);
                        WaterStationSystem.GetInstance().RtdInterval = int.Parse(rtd);
                        break;
                    }
                case "1072": //设置手持机连接工控机的密码
                    {
                        needResponse = false;
                        if (string.IsNullOrEmpty(this.curCommand.CP))
                        {
                            break;
                        }
                        // Stores the raw text after the first '=' under SitePassword in the SQLite
                        // configuration. Nothing checks its length or characters, and an empty
                        // value after '=' is stored as it is.
                        string pwd = this.curCommand.CP.Substring(this.curCommand.CP.IndexOf("=") + 1);
                        Common.SqliteConfig.SetConfig("SitePassword", pwd);
                        break;
                    }
                case "2011": //分钟数据请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        // Minute-data replies carry Flag 9; every other reply built in this switch
                        // uses 8.
                        responseCommand.Flag = "9";
                        // GetCP_2011 calls GetUploadData with isMinute false, so the values come
                        // from the hourly RealTimeData table, not from RealTimeData_Min.
                        responseCommand.CP = this.GetCP_2011(this.curCommand.CP);
                        break;
                    }
                case "2061": //小时数据认证请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // The hourly reply reads the same rows as 2011 but labels each value -Avg
                        // instead of -Rtd.
                        responseCommand.CP = this.GetCP_2061(this.curCommand.CP);
                        break;
                    }
                case "2062": //水质数据请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // This builder and the 2063 to 2066 builders flag each reported row as
                        // uploaded. When no time range is given, a repeated request can therefore
                        // fall back to an older un-uploaded time, or to an empty CP.
                        responseCommand.CP = this.GetCP_2062(this.curCommand.CP);
                        break;
                    }
                case "2063": //比对监测结果请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = this.GetCP_2063(this.curCommand.CP);
                        break;
                    }
                case "2064": //留样水质数据
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = this.GetCP_2064(this.curCommand.CP);
                        break;
                    }
                case "2065": //零点、量程核查结果
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = this.GetCP_2065(this.curCommand.CP);
                        break;
                    }
                case "2066": //质控样水质数据
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        responseCommand.CP = this.GetCP_2066(this.curCommand.CP);
                        break;
                    }
                #region 系统运行控制指令3000-3080
                case "3015": //通知采样器布控
                    {
                        needResponse = false;
                        // Triggers the sampler singleton with true and sends no reply. The
                        // sampler's own outcome is not reflected in the result.
                        Business.DeviceInfors.WaterSamplerDevice.GetInstance().TaskToSampleOrOut(true);
                        break;
                    }
                case "3020": //设备及系统信息请求 （运行状态、报警信息等）
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // The reply carries either one state value or run-log entries, chosen by
                        // the PolId and InfoId in CP. If GetCP_3020 hits an exception it yields an
                        // empty CP, and the reply is still sent with needResponse true.
                        responseCommand.CP = this.GetCP_3020(this.curCommand.CP);
                        break;
                    }
                case "3021": //设备及系统信息请求 设置信息
                    {
                        needResponse = false;
                        // Splitting on both ',' and ';' lets PolId, InfoId and the setting appear
                        // in any order with either separator. A key that occurs twice makes
                        // SingleOrDefault throw out of ExcuteCommand, while a missing key returns
                        // InvalidValue.
                        string[] ALLParams = curCommand.CP.Split(new char[] { ',', ';' });
                        string strPolId = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        string strInfoId = ALLParams.SingleOrDefault(x => x.StartsWith("InfoId="));
                        // The setting entry is the one that contains -Info= after at least one
                        // character. An entry that starts with -Info= has index 0 and is not
                        // matched.
                        string strSettingInfo = ALLParams.SingleOrDefault(x => x.IndexOf("-Info=") > 0);
                        if (string.IsNullOrEmpty(strPolId) || string.IsNullOrEmpty(strInfoId) ||
                            string.IsNullOrEmpty(strSettingInfo))
                        {
                            result = DBUtility.En_ActionResult.InvalidValue; //需要回复 错误
                            break;
                        }
                        // Fixed offsets strip the prefixes: 6 characters for PolId=, 7 for
                        // InfoId=, and 12 for a six-character info code plus -Info=. For example,
                        // i21001-Info=5 becomes 5. A code of another length shifts the cut by the
                        // difference.
                        strPolId = strPolId.Substring(6);
                        strInfoId = strInfoId.Substring(7);
                        strSettingInfo = strSettingInfo.Substring(12);
                        // Success or Fault depends only on the boolean from
                        // UpdateSettingsToDevice; no reply is built, even on failure.
                        bool okValue = WaterStationSystem.GetInstance().UpdateSettingsToDevice(strPolId, strInfoId, strSettingInfo);
                        if (!okValue)
                        {
                            result = DBUtility.En_ActionResult.Fault; //需要回复 错误
                        }
                        break;
                    }

                case "3040": //系统配置上传请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // The whole CP comes from GetSystemInfor; no DataTime prefix is added
                        // here.
                        responseCommand.CP = WaterStationSystem.GetInstance().GetSystemInfor();
                        break;
                    }
                case "3041": //系统配置上传请求
                    {
                        needResponse = true;
                        responseCommand = this.curCommand.GetCopyReturn();
                        responseCommand.Flag = "8";
                        // The reply is built from the current time, the stored coordinates and
                        // three live readings, and does not depend on the request CP.
                        responseCommand.CP = this.GetCP_3041(this.curCommand.CP);
                        break;
                    }
                case "3042": //系统运行模式设置 
                    {
                        needResponse = false;
                        if (string.IsNullOrEmpty(this.curCommand.CP))
                        {
                            break;
                        }
                        // CP must be exactly nine characters and start with RunMode=, which is
                        // eight characters long, so only a single character remains. That limits
                        // the mode to 0 through 9. The digit is cast to En_RunMode without
                        // checking that it is a defined member, and a non-digit makes int.Parse
                        // throw.
                        if (this.curCommand.CP.Length != 9 || !this.curCommand.CP.StartsWith("RunMode="))
                        {
                            result = DBUtility.En_ActionResult.InvalidValue;
                            break;
                        }
                        Common.En_RunMode runMode = (Common.En_RunMode)int.Parse(this.curCommand.CP.Substring(8));
                        WaterStationSystem.GetInstance().SystemRunMode = runMode;
                        break;
                    }
                case "3043": //系统重新启动请求 
                    {
                        needResponse = false;
                        // Starts a separate restart program and returns Success at once. Nothing
                        // here stops the current process.
                        this.ActionToReStart();
                        break;
                    }
                case "3044": //启动系统运行 
                    {
                        needResponse = false;
                        // A busy PLC gives TaskRuning before any start attempt is made.
                        if (WaterStationSystem.GetInstance().IsPLCBusy)//如果处于自动运行的过程中，不给予运行
                        {
                            result = DBUtility.En_ActionResult.TaskRuning;
                            break;
                        }
                        string msg = string.Empty;
                        // StartPLCToDo runs the cycled measuring flow. Its message text is
                        // discarded, and only its boolean decides between Fault and the default
                        // Success.
                        if (!WaterStationSystem.GetInstance().StartPLCToDo(GloabArgs.CycledMesureFlow, ref msg))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        break;
                    }
                case "3045": //接收命令，立刻停止当前工作状态
                    {
                        needResponse = false;
                        // Immediate stop. Its outcome is not checked, so the result is Success
                        // unless StopSystem throws.
                        WaterStationSystem.GetInstance().StopSystem();
                        break;
                    }
                case "3046": //接受命令，按照正常流程停止当前工作状态
                    {
                        needResponse = false;
                        string msg = string.Empty;
                        // Orderly stop through StopPLC. A false return maps to Fault, and the
                        // message it fills is discarded.
                        if (!WaterStationSystem.GetInstance().StopPLC(ref msg))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        break;
                    }
                case "3047":
                    {
                        // Accepted with Success, no action and no reply.
                        needResponse = false;
                        break;
                    }
                case "3048": //继续当前流程
                    {
                        // Each case from 3048 to 3054 passes its own CN text unchanged to
                        // ControlPLCToRunFlowItem together with true, so that code selects the PLC
                        // flow step. A false return becomes Fault, and none of these cases sends a
                        // reply.
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3048", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }
                case "3049": //运行返回清洗
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3049", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3050": //加药
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3050", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3051": //消解
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3051", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3052": //计量
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3052", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3053": //比色
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3053", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3054": //清洗
                    {
                        if (!WaterStationSystem.GetInstance().ControlPLCToRunFlowItem("3054", true))
                        {
                            result = DBUtility.En_ActionResult.Fault;
                        }
                        needResponse = false;
                        break;
                    }

                case "3055": //设置消解工作时长
                    {
                        // CP is split on '=' with empty parts removed, so key=value gives two
                        // parts. Anything else, such as key= or a=b=c, silently keeps Success and
                        // sets nothing. int.Parse on the value throws for non-digit text.
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            // The CN text tells SetPLCFlowItemRunTime which flow step's run time
                            // to set; the value is passed through unscaled.
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3055", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3056": //设置流程运行间隔时长
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            // Unlike the run-time cases, the interval goes straight to the
                            // RunInterval property and cannot report Fault.
                            WaterStationSystem.GetInstance().RunInterval = tmsValue;
                        }
                        needResponse = false;
                        break;
                    }

                case "3057": //进出泵状态控制
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int intValue = int.Parse(Param[1]);
                            // The parsed integer is cast to En_PumpState without a range check and
                            // handed to the PLC. There is no failure result, so the reply state is
                            // always Success.
                            Common.En_PumpState enStateValue = (Common.En_PumpState)intValue;
                            WaterStationSystem.GetInstance().SetPLCPumpStateMode(enStateValue);
                        }
                        needResponse = false;
                        break;
                    }
                case "3058":
                    {
                        // CP lists entries such as Pump3=1 separated by ';'. Removing every
                        // occurrence of Pump leaves 3=1, so device 3 is switched on, and any
                        // second number other than 1 means off. Entries without exactly one '='
                        // are skipped, but a non-numeric number throws.
                        string[] Params = curCommand.CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < Params.Length; i++)
                        {
                            string deviceValue = Params[i];
                            string[] values = deviceValue.Replace("Pump", string.Empty).Split(new char[] { '=' });
                            if (values.Length == 2)
                            {
                                // The final argument to ControlPLCDevice is false here and true in
                                // the valve case 3059; otherwise both cases parse the same way.
                                WaterStationSystem.GetInstance().ControlPLCDevice(int.Parse(values[0]), int.Parse(values[1]) == 1, false);
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3059":
                    {
                        string[] Params = curCommand.CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < Params.Length; i++)
                        {
                            string deviceValue = Params[i];
                            // Same parsing as 3058, with Valve removed instead. For example,
                            // Valve2=0 switches device 2 off with the third argument set to true.
                            string[] values = deviceValue.Replace("Valve", string.Empty).Split(new char[] { '=' });
                            if (values.Length == 2)
                            {

                                WaterStationSystem.GetInstance().ControlPLCDevice(int.Parse(values[0]), int.Parse(values[1]) == 1,true);
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3060": //排废液时间 
                    {
                        // The cases from 3060 to 3066 repeat the 3055 pattern: a two-part
                        // key=value CP sets the run time of the flow step named by the CN, a false
                        // return becomes Fault, and a malformed CP is ignored with Success.
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3060", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3061": //反冲洗时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3061", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3062": //减压吸入时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3062", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3063": //第二次吸入时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3063", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3064": //正冲洗时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3064", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3065": //放样时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3065", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }
                case "3066": //进样时间 
                    {
                        string[] Param = curCommand.CP.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (Param != null && Param.Length == 2)
                        {
                            int tmsValue = int.Parse(Param[1]);
                            if (!WaterStationSystem.GetInstance().SetPLCFlowItemRunTime("3066", tmsValue))
                            {
                                result = DBUtility.En_ActionResult.Fault;
                            }
                        }
                        needResponse = false;
                        break;
                    }

                case "3080":  //启动设备
                    {
                        needResponse = false;
                        // The cases from 3080 to 3086 differ only in the State_i12001 value, and
                        // for 3085 also in the ActionToDoEn value. A CP without PolId= ends with
                        // Success and no action, and a repeated PolId= makes SingleOrDefault
                        // throw.
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        // Drops the six characters of PolId= and keeps the device code that
                        // StartDevToDo expects.
                        deviceCode = deviceCode.Substring(6);
                        // retMsg starts as the platform label and is passed by reference. Whatever
                        // StartDevToDo writes back is never read, so these cases report Success
                        // however the start turns out.
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.启动, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3081":  //启动设备
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.设备就位, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3082":  //启动设备
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.清洗, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3083":  //启动设备
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.采样, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3084":  //启动设备
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.留样, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3085":  //启动设备
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        // 3085 is the only device start here that uses the 水质校验 action instead of
                        // 历史流程.
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.空白, DBUtility.ActionToDoEn.水质校验, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
                case "3086": //质控
                    {
                        needResponse = false;
                        string[] ALLParams = curCommand.CP.Split(new char[] { ';' });
                        string deviceCode = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                        if (string.IsNullOrEmpty(deviceCode))
                        {
                            break;
                        }
                        deviceCode = deviceCode.Substring(6);
                        string retMsg = "平台指令";
                        WaterStationSystem.GetInstance().StartDevToDo(deviceCode, Common.State_i12001.质控, DBUtility.ActionToDoEn.历史流程, DBUtility.OrderFromEn.平台, ref retMsg);
                        break;
                    }
     
                #endregion
                default:
                    {
                        needResponse = false;
                        result = DBUtility.En_ActionResult.Success;
                        break;
                    }
            }
            // responseCommand is non-null exactly when needResponse is true, because every case
            // that builds a reply also sets the flag.
            return result;
        }

        /// <summary>
        /// Builds DataTime=now followed by optional fields. Lng and Lat come from the SQLite
        /// configuration when non-empty. Temp, Hum and Volt come from the live values pulled with
        /// ids 104, 105 and 107; Temp is written with one decimal, Hum and Volt with two. A missing
        /// piece is left out rather than sent empty, so the smallest result is DataTime alone.
        /// Errors from the configuration or PullData are not caught here.
        /// </summary>
        public string GetCP_3041(string cp)
        {
            StringBuilder strB = new StringBuilder();
            strB.Append("DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss"));

            // The same local variable is reused for both coordinates, and each is appended only
            // when its configuration value is non-empty.
            string returnValue = Common.SqliteConfig.GetConfig("Lng");
            if (!string.IsNullOrEmpty(returnValue))
            {
                strB.Append(";Lng=" + returnValue);
            }
            returnValue = Common.SqliteConfig.GetConfig("Lat");
            if (!string.IsNullOrEmpty(returnValue))
            {
                strB.Append(";Lat=" + returnValue);
            }
            DBUtility. DisplayDataResult tempRecord = WaterStationSystem.GetInstance().PullData(104);
            if (tempRecord != null)
            {
                // PullData returns null when there is no live record, and the field is then
                // skipped. A record is formatted from its Data value alone, whatever its age.
                strB.Append(";Temp=" + tempRecord.Data.ToString("F1"));
            }
            tempRecord = WaterStationSystem.GetInstance().PullData(105);
            if (tempRecord != null)
            {
                strB.Append(";Hum=" + tempRecord.Data.ToString("F2"));
            }
            tempRecord = WaterStationSystem.GetInstance().PullData(107);
            if (tempRecord != null)
            {
                strB.Append(";Volt=" + tempRecord.Data.ToString("F2"));
            }

            return strB.ToString();
        }
        /// <summary>
        /// 获取分钟数据
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2011(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                // RemoveEmptyEntries tolerates doubled or trailing ';' in the request.
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    // Substring(10) drops BeginTime=, and Substring(8) below drops EndTime=. This
                    // parsing runs outside the try block, so a timestamp shorter than fourteen
                    // characters or a repeated key throws back to ExcuteCommand.
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                // An invalid EndTime parses to MinValue and discards an otherwise valid BeginTime,
                // which sends the request down the newest-hour fallback.
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastDataHour(out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                // Query and conversion failures are swallowed. Because DataTime is appended only
                // after the rows arrive, a failure yields an empty string.
                try
                {
                    // GetUploadData queries the hour with minutes and seconds forced to 00, while
                    // DataTime below prints lastDate in full. A BeginTime of 10:30 therefore reads
                    // the 10:00 rows but reports 10:30.
                    List<DBUtility.UploadDataResult> records = this.GetUploadData(false, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            sb.Append(";" + di.ItemCode + "-Rtd=" + di.Data.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reports the hourly rows at the start of the current four-hour block instead of a
        /// requested time. Integer division rounds the hour down to a multiple of four, so 14:37
        /// gives 12:00:00 and 03:59 gives 00:00:00. Output format and error handling match
        /// GetCP_2011, and no rows are flagged as uploaded.
        /// </summary>
        public string GetCP_2011_Cycle4()
        {
            //如果时间值未指定，则返回最后的一个小时数据
            DateTime dt;
            DateTime now = DateTime.Now;
            dt = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, 4 * (DateTime.Now.Hour / 4), 0, 0);

            StringBuilder sb = new StringBuilder();
            try
            {
                List<DBUtility.UploadDataResult> records = this.GetUploadData(false, dt);
                if (records != null && records.Count > 0)
                {
                    sb.Append("DataTime=" + dt.ToString("yyyyMMddHHmmss"));
                    foreach (DBUtility.UploadDataResult di in records)
                    {
                        sb.Append(";" + di.ItemCode + "-Rtd=" + di.Data.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                    }
                }
            }
            catch
            {
            }
            return sb.ToString();
        }


        /// <summary>
        /// 解析时间的参数
        /// </summary>
        /// <param name="yyyymmddhhmmss"></param>
        /// <returns></returns>
        private DateTime ParseDatetime(string yyyymmddhhmmss)
        {
            DateTime dt = DateTime.MinValue;
            int y;
            string strValue = yyyymmddhhmmss.Substring(0, 4);
            // A field that fails int.TryParse becomes 0. A bad hour, minute or second therefore
            // silently becomes 0, for example midnight. A bad year, month or day gives an
            // impossible date instead.
            int.TryParse(strValue, out y);

            strValue = yyyymmddhhmmss.Substring(4, 2);
            int M;
            int.TryParse(strValue, out M);

            strValue = yyyymmddhhmmss.Substring(6, 2);
            int d;
            int.TryParse(strValue, out d);

            strValue = yyyymmddhhmmss.Substring(8, 2);
            int H;
            int.TryParse(strValue, out H);
            strValue = yyyymmddhhmmss.Substring(10, 2);
            int m;
            int.TryParse(strValue, out m);
            strValue = yyyymmddhhmmss.Substring(12, 2);
            int s;
            int.TryParse(strValue, out s);

            try
            {
                // The constructor throws for impossible values such as month 0 or 13 or day 31 in
                // a 30-day month. The catch turns that into DateTime.MinValue.
                dt = new DateTime(y, M, d, H, m, s);
                return dt;
            }
            catch
            {
                return dt;
            }


        }

        /// <summary>
        /// 获取上传数据值
        /// </summary>
        /// <param name="isMinute"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private List<DBUtility.UploadDataResult> GetUploadData(bool isMinute, DateTime dt)
        {
            string sql = string.Empty;
            if (isMinute)
            {
                // Minute data is matched to the exact second of dt.
                sql = string.Format(this.sql_Select, "RealTimeData_Min", "RealTimeData_Min", dt.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                // Hourly data is matched to the whole hour: minutes and seconds are written as
                // literal 00, so any dt inside an hour selects the same rows.
                sql = string.Format(this.sql_Select, "RealTimeData", "RealTimeData", dt.ToString("yyyy-MM-dd HH:00:00"));
            }
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                List<DBUtility.UploadDataResult> upDataList = new List<DBUtility.UploadDataResult>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBUtility.UploadDataResult upData = new DBUtility.UploadDataResult();
                    upData.DataTime = dt;
                    upData.Data = Convert.ToSingle(ds.Tables[0].Rows[i]["Rd_Data"]);
                    upData.ItemCode = ds.Tables[0].Rows[i]["Item_GCode"].ToString();
                    upData.ItemID = Convert.ToInt32(ds.Tables[0].Rows[i]["Item_ID"]);
                    upDataList.Add(upData);
                }
                return upDataList;
            }
            return null;
        }

        /// <summary>
        /// 获取最后时间
        /// </summary>
        /// <param name="lastDate"></param>
        /// <returns></returns>
        private bool GetLastDataHour(out DateTime lastDate)
        {
            lastDate = DateTime.MinValue;
            try
            {
                string sql = this.sql_Lasthour;
                object value = DBUtility.DbHelperSQL.GetSingle(sql);
                if (value != null && !DBNull.Value.Equals(value))
                {
                    lastDate = Convert.ToDateTime(value);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern over QualityData, but only rows still marked UploadFlag=0 with the given
        /// Rd_Type count. Once the newest rows are reported and flagged, the next call falls back
        /// to an older un-uploaded time. The types used here are 1 for 2062, 3 for 2064, 0 for 2065
        /// and 2 for 2066.
        /// </summary>
        private bool GetLastQualityDataHour(int type, out DateTime lastDate)
        {
            lastDate = DateTime.MinValue;
            try
            {
                string sql = @"Select max(Rd_DateTime)  From [QualityData] 
                                            Where UploadFlag=0 and Rd_DateTime< getdate() and Rd_Type= " + type;
                object value = DBUtility.DbHelperSQL.GetSingle(sql);
                if (value != null && !DBNull.Value.Equals(value))
                {
                    lastDate = Convert.ToDateTime(value);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }




        /// <summary>
        /// Same as GetLastQualityDataHour but over QualityData5Params. In this class only
        /// GetCP_2062_5Params calls it, with type 1.
        /// </summary>
        private bool GetLastQualityDataHour5Params(int type, out DateTime lastDate)
        {
            lastDate = DateTime.MinValue;
            try
            {
                string sql = @"Select max(Rd_DateTime)  From [QualityData5Params] 
                                            Where UploadFlag=0 and Rd_DateTime< getdate() and Rd_Type= " + type;
                object value = DBUtility.DbHelperSQL.GetSingle(sql);
                if (value != null && !DBNull.Value.Equals(value))
                {
                    lastDate = Convert.ToDateTime(value);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// 获取比对数据最后的时间值
        /// </summary>
        /// <param name="lastDate"></param>
        /// <returns></returns>
        private bool GetLastMesureRecoveryDataHour(out DateTime lastDate)
        {
            lastDate = DateTime.MinValue;
            try
            {
                string sql = @"Select max(RD_DataTime)  From [MeasureRecovery] 
                                            Where 
                                            RD_DataTime< getdate() and UploadFlag=0";
                object value = DBUtility.DbHelperSQL.GetSingle(sql);
                if (value != null && !DBNull.Value.Equals(value))
                {
                    lastDate = Convert.ToDateTime(value);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// 获取比对数据值
        /// </summary>
        /// <param name="recordid"></param>
        /// <returns></returns>
        private List<DBUtility.MeasureRecoveryResult> GetMeasureRecoveryData(int recordid)
        {
            string sql = "Select Item_ID,RD_DataTime, Item_GCode,C0,C1,C2,V0,V1 from MeasureRecovery,item Where AutoID = "
                + recordid + " and Rd_ItemID = Item_ID and item_GCode like 'w%'";
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                List<DBUtility.MeasureRecoveryResult> upDataList = new List<DBUtility.MeasureRecoveryResult>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBUtility.MeasureRecoveryResult upData = new DBUtility.MeasureRecoveryResult();
                    upData.DataTime = Convert.ToDateTime(ds.Tables[0].Rows[i]["RD_DataTime"]);
                    upData.ItemCode = ds.Tables[0].Rows[i]["Item_GCode"].ToString();
                    upData.ItemID = Convert.ToInt32(ds.Tables[0].Rows[i]["Item_ID"]);
                    upData.C0 = Convert.ToSingle(ds.Tables[0].Rows[i]["C0"]);
                    upData.C1 = Convert.ToSingle(ds.Tables[0].Rows[i]["C1"]);
                    upData.C2 = Convert.ToSingle(ds.Tables[0].Rows[i]["C2"]);
                    upData.V0 = Convert.ToSingle(ds.Tables[0].Rows[i]["V0"]);
                    upData.V1 = Convert.ToSingle(ds.Tables[0].Rows[i]["V1"]);
                    upDataList.Add(upData);
                }
                return upDataList;
            }
            return null;
        }


        /// <summary>
        /// 获取比对数据值
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private List<DBUtility.MeasureRecoveryResult> GetMeasureRecoveryData(DateTime dt)
        {
            string sql = @"Select Item_ID,Item_GCode,C0,C1,C2,V0,V1 from MeasureRecovery,item Where AutoID in 
    (
    Select RD_ID FROM(Select MAX(AutoID) RD_ID,[Rd_ItemID] FROM MeasureRecovery WHERE [RD_DataTime] = '{0}' GROUP BY[Rd_ItemID]) T
    )
    and Rd_ItemID = Item_ID and item_GCode like 'w%'";
            sql = string.Format(sql, dt.ToString("yyyy-MM-dd HH:mm:ss"));
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                List<DBUtility.MeasureRecoveryResult> upDataList = new List<DBUtility.MeasureRecoveryResult>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBUtility.MeasureRecoveryResult upData = new DBUtility.MeasureRecoveryResult();
                    upData.DataTime = dt;
                    upData.ItemCode = ds.Tables[0].Rows[i]["Item_GCode"].ToString();
                    upData.ItemID = Convert.ToInt32(ds.Tables[0].Rows[i]["Item_ID"]);
                    upData.C0 = Convert.ToSingle(ds.Tables[0].Rows[i]["C0"]);
                    upData.C1 = Convert.ToSingle(ds.Tables[0].Rows[i]["C1"]);
                    upData.C2 = Convert.ToSingle(ds.Tables[0].Rows[i]["C2"]);
                    upData.V0 = Convert.ToSingle(ds.Tables[0].Rows[i]["V0"]);
                    upData.V1 = Convert.ToSingle(ds.Tables[0].Rows[i]["V1"]);
                    upDataList.Add(upData);
                }
                return upDataList;
            }
            return null;
        }


        /// <summary>
        /// 获取上传数据值
        /// </summary>

        private List<DBUtility.UploadDataResult> GetQualityData(int type,DateTime dt)
        {
            string sql = @"Select Item_ID,Rd_Data,Rd_Standard,Item_GCode from QualityData,item Where UploadFlag >=0 and QualityData.Rd_Type={0} and rd_id in 
                                            (
                                            Select RD_ID FROM(Select MAX(RD_ID) RD_ID,[Rd_ItemID] FROM QualityData WHERE [Rd_DateTime] = '{1}' GROUP BY[Rd_ItemID]) T
                                            )
                                            and Rd_ItemID = Item_ID and item_GCode like 'w%'";
            sql = string.Format(sql, type, dt.ToString("yyyy-MM-dd HH:mm:ss"));
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                List<DBUtility.UploadDataResult> upDataList = new List<DBUtility.UploadDataResult>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBUtility.UploadDataResult upData = new DBUtility.UploadDataResult();
                    upData.DataTime = dt;
                    upData.Data = Convert.ToSingle(ds.Tables[0].Rows[i]["Rd_Data"]);
                    upData.ItemCode = ds.Tables[0].Rows[i]["Item_GCode"].ToString();
                    upData.ItemID = Convert.ToInt32(ds.Tables[0].Rows[i]["Item_ID"]);
                    upData.StandardValue = Convert.ToSingle(ds.Tables[0].Rows[i]["Rd_Standard"]);
                    upDataList.Add(upData);
                }
                return upDataList;
            }
            return null;
        }

        /// <summary>
        /// Same query shape, type handling and mapping as GetQualityData, over QualityData5Params.
        /// </summary>
        private List<DBUtility.UploadDataResult> GetQualityData5Params(int type, DateTime dt)
        {
            string sql = @"Select Item_ID,Rd_Data,Rd_Standard,Item_GCode from QualityData5Params,item Where UploadFlag >=0 and QualityData5Params.Rd_Type={0} and rd_id in 
                                            (
                                            Select RD_ID FROM(Select MAX(RD_ID) RD_ID,[Rd_ItemID] FROM QualityData5Params WHERE [Rd_DateTime] = '{1}' GROUP BY[Rd_ItemID]) T
                                            )
                                            and Rd_ItemID = Item_ID and item_GCode like 'w%'";
            sql = string.Format(sql, type, dt.ToString("yyyy-MM-dd HH:mm:ss"));
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                List<DBUtility.UploadDataResult> upDataList = new List<DBUtility.UploadDataResult>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DBUtility.UploadDataResult upData = new DBUtility.UploadDataResult();
                    upData.DataTime = dt;
                    upData.Data = Convert.ToSingle(ds.Tables[0].Rows[i]["Rd_Data"]);
                    upData.ItemCode = ds.Tables[0].Rows[i]["Item_GCode"].ToString();
                    upData.ItemID = Convert.ToInt32(ds.Tables[0].Rows[i]["Item_ID"]);
                    upData.StandardValue = Convert.ToSingle(ds.Tables[0].Rows[i]["Rd_Standard"]);
                    upDataList.Add(upData);
                }
                return upDataList;
            }
            return null;
        }
        /// <summary>
        /// 获取小时数据认证数据
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2061(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastDataHour(out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetUploadData(false, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            sb.Append(";" + di.ItemCode + "-Avg=" + di.Data.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Four-hour-block version of GetCP_2061: a call at 09:15 selects 08:00:00. Nothing is
        /// flagged as uploaded.
        /// </summary>
        public string GetCP_2061Cycle4()
        {
            //如果时间值未指定，则返回最后的一个小时数据
            DateTime dt;
            DateTime now = DateTime.Now;
            dt = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, 4 * (DateTime.Now.Hour / 4), 0, 0);
            StringBuilder sb = new StringBuilder();
            try
            {
                List<DBUtility.UploadDataResult> records = this.GetUploadData(false, dt);
                if (records != null && records.Count > 0)
                {
                    sb.Append("DataTime=" + dt.ToString("yyyyMMddHHmmss"));
                    foreach (DBUtility.UploadDataResult di in records)
                    {
                        sb.Append(";" + di.ItemCode + "-Avg=" + di.Data.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                    }
                }
            }
            catch
            {
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats one quality record and returns in cnStr the CN to send it under: type 0 gives
        /// 2065, 1 gives 2062, 2 gives 2066 and 3 gives 2064. Any other type leaves cnStr empty and
        /// the text holding only DataTime. Whatever the type, the QualityData row with that item
        /// and exact timestamp is set to UploadFlag=1 before returning.
        /// </summary>
        public string GetCP_QulityRecord(int recordType, DBUtility.UploadDataResult dataRecord, out string cnStr)
        {
            cnStr = string.Empty;
            StringBuilder sb = new StringBuilder();
            // In a DateTime format string 0 is not a specifier, so the minutes and seconds print
            // as literal zeros: 10:47:12 becomes ...100000.
            sb.Append("DataTime=" + dataRecord.DataTime.ToString("yyyyMMddHH0000"));

            switch (recordType)
            {
                case 0: //零点核查
                    // spanValue starts at 1, but double.TryParse always writes its out argument. A
                    // missing or unparsable KDSpanValue entry for the item code therefore sends
                    // 0.0000, not 1.0000. The same holds for every span lookup below.
                    double spanValue = 1;
                    string strValue = DBUtility.Configs.GetConfig("KDSpanValue", dataRecord.ItemCode);
                    double.TryParse(strValue, out spanValue);
                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                        + dataRecord.ItemCode + "-SpanValue=" + spanValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2065";
                    break;
                case 1: //质控样
                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2062";
                    break;
                case 2: //量程核查
                    double spanValue2 = 1;
                    string strValue2 = DBUtility.Configs.GetConfig("KDSpanValue", dataRecord.ItemCode);
                    double.TryParse(strValue2, out spanValue2);

                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                        + dataRecord.ItemCode + "-SpanValue=" + spanValue2.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2066";
                    break;
                case 3: //留样
                    // For a retained sample, the measured Data goes out as -Water and
                    // StandardValue as -Check, and -WaterTime repeats the hour-truncated time.
                    sb.Append(";" + dataRecord.ItemCode + "-WaterTime=" + dataRecord.DataTime.ToString("yyyyMMddHH0000") + ","
                        + dataRecord.ItemCode + "-Water=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-Check=" + dataRecord.StandardValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2064";
                    break;
            }

            // The update matches Rd_DateTime with minutes and seconds included, while the header
            // above dropped them. The row is found by its stored time, not by the printed one.
            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData Set UploadFlag=1 Where Rd_ItemID=" + dataRecord.ItemID + " and Rd_DateTime='" + dataRecord.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
            return sb.ToString();
        }

        /// <summary>
        /// Same type-to-CN mapping as GetCP_QulityRecord, with three differences. DataTime keeps
        /// minutes and seconds, type 1 is flagged hd instead of N, and the row flagged as uploaded
        /// is in QualityData5Params. The retained-sample case still prints WaterTime truncated to
        /// the hour.
        /// </summary>
        public string GetCP_QulityRecord5Params(int recordType, DBUtility.UploadDataResult dataRecord, out string cnStr)
        {
            cnStr = string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append("DataTime=" + dataRecord.DataTime.ToString("yyyyMMddHHmmss"));

            switch (recordType)
            {
                case 0: //零点核查
                    double spanValue = 1;
                    string strValue = DBUtility.Configs.GetConfig("KDSpanValue", dataRecord.ItemCode);
                    double.TryParse(strValue, out spanValue);
                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                        + dataRecord.ItemCode + "-SpanValue=" + spanValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2065";
                    break;
                case 1: //质控样
                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=hd");
                    cnStr = "2062";
                    break;
                case 2: //量程核查
                    double spanValue2 = 1;
                    string strValue2 = DBUtility.Configs.GetConfig("KDSpanValue", dataRecord.ItemCode);
                    double.TryParse(strValue2, out spanValue2);

                    sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                        + dataRecord.ItemCode + "-SpanValue=" + spanValue2.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2066";
                    break;
                case 3: //留样
                    sb.Append(";" + dataRecord.ItemCode + "-WaterTime=" + dataRecord.DataTime.ToString("yyyyMMddHH0000") + ","
                        + dataRecord.ItemCode + "-Water=" + dataRecord.Data.ToString("F4") + ","
                        + dataRecord.ItemCode + "-Check=" + dataRecord.StandardValue.ToString("F4") + ","
                         + dataRecord.ItemCode + "-Flag=N");
                    cnStr = "2064";
                    break;
            }

            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData5Params Set UploadFlag=1 Where Rd_ItemID=" + dataRecord.ItemID + " and Rd_DateTime='" + dataRecord.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
            return sb.ToString();
        }


        /// <summary>
        /// Formats a row from QualityData_Hand, always with Flag=hd. rd_type 0 becomes a 2062
        /// check/standard pair and rd_type 1 a 2061 -Avg value; both flag the QualityData_Hand row
        /// with that item and exact time as uploaded. Any other rd_type returns empty text and an
        /// empty cnStr without touching the table.
        /// </summary>
        public string GetCP_QulityRecordHD(int rd_type,DBUtility.UploadDataResult dataRecord, out string cnStr)
        {
            if (rd_type == 0)
            {
                cnStr = string.Empty;
                StringBuilder sb = new StringBuilder();
                sb.Append("DataTime=" + dataRecord.DataTime.ToString("yyyyMMddHHmmss"));
                sb.Append(";" + dataRecord.ItemCode + "-Check=" + dataRecord.Data.ToString("F4") + ","
                    + dataRecord.ItemCode + "-StandardValue=" + dataRecord.StandardValue.ToString("F4") + ","
                     + dataRecord.ItemCode + "-Flag=hd");
                cnStr = "2062";
                DBUtility.DbHelperSQL.ExecuteSql("Update QualityData_Hand Set UploadFlag=1 Where Rd_ItemID=" + dataRecord.ItemID + " and Rd_DateTime='" + dataRecord.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                return sb.ToString();
            }
            else if (rd_type == 1)
            {
                cnStr = string.Empty;
                StringBuilder sb = new StringBuilder();
                sb.Append("DataTime=" + dataRecord.DataTime.ToString("yyyyMMddHHmmss"));
                sb.Append(";" + dataRecord.ItemCode + "-Avg=" + dataRecord.Data.ToString("F4") + ","
                     + dataRecord.ItemCode + "-Flag=hd");
                cnStr = "2061";
                DBUtility.DbHelperSQL.ExecuteSql("Update QualityData_Hand Set UploadFlag=1 Where Rd_ItemID=" + dataRecord.ItemID + " and Rd_DateTime='" + dataRecord.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                return sb.ToString();
            }
            else
            {
                cnStr = string.Empty;
                return string.Empty;
            }

        }

        /// <summary>
        /// Formats one MeasureRecovery record and flags it as uploaded by item and exact time. The
        /// slots map C0 to Water, C1 to Check, C2 to Chroma, V1 to Volume and V0 to DVolume, and
        /// slot 6 holds the full timestamp as WaterTime. The floats use default ToString formatting
        /// rather than F4, and the text ends with ';' because both the header and the item block
        /// end with one.
        /// </summary>
        public string GetCPByRecoveryRecord(DBUtility.MeasureRecoveryResult dataRecord)
        {
            StringBuilder sb = new StringBuilder();
            // The header is truncated to the hour, while WaterTime in the body keeps the full
            // timestamp of the same record.
            sb.Append("DataTime=" + dataRecord.DataTime.ToString("yyyyMMddHH0000") + ";");

            string strValue = "{0}-WaterTime={6},{0}-Water={1},{0}-Check={2},{0}-Chroma={3},{0}-Volume={4},{0}-DVolume={5},{0}-Flag=N;";
            sb.Append(string.Format(strValue, dataRecord.ItemCode, dataRecord.C0, dataRecord.C1,
                dataRecord.C2, dataRecord.V1, dataRecord.V0, dataRecord.DataTime.ToString("yyyyMMddHHmmss")));

            DBUtility.DbHelperSQL.ExecuteSql("Update MeasureRecovery Set UploadFlag=1 where RD_ItemID=" + dataRecord.ItemID + " and RD_DataTime='" + dataRecord.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
            return sb.ToString();
        }
        /// <summary>
        /// 获取水质数据认证数据
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2062(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastQualityDataHour(1, out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetQualityData(1, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            sb.Append(";" + di.ItemCode + "-Check=" + di.Data.ToString("F4") + "," + di.ItemCode + "-StandardValue=" + di.StandardValue.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                            // Each row is flagged right after it is appended. If an update throws
                            // partway, the earlier rows stay flagged and the caller receives the
                            // text built so far, because the empty catch falls through to the
                            // return.
                            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData Set UploadFlag=1 Where Rd_ItemID=" + di.ItemID + " and Rd_DateTime='" + di.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }


        /// <summary>
        /// Same as GetCP_2062 but over QualityData5Params, with its own last-time query.
        /// ExcuteCommand does not route any CN to it.
        /// </summary>
        public string GetCP_2062_5Params(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastQualityDataHour5Params(1, out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetQualityData5Params(1, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            sb.Append(";" + di.ItemCode + "-Check=" + di.Data.ToString("F4") + "," + di.ItemCode + "-StandardValue=" + di.StandardValue.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData5Params Set UploadFlag=1 Where Rd_ItemID=" + di.ItemID + " and Rd_DateTime='" + di.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取比对监测数据
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2063(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastMesureRecoveryDataHour(out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.MeasureRecoveryResult> records = this.GetMeasureRecoveryData(lastDate);
                    if (records != null && records.Count > 0)
                    {
                        // The trailing ';' after the header separates it from the first item
                        // block, and each block ends with its own ';'.
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss") + ";");
                        string strValue = "{0}-WaterTime={6},{0}-Water={1},{0}-Check={2},{0}-Chroma={3},{0}-Volume={4},{0}-DVolume={5},{0}-Flag=N;";
                        foreach (DBUtility.MeasureRecoveryResult di in records)
                        {
                            sb.Append(string.Format(strValue, di.ItemCode, di.C0, di.C1,
                                di.C2, di.V1, di.V0, lastDate.ToString("yyyyMMddHHmmss")));
                            DBUtility.DbHelperSQL.ExecuteSql("Update MeasureRecovery Set UploadFlag=1 where RD_ItemID=" + di.ItemID + " and RD_DataTime='" + lastDate.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取比对监测数据
        /// </summary>
        /// <param name="recordid"></param>
        /// <returns></returns>
        public string GetCP_2063_HD(int recordid)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                List<DBUtility.MeasureRecoveryResult> records = this.GetMeasureRecoveryData(recordid);
                if (records != null && records.Count > 0)
                {
                    sb.Append("DataTime=" + records[0].DataTime.ToString("yyyyMMddHHmmss") + ";");
                    string strValue = "{0}-WaterTime={6},{0}-Water={1},{0}-Check={2},{0}-Chroma={3},{0}-Volume={4},{0}-DVolume={5},{0}-Flag=hd;";
                    foreach (DBUtility.MeasureRecoveryResult di in records)
                    {
                        sb.Append(string.Format(strValue, di.ItemCode, di.C0, di.C1,
                            di.C2, di.V1, di.V0, di.DataTime.ToString("yyyyMMddHHmmss")));
                        DBUtility.DbHelperSQL.ExecuteSql("Update MeasureRecovery Set UploadFlag=1 where RD_ItemID=" + di.ItemID + " and AutoID=" + recordid);
                    }
                }
            }
            catch
            {
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取留样
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2064(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastQualityDataHour(3, out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetQualityData(3, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            sb.Append(";" + di.ItemCode + "-WaterTime=" + lastDate.ToString("yyyyMMddHHmmss") + ","
                                + di.ItemCode + "-Water=" + di.Data.ToString("F4") + ","
                               + di.ItemCode + "-Check=" + di.StandardValue.ToString("F4") + "," + di.ItemCode + "-Flag=N");
                            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData Set UploadFlag=1 Where Rd_ItemID=" + di.ItemID + " and Rd_DateTime='" + di.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取零点核查
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2065(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastQualityDataHour(0, out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetQualityData(0, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        double spanValue;
                        string strValue2;

                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            // Reset before each item, but TryParse overwrites it, so an item
                            // without a configured span still reports 0.0000.
                            spanValue = 1;
                            strValue2 = DBUtility.Configs.GetConfig("KDSpanValue", di.ItemCode);
                            double.TryParse(strValue2, out spanValue);

                            sb.Append(";" + di.ItemCode + "-Check=" + di.Data.ToString("F4") + ","
                                        + di.ItemCode + "-StandardValue=" + di.StandardValue.ToString("F4") + ","
                                        + di.ItemCode + "-SpanValue=" + spanValue.ToString("F4") + ","
                                         + di.ItemCode + "-Flag=N");
                            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData Set UploadFlag=1 Where Rd_ItemID=" + di.ItemID + " and Rd_DateTime='" + di.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();

        }


        /// <summary>
        /// 获取质控样核查
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_2066(string CP)
        {
            DateTime lastDate = DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(CP))
            {
                string[] ALLParams = CP.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtBegin = ParseDatetime(strValue.Substring(10));
                }
                strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                if (!string.IsNullOrEmpty(strValue))
                {
                    dtEnd = ParseDatetime(strValue.Substring(8));
                }
                if (dtBegin != DateTime.MinValue && dtEnd != DateTime.MinValue)
                {
                    lastDate = dtBegin;
                }
            }
            if (lastDate == DateTime.MinValue)
            {
                //如果时间值未指定，则返回最后的一个小时数据
                this.GetLastQualityDataHour(2, out lastDate);
            }
            if (DateTime.MinValue != lastDate)
            {
                try
                {
                    List<DBUtility.UploadDataResult> records = this.GetQualityData(2, lastDate);
                    if (records != null && records.Count > 0)
                    {
                        sb.Append("DataTime=" + lastDate.ToString("yyyyMMddHHmmss"));
                        double spanValue;
                        string strValue2;

                        foreach (DBUtility.UploadDataResult di in records)
                        {
                            spanValue = 1;
                            strValue2 = DBUtility.Configs.GetConfig("KDSpanValue", di.ItemCode);
                            double.TryParse(strValue2, out spanValue);

                            sb.Append(";" + di.ItemCode + "-Check=" + di.Data.ToString("F4") + ","
                                        + di.ItemCode + "-StandardValue=" + di.StandardValue.ToString("F4") + ","
                                        + di.ItemCode + "-SpanValue=" + spanValue.ToString("F4") + ","
                                         + di.ItemCode + "-Flag=N");
                            DBUtility.DbHelperSQL.ExecuteSql("Update QualityData Set UploadFlag=1 Where Rd_ItemID=" + di.ItemID + " and Rd_DateTime='" + di.DataTime.ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        }
                    }
                }
                catch
                {
                }
            }
            return sb.ToString();

        }


        /// <summary>
        /// 获取设备或系统的信息，包括运行状态和报警信息
        /// </summary>
        /// <param name="CP"></param>
        /// <returns></returns>
        public string GetCP_3020(string CP)
        {
            try
            {
                string strPolId = string.Empty;
                string strInfoId = string.Empty;
                DateTime dtBegin = DateTime.MinValue;
                DateTime dtEnd = DateTime.MinValue;
                if (!string.IsNullOrEmpty(CP))
                {
                    // Parameters may be separated by ';' or ','. Missing ones stay empty strings
                    // or MinValue, which switches off the matching filter below.
                    string[] ALLParams = CP.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string strValue = ALLParams.SingleOrDefault(x => x.StartsWith("PolId="));
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        strPolId = strValue.Substring(6);
                    }
                    strValue = ALLParams.SingleOrDefault(x => x.StartsWith("InfoId="));
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        strInfoId = strValue.Substring(7);
                    }
                    strValue = ALLParams.SingleOrDefault(x => x.StartsWith("BeginTime="));
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        dtBegin = ParseDatetime(strValue.Substring(10));
                    }
                    strValue = ALLParams.SingleOrDefault(x => x.StartsWith("EndTime="));
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        dtEnd = ParseDatetime(strValue.Substring(8));
                    }
                }
                if (strPolId == "w00000")
                {
                    if (strInfoId == "i21001")//上传系统运行日志
                    {
                        // System-level logs carry Rd_ItemID 0. BeginTime and EndTime each add an
                        // optional bound on their own, and there is neither a row limit nor an
                        // UploadFlag condition.
                        string sql = @"Select AutoID, [Rd_ItemID],[FlowTime],[FlowContent] From [DeviceRunLogs] where [Rd_ItemID]=0 {0} order by FlowTime asc";
                        string strWhere = string.Empty;
                        if (dtBegin != DateTime.MinValue)
                        {
                            strWhere = strWhere + " and  FlowTime >= '" + dtBegin.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        if (dtEnd != DateTime.MinValue)
                        {
                            strWhere = strWhere + " and  FlowTime <= '" + dtEnd.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        sql = string.Format(sql, strWhere);
                        System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
                        StringBuilder sb = new StringBuilder();
                        if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                int AutoID = Convert.ToInt32(ds.Tables[0].Rows[i]["AutoID"]);
                                sb.Append("DataTime=" + Convert.ToDateTime(ds.Tables[0].Rows[i]["FlowTime"]).ToString("yyyyMMddHHmmss") + ";");
                                // Every entry is
                                // DataTime=...;PolId=w00000,i21001-Info=//content//; so
                                // consecutive entries are chained by their trailing semicolons.
                                // Each returned row is flagged as uploaded, and with no rows the
                                // reply is empty.
                                sb.Append("PolId=w00000,i21001-Info=//" + ds.Tables[0].Rows[i]["FlowContent"].ToString()+"//;");
                                DBUtility.DbHelperSQL.ExecuteSql("Update DeviceRunLogs Set UploadFlag=1 Where AutoID=" + AutoID);
                            }
                        }
                        return sb.ToString();

                    }
                    else
                    {
                        // Single quotes in InfoId are doubled so that the value stays inside the
                        // SQL string literal. A missing or NULL StateValue is reported as -1,
                        // stamped with the current time.
                        string sql = "Select StateValue From [DeviceStateInfor] where [DeviceCode]='w00000' and StateCode='" + strInfoId.Replace("'", "''") + "'";
                        object ret = DBUtility.DbHelperSQL.GetSingle(sql);
                        if (ret != null && !DBNull.Value.Equals(ret))
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";");
                            sb.Append("PolId=w00000," + strInfoId + "-Info=" + ret.ToString());
                            return sb.ToString();
                        }
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";");
                            sb.Append("PolId=w00000," + strInfoId + "-Info=-1");
                            return sb.ToString();
                        }
                    }
                }
                else
                {
                    if (strInfoId == "i11001")//上传系统运行日志
                    {
                        // Device logs are joined to Item and filtered by the PolId as Item_GCode.
                        // With limit 1 and ascending FlowTime, only the oldest log in range is
                        // returned. Because there is no UploadFlag condition, the same entry keeps
                        // coming back until the range changes.
                        string sql = @"Select AutoID, [Rd_ItemID],[FlowTime],[FlowContent],Item_GCode From [DeviceRunLogs], Item where [Rd_ItemID]=Item_ID {0} order by FlowTime asc limit 1";
                        string strWhere = " and Item_GCode='" + strPolId.Replace("'", "''") + "' ";
                        if (dtBegin != DateTime.MinValue)
                        {
                            strWhere = strWhere + " and  FlowTime >= '" + dtBegin.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        if (dtEnd != DateTime.MinValue)
                        {
                            strWhere = strWhere + " and  FlowTime <= '" + dtEnd.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        sql = string.Format(sql, strWhere);
                        System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
                        StringBuilder sb = new StringBuilder();
                        int autoId = 0;
                        if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                autoId = Convert.ToInt32(ds.Tables[0].Rows[i]["AutoID"]);
                                sb.Append("DataTime=" + Convert.ToDateTime(ds.Tables[0].Rows[i]["FlowTime"]).ToString("yyyyMMddHHmmss") + ";");
                                sb.Append("PolId=" + ds.Tables[0].Rows[i]["Item_GCode"].ToString() + ",i11001-Info=//" + ds.Tables[0].Rows[i]["FlowContent"].ToString() + "//;");
                                DBUtility.DbHelperSQL.ExecuteSql("Update DeviceRunLogs Set UploadFlag=1 Where AutoID=" + autoId);
                            }
                        }
                        return sb.ToString();

                    }
                    else
                    {
                        // An empty CP reaches this branch with both codes empty. It then yields
                        // DataTime=now;PolId=,-Info=-1 unless a row with empty codes exists.
                        string sql = "Select StateValue From [DeviceStateInfor] where [DeviceCode]='" + strPolId.Replace("'", "''") + "' and StateCode='" + strInfoId.Replace("'", "''") + "'";
                        object ret = DBUtility.DbHelperSQL.GetSingle(sql);
                        if (ret != null && !DBNull.Value.Equals(ret))
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";");
                            sb.Append("PolId=" + strPolId + "," + strInfoId + "-Info=" + ret.ToString());
                            return sb.ToString();
                        }
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";");
                            sb.Append("PolId=" + strPolId + "," + strInfoId + "-Info=-1");
                            return sb.ToString();
                        }
                    }

                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the oldest run log not yet uploaded, as a single entry, and flags it. Logs tied
        /// to an item are tried first and labelled with the item code and i11001; only when none
        /// remain are system logs with Rd_ItemID 0 tried, labelled w00000 and i21001. Repeated
        /// calls thus drain the backlog one entry at a time in FlowTime order. Database errors are
        /// not caught here.
        /// </summary>
        public string GetCP_3020_Log()
        {
            string sql = @"Select AutoID, [Rd_ItemID],[FlowTime],[FlowContent],Item_GCode From [DeviceRunLogs], Item where [Rd_ItemID]=Item_ID and UploadFlag=0  order by FlowTime asc limit 1";
            int autoId = -1;
            StringBuilder sb = new StringBuilder();
            System.Data.DataSet ds = DBUtility.DbHelperSQL.Query(sql);
            if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    autoId = Convert.ToInt32(ds.Tables[0].Rows[i]["AutoID"]);
                    sb.Append("DataTime=" + Convert.ToDateTime(ds.Tables[0].Rows[i]["FlowTime"]).ToString("yyyyMMddHHmmss") + ";");
                    sb.Append("PolId=" + ds.Tables[0].Rows[i]["Item_GCode"].ToString() + ",i11001-Info=//" + ds.Tables[0].Rows[i]["FlowContent"].ToString() + "//;");
                    DBUtility.DbHelperSQL.ExecuteSql("Update DeviceRunLogs Set UploadFlag=1 Where AutoID=" + autoId);
                }
            }
            else
            {
                // This fallback query runs only when the item-log query returned no rows, so
                // system logs wait until every item log has been sent.
                sql = @"Select AutoID, [Rd_ItemID],[FlowTime],[FlowContent] From [DeviceRunLogs] where [Rd_ItemID]=0 and UploadFlag=0  order by FlowTime asc limit 1";
                ds = DBUtility.DbHelperSQL.Query(sql);
                if (ds != null && ds.Tables != null && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        autoId = Convert.ToInt32(ds.Tables[0].Rows[i]["AutoID"]);
                        sb.Append("DataTime=" + Convert.ToDateTime(ds.Tables[0].Rows[i]["FlowTime"]).ToString("yyyyMMddHHmmss") + ";");
                        sb.Append("PolId=w00000,i21001-Info=//" + ds.Tables[0].Rows[i]["FlowContent"].ToString() + "//;");
                        DBUtility.DbHelperSQL.ExecuteSql("Update DeviceRunLogs Set UploadFlag=1 Where AutoID=" + autoId);
                    }
                }


            }

            // Removes the final ';' after the Info block. Because of limit 1 there is at most one
            // entry, and an empty string means nothing is left to send.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
                return sb.ToString();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prefixes the device run state from WaterStationSystem with the current time. An empty or
        /// null state gives an empty string rather than a bare DataTime.
        /// </summary>
        public string GetCP_3020_DevState(string deviceCode)
        {
            string ret = WaterStationSystem.GetInstance().GetMeasureDeviceRunState(deviceCode);
            if (!string.IsNullOrEmpty(ret))
            {
                return "DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + ret;
            }
            return string.Empty;
        }

        /// <summary>
        /// Same as the one-argument form, but asks WaterStationSystem for a single state code of
        /// the device.
        /// </summary>
        public string GetCP_3020_DevState(string deviceCode, string stateCode)
        {
            string ret = WaterStationSystem.GetInstance().GetMeasureDeviceRunState(deviceCode, stateCode);
            if (!string.IsNullOrEmpty(ret))
            {
                return "DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + ret;
            }
            return string.Empty;
        }
        /// <summary>
        /// Station-wide run state, with the same rule: a DataTime prefix only when there is
        /// content.
        /// </summary>
        public string GetCP_3020_StationState()
        {
            string ret = WaterStationSystem.GetInstance().GetStationRunState();
            if (!string.IsNullOrEmpty(ret))
            {
                return "DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + ret;
            }
            return string.Empty;
        }

        /// <summary>
        /// Device setting information, with the same DataTime prefix rule; empty when
        /// WaterStationSystem returns nothing.
        /// </summary>
        public string GetCP_3020_DevSettings(string deviceCode)
        {
            string ret = WaterStationSystem.GetInstance().GetMeasureDeviceSettingInfor(deviceCode);
            if (!string.IsNullOrEmpty(ret))
            {
                return "DataTime=" + DateTime.Now.ToString("yyyyMMddHHmmss") + ";" + ret;
            }
            return string.Empty;
        }

        /// <summary>
        /// 告警信息---已经在内部实时上传到数据中心
        /// </summary>
        /// <returns></returns>
        public string GetCP_9015()
        {
            // Returns an empty string on every call.
            return string.Empty;
        }

        public string GetCP_2081()
        {
            // Returns the stored SystemLastStartTime text as it is, with no DataTime prefix or key
            // name added.
            return Common.SqliteConfig.GetConfig("SystemLastStartTime");
        }

        public string GetCP_3015()
        {
            // Returns the stored LastSamplerInfor text unchanged, with no prefix.
            return Common.SqliteConfig.GetConfig("LastSamplerInfor");
        }

        private void ActionToReStart()
        {
            // Launches ProcessRestart.exe from the current working directory, which need not be
            // the executable's folder. A missing file makes Process.Start throw through
            // ExcuteCommand. This process keeps running after the launch.
            System.Diagnostics.Process.Start(Environment.CurrentDirectory + "\\ProcessRestart.exe");
        }
    }
}
