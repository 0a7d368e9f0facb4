using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quantum.Framework.Redis
{
    /// <summary>
    /// Redis 客户端
    /// </summary>
    public interface IRedisClient
    {
        /// <summary>
        /// 读取哈希表的全部字段, 不存在时为空
        /// </summary>
        Task<Dictionary<string, string>> HashGetAllAsync(string key);

        /// <summary>
        /// 写入哈希表的多个字段并设置过期时间; overwrite 为 true 时先清空哈希表, 只保留本次写入的字段
        /// </summary>
        void HashMSet(string key, Dictionary<string, string> values, TimeSpan expire, bool overwrite);
    }
}
