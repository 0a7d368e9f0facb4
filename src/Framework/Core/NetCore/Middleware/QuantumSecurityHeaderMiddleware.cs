/*
 * Adds default security and caching headers to each response just before it starts sending. A
 * callback registered on the response sets each of four headers only when downstream code has not
 * already set it, and records which ones it added. On the gateway app it also adds a frame-origin
 * header unless the request path is in a configured exception set. The names it added are then
 * joined into one marker header, so a client can tell gateway defaults from values the handler set
 * itself. SameOriginIgnoreService holds that exception set, and AppHostConfigExtensions decides
 * whether the app is the gateway.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quantum.FrameWorkCore; 
using Quantum.FrameWorkCore.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.Middleware;

/// <summary>
/// 网关安全响应Header管理
/// </summary> 
public class QuantumSecurityHeaderMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<QuantumSecurityHeaderMiddleware> _logger;

    /// <summary>
    /// HSTS
    /// </summary> 
    private const string Key_StrictTransportSecurity = "Strict-Transport-Security";

    /// <summary>
    /// [%trans("Quantum.Framework.Core.NetCore","ExceptionHandlerMiddleware","__uueqaw16itYWjgbgcyC:Cross Site Scripting%")]
    /// </summary>
    private const string Key_XXssProtection = "X-Xss-Protection";

    /// <summary>
    /// [%trans("Quantum.Framework.Core.NetCore","ExceptionHandlerMiddleware","y_1KXd1v2bh6wNsY5c-Q:Security Policy%")]
    /// </summary> 
    private const string Key_XContentTypeOptions = "X-Content-Type-Options";

    /// <summary>
    /// [%trans("Quantum.Framework.Core.NetCore","ExceptionHandlerMiddleware","eDsq43_H_zaH8BuR_D34:Caching Policy%")]
    /// </summary> 
    private const string Key_CacheControl = "Cache-Control";

    /// <summary>
    /// clickjacking同源策略
    /// </summary>
    private const string Key_XFrameOptions = "X-Frame-Options";

    /// <summary>
    /// [%trans("Quantum.Framework.Core.NetCore","ExceptionHandlerMiddleware","DXUWDScVfe28R6FJ2bnk:标识GW添加的Header%")]
    /// </summary>
    private const string Key_QGwSecHeaders = "Q-GwSecHeaders";
     
    /// <summary>
    ///Q Gw Response Header管理  
    /// </summary>
    /// <param name="next"></param>
    /// <param name="logger"></param>
    public QuantumSecurityHeaderMiddleware(RequestDelegate next, ILogger<QuantumSecurityHeaderMiddleware> logger)
    { 
        _next = next;
        _logger = logger;
    }
    
    public async Task InvokeAsync(HttpContext context)
    {
        // Registering through OnStarting instead of setting headers before _next lets downstream
        // code set its own values first. The callback runs when headers are about to be flushed
        // and can still be changed, and the context is passed in as the state argument.
        context.Response.OnStarting(async state =>
        {
            var httpContext = (HttpContext)state;
            #region Header安全设置
            // Lists only the headers this callback added itself, so a header already set
            // downstream is never named in the marker header.
            var gwSecHeaders = new List<string>(); 
            if (!httpContext.Response.Headers.ContainsKey(Key_StrictTransportSecurity))
            {
                httpContext.Response.Headers.TryAdd(Key_StrictTransportSecurity, "max-age=3153600; includeSubDomains");
                gwSecHeaders.Add(Key_StrictTransportSecurity);
            }
            if (!httpContext.Response.Headers.ContainsKey(Key_XXssProtection))
            {
                httpContext.Response.Headers.TryAdd(Key_XXssProtection, "1; mode=block");
                gwSecHeaders.Add(Key_XXssProtection);
            }
            if (!httpContext.Response.Headers.ContainsKey(Key_XContentTypeOptions))
            {
                httpContext.Response.Headers.TryAdd(Key_XContentTypeOptions, "nosniff");
                gwSecHeaders.Add(Key_XContentTypeOptions);
            }
            if (!httpContext.Response.Headers.ContainsKey(Key_CacheControl))
            {
                var cacheControl = "no-cache, no-store";
                // When IsStaticResource reports a match against this extension pattern, for
                // example on a request for a .css file, the default becomes a one-hour public
                // cache instead of no-cache, no-store.
                if (httpContext.Request.IsStaticResource("\\.jpg$|\\.js$|\\.png$|\\.woff2$|\\.css$|\\.ico$|\\.map$"))
                {
                    cacheControl = "public, max-age=3600";
                }
                httpContext.Response.Headers.TryAdd(Key_CacheControl, cacheControl);
                gwSecHeaders.Add(Key_CacheControl);
            }
            //设置Frame
            if (context.RequestServices.GetService<IQuantumAppHostConfig>().IsGatewayApp())
            {
                var currentPath = httpContext.Request.Path.Value;
                //验证path
                var sameOriginIgnoreService = httpContext.RequestServices.GetRequiredService<SameOriginIgnoreService>();
                // The path must match an exception entry exactly for the frame header to be
                // skipped. This header is not added to gwSecHeaders, so the marker header never
                // names it.
                if (!sameOriginIgnoreService.IsIgnoreSameOriginHeader(currentPath)
                    && !httpContext.Response.Headers.ContainsKey(Key_XFrameOptions))
                {
                    httpContext.Response.Headers.TryAdd(Key_XFrameOptions, "SAMEORIGIN");
                }
            }
            #region ADD Q Header
            // The marker is written only when at least one default was added. For example, if
            // downstream already set Cache-Control and the other three were absent, its value is
            // "Strict-Transport-Security,X-Xss-Protection,X-Content-Type-Options".
            if (!gwSecHeaders.IsNullOrEmpty())
            {
                httpContext.Response.Headers.TryAdd(Key_QGwSecHeaders, string.Join(",", gwSecHeaders));
            }   
            #endregion
            #endregion
            // The callback does no asynchronous work, and this await only completes the async
            // lambda.
            await Task.CompletedTask;
        }, context);

        // The request continues down the pipeline, and the headers above are applied only once the
        // response begins.
        await _next(context);
    }
     
}

/// <summary>
/// Holds the request paths whose responses must not get the X-Frame-Options header, read from
/// QuantumFrameWorkCoreConfig when the instance is constructed.
/// </summary>
public class SameOriginIgnoreService : Quantum.Framework.DependencyManagements.ISingleton
{
    /// <summary>
    /// [%trans("Quantum.Framework.Core.NetCore","ExceptionHandlerMiddleware","IS58uvA4SKPrbjeleP7Z:帮助第四方集成前端实现X-Frame-Options%")]
    /// </summary>
    private SortedSet<string> _sameOriginIgnoreWhiteList;

    /// <summary>
    /// SameOriginIgnoreService 构造函数
    /// </summary>
    public SameOriginIgnoreService()
    {
        // The SortedSet drops duplicate configuration entries and uses the default string
        // comparer, so a later lookup is case-sensitive.
        _sameOriginIgnoreWhiteList = [];
        foreach (var item in QuantumFrameWorkCoreConfig.GetSameOriginIgnoreWhiteList())
        {
            _sameOriginIgnoreWhiteList.Add(item);
        }
    }

    /// <summary>
    ///判斷是是否當前URL在白名單中
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public bool IsIgnoreSameOriginHeader(string path)
    {
        // The lookup is an exact, whole-path match. "/page" and "/page/" are different entries,
        // and a query string takes no part because Path.Value excludes it.
        return _sameOriginIgnoreWhiteList.Contains(path);
    }
}

public static class AppHostConfigExtensions
{
    /// <summary>
    /// 判断应用是否是Gateway
    /// </summary>
    /// <param name="appHostConfig"></param>
    /// <returns></returns>
    public static bool IsGatewayApp(this IQuantumAppHostConfig appHostConfig)
    {
        // SysId is compared to "Gateway" ignoring case, so "gateway" also counts. A null SysId
        // throws here, because Equals is called on it.
        return appHostConfig.SysId.Equals("Gateway", System.StringComparison.OrdinalIgnoreCase);
    }
}
