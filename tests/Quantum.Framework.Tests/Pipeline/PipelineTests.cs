/*
 * Starts the program in several kinds and system ids and checks what the pipeline adds around the
 * actions. PipelineProbeController gives the timing test a slow action and the error test an
 * action that fails. The language test writes a resource file before the host starts and deletes
 * it afterwards.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.UserSession;
using ScmSignIn;
using Xunit;

namespace Quantum.Framework.Tests.Pipeline;

/// <summary>
/// Excluded from the API explorer.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class PipelineProbeController : Controller
{
    public async Task<IActionResult> Slow()
    {
        // 300 ms is the floor the req_stat test looks for in MaxDuration.
        await Task.Delay(300);
        return Content("slow");
    }

    // no view of this name exists: the view result fails past the exception filters
    public IActionResult NoView() => View();
}

/// <summary>
/// The request pipeline of the started program: headers, /req_stat, /ListAllRouteInfo, the IP allow-list,
/// transaction ids and request languages (the health endpoints: Health/HealthCheckTests).
/// </summary>
public class PipelineTests
{
    [Fact]
    public async Task Responses_carry_transaction_id_node_and_security_headers_and_Gateway_adds_X_Frame_Options_SAMEORIGIN()
    {
        // The block disposes the default host before the Gateway host is started.
        await using (var host = await TestHost.StartAsync())
        {
            var response = await host.Client.GetAsync("ListAllRouteInfo");

            // Every answer carries a non-empty log_tid and the machine name as handler-node.
            Assert.False(string.IsNullOrEmpty(response.Headers.GetValues("log_tid").Single()));
            Assert.Equal(Environment.MachineName, response.Headers.GetValues("handler-node").Single());
            Assert.Equal("?0", response.Headers.GetValues("Origin-Agent-Cluster").Single());
            Assert.Equal("max-age=3153600; includeSubDomains", response.Headers.GetValues("Strict-Transport-Security").Single());
            Assert.Equal("1; mode=block", response.Headers.GetValues("X-Xss-Protection").Single());
            Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
            Assert.True(response.Headers.CacheControl.NoCache && response.Headers.CacheControl.NoStore);
            // Q-GwSecHeaders names the security headers this host set itself.
            Assert.Equal("Strict-Transport-Security,X-Xss-Protection,X-Content-Type-Options,Cache-Control", response.Headers.GetValues("Q-GwSecHeaders").Single());
            // Only a host started with sysId Gateway sends X-Frame-Options.
            Assert.False(response.Headers.Contains("X-Frame-Options"));
        }

        await using var gateway = await TestHost.StartAsync(sysId: "Gateway");
        var gatewayResponse = await gateway.Client.GetAsync("ListAllRouteInfo");
        Assert.Equal("SAMEORIGIN", gatewayResponse.Headers.GetValues("X-Frame-Options").Single());
    }

    [Fact]
    public async Task Req_stat_counts_grow_and_wait_path_lists_running_requests()
    {
        await using var host = await TestHost.StartAsync();
        var first = JObject.Parse(await host.Client.GetStringAsync("req_stat"));
        await host.Client.GetAsync("ListAllRouteInfo");
        var second = JObject.Parse(await host.Client.GetStringAsync("req_stat"));
        // At least two more requests are counted, because the earlier req_stat call and
        // ListAllRouteInfo both come before the second read.
        Assert.True(second.Value<long>("TotalRequestQty") >= first.Value<long>("TotalRequestQty") + 2);

        // a one-second window's durations take in all of its requests, not only its last 50 ms
        await host.Client.GetAsync("PipelineProbe/Slow");
        // Waits past the one-second window the slow request ran in, so that window appears in
        // Store.
        await Task.Delay(2500);
        var store = JObject.Parse(await host.Client.GetStringAsync("req_stat"))["Store"];
        Assert.Contains(store, s => s.Value<long>("MaxDuration") >= 300);

        // The WAIT_PATH call is still running while it answers, so it lists its own path among
        // CurrentPendings.
        var waiting = JObject.Parse(await host.Client.GetStringAsync("req_stat/WAIT_PATH"));
        Assert.Contains(waiting["CurrentPendings"], x => x.Value<string>("Path") == "/req_stat/WAIT_PATH");
    }

    [Fact]
    public async Task ListAllRouteInfo_lists_controllers_and_says_unchanged_for_the_same_version()
    {
        await using var host = await TestHost.StartAsync();
        var routes = JObject.Parse(await host.Client.GetStringAsync("ListAllRouteInfo"));
        // Without a resourceVersion, the answer counts as changed and carries the controller list.
        Assert.True(routes.Value<bool>("isChanged"));
        Assert.Contains(routes["controllers"], c => c.Value<string>("controllerName") == "OpenApi"
            && c["actions"].Any(a => a.Value<string>("httpTemplate") == "/OpenApi/GetConvertValue"));

        var version = routes.Value<string>("resourceVersion");
        // Escaped because the version is sent as a query value.
        var unchanged = JObject.Parse(await host.Client.GetStringAsync("ListAllRouteInfo?resourceVersion=" + Uri.EscapeDataString(version)));
        Assert.False(unchanged.Value<bool>("isChanged"));
        // The same version yields no controllers member at all.
        Assert.Null(unchanged["controllers"]);

        // Any other version gets the full list again.
        var changed = JObject.Parse(await host.Client.GetStringAsync("ListAllRouteInfo?resourceVersion=other"));
        Assert.True(changed.Value<bool>("isChanged"));
        Assert.NotEmpty(changed["controllers"]);
    }

    [Fact]
    public async Task ApisWhiteList_refuses_an_outside_ip_as_ApiResult_and_lets_framework_paths_pass()
    {
        await using (var refusing = await TestHost.StartAsync(environment: ("AppSetting__ApisWhiteList", "10.1.0.0/16,192.168.3.4")))
        {
            var response = await refusing.Client.GetAsync("Some/Page");
            // A refusal is a 200 whose JSON result has flag false and a msg naming the refused
            // address and path.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Contains("127.0.0.1", result.Value<string>("msg"));
            Assert.Contains("/Some/Page", result.Value<string>("msg"));
            Assert.False(result.Value<bool>("flag"));

            // These paths pass the filter and reach routing, which has nothing there. healthz, in
            // contrast, is refused like any page.
            Assert.Equal(HttpStatusCode.NotFound, (await refusing.Client.GetAsync("svc/echo")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await refusing.Client.GetAsync("version.txt")).StatusCode);
            var healthz = JObject.Parse(await (await refusing.Client.GetAsync("healthz")).Content.ReadAsStringAsync());
            Assert.Contains("127.0.0.1", healthz.Value<string>("msg"));
        }

        await using var allowing = await TestHost.StartAsync(environment: ("AppSetting__ApisWhiteList", "10.1.0.0/16,127.0.0.0/8"));
        Assert.Equal(HttpStatusCode.NotFound, (await allowing.Client.GetAsync("Some/Page")).StatusCode);
    }

    [Fact]
    public async Task An_unhandled_error_answers_its_transaction_id_and_not_its_text()
    {
        await using var host = await TestHost.StartAsync();
        // The missing view makes the action fail past the exception filters, so the error is
        // answered further out in the pipeline.
        var response = await host.Client.GetAsync("PipelineProbe/NoView");
        var result = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.False(result.Value<bool>("flag"));
        // The message is a fixed text plus this answer's own log_tid, with no exception text.
        Assert.Equal("业务处理异常，错误编号" + response.Headers.GetValues("log_tid").Single(), result.Value<string>("msg"));
    }

    [Fact]
    public async Task A_rid_in_the_body_becomes_the_transaction_id()
    {
        await using var host = await TestHost.StartAsync();
        // A GET with a JSON body; its rid field becomes the transaction id.
        var request = new HttpRequestMessage(HttpMethod.Get, "OpenApi/GetConvertValue")
        {
            Content = new StringContent("{\"rid\":\"rid-4711\"}", Encoding.UTF8, "application/json")
        };
        var response = await host.Client.SendAsync(request);
        Assert.Equal("rid-4711", response.Headers.GetValues("log_tid").Single());

        // Without a body, a new id is issued that differs from the earlier rid.
        var other = await host.Client.GetAsync("OpenApi/GetConvertValue");
        Assert.NotEqual("rid-4711", other.Headers.GetValues("log_tid").Single());
    }

    [Fact]
    public async Task OpenApi_kind_takes_the_transaction_id_from_qt_rq_id()
    {
        // In the OpenApi kind, the qt-rq-id header supplies the id.
        await using var host = await TestHost.StartAsync(hostKind: "OpenApi");
        var request = new HttpRequestMessage(HttpMethod.Get, "OpenApi/GetConvertValue");
        request.Headers.Add("qt-rq-id", "openapi-0815");
        var response = await host.Client.SendAsync(request);
        Assert.Equal("openapi-0815", response.Headers.GetValues("log_tid").Single());
    }

    [Fact]
    public async Task The_Lang_cookie_or_in_the_WebApi_kind_Accept_Language_picks_the_language_that_texts_are_translated_into()
    {
        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        Directory.CreateDirectory(resources);
        // Written before the host starts, so the file is in place when the host loads its
        // resources.
        await File.WriteAllTextAsync(Path.Combine(resources, "en-us.json"), "{\"新建\":\"New\",\"订单\":\"Order\"}");
        try
        {
            await using var host = await TestHost.StartAsync();
            var english = new HttpRequestMessage(HttpMethod.Get, "Base/TipList?title=" + Uri.EscapeDataString("订单-新建"));
            english.Headers.Add("Cookie", "Lang=en-us");
            var translated = JObject.Parse(await (await host.Client.SendAsync(english)).Content.ReadAsStringAsync());
            // Each side of the hyphen is translated on its own: 订单 becomes Order and 新建 becomes
            // New, giving Order-New.
            Assert.Equal("Order-New", translated.Value<string>("title"));

            // Without a Lang cookie, the title comes back unchanged.
            var chinese = JObject.Parse(await host.Client.GetStringAsync("Base/TipList?title=" + Uri.EscapeDataString("订单-新建")));
            Assert.Equal("订单-新建", chinese.Value<string>("title"));

            // The WebApi kind is called with a signed-in token in qt-rq-tk and takes the language
            // from Accept-Language, where en-US selects the en-us texts.
            await using var webApi = await TestHost.StartAsync("WebApi");
            var token = ScmSignInStandIn.SignIn(new DTO_LOGIN_USER_INFO { TTID = "T1", UserID = "U1" });
            async Task<string> Get(string path)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Add("Accept-Language", "en-US");
                request.Headers.Add("qt-rq-tk", token);
                return await (await webApi.Client.SendAsync(request)).Content.ReadAsStringAsync();
            }
            // The script name carries the chosen language.
            Assert.Equal("Quantum.FrameworkCore.in18-en-us.js", await Get("Base/GetJsIn18Name"));
            Assert.Equal("Order-New", JObject.Parse(await Get("Base/TipList?title=" + Uri.EscapeDataString("订单-新建"))).Value<string>("title"));
        }
        finally
        {
            // Deleted in finally so later hosts start without the English texts.
            File.Delete(Path.Combine(resources, "en-us.json"));
        }
    }
}
