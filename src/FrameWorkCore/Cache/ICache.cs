using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// The shared cache: values are kept in Redis under the key the caller builds, strings as they
    /// are and other values as JSON, so every instance on the same Redis reads the same value.
    /// </summary>
    public interface ICache
    {
        /// <summary>
        /// 读取缓存, 不存在时返回默认值
        /// </summary>
        T Get<T>(string key);

        /// <summary>
        /// 写入缓存, expire 为空时不过期
        /// </summary>
        void Set<T>(string key, T value, TimeSpan? expire = null);

        /// <summary>
        /// 设置缓存的过期时间
        /// </summary>
        bool Expire(string key, TimeSpan expire);

        /// <summary>
        /// 读取哈希表中的一个字段, 不存在时返回默认值
        /// </summary>
        T GetHash<T>(string key, string field);

        /// <summary>
        /// 写入哈希表的字段, 整个哈希表在 expireAt 过期
        /// </summary>
        void SetHash<T>(string key, Dictionary<string, T> values, DateTime expireAt);
    }
}
