/*
 * Rewrites each operation's Swagger description so its responses point at ApiResponseModel wrapper
 * schemas, which HackSwaggerReturnValueFilter.ApiRuslt later adds as components. Request and
 * response media types are trimmed first. Every remaining response schema then gets a reference
 * id: inline schemas get a synthetic id containing "tyc", referenced ones get a key built from the
 * ApiResponseModel type and the original id, and empty responses point at "tycstring". The ids set
 * here must match the keys ApiRuslt adds, so both sides derive them through GetTypeByName.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Attributes;
using Quantum.Framework.DependencyManagements;
using Quantum.FrameWorkCore.WebUI;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend
{
    public class AddSwaggerBizParametersFilters : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Actions marked with DisableWrapResponseAttribute, directly or by inheritance, keep
            // the schema Swashbuckle generated and are not wrapped.
            var disableWrapResponseAttribute = context.MethodInfo.GetCustomAttributes(typeof(DisableWrapResponseAttribute), true);
            if (disableWrapResponseAttribute != null && disableWrapResponseAttribute.Length > 0)
            {
                return;
            }

            if (operation.RequestBody != null)
            {
                operation.RequestBody.Content.Remove("application/json-patch+json");
                operation.RequestBody.Content.Remove("text/json");
                operation.RequestBody.Content.Remove("application/*+json");
            }

            foreach (KeyValuePair<string, OpenApiResponse> response in operation.Responses)
            {
                // 移除内置用不到的返回格式，不会影响我们在项目Controller方法返回类型指定的类型的格式。
                response.Value.Content.Remove("text/plain");

                response.Value.Content.Remove("text/json");

                foreach (KeyValuePair<string, OpenApiMediaType> content in response.Value.Content)
                {
                    Type wrapType = typeof(ApiResponseModel<>);

                    if (content.Value.Schema.Reference == null)
                    {
                        // Inline schemas have no component to wrap, so format and type are encoded
                        // into the id for ApiRuslt to split later. For example, format "int32" and
                        // type "integer" give "int32tycinteger", and a null format with type
                        // "string" gives "tycstring". Arrays get a unique suffix so that each one
                        // keeps its own Items.
                        string id = content.Value.Schema.Format + "tyc" + content.Value.Schema.Type;
                        content.Value.Schema = new OpenApiSchema()
                        {
                            AdditionalPropertiesAllowed = false,
                            Reference = new OpenApiReference()
                            {
                                Id = content.Value.Schema.Type == "array" ? id + "--" + Guid.NewGuid().ToString("N") : id,
                                Type = ReferenceType.Schema
                            },
                            Items = content.Value.Schema.Items,
                        };
                        // The next content type and response are wrapped in turn.
                        continue;
                    }

                    // 将之前的Schema.Reference.Id改成当前类的全名称，主要是为了重写构建Swagger返回对象信息，
                    //匹配到唯一的Schema对象，因类在项目中可能重名的情况，加上他在Swagger中是唯一Key
                    //构建成全名称可以保证他是真实在Swagger中唯一的。不影响业务
                    Type returnType = HackSwaggerReturnValueFilter.GetTypeByName(content.Value.Schema.Reference.Id);
                    if (returnType != null)
                    {
                        // A resolved type becomes the closed ApiResponseModel generic, and its
                        // FullName is the id. For example, an id naming an OrderDto class yields
                        // the full name of ApiResponseModel`1 closed over OrderDto; ApiRuslt
                        // computes the same key for that component.
                        wrapType = wrapType.MakeGenericType(returnType);
                        content.Value.Schema.Reference.Id = wrapType.FullName;
                    }
                    else
                    {
                        // Ids that do not resolve fall back to the open generic's full name with
                        // the original id appended, the same fallback ApiRuslt uses.
                        content.Value.Schema.Reference.Id = wrapType.FullName + content.Value.Schema.Reference.Id;
                    }
                }

                // A response left with no media type, such as one that listed only the removed
                // text types, is given JSON content pointing at the "tycstring" wrapper that
                // ApiRuslt adds at the end.
                if (response.Value.Content.Count == 0)
                {
                    response.Value.Content.Add("application/json", new OpenApiMediaType()
                    {
                        Schema = new OpenApiSchema()
                        {
                            AdditionalPropertiesAllowed = false,
                            Reference = new OpenApiReference()
                            {
                                Id = "tycstring",
                                Type = ReferenceType.Schema
                            }
                        }
                    });
                }
            }
        }
    }
}
