/*
 * Declares the standard tool contract for reading settings and named database entries, with one
 * shared instance that is created when the factory class is first used.
 */
using Quantum.Framework.Core.NetCore.InternalIOCImpl;

namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    /// <summary>
    /// 标准工具(读配置等)
    /// </summary>
    public interface IStandardTool
    {
        string GetAppSetting(string name);

        CommonModels.DbInfo GetDbInfoByName(string name, bool isThrowExceptionOnNull = true);
    }

    public static class StandardToolFactory
    {
        /// <summary>
        /// Every caller gets this same StandardTool object, so it must be usable from concurrent
        /// requests.
        /// </summary>
        public static IStandardTool ToolInstanst { get; } = new StandardTool();
    }
}
