namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 自定义按钮的过滤规则（缓存于 TTID + "_UdfButtonFilters" 的哈希，字段为过滤GUID）
    /// </summary>
    public class UdfButtonFilterRule
    {
        /// <summary>
        /// 排序
        /// </summary>
        public int SORTID { get; set; }

        /// <summary>
        /// 分组
        /// </summary>
        public string GROUPS { get; set; }

        /// <summary>
        /// 字段名
        /// </summary>
        public string FIELD_NAME { get; set; }

        /// <summary>
        /// 逻辑：and / Or
        /// </summary>
        public string LOGIC { get; set; }

        /// <summary>
        /// 操作符
        /// </summary>
        public string QUERY_METHOD { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string FILED_VALUE { get; set; }
    }
}
