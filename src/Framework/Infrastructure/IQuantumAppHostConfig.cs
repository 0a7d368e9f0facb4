/*
 * Host configuration read by the build options: SysId excludes the Gateway from tracing, Port
 * forms the listen URL, HostKind picks filters, binders and JSON settings, and an empty
 * DefaultMapControllerRoutePattern means the default route.
 */
using Quantum.Framework.ComponentModels;

namespace Quantum.Framework.Infrastructure;

/// <summary>
/// 应用程序宿主配置
/// </summary>
public interface IQuantumAppHostConfig
{
    string SysId { get; }
    string PathBase { get; }
    int Port { get; }
    AppHostKind HostKind { get; }
    string DefaultMapControllerRoutePattern { get; }
}

/// <summary>
/// 外挂应用程序宿主配置
/// </summary>
public interface IQuantumCustmizeAppHostConfig : IQuantumAppHostConfig
{
    string TTID { get; }
}
