using System;
using Microsoft.Extensions.DependencyInjection;

namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// 缓存入口
    /// </summary>
    public static class CacheManager
    {
        /// <summary>
        /// The longest lifetime given to a cookie or cache entry; longer timeouts are capped to it.
        /// </summary>
        public static TimeSpan LongTimeSpan { get; } = TimeSpan.FromDays(365);

        /// <summary>
        /// The cache registered in the container (Redis).
        /// </summary>
        public static ICache GetCache()
        {
            return Quantum.Framework.QuantumContexts.Context.RootServiceProvider.GetRequiredService<ICache>();
        }
    }
}
