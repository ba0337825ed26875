/*
 * Models one node of a flow configuration, stored as a row of SystemFlowConfigs, with child nodes
 * linked by their AutoID values in a star-delimited string. An AutoID of -1 marks a node that is
 * not yet in the database: the parameterless constructor and a failed load both leave this value.
 * Save then inserts the node and replaces -1 with the new row ID, and later calls to Save update
 * that row. AddLeaf and DeleteLeaf edit the link string and save at once, and Delete refuses to
 * remove a node that any row still lists as a child.
 */
using System;
using System.Data;

namespace Business.DeviceInfors.PLC
{
    /// <summary>
    /// 流程中某一个节点
    /// </summary>
    public class FlowSteps
    {
        /// <summary>
        /// 数据库该流程步骤逻辑ID：可新增为-1
        /// </summary>
        public int AutoID { get; set; }

        /// <summary>
        /// 流程步骤的名称
        /// </summary>
        public string FlowStepName { get; set; }

        /// <summary>
        /// 流程类型
        /// </summary>
        public FlowType FlowStepType { get; set; }

        /// <summary>
        /// 该流程配置所需设备板
        /// </summary>
        public FlowBoardType FlowStepBord { get; set; }
        
        /// <summary>
        /// 流程启动标签位置
        /// </summary>
        public string FlowStepStart { get; set; }

        /// <summary>
        /// 流程启动标签，保持时间（毫秒）
        /// </summary>
        public int FlowStepLasted { get; set; }

        /// <summary>
        /// 流程结束标签位置
        /// </summary>
        public string FlowStepEnd { get; set; }

        /// <summary>
        /// 后续节点配置的AutoID，格式：*节点*节点*
        /// </summary>
        public string FlowStepLeaves { get; set; }

        /// <summary>
        /// 流程节点之间配置的分隔符
        /// </summary>
        public static char FlowStepLeafSperator { get { return '*'; } }

        /// <summary>
        /// 创建新的流程节点配置，后续需要调用Save保存到数据库
        /// </summary>
        public FlowSteps()
        {
            this.AutoID = -1;
        }

        /// <summary>
        /// 根据数据中的流程ID，查询流程配置，并创建该类
        /// </summary>
        /// <param name="StepID"></param>
        public FlowSteps(int StepID)
        {
            // The node loads only when exactly one row matches; otherwise AutoID stays -1 and
            // every other property keeps its default.
            DataTable dt = FlowConfigs.GetDataFromConfigs("Select * From SystemFlowConfigs Where AutoID =" + StepID);
            if (dt != null && dt.Rows.Count == 1)
            {
                this.AutoID = StepID;
                this.FlowStepName = dt.Rows[0]["FlowName"].ToString();
                this.FlowStepType = (FlowType)Convert.ToInt32(dt.Rows[0]["FlowType"]);
                this.FlowStepBord = (FlowBoardType)Convert.ToInt32(dt.Rows[0]["FlowBord"]);
                this.FlowStepStart = dt.Rows[0]["FlowStart"].ToString();
                this.FlowStepLasted = Convert.ToInt32(dt.Rows[0]["FlowLasted"]);
                this.FlowStepEnd = dt.Rows[0]["FlowEnd"].ToString();
                this.FlowStepLeaves = dt.Rows[0]["FlowStepLeaves"].ToString();
                // 确保该类型正确
                if (this.FlowStepBord != FlowBoardType.CommonBord && this.FlowStepBord != FlowBoardType.FlowPathBord && this.FlowStepBord != FlowBoardType.MeasureBord_I)
                {
                    // Any board value other than the three accepted ones is replaced by
                    // FlowPathBord, including an integer that matches no enum member.
                    this.FlowStepBord = FlowBoardType.FlowPathBord;
                }
            }
            else
            {
                this.AutoID = -1;
            }
        }

