namespace DBUtility
{
    /// <summary>
    /// 补测计划中的监测项目
    /// </summary>
    public class Element
    {
        /// <summary>
        /// 监测项目ID
        /// </summary>
        public int EleID { get; set; }

        public Element(int eleID)
        {
            this.EleID = eleID;
        }
    }
}
