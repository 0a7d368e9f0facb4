/*
 * Looks up types by name and caches each lookup that succeeds in a process-wide concurrent
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Quantum.Framework.Core.StandardLib.Reflection
{
    /// <summary>
    /// 按名称找类型: 带程序集的名称直接取, 只有全名时在已加载的程序集里找
    /// </summary>
    public static class TypeHelper
    {
        private static readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

        public static Type GetType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }
            if (_types.TryGetValue(typeName, out var cached))
            {
                return cached;
            }
            // Type.GetType handles assembly-qualified names and types of the calling assembly or
            // the core library; otherwise every loaded assembly is searched in load order and the
            // first match wins, so "System.String" is found by the first lookup.
            var type = Type.GetType(typeName, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
            // Failed lookups are not cached, so each retry searches again and can succeed after
            // more assemblies are loaded.
            if (type != null)
            {
                _types[typeName] = type;
            }
            return type;
        }
    }
}
