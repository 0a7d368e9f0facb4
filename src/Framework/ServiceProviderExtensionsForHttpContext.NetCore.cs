/*
 * Extension methods on IServiceProvider that resolve the current HTTP context and the web root
 * path, and decide whether HTTPS is in use. IsUseHttps builds on HttpContext: the live request's
 * scheme wins, then an app setting, then false.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System;
using Quantum.Framework.Core.StandardLib.InternalIOC;


namespace Quantum.Framework;

public static class ServiceProviderExtensionsForHttpContext
{
    /// <summary>
    /// 请求的HTTP上下文
    /// </summary>
    /// <param name="serviceProvider"></param>
    public static HttpContext? HttpContext(this IServiceProvider serviceProvider)
    {
        // GetRequiredService throws if no IHttpContextAccessor is registered; outside a request
        // the accessor's HttpContext is null.
        return serviceProvider.GetRequiredService<IHttpContextAccessor>()?.HttpContext!;
    }

    /// <summary>
    /// 获取运行环境路径
    /// </summary>
    /// <param name="serviceProvider"></param>
    public static string? WebRootPath(this IServiceProvider serviceProvider)
    {
        return serviceProvider.GetRequiredService<IWebHostEnvironment>()?.WebRootPath!;
    }

    /// <summary>
    /// 获取是否使用Https
    /// </summary>
    public static bool IsUseHttps(this IServiceProvider serviceProvider)
    {
        var httpContext = serviceProvider.HttpContext();
        if (httpContext?.Request?.IsHttps == true)
        {
            return true;
        }

        // Reached when there is no request or it is not HTTPS; a null or unparsable setting such
        // as "yes" falls through to false.
        if (bool.TryParse(StandardToolFactory.ToolInstanst?.GetAppSetting("UseHttpsRedirection"), out var value))
        {
            return value;
        }

        return false;
    }

}
