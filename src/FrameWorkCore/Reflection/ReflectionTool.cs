/*
 * Caches reflection lookups in process-wide concurrent dictionaries that are never emptied. Under
 * contention GetOrAdd may run a factory more than once, but only one result is kept for each key.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace Quantum.FrameWorkCore.Reflection
{
    /// <summary>
    /// 反射结果的缓存
    /// </summary>
    public static class ReflectionTool
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _properties = new ConcurrentDictionary<Type, PropertyInfo[]>();
        private static readonly ConcurrentDictionary<(MemberInfo, Type), Attribute> _attributes = new ConcurrentDictionary<(MemberInfo, Type), Attribute>();

        /// <summary>
        /// 类型的公共实例属性(缓存)
        /// </summary>
        public static PropertyInfo[] GetPropertyInfosFromCache(this Type type)
        {
            // GetProperties() with no binding flags gives the type's public properties.
            return _properties.GetOrAdd(type, t => t.GetProperties());
        }

        /// <summary>
        /// 属性上的 T 特性(含继承), 没有时返回 null; attributeName 为特性类名, 同名的其他类型不算
        /// </summary>
        public static T GetCustomAttributeEx<T>(this PropertyInfo property, string attributeName) where T : Attribute
        {
            // The key is the property together with the attribute type, so a missing attribute
            // caches null and later calls return null without reflecting again.
            var attribute = _attributes.GetOrAdd((property, typeof(T)), key => key.Item1.GetCustomAttributes(key.Item2, true).OfType<Attribute>().FirstOrDefault());
            return attribute as T;
        }
    }
}
