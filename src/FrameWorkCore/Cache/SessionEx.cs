using System;
using System.Collections.Generic;
using Quantum.Framework.Core.StandardLib.InternalIOC;

namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// The request's session: a session id kept in a cookie, and the session's values in a Redis
    /// hash "Session:{id}" of the shared cache, so any instance on the same Redis reads them.
    /// Each value is one field of the hash; the hash expires after SessionTimeout without use.
    /// </summary>
    public class SessionEx
    {
        internal const string SessionCookieName = "QtSessionId";
        private const string SessionItemKey = "__QtSessionId";
        internal static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(20);

        private readonly IQuantumHttpContext _httpContext = QuantumHttpContextFactory.Context;

        private SessionEx()
        {
        }

        /// <summary>
        /// A new instance bound to the current request on each call.
        /// </summary>
        public static SessionEx NewInstanceEachCall => new SessionEx();

        /// <summary>
        /// Sets the cookie domain shared by the program's cookies from the setting
        /// AppSetting:CookieDomain; without it the cookie belongs to the request's host.
        /// </summary>
        public static void SetCookieDomain(QuantumCookieOptions options)
        {
            var domain = ServerSetting.AppSettings?["CookieDomain"];
            if (!string.IsNullOrWhiteSpace(domain))
            {
                options.Domain = domain.Trim();
            }
        }

        /// <summary>
        /// The session id of the request; with create, a new id is issued in the session cookie
        /// when the request has none. Without a request, or with session cookies disabled and no
        /// cookie, there is no session.
        /// </summary>
        private string GetSessionId(bool create)
        {
            if (!_httpContext.HasHttpContext()) return null;
            var id = _httpContext.GetItems(SessionItemKey) as string ?? _httpContext.GetCookie(SessionCookieName);
            if (string.IsNullOrEmpty(id) && create && _httpContext.IsEnableSessionCookie())
            {
                id = Guid.NewGuid().ToString("N");
                var options = new QuantumCookieOptions { HttpOnly = true };
                SetCookieDomain(options);
                _httpContext.SetCookie(SessionCookieName, id, options);
                _httpContext.SetItems(SessionItemKey, id);
            }
            return string.IsNullOrEmpty(id) ? null : id;
        }

        private static string SessionKey(string id) => "Session:" + id;

        /// <summary>
        /// 读取 Session 值, 不存在时返回默认值
        /// </summary>
        public T GetSession<T>(string key)
        {
            var id = GetSessionId(false);
            if (id == null) return default;
            var cache = CacheManager.GetCache();
            var value = cache.GetHash<T>(SessionKey(id), key);
            cache.Expire(SessionKey(id), SessionTimeout);
            return value;
        }

        /// <summary>
        /// 写入 Session 值
        /// </summary>
        public void SetSession<T>(string key, T value)
        {
            var id = GetSessionId(true);
            if (id == null) return;
            CacheManager.GetCache().SetHash(SessionKey(id), new Dictionary<string, T> { [key] = value }, DateTime.Now.Add(SessionTimeout));
        }
    }
}
