/*
 * After an action runs, replaces its result with one whose value is an ApiResponseModel<object>.
 * This is skipped when the action threw or its method carries DisableWrapResponseAttribute,
 * including inherited ones.
 */
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Attributes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters
{
    public class ApiV2ResultFormatFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var attrs = (filterContext.ActionDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor)?.MethodInfo?.GetCustomAttributes(typeof(DisableWrapResponseAttribute), true);
            // Any recorded exception stops wrapping, even one already marked handled.
            if (filterContext.Exception != null || attrs != null && attrs.Length > 0) return;
            ApiResponseModel<object> model;
            if (filterContext.Result is EmptyResult)
            {
                // An action with no content still returns 200 with a model wrapping an empty
                // string.
                model = new ApiResponseModel<object>("");
                filterContext.Result = new OkObjectResult(model);
            }
            else if (filterContext.Result is ObjectResult objectResult)
            {
                // Only the value is carried into the new ObjectResult; the original result's other
                // settings are not copied.
                filterContext.Result = new ObjectResult(new ApiResponseModel<object>(objectResult.Value));
            }
            // A JsonResult's value is wrapped like an ObjectResult's; file, redirect, content and
            // status code results pass through unchanged.
            else if (filterContext.Result is JsonResult jsonResult)
            {
                var result = new ApiResponseModel<object>(jsonResult.Value);
                filterContext.Result = new OkObjectResult(result);
            }
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        { }


    }
}
