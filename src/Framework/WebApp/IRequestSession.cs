namespace Quantum.Framework.WebApp
{
    /// <summary>
    /// 请求Session: what the current request says about its caller.
    /// </summary>
    public interface IRequestSession
    {
        string ClientIp { get; }

        bool IsHttps { get; }

        string RequestPath { get; }

        string UserAgent { get; }

        string HostWithScheme { get; }

        string LogTransId { get; }
    }

    /// <summary>
    /// The session used when there is no request: every value empty.
    /// </summary>
    public sealed class NullRequestSession : IRequestSession
    {
        public static IRequestSession Instance { get; } = new NullRequestSession();

        private NullRequestSession()
        {
        }

        public string ClientIp => null;

        public bool IsHttps => false;

        public string RequestPath => null;

        public string UserAgent => null;

        public string HostWithScheme => null;

        public string LogTransId => null;
    }
}
