/*
 * Appends a page-specific script to HTML responses after the rest of the pipeline has run, but
 * only for a fixed set of system IDs. Scripts are keyed by lower-case "controller/action" in a map
 * that is rebuilt from PageJsCache at most once a minute through IMemoryCache. Any failure is
 * logged and does not reach the client.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Quantum.Framework.Core.NetCore.WebUI.UDF;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.Middleware
{
    /// <summary>
    /// 在html模板底部添加script，实际使用时往往需要通过服务器拿取配置后才能插入脚本，所以使用该中间件进行脚本的插入
    /// </summary>
    public class ScriptMiddleware
    {
        private readonly RequestDelegate _Next;
        private readonly IMemoryCache _memoryCache;

        private readonly IQuantumAppHostConfig _quantumAppHostConfig;
        /// <summary>
        /// Supplies both the memory-cache key and the full page-to-script map loaded on a cache
        /// miss.
        /// </summary>
        private PageJsCache _pageJsCache;
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="next"></param>
        /// <param name="memoryCache"></param>
        /// <param name="quantumAppHostConfig"></param>
        /// <param name="pageJsCache"></param>
        public ScriptMiddleware(RequestDelegate next,
            IMemoryCache memoryCache,
            IQuantumAppHostConfig quantumAppHostConfig,
            PageJsCache pageJsCache)
        {
            _Next = next;
            _memoryCache = memoryCache;
            _quantumAppHostConfig = quantumAppHostConfig;
            _pageJsCache = pageJsCache;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            // 执行HTML的任何更改必须要先执行请求
            await _Next.Invoke(context);
            // Runs after downstream has written the page, so the script is written after the
            // existing body.
            try
            {
                // An exact, case-sensitive match on SysId; any other system skips injection.
                if (_quantumAppHostConfig.SysId == "TMS" || _quantumAppHostConfig.SysId == "WMS" || _quantumAppHostConfig.SysId == "Configration" || _quantumAppHostConfig.SysId == "RoleManage" || _quantumAppHostConfig.SysId == "Message")
                {
                    // A prefix match, so "text/html; charset=utf-8" qualifies.
                    if (context.Response.ContentType != null && context.Response.ContentType.StartsWith("text/html"))
                    {
                        var cacheKey = _pageJsCache.GetPageJsKey();
                        Dictionary<string, string> pageScripts = _memoryCache.GetOrCreate(cacheKey, entry =>
                        {
                            // Keys are lower-cased so they match the lower-cased route below. Two
                            // keys that differ only by case make ToDictionary throw; nothing is
                            // cached and the error is logged.
                            var dic = _pageJsCache.GetAllPageJsCache().ToDictionary(x => x.Key.ToLower(), x => x.Value);
                            // An absolute expiry of one minute means changes to page scripts show
                            // up within about a minute.
                            entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                            return dic;
                        });

                        if (pageScripts != null && pageScripts.Any())
                        {
                            // For controller "Home" and action "Index" the key is "home/index".
                            // When a route value is missing, ToString throws and the error is
                            // logged.
                            var controllerName = context.Request.RouteValues["controller"].ToString().ToLower();
                            var actionName = context.Request.RouteValues["action"].ToString().ToLower();
                            var key = controllerName + "/" + actionName;

                            string newJsCode = null;
                            if (pageScripts.TryGetValue(key, out newJsCode))
                            {
                                // Wrapped in CDATA comment markers with CRLF line breaks.
                                var jsCode = "<script>\r\n// <![CDATA[\r\n" + newJsCode + "\r\n//]]>\r\n</script>";
                                await context.Response.WriteAsync(jsCode);
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {

                LogEx.LogError(ex);
            }
        }

    }
}
