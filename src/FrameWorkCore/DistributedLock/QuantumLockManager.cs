using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore.Redis;

namespace Quantum.FrameWorkCore.DistributedLock
{
    /// <summary>
    /// A lock shared by all instances on the same Redis. The holder's lock is renewed while it is
    /// held, so it does not expire under a long job, and Dispose releases it; if the holder dies
    /// without releasing, the lock expires after LockExpiry.
    /// </summary>
    public sealed class QuantumLockManager : IDisposable
    {
        internal static readonly TimeSpan LockExpiry = TimeSpan.FromSeconds(30);
        private readonly RedisConnection _connection;
        private string _key;
        private string _token;
        private Timer _renewal;

        public QuantumLockManager()
        {
            _connection = Quantum.Framework.QuantumContexts.Context.RootServiceProvider.GetRequiredService<RedisConnection>();
        }

        /// <summary>
        /// Takes the lock named key and returns its token, or null when another holder has it.
        /// </summary>
        public string TryGetLockWithRenewal(string key)
        {
            if (_token != null) throw new InvalidOperationException("QuantumLockManager already holds " + _key);
            var token = Guid.NewGuid().ToString("N");
            if (!_connection.Database.LockTake(key, token, LockExpiry)) return null;
            _key = key;
            _token = token;
            var period = TimeSpan.FromTicks(LockExpiry.Ticks / 3);
            _renewal = new Timer(_ =>
            {
                try { _connection.Database.LockExtend(key, token, LockExpiry); }
                catch (Exception) { }
            }, null, period, period);
            return token;
        }

        /// <summary>
        /// Stops the renewal and releases the lock if this instance holds it.
        /// </summary>
        public void Dispose()
        {
            _renewal?.Dispose();
            _renewal = null;
            if (_token == null) return;
            try { _connection.Database.LockRelease(_key, _token); }
            finally { _token = null; }
        }
    }
}
