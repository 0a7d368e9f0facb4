/*
 * Turns objects and lists into DataTables, rewrites rule-set where clauses from
 * EFEx.QtRuleSetBuilder into DataTable filter syntax or database SQL, and renders an HTML rule
 * editor. QtRuleSetting calls BuildHtmlTemplate, which first calls ReflectModelOrTable and then
 * BuildScript appends the startup script. Fields come from one model type, from the properties
 * that several types share by name, or from the columns of a DataTable. The placeholder dictionary
 * dicKeys is shared across these calls: ReflectModelOrTable adds the labels and field-type lists,
 * BuildHtmlTemplate adds the row markup and default rows, and Base.ReplaceKeysFileds then writes
 * them into HtmlInit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Quantum.FrameWorkCore.RuleSetEngine;
using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace Quantum.FrameWorkCore.WebUI
{


    public static class QtRuleSet
    {
        /// <summary>
        /// Builds a one-row table whose columns mirror the properties of type and whose cells hold
        /// the values read from o. For example, an int? Age property becomes an Int32 column, and a
        /// null Age is stored as DBNull.Value.
        /// </summary>
        public static System.Data.DataTable ConvertObj2Table(object o, Type type)
        {
            DataTable dt = new DataTable();
            PropertyInfo[] propertyInfos = Reflection.ReflectionTool.GetPropertyInfosFromCache(type);
            #region 构造空表
            foreach (var item in propertyInfos)
            {
                Type colType = item.PropertyType;
                if (item.PropertyType.IsGenericType
                    && item.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Nullable<T> is unwrapped because DataColumn does not accept Nullable types
                    // as its DataType.
                    colType = item.PropertyType.GetGenericArguments()[0];
                }
                dt.Columns.Add(item.Name, colType);
            }
            #endregion
            #region 构造数据行并赋值
            DataRow dr = dt.NewRow();
            foreach (var item in propertyInfos)
            {
                object propValue = Reflection.ReflectionTool.GetPropertyValue(item.Name, o);
                if (propValue == null)
                {
                    propValue = DBNull.Value;
                }
                dr[item.Name] = propValue;
            }
            dt.Rows.Add(dr);
            #endregion

            return dt;
        }

        /// <summary>
        /// Builds a one-row table like ConvertObj2Table, but its columns are left with the default
        /// string type. The row is added as an object array in the same property order as the
        /// columns, so each value lands in the column of the same index.
        /// </summary>
        public static DataTable BuildDataTableByObject(object o, Type type)
        {
            DataTable dt = new DataTable();
            PropertyInfo[] propertyInfos = Reflection.ReflectionTool.GetPropertyInfosFromCache(type);
            foreach (var item in propertyInfos)
            {
                dt.Columns.Add(item.Name);
            }
            dt.Rows.Add(propertyInfos.Select(p => p.GetValue(o, null)).ToArray());
            return dt;
        }
        /// <summary>
        /// A null or empty list returns a table with no columns. Otherwise the columns are taken
        /// from the runtime type of the first element, not from T, and each column type has any
        /// Nullable wrapper removed.
        /// </summary>
        public static DataTable BuildDataTableByList<T>(List<T> entitys)
        {
            if (entitys == null || entitys.Count < 1)
            {
                return new DataTable();
            }
            Type t = entitys[0].GetType();
            PropertyInfo[] pArray = Reflection.ReflectionTool.GetPropertyInfosFromCache(t);
            var newTable = new DataTable();
            foreach (PropertyInfo p in pArray)
            {
                newTable.Columns.Add(p.Name, EFEx.DynamicSearch.TypeUtil.GetUnNullableType(p.PropertyType));
            }
            foreach (var item in entitys)
            {
                // Every element must have exactly the first element's runtime type. A derived-type
                // element therefore throws, even when it is assignable to T.
                if (item.GetType() != t)
                {
                    throw new Exception(C.R("要转换的集合元素类型不一致"));
                }
                object[] tempList = new object[pArray.Length];
                for (int i = 0; i < pArray.Length; i++)
                {
                    tempList[i] = pArray[i].GetValue(item, null);
                }
                newTable.Rows.Add(tempList);
            }
            return newTable;
        }
        /// <summary>
        /// Produces a filter string in the syntax of DataTable.Select. Double quotes become single
        /// quotes, == becomes = and != becomes &lt;&gt;. Method-style calls then become LIKE with *
        /// wildcards. For example, Name.Contains('abc') becomes Name like '*abc*', and
        /// !Name.Contains('abc') becomes Name not like '*abc*'.
        /// </summary>
        public static string BuildSqlWhereByRuleForDataTable(List<RuleSetValue> ruleSetValues, Type type = null)
        {
            var whereResult = EFEx.QtRuleSetBuilder.BuildSqlWhereByRule(ruleSetValues, type).Replace("\"", "'")
                .Replace("==", "=")
                .Replace("!=", "<>").ToString();
            // The item group is the field name, optionally prefixed with !, and the value group
            // runs lazily up to the first quote that is followed by ). In the negated branch the
            // leading ! is removed and the outer quotes are cut off with Substring.
            whereResult = Regex.Replace(whereResult, @"(?<item>[\w|!]*?).Contains\((?<value>.*?')\)", match =>
                match.Groups[1].Value.StartsWith("!")
                    ? match.Groups[1].Value.Trim().Remove(0, 1) + " not like '*" +
                      match.Groups[2].Value.Trim().Substring(1, match.Groups[2].Value.Trim().Length - 2) + "*'"
                    : match.Groups[1].Value + " like '*" + (match.Groups[2].Value.Trim().Replace("'", "")) + "*'");
            // StartsWith becomes a trailing wildcard only. For example, Code.StartsWith('A1')
            // becomes Code like 'A1*'.
            whereResult = Regex.Replace(whereResult, @"(?<item>[\w|!]*?).StartsWith\((?<value>.*?')\)", match =>
                match.Groups[1].Value.StartsWith("!") ? match.Groups[1].Value.Trim().Remove(0, 1) + " not like '" +
                                                        match.Groups[2].Value.Trim()
                                                            .Substring(1, match.Groups[2].Value.Trim().Length - 2) +
                                                        "*'"
                    : match.Groups[1].Value + " like '" + (match.Groups[2].Value.Trim().Replace("'", "")) + "*'");
            // EndsWith becomes a leading wildcard only. For example, Code.EndsWith('A1') becomes
            // Code like '*A1'.
            whereResult = Regex.Replace(whereResult, @"(?<item>[\w|!]*?).EndsWith\((?<value>.*?')\)", match =>
                match.Groups[1].Value.StartsWith("!") ? match.Groups[1].Value.Trim().Remove(0, 1) + " not like '*" +
                                                        match.Groups[2].Value.Trim()
                                                            .Substring(1, match.Groups[2].Value.Trim().Length - 2) +
                                                        "'"
                    : match.Groups[1].Value + " like '*" + (match.Groups[2].Value.Trim().Replace("'", "")) + "'");
            return whereResult;
        }
        /// <summary>
        /// Produces a database WHERE fragment. The null comparisons must be replaced before ==
        /// becomes =, otherwise ==NULL would turn into =NULL and no longer match. Here != is only
        /// rewritten when it is followed by NULL or null.
        /// </summary>
        public static string BuildSqlWhereByRuleForDB(List<RuleSetValue> ruleSetValues, Type type = null)
        {
            var whereResult = EFEx.QtRuleSetBuilder.BuildSqlWhereByRule(ruleSetValues, type).Replace("\"", "'")
                .Replace("==NULL"," is null ")
                .Replace("==null"," is null ")
                .Replace("!=NULL"," is not null ")
                .Replace("!=null"," is not null ")
                .Replace("==", "=").ToString();
            // Contains becomes LIKE with % wildcards. For example, Name.Contains('abc') becomes
            // Name like '%abc%'. Here the value group runs up to the first ) and does not need a
            // closing quote.
            whereResult = Regex.Replace(whereResult, @"(?<item>[\w|!]*?).Contains\((?<value>.*?)\)", match =>
                match.Groups[1].Value.StartsWith("!") ? match.Groups[1].Value.Remove(0, 1) + " not like '%" +
                                                        match.Groups[2].Value.Substring(1, match.Groups[2].Value.Length - 2) +
                                                        "%'"
                    : match.Groups[1].Value + " like '%" + (match.Groups[2].Value.Trim().Replace("'", "")) + "%'");
            return whereResult;
        }

        /// <summary>
        /// Renders the complete rule editor: the table markup first, then the script that wires it
        /// up. It returns an HtmlString so that Razor writes the markup without encoding it.
        /// </summary>
        public static HtmlString QtRuleSetting(this IHtmlHelper htmlHelper, RuleSetParams paras)
        {
            StringBuilder strHtmlContainer = BuildHtmlTemplate(htmlHelper, paras);
            strHtmlContainer = BuildScript(paras, strHtmlContainer);
            return new HtmlString(strHtmlContainer.ToString());
        }

        /// <summary>
        /// 构建html字符串
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        private static StringBuilder BuildHtmlTemplate(IHtmlHelper htmlHelper, RuleSetParams paras)
        {
            StringBuilder sbHtml = new StringBuilder();

            #region 数据准备，字段类型等
            // The keys are what the logic dropdown submits; the values are localized labels.
            Dictionary<string, string> dicLogic = new()
            {
                { "and", C.R("并且") },
                { "Or", C.R("或者") }
            };
            // Maps each operator token the operator dropdown submits to its localized label.
            Dictionary<string, string> dicLogicOper = new()
            {
                {"⊂", C.R("包含")},
                {"⊄", C.R("不包含")},
                {"==", C.R("等于")},
                {"<>",C.R("不等于")},
                {"≥",C.R("大于等于")},
                {"≤",C.R("小于等于")},
                {">",C.R("大于")},
                {"<",C.R("小于")},
                {"sdiff", C.R("几天前")},
                {"ediff", C.R("几天后")},
                {"in",C.R("其中之一")},
                {"ni", C.R("非其中之一")},
                {"mc", C.R("多包含")},
                {"bw", C.R("开始于")},
                {"ew", C.R("结束于")}
            };
            Dictionary<string, string> dicKeys = new Dictionary<string, string>();
            // Must run before any other dicKeys.Add here. It adds the table ID, the header labels
            // and the field-type lists, and it returns the field map that the dropdowns below use.
            Dictionary<string, RuleSetPropInfo> dicPropertys = ReflectModelOrTable(paras, dicKeys);
            // Reordered by display name so that the field dropdown lists the fields alphabetically
            // by label.
            dicPropertys = dicPropertys.OrderBy(a => a.Value.DisplayName).ToDictionary(a => a.Key, a => a.Value);
            // JSON mapping each convert-value field to its key/value pairs. It is HTML-encoded
            // because it goes inside the value attribute of a hidden input.
            var convertType = HttpUtility.HtmlEncode(JsonEx.JsonConvert.JsonSerializer(dicPropertys.Where(x => x.Value.IsConvertValue).ToDictionary(x => x.Key, x => x.Value.ConvertValueDic.ToList()), false));
            dicKeys.Add("$PropType_DropDownJson$", convertType);

            //操作符和逻辑符
            string baseRow = RowTemplateHtml.Replace("$RuleTableID$", paras.ID)
                .Replace("$defaultGroupValue$", "")
                .Replace("$defaultGroupValue$", "")
                .Replace("$ddlLogic$", ((QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicLogic)
                    .Value)))
                .Replace("$ddlPro$",
                    ((QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicPropertys.ToDictionary(x => x.Key, x => x.Value.DisplayName), false, true)
                        .Value)))
                .Replace("$ddlOper$", ((QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicLogicOper)).Value))
                .Replace("$ddlValue$", (QtTextInput.QtStringText(htmlHelper, Guid.NewGuid().ToString("N"), "", null, new Dictionary<string, string>() { { "onchange", $@"Quantum.CalcRule(""{paras.ID}"")" } })
                        .Value))
                .Replace("$添加$", C.R("添加")).Replace("$删除$", C.R("删除"))
                ;
            // The base row is stored as a placeholder value, so that it is substituted into
            // HtmlInit along with the other keys.
            dicKeys.Add("$BaseRow$", baseRow);
            #endregion


            //默认行
            if (paras.DefaultValues != null && paras.DefaultValues.Count > 0)
            {
                StringBuilder sbTemp = new();
                // Default rows bind Quantum.RuleDropDownChange with the table ID to every
                // dropdown, which the base row does not.
                var dropDownEvent = new Dictionary<string, string>() { { "change", $"function () {{ Quantum.RuleDropDownChange(this, '{paras.ID}'); }} " } };

                // Rows are sorted only when some SortId is set. For example, SortIds 0,0,0 keep
                // the given order, while 2,1 become 1,2.
                if (paras.DefaultValues.Sum(m => m.SortId) > 0)
                {
                    paras.DefaultValues = paras.DefaultValues.OrderBy(a => a.SortId).ToList();
                }
                foreach (RuleSetValue ruleSetValue in paras.DefaultValues)
                {
                    sbTemp.Append("<tr data='data'>");
                    string htmlValue;
                    //判断是否反射出了当前属性为 可转换值属性
                    if (dicPropertys.TryGetValue(ruleSetValue.FiledValue, out var ruleSetPropInfo) && ruleSetPropInfo.IsConvertValue)
                    {
                        string value = String.Empty;
                        string val = ruleSetValue.Val;
                        // When UseConverValue is set, Val holds dictionary values and is mapped
                        // back to their keys. For example, with {"1":"Open","2":"Closed"}, Val
                        // "Closed,Open" gives "2,1," and then "2,1" once the trailing comma is
                        // trimmed. A value with no match adds an empty entry.
                        if (paras.UseConverValue)
                        {
                            if (val.IsNotNullOrEmpty())
                            {
                                foreach (var v in val.Split(',').ToList())
                                {
                                    string key = ruleSetPropInfo.ConvertValueDic.FirstOrDefault(x => x.Value == v).Key;
                                    value += key + ",";
                                }
                            }
                        }
                        else
                        {
                            value = ruleSetValue.Val ?? String.Empty;
                        }
                        // An empty value becomes a list holding one empty string, so that nothing
                        // is preselected.
                        htmlValue = QtTextInput.QtMuiltSelect(htmlHelper, Guid.NewGuid().ToString("N"), ruleSetPropInfo.ConvertValueDic, value.TrimEnd(',').Split(',').ToList(), false, 150, 10000, false, new Dictionary<string, string>() { { "onchange", $@"Quantum.CalcRule(""{paras.ID}"")" } }).Value;
                    }
                    else
                    {
                        htmlValue = QtTextInput.QtStringText(htmlHelper, Guid.NewGuid().ToString("N"), ruleSetValue.Val, null, new Dictionary<string, string>() { { "onchange", $@"Quantum.CalcRule(""{paras.ID}"")" } }).Value;

                    }
                    // Same template as the base row, but the hidden group input receives the
                    // rule's Group, and the dropdowns preselect its Logic, field and Op.
                    var defaultRow = RowTemplateHtml.Replace("$RuleTableID$", paras.ID)
                        .Replace("$defaultGroupValue$", @"value='" + ruleSetValue.Group + "'")
                        .Replace("$添加$", C.R("添加")).Replace("$删除$", C.R("删除"))
                        .Replace("$ddlLogic$", (
                            (QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicLogic, false, false, ruleSetValue.Logic, false, false, false, dropDownEvent)
                                .Value)))
                        .Replace("$ddlPro$",
                            ((QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicPropertys.ToDictionary(x => x.Key, x => x.Value.DisplayName), false, true, ruleSetValue.FiledValue, false, false, false, dropDownEvent)
                                .Value)))
                        .Replace("$ddlOper$", ((QtTextInput.QtDropDownList(htmlHelper, Guid.NewGuid().ToString("N"), dicLogicOper, false, false, ruleSetValue.Op, false, false, false, dropDownEvent)).Value))
                        .Replace("$ddlValue$", htmlValue)
                        ;
                    sbTemp.Append(defaultRow);
                    sbTemp.Append("</tr>");
                }
                // Replaces any dicKeys placeholders that remain in the default rows before they
                // are stored. The rows are inserted as $DefaultValue$ when HtmlInit is filled.
                dicKeys.Add("$DefaultValue$", Base.ReplaceKeysFileds(sbTemp.ToString(), dicKeys));
            }
            else
            {
                dicKeys.Add("$DefaultValue$", "");
            }
            // Written as "True" or "False", the output of bool.ToString.
            dicKeys.Add("$PropType_UseConvertValue$", paras.UseConverValue.ToString());
            // Every placeholder in HtmlInit must have a key in dicKeys by this point, or it stays
            // in the markup as literal text.
            sbHtml.Append(Base.ReplaceKeysFileds(HtmlInit, dicKeys));
            return sbHtml;
        }
        /// <summary>
        /// On document ready, turns the add, delete and merge links inside this table into Kendo
        /// buttons. It lets the header checkbox set every row checkbox of class ID_checkbox, then
        /// calls the paste, CalcRule and merge-reset helpers for the table. Only $RuleTableID$ is
        /// replaced in it.
        /// </summary>
        public const string JsInit = @"<script>
                                    $(function () {
                                    $(""#$RuleTableID$ a[btnStyle='imgBtnAdd']"").kendoButton({
                                        spriteCssClass: ""k-icon k-i-plus"",
                                        click: Quantum.RuleTableAddRuleRow
                                    });
                                    $(""#$RuleTableID$ a[btnStyle='imgBtnDel']"").kendoButton({
                                        spriteCssClass: ""k-icon k-i-plus"",
                                        click: Quantum.RuleTableDeleteRuleRow
                                    });
                                    $(""#$RuleTableID$ a[btnStyle='btnMerge']"").kendoButton({
                                        spriteCssClass: ""k-icon k-i-group"",
                                        click: Quantum.MergeRuleSelect
                                    });
                                    $(""#$RuleTableID$_CheckAll"").click(function() {
                                        var target = $(this).attr('data-check-target');
                                        if ($(this).prop('checked')) {
                                            $(target).prop('checked', true);
                                        } else {
                                            $(target).prop('checked', false);
                                        }
                                    });
                                    Quantum.RuleTableExcelPaste('$RuleTableID$');
                                    Quantum.CalcRule('$RuleTableID$');
                                    Quantum.ResetMergeByGroupValues('$RuleTableID$');
                                    });
                                    </script>";



        /// <summary>
        /// Editor markup: a header row, the hidden base row, the default rows, and a footer. The
        /// footer's hidden inputs carry comma-separated field-name lists by type, the convert-value
        /// JSON and the UseConvertValue flag. The header checkbox's data-check-target selects the
        /// row checkboxes by the class given in RowTemplateHtml.
        /// </summary>
        public const string HtmlInit = @"<table class=""RuleContainer"" id=""$RuleTableID$"">
                                    <tr>
                                        <td class=""groupAction""><input type=""checkbox"" id=""$RuleTableID$_CheckAll"" data-check-target="".$RuleTableID$_checkbox"" ></td>
                                        <td class=""groups""></td>
                                        <td class=""logical"">$并且或者$</td>
                                        <td class=""field logical"">$字段$</td>
                                        <td class=""oper logical"">$运算符$</td>
                                        <td class=""rulesetValue logical"">$值$</td>
                                        <td class=""add-remove""></td>
                                    </tr>
                                    <tr id=""baseRow"" style=""display: none"">
                                        $BaseRow$
                                    </tr>
                                    $DefaultValue$
                                    <tr>
                                        <td colspan=""7""><a btnstyle='imgBtnAdd'>$添加新子句$</a> <a btnstyle='btnMerge'>$合并$</a>
                                            <input type=""hidden"" name=""groupCount"" value=""0"" />
                                            <input type=""hidden"" name=""PropType_Decimal"" value=""$PropType_Decimal$"" />
                                            <input type=""hidden"" name=""PropType_DropDown"" value=""$PropType_DropDown$"" />
                                            <input type=""hidden"" name=""PropType_DropDownJson"" value=""$PropType_DropDownJson$"" />
                                            <input type=""hidden"" name=""PropType_String"" value=""$PropType_String$"" />
                                            <input type=""hidden"" name=""PropType_Date"" value=""$PropType_Date$"" />
                                            <input type=""hidden"" name=""PropType_UseConvertValue"" value=""$PropType_UseConvertValue$"" />
                                        </td>
                                    </tr>
                                    <tr>
                                        <td colspan=""7"">
                                            <div class=""LogContent""></div>
                                        </td>
                                    </tr>
                                </table>";
        /// <summary>
        /// Seven cells that line up with the seven header columns of HtmlInit. The checkbox class
        /// is derived from the table ID, so that the check-all target reaches only this table's
        /// rows.
        /// </summary>
        public const string RowTemplateHtml = @"<td>
                                            <input type=""checkbox"" class=""$RuleTableID$_checkbox"" /></td>
                                        <td>
                                            <input name='groupValue' type=""hidden"" $defaultGroupValue$ /></td>
                                        <td>$ddlLogic$</td>
                                        <td class=""field"">$ddlPro$</td>
                                        <td class=""oper"">$ddlOper$</td>
                                        <td class=""rulesetValue"">$ddlValue$</td>
                                        <td class=""add-remove""><a btnstyle='imgBtnAdd' style=""margin-bottom: 0"">$添加$</a> <a btnstyle='imgBtnDel' style=""margin-bottom: 0"">$删除$</a></td>";

        /// <summary>
        /// Script template that binds a Kendo dropdown's change event to Quantum.CalcRule. Both
        /// $id$ and $RuleTableID$ must be replaced before it is emitted.
        /// </summary>
        public const string BindDDlChangeEvent = @"var dropdownlist = $('#$id$').data('kendoDropDownList');
                                                dropdownlist.bind('change', function () { Quantum.CalcRule('$RuleTableID$'); } );";

        /// <summary>
        /// 反射查询或者Model对象，读取dicKeys需要的字符串
        /// </summary>
        /// <param name="paras"></param>
        /// <param name="dicKeys"></param>
        /// <returns></returns>
        private static Dictionary<string, RuleSetPropInfo> ReflectModelOrTable(RuleSetParams paras, Dictionary<string, string> dicKeys)
        {

            // Keys are field names. dicKeys must arrive without any of the keys added here,
            // because Dictionary.Add throws on a duplicate key.
            Dictionary<string, RuleSetPropInfo> dicPropertyType = new();
            dicKeys.Add("$RuleTableID$", paras.ID);
            dicKeys.Add("$并且或者$", C.R("并且或者"));
            dicKeys.Add("$字段$", C.R("字段"));
            dicKeys.Add("$运算符$", C.R("运算符"));
            dicKeys.Add("$值$", C.R("值"));
            dicKeys.Add("$添加新子句$", C.R("添加新子句"));
            dicKeys.Add("$合并$", C.R("合并"));
            // The model branch runs when T or MultiTypes is set, and MultiTypes takes precedence
            // over T. Otherwise T_Table supplies the columns and must not be null.
            if (paras.T != null || (paras.MultiTypes != null && paras.MultiTypes.Length != 0))
            {
                PropertyInfo[] property = null;
                if (paras.MultiTypes != null && paras.MultiTypes.Length != 0)
                {
                    IEnumerable<PropertyInfo> propertyInfos = null;
                    foreach (var type in paras.MultiTypes)
                    {
                        var props = Reflection.ReflectionTool.GetPropertyInfosFromCache(type);
                        if (propertyInfos == null)
                        {
                            propertyInfos = props;
                        }
                        else
                        {
                            // Keeps only the properties whose names occur in every type, using the
                            // PropertyInfo taken from the first type. For example, A{Id,Name,Age}
                            // and B{Id,Name} yield A's Id and Name. The query is lazy until
                            // ToArray.
                            propertyInfos = propertyInfos.Intersect(props, PropertyInfoEqualityComparerForRuleSet.Instance);
                        }
                    }
                    property = propertyInfos.ToArray();
                }
                else
                {
                    property = Reflection.ReflectionTool.GetPropertyInfosFromCache(paras.T);
                }

                #region 过滤掉不需要的属性


                var filterProperty = FilterRuleSetProperties(property);
                #endregion

                //存储字段
                dicPropertyType = filterProperty.ToDictionary(propertyInfo => propertyInfo.Name, propertyInfo =>
                {
                    RuleSetPropInfo ruleSetProp = new RuleSetPropInfo();
                    ruleSetProp.DisplayName = CacheResources.GetResourceName(propertyInfo.Name.ToUpper(), true); //发现bug 直接读取prop.Name会导致属性为 EndTime，StartTime之类的无法正确识别
                    var convertValueAttr = Reflection.ReflectionTool.GetCustomAttributeEx<ConvertValueAttribute>(propertyInfo);
                    if (convertValueAttr != null)
                    {
                        ruleSetProp.IsConvertValue = true;
                        // ConvertValueDic stays null unless the attribute is present.
                        ruleSetProp.ConvertValueDic = convertValueAttr?.GetKeyNameDictionary();
                    }
                    return ruleSetProp;
                });
                //存储日期字符串
                StringBuilder sbDate = new();
                // Names of DateTime and DateTime? properties, each followed by a comma. For
                // example: "StartTime,EndTime,".
                foreach (var date in filterProperty.Where(a => a.PropertyType == typeof(DateTime) || Nullable.GetUnderlyingType(a.PropertyType) != null && Nullable.GetUnderlyingType(a.PropertyType) == typeof(DateTime)))
                {
                    sbDate.Append(date.Name + ",");
                }
                dicKeys.Add("$PropType_Date$", sbDate.ToString());
                // sbDate is cleared here and reused below for the decimal list.
                sbDate.Clear();
                //存储字符串
                StringBuilder sbString = new();
                StringBuilder sbDropDown = new();
                // Only properties of exact type string are split between the dropdown and string
                // lists. A convert-value property of another type is still shown as a
                // multi-select, but it is not listed in PropType_DropDown.
                foreach (var str in filterProperty.Where(a => a.PropertyType == typeof(string)))
                {
                    if (Reflection.ReflectionTool.GetCustomAttributeEx<ConvertValueAttribute>(str) != null)
                    {
                        sbDropDown.Append(str.Name + ",");

                    }
                    else
                    {
                        sbString.Append(str.Name + ",");
                    }
                }
                dicKeys.Add("$PropType_DropDown$", sbDropDown.ToString());
                dicKeys.Add("$PropType_String$", sbString.ToString());
                sbString.Clear();

                //存储小数
                foreach (var num in filterProperty.Where(a =>
                             a.PropertyType == typeof(decimal) ||
                             Nullable.GetUnderlyingType(a.PropertyType) != null &&
                             Nullable.GetUnderlyingType(a.PropertyType) == typeof(decimal)))
                {
                    sbDate.Append(num.Name + ",");
                }
                dicKeys.Add("$PropType_Decimal$", sbDate.ToString());
                sbDate.Clear();
            }
            else
            {
                StringBuilder sbDate = new();
                StringBuilder sbString = new();
                StringBuilder sbDecimal = new();
                // In the table branch the type lists use upper-cased column names, whereas the
                // model branch uses property names as declared. Any column that is neither a date
                // nor a decimal falls into the string list.
                foreach (DataColumn column in paras.T_Table.Columns)
                {
                    if (!dicPropertyType.ContainsKey(column.ColumnName.ToUpper()))
                    {
                        dicPropertyType.Add(column.ColumnName, new RuleSetPropInfo() { DisplayName = CacheResources.GetResourceName(column.ColumnName.ToUpper(), true) });
                    }
                    // Oracle date and decimal types count as dates and decimals, in addition to
                    // the CLR types.
                    if (column.DataType == typeof(DateTime) || column.DataType == typeof(DateTime?) || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDate) || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDate?))
                    {
                        sbDate.Append(column.ColumnName.ToUpper() + ",");
                    }
                    else if (column.DataType == typeof(decimal) || column.DataType == typeof(decimal?) || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDecimal) || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDecimal?))
                    {
                        sbDecimal.Append(column.ColumnName.ToUpper() + ",");
                    }
                    else
                    {
                        sbString.Append(column.ColumnName.ToUpper() + ",");
                    }
                }
                dicKeys.Add("$PropType_Date$", sbDate.ToString());
                dicKeys.Add("$PropType_String$", sbString.ToString());
                dicKeys.Add("$PropType_Decimal$", sbDecimal.ToString());
            }
            return dicPropertyType;
        }
        /// <summary>
        /// 过滤掉不需要的属性
        /// </summary>
        /// <param name="props">待过滤的属性集合</param>
        /// <returns>返回过滤后的属性集合</returns>
        private static PropertyInfo[] FilterRuleSetProperties(PropertyInfo[] props)
        {
            // Drops generic properties assignable to the non-generic ICollection, such as List<T>.
            // A property is kept if it has a DTORuleAttribute, if it has neither a query nor an
            // edit attribute, if its query attribute is not hidden, or if its edit attribute has a
            // group name and is not an Upload control. For example, a property whose only
            // attribute is a hidden DTOQuery is dropped.
            return (from propertyInfo in props
                    where !(propertyInfo.PropertyType.IsGenericType
                            && typeof(ICollection).IsAssignableFrom(propertyInfo.PropertyType)) //过滤掉导航集合
                    let queryAttr = Reflection.ReflectionTool.GetCustomAttributeEx<DTOQueryAttribute>(propertyInfo)
                    let editAttr = Reflection.ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(propertyInfo)
                    where propertyInfo.GetCustomAttribute<DTORuleAttribute>() != null
                          || (queryAttr == null && editAttr == null)
                          || (queryAttr != null && !queryAttr.IsHidden)
                          || (editAttr != null && !string.IsNullOrEmpty(editAttr.GroupName) && editAttr.CType != DTOEditAttribute.ControlType.Upload)
                    select propertyInfo).ToArray();
        }
        /// <summary>
        /// A null type returns an empty map. Otherwise each property that passes the same filter as
        /// the editor is mapped to its resource display name.
        /// </summary>
        public static Dictionary<PropertyInfo, string> GetRuleFieldDataSource(Type type)
        {

            if (type == null)
            {
                return new Dictionary<PropertyInfo, string>();
            }
            PropertyInfo[] propertyInfos = Reflection.ReflectionTool.GetPropertyInfosFromCache(type);

            var filterProperty = FilterRuleSetProperties(propertyInfos);

            return filterProperty.ToDictionary(propertyInfo => propertyInfo, propertyInfo => { return CacheResources.GetResourceName(propertyInfo.Name.ToUpper(), true); });
        }
        /// <summary>
        /// 嵌入初始化脚本
        /// </summary>
        /// <param name="paras"></param>
        /// <param name="sb"></param>
        private static StringBuilder BuildScript(RuleSetParams paras, StringBuilder sb)
        {
            // Appends to the builder it was given and returns that same instance.
            sb.Append(JsInit.Replace("$RuleTableID$", paras.ID));
            return sb;
        }

        /// <summary>
        /// 构建Where子句
        /// </summary>
        /// <param name="ruleSetValues"></param>
        /// <param name="convertValueType">要转换的目标对象类型</param>
        /// <param name="filterModelType">过滤规则中有convertValue的键值 --? Model类=>转换convertValue对象类</param>
        public static StringBuilder BuildSqlWhereByRule(List<RuleSetValue> ruleSetValues, Type convertValueType = null, Type filterModelType = null)
        {
            // Returns the builder's where clause unchanged, without the DataTable or database
            // rewriting done by the two methods above.
            return EFEx.QtRuleSetBuilder.BuildSqlWhereByRule(ruleSetValues, convertValueType, filterModelType);
        }

        /// <summary>
        /// Compares properties by name only, so that properties from different types with the same
        /// name count as equal. Two nulls are equal, and a null is never equal to a non-null.
        /// </summary>
        private class PropertyInfoEqualityComparerForRuleSet : EqualityComparer<PropertyInfo>
        {
            public static PropertyInfoEqualityComparerForRuleSet Instance = new PropertyInfoEqualityComparerForRuleSet();
            public override bool Equals(PropertyInfo? x, PropertyInfo? y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null && y != null || x != null && y == null)
                {
                    return false;
                }

                return x.Name == y.Name;
            }

            public override int GetHashCode([DisallowNull] PropertyInfo obj)
            {
                // Hashes by name, which keeps the hash consistent with Equals.
                return obj.Name.GetHashCode();
            }
        }
        /// <summary>
        /// Per-field data for the editor. ConvertValueDic is set only when IsConvertValue is true.
        /// </summary>
        private class RuleSetPropInfo
        {
            public string DisplayName { get; set; }

            public bool IsConvertValue { get; set; }
            public Dictionary<string, string> ConvertValueDic { get; set; }
        }
    }
}
