/*
 * Wraps an IConfiguration so that a caller can bind a named section to a class in one call.
 */
using Microsoft.Extensions.Configuration;

namespace Quantum.FrameWorkCore.BaseClass
{
    /// <summary>
    /// 按节读取配置并绑定为对象
    /// </summary>
    public class ConfigurationExtension
    {
        private readonly IConfiguration _configuration;

        public ConfigurationExtension(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// 节不存在时返回 new T()
        /// </summary>
        public T GetConfigSession<T>(string sessionKey) where T : class, new()
        {
            // The ?? fallback means callers never receive null, only an instance with default
            // property values.
            return _configuration.GetSection(sessionKey).Get<T>() ?? new T();
        }
    }
}
