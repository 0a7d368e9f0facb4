/*
 * Authorization filter for classes or methods that rejects the request with a BusinessException
 * unless the logged-in user has IsSys set.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// 只允许系统用户执行的方法
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class OnlyAllowSysAccountFilterAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // The user comes from UserContext, not from the filter context; returning without
            // throwing lets the request continue.
            var user = UserContext.GetLoginUser();
            if (!user.IsSys)
            {
                throw new BusinessException(C.R("只允许系统账户访问"));
            }
        }
    }
}
