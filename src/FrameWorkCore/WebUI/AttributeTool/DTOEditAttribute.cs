using Quantum.FrameWorkCore.Utility;
using System;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 编辑字段的设置; 导入时按其中的格式规则与长度校验单元格
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DTOEditAttribute : Attribute
    {
        /// <summary>
        /// 字符格式规则
        /// </summary>
        public CharacterType CharacterType { get; set; }

        /// <summary>
        /// 最大字符数, 0 为不限
        /// </summary>
        public int MaxLength { get; set; }

        public bool ValidateIsEmail { get; set; }

        public bool ValidateIsMobile { get; set; }

        /// <summary>
        /// 工作时间段, 如 8:00-12:00,13:00-17:00
        /// </summary>
        public bool ValidateIsPeriod { get; set; }

        public bool ValidateSpecialCharacter { get; set; }
    }
}
