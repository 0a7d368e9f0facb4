/*
 * Hosted loop that refreshes the database health results in Redis once an hour. Each pass opens a
 * fresh work-context scope and resolves HealthCheckTaskService. It then records the current
 * DbContext type name in a static field and, if a name was found, asks the service to write its
 * results.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Quantum.Framework.Core.NetCore.HealthCheck;

internal class DatabaseHealthCheckBackgroundService : BackgroundService
{
    private static string? _dbContextFullName;

    /// <summary>
    /// The key is built from the static name, so the Redis hash and its lock key depend on
    /// ExecuteAsync having set _dbContextFullName first; DatabaseHealthCheck reads the same key.
    /// </summary>
    internal static string? DatabaseHealthCheckKey => $"HealthCheck:DatabaseHealthCheck:{_dbContextFullName}";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = QuantumContexts.Context.CreateScopeWithWorkContext(false);
                var service = scope.WorkContext.Resolve<HealthCheckTaskService>();
                _dbContextFullName = service.GetDbContextFullName();
                if (!string.IsNullOrEmpty(_dbContextFullName))
                    service.WriteStateToRedis();
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop goes on to the next pass.
                QuantumContexts.Context.BootstrapLogger.LogError(ex, "DatabaseHealthCheckBackgroundService启动失败");
            }

            // Cancellation during the wait throws and ends the loop.
            await Task.Delay(TimeSpan.FromMinutes(60), stoppingToken);
        }
    }
}
