using System;
using System.Reflection;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 导入时对单元格值的服务器端校验; 子类写具体规则
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class ValidateAttribute : Attribute
    {
        /// <summary>
        /// 校验一个单元格: model 为本行到此为止已填的对象, value 为单元格文本(已去首尾空格)
        /// </summary>
        public abstract ValidateResult Validate(object model, PropertyInfo property, string value);
    }

    /// <summary>
    /// 校验结果: Flag 为 false 时 Message 说明原因
    /// </summary>
    public class ValidateResult
    {
        public bool Flag { get; set; }

        public string Message { get; set; }
    }
}
