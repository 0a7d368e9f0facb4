namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 规则设置的一行：字段、操作符、值、与上一行的逻辑关系及所属分组
    /// </summary>
    public class RuleSetValue
    {
        /// <summary>
        /// 排序
        /// </summary>
        public int SortId { get; set; }

        /// <summary>
        /// 分组，同一分组的相邻行用括号括起
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// 字段名
        /// </summary>
        public string FiledValue { get; set; }

        /// <summary>
        /// 与上一行的逻辑关系：and / Or
        /// </summary>
        public string Logic { get; set; }

        /// <summary>
        /// 操作符
        /// </summary>
        public string Op { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Val { get; set; }
    }
}
