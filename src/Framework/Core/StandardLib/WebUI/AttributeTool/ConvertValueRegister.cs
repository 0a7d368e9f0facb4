using System;
using System.Collections.Concurrent;
using System.Linq;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.TypeFinders;

namespace Quantum.Framework.Core.StandardLib.WebUI.AttributeTool
{
    /// <summary>
    /// 值转换数据源的实例: 每个类型建一次并保留
    /// </summary>
    public static class ConvertValueRegister
    {
        private static readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();
        private static readonly ConcurrentDictionary<Type, Type> _implementations = new ConcurrentDictionary<Type, Type>();

        /// <summary>
        /// For an interface or abstract type, the loaded concrete class that implements it; null when there is none.
        /// </summary>
        public static object ResolveConvertValue(Type type)
        {
            if (type != null && (type.IsAbstract || type.IsInterface))
            {
                type = _implementations.GetOrAdd(type, t => Singleton<ITypeFinder>.Instance.FindClassesOfType(t).FirstOrDefault());
            }
            if (type == null)
            {
                return null;
            }
            return _instances.GetOrAdd(type, t => Activator.CreateInstance(t));
        }
    }
}
