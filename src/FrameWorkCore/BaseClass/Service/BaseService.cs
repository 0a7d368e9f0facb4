using System;
using System.Reflection;

namespace Quantum.FrameWorkCore.BaseClass.Service
{
    /// <summary>
    /// 服务层的公用方法
    /// </summary>
    public static class BaseService
    {
        /// <summary>
        /// 对象有该名称的可写属性时设值(按属性类型转换); onlyWhenEmpty 为 true 时只在当前值为空时设
        /// </summary>
        public static void CheckAndSetPropertyValue(object obj, string propertyName, string value, bool onlyWhenEmpty)
        {
            // A null object, or a property that is missing or read-only, makes the call do
            // nothing.
            var property = obj?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
            {
                return;
            }
            // The current value counts as empty only when it is null or its ToString() is empty,
            // so an int holding 0 is not empty.
            if (onlyWhenEmpty && !string.IsNullOrEmpty(property.GetValue(obj)?.ToString()))
            {
                return;
            }
            // Nullable types are unwrapped, so int? converts as int; text that Convert.ChangeType
            // cannot parse throws its exception.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(obj, value == null ? null : Convert.ChangeType(value, type));
        }
    }
}
