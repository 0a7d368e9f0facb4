/*
 * Builds and runs the ASP.NET Core generic host, calling QuantumApplicationBuildOptions hooks at
 * fixed points. CreateHostBuilder puts a console logger, the build context and an
 * AppDomainTypeFinder into process-wide singletons. It then registers callbacks that run only when
 * the host is built: web host setup with the ConfigurePipeline request pipeline, and service
 * registration through the registers the type finder discovers. Build publishes the root provider
 * and runs the startup hook, and Run chains both and blocks. The IQuantumAppHostConfig singleton
 * is read here but never set.
 */
using HealthChecks.UI.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quantum.Framework.ComponentModels;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.AuthenticationExtend;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.NetCore.HealthCheck;
using Quantum.Framework.Core.NetCore.Middleware;
using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.TypeFinders;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Middleware;

namespace Quantum.Framework.WebApp.Hosting;

/// <summary>
/// 按QuantumApplicationBuildOptions的事件顺序构建并启动HOST
/// </summary>
public static class QuantumBootstraper
{
    /// <summary>
    /// Console-only logger for use before the host's own logging exists; it is null until
    /// CreateHostBuilder runs, and each call replaces it.
    /// </summary>
    public static ILogger Logger { get; private set; }

    /// <summary>
    /// 启动并阻塞直到HOST停止
    /// </summary>
    public static void Run(string[] args, QuantumApplicationBuildOptions options)
    {
        Build(CreateHostBuilder(args, options), options).Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args, QuantumApplicationBuildOptions options)
    {
        Logger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger("Quantum.Bootstraper");
        var context = new QuantumApplicationBuildContext { BootstrapLogger = Logger, Args = args };
        Singleton<QuantumApplicationBuildContext>.Instance = context;
        Singleton<ITypeFinder>.Instance = new AppDomainTypeFinder();

        var hostBuilder = Host.CreateDefaultBuilder(args);
        // Runs at once, before any callback below, so ConfigureServices callbacks it adds run
        // ahead of the framework's one.
        options.OnConfigureHostBuilder(hostBuilder, context);
        // the web host first, so that MVC finds the web host environment and the compiled views
        hostBuilder.ConfigureWebHostDefaults(webHostBuilder =>
        {
            options.OnConfigureWebHostBuilder(webHostBuilder, context);
            webHostBuilder.Configure(app => ConfigurePipeline(app, options));
        });
        hostBuilder.ConfigureServices((hostBuilderContext, services) =>
        {
            // Runs before the registers below, so its registrations come first, and TryAdd-based
            // registers such as WorkContextRegister then keep them.
            options.OnConfigureHostService(services, context, hostBuilderContext);
            var appConfig = Singleton<IQuantumAppHostConfig>.Instance;
            var configuration = hostBuilderContext.Configuration;
            ServerSetting.Initlize(configuration, appConfig.SysId);

            services.AddHttpContextAccessor();
            var typeFinder = Singleton<ITypeFinder>.Instance;
            // Core registers need a public parameterless constructor and run by ascending Order,
            // for example 100 for WorkContextRegister. OrderBy is stable, so equal Orders keep the
            // type finder's order.
            foreach (var register in typeFinder.FindClassesOfType<IQuantumCoreServiceRegister>()
                         .Select(t => (IQuantumCoreServiceRegister)Activator.CreateInstance(t))
                         .OrderBy(r => r.Order))
            {
                register.ConfigureServices(services, configuration, hostBuilderContext.HostingEnvironment);
            }
            // Plain registers run after every core register, in no order beyond the type finder's
            // sequence.
            foreach (var type in typeFinder.FindClassesOfType<IQuantumServiceRegister>())
            {
                ((IQuantumServiceRegister)Activator.CreateInstance(type)).ConfigureServices(services, configuration, hostBuilderContext.HostingEnvironment);
            }

            // WebMvc hosts get views through AddMvc; all others get controllers only, with the
            // same options hook.
            var mvcBuilder = appConfig.HostKind == AppHostKind.WebMvc
                ? services.AddMvc(mvcOptions => options.OnConfigureMvcOptions(mvcOptions, context))
                : services.AddControllers(mvcOptions => options.OnConfigureMvcOptions(mvcOptions, context));
            options.OnConfigureMvcBuilder(mvcBuilder, context);
        });
        return hostBuilder;
    }

    /// <summary>
    /// 构建HOST, 设置根容器并执行启动初始化
    /// </summary>
    public static IHost Build(IHostBuilder hostBuilder, QuantumApplicationBuildOptions options)
    {
        var host = hostBuilder.Build();
        // Stored before the startup hook, so code reaching it through QuantumContexts can resolve
        // services during that hook.
        QuantumContexts.Context.RootServiceProvider = host.Services;
        options.OnConfigureStartupInitService(host.Services, Singleton<QuantumApplicationBuildContext>.Instance);
        return host;
    }

    private static void ConfigurePipeline(IApplicationBuilder app, QuantumApplicationBuildOptions options)
    {
        var appConfig = Singleton<IQuantumAppHostConfig>.Instance;
        if (appConfig.PathBase.IsNotNullOrEmpty())
        {
            // A base of "qa" becomes "/qa". Because it is placed first, "/qa/health-api" reaches
            // the checks below as "/health-api".
            app.UsePathBase(appConfig.PathBase.StartsWith("/") ? appConfig.PathBase : "/" + appConfig.PathBase);
        }

        // Middleware see requests in the order they were added, so this one wraps every later
        // middleware and endpoint.
        app.UseMiddleware<ExceptionHandleMiddleware>();
        app.UseMiddleware<RequestStatisticsMiddleware>();
        app.UseMiddleware<LogTransactionIdMiddleware>();
        app.UseMiddleware<QuantumSecurityHeaderMiddleware>();
        // Routing selects the endpoint here, so the log, route info and authorization steps after
        // it can read it; the endpoint itself runs at UseEndpoints.
        app.UseRouting();
        app.UseMiddleware<LogMiddleware>();
        // Health paths are answered here and end the request, so they skip the whitelist and
        // authentication below. Both paths run every registered check and differ only in the
        // response format.
        app.UseHealthChecks("/health-api", new HealthCheckOptions { Predicate = _ => true, ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse });
        app.UseHealthChecks("/health-txt", new HealthCheckOptions { ResponseWriter = QtHealthCheckResponse.WriteResponse });
        app.UseMiddleware<RouteInfoMiddleware>();
        app.UseMiddleware<ApisWhiteFilterMiddleware>();
        app.UseAuthentication();
        app.UseAuthorization();
        if (appConfig.HostKind == AppHostKind.OpenApi)
        {
            app.UseMiddleware<OpenApiV2AuthenticationMiddleware>();
        }
        if (appConfig.HostKind == AppHostKind.WebApi)
        {
            app.UseMiddleware<AuthenticateOnlyForWebApiMiddleware>();
        }
        app.UseRequestLocalization();
        app.UseMiddleware<RequestLanguageMiddleware>();
        app.UseMiddleware<ScriptMiddleware>();
        if (appConfig.HostKind == AppHostKind.OpenApi)
        {
            app.UseSwagger(swaggerOptions => swaggerOptions.PreSerializeFilters.Add(HackSwaggerReturnValueFilter.ApiRuslt));
        }
        app.UseEndpoints(options.OnEndpointRouteBuilder);
    }
}
