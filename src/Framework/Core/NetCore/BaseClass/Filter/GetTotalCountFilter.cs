/*
 * Action filter that, before the action runs, checks for any SearchParameters argument whose
 * PageInfo requests a total count. When it finds one, it stores 120 under
 * "WorkContext_EfCommandTimeout" in the current work context's items.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace Quantum.Framework.Core.NetCore.BaseClass.Filter
{
    class GetTotalCountFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {

        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            var values = context.ActionArguments.Values;
            foreach (var value in values)
            {
                if (value != null)
                {
                    if (value is SearchParameters sp)
                    {
                        if (sp.PageInfo.IsGetTotalCount)
                        {
                            var workContext = context.HttpContext.RequestServices.GetCurrentWorkContext();
                            // Several matching arguments simply write the same value again.
                            workContext.Items["WorkContext_EfCommandTimeout"] = 120;
                        }
                    }
                }
            }
        }
    }
}
