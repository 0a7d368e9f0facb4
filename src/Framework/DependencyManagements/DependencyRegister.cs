/*
 * Core registration step with Order 0. It asks the shared type finder for every concrete class
 * marked ISingleton or IScoped and registers each under its own class type, then adds the runtime
 * info and a startup filter that hands the host's logger factory to LogEx when the application
 * pipeline is built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
using Quantum.Framework.Core.StandardLib.ScmRuntimes;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.TypeFinders;
using Quantum.FrameWorkCore.Log;
using System;

namespace Quantum.Framework.DependencyManagements
{
    /// <summary>
    /// 注册ISingleton/IScoped的实现类(按自身类型)、运行时信息, 并让LogEx写入宿主的日志
    /// </summary>
    public class DependencyRegister : IQuantumCoreServiceRegister
    {
        public int Order => 0;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            var typeFinder = Singleton<ITypeFinder>.Instance;
            // Services are registered by concrete type, so consumers must ask for PageJsCache
            // itself, not an interface; TryAdd keeps any registration already present for that
            // type.
            foreach (var type in typeFinder.FindClassesOfType<ISingleton>())
            {
                services.TryAddSingleton(type);
            }
            foreach (var type in typeFinder.FindClassesOfType<IScoped>())
            {
                services.TryAddScoped(type);
            }
            services.TryAddSingleton<IScmRuntime, ScmRuntime>();
            // Startup filters wrap the pipeline setup, so LogEx receives the logger factory before
            // middleware configured after it runs.
            services.AddTransient<IStartupFilter, LogExStartupFilter>();
        }

        private class LogExStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    LogEx.UseLoggerFactory(app.ApplicationServices.GetRequiredService<ILoggerFactory>());
                    // The logger factory is set first and the rest of the pipeline is built
                    // afterwards, so later middleware can already log through LogEx.
                    next(app);
                };
            }
        }
    }
}
