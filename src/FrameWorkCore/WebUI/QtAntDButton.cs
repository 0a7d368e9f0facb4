/*
 * Builds the HTML for a row of Ant Design styled buttons as an extension method on IHtmlHelper.
 * QtAntButtonGroup writes a container div and an inner group div, then fills the group through the
 * list overload of GetAntDButtonHtml. That overload works out each button's id and passes it to
 * the single-button overload, which writes into one shared StringBuilder. After the markup come an
 * inline style block and a jQuery ready script from GetAntDJsTemplate, and the whole string is
 * returned as an HtmlString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.Reflection;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Ant Design 按钮扩展库
    /// </summary>
    public static class QtAntDButton
    {
        /// <summary>
        /// Ant Design 按钮组 CSS 样式
        /// </summary>
        private const string AntDCssStyles = @"<style>
/* Ant Design Button Styles - 保持原有外观 */
.ant-btn {
    position: relative;
    display: inline-block;
    font-weight: 400;
    white-space: nowrap;
    text-align: center;
    background-image: none;
    border: 1px solid transparent;
    cursor: pointer;
    transition: all 0.3s cubic-bezier(0.645, 0.045, 0.355, 1);
    user-select: none;
    touch-action: manipulation;
    height: 30px;
    padding: 0 15px;
    box-sizing: border-box;
    font-size: 14px;
    line-height: 28px;
    border-radius: 6px;
    outline: 0;
    text-decoration: none;
    color: rgba(0, 0, 0, 0.85);
    background: #fff;
    border-color: #d9d9d9;
    box-shadow: 0 2px 0 rgba(0, 0, 0, 0.016);
}

.ant-btn:hover,
.ant-btn:focus {
    color: #40a9ff;
    background: #fff;
    border-color: #40a9ff;
}

.ant-btn:active {
    color: #096dd9;
    background: #fff;
    border-color: #096dd9;
}

.ant-btn-group-container {
    position: relative;
    display: flex;
    align-items: flex-start;
    width: 100%;
    padding-right: 24px;
    min-height: 40px;
}

.ant-btn-group {
    position: relative;
    display: flex;
    align-items: center;
    gap: 8px;
    margin-left: auto;
}

.ant-btn-group .ant-btn {
    position: relative;
    border-radius: 6px;
}

/* 悬停时提升按钮层级 */
.ant-btn-group .ant-btn:hover,
.ant-btn-group .ant-btn:focus,
.ant-btn-group .ant-btn:active {
    z-index: 2;
}
</style>";

        /// <summary>
        /// 极简的 JavaScript 模板
        /// </summary>
        private const string SimpleJsTemplate = @"<script>$(function() {
                // 初始化简单按钮组
                @IsFixPosition@
            });</script>";

        /// <summary>
        /// 获取 Ant Design 按钮组 JavaScript 模板
        /// </summary>
        private static string GetAntDJsTemplate(bool isFixPosition)
        {
            // When isFixPosition is true, the placeholder becomes a call to Quantum.FixPosition
            // with 'antButtonGroupDiv', which is the id of the container div QtAntButtonGroup
            // writes, so the two must stay the same; otherwise the placeholder is removed and the
            // ready handler does nothing.
            var js = isFixPosition ? SimpleJsTemplate.Replace("@IsFixPosition@", "Quantum.FixPosition('antButtonGroupDiv');") : SimpleJsTemplate.Replace("@IsFixPosition@", "");
            var finalHtml = new System.Text.StringBuilder();
            // The styles come first and the script second, and the pair is appended after the
            // button markup.
            finalHtml.Append(AntDCssStyles);
            finalHtml.Append(js);
            return finalHtml.ToString();
        }

        /// <summary>
        /// 生成 Ant Design 按钮组 HTML
        /// </summary>
        /// <param name="listPara">按钮参数列表</param>
        /// <param name="isFixPosition">是否固定位置</param>
        /// <param name="sysId">系统ID</param>
        /// <param name="model">模型类型</param>
        /// <returns>HTML 字符串</returns>
        public static Microsoft.AspNetCore.Html.HtmlString QtAntButtonGroup(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper htmlHelper, List<QtButton.ButtonParamters> listPara, bool isFixPosition = false, string sysId = "", System.Type model = null)
        {
            System.Text.StringBuilder sbButton = new System.Text.StringBuilder();
            
            // 按钮行
            sbButton.Append("<div id='antButtonGroupDiv' class='ant-btn-group-container' style='width: 100%; margin-top: 10px;'>");
            // The inner div has the flex layout with 8px gaps and margin-left auto, which pushes
            // the buttons to the right side of the container.
            sbButton.Append("<div class='ant-btn-group'>");
            
            // 生成按钮
            if (listPara != null && listPara.Count > 0)
            {
                // A null or empty list skips this step but still produces the empty wrapper divs,
                // the styles and the script.
                sbButton.Append(GetAntDButtonHtml(listPara));
            }
            
            sbButton.Append("</div>");
            sbButton.Append("</div>");
            
            // 添加 JavaScript
            sbButton.Append(GetAntDJsTemplate(isFixPosition));

            // HtmlString marks the text as ready-made HTML, so Razor writes it out without
            // encoding it again.
            return new Microsoft.AspNetCore.Html.HtmlString(sbButton.ToString());
        }

        /// <summary>
        /// 生成 Ant Design 按钮 HTML
        /// </summary>
        private static string GetAntDButtonHtml(List<QtButton.ButtonParamters> para)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            
            foreach (var item in para)
            {
                // The id comes from an "id" property on HtmlAttributes, and concatenating with ""
                // turns a null result into an empty string. For example, attributes with id
                // "btnSave" give "btnSave", while attributes without an id fall back to the
                // button's Name.
                var idStr = ReflectionTool.GetPropertyValue("id", item.HtmlAttributes) + "";
                idStr = string.IsNullOrEmpty(idStr) ? item.Name : idStr;
                // Every button is appended to the same builder in list order.
                GetAntDButtonHtml(stringBuilder, idStr, item);
            }
            
            return stringBuilder.ToString();
        }

        /// <summary>
        /// 生成单个 Ant Design 按钮 HTML
        /// </summary>
        private static void GetAntDButtonHtml(StringBuilder sbButton, string id, QtButton.ButtonParamters button)
        {
            // The ?? repeats the caller's fallback to Name when a null id is passed; type='button'
            // stops the button from submitting an enclosing form.
            sbButton.Append($"<button id='{id ?? button.Name}' name='{button.Name}' type='button' ");
            sbButton.Append("class='ant-btn' ");
            
            // The onclick and accesskey attributes are written only when their values are
            // non-empty.
            if (!string.IsNullOrEmpty(button.OnClick))
            {
                sbButton.Append($"onclick='{button.OnClick}' ");
            }
            
            if (!string.IsNullOrEmpty(button.AccessKey))
            {
                sbButton.Append($"accesskey='{button.AccessKey}' ");
            }
            
            // Whatever Base.GetHtmlAttributes returns for HtmlAttributes goes inside the opening
            // tag, after the fixed attributes.
            sbButton.Append(Base.GetHtmlAttributes(button.HtmlAttributes));
            sbButton.Append(">");
            sbButton.Append(C.R(button.Text));
            
            // With an access key of "S", the label is followed by " (S)" so the shortcut shows on
            // the button.
            if (!string.IsNullOrEmpty(button.AccessKey))
            {
                sbButton.Append($" ({button.AccessKey})");
            }
            
            sbButton.Append("</button>");
        }
    }
}
