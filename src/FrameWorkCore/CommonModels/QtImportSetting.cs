using System;

namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 导入/导出设置的一行(一个字段): 按 租户+仓库+"QtImportSetting" 存在共享缓存里
    /// </summary>
    [Serializable]
    public class QtImportSetting
    {
        /// <summary>
        /// 导入类型(主表类名)
        /// </summary>
        public string ImportType { get; set; }

        /// <summary>
        /// 字段所在的类型(主表或明细的类名)
        /// </summary>
        public string ImportSubType { get; set; }

        public int ImportTypeSeqNo { get; set; }

        /// <summary>
        /// Import 或 Export
        /// </summary>
        public string ImportOperation { get; set; }

        public string ImportTemplateID { get; set; }

        public string ImportFileName { get; set; }

        public string ImportSheetName { get; set; }

        /// <summary>
        /// 多个Sheet时为 Y
        /// </summary>
        public string IsMultSheet { get; set; }

        /// <summary>
        /// 一次最多导入/导出的条数, 不大于0时按1000
        /// </summary>
        public int ImportMaxCount { get; set; }

        /// <summary>
        /// 属性名
        /// </summary>
        public string ImportFieldID { get; set; }

        /// <summary>
        /// 列名(表头)
        /// </summary>
        public string ImportFieldName { get; set; }

        public int ImportSeqNo { get; set; }

        public string IsImport { get; set; }

        public string IsImportMust { get; set; }

        public string IsImportPrimaryField { get; set; }

        public string IsImportKeyField { get; set; }

        public string ImportDefaultValue { get; set; }
    }
}
