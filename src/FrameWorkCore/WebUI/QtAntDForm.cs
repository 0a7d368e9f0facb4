/*
 * Turns a DTO type into an HTML edit form for Razor. Properties with DTOEditAttribute are read by
 * reflection. Visible ones are grouped by GroupName into collapsible cards, ordered by SortID, and
 * rendered by the QtAntInput method for their control type; HiddenField properties become hidden
 * inputs at the end of the form. BuildAntEditForm drives the flow through GetFormGroups,
 * BuildAntGroupItems and BuildHiddenFields, filling constant $token$ templates with
 * string.Replace. The output also carries an inline stylesheet and script that collapse groups,
 * highlight empty required fields and run the multi-select widget, using the ids and classes these
 * templates emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Holds no mutable state; the only shared data are the constant templates below and the inline
    /// CSS and script strings, so calls are independent and need no ordering. Every template token
    /// is filled with string.Replace, which substitutes every occurrence. The card template uses
    /// $groupId$ three times: in both onclick handlers and in the content element id. All three get
    /// the same value, which is what lets the script's toggleGroup find the element
    /// 'group-content-' plus that id and the header with the matching data-group.
    /// </summary>
    public static class QtAntDForm
    {
        // Ant Design 主题色
        private const string AntThemeColor = "#0bbab1";
        
        // Ant Design 表单容器模板
        private const string AntFormContainer = @"
<div class=""ant-form-container"" id=""antEditPage"">
    $formContent$
    $customStyle$
    $focusScript$
</div>";

        // Ant Design 表单主体模板
        private const string AntFormBody = @"
<form class=""ant-form ant-form-horizontal"" id=""$formId$"" action=""$formAction$"" method=""post"" novalidate=""novalidate"">
    $groupContent$
    $hiddenFields$
</form>";

        // Ant Design 卡片风格分组模板
        private const string AntCardGroup = @"
<div class=""ant-collapse-group"" data-group=""$groupId$"">
    <div class=""ant-collapse-header"">
        <span class=""anticon anticon-down ant-collapse-arrow"" onclick=""QtAntForm.toggleGroup('$groupId$')""></span>
        <span class=""ant-collapse-title"" onclick=""QtAntForm.toggleGroup('$groupId$')"">$groupTitle$</span>
    </div>
    <div class=""ant-collapse-content"" id=""group-content-$groupId$"">
        <div class=""ant-form-grid"">
            $groupItems$
        </div>
    </div>
</div>";
        
        // Ant Design 表单项模板
        private const string AntFormItem = @"
<div class=""ant-form-item"" propName=""$propName$"">
    <label for=""$propName$"" class=""ant-form-item-label $labelClass$"">$label$</label>
    <div class=""ant-form-item-control"">
        $inputContent$
    </div>
    $errorMsg$
</div>";

        // Ant Design 状态图专用模板（水平布局，减少空间占用）
        private const string AntStatusBarItem = @"
<div class=""ant-form-item ant-form-item-statusbar"" propName=""$propName$"">
    <div class=""ant-form-item-control"">
        $inputContent$
    </div>
</div>";

        /// <summary>
        /// 生成Ant Design风格的编辑表单
        /// </summary>
        public static HtmlString QtAntEditForm(this IHtmlHelper htmlHelper, QtFormParameter para)
        {
            // Extension entry point for views. The markup is wrapped in HtmlString so Razor writes
            // it verbatim instead of HTML-encoding it, which the embedded style and script blocks
            // need in order to take effect. This path always builds the grouped layout, because
            // innerForm is left at its default of false.
            return new HtmlString(BuildAntEditForm(htmlHelper, para));
        }

        /// <summary>
        /// Builds the form in three layers: visible items go into the form's $groupContent$ slot,
        /// hidden inputs into $hiddenFields$, and the finished form into the outer container with
        /// the stylesheet and script. With innerForm true, only properties without a GroupName are
        /// rendered, as one flat list with no card around it. With false, only grouped properties
        /// are rendered, one card per group. Either way the style and script blocks are emitted
        /// again with each call.
        /// </summary>
        private static string BuildAntEditForm(IHtmlHelper htmlHelper, QtFormParameter para, bool innerForm = false)
        {
            // Picks the post target from the model. A null ViewData.Model, or a null ViewData
            // through the ?. operator, means a new record and selects AddAction; any other model
            // selects EditAction. A null action string ends up as an empty action attribute.
            var formAction = htmlHelper.ViewData?.Model == null ? para.AddAction : para.EditAction;
            
            // 构建表单主体
            var formBody = AntFormBody
                .Replace("$formId$", para.FormId)
                .Replace("$formAction$", formAction ?? "");

            // 构建分组内容（全部渲染，折叠仅前端实现）
            string groupContent;
            if (innerForm)
            {
                // An empty group name makes GetPropertiesForGroup keep only properties whose
                // GroupName is null or empty, so grouped properties do not appear in this flat
                // mode at all.
                groupContent = BuildAntGroupItems(htmlHelper, "", para.T, para.FormId, para.TranslateMap);
                // The flat list goes straight into the form with no card header, so nothing in it
                // can be collapsed by toggleGroup.
                formBody = formBody.Replace("$groupContent$", groupContent);
            }
            else
            {
                // Group names come back in first-appearance order and never include an empty name.
                // In this mode, properties without a GroupName are therefore not rendered; only
                // the flat branch above shows them.
                var formGroups = GetFormGroups(para.T);
                var allGroupContent = new StringBuilder();

                // The loop index is part of each group id, which keeps ids distinct even when two
                // names read the same after space replacement. For example, 'A B' at index 0 and
                // 'A_B' at index 1 become group_0_A_B and group_1_A_B.
                for (int i = 0; i < formGroups.Count; i++)
                {
                    var groupName = formGroups[i];
                    // Each group is rendered before the code decides whether to wrap it, so the
                    // emptiness test below works on the finished item markup.
                    var groupItems = BuildAntGroupItems(htmlHelper, groupName, para.T, para.FormId, para.TranslateMap);
                    // A group is skipped when it yields no markup. This happens when every
                    // property named in it is a HiddenField: those names are listed by
                    // GetFormGroups but filtered out by GetPropertiesForGroup. The index is still
                    // consumed, so if group 0 is skipped the first card emitted is numbered 1.
                    if (!string.IsNullOrEmpty(groupItems))
                    {
                        // Ordinary spaces and the full-width ideographic space become underscores;
                        // other characters pass through unchanged. For i = 2 and the group name
                        // 'Ship To', the id is group_2_Ship_To. The id ends up in an element id, a
                        // data-group attribute, the single-quoted toggleGroup argument and the key
                        // under which saveCollapseState stores the group's state. A saved
                        // collapsed state therefore reapplies only while both the group's position
                        // and its name stay the same.
                        var groupId = $"group_{i}_{groupName.Replace(" ", "_").Replace("　", "_")}";
                        // The visible title is C.R(groupName), while the id above is built from
                        // the raw name.
                        var groupHtml = AntCardGroup
                            .Replace("$groupTitle$", C.R(groupName))
                            .Replace("$groupId$", groupId)
                            .Replace("$groupItems$", groupItems);
                        // Cards are appended in the order GetFormGroups returns, which follows the
                        // order in which GetPropertyInfosFromCache lists properties, not SortID.
                        // SortID only orders items inside a card.
                        allGroupContent.Append(groupHtml);
                    }
                }

                // If no group produced markup, the slot becomes an empty string and the form holds
                // only hidden fields.
                formBody = formBody.Replace("$groupContent$", allGroupContent.ToString());
            }

            // 构建隐藏字段
            var hiddenFields = BuildHiddenFields(htmlHelper, para.T);
            // Hidden inputs are added in both modes and regardless of group, after all visible
            // content, so a HiddenField property is posted even when its group produced no card.
            formBody = formBody.Replace("$hiddenFields$", hiddenFields);

            // 组合完整表单
            return AntFormContainer
                .Replace("$formContent$", formBody)
                .Replace("$customStyle$", GetAntCustomStyle())
                .Replace("$focusScript$", GetFocusScript());
        }

        /// <summary>
        /// 构建Ant风格的分组项目
        /// </summary>
        private static string BuildAntGroupItems(IHtmlHelper htmlHelper, string groupName, Type dtoType, string formId, Dictionary<string, string> translateMap)
        {
            // Renders one item per visible property of the group, in SortID order, and
            // concatenates them; an empty string tells the caller the group has nothing to show.
            // The translated alias reaches only the input renderer. The label text comes
            // separately from CacheResources, keyed by the property name, so translateMap changes
            // what the control receives, not the label printed above it.
            var sb = new StringBuilder();
            var properties = GetPropertiesForGroup(dtoType, groupName);

            // For each property: translate the alias, resolve the label and required flag, render
            // the input, then choose a template by control type.
            foreach (var pi in properties)
            {
                // Every property returned by GetPropertiesForGroup has a DTOEditAttribute, so this
                // lookup has something to clone. The Alias assignment below is made on the object
                // returned by Clone, not on the one GetCustomAttributeEx returned.
                var attr = pi.GetCustomAttributeEx<DTOEditAttribute>().Clone() as DTOEditAttribute;
                
                // 获取资源化的属性文本
                string translatedText;
                // translateMap is optional. When it is null or has no entry for the property name,
                // the attribute keeps the Alias it already had. Keys are matched against the plain
                // property name with the dictionary's own comparer.
                if (translateMap != null && translateMap.TryGetValue(pi.Name, out translatedText))
                {
                    attr.Alias = translatedText;
                }

                // 获取属性显示标签
                string propLabel = CacheResources.GetResourceName(pi.Name, true);

                // 确定是否为必填字段
                bool isRequired = IsFieldRequired(pi);

                // 构建表单项
                var inputContent = RenderAntInput(htmlHelper, pi, attr, dtoType, isRequired);

                // 检查是否为状态图类型，使用特殊模板
                string formItem;
                // Both status-bar control types use the compact template: no label, no required
                // asterisk and no error placeholder. The statusbar class makes the item span the
                // whole grid row in the stylesheet. The required flag is still passed to the
                // renderer.
                if (attr.CType == DTOEditAttribute.ControlType.AntStatusBar || attr.CType == DTOEditAttribute.ControlType.AntStrongStatusBar)
                {
                    formItem = AntStatusBarItem
                        .Replace("$propName$", pi.Name)
                        .Replace("$inputContent$", inputContent);
                }
                else
                {
                    // Standard item. For a required field, the label gets ant-form-item-required,
                    // which the stylesheet prefixes with a red asterisk, and an empty error
                    // element is added with the property name in data-for. The stylesheet also
                    // reads propName: properties whose names contain DESC, REMARK or NOTE
                    // (case-sensitive substring) take a full grid row.
                    formItem = AntFormItem
                        .Replace("$propName$", pi.Name)
                        .Replace("$label$", propLabel)
                        .Replace("$labelClass$", isRequired ? "ant-form-item-required" : "")
                        .Replace("$inputContent$", inputContent)
                        .Replace("$errorMsg$", isRequired ? "<div class=\"ant-form-item-explain ant-form-item-explain-error\" data-for=\"" + pi.Name + "\"></div>" : "");
                }

                sb.Append(formItem);
            }

            // Items are concatenated with no separator, because the CSS grid places each one.
            return sb.ToString();
        }

        /// <summary>
        /// 渲染Ant风格的输入控件
        /// </summary>
        private static string RenderAntInput(IHtmlHelper htmlHelper, System.Reflection.PropertyInfo pi, DTOEditAttribute attr, Type dtoType, bool isRequired = false)
        {
            // Maps the control type to a QtAntInput renderer. Every branch forwards the same
            // arguments; the only extra decision is in the String case, which inspects the CLR
            // type. Date and String-on-DateTime end in the same date picker, and AntNumericText
            // and String-on-number end in the same numeric input.
            switch (attr.CType)
            {
                // Password input, chosen by control type alone without looking at the CLR type.
                case DTOEditAttribute.ControlType.AntPassword: // 密码输入
                    return QtAntInput.AntPassword(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.String:
                    // Only decimal, int and their nullable forms count as numbers here; a
                    // String-typed long, double or short falls through to the plain text box. For
                    // example, a decimal? Price gets the numeric input, while a long Quantity gets
                    // a text input.
                    if (pi.PropertyType == typeof(decimal?) || pi.PropertyType == typeof(decimal) || 
                        pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?))
                    {
                        return QtAntInput.AntNumericText(htmlHelper, pi, attr, dtoType, isRequired);
                    }
                    else if (pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime))
                    {
                        // DateTime and DateTime? under the String control type are promoted to the
                        // date picker.
                        return QtAntInput.AntDatePicker(htmlHelper, pi, attr, dtoType, isRequired);
                    }
                    else
                    {
                        // Any other CLR type under String becomes an editable text box; the
                        // boolean before isRequired is the read-only switch, false here.
                        return QtAntInput.AntStringText(htmlHelper, pi, attr, dtoType, false, isRequired);
                    }

                case DTOEditAttribute.ControlType.StringReadOnly:
                    // Same renderer as String, but with the read-only flag true and with no
                    // numeric or date promotion, so a read-only decimal still renders through
                    // AntStringText.
                    return QtAntInput.AntStringText(htmlHelper, pi, attr, dtoType, true, isRequired);

                case DTOEditAttribute.ControlType.TextArea:
                    return QtAntInput.AntTextarea(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.Checkbox:
                    // Checkbox. The script's validateRequiredField treats a required checkbox as
                    // empty when it is unchecked.
                    return QtAntInput.AntCheckbox(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.DropDown:
                    // Single-choice select. The script counts a required single select as empty
                    // when its value is empty or a lone space.
                    return QtAntInput.AntSelect(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.Date:
                    return QtAntInput.AntDatePicker(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntAutoCompleteText:
                    return QtAntInput.AntAutoComplete(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntNumericText:
                    // Explicit numeric input. The script's validateNumericInput leaves an empty
                    // value alone. Otherwise it replaces a value that is not a finite number, lies
                    // outside min/max, or is off the step (tolerance 0.0001) with
                    // data-default-value or '0', then fires change. With step 0.01, 1.005 leaves a
                    // remainder near 0.005 and is reset, while 1.01 stays.
                    return QtAntInput.AntNumericText(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntLabel:
                    // AntLabel control; it receives the same arguments, including isRequired, as
                    // the editable controls.
                    return QtAntInput.AntLabel(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntMultiSelect:
                    // Multi-select. The script's initMultiSelect expects a select with id multi_
                    // plus the field name, and an input whose id is the field name. It hides the
                    // select, draws its own button and a dropdown attached to body, and writes the
                    // chosen values into that input joined by commas, e.g. 'A,C'. The button shows
                    // up to two tags and then '+N', so five choices show two tags and +3. A
                    // positive maxSelected blocks further picks with an alert.
                    return QtAntInput.AntMuiltSelect(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntStatusBar:
                    // Status bar renderers. Their output goes into the label-less template chosen
                    // in BuildAntGroupItems; the stylesheet's .ant-statusbar-isolate-container
                    // rules clear floats inside such a container.
                    return QtAntInput.AntStatusBar(htmlHelper, pi, attr, dtoType, isRequired);

                case DTOEditAttribute.ControlType.AntStrongStatusBar:
                    return QtAntInput.AntStrongStatusBar(htmlHelper, pi, attr, dtoType, isRequired);

                default:
                    // Any control type not listed falls back to an editable text box. HiddenField
                    // never reaches here, because GetPropertiesForGroup filters it out and
                    // BuildHiddenFields renders it instead.
                    return QtAntInput.AntStringText(htmlHelper, pi, attr, dtoType, false, isRequired);
            }
        }

        /// <summary>
        /// 获取表单分组列表
        /// </summary>
        private static List<string> GetFormGroups(Type dtoType)
        {
            // Collects distinct non-empty group names in the order first seen. Example: properties
            // A in 'Base', B ungrouped, C in 'Extra' and D in 'Base' give ['Base', 'Extra'].
            // Hidden fields count too, which is why the caller must handle groups that render
            // nothing. Contains uses ordinal, case-sensitive string equality, so 'base' and 'Base'
            // make two groups.
            var groups = new List<string>();
            // The same cached property list feeds GetPropertiesForGroup and BuildHiddenFields, so
            // all three see the same properties in the same order.
            var properties = dtoType.GetPropertyInfosFromCache();

            foreach (var prop in properties)
            {
                // Properties without a DTOEditAttribute yield null here and are ignored.
                var attr = prop.GetCustomAttributeEx<DTOEditAttribute>();
                
                if (attr != null && !string.IsNullOrEmpty(attr.GroupName) && !groups.Contains(attr.GroupName))
                {
                    groups.Add(attr.GroupName);
                }
            }

            return groups;
        }

        /// <summary>
        /// 根据分组名获取属性列表
        /// </summary>
        private static List<System.Reflection.PropertyInfo> GetPropertiesForGroup(Type dtoType, string groupName)
        {
            // Keeps properties that have a DTOEditAttribute and are not hidden fields, then
            // matches the group name. OrderBy is stable, so properties with equal SortID keep the
            // cached order: SortIDs 3, 1, 3 on X, Y, Z come out Y, X, Z. The attribute is fetched
            // again inside OrderBy; the filter has already guaranteed it is present.
            return dtoType.GetPropertyInfosFromCache()
                .Where(p =>
                {
                    var attr = p.GetCustomAttributeEx<DTOEditAttribute>();
                    // A property without DTOEditAttribute, or marked HiddenField, is excluded from
                    // every visible group.
                    if (attr == null || attr.CType == DTOEditAttribute.ControlType.HiddenField)
                        return false;

                    // An empty groupName is the flat-form request from BuildAntEditForm with
                    // innerForm true; it matches null and empty GroupName alike.
                    if (string.IsNullOrEmpty(groupName))
                        return string.IsNullOrEmpty(attr.GroupName);

                    // Any other name needs exact ordinal equality, the same comparison
                    // GetFormGroups used when collecting names.
                    return attr.GroupName == groupName;
                })
                .OrderBy(p => p.GetCustomAttributeEx<DTOEditAttribute>().SortID)
                .ToList();
        }

        /// <summary>
        /// 判断字段是否为必填
        /// </summary>
        private static bool IsFieldRequired(DTOEditAttribute attr)
        {
            // 目前采用前端交互式验证，不在编译时添加required属性
            // 通过JavaScript实现用户交互式验证
            return false;
        }

        /// <summary>
        /// 判断字段是否为必填（基于PropertyInfo）
        /// </summary>
        private static bool IsFieldRequired(System.Reflection.PropertyInfo propertyInfo)
        {
            // 检查是否有 Required 特性
            var requiredAttr = propertyInfo.GetCustomAttributeEx<System.ComponentModel.DataAnnotations.RequiredAttribute>("RequiredAttribute");
            // Required is decided only by a RequiredAttribute found through GetCustomAttributeEx
            // under the name 'RequiredAttribute'; DTOEditAttribute plays no part. The result
            // drives the label class, the error placeholder and the isRequired argument passed to
            // the renderer.
            return requiredAttr != null;
        }

        /// <summary>
        /// 构建隐藏字段
        /// </summary>
        private static string BuildHiddenFields(IHtmlHelper htmlHelper, Type dtoType)
        {
            // Writes one QtHidden input per HiddenField property, ordered by SortID and ignoring
            // GroupName. With no such properties the result is empty and the form has no hidden
            // inputs.
            var sb = new StringBuilder();
            var hiddenProperties = dtoType.GetPropertyInfosFromCache()
                .Where(p =>
                {
                    var attr = p.GetCustomAttributeEx<DTOEditAttribute>();
                    return attr != null && attr.CType == DTOEditAttribute.ControlType.HiddenField;
                })
                .OrderBy(p => p.GetCustomAttributeEx<DTOEditAttribute>().SortID);

            foreach (var pi in hiddenProperties)
            {
                var attr = pi.GetCustomAttributeEx<DTOEditAttribute>();
                // QtHidden receives the attribute as read, without the clone-and-translate step
                // used for visible items, so translateMap does not reach hidden fields.
                sb.Append(QtTextInput.QtHidden(htmlHelper, pi, attr));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 获取Ant风格的自定义样式
        /// </summary>
        private static string GetAntCustomStyle()
        {
            // Stylesheet emitted with every form. Layout rests on a CSS grid that fits as many
            // columns of at least 200px as the width allows, and uses exactly six from 1600px up.
            // Several rules match the script: .collapsed zeroes the content height for
            // toggleGroup, ant-required-empty draws the red border that validateRequiredField
            // toggles, and .ant-multiselect-dropdown is not scoped under the container because
            // initMultiSelect appends it to body with fixed positioning. Messages from other
            // validation frameworks are hidden with !important, so only the border highlight
            // shows.
            return @"
<style>
.ant-form-container {
    padding-top: 6px;
    background: #f5f5f5;
    max-width: 100%;
    min-height: auto;
    overflow: visible; /* 允许下拉框悬浮显示 */
}

