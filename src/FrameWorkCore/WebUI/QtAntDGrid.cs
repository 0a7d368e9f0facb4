/*
 * Builds one self-contained HTML fragment for a paged data grid: a container with an optional
 * toolbar, a table whose header comes from the column list, a bottom pager, a style block and a
 * script block, all keyed by one grid id. Columns come from reflection over the properties read
 * from paras.T, or from the columns of paras.T_Table. GetDynamicColumns is called once for the
 * header markup and once for the script's column config, so both get the same order. In the
 * browser, the script posts twice to GetUrl for each page: first for the rows, then with igt=Y for
 * the totals. The per-grid state lives in one config object. Inline handlers in the markup call
 * window functions whose names are built from the same grid id, so the markup and the script only
 * work as a pair.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Quantum.Framework.Core.StandardLib.WebUI.QtGridStandard;
using Quantum.FrameWorkCore.Reflection;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Ant Design风格的Grid组件 - 底部分页
    /// </summary>
    public static class QtAntDGrid
    {
        /// <summary>
        /// 创建Ant Design风格的Grid
        /// </summary>
        public static HtmlString QtAntGrid(this IHtmlHelper htmlHelper, JqGridParams paras)
        {
            // 确保GridID不为空
            string gridId = string.IsNullOrEmpty(paras.GridID) ? $"antd_grid_{Guid.NewGuid().ToString("N").Substring(0, 8)}" : paras.GridID;
            
            // 我们自己完全掌控grid的布局
            var html = new StringBuilder();
            
            // 生成按钮区域
            string buttonArea = GenerateButtonArea(gridId, paras);
            // Everything that depends on the toolbar keys off this flag: the container class,
            // whether the toolbar markup is written, and the extra no-toolbar rules that
            // GenerateCSS emits. An empty string from GenerateButtonArea means the grid has no
            // context-menu buttons.
            bool hasButtonArea = !string.IsNullOrEmpty(buttonArea);
            
            // 根据是否有按钮来设置容器类名
            string containerClass = hasButtonArea ? "antd-grid-container" : "antd-grid-container no-toolbar";
            
            // 最外层容器固定高度，防止无限撑开
            html.AppendLine($"<div id=\"{gridId}_container\" class=\"{containerClass}\">");
            
            // 第1步：工具栏 - 只有在有按钮时才渲染
            if (hasButtonArea)
            {
                // The toolbar goes in before the table area. The container is a flex column, so
                // its children stack in the order they are written: toolbar, then scrolling
                // content, then pager.
                html.AppendLine(buttonArea);
            }
            
            // 第2步：数据表格区域 - 固定高度 + 内部滚动
            html.AppendLine(GenerateDataTableArea(gridId, paras));
            
            // 第3步：分页区域 - 固定底部
            html.AppendLine(GeneratePaginationArea(gridId, paras));
            
            // The container is closed before the style and script blocks are added. The script
            // finds its elements by id when it runs, so all of them must already be in the
            // document before it, which this order ensures.
            html.AppendLine("</div>");
            
            // 生成CSS
            html.AppendLine(GenerateCSS(gridId, hasButtonArea));
            
            // 生成JavaScript
            html.AppendLine(GenerateJavaScript(gridId, paras));
            
            // Wrapping the text in HtmlString makes Razor write it out as-is instead of
            // HTML-encoding it. Without it, the tags, CSS and script would appear on the page as
            // literal text.
            return new HtmlString(html.ToString());
        }

        #region HTML生成方法
        
        /// <summary>
        /// 生成工具栏区域
        /// </summary>
        private static string GenerateButtonArea(string gridId, JqGridParams paras)
        {
            // 检查是否需要按钮区域
            bool hasButtons = paras.ListContextMenus != null && paras.ListContextMenus.Count > 0;
            
            // This check matches the one in GenerateContextMenuButtons. Returning an empty string
            // is the signal the caller uses to leave out the toolbar and add the no-toolbar class.
            if (!hasButtons)
            {
                return ""; // 无按钮时返回空字符串
            }
            
            // The toolbar has a left and a right flex region. Only the right one gets content,
            // which is the context-menu buttons. The left div is written empty so that the
            // space-between layout still pushes the buttons to the right edge.
            var html = new StringBuilder();
            html.AppendLine($"    <div class=\"antd-grid-toolbar\">");
            html.AppendLine($"        <div class=\"antd-grid-toolbar-left\">");
            html.AppendLine($"        </div>");
            // The right-hand region holds one button per context menu. Each button's onclick calls
            // a window function named from the grid id and the menu name, which
            // GenerateContextMenuJavaScript defines later in the script block.
            html.AppendLine($"        <div class=\"antd-grid-toolbar-right\">");
            
            // ListContextMenus 按钮（右侧）
            html.AppendLine(GenerateContextMenuButtons(gridId, paras));
            
            html.AppendLine($"        </div>");
            html.AppendLine($"    </div>");
            
            // The returned string always starts with the toolbar div when there are buttons, so
            // the caller can test it for emptiness alone.
            return html.ToString();
        }
        
        /// <summary>
        /// 生成数据表格区域
        /// </summary>
        private static string GenerateDataTableArea(string gridId, JqGridParams paras)
        {
            // The header row has two fixed cells, the row number and then the select-all checkbox,
            // followed by one cell per dynamic column. renderDataRows in the script appends body
            // cells in the same order: index cell, checkbox cell, then data cells. Changing the
            // order here without changing it there would misalign every column.
            var html = new StringBuilder();
            html.AppendLine($"    <div class=\"antd-grid-content\">");
            html.AppendLine($"        <div class=\"antd-grid-table-container\">");
            // The table id is not looked up by the script. The script finds the body through the
            // tbody id and the rows through their class under that id.
            html.AppendLine($"            <table id=\"{gridId}_table\" class=\"ant-table\">");
            html.AppendLine($"                <thead class=\"ant-table-thead\">");
            html.AppendLine($"                    <tr>");
            
            // 序号列
            html.AppendLine($"                        <th class=\"ant-table-cell ant-table-index-column\">");
            // The '#' header sits over the row-number cells. The script computes each row number
            // from the current page and the page size, not from the data.
            html.AppendLine($"                            <div class=\"ant-table-column-title\">#</div>");
            html.AppendLine($"                        </th>");
            
            // 复选框列
            html.AppendLine($"                        <th class=\"ant-table-cell ant-table-selection-column\">");
            html.AppendLine($"                            <div class=\"ant-checkbox-wrapper\">");
            html.AppendLine($"                                <span class=\"ant-checkbox\">");
            // The script binds the select-all checkbox by this id once at start-up. The header is
            // never re-rendered, so that single binding lasts across every page load.
            html.AppendLine($"                                    <input type=\"checkbox\" class=\"ant-checkbox-input\" id=\"{gridId}_selectAll\">");
            html.AppendLine($"                                    <span class=\"ant-checkbox-inner\"></span>");
            html.AppendLine($"                                </span>");
            html.AppendLine($"                            </div>");
            html.AppendLine($"                        </th>");
            
            // 动态列头
            var columns = GetDynamicColumns(paras);
            // Each column becomes one header cell. Sortable columns get an inline onclick that
            // passes the field name, in single quotes, to window.{gridId}_sortColumn. Non-sortable
            // columns get no handler and no sort icon.
            foreach (var col in columns)
            {
                string sortableClass = col.Sortable ? " sortable" : "";
                // The click handler sits on the whole th, so a click anywhere in the header cell,
                // not just on the arrows, cycles that column's sort state.
                string sortClickHandler = col.Sortable ? $" onclick=\"{gridId}_sortColumn('{col.Field}')\"" : "";
                
                // The width string comes from GetColumnWidth, for example "120px". data-field
                // holds the raw property or column name, so headers can be matched back to fields.
                html.AppendLine($"                        <th class=\"ant-table-cell{sortableClass}\" style=\"width: {col.Width}\" data-field=\"{col.Field}\"{sortClickHandler}>");
                html.AppendLine($"                            <div class=\"ant-table-column-title\">");
                html.AppendLine($"                                <span class=\"column-text\">{col.Title}</span>");
                
                // 添加排序图标（CSS绘制）
                if (col.Sortable)
                {
                    // updateSortIcons finds the active arrow pair by matching this data-field to
                    // the sort field. It then adds sort-asc or sort-desc to this span, which
                    // colours the matching arrow through the CSS.
                    html.AppendLine($"                                <span class=\"sort-icon\" data-field=\"{col.Field}\">");
                    html.AppendLine($"                                    <span class=\"sort-up\">▴</span>");
                    html.AppendLine($"                                    <span class=\"sort-down\">▾</span>");
                    html.AppendLine($"                                </span>");
                }
                
                html.AppendLine($"                            </div>");
                html.AppendLine($"                        </th>");
            }
            
            html.AppendLine($"                    </tr>");
            html.AppendLine($"                </thead>");
            // The body starts empty. The script fills it with a loading row, then with data rows,
            // an empty-data row or an error row, replacing all of its content each time.
            html.AppendLine($"                <tbody id=\"{gridId}_tbody\" class=\"ant-table-tbody\">");
            html.AppendLine($"                    <!-- 数据行将通过分步AJAX加载 -->");
            html.AppendLine($"                </tbody>");
            html.AppendLine($"            </table>");
            html.AppendLine($"        </div>");
            html.AppendLine($"    </div>");
            
            return html.ToString();
        }
        
        /// <summary>
        /// 生成分页区域（底部固定）
        /// </summary>
        private static string GeneratePaginationArea(string gridId, JqGridParams paras)
        {
            // The pager has three equal flex regions: left for refresh and the selection text,
            // centre for the page controls, right left blank. The ids here are the ones the script
            // looks up for the buttons, the page number and the selection text.
            var html = new StringBuilder();
            html.AppendLine($"    <div class=\"antd-grid-pagination\">");
            html.AppendLine($"        <div class=\"antd-grid-pagination-left\">");
            
            // 刷新按钮 - 使用Unicode圆形箭头图标
            html.AppendLine($"            <button class=\"pagination-refresh-btn\" id=\"{gridId}_refresh_btn\" onclick=\"{gridId}_refresh()\" title=\"刷新\">");
            html.AppendLine($"                <span class=\"pagination-refresh-icon\">↻</span>");
            html.AppendLine($"            </button>");
            
            // This placeholder text only lasts until the first load. updatePaginationWithLoading
            // and updatePaginationFinal then overwrite it with the selected count and either a
            // counting notice or the total.
            html.AppendLine($"            <span class=\"antd-grid-pagination-info\" id=\"{gridId}_selection_info\">已选择 0 条，共 0 条</span>");
            html.AppendLine($"        </div>");
            html.AppendLine($"        <div class=\"antd-grid-pagination-center\">");
            html.AppendLine($"            <div class=\"simple-pagination\">");
            // The previous button starts disabled because the grid always starts on page 1. After
            // that, updatePaginationButtons enables it whenever currentPage is above 1.
            html.AppendLine($"                <button class=\"pagination-btn\" id=\"{gridId}_prev_btn\" onclick=\"{gridId}_previousPage()\" disabled>");
            html.AppendLine($"                    <span class=\"pagination-icon\">‹</span>");
            html.AppendLine($"                </button>");
            html.AppendLine($"                <span class=\"pagination-current\" id=\"{gridId}_current_page\">1</span>");
            // The next button starts enabled in the markup. It stays that way only until the first
            // load: step one sets totalPages to 0, so updatePaginationButtons disables it until
            // the count query returns a total greater than the current page.
            html.AppendLine($"                <button class=\"pagination-btn\" id=\"{gridId}_next_btn\" onclick=\"{gridId}_nextPage()\">");
            html.AppendLine($"                    <span class=\"pagination-icon\">›</span>");
            html.AppendLine($"                </button>");
            // The select's first option, 20, is also the page size the script starts with, so the
            // control and config.pageSize agree on first render. A change calls changePageSize,
            // which reloads from page 1 with the chosen size.
            html.AppendLine($"                <select class=\"pagination-size\" id=\"{gridId}_page_size\" onchange=\"{gridId}_changePageSize(this.value)\">");
            html.AppendLine($"                    <option value=\"20\">20 条/页</option>");
            html.AppendLine($"                    <option value=\"50\">50 条/页</option>");
            html.AppendLine($"                    <option value=\"100\">100 条/页</option>");
            html.AppendLine($"                </select>");
            html.AppendLine($"            </div>");
            html.AppendLine($"        </div>");
            html.AppendLine($"        <div class=\"antd-grid-pagination-right\">");
            html.AppendLine($"            <!-- 右侧留空，保持布局平衡 -->");
            html.AppendLine($"        </div>");
            html.AppendLine($"    </div>");
            
            return html.ToString();
        }
        
        #endregion
        
        #region CSS和JavaScript生成方法
        
        /// <summary>
        /// 生成CSS样式
        /// </summary>
        private static string GenerateCSS(string gridId, bool hasButtonArea = true)
        {
            // Only the container rule, and the no-toolbar rules, are scoped to this grid's id. All
            // the other selectors are plain class selectors, so they apply to any matching element
            // on the page. Each grid rendered on a page emits the same rules again.
            var css = new StringBuilder();
            css.AppendLine("<style>");
            css.AppendLine($"#{gridId}_container {{");
            css.AppendLine($"    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif;");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"    line-height: 1.5715;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    box-shadow: 0 2px 8px rgba(0, 0, 0, 0.06);");
            // The container asks for the full viewport height. adjustGridHeight in the script then
            // sets an inline max-height equal to the room left below the container's top edge, so
            // the grid ends just above the bottom of the window.
            css.AppendLine($"    height: 100vh;");
            css.AppendLine($"    max-height: 100vh;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    flex-direction: column;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"}}");
            
            // 当没有工具栏时的特殊样式
            if (!hasButtonArea)
            {
                // These rules are only emitted when there is no toolbar. They match the no-toolbar
                // class the main method adds to the container in that same case.
                css.AppendLine($"#{gridId}_container.no-toolbar {{");
                css.AppendLine($"    /* 无工具栏时，表格内容区域从顶部开始 */");
                css.AppendLine($"}}");
                css.AppendLine($"");
                css.AppendLine($"#{gridId}_container.no-toolbar .antd-grid-content {{");
                css.AppendLine($"    /* 表格内容区域获得更多空间 */");
                css.AppendLine($"    flex: 1;");
                css.AppendLine($"    border-top: none; /* 去掉顶部边框，因为没有工具栏分隔 */");
                css.AppendLine($"}}");
            }
            
            // 工具栏
            css.AppendLine($".antd-grid-toolbar {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: space-between;");
            css.AppendLine($"    align-items: center;");
            // The toolbar uses border-box sizing and flex-shrink 0, so its height stays fixed at
            // 45px including padding. The table content area takes the remaining height.
            css.AppendLine($"    height: 45px;"); // 略微增加高度到45px
            css.AppendLine($"    padding: 0 16px;");
            css.AppendLine($"    border-bottom: 1px solid #f0f0f0;");
            css.AppendLine($"    background: #fafafa;");
            css.AppendLine($"    flex-shrink: 0;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-toolbar-left {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-title {{");
            css.AppendLine($"    font-size: 16px;");
            css.AppendLine($"    font-weight: 600;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-toolbar-right {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    gap: 8px;");
            css.AppendLine($"}}");
            // The .ant-btn rules style the toolbar buttons made by GenerateContextMenuButtons. The
            // primary and danger variants apply only if a button carries those extra classes.
            css.AppendLine($".ant-btn {{");
            css.AppendLine($"    display: inline-flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    height: 30px;");
            css.AppendLine($"    padding: 4px 15px;");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: all 0.3s cubic-bezier(0.645, 0.045, 0.355, 1);");
            css.AppendLine($"    outline: 0;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"    position: relative;");
            css.AppendLine($"    user-select: none;");
            css.AppendLine($"    touch-action: manipulation;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-btn:hover {{");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    color: #40a9ff;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-btn-primary {{");
            css.AppendLine($"    background: #1890ff;");
            css.AppendLine($"    border-color: #1890ff;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-btn-primary:hover {{");
            css.AppendLine($"    background: #40a9ff;");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-btn-danger {{");
            css.AppendLine($"    background: #ff4d4f;");
            css.AppendLine($"    border-color: #ff4d4f;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-btn-danger:hover {{");
            css.AppendLine($"    background: #ff7875;");
            css.AppendLine($"    border-color: #ff7875;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            css.AppendLine($".anticon {{");
            css.AppendLine($"    margin-right: 6px;");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"}}");
            
            // 数据表格区域
            css.AppendLine($".antd-grid-content {{");
            // Content is a flex child that grows to fill the space between the toolbar and the
            // pager. Its own overflow is hidden, so scrolling happens only in the inner table
            // container.
            css.AppendLine($"    flex: 1;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    flex-direction: column;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-table-container {{");
            css.AppendLine($"    flex: 1;");
            // This is the element that scrolls. The sticky header cells are placed relative to it,
            // so the header row stays visible while body rows scroll under it.
            css.AppendLine($"    overflow: auto;");
            css.AppendLine($"    border: 1px solid #f0f0f0;");
            css.AppendLine($"}}");
            
            // Ant Design 表格样式 - 严格按照分页区域的精确高度
            css.AppendLine($".ant-table {{");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"    border-collapse: collapse;");
            css.AppendLine($"    background: #fff;");
            // The table has a 1200px minimum width. When the container is narrower, the table
            // container scrolls sideways instead of squeezing the columns.
            css.AppendLine($"    min-width: 1200px;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-thead > tr {{");
            css.AppendLine($"    height: 32px;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-thead > tr > th {{");
            css.AppendLine($"    background: #eef2f5;");
            css.AppendLine($"    border: 1px solid #f0f0f0;");
            css.AppendLine($"    border-top: none;");
            css.AppendLine($"    border-bottom: 2px solid #f0f0f0;");
            css.AppendLine($"    padding: 6px 12px !important;");
            css.AppendLine($"    height: 32px !important;");
            css.AppendLine($"    line-height: 20px;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"    text-align: left;");
            css.AppendLine($"    font-size: 12px;");
            css.AppendLine($"    font-weight: 400;");
            css.AppendLine($"    color: #595959;");
            // Sticky top 0 with z-index 10 keeps the header cells above scrolled body cells. The
            // custom alert overlay uses z-index 1000, so it still covers the header.
            css.AppendLine($"    position: sticky;");
            css.AppendLine($"    top: 0;");
            css.AppendLine($"    z-index: 10;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    white-space: nowrap;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"    text-overflow: ellipsis;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-thead .ant-table-selection-column {{");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    padding: 6px 12px !important;");
            css.AppendLine($"    height: 32px !important;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-thead .ant-checkbox-wrapper {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"    height: 100%;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-thead .ant-table-index-column {{");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    padding: 6px 12px !important;");
            css.AppendLine($"    height: 32px !important;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-column-title {{");
            css.AppendLine($"    white-space: nowrap;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"    text-overflow: ellipsis;");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-cell {{");
            css.AppendLine($"    border: 1px solid #f0f0f0;");
            css.AppendLine($"    border-top: none;");
            css.AppendLine($"    white-space: nowrap;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"    text-overflow: ellipsis;");
            css.AppendLine($"    transition: background 0.3s;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-tbody > tr {{");
            // Body rows, like their cells, are held at 38px with !important. Cells clip overflow
            // with an ellipsis instead of wrapping, so long values never make a row taller.
            css.AppendLine($"    height: 38px !important;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-tbody .ant-table-cell {{");
            css.AppendLine($"    padding: 9px 12px !important;");
            css.AppendLine($"    height: 38px !important;");
            css.AppendLine($"    line-height: 20px;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"    white-space: nowrap;");
            css.AppendLine($"    overflow: hidden;");
            css.AppendLine($"    text-overflow: ellipsis;");
            css.AppendLine($"}}");

            // Cells get border-top none in the shared .ant-table-cell rule. This rule puts a top
            // border back on only the first body row, so rows below it don't draw a double line.
            css.AppendLine($".ant-table-tbody tr:first-child .ant-table-cell {{");
            css.AppendLine($"    border-top: 1px solid #f0f0f0;");
            css.AppendLine($"}}");
            
            // 边框样式
            css.AppendLine($".ant-table-thead > tr > th:first-child,");
            css.AppendLine($".ant-table-tbody > tr > td:first-child {{");
            css.AppendLine($"    border-left: 1px solid #f0f0f0;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-thead > tr > th:last-child,");
            css.AppendLine($".ant-table-tbody > tr > td:last-child {{");
            css.AppendLine($"    border-right: 1px solid #f0f0f0;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-tbody tr:last-child .ant-table-cell {{");
            css.AppendLine($"    border-bottom: 1px solid #f0f0f0;");
            css.AppendLine($"}}");
            
            // 悬停效果
            css.AppendLine($".ant-table-row:hover .ant-table-cell {{");
            // Hovered rows get a light background on their cells. The row-selected rules below use
            // !important, so a selected row keeps its highlight even while hovered.
            css.AppendLine($"    background: #fafafa;");
            css.AppendLine($"}}");
            
            // 选中行高亮效果
            css.AppendLine($".ant-table-row.row-selected .ant-table-cell {{");
            // row-selected is added and removed by the script whenever a row checkbox changes,
            // including changes made by the select-all box and by clicking the row.
            css.AppendLine($"    background: #e6f8f7 !important;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-row.row-selected:hover .ant-table-cell {{");
            css.AppendLine($"    background: #e6f8f7 !important;");
            css.AppendLine($"}}");
            
            // 行点击效果
            css.AppendLine($".ant-table-row {{");
            // Every data row shows a pointer cursor because a click anywhere outside the checkbox
            // cell toggles that row's checkbox through handleRowClick.
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: background-color 0.3s ease;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-table-row:hover {{");
            css.AppendLine($"    background-color: rgba(24, 144, 255, 0.04);");
            css.AppendLine($"}}");
            
            // 选择列样式
            css.AppendLine($".ant-table-selection-column {{");
            // The selection and index columns are 50px wide, matching the classes put on the fixed
            // header cells and on the first two cells of each rendered row.
            css.AppendLine($"    width: 50px;");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;"); // 添加垂直居中
            css.AppendLine($"}}");

            // 序号列样式
            css.AppendLine($".ant-table-index-column {{");
            css.AppendLine($"    width: 50px;");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.45);");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"}}");

            // 表格内容行的复选框和序号列样式，确保精确高度
            css.AppendLine($".ant-table-tbody .ant-table-selection-column {{");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    padding: 9px 12px !important;");
            css.AppendLine($"    height: 38px !important;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-tbody .ant-checkbox-wrapper {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"    height: 100%;");
            css.AppendLine($"}}");

            css.AppendLine($".ant-table-tbody .ant-table-index-column {{");
            css.AppendLine($"    text-align: center;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    padding: 9px 12px !important;");
            css.AppendLine($"    height: 38px !important;");
            css.AppendLine($"}}");

            // 复选框样式 - 强制覆盖所有可能的遮挡
            css.AppendLine($".ant-checkbox-wrapper {{");
            css.AppendLine($"    display: inline-flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    margin: 0;");
            css.AppendLine($"    padding: 0;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-checkbox {{");
            css.AppendLine($"    position: relative;");
            css.AppendLine($"    display: inline-block;");
            css.AppendLine($"    line-height: 1;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-checkbox-input {{");
            // The real input is made transparent and stretched over its wrapper, so it still takes
            // the clicks while the inner span draws the box. The checked rules use the
            // adjacent-sibling selector, so the input must come just before the inner span in the
            // markup, as it does in both the header and the rows.
            css.AppendLine($"    position: absolute;");
            css.AppendLine($"    left: 0;");
            css.AppendLine($"    z-index: 1;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    opacity: 0;");
            css.AppendLine($"    top: 0;");
            css.AppendLine($"    bottom: 0;");
            css.AppendLine($"    right: 0;");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"    height: 100%;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-checkbox-inner {{");
            css.AppendLine($"    position: relative;");
            css.AppendLine($"    top: 0;");
            css.AppendLine($"    left: 0;");
            css.AppendLine($"    display: block;");
            css.AppendLine($"    width: 16px;");
            css.AppendLine($"    height: 16px;");
            css.AppendLine($"    direction: ltr;");
            css.AppendLine($"    background-color: #fff;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    border-radius: 2px;");
            css.AppendLine($"    border-collapse: separate;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"    margin: 0 auto;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-checkbox-input:checked + .ant-checkbox-inner {{");
            css.AppendLine($"    background-color: #1890ff;");
            css.AppendLine($"    border-color: #1890ff;");
            css.AppendLine($"}}");
            // The tick is drawn with ::after on the inner span: a box with only its right and
            // bottom borders, rotated 45 degrees. It shows only while the preceding input is
            // checked.
            css.AppendLine($".ant-checkbox-input:checked + .ant-checkbox-inner::after {{");
            css.AppendLine($"    position: absolute;");
            css.AppendLine($"    display: table;");
            css.AppendLine($"    border: 2px solid #fff;");
            css.AppendLine($"    border-top: 0;");
            css.AppendLine($"    border-left: 0;");
            css.AppendLine($"    transform: rotate(45deg) scale(1) translate(-50%, -50%);");
            css.AppendLine($"    opacity: 1;");
            css.AppendLine($"    transition: all 0.2s cubic-bezier(0.12, 0.4, 0.29, 1.46) 0.1s;");
            css.AppendLine($"    content: '';");
            css.AppendLine($"    top: 50%;");
            css.AppendLine($"    left: 22%;");
            css.AppendLine($"    width: 5.71428571px;");
            css.AppendLine($"    height: 9.14285714px;");
            css.AppendLine($"}}");
            
            // 标签样式
            css.AppendLine($".ant-tag {{");
            // The tag and switch classes are not tied to this grid's ids. They apply wherever
            // those classes appear, including HTML that formatter functions put into cells.
            css.AppendLine($"    display: inline-block;");
            css.AppendLine($"    height: auto;");
            css.AppendLine($"    margin: 0;");
            css.AppendLine($"    padding: 0 7px;");
            css.AppendLine($"    font-size: 12px;");
            css.AppendLine($"    line-height: 20px;");
            css.AppendLine($"    white-space: nowrap;");
            css.AppendLine($"    background: #fafafa;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    border-radius: 2px;");
            css.AppendLine($"    cursor: default;");
            css.AppendLine($"    transition: all 0.3s cubic-bezier(0.78, 0.14, 0.15, 0.86);");
            css.AppendLine($"}}");
            css.AppendLine($".ant-tag-green {{");
            css.AppendLine($"    color: #52c41a;");
            css.AppendLine($"    background: #f6ffed;");
            css.AppendLine($"    border-color: #b7eb8f;");
            css.AppendLine($"}}");
            
            // 开关样式
            css.AppendLine($".ant-switch {{");
            // The switch is a rounded track drawn by the element, with a circle drawn by ::after.
            // The checked class moves the circle from left 2px to left 24px.
            css.AppendLine($"    position: relative;");
            css.AppendLine($"    display: inline-block;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"    width: 44px;");
            css.AppendLine($"    height: 22px;");
            css.AppendLine($"    line-height: 20px;");
            css.AppendLine($"    vertical-align: middle;");
            css.AppendLine($"    background-color: rgba(0, 0, 0, 0.25);");
            css.AppendLine($"    border: 0;");
            css.AppendLine($"    border-radius: 100px;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"    user-select: none;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-switch-checked {{");
            css.AppendLine($"    background-color: #1890ff;");
            css.AppendLine($"}}");
            css.AppendLine($".ant-switch::after {{");
            css.AppendLine($"    position: absolute;");
            css.AppendLine($"    top: 2px;");
            css.AppendLine($"    left: 2px;");
            css.AppendLine($"    width: 18px;");
            css.AppendLine($"    height: 18px;");
            css.AppendLine($"    background-color: #fff;");
            css.AppendLine($"    border-radius: 18px;");
            css.AppendLine($"    transition: all 0.3s cubic-bezier(0.78, 0.14, 0.15, 0.86);");
            css.AppendLine($"    content: '';");
            css.AppendLine($"}}");
            css.AppendLine($".ant-switch-checked::after {{");
            css.AppendLine($"    left: 24px;");
            css.AppendLine($"}}");
            
            // 分页区域样式 - 严格按照Ant Design规范精确控制
            css.AppendLine($".antd-grid-pagination {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: space-between;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    height: 43px;"); // 精确高度：45px - 2px边框 = 43px
            css.AppendLine($"    padding: 0 16px;");
            css.AppendLine($"    background: #fafafa;");
            css.AppendLine($"    border-top: 1px solid #f0f0f0;");
            css.AppendLine($"    flex-shrink: 0;");
            css.AppendLine($"    box-sizing: border-box;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-pagination-left {{");
            // The left, centre and right pager regions each have flex 1. Because the three have
            // equal width, the page controls stay centred whatever the selection text on the left
            // contains.
            css.AppendLine($"    flex: 1;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: flex-start;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    gap: 12px;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-pagination-center {{");
            css.AppendLine($"    flex: 1;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-pagination-right {{");
            css.AppendLine($"    flex: 1;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: flex-end;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"}}");
            css.AppendLine($".antd-grid-pagination-info {{");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.65);");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"}}");
            
            // 简化的分页控件
            css.AppendLine($".simple-pagination {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    gap: 8px;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-btn {{");
            css.AppendLine($"    width: 26px;");
            css.AppendLine($"    height: 26px;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"    outline: 0;");
            css.AppendLine($"}}");
            // Hover colours apply only to enabled buttons. Disabled pager buttons keep the grey
            // not-allowed look that updatePaginationButtons produces by setting disabled.
            css.AppendLine($".pagination-btn:hover:not(:disabled) {{");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    color: #40a9ff;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-btn:disabled {{");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.25);");
            css.AppendLine($"    background: #f5f5f5;");
            css.AppendLine($"    border-color: #d9d9d9;");
            css.AppendLine($"    cursor: not-allowed;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-icon {{");
            css.AppendLine($"    font-size: 15px;");
            css.AppendLine($"    font-weight: bold;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-current {{");
            css.AppendLine($"    min-width: 26px;");
            css.AppendLine($"    height: 26px;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    font-size: 13px;");
            css.AppendLine($"    font-weight: 500;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-size {{");
            css.AppendLine($"    height: 26px;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    padding: 0 8px;");
            css.AppendLine($"    outline: 0;");
            css.AppendLine($"    font-size: 13px;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-size:hover {{");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"}}");
            css.AppendLine($".pagination-size:focus {{");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    box-shadow: 0 0 0 2px rgba(24, 144, 255, 0.2);");
            css.AppendLine($"}}");
            css.AppendLine($"");
            // The refresh button has no border or background, so only the glyph shows. Its onclick
            // calls window.{gridId}_refresh, which reloads the current page with the current sort.
            css.AppendLine($".pagination-refresh-btn {{");
            css.AppendLine($"    display: inline-flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    height: 32px;");
            css.AppendLine($"    border: none;");
            css.AppendLine($"    background: transparent;");
            css.AppendLine($"    color: #595959;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"    font-size: 20px;");
            css.AppendLine($"    line-height: 22px;");
            css.AppendLine($"    padding: 0;");
            css.AppendLine($"    margin: 0;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".pagination-refresh-btn:hover {{");
            css.AppendLine($"    color: #40a9ff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".pagination-refresh-btn:active {{");
            css.AppendLine($"    color: #1890ff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".pagination-refresh-icon {{");
            css.AppendLine($"    display: inline-block;");
            css.AppendLine($"    font-weight: bold;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            
            // 🔗 链接样式（用于ColFormatter生成的链接）
            css.AppendLine($"/* 🔗 链接样式 - 确保ColFormatter生成的链接正确显示 */");
            // Links in any table cell, such as those returned by formatter functions, get one
            // fixed colour, including the visited state, and no underline on hover.
            css.AppendLine($".ant-table-cell a {{");
            css.AppendLine($"    color: #0bbab1;");
            css.AppendLine($"    text-decoration: none;");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-cell a:hover {{");
            css.AppendLine($"    color: #1bc4b8;");
            css.AppendLine($"    text-decoration: none;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-cell a:visited {{");
            css.AppendLine($"    color: #0bbab1;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-cell a:active {{");
            css.AppendLine($"    color: #089c93;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            
            // 🔄 排序相关样式
            css.AppendLine($"/* 🔄 排序相关样式 */");
            // The sortable class is added only to header cells of sortable columns, and the
            // pointer cursor and hover shade here follow it.
            css.AppendLine($".ant-table-cell.sortable {{");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    user-select: none;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-cell.sortable:hover {{");
            css.AppendLine($"    background-color: #f5f5f5;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-column-title {{");
            // This second .ant-table-column-title rule comes later in the same style block, so its
            // display flex wins over earlier rules for the same class. The nowrap, overflow and
            // ellipsis set earlier still apply.
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: flex-start;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".column-text {{");
            css.AppendLine($"    margin-right: 6px;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".sort-icon {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    flex-direction: column;");
            css.AppendLine($"    align-items: center;");
            // Idle arrows are dimmed to 0.4 opacity. Hovering a sortable header raises them to
            // 0.7, and an active sort class raises them to 1.
            css.AppendLine($"    opacity: 0.4;");
            css.AppendLine($"    transition: opacity 0.2s;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".ant-table-cell.sortable:hover .sort-icon {{");
            css.AppendLine($"    opacity: 0.7;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".sort-up, .sort-down {{");
            css.AppendLine($"    font-size: 18px;"); // 🔄 增大箭头尺寸
            css.AppendLine($"    line-height: 1;");
            css.AppendLine($"    color: #bfbfbf;");
            css.AppendLine($"    transition: color 0.2s;");
            css.AppendLine($"    margin: -5px 0;"); // 🔄 负边距让箭头更紧凑
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($"/* 排序激活状态 */");
            // updateSortIcons adds sort-asc or sort-desc to one icon span at a time. Only the
            // matching arrow turns blue; the other stays grey.
            css.AppendLine($".sort-icon.sort-asc .sort-up {{");
            css.AppendLine($"    color: #1890ff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".sort-icon.sort-desc .sort-down {{");
            css.AppendLine($"    color: #1890ff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".sort-icon.sort-asc, .sort-icon.sort-desc {{");
            css.AppendLine($"    opacity: 1;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            
            // 🎨 自定义警告弹窗样式（和data-label.js保持一致）
            css.AppendLine($"/* 🎨 自定义警告弹窗样式 */");
            css.AppendLine($".custom-alert-overlay {{");
            // The overlay is fixed over the whole viewport and centres its modal with flex.
            // showCustomAlert creates it, and closeCustomAlert removes it.
            css.AppendLine($"    position: fixed;");
            css.AppendLine($"    top: 0;");
            css.AppendLine($"    left: 0;");
            css.AppendLine($"    width: 100%;");
            css.AppendLine($"    height: 100%;");
            css.AppendLine($"    background: rgba(0, 0, 0, 0.45);");
            css.AppendLine($"    z-index: 1000;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-modal {{");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    box-shadow: 0 6px 16px rgba(0, 0, 0, 0.12);");
            css.AppendLine($"    padding: 24px;");
            css.AppendLine($"    min-width: 320px;");
            css.AppendLine($"    max-width: 400px;");
            css.AppendLine($"    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-content {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    margin-bottom: 16px;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-icon {{");
            css.AppendLine($"    width: 22px;");
            css.AppendLine($"    height: 22px;");
            css.AppendLine($"    border-radius: 50%;");
            css.AppendLine($"    background: #faad14;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"    font-weight: bold;");
            css.AppendLine($"    margin-right: 12px;");
            css.AppendLine($"    flex-shrink: 0;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-message {{");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"    line-height: 1.5;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-actions {{");
            css.AppendLine($"    display: flex;");
            css.AppendLine($"    justify-content: flex-end;");
            css.AppendLine($"    gap: 8px;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-btn {{");
            css.AppendLine($"    height: 32px;");
            css.AppendLine($"    padding: 4px 15px;");
            css.AppendLine($"    font-size: 14px;");
            css.AppendLine($"    border-radius: 6px;");
            css.AppendLine($"    border: 1px solid #d9d9d9;");
            css.AppendLine($"    background: #fff;");
            css.AppendLine($"    color: rgba(0, 0, 0, 0.85);");
            css.AppendLine($"    cursor: pointer;");
            css.AppendLine($"    transition: all 0.3s;");
            css.AppendLine($"    outline: 0;");
            css.AppendLine($"    display: inline-flex;");
            css.AppendLine($"    align-items: center;");
            css.AppendLine($"    justify-content: center;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-btn-primary {{");
            css.AppendLine($"    background: #1890ff;");
            css.AppendLine($"    border-color: #1890ff;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-btn:hover {{");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    color: #40a9ff;");
            css.AppendLine($"}}");
            css.AppendLine($"");
            css.AppendLine($".custom-alert-btn-primary:hover {{");
            css.AppendLine($"    background: #40a9ff;");
            css.AppendLine($"    border-color: #40a9ff;");
            css.AppendLine($"    color: #fff;");
            css.AppendLine($"}}");
            // The style block closes here. The whole string is returned and placed straight after
            // the grid container.
            css.AppendLine("</style>");
            return css.ToString();
        }
        
        /// <summary>
        /// 生成JavaScript代码
        /// </summary>
        private static string GenerateJavaScript(string gridId, JqGridParams paras)
        {
            // The script is built as one string. Lines written as plain C# strings reach the
            // browser unchanged, so their ${...} are JavaScript template slots. Lines written as
            // interpolated strings take C# values, and their doubled braces become single literal
            // braces in the output.
            var js = new StringBuilder();
            
            // 生成列配置信息（用于formatter支持）
            var columns = GetDynamicColumns(paras);
            // The projection keeps only what the script reads. DataType is left out. With default
            // JsonSerializer options the property names are written exactly as given, in lower
            // case, which is how the script reads column.formatter and column.originalIndex.
            var columnsForJs = columns.Select(c => new
            {
                field = c.Field,
                title = c.Title,
                width = c.Width,
                formatter = c.Formatter,  // 关键：formatter信息
                sortable = c.Sortable,     // 排序开关
                originalIndex = c.OriginalIndex  // 原始索引，用于正确获取cell值（即使列被隐藏）
            });
            // The JSON array is placed directly into the config literal as a JavaScript array.
            // When no columns are found it is [], and rows then get only their index and checkbox
            // cells.
            var columnsJson = System.Text.Json.JsonSerializer.Serialize(columnsForJs);
            
            js.AppendLine("<script>");
            // Everything runs inside an immediately invoked function, so each grid's config and
            // helpers stay private to it. Only the window assignments further down can be reached
            // from outside, and that is what lets several grids share a page.
            js.AppendLine("(function() {");
            js.AppendLine("    // 🏗️ 配置信息");
            js.AppendLine("    const config = {");
            js.AppendLine($"        gridId: '{gridId}',");
            // GetUrl is placed verbatim between single quotes. It is read from config on every
            // fetch, so SetAntGridUrl changing config.getUrl affects the next load.
            js.AppendLine($"        getUrl: '{paras.GetUrl}',");
            js.AppendLine("        currentPage: 1,");
            js.AppendLine("        pageSize: 20,");
            js.AppendLine("        totalRecords: 0,");
            js.AppendLine("        totalPages: 0,");
            // Sortname goes into config.defaultSort, or an empty string when it is null. Both
            // fetch steps send it as defsort whenever it is non-empty, whether or not a column
            // sort is active.
            js.AppendLine($"        defaultSort: '{paras.Sortname ?? ""}',  // 🆕 默认排序字段");
            js.AppendLine("        sortField: '',");
            js.AppendLine("        sortOrder: 'asc',");
            js.AppendLine("        isLoadingTotal: false,");
            js.AppendLine($"        columns: {columnsJson}  // 🆕 列配置信息（包含formatter）");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎯 暴露config到全局，供外部API访问");
            // The config object itself, not a copy, is exposed under the grid id. Code outside the
            // grid, such as Quantum.SetAntGridUrl, changes the same object the loaders read.
            js.AppendLine($"    window.{gridId}_config = config;");
            js.AppendLine("");
            js.AppendLine("    // 获取DOM元素");
            // These elements are looked up once, when the script runs. The markup comes before the
            // script in the same output, so they already exist; the helpers that are guarded
            // tolerate a missing element.
            js.AppendLine($"    const selectAllCheckbox = document.getElementById('{gridId}_selectAll');");
            js.AppendLine($"    const selectionInfo = document.getElementById('{gridId}_selection_info');");
            js.AppendLine($"    const currentPageSpan = document.getElementById('{gridId}_current_page');");
            js.AppendLine($"    const prevBtn = document.getElementById('{gridId}_prev_btn');");
            js.AppendLine($"    const nextBtn = document.getElementById('{gridId}_next_btn');");
            js.AppendLine("");
            js.AppendLine("    // 🚀 第一步：快速数据加载（不查总数）");
            // Step one posts page and rows, plus sidx and sord only when a sort field is set, plus
            // defsort. It omits igt, so the response is used for rows only. It then schedules step
            // two with the same arguments.
            js.AppendLine("    function loadDataStep1(page = 1, pageSize = 20, sortField = '', sortOrder = 'asc') {");
            js.AppendLine("        const params = new URLSearchParams();");
            js.AppendLine("        params.append('page', page);");
            js.AppendLine("        params.append('rows', pageSize);");
            js.AppendLine("        if (sortField) {");
            js.AppendLine("            params.append('sidx', sortField);");
            js.AppendLine("            params.append('sord', sortOrder);");
            js.AppendLine("        }");
            js.AppendLine("        // 🆕 添加默认排序字段支持");
            js.AppendLine("        if (config.defaultSort) {");
            js.AppendLine("            params.append('defsort', config.defaultSort);");
            js.AppendLine("        }");
            js.AppendLine("        // ❗ 关键：不带igt参数，后端不会COUNT查询");
            js.AppendLine("");
            // Showing the loading row replaces the whole tbody. Any rows and checked boxes from
            // the previous page are gone before the new data arrives.
            js.AppendLine("        showDataLoading();");
            js.AppendLine("        ");
            js.AppendLine("        fetch(config.getUrl, {");
            js.AppendLine("            method: 'POST',");
            js.AppendLine("            headers: { 'Content-Type': 'application/x-www-form-urlencoded' },");
            js.AppendLine("            body: params");
            js.AppendLine("        })");
            // A response that is not valid JSON, or a failed request, ends in the catch below. A
            // non-2xx status with a JSON body still reaches the data handler.
            js.AppendLine("        .then(response => response.json())");
            js.AppendLine("        .then(data => {");
            js.AppendLine("            // 📄 先更新分页信息（序号计算需要用到）");
            // The page number from the response wins when it is truthy. A missing page, or 0,
            // falls back to the page that was requested.
            js.AppendLine("            config.currentPage = data.page || page;  // 🆕 优先使用返回的page，否则使用请求的page");
            js.AppendLine("            config.pageSize = pageSize;  // 🆕 确保pageSize正确设置");
            // The totals are set to 0 until step two returns. Meanwhile updatePaginationButtons
            // sees currentPage >= totalPages and disables the next button, and nextPage itself
            // does nothing.
            js.AppendLine("            config.totalRecords = 0; // 暂时为0");
            js.AppendLine("            config.totalPages = 0;");
            js.AppendLine("            ");
            js.AppendLine("            // ✅ 然后渲染数据，确保序号计算正确");
            js.AppendLine("            renderDataRows(data);");
            js.AppendLine("            ");
            js.AppendLine("            // 🔢 显示\"计算总数中...\"");
            js.AppendLine("            updatePaginationWithLoading();");
            js.AppendLine("            hideDataLoading();");
            js.AppendLine("            ");
            js.AppendLine("            // 🚀 立即启动第二步查询总数");
            // The 50ms timer lets the rows paint before the count request starts. The count
            // request gets the same page, size and sort as the data request.
            js.AppendLine("            setTimeout(() => loadTotalCountStep2(page, pageSize, sortField, sortOrder), 50);");
            js.AppendLine("        })");
            js.AppendLine("        .catch(error => {");
            js.AppendLine("            console.error('数据加载失败:', error);");
            js.AppendLine("            hideDataLoading();");
            // On failure the error message replaces the loading row and no count request is made,
            // so the totals and buttons keep their previous values.
            js.AppendLine($"            showError('{C.R("数据加载失败，请稍后重试")}');");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 📊 第二步：查询总数");
            // Step two repeats step one's parameters and adds igt=Y. Only records and total are
            // read from its reply; rows in it are ignored.
            js.AppendLine("    function loadTotalCountStep2(page, pageSize, sortField, sortOrder) {");
            // Each call numbers its request. If the user pages again before the count returns,
            // only the newest request's answer sets the totals.
            js.AppendLine("        const totalRequestId = config.totalRequestId = (config.totalRequestId || 0) + 1;");
            js.AppendLine("        config.isLoadingTotal = true;");
            js.AppendLine("        ");
            js.AppendLine("        const params = new URLSearchParams();");
            js.AppendLine("        params.append('page', page);");
            js.AppendLine("        params.append('rows', pageSize);");
            // igt=Y is the only difference from the step-one request. It tells the endpoint to
            // include the totals in its reply.
            js.AppendLine("        params.append('igt', 'Y'); // ❗ 关键：带igt=Y，查询总数");
            js.AppendLine("        if (sortField) {");
            js.AppendLine("            params.append('sidx', sortField);");
            js.AppendLine("            params.append('sord', sortOrder);");
            js.AppendLine("        }");
            js.AppendLine("        // 🆕 添加默认排序字段支持");
            js.AppendLine("        if (config.defaultSort) {");
            js.AppendLine("            params.append('defsort', config.defaultSort);");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        fetch(config.getUrl, {");
            js.AppendLine("            method: 'POST',");
            js.AppendLine("            headers: { 'Content-Type': 'application/x-www-form-urlencoded' },");
            js.AppendLine("            body: params");
            js.AppendLine("        })");
            js.AppendLine("        .then(response => response.json())");
            js.AppendLine("        .then(data => {");
            js.AppendLine("            if (totalRequestId !== config.totalRequestId) return;");
            js.AppendLine("            // 📊 更新准确的分页信息");
            // records becomes the record count shown in the pager, and total becomes the page
            // count that limits the next button. A missing value in either becomes 0.
            js.AppendLine("            config.totalRecords = data.records || 0;");
            js.AppendLine("            config.totalPages = data.total || 0;");
            js.AppendLine("            config.isLoadingTotal = false;");
            js.AppendLine("            ");
            js.AppendLine("            // ✅ 显示最终的分页信息");
            js.AppendLine("            updatePaginationFinal();");
            js.AppendLine("        })");
            js.AppendLine("        .catch(error => {");
            js.AppendLine("            console.error('总数查询失败:', error);");
            // On a failed count from the newest request, the totals stay at the zeros set in step
            // one. The final text then reads a total of 0 and the next button stays disabled,
            // while the rows already shown remain.
            js.AppendLine("            if (totalRequestId !== config.totalRequestId) return;");
            js.AppendLine("            config.isLoadingTotal = false;");
            js.AppendLine("            // 总数查询失败不影响数据显示，静默处理");
            js.AppendLine("            updatePaginationFinal();");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🎨 数据渲染函数");
            // Rendering always starts from an empty tbody. Each call rebuilds every row, then
            // rebinds the checkbox and row-click handlers and clears the header checkbox, since
            // all new rows start unchecked.
            js.AppendLine("    function renderDataRows(data) {");
            js.AppendLine($"        const tbody = document.getElementById('{gridId}_tbody');");
            js.AppendLine("        tbody.innerHTML = '';");
            js.AppendLine("        ");
            // A missing or empty rows array shows the empty message and returns early. No
            // selection events are bound, but the header checkbox is reset.
            js.AppendLine("        if (!data.rows || data.rows.length === 0) {");
            js.AppendLine("            const emptyRow = document.createElement('tr');");
            // colspan 100% makes the message cell span the table. The message is placed inside
            // single quotes in the generated script.
            js.AppendLine($"            emptyRow.innerHTML = '<td colspan=\"100%\" style=\"text-align: center; padding: 20px; color: #999;\">{C.R("暂无数据")}</td>';");
            js.AppendLine("            tbody.appendChild(emptyRow);");
            js.AppendLine("            resetHeaderCheckboxState();");
            js.AppendLine("            return;");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        data.rows.forEach((row, index) => {");
            js.AppendLine("            const tr = document.createElement('tr');");
            js.AppendLine("            tr.className = 'ant-table-row';");
            // row.id is stored on both the tr and its checkbox. The selection helpers and
            // context-menu functions read it back from the checkbox's dataset, so it comes back as
            // a string; for example, 42 becomes "42".
            js.AppendLine("            tr.setAttribute('data-id', row.id);");
            js.AppendLine("            ");
            js.AppendLine("            // 🔢 序号列");
            js.AppendLine("            const indexTd = document.createElement('td');");
            js.AppendLine("            indexTd.className = 'ant-table-cell ant-table-index-column';");
            // Row numbers continue across pages. For example, on page 3 with 20 rows per page, the
            // first row gets (3 - 1) * 20 + 0 + 1 = 41 and the fifth gets 45.
            js.AppendLine("            const rowNumber = (config.currentPage - 1) * config.pageSize + index + 1;");
            js.AppendLine("            indexTd.textContent = rowNumber;");
            js.AppendLine("            tr.appendChild(indexTd);");
            js.AppendLine("            ");
            js.AppendLine("            // ☑️ 复选框列");
            js.AppendLine("            const checkboxTd = document.createElement('td');");
            js.AppendLine("            checkboxTd.className = 'ant-table-cell ant-table-selection-column';");
            js.AppendLine("            checkboxTd.innerHTML = `");
            js.AppendLine("                <div class=\"ant-checkbox-wrapper\">");
            js.AppendLine("                    <span class=\"ant-checkbox\">");
            // This C# line is not an interpolated string, so ${row.id} reaches the browser as
            // written. It is filled in by the JavaScript template literal for each row.
            js.AppendLine("                        <input type=\"checkbox\" class=\"ant-checkbox-input row-checkbox\" data-id=\"${row.id}\">");
            js.AppendLine("                        <span class=\"ant-checkbox-inner\"></span>");
            js.AppendLine("                    </span>");
            js.AppendLine("                </div>");
            js.AppendLine("            `;");
            js.AppendLine("            tr.appendChild(checkboxTd);");
            js.AppendLine("            ");
            js.AppendLine("            // 📋 数据列（按显示列配置渲染，使用原始索引获取正确的值）");
            // Data cells are made only when row.cell is an array. Otherwise the row has just its
            // index and checkbox cells and its data columns stay blank.
            js.AppendLine("            if (row.cell && Array.isArray(row.cell)) {");
            js.AppendLine("                // 🆕 按照显示的列来渲染，使用 originalIndex 获取正确的值");
            js.AppendLine("                config.columns.forEach((column, displayIndex) => {");
            js.AppendLine("                    const td = document.createElement('td');");
            js.AppendLine("                    td.className = 'ant-table-cell';");
            js.AppendLine("                    ");
            js.AppendLine("                    // 🎯 使用 originalIndex 获取正确的 cell 值");
            // originalIndex can differ from the display position when properties were skipped. For
            // example, if properties A, B and C produce only columns A and C, column C has
            // originalIndex 2 and reads cell[2] even though it is displayed second.
            js.AppendLine("                    const cellValue = row.cell[column.originalIndex];");
            js.AppendLine("                    ");
            js.AppendLine("                    // 🎨 检查是否有自定义格式化函数");
            // The formatter is looked up by name on window when the row is rendered. If the name
            // is set but no such global function exists, the cell falls back to plain text without
            // any error.
            js.AppendLine("                    if (column && column.formatter && typeof window[column.formatter] === 'function') {");
            js.AppendLine("                        try {");
            js.AppendLine("                            // 🚀 调用自定义格式化函数 (cellvalue, options, rowObject)");
            js.AppendLine("                            // 构造与jqGrid兼容的options对象");
            // The options object copies the jqGrid shape: rowId, colModel set to the column's JSON
            // entry, pos set to the display index, and gid set to the grid id. A formatter gets
            // the whole row as its third argument.
            js.AppendLine("                            const options = {");
            js.AppendLine("                                rowId: row.id,           // 🔑 行ID - 关键！");
            js.AppendLine("                                colModel: column,        // 列模型信息");
            js.AppendLine("                                pos: displayIndex,       // 显示位置索引");
            js.AppendLine("                                gid: config.gridId      // 网格ID");
            js.AppendLine("                            };");
            js.AppendLine("                            const formattedValue = window[column.formatter](cellValue, options, row);");
            // The formatter's return value is inserted as HTML, which is how link markup appears
            // in cells. A return of null, undefined, an empty string or 0 leaves the cell empty.
            js.AppendLine("                            td.innerHTML = formattedValue || '';");
            js.AppendLine("                        } catch (error) {");
            js.AppendLine("                            console.error(`Formatter '${column.formatter}' error:`, error);");
            // If the formatter throws, the error is logged and the cell shows the raw value as
            // text, so one bad formatter does not stop the other rows from rendering.
            js.AppendLine("                            td.textContent = cellValue == null ? '' : cellValue;");
            js.AppendLine("                        }");
            js.AppendLine("                    } else {");
            js.AppendLine("                        // 📝 默认文本显示");
            // Only null or undefined renders as an empty cell; 0 and false are shown.
            js.AppendLine("                        td.textContent = cellValue == null ? '' : cellValue;");
            js.AppendLine("                    }");
            js.AppendLine("                    ");
            js.AppendLine("                    tr.appendChild(td);");
            js.AppendLine("                });");
            js.AppendLine("            }");
            js.AppendLine("            ");
            js.AppendLine("            tbody.appendChild(tr);");
            js.AppendLine("        });");
            js.AppendLine("        ");
            js.AppendLine("        // 🔄 重新绑定行选择事件");
            // Rebinding is needed after every render because the tbody was rebuilt, so the new
            // checkboxes and rows have no listeners yet.
            js.AppendLine("        bindRowSelectionEvents();");
            js.AppendLine("        ");
            js.AppendLine("        // 🆕 绑定行点击事件");
            js.AppendLine("        bindRowClickEvents();");
            js.AppendLine("        ");
            js.AppendLine("        // 🆕 重置表头全选复选框状态");
            // After a render every row checkbox is unchecked. Clearing the header checkbox and its
            // indeterminate state keeps it in line with the new rows.
            js.AppendLine("        resetHeaderCheckboxState();");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🔄 UI状态更新函数");
            // This runs right after rendering, when nothing is selected, so it writes 0 selected
            // and a counting notice. It uses innerHTML because the notice contains a coloured
            // span.
            js.AppendLine("    function updatePaginationWithLoading() {");
            js.AppendLine($"        const selectionInfo = document.getElementById('{gridId}_selection_info');");
            js.AppendLine("        if (selectionInfo) {");
            js.AppendLine($"            selectionInfo.innerHTML = `{C.R("已选择")} 0 {C.R("条")}，<span style=\"color: #1890ff;\">{C.R("总数计算中")}...</span>`;");
            js.AppendLine("        }");
            js.AppendLine("        updatePaginationButtons();");
            js.AppendLine("    }");
            js.AppendLine("");
            // The selected count covers only checkboxes on the current page, since the tbody holds
            // one page at a time. Selections do not survive paging, sorting or refreshing.
            js.AppendLine("    function updatePaginationFinal() {");
            js.AppendLine($"        const selectionInfo = document.getElementById('{gridId}_selection_info');");
            js.AppendLine("        if (selectionInfo) {");
            js.AppendLine("            const selectedCount = getSelectedCount();");
            // In this interpolated C# string, ${{selectedCount}} becomes ${selectedCount} in the
            // output, so the browser fills in the count and total when the text is built.
            js.AppendLine($"            selectionInfo.textContent = `{C.R("已选择")} ${{selectedCount}} {C.R("条")}，{C.R("共")} ${{config.totalRecords}} {C.R("条")}`;");
            js.AppendLine("        }");
            js.AppendLine("        updatePaginationButtons();");
            js.AppendLine("    }");
            js.AppendLine("");
            // For example, before the count returns, currentPage 1 and totalPages 0 disable both
            // buttons. With 3 pages on page 2 both are enabled, and on page 3 only previous is
            // enabled.
            js.AppendLine("    function updatePaginationButtons() {");
            js.AppendLine("        if (prevBtn) prevBtn.disabled = config.currentPage <= 1;");
            js.AppendLine("        if (nextBtn) nextBtn.disabled = config.currentPage >= config.totalPages;");
            js.AppendLine("        if (currentPageSpan) currentPageSpan.textContent = config.currentPage;");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 获取当前页面的行复选框");
            js.AppendLine("    function getRowCheckboxes() {");
            // The query is scoped to this grid's container id, so checkboxes of another grid on
            // the same page are never counted or changed.
            js.AppendLine($"        return document.querySelectorAll('#{gridId}_container .row-checkbox');");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 获取选中数量");
            js.AppendLine("    function getSelectedCount() {");
            js.AppendLine("        const rowCheckboxes = getRowCheckboxes();");
            js.AppendLine("        return Array.from(rowCheckboxes).filter(cb => cb.checked).length;");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 绑定行选择事件（动态绑定）");
            js.AppendLine("    function bindRowSelectionEvents() {");
            js.AppendLine("        const rowCheckboxes = getRowCheckboxes();");
            js.AppendLine("        rowCheckboxes.forEach(checkbox => {");
            js.AppendLine("            // 移除旧的事件监听器（避免重复绑定）");
            // Removing and then adding the same function reference keeps each checkbox at one
            // listener, even if binding runs twice over the same elements.
            js.AppendLine("            checkbox.removeEventListener('change', handleRowCheckboxChange);");
            js.AppendLine("            checkbox.addEventListener('change', handleRowCheckboxChange);");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 行复选框变化处理函数");
            // Every checkbox change ends here, whether it came from a direct click or from the
            // change event that handleRowClick sends. It syncs the row highlight, then the header
            // checkbox, then the selection text.
            js.AppendLine("    function handleRowCheckboxChange(event) {");
            js.AppendLine("        const checkbox = event.target;");
            js.AppendLine("        const row = checkbox.closest('tr');");
            js.AppendLine("        ");
            js.AppendLine("        // 更新行的选中状态样式");
            js.AppendLine("        if (checkbox.checked) {");
            js.AppendLine("            row.classList.add('row-selected');");
            js.AppendLine("        } else {");
            js.AppendLine("            row.classList.remove('row-selected');");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        // 更新全选复选框状态");
            js.AppendLine("        const allRowCheckboxes = getRowCheckboxes();");
            // The header box shows three states. For example, with 3 rows and 1 checked, checked
            // is false and indeterminate is true. With all 3 checked, checked is true and
            // indeterminate is false.
            js.AppendLine("        const allChecked = Array.from(allRowCheckboxes).every(cb => cb.checked);");
            js.AppendLine("        const anyChecked = Array.from(allRowCheckboxes).some(cb => cb.checked);");
            js.AppendLine("        if (selectAllCheckbox) {");
            js.AppendLine("            selectAllCheckbox.checked = allChecked;");
            js.AppendLine("            selectAllCheckbox.indeterminate = anyChecked && !allChecked;");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        updatePaginationFinal();");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 全选功能");
            // The select-all listener is attached once, outside any render. Setting each box's
            // checked property in code does not fire change events, so this handler updates the
            // row classes and the text itself.
            js.AppendLine("    if (selectAllCheckbox) {");
            js.AppendLine("        selectAllCheckbox.addEventListener('change', function() {");
            js.AppendLine("            const checked = this.checked;");
            js.AppendLine("            const rowCheckboxes = getRowCheckboxes();");
            js.AppendLine("            rowCheckboxes.forEach(checkbox => {");
            js.AppendLine("                checkbox.checked = checked;");
            js.AppendLine("                // 更新每行的选中状态样式");
            js.AppendLine("                const row = checkbox.closest('tr');");
            js.AppendLine("                if (checked) {");
            js.AppendLine("                    row.classList.add('row-selected');");
            js.AppendLine("                } else {");
            js.AppendLine("                    row.classList.remove('row-selected');");
            js.AppendLine("                }");
            js.AppendLine("            });");
            js.AppendLine("            updatePaginationFinal();");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🆕 重置表头全选复选框状态");
            js.AppendLine("    function resetHeaderCheckboxState() {");
            js.AppendLine("        if (selectAllCheckbox) {");
            js.AppendLine("            selectAllCheckbox.checked = false;");
            js.AppendLine("            selectAllCheckbox.indeterminate = false;");
            js.AppendLine("        }");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🆕 绑定行点击事件");
            js.AppendLine("    function bindRowClickEvents() {");
            // The selector is scoped to this grid's tbody and to data rows only. The loading,
            // empty and error rows have no ant-table-row class and get no handler.
            js.AppendLine($"        const tableRows = document.querySelectorAll('#{gridId}_tbody .ant-table-row');");
            js.AppendLine("        tableRows.forEach(row => {");
            js.AppendLine("            // 移除旧的事件监听器（避免重复绑定）");
            js.AppendLine("            row.removeEventListener('click', handleRowClick);");
            js.AppendLine("            row.addEventListener('click', handleRowClick);");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🆕 行点击处理函数");
            js.AppendLine("    function handleRowClick(event) {");
            js.AppendLine("        // 🚫 排除复选框区域的点击（避免双重触发）");
            // Clicks inside the checkbox cell are ignored here because the native checkbox already
            // toggles itself and fires change. Handling them here as well would toggle the box
            // twice and cancel the click.
            js.AppendLine("        if (event.target.closest('.ant-table-selection-column') || ");
            js.AppendLine("            event.target.closest('.ant-checkbox-wrapper') ||");
            js.AppendLine("            event.target.classList.contains('ant-checkbox-input') ||");
            js.AppendLine("            event.target.classList.contains('ant-checkbox-inner')) {");
            js.AppendLine("            return; // 点击复选框区域时不处理");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        // 🎯 找到对应的复选框并切换状态");
            js.AppendLine("        const row = event.currentTarget;");
            js.AppendLine("        const checkbox = row.querySelector('.row-checkbox');");
            js.AppendLine("        if (checkbox) {");
            js.AppendLine("            // 切换复选框状态");
            // Setting checked in code does not fire change. The synthetic event sent next runs
            // handleRowCheckboxChange, so highlighting, the header state and the count all update
            // just as they would for a direct click.
            js.AppendLine("            checkbox.checked = !checkbox.checked;");
            js.AppendLine("            // 手动触发change事件，以便执行原有的选中逻辑");
            js.AppendLine("            const changeEvent = new Event('change', { bubbles: true });");
            js.AppendLine("            checkbox.dispatchEvent(changeEvent);");
            js.AppendLine("        }");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 🔧 辅助函数");
            js.AppendLine("    function showDataLoading() {");
            js.AppendLine($"        const tbody = document.getElementById('{gridId}_tbody');");
            // The loading row replaces the tbody content. The label is placed inside single quotes
            // in the generated script.
            js.AppendLine($"        tbody.innerHTML = '<tr><td colspan=\"100%\" style=\"text-align: center; padding: 20px;\"><span style=\"color: #1890ff;\">{C.R("数据加载中")}...</span></td></tr>';");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    function hideDataLoading() {");
            js.AppendLine("        // 数据已经由renderDataRows渲染，无需额外操作");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    function showError(message) {");
            js.AppendLine($"        const tbody = document.getElementById('{gridId}_tbody');");
            // The message is placed into the row as HTML through the template literal; the C#
            // doubled braces become ${message} in the output.
            js.AppendLine($"        tbody.innerHTML = `<tr><td colspan=\"100%\" style=\"text-align: center; padding: 20px; color: #ff4d4f;\">${{message}}</td></tr>`;");
            js.AppendLine("    }");
            js.AppendLine("");
            
            // 🎨 添加自定义警告弹窗函数
            js.AppendLine("    // 🎨 自定义警告弹窗函数");
            // Each call appends a new overlay to body and inserts the message as HTML. Because the
            // function is assigned to window, the last grid script on a page decides which version
            // is global.
            js.AppendLine("    function showCustomAlert(message) {");
            js.AppendLine("        // 创建遮罩层");
            js.AppendLine("        const overlay = document.createElement('div');");
            js.AppendLine("        overlay.className = 'custom-alert-overlay';");
            js.AppendLine("        ");
            js.AppendLine("        // 创建弹窗内容");
            js.AppendLine("        overlay.innerHTML = `");
            js.AppendLine("            <div class=\"custom-alert-modal\">");
            js.AppendLine("                <div class=\"custom-alert-content\">");
            js.AppendLine("                    <div class=\"custom-alert-icon\">!</div>");
            js.AppendLine("                    <div class=\"custom-alert-message\">${message}</div>");
            js.AppendLine("                </div>");
            js.AppendLine("                <div class=\"custom-alert-actions\">");
            // The button's inline onclick calls the global closeCustomAlert, which is why that
            // function is put on window rather than kept inside the closure.
            js.AppendLine($"                    <button class=\"custom-alert-btn custom-alert-btn-primary\" onclick=\"closeCustomAlert()\">{C.R("确定")}</button>");
            js.AppendLine("                </div>");
            js.AppendLine("            </div>");
            js.AppendLine("        `;");
            js.AppendLine("        ");
            js.AppendLine("        // 添加到页面");
            js.AppendLine("        document.body.appendChild(overlay);");
            js.AppendLine("        ");
            js.AppendLine("        // 点击遮罩层关闭弹窗");
            js.AppendLine("        overlay.addEventListener('click', function(e) {");
            js.AppendLine("            if (e.target === overlay) {");
            js.AppendLine("                closeCustomAlert();");
            js.AppendLine("            }");
            js.AppendLine("        });");
            js.AppendLine("        ");
            js.AppendLine("        // ESC键关闭弹窗");
            // The keydown handler is stored on the overlay element so that closeCustomAlert can
            // remove the same function reference and not leave a stale Escape listener on
            // document.
            js.AppendLine("        document.addEventListener('keydown', overlay.onEscKey = function(e) {");
            js.AppendLine("            if (e.key === 'Escape') {");
            js.AppendLine("                closeCustomAlert();");
            js.AppendLine("            }");
            js.AppendLine("        });");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 关闭自定义弹窗");
            // querySelector returns the first overlay in document order, so when several alerts
            // are open each close call removes only the oldest one and its key listener.
            js.AppendLine("    window.closeCustomAlert = function() {");
            js.AppendLine("        const overlay = document.querySelector('.custom-alert-overlay');");
            js.AppendLine("        if (overlay) {");
            js.AppendLine("            document.removeEventListener('keydown', overlay.onEscKey);");
            js.AppendLine("            overlay.remove();");
            js.AppendLine("        }");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎯 暴露自定义弹窗函数到全局");
            js.AppendLine("    window.showCustomAlert = showCustomAlert;");
            js.AppendLine("");
            js.AppendLine("    // 🎯 主要的公开接口");
            // Refresh reloads the current page with the current sort field and order, and runs
            // both steps again, so the total is recounted too.
            js.AppendLine($"    window.{gridId}_refresh = function() {{");
            js.AppendLine("        loadDataStep1(config.currentPage, config.pageSize, config.sortField, config.sortOrder);");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎯 获取选中行的ID数组");
            // The existing window.Quantum object is reused when there is one, so each grid's
            // script adds its functions to it instead of replacing it. A later grid's definitions
            // overwrite earlier ones, and their default grid id is the later grid's.
            js.AppendLine("    window.Quantum = window.Quantum || {};");
            // With a grid id, the checked boxes of that grid's container are used; without one,
            // the id of the grid whose script defined this function is used. No selection shows
            // the alert and returns an empty array.
            js.AppendLine("    window.Quantum.GetAntGvSelMoreKeys = function(gridId) {");
            js.AppendLine("        // 如果没有传入gridId，使用当前grid的ID");
            js.AppendLine($"        const targetGridId = gridId || '{gridId}';");
            js.AppendLine("        const rowCheckboxes = document.querySelectorAll(`#${targetGridId}_container .row-checkbox`);");
            js.AppendLine("        const selectedRows = Array.from(rowCheckboxes).filter(cb => cb.checked);");
            js.AppendLine("        ");
            js.AppendLine("        // 🎯 校验：如果没有选择任何数据，弹出提示");
            js.AppendLine("        if (selectedRows.length === 0) {");
            js.AppendLine($"            window.showCustomAlert('{C.R("至少选择一条数据")}');");
            js.AppendLine("            return [];");
            js.AppendLine("        }");
            js.AppendLine("        ");
            // The ids are read back from data-id attributes, so every entry is a string whatever
            // type row.id had in the response.
            js.AppendLine("        return selectedRows.map(cb => cb.dataset.id);");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎯 获取选中的单行数据ID");
            // Exactly one checked row is required. Zero or two or more rows both show the same
            // alert and return null, so callers must test for null before using the id.
            js.AppendLine("    window.Quantum.GetAntGvSelOneKey = function(gridId) {");
            js.AppendLine("        // 如果没有传入gridId，使用当前grid的ID");
            js.AppendLine($"        const targetGridId = gridId || '{gridId}';");
            js.AppendLine("        const rowCheckboxes = document.querySelectorAll(`#${targetGridId}_container .row-checkbox`);");
            js.AppendLine("        const selectedRows = Array.from(rowCheckboxes).filter(cb => cb.checked);");
            js.AppendLine("        ");
            js.AppendLine("        // 🎯 校验：必须选择且只能选择一条数据");
            js.AppendLine("        if (selectedRows.length === 0 || selectedRows.length > 1) {");
            js.AppendLine($"            window.showCustomAlert('{C.R("请选择一条数据")}');");
            js.AppendLine("            return null;");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        // 返回选中行的ID");
            js.AppendLine("        return selectedRows[0].dataset.id;");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎯 动态设置Grid的URL");
            // Only the stored URL changes; no reload is started. A following RefreshAntGrid or
            // page change makes the first request to the new URL.
            js.AppendLine("    window.Quantum.SetAntGridUrl = function(gridId, newUrl) {");
            js.AppendLine("        // 如果没有传入gridId，使用当前grid的ID");
            js.AppendLine($"        const targetGridId = gridId || '{gridId}';");
            js.AppendLine("        const configObj = window[targetGridId + '_config'];");
            js.AppendLine("        if (configObj) {");
            js.AppendLine("            configObj.getUrl = newUrl;");
            js.AppendLine("            console.log(`Grid ${targetGridId} URL updated to: ${newUrl}`);");
            js.AppendLine("        } else {");
            js.AppendLine("            console.error(`Grid config for ${targetGridId} not found`);");
            js.AppendLine("        }");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🔄 刷新指定列表");
            js.AppendLine("    window.Quantum.RefreshAntGrid = function(gridId) {");
            js.AppendLine("        // 如果没有传入gridId，使用当前grid的ID");
            js.AppendLine($"        const targetGridId = gridId || '{gridId}';");
            // The refresh function is found through the global name built from the grid id, so
            // this works for any grid on the page that has already run its script.
            js.AppendLine("        const refreshFunction = window[targetGridId + '_refresh'];");
            js.AppendLine("        if (typeof refreshFunction === 'function') {");
            js.AppendLine("            refreshFunction();");
            js.AppendLine("        } else {");
            js.AppendLine("            console.error(`Grid refresh function '${targetGridId}_refresh' not found`);");
            js.AppendLine("        }");
            js.AppendLine("    };");
            js.AppendLine("");
            // Falsy arguments fall back to page 1, size 20, no sort and ascending. The sort icons
            // and page-size select are left as they are.
            js.AppendLine($"    window.{gridId}_loadData = function(page, pageSize, sortField, sortOrder) {{");
            js.AppendLine("        config.currentPage = page || 1;");
            js.AppendLine("        config.pageSize = pageSize || 20;");
            js.AppendLine("        config.sortField = sortField || '';");
            js.AppendLine("        config.sortOrder = sortOrder || 'asc';");
            js.AppendLine("        loadDataStep1(config.currentPage, config.pageSize, config.sortField, config.sortOrder);");
            js.AppendLine("    };");
            js.AppendLine("");
            
            // 🔄 添加列排序功能（无持久化）
            js.AppendLine("    // 🔄 列排序功能");
            // Clicks on one column cycle through asc, desc and then no sort, back to asc. Clicking
            // a different column always starts at asc. Each change reloads from page 1.
            js.AppendLine($"    window.{gridId}_sortColumn = function(columnField) {{");
            js.AppendLine("        let newSortOrder = 'asc';");
            js.AppendLine("        ");
            js.AppendLine("        // 🎯 判断排序方向");
            js.AppendLine("        if (config.sortField === columnField) {");
            js.AppendLine("            // 同一列：asc -> desc -> none -> asc");
            js.AppendLine("            if (config.sortOrder === 'asc') {");
            js.AppendLine("                newSortOrder = 'desc';");
            js.AppendLine("            } else if (config.sortOrder === 'desc') {");
            js.AppendLine("                // 取消排序，使用默认排序");
            js.AppendLine("                config.sortField = '';");
            js.AppendLine("                config.sortOrder = 'asc';");
            js.AppendLine("                updateSortIcons('', '');");
            // Clearing the sort sends no sidx or sord, so only defsort, if set, orders the rows.
            // The icons are all cleared before the reload.
            js.AppendLine("                loadDataStep1(1, config.pageSize, '', 'asc');");
            js.AppendLine("                return;");
            js.AppendLine("            }");
            js.AppendLine("        } else {");
            js.AppendLine("            // 不同列：直接设为asc");
            js.AppendLine("            newSortOrder = 'asc';");
            js.AppendLine("        }");
            js.AppendLine("        ");
            js.AppendLine("        // 🎯 更新排序状态");
            // The sort state is saved before loading, so refresh and paging keep using it.
            js.AppendLine("        config.sortField = columnField;");
            js.AppendLine("        config.sortOrder = newSortOrder;");
            js.AppendLine("        ");
            js.AppendLine("        // 🎨 更新视觉反馈");
            js.AppendLine("        updateSortIcons(columnField, newSortOrder);");
            js.AppendLine("        ");
            js.AppendLine("        // 🚀 重新加载数据（从第1页开始）");
            js.AppendLine("        loadDataStep1(1, config.pageSize, columnField, newSortOrder);");
            js.AppendLine("    };");
            js.AppendLine("");
            js.AppendLine("    // 🎨 更新排序图标状态");
            // All arrow states in this grid are cleared first, so at most one column shows an
            // active direction. An empty field just clears them all.
            js.AppendLine("    function updateSortIcons(sortField, sortOrder) {");
            js.AppendLine("        // 清除所有排序图标的活跃状态");
            js.AppendLine($"        const allSortIcons = document.querySelectorAll('#{gridId}_container .sort-icon');");
            js.AppendLine("        allSortIcons.forEach(icon => {");
            js.AppendLine("            icon.classList.remove('sort-asc', 'sort-desc');");
            js.AppendLine("        });");
            js.AppendLine("        ");
            js.AppendLine("        // 设置当前排序列的图标状态");
            js.AppendLine("        if (sortField) {");
            // The field name is put into an attribute selector in double quotes to pick the header
            // icon with the same data-field.
            js.AppendLine("            const currentIcon = document.querySelector(`#${config.gridId}_container .sort-icon[data-field=\"${sortField}\"]`);");
            js.AppendLine("            if (currentIcon) {");
            js.AppendLine("                currentIcon.classList.add(sortOrder === 'asc' ? 'sort-asc' : 'sort-desc');");
            js.AppendLine("            }");
            js.AppendLine("        }");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 分页功能");
            // The guard mirrors the disabled state of the button, so the function can be called
            // directly without going below page 1.
            js.AppendLine($"    window.{gridId}_previousPage = function() {{");
            js.AppendLine("        if (config.currentPage > 1) {");
            js.AppendLine("            loadDataStep1(config.currentPage - 1, config.pageSize, config.sortField, config.sortOrder);");
            js.AppendLine("        }");
            js.AppendLine("    };");
            js.AppendLine("");
            // Moving forward needs a totalPages from step two. Until the count arrives totalPages
            // is 0 and the call does nothing.
            js.AppendLine($"    window.{gridId}_nextPage = function() {{");
            js.AppendLine("        if (config.currentPage < config.totalPages) {");
            js.AppendLine("            loadDataStep1(config.currentPage + 1, config.pageSize, config.sortField, config.sortOrder);");
            js.AppendLine("        }");
            js.AppendLine("    };");
            js.AppendLine("");
            // The select's string value is turned into a number with parseInt before loading. The
            // grid returns to page 1, so row numbers restart at 1 under the new size.
            js.AppendLine($"    window.{gridId}_changePageSize = function(newPageSize) {{");
            js.AppendLine("        loadDataStep1(1, parseInt(newPageSize), config.sortField, config.sortOrder);");
            js.AppendLine("    };");
            js.AppendLine("");
            
            // 🎯 添加ListContextMenus按钮事件处理
            js.AppendLine("    // 🎯 ListContextMenus按钮事件处理函数");
            // The context-menu functions are written inside the same closure, so they can call
            // getRowCheckboxes while still being reached by the buttons' inline onclick through
            // window.
            js.AppendLine(GenerateContextMenuJavaScript(gridId, paras));
            js.AppendLine("");
            
            js.AppendLine("    // 确保容器高度适应浏览器");
            // For example, with a 900px window and the container's top at 100px, max-height
            // becomes 900 - 100 - 20 = 780px. The flex layout then shares that height between the
            // toolbar, table and pager.
            js.AppendLine("    function adjustGridHeight() {");
            js.AppendLine($"        const container = document.getElementById('{gridId}_container');");
            js.AppendLine("        if (container) {");
            js.AppendLine("            const windowHeight = window.innerHeight;");
            js.AppendLine("            const containerTop = container.getBoundingClientRect().top;");
            js.AppendLine("            const maxHeight = windowHeight - containerTop - 20; // 留20px边距");
            js.AppendLine("            container.style.maxHeight = maxHeight + 'px';");
            js.AppendLine("        }");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("    // 窗口大小改变时重新调整");
            // The height is recalculated on every resize and also once right away. Scrolling the
            // page is not tracked.
            js.AppendLine("    window.addEventListener('resize', adjustGridHeight);");
            js.AppendLine("    // 初始调整");
            js.AppendLine("    adjustGridHeight();");
            js.AppendLine("");
            
            // 🚀 关键：自动初始化数据加载
            js.AppendLine("    // 🚀 自动初始化数据加载");
            // The initial load does not pass a sort field, so the first request orders rows only
            // by defsort, if it is set.
            js.AppendLine("    document.addEventListener('DOMContentLoaded', function() {");
            js.AppendLine("        // 延迟100ms确保DOM完全准备好");
            js.AppendLine("        setTimeout(() => {");
            js.AppendLine("            console.log('QtAntDGrid开始自动加载数据...');");
            js.AppendLine("            loadDataStep1(1, 20); // 开始分步加载数据");
            js.AppendLine("        }, 100);");
            js.AppendLine("    });");
            js.AppendLine("");
            js.AppendLine("    // 如果DOM已经加载完成，立即开始数据加载");
            // When the script runs during parsing, readyState is loading and the listener above
            // starts the first load. When the markup is inserted after the page has loaded, the
            // event has already fired, so this branch starts it instead.
            js.AppendLine("    if (document.readyState === 'loading') {");
            js.AppendLine("        // DOM还在加载中，等待DOMContentLoaded事件");
            js.AppendLine("    } else {");
            js.AppendLine("        // DOM已经加载完成，立即开始");
            js.AppendLine("        setTimeout(() => {");
            js.AppendLine("            console.log('QtAntDGrid立即开始加载数据...');");
            js.AppendLine("            loadDataStep1(1, 20);");
            js.AppendLine("        }, 100);");
            js.AppendLine("    }");
            js.AppendLine("");
            js.AppendLine("})();");
            // The script block ends here. It follows the style block in the returned fragment.
            js.AppendLine("</script>");
            return js.ToString();
        }
        
        #endregion
        
        #region 辅助方法
        
        /// <summary>
        /// 获取动态列
        /// </summary>
        private static List<ColumnInfo> GetDynamicColumns(JqGridParams paras)
        {
            // When neither source is set, the list stays empty. The header then has only the index
            // and checkbox columns, and the script gets an empty column array.
            List<ColumnInfo> columns = new List<ColumnInfo>();
            
            if (paras.T != null)
            {
                // The property array from the cache is reordered by SortProInfo. OriginalIndex is
                // each property's position in this reordered array, counting properties that are
                // skipped below, and the script uses it to index row.cell.
                var properties = ReflectionTool.GetPropertyInfosFromCache(paras.T);
                properties = JqGridParams.SortProInfo(properties);
                
                for (int propIndex = 0; propIndex < properties.Length; propIndex++)
                {
                    var prop = properties[propIndex];
                    // Generic types other than Nullable<T>, such as List<int>, produce no column,
                    // but the loop index still moves on. Because of that, later columns keep their
                    // place in the full property list.
                    if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() != typeof(Nullable<>))
                        continue;
                    
                    var dtoQueryAttr = ReflectionTool.GetCustomAttributeEx<Quantum.FrameWorkCore.WebUI.AttributeTool.DTOQueryAttribute>(prop);
                    // A property with no DTOQuery attribute is shown. With the attribute, it is
                    // skipped when IsDisplay is false or IsHidden is true.
                    if (dtoQueryAttr != null && (!dtoQueryAttr.IsDisplay || dtoQueryAttr.IsHidden))
                        continue;

                    // The header title uses the Display attribute's Name when there is one,
                    // otherwise the property name, and passes the result through C.R.
                    var displayAttr = ReflectionTool.GetCustomAttributeEx<System.ComponentModel.DataAnnotations.DisplayAttribute>(prop);
                    
                    // 检查格式化函数配置
                    string formatter = null;
                    // Formatters are found by the exact property name as the dictionary key, and
                    // the dictionary's own comparer decides case. A property with no entry gets a
                    // null formatter and plain-text cells.
                    if (paras.ColFormatter != null && paras.ColFormatter.ContainsKey(prop.Name))
                    {
                        formatter = paras.ColFormatter[prop.Name];
                    }
                    
                    columns.Add(new ColumnInfo
                    {
                        Field = prop.Name,
                        Title = C.R(displayAttr?.Name ?? prop.Name),
                        Width = GetColumnWidth(prop),
                        DataType = prop.PropertyType,
                        Formatter = formatter,  // 设置格式化函数
                        Sortable = GetColumnSortable(prop),  // 排序开关
                        OriginalIndex = propIndex  // 原始索引，用于正确获取cell值
                    });
                }
            }
            else if (paras.T_Table != null)
            {
                // DataTable columns are all shown, with no attribute-based hiding. The title is
                // the column name passed through C.R, and OriginalIndex equals the display
                // position.
                var tableColumns = paras.T_Table.Columns.Cast<System.Data.DataColumn>().ToArray();
                for (int colIndex = 0; colIndex < tableColumns.Length; colIndex++)
                {
                    var col = tableColumns[colIndex];
                    
                    // 检查格式化函数配置
                    string formatter = null;
                    if (paras.ColFormatter != null && paras.ColFormatter.ContainsKey(col.ColumnName))
                    {
                        formatter = paras.ColFormatter[col.ColumnName];
                    }
                    
                    columns.Add(new ColumnInfo
                    {
                        Field = col.ColumnName,
                        Title = C.R(col.ColumnName),
                        Width = GetColumnWidth(col.DataType),
                        DataType = col.DataType,
                        Formatter = formatter,  // 设置格式化函数
                        Sortable = GetColumnSortable(col.DataType),  // 排序开关
                        OriginalIndex = colIndex  // 原始索引，用于正确获取cell值
                    });
                }
            }
            
            // Columns come back in display order. The header markup and the script config both
            // rely on this order.
            return columns;
        }
        
        /// <summary>
        /// 获取列宽
        /// </summary>
        private static string GetColumnWidth(System.Reflection.PropertyInfo prop)
        {
            // Nullable types are unwrapped first, so int? is sized like int. Type checks come
            // before name checks: an int named CustomerName gets 120px, not 200px.
            var type = prop.PropertyType;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                type = Nullable.GetUnderlyingType(type);
                
            if (type == typeof(bool)) return "80px";
            if (type == typeof(int) || type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "120px";
            if (type == typeof(DateTime)) return "150px";
            
            // 根据列名特征调整
            if (prop.Name.Contains("ID") || prop.Name.Contains("Id")) return "120px";
            if (prop.Name.Contains("Code") || prop.Name.Contains("代码")) return "120px";
            // A string property such as CustomerName or one whose name contains 名称 gets 200px,
            // wider than the 150px default.
            if (prop.Name.Contains("Name") || prop.Name.Contains("名称")) return "200px";
            if (prop.Name.Contains("Remark") || prop.Name.Contains("备注") || prop.Name.Contains("Description")) return "200px";
            
            // Anything not matched above, such as a string named Address or a Guid property, gets
            // the 150px default.
            return "150px";
        }
        
        /// <summary>
        /// 获取列宽 - Type重载
        /// </summary>
        private static string GetColumnWidth(Type dataType)
        {
            // Unlike the property overload, this one does not unwrap Nullable, has no float case
            // and no name checks. A float column therefore gets 150px here but 120px as a
            // property.
            if (dataType == typeof(bool)) return "80px";
            if (dataType == typeof(int) || dataType == typeof(decimal) || dataType == typeof(double)) return "120px";
            if (dataType == typeof(DateTime)) return "150px";

            return "150px";
        }
        
        /// <summary>
        /// 生成ListContextMenus按钮
        /// </summary>
        private static string GenerateContextMenuButtons(string gridId, JqGridParams paras)
        {
            // Buttons are written in the order of ListContextMenus. Only the icon span is
            // optional; each button always gets an onclick and text.
            var html = new StringBuilder();
            
            if (paras.ListContextMenus != null && paras.ListContextMenus.Count > 0)
            {
                foreach (var contextMenu in paras.ListContextMenus)
                {
                    // 转换图标
                    string iconClass = ConvertIconClass(contextMenu.MenuIcon);
                    // The handler name is grid id plus _contextMenu_ plus the menu's Name.
                    // GenerateContextMenuJavaScript builds the same name, so the two must stay in
                    // step for the click to reach its function.
                    string onClickEvent = $"{gridId}_contextMenu_{contextMenu.Name}()";
                    
                    html.AppendLine($"            <button type=\"button\" class=\"ant-btn\" onclick=\"{onClickEvent}\">");
                    if (!string.IsNullOrEmpty(iconClass))
                    {
                        html.AppendLine($"                <span class=\"{iconClass}\"></span>");
                    }
                    // The menu text goes through C.R and is written between the button tags.
                    html.AppendLine($"                {C.R(contextMenu.Text)}");
                    html.AppendLine($"            </button>");
                }
            }
            
            return html.ToString();
        }
        
        /// <summary>
        /// 转换jqGrid图标到Ant Design图标
        /// </summary>
        private static string ConvertIconClass(string qtGridIcon)
        {
            // An empty or null icon gives an empty string, and the button then gets no icon span.
            // Any other icon not in the map becomes the generic menu icon.
            if (string.IsNullOrEmpty(qtGridIcon)) return "";
            
            // The map is built on each call and uses the default case-sensitive string comparison,
            // so "UI-ICON-PLUS" does not match and falls back to the menu icon.
            var iconMap = new Dictionary<string, string>
            {
                { "ui-icon-plus", "anticon anticon-plus" },
                { "ui-icon-pencil", "anticon anticon-edit" },
                { "ui-icon-trash", "anticon anticon-delete" },
                { "ui-icon-document", "anticon anticon-file" },
                { "ui-icon-search", "anticon anticon-search" },
                { "ui-icon-refresh", "anticon anticon-reload" },
                { "ui-icon-gear", "anticon anticon-setting" },
                { "ui-icon-link", "anticon anticon-link" },
                { "ui-icon-check", "anticon anticon-check" },
                { "ui-icon-close", "anticon anticon-close" },
                { "ui-icon-copy", "anticon anticon-copy" },
                { "ui-icon-print", "anticon anticon-printer" }
            };
            
            // For example, "ui-icon-pencil" gives "anticon anticon-edit", and "ui-icon-star" is
            // not in the map so it gives "anticon anticon-menu".
            return iconMap.TryGetValue(qtGridIcon, out var antIcon) ? antIcon : "anticon anticon-menu";
        }
        
        /// <summary>
        /// 生成ListContextMenus的JavaScript代码（模仿jqgrid的实现方式）
        /// </summary>
        private static string GenerateContextMenuJavaScript(string gridId, JqGridParams paras)
        {
            // One global function is made per context menu, in the same order as the buttons. Each
            // collects the ids of checked rows on the current page before calling the configured
            // handler.
            var html = new StringBuilder();
            
            if (paras.ListContextMenus != null && paras.ListContextMenus.Count > 0)
            {
                foreach (var contextMenu in paras.ListContextMenus)
                {
                    html.AppendLine($"    window.{gridId}_contextMenu_{contextMenu.Name} = function() {{");
                    html.AppendLine("        // 🎯 获取选中行的ID");
                    html.AppendLine("        const rowCheckboxes = getRowCheckboxes();");
                    html.AppendLine("        const selectedRows = Array.from(rowCheckboxes).filter(cb => cb.checked);");
                    html.AppendLine("        const selectedIds = selectedRows.map(cb => cb.dataset.id);");
                    html.AppendLine("");
                    
                    // 检查OnClick是否包含函数调用括号
                    if (contextMenu.OnClick.Contains("("))
                    {
                        // OnClick包含括号，已经是完整的函数调用，检查函数是否存在
                        html.AppendLine($"        if (typeof {contextMenu.OnClick.Split('(')[0]} === 'function') {{");
                        // An OnClick containing "(" is treated as a full call. For example,
                        // "doEdit('x')" checks typeof doEdit and then runs doEdit('x') as written.
                        // The selected ids are gathered but not passed in this form.
                        html.AppendLine($"            {contextMenu.OnClick};");
                        html.AppendLine("        } else {");
                        html.AppendLine($"            console.error('Function {contextMenu.OnClick.Split('(')[0]} not found');");
                        html.AppendLine("        }");
                    }
                    else
                    {
                        // OnClick是函数名，优先传递选中的ID
                        html.AppendLine($"        if (typeof {contextMenu.OnClick} === 'function') {{");
                        // A bare function name gets the id array when any row is checked, and no
                        // arguments otherwise. For example, with rows 5 and 7 checked, onDelete
                        // receives ["5", "7"].
                        html.AppendLine("            if (selectedIds.length > 0) {");
                        html.AppendLine($"                {contextMenu.OnClick}(selectedIds);  // 传递选中的ID数组");
                        html.AppendLine("            } else {");
                        html.AppendLine($"                {contextMenu.OnClick}();  // 无选中行时调用无参版本");
                        html.AppendLine("            }");
                        html.AppendLine("        } else {");
                        html.AppendLine($"            console.error('Function {contextMenu.OnClick} not found');");
                        html.AppendLine("        }");
                    }
                    
                    // Each function is closed off here, and a blank line separates it from the
                    // next menu's function.
                    html.AppendLine("    };");
                    html.AppendLine("");
                }
            }
            
            // With no context menus the result is empty, and the script gets an empty line at this
            // point.
            return html.ToString();
        }
        
        /// <summary>
        /// 获取列排序开关（从属性）
        /// </summary>
        private static bool GetColumnSortable(System.Reflection.PropertyInfo prop)
        {
            // 检查是否为支持排序的数据类型
            if (prop.PropertyType == typeof(string) ||
                prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?) ||
                prop.PropertyType == typeof(long) || prop.PropertyType == typeof(long?) ||
                prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(decimal?) ||
                prop.PropertyType == typeof(double) || prop.PropertyType == typeof(double?) ||
                prop.PropertyType == typeof(float) || prop.PropertyType == typeof(float?) ||
                prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?) ||
                prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
            {
                // Types are compared exactly, so only the listed ones and their nullable forms
                // pass. Types like short, byte or Guid are not listed and give a non-sortable
                // column.
                return true;
            }

            // 枚举类型支持排序
            if (prop.PropertyType.IsEnum || 
                (Nullable.GetUnderlyingType(prop.PropertyType)?.IsEnum == true))
            {
                // Enums and nullable enums count as sortable too, even though they are not in the
                // list above.
                return true;
            }

            // Any other type, such as a class or a collection, gives a header with no sort click
            // handler and no arrows.
            return false; // 复杂对象类型默认不支持排序
        }
        
        /// <summary>
        /// 获取列排序开关（从数据类型）
        /// </summary>
        private static bool GetColumnSortable(Type dataType)
        {
            // 检查是否为支持排序的数据类型
            if (dataType == typeof(string) ||
                dataType == typeof(int) || dataType == typeof(int?) ||
                dataType == typeof(long) || dataType == typeof(long?) ||
                dataType == typeof(decimal) || dataType == typeof(decimal?) ||
                dataType == typeof(double) || dataType == typeof(double?) ||
                dataType == typeof(float) || dataType == typeof(float?) ||
                dataType == typeof(DateTime) || dataType == typeof(DateTime?) ||
                dataType == typeof(bool) || dataType == typeof(bool?))
            {
                // This mirrors the property overload, comparing the data type directly with the
                // same list.
                return true;
            }

            // 枚举类型支持排序
            if (dataType.IsEnum || Nullable.GetUnderlyingType(dataType)?.IsEnum == true)
            {
                // Enum data types, plain or nullable, are sortable here as in the property
                // overload.
                return true;
            }

            // Unlisted data types, such as Guid or byte[], produce non-sortable columns.
            return false; // 复杂对象类型默认不支持排序
        }
        
        /// <summary>
        /// One entry per displayed column, built only by GetDynamicColumns. The header markup reads
        /// Field, Title, Width and Sortable, and the script projection reads everything except
        /// DataType.
        /// </summary>
        private class ColumnInfo
        {
            public string Field { get; set; }
            public string Title { get; set; }
            public string Width { get; set; }
            /// <summary>
            /// DataType is stored on each column but is not copied into the JSON sent to the
            /// script.
            /// </summary>
            public Type DataType { get; set; }
            public string Formatter { get; set; }  // 格式化函数名称
            /// <summary>
            /// The default of true does not matter in practice, because both branches of
            /// GetDynamicColumns set Sortable explicitly from the type.
            /// </summary>
            public bool Sortable { get; set; } = true;  // 排序开关，默认支持排序
            public int OriginalIndex { get; set; }  // 原始索引，用于正确获取cell值（即使列被隐藏）
        }
        
        #endregion
    }
}
