namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 自定义字段设置行（缓存于 TTID + "_UdfRecordSetLine"）
    /// </summary>
    public class UdfRecordSetLine
    {
        /// <summary>
        /// 所属类型（类型全名, 程序集名）
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// 字段名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否在查询中显示（1：是）
        /// </summary>
        public int IsShowInQuery { get; set; }
    }
}
