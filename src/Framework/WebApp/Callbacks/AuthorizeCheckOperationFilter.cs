using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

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
            if (!CallbackFilterTool.AllowAnonymous(context))
            {
                requirement.Add(new OpenApiSecurityScheme
                {
                    Reference = new OpenApiReference { Id = "Token", Type = ReferenceType.SecurityScheme }
                }, new List<string>());
            }
            operation.Security = new List<OpenApiSecurityRequirement> { requirement };
        }
    }

    internal static class CallbackFilterTool
    {
        internal static bool AllowAnonymous(OperationFilterContext context)
        {
            return HasAttribute<AllowAnonymousAttribute>(context);
        }

        internal static bool HasAttribute<T>(OperationFilterContext context)
        {
            return context.MethodInfo != null
                && (context.MethodInfo.GetCustomAttributes(true).OfType<T>().Any()
                    || (context.MethodInfo.DeclaringType?.GetCustomAttributes(true).OfType<T>().Any() ?? false));
        }
    }
}
