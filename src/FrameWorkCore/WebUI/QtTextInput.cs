/*
 * Builds form-control markup as HTML strings for Razor views: text boxes, passwords, textareas,
 * numeric and date inputs, dropdowns, multi-selects, cascaders, autocompletes, address pickers,
 * checkboxes, labels and hidden fields. Each control has public overloads that take an explicit
 * name and value, and internal overloads that take a PropertyInfo and a DTOEditAttribute. The
 * internal overloads read the current value through BaseExtention.GetModelDataByPropertyName and
 * derive a ValidateRule from the property's attributes. Both kinds feed shared builders such as
 * CreateInputHtml, InternalQtStringText, DropDownList and InternalQtNumericText. The markup
 * includes inline scripts that start client-side widgets by element id, so ids and the selectors
 * in the scripts must stay in step. A null ViewData.Model is what picks defaults for a new record,
 * and it also skips the AddOnly read-only rule.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Document;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ShortCode;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;
using Quantum.FrameWorkCore.WebUI.UDF;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.Core.StandardLib.WebUI.QtTextInputStandard;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.Core.StandardLib.Utility;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Stateless extension class; the only shared data is the constant script and markup templates
    /// below, which each method copies and fills with string Replace.
    /// </summary>
    public static class QtTextInput
    {
        /// <summary>
        /// City-picker start-up script with #Name# placeholders that InternalQtAddress fills. The
        /// selector is written "##ID#", so once #ID# is replaced by a name such as "addr" it
        /// becomes the jQuery id selector "#addr".
        /// </summary>
        const string JsAddressTemplate = @"<script>$(function() {
            $(""##ID#"").citypicker({
                    placeholder: '#CityPickerPlaceholderText#',
                    clearText:'#CityPickerClearText#',
                    provinceText:'#CityPickerProvinceText#',
                    cityText:'#CityPickerCityText#',
                    districtText:'#CityPickerDistrictText#',
                    streetText:'#CityPickerStreetText#',
                    searchPlaceholderText:'#CityPickerSearchPlaceholderText#',
                    quickQueryText:'#CityPickerQuickQueryText#',
                    provinceByID: ""#Province#"",
                    cityByID: ""#City#"",
                    districtByID: ""#District#"",
                    streetByID: ""#Street#"",
                    requestLevel: ""#RequestLevel#"",
                    url: ""#URL#"",
                    defaultValueID:""#DefaultValueID#""
                });
            });</script>";
        /// <summary>
        /// layui cascader start-up script with $Name$ placeholders. $JsonData$, $defaultValue$,
        /// $readonly$, $isMultiple$ and $checkStrictly$ go in without quotes, so whatever replaces
        /// them must already be a valid JavaScript expression or literal.
        /// </summary>
        const string JsInitCascadeMultiselectTemplate = @"
                <script type='text/javascript'>
                    layui.use(['layCascader'],            function () {
                        var layCascader = layui.layCascader;
                        layCascader({
                            elem: '#$ID$',
                            clearable: true,
                            options: $JsonData$,
                            showAllLevels: false,
                            collapseTags: true,
                            disabled: $readonly$,
                            separator: ',',
                            value:$defaultValue$,
                            props: {
                                multiple: $isMultiple$,
                                checkStrictly: $checkStrictly$,
                            }
                        });
                    });
                </script>";
        /// <summary>
        /// Multiselect start-up script. The visible widget is the select "multi_$ID$". Its
        /// selectedText callback joins the checked values with commas into the hidden input "$ID$"
        /// and triggers change, so the hidden input is the field that carries the submitted value.
        /// $JsInitMultiselectTemplate_ReadOnlyScript$ is filled only after the template has been
        /// appended.
        /// </summary>
        const string JsInitMultiselectTemplate = @"
            <script type='text/javascript'>
                $('#multi_$ID$').multiselect({
                        maxSelected:$maxSelected$,
                        noneSelectedText: '',
                        checkAllText: Quantum.JSi18n.get('全选'),
                        uncheckAllText: Quantum.JSi18n.get('取消'),
                        selectedText:function(num, inputs,chk){
                            var text=[],vals=[];
                            $(chk).each(function(i,item){
                                vals.push($(item).val());
                                text.push($(item).next().text());
                            });
                            $('#$ID$').val(vals.join(',')).trigger('change');
                            return text.join(',');
                        },
                        selectedList: 2 ,
                        minWidth: $WIDTH$,
                        hide: ['blind', 200],
                        show:['blind', 200]}).multiselectfilter({label:Quantum.JSi18n.get('过滤'),placeholder:Quantum.JSi18n.get('查询内容')});
                $('#multi_$ID$').next().css('padding','2px 0 5px 4px');
                $JsInitMultiselectTemplate_ReadOnlyScript$
            </script>";
        /// <summary>
        /// Script that disables a multiselect widget. It is used inline by QtMuiltSelect and as a
        /// separate script block by SetQtMulitSelectReadOnly.
        /// </summary>
        const string JsMultiselectReadonly = @"$('#multi_$ID$').multiselect('disable');";
        /// <summary>
        /// Masking wrapper: a span of asterisks is shown first, and clicking it hides that span and
        /// shows the next span, which holds the real control markup put in place of
        /// $controlHtmlString$.
        /// </summary>
        const string MaskDiv = "<span style=\"display: inline-block;padding-top: 5px;\" onclick='javascript:$(this).css(\"display\",\"none\").next().css(\"display\",\"\")'>******</span><span style='display:none'>$controlHtmlString$</span>";
        /// <summary>
        /// Autocomplete input template. $option$ receives the serialized AutoComplateParams inside
        /// a hidden code element, and the trailing k-invalid-msg span is tied to the input by
        /// data-for.
        /// </summary>
        const string AutoCompalteTeamplate = "<input id=\"$name$\" name=\"$name$\" value=\"$defaultText$\" $required$ $htmlAttribute$ class=\"AutoInputbox\" $kTypeKendoAutoComplete$ /><code style='display:none'>$option$</code><span class='k-invalid-msg'  data-for='$name$' ></span>";
        /// <summary>
        /// Builds the address picker in this order: optional label, wrapper div with the text
        /// input, validation message span, then the filled JsAddressTemplate script. The returned
        /// string is not wrapped, so callers decide whether to make an HtmlString.
        /// </summary>
        public static string InternalQtAddress(string name, string value, ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, AddressParameter extParameter = null, string laberName = null)
        {

            StringBuilder sb = new StringBuilder();
            if (isCreateLaber)
            {
                // The alias is looked up first, then the field name. The raw name is shown only
                // when the second lookup returns null, because the ?? operator does not skip an
                // empty string.
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Append("<span id='lbl_" + name + "' class='" + ((validateRule != null && validateRule.Required) ? "requird-laber" : "normal-label") + "'>" + (laberName ?? name) + ":</span>");
            }
            // A supplied rule is changed in place: its Pattern and ValidationMessage are replaced
            // for every caller. GetValidateRuleHtmlStr writes the pattern only when none of the
            // rule's earlier flags or CharacterType are set. The pattern ".*?/.*?" accepts only
            // values that contain at least one '/'.
            if (validateRule != null)
            {
                validateRule.Pattern = ".*?/.*?";
                validateRule.ValidationMessage = C.R("请选择城市");
            }
            sb.Append("<div city-name=\"" + name + "\" class=\"citypicker-warpper\">");
            // The value is HTML-encoded, and a null value becomes an empty value attribute.
            sb.Append("<input name=\"" + name + "\" id=\"" + name + "\" class=\"citypicker-input-box\" type=\"text\" value=\"" + HtmlEncoder.Default.Encode(value ?? "") + "\" data-toggle=\"city-picker\" ");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(GetValidateRuleHtmlStr(validateRule));
            sb.Append(" />");
            sb.Append("</div>");
            // The message span is written whether or not a rule was given.
            sb.Append("<span class=\"k-invalid-msg\" data-for=\"" + name + "\" role=\"alert\"><span class=\"k-icon k-warning\"> </span>" + C.R("请填写") + "</span>");

            string js = JsAddressTemplate;
            string url = null;
            string provinceID = "";
            string cityID = "";
            string countyID = "";
            string street = "";
            string requestLevel = "";
            string defaultValue = "";
            // With no extParameter, url stays null and the other ids stay empty. string.Replace
            // with a null replacement removes the placeholder, so the script gets url: "" and
            // requestLevel: "". The default level "4" applies only when a parameter object exists.
            if (extParameter != null)
            {
                url = extParameter.Url;
                provinceID = extParameter.ProvinceByID;
                cityID = extParameter.CityByID;
                countyID = extParameter.CountyByID;
                street = extParameter.StreetByID;
                requestLevel = extParameter.RequestLevel ?? "4";
                defaultValue = extParameter.DefaultValueByID;
            }
            js = js.Replace("#CityPickerPlaceholderText#", C.R("CityPickerPlaceholderText"));
            js = js.Replace("#CityPickerClearText#", C.R("CityPickerClearText"));
            js = js.Replace("#CityPickerProvinceText#", C.R("CityPickerProvinceText"));
            js = js.Replace("#CityPickerCityText#", C.R("CityPickerCityText"));
            js = js.Replace("#CityPickerDistrictText#", C.R("CityPickerDistrictText"));
            js = js.Replace("#CityPickerStreetText#", C.R("CityPickerStreetText"));
            js = js.Replace("#CityPickerSearchPlaceholderText#", C.R("CityPickerSearchPlaceholderText"));
            js = js.Replace("#CityPickerQuickQueryText#", C.R("CityPickerQuickQueryText"));
            js = js.Replace("#Province#", provinceID);
            js = js.Replace("#City#", cityID);
            js = js.Replace("#District#", countyID);
            js = js.Replace("#Street#", street);
            js = js.Replace("#RequestLevel#", requestLevel);
            js = js.Replace("#URL#", url);
            js = js.Replace("#ID#", name);
            js = js.Replace("#DefaultValueID#", defaultValue);
            sb.Append(js);
            return sb.ToString();
        }

        /// <summary>
        /// Property-driven address picker. It copies the picker settings from the DTOEditAttribute
        /// into an AddressParameter, defaulting RequestLevel to "4". It always creates a label from
        /// attr.Alias. No extra HTML attributes are passed on.
        /// </summary>
        public static string QtAddress(this IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string defaultValue = model == null ? "" : model.ToString();
            Dictionary<string, string> htmlAttributes = new Dictionary<string, string>();
            var validateRule = GetValidateRule(t, property.Name);
            AddressParameter addressParameter = new AddressParameter();
            addressParameter.Url = attr.URL;
            addressParameter.CityByID = attr.CityByID;
            addressParameter.CountyByID = attr.CountyByID;
            addressParameter.StreetByID = attr.StreetByID;
            addressParameter.ProvinceByID = attr.ProvinceByID;
            addressParameter.DefaultValueByID = attr.DefaultValueByID;
            addressParameter.RequestLevel = attr.RequestLevel ?? "4";
            string content = InternalQtAddress(property.Name, defaultValue, validateRule, null, true, addressParameter, attr.Alias);

            return content;

        }
        /// <summary>
        /// Public wrapper that returns InternalQtAddress output as an HtmlString.
        /// </summary>
        public static HtmlString QtAddress(this IHtmlHelper htmlHelper, string name, string value, ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, AddressParameter extParameter = null, string laberName = null)
        {
            var content = InternalQtAddress(name, value, validateRule, htmlAttributes, isCreateLaber, extParameter, laberName);
            return new HtmlString(content);
        }
        /// <summary>
        /// Wraps the text as-is in an HtmlString with no encoding, so any markup in text is
        /// rendered.
        /// </summary>
        public static HtmlString QtText(this IHtmlHelper htmlHelper, string text)
        {
            return new HtmlString(text);
        }
        /// <summary>
        /// Resolves the element id. An "id" entry in htmlAttributes wins when it is non-empty;
        /// otherwise the name is used. For example, {"id":""} falls back to name. A missing
        /// dictionary is replaced by an empty one.
        /// </summary>
        static HtmlString InternalQtStringText(string name, string value, ValidateRule validateRule, bool isCreateLaber, Dictionary<string, string> htmlAttributes, string type = "text", string laberName = null, bool isMask = false)
        {

            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;
            return InternalQtStringText(id, name, value, validateRule, isCreateLaber, htmlAttributes, type, laberName, isMask);
        }
        /// <summary>
        /// Core text-input builder. The input comes first; when isMask is set it is wrapped in
        /// MaskDiv; the label is then inserted at position 0, so it stays outside the mask. A
        /// message span is added when the rule is required or has no Pattern. For example, a
        /// non-required rule with a Pattern gets no span.
        /// </summary>
        static HtmlString InternalQtStringText(string id, string name, string value, ValidateRule validateRule, bool isCreateLaber, Dictionary<string, string> htmlAttributes, string type = "text", string laberName = null, bool isMask = false)
        {
            StringBuilder sb = CreateInputHtml(name, value, validateRule, htmlAttributes, id, type);

            if (isMask)
            {
                sb = new StringBuilder(MaskDiv.Replace("$controlHtmlString$", sb.ToString()));
            }
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' class='" + ((validateRule != null && validateRule.Required) ? "requird-laber" : "normal-label") + "'>" + (laberName ?? name) + ":</span>");
            }
            if (validateRule != null)
            {
                if (validateRule.Required || string.IsNullOrEmpty(validateRule.Pattern))
                {
                    sb.Append("<span class=\"k-invalid-msg\"  data-for=\"" + name + "\" ></span>");
                }

            }

            return new HtmlString(sb.ToString());
        }


        /// <summary>
        /// Same steps as the text builder above. It is used by the date picker when the shown value
        /// is already in the target format and the caller's id must be kept.
        /// </summary>
        static HtmlString InternalQtStringTextForDatePicker(string id, string name, string value, string fmtValue, string format, ValidateRule validateRule, bool isCreateLaber, Dictionary<string, string> htmlAttributes, string type = "text", string laberName = null, bool isMask = false)
        {
            StringBuilder sb = CreateInputHtml(name, value, validateRule, htmlAttributes, id, type);
            if (isMask)
            {
                sb = new StringBuilder(MaskDiv.Replace("$controlHtmlString$", sb.ToString()));
            }
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' class='" + ((validateRule != null && validateRule.Required) ? "requird-laber" : "normal-label") + "'>" + (laberName ?? name) + ":</span>");
            }
            if (validateRule != null)
            {
                if (validateRule.Required || string.IsNullOrEmpty(validateRule.Pattern))
                {
                    sb.Append("<span class=\"k-invalid-msg\"  data-for=\"" + name + "\" ></span>");
                }
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// A caller's class is moved after the default classes, so {"class":"wide"} becomes
        /// "bigInputbox k-input wide". The passed dictionary is changed in place, and no label is
        /// created.
        /// </summary>
        public static HtmlString QtStringText(this IHtmlHelper htmlHelper, string name, string value = "", ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            string defaultclass = string.Empty;
            if (htmlAttributes.ContainsKey("class"))
            {
                defaultclass = htmlAttributes["class"];
                htmlAttributes.Remove("class");
            }

            htmlAttributes.Add("class", "bigInputbox k-input " + defaultclass);
            return InternalQtStringText(name, value, validateRule, false, htmlAttributes);
        }

        /// <summary>
        /// The default class applies only when no dictionary is passed; a caller's dictionary is
        /// used unchanged. The literal "Password" becomes the input's type attribute.
        /// </summary>
        public static HtmlString QtPassword(this IHtmlHelper htmlHelper, string name, string value = "", ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "bigInputbox k-input" } };

            return InternalQtStringText(name, value, validateRule, false, htmlAttributes, "Password");
        }

        /// <summary>
        /// Forwards to the overload below with no extra attributes.
        /// </summary>
        public static HtmlString QtStringText<TModel, TProperty>(this IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return QtStringText(htmlHelper, expression, null);
        }
        /// <summary>
        /// The expression body must be a plain member access such as m =&gt; m.Name; any other
        /// shape fails the MemberExpression cast. The value and the validation rule are both looked
        /// up by that member's name, and a label is always created.
        /// </summary>
        public static HtmlString QtStringText<TModel, TProperty>(this IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression, Dictionary<string, string> htmlAttributes)
        {
            string propertyName = ((MemberExpression)expression.Body).Member.Name;
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, propertyName);
            string value = model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(expression);
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "bigInputbox k-input" } };
            return InternalQtStringText(propertyName, value, validateRule, true, htmlAttributes);
        }
        /// <summary>
        /// Renders a user-defined field as a text input named "ListUdfRecords[i].RecordValue" and
        /// follows it with hidden inputs under the same index, so the posted form binds back into a
        /// list of records. Because the new ValidateRule has no Pattern, a message span is always
        /// appended.
        /// </summary>
        public static string QtStringText(IHtmlHelper htmlHelper, UdfRecordSetLine property, int i)
        {
            string recordValuePropertyName = string.Format("ListUdfRecords[{0}].RecordValue", i);

            string defaultValue = "";
            string recordID = "";
            string setLineTTID = property.TTID;
            string setLineName = property.Name;
            string setLineTypeName = property.TypeName;
            GetUdfValueFormModel(htmlHelper, property, ref defaultValue, ref recordID);
            var htmlAttributes = new Dictionary<string, string>() { { "class", "bigInputbox k-input" } };
            return InternalQtStringText(recordValuePropertyName, defaultValue, new ValidateRule(), true, htmlAttributes, "text", property.DisplayName).Value + UdfInputProperty(recordID, i.ToString(), setLineTTID, setLineName, setLineTypeName);
        }
        /// <summary>
        /// Numeric version of the user-defined field. In the script selector '.', '[' and ']'
        /// become "\\.", "\\[" and "\\]" inside the JavaScript string, so jQuery reads them
        /// literally. For example, i=2 gives "#formId #ListUdfRecords\\[2\\]\\.RecordValue",
        /// limited to elements inside the given form.
        /// </summary>
        public static string QtNumericText(IHtmlHelper htmlHelper, UdfRecordSetLine property, int i, string formId)
        {
            string recordValuePropertyName = string.Format("ListUdfRecords[{0}].RecordValue", i);

            string defaultValue = "";
            string recordID = "";
            string setLineTTID = property.TTID;
            string setLineName = property.Name;
            string setLineTypeName = property.TypeName;
            GetUdfValueFormModel(htmlHelper, property, ref defaultValue, ref recordID);
            var htmlAttributes = new Dictionary<string, string>() { { "class", "bigNumericInput" } };
            return InternalQtStringText(recordValuePropertyName, defaultValue, new ValidateRule(), true, htmlAttributes, "text", property.DisplayName).Value + UdfInputProperty(recordID, i.ToString(), setLineTTID, setLineName, setLineTypeName)
                + "<script>$('#" + formId + " #" + recordValuePropertyName.Replace(".", @"\\.").Replace("[", @"\\[").Replace("]", @"\\]") + "').kendoNumericTextBox({decimals: 2});</script>";
        }
        /// <summary>
        /// Writes the hidden RecordID and SetLine fields for index i. Their names must match the
        /// RecordValue input's index so that model binding groups them into the same list entry.
        /// </summary>
        private static string UdfInputProperty(string recordID, string i, string setLineTTID, string setLineName, string setLineTypeName)
        {
            return "<input type='hidden' id='ListUdfRecords[" + i + "].RecordID' name='ListUdfRecords[" + i + "].RecordID' value='" + recordID + "'/>"
                        + "<input type='hidden' id='ListUdfRecords[" + i + "].SetLine.TTID' name='ListUdfRecords[" + i + "].SetLine.TTID' value='" + setLineTTID + "'/>"
                        + "<input type='hidden' id='ListUdfRecords[" + i + "].SetLine.Name' name='ListUdfRecords[" + i + "].SetLine.Name' value='" + setLineName + "'/>"
                        + "<input type='hidden' id='ListUdfRecords[" + i + "].SetLine.TypeName' name='ListUdfRecords[" + i + "].SetLine.TypeName' value='" + setLineTypeName + "'/>";
        }
        /// <summary>
        /// Date version of the user-defined field. The picker format comes from the cached column
        /// format for this set-line name, or else the global date format. The picker opens through
        /// the onclick attribute rather than a start-up script.
        /// </summary>
        public static string QtDatePickerText(IHtmlHelper htmlHelper, UdfRecordSetLine property, int i)
        {
            string recordValuePropertyName = string.Format("ListUdfRecords[{0}].RecordValue", i);

            string defaultValue = "";
            string recordID = "";
            string setLineTTID = property.TTID;
            string setLineName = property.Name;
            string setLineTypeName = property.TypeName;
            GetUdfValueFormModel(htmlHelper, property, ref defaultValue, ref recordID);
            Sys_FormatModel formatSetting = UdfSysFormatSet.GetUdfSysFormatCache(StandardToolFactory.ToolInstanst.GetAppSetting("SysID"), property.Name);
            string format = string.Empty;
            if (formatSetting != null)
            {
                format = formatSetting.COL_FORMAT;
            }
            else
            {
                format = QtFormatSetting.GetQtFormatSettingByCache().DateFormatString;
            }
            var htmlAttributes = new Dictionary<string, string>() { { "class", "bigInputbox k-input Wdate" }, { "onclick", "WdatePicker({autoPickDate:true,skin:\"whyGreen\",dateFmt:\"" + format + "\"});" } };
            return InternalQtStringText(recordValuePropertyName, defaultValue, new ValidateRule(), true, htmlAttributes, "text", property.DisplayName).Value + UdfInputProperty(recordID, i.ToString(), setLineTTID, setLineName, setLineTypeName);
        }
        /// <summary>
        /// Looks for ListUdfRecords on the view model by reflection and takes the first record
        /// whose SetLine.Name matches. If there is no model, the list is not a
        /// List&lt;UdfRecord&gt;, or nothing matches, the ref values are left as the caller set
        /// them (empty strings here).
        /// </summary>
        private static void GetUdfValueFormModel(IHtmlHelper htmlHelper, UdfRecordSetLine property, ref string defaultValue, ref string recordID)
        {
            if (htmlHelper.ViewData.Model != null)
            {
                var udfRecords = ReflectionTool.GetPropertyValue("ListUdfRecords", htmlHelper.ViewData.Model) as List<UdfRecord>;
                if (udfRecords != null)
                {
                    var udf = udfRecords.FirstOrDefault(a => a.SetLine.Name == property.Name);
                    if (udf != null)
                    {
                        defaultValue = udf.RecordValue;
                        recordID = udf.RecordID;
                    }
                }
            }
        }
        /// <summary>
        /// Checkbox version of the user-defined field. It is checked when the stored value is "Y",
        /// and "Y" is also what it posts when checked. No validation rule is passed, so the label
        /// uses the normal style.
        /// </summary>
        public static string QtCheckBox(IHtmlHelper htmlHelper, UdfRecordSetLine property, int i)
        {
            string recordValuePropertyName = string.Format("ListUdfRecords[{0}].RecordValue", i);
            string defaultValue = "";
            string recordID = "";
            string setLineTTID = property.TTID;
            string setLineName = property.Name;
            string setLineTypeName = property.TypeName;
            GetUdfValueFormModel(htmlHelper, property, ref defaultValue, ref recordID);
            var htmlAttributes = new Dictionary<string, string>();
            return QtCheckBox(htmlHelper, recordValuePropertyName, defaultValue, null, true, htmlAttributes, "Y", property.DisplayName).Value + UdfInputProperty(recordID, i.ToString(), setLineTTID, setLineName, setLineTypeName);
        }
        /// <summary>
        /// A rule is created only when the field is required. defaultStyle is appended to any
        /// existing class. An empty minValue is passed, so the box keeps min:0 unless negatives are
        /// allowed, and no label is created.
        /// </summary>
        public static HtmlString QtNumericText(this IHtmlHelper htmlHelper, string name, string value = "", bool isDigits = false, bool isRequired = false, bool IsNegativeNumber = false, string maxNum = "", string decimals = "", Dictionary<string, string> htmlAttributes = null, string defaultStyle = "bigNumericInput")
        {
            ValidateRule rule = isRequired ? new ValidateRule { Required = true } : null;
            htmlAttributes = CheckAndAddInputClass(htmlAttributes, defaultStyle);
            return new HtmlString(InternalQtNumericText(name, value, isDigits, false, IsNegativeNumber, "", maxNum, decimals, rule, htmlAttributes));
        }
        /// <summary>
        /// With no model (a new record) the value is defaultValue, which may be null and then
        /// renders empty; otherwise it is the property's value or "". The field is read-only only
        /// when an existing record is edited and attr.AddOnly is set.
        /// </summary>
        internal static string QtStringLongText(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t, string defaultValue = null)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = htmlHelper.ViewData.Model == null ? defaultValue : model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, property.Name, attr);
            var htmlAttributes = new Dictionary<string, string>();
            if (htmlHelper.ViewData.Model != null && attr.AddOnly)
            {
                htmlAttributes.Add("readonly", "readonly");
                htmlAttributes.Add("class", "bigerInputbox k-input ");
            }
            else
            {
                htmlAttributes.Add("class", "bigerInputbox k-input");
            }
            return InternalQtStringText(property.Name, value, validateRule, true, htmlAttributes, "text", attr.Alias).Value;

        }
        /// <summary>
        /// Public long-text box. The default class is used only when no attributes are passed.
        /// </summary>
        public static HtmlString QtStringLongText(this IHtmlHelper htmlHelper, string name, string value = "", ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "bigerInputbox k-input" } };
            return InternalQtStringText(name, value, validateRule, false, htmlAttributes);
        }

        /// <summary>
        /// Textarea built from a property. maxlength comes from attr.MaxLength when it is positive.
        /// The validation rule here is the attribute-free one, so email, pattern and similar
        /// attribute settings do not apply.
        /// </summary>
        internal static string QtTextarea(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t, string defaultValue = null)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = htmlHelper.ViewData.Model == null ? defaultValue : model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, property.Name);
            var htmlAttributes = new Dictionary<string, string>();
            if (htmlHelper.ViewData.Model != null && attr.AddOnly)
            {
                htmlAttributes.Add("readonly", "readonly");
                htmlAttributes.Add("class", "bigTextarea k-input ");
            }
            else
            {
                htmlAttributes.Add("class", "bigTextarea k-input");
            }
            if (attr.MaxLength > 0)
            {
                htmlAttributes.Add("maxlength", attr.MaxLength.ToString());
            }
            return InternalQtTextarea(property.Name, value, validateRule, htmlAttributes, true, attr.Alias).Value;

        }
        /// <summary>
        /// Public textarea. The default class is used only when no attributes are passed.
        /// </summary>
        public static HtmlString QtTextarea(this IHtmlHelper htmlHelper, string name, string value = "", ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, string laberName = "")
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "bigTextarea k-input" } };
            return InternalQtTextarea(name, value, validateRule, htmlAttributes, isCreateLaber, laberName);
        }
        /// <summary>
        /// Textarea builder. The value is HTML-encoded as element content. Unlike the text builder,
        /// it adds the message span only when the field is required.
        /// </summary>
        static HtmlString InternalQtTextarea(string name, string value, ValidateRule validateRule = null, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, string laberName = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "bigTextarea k-input" } };
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;

            StringBuilder sb = new StringBuilder();
            sb.Append("<textarea id='" + id + "' name='" + name + "' ");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(GetValidateRuleHtmlStr(validateRule));
            sb.Append(">");
            sb.Append(HtmlEncoder.Default.Encode(value ?? ""));
            sb.Append("</textarea>");
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' class='" + ((validateRule != null && validateRule.Required) ? "requird-laber" : "normal-label") + "'>" + (laberName ?? name) + ":</span>");
            }
            if (validateRule != null && validateRule.Required)
            {
                sb.Append("<span class=\"k-invalid-msg\"  data-for=\"" + name + "\" ></span>");
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Resolves the id from htmlAttributes or the name, then calls the full date-picker
        /// builder. A null dictionary is replaced here, which the expression overload relies on.
        /// </summary>
        static HtmlString InternalQtStringTextQtDatePickerText(IHtmlHelper htmlHelper, string name, string value, string format, bool isCreateLaber, ValidateRule validateRule, Dictionary<string, string> htmlAttributes, string entryRange, string laberName = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;
            return InternalQtStringTextQtDatePickerText(htmlHelper, id, name, value, format, isCreateLaber, validateRule, htmlAttributes, entryRange, laberName);
        }
        /// <summary>
        /// Date-picker core. It splits the format on a space to get a date part and a time part.
        /// For example, "dd/MM/yyyy HH:mm" gives timeFmt "HH:mm" and originFmt "yyyy-MM-dd HH:mm",
        /// while a format with no space keeps originFmt "yyyy-MM-dd". isAllFmt is true only when
        /// the format has "yyyy", "M" and "d".
        /// </summary>
        static HtmlString InternalQtStringTextQtDatePickerText(IHtmlHelper htmlHelper, string id, string name, string value, string format, bool isCreateLaber, ValidateRule validateRule, Dictionary<string, string> htmlAttributes, string entryRange, string laberName = null)
        {
            bool isAllFmt = format.Contains("yyyy") && format.Contains("M") && format.Contains("d");//是否是年月日的格式化

            //基础格式化，
            string dateFmt = "yyyy-MM-dd";
            string timeFmt = "HH:mm:ss";

            string originFmt;
            string[] fmtSplit = format.Split(' ');
            if (fmtSplit.Length == 1)
            {
                originFmt = dateFmt;
            }
            else
            {
                timeFmt = fmtSplit[1];
                originFmt = dateFmt + " " + timeFmt;
            }

            // TryAdd leaves any caller-supplied autocomplete value in place.
            htmlAttributes.TryAdd("autocomplete", "off");

            // The key check is case-sensitive, so only a "readOnly" entry, as the property
            // overload writes it, skips the picker wiring; a lowercase "readonly" entry still gets
            // it.
            if (!htmlAttributes.ContainsKey("readOnly"))
            {
                if (htmlAttributes.ContainsKey("class"))
                {
                    htmlAttributes["class"] += " Wdate";
                }
                else
                {
                    htmlAttributes.Add("class", "Wdate");
                }
                #region 设置默认值，限制日期
                // Both minDate and maxDate start as the current server time, and the branches
                // below remove them by entryRange. "20" drops minDate, leaving only a maxDate;
                // "30" drops maxDate, leaving only a minDate; any other value, including the
                // default "10", drops both, so any date can be picked.
                string curDateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                var minDateLimitFormat = $",minDate:'{curDateStr}'";
                var maxDateLimitFormat = $",maxDate:'{curDateStr}'";

                string cmdFmt = $"WdatePicker({{autoPickDate:true,isShowToday:true,skin:'whyGreen',dateFmt:'{format}'{minDateLimitFormat}{maxDateLimitFormat}}});";

                // For an empty value the onclick first calls Quantum.GetZoneTime(this). For a
                // logged-in user with a display time zone, the zone's current UTC offset in hours
                // is stored in a zoneOffset attribute, for example "8" or "-5.5", written with
                // invariant culture.
                if (string.IsNullOrEmpty(value))
                {
                    if (UserContext.IsLogin())
                    {
                        DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                        if (user.SHOW_TIME_ZONE != null && user.SHOW_TIME_ZONE != "")
                        {
                            //获取登录用户的有效的utc时间
                            // UTC偏移量 = 目标时区与UCT时间的差
                            var sysTimeZ = TimeZoneHelper.FindSystemTimeZoneByAnyId(user.SHOW_TIME_ZONE);//税地时区
                            var utcOffsetHour = sysTimeZ.GetUtcOffset(DateTime.UtcNow).TotalHours.ToString(CultureInfo.InvariantCulture);

                            //UTC偏移量 = 目标时区与UCT时间的差
                            if (htmlAttributes.ContainsKey("zoneOffset"))
                            {
                                htmlAttributes["zoneOffset"] = utcOffsetHour;
                            }
                            else
                            {
                                htmlAttributes.Add("zoneOffset", utcOffsetHour);
                            }
                        }
                    }
                    //自动填充当前时间
                    cmdFmt = @"Quantum.GetZoneTime(this); " + cmdFmt;
                }
                // Formats without "dd", such as "yyyy-MM", hide the picker's today button.
                if (!format.Contains("dd"))
                {
                    cmdFmt = cmdFmt.Replace("isShowToday:true,", "isShowToday:false,");
                }

                if (entryRange == "20")
                {
                    cmdFmt = cmdFmt.Replace(minDateLimitFormat, "");
                }
                else if (entryRange == "30")
                {
                    cmdFmt = cmdFmt.Replace(maxDateLimitFormat, "");
                }
                else
                {
                    cmdFmt = cmdFmt.Replace(minDateLimitFormat, "").Replace(maxDateLimitFormat, "");
                }
                // The picker call is appended to any existing onclick handler, so the caller's
                // script runs first.
                if (htmlAttributes.ContainsKey("onclick"))
                {
                    htmlAttributes["onclick"] += cmdFmt;
                }
                else
                {
                    htmlAttributes.Add("onclick", cmdFmt);
                }

                #endregion
            }

            // A non-empty value is parsed with DateTime.Parse, which uses the current culture and
            // throws on text it cannot parse. value is rewritten in originFmt and fmtValue in the
            // display format. A format of exactly "dd" skips parsing and keeps the raw value.
            string fmtValue = value;
            bool isValueAllFmt = false;
            if (!string.IsNullOrEmpty(value) && format != "dd")
            {
                DateTime dateObject = DateTime.Parse(value);

                value = dateObject.ToString(originFmt);
                fmtValue = dateObject.ToString(format);
                isValueAllFmt = true;
            }

            // When the format is a full date or the value was parsed, fmtValue is rendered with
            // the resolved id. Otherwise the raw value goes through InternalQtStringText, which
            // resolves the id again from htmlAttributes.
            if (isAllFmt || isValueAllFmt)
            {
                return InternalQtStringTextForDatePicker(id, name, fmtValue, fmtValue, format, validateRule, isCreateLaber, htmlAttributes, "text", laberName);
            }
            else
            {
                return InternalQtStringText(name, value, validateRule, isCreateLaber, htmlAttributes, "text", laberName);
            }
        }

        /// <summary>
        /// Public date picker. A non-empty formatter replaces the configured format, with its
        /// "yyyy-MM-dd" part swapped for the user's date format. For example, "yyyy-MM-dd HH:mm"
        /// with user format "dd/MM/yyyy" becomes "dd/MM/yyyy HH:mm". The id defaults to the name,
        /// and no label is created.
        /// </summary>
        public static HtmlString QtDatePickerText(this IHtmlHelper htmlHelper, string name, string formatter = "", string value = "", bool isRequired = false, string id = null)
        {

            var htmlAttributes = new Dictionary<string, string>() { { "class", "bigInputbox k-input" } };
            ValidateRule validateRule = isRequired ? new ValidateRule { Required = true } : null;

            var (entryRange, format, dateFormat) = getEntryRangeAndDateFormat(name);
            if (!string.IsNullOrEmpty(formatter))
            {
                format = formatter.Replace("yyyy-MM-dd", dateFormat);
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                id = name;
            }
            return InternalQtStringTextQtDatePickerText(htmlHelper, id, name, value, format, false, validateRule, htmlAttributes, entryRange);
        }

        /// <summary>
        /// Expression date picker. htmlAttributes may be null because the four-argument builder
        /// creates a dictionary. It creates a label and passes no validation rule.
        /// </summary>
        public static HtmlString QtDatePickerText<TModel, TProperty>(this IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression, Dictionary<string, string> htmlAttributes)
        {
            string propertyName = ((MemberExpression)expression.Body).Member.Name;
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, propertyName);
            string value = model == null ? "" : model.ToString();

            var (entryRange, format, _) = getEntryRangeAndDateFormat(propertyName);

            return InternalQtStringTextQtDatePickerText(htmlHelper, propertyName, value, format, true, null, htmlAttributes, entryRange);
        }
        /// <summary>
        /// Forwards with no extra attributes.
        /// </summary>
        public static HtmlString QtDatePickerText<TModel, TProperty>(this IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return htmlHelper.QtDatePickerText(expression, null);
        }

        /// <summary>
        /// Collects the dropdown settings from the attribute. Required comes from RequiredAttribute
        /// on the property. The list is read-only when attr.ReadOnly is set, or when it already has
        /// a value and is AddOnly.
        /// </summary>
        public static StringBuilder DropDownList(PropertyInfo property, DTOEditAttribute attr, string value, Dictionary<string, string> dic, bool isCreateLaber = true, string defaultStyle = "bigSelectbox", string selectedValue = null, Dictionary<string, string> otherOptions = null)
        {
            bool isRequired = GetValidateRule(property, property.DeclaringType).Required;
            bool isReadonly = (!string.IsNullOrEmpty(value) && attr.AddOnly) || attr.ReadOnly;
            bool isNeedEmpty = attr.DropDownListIsNeedEmpty;
            bool isNeedHelp = attr.DropDownListIsNeedHelp;
            string helpKey = attr.DropDownListHelpKey;
            string textCopyID = attr.DropDownListTextCopyID;
            bool isFilter = attr.DropDownListIsFilter;
            bool isServerFilter = attr.DropDownListServerFilter;
            var serverFilterUrl = attr.DropDownListServerFilterUrl;

            return DropDownList(property.Name, isFilter, value, isRequired, isReadonly, isCreateLaber, dic, isNeedEmpty, defaultStyle,
                otherOptions, selectedValue, attr.Description, isNeedHelp, helpKey, textCopyID, attr.Alias, isServerFilter, serverFilterUrl);
        }
        /// <summary>
        /// Main dropdown builder: label (optionally with a help link), a select with encoded
        /// options, then one script that starts the Kendo dropdown and adds behaviors. A list with
        /// more than 10 entries always gets contains-filtering, whatever isFilter was.
        /// </summary>
        static StringBuilder DropDownList(string name, bool isFilter, string defaultValue = "", bool isRequired = false, bool isReadOnly = false, bool isCreateLaber = false, Dictionary<string, string> dic = null, bool isNeedEmpty = true, string defaultStyle = "bigSelectbox", Dictionary<string, string> otherOptions = null, string selectedValue = null, string description = "", bool isNeedHelp = false, string HelpKey = null, string textCopyID = "", string laberName = null, bool serverFilter = false, string serverFilterUrl = "")
        {
            if (dic != null && dic.Count > 10)
            {
                isFilter = true;
            }
            StringBuilder sb = new StringBuilder();
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                if (isNeedHelp)
                {
                    sb.Append("<span id='lbl_" + name + "' for='" + name + "' class='" + (isRequired ? "requird-laber" : "normal-label") + "'><a href =\"javascript:return false;\" class=\"ExplainInfo\" onclick=\"javascript:Quantum.OpenDropDownListExplain('" + HelpKey + "')\" >" + laberName + "</a>:</span>");
                }
                else
                {
                    sb.Append("<span id='lbl_" + name + "' for='" + name + "' class='" + (isRequired ? "requird-laber" : "normal-label") + "'>" + laberName + ":</span>");
                }
            }

            sb.Append("<select name=\"" + name + "\" id=\"" + name + "\" ");
            if (isRequired)
            {
                sb.Append(" required ");
            }
            sb.Append(" class=\"" + defaultStyle + "\">");

            // Option order follows the dictionary's enumeration order, which is also the display
            // order.
            if (dic != null)
            {
                foreach (var kv in dic)
                {
                    sb.Append("<option value=\"" + HtmlEncoder.Default.Encode(kv.Key) + "\">" + HtmlEncoder.Default.Encode(kv.Value ?? "") + "</option>");
                }
            }
            sb.Append("</select>");

            sb.Append("<script>");

            // Unit-of-measure lists are wired only for a logged-in user. An empty default becomes
            // the configured default unit, and a change handler rescales the paired numeric box,
            // whose id is the name without "_UOM". For example, "X_UOM" drives "#X"; for weight, a
            // new value of "1" multiplies by 1000 and any other value by 0.001.
            if (UserContext.IsLogin())
            {
                if (UserContext.GetLoginUser() != null)
                {
                    var setting = QtFormatSetting.GetQtFormatSettingByCache();
                    if (Base.WeightUomList.ContainsKey(name))
                    {
                        if (string.IsNullOrEmpty(defaultValue))
                        {
                            defaultValue = setting.DefaultWeightUom;
                        }
                        sb.Append("$('#" + name + "').change(function (){ var dis=$('#" + name + "').data('kendoDropDownList').value(); $('#" + name.Replace("_UOM", "") + "').data('kendoNumericTextBox').value($('#" + name.Replace("_UOM", "") + "').data('kendoNumericTextBox').value()*(dis==1?1000:0.001)); });");
                    }
                    else if (Base.LengthUomList.ContainsKey(name))
                    {
                        if (string.IsNullOrEmpty(defaultValue))
                        {
                            defaultValue = setting.DefaultLengthUom;
                        }
                        // Length units use the factors 0.01 when the new value is "1" and 100
                        // otherwise.
                        sb.Append("$('#" + name + "').change(function (){ var dis=$('#" + name + "').data('kendoDropDownList').value(); $('#" + name.Replace("_UOM", "") + "').data('kendoNumericTextBox').value($('#" + name.Replace("_UOM", "") + "').data('kendoNumericTextBox').value()*(dis==1?0.01:100)); });");
                    }
                }
            }


            // Server filtering: the first load requests url?selectedValue=<URL-encoded initial
            // selection>. The options are added with Dictionary.Add, so if a caller already
            // supplies one of these keys, such as "value", an ArgumentException is thrown.
            if (serverFilter && !string.IsNullOrEmpty(serverFilterUrl))
            {
                serverFilterUrl += "?selectedValue={0}";
                var initSelectedValue = !string.IsNullOrEmpty(defaultValue) ? defaultValue : selectedValue;
                string source = GetDataSourceOption(string.Format(serverFilterUrl, HttpUtility.UrlEncode(initSelectedValue)));
                if (otherOptions == null)
                {
                    otherOptions = new();
                }
                otherOptions.Add("autoBind", "true");
                otherOptions.Add("filter", "'startswith'");
                otherOptions.Add("dataTextField", "'Name'");
                otherOptions.Add("dataValueField", "'Value'");
                otherOptions.Add("value", "'" + HttpUtility.JavaScriptStringEncode(initSelectedValue) + "'");
                otherOptions.Add("dataSource", source);
                sb.Append("$('#" + name + "').kendoDropDownList({" + GetOtherOption(otherOptions) + "});");
            }
            else if (isNeedEmpty)
            {
                // optionLabel ' ' adds a blank first entry. Each option fragment ends with a
                // comma, so the object literal is built by concatenation in a fixed order: label,
                // value, filter, extra options.
                sb.Append("$('#" + name + "').kendoDropDownList({ optionLabel: ' '," + GetDdlDefaultValue(!string.IsNullOrEmpty(defaultValue) ? defaultValue : selectedValue, dic) + GetDdlFilter(isFilter) + GetOtherOption(otherOptions) + " });");
            }
            else
            {
                sb.Append("$('#" + name + "').kendoDropDownList({" + GetDdlDefaultValue(!string.IsNullOrEmpty(defaultValue) ? defaultValue : selectedValue, dic) + GetDdlFilter(isFilter) + GetOtherOption(otherOptions) + "});");
            }
            // Read-only is applied after start-up through the widget instance, so this must come
            // after the kendoDropDownList call above.
            if (isReadOnly)
            {
                sb.Append(" $(\"#" + name + "\").data(\"kendoDropDownList\").readonly();");
            }
            // Copies the selected text into another element on every change.
            if (!string.IsNullOrEmpty(textCopyID))
            {
                sb.Append(" $(\"#" + name + "\").data(\"kendoDropDownList\").bind(\"change\", " + "function(){$(\"#" + textCopyID + "\").val(this.text())});");
            }
            // serverFilterUrl already ends in "?selectedValue={0}", so removing "{0}" leaves
            // "...?selectedValue=". After each change the read url becomes that prefix plus the
            // new value, and reads become synchronous.
            if (serverFilter && !string.IsNullOrEmpty(serverFilterUrl))
            {
                serverFilterUrl = serverFilterUrl.Replace("{0}", "");
                sb.Append(" $(\"#" + name + "\").data(\"kendoDropDownList\").bind(\"change\", function(){ this.dataSource.transport.options.read.url = \"" + serverFilterUrl + "\" + this.value();this.dataSource.transport.options.read.async=false;});");
            }
            sb.Append("</script>");
            if (isRequired)
            {
                sb.Append("<span class=\"k-invalid-msg\"  data-for=\"" + name + "\" ></span>");
            }
            if (!string.IsNullOrEmpty(description))
            {
                // The description becomes a tooltip span's title; it is passed as a format
                // argument, not encoded.
                sb.AppendFormat("<span class=\"k-tip\"  data-for=\"" + name + "\" title=\"{0}\"></span>", description);
            }
            return sb;
        }
        /// <summary>
        /// Dropdown for user-defined fields. The label is created only when the resource lookup
        /// returns something. There is no required or filter handling, and the id in the selector
        /// is escaped for '.', '[' and ']' as in QtNumericText.
        /// </summary>
        static StringBuilder DropDownList(string name, string defaultValue = "", string laberName = "", Dictionary<string, string> dic = null, bool isNeedEmpty = true, string defaultStyle = "bigSelectbox", Dictionary<string, string> otherOptions = null, string selectedValue = null)
        {
            StringBuilder sb = new StringBuilder();
            laberName = CacheResources.GetResourceName(laberName, true);
            if (!string.IsNullOrEmpty(laberName))
            {
                sb.Append("<span id='lbl_" + name + "' for='" + name + "' class='normal-label'>" + laberName + ":</span>");
            }
            sb.Append("<select name=\"" + name + "\" id=\"" + name + "\" ");
            sb.Append(" class=\"" + defaultStyle + "\">");

            if (dic != null)
            {
                foreach (var kv in dic)
                {
                    sb.Append("<option value=\"" + HtmlEncoder.Default.Encode(kv.Key) + "\">" + HtmlEncoder.Default.Encode(kv.Value ?? "") + "</option>");
                }
            }
            sb.Append("</select>");

            sb.Append("<script>");

            if (isNeedEmpty)
            {
                sb.Append("$('#" + name.Replace(".", @"\\.").Replace("[", @"\\[").Replace("]", @"\\]") + "').kendoDropDownList({ optionLabel: ' '," + GetDdlDefaultValue(!string.IsNullOrEmpty(defaultValue) ? defaultValue : selectedValue, dic) + GetOtherOption(otherOptions) + "});");
            }
            else
            {
                sb.Append("$('#" + name.Replace(".", @"\\.").Replace("[", @"\\[").Replace("]", @"\\]") + "').kendoDropDownList({" + GetDdlDefaultValue(!string.IsNullOrEmpty(defaultValue) ? defaultValue : selectedValue, dic) + GetOtherOption(otherOptions) + "});");
            }
            sb.Append("</script>");
            return sb;
        }

        /// <summary>
        /// Returns a Kendo filter fragment with a trailing comma, or nothing.
        /// </summary>
        static string GetDdlFilter(bool isFilter)
        {
            if (!isFilter)
            {
                return "";
            }

            return "filter: 'contains',";
        }
        /// <summary>
        /// Turns the wanted selection into a Kendo value fragment. A matching key is used as-is;
        /// otherwise a matching display text is mapped to the key of its first entry, so with
        /// {"1":"KG"} a default of "KG" gives value: '1'. Anything else is emitted unchanged, and a
        /// null default becomes value: ''.
        /// </summary>
        static string GetDdlDefaultValue(string defaultValue, Dictionary<string, string> dic)
        {
            if (defaultValue != null && dic != null)
            {
                if (dic.Keys.Contains(defaultValue))
                {
                    return "value: '" + HttpUtility.JavaScriptStringEncode(defaultValue) + "',";
                }
                if (dic.Values.Contains(defaultValue))
                {
                    return "value: '" + HttpUtility.JavaScriptStringEncode(dic.Where(a => a.Value == defaultValue).First().Key) + "',";
                }
            }

            return "value: '" + HttpUtility.JavaScriptStringEncode(defaultValue) + "',";
        }

        /// <summary>
        /// Public dropdown with every option explicit. It has no help link, description, text-copy
        /// label or selectedValue fallback.
        /// </summary>
        public static HtmlString QtDropDownList(this IHtmlHelper htmlHelper, string name, Dictionary<string, string> dic, bool isReadOnly = false, bool isFilter = false, string defaultValue = "", bool isRequired = false, bool isCreateLaber = false, bool isNeedEmpty = true, Dictionary<string, string> otherOptions = null, string defaultStyle = "bigSelectbox", string textCopyID = "", bool serverFilter = false, string serverFilterUrl = "")
        {
            return new HtmlString(DropDownList(name, isFilter, defaultValue, isRequired, isReadOnly, isCreateLaber, dic, isNeedEmpty, defaultStyle, otherOptions, null, "", false, null, textCopyID, null, serverFilter, serverFilterUrl).ToString());
        }
        /// <summary>
        /// Public wrapper over the property-based DropDownList with its default label and style.
        /// </summary>
        public static HtmlString QtDropDownList(this IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, string value, Dictionary<string, string> dic)
        {
            return new HtmlString(DropDownList(property, attr, value, dic).ToString());
        }

        /// <summary>
        /// Public wrapper over the user-defined-field dropdown.
        /// </summary>
        public static HtmlString QtDropDownListForUdf(this IHtmlHelper htmlHelper, string name, Dictionary<string, string> dic, string defaultValue = "", string laberName = "", bool isNeedEmpty = true, Dictionary<string, string> otherOptions = null, string defaultStyle = "bigSelectbox")
        {
            return new HtmlString(DropDownList(name, defaultValue, laberName, dic, isNeedEmpty, defaultStyle, otherOptions).ToString());
        }

        /// <summary>
        /// Multi-select from a property. The options come from ConvertValueAttribute. The selection
        /// is the model value, or for a new record the DefaultValueAttribute value, split on
        /// commas, so "A,B" preselects keys "A" and "B".
        /// </summary>
        internal static string QtMuiltSelect(this IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            ConvertValueAttribute attrConvertValue = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
            var dic = new Dictionary<string, string>();

            if (attrConvertValue != null)
            {
                dic = attrConvertValue.GetKeyNameDictionary();
            }
            string value = string.Empty;
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            if (model != null)
            {
                value = model.ToString();
            }
            else if (htmlHelper.ViewData.Model == null)
            {
                if (property.GetCustomAttributeEx<DefaultValueAttribute>("DefaultValueAttribute") != null)
                {
                    value = property.GetCustomAttributeEx<DefaultValueAttribute>("DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            List<string> selectedValues = new List<string>();
            if (!string.IsNullOrEmpty(value))
            {
                selectedValues = value.Split(',').ToList();
            }

            bool isRequired = GetValidateRule(property, property.DeclaringType).Required;
            return QtMuiltSelect(htmlHelper, property.Name, isRequired, true, dic, selectedValues, attr.Width, attr.MaxSeleted, attr.Alias, attr.ReadOnly).ToString();

        }

        /// <summary>
        /// Public multi-select without a label. The default maxSeleted of 10000 is passed as
        /// maxSelected.
        /// </summary>
        public static HtmlString QtMuiltSelect(this IHtmlHelper htmlHelper, string name, Dictionary<string, string> dic, List<string> defaultValue = null, bool isRequired = false, int width = 150, int maxSeleted = 10000, bool isReadOnly = false, Dictionary<string, string> htmlAttributes = null)
        {
            return QtMuiltSelect(htmlHelper, name, isRequired, false, dic, defaultValue, width, maxSeleted, null, isReadOnly, htmlAttributes);

        }
        /// <summary>
        /// Multi-select builder. Width is snapped to two sizes: values above 180 become 455 and all
        /// others 175, so 150 gives 175 and 200 gives 455. The visible select is "multi_name" and
        /// the hidden input "name" carries the comma-joined value.
        /// </summary>
        public static HtmlString QtMuiltSelect(this IHtmlHelper htmlHelper, string name, bool isRequired, bool isCreateLaber, Dictionary<string, string> dic, List<string> defaultValue, int width, int maxSelected = 100, string laberName = null, bool isReadOnly = false, Dictionary<string, string> htmlAttributes = null)
        {
            laberName = CacheResources.GetResourceName(laberName, true);
            if (string.IsNullOrEmpty(laberName))
            {
                laberName = CacheResources.GetResourceName(name, true);
            }
            width = width > 180 ? 455 : 175;

            var sb = new StringBuilder();
            if (isCreateLaber)
            {
                sb.Append("<span id='lbl_" + name + "' for='" + name + "' class='" + (isRequired ? "requird-laber" : "normal-label") + "'>" + laberName + ":</span>");
            }

            sb.Append("<select name=\"multi_" + name + "\" id=\"multi_" + name + "\" ");
            if (isRequired)
            {
                sb.Append(" required ");
            }
            sb.Append(" class=\"bigSelectbox\" multiple=\"multiple\">");

            if (dic != null)
            {
                foreach (var kv in dic)
                {
                    string selected = "";
                    // An option is preselected only on an exact key match in defaultValue.
                    if (defaultValue != null && defaultValue.Contains(kv.Key))
                    {
                        selected = "selected=\"selected\"";
                    }
                    sb.Append("<option value=\"" + HtmlEncoder.Default.Encode(kv.Key) + "\" " + selected + ">" + HtmlEncoder.Default.Encode(kv.Value ?? "") + "</option>");

                }
            }
            sb.Append("</select>");
            sb.Append("<input id=\"" + name + "\" name=\"" + name + "\"");
            if (isRequired)
            {
                sb.Append(" required ");
            }
            if (htmlAttributes != null)
            {
                sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            }
            sb.Append(" hidden =\"hidden\" />");
            // $ID$ is replaced everywhere in the template, including "multi_$ID$". The read-only
            // placeholder is then replaced across the whole builder, and an empty replacement
            // removes it.
            sb.Append(JsInitMultiselectTemplate.Replace("$maxSelected$", maxSelected.ToString()).Replace("$ID$", name).Replace("$WIDTH$", width.ToString()));
            var readonlyScript = string.Empty;
            if (isReadOnly)
            {
                readonlyScript = JsMultiselectReadonly.Replace("$ID$", name);
            }
            sb.Replace("$JsInitMultiselectTemplate_ReadOnlyScript$", readonlyScript);
            if (isRequired)
            {
                // The message span targets "multi_name", because the visible select carries the
                // required check.
                sb.Append("<span class=\"k-invalid-msg\"  data-for=\"multi_" + name + "\" ></span>");
            }
            return new HtmlString(sb.ToString());

        }
        /// <summary>
        /// Adds a disable script after already-rendered multi-select markup. The name must be the
        /// one used for the multi-select, without the "multi_" prefix.
        /// </summary>
        public static string SetQtMulitSelectReadOnly(string html, string name)
        {
            return html + "<script>" + JsMultiselectReadonly.Replace("$ID$", name) + "</script>";
        }
        /// <summary>
        /// Cascader builder. In multiple mode the default must be JSON text and is emitted as
        /// JSON.parse('&lt;escaped text&gt;'), with an empty default giving []. In single mode it
        /// is a quoted string. Booleans are lowercased into JavaScript literals, and the option
        /// tree is serialized to JSON.
        /// </summary>
        public static HtmlString QtCascadeMuiltSelect(this IHtmlHelper htmlHelper, string name, bool isRequired, bool isCreateLaber, List<CascadeMultiSelectParams> lists, string defaultValue, bool checkStrictly = true, string laberName = null, bool isReadonly = false, bool isMultipleCheck = true)
        {
            string isMultipleStr = isMultipleCheck ? "true" : "false";

            laberName = CacheResources.GetResourceName(laberName, true);

            if (string.IsNullOrEmpty(laberName))
            {
                laberName = CacheResources.GetResourceName(name, true);
            }

            var sb = new StringBuilder();
            if (isCreateLaber)
            {
                sb.Append("<span id='lbl_" + name + "' for='" + name + "' class='" + (isRequired ? "requird-laber" : "normal-label") + "'>" + laberName + ":</span>");
            }
            sb.Append("<input id=\"" + name + "\" name=\"" + name + "\"");
            if (isRequired)
            {
                sb.Append(" required ");
            }
            sb.Append("  />");
            var defaultValueStr = "'" + HttpUtility.JavaScriptStringEncode(defaultValue) + "'";
            if (isMultipleCheck)
            {
                defaultValueStr = string.IsNullOrEmpty(defaultValue) ? @"[]" : "JSON.parse('" + HttpUtility.JavaScriptStringEncode(defaultValue) + "')";
            }
            sb.Append(JsInitCascadeMultiselectTemplate.Replace("$JsonData$", JsonConvert.JsonSerializer(lists)).Replace("$ID$", name).Replace("$defaultValue$", defaultValueStr).Replace("$checkStrictly$", checkStrictly.ToString().ToLower()).Replace("$readonly$", isReadonly.ToString().ToLower()).Replace("$isMultiple$", isMultipleStr));

            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Cascader from a property. Its option tree comes from attr.CascadeDataSource, resolved
        /// through ConvertValueRegister; that type must implement ICascadeData, or the call on the
        /// null result throws.
        /// </summary>
        internal static string QtCascadeMuiltSelect(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)

        {
            //获取数据集合
            Type type = attr.CascadeDataSource;
            bool isReadOnly = false;//前台禁用控件
            var cascadeData = new List<CascadeMultiSelectParams>();
            if (type != null)
            {
                cascadeData = (ConvertValueRegister.ResolveConvertValue(type) as ICascadeData).GetCascadeData();
            }


            // For a new record, attr.DefaultValue takes priority over DefaultValueAttribute.
            string value = string.Empty;
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, pi.Name);
            if (model != null)
            {
                value = model.ToString();
            }
            else if (htmlHelper.ViewData.Model == null)
            {//新建页面,赋值默认值
                if (!string.IsNullOrEmpty(attr.DefaultValue) )
                {
                    value = attr.DefaultValue.ToString();
                }
                else if (pi.GetCustomAttributeEx<DefaultValueAttribute>("DefaultValueAttribute") != null)
                {
                    value = pi.GetCustomAttributeEx<DefaultValueAttribute>("DefaultValueAttribute").Value?.ToString() ?? "";
                }
            }

            // The cascader is read-only when the attribute is Disabled or ReadOnly, or when an
            // existing record is edited with AddOnly.
            if (attr.Disabled)
            {
                isReadOnly = true;
            }
            else if ((attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly)))
            {
                isReadOnly = true;
            }

            bool isRequired = GetValidateRule(pi, pi.DeclaringType).Required;
            return QtCascadeMuiltSelect(htmlHelper, pi.Name, isRequired, true, cascadeData, value, attr.CascadeCheckStrictly, attr.Alias, isReadOnly, attr.CascadeIsMultiCheck).ToString();

        }

        /// <summary>
        /// Dropdown for a user-defined field, named by record index, followed by the hidden record
        /// fields. It then adds a second start-up script with the escaped id, limited to the given
        /// form id.
        /// </summary>
        public static string QtDropDownList(this IHtmlHelper htmlHelper, UdfRecordSetLine property, int i, string formId)
        {
            string recordValuePropertyName = string.Format("ListUdfRecords[{0}].RecordValue", i);

            string defaultValue = "";
            string recordID = "";
            string setLineTTID = property.TTID;
            string setLineName = property.Name;
            string setLineTypeName = property.TypeName;
            string laberName = property.DisplayName;
            Dictionary<string, string> dic = property.DdlSource;

            GetUdfValueFormModel(htmlHelper, property, ref defaultValue, ref recordID);
            return QtDropDownListForUdf(htmlHelper, recordValuePropertyName, dic, defaultValue, laberName).Value + UdfInputProperty(recordID, i.ToString(), setLineTTID, setLineName, setLineTypeName)
                + "<script>$('#" + formId + " #" + recordValuePropertyName.Replace(".", @"\\.").Replace("[", @"\\[").Replace("]", @"\\]") + "').kendoDropDownList();</script>";
        }
        /// <summary>
        /// Fills the autocomplete template. With advanced search and no "readonly" entry, a
        /// Quantum.OpenAdvancedSearch call is built. openUrl keeps the first two comma parts of the
        /// assembly-qualified type name, so "Ns.Type, Asm, Version=..." becomes "Ns.Type,  Asm".
        /// </summary>
        public static HtmlString QtAutoComplate(this IHtmlHelper htmlHelper, AutoComplateParams advancedParams, Dictionary<string, string> htmlAttributes = null, string ruleSet = null)
        {

            var tempStr = AutoCompalteTeamplate;
            var reqStr = advancedParams.IsRequired ? "required" : "";
            string kType = "k-type=\"kendoAutoComplete\"";
            if (advancedParams.IsAdvancedSearch)
            {
                htmlAttributes ??= new();
                //增加高级查询
                if (!htmlAttributes.ContainsKey("readonly"))
                {
                    var openUrl = string.Join(", ", advancedParams.AdvancedSearchType.AssemblyQualifiedName.Split(",")[..2]);
                    var func = $@"Quantum.OpenAdvancedSearch(document.getElementById(""{advancedParams.Id}""), ""{openUrl}"",""{advancedParams.AdvancedSearchAction}"", ""{advancedParams.SndID}"",""{advancedParams.AutoComplateCallBack}"",{advancedParams.MultiSelect.ToString().ToLower()},{advancedParams.MaxSelectCount},""{HttpUtility.UrlEncode(ruleSet?.Trim())}"")";
                    // In multi-select mode a visible box, where keystrokes are blocked, opens the
                    // search on double-click, and the real input becomes hidden. The extra box
                    // uses $defaultText$ and $required$, so the replacements below fill it too. In
                    // single mode the double-click handler is added to the attributes, so a
                    // caller-supplied ondblclick key makes Add throw.
                    if (advancedParams.MultiSelect)
                    {
                        var tempInput = $"<input id=\"{advancedParams.Id}_MultiSelect\" onkeydown=\"return false;\" name=\"{advancedParams.Id}_MultiSelect\" value=\"$defaultText$\" $required$ class=\"k-textbox k-input AutoInputboxVirtual\" ondblclick='{func}' />";
                        kType = "type=\"hidden\"";
                        tempStr = tempInput + tempStr;
                    }
                    else
                    {
                        htmlAttributes.Add("ondblclick", func);
                    }
                }
            }

            // The serialized parameters, including SourceUrl, go inside the hidden code element,
            // where client script can read them.
            var htmlAttributeStr = Base.GetHtmlAttributes(htmlAttributes);
            var option = JsonConvert.JsonSerializer(advancedParams);
            return new HtmlString(tempStr.Replace("$name$", advancedParams.Id)
                .Replace("$htmlAttribute$", htmlAttributeStr)
                .Replace("$defaultText$", HtmlEncoder.Default.Encode(advancedParams.DefaultText ?? ""))
                .Replace("$required$", reqStr)
                 .Replace("$kTypeKendoAutoComplete$", kType)
                 .Replace("$option$", option));
        }
        /// <summary>
        /// Minimal autocomplete with only an id and a source URL; every other parameter keeps its
        /// default.
        /// </summary>
        public static HtmlString QtAutoComplate(this IHtmlHelper htmlHelper, string textBoxId, string sourceUrl)
        {
            var param = new AutoComplateParams
            {
                Id = textBoxId,
                SourceUrl = sourceUrl
            };
            return htmlHelper.QtAutoComplate(param);
        }

        /// <summary>
        /// The value attribute is always checkedValue, and the box is checked only when value
        /// equals it exactly. A caller dictionary that already has "checked" makes Add throw. The
        /// label's for attribute points at the resolved id.
        /// </summary>
        public static HtmlString QtCheckBox(this IHtmlHelper htmlHelper, string name, string value, ValidateRule validateRule, bool isCreateLaber, Dictionary<string, string> htmlAttributes = null, string checkedValue = "Y", string laberName = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            if (value == checkedValue)
            {
                htmlAttributes.Add("checked", "checked");
            }
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;
            StringBuilder sb = CreateInputHtml(name, checkedValue, "checkbox", validateRule, htmlAttributes, id);
            if (isCreateLaber)
            {
                // resourceName is filled only when the alias lookup is empty. It is shown only
                // when that lookup returned null, because ?? stops at an empty string.
                string resourceName = null;
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    resourceName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' for='" + id + "' class='" + ((validateRule != null && validateRule.Required) ? "requird-laber" : "normal-label") + "'>" + (laberName ?? resourceName ?? name) + ":</span>");
            }
            return new HtmlString("<div class=\"checkBoxDiv\">" + sb.ToString() + "</div>");
        }

        /// <summary>
        /// Read-only long label. When attr.RelatedProperty is set, the related property's raw value
        /// is also shown as a display name through that property's ConvertValueAttribute, which
        /// must exist. Otherwise the value itself is converted to its display name when the
        /// property has a ConvertValueAttribute.
        /// </summary>
        internal static string QtLongLabel(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = model == null ? "" : model.ToString();
            var htmlAttributes = new Dictionary<string, string>();
            string original = value;
            string relatedValue = string.Empty;
            string originalRelatedValue = string.Empty;
            if (!string.IsNullOrEmpty(attr.RelatedProperty))
            {
                htmlAttributes.Add("class", "labelShort");
                originalRelatedValue = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, attr.RelatedProperty)?.ToString() ?? "";
                relatedValue = ReflectionTool.GetPropertyInfoFromCache(t, attr.RelatedProperty).GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute").GetName(originalRelatedValue);
            }
            else
            {
                htmlAttributes.Add("class", "labelLongContent");
                if (!string.IsNullOrEmpty(value))
                {
                    ConvertValueAttribute attrConvertValue = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                    if (attrConvertValue != null)
                    {
                        value = attrConvertValue.GetName(value);
                    }
                }
            }
            // Disabled, ReadOnly, or an existing record with AddOnly adds a readonly attribute,
            // which is written on both spans.
            if (attr.Disabled)
            {
                htmlAttributes.Add("readonly", "readonly");
            }
            else if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly))
            {
                htmlAttributes.Add("readonly", "readonly");
            }
            return QtLongLabel(property.Name, value, original, htmlAttributes, true, attr.Alias, attr.RelatedProperty, relatedValue, originalRelatedValue).Value;
        }

        /// <summary>
        /// Renders the display text, an optional related display text, and hidden inputs holding
        /// the unconverted originals, so the form posts raw values while showing names.
        /// </summary>
        static HtmlString QtLongLabel(string name, string value, string original, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, string laberName = null, string relatedName = null, string relatedValue = null, string originalRelatedValue = null)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "labelLongContent" } };
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;

            StringBuilder sb = new StringBuilder();
            sb.Append("<span");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(">");
            sb.Append(HtmlEncoder.Default.Encode(value ?? ""));
            sb.Append("</span>");
            sb.Append("<span");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(">");
            sb.Append(!string.IsNullOrEmpty(relatedValue) ? " " + relatedValue : "");
            sb.Append("</span>");
            sb.Append("<input type='hidden' name='" + name + "' id='" + id + "' value='" + HtmlEncoder.Default.Encode(original ?? "") + "'/>");
            if (!string.IsNullOrEmpty(relatedName))
            {
                sb.Append("<input type='hidden' name='" + relatedName + "' id='" + relatedName + "' value='" + HtmlEncoder.Default.Encode(originalRelatedValue ?? "") + "'/>");
            }
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' class='normal-label'>" + (laberName ?? name) + ":</span>");
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Like QtLongLabel, but DateTime properties are shown with the column's configured date
        /// format. Parsing uses the unconverted original, and text that does not parse keeps the
        /// converted value.
        /// </summary>
        internal static string QtLabel(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = model == null ? "" : model.ToString();
            var htmlAttributes = new Dictionary<string, string>();
            string original = value;
            string relatedValue = string.Empty;
            string originalRelatedValue = string.Empty;
            if (!string.IsNullOrEmpty(attr.RelatedProperty))
            {
                htmlAttributes.Add("class", "labelShort");
                originalRelatedValue = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, attr.RelatedProperty)?.ToString() ?? "";
                relatedValue = ReflectionTool.GetPropertyInfoFromCache(t, attr.RelatedProperty).GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute").GetName(originalRelatedValue);
            }
            else
            {
                htmlAttributes.Add("class", "labelContent");
                if (!string.IsNullOrEmpty(value))
                {
                    ConvertValueAttribute attrConvertValue = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                    if (attrConvertValue != null)
                    {
                        value = attrConvertValue.GetName(value);
                    }
                }
            }
            string displayValue = value;
            if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
            {
                if (DateTime.TryParse(original, out DateTime date))
                {
                    string format = getEntryRangeAndDateFormat(property.Name).Item2;
                    displayValue = date.ToString(format);
                }
            }
            return QtLabel(property.Name, displayValue, original, htmlAttributes, true, attr.Alias, attr.RelatedProperty, relatedValue, originalRelatedValue, attr.MaxLength, attr.Decimals).Value;
        }

        /// <summary>
        /// Simple label with no hidden-field attribute defaults beyond those of the core builder,
        /// and no label caption.
        /// </summary>
        public static HtmlString QtLabel(this IHtmlHelper htmlHelper, string name, string value = "", int maxLength = 30)
        {
            return QtLabel(name, value, "", null, false, "", null, null, null, maxLength, "");
        }

        /// <summary>
        /// Public label. The default class "labelContent" applies only when no attributes are
        /// passed.
        /// </summary>
        public static HtmlString QtLabel(this IHtmlHelper htmlHelper, string name, string value = "", string original = "", Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, string laberName = "", string relatedName = null, string relatedValue = null, string originalRelatedValue = null, int maxLength = 30)
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>() { { "class", "labelContent" } };
            return QtLabel(name, value, original, htmlAttributes, isCreateLaber, laberName, relatedName, relatedValue, originalRelatedValue, maxLength, "");
        }

        /// <summary>
        /// Core label builder. " label-tip" is always appended to the class. Number precision comes
        /// from FormatSetting, and an explicit decimals value overrides it.
        /// </summary>
        static HtmlString QtLabel(string name, string value, string original, Dictionary<string, string> htmlAttributes = null, bool isCreateLaber = false, string laberName = null, string relatedName = null, string relatedValue = null, string originalRelatedValue = null, int maxLength = 30, string decimals = "")
        {
            htmlAttributes = htmlAttributes ?? new Dictionary<string, string>();
            htmlAttributes = CheckAndAddInputClass(htmlAttributes, " label-tip");
            string id = htmlAttributes.ContainsKey("id") ? htmlAttributes["id"] : "";
            id = string.IsNullOrEmpty(id) ? name : id;

            string setDecimals = "";
            string setMaxNum = "";
            FormatSetting(name, ref setDecimals, ref setMaxNum);
            if (!string.IsNullOrEmpty(decimals))
            {
                setDecimals = decimals;
            }
            if (setDecimals != "")
            {
                // Numeric values, except the LINE_ID and OM_LINE_ID fields, are first formatted
                // with six decimals and then rounded half away from zero. For example, "3.14159"
                // with decimals "2" becomes "3.141590" and then "3.14". setDecimals must be an
                // integer string, or int.Parse throws.
                if (decimal.TryParse(value, out decimal number) && name != "LINE_ID" && name != "OM_LINE_ID")
                {
                    value = number.ToString("##.000000");
                    value = Math.Round(Convert.ToDecimal(value), int.Parse(setDecimals), MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
                }
            }

            StringBuilder sb = new StringBuilder();
            string shortValue = value;
            // A non-positive maxLength means 30. A 35-character value with maxLength 30 shows its
            // first 30 characters plus "...", and the full text sits in a hidden span that
            // Quantum.LabelTip shows on mouseover.
            if (maxLength <= 0)
            {
                maxLength = 30;
            }
            if (value != null && value.Length > maxLength)
            {
                shortValue = value.Substring(0, maxLength) + "...";
                sb.AppendFormat("<span onmouseover=\"Quantum.LabelTip(this)\" id=\"v_{0}\" {1}>{2}</span><span destFor=\"{0}\" style=\"display:none\"><p style=\"text-align:left;word-break:break-all \">{3}</p></span>", name, Base.GetHtmlAttributes(htmlAttributes), HtmlEncoder.Default.Encode(shortValue), HtmlEncoder.Default.Encode(value));
            }
            else
            {
                sb.AppendFormat("<span id=\"v_{0}\" {1}>{2}</span>", name, Base.GetHtmlAttributes(htmlAttributes), HtmlEncoder.Default.Encode(value ?? ""));
            }
            sb.Append("<span");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(">");
            sb.Append(!string.IsNullOrEmpty(relatedValue) ? " " + relatedValue : "");
            sb.Append("</span>");
            // The hidden input keeps the raw original under the field name, while the visible span
            // uses the id "v_" + name.
            sb.Append("<input type='hidden' name='" + name + "' id='" + id + "' value='" + HtmlEncoder.Default.Encode(original ?? "") + "'/>");
            if (!string.IsNullOrEmpty(relatedName))
            {
                sb.Append("<input type='hidden' name='" + relatedName + "' id='" + relatedName + "' value='" + HtmlEncoder.Default.Encode(originalRelatedValue ?? "") + "'/>");
            }
            if (isCreateLaber)
            {
                laberName = CacheResources.GetResourceName(laberName, true);
                if (string.IsNullOrEmpty(laberName))
                {
                    laberName = CacheResources.GetResourceName(name, true);
                }
                sb.Insert(0, "<span id='lbl_" + name + "' class='normal-label'>" + (laberName ?? name) + ":</span>");
            }
            return new HtmlString(sb.ToString());
        }

        /// <summary>
        /// Numeric box followed by a dropdown named name + "_UOM". That name lets DropDownList pick
        /// the default unit and wire the conversion handler when the name is in the weight or
        /// length unit lists. A "dataBound" key already in otherOptions makes Add throw.
        /// </summary>
        public static HtmlString QtNumericWithUom(this IHtmlHelper htmlHelper, string name, string numericValue = null, bool isDigits = false, Dictionary<string, string> numericHtmlAttributes = null, Dictionary<string, string> dic = null, bool isNeedEmpty = true, Dictionary<string, string> otherOptions = null, string selectedValue = null, bool isRequired = false, bool isReadOnly = false, bool IsNegativeNumber = false)
        {
            ValidateRule rule = isRequired ? new ValidateRule { Required = true } : null;
            numericHtmlAttributes = CheckAndAddInputClass(numericHtmlAttributes, "smallNumericInput");
            if (otherOptions != null)
            {
                otherOptions.Add("dataBound", "function(e) {e.sender.list.width('auto');}");
            }
            else
            {
                otherOptions = new Dictionary<string, string>() { { "dataBound", "function(e) {e.sender.list.width('auto');}" } };
            }
            string decimals = string.Empty;
            // A "decimals" entry sets the precision; it also stays in the dictionary, so it is
            // written as an attribute too.
            if (numericHtmlAttributes.ContainsKey("decimals"))
            {
                decimals = numericHtmlAttributes["decimals"];
            }
            if (isReadOnly && !numericHtmlAttributes.ContainsKey("readonly"))
            {
                numericHtmlAttributes.Add("readonly", "readonly");
            }
            return new HtmlString(InternalQtNumericText(name, numericValue, isDigits, false, IsNegativeNumber, string.Empty, string.Empty, decimals, rule, numericHtmlAttributes)
                + DropDownList(name + "_UOM", false, string.Empty, isRequired, isReadOnly, false, dic, false, "smallSelectbox", otherOptions, selectedValue, "", false, null, "", null, false, "").ToString());
        }

        /// <summary>
        /// Property version: the unit value and its options come from attr.RelatedProperty, and
        /// that related property's own DTOEditAttribute controls the dropdown. The dropdown has no
        /// label and uses the small styles.
        /// </summary>
        internal static string QtNumericWithUom(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            string uomValue = string.Empty;
            if (!string.IsNullOrEmpty(attr.RelatedProperty))
            {
                var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, attr.RelatedProperty);
                uomValue = model == null ? "" : model.ToString();
            }
            ConvertValueAttribute attrConvertValue = ReflectionTool.GetPropertyInfoFromCache(t, attr.RelatedProperty).GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
            var dic = new Dictionary<string, string>();
            if (attrConvertValue != null)
            {
                dic = attrConvertValue.GetKeyNameDictionary();
            }
            string numericHtml = QtNumericText(htmlHelper, property, attr, t, "smallNumericInput");
            DTOEditAttribute relatedAttr = ReflectionTool.GetPropertyInfoFromCache(t, attr.RelatedProperty).GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
            var uomOptions = new Dictionary<string, string>() { { "dataBound", "function(e) {e.sender.list.width('auto');}" } };
            return numericHtml + DropDownList(t.GetProperty(attr.RelatedProperty), relatedAttr, uomValue, dic, false, "smallSelectbox", null, uomOptions)?.ToString();
        }

        /// <summary>
        /// Appends className to an existing class with a space, or creates the entry. A null
        /// dictionary is replaced by a new one, so callers must use the return value.
        /// </summary>
        static Dictionary<string, string> CheckAndAddInputClass(Dictionary<string, string> htmlAttributes, string className)
        {
            if (htmlAttributes != null)
            {
                if (htmlAttributes.ContainsKey("class"))
                {
                    htmlAttributes["class"] += " " + className;
                }
                else
                {
                    htmlAttributes.Add("class", className);
                }
            }
            else
            {
                htmlAttributes = new Dictionary<string, string>() { { "class", className } };
            }
            return htmlAttributes;
        }

        /// <summary>
        /// Omits the name, so the input is not posted with the form.
        /// </summary>
        static StringBuilder CreateInputHtml(string value, ValidateRule validateRule, Dictionary<string, string> htmlAttributes, string id, string type = "text")
        {
            return CreateInputHtml(null, value, type, validateRule, htmlAttributes, id);
        }

        static StringBuilder CreateInputHtml(string name, string value, ValidateRule validateRule, Dictionary<string, string> htmlAttributes, string id, string type = "text")
        {
            return CreateInputHtml(name, value, type, validateRule, htmlAttributes, id);
        }

        /// <summary>
        /// Base input markup. The value is HTML-encoded (null gives empty) and autocomplete='off'
        /// is always written. It is followed by the caller's attributes and then the validation
        /// attributes, in that order.
        /// </summary>
        static StringBuilder CreateInputHtml(string name, string value, string type, ValidateRule validateRule, Dictionary<string, string> htmlAttributes, string id)
        {
            string encodedValue = HtmlEncoder.Default.Encode(value ?? "");
            string nameAttribute = name == null ? "" : "name=\"" + name + "\"";
            StringBuilder sb = new StringBuilder();
            sb.Append($"<input type=\"{type}\" id=\"{id}\" {nameAttribute} value=\"{encodedValue}\" autocomplete='off' ");
            sb.Append(Base.GetHtmlAttributes(htmlAttributes));
            sb.Append(GetValidateRuleHtmlStr(validateRule));
            sb.Append(" />");
            return sb;
        }

        /// <summary>
        /// Writes each entry as " key:value, " on its own line, skipping empty values. Values are
        /// raw JavaScript, so string options must carry their own quotes, as in "'startswith'".
        /// </summary>
        static string GetOtherOption(Dictionary<string, string> dic)
        {

            StringBuilder sb = new StringBuilder();
            if (dic == null)
            {
                return sb.ToString();
            }
            foreach (var item in dic.Where(item => !string.IsNullOrEmpty(item.Value)))
            {
                sb.AppendLine(" " + item.Key + ":" + item.Value + ", ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Kendo data-source literal with server filtering and synchronous reads from the given
        /// URL. The URL is inserted inside double quotes without escaping.
        /// </summary>
        static string GetDataSourceOption(string url)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($@"{{
    serverFiltering: true,
    transport: {{
        read: {{
            url: ""{url}"",
            async: false
        }}
    }}
}}");
            return sb.ToString();
        }

        /// <summary>
        /// Same shape rule as the expression overloads: the body must be a MemberExpression.
        /// </summary>
        static ValidateRule GetValidateRule<TModel, TProperty>(Expression<Func<TModel, TProperty>> expression)
        {
            return GetValidateRule<TModel>(((MemberExpression)expression.Body).Member.Name);
        }

        static ValidateRule GetValidateRule<TModel>(string propertyName)
        {
            return GetValidateRule(typeof(TModel), propertyName);
        }

        /// <summary>
        /// Resolves the PropertyInfo through the reflection cache and builds the base rule from it.
        /// </summary>
        static ValidateRule GetValidateRule(Type t, string propertyName)
        {
            return GetValidateRule(ReflectionTool.GetPropertyInfoFromCache(t, propertyName), t);
        }

        /// <summary>
        /// Adds the attribute's validation settings to the base rule. Pattern and message replace
        /// the base values only when non-empty; the flags and CharacterType are always copied.
        /// </summary>
        static ValidateRule GetValidateRule(Type t, string propertyName, DTOEditAttribute attr)
        {
            var validateRule = GetValidateRule(t, propertyName);

            validateRule.IsEmail = attr.ValidateIsEmail;
            validateRule.IsMobile = attr.ValidateIsMobile;

            validateRule.DisableSpecialCharacter = attr.ValidateSpecialCharacter;
            validateRule.IsPeriod = attr.ValidateIsPeriod;
            validateRule.CharacterType = attr.CharacterType;

            if (!string.IsNullOrEmpty(attr.InputPattern))
            {
                validateRule.Pattern = attr.InputPattern;
            }

            if (!string.IsNullOrEmpty(attr.InputValidationMessage))
            {
                validateRule.ValidationMessage = attr.InputValidationMessage;
            }
            return validateRule;
        }

        /// <summary>
        /// Base rule: Required when a RequiredAttribute exists, and MaxLength from AttrTool's
        /// reading of the property's length. A null PropertyInfo gives an empty rule.
        /// </summary>
        static ValidateRule GetValidateRule(PropertyInfo proInfo, Type t)
        {
            var rule = new ValidateRule();
            if (proInfo != null)
            {
                rule.Required = proInfo.GetCustomAttributeEx<RequiredAttribute>("RequiredAttribute") != null;
                rule.MaxLength = AttrTool.GetStringLengthFromAttribute(typeof(OraModelAttribute), proInfo, t);
            }

            return rule;
        }



        /// <summary>
        /// Writes validation attributes. maxlength appears only when MaxLength is above 1. Only one
        /// content check is written, chosen in order: special characters, mobile, email, period,
        /// explicit CharacterType, and last the raw pattern. For example, a rule with both IsEmail
        /// and a Pattern emits only the email check.
        /// </summary>
        static string GetValidateRuleHtmlStr(ValidateRule validateRule)
        {

            StringBuilder sb = new StringBuilder();
            if (validateRule != null)
            {
                if (validateRule.Required)
                {
                    sb.Append(" required ");
                }
                if (validateRule.MaxLength > 1)
                {
                    sb.Append(" maxlength='" + validateRule.MaxLength + "' ");
                }
                if (validateRule.DisableSpecialCharacter)
                {
                    sb.Append(StringUtil.BuidValidateAtt(CharacterType.禁止使用特殊字符));
                }
                else if (validateRule.IsMobile)
                {
                    sb.Append(StringUtil.BuidValidateAtt(CharacterType.手机号));
                }
                else if (validateRule.IsEmail)
                {
                    sb.Append(StringUtil.BuidValidateAtt(CharacterType.邮箱));
                }
                else if (validateRule.IsPeriod)
                {
                    sb.Append(StringUtil.BuidValidateAtt(CharacterType.身份证));
                }
                else if (validateRule.CharacterType != CharacterType.无)
                {
                    sb.Append(StringUtil.BuidValidateAtt(validateRule.CharacterType));
                }
                else if (!string.IsNullOrEmpty(validateRule.Pattern))
                {
                    sb.AppendFormat(" pattern='{0}' validationMessage='{1}' ", HtmlEncoder.Default.Encode(validateRule.Pattern), HtmlEncoder.Default.Encode(validateRule.ValidationMessage ?? ""));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Password from a property. A "udfedit" entry in ViewData stops AddOnly from making the
        /// field read-only on edit; explicit ReadOnly still applies.
        /// </summary>
        internal static string QtPassword(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, property.Name, attr);
            var htmlAttributes = new Dictionary<string, string>();


            if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly && !htmlHelper.ViewData.ContainsKey("udfedit")))
            {
                htmlAttributes.Add("readonly", "readonly");
                htmlAttributes.Add("class", "bigInputbox k-input ");
            }
            else
            {
                htmlAttributes.Add("class", "bigInputbox k-input");
            }

            htmlAttributes.Add("autocomplete", "off");

            return InternalQtStringText(property.Name, value, validateRule, true, htmlAttributes, "Password", attr.Alias).Value;

        }

        /// <summary>
        /// Text box from a property. Disabled and ReadOnly both render a readonly input. Masking is
        /// checked only when a model exists, so new records are never masked.
        /// </summary>
        internal static string QtStringText(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t, string defaultValue = null)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            string value = htmlHelper.ViewData.Model == null ? defaultValue : model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, property.Name, attr);
            var htmlAttributes = new Dictionary<string, string>();
            if (attr.Disabled)
            {
                htmlAttributes.Add("readonly", "readonly");
                htmlAttributes.Add("class", "bigInputbox k-input ");
            }
            else if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly && !htmlHelper.ViewData.ContainsKey("udfedit")))
            {
                htmlAttributes.Add("readonly", "readonly");
                htmlAttributes.Add("class", "bigInputbox k-input ");
            }
            else
            {
                htmlAttributes.Add("class", "bigInputbox k-input");
            }
            if (attr.MaxLength > 0)
            {
                htmlAttributes.Add("maxlength", attr.MaxLength.ToString());
            }

            bool isMask = false;
            if (htmlHelper.ViewData.Model != null)
            {
                MaskValueAttribute maskAttr = property.GetCustomAttributeEx<MaskValueAttribute>("MaskValueAttribute");
                isMask = maskAttr != null && maskAttr.IsMaskValue();
            }
            return InternalQtStringText(property.Name, value, validateRule, true, htmlAttributes, "text", attr.Alias, isMask).Value;

        }

        /// <summary>
        /// The checked value depends on the property type: "Y" for string, "1" for other types, and
        /// "true" for bool, whose value also becomes "true" or "false". For example, an int
        /// property holding 1 renders checked. A missing model value is "N".
        /// </summary>
        internal static string QtCheckBox(IHtmlHelper htmlHelper, PropertyInfo property, bool isDefaultCheck, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);

            var htmlAttributes = new Dictionary<string, string>();
            string value = model == null ? "N" : model.ToString();
            string checkedValue = "Y";
            if (property.PropertyType == typeof(string))
            {
                checkedValue = "Y";
            }
            else
            {
                checkedValue = "1";
            }
            if (property.PropertyType == typeof(bool))
            {
                value = model != null && (bool)model ? "true" : "false";
                checkedValue = "true";
            }
            if (htmlHelper.ViewData.Model == null)
            {
                if (!string.IsNullOrEmpty(attr.DefaultValue))
                {
                    value = attr.DefaultValue;
                }
            }

            // For an AddOnly field on an existing record, onclick returns false, so clicks cannot
            // change it but the value still posts.
            if (attr.AddOnly && htmlHelper.ViewData.Model != null)
            {
                htmlAttributes.Add("onclick", "return false");
            }
            var validateRule = GetValidateRule(t, property.Name);
            return QtCheckBox(htmlHelper, property.Name, value, validateRule, true, htmlAttributes, checkedValue, attr.Alias).Value;
        }

        /// <summary>
        /// When the attribute asks for enum values, an enum model is cast to int, so the selection
        /// uses its number rather than its name. For a new record the preselection comes, in order,
        /// from defaultValue, then DefaultValueAttribute, then attr.DropDownListDefaultValue.
        /// </summary>
        internal static string QtDropDownList(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, Type t, string defaultValue = null)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, property.Name);
            if (model != null && model.GetType().IsEnum && attr.EnumValue == DTOEditEnumValue.EnumValue)
            {
                model = (int)model;
            }
            string value = model == null ? "" : model.ToString();
            var selectedValue = string.Empty;
            if (htmlHelper.ViewData.Model == null)
            {
                if (!string.IsNullOrEmpty(defaultValue))
                {
                    selectedValue = defaultValue;
                }
                else
                {
                    if (property.GetCustomAttributeEx<DefaultValueAttribute>() != null)
                    {
                        selectedValue = property.GetCustomAttributeEx<DefaultValueAttribute>().Value?.ToString() ?? "";
                    }
                    else if (!string.IsNullOrEmpty(attr.DropDownListDefaultValue))
                    {
                        selectedValue = attr.DropDownListDefaultValue;
                    }
                }
            }
            return CreateSelectHtmlTag(htmlHelper, property, attr, value, selectedValue).ToString();
        }

        /// <summary>
        /// Builds the option list from the ConvertValueAttribute, where a "DefaultValue" key is a
        /// marker. For a new record its value becomes the fallback selection, and the key is always
        /// removed before rendering. A selected or current value not in the list is added as its
        /// own text, so "X" becomes option X/X and stays selectable.
        /// </summary>
        private static StringBuilder CreateSelectHtmlTag(IHtmlHelper htmlHelper, PropertyInfo property, DTOEditAttribute attr, string value, string selectedValue = null)
        {
            ConvertValueAttribute attrConvertValue = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
            var dic = new Dictionary<string, string>();
            var defaultValue = string.Empty;
            if (attrConvertValue != null)
            {
                foreach (var keyValue in attrConvertValue.GetKeyNameDictionary(true))
                {
                    dic.TryAdd(keyValue.Key, keyValue.Value);
                }
                if (htmlHelper.ViewData.Model == null && dic.ContainsKey("DefaultValue"))
                {
                    defaultValue = dic["DefaultValue"];
                }
                dic.Remove("DefaultValue");
            }
            if (!string.IsNullOrEmpty(selectedValue) && !dic.ContainsKey(selectedValue))
            {
                dic.Add(selectedValue, selectedValue);
            }
            if (!string.IsNullOrEmpty(value) && !dic.ContainsKey(value))
            {
                dic.Add(value, value);
            }
            if (string.IsNullOrEmpty(selectedValue) && !string.IsNullOrEmpty(defaultValue))
            {
                selectedValue = defaultValue;
            }

            return DropDownList(property, attr, value, dic, true, "bigSelectbox", selectedValue);
        }

        /// <summary>
        /// A DateTime property named "ts" (in any case) is rewritten with microseconds, so the
        /// hidden value keeps sub-second precision when posted back.
        /// </summary>
        public static string QtHidden(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, pi.Name);
            string value = model == null ? "" : model.ToString();
            if (pi.PropertyType.ToString() == "System.DateTime" && pi.Name.ToLower() == "ts" && model != null)
                value = DateTime.Parse(model.ToString()).ToString("yyyy-MM-dd HH:mm:ss.ffffff");

            return QtHidden(htmlHelper, pi.Name, value).Value;

        }

        /// <summary>
        /// Hidden input whose value is HTML-encoded. The name doubles as the id.
        /// </summary>
        public static HtmlString QtHidden(this IHtmlHelper htmlHelper, string name, string value)
        {
            return new HtmlString("<input type='hidden' name='" + name + "' id='" + name + "' value='" + HttpUtility.HtmlEncode(value) + "'/>");

        }

        /// <summary>
        /// Any value containing "0001", such as an unset DateTime's year, is cleared so the picker
        /// starts empty. Read-only is written with the "readOnly" key, which the date builder
        /// checks to skip the picker wiring.
        /// </summary>
        public static string QtDatePickerText(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t)
        {
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, pi.Name);
            string value = model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, pi.Name, attr);
            if (value.Contains("0001"))
            {
                value = "";
            }
            string propertyName = pi.Name;
            var htmlAttributes = new Dictionary<string, string>();

            if (attr.Disabled)
            {
                htmlAttributes.Add("readOnly", "readOnly");
            }
            else if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly && !htmlHelper.ViewData.ContainsKey("udfedit")))
            {
                htmlAttributes.Add("readOnly", "readOnly");
            }
            htmlAttributes.Add("class", "bigInputbox k-input");

            //格式化设置
            var (entryRange, format, dateFormat) = getEntryRangeAndDateFormat(propertyName);

            // An attribute format replaces the configured one, with its "yyyy-MM-dd" part swapped
            // for the user's date format.
            if (!string.IsNullOrEmpty(attr.DateTimeFormat))
            {
                format = attr.DateTimeFormat.Replace("yyyy-MM-dd", dateFormat);
            }
            return InternalQtStringTextQtDatePickerText(htmlHelper, propertyName, value, format, true, validateRule, htmlAttributes, entryRange, attr.Alias).Value;
        }

        /// <summary>
        /// 获取日期控件格式
        /// </summary>
        /// <param name="column_name">ST表字段名称名称</param>
        /// <returns>录入范围 ,日期显示的格式,日期控件使用的相应长度的格式</returns>
        private static (string, string, string) getEntryRangeAndDateFormat(string column_name)
        {
            //默认格式化
            Sys_FormatModel transSysFormat = UdfSysFormatSet.GetUdfSysFormatCache(StandardToolFactory.ToolInstanst.GetAppSetting("SysID"), column_name);
            // The format from the column's cached setting wins over the global date format, and a
            // missing ENTRY_RANGE falls back to "10".
            string format = string.Empty;
            //日期录入方式
            string EntryRange = "10";
            if (transSysFormat != null)
            {
                format = transSysFormat.COL_FORMAT;
                EntryRange = transSysFormat.ENTRY_RANGE ?? "10";
            }
            else
            {
                format = QtFormatSetting.GetQtFormatSettingByCache().DateFormatString;
            }
            //设置日期时间使用的日期格式化
            string dateFormat = UserContext.IsLogin() ? UserContext.GetLoginUser().DATE_FORMAT : null;
            // The user's date format replaces the date part and keeps any time part. For example,
            // "yyyy-MM-dd HH:mm" with "dd/MM/yyyy" gives "dd/MM/yyyy HH:mm". Without a logged-in
            // user's format, the format is kept and dateFormat is reported as "yyyy-MM-dd".
            if (!string.IsNullOrEmpty(dateFormat))
            {
                string[] fmtSplit = format.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fmtSplit.Length == 2)
                {
                    format = dateFormat + " " + fmtSplit[1];
                }
                else
                {
                    format = dateFormat;
                }
            }
            else
            {
                dateFormat = "yyyy-MM-dd";//默认值
            }

            return (EntryRange, format, dateFormat);
        }

        /// <summary>
        /// int and int? properties set IsDigits on the attribute object itself. An empty value
        /// falls back to attr.DefaultValue.
        /// </summary>
        internal static string QtNumericText(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t, string defaultStyle = "bigNumericInput", string defaultValue = null)
        {
            if (pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?))
            {
                attr.IsDigits = true;
            }
            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, pi.Name);
            string value = htmlHelper.ViewData.Model == null ? defaultValue : model == null ? "" : model.ToString();
            var validateRule = GetValidateRule(t, pi.Name);
            var htmlAttributes = new Dictionary<string, string>();
            htmlAttributes.Add("class", defaultStyle);
            // Read-only follows the same ReadOnly/AddOnly/udfedit rule as the text and password
            // boxes.
            if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly && !htmlHelper.ViewData.ContainsKey("udfedit")))
            {
                htmlAttributes.Add("readonly", "readonly");
            }
            if (string.IsNullOrEmpty(value))
            {
                value = attr.DefaultValue;
            }

            return InternalQtNumericText(pi.Name, value, attr.IsDigits, true, attr.IsNegativeNumber, attr.MinValue, attr.MaxValue, attr.Decimals, validateRule, htmlAttributes, attr.Alias, attr.MaxLength);


        }

        /// <summary>
        /// Numeric builder. The rule's MaxLength becomes 8 for integers and 0 otherwise, replacing
        /// any caller value, and a positive maxLength replaces that. The text input is built first
        /// and a kendoNumericTextBox script is appended.
        /// </summary>
        static string InternalQtNumericText(string name, string value, bool isDegits, bool isCreateLaber, bool IsNegativeNumber, string minValue, string maxValue, string decimals, ValidateRule rule, Dictionary<string, string> htmlAttribute, string laberName = null, int maxLength = 0)
        {
            if (rule == null)
            {
                rule = new ValidateRule { MaxLength = isDegits ? 8 : 0 };
            }
            else
            {
                rule.MaxLength = isDegits ? 8 : 0;
            }
            if (maxLength > 0)
            {
                rule.MaxLength = maxLength;
            }
            var html = InternalQtStringText(name, value, rule, isCreateLaber, htmlAttribute, "text", laberName).Value;
            // Decimals start as "0" or "2", may be changed by FormatSetting, and an explicit
            // decimals value wins last. The max bound comes from FormatSetting's decimals, before
            // the explicit override. For example, a non-integer field with no settings gives
            // format 'n2', decimals:2, min:0, max:99999999.99.
            string setDecimals = isDegits ? "0" : "2";
            string setMaxNum = "";
            string setMinNum = ",min:0";//最小值
            if (IsNegativeNumber)
            {
                setMinNum = "";
            }
            else if (!string.IsNullOrEmpty(minValue))
            {
                setMinNum = ",min:" + minValue;
            }

            FormatSetting(name, ref setDecimals, ref setMaxNum);
            // When a length limit is set, the automatic max bound is dropped; an explicit maxValue
            // still replaces whatever is left.
            if (maxLength > 0)
            {
                setMaxNum = "";
            }
            if (!string.IsNullOrEmpty(decimals))
            {
                setDecimals = decimals;
            }
            var setMaxNumber = string.IsNullOrEmpty(maxValue) ? setMaxNum : ",max:" + maxValue;
            html = html + "<script>$('#" + name + "').kendoNumericTextBox({format: 'n" + setDecimals + "',decimals:" + setDecimals + setMinNum + setMaxNumber + "});</script>";
            return html;
        }

        /// <summary>
        /// 格式化控制方法,设置number类型数据精度
        /// </summary>
        /// <param name="name">字段属性名称</param>
        /// <param name="decimals">小数点后位数</param>
        /// <param name="maxStr">数据最大极限值</param>
        private static void FormatSetting(string name, ref string decimals, ref string maxStr)
        {

            // Precision is changed only for a logged-in user. A column-specific format wins;
            // otherwise the first matching name list (quantity, weight/volume, unit price, money,
            // aging, temperature) supplies it. When nothing matches, the incoming decimals stay as
            // they were.
            if (UserContext.IsLogin()
                && UserContext.GetLoginUser() != null)
            {//已登录用户
                Sys_FormatModel transSysFormat = UdfSysFormatSet.GetUdfSysFormatCache(StandardToolFactory.ToolInstanst.GetAppSetting("SysID"), name);

                if (transSysFormat != null)
                {
                    decimals = transSysFormat.COL_FORMAT.ToString();
                }
                else
                {
                    var setting = QtFormatSetting.GetQtFormatSettingByCache();
                    if (Base.QuantityPropertyNameList.ContainsKey(name))
                        decimals = setting.Quantity;
                    else if (Base.WeightVolumePropertyNameList.ContainsKey(name))
                        decimals = setting.WeightVolume;
                    else if (Base.UnitPricePropertyNameList.ContainsKey(name))
                        decimals = setting.UnitPrice;
                    else if (Base.MoneyPropertyNameList.ContainsKey(name))
                        decimals = setting.Money;
                    else if (Base.AgingPropertyNameList.ContainsKey(name))
                        decimals = setting.Aging;
                    else if (Base.TemperaturePropertyNameList.ContainsKey(name))//温度字段
                        decimals = setting.Temperature;


                }
            }

            // Maps 0 to 6 decimals to a max with eight integer digits; any other value leaves
            // maxStr unchanged.
            switch (decimals)
            {
                case "0":
                    maxStr = ",max:99999999";
                    break;

                case "1":
                    maxStr = ",max:99999999.9";
                    break;

                case "2":
                    maxStr = ",max:99999999.99";
                    break;

                case "3":
                    maxStr = ",max:99999999.999";
                    break;

                case "4":
                    maxStr = ",max:99999999.9999";
                    break;

                case "5":
                    maxStr = ",max:99999999.99999";
                    break;

                case "6":
                    maxStr = ",max:99999999.999999";
                    break;
            }


        }

        /// <summary>
        /// Autocomplete from a property. Because the template has no placeholder for rule
        /// attributes, the validation attributes are passed inside the value of a "g" entry, framed
        /// by quote characters. A label is added before the control and a message span after it.
        /// </summary>
        internal static string QtAutoComplate(IHtmlHelper htmlHelper, PropertyInfo pi, DTOEditAttribute attr, Type t, string defaultValue = null)
        {

            var model = BaseExtention.GetModelDataByPropertyName(new Base(), htmlHelper, pi.Name);
            string value = htmlHelper.ViewData.Model == null ? defaultValue : model == null ? "" : model.ToString();
            string propertyName = pi.Name;
            var validateRule = GetValidateRule(t, propertyName);
            var htmlAttributes = new Dictionary<string, string>();
            htmlAttributes.Add("g", "'  " + GetValidateRuleHtmlStr(validateRule) + " g='");

            // Read-only also skips the advanced-search wiring, since QtAutoComplate checks for
            // this "readonly" entry.
            if (attr.ReadOnly || (htmlHelper.ViewData.Model != null && attr.AddOnly && !htmlHelper.ViewData.ContainsKey("udfedit")))
            {
                htmlAttributes.Add("readonly", "readonly");
            }

            var content = htmlHelper.QtAutoComplate(new AutoComplateParams
            {
                IsMatch = attr.AutoComplateIsMatch,
                AdvancedSearchAction = attr.AutoComplateAdvancedSearchAction,
                AutoComplateContrller = attr.AutoComplateContrller,
                AdvancedSearchType = attr.AutoComplateAdvancedSearchType,
                DefaultText = value,
                Id = propertyName,
                IsAdvancedSearch = attr.AutoComplateIsAdvancedSearch,
                IsRequired = validateRule.Required,
                SourceUrl = attr.AutoComplateSourceUrl,
                SndID = attr.AutoComplateSndID,
                AutoComplateCallBack = attr.AutoComplateCallBack,
                MultiSelect = attr.AutoComplateIsMultiSelect
            }, htmlAttributes).Value;

            //Create Alias
            var translationName = attr.Alias;
            // The alias lookup comes first, then the property name.
            translationName = CacheResources.GetResourceName(translationName, true);

            if (string.IsNullOrEmpty(translationName))
            {
                translationName = CacheResources.GetResourceName(propertyName, true);
            }
            var labelHtml = "<span id='lbl_" + propertyName + "' class='" + (validateRule.Required ? "requird-laber" : "normal-label") + "'>" + translationName + ":</span>";

            return labelHtml + content + "<span class=\"k-invalid-msg\"  data-for=\"" + propertyName + "\" ></span>";
        }
    }
}
