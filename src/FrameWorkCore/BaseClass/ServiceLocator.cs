using Quantum.Framework;

namespace Quantum.FrameWorkCore.BaseClass
{
    /// <summary>
    /// 服务定位: values of the root container.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// The host's web root (wwwroot), null before the host is built.
        /// </summary>
        public static string WebRootPath => Quantum.Framework.QuantumContexts.Context.RootServiceProvider?.WebRootPath();
    }
}
