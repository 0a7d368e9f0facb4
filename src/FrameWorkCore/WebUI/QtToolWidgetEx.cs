/*
 * Defines the parameter objects for the import and audit widgets and renders the audit panel. Both
 * QtAuditWidget overloads render nothing unless the current user is logged in and has an app whose
 * SysID is AUDIT. The URL overload first pulls s, t and p from the query string of SourceUrl into
 * the fields that the second overload takes directly. GetAuditHtml then joins the panel markup
 * with a script that, three seconds after page load, posts the query as JSON to the audit log
 * endpoint and lists the returned entries in the panel.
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
namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Import组件参数
    /// </summary>
    public class ImportParams
    {
        /// <summary>
        /// QtImportFile dereferences this type to build the import key, so it must be set.
        /// </summary>
        public Type? T { get; set; }
        public string? SaveAction { get; set; }
        /// <summary>
        /// When set, this is written unquoted into the client init call as a JavaScript expression.
        /// </summary>
        public string? SuccessCallBackFunction { get; set; }
        /// <summary>
        /// Used as the id of the import container and as the suffix of the file input and download
        /// button ids.
        /// </summary>
        public string? ImportId { get; set; }
    }

    /// <summary>
    /// 审计组件参数
    /// </summary>
    public class AuditWidgetParamters
    {
        /// <summary>
        /// A relative URL whose s, t and p query values feed the audit query.
        /// </summary>
        public string? SourceUrl { get; set; }
    }


    /// <summary>
    ///  审计组件参数2
    /// </summary>
    public class AuditWidgetParamters2
    {
        /// <summary>
        /// The three values reach the page through JSON serialization of the query object, not
        /// through direct insertion into markup.
        /// </summary>
        public string? Tables { get; set; }
        public string? SysID { get; set; }
        public string? BussionNo { get; set; }

    }



    /// <summary>
    /// 上下文组件
    /// </summary>
    public static class QtRightContextWidget
    {
        /// <summary>
        /// 审计组件
        /// </summary>
        public static HtmlString QtAuditWidget(this IHtmlHelper htmlHelper, AuditWidgetParamters para)
        {
            var builder = new StringBuilder();
            // Without a login or the AUDIT app, the builder stays empty and an empty HtmlString is
            // returned.
            if(UserSession.UserContext.IsLogin() && UserSession.UserContext.GetLoginUser().ListApps != null)
            {
                if(UserSession.UserContext.GetLoginUser().ListApps.Any(a=> a.SysID.Equals("AUDIT", StringComparison.OrdinalIgnoreCase)))
                {
                    // The fixed base lets a relative SourceUrl parse as an absolute Uri so its
                    // Query can be read; only the query part is used.
                    var uri = new Uri("http://localhost" + para.SourceUrl); // Use a dummy base URL

                    //注释系统会传过来方法名接收到了 只保留get请求的参数
                    var queryParts = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
                    var queryData = new Dictionary<string, string>(queryParts.Length);

                    foreach (var queryPart in queryParts)
                    {
                        // Empty pieces are dropped: "a=" yields one part, so the value stays
                        // empty; "=x" yields one part and makes x the key; and "a=b=c" keeps b as
                        // the value.
                        var part = queryPart.Split('=', StringSplitOptions.RemoveEmptyEntries);
                        if (part.Length == 0)
                            continue;

                        var key = part[0];
                        var value = string.Empty;
                        if (part.Length > 1)
                        {
                            value = WebUtility.UrlDecode(part[1]);
                        }
                        // TryAdd keeps the first value when a key repeats, so "?s=A&s=B" gives A.
                        queryData.TryAdd(key, value);
                    }
                    // Missing keys become empty strings rather than null.
                    builder = GetAuditHtml(new AuditWidgetParamters2
                    {
                        SysID = queryData.GetValueOrDefault("s", string.Empty),
                        Tables = queryData.GetValueOrDefault("t", string.Empty),
                        BussionNo = queryData.GetValueOrDefault("p", string.Empty),
                    });
                }
            }
            return new HtmlString(builder.ToString());
        }
        /// <summary>
        /// 审计组件
        /// </summary>
        public static HtmlString QtAuditWidget(this IHtmlHelper htmlHelper, AuditWidgetParamters2 para)
        {
            var builder = new StringBuilder();
            if (UserSession.UserContext.IsLogin() && UserSession.UserContext.GetLoginUser().ListApps != null)
            {
                if (UserSession.UserContext.GetLoginUser().ListApps.Any(a => a.SysID.Equals("AUDIT", StringComparison.OrdinalIgnoreCase)))
                {
                    builder = GetAuditHtml(para);
                }
            }
            return new HtmlString(builder.ToString());
        }
        /// <summary>
        /// 组织参数val
        /// </summary>
        private static StringBuilder GetAuditHtml(AuditWidgetParamters2 para)
        {
            var builder = new StringBuilder();
            builder.Append(AuditWidgetHtml);
            var searchQuery = new
            {
                ttid = UserSession.UserContext.GetLoginUser().TTID,
                sysid = para.SysID,
                tables = para.Tables,
                bussionNo = para.BussionNo,
            };
            // The serialized object replaces $auditQueryData$, so the script receives it as an
            // object literal for JSON.stringify. Each read of AuditWidgetJs re-evaluates the
            // interpolation and embeds the user's date format. In the browser, the script escapes
            // every value and shows the text inside the first parentheses of a name when there is
            // one. It lists field changes for 修改 entries and resizes the iframe one second after
            // rendering.
            builder.Append(AuditWidgetJs.Replace("$auditQueryData$", searchQuery.JsonSerializer(false)));
            return builder;
        }


        /// <summary>
        /// 审计组件Html
        /// </summary>
        public static string AuditWidgetHtml => $@"<div id='AuditWidget' class='rightContextWidget'>
                                                    <h3>{"审计".R()}</h3>
                                                    <div>
                                                        <div class='rightContextWidgetContent'>
                                                            <div class='auditData'>{"加载中".R()}</div>
                                                        </div>
                                                        <div style = 'clear: both' ></div>
                                                    </div>
                                                </div> ";
        /// <summary>
        /// 审计组件Js
        /// </summary>
        public static string AuditWidgetJs => $@"<script>
$(function(){{
    function auditTryGetResourcesName(text) {{
        var matchs = text.match(/(?<=\()(.+?)(?=\))/g);
        if(!matchs)
            return text;
        return matchs[0];
    }}
    function auditEncode(text) {{
        return $('<div/>').text(text == null ? '' : String(text)).html();
    }}
    function listAudit(rsp) {{
        if (!rsp.flag) {{
            Quantum.Notification('{"审计加载失败".R()}', rsp.errorMessage, Quantum.NotificationType.Error);
            return;
        }}
        var datas = rsp.data;
        $('#AuditWidget .rightContextWidgetContent').empty();
        for (var i = 0; i < datas.length; i++) {{
            var auditData = datas[i];
            var aUser = $(`<div class='auditUser'>${{auditEncode(auditData.operator)}}</div>`);
            aUser.append(`<div class='auditDate'>${{auditEncode(Quantum.My97DatePickerFormat(auditData.dateOfOperation, '{UserSession.UserContext.GetLoginUser().GetUserDateTimeFormat()}'))}}</div>`);
            aUser.append(`<div class='auditDataHeader'>[${{auditEncode(auditTryGetResourcesName(auditData.tableName))}}]</div>`);
            if (auditData.operationType == '新增') {{
                aUser.append(`<div class='auditData'>{"新增".R()}</div>`);
            }} else if (auditData.operationType == '修改') {{
                for (var j = 0; j < auditData.childList.length; j++) {{
                    var lineContent = auditData.childList[j];
                    var lineText = `${{auditEncode(auditTryGetResourcesName(lineContent.fieldName)) }} , ${{auditEncode(auditTryGetResourcesName(lineContent.oldValue ?? ''))}} -> ${{auditEncode(auditTryGetResourcesName(lineContent.newValue ?? ''))}}`;
                    aUser.append(`<div class='auditData'>${{lineText}}</div>`);
                }}
            }}
            $('#AuditWidget .rightContextWidgetContent').append(aUser);
        }}
        setTimeout(function() {{
            Quantum.ResetIframeHeightAndWidth();
        }}, 1000);
    }}
    ///ajax 获取审计
    setTimeout(function () {{
        $.ajax({{
            type: 'POST',
            url: '/scm.audit.openapi/auditLog/searchCondition',
            dataType: 'json',
            contentType: 'application/json',
            data: JSON.stringify($auditQueryData$),
            beforeSend: function (request) {{
                request.setRequestHeader('Authorization', 'Cookie');
            }},
            success: function (rsp) {{
                listAudit(rsp);
            }}
        }});
    }}, 3000);
}});
</script>
";
    }
}
