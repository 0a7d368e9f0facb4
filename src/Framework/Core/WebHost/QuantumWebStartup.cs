/*
 * Configures MVC with views for server-rendered pages on top of the common startup. It registers
 * MVC through AddMvc, turns off endpoint routing in the options, and adds a global model binder
 * and exception filter. It also enables Razor runtime compilation, adds the framework assembly as
 * an application part, and serves static files with localization. Each sealed override does its
 * fixed work and then calls a virtual hook whose name starts with Web, so subclasses extend these
 * steps rather than replace them. Subclasses must supply DefaultMapControllerRoutePattern, which
 * decides whether a conventional route is mapped.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Quantum.FrameWorkCore.BaseClass.ModelBindler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;
using System;
using System.IO;
using System.Reflection;

namespace Quantum.Framework.Core.WebHost
{
    /// <summary>
    /// 可提供WebMvC支持的startup，比QuantumOpenApiStartup多了ViewController,可渲染jquery模板页
    /// </summary>
    public abstract class QuantumWebStartup : QuantumStartupBase
    {
        protected sealed override Func<IServiceCollection, Action<MvcOptions>, IMvcBuilder> MvcBuilderDelegatet
        {
            get => MvcServiceCollectionExtensions.AddMvc;
        }


        /// <summary>
        /// 获取控制器路由的默认格式（eg:"{controller=Home}/{action=Index}/{id?}"）
        /// </summary>
        protected abstract string DefaultMapControllerRoutePattern { get; }

        protected QuantumWebStartup(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// The model binder and exception filter are set before the hook, so the hook can see or
        /// adjust them. The base adds its login-timeout filter after this method returns.
        /// </summary>
        protected sealed override void ConfigureMvcOptions(MvcOptions options)
        {
            options.EnableEndpointRouting = false;//使用controller路由而非endpoint路由策略
            options.UseGlobalModelBinder();
            options.Filters.Add(new HandleExceptionAttribute());
            ConfigureWebMvcOptions(options);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // Each form limit is raised to int.MaxValue. Value count, key length, value length and
            // multipart boundary length get no practical cap, and a multipart body may reach
            // 2,147,483,647 bytes, about 2 GB.
            services.Configure<FormOptions>(options =>
            {
                options.ValueCountLimit = int.MaxValue;
                options.ValueLengthLimit = int.MaxValue;
                options.KeyLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
                options.MultipartBoundaryLengthLimit = int.MaxValue;
            });
        }

        protected virtual void ConfigureWebMvcOptions(MvcOptions options)
        {

        }

        /// <summary>
        /// Runtime compilation recompiles edited views while the app runs. The hook runs
        /// afterwards, so an override can add to the builder but cannot skip these two settings.
        /// </summary>
        protected sealed override void ConfigureMvcBuilder(IMvcBuilder mvcBuilder)
        {
            mvcBuilder
                .SetCompatibilityVersion(CompatibilityVersion.Version_3_0)
                .AddRazorRuntimeCompilation();
            ConfigureWebMvcBuilder(mvcBuilder);
        }

        /// <summary>
        /// The default adds the assembly containing BaseController as an application part, so MVC
        /// scans it for controllers. An override that does not call the base drops this part.
        /// </summary>
        protected virtual void ConfigureWebMvcBuilder(IMvcBuilder mvcBuilder)
        {
            var frameworkAssy = typeof(BaseController).Assembly;

            var assyPart = new AssemblyPart(frameworkAssy);

            mvcBuilder.ConfigureApplicationPartManager(apm =>
            {
                apm.ApplicationParts.Add(assyPart);
            });
        }

        protected override void ConfigureApplicationBuilder(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.DynamicLoadJavaScriptIn18Script();
            app.UseStaticFiles();
            app.UseCookiePolicy();
            app.UseRequestLocalization();
            // In debug runs, a wwwroot folder under the base directory is also served from the
            // site root. The default static-file middleware above runs first, so a web-root file
            // wins over a file with the same path here.
            if (ServiceEnvironment.IsDebug())
            {
                //view指向源码目录
                string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
                if (Directory.Exists(filepath))
                {
                    app.UseStaticFiles(new StaticFileOptions() { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(filepath), RequestPath = new PathString("") });
                }
            }

            ConfigureWebApplicationBuilder(app, env);
        }

        protected virtual void ConfigureWebApplicationBuilder(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }

        protected override void ConfigureEndpointRouteBuilder(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            // With a null or empty pattern, no conventional route is mapped here.
            if (!string.IsNullOrEmpty(DefaultMapControllerRoutePattern))
            {
                endpoints.MapControllerRoute("default", DefaultMapControllerRoutePattern);
            }

        }
    }
}
