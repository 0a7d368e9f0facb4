/*
 * This Swagger operation filter appends a system-accounts-only note to operations carrying
 * OnlyAllowSysAccountFilterAttribute and leaves all others untouched.
 */
using Microsoft.OpenApi.Models;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.WebUI;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Quantum.Framework.WebApp.Callbacks
{
    /// <summary>
    /// Notes on the operation that only system accounts may call it (OnlyAllowSysAccountFilter).
    /// </summary>
    public class PermissionCheckFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (!context.ApiDescription.ActionDescriptor.CheckCustomAttributesExist<OnlyAllowSysAccountFilterAttribute>())
            {
                return;
            }
            var note = C.R("只允许系统账户访问");
            // Appending after a space keeps any existing description; when there is none, the note
            // alone becomes the description.
            operation.Description = string.IsNullOrEmpty(operation.Description) ? note : operation.Description + " " + note;
        }
    }
}
