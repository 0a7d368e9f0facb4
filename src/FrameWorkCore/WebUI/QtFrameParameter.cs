using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Input for QtFrameBody. MenuItemList must be set, and the two quick search actions only take
    /// effect together.
    /// </summary>
    public class QtFrameParameter
    {
        /// <summary>
        /// 菜单项
        /// </summary>
        public List<MenuItem> MenuItemList { get; set; }
        /// <summary>
        /// 公司Logo
        /// </summary>
        public string Logo { get; set; }
        /// <summary>
        /// 默认显示的Action
        /// </summary>
        public string DefaultAction { get; set; }
        /// <summary>
        /// 默认显示的Action的Title
        /// </summary>
        public string DefaultTitle { get; set; }
        /// <summary>
        /// 快捷搜索Action
        /// </summary>
        public string QuickSerachAction { get; set; }
        /// <summary>
        /// 快捷搜索选中后Action设置
        /// </summary>
        public string QuickSerachSelectAction { get; set; }
        /// <summary>
        /// 当前仓库信息
        /// </summary>
        public string WareHouseInfo { get; set; }

    }

    /// <summary>
    /// A node in the header menu tree. Url decides whether it is a container, a script entry or a
    /// tab link.
    /// </summary>
    public class MenuItem
    {
        /// <summary>
        /// 菜单名
        /// </summary>
        public string MenuText { get; set; }
        /// <summary>
        /// 样式类
        /// </summary>
        public string IconClass { get; set; }
        /// <summary>
        /// 样式CSS
        /// </summary>
        public string IconStyle { get; set; }
        /// <summary>
        /// Action
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 打开窗口
        /// </summary>
        public string OPEN_TARGET { get; set; }
        /// <summary>
        /// 子菜单
        /// </summary>
        public List<MenuItem> ChildMenuItems { get; set; }
        /// <summary>
        /// 子菜单Html
        /// </summary>
        public string ChildMenuByHtml { get; set; }
    }
}
