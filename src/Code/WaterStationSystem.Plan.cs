/*
 * Finds the measurement plan whose StartHour equals the current local hour and maps the first
 * matching row to a MeasurePlan, or returns null when no row matches.
 */
using System;
using System.Data;
using DBUtility;

namespace Business
{
    /// <summary>
    /// 总体调度系统：测量计划
    /// </summary>
    public partial class WaterStationSystem
    {
        /// <summary>
        /// 获取当前整点应执行的测量计划，无计划返回null
        /// </summary>
        /// <returns></returns>
        public MeasurePlan GetCurrentPlan()
        {
            DataTable dt = DbHelperSQL.Query("Select MeaItems,MeasureChannel From MeasurePlan Where StartHour = " + DateTime.Now.Hour).Tables[0];
            if (dt == null || dt.Rows.Count == 0)
                return null;
            MeasurePlan plan = new MeasurePlan();
            plan.MeaEleIDS = Convert.ToString(dt.Rows[0]["MeaItems"]);
            // The column holds an enum member name; Enum.Parse throws on an empty or unknown name.
            plan.MeasureChannel = (MeasureChannelEn)Enum.Parse(typeof(MeasureChannelEn), Convert.ToString(dt.Rows[0]["MeasureChannel"]));
            return plan;
        }
    }
}
