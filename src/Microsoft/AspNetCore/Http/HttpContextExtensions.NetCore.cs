/*
 * Extension methods that read the client IP and the scheme-qualified host from the IRequestSession
 * resolved from the request's own services.
 */
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.WebApp;

namespace Microsoft.AspNetCore.Http;

public static class HttpContextExtensions
{
    /// <summary>
    /// 获取Client地址
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public static string GetClientIP(this HttpContext context)
    {
        // If no IRequestSession is registered, GetService returns null and reading ClientIp throws
        // NullReferenceException.
        return context.RequestServices.GetService<IRequestSession>()!.ClientIp!;
    }

    /// <summary>
    /// 获取请求源的Host地址
    /// </summary>
    public static string? GetOriginHost(this Microsoft.AspNetCore.Http.HttpRequest Request)
    {
        return Request.HttpContext.RequestServices.GetService<IRequestSession>()!.HostWithScheme;
    }
}
