/*
 * Starts the program with different host kinds and environment settings and checks what start-up
 * sets up: each kind's path base, the order of settings files, the listening URLs and the metrics
 * endpoint. ConvertedModel and StateValues give OpenApi/GetConvertValue a property whose value
 * dictionary it can return.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Xunit;

namespace Quantum.Framework.Tests.Start;

public class StartTests
{
    [Theory]
    [InlineData("WebMvc", "\"1\":\"Open\"")]
    [InlineData("WebApi", "\"resultCode\"")]
    [InlineData("OpenApi", "\"requestId\"")]
    public async Task EachHostKindServesUnderItsPathBase(string hostKind, string expected)
    {
        await using var host = await TestHost.StartAsync(hostKind);

        // WebMvc answers the values; the API kinds' filters refuse the anonymous call in their own result format
        var json = await host.Client.GetStringAsync($"OpenApi/GetConvertValue?type={typeof(ConvertedModel).FullName}&name={nameof(ConvertedModel.State)}");

        // For WebMvc, "1":"Open" comes from StateValues; the other kinds return their own refusal
        // fields.
        Assert.Contains(expected, json);
    }

    [Fact]
    public async Task LaterSettingsFilesOverrideEarlierOnes()
    {
        var directory = Directory.GetCurrentDirectory();
        // Both files go into the current directory before the host starts. OrderA appears only in
        // the first file, OrderB in both.
        File.WriteAllText(Path.Combine(directory, "custsettings.json"), "{\"AppSetting\":{\"OrderA\":\"cust\",\"OrderB\":\"cust\"}}");
        File.WriteAllText(Path.Combine(directory, "custsettings.runtime.json"), "{\"AppSetting\":{\"OrderB\":\"runtime\"}}");
        try
        {
            await using var host = await TestHost.StartAsync();
            var configuration = host.Host.Services.GetRequiredService<IConfiguration>();

            Assert.Equal("cust", configuration["AppSetting:OrderA"]);
            // The runtime file's OrderB wins over custsettings.json.
            Assert.Equal("runtime", configuration["AppSetting:OrderB"]);
        }
        finally
        {
            File.Delete(Path.Combine(directory, "custsettings.json"));
            File.Delete(Path.Combine(directory, "custsettings.runtime.json"));
        }
    }

    [Fact]
    public async Task Port8080AddsAUrlAndCustomPortIgnoreLeavesTheUrlsAlone()
    {
        await using (var host = await TestHost.StartAsync(environment: ("PORT8080", "1")))
        {
            // Called outside TestHost's client, on port 8080 with the /scm path base.
            var response = await new HttpClient().GetAsync("http://127.0.0.1:8080/scm/OpenApi/GetConvertValue");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        var otherPort = TestHost.FreePort();
        // CUSTOM_PORT_IGNORE leaves ASPNETCORE_URLS alone, so the host listens only on otherPort.
        await using (var host = await TestHost.StartAsync(environment: new[] { ("CUSTOM_PORT_IGNORE", "1"), ("ASPNETCORE_URLS", $"http://127.0.0.1:{otherPort}") }))
        {
            var response = await new HttpClient().GetAsync($"http://127.0.0.1:{otherPort}/scm/OpenApi/GetConvertValue");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // TestHost's client targets its usual port, where nothing listens now, so the request
            // itself throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => host.Client.GetAsync("OpenApi/GetConvertValue"));
        }
    }

    [Fact]
    public async Task MetricsAnswerPrometheusTextWhenEnabled()
    {
        await using (var host = await TestHost.StartAsync(environment: ("ENABLE_SCM_METRICS", "1")))
        {
            // /metrics sits on the host's port outside the /scm path base, and "# TYPE" lines
            // belong to the Prometheus text format.
            var text = await new HttpClient().GetStringAsync($"http://127.0.0.1:{host.Port}/metrics");
            Assert.Contains("# TYPE", text);
        }

        await using (var host = await TestHost.StartAsync())
        {
            var response = await new HttpClient().GetAsync($"http://127.0.0.1:{host.Port}/metrics");
            // Without ENABLE_SCM_METRICS, /metrics answers 404.
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
    }
}

public class ConvertedModel
{
    /// <summary>
    /// Ties State to StateValues' dictionary, which turns the value 1 into Open.
    /// </summary>
    [ConvertValue(typeof(StateValues))]
    public int State { get; set; }
}

public class StateValues : IConvertValue
{
    /// <summary>
    /// The parameter is ignored. The outer key is the language zh-cn, the inner one maps a code to
    /// its text, and a new dictionary is built on each call.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> GetConvertDictionary(string parameter)
        => new() { ["zh-cn"] = new() { ["1"] = "Open", ["2"] = "Closed" } };
}
