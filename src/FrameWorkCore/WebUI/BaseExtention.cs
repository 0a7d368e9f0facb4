/*
 * Extension methods on Base for Razor views. They read the current controller, view name and
 * system id. They fetch a model property by name, shifting date values into the user's display
 * time zone. They build the stylesheet and script tags for a page head, drawing on the view
 * context, the user session and app settings.
 */
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Text;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.IO;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 前端公共扩展方法
    /// </summary>
    public static class BaseExtention
    {
        #region 对象操作
        /// <summary>
        /// Fills the ref outputs from the current view. A non-empty sysID passed in is kept;
        /// otherwise the "SysID" app setting is used. When htmlHelper is null, only sysID is
        /// touched, and it becomes "" if null. Example: view path "/Views/Home/Index.cshtml" gives
        /// viewName "Index".
        /// </summary>
        public static void GetViewControllerSysInfo(this Base b, IHtmlHelper htmlHelper, ref string controllerName, ref string viewName, ref string sysID)
        {
            if (htmlHelper != null)
            {
                sysID = String.IsNullOrEmpty(sysID) ? StandardToolFactory.ToolInstanst.GetAppSetting("SysID") : sysID;
                // Throws if the route data has no "controller" value, since the missing entry is
                // null before ToString.
                controllerName = htmlHelper.ViewContext.RouteData.Values["controller"].ToString();
                string temp = htmlHelper.ViewContext.View.Path;
                temp = temp.Contains("/") ? temp.Substring(temp.LastIndexOf('/') + 1) : temp;
                viewName = Path.GetFileNameWithoutExtension(temp);
            }
            sysID = sysID ?? "";
        }

        /// <summary>
        /// Returns null when there is no model or no such property. A DateTime or DateTime? value
        /// is converted from the server's local zone to the logged-in user's SHOW_TIME_ZONE and
        /// returned as a string. Any other value, or a date without a logged-in user or zone, comes
        /// back unchanged.
        /// </summary>
        public static object GetModelDataByPropertyName(this Base b, IHtmlHelper htmlHelper, string name)
        {
            if (htmlHelper.ViewData.Model == null)
            {
                return null;
            }
            //通过属性名称，获取其实例对象
            PropertyInfo info = ReflectionTool.GetPropertyInfoFromCache(htmlHelper.ViewData.Model.GetType(), name);
            //通过属性名称获取对象数据结果
            object result = ReflectionTool.GetPropertyValue(name, htmlHelper.ViewData.Model);

            if (info == null)
            {
                return null;
            }
            if (result == null || ((info.PropertyType != typeof(DateTime?) && info.PropertyType != typeof(DateTime)) ||
                !UserContext.IsLogin()))
            {
                return result;
            }

            var loginUser = UserContext.GetLoginUser();
            if (loginUser == null ||string.IsNullOrWhiteSpace(loginUser.SHOW_TIME_ZONE))
            {
                return result;
            }

            // Also works for DateTime? properties, because a non-null nullable date is boxed as a
            // plain DateTime.
            var oldDt = (DateTime)result;

            // The Kind is reset to Unspecified so a Utc-kind value does not make ConvertTime
            // reject it against the Local source zone. The result is formatted with the current
            // culture's ToString.
            result = TimeZoneInfo.ConvertTime(new DateTime(oldDt.Ticks, DateTimeKind.Unspecified), TimeZoneInfo.Local, Framework.Core.StandardLib.Utility.TimeZoneHelper.FindSystemTimeZoneByAnyId(loginUser.SHOW_TIME_ZONE)).ToString();

            return result;
        }

        /// <summary>
        /// Emits, in order: an http-to-https redirect script when HTTPS is used, two base
        /// stylesheets, the English stylesheet for non-Chinese users, then the config, culture,
        /// WebUI and Extend scripts. Each URL gets "?t=" plus the trimmed version; a null version
        /// yields an empty "?t=".
        /// </summary>
        public static string LoadJsAndCssByCulture(this Base b, Microsoft.AspNetCore.Mvc.ActionContext ctx, string version)
        {
            version = version == null ? string.Empty : version.Trim();
            var sb = new System.Text.StringBuilder();
            var urlHelper = new UrlHelper(ctx);
            if (ServiceLocator.IsUseHttps)
            {
                sb.AppendLine("<script>");
                #region 重定向http到https，调试使用
                sb.AppendLine("if (document.location.protocol.toLowerCase() === 'http:')");
                sb.AppendLine("    document.location.href = `https://${document.location.href.substring(5)}`;");
                #endregion
                sb.AppendLine("</script>");
            }
            sb.AppendLine($"<link href='{urlHelper.Content("~/Content/theme/gray/Quantum.FrameWorkCore.WebUI.css")}?t={version}' rel='stylesheet' />");
            sb.AppendLine($"<link href='{urlHelper.Content("~/Content/theme/Quantum.FrameWork.Extend.css")}?t={version}' rel='stylesheet' />");
            string userLanguages = UserContext.GetUserLanguages();
            // The comparison is exact and case-sensitive, so only the lowercase values "zh-cn" and
            // "zh-hk" skip the English stylesheet.
            if (userLanguages != "zh-cn" && userLanguages != "zh-hk")
            {
                sb.AppendLine($"<link href='{urlHelper.Content("~/Content/theme/quantum.framework.extend.en.css")}?t={version}'rel='stylesheet' />");
            }
            sb.AppendLine($"<script src='{urlHelper.Content("~/Content/js/Quantum.FrameWorkCore.config.js")}?t={version}'></script>");
            // The culture script's file name comes from GetJsIn18Name on a freshly created
            // BaseController.
            var jsPath = "~/Content/js/" + new BaseController().GetJsIn18Name();
            sb.AppendLine($"<script src='{urlHelper.Content(jsPath)}?t={version}'></script>");
            sb.AppendLine($"<script src='{urlHelper.Content("~/Content/js/Quantum.FrameWorkCore.WebUI.js")}?t={version}'></script>");
            // Append rather than AppendLine, so the returned markup has no trailing newline.
            sb.Append($"<script src='{urlHelper.Content("~/Content/js/Quantum.FrameWorkCore.Extend.js")}?t={version}'></script>");
            return sb.ToString();
        }
        #endregion
    }
}
