/*
 * Runs the database checks and publishes their results to Redis. GetDbContextFullName identifies
 * the QuantumDbContext type so the background service can build the Redis key. WriteStateToRedis
 * then takes a distributed lock, runs DatabaseHealthCheck and stores each result as JSON in a hash
 * keyed by description. The checks go through DbTestService, either once for a global context or
 * once per ttid supplied by an IPoolDatabaseHealthCheck.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore.DistributedLock;
using Quantum.FrameWorkCore.EFEx;

namespace Quantum.Framework.Core.NetCore.HealthCheck;

internal class HealthCheckTaskService(IWorkContext workContext, IRedisClient redisClient)
{
    public string? GetDbContextFullName()
    {
        var service = workContext.ServiceProvider.GetService<IDbContextFactory>();
        // Returns null when there is no IDbContextFactory or its context is not a
        // QuantumDbContext, which makes the background service skip the write.
        return service?.GetDBContext() is not QuantumDbContext quantumDbContext ? null : quantumDbContext.GetType().FullName;
    }

    public void WriteStateToRedis()
    {
        try
        {
            // A process with a debugger attached never writes, which leaves Redis to other
            // instances.
            if (Debugger.IsAttached) return;
            using var lockManager = new QuantumLockManager();
            // Only the instance that gets the lock runs the checks; the others return at once. The
            // lock manager is disposed when this method leaves its using scope.
            if (lockManager.TryGetLockWithRenewal($"{DatabaseHealthCheckBackgroundService.DatabaseHealthCheckKey}:Lock") == null) return;
            var list = DatabaseHealthCheck();
            // 将每个HealthCheckResult序列化为JSON字符串，以描述为键
            var serializedResult = new Dictionary<string, string>();
            // Results with the same description collapse to the last one. A null description
            // throws and is logged below.
            foreach (var result in list) serializedResult[result.Description!] = JsonConvert.SerializeObject(result);

            // 将序列化后的健康检查结果写入Redis的哈希表
            redisClient.HashMSet(DatabaseHealthCheckBackgroundService.DatabaseHealthCheckKey, serializedResult, TimeSpan.FromMinutes(30), true);
        }
        catch (Exception ex)
        {
            QuantumContexts.Context.BootstrapLogger.LogError(ex, "DatabaseHealthCheckError");
        }
    }

    /// <summary>
    /// Returns Healthy when there is nothing to check and Unhealthy when setup or the pooled check
    /// fails; otherwise it returns the DbTestService outcome or outcomes.
    /// </summary>
    private List<HealthCheckResult> DatabaseHealthCheck()
    {
        QuantumDbContext? db = null;
        IEntityType[]? entityTypes = null;
        try
        {
            var factory = workContext.ServiceProvider.GetService<IDbContextFactory>();
            if (factory == null) return [HealthCheckResult.Healthy("不需要检查，未实现 IDbContextFactory")];
            // 尝试转换为 QuantumDbContext 类型
            db = factory.GetDBContext() as QuantumDbContext;
            // If the factory's context is not a QuantumDbContext, db is null and this dereference
            // throws, which the catch turns into an Unhealthy result.
            entityTypes = db!.Model.GetEntityTypes().ToArray();
        }
        catch (Exception ex)
        {
            return [HealthCheckResult.Unhealthy(ex.Message, ex)];
        }

        // A global context is tested once, with an empty ttid.
        if (db is { IsGlobal: true })
        {
            var healthCheckResult = workContext.ServiceProvider.GetService<DbTestService>()!.TestDbContext(db, entityTypes, "");
            return [healthCheckResult];
        }

        var checker = workContext.ServiceProvider.GetService<IPoolDatabaseHealthCheck>();
        if (checker == null)
            return
            [
                HealthCheckResult.Healthy($"{db.GetType().Name}的子系统,没有实现{nameof(IPoolDatabaseHealthCheck)},并注册至Services中, 跳过检查")
            ];
        try
        {
            // DbTestService comes from the callback's own workContext argument, not the one
            // injected into this service. Entity types from the first context are reused for every
            // ttid. They are read from a per-ttid context only when none were found, and after
            // that the set stays fixed for later calls.
            return checker.CheckDatabaseByTTID((ttid, dbContext, workContext) =>
            {
                if (entityTypes == null || entityTypes.Length == 0)
                    entityTypes = dbContext.Model.GetEntityTypes().ToArray();
                return workContext.ServiceProvider.GetService<DbTestService>()!.TestDbContext(dbContext, entityTypes, ttid);
            });
        }
        catch (Exception exception)
        {
            return [HealthCheckResult.Unhealthy($"DatabaseHealthCheck,检测出错！！{exception.Message}")];
        }
    }
}
