using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.Redis;
using StackExchange.Redis;

namespace Quantum.Framework.Redis
{
    /// <summary>
    /// IRedisClient over the program's Redis connection.
    /// </summary>
    public class RedisClient : IRedisClient
    {
        private readonly RedisConnection _connection;

        public RedisClient(RedisConnection connection)
        {
            _connection = connection;
        }

        public async Task<Dictionary<string, string>> HashGetAllAsync(string key)
        {
            var entries = await _connection.Database.HashGetAllAsync(key);
            return entries.ToDictionary(e => (string)e.Name, e => (string)e.Value);
        }

        /// <summary>
        /// Written in one transaction, so readers never see the hash half written or without expiry.
        /// </summary>
        public void HashMSet(string key, Dictionary<string, string> values, TimeSpan expire, bool overwrite)
        {
            var tran = _connection.Database.CreateTransaction();
            if (overwrite) _ = tran.KeyDeleteAsync(key);
            _ = tran.HashSetAsync(key, values.Select(kv => new HashEntry(kv.Key, kv.Value)).ToArray());
            _ = tran.KeyExpireAsync(key, expire);
            tran.Execute();
        }
    }
}
