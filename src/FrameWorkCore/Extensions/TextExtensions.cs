/*
 * Extension helpers that cut strings to a length and test them with regular expressions. Both
 * checks treat null or empty input as passing: it has no Chinese and no special characters.
 */
using Quantum.FrameWorkCore.WebUI;
using System.Text.RegularExpressions;

namespace Quantum
{
    /// <summary>
    /// 字符串的截取与检查
    /// </summary>
    public static class TextExtensions
    {
        private const string SpecialCharacterPattern = "[<>'\"\\\\&%;]";

        /// <summary>
        /// 左边最多length个字符; null返回null
        /// </summary>
        public static string SafeLeft(this string value, int length)
        {
            // A string no longer than the limit comes back as the same instance, and null comes
            // back as null; e.g. "abcdef" with 3 gives "abc". A negative length reaches Substring,
            // which throws.
            if (value == null || value.Length <= length)
            {
                return value;
            }
            return value.Substring(0, length);
        }

        /// <summary>
        /// 是否含有中文
        /// </summary>
        public static bool ContainsChinese(this string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "[\u4e00-\u9fa5]");
        }

        /// <summary>
        /// 没有特殊字符时为true; 有时为false, message为提示
        /// </summary>
        public static bool IsSpecialCharacter(this string value, ref string message)
        {
            // True here means no special character was found. On this path message is left as the
            // caller passed it.
            if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, SpecialCharacterPattern))
            {
                return true;
            }
            // The characters listed in the message are the same ones as in
            // SpecialCharacterPattern, so both must be changed together.
            message = C.R("不能包含特殊字符") + " < > ' \" \\ & % ;";
            return false;
        }
    }
}
