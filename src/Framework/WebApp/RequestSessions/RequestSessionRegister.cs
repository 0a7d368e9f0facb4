/*
 * Registers the request session: TwRequestSession extends DefaultRequestSession and takes its log
 * transaction id from LogEx, and RequestSessionRegister adds it as the scoped IRequestSession, so
 * each request scope gets its own instance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.RequestSessions;
using Quantum.FrameWorkCore.Log;

namespace Quantum.Framework.WebApp.RequestSessions;

/// <summary>
/// 请求上下文
/// </summary>
public class TwRequestSession : DefaultRequestSession
{
    /// <summary>
    /// Read from LogEx on every access rather than stored at construction.
    /// </summary>
    public override string? LogTransId => LogEx.GetTransactionId();

    public TwRequestSession(IHttpContextAccessor httpContextAccessor) : base(httpContextAccessor)
    {
    }
}

/// <summary>
/// 请求Session
/// </summary>
public class RequestSessionRegister : IQuantumCoreServiceRegister
{
    public int Order => 999;

    /// <summary>
    /// 注册请求Session
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    /// <param name="hostEnvironment"></param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        // TryAddScoped keeps any IRequestSession registered earlier, so this type is only the
        // fallback.
        services.TryAddScoped<IRequestSession, TwRequestSession>();
    }
}
