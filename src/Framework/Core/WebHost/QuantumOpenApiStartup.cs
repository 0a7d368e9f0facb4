/*
 * Builds the OpenAPI variant on the API startup. Its constructor changes the JSON converter
 * settings and reshapes the global filter list. ConfigureServices adds a Swagger document named v2
 * and dynamic Web API controllers generated from contract assemblies. Configure puts an
 * authentication middleware in front of the inherited pipeline and adds Swagger at its end. The
 * constructor changes must happen there, because the base reads UseJsonConverters and FilertTypes
 * only later, when the host calls ConfigureServices and MVC builds its options.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Panda.DynamicWebApi;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.JsonEx;
using Quantum.Framework.Core.StandardLib.Utility;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.AuthenticationExtend;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Reflection;

namespace Quantum.Framework.Core.WebHost
{
    /// <summary>
    /// openapi:需要返回标准的OpenApi返回格式
    /// </summary>
    public abstract class QuantumOpenApiStartup : QuantumApiStartup
    {
        protected QuantumOpenApiStartup(IConfiguration configuration) : base(configuration)
        {

            // Runs after the base constructors. Each DataContractJsonSerializerConverter in the
            // inherited array is replaced in place by one built with (true, false) instead of the
            // base's (false, true), and the other converters keep their positions.
            for (int i = 0; i < UseJsonConverters.Length; i++)
            {
                if (UseJsonConverters[i] is DataContractJsonSerializerConverter)
                {
                    UseJsonConverters[i] = new DataContractJsonSerializerConverter(true, false);
                }
            }
            // The resulting orders are -2000 model validation, 1 user, 2 base, 4 model
            // validate-and-convert, 5 ApiV2 error and 6 ApiV2 result format. The API startup's
            // error filter is dropped, and the ApiV2 filters take over after the base filter.
            RemoveUserFilter(typeof(WebApiErrorFilter));
            FilertTypes.Add(new FilertTypeOrder() { Order = 4, Type = typeof(ModelValidateAndConvertFilter) });
            FilertTypes.Add(new FilertTypeOrder() { Order = 5, Type = typeof(ApiV2ErrorFilter) });
            FilertTypes.Add(new FilertTypeOrder() { Order = 6, Type = typeof(ApiV2ResultFormatFilter) });
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            services.AddSwaggerGen(options =>
            {
                // One document, titled with SysId. Operation ids are the C# method names, or null
                // when the description carries no MethodInfo, and the predicate puts every
                // endpoint into v2 regardless of its group.
                options.SwaggerDoc("v2", new OpenApiInfo { Title = SysId, Version = "v2" });
                options.CustomOperationIds(apiDesc =>
                    apiDesc.TryGetMethodInfo(out MethodInfo mInfo) ? mInfo.Name : null);
                options.DocInclusionPredicate((docName, description) => true);

                // Declares an API-key scheme read from the qt-rq-tk header. The requirement below
                // refers to it by the id Token with no scopes, so every operation is shown as
                // needing that header.
                options.AddSecurityDefinition("Token", new OpenApiSecurityScheme
                {
                    Description = "请输入token",
                    Name = "qt-rq-tk",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "Token"
                });
                options.AddSecurityRequirement(new OpenApiSecurityRequirement()
                {
                    {
                        new OpenApiSecurityScheme()
                        {
                            Reference = new OpenApiReference()
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Token"
                            }
                        },
                        new string[0]
                    }
                });
                //添加文件注释
                var basePath = AppDomain.CurrentDomain.BaseDirectory;
                // Searches only the application base directory, not its subfolders. Passing true
                // to IncludeXmlComments also applies the controller-level comments from these
                // files.
                var xmlPaths = new DirectoryInfo(basePath).GetFiles("Quantum.Framework.Core.*.xml");//获取framework文档说明
                var contractXmlPaths = new DirectoryInfo(basePath).GetFiles("SCM.*.xml");//获取本项目生成的文档注释

                foreach (FileInfo f in xmlPaths.Concat(contractXmlPaths).ToArray())
                {
                    options.IncludeXmlComments(f.FullName, true);
                }

                options.OperationFilter<AddSwaggerBizParametersFilters>();//附加额外参数过滤
            });


            // Services in the contract assemblies become controllers under the v2 prefix and use
            // POST unless they state another verb. The postfix list is cleared and the name
            // function returns its input unchanged, so action names match the method names
            // exactly.
            services.AddDynamicWebApi(options =>
            {
                options.DefaultApiPrefix = "v2";
                options.DefaultHttpVerb = "POST";
                options.RemoveActionPostfixes.Clear();
                options.GetRestFulActionName = actionName => actionName;

                var assemblys = ReflectionHelper.GetContractAssemblys();

                foreach (var assembly in assemblys)
                {
                    options.AddAssemblyOptions(assembly);
                }
            });
            WebHostExtensions.DisableQuantumSessionCookie();
        }

        protected override void ConfigureMvcNewtonsoftJsonOptions(MvcNewtonsoftJsonOptions options)
        {
            base.ConfigureMvcNewtonsoftJsonOptions(options);
        }

        public override void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            //api 请求认证
            app.UseMiddleware<OpenApiV2AuthenticationMiddleware>();
            base.Configure(app, env);
            // Added after the base's UseEndpoints, so Swagger sees only requests that no endpoint
            // matched. The pre-serialize filter runs on each document just before it is written.
            app.UseSwagger(c =>
            {
                c.PreSerializeFilters.Add(HackSwaggerReturnValueFilter.ApiRuslt);
            });
        }
    }
}
