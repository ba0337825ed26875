/*
 * Loads one FlowStepTags row by its AutoID and binds it to the flow node it names, which the
 * FlowSteps constructor loads with a second query.
 */
using System;
using System.Data;

namespace Business.DeviceInfors.PLC
{
    public class MeasureFlowItem
    {
        public FlowSteps FlowStep { get; set; }

        public string Channel { get; set; }
        
        public bool IsMeasureFlow { get; set; }

        public int MeasureOrderIndex { get; set; }

        public int AutoID { get; private set; }

        public int ExpectSecs { get; set; }

        public string RelyOnConfig { get; private set; }

        public MeasureFlowItem(int autoID)
        {
            DataTable dt = FlowConfigs.GetDataFromConfigs("Select FlowStepID,IsMeasureItem,MeasureOrderIndex,ChannelTag,RelyOnConfig,ExpectSecs From FlowStepTags Where AutoID =" + autoID);
            // When no single row matches, AutoID is -1, FlowStep and RelyOnConfig stay null, and
            // the numeric fields stay zero.
            if (dt != null && dt.Rows.Count == 1)
            {
                this.AutoID = autoID;
                this.FlowStep = new FlowSteps(Convert.ToInt32(dt.Rows[0]["FlowStepID"]));
                // Only the stored value 1 marks a measuring step; any other integer gives false.
                this.IsMeasureFlow = Convert.ToInt32(dt.Rows[0]["IsMeasureItem"]) == 1 ? true : false;
                this.MeasureOrderIndex = Convert.ToInt32(dt.Rows[0]["MeasureOrderIndex"]);
                this.Channel = dt.Rows[0]["ChannelTag"].ToString();
                this.RelyOnConfig = dt.Rows[0]["RelyOnConfig"].ToString();
                this.ExpectSecs = Convert.ToInt32(dt.Rows[0]["ExpectSecs"]);
            }
            else
            {
                this.AutoID = -1;
            }
        }

    }
}
