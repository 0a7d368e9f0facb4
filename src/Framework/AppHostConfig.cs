/*
 * Supplies host settings from environment variables, read again on every property access. A
 * default is used when a variable is unset or empty.
 */
using Quantum.Framework.ComponentModels;
using Quantum.Framework.Infrastructure;

namespace Quantum.Framework;

/// <summary>
/// 本程序的宿主配置, 取自环境变量, 未设置时取默认值
/// </summary>
public class AppHostConfig : IQuantumAppHostConfig
{
    public string SysId => Read("QUANTUM_SYSID", "SCM");

    public string PathBase => Read("QUANTUM_PATHBASE", "/scm");

    /// <summary>
    /// A non-numeric QUANTUM_PORT throws FormatException here.
    /// </summary>
    public int Port => int.Parse(Read("QUANTUM_PORT", "5000"));

    /// <summary>
    /// Parsing ignores case, so "webapi" gives WebApi. An unknown name throws.
    /// </summary>
    public AppHostKind HostKind => Enum.Parse<AppHostKind>(Read("QUANTUM_HOST_KIND", nameof(AppHostKind.WebMvc)), true);

    /// <summary>
    /// Unlike the others, this setting has no default and is null when unset.
    /// </summary>
    public string DefaultMapControllerRoutePattern => Environment.GetEnvironmentVariable("QUANTUM_ROUTE_PATTERN");

    private static string Read(string name, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }
}
