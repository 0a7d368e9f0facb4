/*
 * Exposes runtime information of the running program through one IScmRuntime, which
 * DependencyRegister registers as a singleton ScmRuntime holding one ScmServerEnvironment.
 */
using System.Reflection;

namespace Quantum.Framework.Core.StandardLib.ScmRuntimes
{
    /// <summary>
    /// 运行时信息
    /// </summary>
    public interface IScmRuntime
    {
        ScmServerEnvironment ServerEnvironment { get; }
    }

    public class ScmRuntime : IScmRuntime
    {
        public ScmServerEnvironment ServerEnvironment { get; } = new ScmServerEnvironment();
    }

    /// <summary>
    /// 服务端环境
    /// </summary>
    public class ScmServerEnvironment
    {
        /// <summary>
        /// 程序的版本(入口程序集的InformationalVersion, 没有时为程序集版本)
        /// </summary>
        public string GetVersionString()
        {
            // The entry assembly can be null when the process was not started from a managed entry
            // point, in which case the method returns null.
            var assembly = Assembly.GetEntryAssembly();
            // When neither the informational version attribute nor an assembly version is present,
            // the result is null.
            return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly?.GetName().Version?.ToString();
        }
    }
}
