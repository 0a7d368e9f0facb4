using System;
using StackExchange.Redis;

namespace Quantum.FrameWorkCore.Redis
{
    /// <summary>
    /// The one Redis connection of the program, opened on first use. It does not abort when Redis
    /// is down: the program starts, each Redis call fails until Redis is back, and then the
    /// connection is restored.
    /// </summary>
    public class RedisConnection : IDisposable
    {
        private readonly Lazy<ConnectionMultiplexer> _multiplexer;

        public RedisConnection(IRedisConfigManager configManager)
        {
            _multiplexer = new Lazy<ConnectionMultiplexer>(() =>
            {
                var options = ConfigurationOptions.Parse(configManager.GetRedisConnectionString());
                options.AbortOnConnectFail = false;
                return ConnectionMultiplexer.Connect(options);
            });
        }

        public IDatabase Database => _multiplexer.Value.GetDatabase();

        public void Dispose()
        {
            if (_multiplexer.IsValueCreated) _multiplexer.Value.Dispose();
        }
    }
}
