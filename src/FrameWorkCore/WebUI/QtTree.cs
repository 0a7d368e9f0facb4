/*
 * Html helper that renders an empty div plus an inline script that turns the div into a Kendo UI
 * tree view once the page is ready. The id comes from htmlAttributes["id"] when that entry is
 * non-empty, otherwise from the id argument; no other htmlAttributes entry is used. source is
 * inserted verbatim as the dataSource expression, so it must be valid JavaScript. Unless
 * isOnlyView is set, checkboxes are enabled with checkChildren taken from isCheckChildren, and two
 * page-level helper functions are emitted.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.Text;

namespace Quantum.FrameWorkCore.WebUI {
    /// <summary>
    /// 树型的控件的的简化方式
    /// </summary>
    public static class QtTree {
        public static HtmlString QtTreeview(this IHtmlHelper htmlHelper, string id, string source, bool isOnlyView = false, bool isCheckChildren = true, Dictionary<string, string> htmlAttributes = null) {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            string mHtmlAttributesId = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(mHtmlAttributesId) ? id : mHtmlAttributesId;

            StringBuilder mStringBuilder = new StringBuilder();
            mStringBuilder.Append("<div id='" + id + "'></div>");
            mStringBuilder.Append("<script>");
            mStringBuilder.Append("$(function () {");
            mStringBuilder.Append("$(\"#" + id + "\").kendoTreeView({");
            if (!isOnlyView) {
                mStringBuilder.Append("checkboxes: {");
                if (isCheckChildren) {
                    mStringBuilder.Append("checkChildren: true");
                }
                else {
                    mStringBuilder.Append("checkChildren: false");
                }
                mStringBuilder.Append("},");
            }
            mStringBuilder.Append("dataSource: " + source);
            mStringBuilder.Append("});");
            mStringBuilder.Append("});");
            if (!isOnlyView) {
                // findCheck returns true when a node or any of its descendants is checked.
                // checkedNodeIds walks the nodes recursively and pushes into checkedNodes the id
                // of each node that findCheck accepts.
                mStringBuilder.Append("function findCheck(nodes){if(nodes.checked){return true}if(nodes.hasChildren){var children=nodes.children.view();for(var i=0;i<children.length;i++){if(children[i].checked){return true}if(children[i].hasChildren){var result=findCheck(children[i]);if(result){return true}}}}}");
                mStringBuilder.Append("function checkedNodeIds(nodes,checkedNodes){for(var i=0;i<nodes.length;i++){if(findCheck(nodes[i])){if($.inArray(nodes[i],checkedNodes)==-1){checkedNodes.push(nodes[i].id)}}if(nodes[i].hasChildren){checkedNodeIds(nodes[i].children.view(),checkedNodes)}}}");
            }

            mStringBuilder.Append("</script>");
            return new HtmlString(mStringBuilder.ToString());
        }
    }
}
