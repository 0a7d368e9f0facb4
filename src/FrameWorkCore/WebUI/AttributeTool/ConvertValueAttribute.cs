/*
 * Marks a property whose stored value is a key but is shown and imported as a name. It picks the
 * key-to-name table for the user's language from the provider named by ConvertType, which
 * ConvertValueRegister resolves and which must implement IConvertValue.
 */
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    /// <summary>
    /// 值转换字段: 存的是键, 显示/导入用的是名称; ConvertType 实现 IConvertValue, 给出各语言的 键->名称 表
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConvertValueAttribute : Attribute
    {
        public ConvertValueAttribute(Type convertType)
        {
            ConvertType = convertType;
        }

        public Type ConvertType { get; }

        /// <summary>
        /// 当前语言的 键->名称 表; 没有该语言时取 zh-cn, 再没有取第一个
        /// </summary>
        public Dictionary<string, string> GetKeyNameDictionary()
        {
            var service = ConvertValueRegister.ResolveConvertValue(ConvertType) as IConvertValue;
            var all = service?.GetConvertDictionary(null);
            // A provider that cannot be resolved, is not an IConvertValue, or returns nothing
            // gives an empty table rather than null.
            if (all == null || all.Count == 0)
            {
                return new Dictionary<string, string>();
            }
            var language = UserContext.GetUserLanguages();
            if (!string.IsNullOrEmpty(language) && all.TryGetValue(language, out var dic))
            {
                return dic;
            }
            // Example: with language "en-us" and tables only for "zh-cn" and "ja", the zh-cn table
            // is used. Without zh-cn, the first table the dictionary enumerates is used.
            return all.TryGetValue("zh-cn", out dic) ? dic : all.Values.First();
        }
    }

    /// <summary>
    /// 值转换的数据源: 返回 语言 -> (键 -> 名称)
    /// </summary>
    public interface IConvertValue
    {
        Dictionary<string, Dictionary<string, string>> GetConvertDictionary(string parameter);
    }
}
