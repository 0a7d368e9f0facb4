/*
 * Registers the Redis services as singletons with TryAdd, so a registration made earlier for the
 * same service type is kept and this one is skipped. RedisConnection is built from the registered
 * IRedisConfigManager, which gives one shared, lazily opened connection per container.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore.Cache;

namespace Quantum.FrameWorkCore.Redis
{
    /// <summary>
    /// Registers the Redis configuration, connection, client and the shared cache.
    /// </summary>
    public class RedisServiceRegister : IQuantumCoreServiceRegister
    {
        public int Order => 0;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            // Because of TryAdd, an IRedisConfigManager registered before this runs replaces the
            // one that reads from configuration.
            services.TryAddSingleton<IRedisConfigManager, RedisConfigManager>();
            services.TryAddSingleton<RedisConnection>();
            services.TryAddSingleton<IRedisClient, RedisClient>();
            services.TryAddSingleton<ICache, RedisCache>();
        }
    }
}
