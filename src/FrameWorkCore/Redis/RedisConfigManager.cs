using Microsoft.Extensions.Configuration;

namespace Quantum.FrameWorkCore.Redis
{
    /// <summary>
    /// Reads the Redis address from the setting AppSetting:RedisConnectionString, a
    /// StackExchange.Redis connection string such as "127.0.0.1:6379"; without it the local
    /// default port is used.
    /// </summary>
    public class RedisConfigManager : IRedisConfigManager
    {
        internal const string DefaultConnectionString = "127.0.0.1:6379";
        private readonly IConfiguration _configuration;

        public RedisConfigManager(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetRedisConnectionString()
        {
            var cs = _configuration["AppSetting:RedisConnectionString"];
            return string.IsNullOrWhiteSpace(cs) ? DefaultConnectionString : cs;
        }
    }
}
