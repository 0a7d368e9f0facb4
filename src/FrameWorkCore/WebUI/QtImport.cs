/*
 * Builds the HTML and script for a file-import control whose download button and upload setup
 * depend on the DTO type in ImportParams. QtImportFile forms a "FullName,AssemblyName" key from
 * that type. When the key contains the WMS DTO namespace text, it looks up cached import templates
 * under a tenant-and-warehouse key. If one of them matches the type, it renders the templated
 * layout with a download button per template. Otherwise it renders the plain layout from GetHtml
 * and, when the app's SysID is TMS, may add a notice that the type's properties changed. Both
 * paths append the GetScripts output and then fill the $importID$ and $DownLoadText$ placeholders
 * across the whole builder, so those replacements must follow every fragment that contains them.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Channels;
using System.Xml.Linq;
namespace Quantum.FrameWorkCore.WebUI
{
    #region Import
    /// <summary>
    /// Import组件
    /// </summary>
    public static class QtImport
    {
        /// <summary>
        /// Import组件 HTML
        /// </summary>
        const string htmlImport = @"<div id=""$importID$"" style=""width: 100%; height: auto; vertical-align: top;list-style: none;"">
            <div style=""margin-left: 10px; width: 100%"">
                <input name=""files"" id=""files$importID$"" type=""file"" />
                <button id='filedownload$importID$' name='filedownload' onclick= ""$JsDownLoad$"" type='button'  class='k-button' role='button'>$DownLoadText$</button>
            </div>
        </div>";

        /// <summary>
        /// Import组件 Html(有导入模板)
        /// </summary>
        const string htmlTemplateImport = @"<ul><li id=""$importID$"" style=""width: 100%; height: auto; vertical-align: top;"">
            <div style=""margin-left: 10px; width: 100%"">
                <input name=""files"" id=""files$importID$"" type=""file"" />
                <button id='filedownload$importID$' name='filedownloads' onclick= ""$JsDownLoad$"" type='button'  class='k-button' role='button'>$DownLoadText$</button>
            </div>
            <div style=""margin-left: 10px; width: 100%"">$templateID$</div>
        </li></ul>";

        /// <summary>
        /// Import组件 Js
        /// </summary>
        const string jsImport = @"<script>$(function(){$InitJsUpload$});</script>";

        /// <summary>
        /// 下载模板图片标签
        /// </summary>
        const string jsIcon = @" <script>
                $(document).ready(function() {
                       $(""[name= filedownload]"").kendoButton({
                            imageUrl: ""../Content/images/excel-icon.png""
                       });
                });
            </script>";

        /// <summary>
        /// Import组件
        /// </summary>
        public static HtmlString QtImportFile(this IHtmlHelper htmlHelper, ImportParams paras)
        {
            var builder = new StringBuilder();
            // The key has the form "Namespace.Type,AssemblyName", which Type.GetType below
            // resolves and which is also sent to the client-side download and init calls.
            var typeKey = paras.T.FullName + "," + paras.T.Assembly.GetName().Name;
            var templateShown = false;
            var loginUser = UserSession.UserContext.GetLoginUser();
            //如果是出入库 导出 重构成新的
            if (typeKey.Contains("SCM.WMS7.DTO"))
            {
                var whdto = Cache.SessionEx.NewInstanceEachCall.GetSession<DTO_WMS_WAREHOUSE_INFO>("WmsWareHouses");
                // The cache key joins the tenant ID, the warehouse GID when the session holds a
                // warehouse (else the user's WHID) and a fixed suffix, so template lists are kept
                // per tenant and warehouse.
                var key = loginUser.TTID + (whdto!=null? whdto.WH_GID : loginUser.WHID) + "QtImportTemplate";
                var QtImportTemplateList = Cache.CacheManager.GetCache().Get<List<QtImportTemplate>>(key);
                if (QtImportTemplateList != null)
                {
                    // Only templates whose ImportOperation is "Import" count, and a list with none
                    // of them for this DTO type falls back to the plain control below.
                    QtImportTemplateList = QtImportTemplateList.Where(q => q.ImportOperation == "Import").ToList();
                    if (QtImportTemplateList.Any(s => s.ImportType == paras.T.Name))
                    {
                        // templateShown is set only when a template matches this DTO type, so the plain
                        // control is skipped only then.
                        templateShown = true;
                        var type = System.Type.GetType(typeKey);
                        QtImportTemplateList = QtImportTemplateList.Where(s => s.ImportType == type.Name).ToList();
                        // The first distinct ImportSettingID names the template used for the main
                        // download button; Find then looks it up by ImportTemplateID.
                        var importSettingID = QtImportTemplateList.Select(q => q.ImportSettingID).Distinct().FirstOrDefault();
                        var model = QtImportTemplateList.Find(q => q.ImportTemplateID == importSettingID);
                        // 下载初始模版
                        var downJs = string.Format("Quantum.DownloadImportTemplate('{0}')", typeKey + "|" + importSettingID);
                        builder.AppendLine(htmlTemplateImport.Replace("$JsDownLoad$", downJs));
                        builder.AppendLine(GetScripts(paras, typeKey));
                        // Replacement runs over the whole builder, after both the markup and the
                        // script are in it; $templateID$ is left in place and filled below.
                        builder = builder.Replace("$importID$", paras.ImportId);
                        builder = builder.Replace("$DownLoadText$", "下载模板".R());
                        // Removing the main template leaves only the extra ones, each rendered as
                        // its own button.
                        QtImportTemplateList.Remove(model);
                        var TemplateHtml = new StringBuilder();
                        foreach (var item in QtImportTemplateList)
                        {
                            // A fresh GUID gives each extra button a unique id; these buttons are
                            // named filedownload, which the appended icon script targets, while
                            // the main templated button is named filedownloads and is not styled
                            // by it.
                            var id = Guid.NewGuid().ToString();
                            string templateDownJs = string.Format("Quantum.DownloadImportTemplate('{0}')", typeKey + "|" + item.ImportTemplateID);
                            // The template name is HTML-encoded before it becomes the button text.
                            TemplateHtml.AppendFormat("<button id='filedownload{0}' name='filedownload' onclick= \"{1}\" type='button' class='k-button' role='button'>{2}</button>", id, templateDownJs, WebUtility.HtmlEncode(item.ImportTemplateName));
                        }
                        builder = builder.Replace("$templateID$", TemplateHtml.ToString());
                        builder.Append(jsIcon);
                    }
                }
            }
            // Runs for non-WMS types and for WMS types with no cached "Import" template for the
            // type.
            if (!templateShown)
            {
                builder.AppendLine(GetHtml(paras,typeKey));
                #region QTMS下载模版提示
                // The notice is built only when the SysID app setting equals the TMS identifier,
                // ignoring case.
                var sysId = StandardToolFactory.ToolInstanst.GetAppSetting("SysID");
                if (CommonApp.TMS.Equals(sysId, StringComparison.OrdinalIgnoreCase))
                {
                    var sortedProperties = from q in ReflectionTool.GetPropertyInfosFromCache(System.Type.GetType(typeKey))
                                     orderby q.Name select q;
                    // A type with no properties gets neither a notice nor a stored record.
                    if (sortedProperties.Any())
                    {
                        // The stored record is per system, DTO type and user, so each user sees a
                        // change notice once per change.
                        var key = sysId + "_" + typeKey + "_" + loginUser.UserID;
                        var property = "property";
                        var propertyTime = "propertytime";
                        var hashDatas = Cache.CacheManager.GetCache().GetHash<string>(key, true);
                        // Properties are sorted by name before joining, so the value depends only
                        // on the set of names and not on reflection order.
                        var md5Encryption = Encrypt.Md5Encrypt.Md5EncryptString(string.Join(",", sortedProperties.Select(q => q.Name)));
                        // On a first visit no notice is shown; the current value and today's date
                        // are only stored.
                        if (hashDatas != null && hashDatas.Any())
                        {
                            if (!hashDatas[property].Equals(md5Encryption))
                            {
                                // Days are truncated and the stored date has no time part, so a
                                // date stored today and read at 15:00 gives 0.6, which is cast to
                                // 0 and shown as 1.
                                int diffDays = (int)(DateTime.Now - Convert.ToDateTime(hashDatas[propertyTime])).TotalDays;
                                var message = string.Format(@"<span style=""color:red;margin-left: 20px;"">" + "{0}天内模版发生更新,请下载最新模板".R() + "</span>",diffDays == 0 ? 1 : diffDays);
                                builder.AppendLine(message);
                                hashDatas = new Dictionary<string, string>
                                {
                                    { property, md5Encryption },
                                    { propertyTime ,DateTime.Now.ToShortDateString()}
                                };
                                // After the notice the record is overwritten with the new value
                                // and today's date, so later views stay quiet until the properties
                                // change again.
                                CacheManager.GetCache().SetHash(key, hashDatas, DateTime.Now.AddYears(10));
                            }
                        }
                        else
                        {
                            hashDatas = new Dictionary<string, string>
                            {
                                { property, md5Encryption },
                                { propertyTime,DateTime.Now.ToShortDateString()}
                            };
                            CacheManager.GetCache().SetHash(key, hashDatas, DateTime.Now.AddYears(10));
                        }
                    }
                }
                #endregion
                builder.AppendLine(GetScripts(paras, typeKey));
                builder = builder.Replace("$importID$", paras.ImportId);
                builder = builder.Replace("$DownLoadText$", "下载模板".R());
            }
            return new HtmlString(builder.ToString());
        }

        /// <summary>
        /// 整合html
        /// </summary>
        public static string GetHtml(ImportParams paras, string typeName)
        {
            // Unlike the templated path, the download call gets only the type key, with no "|" and
            // template ID after it.
            var downJs = string.Format("Quantum.DownloadImportTemplate('{0}')", typeName);
            return htmlImport.Replace("$JsDownLoad$", downJs);
        }

        /// <summary>
        /// 渲染Js
        /// </summary>
        public static string GetScripts(ImportParams paras,string typeName)
        {
            var funJs = "";
            // Without a callback, three quoted string arguments are passed. With one, its text is
            // added unquoted as a fourth argument, so it must be a JavaScript expression such as a
            // function name.
            if (string.IsNullOrEmpty(paras.SuccessCallBackFunction))
            {
                funJs = string.Format("Quantum.InitImport('{0}','{1}','{2}');", paras.ImportId, paras.SaveAction, typeName);
            }
            else
            {
                funJs = string.Format("Quantum.InitImport('{0}','{1}','{2}',{3});", paras.ImportId, paras.SaveAction, typeName, paras.SuccessCallBackFunction);
            }
            
            return jsImport.Replace("$InitJsUpload$", funJs);
        }
    }
    #endregion
}
