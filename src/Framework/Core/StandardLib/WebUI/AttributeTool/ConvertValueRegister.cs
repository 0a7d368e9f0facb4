using System;
using System.Collections.Concurrent;

namespace Quantum.Framework.Core.StandardLib.WebUI.AttributeTool
{
    /// <summary>
    /// 值转换数据源的实例: 每个类型建一次并保留
    /// </summary>
    public static class ConvertValueRegister
    {
        private static readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public static object ResolveConvertValue(Type type)
        {
            if (type == null || type.IsAbstract || type.IsInterface)
            {
                return null;
            }
            return _instances.GetOrAdd(type, t => Activator.CreateInstance(t));
        }
    }
}
