/*
 * A one-field model holding only the warehouse's WH_GID.
 */
namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 会话中选中的仓库
    /// </summary>
    public class DTO_WMS_WAREHOUSE_INFO
    {
        public string WH_GID { get; set; }
    }
}
