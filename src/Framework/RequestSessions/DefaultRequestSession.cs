/*
 * Each property reads the current HttpContext through the accessor at the moment it is used, so
 * one instance reports whichever request is current on the calling flow. With no current
 * HttpContext, every member returns null, except IsHttps, which returns false.
 */
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Quantum.Framework.WebApp;

namespace Quantum.Framework.RequestSessions
{
    /// <summary>
    /// 请求Session read from the current HttpContext; the client IP is the first X-Forwarded-For
    /// address when a proxy sent one, else the connection's address (IPv4-mapped addresses as IPv4).
    /// </summary>
    public class DefaultRequestSession : IRequestSession
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public DefaultRequestSession(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// This is read fresh on each use and never cached, so its values follow the current
        /// request rather than the one at construction.
        /// </summary>
        protected HttpContext HttpContext => _httpContextAccessor.HttpContext;

        public virtual string ClientIp
        {
            get
            {
                var request = HttpContext?.Request;
                if (request == null)
                {
                    return null;
                }
                string forwarded = request.Headers["X-Forwarded-For"];
                if (!string.IsNullOrWhiteSpace(forwarded))
                {
                    return forwarded.Split(',').First().Trim();
                }
                IPAddress remote = HttpContext.Connection.RemoteIpAddress;
                if (remote != null && remote.IsIPv4MappedToIPv6)
                {
                    remote = remote.MapToIPv4();
                }
                return remote?.ToString();
            }
        }

        public virtual bool IsHttps => HttpContext?.Request.IsHttps ?? false;

        public virtual string RequestPath => HttpContext?.Request.Path.Value;

        public virtual string UserAgent => HttpContext?.Request.Headers["User-Agent"].ToString();

        public virtual string HostWithScheme => HttpContext == null ? null : $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}";

        /// <summary>
        /// This is always null here; it is virtual, so a subclass can supply its own value.
        /// </summary>
        public virtual string LogTransId => null;
    }
}
