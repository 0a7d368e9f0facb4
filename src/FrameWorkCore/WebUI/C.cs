/*
 * Translates Chinese source text into the request's language using Resources/{language}.json files
 * from the program directory. Each file is loaded at most once per process and kept in a
 * case-insensitive map keyed by language.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 多语言资源: 源文本为中文(zh-cn); 其他语言取 Resources/{语言}.json (源文本 -> 译文), 找不到时返回源文本
    /// </summary>
    public static class C
    {
        private const string SourceLanguage = "zh-cn";
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> _resources = new ConcurrentDictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 按当前请求的语言翻译; 也可写作 "文本".R()
        /// </summary>
        public static string R(this string text)
        {
            var language = UserContext.GetUserLanguages();
            // When there is no text, no language, or the source language itself, no lookup
            // happens.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(language) || language.Equals(SourceLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
            // The file name is lowercased, so "EN-US" and "en-us" share one en-us.json. A missing
            // file caches null, and that language then keeps returning the source text.
            var resource = _resources.GetOrAdd(language, x => LoadResourceFile(x.ToLower()));
            // An entry with an empty translation also falls back to the source text.
            return resource != null && resource.TryGetValue(text, out var translated) && !string.IsNullOrEmpty(translated) ? translated : text;
        }

        /// <summary>
        /// Resources/{name}.json of the program directory (键 -> 文本), null when there is none
        /// </summary>
        internal static Dictionary<string, string> LoadResourceFile(string name)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", name + ".json");
            if (!File.Exists(file))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
        }
    }
}
