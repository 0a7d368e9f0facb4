/*
 * Action filter that throws ModelValidateException, carrying the whole ModelState, when binding or
 * validation has failed; next() runs only when ModelState is valid.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// 验证失败
    /// </summary>
    public class ModelValidateFailThrowExceptionFilterAttribute : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var modelState = context.ModelState;
            if (!modelState.IsValid)
            {                               
                throw new ModelValidateException(modelState);
            }
            await next();
        }
    }
}
