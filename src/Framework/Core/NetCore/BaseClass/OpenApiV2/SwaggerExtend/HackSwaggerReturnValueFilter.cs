/*
 * Finishes the Swagger document after the operation filter has set the response ids. It drops
 * template and document paths, fills empty property descriptions from resource strings, and adds
 * the ApiResponseModel wrapper components that those ids point at. One wrapper is built for each
 * existing component, and one for each "tyc" id found on a response schema, with format and type
 * decoded from the id. GetTypeByName is shared with AddSwaggerBizParametersFilters so both compute
 * the same keys. Resource strings come from a MemoryCacheResource resolved from the current work
 * context, so ApiRuslt needs one to be active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Quantum.Framework.DependencyManagements;
using Quantum.FrameWorkCore.WebUI;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using System.Data.Common;
using System.Reflection;
using Microsoft.Extensions.Caching.Memory;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend
{
    /// <summary>
    ///  解决配置统一返回格式引起的调试页面的返回值问题
    /// </summary>
    public static class HackSwaggerReturnValueFilter
    {
        public static void ApiRuslt(OpenApiDocument swaggerDoc, HttpRequest httpRequest)
        {
            MemoryCacheResource memoryCacheResource = QuantumContexts.Context.GetCurrentWorkContxt<IWorkContextCore>().Resolve<MemoryCacheResource>();

            //移除模板自动添加的数据模型
            foreach (string path in swaggerDoc.Paths.Where(a => a.Key.Contains("AutoFillModelData") || a.Key.Contains("/ApiDocument/")).Select(a => a.Key).ToList())
            {
                // The keys are copied to a list first because removing from Paths while
                // enumerating it would throw.
                swaggerDoc.Paths.Remove(path);
            }

            // These four property schemas are shared by reference across every wrapper built
            // below, so a change to one of them shows in all the wrappers.
            OpenApiSchema flagSchema = new()
            {
                AdditionalPropertiesAllowed = true,
                Description = memoryCacheResource.R("响应标识"),
                Format = "bool",
                Type = "boolean"
            };

            OpenApiSchema requestIdSchema = new()
            {
                AdditionalPropertiesAllowed = true,
                Description = memoryCacheResource.R("请求id"),
                Type = "string"
            };

            OpenApiSchema errorCodeSchema = new()
            {
                AdditionalPropertiesAllowed = true,
                Description = memoryCacheResource.R("错误代码"),
                Nullable = true,
                Type = "string"
            };

            OpenApiSchema errorMessageSchema = new()
            {
                AdditionalPropertiesAllowed = true,
                Description = memoryCacheResource.R("错误信息"),
                Nullable = true,
                Type = "string"
            };

            // Collected before any wrapper is added, so the list holds the response schemas
            // carrying "tyc" ids. A duplicate id appears in the list twice but is added only once,
            // because of the ContainsKey check below.
            List<OpenApiSchema> comsSchema = swaggerDoc.Paths.Values
                       .SelectMany(path => path.Operations)
                       .SelectMany(operation => operation.Value.Responses)
                       .SelectMany(response => response.Value.Content)
                       .Select(a => a.Value.Schema)
                       .Where(e => e.Reference != null && e.Reference.Id.Contains("tyc"))
                        .ToList();

            //请求数据模型参考资源  webui 修改及时生效
            swaggerDoc.Components.Schemas
                .SelectMany(a => a.Value.Properties)
                .Where(e => e.Value.Description == null && e.Value.Reference != null)
                .Select(a => a.Value)
                .ToList()
                .ForEach(e =>
                {
                    // Takes the component whose key is the reference id; without one the
                    // description stays empty.
                    var defKeyScheme = swaggerDoc.Components.Schemas.Where(s => e.Reference.Id == s.Key).FirstOrDefault();

                    // Value is null when no component matches, since FirstOrDefault returns a
                    // default pair, so the description becomes null instead of throwing.
                    e.Description = defKeyScheme.Value?.Description;
                        });



            //返回数据模型参考资源  webui 修改及时生效
            List<string> tycKey = swaggerDoc.Components.Schemas.Keys.ToList();

            // Iterates over the key snapshot taken above, so wrappers added later are not visited.
            // Plain properties without a description get the resource string for their own
            // property name.
            for (int i = 0; i < tycKey.Count; i++)
            {
                foreach (KeyValuePair<string, OpenApiSchema> schema in swaggerDoc.Components.Schemas[tycKey[i]].Properties.Where(a => a.Value.Reference == null && a.Value.Description == null))
                {
                    schema.Value.Description = memoryCacheResource.R(schema.Key);
                }
            }

            for (int i = 0; i < tycKey.Count; i++)
            {
                Type wrapType = typeof(ApiResponseModel<>);

                Type returnType = GetTypeByName(tycKey[i]);
                // Same key rule as the operation filter. A component "OrderDto" that resolves to a
                // type becomes the full name of ApiResponseModel`1 closed over that type;
                // otherwise the key is the open generic's full name followed by "OrderDto".
                string wrapTypeKey = returnType != null ? wrapType.MakeGenericType(returnType).FullName : wrapType.FullName + tycKey[i];

                var definition = swaggerDoc.Components.Schemas[tycKey[i]];

                OpenApiSchema apiResult = new OpenApiSchema();
                apiResult.Type = "object";
                apiResult.Description = "结果返回模型";
                apiResult.Properties = new Dictionary<string, OpenApiSchema>
                    {
                    {
                        "flag", flagSchema
                    },
                    {
                        "requestId",requestIdSchema
                    },
                    {
                        "errorCode",errorCodeSchema
                    },
                    {
                        "errorMessage",errorMessageSchema
                    },
                    };

                // The data property references the original component, so the wrapped response
                // shows the real model under data.
                var dataSchema = new OpenApiSchema()
                {
                    Properties = new Dictionary<string, OpenApiSchema>(),
                    Reference = new OpenApiReference { Id = tycKey[i], Type = ReferenceType.Schema },
                    Description = "数据",
                    Type = "object",
                };
                apiResult.Properties.Add("data", dataSchema);


                // Two component keys can resolve to the same type and so produce the same wrapper
                // key, for example a full name and a simple name; the first one added is kept.
                if (!swaggerDoc.Components.Schemas.ContainsKey(wrapTypeKey))
                {
                    swaggerDoc.Components.Schemas.Add(wrapTypeKey, apiResult);
                }

            }

            comsSchema.ForEach(e =>
            {
                if (!swaggerDoc.Components.Schemas.ContainsKey(e.Reference.Id))
                {
                    OpenApiSchema apiResult = new OpenApiSchema();
                    apiResult.Type = "object";
                    apiResult.Description = "结果返回模型";
                    apiResult.AdditionalPropertiesAllowed = false;
                    apiResult.Properties = new Dictionary<string, OpenApiSchema>
                    {
                    {
                        "flag", flagSchema
                    },
                    {
                        "requestId",requestIdSchema
                    },
                    {
                        "errorCode",errorCodeSchema
                    },
                    {
                        "errorMessage",errorMessageSchema
                    },

                    };
                    // The id is split back into the format and type the operation filter joined.
                    // "int32tycinteger" gives "int32" and "integer", while "tycarray--<guid>"
                    // gives an empty format and "array--<guid>", which maps to type array. Ids
                    // that split into other than two parts leave data with no type.
                    string[] idKeys = e.Reference.Id.Split("tyc");
                    OpenApiSchema dataSchema = new OpenApiSchema()
                    {
                        Properties = new Dictionary<string, OpenApiSchema>(),
                        Items = e.Items,
                    };
                    dataSchema.AdditionalPropertiesAllowed = true;
                    if (idKeys.Length == 2)
                    {
                        if (idKeys[0] != "")
                        {
                            dataSchema.Format = idKeys[0];
                        }

                        if (idKeys[1].Contains("array--"))
                        {
                            dataSchema.Type = "array";
                        }
                        else
                        {
                            dataSchema.Type = idKeys[1];
                        }

                        if (dataSchema.Items != null)
                        {
                            // For arrays, the element format replaces the format taken from the
                            // id.
                            dataSchema.Format = dataSchema.Items.Format;
                        }
                    }

                    apiResult.Properties.Add("data", dataSchema);

                    swaggerDoc.Components.Schemas.Add(e.Reference.Id, apiResult);
                }
            });

            // Fallback wrapper for responses the operation filter gave no content; its data is a
            // plain string. If an inline string response already produced "tycstring" above, that
            // component is kept instead.
            if (!swaggerDoc.Components.Schemas.ContainsKey("tycstring"))
            {
                swaggerDoc.Components.Schemas.Add("tycstring", new OpenApiSchema()
                {
                    Type = "object",
                    Description = "结果返回模型",
                    AdditionalPropertiesAllowed = false,
                    Properties = new Dictionary<string, OpenApiSchema>
                    {
                        {
                            "Flag", flagSchema
                        },
                        {
                            "RequestId",requestIdSchema
                        },
                        {
                            "ErrorCode",errorCodeSchema
                        },
                        {
                            "ErrorMessage",errorMessageSchema
                        },
                        {
                            "Data", new OpenApiSchema(){ Type="string"}
                        },
                    }
                });
            }   
        }

        /// <summary>
        /// Resolves a Swagger component key to a type in the assemblies loaded into the current
        /// AppDomain. It first tries the key as a full name through Assembly.GetType, then compares
        /// it with the simple Name of every loadable type. The first match in assembly order wins,
        /// and null is returned when nothing matches.
        /// </summary>
        public static Type GetTypeByName(string typeName)
        {
            Type type = null;

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            int count = assemblies.Length;
            for (int i = 0; i < count; i++)
            {
                type = assemblies[i].GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }
            // This pass scans every type of every assembly, so a simple name shared by two classes
            // resolves to whichever one is found first.
            for (int i = 0; i < count; i++)
            {
                var loadableTypes = assemblies[i].GetLoadableTypes().ToArray();
                var typeCount = loadableTypes.Length;
                for (int typeIndex = 0; typeIndex < typeCount; typeIndex++)
                {
                    if (loadableTypes[typeIndex].Name.Equals(typeName))
                    {
                        return loadableTypes[typeIndex];
                    }
                }
            }

            return type;
        }

        /// <summary>
        /// When some types fail to load, the exception's Types array holds nulls in their places;
        /// these are filtered out, so only the types that did load are returned.
        /// </summary>
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
