namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// 表格按钮的顺序
    /// </summary>
    public class MenuButtonSort
    {
        /// <summary>
        /// 按钮名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 原顺序
        /// </summary>
        public int OldSort { get; set; }

        /// <summary>
        /// 新顺序
        /// </summary>
        public int NewSort { get; set; }

        /// <summary>
        /// 是否置顶
        /// </summary>
        public bool IsTop { get; set; }
    }
}
