using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Settings for a tab set built over one entity type.
    /// </summary>
    public class QtFormTabsParameter
    {
        /// <summary>
        /// 实体类型
        /// </summary>
        public Type T { get; set; }
        /// <summary>
        /// TabsId
        /// </summary>
        public string TabsId { get; set; }
        /// <summary>
        /// 标签信息
        /// </summary>
        public List<QtFormTabOneParameter> TabsParameters { get; set; }
    }
    /// <summary>
    /// One tab in a tab set: the element it shows, its caption and its client click handler.
    /// </summary>
    public class QtFormTabOneParameter
    {
        /// <summary>
        /// ContentId
        /// </summary>
        public string ContentId { get; set; }
        /// <summary>
        /// 文本
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// OnClick
        /// </summary>
        public string OnClick { get; set; }
    }
}
