using Quantum.Framework.Core.NetCore.InternalIOCImpl;

namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    /// <summary>
    /// The IQuantumHttpContext of the current request (one shared instance; it reads the request
    /// of the calling flow on each call).
    /// </summary>
    public static class QuantumHttpContextFactory
    {
        public static IQuantumHttpContext Context { get; } = new QuantumHttpContext();
    }
}
