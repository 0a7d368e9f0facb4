/*
 * Builds the HTML for Ant Design styled form fields and returns each as a string, one public
 * method per kind of control. Every control method takes the property being edited and its
 * DTOEditAttribute, and all but the status bars read the property's current value through
 * Base.GetModelDataByPropertyName. Each then chooses a default where one applies, adds readonly,
 * required, placeholder and similar attributes, and returns the finished tag. A null
 * ViewData.Model marks a new record: it makes the text, number and textarea inputs drop the
 * looked-up value, and it turns on defaults and preselection for select, checkbox and
 * multi-select, while AddOnly fields become readonly only when a model exists. The private helpers
 * supply the readonly text, the numeric step and the select options, and the status-bar methods
 * wrap markup from QtAntBar in an isolating div.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebFrameWork;
using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// AntDesign 样式的输入控件和标签辅助方法类
    /// </summary>
    internal static class QtAntInput
    {
        /// <summary>
        /// 生成AntDesign样式的字符串输入框
        /// </summary>
        /// <param name="htmlHelper">HTML辅助对象</param>
        /// <param name="pi">属性信息</param>
        /// <param name="attr">属性特性</param>
        /// <param name="dtoType">DTO类型</param>
        /// <param name="isLong">是否长字符串</param>
        /// <param name="isRequired">是否必填</param>
        /// <returns>HTML字符串</returns>
        public static string AntStringText(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isLong = false, bool isRequired = false)
        {
            // The value is looked up by property name from the current view, and ToString gives
            // the text placed in the value attribute.
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // With no model (a new record) any looked-up value is dropped, so v starts empty and
            // the default below always applies; an existing record whose value is empty also gets
            // the default, because the check below tests only v.
            string v = htmlHelper.ViewData.Model != null ? (model?.ToString() ?? "") : "";

            // 添加初始默认值处理
            if (string.IsNullOrEmpty(v))
            {
                // The attribute's own DefaultValue takes precedence over a
                // System.ComponentModel.DefaultValueAttribute on the property; for example, an
                // empty DefaultValue with [DefaultValue(5)] yields "5", and with neither present v
                // stays empty.
                if (!string.IsNullOrEmpty(attr.DefaultValue))
                {
                    v = attr.DefaultValue;
                }
                else if (ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute") != null)
                {
                    // A DefaultValueAttribute whose Value is null gives an empty string rather
                    // than null, so the HtmlEncode below always receives a string.
                    v = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            // isLong only adds the ant-input-long class next to ant-input; the accepted length is
            // governed by maxlength alone.
            string inputStyle = isLong ? "ant-input ant-input-long" : "ant-input";
            // A MaxLength of zero or below emits no maxlength, leaving length unbounded in the
            // browser; MaxLength 50 gives maxlength="50".
            string maxLengthAttr = attr.MaxLength > 0 ? $" maxlength=\"{attr.MaxLength}\"" : "";
            // The readonly text starts with a space or is empty, so it can be joined directly into
            // the tag.
            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string placeholderAttr = !string.IsNullOrEmpty(attr.Description) ? $" placeholder=\"{attr.Description}\"" : "";
            string requiredAttr = isRequired ? " required" : "";

            // id and name are both the property name, so the posted field binds back to the same
            // property; the value is HTML-encoded so quotes or angle brackets in the data stay
            // inside the attribute.
            return $"<input type=\"text\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" class=\"{inputStyle}\"{maxLengthAttr}{roAttr}{placeholderAttr}{requiredAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的密码输入框
        /// </summary>
        public static string AntPassword(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            // Unlike the text input, the value is kept whether or not the view has a model, and no
            // default is applied.
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string v = model?.ToString() ?? "";
            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string placeholderAttr = !string.IsNullOrEmpty(attr.Description) ? $" placeholder=\"{attr.Description}\"" : "";
            string requiredAttr = isRequired ? " required" : "";

            return $"<input type=\"password\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" class=\"ant-input\"{roAttr}{placeholderAttr}{requiredAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的数字输入框
        /// </summary>
        public static string AntNumericText(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // Same rule as the text input: a new record starts empty and then takes the attribute
            // or DefaultValueAttribute default.
            string v = htmlHelper.ViewData.Model != null ? (model?.ToString() ?? "") : "";

            // 添加初始默认值处理
            if (string.IsNullOrEmpty(v))
            {
                if (!string.IsNullOrEmpty(attr.DefaultValue))
                {
                    v = attr.DefaultValue;
                }
                else if (ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute") != null)
                {
                    v = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            // MinValue and MaxValue are strings copied as written into min and max; an empty
            // string leaves that side without a bound.
            string lowerValue = !string.IsNullOrEmpty(attr.MinValue) ? $" min=\"{attr.MinValue}\"" : "";
            string upperValue = !string.IsNullOrEmpty(attr.MaxValue) ? $" max=\"{attr.MaxValue}\"" : "";
            // The step comes from IsDigits or Decimals, falling back to 0.01.
            string step = GetNumericStep(attr);
            string placeholderAttr = !string.IsNullOrEmpty(attr.Description) ? $" placeholder=\"{attr.Description}\"" : "";
            string requiredAttr = isRequired ? " required" : "";
            // This relies on roAttr being built above: readonly inputs get no onblur, so
            // QtAntForm.validateNumericInput runs only on fields the user can edit.
            string onBlurAttr = roAttr.Contains("readonly") ? "" : " onblur=\"QtAntForm.validateNumericInput(this)\"";

            // 添加data-default-value属性用于重置功能
            string defaultValueAttr = "";
            // data-default-value follows the same precedence as the initial value but is emitted
            // on edits as well, not only on new records.
            if (!string.IsNullOrEmpty(attr.DefaultValue))
            {
                defaultValueAttr = $" data-default-value=\"{attr.DefaultValue}\"";
            }
            else if (ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute") != null)
            {
                // Here a DefaultValueAttribute holding null gives "0", unlike the initial value
                // above, where it gives an empty string.
                var defaultValue = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute").Value?.ToString() ?? "0";
                defaultValueAttr = $" data-default-value=\"{defaultValue}\"";
            }

            // A number input gets no maxlength; its range comes only from min, max and step.
            return $"<input type=\"number\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" class=\"ant-input-number\"{lowerValue}{upperValue}{step}{roAttr}{placeholderAttr}{requiredAttr}{onBlurAttr}{defaultValueAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的多行文本框
        /// </summary>
        public static string AntTextarea(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // A new record drops the looked-up value, so the default below decides the initial
            // text.
            string v = htmlHelper.ViewData.Model != null ? (model?.ToString() ?? "") : "";

            // 添加初始默认值处理
            if (string.IsNullOrEmpty(v))
            {
                if (!string.IsNullOrEmpty(attr.DefaultValue))
                {
                    v = attr.DefaultValue;
                }
                else if (ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute") != null)
                {
                    v = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string maxLengthAttr = attr.MaxLength > 0 ? $" maxlength=\"{attr.MaxLength}\"" : "";
            string placeholderAttr = !string.IsNullOrEmpty(attr.Description) ? $" placeholder=\"{attr.Description}\"" : "";
            string requiredAttr = isRequired ? " required" : "";

            // A textarea carries its value between the tags rather than in a value attribute, and
            // HtmlEncode keeps markup in the data from being parsed as elements.
            return $"<textarea id=\"{pi.Name}\" name=\"{pi.Name}\" class=\"ant-textarea\"{maxLengthAttr}{roAttr}{placeholderAttr}{requiredAttr}>{WebUtility.HtmlEncode(v)}</textarea>";
        }

        /// <summary>
        /// 生成AntDesign样式的下拉框
        /// </summary>
        public static string AntSelect(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // This value is compared with option keys only when editing; on a new record the
            // defaults decide the selection.
            string v = model?.ToString() ?? "";

            // 使用属性的DropDownListDefaultValue处理默认值（仅新增时）
            string defaultValue = string.Empty;
            // DropDownListDefaultValue is used only for a new record, where it overrides any
            // DefaultValue entry from the converted options.
            if (htmlHelper.ViewData.Model == null && !string.IsNullOrEmpty(attr.DropDownListDefaultValue))
            {
                defaultValue = attr.DropDownListDefaultValue;
            }

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string requiredAttr = isRequired ? " required" : "";

            // 构建select选项
            var html = new System.Text.StringBuilder();
            // The readonly text is also placed on the select itself, besides the per-option
            // disabling below.
            html.Append($"<select id=\"{pi.Name}\" name=\"{pi.Name}\" class=\"ant-select\"{roAttr}{requiredAttr}>");

            // 添加空选项
            if (attr.DropDownListIsNeedEmpty)
            {
                // The blank option is added first, so it stays at the top ahead of the converted
                // options. A readonly select disables it like the unselected options below.
                html.Append($"<option value=\"\"{(roAttr != "" ? " disabled=\"disabled\"" : "")}> </option>");
            }

            // 添加实体中定义的选项
            var options = GetSelectOptions(pi, attr, dtoType);

            // 获取转换后的默认值（从options中）
            string convertedDefaultValue = string.Empty;
            // A "DefaultValue" entry is taken out of the options before the loop so it is never
            // rendered as a choice; on a new record it becomes the pre-selected key.
            if (htmlHelper.ViewData.Model == null && options.ContainsKey("DefaultValue"))
            {
                // The DefaultValue entry's value is the key to preselect, used only when
                // DropDownListDefaultValue is empty.
                convertedDefaultValue = options["DefaultValue"];
            }
            // The removal also runs when editing, so the entry never appears as an option in
            // either mode; Remove on a missing key just returns false.
            options.Remove("DefaultValue");

            foreach (var option in options)
            {
                string optionsSelected = "";
                // A null model means a new record, so selection follows the defaults instead of
                // stored data.
                if (htmlHelper.ViewData.Model == null)
                {
                    // 比较时使用转换后的key值进行比较
                    var targetDefaultValue = !string.IsNullOrEmpty(defaultValue) ? defaultValue : convertedDefaultValue;
                    // String == compares ordinally and case-sensitively; for example, an empty
                    // DropDownListDefaultValue with a DefaultValue entry of "A" selects the option
                    // keyed "A", and when nothing matches no option carries selected.
                    optionsSelected = option.Key == targetDefaultValue ? " selected=\"selected\"" : "";
                }
                else
                {
                    // The model's ToString text must equal the key exactly; an int 3 matches key
                    // "3" but not "03".
                    optionsSelected = option.Key == v ? " selected=\"selected\"" : "";
                }
                // Browsers ignore readonly on a select, so a readonly select disables every option
                // but the selected one.
                string disabledAttr = roAttr != "" && optionsSelected == "" ? " disabled=\"disabled\"" : "";
                // Both key and label are encoded, so text from the conversion table cannot inject
                // markup.
                html.Append($"<option value=\"{WebUtility.HtmlEncode(option.Key)}\"{optionsSelected}{disabledAttr}>{WebUtility.HtmlEncode(option.Value)}</option>");
            }

            html.Append("</select>");
            return html.ToString();
        }

        /// <summary>
        /// 生成AntDesign样式的复选框
        /// </summary>
        public static string AntCheckbox(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // The box is controlled by this text form of the value, and the defaults below apply
            // only to a new record with no value.
            string v = model?.ToString() ?? "";

            // 如果值为null或空，尝试使用默认值(仅新增时)
            if (htmlHelper.ViewData.Model == null && string.IsNullOrEmpty(v))
            {
                // Default precedence matches the other inputs: attribute DefaultValue first, then
                // DefaultValueAttribute.
                if (!string.IsNullOrEmpty(attr.DefaultValue))
                {
                    v = attr.DefaultValue;
                }
                else if (ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute") != null)
                {
                    v = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DefaultValueAttribute>(pi, "DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            // The box is checked for "Y" or "true" in any case, or exactly "1"; a bool true gives
            // "True" and matches, while "N", "0", "false" or empty leave it unchecked.
            string checkedAttr = (v.Equals("Y", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1") ? " checked=\"checked\"" : "";
            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string requiredAttr = isRequired ? " required" : "";

            // A checked box posts "Y". An unchecked box posts nothing under HTML form rules.
            // Browsers ignore readonly on a checkbox, so a readonly box cancels its own click.
            string roClickAttr = roAttr != "" ? " onclick=\"return false;\"" : "";
            // The fixed value "Y" is what the server receives for a checked box, whatever text
            // form the model used.
            return $"<input type=\"checkbox\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"Y\" class=\"ant-checkbox\"{checkedAttr}{roAttr}{roClickAttr}{requiredAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的日期选择器
        /// </summary>
        public static string AntDatePicker(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // Date values are shown whether or not a model exists, with no default applied.
            string v = model?.ToString() ?? "";

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            // The format defaults to yyyy-MM-dd and is used for the placeholder only: a date
            // input takes its value as yyyy-MM-dd whatever the format.
            string format = !string.IsNullOrEmpty(attr.DateTimeFormat) ? attr.DateTimeFormat : "yyyy-MM-dd";
            // The format text is inserted as given; with no DateTimeFormat the placeholder reads
            // yyyy-MM-dd.
            string placeholderAttr = " placeholder=\"" + format + "\"";
            string requiredAttr = isRequired ? " required" : "";

            // 格式化日期显示
            if (!string.IsNullOrEmpty(v) && DateTime.TryParse(v, out DateTime dt))
            {
                // TryParse uses the current culture and the time part is dropped; text that fails
                // to parse is passed through unchanged, which a date input then shows as empty.
                v = dt.ToString("yyyy-MM-dd");
            }

            return $"<input type=\"date\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" class=\"ant-picker\"{roAttr}{placeholderAttr}{requiredAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的自动补全输入框
        /// </summary>
        public static string AntAutoComplete(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            string v = model?.ToString() ?? "";

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string placeholderAttr = !string.IsNullOrEmpty(attr.Description) ? $" placeholder=\"{attr.Description}\"" : "";
            // The source URL is handed to client script through data-source; without
            // AutoComplateSourceUrl the attribute is left out.
            string urlAttr = !string.IsNullOrEmpty(attr.AutoComplateSourceUrl) ? $" data-source=\"{attr.AutoComplateSourceUrl}\"" : "";
            string requiredAttr = isRequired ? " required" : "";

            // The ant-auto-complete class sits next to ant-input so the field keeps the plain
            // input style.
            return $"<input type=\"text\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" class=\"ant-input ant-auto-complete\"{roAttr}{placeholderAttr}{urlAttr}{requiredAttr} />";
        }

        /// <summary>
        /// 生成AntDesign样式的标签显示
        /// </summary>
        public static string AntLabel(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // The same text appears twice: shown in the span and posted by a hidden input under
            // the property name, so a display-only field still round-trips its value.
            string v = model?.ToString() ?? "";

            // Label类型不需要roAttribute，因为它只是用于显示的

            return $"<span class=\"ant-typography\" id=\"{pi.Name}\">{WebUtility.HtmlEncode(v)}</span>" +
                   $"<input type=\"hidden\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(v)}\" />";
        }

        /// <summary>
        /// 生成AntDesign样式的多选下拉框
        /// </summary>
        public static string AntMuiltSelect(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            // 获取转换后的显示值
            var convertAttr = ReflectionTool.GetCustomAttributeEx<ConvertValueAttribute>(pi);
            // Without a ConvertValueAttribute the dictionary stays empty, and the select then
            // holds at most the blank option.
            Dictionary<string, string> displayDict = new Dictionary<string, string>();
            if (convertAttr != null)
            {
                // Called without the true argument that GetSelectOptions passes, so this
                // dictionary is used as returned, with no DefaultValue handling.
                displayDict = convertAttr.GetKeyNameDictionary();
            }

            // 获取当前已选择的值，SelectValue存储的是逗号分隔的多个值
            var model = new Base().GetModelDataByPropertyName(htmlHelper, pi.Name);
            // The stored value is a comma-separated list of keys.
            string currentSelectedValue = model?.ToString() ?? "";

            // 将已选中的值转换为数组
            var selectedValues = new List<string>();
            if (!string.IsNullOrEmpty(currentSelectedValue))
            {
                // Empty pieces are dropped and each key is trimmed, so "A, B,,C" gives A, B and C.
                selectedValues = currentSelectedValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Trim())
                    .ToList();
            }

            // 新增时如果没有值，检查默认值
            if (htmlHelper.ViewData.Model == null && !string.IsNullOrEmpty(attr.DropDownListDefaultValue))
            {
                // On a new record the default list replaces whatever was parsed from the model,
                // while the hidden field below still holds currentSelectedValue.
                selectedValues = attr.DropDownListDefaultValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Trim())
                    .ToList();
            }

            string roAttr = GetReadonlyAttribute(htmlHelper, attr);
            string requiredAttr = isRequired ? " required" : "";

            // 从attr中获取最大选择数量和宽度
            int maxSelected = attr.MaxSeleted > 0 ? attr.MaxSeleted : 10000;
            int boxWidth = attr.Width > 0 ? attr.Width : 200;

            // 构建AntDesign多选下拉框HTML
            var html = new System.Text.StringBuilder();

            // 创建多选下拉框（使用multi_前缀的name，实际值由隐藏字段提交）
            html.Append($"<select id=\"multi_{pi.Name}\" name=\"multi_{pi.Name}\" class=\"ant-select-multiple\"{roAttr}{requiredAttr} multiple=\"multiple\">");

            // 添加空选项
            if (attr.DropDownListIsNeedEmpty)
            {
                // Unlike AntSelect, this blank option is not disabled when the field is readonly.
                html.Append("<option value=\"\"> </option>");
            }

            // 添加选项
            foreach (var item in displayDict)
            {
                // Matching is exact against the trimmed keys, so case or extra characters stop an
                // option from being selected.
                string optionSelected = selectedValues.Contains(item.Key) ? " selected=\"selected\"" : "";
                html.Append($"<option value=\"{WebUtility.HtmlEncode(item.Key)}\"{optionSelected}>{WebUtility.HtmlEncode(item.Value)}</option>");
            }

            html.Append("</select>");

            // 添加隐藏字段来存储实际值
            html.Append($"<input type=\"hidden\" id=\"{pi.Name}\" name=\"{pi.Name}\" value=\"{WebUtility.HtmlEncode(currentSelectedValue)}\" />");

            // 添加JavaScript初始化多选下拉框
            html.Append($@"
<script type=""text/javascript"">
$(function() {{
    QtAntForm.initMultiSelect('{pi.Name}', {maxSelected}, {boxWidth}, {roAttr.Contains("readonly").ToString().ToLower()});
}});
</script>");

            return html.ToString();
        }

        #region 辅助方法

        /// <summary>
        /// 获取readonly属性字符串
        /// </summary>
        private static string GetReadonlyAttribute(IHtmlHelper htmlHelper, DTOEditAttribute attr)
        {
            // ReadOnly locks the field in every case, while AddOnly locks it only when a model
            // exists; AddOnly with a null model stays editable.
            if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly))
            {
                // The leading space lets callers join the text directly after the previous
                // attribute.
                return " readonly=\"readonly\"";
            }
            return "";
        }

        /// <summary>
        /// 获取数值输入的步长属性
        /// </summary>
        private static string GetNumericStep(DTOEditAttribute attr)
        {
            // IsDigits takes precedence over Decimals, forcing whole-number steps.
            if (attr.IsDigits)
            {
                return " step=\"1\"";
            }
            else if (!string.IsNullOrEmpty(attr.Decimals))
            {
                // Decimals that do not parse as an integer fall through to the 0.01 default.
                if (int.TryParse(attr.Decimals, out int decimals))
                {
                    // The step is 10 to the power of minus decimals; Decimals "2" gives 1.0 / 100
                    // = 0.01.
                    double step = 1.0 / Math.Pow(10, decimals);
                    return $" step=\"{step}\"";
                }
            }
            // Neither IsDigits nor a parsable Decimals is set, so two decimal places are allowed.
            return " step=\"0.01\"";
        }

        /// <summary>
        /// 获取下拉框的选项
        /// </summary>
        private static Dictionary<string, string> GetSelectOptions(PropertyInfo pi, DTOEditAttribute attr, Type dtoType)
        {
            // Options come only from the property's ConvertValueAttribute; dtoType and attr play
            // no part in the lookup.
            var convertAttr = ReflectionTool.GetCustomAttributeEx<ConvertValueAttribute>(pi, "ConvertValueAttribute");
            Dictionary<string, string> dict = new Dictionary<string, string>();

            if (convertAttr != null)
            {
                // The argument true is passed, as QtTextInput's select does, so the converted
                // dictionary keeps the DefaultValue key; AntSelect reads it and takes it out.
                var convertedDict = convertAttr.GetKeyNameDictionary(true);
                foreach (var kvp in convertedDict)
                {
                    // The pairs are copied into a new dictionary, so AntSelect's Remove of
                    // DefaultValue changes only this copy and not the dictionary returned by the
                    // attribute.
                    dict.TryAdd(kvp.Key, kvp.Value);
                }
            }

            // With no ConvertValueAttribute the result is empty, so the select gets at most the
            // blank option.
            return dict;
        }

        /// <summary>
        /// 生成AntDesign样式的状态栏组件
        /// </summary>
        /// <param name="htmlHelper">HTML辅助对象</param>
        /// <param name="pi">属性信息</param>
        /// <param name="attr">属性特性</param>
        /// <param name="dtoType">DTO类型</param>
        /// <param name="isRequired">是否必填</param>
        /// <returns>HTML字符串</returns>
        public static string AntStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            // 获取标准状态栏HTML
            var statusBarHtml = QtAntBar.QtStatusBar(htmlHelper, pi, attr, dtoType);
            
            // 添加CSS类隔离，确保状态栏样式不受外部干扰
            return $"<div class=\"ant-statusbar-isolate-container\">{statusBarHtml}</div>";
        }

        /// <summary>
        /// 生成AntDesign样式的强制状态栏组件
        /// </summary>
        /// <param name="htmlHelper">HTML辅助对象</param>
        /// <param name="pi">属性信息</param>
        /// <param name="attr">属性特性</param>
        /// <param name="dtoType">DTO类型</param>
        /// <param name="isRequired">是否必填</param>
        /// <returns>HTML字符串</returns>
        public static string AntStrongStatusBar(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            // 获取标准强制状态栏HTML
            var statusBarHtml = QtAntBar.QtWmsStatusBar(htmlHelper, pi, attr, dtoType);
            
            // 添加CSS类隔离，确保状态栏样式不受外部干扰
            return $"<div class=\"ant-statusbar-isolate-container\">{statusBarHtml}</div>";
        }

        #endregion
    }
}
