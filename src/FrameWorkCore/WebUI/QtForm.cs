/*
 * Renders data-entry forms and tab strips as HTML strings for Razor views, driven by a type's
 * property attributes, its record-set lines and cached per-user display settings. QtEditForm
 * reaches BuildForm, which gets the group list and calls BuildGroupContent. BuildGroupContent
 * first builds one dictionary from property name to rendered list-item HTML. It then assembles
 * visible groups, hidden inputs and a hidden list of non-displayed fields from that dictionary.
 * Finally BuildUdfItem rewrites chosen items inside the finished string. Every step shares the
 * dictionary, the set of non-displayed property names and a settings tuple that is filled only for
 * logged-in users outside the blank udfform case.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Html;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.WebUI.UDF;
using Quantum.Framework.Core.StandardLib.WebUI;
using Quantum.Framework.Core.StandardLib.WebUI.QtTextInputStandard;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.Cache;
using Microsoft.Extensions.DependencyInjection;
using AutoComplateControlItem = Quantum.Framework.Core.StandardLib.WebUI.AutoComplateControlItem;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Stateless helper class: every method works only on its arguments, the string templates above
    /// and cached lookups, so the extension methods can be called from any view.
    /// </summary>
    public static class QtForm
    {
        #region Html模板


        /// <summary>
        /// Form主体模板
        /// </summary>
        private const string FormDiv =
                                @"<div id=""editPage"" style='padding-top: 10px;'>
                                    $quickNav$
                                    $formDom$
                                    </div>"
            ;

        /// <summary>
        /// Form表单模板
        /// </summary>
        private const string FormDom =
                                    @"<form action=""$formAction$"" id=""$formID$"" method=""post"" novalidate=""novalidate"">
                                    $formContent$
                                    <div style=""clear:both;""></div>
                                    </form>";

        //如果是innerform的话，下面两个控件不予显示

        /// <summary>
        /// 分组导航菜单：分组名字式样
        /// </summary>
        private const string QuickNav =
            @"<div id=""topButton"" style=""position: absolute; top: 0px; left: 10px;z-index:1;"">   $quickNavItem$    </div>"
            ;

        /// <summary>
        /// 分组导航菜单：分组名字
        /// </summary>
        private const string QuickNavItem =
                                            @"<input type=""button"" name=""toNormalData"" id=""toNormalData"" onclick=""Quantum.MyScrollTo('editPage', '$groupName$')"" 
                                               value=""$groupName$"" title=""$groupName$"" />"
            ;//scm.scrollTo

        /// <summary>
        /// 一个分组的的名字样式
        /// </summary>
        private const string GroupContentHeader =
            @"<div class=""qt-groupBanner"" id=""qt-groupBanner$index$"" onclick=""Quantum.HiddenGroup(this,'qt-ulBanner$index$')"" srcGroupName=""$srcGroupName$"">$groupName$<div class=""k-icon k-i-arrow-s""></div></div>"
            ;//groupName

        /// <summary>
        /// 一个分组的的内容
        /// </summary>
        private const string GroupContent =
            @"<ul class=""qt-groupInfo"" id=""qt-ulBanner$index$"" contentgroupName=""$srcGroupName$"">
                                                $groupContentItem$
                                            </ul>"
            ;

        /// <summary>
        /// 分组中一条数据的内容,$style$ 样式可以不填；$oraDisplayType$ 前后台检测类型
        /// </summary>
        private const string GroupContentItem =
            @"<li propName=""$propName$"" class=""$className$"" cnName=""$cnName$"" style=""$style$"" oraDisplayType=""$oraDisplayType$"">$inputHtml$</li>"
            ;

        /// <summary>
        /// tab项Html块
        /// </summary>
        private const string TabsHtml =
            @"<ul id = '$TabsId$' class='nav nav-tabs my-nav-tabs'>$TabsContent$</ul>"
            ;

        /// <summary>
        /// tab项内容Html块
        /// </summary>
        private const string TabsOneHtml = @"<li $IsActive$><a href = '#$TabId$' data-toggle='tab' $OnClick$>$TabText$</a></li>";


        /// <summary>
        /// TAB的功能js
        /// </summary>
        private const string TabsJs = @"<script>
        $(function(){
            Quantum.FixPosition('$TabsId$');
            $('#$TabsId$ a').on('click',Quantum.ScrollToIframeTop);
            $('#$TabsId$ a').on('click',function(){setTimeout(function(){$(window).trigger('resize')},200)});
            $('.my-tab-content').css('margin-top','45px');
        });</script>";
        #endregion


        #region 扩展方法

        /// <summary>
        /// 显示添加或编辑Form
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="para">关于布局的参数</param>
        /// <returns></returns>
        public static HtmlString QtEditForm(this IHtmlHelper htmlHelper
            , QtFormParameter para
)
        {
            // A type marked with UdfInnerFormAttribute is rendered as a bare form in one ungrouped
            // list, with no surrounding editPage div.
            var innerForm = para.T.GetCustomAttribute<UdfInnerFormAttribute>() != null;
            return new HtmlString(BuildForm(htmlHelper, para, innerForm));
        }
        /// <summary>
        /// 显示添加或编辑FormTabs
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="para">关于布局的参数</param>
        /// <returns></returns>
        public static HtmlString QtEditFormTabs(this IHtmlHelper htmlHelper, QtFormTabsParameter para)
        {

            // Collects one li per visible tab. Tabs are then wrapped in the ul template and
            // followed by the script that pins the strip and scrolls on click.
            var sb = new StringBuilder();
            // Sub-module settings for the type decide which tabs are suppressed: a module with
            // IsShow equal to 0 hides every tab whose ContentId appears in its ModuleIds.
            var udfSubModuleList = UdfDisplayForEditSet.GetUdfSubModuleInCache(para.T);
            for (var i = 0; i < para.TabsParameters.Count; i++)
            {
                var tabOne = para.TabsParameters[i];
                // A tab is dropped only when some hidden sub-module lists its ContentId. With no
                // cached sub-modules, every tab is emitted.
                if (!udfSubModuleList.Any(a => a.ModuleIds.Contains(tabOne.ContentId) && a.IsShow == 0))
                {
                    // The active class depends on the index in TabsParameters, not on the emitted
                    // position. If tab 0 is skipped, none of the emitted tabs carries
                    // class='active'.
                    sb.Append(TabsOneHtml
                        .Replace("$TabText$", tabOne.Text)
                        .Replace("$OnClick$", string.IsNullOrEmpty(tabOne.OnClick)?"": "onclick='"+ tabOne.OnClick + "'")
                        .Replace("$TabId$", tabOne.ContentId)
                        .Replace("$IsActive$", i == 0 ? "class='active'" : ""));

                }

            }
			// The same key map fills both the tab markup and the script, so the script's jQuery
			// selectors point at the ul id that was just written.
			var dic = new Dictionary<string, string>
			{
				{ "$TabsId$", para.TabsId },
				{ "$TabsContent$", sb.ToString() }
			};
			// The HTML and script are concatenated into one HtmlString, so the script runs after
			// the ul it targets is in the page.
			return new HtmlString(Base.ReplaceKeysFileds(TabsHtml, dic) + Base.ReplaceKeysFileds(TabsJs, dic));
        }
        #endregion

        #region 构造表单
        /// <summary>
        /// 构造分组实体
        /// </summary>
        /// <param name="allControl"></param>
        /// <param name="listGroup"></param>
        /// <returns></returns>
        private static string BuildGroupContent(IHtmlHelper htmlHelper, IEnumerable<string> listGroup, Type t, string fromId, string fromGuid, Dictionary<string, string> translateMap, bool innerForm = false, bool isAdd = false)
        {
            (bool udfBool
                , OraModelAttribute udfAttr
                , UdfModelAttribute udfAttrForDTO
                , string oraModelTypeString
                , List<UdfDisplayForEdit> thisEditUdf
                , DTO_LOGIN_USER_INFO thisLoginUser) udfParams = default;

            // The settings tuple stays at its default (udfBool false, all references null) for
            // anonymous users. Every later method then takes its plain, attribute-only path.
            if (UserContext.IsLogin())
            {
                // The settings are skipped when the form id is udfform (any letter case) and no
                // guid is given. A udfform with a guid, or any other form id, loads them.
                if (!((fromId.Equals("udfform", StringComparison.OrdinalIgnoreCase)) && string.IsNullOrEmpty(fromGuid)))
                {
                   
                    var oraAttr = t.GetCustomAttributeEx<OraModelAttribute>();
                    var udfAttrVar = t.GetCustomAttributeEx<UdfModelAttribute>();
                    var oraModelTypeStringVar = Base.GetOraModelAssemblyByShort(t);
                    var thisEditUdfVar = UdfDisplayForEditSet.GetUdfEditInCache(oraModelTypeStringVar, fromGuid);
                    var thisLoginUserVar = UserContext.GetLoginUser();

                    // udfBool marks that the settings were looked up. thisEditUdf can still be
                    // empty, which later code treats like having no settings.
                    udfParams = (true
                        , oraAttr
                        , udfAttrVar
                        , oraModelTypeStringVar
                        , thisEditUdfVar
                        , thisLoginUserVar);
                }
            }
            // Accumulates the whole form body: group headers and lists, then hidden inputs, then
            // the hidden list of non-displayed fields.
            StringBuilder sbGroupHtml = new StringBuilder();
            var modelContainIsDisplay = new Dictionary<string, string>();
            
            // Fills modelContainIsDisplay as a side effect with the names of properties whose
            // attribute has IsDisplay false. The group and hidden-item builders below read it.
            var dicAllControl = GetAllControlItem(htmlHelper, t, fromId, translateMap, modelContainIsDisplay, udfParams);
            // One-based counter for the header and list ids, as in qt-groupBanner1 and
            // qt-ulBanner1. These ids tie a header's click handler to its list.
            var groupOrder = 1;
            //Model构建的类，只包含一个从根目录开始的BUILD
            if (innerForm)
            {
                // Inner forms pass an empty group name. The builder then takes properties whose
                // GroupName is empty, plus the record-set lines.
                var item = BuildGroupContentItem(dicAllControl, "", t, fromId, fromGuid, innerForm, modelContainIsDisplay, udfParams);
                sbGroupHtml.Append(GroupContent.Replace("$index$", "1").Replace("$groupContentItem$", item));
            }
            else
            {

                // Empty group names are filtered out here; in the non-inner path they are only
                // reached through the inner-form call.
                foreach (var itemGroup in listGroup.Where(a => !string.IsNullOrEmpty(a)))
                {
                    var item = BuildGroupContentItem(dicAllControl, itemGroup, t, fromId, fromGuid, innerForm, modelContainIsDisplay, udfParams);
                    // A group with no rendered items gets neither header nor list.
                    if (!string.IsNullOrEmpty(item))
                    {
                        sbGroupHtml.Append(GroupContentHeader.Replace("$groupName$", C.R(itemGroup)).Replace("$srcGroupName$", itemGroup).Replace("$index$", groupOrder.ToString()));
                        sbGroupHtml.Append(GroupContent.Replace("$index$", groupOrder.ToString()).Replace("$groupContentItem$", item).Replace("$srcGroupName$", itemGroup));
                    }
                    // The counter advances even for skipped groups. With groups A, B, C and B
                    // empty, the ids are 1 and 3, matching each group's position in listGroup.
                    groupOrder++;
                }
            }
            // Properties whose control type is HIDDEN are emitted outside any group list, in
            // SortID order.
            sbGroupHtml.Append(BuildGroupHiddenItem(htmlHelper, t));//从属性集合里构造Hidden项目模块

            // The hidden list must be appended before BuildUdfItem runs. Its replacements search
            // the whole string, so items in the hidden list are rewritten too.
            sbGroupHtml.Append(BuildUdfHiddenItem(dicAllControl, t, fromId, fromGuid, modelContainIsDisplay, udfParams));

            // BuildUdfItem returns a string, so the ToString call only restates it.
            return BuildUdfItem(dicAllControl, t, sbGroupHtml.ToString(), fromId, fromGuid, htmlHelper, udfParams, isAdd).ToString();
        }

        /// <summary>
        /// 添加UDF的隐藏项目
        /// </summary>
        /// <param name="dicAllControl"></param>
        /// <param name="t"></param>
        /// <param name="fromId"></param>
        /// <param name="fromGuid"></param>
        /// <param name="modelContainIsDisplay"></param>
        /// <returns></returns>
        private static string BuildUdfHiddenItem(Dictionary<string, string> dicAllControl, Type t, string fromId, string fromGuid, Dictionary<string, string> modelContainIsDisplay, (bool udfBool, OraModelAttribute udfAttr, UdfModelAttribute udfAttrForDTO, string oraModelTypeString, List<UdfDisplayForEdit> thisEditUdf, DTO_LOGIN_USER_INFO thisLoginUser) udfParams)
        {
            StringBuilder sb = new StringBuilder();
            // With settings loaded, the choice between the two branches below depends on whether
            // per-user entries exist and the form has a model attribute or guid.
            if (udfParams.udfBool)
            {
                // With no per-user settings, or settings the groups do not follow (no model
                // attribute and no guid), every property marked not displayed is emitted inside
                // the hidden list so its value still posts back.
                if (udfParams.thisEditUdf == null || !udfParams.thisEditUdf.Any() || (udfParams.udfAttr == null && udfParams.udfAttrForDTO == null && string.IsNullOrEmpty(fromGuid)))
                {
                    if (modelContainIsDisplay.Any())
                    {
                        foreach (var item in modelContainIsDisplay)
                        {
                            sb.Append(GetDicValue(dicAllControl, item.Key));//添加隐藏项
                        }
                    }
                }
                else if ((udfParams.udfAttr != null || udfParams.udfAttrForDTO != null || !string.IsNullOrEmpty(fromGuid)) && udfParams.thisEditUdf != null)
                {
                    if (modelContainIsDisplay.Any())
                    {
                        // Only non-displayed properties absent from the settings are hidden here.
                        // Properties the settings mention are hidden only through their own
                        // IsHidden flag, in the loop below.
                        var rightHidden = modelContainIsDisplay.Where(listitem => udfParams.thisEditUdf.All(a => a.PropName != listitem.Key)).ToList();
                        if (rightHidden.Any())
                        {
                            foreach (var item in rightHidden)
                            {
                                sb.Append(GetDicValue(dicAllControl, item.Key));//添加隐藏项
                            }
                        }

                    }
                    // Entries flagged IsHidden equal to 1 become hidden inputs even if the model
                    // attribute displays them. An entry whose name has no rendered control adds an
                    // empty string.
                    if (udfParams.thisEditUdf.Any(a => a.IsHidden == 1))
                    {
                        foreach (var item in udfParams.thisEditUdf.Where(a => a.IsHidden == 1).ToList())
                        {
                            sb.Append(GetDicValue(dicAllControl, item.PropName));//添加隐藏项
                        }
                    }
                }
            }
            else
            {
                // Without loaded settings, the model's IsDisplay flags alone decide which fields
                // go into the hidden list.
                if (modelContainIsDisplay.Any())
                {
                    foreach (var item in modelContainIsDisplay)
                    {
                        sb.Append(GetDicValue(dicAllControl, item.Key));//添加隐藏项
                    }
                }
            }

            // The wrapping list is always emitted, even when empty. It is hidden with
            // display:none, so its inputs stay in the form and post back without being shown.
            return "<ul class='qt-groupInfo' style='display:none'>" + sb + "</ul>";
        }


        /// <summary>
        /// 添加UDF的项目
        /// </summary>
        /// <param name="dicAllControl"></param>
        /// <param name="t"></param>
        /// <param name="sbGroupHtml"></param>
        /// <param name="fromId"></param>
        /// <param name="guid"></param>
        /// <param name="htmlHelper"></param>
        /// <param name="udfParams"></param>
        /// <returns></returns>
        private static string BuildUdfItem(Dictionary<string, string> dicAllControl, Type t, string sbGroupHtml, string fromId, string guid, IHtmlHelper htmlHelper, (bool udfBool, OraModelAttribute udfAttr, UdfModelAttribute udfAttrForDTO, string oraModelTypeString, List<UdfDisplayForEdit> thisEditUdf, DTO_LOGIN_USER_INFO thisLoginUser) udfParams, bool isAdd)
        {
            // Post-processing applies only when settings were loaded. Otherwise the assembled HTML
            // is returned unchanged.
            if (!udfParams.udfBool)
            {
                return sbGroupHtml;
            }
            // Picks only entries that need markup changes: required value 2, read-only, or one of
            // the five display types handled in the switch. Entries needing none of these are left
            // as rendered.
            var list = udfParams.thisEditUdf?.Where(a => a.IsRequired == 2 || a.IsReadonly == 1 || a.DisplayType == "Date" || a.DisplayType == "Number" || a.DisplayType == "Dropdownlist" || a.DisplayType == "SingleDropdownlist" || a.DisplayType == "AdvancedSearch").ToList();
            // Returns early when the form has neither a model attribute, a DTO attribute nor a
            // guid, or when nothing matched the filter above.
            if ((udfParams.udfAttr == null && udfParams.udfAttrForDTO == null && string.IsNullOrEmpty(guid))
                || !(list != null && list.Count>0))
            {
                return sbGroupHtml;
            }

            var cache = CacheManager.GetCache();

            // Each pass rewrites one item's HTML in isolation, then swaps it into the full form
            // string at the end of the loop.
            foreach (var item in list)
            {
                // Entries naming a property with no rendered control are skipped, because there is
                // no markup to rewrite.
                var itemhtml = GetDicValue(dicAllControl, item.PropName);
                if (string.IsNullOrEmpty(itemhtml))
                {
                    continue;
                }

                var newHtml = itemhtml;
                switch (item.DisplayType)
                {
                    // Turns the text input into a date picker. An onclick calling WdatePicker with
                    // the cached date format is inserted right after the double-quoted name
                    // attribute, and the bigInputbox class is replaced.
                    case "Date":
                        var format = CommonModels.QtFormatSetting.GetQtFormatSettingByCache().DateFormatString;
                        var insert = @" onclick='WdatePicker({autoPickDate:true,isShowToday:true,skin:""whyGreen"",dateFmt:""" + format + @"""});'  ";
                        newHtml = newHtml.Replace(@"name=""" + item.PropName + @"""", @"name=""" + item.PropName + @"""" + insert);//添加时间控件
                        // The lazy pattern matches from class='bigInputbox up to the first closing
                        // single quote, so any extra classes in that attribute are replaced as a
                        // whole.
                        Regex reg = new Regex(@" class='bigInputbox[\S\s]*?'", RegexOptions.IgnoreCase);
                        newHtml = reg.Replace(newHtml, @" class='bigInputbox k-input Wdate'");//修改样式
                        break;
                    case "Number":
                        // Adds a Kendo numeric box with six decimals, limited to 0 through
                        // 99999999.999999. The script selects by id, so the input's id must equal
                        // the property name.
                        newHtml = newHtml + @"<script>$('#" + item.PropName + @"').kendoNumericTextBox({format: 'n6',decimals:6,min:0,max:99999999.999999});</script>";
                        Regex reg1 = new Regex(@" class='bigInputbox[\S\s]*?'", RegexOptions.IgnoreCase);
                        newHtml = reg1.Replace(newHtml, @" class='bigNumericInput'");
                        break;
                    case "SingleDropdownlist": case "Dropdownlist":
                        // Reads the currently rendered value. On edit forms it is split on commas
                        // to preselect options; an input with no value attribute gives one empty
                        // code.
                        var value = GetValueFromHtmlTag(newHtml);
                        var code = value.Split(',');
                        // The multiselect's selectedText callback joins the checked values with
                        // commas into the hidden input named after the property. That hidden input
                        // is what posts back; the multi_ select only drives the picker.
                        newHtml = newHtml + @"<script>$('#multi_" + item.PropName + @"').multiselect({  maxSelected:10000,noneSelectedText: '',"
                                  + (item.DisplayType == "SingleDropdownlist" ? "multiple:false," : "") +
                                  "checkAllText: Quantum.JSi18n.get('全选')," +
                                  "uncheckAllText: Quantum.JSi18n.get('取消')," +
                                  "selectedText:function(num, inputs,chk){var text =[], vals =[];" +
                                  "$(chk).each(function(i, item){vals.push($(item).val());text.push($(item).next().text());});$('#" + item.PropName + @"').val(vals.join(','));" +
                                  "return text.join(',');},selectedList:2, minWidth: 175,hide:['blind', 200],show:['blind', 200]" +
                                  "}).multiselectfilter({label:Quantum.JSi18n.get('过滤'),placeholder:Quantum.JSi18n.get('查询内容')});</script>";

                        // Builds the replacement select plus hidden input. This markup later takes
                        // the place of every input tag in the item.
                        var sb = new StringBuilder();

                        //把 INPUT 标签替换为SELECT标签
                        sb.Append(@"<select name=""multi_" + item.PropName + @""" id=""multi_" + item.PropName + @""" class=""bigSelectbox"" multiple=""multiple"" ");
                        // Required value 1 marks the select required here. Value 2 is handled
                        // after the switch by the required block.
                        if (item.IsRequired == 1)
                        {
                            sb.Append(" required ");
                        }
                        sb.Append(">");

                        if (!string.IsNullOrEmpty(item.DropdownlistSource))
                        {
                            // The options come from the entry's drop-down source. A null result
                            // leaves an empty select.
                            var listOption = item.GetDropdownlistSourceData();
                            if (listOption != null)
                            {
                                // The single-choice variant gets a leading blank option so that no
                                // value can be chosen.
                                if (item.DisplayType == "SingleDropdownlist")
                                {
                                    sb.Append( "<option value=\"\"> </option>");
                                }

                                string defaultId="";
                                if (isAdd)
                                {

                                    // On add forms the default option is looked up in the cache.
                                    // The key is built from the user's TTID, a fixed type name and
                                    // the drop-down source; the first code with IS_DEFAULT equal
                                    // to Y wins.
                                    var groupKey = udfParams.thisLoginUser.TTID + "_SCM.Configration.Model.Models.privatesyscode, SCM.Configration.Model_GROUP_" + item.DropdownlistSource;
                                    var codeCache = cache.Get<List<PrivateSysCodeModel>>(groupKey);
                                    if (codeCache != null)
                                    {
                                        defaultId = codeCache.FirstOrDefault(x => x.IS_DEFAULT!=null&&x.IS_DEFAULT.Equals("Y"))?.CodeID;
                                    }
                                }
                                /*
                                排除掉默认值
                                */
                                if (listOption.ContainsKey("DefaultValue"))
                                {
                                    // The DefaultValue key is taken out so it is never rendered as
                                    // a selectable option.
                                    listOption.Remove("DefaultValue");
                                }
                                // Add forms preselect only the cached default. Edit forms
                                // preselect every key found among the comma-split current values;
                                // for "A,C", options A and C are selected.
                                foreach (var itembox in listOption)
                                {
                                    string isSelected = "";
                                    if (isAdd)
                                    {
                                        if (!string.IsNullOrEmpty(defaultId))
                                        {
                                            isSelected= defaultId.Equals(itembox.Key) ? "selected=\"selected\"" : "";
                                        }
                                    }
                                    else
                                    {
                                        isSelected = code.Contains(itembox.Key) ? "selected=\"selected\"" : "";

                                    }

                                    // Keys and labels are HTML-encoded, so characters such as
                                    // quotes or angle brackets in codes cannot break the option
                                    // markup.
                                    sb.Append($"<option value=\"{WebUtility.HtmlEncode(itembox.Key)}\" {isSelected} >{WebUtility.HtmlEncode(itembox.Value)}</option>");
                                }
                            }
                        }


                        sb.Append("</select>");

                        //多选框隐藏标签
                        sb.Append($"<input id=\"{item.PropName}\" name=\"{item.PropName}\" hidden=\"hidden\" />");

                        // Replaces every input tag in the item, not just the first, with the
                        // select and hidden input. The Kendo or multiselect script has no input
                        // tag, so it survives.
                        Regex reg3 = new Regex(@"<input[\S\s]*?>", RegexOptions.IgnoreCase);
                        newHtml = reg3.Replace(newHtml, sb.ToString());
                        break;
                    case "AdvancedSearch":


                        // Both names stay null unless the source parses, and the metadata lookups
                        // below then find nothing.
                        string subSystemName = null;
                        string dtoModelTypeName = null;
                        if (!string.IsNullOrEmpty(item.AdvancedSearchSource))
                        {
                            // The current value becomes the autocomplete's DefaultText, so an edit
                            // form shows the stored text.
                            var currentValue = GetValueFromHtmlTag(newHtml);
                            var advancedSearchMetadataScanService = Context.RootServiceProvider.GetRequiredService<AdvancedSearchMetadataScanService>();
                            AdvancedDataSourceModel sourceModel = null;
                            // The source is HTML-decoded first and URL-decoded second. For
                            // example, %7C becomes a pipe before the pipe check below.
                            var source = HttpUtility.UrlDecode(HttpUtility.HtmlDecode(item.AdvancedSearchSource));
                            // A JSON source can carry a rule set and field mappings. A pipe source
                            // gives only the subsystem and data source, leaving both of those
                            // null.
                            if (source.IsValidJson())
                            {
                                sourceModel = JsonConvert.DeserializeObject<AdvancedDataSourceModel>(source);

                                subSystemName = sourceModel.subSystem;
                                dtoModelTypeName = sourceModel.dataSource;
                            }
                            else
                            {
                                // No pipe, or a pipe as the first character, leaves the item as
                                // rendered. break exits the switch, so the read-only and required
                                // steps still run.
                                if (source.IndexOf('|') <= 0)
                                {
                                    break;
                                }
                                sourceModel = new AdvancedDataSourceModel();
                                // For "TMS|OrderDto" the subsystem is TMS and the data source is
                                // OrderDto. Anything after a second pipe is ignored.
                                var sourceArray = source?.Split('|');

                                if (sourceArray.IsNullOrEmpty())
                                {
                                    break;
                                }
                                // The check at 449 guarantees a pipe, so the split yields at least
                                // two parts and index 1 exists.
                                subSystemName = sourceArray[0];
                                dtoModelTypeName = sourceArray[1];
                            }
                            // The scan result is searched by subsystem key, then by data source
                            // key, to reach the list of candidate control items.
                            var tmpExistSourceDic = advancedSearchMetadataScanService.Scan(false);
                            if (!tmpExistSourceDic.IsNullOrEmpty())
                            {
                                // FirstOrDefault on a dictionary yields a default pair when the
                                // key is missing. Its null Value then fails the emptiness check
                                // below.
                                var dicSubSystemModel = tmpExistSourceDic
                                   .FirstOrDefault(x => x.Key == subSystemName).Value;
                                if (!dicSubSystemModel.IsNullOrEmpty())
                                {
                                    var models = dicSubSystemModel.FirstOrDefault(x => x.Key == dtoModelTypeName).Value;
                                    if (!models.IsNullOrEmpty())
                                    {
                                        // Prefers the item marked as default control item, falling
                                        // back to the first in the list.
                                        var firstModel = models.FirstOrDefault(x => x.IsDefaultControlItem) ??
                                                       models.FirstOrDefault();


                                        // The search action path comes from the model's primary
                                        // DTO prefix. See BuildAdvancedSearchAction.
                                        var action = BuildAdvancedSearchAction(firstModel);
                                        // The callback name embeds the property name, so several
                                        // advanced-search fields on one page get distinct global
                                        // functions.
                                        var advanceSearchOption = new AutoComplateParams
                                        {
                                            SourceUrl = firstModel.AutoComplateSourceUrl,
                                            Id = item.PropName,
                                            IsAdvancedSearch = true,
                                            AdvancedSearchType = firstModel.AutoComplateAdvancedSearchType,
                                            AdvancedSearchAction = action,
                                            IsMatch = true,
                                            DefaultText = currentValue,
                                            SndID = firstModel.SndID,
                                            AutoComplateCallBack = "AdvancedSearch_Field_" + item.PropName +
                                                                   "_CallbackForSetFiledValue"
                                        };
                                // Emits a global function that the autocomplete calls with the
                                // chosen record. Each field mapping copies dataObj[source] into
                                // the element whose id is target.
                                var callbackStr = new StringBuilder(@"<script type='text/javascript'>
function " + advanceSearchOption.AutoComplateCallBack + @"(dataObj,controlType)");
                                        callbackStr.AppendLine("{");
                                        // With no mappings, the callback has an empty body and
                                        // selecting a record fills only the autocomplete itself.
                                        if (!sourceModel.fieldMappings.IsNullOrEmpty())
                                        {
                                            foreach (var itemfm in sourceModel.fieldMappings)
                                            {
                                                callbackStr.AppendLine(
                                                    $"$('#{HttpUtility.JavaScriptStringEncode(itemfm.target)}').val(dataObj['{HttpUtility.JavaScriptStringEncode(itemfm.source)}']);");
                                            }
                                        }

                                        callbackStr.Append(@"}</script>");

                                        // A null HTML helper is passed; the control is built from
                                        // the option object and the rule set from the source, if
                                        // any.
                                        var autoComplateHtml = QtTextInput.QtAutoComplate(null
                                            , advanceSearchOption, null, sourceModel.ruleSet);
                                        // As with drop-downs, every input tag in the item is
                                        // replaced by the autocomplete markup followed by its
                                        // callback script.
                                        Regex regadvan = new Regex(@"<input[\S\s]*?>", RegexOptions.IgnoreCase);
                                        newHtml = regadvan.Replace(newHtml,
                                            autoComplateHtml + callbackStr.ToString());
                                    }
                                }
                            }
                        }

                        break;

                }
                // Read-only runs after the display-type rewrite, so it also covers the markup
                // produced above, such as date pickers and multiselects.
                if (item.IsReadonly == 1)//添加只读控件标签
                {
                    var insert = @" readonly='readonly' ";
                    // Both quote styles are patched because controls differ in how they quote the
                    // name attribute. The name must match the property name exactly.
                    newHtml = newHtml.Replace(@"name='" + item.PropName + @"'", @"name='" + item.PropName + @"'" + insert);
                    newHtml = newHtml.Replace(@"name=""" + item.PropName + @"""", @"name=""" + item.PropName + @"""" + insert);
                    // Removing the picker onclick stops a read-only date field from opening a
                    // calendar, including one inserted by the Date case.
                    Regex reg = new Regex(@" onclick='WdatePicker[\S\s]*?'", RegexOptions.IgnoreCase);
                    newHtml = reg.Replace(newHtml, "");///时间选择移除
                    Regex reg1 = new Regex(@" onclick='Quantum[.]GetZoneTime[\S\s]*?'", RegexOptions.IgnoreCase);
                    newHtml = reg1.Replace(newHtml, "");///时区选择移除

                    // Time-zone inputs are found by the .RecordValue suffix followed by a closing
                    // quote and a space, and get the same readonly attribute.
                    newHtml = newHtml.Replace(@".RecordValue' ", @".RecordValue' " + insert);///时区输入框
                    newHtml = newHtml.Replace(@".RecordValue"" ", @".RecordValue"" " + insert);///时区输入框

                    // The .multiselect text appears only in the script added by the drop-down
                    // case. Its presence signals a multi_ select to lock via
                    // SetQtMulitSelectReadOnly.
                    if (newHtml.Contains(".multiselect"))//如果是多选框，改变下拉控制，也移除时间选择
                    {
                        newHtml = newHtml.Replace(@"name='multi_" + item.PropName + @"'", @"name='multi_" + item.PropName + @"'" + insert);
                        newHtml = newHtml.Replace(@"name=""multi_" + item.PropName + @"""", @"name=""multi_" + item.PropName + @"""" + insert);
                        newHtml = QtTextInput.SetQtMulitSelectReadOnly(newHtml, item.PropName);
                    }
                }
                // Required value 2 adds required and ManualRequired attributes to the input,
                // multi_ select and time-zone input, turns the label red-marked and adds a
                // validation message slot.
                if (item.IsRequired == 2)//添加只读和可编辑控件必输标记
                {
                    var insert = @"  required='required' ManualRequired='true' ";
                    var requiredLabelClass = @" class='requird-laber' ";

                    // The check looks at the original item HTML. If the control already rendered
                    // the required-label class, the item is taken as already required and left
                    // alone.
                    if (!itemhtml.Contains(@"class='requird-laber'"))
                    {
                        newHtml = newHtml.Replace("name='multi_" + item.PropName + @"'", @"name='multi_" + item.PropName + @"'" + insert);
                        newHtml = newHtml.Replace(@"name=""multi_" + item.PropName + @"""", @"name=""multi_" + item.PropName + @"""" + insert);

                        newHtml = newHtml.Replace("name='" + item.PropName + @"'", @"name='" + item.PropName + @"'" + insert);
                        newHtml = newHtml.Replace(@"name=""" + item.PropName + @"""", @"name=""" + item.PropName + @"""" + insert);


                        newHtml = newHtml.Replace(@".RecordValue' ", @".RecordValue' " + insert);///时区输入框
                        newHtml = newHtml.Replace(@".RecordValue"" ", @".RecordValue"" " + insert);///时区输入框
                        // The label class swap relies on the control rendering its label as a
                        // single-quoted attribute value followed by class='normal-label'.
                        newHtml = newHtml.Replace("' class='normal-label'", @"' " + requiredLabelClass);///标识必输的标题
                        // Adds a Kendo validation span before each closing li; data-for ties the
                        // message to the property's field.
                        newHtml = newHtml.Replace("</li>", "<span class=\"k-invalid-msg\"  data-for=\"" + item.PropName + "\" ></span></li>");///增加输入验证控件
                    }
                }
                // Replaces every occurrence of the original item in the whole form, so a copy in a
                // group list and one in the hidden list both change.
                sbGroupHtml = sbGroupHtml.Replace(itemhtml, newHtml);

            }
            // Items with empty HTML never get here. Only entries with rendered controls are
            // changed.
            return sbGroupHtml;
        }
        /// <summary>
        /// Builds the advanced-search action URL: a known DTO prefix picks a fixed base path, and
        /// the item's action name is appended.
        /// </summary>
        private static string BuildAdvancedSearchAction(AutoComplateControlItem firstModel)
        {
            // For prefix SCM.TMS7 and action Search, the result is /SCM.TMS7.WebUI/BaseTms/Search.
            // Unknown prefixes get the fixed fallback path.
            switch (firstModel.PrimaryDtoTypePrefix)
            {
                case "SCM.TMS7":
                    return "/SCM.TMS7.WebUI/BaseTms/" + firstModel.AutoComplateAdvancedSearchAction;
                case "SCM.Configration":
                    return "/SCM.Configration.WebUI/ConfigrationBase/" + firstModel.AutoComplateAdvancedSearchAction;
                case "SCM.RoleManage":
                    return "/SCM.RoleManage.Web/RoleBase/" + firstModel.AutoComplateAdvancedSearchAction;
                case "SCM.WMS7":
                    return "/SCM.WMS7.WebUI/WMS7Base/" + firstModel.AutoComplateAdvancedSearchAction;
                default:
                    return "/please_added_subsystem_path/" + firstModel.AutoComplateAdvancedSearchAction;

            }
        }
        /// <summary>
        /// 从HTML标签中获取Value属性
        /// </summary>
        /// <param name="htmlTag"></param>
        /// <returns></returns>
        private static string GetValueFromHtmlTag(string htmlTag)
        {
            // Finds the first input tag with a value attribute, trying double quotes, then single
            // quotes, then an unquoted value ending at whitespace or '>'.
            const string valuePattern = "<input[^>]*?value=\"(?<value>[^\"]*)\"";
            var valueMatch = Regex.Match(htmlTag, valuePattern, RegexOptions.IgnoreCase);
            if (!valueMatch.Success)
            {
                var valuePattern1 = "<input[^>]*?value='(?<value>[^']*)'";
                valueMatch = Regex.Match(htmlTag, valuePattern1, RegexOptions.IgnoreCase);
            }
            if (!valueMatch.Success)
            {
                var valuePattern1 = @"<input[^>]*?value=(?<value>[^\s>]+)";
                valueMatch = Regex.Match(htmlTag, valuePattern1, RegexOptions.IgnoreCase);
            }
            // If no pattern matches, the named group is empty and an empty string comes back.
            // Entities such as &amp; are decoded to their characters.
            return WebUtility.HtmlDecode(valueMatch.Groups["value"].Value);
        }

        /// <summary>
        /// 从DIC对象里获取HTML对象
        /// </summary>
        /// <param name="dicAllControl"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetDicValue(Dictionary<string, string> dicAllControl, string key)
        {
            // Missing keys give an empty string, so callers can append the result without
            // checking.
            if (dicAllControl.ContainsKey(key))
            {
                return dicAllControl[key];
            }
            return "";
        }

        /// <summary>
        /// 构造隐藏项Html
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private static string BuildGroupHiddenItem(IHtmlHelper htmlHelper, Type t)
        {
            var sb = new StringBuilder();
            // The attribute is fetched several times per property; only properties whose control
            // type is HIDDEN pass, sorted by the attribute's SortID.
            foreach (var propertyInfo in t.GetPropertyInfosFromCache().Where(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a) != null && ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a).CType == DTOEditAttribute.ControlType.HIDDEN).OrderBy(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a).SortID).ToList())
            {
                var attr = ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(propertyInfo);
                sb.Append(QtTextInput.QtHidden(htmlHelper, propertyInfo, attr));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 构建分组用控件集合
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="t"></param>
        /// <param name="formId"></param>
        /// <param name="translateMap">控件名，控件别名</param>
        /// <returns></returns>
        private static Dictionary<string, string> GetAllControlItem(IHtmlHelper htmlHelper, Type t, string formId, Dictionary<string, string> translateMap, Dictionary<string, string> modelContainIsDisplay, (bool udfBool, OraModelAttribute udfAttr, UdfModelAttribute udfAttrForDTO, string oraModelTypeString, List<UdfDisplayForEdit> thisEditUdf, DTO_LOGIN_USER_INFO thisLoginUser) udfParams)
        {
            // Keys are property or record-line names and values are complete li elements.
            // Dictionary Add throws if a name repeats, for example a record-set line sharing a
            // property's name.
            var dicAllControl = new Dictionary<string, string>();
            // Record-set lines are rendered first, each by its DataType; the loop index is passed
            // to the control builders.
            var listRecordSetLine = Base.GetUdfRecordSetLine(t);

            // A DataType outside the five handled cases leaves controlItem null, and that line is
            // not added.
            for (var i = 0; i < listRecordSetLine.Count; i++)
            {
                //控件类型
                var dataType = (int)(listRecordSetLine[i].DataType);
                string controlItem = null;
                switch (dataType)
                {
                    case (int)TypeCodeEnum.String:
                        controlItem = QtTextInput.QtStringText(htmlHelper, listRecordSetLine[i], i);
                        break;
                    case (int)TypeCodeEnum.Double:
                        controlItem = QtTextInput.QtNumericText(htmlHelper, listRecordSetLine[i], i, formId);
                        break;
                    case (int)TypeCodeEnum.DateTime:
                        controlItem = QtTextInput.QtDatePickerText(htmlHelper, listRecordSetLine[i], i);
                        break;
                    case (int)TypeCodeEnum.Boolean:
                        controlItem = QtTextInput.QtCheckBox(htmlHelper, listRecordSetLine[i], i);
                        break;
                    case (int)TypeCodeEnum.Select:
                        controlItem = QtTextInput.QtDropDownList(htmlHelper, listRecordSetLine[i], i, formId);
                        break;
                }
                if (!string.IsNullOrWhiteSpace(controlItem))
                {
                    // The $oraDisplayType$ placeholder is emptied, so these lines carry an empty
                    // oraDisplayType attribute.
                    var item = GroupContentItem.Replace("$propName$", listRecordSetLine[i].Name).Replace("$cnName$", listRecordSetLine[i].DisplayName).Replace("$style$", "").Replace("$className$", "").Replace("$oraDisplayType$", "").Replace("$inputHtml$", controlItem);
                    // Record-line items keep an empty style and class.
                    dicAllControl.Add(listRecordSetLine[i].Name, item);
                }
            }
            // Only properties carrying the edit attribute get controls, in SortID order.
            var properyInfo = t.GetPropertyInfosFromCache().Where(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a) != null).OrderBy(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a).SortID).ToList();
            // Collects, upper-cased, every name another property points to through
            // RelatedProperty. Those targets get no li of their own.
            var relatedprops = properyInfo.Select(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a)).Where(a => !string.IsNullOrEmpty(a.RelatedProperty)).Select(a => a.RelatedProperty.ToUpper()).ToList();
            if (modelContainIsDisplay == null)
            {
                modelContainIsDisplay = new Dictionary<string, string>();
            }
            foreach (var propertyInfo in properyInfo)
            {
                // The comparison ignores case, because both sides are upper-cased.
                if (!relatedprops.Contains(propertyInfo.Name.ToUpper()))
                {
                    var attrTem = ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(propertyInfo);
                    // Alias is set on a clone, so the translation applies only to this render and
                    // not to the instance returned by GetCustomAttributeEx.
                    var attr = attrTem.Clone() as DTOEditAttribute;
                    if (translateMap.TryGetValue(propertyInfo.Name, out var aliasName))
                    {
                        attr.Alias = aliasName;
                    }
                    // Non-displayed properties still get a control in the dictionary. The group
                    // builders skip them and the hidden-list builder emits them.
                    if (!attr.IsDisplay)
                    {
                        modelContainIsDisplay.Add(propertyInfo.Name, propertyInfo.Name);//记录不显示的属性
                    }
                    // Style and class come from the attribute only; the alias does not change
                    // them.
                    var style = GetControlLiStyle(attr);
                    var className = GetControlLiClass(attr);

                    var item = GroupContentItem.Replace("$propName$", propertyInfo.Name).Replace("$cnName$", CacheResources.GetResourceName(propertyInfo.Name, true)).Replace("$style$", style).Replace("$className$", className);
                    var defaultValue = string.Empty;
                    if (udfParams.thisEditUdf != null)
                    {
                        // Takes the first settings entry with this property name and trims its
                        // default. With settings but no matching entry, defaultValue becomes null
                        // rather than empty.
                        defaultValue = udfParams.thisEditUdf.Where(x => x.PropName == propertyInfo.Name)
                            .FirstOrDefault()?.DefaultValue?.Trim();
                    }
                    switch (attr.CType)
                    {

                        case DTOEditAttribute.ControlType.PASSWORD:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtPassword(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.STRING:
                            // A STRING control on a decimal or Int32 property, nullable or not,
                            // renders as numeric and is marked Number. DateTime properties render
                            // as a date picker marked Date.
                            if (propertyInfo.PropertyType == typeof(decimal?) || propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(Int32 ) || propertyInfo.PropertyType == typeof(Int32?) )
                            {
                                dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtNumericText(htmlHelper, propertyInfo, attr, t, realDefaultValue: defaultValue)).Replace("$oraDisplayType$", "Number"));
                            }
                            else if (propertyInfo.PropertyType == typeof(DateTime?) || propertyInfo.PropertyType == typeof(DateTime))
                            {
                                dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtDatePickerText(htmlHelper, propertyInfo, attr, t)).Replace("$oraDisplayType$", "Date"));
                            }
                            else
                            {
                                dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtStringText(htmlHelper, propertyInfo, attr, t, defaultValue)).Replace("$oraDisplayType$", "Text"));
                            }
                            break;
                        case DTOEditAttribute.ControlType.STRING_LONG:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtStringLongText(htmlHelper, propertyInfo, attr, t, defaultValue)));
                            break;
                        case DTOEditAttribute.ControlType.STRING_TEXT:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtTextarea(htmlHelper, propertyInfo, attr, t, defaultValue)));
                            break;
                        case DTOEditAttribute.ControlType.BOOLEAN:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtCheckBox(htmlHelper, propertyInfo, true, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.SELECT:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtDropDownList(htmlHelper, propertyInfo, attr, t, defaultValue)));
                            break;
                        case DTOEditAttribute.ControlType.DATE:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtDatePickerText(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.AUTOCOMPLATE:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtAutoComplate(htmlHelper, propertyInfo, attr, t, null)));
                            break;
                        case DTOEditAttribute.ControlType.STATUS_BAR:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtBar.QtStatusBar(htmlHelper, propertyInfo, attr, t)));
                            break;

                        case DTOEditAttribute.ControlType.WMS_STATUS_BAR:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtBar.QtWmsStatusBar(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.LABEL:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtLabel(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.LONG_LABEL:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtLongLabel(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.NUMERICWITHUOM:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtNumericWithUom(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.MULITSELECT:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtMuiltSelect(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.ADDRESS:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtAddress(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.MULITSELECT_CASCADE:
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtCascadeMuiltSelect(htmlHelper, propertyInfo, attr, t)));
                            break;
                        case DTOEditAttribute.ControlType.TIME_SPAN:
                            // TIME_SPAN renders as the same numeric control as numeric STRING
                            // properties and is marked Number.
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtNumericText(htmlHelper, propertyInfo, attr, t, realDefaultValue: defaultValue)).Replace("$oraDisplayType$", "Number"));
                            break;
                        default:
                            // Unlisted control types, HIDDEN included, fall back to a string text
                            // box. HIDDEN items are kept out of groups by the filters in
                            // BuildGroupContentItem.
                            dicAllControl.Add(propertyInfo.Name, item.Replace("$inputHtml$", QtTextInput.QtStringText(htmlHelper, propertyInfo, attr, t, defaultValue)));
                            break;
                    }
                }
            }
            return dicAllControl;
        }


        /// <summary>
        /// 得到输入项对应的Li样式
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private static string GetControlLiClass(DTOEditAttribute attr)
        {
            // Address controls get an extra addressBar class after any class from the attribute.
            if (attr.CType == DTOEditAttribute.ControlType.ADDRESS)
            {
                return attr.HtmlClass + " addressBar";
            }
            return attr.HtmlClass;
        }

        /// <summary>
        /// 得到输入项对应的Li样式
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private static string GetControlLiStyle(DTOEditAttribute attr)
        {
            var style = "";
            // Long text, text areas, both status bars and any attribute with IsNewLine start a new
            // row through clear:both.
            if (attr.CType == DTOEditAttribute.ControlType.STRING_LONG || attr.CType == DTOEditAttribute.ControlType.STRING_TEXT || attr.CType == DTOEditAttribute.ControlType.STATUS_BAR || attr.CType == DTOEditAttribute.ControlType.WMS_STATUS_BAR || attr.IsNewLine)
            {
                style = style + @"clear:both;";
            }
            if (attr.CType == DTOEditAttribute.ControlType.STRING_LONG || attr.CType == DTOEditAttribute.ControlType.LONG_LABEL)
            {
                style = style + @"height:auto;width:98%;";
            }
            if (attr.CType == DTOEditAttribute.ControlType.STRING_TEXT)
            {
                style = style + @"height:80px;width:98%;";
            }
            if (attr.CType == DTOEditAttribute.ControlType.STATUS_BAR || attr.CType == DTOEditAttribute.ControlType.WMS_STATUS_BAR)
            {
                style = style + @"height:100%;width:98%;";
            }
            // Widths are in pixels. Languages other than zh-cn and zh-hk get 650 instead of 550,
            // for example a multiselect of width 200 under en-us gets 650px.
            var width = 550;
            var languages = UserContext.GetUserLanguages();
            if (languages != "zh-cn" && languages != "zh-hk")
            {
                width = 650;
            }
            if (attr.CType == DTOEditAttribute.ControlType.MULITSELECT && attr.Width > 0)
            {
                // Multiselects with width 1 to 180 get 270px and wider ones the language width.
                // Zero or negative widths add no width. A STRING_TEXT with IsNewLine gets
                // clear:both;height:80px;width:98%;.
                var setWidth = attr.Width <= 180 ? 270 : width;
                style = style + "width:" + setWidth + "px;";
            }
            return style;
        }

        /// <summary>
        /// 构造单个分组Html
        /// </summary>
        /// <param name="allControl"></param>
        /// <param name="groupName"></param>
        /// <returns></returns>
        private static string BuildGroupContentItem(Dictionary<string, string> allControl, string groupName, Type t, string fromId, string guid, bool innerForm, Dictionary<string, string> modelContainIsDisplay, (bool udfBool, OraModelAttribute udfAttr, UdfModelAttribute udfAttrForDTO, string oraModelTypeString, List<UdfDisplayForEdit> thisEditUdf, DTO_LOGIN_USER_INFO thisLoginUser) udfParams)
        {
            var sb = new StringBuilder();
            // The settings path applies only when settings were loaded and the form has a model
            // attribute, DTO attribute or guid. Otherwise, or when the settings list is empty, the
            // attribute-only path below runs.
            if (udfParams.udfBool)
            {
                if ((udfParams.udfAttr != null || udfParams.udfAttrForDTO != null || !string.IsNullOrEmpty(guid)))
                {
                    // The settings key is the model type from OraModelAttribute. A non-empty name
                    // from the DTO attribute overrides it, and the form type itself is the last
                    // fallback.
                    string oraModelTypeString = "";
                    if (udfParams.udfAttr != null)
                    {
                        oraModelTypeString = Base.GetShortAssemblyQualifiedName(((EFTypeAttribute)udfParams.udfAttr).OraModel);
                    }

                    if (udfParams.udfAttrForDTO != null)
                    {
                        oraModelTypeString = udfParams.udfAttrForDTO.OraModelTypeString;
                    }
                    if (string.IsNullOrEmpty(oraModelTypeString))
                    {
                        oraModelTypeString = Base.GetShortAssemblyQualifiedName(t);
                    }

                    // Settings are looked up again with this key, which can differ from the one
                    // BuildGroupContent used.
                    var thisEditUdf = UdfDisplayForEditSet.GetUdfEditInCache(oraModelTypeString, guid);
                    if (thisEditUdf.Count > 0)
                    {
                        var editUdf = new Dictionary<string, string>();
                        if (modelContainIsDisplay.Count > 0)
                        {
                            // Lists non-displayed properties that the settings do not mention.
                            // These stay out of every group even though other loops would reach
                            // them.
                            editUdf = modelContainIsDisplay.Where(listitem => thisEditUdf.All(a => a.PropName != listitem.Key)).ToDictionary(x => x.Key, x => x.Value);
                        }
                        // Settings entries not hidden, in this group or with an empty group name,
                        // come first, by their SortID. An entry with an empty GroupName is
                        // appended to every group built here.
                        foreach (var item in thisEditUdf.Where(a => a.IsHidden != 1 && (a.GroupName == groupName || string.IsNullOrEmpty(a.GroupName))).OrderBy(a => a.SortID).ToList())
                        {
                            if (!editUdf.ContainsKey(item.PropName))
                            {
                                sb.Append(GetDicValue(allControl, item.PropName));//每个分组的项目从DIC里面过去
                            }

                        }

                        // Then come attributed properties of this group that are not HIDDEN and
                        // not in the settings, in reflection order rather than SortID order.
                        foreach (var propertyInfo in t.GetPropertyInfosFromCache())
                        {
                            var attr = ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(propertyInfo);
                            if (attr != null)
                            {
                                // Properties named in the settings are left to the loop above, so
                                // the settings decide both their group and their order.
                                if (attr.GroupName == groupName && attr.CType != DTOEditAttribute.ControlType.HIDDEN && thisEditUdf.All(a => a.PropName != propertyInfo.Name))
                                {
                                    if (!editUdf.ContainsKey(propertyInfo.Name))
                                    {
                                        sb.Append(GetDicValue(allControl, propertyInfo.Name));//每个分组的项目从DIC里面过去
                                    }
                                }
                            }
                        }

                        var rectSetList = Base.GetUdfRecordSetLine(t);
                        // Record-set lines go into the 自定义 group or the inner form, except those
                        // the settings already placed.
                        if (groupName == "自定义" || innerForm)
                        {
                            foreach (var item in rectSetList)
                            {
                                if (!thisEditUdf.Select(a => a.PropName).ToList().Contains(item.Name))
                                {
                                    sb.Append(GetDicValue(allControl, item.Name));//每个分组的项目从DIC里面过去
                                }

                            }


                        }

                        // With settings present, the method stops here and the attribute-only path
                        // below is never added on top.
                        return sb.ToString();


                    }
                }
            }
           
            // The 自定义 group, added by GetListGroup for record-set lines, has no attributed
            // properties, so the property loop is skipped for it.
            if (groupName != "自定义")
            {
                foreach (var propertyInfo in t.GetPropertyInfosFromCache().Where(a =>
                        {
                            var attr = ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a);
                            if (attr == null)
                            {
                                return false;
                            }

                            // Properties with no edit attribute are excluded before sorting, so
                            // the SortID lookup in OrderBy does not see a null attribute.
                            return attr.GroupName == groupName && attr.CType != DTOEditAttribute.ControlType.HIDDEN;
                        })
                    .OrderBy(a => ReflectionTool.GetCustomAttributeEx<DTOEditAttribute>(a).SortID).ToList())
                {
                    // Non-displayed properties are left to the hidden list built by
                    // BuildUdfHiddenItem.
                    if (!modelContainIsDisplay.ContainsKey(propertyInfo.Name))
                    {
                        sb.Append(GetDicValue(allControl, propertyInfo.Name));//每个分组的项目从DIC里面过去
                    }
                }
            }
            // Without settings, all record-set lines are appended in their natural order.
            if (groupName == "自定义" || innerForm)
            {
                foreach (var item in Base.GetUdfRecordSetLine(t))
                {
                    sb.Append(GetDicValue(allControl, item.Name));//每个分组的项目从DIC里面过去
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 构造编辑或添加Form
        /// </summary>
        /// <param name="htmlHelper"></param>
        /// <param name="para">构造表单的参数</param>
        /// <param name="innerForm"></param>
        /// <returns></returns>
        private static string BuildForm(IHtmlHelper htmlHelper, QtFormParameter para
            , bool innerForm = false)
        {
            // An explicit IsAdd wins. Otherwise a null view model means an add form and any model
            // means edit, which picks the action URL and default handling.
            var isAdd = para.IsAdd ?? htmlHelper.ViewData.Model == null;
            var html = FormDiv;
            var dom = FormDom;


            // Only the outer form gets the editPage wrapper and an action; the quick-nav slot is
            // always emptied.
            if (!innerForm)
            {//不是INNER方式，构构造从外面传入的宏大模版
                var listGroup = GetListGroup(para.T, para.FormId, para.FormGuid);
                html = html.Replace("$quickNav$", "");
                // AddAction or EditAction becomes the form's post target depending on isAdd.
                dom = dom.Replace("$formAction$", isAdd ? para.AddAction : para.EditAction);
                dom = dom.Replace("$formID$", para.FormId);
                // Passes false for the inner flag so every named group gets its own header and
                // list.
                dom = dom.Replace("$formContent$", BuildGroupContent(htmlHelper, listGroup, para.T, para.FormId, para.FormGuid, para.TranslateMap, false
                    , isAdd));
                html = html.Replace("$formDom$", dom);
            }
            else
            {
                ///Model构建的类，只包含一个从根目录开始的BUILD
                dom = dom.Replace("$formID$", para.FormId);
                // Inner forms pass a null group list, which BuildGroupContent does not read on
                // that path, and use the bare form without the outer div.
                dom = dom.Replace("$formContent$", BuildGroupContent(htmlHelper, null, para.T, para.FormId, para.FormGuid, para.TranslateMap, true
                    , isAdd));
                html = dom;
            }

            //跳转到第一个可输入焦点综合写法支持[readonly!='readonly']简单写法是[readonly]
            const string FocusTextHtml =
                "var focusTextName = $(\":text[readonly!='readonly'] \").not($(\".Wdate\")).first().attr(\"id\"); \r\n" +
                " if(focusTextName!=null && focusTextName!=undefined && focusTextName!='') $(\"#\"+focusTextName).focus();";



            // After load, focuses the first text input that is not read-only and not a date
            // picker. Nothing is focused if none exists.
            var focusScript = "  <script>  $(function () {  " + FocusTextHtml + "});</script>";
            // The style block is always appended, even when empty, so the returned string ends
            // with a style element.
            var hideUdfSubModuleItemStyle = " <style>" + GetHideUdfSubModule(para.T) + " </style>";
            return html + focusScript + hideUdfSubModuleItemStyle;
        }

        private static string GetHideUdfSubModule(Type dto)
        {
            // Anonymous users and a null type get no hiding rules.
            if (UserContext.IsLogin() && dto != null)
            {
                StringBuilder sb = new StringBuilder();
                var udfSubModuleList = UdfDisplayForEditSet.GetUdfSubModuleInCache(dto);
                // Only sub-modules with IsShow equal to 0 are turned into CSS.
                if (udfSubModuleList.Any(a => a.IsShow == 0))
                {
                    udfSubModuleList = udfSubModuleList.Where(a => a.IsShow == 0).ToList();
                    List<string> selectors = new List<string>();
                    foreach (var itemSubModule in udfSubModuleList)
                    {
                        // Each module id becomes an id selector. Modules with ids a and b give
                        // "#a,#b", which is followed by one rule that hides and moves those
                        // elements off-screen.
                        selectors.AddRange(itemSubModule.ModuleIds.Select(a => "#" + a));
                    }
                    sb.Append(string.Join(",", selectors));
                    sb.Append("{display:none;position: absolute;left: -1000px;top: -1000px;} ");
                }
                return sb.ToString();

            }
            return "";
        }

        /// <summary>
        /// 构造分组导航菜单
        /// </summary>
        /// <param name="listGroup"></param>
        /// <returns></returns>
        private static string BuildQuickNav(IEnumerable<string> listGroup)
        {
            var sb = new StringBuilder();
            // Builds one scroll-to button per group, showing the group name through C.R, inside
            // the absolutely placed nav container.
            foreach (var item in listGroup)
            {
                sb.Append(QuickNavItem.Replace("$groupName$", C.R(item)));
            }
            return QuickNav.Replace("$quickNavItem$", sb.ToString());
        }

        /// <summary>
        /// 得到模型中定义的分组信息??????GroupName
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private static List<string> GetListGroup(Type t, string fromId, string fromGuid)
        {
            if (UserContext.IsLogin())
            {
                if (!(fromId.ToLower() == "udfform" && string.IsNullOrEmpty(fromGuid)))
                {
                    var oraModelAttribute = t.GetCustomAttributeEx<OraModelAttribute>();
                    var oraModelTypeString = Base.GetOraModelAssemblyByShort(t);

                    var oraAttribute = t.GetCustomAttributeEx<OraModelAttribute>();
                    var udfEditList = UdfDisplayForEditSet.GetUdfEditInCache(oraModelTypeString, fromGuid);

                    if (oraModelAttribute != null || oraAttribute != null || !string.IsNullOrEmpty(fromGuid))
                    {
                        //如果存在UDF就添加标签，判断是否合法
                        if (udfEditList != null)
                        {
                            var udfGroupName = udfEditList.OrderBy(a => a.SortID).GroupBy(a => a.GroupName).Select(a => a.Key).ToList();
                            //找到当前Form映射值的GroupName模型属性标签
                            var properyInfo = t.GetPropertyInfosFromCache();
                            if (!string.IsNullOrEmpty(fromGuid))
                            {
                                foreach (var proinfo in properyInfo)
                                {
                                    var proQt = proinfo.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
                                    if (proQt != null &&
                                        !string.IsNullOrEmpty(proQt.GroupName)
                                        && !udfEditList.Any(a => a.PropName == proinfo.Name) && !udfGroupName.Contains(proQt.GroupName))
                                    {

                                        //如果集合中没有对应项则添加,UDF除外
                                        udfGroupName.Add(proQt.GroupName);
                                    }
                                }
                            }
                        }



                    }
                }
            }

            // The returned groups come from the type's attributes: distinct, non-empty GroupName
            // values in reflection order of the properties.
            var group = new List<string>();

            foreach (var proinfo in t.GetPropertyInfosFromCache())
            {
                var proQt = proinfo.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
                if (proQt != null)
                {
                    // Names are compared exactly, so group names differing only in case count as
                    // two groups.
                    if (!group.Contains(proQt.GroupName) && !string.IsNullOrEmpty(proQt.GroupName))
                    {//如果集合中没有对应项则添加
                        group.Add(proQt.GroupName);
                    }
                }
            }
            // Any record-set line adds the 自定义 group last, which BuildGroupContentItem fills with
            // those lines.
            if (Base.GetUdfRecordSetLine(t).Count > 0)
            {
                group.Add("自定义");
            }
            return group;

        }
        #endregion

        /// <summary>
        /// Shape of a JSON advanced-search source: subSystem and dataSource pick the metadata
        /// entry, ruleSet is passed to the autocomplete, and fieldMappings drive the generated
        /// callback.
        /// </summary>
        public class AdvancedDataSourceModel
        {
            /// <summary>
            /// 子系统
            /// </summary>
            public string subSystem { set; get; }
            /// <summary>
            /// 数据
            /// </summary>
            public string dataSource { set; get; }

            /// <summary>
            /// 匹配规则
            /// </summary>
            public string ruleSet { set; get; }

            /// <summary>
            /// 返回字段映射
            /// FROM:返回字段名
            /// TO：映射字段名
            /// </summary>
            public List<FieldMapping> fieldMappings { get; set; }
            /// <summary>
            /// One mapping step: the callback writes dataObj[source] into the page element whose id
            /// is target.
            /// </summary>
            public class FieldMapping
            {
                public string target { set; get; }

                public string source { set; get; }
            }
        }
    }
}
