/*
 * Runs an HttpListener as the trace collector and starts the program with AppSetting:oTel:Endpoint
 * pointing at it. It checks that a request's span arrives there while requests under Content are
 * left out. A Gateway host, or a host with no endpoint, gets no TracerProvider at all.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry.Trace;
using Xunit;

namespace Quantum.Framework.Tests.Start;

public class OpenTelemetryTests
{
    [Fact]
    public async Task RequestsAreExportedToTheCollectorUnlessFiltered()
    {
        var collectorPort = TestHost.FreePort();
        using var collector = new HttpListener();
        collector.Prefixes.Add($"http://127.0.0.1:{collectorPort}/");
        collector.Start();
        // The listener loop writes this list and the test reads it, so both sides lock it.
        var received = new List<(string Path, string Body)>();
        _ = Task.Run(async () =>
        {
            while (collector.IsListening)
            {
                var context = await collector.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                lock (received)
                {
                    // The path and the UTF-8 text of the body are kept, so the assertions can
                    // search the body for span names.
                    received.Add((context.Request.Url.AbsolutePath, Encoding.UTF8.GetString(body.ToArray())));
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });

        await using (var host = await TestHost.StartAsync(environment: ("AppSetting__oTel__Endpoint", $"http://127.0.0.1:{collectorPort}/v1/traces")))
        {
            // The query values are placeholders; only the span matters, not the answer.
            await host.Client.GetAsync("OpenApi/GetConvertValue?type=none&name=none");
            await host.Client.GetAsync("Content/images/none.png");
            // Flushed inside the block, so spans are exported before the host and its exporter are
            // disposed.
            host.Host.Services.GetRequiredService<TracerProvider>().ForceFlush();
        }

        lock (received)
        {
            // The span name carries the /scm path base.
            Assert.Contains(received, r => r.Path == "/v1/traces" && r.Body.Contains("GET /scm/OpenApi/GetConvertValue"));
            Assert.DoesNotContain(received, r => r.Body.Contains("GET /scm/Content"));
        }

        await using (var gateway = await TestHost.StartAsync(sysId: "Gateway", environment: ("AppSetting__oTel__Endpoint", $"http://127.0.0.1:{collectorPort}/v1/traces")))
        {
            // Even with an endpoint set, the Gateway system gets no tracing.
            Assert.Null(gateway.Host.Services.GetService<TracerProvider>());
        }
        await using (var noEndpoint = await TestHost.StartAsync())
        {
            Assert.Null(noEndpoint.Host.Services.GetService<TracerProvider>());
        }
    }
}
