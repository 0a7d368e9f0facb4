/*
 * Middleware that reads the request body before the rest of the pipeline runs. When the body is a
 * JSON object with a non-empty token property, it calls UserContext.GetLoginUser with that value
 * so the login user is loaded before later handlers run. It never blocks a request: every failure
 * is swallowed and the next delegate always runs.
 */
using Quantum.Framework.Extensions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.Middleware {
    /// <summary>
    /// 仅针对OpenApi和WebApi的认证中间件，不影响MVC
    /// </summary>
    public class AuthenticateOnlyForWebApiMiddleware {
        /// <summary>
        /// https://learn.microsoft.com/zh-cn/aspnet/core/fundamentals/middleware/?view=aspnetcore-7.0#use-run-and-map
        /// </summary>
        /// <param name="next"></param>
        private readonly RequestDelegate _Next;
        public AuthenticateOnlyForWebApiMiddleware(RequestDelegate next) {
            _Next = next;
        }

        public async Task Invoke(HttpContext context) {
            try {
                //只是为了提前获取登录用户并放入用户上下文
                string mBodyString = await context.Request.ReadBody();
                string mToken = TryGetToken(mBodyString);
                if (!string.IsNullOrWhiteSpace(mToken)) {
                    UserContext.GetLoginUser(mToken);
                }
            }
            catch (Exception) {
            }
            await _Next.Invoke(context);
        }

        private string TryGetToken(string mBodyString) {
            // The string checks are a cheap filter before parsing. The JObject lookup itself is
            // case-sensitive, so a body with only "Token" passes the filter but yields no token,
            // and null is returned.
            if (!string.IsNullOrWhiteSpace(mBodyString) && mBodyString.StartsWith("{") && mBodyString.EndsWith("}") && mBodyString.Contains("token", StringComparison.OrdinalIgnoreCase)) {
                try {
                    string value = JObject.Parse(mBodyString)["token"].Value<string>();
                    if (!string.IsNullOrEmpty(value)) {
                        return value;
                    }
                }
                catch (Exception) {
                }
            }
            return null;
        }
    }
}
