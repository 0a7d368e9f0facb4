/*
 * Builds the framework's host options for one kind of host configuration by attaching handlers to
 * the inherited build events: host builder, host services, startup init, web host, MVC options,
 * MVC builder and endpoints. Every later handler reads the host configuration from
 * Singleton<IQuantumAppHostConfig>.Instance, so it must be set before they run; the host builder
 * handler brackets ConfigureQuantumAppHostConfig with the log lines for that step. HostKind then
 * decides which filters, model binders and JSON settings apply. The protected converter array and
 * filter list are filled in the constructor and read by the MVC handlers, and the OpenApi branch
 * adds to the filter list.
 */
using AutoMapper.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using Quantum.Framework.Infrastructure.TypeFinders;
using Quantum.Framework.Core.NetCore.WebHostV4.JsonSetting;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.WebHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Hosting;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.BaseClass.ModelBindler;
using Quantum.Framework.WebApp;
using Microsoft.AspNetCore.Builder;
using System.Linq;
using OpenTelemetry.Trace;
using Quantum.Framework.Core.NetCore.WebHostV4;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.EntityFrameworkCore;
using OpenTelemetry.Instrumentation.Http;
using Prometheus;
using Quantum.Framework.ImportExport;
using Quantum.Framework.ComponentModels;
using OpenTelemetry.Resources;

namespace Quantum.Framework
{
    /*
     * 使用QuantumApplication初始化应用框架
     * AddControllers
     */

