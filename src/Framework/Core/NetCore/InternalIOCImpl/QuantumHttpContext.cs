/*
 * Wraps the current ASP.NET Core request behind IQuantumHttpContext so framework code can read
 * forms, query strings, headers, items and cookies without holding an HttpContext. The request is
 * looked up again from the root service provider on every access. Client IP, path, user agent and
 * HTTPS state come from the per-work-context IRequestSession instead of the raw request. Cookie
 * writes all go through SetCookie with options, which applies HTTPS rules, caps the expiry and may
 * rewrite an SSID cookie already queued in the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.WebApp;

namespace Quantum.Framework.Core.NetCore.InternalIOCImpl
{
    public class QuantumHttpContext : IQuantumHttpContext
    {
        /// <summary>
        /// Static, so the flag is shared by every instance; once DisableSessionCookie sets it to
        /// false, nothing shown here sets it back to true.
        /// </summary>
        private static bool _IsEnableSessionCookie = true;

        private readonly static string[] _HeaderRemoteAddress = new[]
        {
            "HTTP_X_FORWARDED_FOR",
            "X-Forwarded-For",
            "REMOTE_ADDR"
        };

        internal static void DisableSessionCookie() => _IsEnableSessionCookie = false;

        /// <summary>
        /// Resolved again on each access and null outside a request, which is why the members below
        /// use ?. and return null or do nothing when there is no request.
        /// </summary>
        public HttpContext HttpContext => QuantumContexts.Context.RootServiceProvider.GetRequiredService<IHttpContextAccessor>()?.HttpContext;

        /// <summary>
        /// Falls back to NullRequestSession.Instance when there is no work context or no registered
        /// session, so the readers built on it do not hit a null session.
        /// </summary>
        private IRequestSession RequestSession => QuantumContexts.Context.CurrentWorkContext?.Resolve<IRequestSession>() ?? NullRequestSession.Instance;

        public bool IsEnableSessionCookie()
        {
            return _IsEnableSessionCookie;
        }

        public void DeleteCookie(string query)
        {
            // Domain defaults come from SessionEx, the same source the two-argument SetCookie
            // uses, so a deletion matches a cookie written that way. A browser drops a cookie only
            // when the domain and path match.
            QuantumCookieOptions options = new QuantumCookieOptions();
            FrameWorkCore.Cache.SessionEx.SetCookieDomain(options);

            DeleteCookie(query, options);
        }

        public void DeleteCookie(string query, QuantumCookieOptions options)
        {
            var cookieOptions = new CookieOptions
            {
                Domain = options.Domain,
                HttpOnly = options.HttpOnly,
                Path = options.Path,
                Secure = options.Secure
            };
            HttpContext?.Response.Cookies.Delete(query, cookieOptions);
        }

        public string[] GetAllFormKeys()
        {
            // Request.Form throws when the request body is not form content, so callers should
            // check GetContentType first.
            return HttpContext?.Request.Form.Keys.ToArray();
        }

        public string[] GetAllQueryKeys()
        {
            return HttpContext?.Request.Query.Keys.ToArray();
        }

        public Stream GetBodyStream()
        {
            return HttpContext?.Request.Body;
        }

        public string GetContentType()
        {
            return HttpContext?.Request.ContentType;
        }

        public string GetCookie(string query)
        {
            return HttpContext?.Request.Cookies.ContainsKey(query) == true ? HttpContext?.Request.Cookies[query] : null;
        }

        public string GetFormString(string key)
        {
            // StringValues converts implicitly: several values are joined with commas, and a
            // missing key gives null.
            return HttpContext?.Request.Form[key];
        }

        public string GetHeaders(string key)
        {
            return HttpContext?.Request.Headers[key];
        }

        public string GetHost()
        {
            // Host only, without the port: "example.com:8080" gives "example.com".
            return HttpContext?.Request.Host.Host;
        }

        public object GetItems(string key)
        {
            return HttpContext?.Items[key];
        }

        public string GetQueryString(string key)
        {
            return HttpContext?.Request.Query[key];
        }

        public string GetRemoteIpAddress()
        {
            return RequestSession.ClientIp;
        }

        public string GetRequestPath()
        {
            return RequestSession.RequestPath;
        }

        public string GetUserAgent()
        {
            return RequestSession.UserAgent;
        }

        public string GetWebRootPath()
        {
            // Does not depend on the request, so it works when HasHttpContext is false.
            return FrameWorkCore.BaseClass.ServiceLocator.WebRootPath;
        }

        public bool HasHttpContext()
        {
            return HttpContext != null;
        }

        public bool IsHttps()
        {
            return RequestSession.IsHttps;
        }

        public void RemoveItems(string key)
        {
            HttpContext?.Items.Remove(key);
        }

        public void SetCookie(string key, string value, QuantumCookieOptions options)
        {
            // Once the response has started, headers can no longer change, so the cookie is
            // skipped without an error.
            if (HttpContext != null && !HttpContext.Response.HasStarted)
            {
                // Any exception in the body is caught and discarded, so a failed cookie write
                // never reaches the caller.
                try
                {
                    if (this.IsHttps())
                    {
                        // Changes the caller's options object, so Secure stays true on it after
                        // the call returns.
                        options.Secure = true;
                    }

                    var cookieOpts = new CookieOptions()
                    {
                        Domain = options.Domain,
                        HttpOnly = options.HttpOnly,
                        Path = options.Path,
                        Secure = options.Secure
                    };
                    if (this.IsHttps())
                    {
                        // Browsers accept SameSite=None only together with Secure, which the step
                        // above guarantees under HTTPS.
                        cookieOpts.SameSite = SameSiteMode.None;
                    }

                    if (options.TimeOut != null)
                    {
                        var timeOut = options.TimeOut.Value;
                        // Caps the lifetime at CacheManager.LongTimeSpan. A null TimeOut sets no
                        // Expires, so the browser keeps the cookie only for the session.
                        if (timeOut > FrameWorkCore.Cache.CacheManager.LongTimeSpan)
                            timeOut = FrameWorkCore.Cache.CacheManager.LongTimeSpan;
                        cookieOpts.Expires = DateTime.Now.Add(timeOut);
                    }

                    // 支持ssid的客户端情况
                    if (key.Equals("SSID", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // If an SSID cookie was already queued in this response, its value is
                        // rewritten in place so only one SSID header is sent; each queued cookie
                        // stays a header value of its own.
                        if (HttpContext.Response.Headers.TryGetValue("Set-Cookie", out var setCookieHeader))
                        {
                            var regOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled;
                            var pattern = "SSID=([^;]+?);";
                            // The StringValues header is joined into one comma-separated string
                            // for this check. The pattern needs a closing semicolon, so "SSID=abc;
                            // path=/" matches but a bare "SSID=abc" does not and falls through to
                            // Append.
                            if (Regex.Matches(setCookieHeader, pattern, regOptions).Count > 0)
                            {
                                // 替换Set-Cookie Ssid 值
                                setCookieHeader = setCookieHeader.Select(c => Regex.Replace(c, pattern, $"SSID={value};", regOptions)).ToArray();
                                HttpContext.Response.Headers["Set-Cookie"] = setCookieHeader;
                                // Returning here skips Append, so the SSID keeps the attributes of
                                // the earlier header, and the new expiry and SameSite are not
                                // applied.
                                return;
                            }
                        }
                    }

                    HttpContext.Response.Cookies.Append(key, value, cookieOpts);
                }
                catch (Exception)
                { }
            }
        }
        public void SetCookie(string key, string value)
        {
            if (HttpContext != null && !HttpContext.Response.HasStarted)
            {
                try
                {
                    QuantumCookieOptions options = new QuantumCookieOptions();
                    // Default options carry only the shared domain: session lifetime, no HttpOnly,
                    // the default path /.
                    FrameWorkCore.Cache.SessionEx.SetCookieDomain(options);

                    SetCookie(key, value, options);
                }
                catch (Exception)
                { }
            }
        }

        public void SetItems(string key, object obj)
        {
            // Has no ?. guard, so it throws when called outside a request.
            HttpContext.Items[key] = obj;
        }
    }
}