/* Ant Design 卡片风格分组样式 */
.ant-collapse-group {
    margin-bottom: 12px;
    background: #fff;
    border: 1px solid #f0f0f0;
    border-radius: 8px;
    box-shadow: 0 1px 2px 0 rgba(0, 0, 0, 0.03), 0 1px 6px -1px rgba(0, 0, 0, 0.02), 0 2px 4px 0 rgba(0, 0, 0, 0.02);
    overflow: hidden;
    transition: box-shadow 0.3s ease;
}

.ant-collapse-group:hover {
    box-shadow: 0 2px 8px 0 rgba(0, 0, 0, 0.06), 0 1px 12px -1px rgba(0, 0, 0, 0.04), 0 4px 8px 0 rgba(0, 0, 0, 0.04);
}

.ant-collapse-header {
    display: flex;
    align-items: center;
    color: rgba(0, 0, 0, 0.85);
    font-size: 15px;
    font-weight: 600;
    line-height: 22px;
    user-select: none;
    padding: 16px 20px;
    transition: all 0.3s ease;
}

.ant-collapse-header:hover {
    color: #0bbab1;
}

/* 清理所有anticon伪元素，防止与SVG重叠 */
.anticon:before,
.anticon:after {
    display: none !important;
    content: none !important;
}

/* 简化的图标样式 */
.anticon {
    display: inline-block;
    color: inherit;
    font-style: normal;
    line-height: 1;
    text-align: center;
    text-transform: none;
    vertical-align: -0.125em;
    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
}

