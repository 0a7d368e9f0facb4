/*
 * Starts the program's host in-process on a free loopback port and configures it only through
 * process environment variables, which it records and removes again on dispose. StartAsync picks
 * the port, sets the variables, builds and starts the host, and only then creates an HttpClient
 * whose base address is the "/scm/" path base. Tests reach the program's Redis through the host's
 * own RedisConnection. Tests run one at a time because environment variables and the program's
 * static root provider are shared by the whole process, so hosts running together would see each
 * other's settings.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework;
using Quantum.Framework.WebApp.Hosting;
using Quantum.FrameWorkCore.Redis;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quantum.Framework.Tests;

/// <summary>
/// Starts the real program in-process on 127.0.0.1, configured through the environment variables its start reads.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// Names of every variable Set wrote, so DisposeAsync can clear each one; a name set twice is
    /// listed twice, and clearing it twice does no harm.
    /// </summary>
    private readonly List<string> _variables = new();

    /// <summary>
    /// Assigned only in StartAsync, after the program is built from the environment already set.
    /// </summary>
    public IHost Host { get; private set; }

    /// <summary>
    /// Created after the host has started, so a request cannot reach a port that is not yet
    /// listening.
    /// </summary>
    public HttpClient Client { get; private set; }

    public int Port { get; private set; }

    /// <summary>The Redis the program uses, through its own connection.</summary>
    public IDatabase Redis() => Host.Services.GetRequiredService<RedisConnection>().Database;

    /// <summary>
    /// The port has to be chosen before QUANTUM_PORT is written, and every variable has to be set
    /// before Build, because the program reads them while it starts. The extra environment pairs
    /// are written after the defaults, so a pair with the same name replaces a default value.
    /// </summary>
    public static async Task<TestHost> StartAsync(string hostKind = "WebMvc", string sysId = "SCM", params (string Name, string Value)[] environment)
    {
        var testHost = new TestHost();
        testHost.Port = FreePort();
        testHost.Set("QUANTUM_HOST_KIND", hostKind);
        testHost.Set("QUANTUM_SYSID", sysId);
        testHost.Set("QUANTUM_PATHBASE", "/scm");
        testHost.Set("QUANTUM_PORT", testHost.Port.ToString());
        foreach (var (name, value) in environment)
        {
            testHost.Set(name, value);
        }

        var options = new QuantumApplicationBuildOptionsForScm7();
        // Passing no arguments means the host has no command-line settings, so its configuration
        // comes only from the environment. The same options object is given to both
        // CreateHostBuilder and Build.
        testHost.Host = QuantumBootstraper.Build(QuantumBootstraper.CreateHostBuilder(Array.Empty<string>(), options), options);
        await testHost.Host.StartAsync();
        // With cookies off, a test sends any Cookie header itself and no cookie carries over to
        // the next request. With redirects off, a redirect comes back as the response instead of
        // being followed.
        testHost.Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{testHost.Port}/scm/")
        };
        return testHost;
    }

    private void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        _variables.Add(name);
    }

    /// <summary>
    /// Binding to port 0 makes the operating system pick an unused loopback port, which is read
    /// back. The listener is then stopped so the host can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The client is disposed first, then the host is stopped and disposed, then the static
    /// provider is cleared, and finally the recorded variables are removed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client?.Dispose();
        if (Host != null)
        {
            await Host.StopAsync();
            Host.Dispose();
            // the program's statics outlive this host: a later test must not reach its disposed container
            Quantum.Framework.QuantumContexts.Context.RootServiceProvider = null;
        }
        foreach (var name in _variables)
        {
            // Setting a variable to null deletes it from the process environment, so the next
            // StartAsync begins without these values.
            Environment.SetEnvironmentVariable(name, null);
        }
    }
}
