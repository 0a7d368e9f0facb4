/*
 * Resolves display names for types and fields. It tries the names.json table first, loaded once on
 * first use, then a type's [DisplayName] when the key has a dot, then the key itself. The chosen
 * text is finally translated for the current language by C.R.
 */
using Quantum.Framework.Core.StandardLib.Reflection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 资源名(类型/字段的显示名): 先查 Resources/names.json (键 -> 中文名), 再查类型的 [DisplayName];
    /// 都没有时用键本身. 结果再按当前语言经 C.R 翻译
    /// </summary>
    public static class CacheResources
    {
        /// <summary>
        /// A missing names.json gives an empty table, so lookups fall back to types and keys
        /// instead of failing.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> _names = new Lazy<Dictionary<string, string>>(() => C.LoadResourceFile("names") ?? new Dictionary<string, string>());

        public static string GetResourceName(string key)
        {
            return GetResourceName(key, false);
        }

        /// <summary>
        /// ignoreCase 为 true 时键不分大小写
        /// </summary>
        public static string GetResourceName(string key, bool ignoreCase)
        {
            // A null or empty key comes back unchanged, without translation.
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }
            string name = null;
            // The case-insensitive pass is a linear scan. It runs only when the exact lookup
            // misses, and it stops at the first match.
            if (!_names.Value.TryGetValue(key, out name) && ignoreCase)
            {
                foreach (var pair in _names.Value)
                {
                    if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        name = pair.Value;
                        break;
                    }
                }
            }
            // Only keys containing a dot are tried as type names. For example, "Shop.OrderDto"
            // with no table entry takes that type's DisplayName when TypeHelper finds the type.
            if (string.IsNullOrEmpty(name) && key.Contains('.'))
            {
                name = TypeHelper.GetType(key)?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            }
            return C.R(string.IsNullOrEmpty(name) ? key : name);
        }
    }
}
