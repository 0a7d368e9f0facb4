namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 简单的 JSON 应答: 成功标志与消息(或数据)
    /// </summary>
    public class SimpleJsonData
    {
        public bool Flag { get; set; }

        public object Msg { get; set; }
    }
}
