/*
 * Authorization filter that checks login only for actions that carry WebApiAuthAttr and lack
 * AllowAnonymous. It reads the access and refer tokens from the request and asks UserContextEx
 * whether they are logged in. It then stores the token and user through IWorkContextSetter. A
 * failed check throws TokenException with the SSO login URL, which WebApiErrorFilter maps to
 * AuthFail.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using System;
using System.Security.Principal;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore.Log;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    public class WebApiLoginCheck : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            LogEx.LogDebug("enter_WebApiLoginCheck_OnActionExecuting");
            // AllowAnonymous is checked first, so it wins even when WebApiAuthAttr is also
            // present.
            if (filterContext.ActionDescriptor.CheckCustomAttributesExist<Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute>(false))
            {
                // 不需要验证了
                return;
            }

            if (!filterContext.ActionDescriptor.CheckCustomAttributesExist<WebApiAuthAttr>(false))
            {
                // 不需要验证了
                return;
            }
            
            //检查登录
            var request = new ApiRequest<object>(filterContext.HttpContext);
                       
            if (request == null)
            {
                throw new Exception("Args Error");
            }            

            var token = request.Access_Token;

            LogEx.LogDebug($"WebApiLoginCheck.hasToken={!string.IsNullOrEmpty(token)}");
            // The token is passed by ref, so the value used after this call may differ from the
            // one read from the request.
            if (!UserContextEx.IsLogin(ref token, request.Refer_Token))
            {
                throw new TokenException("Not Login", UserContextEx.SSologinUrl);
            }

            var user = UserContext.GetLoginUser(token);
            //设置线程身份
            filterContext.HttpContext.RequestServices.GetService<IWorkContextSetter>().SetWorkContextIdentity(token, user);
        }
    }
}
