/*
 * The callbacks for each host-building stage are held as multicast events and raised through the
 * internal On* wrappers. Raising a stage with no subscribers does nothing because of the
 * null-conditional Invoke. Several handlers on one event run in subscription order, and an
 * exception in one skips the rest and propagates to the caller. Most events also pass the shared
 * QuantumApplicationBuildContext, so handlers can read its Args or BootstrapLogger.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quantum.Framework.WebApp.Hosting;

/// <summary>
/// 构建HOST的各阶段事件, 由QuantumBootstraper按顺序触发
/// </summary>
public class QuantumApplicationBuildOptions
{
    public event Action<IHostBuilder, QuantumApplicationBuildContext> ConfigureHostBuilder;
    public event Action<IWebHostBuilder, QuantumApplicationBuildContext> ConfigureWebHostBuilder;
    /// <summary>
    /// The HostBuilderContext gives handlers the host's configuration and environment while they
    /// register services.
    /// </summary>
    public event Action<IServiceCollection, QuantumApplicationBuildContext, HostBuilderContext> ConfigureHostService;
    public event Action<MvcOptions, QuantumApplicationBuildContext> ConfigureMvcOptions;
    public event Action<IMvcBuilder, QuantumApplicationBuildContext> ConfigureMvcBuilder;
    /// <summary>
    /// This stage receives a built IServiceProvider rather than a collection, so its handlers can
    /// resolve services.
    /// </summary>
    public event Action<IServiceProvider, QuantumApplicationBuildContext> ConfigureStartupInitService;
    /// <summary>
    /// This is the only stage that is raised without the build context.
    /// </summary>
    public event Action<IEndpointRouteBuilder> EndpointRouteBuilder;

    /// <summary>
    /// An event can be raised only by its declaring class, so these internal wrappers are how code
    /// in this assembly fires each stage.
    /// </summary>
    internal void OnConfigureHostBuilder(IHostBuilder hostBuilder, QuantumApplicationBuildContext context) => ConfigureHostBuilder?.Invoke(hostBuilder, context);
    internal void OnConfigureWebHostBuilder(IWebHostBuilder webHostBuilder, QuantumApplicationBuildContext context) => ConfigureWebHostBuilder?.Invoke(webHostBuilder, context);
    internal void OnConfigureHostService(IServiceCollection services, QuantumApplicationBuildContext context, HostBuilderContext hostBuilderContext) => ConfigureHostService?.Invoke(services, context, hostBuilderContext);
    internal void OnConfigureMvcOptions(MvcOptions options, QuantumApplicationBuildContext context) => ConfigureMvcOptions?.Invoke(options, context);
    internal void OnConfigureMvcBuilder(IMvcBuilder mvcBuilder, QuantumApplicationBuildContext context) => ConfigureMvcBuilder?.Invoke(mvcBuilder, context);
    internal void OnConfigureStartupInitService(IServiceProvider serviceProvider, QuantumApplicationBuildContext context) => ConfigureStartupInitService?.Invoke(serviceProvider, context);
    internal void OnEndpointRouteBuilder(IEndpointRouteBuilder endpoints) => EndpointRouteBuilder?.Invoke(endpoints);
}
