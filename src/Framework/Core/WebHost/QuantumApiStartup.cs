/*
 * Layers API configuration on top of the shared startup base. It registers controllers through
 * AddControllers, adds API versioning, installs an ordered list of global filters, adds a JSON
 * error responder and maps attribute-routed controllers. The base class calls ConfigureMvcOptions,
 * ConfigureMvcBuilder, ConfigureApplicationBuilder and ConfigureEndpointRouteBuilder at fixed
 * points, and each sealed override here passes on to a virtual hook whose name starts with Api.
 * FilertTypes is the state shared with subclasses. They may add or remove entries, but only before
 * MVC builds its options, because ConfigureMvcOptions reads the list once to register the filters.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.WebHost
{
    public abstract class QuantumApiStartup : QuantumStartupBase
    {
        /// <summary>
        /// AddControllers registers controllers without view support, and the base passes it the
        /// configure action that runs ConfigureMvcOptions.
        /// </summary>
        protected sealed override Func<IServiceCollection, Action<MvcOptions>, IMvcBuilder> MvcBuilderDelegatet { get => MvcServiceCollectionExtensions.AddControllers; }

        /// <summary>
        /// Order is the MVC filter order, and lower values run earlier among filters of the same
        /// kind. So the model-validation filter at -2000 runs ahead of the user, base and error
        /// filters at 1, 2 and 3.
        /// </summary>
        protected List<FilertTypeOrder> FilertTypes = new List<FilertTypeOrder>()
        {
            new FilertTypeOrder(){Order=(-2000), Type=typeof(ModelValidateFailThrowExceptionFilterAttribute)},
            new FilertTypeOrder(){Order = 1, Type = typeof(WebApiGetUserFilter)},
            new FilertTypeOrder(){Order = 2, Type = typeof(WebApiBaseFilter)},
            new FilertTypeOrder(){Order = 3, Type = typeof(WebApiErrorFilter)},
        };

        /// <summary>
        /// Used in ConfigureServices as the version assumed for requests that name none.
        /// </summary>
        protected virtual ApiVersion DefaultApiVersion { get; } = new ApiVersion(1, 0);

        protected QuantumApiStartup(IConfiguration configuration) : base(configuration)
        {
        }

        protected void RemoveWebApiGetUserFilter()
        {
            RemoveUserFilter(typeof(WebApiGetUserFilter));
        }

        /// <summary>
        /// Removes only the first entry whose Type equals the argument. Call it from a derived
        /// constructor, as the OpenAPI startup does for WebApiErrorFilter, because changes made
        /// after the filters are registered have no effect.
        /// </summary>
        protected void RemoveUserFilter(Type type)
        {
            var filterType = FilertTypes.FirstOrDefault(x => x.Type == type);
            if (type == null)
                return;
            FilertTypes.Remove(filterType);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // Requests without a version are treated as DefaultApiVersion, which is 1.0 unless
            // overridden, and responses report the supported versions. The hook runs last inside
            // the lambda, so it can change any of these settings.
            services.AddApiVersioning(options =>
            {
                options.ReportApiVersions = true;
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.DefaultApiVersion = DefaultApiVersion;
                ConfigureApiVersioningOptions(options);
            });

        }

        protected virtual void ConfigureApiVersioningOptions(ApiVersioningOptions options)
        {

        }

        protected sealed override void ConfigureMvcOptions(MvcOptions options)
        {
            // The hook runs before the FilertTypes filters are added, and the base adds its
            // login-timeout filter after this method returns.
            ConfigureApiMvcOptions(options);

            foreach (FilertTypeOrder filterType in FilertTypes)
            {
                options.Filters.Add(filterType.Type, filterType.Order);
            }
        }

        protected virtual void ConfigureApiMvcOptions(MvcOptions options)
        {

        }

        protected override void ConfigureMvcBuilder(IMvcBuilder mvcBuilder)
        {
            // Controllers are registered in the container and built from it. A null naming policy
            // makes System.Text.Json keep property names as declared instead of camel-casing them.
            mvcBuilder
                .AddControllersAsServices()
                .AddJsonOptions(opt => { opt.JsonSerializerOptions.PropertyNamingPolicy = null; });//配置原样输出
        }

        public override void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Added before base.Configure, so it wraps every middleware the base adds, including
            // the path base and the base's exception middleware.
            app.UseExceptionHandler(new ExceptionHandlerOptions
            {
                ExceptionHandler = async context =>
                {
                    // The exception handler middleware sets status 500 before it calls this
                    // handler. This callback rewrites the status to 200 just before the headers go
                    // out, so errors handled here reach the client as 200, and the failure shows
                    // only in msg.
                    context.Response.OnStarting(async (state) =>
                    {
                        var httpContext = (state as HttpContext);
                        httpContext.Response.StatusCode = 200;
                        await Task.CompletedTask;
                    }, context);

                    var feature = context.Features.Get<IExceptionHandlerPathFeature>();
                    // Only a business message reaches the client; any other error shows its
                    // transaction id, and its text stays in the log.
                    ApiResult apiResult = new ApiResult() {msg = feature.Error is BusinessException ? feature.Error.Message : "业务处理异常，错误编号" + LogEx.GetTransactionId()};

                    // Serialized by Newtonsoft with default settings, not with the MVC converter
                    // list.
                    await context.Response.WriteAsync(JsonConvert.SerializeObject(apiResult));
                }
            });
            app.ProcessHeaderAccept();
            base.Configure(app, env);
        }

        protected sealed override void ConfigureApplicationBuilder(IApplicationBuilder app, IWebHostEnvironment env)
        {
            ConfigureApiApplicationBuilder(app, env);
        }

        protected virtual void ConfigureApiApplicationBuilder(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }

        protected override void ConfigureEndpointRouteBuilder(Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            // MapControllers maps only attribute-routed controllers, and no conventional route is
            // added here.
            endpoints.MapControllers();
        }


    }
}