.anticon-down {
    width: 18px;
    height: 18px;
    background-image: url('data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMjQiIGhlaWdodD0iMjQiIHZpZXdCb3g9IjAgMCA0OCA0OCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj48cGF0aCBkPSJNMzYgMThMMjQgMzBMMTIgMTgiIHN0cm9rZT0iIzY2NiIgc3Ryb2tlLXdpZHRoPSI0IiBzdHJva2UtbGluZWNhcD0icm91bmQiIHN0cm9rZS1saW5lam9pbj0icm91bmQiLz48L3N2Zz4=');
    background-size: contain;
    background-repeat: no-repeat;
    background-position: center;
}

.anticon-down:before,
.anticon-down:after {
    display: none !important;
    content: none !important;
}

.anticon-right {
    width: 18px;
    height: 18px;
    background-image: url('data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMjQiIGhlaWdodD0iMjQiIHZpZXdCb3g9IjAgMCA0OCA0OCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj48cGF0aCBkPSJNMTkgMTJMMzEgMjRMMTkgMzYiIHN0cm9rZT0iIzY2NiIgc3Ryb2tlLXdpZHRoPSI0IiBzdHJva2UtbGluZWNhcD0icm91bmQiIHN0cm9rZS1saW5lam9pbj0icm91bmQiLz48L3N2Zz4=');
    background-size: contain;
    background-repeat: no-repeat;
    background-position: center;
}

