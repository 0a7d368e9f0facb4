/*
 * Middleware that writes one request log entry per routed controller action. It first initialises
 * a transaction id, then lets requests with no route endpoint, and actions marked IgnoreLogging,
 * pass through unlogged. For the rest it tags the request as API, MVC or WEBSRV and collects the
 * decoded query string and a text form of the body. It may replace the transaction id with an rid
 * value from the body or form, then times the downstream pipeline. The entry is written in a
 * finally block, so failed requests are logged too, after the exception itself has been logged and
 * rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using Quantum.Framework.Extensions;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Quantum.FrameWorkCore.Middleware {
    public class LogMiddleware {
        /// <summary>
        /// https://learn.microsoft.com/zh-cn/aspnet/core/fundamentals/middleware/?view=aspnetcore-7.0#use-run-and-map
        /// </summary>
        /// <param name="next"></param>
        private readonly RequestDelegate _Next;
        public LogMiddleware(RequestDelegate next) {
            _Next = next;
        }

        public async Task Invoke(HttpContext context) {
            LogEx.InitTransactionId(false);
            var endpoint = context.Features.Get<IEndpointFeature>()?.Endpoint;
            // A null endpoint, where routing found no match, also takes this branch, so no timing
            // or log entry is produced.
            if (endpoint is not RouteEndpoint routeEndpoint) {
                await _Next.Invoke(context);
                return;
            }

            //获取终结点路由描述信息 1024 用于日志跟踪，
            var mApiAttri = routeEndpoint.Metadata.GetMetadata<ApiControllerAttribute>();
            var controllerActionDescriptor = routeEndpoint.Metadata.GetMetadata<ControllerActionDescriptor>();
            if (controllerActionDescriptor.CheckCustomAttributesExist<IgnoreLogging>(false)) {
                await _Next.Invoke(context);
                return;
            }

            Stopwatch mWatch = Stopwatch.StartNew();
            // The tag comes from ApiController metadata, and an endpoint whose display name is
            // "SoapCore" overrides it to WEBSRV.
            string mInfoTag = mApiAttri != null ? "API" : "MVC";
            if (endpoint.DisplayName == "SoapCore") {
                mInfoTag = "WEBSRV";
            }
            // This gives e.g. "Order/Get", or the raw request path when there is no controller
            // descriptor.
            string mActionPath = controllerActionDescriptor != null ? controllerActionDescriptor.ControllerName + "/" + controllerActionDescriptor.ActionName : context.Request.Path.Value;
            string mQueryString = HttpUtility.UrlDecode(context.Request.QueryString.Value);
            string mBodyString = await ReadBodyAsync(context.Request);
            // The body is read before the downstream pipeline runs, so the rid-based transaction
            // id is in place for everything logged during the request.
            TrySetTransactionID(context.Request, mBodyString);
            // An example result is "BeginRequestAPI,Q:[?id=5],B:[{"rid":"x"}]". The query part
            // keeps its leading "?".
            string mMessageContent = "BeginRequest" + mInfoTag;
            if (!string.IsNullOrEmpty(mQueryString)) {
                mMessageContent += ",Q:[" + mQueryString + "]";
            }
            if (!string.IsNullOrEmpty(mBodyString)) {
                mMessageContent += ",B:[" + mBodyString + "]";
            }
            try {
                await _Next.Invoke(context);
            }
            catch (Exception ex) {
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                throw;
            }
            finally {
                mWatch.Stop();
                LogEx.LogRequest(mMessageContent, "EndRequest" + mInfoTag, mActionPath, mWatch.ElapsedMilliseconds);
            }
        }

        #region Private Function
        /// <summary>
        /// The JSON branch looks up "rid" case-sensitively. The form is consulted only when the
        /// body does not pass the JSON filter. Form bodies rendered by ReadBodyAsync look like
        /// "a=1&amp;b=2" and never start with "{", so they always reach the form branch.
        /// </summary>
        private void TrySetTransactionID(HttpRequest Request, string? mBodyString) {
            if (!string.IsNullOrWhiteSpace(mBodyString) && mBodyString.StartsWith("{") && mBodyString.EndsWith("}") && mBodyString.Contains("rid", StringComparison.OrdinalIgnoreCase)) {
                try {
                    string value = JObject.Parse(mBodyString)["rid"].Value<string>();
                    if (!string.IsNullOrWhiteSpace(value)) {
                        LogEx.SetTransactionId(value);
                    }
                }
                catch (Exception) {
                }
            }
            else if (Request.HasFormContentType && Request.Form.TryGetValue("rid", out var ridValue) && !string.IsNullOrWhiteSpace(ridValue)) {
                LogEx.SetTransactionId(ridValue);
            }
        }

        /// <summary>
        /// 默认上限大小为1M，参见：Microsoft.AspNetCore.Http.DefaultHttpRequest.Body定义
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Task<string?> ReadBodyAsync(HttpRequest request) {
            //过滤掉字节数为空的情形
            if ((request.ContentLength ?? 0) > 0) {
                // Form fields are rendered as "key=value" joined by "&", and multi-value fields
                // appear comma-joined, e.g. "a=1&tag=x,y". A form carrying only files yields null,
                // so file contents never reach the log.
                if (request.HasFormContentType && (request.Form.Count > 0 || request.Form.Files.Count > 0)) {
                    if (request.Form.Count > 0) {
                        string formAsString = string.Join("&", request.Form.Select(item => $"{item.Key}={item.Value}"));
                        return Task.FromResult((string?)formAsString);
                    }
                    return Task.FromResult((string?)null);
                }
                else {
                    return request.ReadBody();
                }
            }
            // A missing ContentLength (e.g. a chunked body) or a length of zero gives null, so
            // such bodies are not logged.
            return Task.FromResult((String)null);
        }
        #endregion
    }
}
