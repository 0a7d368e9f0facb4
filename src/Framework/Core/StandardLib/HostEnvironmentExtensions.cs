using Microsoft.Extensions.Hosting;

namespace Quantum.Framework;

/// <summary>
/// 运行环境判断
/// </summary>
public static class HostEnvironmentExtensions
{
    /// <summary>
    /// Kubernetes为每个Pod注入KUBERNETES_SERVICE_HOST
    /// </summary>
    public static bool IsRunningInK8s(this IHostEnvironment environment)
        => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST"));

    /// <summary>
    /// 官方容器镜像设置DOTNET_RUNNING_IN_CONTAINER=true
    /// </summary>
    public static bool IsRunningInContainer(this IHostEnvironment environment)
        => string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);
}
