/*
 * Builds the HTML for an application shell: a header with a logo, a nested menu and an optional
 * quick-search box, followed by a tab strip whose tabs host pages in iframes. QtFrameBody is the
 * entry point; it asks BuildBody for the markup, then appends the script block with the default
 * tab's URL and title filled in. BuildBody walks the menu list through CreateLiTag, which recurses
 * through CreateUlTag for child items and adds CreateCustomTag for raw HTML submenus. The constant
 * templates hold $Name$ tokens that are filled by plain string replacement, with Html or Js
 * encoding most inserted values for where they land.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Quantum.Framework.Core.StandardLib.WebUI;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using static Quantum.FrameWorkCore.WebUI.QtTextInput;
using static Quantum.Framework.Core.StandardLib.WebUI.QtTextInputStandard;

namespace Quantum.FrameWorkCore.WebUI
{
    public static class QtFrame
    {
        /// <summary>
        /// Header and tab-container template: $Logo$ lands inside a CSS url(...) in a style
        /// attribute, $LiTagString$ receives the finished menu markup, and $WareHouseInfo$ is text
        /// in the title div. The empty ul under MainTabs is where the client-side tab code adds
        /// tabs.
        /// </summary>
        private const string BodyContentHtml = @"<div id='divHeader'><div style=""background: url('$Logo$') no-repeat; background-size: contain; float: left; width: 100%;height: 50px;"">
                                                    <div style='float: right;padding-top: 5px;'>
                                                        <ul id='divHeaderMenu' >
                                                            $LiTagString$
                                                        </ul>
                                                    </div>
                                                 <div class='whTitle' style='float: right;padding-top:5px; padding-right:5px;'>$WareHouseInfo$</div>
                                                </div>
                                                 </div>
                                                 <div id='MainTabsParent' style='padding-bottom: 1px; clear: both;'>
                                                    <div id='MainTabs'>
                                                        <ul></ul>
                                                    </div>
                                                </div>";

        /// <summary>
        /// Icon span placed before a menu label; $Style$ follows the fixed padding declaration
        /// directly, so IconStyle is appended to the same style attribute.
        /// </summary>
        private const string MuneItemImgTag = "<span class='$ClassName$' style='float: left; padding-right: 2px;$Style$'></span>";
        /// <summary>
        /// On load and on window resize it sizes MainTabsParent, and it turns the header list into
        /// a kendo menu. On tab activation it resizes the iframe page, moves a frozen jqGrid body
        /// to 45px when its top is under 5px, and calls the page's tabOnActivate if one is defined.
        /// Tabs can be dragged to reorder, and the close icon blanks and removes the iframe before
        /// removing the panel. $DefaultAction$ and $DefaultTitle$ sit inside single-quoted JS
        /// strings, and an empty action opens no initial tab.
        /// </summary>
        private const string ScriptBlock = @"<script>
                                                function QtFrameAutoLayout(){
                                                    $('#MainTabsParent').height(Quantum.GetTabsHeight());
                                                    $('#MainTabsParent').width(Quantum.GetTabsWidth());
                                                }
                                                $(window).resize(function () {
                                                    QtFrameAutoLayout();
                                                });
                                                $(document).ready(function() {
                                                    $('#divHeaderMenu').kendoMenu();
                                                    var defaultUrl = '$DefaultAction$';
                                                    var defaultTitle = '$DefaultTitle$';
                                                    //设置tab 的高度，宽度是自适应的
                                                    QtFrameAutoLayout();
                                                    //加载多tab框架
                                                    var tabs = $('#MainTabs').tabs({
                                                        activate: function( event, ui ) {
                                                                var contentWin = $('iframe',ui.newPanel)[0].contentWindow;
                                                                if(contentWin.$){
                                                                    contentWin.$(contentWin.window).trigger('resize');
                                                                   //锁定列，列高问题
                                                                   try {
                                                                            if (contentWin.$(""div[class='frozen-bdiv ui-jqgrid-bdiv']"").length>0) {
                                                                                        var _top = contentWin.$(""div[class='frozen-bdiv ui-jqgrid-bdiv']"")[0].style.top;
                                                                                        var intTop = parseInt(_top.replace('px', ''));
                                                                                        if (intTop< 5) {
                                                                                            contentWin.$(""div[class='frozen-bdiv ui-jqgrid-bdiv']"")[0].style.top = '45px';
                                                                                        }
                                                                            }
                                                                        }
                                                                        catch (e) { 
                                                                        }

                                                                try {
                                                                        if(typeof contentWin.tabOnActivate != 'undefined' && typeof(contentWin.tabOnActivate)=='function')//定义了tabOnActivate则激活时调用
                                                                        {
                                                                            contentWin.tabOnActivate();
                                                                        } 
                                                                    }
                                                                    catch (e) { 
                                                                    }
                                                                }
                                                        }
                                                    });
                                                    tabs.find('.ui-tabs-nav').sortable({
                                                        axis: 'x',
                                                        delay: 200,
                                                        stop: function () {
                                                            tabs.tabs('refresh');
                                                        }
                                                    });
                                                    if (defaultUrl.length > 0) {
                                                        Quantum.AddTab(defaultTitle, defaultUrl);
                                                    }
                                                    // 注册关闭Tab按钮的事件
                                                    tabs.delegate('span.ui-icon-close', 'click', function () {
                                                        var panelId = $(this).closest('li').remove().attr('aria-labelledby');
                                                        var tabContent = $(""div[aria-labelledby='"" + panelId + ""']"");
                                                        var jframe = $('iframe', tabContent);
                                                        if (jframe.length) {
                                                            
                                                            var frame = jframe[0];
                                                            frame.src = ""about:blank"";
                                                            try {
                                                                $('body',frame.contentWindow.document).append('<input id=""CrashChromeHack"" type=""textbox"">');
                                                                $('#CrashChromeHack',frame.contentWindow.document).focus();
                                                                frame.contentWindow.document.write('');
                                                            }
                                                            catch (e) {

                                                            }
                                                            if (typeof (CollectGarbage) == 'function') {
                                                                CollectGarbage();
                                                            }
                                                            jframe.remove();
                                                        }
                                                        tabContent.remove();
                                                        tabs.tabs('refresh');
                                                    });


                                                    tabs.tabs('option', 'heightStyle', 'fill');
                                                    $('#MainTabs').resizable({
                                                         disabled:'true',
                                                         handles: 's',
                                                         alsoResize: '.ui-tabs-panel'
                                                     });
                                                });
                                            </script>";

        /// <summary>
        /// Extension called from a view; the helper argument itself is not used. The result is an
        /// HtmlString, so Razor writes it without encoding it again. DefaultAction and DefaultTitle
        /// go through Js because they are placed inside quoted script literals, and a null
        /// DefaultAction becomes an empty string, which the script reads as no default tab.
        /// </summary>
        public static HtmlString QtFrameBody(this IHtmlHelper htmlHelper,QtFrameParameter para)
        {
            return new HtmlString(BuildBody(para) + ScriptBlock.Replace("$DefaultAction$", Js(para.DefaultAction)).Replace("$DefaultTitle$", Js(para.DefaultTitle.R())));
        }

        /// <summary>
        /// Encodes text for element content and attribute values; null yields an empty string
        /// instead of an exception.
        /// </summary>
        private static string Html(string value)
        {
            return value == null ? "" : HtmlEncoder.Default.Encode(value);
        }

        /// <summary>
        /// Same null rule as Html, but encodes for JavaScript string literals, so an apostrophe in
        /// a title, for example, cannot end the single-quoted string it is placed in.
        /// </summary>
        private static string Js(string value)
        {
            return value == null ? "" : JavaScriptEncoder.Default.Encode(value);
        }

        /// <summary>
        /// The menu items are built first because they must be complete before they are substituted
        /// into $LiTagString$. MenuItemList is enumerated directly, so it must be set.
        /// </summary>
        private static string BuildBody(QtFrameParameter para)
        {
            var frameHtmlBuilder = new StringBuilder();
            var sbLiTagString = new StringBuilder();
            foreach (var item in para.MenuItemList)
            {
                sbLiTagString.Append(CreateLiTag(item));
            }
            // The quick-search box is added as the last menu item only when both actions are
            // non-empty. Its select handler is QuickSerachSelectAction, and its change handler
            // clears the box.
            if (!string.IsNullOrEmpty(para.QuickSerachSelectAction) && !string.IsNullOrEmpty(para.QuickSerachAction))
            {
                var autoComplateParams = (new AutoComplateParams() { Id = "txtQuickNavigation", SourceUrl = para.QuickSerachAction, OtherOption = new Dictionary<string, object>() { { "select", para.QuickSerachSelectAction }, { "change", "function(e){this.value('');}" } } });
                // QtAutoComplate is given a null helper, and its markup is wrapped in an li that
                // is shifted up 4px to line up with the menu.
                sbLiTagString.Append("<li style=\"margin-top: -4px;\">" + QtTextInput.QtAutoComplate(null, autoComplateParams, new Dictionary<string, string>() { { "placeholder", "按单号查询".R() } }, null) + "</li>");
            }
            frameHtmlBuilder.Append(BodyContentHtml.Replace("$LiTagString$", sbLiTagString.ToString())
                .Replace("$Logo$",Html(para.Logo)).Replace("$WareHouseInfo$",Html(para.WareHouseInfo)));
            // setTimeout with 0 defers InitTabMenu until the ready handlers running in the same
            // pass have finished, including the later ScriptBlock handler that builds the tabs and
            // menu.
            frameHtmlBuilder.Append(@"<script>$(document).ready(function() {setTimeout(function() {Quantum.InitTabMenu();}, 0);});</script>");
            return frameHtmlBuilder.ToString();
        }
        /// <summary>
        /// Called only when ChildMenuItems has entries; together with CreateLiTag it nests menus to
        /// any depth.
        /// </summary>
        private static string CreateUlTag(MenuItem menuItem)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("<ul>");
            foreach (var item in menuItem.ChildMenuItems)
            {
                stringBuilder.Append(CreateLiTag(item));
            }
            stringBuilder.Append("</ul>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The case depends on Url. An empty Url gives a label item, which is the only case that
        /// renders children. A Url containing "javascript" in any letter case becomes the onclick
        /// handler, so "JavaScript:foo()" gives onclick="JavaScript:foo()". Any other Url opens a
        /// tab through Quantum.AddTab.
        /// </summary>
        private static string CreateLiTag(MenuItem menuItem)
        {
            var stringBuilder = new StringBuilder();
            if (string.IsNullOrEmpty(menuItem.Url))
            {
                // A child list and a custom HTML submenu may both appear, each in its own ul after
                // the label.
                stringBuilder.Append("<li>" + GetMenuIconHtml(menuItem) + Html(menuItem.MenuText.R()) + (menuItem.ChildMenuItems != null && menuItem.ChildMenuItems.Count > 0 ? CreateUlTag(menuItem) : "") + (!string.IsNullOrEmpty(menuItem.ChildMenuByHtml) ? CreateCustomTag(menuItem) : "") + "</li>");
            }
            else if (menuItem.Url.ToLower().Contains("javascript"))
            {
                // Url is written into the double-quoted onclick attribute unchanged.
                stringBuilder.Append($"<li onclick=\"{menuItem.Url}\">" + GetMenuIconHtml(menuItem) + Html(menuItem.MenuText.R()) + "</li>");
            }
            else
            {
                // AddTab receives title and URL, then four nulls, then OPEN_TARGET as its seventh
                // argument, each Js-encoded inside single quotes.
                stringBuilder.Append($"<li onclick=\"javascript:Quantum.AddTab('{Js(menuItem.MenuText.R())}','{Js(menuItem.Url)}',null,null,null,null,'{Js(menuItem.OPEN_TARGET)}')\">" + GetMenuIconHtml(menuItem) + Html(menuItem.MenuText.R()) + "</li>");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns an empty string unless a class or a style is set, so the label stands alone
        /// without an icon span.
        /// </summary>
        private static string GetMenuIconHtml(MenuItem menuItem)
        {
            string iconHtml = "";
            if (!string.IsNullOrEmpty(menuItem.IconClass) || !string.IsNullOrEmpty(menuItem.IconStyle))
            {
                iconHtml = MuneItemImgTag.Replace("$ClassName$", Html(menuItem.IconClass)).Replace("$Style$", Html(menuItem.IconStyle));
            }
            return iconHtml;
        }

        /// <summary>
        /// ChildMenuByHtml is inserted without encoding, as the only li of its own ul.
        /// </summary>
        private static string CreateCustomTag(MenuItem menuItem)
        {
            return "<ul><li>" + menuItem.ChildMenuByHtml + "</li></ul>";
        }
    }
}
