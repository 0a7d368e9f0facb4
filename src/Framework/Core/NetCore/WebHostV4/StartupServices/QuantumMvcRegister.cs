/*
 * Registers the web host's MVC-related services: form limits, an in-memory cache, a Redis-backed
 * distributed cache and API versioning for every host kind. Depending on the host kind read from a
 * process-wide config singleton, it also registers Swagger generation, dynamic Web API controllers
 * and request localization. ConfigureServices is the public entry point and reads the build
 * context and host config singletons, which must already be populated. It passes the build context
 * down through SetCultures to GetSupportedCultures for logging. Several lambdas here run only when
 * their options are first resolved, not while ConfigureServices executes.
 */
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Panda.DynamicWebApi;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend;
using Quantum.Framework.ComponentModels;
using Quantum.Framework.Core.NetCore.HealthCheck;
using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
using Quantum.Framework.Core.StandardLib.Utility;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Callbacks;
using Quantum.Framework.WebApp.Hosting;
using Quantum.FrameWorkCore.Redis;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace Quantum.Framework.Core.NetCore.WebHostV4.StartupServices
{
    public class QuantumMvcRegister : Quantum.Framework.Core.NetCore.Modules.IDbRepositories.IQuantumCoreServiceRegister
    {

        public int Order => 999;
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {

            // Both singletons are read up front: appConfig decides which optional blocks below
            // run, and the build context supplies the logger used when a culture cannot be
            // created.
            var appBuildContext = Singleton<QuantumApplicationBuildContext>.Instance;
            var bootstrapLogger = appBuildContext.BootstrapLogger;
            var appConfig = Singleton<IQuantumAppHostConfig>.Instance;


            // Every form limit is raised to int.MaxValue, so form reading only rejects a request
            // for value count, key or value length, or boundary length beyond that value.
            services.Configure<FormOptions>(options =>
            {
                options.ValueCountLimit = int.MaxValue;
                options.ValueLengthLimit = int.MaxValue;
                options.KeyLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue; // 2GB
                options.MultipartBoundaryLengthLimit = int.MaxValue;

            });


            services.AddMemoryCache(options =>
            {
                // Expired entries are removed by a scan that runs at most once every 5 seconds and
                // is triggered by cache activity rather than by a timer.
                options.ExpirationScanFrequency = TimeSpan.FromSeconds(5);
            });

            services
                .AddStackExchangeRedisCache(options =>
                {

                    // This lambda runs when the Redis cache options are first resolved, so
                    // QuantumContexts.Context.RootServiceProvider must be set and able to supply
                    // IRedisConfigManager by then.
                    var configmanager = QuantumContexts.Context.RootServiceProvider.GetRequiredService<IRedisConfigManager>();
                    options.Configuration = configmanager.GetRedisConnectionString();
                    // The prefix is prepended to every key, so an entry stored as "abc" sits under
                    // "default:discache:abc" in Redis.
                    options.InstanceName = "default:discache:";
                });

            // BaseApiController's route {controller}/v{version:apiVersion}/{action}; unversioned calls take 1.0.
            // Every host kind registers it: the type finder adds each assembly that holds a controller, whatever its kind.
            services.AddApiVersioning(options =>
            {
                options.ReportApiVersions = true;
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.DefaultApiVersion = new ApiVersion(1, 0);
            });

            // Only the OpenApi host kind gets Swagger, dynamic controllers and cultures; WebApi
            // gets cultures only, and any other kind gets neither.
            if (appConfig.HostKind == AppHostKind.OpenApi)
            {
                services.AddSwaggerGen(options =>
                {

                    // This is the single document, named "v2" and titled with the system id; the
                    // inclusion predicate below puts every API description into it regardless of
                    // document name.
                    options.SwaggerDoc("v2", new OpenApiInfo { Title = appConfig.SysId, Version = "v2" });

                    options.CustomOperationIds(apiDesc =>
                    {
                        // Operation ids are the bare action method name, so a method GetOrder
                        // yields "GetOrder"; a description without a MethodInfo gets null.
                        return apiDesc.TryGetMethodInfo(out MethodInfo methodInfo) ? methodInfo.Name : null;
                    });

                    options.DocInclusionPredicate((docName, description) =>
                    {
                        return true;
                    }
                    );

                    options.OperationFilter<Quantum.Framework.WebApp.Callbacks.AuthorizeCheckOperationFilter>();
                    options.OperationFilter<Quantum.Framework.WebApp.Callbacks.AllowedTenantFilter>();

                    options.OperationFilter<Quantum.Framework.WebApp.Callbacks.PermissionCheckFilter>();
                    // Declares an API-key scheme read from the "qt-rq-tk" request header; the
                    // requirement built next references it by the id "Token", so the two strings
                    // must stay equal.
                    options.AddSecurityDefinition("Token", new OpenApiSecurityScheme
                    {
                        Description = "请输入token",
                        Name = "qt-rq-tk",
                        In = ParameterLocation.Header,
                        Type = SecuritySchemeType.ApiKey,
                        Scheme = "Token"
                    }
                    );
                    OpenApiSecurityRequirement security = new OpenApiSecurityRequirement();
                    security.Add(new OpenApiSecurityScheme()
                    {
                        Reference = new OpenApiReference()
                        {
                            Id = "Token",
                            Type = ReferenceType.SecurityScheme
                        }
                    }, new string[0]);
                    // Added as a global requirement, so every operation in the document shows the
                    // token header; the empty array means no scopes.
                    options.AddSecurityRequirement(security);


                    // 获取xml文件并构造出文件的路径=》这个xml文件对应控制器层的注释。
                    var basePath = System.AppDomain.CurrentDomain.BaseDirectory;
                    var dllDirectoryInfo = new System.IO.DirectoryInfo(basePath);
                    // Two file-name patterns are matched in the application base directory;
                    // passing true to IncludeXmlComments also pulls in controller-level comments.
                    var xmlFiles = dllDirectoryInfo.GetFiles("Quantum.Framework.Core.*.xml");
                    var contractFiles = dllDirectoryInfo.GetFiles("SCM.*.xml");


                    foreach (var item in xmlFiles.Concat(contractFiles).ToArray())
                    {
                        options.IncludeXmlComments(item.FullName, true);
                    }
                    options.OperationFilter<AddSwaggerBizParametersFilters>();

                    options.SchemaFilter<EnumSchemaFilter>();
                });

                services.AddDynamicWebApi(options =>
                {
                    options.DefaultApiPrefix = "v2";
                    options.DefaultHttpVerb = "POST";
                    // Clearing the postfix list keeps action names whole, and with the identity
                    // GetRestFulActionName the route segment equals the method name unchanged.
                    options.RemoveActionPostfixes.Clear();
                    options.GetRestFulActionName = (actionName) => { return actionName; };
                    // Each assembly returned here is exposed with POST as its verb, under the
                    // default "v2" prefix set above.
                    foreach (var assembly in ReflectionHelper.GetContractAssemblys())
                    {
                        options.AddAssemblyOptions(assembly, null, "POST");
                    }
                });

                SetCultures(services, appBuildContext);
            }

            if (appConfig.HostKind== AppHostKind.WebApi)
            {
                SetCultures(services, appBuildContext);
            }
        }


        private void SetCultures(IServiceCollection services, QuantumApplicationBuildContext appBuildContext)
        {
            // The lambda runs when RequestLocalizationOptions is first resolved, so the culture
            // list is built and any warnings are logged then, not at registration.
            services.Configure<RequestLocalizationOptions>(options =>
            {
                var supportedCultures = GetSupportedCultures(appBuildContext);
                foreach (var cultureInfo in supportedCultures)
                {
                    // Only the listed cultures get these patterns: short dates print as
                    // year-month-day with dashes and long times use a 24-hour clock, such as
                    // 14:30:00.
                    cultureInfo.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
                    cultureInfo.DateTimeFormat.LongTimePattern = "HH:mm:ss";
                }
                // Every culture the system knows is appended after the listed ones, so the listed
                // names appear twice in the list: once from the loop above and once from this
                // call.
                supportedCultures.AddRange(CultureInfo.GetCultures(CultureTypes.AllCultures));
                // The same list serves as both formatting and UI cultures.
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });
        }


        private List<CultureInfo> GetSupportedCultures(QuantumApplicationBuildContext appBuildContext)
        {
            // Names are tried one by one; any name the runtime cannot create is logged and
            // skipped, so the returned list can hold fewer than the 14 names here.
            string[] cultureNames = new string[]
            {
                "en-us",
                "en",
                "fr-fr",
                "la",
                "mm",
                "my",
                "my-mm",
                "th-th",
                "vi",
                "vi-VN",
                "zh",
                "zh-cn",
                "zh-hk",
                "zh-tw"
            };

            var cultureInfos = new List<CultureInfo>(cultureNames.Length);
            foreach (var cultureName in cultureNames)
            {
                try
                {
                    // The constructor yields a writable instance, which lets SetCultures change
                    // its DateTimeFormat; the cached instances from CultureInfo.GetCultureInfo are
                    // read-only and would throw on that change.
                    cultureInfos.Add(new CultureInfo(cultureName));
                }
                catch (CultureNotFoundException ex)
                {
                    appBuildContext.BootstrapLogger.LogWarning(ex, "语言" + cultureName + "初始化失败");
                    continue;
                }
            }
            return cultureInfos;
        }



    }
}
