/*
 * Models a customized import/export template as a header with its type and active flag plus field
 * rows, each naming the type it belongs to; it is cached as JSON under ImportAndExportCache keys.
 */
using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 定制的导入/导出模板: SYS_MODULE_VALUE 为主表类型, 明细行给出各类型的字段
    /// </summary>
    [Serializable]
    public class TemplateSet
    {
        public string SYS_MODULE_VALUE { get; set; }

        public string IS_ACTIVE { get; set; }

        /// <summary>
        /// A new template starts with an empty list rather than null.
        /// </summary>
        public List<TemplateSetDetail> TemplateSetDetailList { get; set; } = new List<TemplateSetDetail>();
    }

    /// <summary>
    /// 模板的一个字段
    /// </summary>
    [Serializable]
    public class TemplateSetDetail
    {
        public string GUID { get; set; }

        /// <summary>
        /// 字段所在的类型(全名, 可带程序集)
        /// </summary>
        public string SYS_MODULE_VALUE { get; set; }

        public string FIELD_NAME { get; set; }

        public string IMPORT_SHEET_NAME { get; set; }

        public string IS_KEY_FIELD { get; set; }

        public string IS_MUST_INPUT { get; set; }

        public string IMPORT_DEFAULT_VALUE { get; set; }
    }
}
