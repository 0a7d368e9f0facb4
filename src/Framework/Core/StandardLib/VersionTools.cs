/*
 * Reads the program's version text from Version.txt in the program directory; the build options
 * use it as the tracing service version.
 */
namespace Quantum.Framework.Core.StandardLib;

/// <summary>
/// 版本信息
/// </summary>
public static class VersionTools
{
    /// <summary>
    /// 程序目录下Version.txt的内容, 没有时为null
    /// </summary>
    public static string GetVersionString()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Version.txt");
        // Trim drops a trailing newline; when the file is missing, the build options fall back to
        // "default".
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }
}
