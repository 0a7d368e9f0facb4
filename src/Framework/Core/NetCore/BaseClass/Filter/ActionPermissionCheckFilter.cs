/*
 * MVC action filter that restricts actions by a configured permission map, but only for logged-in
 * users whose TTID occurs in the "MvcActionPermissionCheckTTID" setting. It loads the map for the
 * current system id. It keeps entries for the current controller, action and HTTP method, or
 * entries under "_DEFAULT_" when none match. It then lets the action run only if the user's menu
 * or button roles satisfy one entry. Every earlier exit lets the action run unchecked. A denial
 * sets a 403 result, JSON for AJAX requests and text otherwise, so the action is skipped.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Quantum.Framework.QuantumContexts;
using Quantum.Framework.Core.StandardLib.ActionPermissonCheck;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;

namespace Quantum.Framework.Core.NetCore.BaseClass.Filter
{
    /// <summary>
    /// Action权限检查过滤器
    /// </summary>
    public class ActionPermissionCheckFilter : IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (!UserContext.IsLogin())
            {
                return;
            }
            var currentLoginUserTTID = UserContext.GetLoginUser()?.TTID;
            var configTTIDVar = StandardToolFactory.ToolInstanst.GetAppSetting("MvcActionPermissionCheckTTID");
            if (configTTIDVar.IsNullOrEmpty())
            {
                return;
            }
            // The setting is searched as a plain substring, so a value such as "A01,B02" admits
            // TTID "A01".
            if (!configTTIDVar.Contains(currentLoginUserTTID))
            {
                return;
            }
            // Compares the exact type, so an attribute derived from AllowAnonymousAttribute does
            // not count.
            bool isAllowAnonymous = context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(AllowAnonymousAttribute));
            if (isAllowAnonymous) return;

            // 获取 Controller 信息
            var controllerActionDescriptor = context.ActionDescriptor as ControllerActionDescriptor;
            if (controllerActionDescriptor == null)
                return;

            var sysId = WorkContextCoreResloveExtensions.Resolve<IQuantumAppHostConfig>(QuantumContexts.Context.CurrentWorkContext).SysId;
            // 获取从配置文件映射的所有权限角色
            var allPermissionMapDto = WorkContextCoreResloveExtensions.Resolve<IActionPermissonCheck>(QuantumContexts.Context.CurrentWorkContext).GetPermissionMap(new PermissionCheckRequest()
            {
                SysId = sysId
            });
            // An empty permission map leaves every action unrestricted.
            if (allPermissionMapDto == null || allPermissionMapDto.Any() == false)
                return;

            var controllerName = controllerActionDescriptor.ControllerName;
            var actionName = controllerActionDescriptor.ActionName;
            // Uppercased because HTTPMETHOD is compared exactly; map entries must hold "ANY" or an
            // uppercase method. Example: POST to Order/Save matches (Order, Save, ANY) or (order,
            // save, POST). Only if none match are (_DEFAULT_, Save, ANY/POST) entries used.
            // Controller and action names ignore case, but "_DEFAULT_" does not.
            string httpMethod = context.HttpContext.Request.Method.ToUpper(); // GET, POST, etc.
            // 查找映射的权限
            // 这里允许特定方法(GET/POST...)和任意方法(ANY)的匹配
            List<PermissionMapDTO> currentActionPermissionMap = allPermissionMapDto.FindAll(m =>
                m.CONTROLLERNAME.Equals(controllerName, System.StringComparison.OrdinalIgnoreCase) &&
                m.ACTIONNAME.Equals(actionName, System.StringComparison.OrdinalIgnoreCase) &&
                (m.HTTPMETHOD == "ANY" || m.HTTPMETHOD == httpMethod)
            ) is { Count: > 0 } controllerMap ? controllerMap : allPermissionMapDto.FindAll(m =>
                m.CONTROLLERNAME == "_DEFAULT_" &&
                m.ACTIONNAME.Equals(actionName, System.StringComparison.OrdinalIgnoreCase) &&
                (m.HTTPMETHOD == "ANY" || m.HTTPMETHOD == httpMethod));

            // No matching entry means this action is not restricted.
            if (currentActionPermissionMap == null || currentActionPermissionMap.Count==0)
            {
                return;
            }

            // If the user cannot be loaded, the response is 401: an empty JSON error for requests
            // with X-Requested-With: XMLHttpRequest, plain text otherwise.
            var loginUser = UserContext.GetLoginUser();
            if (loginUser == null)
            {
                if (context.HttpContext.Request.Headers["X-Requested-With"] == "XMLHttpRequest")
                {
                    context.Result = new JsonResult(new { error = false, message = "" }) { StatusCode = StatusCodes.Status401Unauthorized };
                }
                else
                {
                    context.Result = new ContentResult { Content = "用户未登录或会话已过期", StatusCode = StatusCodes.Status401Unauthorized };
                }
                return;
            }

            bool hasPermission = CheckPermission(currentActionPermissionMap, loginUser.GetListMenuRoles(), loginUser.GetListButtonRoles());

            if (!hasPermission)
            {
                // 如果是 AJAX 请求，返回 403
                if (context.HttpContext.Request.Headers["X-Requested-With"] == "XMLHttpRequest")
                {
                    context.Result = new JsonResult(new { error = false, message = "" })
                    {
                        StatusCode = StatusCodes.Status403Forbidden
                    };
                }
                else
                {
                    context.Result = new ContentResult
                    {
                        Content = "您没有权限执行此操作。",
                        StatusCode = StatusCodes.Status403Forbidden
                    };
                }
            }
        }

        /// <summary>
        /// True as soon as any one entry is satisfied. MENUID plus FUNCTIONID needs a button role
        /// with the same SysID, MenuID and Name. MENUID alone needs a menu role with the same SysID
        /// and MenuID. FUNCTIONID alone needs a button role with that SysID and Name, empty MenuID
        /// and IsUdfButton "Y". Entries with neither id never match, and users without roles are
        /// denied.
        /// </summary>
        private bool CheckPermission(List<PermissionMapDTO> allPermissionMapDto4OneAction, List<MenuRole> userAllMenuRoles, List<ButtonRole> userAllButtonRoles)
        {
            bool result = false;
            bool requireMenuAuthOk = userAllMenuRoles != null && userAllMenuRoles.Count > 0;
            bool requireBtnAuthOk = userAllButtonRoles != null && userAllButtonRoles.Count > 0;
            if (!(requireMenuAuthOk || requireBtnAuthOk))
            {
                return result;
            }
            foreach (var requiredPermission in allPermissionMapDto4OneAction)
            {
                // Whitespace-only MENUID or FUNCTIONID counts as absent when choosing which of the
                // three rules applies.
                if (
                    (!string.IsNullOrWhiteSpace(requiredPermission.MENUID) && !string.IsNullOrWhiteSpace(requiredPermission.FUNCTIONID)) &&
                    requireBtnAuthOk &&
                    userAllButtonRoles.FirstOrDefault(x => x.SysID == requiredPermission.SYSID && x.MenuID == requiredPermission.MENUID && x.Name == requiredPermission.FUNCTIONID) != null
                    )
                {
                    result = true;
                    break;
                }
                if (
                    (!string.IsNullOrWhiteSpace(requiredPermission.MENUID) && string.IsNullOrWhiteSpace(requiredPermission.FUNCTIONID)) &&
                    requireMenuAuthOk
                    )
                {
                    // Example: entry {SYSID "S1", MENUID "M1", FUNCTIONID ""} succeeds for a user
                    // holding menu role {SysID "S1", MenuID "M1"}.
                    result = userAllMenuRoles.Exists(x => x.SysID == requiredPermission.SYSID && x.MenuID == requiredPermission.MENUID);
                    if (result)
                    {
                        break;
                    }
                }
                if (
                    (string.IsNullOrWhiteSpace(requiredPermission.MENUID) && !string.IsNullOrWhiteSpace(requiredPermission.FUNCTIONID)) &&
                    requireBtnAuthOk &&
                    userAllButtonRoles.FirstOrDefault(x => x.SysID == requiredPermission.SYSID && string.IsNullOrWhiteSpace(x.MenuID) && x.Name == requiredPermission.FUNCTIONID && x.IsUdfButton == "Y") != null
                    )
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