        /// <summary>
        /// Doubles single quotes for use inside quoted SQL literals; null stays null and is
        /// concatenated as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 保存当前流程节点配置
        /// </summary>
        /// <returns>保存成功或不成功</returns>
        public bool Save()
        {
            string sqlCmd = string.Empty;
            // The insert and last_insert_rowid run in one command text, so the query returns the
            // SQLite row ID of the new row. Storing that ID in AutoID makes the next Save take the
            // update branch. A result without exactly one row returns false and leaves AutoID at
            // -1.
            if (this.AutoID == -1)
            {
                // 新增
                sqlCmd = "Insert into SystemFlowConfigs(FlowName,FlowType,FlowBord,FlowStart,FlowLasted,FlowEnd,FlowStepLeaves) values" +
                    " ('" + EscapeSql(this.FlowStepName) + "','" + (int)this.FlowStepType + "','" + (int)this.FlowStepBord + "','" + EscapeSql(this.FlowStepStart) +
                    "','" + this.FlowStepLasted + "','" + EscapeSql(this.FlowStepEnd) + "','" + EscapeSql(this.FlowStepLeaves) + "');Select last_insert_rowid();";
                // 记录新增的ID，再次保存时修改该记录
                DataTable dt = FlowConfigs.GetDataFromConfigs(sqlCmd);
                if (dt == null || dt.Rows.Count != 1)
                {
                    return false;
                }
                this.AutoID = Convert.ToInt32(dt.Rows[0][0]);
                return true;
            }
            else
            {
                // Rewrites every column of the row identified by AutoID; the numeric fields are
                // written as quoted literals, like the text fields.
                sqlCmd = "Update SystemFlowConfigs Set FlowName='" + EscapeSql(this.FlowStepName) + "',FlowType='" + (int)this.FlowStepType + "',FlowBord='" + (int)this.FlowStepBord +
                    "',FlowStart='" + EscapeSql(this.FlowStepStart) + "',FlowLasted='" + this.FlowStepLasted + "',FlowEnd='" + EscapeSql(this.FlowStepEnd) +
                    "',FlowStepLeaves='" + EscapeSql(this.FlowStepLeaves) + "' where AutoID = " + this.AutoID;
            }
            return FlowConfigs.DoConfigOperate(sqlCmd);
        }

        /// <summary>
        /// 在数据库中删除该配置节点
        /// </summary>
        /// <returns>是否能成功删除</returns>
        public bool Delete()
        {
            // A node that was never saved has nothing to remove, so it reports success.
            if (this.AutoID == -1)
            {
                return true;
            }
            // The separators around the ID make LIKE match whole entries: for AutoID 5 it matches
            // *3*5* but not *15*. Any row that still lists this node as a child blocks the delete,
            // including this node's own row.
            string cntCmd = " Select Count(*) From SystemFlowConfigs Where FlowStepLeaves like '%*" + this.AutoID + "*%'";
            int cnt = Convert.ToInt32(FlowConfigs.GetSingle(cntCmd));
            if (cnt > 0)
            {
                return false;
            }
            else
            {
                return FlowConfigs.DoConfigOperate("Delete From SystemFlowConfigs Where AutoID = " + this.AutoID);
            }
        }

        /// <summary>
        /// 删除该流程节点的其中一条分支
        /// </summary>
        /// <param name="LeafID">分支的ID</param>
        /// <returns>是否修改成功</returns>
        public bool DeleteLeaf(int LeafID)
        {
            // Replaces every *ID* entry with a single separator, e.g. removing 5 turns *3*5*7*
            // into *3*7* and turns *5* into *. Requires FlowStepLeaves to be non-null, which holds
            // for nodes loaded from the database.
            this.FlowStepLeaves = this.FlowStepLeaves.Replace(FlowSteps.FlowStepLeafSperator.ToString() + LeafID + FlowSteps.FlowStepLeafSperator.ToString(), FlowSteps.FlowStepLeafSperator.ToString());
            return this.Save();
        }

        /// <summary>
        /// 为当前流程添加一个分支
        /// </summary>
        /// <param name="leaf">分支的流程节点类</param>
        /// <returns>是否修改成功</returns>
        public bool AddLeaf(FlowSteps leaf)
        {
            // An empty list first gets the leading separator, so adding 4 and then 9 gives *4* and
            // then *4*9*. Duplicates are not checked, and a leaf that has not been saved is added
            // as -1.
            if (string.IsNullOrEmpty(this.FlowStepLeaves))
            {
                this.FlowStepLeaves = FlowSteps.FlowStepLeafSperator.ToString();
            }
            this.FlowStepLeaves = this.FlowStepLeaves + leaf.AutoID + FlowSteps.FlowStepLeafSperator.ToString();
            return this.Save();
        }
    }
}
