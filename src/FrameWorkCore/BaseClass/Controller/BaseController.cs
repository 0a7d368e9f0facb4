/*
 * Provides the actions and helpers that every controller derived from this base inherits.
 * Localized dialog titles and tips, dynamic grid pages, an audit-log HTML shell and JSON results
 * are built from the logged-in user's context and cache entries. Export-format caching,
 * import-progress polling, default-logo reading, quick-menu button ordering, UDF button-rule
 * checks and import-template download routing are handled here too. Two pieces of state are
 * shared: the per-instance isSetExportFormat flag, which SetExportFormat raises and BaseExportData
 * consumes and clears, and a static logo cache used by every instance and request.
 */
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.Framework.Core.StandardLib.WebUI;
using InternalIOC = Quantum.Framework.Core.StandardLib.InternalIOC;
using QtGridStandard = Quantum.Framework.Core.StandardLib.WebUI.QtGridStandard;
using Quantum.Framework.Extensions;
using Quantum.Framework.TenantWorkContexts;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.GridBtnAuthorization;
using Quantum.FrameWorkCore.WebUI.UDF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    /// <summary>
    /// BaseController
    /// </summary>
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
    {
        #region BaseController 内部对象
        /// <summary>
        /// Server
        /// </summary>
        private BaseHelper _helper;

        /// <summary>
        /// 是否设置了格式
        /// </summary>
        private bool isSetExportFormat;

        /// <summary>
        /// Keyed by full file path and shared by all controller instances; ReadLogo adds only
        /// non-empty buffers, so a missing or empty file is read again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> _LogoCache = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// Server
        /// </summary>
        private IWebHostEnvironment _env => WorkContext.ServiceProvider.GetService<IWebHostEnvironment>();

        /// <summary>
        /// Server
        /// </summary>
        public BaseHelper Server
        {
            // Built lazily on first access and then reused for the rest of this controller
            // instance's life, with the environment resolved through WorkContext at that moment.
            get { return _helper ?? (_helper = new BaseHelper(_env)); }
        }

        public IMapper Mapper { get { return WorkContext.Mapper; } }

        public ITenantInfo Tenant { get { return WorkContext.Tenant; } }

        public IWorkContext WorkContext
        {
            // Resolved from the current request's services on every access and not stored, so it
            // needs a live HttpContext; Mapper and Tenant go through it each time too.
            get { return HttpContext.RequestServices.GetRequiredService<IWorkContext>(); }
        }
        #endregion

        #region 函数
        /// <summary>
        /// Returns the dialog title and tip text as JSON. For any language other than "zh-cn", the
        /// first dash-separated segment and the words 新建/编辑 are passed through R(). Tips come from
        /// the cache key TTID + "Quotations"; a missing or empty value and the literal "空" all give
        /// success=false.
        /// </summary>
        public ActionResult TipList(string title)
        {
            string language = UserContext.GetUserLanguages();
            if (!string.IsNullOrEmpty(title) && language != "zh-cn")
            {
                string[] titles = title.Split('-');

                // Only index 0 is acted on, and Replace swaps every occurrence of that segment's
                // text in the title, not just the leading one; for "A-B-A" both "A"s are replaced.
                for (int i = 0; i < titles.Length; i++)
                {
                    if (i == 0)
                    {
                        title = title.Replace(titles[i], titles[i].R());
                    }
                }

                //处理title新建xxx编辑xxx
                title = title.Replace("新建", "新建".R()).Replace("编辑", "编辑".R());
            }

            if (UserContext.IsLogin())
            {
                string tips = CacheManager.GetCache().Get<string>(UserContext.GetLoginUser().TTID + "Quotations");
                if (tips == "空")
                {
                    return Json(new { success = false, msg = "", title = title });
                }
                else
                {
                    // Each CRLF in the cached tip text becomes "$", so the JSON msg is a single
                    // line.
                    return Json(!string.IsNullOrEmpty(tips) ? new { success = true, msg = tips.Replace("\r\n", "$"), title = title } : new { success = false, msg = "", title = title });
                }
            }
            else
            {
                return Json(new { success = false, msg = "", title = title });
            }
        }

        /// <summary>
        /// 动态表格显示
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="ac"></param>
        /// <param name="filters"></param>
        /// <param name="multiselect"></param>
        /// <param name="maxSelectCount"></param>
        /// <param name="ruleSet"></param>
        /// <returns></returns>
        public ActionResult DynamicList(string typeName, string ac, string filters, string multiselect, int maxSelectCount, string ruleSet)
        {
            // Only a case-insensitive "true" turns multiselect on; null or any other text means
            // single select.
            var isMultiselect = "true".Equals(multiselect, StringComparison.OrdinalIgnoreCase);

            var isRenderHiddenColumn = CheckIfRenderHiddenColumn4DynamicList(ac);

            // The view model is a value tuple, so the view must declare the same seven element
            // types in the same order or binding fails.
            return View("~/WebUI/Views/DynamicList.cshtml", (typeName, ac, filters, isMultiselect, maxSelectCount, ruleSet, isRenderHiddenColumn));
        }

        /// <summary>
        /// 检查是否展示隐藏列
        /// </summary>
        /// <param name="ac"></param>
        /// <returns></returns>
        [NonAction]
        protected virtual bool CheckIfRenderHiddenColumn4DynamicList(string ac)
        {
            // With no ac to check against the suppression lists, hidden columns are rendered.
            if (string.IsNullOrEmpty(ac))
            {
                return true;
            }
            // Empty segments are dropped, so "/Order/List" gives ["Order","List"], controller
            // "Order", action "List" and compare path "/Order/List"; for "/a/b/c" the controller
            // is "b".
            var acs = ac.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (acs.Length == 0)
            {
                return true;
            }
            var controllerName = string.Empty;
            if (acs.Length == 1)
            {
                // A single segment such as "List" is taken as an action of the current controller;
                // if the descriptor is null the compare path becomes "//List".
                controllerName = this.ControllerContext.ActionDescriptor?.ControllerName;
            }
            else
            {
                controllerName = acs[acs.Length - 2];
            }
            var actionName = acs.Last();

            var compareAction = "/" + controllerName + "/" + actionName;

            // Hidden columns are suppressed when either the full "/controller/action" path or the
            // bare action name matches an override list, ignoring case.
            if (GetNotRenderHiddenColumnUrls().FirstOrDefault(x => string.Equals(x, compareAction, StringComparison.OrdinalIgnoreCase)) != null)
            {
                return false;
            }
            if (GetNotRenderHiddenColumnActionNames().FirstOrDefault(x => string.Equals(x, actionName, StringComparison.OrdinalIgnoreCase)) != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both lists are empty by default, so hidden columns always render unless a derived
        /// controller overrides one of them.
        /// </summary>
        [NonAction]
        protected virtual List<string> GetNotRenderHiddenColumnUrls()
        {
            return new List<string> { };
        }

        [NonAction]
        protected virtual List<string> GetNotRenderHiddenColumnActionNames()
        {
            return new List<string> { };
        }

        /// <summary>
        /// 审计日志
        /// </summary>
        /// <param name="t"></param>
        /// <param name="s"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public ActionResult AuditLog(string t, string s, string p)
        {
            // The theme from ViewBag picks the CSS folder under ~/Content/theme; an empty theme
            // falls back to "gray".
            string theme = ViewBag.theme;
            if (string.IsNullOrEmpty(theme)) { theme = "gray"; }

            // Cache-busting token for every script and style URL: the text of Version.txt in the
            // app base directory if it exists, otherwise today's date as yy-MM-dd, so URLs change
            // daily.
            string jsVersion = DateTime.Now.ToString("yy-MM-dd");
            string file = Path.Combine(AppContext.BaseDirectory, "Version.txt");
            if (System.IO.File.Exists(file))
            {
                jsVersion = System.IO.File.ReadAllText(file);
            }

            // Scripts load in this order: config, the language file from GetJsIn18, Extend, then
            // WebUI; the theme stylesheet precedes the shared extend stylesheet.
            string htmlPage = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\">" +

                              "<html><head>" +
                              "<script src='" + this.Url.Content("~/Content/js/Quantum.FrameWorkCore.config.js") + "?t=" + jsVersion + "'></script>" +
                              GetJsIn18(jsVersion) +
                              "<script src='" + this.Url.Content("~/Content/js/Quantum.FrameWorkCore.Extend.js") + "?t=" + jsVersion + "'></script>" +
                              "<script src='" + this.Url.Content("~/Content/js/Quantum.FrameWorkCore.WebUI.js") + "?t=" + jsVersion + "'></script>" +
                              "<link href='" + this.Url.Content("~/Content/theme/" + theme + "/Quantum.FrameWorkCore.WebUI.css") + "?t=" + jsVersion + "' rel='stylesheet' />" +
                              "<link href='" + this.Url.Content("~/Content/theme/Quantum.FrameWork.Extend.css") + "?t=" + jsVersion + "' rel='stylesheet' />" +

                              "</head><style>table{font-size:12px;}div{font-size:12px;}</style><body>";

            // On ready, removes the grid title bar and #TemplateQueryList, sets #QueryList's
            // height to 275 minus any footer row, and pins the frozen header and body offsets at 0
            // and 47 pixels.
            var endPage = @"<script>function reloadGird(){$('#QueryList').trigger('reloadGrid');} $(function(){$('.ui-jqgrid-titlebar,#TemplateQueryList').remove(); var defaultHeight=275;var sdiv = $('#gbox_QueryList .ui-jqgrid-sdiv');if (sdiv.length > 0) {defaultHeight=defaultHeight - sdiv.height();}  $('#QueryList').jqGrid('setGridHeight', defaultHeight);$('.frozen-div.ui-state-default.ui-jqgrid-hdiv').css('top',0);$('.frozen-bdiv.ui-jqgrid-bdiv').css('top',47);})</script></body></html>";

            return this.Content(htmlPage + endPage, "text/html");
        }

        /// <summary>
        /// 获取国际化JS
        /// </summary>
        /// <returns></returns>
        private string GetJsIn18(string jsVersion)
        {
            return "<script src='" + this.Url.Content("~/Content/js/" + GetJsIn18Name()) + "?t=" + jsVersion + "'></script>";
        }

        /// <summary>
        /// 获取国际化JS文件名称
        /// </summary>
        /// <returns></returns>
        public string GetJsIn18Name()
        {
            // The language is URL-encoded before it goes into the file name, e.g. "en-us" gives
            // "Quantum.FrameworkCore.in18-en-us.js".
            string language = WebUtility.UrlEncode(UserContext.GetUserLanguages());
            return "Quantum.FrameworkCore.in18-" + language + ".js";
        }

        /// <summary>
        /// 增加错误后缀
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        private string GetAppendErrorChar(string error)
        {
            // Appends a comma unless the message already ends with one of these ASCII or
            // full-width marks: "Failed" becomes "Failed,", "Done." is unchanged, and null or
            // empty is returned as is.
            string dots = ".,;，。；!！";
            if (!string.IsNullOrEmpty(error))
            {
                string lastChar = error.Substring(error.Length - 1, 1);
                if (!dots.Contains(lastChar))
                {
                    return error + ",";
                }
            }
            return error;
        }

        /// <summary>
        /// JsonResultEx
        /// </summary>
        /// <param name="data">data</param>
        /// <returns>IActionResult</returns>
        protected internal IActionResult JsonResultEx(object data)
        {
            return JsonResultEx(data, null, null, true);
        }

        /// <summary>
        /// JsonResultEx
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="isSerialize">isSerialize</param>
        /// <returns>IActionResult</returns>
        protected internal IActionResult JsonResultEx(object data, bool isSerialize)
        {
            return JsonResultEx(data, null, null, isSerialize);
        }

        /// <summary>
        /// JsonResultEx
        /// </summary>
        /// <param name="data">data</param>
        /// <param name="contentType">contentType</param>
        /// <param name="contentEncoding">contentEncoding</param>
        /// <param name="isSerialize">isSerialize</param>
        /// <returns>IActionResult</returns>
        protected internal virtual IActionResult JsonResultEx(object data, string contentType, Encoding contentEncoding, bool isSerialize)
        {
            // A string is always written raw, even when isSerialize is true; other data goes
            // through JsonSerializer() only when isSerialize is false, and through MVC Json
            // otherwise.
            if (!isSerialize || data is string)
            {
                string strJson = null;
                if (data != null)
                {
                    if (data is string)
                    {
                        strJson = (string)data;
                    }
                    else
                    {
                        strJson = data.JsonSerializer();
                    }
                }
                // Null data yields an empty body rather than "null".
                strJson = strJson == null ? "" : strJson;

                // An encoding is honoured only together with a content type; with no content type
                // the result is "application/json" and any encoding passed is ignored.
                if (!string.IsNullOrEmpty(contentType) && contentEncoding == null)
                {
                    return Content(strJson, contentType);
                }
                if (!string.IsNullOrEmpty(contentType) && contentEncoding != null)
                {
                    return Content(strJson, contentType, contentEncoding);
                }
                return Content(strJson, "application/json");
            }
            else
            {
                return Json(data);
            }
        }

        /// <summary>
        /// 基本导出（有JS通信）
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="actionName"></param>
        /// <param name="searchParameters"></param>
        /// <param name="isQuickExport"></param>
        /// <param name="quickExportUrl"></param>
        /// <returns></returns>
        public virtual ActionResult BaseExportData(string typeName, string actionName, SearchParameters searchParameters, bool isQuickExport = false, string quickExportUrl = null)
        {
            // Produces no file itself; it validates, records the user's Excel format, and replies
            // act="Url" for the client to continue.
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("BaseExportData需要登录以后访问");
            }

            // Pages over 20000 rows are rejected; exactly 20000 is allowed.
            if (searchParameters.PageInfo.PageSize > 20000)
            {
                return Json(new { success = false, msg = "导出的数据不能超过20000条".R() });
            }

            // If a derived action called SetExportFormat earlier on this same instance, that
            // format stands unless the request carries "excelFormat"; otherwise the request value,
            // or "2007" by default, is cached per TTID and UserID.
            if (!isSetExportFormat || !string.IsNullOrEmpty(HttpRequestExtions.Item(Request, "excelFormat")))
            {
                var userLogin = UserContext.GetLoginUser();
                var excelFormat = (!string.IsNullOrEmpty(HttpRequestExtions.Item(Request, "excelFormat")) ? HttpRequestExtions.Item(Request, "excelFormat") : "2007");
                ExcelFormatCache.SetExcelFormatCache(userLogin.TTID, userLogin.UserID, excelFormat);
            }
            // Cleared after each call so a format set through SetExportFormat applies to one
            // export only.
            isSetExportFormat = false;

            return Json(new { success = true, act = "Url", msg = "" });
        }

        /// <summary>
        /// 设置导出的格式
        /// </summary>
        protected void SetExportFormat(string exportFormat)
        {
            // Empty formats and anonymous users are ignored, and the flag is raised only after the
            // format has been cached.
            if (string.IsNullOrEmpty(exportFormat))
            {
                return;
            }
            if (!UserContext.IsLogin())
            {
                return;
            }
            var userLogin = UserContext.GetLoginUser();
            ExcelFormatCache.SetExcelFormatCache(userLogin.TTID, userLogin.UserID, exportFormat);
            isSetExportFormat = true;
        }

        /// <summary>
        /// 通过指定GUID获取导入的进度
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public ActionResult GetImportProgress(string guid)
        {
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("GetImportProgress需要登录以后访问");
            }

            // Looks up the import task by guid; null means it is unknown or its progress has
            // already expired.
            var result = TaskEx<QtGridImportParameter>.GetCurrent(guid);
            if (result == null)
            {
                return Json(new SimpleJsonData { Flag = false, Msg = "导入进度获取失败数据已经过期".R() });
            }
            else
            {
                //如果导入进度已经到达了100%判断是否有全局错误
                if (result.Current == -1 || result.Current >= result.Tot)
                {
                    // Reached once the import is finished (Current is -1 or has reached Tot). An
                    // overall result of "100" means all rows succeeded, and an empty result is
                    // reported as expired. Any other text goes back as error + "*" + success
                    // count, e.g. "row 3 bad*7".
                    var error = TaskEx<QtGridImportParameter>.GetAllResult(guid);
                    if (!string.IsNullOrEmpty(error))
                    {
                        if (error != "100") //全部成功
                        {
                            return Json(new SimpleJsonData { Flag = false, Msg = error + "*" + result.Success });
                        }
                    }
                    else
                    {
                        return Json(new SimpleJsonData { Flag = false, Msg = "导入进度获取失败数据已经过期".R() });
                    }
                }
                // Msg is [succeeded, failed, total], with failed = Current - Success; Current 10,
                // Success 7, Tot 20 gives [7, 3, 20].
                return Json(new SimpleJsonData { Flag = true, Msg = new int[] { result.Success, result.Current - result.Success, result.Tot } });
            }
        }

        /// <summary>
        /// 获取默认LOGO
        /// </summary>
        /// <returns></returns>
        public byte[] GetDefaultLogo()
        {
            // Reads Content/images/logo.png under the web root through the shared logo cache.
            return ReadLogo(Path.Combine(_env.WebRootPath, "Content", "images", "logo.png"));
        }

        /// <summary>
        /// 获取默认LOGO For YonYouClube
        /// </summary>
        /// <returns></returns>
        public byte[] GetDefaultLogoForYonYouCloud()
        {
            return ReadLogo(Path.Combine(_env.WebRootPath, "Content", "images", "LogoForYonYou.png"));
        }

        private static byte[] ReadLogo(string path)
        {
            // Cached data is used only when it is non-empty.
            if (_LogoCache.TryGetValue(path, out var cacheValue) && cacheValue != null && cacheValue.Length != 0)
            {
                return cacheValue;
            }

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // The buffer is sized to the file length and filled by one Read call. Any
                    // exception, such as a missing or locked file, returns null and caches
                    // nothing, so the next call tries again.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, (int)fs.Length);
                    if (buffer.Length != 0)
                    {
                        _LogoCache.TryAdd(path, buffer);
                    }
                    return buffer;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 设置快捷菜单
        /// </summary>
        /// <param name="gridId"></param>
        /// <param name="selectBtnName"></param>
        /// <param name="buttonNameListStr"></param>
        /// <returns></returns>
        public ActionResult SetMenuTop(string gridId, string selectBtnName, string buttonNameListStr)
        {
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("SetMenuTop需要登录以后访问");
            }

            // The client sends the whole button list. The chosen button gets NewSort 0 and
            // IsTop=true, and every other button gets its list index + 1. For [A,B,C] with B
            // chosen this gives A=1, B=0, C=3, sorted B,A,C, and the result is cached under SysID
            // and gridId.
            List<MenuButtonSort> buttonSorts = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<MenuButtonSort>>(buttonNameListStr);
            string sysID = InternalIOC.StandardToolFactory.ToolInstanst.GetAppSetting("SysID");

            MenuButtonSort current = buttonSorts.Find(s => s.Name == selectBtnName);
            current.NewSort = 0;
            current.IsTop = true;

            //所有的数据顺序加一
            for (int i = 0; i < buttonSorts.Count; i++)
            {
                if (buttonSorts[i].Name == current.Name )
                {
                    continue;
                }
                buttonSorts[i].NewSort = i + 1;
            }

            buttonSorts = buttonSorts.OrderBy(x => x.NewSort).ToList();

            MenuButtonSet.SetMenuButtonCache(sysID, gridId, buttonSorts);

            return Json(new { flag = true, msg = "操作成功".R(), data = buttonSorts });
        }

        /// <summary>
        /// 获取快速查询模式
        /// </summary>
        /// <returns></returns>
        public ActionResult GetPasteSearchSet()
        {
            // A logged-in user's own PASTE_SEARCH_SET wins; otherwise the mode is "in".
            if (UserContext.IsLogin() && !string.IsNullOrEmpty(UserContext.GetLoginUser().PASTE_SEARCH_SET))
            {
                return Json(new { flag = true, data = UserContext.GetLoginUser().PASTE_SEARCH_SET });
            }

            return Json(new { flag = true, data = "in" });
        }

        /// <summary>
        /// 取消快捷按钮
        /// </summary>
        /// <param name="gridId"></param>
        /// <param name="selectBtnName"></param>
        /// <param name="buttonNameListStr"></param>
        /// <returns></returns>
        public ActionResult CancelMenuTop(string gridId, string selectBtnName, string buttonNameListStr)
        {
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("CancelMenuTop需要登录以后访问");
            }
            // Top buttons other than the chosen one are renumbered from 0 in their NewSort order,
            // the chosen button follows them, and non-top buttons come next in list order. With
            // tops A(0), B(1) and non-top C, D, cancelling A gives B=0, A=1, C=2, D=3.
            List<MenuButtonSort> buttonSorts = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<MenuButtonSort>>(buttonNameListStr);
            string sysID = InternalIOC.StandardToolFactory.ToolInstanst.GetAppSetting("SysID");

            List<MenuButtonSort> newButtonSorts = new List<MenuButtonSort>();
            // Both queries are deferred and both exclude the chosen name, so setting current.IsTop
            // to false before noTopButtonSorts is enumerated cannot pull it into that group.
            var otherTopButtonSorts = buttonSorts.Where(x => x.IsTop && x.Name != selectBtnName);
            var noTopButtonSorts = buttonSorts.Where(x => x.IsTop == false && x.Name != selectBtnName);
            otherTopButtonSorts = otherTopButtonSorts.OrderBy(x => x.NewSort);

            int i = 0;
            foreach (var item in otherTopButtonSorts)
            {
                item.NewSort = i++;
            }

            newButtonSorts.AddRange(otherTopButtonSorts);

            MenuButtonSort current = buttonSorts.Find(s => s.Name == selectBtnName);
            current.IsTop = false;
            current.NewSort = i;

            newButtonSorts.Add(current);

            foreach (var item in noTopButtonSorts)
            {
                item.NewSort = ++i;
            }

            newButtonSorts.AddRange(noTopButtonSorts);

            newButtonSorts = newButtonSorts.OrderBy(x => x.NewSort).ToList();

            MenuButtonSet.SetMenuButtonCache(sysID, gridId, newButtonSorts);

            // oldSort echoes the OldSort the client sent for the chosen button; newSort is the
            // position it now holds.
            return Json(new { flag = true, msg = "操作成功".R(), data = newButtonSorts, oldSort = current.OldSort, newSort = current.NewSort });
        }

        /// <summary>
        /// 获取表格的请求参数描述
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetModelDescribe(string qdt, string tn)
        {
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("GetModelDescribe需要登录以后访问");
            }

            // Describes the query type qdt and type name tn; the shape of the data comes entirely
            // from UdfDisplayForQuerySet.
            var data = UdfDisplayForQuerySet.GetModelDescribeInner(qdt, tn);

            return Json(new { flag = true, msg = "操作成功".R(), data });
        }

        /// <summary>
        /// Builds one query column for each UDF record whose IsShowInQuery is 1, with SortID
        /// running 1, 2, 3 in record order, so the final sort keeps that order.
        /// </summary>
        private List<UdfDisplayForQuery> GetUdfDisplayForQueryList(Type t, string typeName)
        {
            List<UdfDisplayForQuery> list = new List<UdfDisplayForQuery>();

            List<UdfRecordSetLine> udfRecords = Base.GetUdfRecordSetLineForQuery(t);

            PropertyInfo[] properties = t.GetPropertyInfosFromCache();
            properties = QtGridStandard.JqGridParams.SortProInfo(properties);

            foreach (var item in udfRecords)
            {
                if (item.IsShowInQuery == 1)
                {
                    UdfDisplayForQuery udfQueryAndGridColumn = new UdfDisplayForQuery
                    {
                        IsForzen = 0,
                        IsHidden = 0,
                        PropName = item.Name,
                        SortID = list.Count + 1,
                        TypeName = typeName
                    };

                    list.Add(udfQueryAndGridColumn);
                }
            }

            list = list.OrderBy(m => m.SortID).ToList();

            return list;
        }

        /// <summary>
        /// 提交前验证UDF自定义按钮的过滤规则，不适用于明细的按钮
        /// </summary>
        /// <param name="filterGuid">过滤guid</param>
        /// <returns></returns>
        [HttpPost]
        public virtual async Task<ActionResult> BeforeCallUdfButtonFilter([FromQuery] string filterGuid, [FromQuery] string typeFullName)
        {
            if (!UserContext.IsLogin())
            {
                throw new UnauthorizedAccessException("BeforeCallUdfButtonFilter需要登录以后访问");
            }

            // Rules are read from the tenant's hash TTID + "_UdfButtonFilters" under the field
            // filterGuid; no rules means the button passes.
            var loginUser = UserContext.GetLoginUser();
            var filters = CacheManager.GetCache().GetHash<List<UdfButtonFilterRule>>(loginUser.TTID + "_UdfButtonFilters", filterGuid);
            
            if (filters is null || filters.Count == 0)
            {
                return Json(new { success = true, msg = "无过滤条件".R() });
            }

            // Each stored rule is copied field by field into a RuleSetValue, and QtRuleSetBuilder
            // turns the list into a where string that is then used as a System.Linq.Dynamic.Core
            // predicate.
            var ruleSetValueList = filters.Select(x =>
                new RuleSetValue() 
                {
                    SortId = x.SORTID,
                    Group = x.GROUPS,
                    FiledValue = x.FIELD_NAME,
                    Logic = x.LOGIC,
                    Op = x.QUERY_METHOD,
                    Val = x.FILED_VALUE
                }).ToList();

            var sbFilterPredicate = QtRuleSetBuilder.BuildSqlWhereByRule(ruleSetValueList, null, null);
            var type = TypeHelper.GetType(typeFullName);
            var listType = typeof(List<>).MakeGenericType(type);
            // The body is JSON with an optional filterErrorMsg, which replaces the default
            // message, and a data array that is deserialized into a List of typeFullName's type.
            var request = await Request.ReadBody();
            var requestObj = Newtonsoft.Json.JsonConvert.DeserializeObject(request) as JObject;
            string errorMsg = requestObj["filterErrorMsg"]?.ToString();
            if (string.IsNullOrWhiteSpace(errorMsg))
            {
                errorMsg = "过滤条件不满足".R();
            }
            // Every row must satisfy the predicate for success; as with LINQ All, an empty data
            // array passes.
            var allMatch = (Newtonsoft.Json.JsonConvert.DeserializeObject(requestObj["data"]?.ToString(), listType, new JsonSerializerSettings 
            {
                ContractResolver = new Quantum.Framework.Core.StandardLib.JsonEx.IgnoreDataContractResolver() 
            }) as System.Collections.IEnumerable)
            .AsQueryable().All(sbFilterPredicate.ToString());

            return Json(new {success = allMatch, msg = allMatch ? "过滤条件全部满足".R() : errorMsg });

        }

        /// <summary>
        /// 下载导入模版
        /// </summary>
        public ActionResult DownloadImportTemplate(string typeName)
        {
            // Type names containing "SCM.WMS7.DTO" take their template from settings and skip the
            // import-cache lookup.
            if (typeName.Contains("SCM.WMS7.DTO"))
            {
                // 来源于wms的设置
                return DownloadImportTemplateFromSetting(typeName);
            }

            var loginUser = UserContext.GetLoginUser();
            // The import configuration is looked up by SysID, type name, the user's domain and
            // IMPORT. A missing entry or IS_ACTIVE other than "Y" falls back to the resource
            // template; otherwise the configured template is used.
            var importCache = ImportAndExportCache.GetExportAndImportCache(InternalIOC.StandardToolFactory.ToolInstanst.GetAppSetting("SysID"), typeName, loginUser.DomainName, OperationType.IMPORT);
            if (importCache == null || importCache.IS_ACTIVE != "Y")
            {
                return DownloadImportTemplateFromResource(typeName);
            }
            else
            {
                return DownloadImportTemplateFromTemplate(typeName, importCache);
            }
        }
        #endregion
    }
}
