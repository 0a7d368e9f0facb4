using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend
{
    /// <summary>
    /// Enums are written by name (StringEnumConverter), so their schemas list the names as strings.
    /// </summary>
    public class EnumSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            var enumType = Nullable.GetUnderlyingType(context.Type) ?? context.Type;
            if (!enumType.IsEnum)
            {
                return;
            }
            schema.Type = "string";
            schema.Format = null;
            schema.Enum = Enum.GetNames(enumType).Select(name => (IOpenApiAny)new OpenApiString(name)).ToList();
        }
    }
}
