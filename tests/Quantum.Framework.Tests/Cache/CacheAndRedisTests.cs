/*
 * Checks the program's shared cache, HTTP session, Redis client and distributed lock against a
 * live Redis. Each test starts a TestHost and drives it through HTTP or through the static
 * CacheManager and the lock manager. It then checks the result twice: once through the program,
 * and once straight in Redis through host.Redis(). SetTemplate and GetTemplate wrap the two Base
 * session actions and pass the session cookie from one request to the next. Keys get a GUID suffix
 * so that runs do not collide, and the last test points the program at a closed port to see how it
 * behaves without Redis.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.DistributedLock;
using StackExchange.Redis;
using Xunit;

namespace Quantum.Framework.Tests.Cache;

/// <summary>
/// The shared cache, the request's session, the Redis client and the lock, against the Redis of
/// AppSetting:RedisConnectionString (127.0.0.1:6379 here).
/// </summary>
public class CacheAndRedisTests
{
    /// <summary>
    /// Name of the session cookie; SetTemplate picks it out of Set-Cookie, and the tests build
    /// made-up session cookies from it.
    /// </summary>
    private const string SessionCookie = "QtSessionId";

    /// <summary>
    /// Stores templateId in the session and returns the session cookie as "QtSessionId=&lt;id&gt;"
    /// when the response sets one, else null. For example, a Set-Cookie of "QtSessionId=abc;
    /// path=/" gives "QtSessionId=abc". A null result means no new session was issued, which the
    /// test reads as the existing session being kept.
    /// </summary>
    private static async Task<string> SetTemplate(TestHost host, string templateId, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "Base/SetImportTemplateID?templateID=" + templateId);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Only the name=value part before the first semicolon is kept, so the result can be sent
        // back unchanged as a Cookie header.
        return response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Select(v => v.Split(';')[0]).FirstOrDefault(v => v.StartsWith(SessionCookie + "="))
            : null;
    }

    /// <summary>
    /// Returns the raw response body; with no session, or an unknown one, the tests expect an empty
    /// string.
    /// </summary>
    private static async Task<string> GetTemplate(TestHost host, string cookie)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "Base/GetImportTemplateID");
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadAsStringAsync();
        return body;
    }

    [Fact]
    public async Task Session_value_of_one_request_is_read_by_later_requests_and_by_another_instance()
    {
        // Declared outside the first host's block so that the second host can reuse the same
        // session.
        string cookie;
        await using (var first = await TestHost.StartAsync())
        {
            // Nothing has been stored for a request without a cookie, so the read gives empty
            // text.
            Assert.Equal("", await GetTemplate(first, null));
            cookie = await SetTemplate(first, "T1");
            Assert.NotNull(cookie);
            Assert.Equal("T1", await GetTemplate(first, cookie));
            // a second write in the same session keeps the session id and replaces the value
            Assert.Null(await SetTemplate(first, "T2", cookie));
            Assert.Equal("T2", await GetTemplate(first, cookie));
            // another session does not see it
            Assert.Equal("", await GetTemplate(first, SessionCookie + "=other"));

            // The session's Redis key is "Session:" plus the cookie value, e.g. "QtSessionId=abc"
            // gives "Session:abc"; the value sits in the hash field ImportTemplateID.
            var key = "Session:" + cookie.Split('=')[1];
            var redis = first.Redis();
            Assert.Equal("T2", (string)await redis.HashGetAsync(key, "ImportTemplateID"));
            // The session lifetime is about 20 minutes; the one-minute lower bound leaves room for
            // the time the test itself takes.
            Assert.InRange((await redis.KeyTimeToLiveAsync(key)).Value, TimeSpan.FromMinutes(19), TimeSpan.FromMinutes(20));
        }
        // A fresh program instance with no in-memory state still reads the value, which shows that
        // the session lives in Redis.
        await using (var second = await TestHost.StartAsync())
        {
            Assert.Equal("T2", await GetTemplate(second, cookie));
        }
    }

    [Fact]
    public async Task Cache_keeps_strings_as_they_are_and_other_values_as_json()
    {
        await using var host = await TestHost.StartAsync();
        // The cache comes from the static CacheManager while the host is running, and each write
        // is checked against the raw Redis value.
        var cache = CacheManager.GetCache();
        var redis = host.Redis();
        // The GUID suffix keeps repeated or parallel runs from sharing a key.
        var key = "CacheTest:" + Guid.NewGuid().ToString("N");

        // A string is stored as its own text, not quoted as JSON, so the raw Redis value equals
        // it.
        cache.Set(key, "空");
        Assert.Equal("空", (string)await redis.StringGetAsync(key));
        Assert.Equal("空", cache.Get<string>(key));

        // Other values are stored as JSON, so the list 1, 2 becomes "[1,2]", and the TimeSpan
        // gives the key an expiry.
        cache.Set(key, new List<int> { 1, 2 }, TimeSpan.FromMinutes(1));
        Assert.Equal("[1,2]", (string)await redis.StringGetAsync(key));
        Assert.Equal(new List<int> { 1, 2 }, cache.Get<List<int>>(key));
        Assert.True((await redis.KeyTimeToLiveAsync(key)).HasValue);

        // Setting null removes the key rather than storing a null, and reading a missing key gives
        // null.
        cache.Set<List<int>>(key, null);
        Assert.False(await redis.KeyExistsAsync(key));
        Assert.Null(cache.Get<List<int>>(key));

        // Each hash field holds its own JSON value; the second call, with b set to null, is
        // expected to clear b and leave a in place.
        cache.SetHash(key, new Dictionary<string, List<int>> { ["a"] = new() { 3 }, ["b"] = new() { 4 } }, DateTime.Now.AddMinutes(1));
        cache.SetHash(key, new Dictionary<string, List<int>> { ["b"] = null }, DateTime.Now.AddMinutes(1));
        Assert.Equal(new List<int> { 3 }, cache.GetHash<List<int>>(key, "a"));
        Assert.Null(cache.GetHash<List<int>>(key, "b"));
        // The DateTime given to SetHash becomes a TTL on the hash key.
        Assert.True((await redis.KeyTimeToLiveAsync(key)).HasValue);
        await redis.KeyDeleteAsync(key);
    }

    [Fact]
    public async Task Redis_client_hash_write_replaces_the_old_fields_and_expires()
    {
        await using var host = await TestHost.StartAsync();
        // Resolved from the program's service container, as the program itself would resolve it.
        var client = host.Host.Services.GetRequiredService<IRedisClient>();
        var key = "HashTest:" + Guid.NewGuid().ToString("N");

        // With the last argument true, each write is expected to replace the whole hash, so db2
        // from this first call is gone after the second.
        client.HashMSet(key, new Dictionary<string, string> { ["db1"] = "old", ["db2"] = "x" }, TimeSpan.FromMinutes(30), true);
        client.HashMSet(key, new Dictionary<string, string> { ["db1"] = "new" }, TimeSpan.FromMinutes(30), true);
        Assert.Equal(new Dictionary<string, string> { ["db1"] = "new" }, await client.HashGetAllAsync(key));
        // A TTL between 29 and 30 minutes shows that the second write set the 30-minute expiry.
        Assert.InRange((await host.Redis().KeyTimeToLiveAsync(key)).Value, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        await host.Redis().KeyDeleteAsync(key);
    }

    [Fact]
    public async Task Lock_lets_one_holder_in_and_refuses_a_second_until_released()
    {
        await using var host = await TestHost.StartAsync();
        var key = "LockTest:" + Guid.NewGuid().ToString("N");
        // The first manager takes the lock; disposing it when the block ends should release the
        // lock, which is checked after the block.
        using (var holder = new QuantumLockManager())
        {
            Assert.NotNull(holder.TryGetLockWithRenewal(key));
            using var second = new QuantumLockManager();
            // A second manager trying the same key while it is held gets null, not a wait or an
            // exception.
            Assert.Null(second.TryGetLockWithRenewal(key));
            // a holder that dies without releasing does not hold the lock for ever
            Assert.InRange((await host.Redis().KeyTimeToLiveAsync(key)).Value, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));
        }
        // Once the holder is disposed the key is gone, so a third manager can take the lock.
        Assert.False(await host.Redis().KeyExistsAsync(key));
        using var third = new QuantumLockManager();
        Assert.NotNull(third.TryGetLockWithRenewal(key));
    }

    [Fact]
    public async Task Without_Redis_the_program_starts_and_the_jobs_using_it_fail()
    {
        // A port that is free right now, so nothing listens on it; the short timeouts make the
        // failing Redis calls return quickly.
        var closedPort = TestHost.FreePort();
        // The double underscore maps the environment variable to the
        // AppSetting:RedisConnectionString configuration key.
        await using var host = await TestHost.StartAsync(environment: ("AppSetting__RedisConnectionString", $"127.0.0.1:{closedPort},connectTimeout=500,syncTimeout=1000"));

        // without a session cookie nothing is read from Redis
        Assert.Equal("", await GetTemplate(host, null));
        // with one, the read fails and the program answers with its error page
        Assert.StartsWith("未知异常", await GetTemplate(host, SessionCookie + "=abc"));
        // Writing to the session needs Redis even without a cookie, so this request also ends on
        // the error page.
        var response = await host.Client.GetAsync("Base/SetImportTemplateID?templateID=T1");
        Assert.StartsWith("未知异常", await response.Content.ReadAsStringAsync());
        // The lock does not swallow the connection failure; the RedisConnectionException reaches
        // the caller.
        Assert.Throws<RedisConnectionException>(() => new QuantumLockManager().TryGetLockWithRenewal("LockTest:down"));
    }
}
