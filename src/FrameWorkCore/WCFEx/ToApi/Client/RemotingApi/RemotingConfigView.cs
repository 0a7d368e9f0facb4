/*
 * Holds a remote service's API address and a UseApi flag as plain data.
 */
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Client.RemotingApi
{
    /// <summary>
    /// 远程服务的调用地址
    /// </summary>
    public class RemotingConfigView
    {
        public string ApiUrl { get; set; }

        public bool UseApi { get; set; }
    }
}
