/*
 * Holds the ordered steps of one measuring procedure, loaded from FlowStepTags joined to
 * SystemFlowConfigs, and answers which group of steps comes after a given order index. Init must
 * run before the query methods; it replaces the list and recomputes MeasureFlowCnt, the number of
 * measuring groups. Steps that share a MeasureOrderIndex form a group, which the Get methods
 * return together as an array. Callers walk the procedure by passing in the last index they
 * handled. A single static lock serializes Init and the query methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 协议的检测流程（逻辑部分，不包含编号组）
    /// </summary>
    public class MeasureFlowSet
    {
        /// <summary>
        /// 检测流程集合（可遍历操作）
        /// </summary>
        public List<MeasureFlowItem> _MeasureFlow;
        /// <summary>
        /// 检测步骤流程集合，加锁机制
        /// </summary>
        public List<MeasureFlowItem> MeasureFlow
        {
            // The getter returns the list itself, not a copy, so the lock covers only fetching the
            // reference; Init and the Get methods hold the same lock while they read the list.
            get
            {
                lock (LockForMeasureFlow)
                {
                    return this._MeasureFlow;
                }
            }
        }
        /// <summary>
        /// 检测流程的数量
        /// </summary>
        public int MeasureFlowCnt { get; private set; }

        /// <summary>
        /// 锁定数据优化使用
        /// </summary>
        protected static object LockForMeasureFlow = new object();

        /// <summary>
        /// The shared instance that GetInstance returns, created on its first call.
        /// </summary>
        static MeasureFlowSet _instance;

        /// <summary>
        /// 获取检测步骤流程单例
        /// </summary>
        /// <returns></returns>
        public static MeasureFlowSet GetInstance()
        {
            if (_instance == null)
            {
                _instance = new MeasureFlowSet();
            }
            return _instance;
        }

        /// <summary>
        /// 创建检测步骤流程
        /// </summary>
        public MeasureFlowSet()
        {
            lock (LockForMeasureFlow)
            {
                this._MeasureFlow = new List<MeasureFlowItem>();
            }
        }

        /// <summary>
        /// 根据数据库配置加载检测流程集合
        /// </summary>
        /// <param name="toLoadSetID"></param>
        public void Init(int toLoadSetID)
        {
            // 加载和统计都在锁内，查询不会看到加载一半的流程集合
            lock (LockForMeasureFlow)
            {
                // The list is cleared and the count reset first, so a load that finds no rows
                // leaves an empty set with a count of 0.
                this._MeasureFlow.Clear();
                this.MeasureFlowCnt = 0;// 置为0

                // Selects tag rows whose ExpectSecs column equals the requested set ID and whose
                // step exists in SystemFlowConfigs, sorted by MeasureOrderIndex. Each row then
                // builds an item, which runs two more queries. Reading MeasureFlow inside this
                // lock works because C# locks are re-entrant on the same thread.
                DataTable dtLinks = FlowConfigs.GetDataFromConfigs("Select FlowStepTags.AutoID From FlowStepTags,SystemFlowConfigs Where FlowStepTags.FlowStepID = SystemFlowConfigs.AutoID and ExpectSecs='" + toLoadSetID + "' ORDER BY MeasureOrderIndex");
                if (dtLinks != null && dtLinks.Rows.Count > 0)
                {
                    int lastNodeID = -1;
                    for (int i = 0; i < dtLinks.Rows.Count; i++)
                    {
                        lastNodeID = Convert.ToInt32(dtLinks.Rows[i][0]);
                        MeasureFlowItem item = new MeasureFlowItem(lastNodeID);
                        this.MeasureFlow.Add(item);
                    }
                }
                // 统计同时段的检测项目
                var list = (from x in this.MeasureFlow where x.IsMeasureFlow select x).Where(x => x.RelyOnConfig == "").OrderBy(x => x.MeasureOrderIndex).ToList();
            
                // Counts groups of measuring steps that have no RelyOnConfig. A step whose channel
                // is not All skips past the rest of its order index, which the sort keeps
                // adjacent, and counts once, while each All step counts alone. E.g. indices 1(A),
                // 1(B), 2(All), 3(C) move i from 0 to 1, then to 2, then to 3, for a count of 3.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Channel != "All")
                    {
                        i = i + list.Where(x => x.MeasureOrderIndex == list[i].MeasureOrderIndex).Count() - 1;
                        this.MeasureFlowCnt += 1;
                    }
                    else
                    {
                        this.MeasureFlowCnt += 1;
                    }
                }

                // Adds the groups of measuring steps that carry a RelyOnConfig value, counted by
                // the same rule, so both kinds make up MeasureFlowCnt.
                list = (from x in this.MeasureFlow where x.IsMeasureFlow select x).Where(x => x.RelyOnConfig != "").OrderBy(x => x.MeasureOrderIndex).ToList();

                string filter = string.Empty;
                for (int i = 0; i < list.Count; i++)
                {
                    filter = list[i].RelyOnConfig;
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if (list[i].Channel != "All")
                        {
                            i = i + list.Where(x => x.MeasureOrderIndex == list[i].MeasureOrderIndex).Count() - 1;
                            this.MeasureFlowCnt += 1;
                        }
                        else
                        {
                            this.MeasureFlowCnt += 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 根据传入的顺序编号获取下一个检测步骤的组合序号
        /// </summary>
        /// <param name="curOrderIndex">当前检测步骤的序号</param>
        /// <returns>下一个检测步骤的序号集合</returns>
        public MeasureFlowItem[] GetNextMeasureFlow(int curOrderIndex)
        {
            // 查询期间流程集合不被重新加载
            lock (LockForMeasureFlow)
            {
                // 获取下个联调点
                if (this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex > curOrderIndex).Count() > 0)
                {
                    // Finds the smallest measuring order index above curOrderIndex and returns
                    // every measuring step at that index. E.g. with indices 1, 1 and 3 and a
                    // curOrderIndex of 1, it returns the index-3 steps. Passing a value below the
                    // first index starts from the beginning.
                    int nextOrderIndex = this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex > curOrderIndex).Min(x => x.MeasureOrderIndex);
                    return this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex == nextOrderIndex).ToArray();
                }

                // null, not an empty array, signals that no later measuring group exists.
                return null;
            }
        }

        /// <summary>
        /// 根据传入的顺序编号获取下一个恢复步骤的组合序号
        /// </summary>
        /// <param name="curOrderIndex">当前步骤的序号</param>
        /// <returns>下一个恢复步骤的序号集合</returns>
        public MeasureFlowItem[] GetNextRecoveryMeasureFlow(int curOrderIndex)
        {
            // 查询期间流程集合不被重新加载
            lock (LockForMeasureFlow)
            {
                // Raising any index below 19 to 19 limits the search to order indexes of 20 and
                // above, e.g. a curOrderIndex of 5 returns the group at the smallest index above
                // 19.
                if (curOrderIndex < 19)// 恢复步骤从20开始
                {
                    curOrderIndex = 19;
                }
                // 获取下个恢复点
                if (this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex > curOrderIndex).Count() > 0)
                {
                    int nextOrderIndex = this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex > curOrderIndex).Min(x => x.MeasureOrderIndex);
                    return this.MeasureFlow.Where(x => x.IsMeasureFlow).Where(x => x.MeasureOrderIndex == nextOrderIndex).ToArray();
                }

                return null;
            }
        }

        /// <summary>
        /// 根据传入的顺序编号获取下一个特殊检测点的组合序号
        /// </summary>
        /// <param name="curOrderIndex">当前步骤的序号</param>
        /// <param name="filter">过滤条件</param>
        /// <returns>下一个步骤的序号集合</returns>
        public MeasureFlowItem[] GetNextFlow(int curOrderIndex, string filter)
        {
            // 查询期间流程集合不被重新加载
            lock (LockForMeasureFlow)
            {
                // 获取下个联调点
                if (this.MeasureFlow.Where(x => x.IsMeasureFlow || x.RelyOnConfig == filter).Where(x => x.MeasureOrderIndex > curOrderIndex).Count() > 0)
                {
                    // Unlike GetNextMeasureFlow, steps that are not measuring steps also qualify
                    // when their RelyOnConfig equals filter. The result is every qualifying step
                    // at the next index, or null when there is none.
                    int nextOrderIndex = this.MeasureFlow.Where(x => x.IsMeasureFlow || x.RelyOnConfig == filter).Where(x => x.MeasureOrderIndex > curOrderIndex).Min(x => x.MeasureOrderIndex);
                    return this.MeasureFlow.Where(x => x.IsMeasureFlow || x.RelyOnConfig == filter).Where(x => x.MeasureOrderIndex == nextOrderIndex).ToArray();
                }

                return null;
            }
        }


    }
}
