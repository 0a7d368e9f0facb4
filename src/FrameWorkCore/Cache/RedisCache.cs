/*
 * Keeps the shared cache's values in Redis: plain values in Redis strings and hash values in hash
 * fields. Strings are stored as they are and any other value as Newtonsoft JSON, and a missing key
 * or field reads back as the type's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Redis;
using StackExchange.Redis;

namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// ICache over Redis.
    /// </summary>
    public class RedisCache : ICache
    {
        private readonly RedisConnection _connection;

        public RedisCache(RedisConnection connection)
        {
            _connection = connection;
        }

        private IDatabase Db => _connection.Database;

        private static RedisValue ToValue<T>(T value)
        {
            // A string is stored unquoted so Get<string> returns exactly the text written;
            // anything else is JSON, e.g. the number 5 is stored as the text 5 and deserialized on
            // read.
            return value is string s ? s : JsonConvert.SerializeObject(value);
        }

        private static T FromValue<T>(RedisValue value)
        {
            if (value.IsNull) return default;
            // Strings bypass JSON because raw text written by ToValue need not be valid JSON and
            // must come back unchanged.
            if (typeof(T) == typeof(string)) return (T)(object)(string)value;
            return JsonConvert.DeserializeObject<T>(value);
        }

        public T Get<T>(string key)
        {
            return FromValue<T>(Db.StringGet(key));
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public void Set<T>(string key, T value, TimeSpan? expire = null)
        {
            if (value == null) Db.KeyDelete(key);
            else Db.StringSet(key, ToValue(value), expire);
        }

        public bool Expire(string key, TimeSpan expire)
        {
            return Db.KeyExpire(key, expire);
        }

        public T GetHash<T>(string key, string field)
        {
            return FromValue<T>(Db.HashGet(key, field));
        }

        /// <summary>
        /// Fields given a null value are removed from the hash.
        /// </summary>
        public void SetHash<T>(string key, Dictionary<string, T> values, DateTime expireAt)
        {
            // Null values are deleted as fields first, then the rest are written; each call is
            // skipped when its array is empty.
            var removed = values.Where(kv => kv.Value == null).Select(kv => (RedisValue)kv.Key).ToArray();
            if (removed.Length > 0) Db.HashDelete(key, removed);
            var entries = values.Where(kv => kv.Value != null).Select(kv => new HashEntry(kv.Key, ToValue(kv.Value))).ToArray();
            if (entries.Length > 0) Db.HashSet(key, entries);
            // The expiry is set even when the dictionary is empty, so such a call only moves the
            // whole hash's expiry time.
            Db.KeyExpire(key, expireAt);
        }
    }
}
