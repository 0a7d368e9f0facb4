/*
 * Renders toolbar button HTML for Razor views, gating each button on the login state and the
 * user's button roles. QtButtonSingle and QtButtonGroup both read the current work context and
 * fetch standard and UDF button roles only when the user is logged in. They bundle these into a
 * QtButtonBuildContext that GetButtonHtml uses to decide which page-defined buttons appear. The
 * group variant wraps its output in buttonGroupDiv and then calls AppendUdfButton, which adds
 * cached user-defined buttons, disables them by rule against the current model and builds their
 * click scripts. Every result ends with the script from GetJsTemplate, which turns the buttons
 * into Kendo buttons and wires the hover behaviour of the "more" dropdown.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Udf;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using Quantum.Framework;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.NetCore.WebUI;
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;
using Quantum.Framework.Core.StandardLib.CommonModels;

namespace Quantum.FrameWorkCore.WebUI
{
    public static class QtButton
    {
        /// <summary>
        /// Button settings for page-defined buttons, adding a primary flag, extra HTML attributes
        /// and the value handed to CheckRoleFunction.
        /// </summary>
        public class ButtonParamters:BaseButtonParameter
        {
            /// <summary>
            /// Adds class k-primary only when the button is rendered enabled; a disabled primary
            /// button gets no class.
            /// </summary>
            public bool IsPrimary { get; set; }//设置默认按钮
            /// <summary>
            /// Read by reflection: an "id" property here becomes the button id used for role
            /// matching, and all properties are rendered through Base.GetHtmlAttributes.
            /// </summary>
            public object HtmlAttributes { get; set; }

            /// <summary>
            /// Only ever passed to CheckRoleFunction; it has no effect when that delegate is null.
            /// </summary>
            public string FunctionId { get; set; }
        }

        /// <summary>
        /// 输出操作js
        /// </summary>
        private const string JsTemplate = @"<script>$(function() {
                $(""button"").kendoButton();
                $('#buttonGroupDiv > .more > ul').css('margin-top','1px');
                $('#buttonGroupDiv > .more').on('mouseover',function(){Quantum.CheckIsOutScreen(this);$(this).addClass('open')}).on('mouseout',function(){$(this).removeClass('open')}); 
                @IsFixPosition@
            });</script>";

        /// <summary>
        /// 后台定义的按钮
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="para">按钮参数</param>
        /// <returns></returns>
        public static HtmlString QtButtonSingle(this IHtmlHelper htmlHelper, ButtonParamters para)
        {
            // These are passed by ref so GetViewControllerSysInfo can set them; the controller and
            // view names are then used for the standard role lookup.
            var controllerName = string.Empty;
            var viewName = string.Empty;
            string sysId = string.Empty;
            new Base().GetViewControllerSysInfo(htmlHelper, ref controllerName, ref viewName, ref sysId);
            var workContext = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWorkContext>();
            var isLogin = workContext.IsAppUserAuthenticated();
            var loginUserInfo = workContext.GetLoginUser();

            // Both role lists stay null for anonymous users. This is harmless in GetButtonHtml,
            // because the not-logged-in branch enables a button before any role list is read.
            List<ButtonRole> stdButtonRoles = null;
            List<ButtonRole> udfButtonRoles = null;
            if (isLogin)
            {
                stdButtonRoles = loginUserInfo.GetStdListButtonRoles(sysId, controllerName, viewName);
                udfButtonRoles = loginUserInfo.GetUdfListButtonRoles(sysId);
            }

            var buildContext = new QtButtonBuildContext(sysId, isLogin, loginUserInfo, stdButtonRoles, udfButtonRoles);
            var resultHtml = new StringBuilder();
            // The single button is wrapped in a one-item list so it can reuse GetButtonHtml. No
            // buttonGroupDiv is emitted here, so the template's #buttonGroupDiv selectors match
            // nothing from this output, and position fixing is off.
            resultHtml.Append(GetButtonHtml(new List<ButtonParamters>() { para }, buildContext, controllerName, viewName));
            resultHtml.Append(GetJsTemplate(false));
            return new HtmlString(resultHtml.ToString());
        }

        private static string GetJsTemplate(bool isFixPosition)
        {
            if (!isFixPosition)
            {
                return JsTemplate.Replace("@IsFixPosition@", "");
            }
            return JsTemplate.Replace("@IsFixPosition@", "Quantum.FixPosition('buttonGroupDiv');");
        }

        /// <summary>
        /// 后台定义的按钮
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="listPara">在最左侧显示的按钮</param>
        /// <param name="isFixPosition">按钮是否跟随滚动</param>
        /// <param name="sysId">按钮权限关联的sysId</param>
        /// <param name="model">自定义按钮的orm实体</param>
        /// <returns></returns>
        public static HtmlString QtButtonGroup(this IHtmlHelper htmlHelper, List<ButtonParamters> listPara, bool isFixPosition = true, string sysId = "", Type model = null)
        {
            // sysId is passed by ref, so the role lookups below use whatever value
            // GetViewControllerSysInfo leaves in it, not necessarily the argument.
            var controllerName = string.Empty;
            var viewName = string.Empty;
            new Base().GetViewControllerSysInfo(htmlHelper, ref controllerName, ref viewName, ref sysId);
            var resultHtml = new StringBuilder();
            // The id must match the selectors in JsTemplate and the FixPosition argument,
            // otherwise the dropdown hover handling and scroll-following stop working.
            resultHtml.Append("<div id='buttonGroupDiv' style='position:absolute;text-align: right;z-index: 2;right:0px'>");

            var workContext = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWorkContext>();
            var isLogin = workContext.IsAppUserAuthenticated();
            var loginUserInfo = workContext.GetLoginUser();

            List<ButtonRole> stdButtonRoles = null;
            List<ButtonRole> udfButtonRoles = null;
            if (isLogin)
            {
                stdButtonRoles = loginUserInfo.GetStdListButtonRoles(sysId, controllerName, viewName);
                udfButtonRoles = loginUserInfo.GetUdfListButtonRoles(sysId);
            }
            var buildContext = new QtButtonBuildContext(sysId, isLogin, loginUserInfo, stdButtonRoles, udfButtonRoles);
            // A null or empty list skips only the page buttons; UDF buttons are still appended
            // below.
            if (listPara != null && listPara.Count > 0)
            {
                resultHtml.Append(GetButtonHtml(listPara, buildContext, controllerName, viewName));
            }

            // UDF buttons go after the page buttons, inside the same container div.
            AppendUdfButton(htmlHelper, buildContext, resultHtml, model);

            resultHtml.Append("</div>");
            resultHtml.Append(GetJsTemplate(isFixPosition));
            return new HtmlString(resultHtml.ToString());
        }

        private static string GetButtonHtml(List<ButtonParamters> para, QtButtonBuildContext buildContext, string controllerName, string viewName)
        {
            var sbResult = new StringBuilder();
            var sbMore = new StringBuilder();
            // For these sysIds, compared case-insensitively, even a sys user must hold a matching
            // standard role; for example, SysId "WMS" sends a sys user on to the role check.
            string[] checkRoleSysIds = new string[] { "wms", "tms", "configration" };
            foreach (var button in para)
            {
                // The id comes from HtmlAttributes first, then from the button name. For example,
                // new { id = "btnSave" } with Name "Save" gives "btnSave", and that is the name a
                // role must carry.
                var id = ReflectionTool.GetPropertyValue("id", button.HtmlAttributes)?.ToString() ?? "";
                id = string.IsNullOrEmpty(id) ? button.Name : id;
                bool enable = false;
                // A logged-in user on a page with an empty SysId matches neither branch, so enable
                // stays false and the button is left out entirely.
                if (button.IsNotCheck || !buildContext.UserIsLogin)
                { //不检查按钮权限或者未登录

                    enable = true;
                }
                else if (buildContext.UserIsLogin && !string.IsNullOrEmpty(buildContext.SysId))
                {//gms_menu设置了sysid
                    if (buildContext.LoginUser.IsSys && !checkRoleSysIds.Contains(buildContext.SysId, StringComparer.OrdinalIgnoreCase))
                    {//admin全部都可以操作
                        enable = true;
                    }
                    else if (buildContext.StdButtonRoles.Any(a =>
                            a.SysID != null && a.ViewName != null && a.ControllerName != null && a.Name != null
                            && viewName.Equals(a.ViewName, StringComparison.OrdinalIgnoreCase)
                            && controllerName.Equals(a.ControllerName, StringComparison.OrdinalIgnoreCase)
                            && id.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        enable = true;
                    }

                }
                // Buttons without permission are not rendered at all; enableButton below only
                // decides whether a rendered button is disabled.
                if (enable)
                {
                    //按钮权限检查
                    var enableButton = button.CheckRoleFunction == null || button.CheckRoleFunction(button.FunctionId);
                    // Default-hidden buttons become list items in the "more" dropdown instead of
                    // standalone buttons.
                    if (button.IsDefaultHidden)
                    {
                        GetHidenButtonHtml(sbMore, id, button, enableButton);
                    }
                    else
                    {
                        GetButtonHtml(sbResult, id, button, enableButton);
                    }
                }


            }
            // The "more" menu is emitted only when at least one hidden button was rendered into it.
            if (sbMore.Length > 0)
            {
                // The hidden items are nested in ul.dropdown-menu, which the template's mouseover
                // handler opens by adding class 'open' to the .more div.
                sbResult.Append("<div class='dropdown more k-button'  ><button  id='btnMore' name='btnMore' type='button' class='dropdownMenu' data-toggle='dropdown' aria-haspopup='true' aria-expanded='true' >" + C.R("更多") + "<span class='caret'></span></button>");
                sbResult.Append("<ul class='dropdown-menu'>");
                sbResult.Append(sbMore);
                sbResult.Append("</ul>");
                sbResult.Append("</div>");
            }
            return sbResult.ToString();
        }

        /// <summary>
        /// 以<li></li>形式显示的更多按钮
        /// </summary>
        /// <param name="sbButton"></param>
        /// <param name="id"></param>
        /// <param name="button"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        private static void GetHidenButtonHtml(StringBuilder sbButton, string id, ButtonParamters button, bool enable)
        {
            // Enabled items carry OnClick inside a single-quoted attribute. Disabled items get
            // class 'disabled' and no handler. The text is passed through C.R.
            sbButton.Append("<li " + (enable ? "onclick='" + button.OnClick + "'" : "class='disabled'") + "><a>" + C.R(button.Text) + "</a></li>");
        }

        /// <summary>
        /// 显示的button按钮
        /// </summary>
        /// <param name="sbButton"></param>
        /// <param name="id"></param>
        /// <param name="button"></param>
        /// <param name="enable"></param>
        private static void GetButtonHtml(StringBuilder sbButton, string id, ButtonParamters button, bool enable)
        {
            // The id falls back to Name when null. Attributes are appended as raw strings, so
            // OnClick and Name go into the markup unencoded.
            sbButton.Append("<button  id='" + (id ?? button.Name) + "' en name='" + button.Name + "' type='button' accesskey='" + button.AccessKey + "'  ");
            // A disabled button can still get an onclick below; only the class is withheld.
            if (!enable)
            {
                sbButton.Append("disabled='disabled'");
            }
            else
            {
                if (button.IsPrimary)
                {
                    sbButton.Append("class='k-primary'");
                }
            }
            if (!string.IsNullOrEmpty(button.OnClick))
            {
                sbButton.Append("onclick='" + button.OnClick + "'");
            }
            sbButton.Append(Base.GetHtmlAttributes(button.HtmlAttributes));
            // A set access key is echoed in the label, so Text "Save" with AccessKey "S" renders
            // as "Save (S)".
            sbButton.Append(" >" + C.R(button.Text) + (string.IsNullOrEmpty(button.AccessKey) ? "" : " (" + button.AccessKey + ")") + "</button>");
        }

        /// <summary>
        /// 追加自定义按钮
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="sb"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private static void AppendUdfButton(IHtmlHelper htmlHelper, QtButtonBuildContext buildContext, StringBuilder sb, Type model)
        {
            // Anonymous users never see UDF buttons; this also means LoginUser and UdfButtonRoles
            // are only read once the user is logged in.
            if (!buildContext.UserIsLogin)
            {
                return;
            }
            ICache cache = CacheManager.GetCache();
            // The UDF button list is cached per tenant under TTID + "_UdfButton"; a missing or
            // empty entry adds nothing.
            var udfButtons = cache.Get<List<UdfButton>>(buildContext.LoginUser.TTID + "_UdfButton");
            if (udfButtons == null || udfButtons.Count == 0)
            {
                return;
            }
            else
            {
                // Keeps buttons with no position or a position containing "20"; for example,
                // "10,20" is kept and "10" is dropped.
                udfButtons = udfButtons.FindAll(x => string.IsNullOrEmpty(x.BUTTON_POSITION) || x.BUTTON_POSITION.Contains("20"));
            }
            // When no model type is passed, the view data must be a generic ViewDataDictionary,
            // because its first type argument is taken as the DTO type.
            Type dtoType = model ?? htmlHelper.ViewData.GetType().GetGenericArguments()[0];

            OraModelAttribute attrOraModel = ReflectionTool.GetCustomAttributeEx<OraModelAttribute>(dtoType);
            UdfModelAttribute udfModel = ReflectionTool.GetCustomAttributeEx<UdfModelAttribute>(dtoType);
            ValidateModelAttribute validateModel = ReflectionTool.GetCustomAttributeEx<ValidateModelAttribute>(dtoType);
            // Only DTOs deriving from UdfDTO directly or through one intermediate base class get
            // UDF buttons.
            if (dtoType.BaseType != typeof(UdfDTO) && (dtoType.BaseType == null || dtoType.BaseType.BaseType != typeof(UdfDTO)))
            {
                return;
            }
            // A model type name is needed to match buttons, so the DTO must carry either an
            // OraModel type or a UdfModelAttribute.
            if ((attrOraModel == null || attrOraModel.OraModel == null) && udfModel == null)
            {
                return;
            }
            // UdfModelAttribute takes precedence. Matching on TypeName and SysID below is exact
            // and case-sensitive.
            string typeName = udfModel != null ? udfModel.OraModelTypeString : Base.GetShortAssemblyQualifiedName(attrOraModel.OraModel);
            var udfButtonsByType = udfButtons.FindAll((a) => a.TypeName == typeName && a.SysID == buildContext.SysId);
            List<UdfButton> filtersUdfButtons;
            // Sys users see every matching button, users with no UDF roles see none, and others
            // see buttons whose name matches a role ignoring case.
            if (buildContext.LoginUser.IsSys)
            {
                filtersUdfButtons = udfButtonsByType;
            }
            else if (buildContext.UdfButtonRoles.Count == 0)
            {
                filtersUdfButtons = new List<UdfButton>();
            }
            else
            {
                filtersUdfButtons = udfButtonsByType.FindAll(x => buildContext.UdfButtonRoles.Any(b => b.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)));
            }
            //UDF按钮状态设置
            Dictionary<string, List<UdfButtonFilterRule>> udfRuleDic = null;
            IQueryable queryable = null;
            bool isCurrentPageType = false;
            // Rules apply only when the current model's runtime type is exactly dtoType. Otherwise
            // udfRuleDic and queryable stay null and rules never disable a button.
            if (htmlHelper.ViewData.Model != null && dtoType == htmlHelper.ViewData.Model.GetType())
            {
                isCurrentPageType = true;
                //UDF按钮规则表
                var ruleGuids = filtersUdfButtons.Where(x => !string.IsNullOrWhiteSpace(x.FILTER_GUID)).Select(x => x.FILTER_GUID).ToArray();
                // Fetches only the rule lists named by the buttons' FILTER_GUIDs from the tenant's
                // UdfButtonFilters hash.
                udfRuleDic = cache.GetHash<List<UdfButtonFilterRule>>(buildContext.LoginUser.TTID + "_" + "UdfButtonFilters", ruleGuids);
                // The model is placed in a one-element List of dtoType so that a dynamic LINQ
                // string predicate can be tested against it.
                Type ts = typeof(List<>).MakeGenericType(dtoType);
                var resultDto = Activator.CreateInstance(ts);
                ts.GetMethod("Add").Invoke(resultDto, new object[] { htmlHelper.ViewData.Model });
                queryable = (resultDto as IEnumerable).AsQueryable();
            }

            // Five or more buttons collapse into one dropdown labelled via C.R("自定义"); four or
            // fewer render as plain buttons.
            if (filtersUdfButtons.Count > 4)
            {
                var btnTag = "$udfButtons$";
                var more = $@"<div class='dropdown more k-button' onclick='Quantum.CheckIsOutScreen(this)'>
<button  id='btnUdfButtonList' name='btnUdfButtonList' type='button' class='dropdownMenu' data-toggle='dropdown' aria-haspopup='true' aria-expanded='true' >
{C.R("自定义")}
<span class='caret'></span>
</button>
<ul class='dropdown-menu'>{btnTag}</ul>
</div>";
                StringBuilder moreStr = new StringBuilder();
                foreach (var button in filtersUdfButtons)
                {
                    var openScript = string.Empty;
                    // A disabled item gets no click handler. An enabled item computes the primary
                    // key once per button, which may create a DbContext each time.
                    if (isCurrentPageType && disabledUdfButton(button, udfRuleDic, queryable))
                    {
                        openScript = "class=\"disabled\"";
                    }
                    else
                    {
                        string primaryKey = GetModelPrimaryKey(htmlHelper, udfModel, attrOraModel, validateModel);
                        openScript = GetUdfClickScript(button, primaryKey, dtoType, htmlHelper.ViewData.Model);
                    }
                    // The name and text are HTML-encoded here; openScript is already encoded by
                    // GetUdfClickScript.
                    moreStr.Append($"<li id='{HtmlEncoder.Default.Encode(button.Name ?? "")}' {openScript}><a>{HtmlEncoder.Default.Encode(C.R(button.Text) ?? "")}</a></li>");
                }
                sb.Append(more.Replace(btnTag, moreStr.ToString()));
            }
            else
            {
                foreach (var button in filtersUdfButtons)
                {
                    var openScript = string.Empty;
                    if (isCurrentPageType && disabledUdfButton(button, udfRuleDic, queryable))
                    {
                        // Same decision as the dropdown branch, but a standalone button uses the
                        // disabled attribute rather than a CSS class.
                        openScript = "disabled=\"disabled\"";
                    }
                    else
                    {
                        string primaryKey = GetModelPrimaryKey(htmlHelper, udfModel, attrOraModel, validateModel);
                        openScript = GetUdfClickScript(button, primaryKey, dtoType, htmlHelper.ViewData.Model);
                    }
                    sb.Append($"<button  id='{HtmlEncoder.Default.Encode(button.Name ?? "")}' name='{HtmlEncoder.Default.Encode(button.Name ?? "")}' type='button' {openScript}>{HtmlEncoder.Default.Encode(C.R(button.Text) ?? "")}</button>");
                }
            }
        }

        /// <summary>
        /// 转换规则表达式
        /// </summary>
        /// <param name="button"></param>
        /// <param name="udfRuleDic"></param>
        /// <param name="queryable"></param>
        /// <returns></returns>
        private static bool disabledUdfButton(UdfButton button, Dictionary<string, List<UdfButtonFilterRule>> udfRuleDic, IQueryable queryable)
        {
            // A button with no filter, or with no rules cached for its filter, stays enabled.
            // udfRuleDic is non-null here because this runs only for the current page type.
            if (string.IsNullOrWhiteSpace(button.FILTER_GUID))
            {
                return false;
            }
            if (!udfRuleDic.TryGetValue(button.FILTER_GUID, out List<UdfButtonFilterRule> list) || list == null || list.Count == 0)
            {
                return false;
            }
            else
            {
                // Converts the cached rule rows into RuleSetValue items and builds a where-clause
                // string from them.
                var builder = QtRuleSetBuilder.BuildSqlWhereByRule(list.Select(x => new RuleSetValue { SortId = x.SORTID, Group = x.GROUPS, FiledValue = x.FIELD_NAME, Logic = x.LOGIC, Op = x.QUERY_METHOD, Val = x.FILED_VALUE }).ToList(), null, null);
                // Any with a string predicate comes from System.Linq.Dynamic.Core. The button is
                // disabled when the single model row does not satisfy the rules.
                var exist = queryable.Any(builder.ToString());
                return !exist;
            }
        }

        /// <summary>
        /// 自定按钮js
        /// </summary>
        /// <param name="button"></param>
        /// <param name="primaryKey"></param>
        /// <param name="dtoType"></param>
        /// <param name="formData">要提交的数据，比如curl需要</param>
        /// <returns></returns>
        private static string GetUdfClickScript(UdfButton button, string primaryKey, Type dtoType, object formData)
        {
            // The invoke type is upper-cased, so "job" and "Job" both match. An unknown type
            // returns "" and the button renders with no click handler.
            switch (button.InvokeType.ToUpper())
            {
                case "JOB":
                    // Each argument is JSON-encoded by ToJsString, and the whole call is
                    // HTML-encoded by ToOnClick, so it stays intact inside the single-quoted
                    // attribute.
                    return ToOnClick($"Quantum.CallJobFromForm({ToJsString($"{button.Name}")},{ToJsString($"{button.JobClass}")},{ToJsString(primaryKey)})");
                case "PROC":
                    return ToOnClick($"Quantum.CallProcFromForm({ToJsString($"{button.ProcName}")},{ToJsString(primaryKey)})");
                case "LINK":
                    // OpenWindow opens a modal. OpenNewPage calls CallOpenUrl with a final false,
                    // and any other target passes true. The URL is URL-encoded before being
                    // JSON-quoted.
                    if (button.DISPLAY_TARGET == DisplayTarget.OpenWindow)
                    {
                        return ToOnClick($"Quantum.ShowModalWindow({ToJsString(primaryKey)},{ToJsString(C.R(button.Text))},{ToJsString(HttpUtility.UrlEncode(button.Url))}, null, {ToJsString($"{button.DISPLAY_TYPE}")})");
                    }
                    else if (button.DISPLAY_TARGET == DisplayTarget.OpenNewPage)
                    {
                        return ToOnClick($"Quantum.CallOpenUrl({ToJsString(HttpUtility.UrlEncode(button.Url))},{ToJsString(C.R(button.Text))},null,{ToJsString(primaryKey)},false)");
                    }
                    else
                    {
                        return ToOnClick($"Quantum.CallOpenUrl({ToJsString(HttpUtility.UrlEncode(button.Url))},{ToJsString(C.R(button.Text))},null,{ToJsString(primaryKey)},true)");
                    }
                case "API":
                    return ToOnClick($"Quantum.CallOpenWebApiForm({ToJsString($"{button.Url}")},{ToJsString(primaryKey)})");
                case "CURL":
                    {
                        // The whole model is embedded as a JSON literal, or null when there is
                        // none. dtoType.FullName is placed in double quotes without JSON encoding.
                        var jsondata = "null";
                        if (formData != null)
                        {
                            jsondata = Newtonsoft.Json.JsonConvert.SerializeObject(formData);
                        }
                        string script = $"Quantum.CallCurlCommandFromForm(\"{dtoType.FullName}\", {jsondata}, {Newtonsoft.Json.JsonConvert.SerializeObject(button.CURL_CONTENT)})";
                        return "onclick='" + HtmlEncoder.Default.Encode(script) + "'";
                    }
                default:
                    return "";
            }
        }

        /// <summary>
        /// A null value becomes an empty JS string literal; for example, a"b becomes "a\"b".
        /// </summary>
        private static string ToJsString(string value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value ?? "");
        }

        /// <summary>
        /// HtmlEncoder escapes quotes among other characters, so a JSON string containing ' cannot
        /// end the onclick attribute early.
        /// </summary>
        private static string ToOnClick(string script)
        {
            return "onclick='" + HtmlEncoder.Default.Encode(script) + "'";
        }

        /// <summary>
        /// With UdfModel.PrimaryKey "ORDER_NO,LINE" and values A1 and 2, the result is "A1|2".
        /// Otherwise it tries the OraModel mapping, then the ValidateModel mapping. A null model or
        /// any exception yields "".
        /// </summary>
        private static string GetModelPrimaryKey(IHtmlHelper htmlHelper, UdfModelAttribute udfModel, OraModelAttribute attrOraModel, ValidateModelAttribute validateModel)
        {
            string primaryKey = "";
            try
            {
                object model = htmlHelper.ViewData.Model;
                if (model != null)
                {
                    if (udfModel != null && !string.IsNullOrEmpty(udfModel.PrimaryKey))
                    {
                        var keys = udfModel.PrimaryKey.Split(',');
                        return string.Join("|", EntityKeyHelper.Instance.GetKeys(keys, model));
                    }
                    primaryKey = attrOraModel == null ? "" : TryGetKey(attrOraModel.DbContext, attrOraModel.OraModel, model);
                    if (string.IsNullOrEmpty(primaryKey) && validateModel != null)
                    {
                        primaryKey = TryGetKey(validateModel.DbContext, validateModel.OraModel, model);
                    }
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
            return primaryKey;
        }

        private static string TryGetKey(Type context, Type oraModel, object dto)
        {
            try
            {
                // The context type needs a parameterless constructor. The DTO is mapped onto a
                // fresh entity so EntityKeyHelper can read its key values, which are joined with
                // "|". The context is disposed, and any error is logged and returns "".
                using (var ctx = Activator.CreateInstance(context) as DbContext)
                {
                    var objClone = Activator.CreateInstance(oraModel);//克隆一个类
                    objClone = Quantum.Framework.QuantumContexts.Context.Mapper.Map(dto, objClone, dto.GetType(), objClone.GetType());
                    var values = EntityKeyHelper.Instance.GetKeys(objClone, ctx, oraModel);
                    return string.Join("|", values);
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
            }
            return "";
        }
    }
}