.anticon-right:before,
.anticon-right:after {
    display: none !important;
    content: none !important;
}

.ant-collapse-arrow {
    display: inline-block;
    margin-right: 8px;
    transition: all 0.24s ease;
    vertical-align: middle;
    font-size: 0 !important;
    text-indent: -9999px;
    overflow: hidden;
}

.ant-collapse-title {
    font-weight: 500;
    cursor: pointer;
}

.ant-collapse-arrow {
    cursor: pointer;
}

.ant-collapse-content {
    padding: 12px 20px;
    background: #fff;
    overflow: visible; /* 允许下拉框悬浮显示 */
    transition: all 0.3s ease;
}

.ant-collapse-content.collapsed {
    max-height: 0;
    padding: 0 20px;
}

/* CSS Grid 布局 - 一行6个元素，自适应 */
.ant-form-grid {
    display: grid;
    grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));
    gap: 6px 20px;
    margin-bottom: 0;
}

/* 表单项样式 */
.ant-form-item {
    display: flex;
    flex-direction: column;
    min-width: 0; /* 防止内容溢出 */
    position: relative; /* 确保多选下拉框可以正确定位 */
}

.ant-form-item-label {
    margin-bottom: 4px;
    color: #7F7F7F;
    font-size: 14px;
    line-height: 1.5;
    font-weight: 500;
}

.ant-form-item-required::before {
    content: '*';
    color: #ff4d4f;
    margin-right: 4px;
}

.ant-form-item-control {
    flex: 1;
}

/* 输入控件统一样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-input, 
.ant-form-container .ant-input-number, 
.ant-form-container .ant-select, 
.ant-form-container .ant-picker {
    width: 100%;
    height: 30px;
    padding: 4px 11px;
    border: 1px solid #d9d9d9;
    border-radius: 6px;
    background: #fff;
    font-size: 14px;
    transition: border-color 0.2s, box-shadow 0.2s;
    box-sizing: border-box;
}

.ant-form-container .ant-input:focus, 
.ant-form-container .ant-input-number:focus, 
.ant-form-container .ant-select:focus,
.ant-form-container .ant-picker:focus {
    border-color: #0bbab1;
    box-shadow: 0 0 0 2px rgba(11, 186, 177, 0.2);
    outline: none;
}

.ant-form-container .ant-input:disabled, 
.ant-form-container .ant-input-number:disabled, 
.ant-form-container .ant-select:disabled,
.ant-form-container .ant-picker:disabled {
    background-color: #f5f5f5;
    color: rgba(0,0,0,0.25);
    cursor: not-allowed;
}

/* 文本域样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-textarea {
    width: 100%;
    min-height: 64px;
    padding: 6px 11px;
    border: 1px solid #d9d9d9;
    border-radius: 6px;
    background: #fff;
    font-size: 14px;
    resize: vertical;
    transition: border-color 0.2s, box-shadow 0.2s;
    box-sizing: border-box;
}

.ant-form-container .ant-textarea:focus {
    border-color: #0bbab1;
    box-shadow: 0 0 0 2px rgba(11, 186, 177, 0.2);
    outline: none;
}

/* 复选框样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-checkbox {
    width: 16px;
    height: 16px;
    margin-right: 8px;
    accent-color: #0bbab1;
}

/* 多选下拉框样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-select-multiple {
    width: 100%;
    min-height: 30px;
    padding: 4px 8px;
    border: 1px solid #d9d9d9;
    border-radius: 6px;
    background: #fff;
    font-size: 14px;
    transition: border-color 0.2s, box-shadow 0.2s;
    box-sizing: border-box;
}

.ant-form-container .ant-select-multiple:focus {
    border-color: #0bbab1;
    box-shadow: 0 0 0 2px rgba(11, 186, 177, 0.2);
    outline: none;
}

.ant-form-container .ant-select-multiple:disabled {
    background-color: #f5f5f5;
    color: rgba(0,0,0,0.25);
    cursor: not-allowed;
}

.ant-form-container .ant-select-multiple option {
    padding: 4px 8px;
    font-size: 14px;
}

.ant-form-container .ant-select-multiple option:checked {
    background-color: #0bbab1;
    color: #fff;
}

/* 多选标签容器 - 限制在Ant表单容器内 */
.ant-form-container .ant-multiselect-container {
    position: relative;
    width: 100%;
}

.ant-form-container .ant-multiselect-button {
    width: 100%;
    min-height: 30px;
    padding: 4px 30px 4px 11px;
    border: 1px solid #d9d9d9;
    border-radius: 6px;
    background: #fff;
    font-size: 14px;
    text-align: left;
    cursor: pointer;
    transition: border-color 0.2s, box-shadow 0.2s;
    box-sizing: border-box;
    display: flex;
    align-items: center;
    flex-wrap: wrap;
    gap: 4px;
}

.ant-form-container .ant-multiselect-button:hover {
    border-color: #0bbab1;
}

.ant-form-container .ant-multiselect-button:focus {
    border-color: #0bbab1;
    box-shadow: 0 0 0 2px rgba(11, 186, 177, 0.2);
    outline: none;
}

.ant-form-container .ant-multiselect-button.ant-required-empty {
    border-color: #ff7875 !important;
    box-shadow: none !important;
}

.ant-form-container .ant-multiselect-button.ant-required-empty:focus {
    border-color: #ff7875 !important;
    box-shadow: 0 0 0 2px rgba(255, 120, 117, 0.2) !important;
}

.ant-form-container .ant-multiselect-button.ant-multiselect-disabled {
    background-color: #f5f5f5;
    color: rgba(0,0,0,0.25);
    cursor: not-allowed;
}

.ant-form-container .ant-multiselect-arrow {
    position: absolute;
    right: 8px;
    top: 50%;
    transform: translateY(-50%);
    width: 12px;
    height: 12px;
    background-image: url('data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMjQiIGhlaWdodD0iMjQiIHZpZXdCb3g9IjAgMCA0OCA0OCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj48cGF0aCBkPSJNMzYgMThMMjQgMzBMMTIgMTgiIHN0cm9rZT0iIzY2NiIgc3Ryb2tlLXdpZHRoPSI0IiBzdHJva2UtbGluZWNhcD0icm91bmQiIHN0cm9rZS1saW5lam9pbj0icm91bmQiLz48L3N2Zz4=');
    background-size: contain;
    background-repeat: no-repeat;
    background-position: center;
    transition: transform 0.2s;
}

