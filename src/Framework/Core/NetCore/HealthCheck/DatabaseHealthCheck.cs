/*
 * Reports database health from results already stored in Redis rather than by querying the
 * database itself. It reads the hash that the background service writes under
 * DatabaseHealthCheckKey and turns each field back into a HealthCheckResult. It returns Degraded
 * if any stored result is Unhealthy or Degraded, otherwise Healthy, and attaches all the stored
 * results as data.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Newtonsoft.Json;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.HealthCheck;


namespace Quantum.Framework.Core.NetCore.HealthCheck;

[Description("数据库检查")]
public class DatabaseHealthCheck : BaseHealthCheck
{
    public override async Task<HealthCheckResult> CheckHealthForDeviceAsync(HealthCheckContext context,
        CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            var services = QuantumContexts.Context.RootServiceProvider;
            using var serviceScope = services?.CreateScope();
            var storedResults = await serviceScope!.ServiceProvider.GetService<IRedisClient>()!
                .HashGetAllAsync(DatabaseHealthCheckBackgroundService.DatabaseHealthCheckKey);
            // Values are boxed as object so the report's Data carries whole HealthCheckResult
            // instances keyed by description, which QtHealthCheckResponse detects and renders as
            // nested tables.
            var keyValuePairs = storedResults.ToDictionary(x => x.Key, x => (object)JsonConvert.DeserializeObject<HealthCheckResult>(x.Value!));
            // An empty hash has no problems, so it reports Healthy.
            var hasProblem = keyValuePairs.Any(a =>
            {
                var healthCheckResult = (HealthCheckResult)a.Value!;
                return healthCheckResult.Status == HealthStatus.Unhealthy || healthCheckResult.Status == HealthStatus.Degraded;
            });
            return await Task.FromResult(new HealthCheckResult(hasProblem ? HealthStatus.Degraded : HealthStatus.Healthy, "检查结果",
                null, keyValuePairs));
        }
        catch (Exception ex)
        {
            // A missing root provider or Redis client, or unreadable JSON, throws and ends up here
            // as Unhealthy.
            return HealthCheckResult.Unhealthy(ex.Message, ex, null);
        }
    }
}
