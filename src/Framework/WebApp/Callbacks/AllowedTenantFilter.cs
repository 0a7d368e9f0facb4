using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Quantum.FrameWorkCore.WebUI;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;

namespace Quantum.Framework.WebApp.Callbacks
{
    /// <summary>
    /// A tenant token (qt-rq-tenant-tk) is accepted in place of the user token, so operations that
    /// need a token list it as an optional header.
    /// </summary>
    public class AllowedTenantFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (context.ApiDescription.ActionDescriptor.CheckCustomAttributesExist<AllowAnonymousAttribute>())
            {
                return;
            }
            operation.Parameters ??= new List<OpenApiParameter>();
            operation.Parameters.Add(new OpenApiParameter
            {
                Name = "qt-rq-tenant-tk",
                In = ParameterLocation.Header,
                Required = false,
                Description = C.R("租户令牌"),
                Schema = new OpenApiSchema { Type = "string" }
            });
        }
    }
}