.ant-form-container .ant-multiselect-arrow.ant-multiselect-open {
    transform: translateY(-50%) rotate(180deg);
}

.ant-form-container .ant-multiselect-tag {
    display: inline-flex;
    align-items: center;
    padding: 0 4px 0 8px;
    height: 22px;
    background: #f5f5f5;
    border: 1px solid #d9d9d9;
    border-radius: 2px;
    font-size: 12px;
    color: rgba(0, 0, 0, 0.85);
    line-height: 20px;
    max-width: 100%;
}

.ant-form-container .ant-multiselect-remaining-tag {
    padding: 0 8px;
    background: #e6f7ff;
    border-color: #0bbab1;
    color: #0bbab1;
    font-weight: 500;
}

.ant-form-container .ant-multiselect-tag-text {
    overflow: hidden;
    text-overflow: ellipsis;
    white-space: nowrap;
    max-width: 150px;
}

.ant-form-container .ant-multiselect-tag-close {
    margin-left: 4px;
    padding: 0;
    width: 14px;
    height: 14px;
    border: none;
    background: none;
    cursor: pointer;
    font-size: 10px;
    line-height: 1;
    color: rgba(0, 0, 0, 0.45);
    transition: color 0.2s;
}

.ant-form-container .ant-multiselect-tag-close:hover {
    color: rgba(0, 0, 0, 0.85);
}

.ant-form-container .ant-multiselect-placeholder {
    color: #bfbfbf;
    font-size: 14px;
}

/* 多选下拉菜单样式 - 不限制在容器内，因为它是append到body的 */
.ant-multiselect-dropdown {
    position: fixed;
    z-index: 9999;
    background: #fff;
    border: 1px solid #d9d9d9;
    border-radius: 6px;
    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.15);
    max-height: 200px;
    overflow-y: auto;
    margin-top: 4px;
}

.ant-multiselect-option {
    padding: 8px 12px;
    cursor: pointer;
    font-size: 14px;
    transition: background-color 0.2s;
    display: flex;
    align-items: center;
}

.ant-multiselect-option:hover {
    background-color: #f5f5f5;
}

.ant-multiselect-option.ant-multiselect-option-selected {
    background-color: #e6f7ff;
    color: #0bbab1;
}

.ant-multiselect-option-checkbox {
    margin-right: 8px;
    width: 16px;
    height: 16px;
    accent-color: #0bbab1;
}

/* 标签显示样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-typography {
    padding: 6px 0;
    font-size: 14px;
    color: #1f1f1f;
    word-break: break-all;
}

/* 错误信息样式 */
.ant-form-item-explain-error {
    color: #ff4d4f;
    font-size: 12px;
    margin-top: 4px;
    line-height: 1.4;
}

/* 必填字段验证样式 - 限制在Ant表单容器内 */
.ant-form-container .ant-input.ant-required-empty,
.ant-form-container .ant-input-number.ant-required-empty,
.ant-form-container .ant-select.ant-required-empty,
.ant-form-container .ant-picker.ant-required-empty,
.ant-form-container .ant-textarea.ant-required-empty,
.ant-form-container .ant-select-multiple.ant-required-empty {
    border-color: #ff7875 !important;
    box-shadow: none !important;
}

.ant-form-container .ant-input.ant-required-empty:focus,
.ant-form-container .ant-input-number.ant-required-empty:focus,
.ant-form-container .ant-select.ant-required-empty:focus,
.ant-form-container .ant-picker.ant-required-empty:focus,
.ant-form-container .ant-textarea.ant-required-empty:focus,
.ant-form-container .ant-select-multiple.ant-required-empty:focus {
    border-color: #ff7875 !important;
    box-shadow: 0 0 0 2px rgba(255, 120, 117, 0.2) !important;
}

/* 隐藏所有验证弹窗 */
.k-invalid-msg,
.k-tooltip-validation,
.field-validation-error,
.validation-summary-errors,
span[data-valmsg-for],
.ant-form-item-explain-error {
    display: none !important;
}

/* 移除Kendo验证样式 - 限制在Ant表单容器内 */
.ant-form-container .k-invalid {
    border-color: #ff7875 !important;
    box-shadow: none !important;
}

.ant-form-container .k-invalid:focus {
    border-color: #ff7875 !important;
    box-shadow: 0 0 0 2px rgba(255, 120, 117, 0.2) !important;
}

/* PC端专用样式 */

/* 长文本控件占满整行 */
.ant-form-item[propName*=""DESC""],
.ant-form-item[propName*=""REMARK""],
.ant-form-item[propName*=""NOTE""] {
    grid-column: 1 / -1;
}

/* 超宽屏幕限制每行最多6个 */
@media (min-width: 1600px) {
    .ant-form-grid {
        grid-template-columns: repeat(6, 1fr);
    }
}

/* 状态图专用样式 - 平衡隔离与显示 */
.ant-form-item-statusbar {
    grid-column: 1 / -1 !important;
    width: 100% !important;
    margin-bottom: 16px;
    position: relative !important;
    overflow: visible !important; /* 确保状态图不被截断 */
}

.ant-form-item-statusbar .ant-form-item-control {
    width: 100% !important;
    position: relative !important;
}

/* 状态图隔离容器 - 温和的隔离策略 */
.ant-statusbar-isolate-container {
    width: 100%;
    position: relative !important;
    display: block !important;
    overflow: visible !important; /* 允许内容自然溢出，不产生滚动条 */
    /* 移除过于严格的隔离 */
}

/* 保持原有浮动但限制在容器内 */
.ant-statusbar-isolate-container .img_bar_line,
.ant-statusbar-isolate-container .img_bar_line_light,
.ant-statusbar-isolate-container .img_bar_line_wms,
.ant-statusbar-isolate-container .img_bar_line_light_wms,
.ant-statusbar-isolate-container .img_bar_line_march_wms {
    /* 保持原始的浮动布局以确保正确显示 */
    float: left !important;
    display: block !important;
    vertical-align: top !important;
    margin-right: 0 !important;
    /* 确保状态图项不会被截断 */
    flex-shrink: 0 !important;
    min-width: fit-content !important;
}

/* 确保容器能够包含浮动元素 */
.ant-statusbar-isolate-container::after {
    content: '';
    display: table;
    clear: both;
}

/* 隐藏字段安全处理 */
.ant-statusbar-isolate-container input[type=""hidden""] {
    position: absolute !important;
    left: -9999px !important;
    top: 0 !important;
    width: 1px !important;
    height: 1px !important;
    overflow: hidden !important;
    visibility: hidden !important;
}

/* 保留但隐藏原始清理div，避免影响外部 */
.ant-statusbar-isolate-container > div[style*=""clear:both""] {
    display: block !important;
    clear: both !important;
    height: 0 !important;
    line-height: 0 !important;
    font-size: 0 !important;
    overflow: hidden !important;
}

/* 防止状态图浮动影响后续元素 */
.ant-form-item-statusbar {
    overflow: visible !important; /* 允许状态图内容自然显示，不产生滚动条 */
}

/* 确保状态图后的元素不受影响 */
.ant-form-item-statusbar + * {
    clear: both !important;
}

