using Microsoft.AspNetCore.Html;
using Quantum.Framework.Core.StandardLib.WebUI;
using System;
using System.Collections.Generic;
using static Quantum.FrameWorkCore.WebUI.QtButton;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// Settings for rendering one entity form, including where it posts for add and edit and what
    /// runs after submit.
    /// </summary>
    public class QtFormParameter
    {
        /// <summary>
        /// 字段翻译字典
        /// </summary>
        public Dictionary<string, string> TranslateMap { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// 实体类型
        /// </summary>
        public Type T { get; set; }
        /// <summary>
        /// formId
        /// </summary>
        public string FormId { get; set; }
        /// <summary>
        /// 保存记录
        /// </summary>
        public string AddAction { get; set; }
        /// <summary>
        /// 修改记录
        /// </summary>
        public string EditAction { get; set; }
        /// <summary>
        /// 提交后执行方法
        /// </summary>
        public string? SubmitFunction { get; set; }
        /// <summary>
        /// 是否强制转换为新增
        /// </summary>
        public bool? IsAdd { get; set; }
        /// <summary>
        /// 表单Guid
        /// </summary>
        public string? FormGuid { get; set; }
    }
}
