namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 查询表格一列的显示设置
    /// </summary>
    public class UdfDisplayForQuery
    {
        /// <summary>
        /// 类型名
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// 属性名
        /// </summary>
        public string PropName { get; set; }

        /// <summary>
        /// 顺序
        /// </summary>
        public int SortID { get; set; }

        /// <summary>
        /// 是否隐藏（1：是）
        /// </summary>
        public int IsHidden { get; set; }

        /// <summary>
        /// 是否冻结（1：是）
        /// </summary>
        public int IsForzen { get; set; }
    }
}
