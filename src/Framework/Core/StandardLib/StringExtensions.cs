/*
 * Null and empty checks written as extension methods, so they can be called on a null string
 * reference.
 */
using Microsoft.Extensions.Primitives;

namespace Quantum;

/// <summary>
/// 字符串判空
/// </summary>
public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// StringValues counts as empty when it holds no value or a single null or empty one.
    /// </summary>
    public static bool IsNullOrEmpty(this StringValues value) => StringValues.IsNullOrEmpty(value);
}
