using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;

namespace Quantum.Framework.WebApp.Callbacks
{
    /// <summary>
    /// Operations need the Token (qt-rq-tk) unless the action or its class allows anonymous access;
    /// those get an empty requirement, which marks the token as optional.
    /// </summary>
    public class AuthorizeCheckOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var requirement = new OpenApiSecurityRequirement();
            if (!context.ApiDescription.ActionDescriptor.CheckCustomAttributesExist<AllowAnonymousAttribute>())
            {
                requirement.Add(new OpenApiSecurityScheme
                {
                    Reference = new OpenApiReference { Id = "Token", Type = ReferenceType.SecurityScheme }
                }, new List<string>());
            }
            operation.Security = new List<OpenApiSecurityRequirement> { requirement };
        }
    }
}
