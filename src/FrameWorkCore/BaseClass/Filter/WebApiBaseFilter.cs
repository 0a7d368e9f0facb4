/*
 * Action filter that converts DateTime values for the current user's time zone. Before the action
 * runs, DatetimeHelper processes the bound arguments, and afterwards it processes the result,
 * fetching the zone from UserContext each time. It also offers a static helper that serialises an
 * action's parameter descriptors to JSON.
 */
using Newtonsoft.Json;
using Microsoft.AspNetCore.Mvc.Filters;
using Quantum.Framework.Core.Helper;
using Microsoft.AspNetCore.Mvc;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// WebApi基础过滤器
    /// </summary>
    public class WebApiBaseFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            //处理返回前的请求参数时区替换
            var currTimezone = UserSession.UserContext.GetCurrentUserTimeZoneInfo();
            DatetimeHelper.ProcessActionArguments(actionContext, currTimezone);
            base.OnActionExecuting(actionContext);
        }

        /// <summary>
        /// The returned DateTime values go back in the current user's time zone.
        /// </summary>
        public override void OnActionExecuted(ActionExecutedContext actionExecutedContext)
        {
            DatetimeHelper.ProcessActionResult(actionExecutedContext, UserSession.UserContext.GetCurrentUserTimeZoneInfo());
            base.OnActionExecuted(actionExecutedContext);
        }

        /// <summary>
        /// 功能描述：ActionContext转成Json字符串
        /// </summary>
        /// <param name="context">ActionContext</param>
        /// <returns>Json字符串</returns>
        public static string GetParametersFromHttpActionContext(ActionContext context)
        {
            try
            {
                // Serialises the declared parameter descriptors, not the values bound in this
                // request; a null context or a null parameter list gives an empty string.
                if (context != null && context.ActionDescriptor.Parameters != null)
                {
                    return JsonConvert.SerializeObject(context.ActionDescriptor.Parameters);
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                // Any serialisation failure is swallowed and a fixed message is returned, so
                // callers always get a string rather than an exception.
                return $"{C.R("获取参数错误")}";
            }
        }
    }
}
