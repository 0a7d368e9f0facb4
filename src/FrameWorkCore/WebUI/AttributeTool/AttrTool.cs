/*
 * Works out the maximum text length of a model property from its attributes. DTOEdit is checked
 * first, then StringLength, then MaxLength.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Quantum.FrameWorkCore.Reflection;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 读字段特性的工具
    /// </summary>
    public static class AttrTool
    {
        /// <summary>
        /// 字段的最大字符数: DTOEdit.MaxLength, 否则 StringLength / MaxLength 特性; 0 为不限
        /// </summary>
        public static int GetStringLengthFromAttribute(Type modelType, PropertyInfo property, Type ownerType)
        {
            if (property == null)
            {
                return 0;
            }
            var edit = property.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
            // A DTOEdit MaxLength of 0 falls through to the next attribute, so [DTOEdit] together
            // with [StringLength(50)] yields 50.
            if (edit != null && edit.MaxLength > 0)
            {
                return edit.MaxLength;
            }
            var stringLength = property.GetCustomAttribute<StringLengthAttribute>(true);
            if (stringLength != null)
            {
                return stringLength.MaximumLength;
            }
            var maxLength = property.GetCustomAttribute<MaxLengthAttribute>(true);
            // A parameterless [MaxLength] has Length -1, which maps to 0, meaning no limit.
            return maxLength != null && maxLength.Length > 0 ? maxLength.Length : 0;
        }
    }
}
