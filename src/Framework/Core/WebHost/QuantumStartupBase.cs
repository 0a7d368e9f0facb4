/*
 * Defines the common startup flow that the Web and API startups build on. ConfigureServices
 * registers diagnostics, encoders, MVC through the subclass's registration delegate, Nacos
 * configuration and registration, Newtonsoft JSON, CORS, a development proxy and health checks.
 * Configure lays out the request pipeline, from APM and path base to endpoints. Abstract members
 * fix where subclasses plug in: MVC options through the delegate's configure action, builder
 * changes before Newtonsoft JSON is added, and application-builder and endpoint hooks between the
 * health checks and UseEndpoints. Subclasses may replace entries of UseJsonConverters in their
 * constructors, before ConfigureServices reads it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.WebEncoders;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;
using Quantum.Framework.Core.StandardLib.JsonEx;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Quantum.FrameWorkCore.Middleware;
using Quantum.Framework.Core.NetCore.Extensions;
using Elastic.Apm.NetCoreAll;
using Quantum.FrameWorkCore.Diagnostics;
using Quantum.FrameWorkCore.HealthCheck;
using HealthChecks.UI.Client;
using Quantum.Framework.Core.NetCore.DevProxies;
using System;
using Quantum.Framework.Core.NetCore.HealthCheck;
using Quantum.Framework.Core.NetCore;
using Quantum.Framework.Core.ConfigAndServiceCenterByNacos;

namespace Quantum.Framework.Core.WebHost
{
    /// <summary>
    /// MvcCore 使用最基础的组件
    /// 对应控制器：Controller
    /// </summary>
    public abstract class QuantumStartupBase
    {
        public abstract string SysId { get; }
        public abstract int Port { get; }
        /// <summary>
        /// 事务前缀
        /// </summary>
        public string TTID { get; protected set; }
        public abstract string PathBase { get; }
        protected abstract Func<IServiceCollection, Action<MvcOptions>, IMvcBuilder> MvcBuilderDelegatet { get; }

        protected IConfiguration Configuration { get; }

        /// <summary>
        /// Newtonsoft uses the first converter whose CanConvert accepts a type, so this order
        /// decides which converter wins when two accept the same type.
        /// </summary>
        protected JsonConverter[] UseJsonConverters = new JsonConverter[] {
            new DateTimeJsonConvert(),
            new DataContractJsonSerializerConverter(false, true),
            new IntJsonConvert()
        };

        public QuantumStartupBase(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public virtual void ConfigureHost(IWebHostBuilder hostBuilder)
        {
        }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            ServiceLocator.InitServiceProvider(services);
            //注册Encoding
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            WebHostExtensions.ConfigureGlobalDateTime();

            services.AddDiagnostic();

            //注册值转换
            ConvertValueRegister.RegisterConvertValues();

            services.AddHttpContextAccessor();

            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
            // Allowing all Unicode ranges stops this encoder from escaping non-Latin text, such as
            // Chinese, into numeric character references. The WebEncoderOptions setting below does
            // the same for encoders built from options.
            services.AddSingleton<HtmlEncoder>(
                HtmlEncoder.Create(allowedRanges: new[] { UnicodeRanges.All }));

            services.Configure<CookiePolicyOptions>(options =>
            {
                ConfigureCookiePolicy(options);
            });

            services.Configure<WebEncoderOptions>(options =>
            {
                options.TextEncoderSettings = new TextEncoderSettings(allowedRanges: new[]
                {
                    UnicodeRanges.All,
                });
            });

            // The delegate is AddControllers or AddMvc, depending on the subclass. Its configure
            // action runs the subclass's ConfigureMvcOptions first and then adds the login-timeout
            // filter.
            var mvcBuilder = MvcBuilderDelegatet(services,
                options =>
                {
                    ConfigureMvcOptions(options);
                    options.Filters.Add(new SetLoginUserTimeoutFilert());
                });
            // Nacos configuration is always registered. The service itself is registered only when
            // NacosOptions.IsEnabled is true, with PathBase as its service name.
            services.AddConfigCenterByNacos();
            if (NacosOptions.IsEnabled)
            {
                services.AddRegServiceByNacos(x => x.ServiceName = this.PathBase);
            }
            // The subclass adjusts the builder before Newtonsoft JSON is added, so the Newtonsoft
            // setup applied next comes after anything the subclass configured.
            ConfigureMvcBuilder(mvcBuilder);

            //设置处理方式,注册数据库和WCF的时间格式转换
            mvcBuilder.AddNewtonsoftJson(options => UseJsonConverts(options));

            //跨域访问
            services.AddCors();

            services.AddDevProxy(Configuration);

            services.AddQuantumHealthChecks();

            services.RegisterScmRuntime();
        }

        /// <summary>
        /// These options apply only where UseCookiePolicy is in the pipeline, which
        /// QuantumWebStartup adds. Consent is never required, so cookies are written without
        /// waiting for a consent cookie.
        /// </summary>
        protected virtual void ConfigureCookiePolicy(CookiePolicyOptions options)
        {
            options.CheckConsentNeeded = context => false;
            options.MinimumSameSitePolicy = SameSiteMode.Unspecified;
            options.Secure = CookieSecurePolicy.None;
        }

        protected virtual void ConfigureMvcNewtonsoftJsonOptions(MvcNewtonsoftJsonOptions options)
        {

        }

        /// <summary>
        /// The hook runs first. UseMemberCasing then sets member-name casing on the default
        /// contract resolver, which overrides a naming strategy the hook set there. The shared
        /// converters are appended after any converters the hook added, so the hook's converters
        /// are checked first.
        /// </summary>
        private void UseJsonConverts(MvcNewtonsoftJsonOptions options)
        {
            ConfigureMvcNewtonsoftJsonOptions(options);

            options.UseMemberCasing();
            foreach (var conv in UseJsonConverters)
            {
                options.SerializerSettings.Converters.Add(conv);
            }
        }

        protected abstract void ConfigureMvcOptions(MvcOptions options);

        protected abstract void ConfigureMvcBuilder(IMvcBuilder mvcBuilder);

        /// <summary>
        /// Middleware runs in the order added. APM, if configured, wraps everything. Path base,
        /// diagnostics, exception handling, statistics, URL replacement, transaction id and the dev
        /// proxy all run before routing. The subclass hook and CORS sit between UseRouting and
        /// UseEndpoints, where endpoint routing expects CORS.
        /// </summary>
        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {

            if (this.Configuration.HasElasticApmEnabled())
            {
                app.UseAllElasticApm(this.Configuration);
            }

            // A PathBase without a leading slash gets one. For example, "orders" and "/orders"
            // both strip "/orders" from incoming paths before later middleware sees them.
            if (!string.IsNullOrEmpty(PathBase))
            {
                if (PathBase.StartsWith("/"))
                {
                    app.UsePathBase(PathBase);
                }
                else
                {
                    app.UsePathBase("/" + PathBase);
                }
            }

            //一定要放在第一个注册
            ServiceLocator.InitServiceProvider(app);

            //开始采集诊断
            app.UseDiagnostic();

            //处理异常管道
            app.UseMiddleware<ExceptionHandleMiddleware>();
            app.UseMiddleware<RequestStatisticsMiddleware>();
            WebHostExtensions.ReplaceUrl(app);

            app.UseMiddleware<LogTransactionIdMiddleware>();
            
            //注册反向代理
            app.UseDevProxy();

            app.UseRouting();
            // Added after UseRouting, so the matched endpoint is already chosen when this logging
            // middleware runs.
            app.UseMiddleware<LogMiddleware>();

            app.MapVersionGet();
            // Both health paths are matched against the path after the path base is removed.
            // /health-api runs every check and writes the HealthChecks UI JSON. /health-txt has no
            // predicate, so it also runs every check, but it writes through QtHealthCheckResponse.
            app.UseHealthChecks("/health-api", new HealthCheckOptions { Predicate = _ => true, ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse });

            app.UseHealthChecks("/health-txt", new HealthCheckOptions
            {
                ResponseWriter = QtHealthCheckResponse.WriteResponse
            });


            ConfigureApplicationBuilder(app, env);

            app.UseCors();


            // UseEndpoints is added last, so mapped endpoints execute only after every middleware
            // above has run.
            app.UseEndpoints(ConfigureEndpointRouteBuilder);
        }

        protected abstract void ConfigureApplicationBuilder(IApplicationBuilder app, IWebHostEnvironment env);
        protected abstract void ConfigureEndpointRouteBuilder(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints);

    }
}
