/*
 * Action filter attribute that establishes the caller before actions not marked AllowAnonymous. It
 * reads transaction id, user token and tenant token from the "qt-rq-id", "qt-rq-tk" and
 * "qt-rq-tenant-tk" headers. It fills a missing token from the injected work context's identity,
 * and as a last resort reads token and id from the first action argument. A request ends up with
 * one of three outcomes: an exception, a tenant-only pass, or a loaded user session.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;
using Microsoft.AspNetCore.Authentication;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters
{
    public class WebApiGetUserFilter : ActionFilterAttribute
    {
        private readonly IWorkContextCore _workContextCore;

        public WebApiGetUserFilter(IWorkContextCore workContextCore)
        {
            _workContextCore = workContextCore;
        }

        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            if (!actionContext.ActionDescriptor.CheckCustomAttributesExist<AllowAnonymousAttribute>())
            {
                SetUserContext(actionContext);
            }
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
        }

        private void SetUserContext(ActionExecutingContext filterContext)
        {
            var (transactionId, tokenString, tenantString) = GetTransactionIdAndToken(filterContext);
            // Whitespace-only values count as missing. A request with neither a user token nor a
            // tenant token throws NotLoginException.
            if (string.IsNullOrWhiteSpace(tokenString) && string.IsNullOrWhiteSpace(tenantString))
            {
                throw new NotLoginException(C.R("参数错误，缺少访问令牌信息！"));
            }

            if (!string.IsNullOrWhiteSpace(transactionId))
            {
                LogEx.SetTransactionId(transactionId);
            }

            // A tenant token alone passes after the transaction id is set, without loading a user.
            if (string.IsNullOrWhiteSpace(tokenString) && !string.IsNullOrWhiteSpace(tenantString))
            {
                //如果只有租户凭证信息，不需要对登录人信息进行初始化
                return;
            }

            // The user is loaded from the token first, then the same token is stored as the
            // session id.
            UserContext.GetLoginUser(tokenString);
            UserContext.SetUserSessionID(tokenString);
        }

        private (string, string, string) GetTransactionIdAndToken(ActionExecutingContext filterContext)
        {
            var transactionId = (string)filterContext.HttpContext.Request.Headers["qt-rq-id"];
            var tokenString = (string)filterContext.HttpContext.Request.Headers["qt-rq-tk"];
            var tenantTokenString = (string)filterContext.HttpContext.Request.Headers["qt-rq-tenant-tk"];

            // Runs when either header is absent, not when it is merely empty. TenantUser and
            // TenantAndUser put the identity's Ssid into the user token, and Application puts it
            // into the tenant token. Each assignment happens whether or not that token's own
            // header was present.
            if (tokenString == null || tenantTokenString == null)
            {
                //如果请求头信息未携带，但是workcontext信息存在。
                if (_workContextCore is IWorkContext workContext)
                {
                    if (workContext.UserType == UserType.TenantUser)
                    {
                        tokenString = workContext.Identity?.Ssid;
                    }
                    else if (workContext.UserType == UserType.Application)
                    {
                        tenantTokenString = workContext.Identity?.Ssid;
                    }
                    else if (workContext.UserType == UserType.TenantAndUser)
                    {
                        tokenString = workContext.Identity?.Ssid;
                    }
                }
            }

            //工作流在GET和POST中都使用了这些参数，需要进行后续的处理
            //添加GET方式
            if (string.IsNullOrEmpty(transactionId) && string.IsNullOrEmpty(tokenString))
            {
                // With no action arguments, FirstOrDefault yields a default pair whose Value is
                // null, so nothing is read.
                var firstArgument = filterContext.ActionArguments?.FirstOrDefault().Value;//拿第一个参数试一试，根据微软的官方文档，我们Action通常是有1个参数
                if (firstArgument != null)
                {
                    var type = firstArgument.GetType();
                    // "tk" is preferred over "token", and a non-string property yields null.
                    // Example: an argument with tk "abc" and rid "r1" gives token "abc" and id
                    // "r1". The tenant token is never read from arguments.
                    tokenString = type.GetProperty("tk")?.GetValue(firstArgument) as string ?? type.GetProperty("token")?.GetValue(firstArgument) as string;
                    transactionId = (type.GetProperty("rid"))?.GetValue(firstArgument) as string;
                }
            }

            return (transactionId, tokenString, tenantTokenString);
        }
    }
}
