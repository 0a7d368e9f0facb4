using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Quantum.FrameWorkCore.HealthCheck;

/// <summary>
/// Base of the framework's health checks: QuantumHealthCheckExtention registers one check for each
/// subclass, named by its Description attribute.
/// </summary>
public abstract class BaseHealthCheck : IHealthCheck
{
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        return CheckHealthForDeviceAsync(context, cancellationToken);
    }

    public abstract Task<HealthCheckResult> CheckHealthForDeviceAsync(HealthCheckContext context, CancellationToken cancellationToken = default);
}
