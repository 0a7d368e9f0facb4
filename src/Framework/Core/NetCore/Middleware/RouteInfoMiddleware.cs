/*
 * Answers a single path, /ListAllRouteInfo, with a JSON list of MVC controllers and their actions,
 * and hands every other request to the next middleware. The client sends its last known
 * resourceVersion. If that matches the server's version string, the reply is a short
 * isChanged:false body. Otherwise the full route list is returned with isChanged:true and the
 * current version. The list is built on first need under a lock and kept in a static field shared
 * by all instances, so later requests reuse the same JSON.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Quantum.Framework.Core.StandardLib.ScmRuntimes;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.Middleware
{
    /// <summary>
    /// 路由资源管理类
    /// </summary> 
    public class RouteInfoMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IScmRuntime _scmRuntime;

        /// <summary>
        /// RouteInfoMiddleware
        /// </summary>
        /// <param name="next"></param>
        /// <param name="scmRuntime"></param>
        public RouteInfoMiddleware(
            RequestDelegate next,
            IScmRuntime scmRuntime
)
        {
            _next = next;
            _scmRuntime = scmRuntime;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            //判断url
            if (!context.Request.Path.Equals("/ListAllRouteInfo"))
            {
                //不是RouteInfo 动作直接轉交给下一個中間件處理
                await _next(context);
                return;
            }
            //开始处理相关的逻辑，这就是ListAllRouteInfo的逻辑处理
            var requestRescource = context.Request.Query["resourceVersion"].FirstOrDefault(); // 版本
            // A null version string becomes "OK", so a client sending resourceVersion=OK would get
            // the short unchanged reply.
            var serverRescource = _scmRuntime.ServerEnvironment.GetVersionString() ?? "OK";
            // isChanged stays false only for the short reply below and is set to true before the
            // full route list is written.
            var isChanged = false;
            //版本不同则进行路由数据管理
            if (!(string.IsNullOrWhiteSpace(requestRescource) || string.IsNullOrWhiteSpace(serverRescource)
                || !serverRescource.Equals(requestRescource, StringComparison.OrdinalIgnoreCase)))
            {
                //[%trans("Quantum.Framework.Core.NetCore","RouteInfoMiddleware","aH2an2YH9wq5w8DY-p-Z:版本相同的情况下不用再计算路由信息%")]
                var data = "{\"isChanged\":" + isChanged.ToString().ToLower() + " ,\"resourceVersion\":\"" + serverRescource + "\"}";
                // This path is reached only when both versions are non-blank and equal ignoring
                // case. For example, client "1.2" and server "1.2" produce {"isChanged":false
                // ,"resourceVersion":"1.2"}.
                await context.Response.WriteAsync(data);
                return;
            }

            // The outer check skips the lock once the JSON exists. The inner check stops a thread
            // that waited on the lock from building it a second time.
            if (string.IsNullOrWhiteSpace(_AllRouteJson))
            {
                lock (routeJsonLock)
                {
                    if (string.IsNullOrWhiteSpace(_AllRouteJson))
                    {
                        //[%trans("Quantum.Framework.Core.NetCore","RouteInfoMiddleware","_wuQunmM9P62fzTtC1-h:收集路由信息%")]
                        var actionDescriptorCollection = context.RequestServices.GetRequiredService<IActionDescriptorCollectionProvider>();

                        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                        stopwatch.Start(); //  开始监视代码运行时间
                        // Descriptors are grouped by controller name. Each group's description
                        // comes from the XML summary of its first action's controller type, passed
                        // through SafeLeft(20), and httpTemplate is built from the controller and
                        // action names rather than from route attributes.
                        var list = actionDescriptorCollection.ActionDescriptors.Items.Where(x => x is ControllerActionDescriptor)
                            .Select(x => (ControllerActionDescriptor)x)
                            .GroupBy(x => x.ControllerName).Select(x => new
                            {
                                controllerName = x.Key,
                                describe = XmlCommentHelper.GetXmlCommentDescribe(x.FirstOrDefault().ControllerTypeInfo, "summary").SafeLeft(20),
                                actions = x.Select(a => new
                                {
                                    actionName = a.ActionName,
                                    describe = XmlCommentHelper.GetXmlCommentDescribe(a.MethodInfo, "summary").SafeLeft(20),
                                    httpTemplate = "/" + a.ControllerName + "/" + a.ActionName
                                }).ToList()
                            }).ToList();
                        stopwatch.Stop(); //  停止监视
                        // The static field is assigned only after serialization finishes, so the
                        // outer check sees either no value or the complete JSON.
                        _AllRouteJson = JsonConvert.SerializeObject(new { controllers = list });
                    }
                }
            }

            context.Response.ContentType = "application/json";
            isChanged = true;
            var result = ",\"isChanged\":" + isChanged.ToString().ToLower() + " ,\"resourceVersion\":\"" + serverRescource + "\"}";
            // The closing brace of the cached object is dropped and the version fields are
            // appended. For example, {"controllers":[...]} becomes
            // {"controllers":[...],"isChanged":true ,"resourceVersion":"1.2"}, and the cached
            // string itself stays unchanged.
            var res = new StringBuilder(_AllRouteJson).Remove(_AllRouteJson.Length - 1, 1).Append(result);
            await context.Response.WriteAsync(res.ToString());
        }

        /// <summary>
        /// 锁对象
        /// </summary>
        static object routeJsonLock = new object();

        /// <summary>
        /// _AllRouteJson
        /// </summary>
        static string _AllRouteJson;

    }
}
