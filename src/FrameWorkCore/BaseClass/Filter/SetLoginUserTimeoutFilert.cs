/*
 * Gives signed-in app users a sliding expiry: after each action, the lifetime of their cached
 * login entry starts over.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using Microsoft.Extensions.DependencyInjection;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// 延长登录用户的超时: after each action of a signed-in app user, the user's entry in the
    /// shared cache lives LoginUserTimeout more minutes (AppSetting, default 30).
    /// </summary>
    public class SetLoginUserTimeoutFilert : IActionFilter
    {
        private const int DefaultTimeoutMinutes = 30;

        /// <summary>
        /// Read again on every access. A missing, non-numeric, zero or negative setting gives 30;
        /// e.g. "45" gives 45 minutes, and "0" gives 30.
        /// </summary>
        public static TimeSpan Timeout =>
            TimeSpan.FromMinutes(int.TryParse(StandardToolFactory.ToolInstanst?.GetAppSetting("LoginUserTimeout"), out var minutes) && minutes > 0 ? minutes : DefaultTimeoutMinutes);

        /// <summary>
        /// Nothing is done before the action runs.
        /// </summary>
        public void OnActionExecuting(ActionExecutingContext context)
        {
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            var workContext = context.HttpContext.RequestServices.GetService<IWorkContext>();
            // Requests without an authenticated app user or an Ssid are skipped, because the cache
            // key is built from the Ssid.
            if (workContext != null && workContext.IsAppUserAuthenticated() && !string.IsNullOrEmpty(workContext.Identity.Ssid))
            {
                CacheManager.GetCache().Expire(LoginUserStore.Key(workContext.Identity.Ssid), Timeout);
            }
        }
    }
}
