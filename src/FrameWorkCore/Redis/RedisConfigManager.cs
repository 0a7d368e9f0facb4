using Microsoft.Extensions.Configuration;

namespace Quantum.FrameWorkCore.Redis
{
    /// <summary>
    /// Reads the Redis address from the setting AppSetting:RedisConnectionString, a
    /// StackExchange.Redis connection string.
    /// </summary>
    public class RedisConfigManager : IRedisConfigManager
    {
        private readonly IConfiguration _configuration;

        public RedisConfigManager(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetRedisConnectionString()
        {
            return _configuration["AppSetting:RedisConnectionString"];
        }
    }
}