    public class QuantumApplicationBuildOptionsForScm7<TQuantumAppHostConfig> : QuantumApplicationBuildOptions where TQuantumAppHostConfig: IQuantumAppHostConfig
    {
        /// <summary>
        /// UseJsonConverts adds these converters to the Newtonsoft settings in array order, and
        /// Newtonsoft uses the first converter whose CanConvert matches, so DateTimeJsonConvert
        /// handles DateTime ahead of those that follow it.
        /// </summary>
        protected Newtonsoft.Json.JsonConverter[] UseJsonConverters;
        /// <summary>
        /// These are added as MVC filters only for WebApi and OpenApi hosts; within a filter stage
        /// a lower Order runs first, so the -2000 validation filter runs before the order 1 user
        /// filter.
        /// </summary>
        protected List<FilertTypeOrder> FilertTypes;
        public QuantumApplicationBuildOptionsForScm7()
        {
            UseJsonConverters = new Newtonsoft.Json.JsonConverter[] {
                new Quantum.Framework.Core.StandardLib.JsonEx.DateTimeJsonConvert(),
                new Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters.DataContractJsonSerializerConverter(false, true),
                new Quantum.Framework.Core.StandardLib.JsonEx.IntJsonConvert()
            };

            //1.系统规定1000+的过滤器顺序号
            //2.ModelValidateFailThrowExceptionFilterAttribute必须要尽可能先执行的过滤器
            FilertTypes = new List<FilertTypeOrder>() {
                new FilertTypeOrder() { Order= -2000 , Type = typeof(ModelValidateFailThrowExceptionFilterAttribute)},
                new FilertTypeOrder() { Order = 1, Type = typeof(Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters.WebApiGetUserFilter) },
                //WebApiBaseFilter里面执行了CommonCheck方法会出参数验证错误
                new FilertTypeOrder() { Order = 2, Type = typeof(WebApiBaseFilter) },
                new FilertTypeOrder() { Order = 3, Type = typeof(WebApiErrorFilter) },
            };

            // Runs while the host builder is configured, before any service registration handler.
            this.ConfigureHostBuilder += (IHostBuilder hostBuilder, QuantumApplicationBuildContext context) =>
            {
                #region 专属设置

                // The switches are set here, ahead of service registration, so they are in place
                // before any database code reads them.
                AppContext.SetSwitch("Kdbndp.EnableLegacyTimestampBehavior", true);
                AppContext.SetSwitch("Kdbndp.DisableDateTimeInfinityConversions", true);
              
                var bootstrapLogger = context.BootstrapLogger;
                bootstrapLogger.LogInformation("AppHostConfig init...");
                Scm7FrameworkServiceExtensions.ConfigureQuantumAppHostConfig<TQuantumAppHostConfig>(hostBuilder, context);
                bootstrapLogger.LogInformation("AppHostConfig init completed");
                Scm7FrameworkServiceExtensions.LoadConfigureAppConfiguration(hostBuilder, context);
                #endregion
            };
            
            // Runs during host service registration; the Singleton host configuration must already
            // be set, since it is read directly.
            this.ConfigureHostService += (IServiceCollection services, QuantumApplicationBuildContext buildContext, HostBuilderContext hostBuilderContext) =>
            {
                var logger = Singleton<QuantumApplicationBuildContext>.Instance.BootstrapLogger;
                logger.LogInformation("IHost.ConfigureServcie...");
                // The instance already held by Singleton is registered here, so DI consumers and
                // Singleton<IQuantumAppHostConfig>.Instance share one object.
                services.AddSingleton<IQuantumAppHostConfig>(Singleton<IQuantumAppHostConfig>.Instance);
                // This factory runs only when IQuantumCustmizeAppHostConfig is resolved, so a host
                // configuration without that interface fails those consumers with
                // NotSupportedException and does not fail startup.
                services.AddSingleton<IQuantumCustmizeAppHostConfig>(serviceProvider =>
                {
                    var allevikAppHostConfig = serviceProvider.GetRequiredService<IQuantumAppHostConfig>();
                    // 检查接口类型并返回
                    if (allevikAppHostConfig is IQuantumCustmizeAppHostConfig customAppHostConfig)
                    {
                        return customAppHostConfig;
                    }

                    throw new NotSupportedException("当前非外挂应用程序, 不支持IQuantumCustmizeAppHostConfig");
                });

                // PathBase is the tracing service name and the version text falls back to
                // "default".
                var appConfig = Singleton<IQuantumAppHostConfig>.Instance;
                var serviceName = appConfig.PathBase;
                var version = $"{VersionTools.GetVersionString() ?? "default"}";
                // The colon is the configuration section separator, so the value sits at
                // AppSetting, oTel, Endpoint.
                var otelEndpoint = hostBuilderContext.Configuration["AppSetting:oTel:Endpoint"];
                bool isNotGateway = appConfig.SysId != "Gateway";
                // Tracing is set up only when an endpoint is configured, the system is not the
                // Gateway and PathBase is not empty; otherwise OpenTelemetry is never added.
                if (otelEndpoint.IsNotNullOrEmpty() && isNotGateway && serviceName.IsNotNullOrEmpty())
                {
                    services.AddOpenTelemetry()
                    //添加追踪：负责收集请求-响应周期的详细数据（如 HTTP 请求、数据库查询），生成 TraceSpan 并导出到后端系统（Jaeger/Zipkin 等）。
                    .WithTracing(opt =>
                    {
                        // 配置Tracing
                        opt.ConfigureResource(resourceBuilder =>
                        {
                            // 可以指定Service的名字，Version等信息。
                            // 这些信息可以在Metrics、Traces、Logs里看到。
                            resourceBuilder.AddService(serviceName: serviceName, serviceVersion: version);
                        })
                        // 订阅ActivitySource为EfCoreActivitySource.Instance.Name
                        //EFCore的Trace数据
                        .AddEntityFrameworkCoreInstrumentation(opt =>
                        {
                            opt.SetDbStatementForText = false;//默认false, 如果需要观察SQL的参数信息, 此属性需要改为true(注意一定要脱敏处理)
                        })
                        // 订阅ASP.NET Core请求监控相关的ActivitySource
                        // ASP.NET Core接收到的HTTP请求的Trace数据
                        .AddAspNetCoreInstrumentation(opt =>
                        {
                            opt.EnrichWithHttpRequest = (activity, httpRequest) =>
                            {
                                // 你可以通过其它方式获取数据，把数据添加到Activity的Tags属性里，这样[客户端http请求列表页面]的[请求信息]标签页下就可看到这些信息
                            };
                            // Spans are named from the actual path, so a request to
                            // /Order/Detail/42 shows as "GET /Order/Detail/42" with that path as
                            // http.route, and each distinct path appears as its own route.
                            opt.EnrichWithHttpResponse = (activity, httpResponse) =>
                            {
                                var request = httpResponse.HttpContext.Request;
                                if (request.Path.HasValue)
                                {
                                    //使用OpenTelemetry全链路监控, 路由模式变为普通路径
                                    var processedPath = request.Path.Value;
                                    //异常填充模拟成请求方法
                                    var processedMethod = request.Method;
                                    activity.DisplayName = $"{processedMethod} {processedPath}";
                                    activity.SetTag("http.route", processedPath);
                                }
                            };
                            // Returning false drops the request from tracing; the keywords match
                            // anywhere in the path and ignore case, so "/Swagger/index.html" and
                            // "/api/ContentList" are both left out.
                            opt.Filter = httpContext =>
                            {
                                // 如果请求路径（小写）包含要过滤的关键字，则忽略
                                var path = httpContext.Request.Path.Value;
                                // A request with an empty path is not traced.
                                if (string.IsNullOrEmpty(path))
                                    return false;

                                // 检查是否包含要过滤的关键字
                                string[] filterKeywords = new[] { "swagger", "Content", "version.txt", "swagger.json",
                                    "healthcheck", "Message/ProcessEvent" };
                                return !filterKeywords.Any(keyword =>
                                    path.Contains(keyword, StringComparison.OrdinalIgnoreCase));
                            };
                        })
                        // 订阅TraceSource为HttpHandlerDiagnosticListener.ActivitySourceName的ActivitySource
                        // 使用HttpClient发起的HTTP请求的Trace数据
                        .AddHttpClientInstrumentation(opt =>
                        {
                            // 配置使用HttpClient请求遥测后生成的可观测性数据，比如通过Activity的Tags属性添加额外信息。
                        })
                        .AddOtlpExporter(opt =>
                        {
                            //这是一个configureExporter委托，用于配置导出选项
                            opt.Endpoint = new Uri(otelEndpoint);  // 设置Tracing Exporter发送的测量目标地址
                            // The endpoint must be an absolute URI, because new Uri throws on
                            // anything else when the exporter options are configured.
                            opt.Protocol = OtlpExportProtocol.HttpProtobuf; // 设置通过HTTP/Protobuf协议发送
                        });
                    });
                }

                logger.LogInformation("IHost.ConfigureServcie completed");
            };
            
            // The license is set during startup initialisation; a failure there only logs a
            // warning.
            this.ConfigureStartupInitService += AsposeCellsLicense.SetLicense;
            this.ConfigureWebHostBuilder += (IWebHostBuilder webHostBuilder, QuantumApplicationBuildContext buildContext) =>
            {
                // Any non-empty CUSTOM_PORT_IGNORE skips UseUrls, so the listen addresses come
                // from the host's other configuration.
                if (Environment.GetEnvironmentVariable("CUSTOM_PORT_IGNORE").IsNotNullOrEmpty())
                {
                    return;
                }
                var config = Singleton<IQuantumAppHostConfig>.Instance;
                var urls = new List<string>{$"http://*:{config.Port}"};

                // 从环境变量获取端口并添加到 URLs 列表

                if (Environment.GetEnvironmentVariable("PORT8080").IsNotNullOrEmpty())
                {
                    urls.Add("http://*:8080");
                }

                if (Environment.GetEnvironmentVariable("PORT80").IsNotNullOrEmpty())
                {
                    urls.Add("http://*:80");
                }

                // UseUrls sets the web host's urls setting to exactly this list.
                webHostBuilder.UseUrls(urls.ToArray());
                //KestrelServerOptions + WebHostBuilder.UseUrls("http://*:5002") = KestrelServerOptions.listenoptions.ipendpoints 集合
                //最后通过IServer.StartAsync处理IEnumerable<IPEndpointe>
            };
            //根全局配置
            this.ConfigureMvcOptions += (MvcOptions options, QuantumApplicationBuildContext buildContext) =>
            {
                IQuantumAppHostConfig appHostConfig = Singleton<IQuantumAppHostConfig>.Instance;

                options.EnableEndpointRouting = false;//使用ASP.NET Core 3对Endpoint2旧模式

                // Inserted at index 0, so MVC asks it before every other provider and uses the
                // first binder returned.
                options.ModelBinderProviders.Insert(0, new AntiXssBinder());

                //只在MVC与API外挂应用程序下使用
                if (appHostConfig.HostKind == AppHostKind.WebMvc)
                {
                    // The global binder, the total count filter and the permission filter apply
                    // only to WebMvc hosts.
                    options.UseGlobalModelBinder();
                    //格式： IEnumerable(totalCount, actionResult)
                    options.Filters.Add(new Quantum.Framework.Core.NetCore.BaseClass.Filter.GetTotalCountFilter());
                    options.Filters.Add(new Quantum.Framework.Core.NetCore.BaseClass.Filter.ActionPermissionCheckFilter());
                }

                // These two filters are added for every host kind.
                options.Filters.Add(new Quantum.FrameWorkCore.BaseClass.Filter.HandleExceptionAttribute());
                options.Filters.Add(new Quantum.FrameWorkCore.BaseClass.Filter.SetLoginUserTimeoutFilert());

                //openapi外挂应用程序模式使用的过滤器
                if (appHostConfig.HostKind == AppHostKind.OpenApi)
                {
                    //从openApi修改之后, 不需要老的错误过滤器了
                    RemoveUserFilter(typeof(WebApiErrorFilter));
                    // For OpenApi, WebApiErrorFilter has just been removed, so the list becomes
                    // orders -2000, 1, 2, 4, 5, 6.
                    this.FilertTypes.Add(new FilertTypeOrder() { Order = 4, Type = typeof(Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters.ModelValidateAndConvertFilter) });
                    this.FilertTypes.Add(new FilertTypeOrder() { Order = 5, Type = typeof(Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters.ApiV2ErrorFilter) });
                    this.FilertTypes.Add(new FilertTypeOrder() { Order = 6, Type = typeof(Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters.ApiV2ResultFormatFilter) });
                }

                //WebApi && OpenApi外挂应用程序模式使用的过滤器
                if (appHostConfig.HostKind == AppHostKind.WebApi || appHostConfig.HostKind == AppHostKind.OpenApi)
                {
                    foreach (var item in this.FilertTypes)
                    {
                        // Filters added by type are created through the container for each use,
                        // with their constructor dependencies resolved, rather than shared as one
                        // instance.
                        options.Filters.Add(item.Type, item.Order);
                    }
                }
                //WebApi
                if (appHostConfig.HostKind == AppHostKind.WebApi)
                {
                    //去掉原来的模型绑定器
                    RemoveDefaultBodyModelBinder<BodyModelBinderProvider>(options);
                    // Both default providers are removed before the replacement is inserted at
                    // index 2, behind AntiXssBinder at 0 and the next remaining provider.
                    RemoveDefaultBodyModelBinder<ComplexObjectModelBinderProvider>(options);
                    //添加新的模型绑定器
                    options.ModelBinderProviders.Insert(2, new FormAndBodyModelBinderProvider(options.InputFormatters, options));
                }
            };

            //根级配置
            this.ConfigureMvcBuilder += (IMvcBuilder mvcBuilder, QuantumApplicationBuildContext buildContext) =>
            {
                // A null naming policy keeps declared names for anything still serialized with
                // System.Text.Json.
                mvcBuilder.AddJsonOptions(opt =>
                {
                    opt.JsonSerializerOptions.PropertyNamingPolicy = null;
                });
                mvcBuilder.AddNewtonsoftJson(options =>
                {
                    UseJsonConverts(options);
                    // For OpenApi, CompositeContractResolver replaces the resolver set by
                    // UseMemberCasing, and StringEnumConverter is appended after the custom
                    // converters so enums are written as names, matching the string schemas
                    // EnumSchemaFilter produces.
                    if (Singleton<IQuantumAppHostConfig>.Instance.HostKind == AppHostKind.OpenApi)
                    {
                        //该设置是对外部service层 BLL层 和model层生效的
                        //设计此属性(只对内部输出ViewModle生效, 输出DAL类,不生效)
                        //PascalCaseContractResolver:Asp.net Core中只对model和BLL层生效
                        //CamelCasePropertyNamesContractResolver: Asp.net Core中只对model和BLL层生效
                        //CompositeContractResolver:对Dal,BLL,Model都起作用(大法)
                        options.SerializerSettings.ContractResolver = new Quantum.Framework.Core.NetCore.WebHostV4.JsonSetting.CompositeContractResolver();
                        //处理objcet对象中出现Enum属性是名称, 而不是整数
                        options.SerializerSettings.Converters.Add(new StringEnumConverter());
                    }
                });

                //动态添加Controller类型并发布API 2023年6月7日 中午 新增动态添加controller功能
                mvcBuilder.ConfigureApplicationPartManager(apm =>
                {
                    // 找到所有的MVC控制器类型所属的Assembly，并将其作为ApplicationPart添加给ApplicationPartManager
                    foreach (var assembly in Singleton<ITypeFinder>.Instance
                    .FindClassesOfType<ControllerBase>()
                    .Select(controllerType => controllerType.GetTypeInfo().Assembly)
                    .Distinct()
                    .ToList())
                    {
                        // Controllers in assemblies the type finder loaded at runtime are only
                        // discovered once their assembly is an application part; Distinct keeps
                        // one part per assembly.
                        apm.ApplicationParts.Add(new AssemblyPart(assembly));
                    }
                });
            };
            this.EndpointRouteBuilder += endpoints =>
            {
                //指标收集启用
                var env = Environment.GetEnvironmentVariable("ENABLE_SCM_METRICS");
                // Accepted values are Y, y, 1, and true or yes in any case, so "TRUE" enables
                // metrics and "N" does not.
                if (!string.IsNullOrEmpty(env) &&
                    (env == "Y" || env == "y" || env == "1" || env.ToLower() == "true" || env.ToLower() == "yes"))
                {
                    // Attribute-routed controllers are mapped only here, when metrics are enabled;
                    // otherwise only the conventional route below applies.
                    endpoints.MapMetrics("/metrics");
                    // 添加控制器路由
                    // 添加MVC控制器路由
                    endpoints.MapControllers();
                    QuantumBootstraper.Logger.LogInformation($"已启用指标收集端点 /metrics");
                }

                //增加改写规则

                var appHostConfig = Singleton<IQuantumAppHostConfig>.Instance;
                // A configured pattern replaces the default
                // "{controller=Home}/{action=Index}/{id?}" route.
                if (appHostConfig.DefaultMapControllerRoutePattern.IsNotNullOrEmpty())
                {
                    endpoints.MapControllerRoute(
                        name: "default",
                        pattern: appHostConfig.DefaultMapControllerRoutePattern
                        );
                }
                else
                {
                    endpoints.MapDefaultControllerRoute();
                }
            };
        }
        private void UseJsonConverts(MvcNewtonsoftJsonOptions options)
        {
            // UseMemberCasing keeps member names as declared, and the converters are appended
            // after whatever converters the settings already hold.
            options.UseMemberCasing();//大小写兼容

            foreach (var item in UseJsonConverters)
            {
                options.SerializerSettings.Converters.Add(item);
            }
        }


        /// <summary>
        /// 删除用户过滤器
        /// </summary>
        /// <param name="type"></param>
        protected void RemoveUserFilter(Type type)
        {
            // Only the first entry with that filter type is removed from the list.
            var defaultFilter = FilertTypes.FirstOrDefault(x => x.Type == type);
            if (type == null)
            {
                return;
            }

            this.FilertTypes.Remove(defaultFilter);
        }

        /// <summary>
        /// 删除默认的模型绑定器
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="options"></param>
        internal static void RemoveDefaultBodyModelBinder<T>(MvcOptions options) where T : IModelBinderProvider
        {
            // The "is T" test also matches subclasses of T, and only the first match is removed;
            // when none is present, the options are left unchanged.
            var binderProvider = options.ModelBinderProviders.FirstOrDefault(x => x is T);
            if (binderProvider != null)
            {
                options.ModelBinderProviders.Remove(binderProvider);
            }
        }
    }
}
