using System;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 导入时忽略的字段: 不进导入模板, 单元格也不读
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NotImportAttribute : Attribute
    {
    }
}
