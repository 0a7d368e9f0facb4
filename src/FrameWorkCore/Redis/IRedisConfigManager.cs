namespace Quantum.FrameWorkCore.Redis
{
    /// <summary>
    /// Redis 配置
    /// </summary>
    public interface IRedisConfigManager
    {
        /// <summary>
        /// StackExchange.Redis 连接字符串
        /// </summary>
        string GetRedisConnectionString();
    }
}