</style>";
        }

        /// <summary>
        /// 获取焦点脚本
        /// </summary>
        private static string GetFocusScript()
        {
            // Client half of the form, started on DOM ready. It silences other validators through
            // a MutationObserver, a 100 ms sweep and, when Kendo is loaded, a validate that
            // returns true. It reapplies collapsed groups saved under localStorage key
            // qtant_collapse_states, wires required-field checks, focuses the first editable input
            // in an open group, and maps Ctrl+E and Ctrl+Q to expand-all and collapse-all. A
            // required field is marked empty only after the user touches it, unless forced:
            // window.Quantum.ValidateAntMustInput(formId) forces it, returns false on any empty
            // field and scrolls to the first one.
            return @"
<script>
// QtAntForm 折叠功能命名空间
window.QtAntForm = window.QtAntForm || {};

// 禁用默认验证框架
QtAntForm.disableDefaultValidation = function() {
    // 禁用HTML5表单验证
    $('.ant-form-container form').attr('novalidate', 'novalidate');
    
    // 移除现有的验证消息
    $('.k-invalid-msg, .k-tooltip-validation, .field-validation-error, span[data-valmsg-for]').remove();
    
    // 监听并阻止验证消息的创建
    var observer = new MutationObserver(function(mutations) {
        mutations.forEach(function(mutation) {
            mutation.addedNodes.forEach(function(node) {
                if (node.nodeType === 1) { // Element node
                    var $node = $(node);
                    if ($node.hasClass('k-invalid-msg') || 
                        $node.hasClass('k-tooltip-validation') || 
                        $node.hasClass('field-validation-error') ||
                        $node.attr('data-valmsg-for')) {
                        $node.remove();
                    }
                    // 检查子节点
                    $node.find('.k-invalid-msg, .k-tooltip-validation, .field-validation-error, [data-valmsg-for]').remove();
                }
            });
        });
    });
    
    // 开始观察DOM变化
    observer.observe(document.body, {
        childList: true,
        subtree: true
    });
    
    // 禁用Kendo验证器
    if (window.kendo && kendo.ui && kendo.ui.Validator) {
        var originalValidate = kendo.ui.Validator.prototype.validate;
        kendo.ui.Validator.prototype.validate = function() {
            return true; // 总是返回验证通过
        };
    }
    
    // 定期清理验证消息
    setInterval(function() {
        $('.k-invalid-msg, .k-tooltip-validation, .field-validation-error, [data-valmsg-for]').remove();
        // 移除k-invalid类，使用我们自己的样式
        $('.k-invalid').removeClass('k-invalid');
    }, 100);
    
    // 阻止表单的默认验证行为（仅禁用HTML5验证）
    $(document).on('submit', '.ant-form-container form', function(e) {
        // 阻止HTML5验证
        e.target.setAttribute('novalidate', 'novalidate');
    });
    

};

// 必填字段验证
QtAntForm.validateRequiredField = function(input, forceValidate) {
    var $input = $(input);
    var value = $input.val();
    var isEmpty = false;
    
    // 检查是否已经交互过或强制验证
    var hasInteracted = $input.data('has-interacted') || forceValidate;
    if (!hasInteracted) {
        return; // 如果没有交互过且不是强制验证，则不执行验证
    }
    
    // 判断是否为空
    if (input.type === 'checkbox') {
        isEmpty = !input.checked;
    } else if (input.tagName.toLowerCase() === 'select') {
        if ($input.attr('multiple')) {
            // 多选下拉框：检查是否有有效选择
            var selectedValues = [];
            if (value) {
                if (Array.isArray(value)) {
                    // jQuery多选返回的数组
                    selectedValues = value.filter(function(v) { return v && v.trim() !== ''; });
                } else if (typeof value === 'string') {
                    // 字符串格式的多选值
                    selectedValues = value.split(',').filter(function(v) { return v && v.trim() !== ''; });
                }
            }
            isEmpty = selectedValues.length === 0;
        } else {
            // 单选下拉框
            isEmpty = !value || value === '' || value === ' ';
        }
    } else {
        isEmpty = !value || value.toString().trim() === '';
    }
    
    // 添加或移除验证样式
    if (isEmpty) {
        $input.addClass('ant-required-empty');
    } else {
        $input.removeClass('ant-required-empty');
    }
};

// 批量验证所有必填字段
QtAntForm.validateAllRequiredFields = function(formSelector, forceValidate) {
    var hasErrors = false;
    var form = formSelector ? $(formSelector) : $('.ant-form-container');
    
    form.find('[required]').each(function() {
        // 如果是强制验证，先标记为已交互
        if (forceValidate) {
            $(this).data('has-interacted', true);
        }
        QtAntForm.validateRequiredField(this, forceValidate);
        if ($(this).hasClass('ant-required-empty')) {
            hasErrors = true;
        }
    });
    
    // 同步多选下拉框的样式
    if (forceValidate) {
        form.find('select[multiple][required]').each(function() {
            var $select = $(this);
            var selectId = $select.attr('id');
            if (selectId && selectId.startsWith('multi_')) {
                var fieldName = selectId.replace('multi_', '');
                var $button = $select.siblings('.ant-multiselect-container').find('.ant-multiselect-button');
                if ($select.hasClass('ant-required-empty')) {
                    $button.addClass('ant-required-empty');
                } else {
                    $button.removeClass('ant-required-empty');
                }
            }
        });
    }
    
    return !hasErrors;
};

// 初始化必填字段监听
QtAntForm.initRequiredFieldValidation = function() {
    // 为所有必填字段添加事件监听
    $(document).on('focus input change click', '[required]', function() {
        // 标记用户已与此控件交互
        $(this).data('has-interacted', true);
        // 立即移除任何可能出现的验证消息
        $('.k-invalid-msg, .k-tooltip-validation').remove();
        $(this).removeClass('k-invalid');
    });
    
    // 失焦时验证（如果已交互过）
    $(document).on('blur', '[required]', function() {
        QtAntForm.validateRequiredField(this);
        // 确保没有验证弹窗
        setTimeout(function() {
            $('.k-invalid-msg, .k-tooltip-validation').remove();
        }, 10);
    });
    
    // 输入变化时验证（如果已交互过）
    $(document).on('input change', '[required]', function() {
        QtAntForm.validateRequiredField(this);
        // 立即移除验证消息
        $('.k-invalid-msg, .k-tooltip-validation').remove();
        $(this).removeClass('k-invalid');
    });
    
    // 多选下拉框特殊处理
    $(document).on('change', 'select[multiple][required]', function() {
        $(this).data('has-interacted', true);
        QtAntForm.validateRequiredField(this);
        $('.k-invalid-msg, .k-tooltip-validation').remove();
    });
};

// 数字输入框失焦验证
QtAntForm.validateNumericInput = function(input) {
    var value = input.value;
    var $input = $(input);
    
    // 如果输入为空，不处理
    if (value === '' || value === null || value === undefined) {
        return;
    }
    
    // 检查是否为有效数字
    var numValue = parseFloat(value);
    var isValid = !isNaN(numValue) && isFinite(numValue);
    
    // 检查最小值限制
    var minValue = $input.attr('min');
    if (isValid && minValue !== undefined && minValue !== '' && numValue < parseFloat(minValue)) {
        isValid = false;
    }
    
    // 检查最大值限制  
    var maxValue = $input.attr('max');
    if (isValid && maxValue !== undefined && maxValue !== '' && numValue > parseFloat(maxValue)) {
        isValid = false;
    }
    
    // 检查步长（小数位数）
    var step = $input.attr('step');
    if (isValid && step !== undefined && step !== '' && step !== 'any') {
        var stepValue = parseFloat(step);
        if (!isNaN(stepValue)) {
            var remainder = numValue % stepValue;
            if (Math.abs(remainder) > 0.0001 && Math.abs(stepValue) - Math.abs(remainder) > 0.0001) { // 允许浮点数精度误差
                isValid = false;
            }
        }
    }
    
    // 如果不合规，设置为0并触发change事件
    if (!isValid) {
        // 获取默认值，如果没有默认值则使用0
        var defaultValue = $input.data('default-value') || '0';
        input.value = defaultValue;
        
        // 标记为已交互，以便触发必填验证
        if ($input.attr('required')) {
            $input.data('has-interacted', true);
            QtAntForm.validateRequiredField(input);
        }
        
        $input.trigger('change');
        // 移除可能的验证错误样式
        $input.removeClass('k-invalid');
        $('.k-invalid-msg, .k-tooltip-validation').remove();
        // 确保没有验证提示
        setTimeout(function() {
            $('.k-invalid-msg, .k-tooltip-validation').remove();
        }, 10);
    }
};

// 多选控件功能
QtAntForm.initMultiSelect = function(fieldName, maxSelected, width, isReadonly) {
    var $multiSelect = $('#multi_' + fieldName);
    var $hiddenInput = $('#' + fieldName);
    var $container = $multiSelect.parent();
    
    if ($multiSelect.length === 0 || $hiddenInput.length === 0) return;
    
    // 创建自定义多选UI
    var $customContainer = $('<div class=""ant-multiselect-container""></div>');
    var $button = $('<div class=""ant-multiselect-button"" tabindex=""0""></div>');
    var $arrow = $('<span class=""ant-multiselect-arrow""></span>');
    var $dropdown = $('<div class=""ant-multiselect-dropdown"" style=""display: none; position: fixed;""></div>');
    
    $customContainer.append($button).append($arrow);
    
    // 下拉框添加到body以确保完全悬浮
    $('body').append($dropdown);
    
    // 隐藏原始select
    $multiSelect.hide();
    $multiSelect.after($customContainer);
    
    // 如果是只读状态
    if (isReadonly) {
        $button.addClass('ant-multiselect-disabled');
        $customContainer.css('pointer-events', 'none');
    }
    
    // 渲染下拉选项
    function renderDropdownOptions() {
        $dropdown.empty();
        $multiSelect.find('option').each(function() {
            var $option = $(this);
            var value = $option.val();
            var text = $option.text();
            
            if (value === '') return; // 跳过空选项
            
            var isSelected = $option.is(':selected');
            var $dropdownOption = $('<div class=""ant-multiselect-option' + 
                (isSelected ? ' ant-multiselect-option-selected' : '') + '""></div>');
            
            var $checkbox = $('<input type=""checkbox"" class=""ant-multiselect-option-checkbox""' + 
                (isSelected ? ' checked' : '') + ' />');
            var $label = $('<span></span>').text(text);
            
            $dropdownOption.append($checkbox).append($label);
            $dropdownOption.data('value', value);
            $dropdownOption.data('text', text);
            
            $dropdown.append($dropdownOption);
        });
    }
    
    // 更新按钮显示
    function updateButtonDisplay() {
        var selectedOptions = $multiSelect.find('option:selected');
        var selectedValues = [];
        var selectedTexts = [];
        
        selectedOptions.each(function() {
            var $option = $(this);
            if ($option.val() !== '') {
                selectedValues.push($option.val());
                selectedTexts.push($option.text());
            }
        });
        
        $hiddenInput.val(selectedValues.join(',')).trigger('change');
        
        // 触发必填验证
        if ($multiSelect.attr('required')) {
            // 标记已交互
            $multiSelect.data('has-interacted', true);
            QtAntForm.validateRequiredField($multiSelect[0]);
            // 同步样式到自定义按钮
            if ($multiSelect.hasClass('ant-required-empty')) {
                $button.addClass('ant-required-empty');
            } else {
                $button.removeClass('ant-required-empty');
            }
        }
        
        $button.empty();
        
        if (selectedTexts.length === 0) {
            $button.append('<span class=""ant-multiselect-placeholder"">请选择</span>');
        } else if (selectedTexts.length <= 2) {
            // 显示标签
            selectedTexts.forEach(function(text, index) {
                var $tag = $('<span class=""ant-multiselect-tag""></span>');
                var $tagText = $('<span class=""ant-multiselect-tag-text""></span>').text(text);
                var $closeBtn = $('<button type=""button"" class=""ant-multiselect-tag-close"">×</button>');
                
                $closeBtn.data('value', selectedValues[index]);
                $tag.append($tagText).append($closeBtn);
                $button.append($tag);
            });
        } else {
            // 显示前2个标签 + 剩余数量
            for (var i = 0; i < 2; i++) {
                var $tag = $('<span class=""ant-multiselect-tag""></span>');
                var $tagText = $('<span class=""ant-multiselect-tag-text""></span>').text(selectedTexts[i]);
                var $closeBtn = $('<button type=""button"" class=""ant-multiselect-tag-close"">×</button>');
                
                $closeBtn.data('value', selectedValues[i]);
                $tag.append($tagText).append($closeBtn);
                $button.append($tag);
            }
            // 添加 +x 标签
            var remainingCount = selectedTexts.length - 2;
            var $remainingTag = $('<span class=""ant-multiselect-tag ant-multiselect-remaining-tag"">+' + remainingCount + '</span>');
            $button.append($remainingTag);
        }
    }
    
    // 初始化显示
    renderDropdownOptions();
    updateButtonDisplay();
    
    // 更新下拉框位置
    function updateDropdownPosition() {
        var buttonRect = $button[0].getBoundingClientRect();
        var windowHeight = $(window).height();
        var windowScrollTop = $(window).scrollTop();
        
        // 计算下拉框应该出现的位置
        var top = buttonRect.bottom + window.pageYOffset;
        var left = buttonRect.left + window.pageXOffset;
        var width = buttonRect.width;
        
        // 检查是否超出视窗底部，如果是则向上显示
        if (buttonRect.bottom + 200 > windowHeight) {
            top = buttonRect.top + window.pageYOffset - 200;
        }
        
        $dropdown.css({
            position: 'fixed',
            top: (top - window.pageYOffset) + 'px',
            left: buttonRect.left + 'px',
            width: width + 'px',
            'min-width': width + 'px'
        });
    }
    
    // 点击选项
    $dropdown.on('click', '.ant-multiselect-option', function(e) {
        e.stopPropagation();
        
        var $option = $(this);
        var value = $option.data('value');
        var $checkbox = $option.find('.ant-multiselect-option-checkbox');
        var $originalOption = $multiSelect.find('option[value=""' + value + '""]');
        
        var isSelected = $checkbox.is(':checked');
        var currentSelectedCount = $multiSelect.find('option:selected').length;
        
        // 检查最大选择数
        if (!isSelected && maxSelected > 0 && currentSelectedCount >= maxSelected) {
            alert('最多只能选择 ' + maxSelected + ' 项');
            return;
        }
        
        // 切换选择状态
        $checkbox.prop('checked', !isSelected);
        $originalOption.prop('selected', !isSelected);
        $option.toggleClass('ant-multiselect-option-selected', !isSelected);
        
        updateButtonDisplay();
    });
    
    // 点击标签关闭按钮
    $button.on('click', '.ant-multiselect-tag-close', function(e) {
        e.stopPropagation();
        
        var value = $(this).data('value');
        var $originalOption = $multiSelect.find('option[value=""' + value + '""]');
        var $dropdownOption = $dropdown.find('.ant-multiselect-option').filter(function() {
            return $(this).data('value') === value;
        });
        
        $originalOption.prop('selected', false);
        $dropdownOption.removeClass('ant-multiselect-option-selected');
        $dropdownOption.find('.ant-multiselect-option-checkbox').prop('checked', false);
        
        updateButtonDisplay();
    });
    
    // 窗口滚动和大小调整时更新位置
    function onWindowEvent() {
        if ($dropdown.is(':visible')) {
            updateDropdownPosition();
        }
    }
    
    // 显示下拉框时绑定事件，隐藏时解绑
    function showDropdown() {
        updateDropdownPosition();
        $dropdown.show();
        $arrow.addClass('ant-multiselect-open');
        $(window).on('scroll.multiselect resize.multiselect', onWindowEvent);
    }
    
    function hideDropdown() {
        $dropdown.hide();
        $arrow.removeClass('ant-multiselect-open');
        $(window).off('scroll.multiselect resize.multiselect');
    }
    
    // 更新按钮点击事件
    $button.off('click').on('click', function(e) {
        if (isReadonly) return;
        e.stopPropagation();
        
        // 标记已交互
        if ($multiSelect.attr('required')) {
            $multiSelect.data('has-interacted', true);
        }
        
        var isVisible = $dropdown.is(':visible');
        hideDropdown(); // 先隐藏所有下拉框
        $('.ant-multiselect-arrow').removeClass('ant-multiselect-open');
        
        if (!isVisible) {
            showDropdown();
        }
    });
    
    // 点击其他地方关闭下拉框
    $(document).on('click.multiselect-' + fieldName, function() {
        hideDropdown();
    });
    
    // 阻止下拉框内的点击事件冒泡
    $dropdown.on('click', function(e) {
        e.stopPropagation();
    });
    
    // 键盘支持
    $button.on('keydown', function(e) {
        if (e.key === 'Enter' || e.key === ' ') {
            e.preventDefault();
            $button.click();
        }
    });
    
    // 清理函数（组件销毁时调用）
    $customContainer.data('cleanup', function() {
        hideDropdown();
        $(document).off('click.multiselect-' + fieldName);
        $dropdown.remove();
    });
};

// 清理所有多选控件
QtAntForm.cleanupAllMultiSelect = function() {
    $('.ant-multiselect-container').each(function() {
        var cleanup = $(this).data('cleanup');
        if (cleanup) cleanup();
    });
};

// 页面卸载时清理
$(window).on('beforeunload', QtAntForm.cleanupAllMultiSelect);

// 切换分组展开/收起
QtAntForm.toggleGroup = function(groupId) {
    var content = document.getElementById('group-content-' + groupId);
    var arrow = document.querySelector('[data-group=""' + groupId + '""] .ant-collapse-arrow');
    
    if (!content || !arrow) return;
    
    var isCollapsed = content.classList.contains('collapsed');
    
    if (isCollapsed) {
        // 展开
        content.classList.remove('collapsed');
        arrow.classList.remove('anticon-right');
        arrow.classList.add('anticon-down');
    } else {
        // 收起
        content.classList.add('collapsed');
        arrow.classList.remove('anticon-down');
        arrow.classList.add('anticon-right');
    }
    
    // 保存折叠状态到localStorage
    QtAntForm.saveCollapseState(groupId, !isCollapsed);
};

// 保存折叠状态
QtAntForm.saveCollapseState = function(groupId, isCollapsed) {
    try {
        var states = JSON.parse(localStorage.getItem('qtant_collapse_states') || '{}');
        states[groupId] = isCollapsed;
        localStorage.setItem('qtant_collapse_states', JSON.stringify(states));
    } catch (e) {
        console.warn('无法保存折叠状态:', e);
    }
};

// 恢复折叠状态
QtAntForm.restoreCollapseStates = function() {
    try {
        var states = JSON.parse(localStorage.getItem('qtant_collapse_states') || '{}');
        Object.keys(states).forEach(function(groupId) {
            var isCollapsed = states[groupId];
            var content = document.getElementById('group-content-' + groupId);
            var arrow = document.querySelector('[data-group=""' + groupId + '""] .ant-collapse-arrow');
            
            if (content && arrow && isCollapsed) {
                content.classList.add('collapsed');
                arrow.classList.remove('anticon-down');
                arrow.classList.add('anticon-right');
            }
        });
    } catch (e) {
        console.warn('无法恢复折叠状态:', e);
    }
};

// 展开所有分组
QtAntForm.expandAll = function() {
    document.querySelectorAll('.ant-collapse-content').forEach(function(content) {
        content.classList.remove('collapsed');
    });
    document.querySelectorAll('.ant-collapse-arrow').forEach(function(arrow) {
        arrow.classList.remove('anticon-right');
        arrow.classList.add('anticon-down');
    });
    localStorage.removeItem('qtant_collapse_states');
};

// 收起所有分组
QtAntForm.collapseAll = function() {
    document.querySelectorAll('.ant-collapse-content').forEach(function(content) {
        content.classList.add('collapsed');
    });
    document.querySelectorAll('.ant-collapse-arrow').forEach(function(arrow) {
        arrow.classList.remove('anticon-down');
        arrow.classList.add('anticon-right');
    });
    
    // 保存所有分组为收起状态
    var states = {};
    document.querySelectorAll('.ant-collapse-group').forEach(function(item) {
        var groupId = item.getAttribute('data-group');
        if (groupId) states[groupId] = true;
    });
    localStorage.setItem('qtant_collapse_states', JSON.stringify(states));
};

$(function() {
    // 初始化时设置默认状态（所有分组展开，使用down图标）
    // 默认已经是anticon-down，不需要特别处理
    
    // 禁用所有现有的验证框架
    QtAntForm.disableDefaultValidation();
    
    // 恢复保存的折叠状态
    QtAntForm.restoreCollapseStates();
    
    // 初始化必填字段验证
    QtAntForm.initRequiredFieldValidation();
    
    // 延迟清理确保所有验证消息都被移除
    setTimeout(function() {
        $('.k-invalid-msg, .k-tooltip-validation, .field-validation-error, [data-valmsg-for]').remove();
        $('.k-invalid').removeClass('k-invalid');
    }, 200);
    
    // 自动聚焦到第一个可输入的控件（在展开的分组中）
    var firstInput = $('.ant-form-container .ant-collapse-content:not(.collapsed) .ant-input:not([readonly]):not([disabled])').first();
    if (firstInput.length > 0) {
        firstInput.focus();
    }
    
    // 键盘快捷键支持
    $(document).on('keydown', function(e) {
        // Ctrl + E: 展开所有
        if (e.ctrlKey && e.key === 'e') {
            e.preventDefault();
            QtAntForm.expandAll();
        }
        // Ctrl + Q: 收起所有
        if (e.ctrlKey && e.key === 'q') {
            e.preventDefault();
            QtAntForm.collapseAll();
        }
    });
});

// 确保Quantum命名空间存在
if (!window.Quantum) {
    window.Quantum = {};
}

// 公共方法：手动触发表单验证（强制验证所有必填字段）
window.Quantum.ValidateAntMustInput = function(formId) {
    var formSelector = formId ? '#' + formId : '.ant-form-container';
    var isValid = QtAntForm.validateAllRequiredFields(formSelector, true);
    
    // 如果验证失败，滚动到第一个错误字段
    if (!isValid) {
        var form = $(formSelector);
        var firstError = form.find('.ant-required-empty:visible').first();
        if (firstError.length > 0) {
            firstError[0].scrollIntoView({ behavior: 'smooth', block: 'center' });
            setTimeout(function() {
                firstError.focus();
            }, 300);
        }
    }
    
    return isValid;
};
</script>";
        }
    }
}
