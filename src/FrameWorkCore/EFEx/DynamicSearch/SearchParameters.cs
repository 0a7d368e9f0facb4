namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    /// <summary>
    /// 查询参数 posted by a grid: its paging.
    /// </summary>
    public class SearchParameters
    {
        public PageInfo PageInfo { get; set; } = new PageInfo();
    }

    /// <summary>
    /// 分页信息; IsGetTotalCount asks for the total row count as well (a longer query).
    /// </summary>
    public class PageInfo
    {
        public int PageSize { get; set; }

        public bool IsGetTotalCount { get; set; }
    }
}
