/*
 * Polls monitored items on a background thread: each pass loads every monitor item from the
 * database, reads it through the reader workflow, stores the value and publishes it. Items sampled
 * from the analog-to-digital module are scaled into the item's min/max range, all others are read
 * as meters, and a failed read yields NaN. Each reading is pushed into the WaterStationSystem
 * cache and raised through GettedEnviroInfor, while SaveData limits how often each item is
 * inserted. Start launches the loop through the shared instance and Stop aborts it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Business.DeviceInfors.PLC;
using Business.Protocals;
using DBUtility;

namespace Business.DeviceInfors
{
    public class EnvirInforThread
    {
        #region 事件
        public event EnviroInforHandler GettedEnviroInfor;

        /// <summary>
        /// Runs on the polling thread for every reading, including NaN ones from failed reads, so
        /// cache consumers and event subscribers see failures too; the cache entry is keyed by
        /// MI_ItemID and stamped with the current time.
        /// </summary>
        private void OnGettedEnviroInfor(EnviroInfor infor)
        {            
            //将监测的数据放入缓存队列中
           DisplayDataResult data = new DisplayDataResult() 
            { 
                ItemID = infor.Item.MI_ItemID, 
                DataTime = DateTime.Now,
                Data = infor.EnviroValue
            };
            WaterStationSystem.GetInstance().PushData(data);

            // Skipped when nothing is subscribed; the cache push above happens either way.
            if(GettedEnviroInfor!=null)
            {
                GettedEnviroInfor(infor);
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// Lazily creates the single instance on first call, so Start and Stop act on one thread
        /// field.
        /// </summary>
        public static EnvirInforThread GetInstance()
        {
            if (instance == null)
            {
                instance = new EnvirInforThread();
            }

            return instance;
        }

        public void Start()
        {
            try
            {
                // A thread is created only when none is stored, so repeated Start calls do not
                // launch a second loop.
                if (thrd == null)
                {
                    thrd = new Thread(new ThreadStart(MainProduce));
                    thrd.Start();
                }
            }
            catch { }
        }

        public void Stop()
        {
            try
            {
                if (thrd != null)
                {
                    thrd.Abort();
                    // Clearing the field lets a later Start create a fresh thread.
                    thrd = null;
                }
            }
            catch { }
        }

        public void MainProduce()
        {
            while (true)
            {
                //获得环境Item
                try
                {
                    // Column order matters: the loop reads MI_ID, the item name and the unit name
                    // by index 0, 1 and 2.
                    string itemSql = @"SELECT [MI_ID]
	                            ,Item_Name
	                            ,iu_name
                            FROM [MonitorItem],Item,ItemUnit
                            where [MI_ItemID] = item.Item_ID and [MI_IuID]=ItemUnit.Iu_ID";
                    DataTable dt = DbHelperSQL.Query(itemSql).Tables[0];

                    //得到数据
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        for (int dtCount = 0; dtCount < dt.Rows.Count; dtCount++)
                        {
                            EnviroInfor infor = new EnviroInfor();
                            // The full MonitorItem is loaded by its MI_ID and supplies the sample
                            // source, address and range used below.
                            infor.Item = MonitorItem.GetModel(Convert.ToInt32(dt.Rows[dtCount][0]));
                            infor.Item_Name = dt.Rows[dtCount][1].ToString();
                            infor.Unit = dt.Rows[dtCount][2].ToString();

                            ////模数转化模块
                            if (infor.Item.MI_SampleFrom == "模数转化模块")
                            {
                                readerFlow.SetParam((short)infor.Item.MI_Addr, EletricDevices.AnalogToDigital);
                                if (readerFlow.SetRun())
                                {
                                    // TransValue maps the raw reading into the item's MI_MinArea
                                    // to MI_MaxArea range.
                                    infor.EnviroValue = readerFlow.TransValue((float)infor.Item.MI_MinArea, (float)infor.Item.MI_MaxArea);
                                    //保存到数据库  
                                    SaveData(infor);
                                }
                                else
                                {
                                    // NaN marks a failed read; it is not saved but still goes to
                                    // the cache and the event.
                                    infor.EnviroValue = float.NaN;
                                }
                            }
                            else//电表
                            {
                                readerFlow.SetParam((short)infor.Item.MI_Addr, EletricDevices.Meter);
                                if (readerFlow.SetRun())
                                {
                                    infor.EnviroValue = readerFlow.DataResult;
                                    //保存到数据库
                                     SaveData(infor);
                                }
                                else
                                {
                                    infor.EnviroValue = float.NaN;
                                }

                            }

                            ////调用事件
                            OnGettedEnviroInfor(infor);

                            Thread.Sleep(10);
                        }
                    }

                }
                catch (Exception ex)
                {
                }

                // The wait follows a full pass, so one cycle takes 30 seconds plus the time spent
                // reading all items; an exception ends the pass early and goes straight to this
                // wait.
                Thread.Sleep(1000 * 30);//30秒采集一次
            }

        }
        #endregion

        #region 线程
        static EnvirInforThread instance;

        Thread thrd;

        #endregion

        /// <summary>
        /// Works on the object returned by Copy rather than on GloabArgs.DataReaderFlow itself, and
        /// is used only from the polling loop.
        /// </summary>
        WorkFlowReadDataOperater readerFlow = (WorkFlowReadDataOperater)GloabArgs.DataReaderFlow.Copy();

        /// <summary>
        /// Maps MI_ID to the time of the last successful insert for that item.
        /// </summary>
        Dictionary<int, DateTime> inviroItemSavedTimes = new Dictionary<int, DateTime>();

        int saveTimeSecs = 600; //每个环境数据Item保存到数据库的间隔时间

        /// <summary>
        /// 插入的监测数值
        /// </summary>
        string insertSql = "Insert into [EquipInfoData](Ed_ItemID,Ed_DateTime,Ed_Data,Ed_Upload) values ({0},'{1}',{2},0);";

        /// <summary>
        /// The first reading of an item is inserted at once; later ones only when more than
        /// saveTimeSecs have passed since the last successful insert. Example: saved at 10:00:00, a
        /// reading at 10:09:50 (590 s) is skipped and one at 10:10:30 (630 s) is inserted. The time
        /// is recorded only when ExecuteSql reports one row, so a failed insert is tried again on
        /// the next reading. Values are written with two decimals, 3.14159 as 3.14.
        /// </summary>
        void SaveData(EnviroInfor infor)
        {
            if (inviroItemSavedTimes.Keys.Contains(infor.Item.MI_ID))
            {
                //得到时间间隔
                if ((DateTime.Now - inviroItemSavedTimes[infor.Item.MI_ID]).TotalSeconds > saveTimeSecs)
                {
                    if (1 == DbHelperSQL.ExecuteSql(string.Format(insertSql,infor.Item.MI_ItemID,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),infor.EnviroValue.ToString("F2"))))
                    {
                        inviroItemSavedTimes[infor.Item.MI_ID] = DateTime.Now;
                    }
                }
            }
            else
            {
                //没有包含 保存一下
                if (1 == DbHelperSQL.ExecuteSql(string.Format(insertSql,infor.Item.MI_ItemID,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),infor.EnviroValue.ToString("F2"))))
                {
                    inviroItemSavedTimes.Add(infor.Item.MI_ID,DateTime.Now);
                }
            }
        }
    }
}
