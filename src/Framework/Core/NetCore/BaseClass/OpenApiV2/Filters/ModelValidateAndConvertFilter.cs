/*
 * Validates each non-null action argument before the action runs, unless the action carries
 * DisableValidateInputAttribute. It calls the public static Extensions.ToValidate through
 * reflection with the arguments value, true and 3. An invalid result throws a BusinessException,
 * so the action does not run.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;
using System.Reflection;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters
{
    public class ModelValidateAndConvertFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {

        }

        public void OnActionExecuting(ActionExecutingContext actionContext)
        {

            foreach (var value in actionContext.ActionArguments.Values.Where(v => v != null))
            { //只验证入参
                if (!actionContext.ActionDescriptor.CheckCustomAttributesExist<DisableValidateInputAttribute>())
                {
                    // The method is looked up again for every argument. If no public static
                    // ToValidate exists, arguments pass without validation.
                    var method = typeof(Extensions).GetMethod("ToValidate", BindingFlags.Static | BindingFlags.Public);
                    if (method != null)
                    {
                        var result = (ValidatorResult)method.Invoke(null, new object[] { value, true, 3 });
                        if (result.IsValid == false)
                        {
                            // Example: two failures yield the message "Name:required;Age:range".
                            var errors = result.Validators.Select(m => m.Field + ":" + m.ErrorMessage);
                            throw new BusinessException(string.Join(";", errors));
                        }
                    }
                }


            }
        }

    }
}
