/*
 * TenantInfo is an immutable holder: the Ttid passed to the constructor is returned unchanged.
 */
namespace Quantum.Framework.TenantWorkContexts
{
    /// <summary>
    /// 当前工作上下文的租户
    /// </summary>
    public interface ITenantInfo
    {
        string Ttid { get; }
    }

    public class TenantInfo : ITenantInfo
    {
        public TenantInfo(string ttid)
        {
            Ttid = ttid;
        }

        public string Ttid { get; }
    }
}
