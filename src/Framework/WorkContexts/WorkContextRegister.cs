/*
 * Registers one DefaultWorkContext per scope, exposes it under its three interfaces, and adds a
 * singleton permission check. TryAdd leaves any earlier registration of a type in place.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
using Quantum.Framework.Core.StandardLib.ActionPermissonCheck;

namespace Quantum.Framework.WorkContexts
{
    /// <summary>
    /// 工作上下文注册: one work context per scope under all its interfaces, and the configured
    /// action permission map.
    /// </summary>
    public class WorkContextRegister : IQuantumCoreServiceRegister
    {
        public int Order => 100;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            services.TryAddScoped<DefaultWorkContext>();
            // Each factory resolves the concrete instance, so an identity set through
            // IWorkContextSetter is what IWorkContext and IWorkContextCore read in the same scope.
            services.TryAddScoped<IWorkContextSetter>(sp => sp.GetRequiredService<DefaultWorkContext>());
            services.TryAddScoped<IWorkContext>(sp => sp.GetRequiredService<DefaultWorkContext>());
            services.TryAddScoped<IWorkContextCore>(sp => sp.GetRequiredService<DefaultWorkContext>());
            services.TryAddSingleton<IActionPermissonCheck, ConfigActionPermissonCheck>();
        }
    }
}
