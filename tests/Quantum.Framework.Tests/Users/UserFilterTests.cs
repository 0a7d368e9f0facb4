/*
 * Tests the filters that depend on the signed-in user, plus one exemption in the security headers.
 * The probe actions carry the filters: the system-account check, WebApiLoginCheck on the token
 * taken from the request, the after-action extension of the user's cache entry in Redis, the
 * longer EF command timeout for searches that ask for a total count, and X-Frame-Options, which
 * the Gateway system leaves off the paths listed in the framework config file. Users are stored
 * with the sign-in helper and sent either as an SSID cookie or as a token inside the request.
 */
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using ScmSignIn;
using Xunit;

namespace Quantum.Framework.Tests.Users;

/// <summary>
/// A WebMvc controller as a subsystem writes it, with the filters a subsystem puts on its actions.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class UserFilterProbeController : Controller
{
    [OnlyAllowSysAccountFilter]
    public IActionResult SysOnly() => Content("sys:" + UserContext.GetLoginUser().UserID);

    /// <summary>
    /// Does nothing itself, so that the filters which run after an action, such as the timeout
    /// extension, can be observed.
    /// </summary>
    public IActionResult Touch() => Content("touched");

    [AllowAnonymous]
    public IActionResult Search(SearchParameters search)
    {
        var items = HttpContext.RequestServices.GetCurrentWorkContext().Items;
        return Json(new { totalCount = 0, result = Array.Empty<object>(), timeout = items.TryGetValue("WorkContext_EfCommandTimeout", out var timeout) ? timeout : null });
    }

    [AllowAnonymous]
    public IActionResult Framed() => Content("framed");
}

/// <summary>
/// A WebApi controller checking the ApiRequest token as a subsystem applies WebApiLoginCheck.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[TypeFilter(typeof(WebApiLoginCheck))]
public class UserFilterApiProbeController : BaseApiController
{
    /// <summary>
    /// Both actions are POST only, and the tokens reach them inside the request body or form.
    /// </summary>
    [HttpPost]
    [WebApiAuthAttr]
    public string Who()
    {
        var user = UserContext.GetLoginUser();
        return user.TTID + "/" + user.UserID;
    }

    [HttpPost]
    [AllowAnonymous]
    [WebApiAuthAttr]
    public string Open() => "open";
}

/// <summary>
/// The filters resting on the signed-in user, and the X-Frame-Options exemption of the security headers.
/// </summary>
public class UserFilterTests
{
    /// <summary>
    /// Every user belongs to tenant T1. The timeout defaults to five minutes, and a test can
    /// shorten it to check how the Redis entry gets extended.
    /// </summary>
    private static string SignIn(string userId = "U1", bool isSys = false, TimeSpan? timeout = null) =>
        ScmSignInStandIn.SignIn(new DTO_LOGIN_USER_INFO { TTID = "T1", UserID = userId, IsSys = isSys }, timeout: timeout ?? TimeSpan.FromMinutes(5));

    /// <summary>
    /// The response is returned along with its body so tests can inspect headers. The SSID cookie
    /// is sent only when an id is given.
    /// </summary>
    private static async Task<(string Body, HttpResponseMessage Response)> Get(TestHost host, string path, string ssid = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (ssid != null) request.Headers.Add("Cookie", "SSID=" + ssid);
        var response = await host.Client.SendAsync(request);
        return (await response.Content.ReadAsStringAsync(), response);
    }

    [Fact]
    public async Task OnlyAllowSysAccount_refuses_a_non_system_user_with_its_business_error_and_lets_a_system_user_pass()
    {
        await using var host = await TestHost.StartAsync("WebMvc");

        var refused = await Get(host, "UserFilterProbe/SysOnly", SignIn("U1"));
        var passed = await Get(host, "UserFilterProbe/SysOnly", SignIn("ADMIN", isSys: true));

        Assert.Equal("sys:ADMIN", passed.Body);
        // The refused request still gets a body: JSON with flag false and the filter's own message
        // in msg.
        var error = JObject.Parse(refused.Body);
        Assert.False((bool)error["flag"]);
        Assert.Equal("只允许系统账户访问", (string)error["msg"]);
    }

    [Fact]
    public async Task WebApiLoginCheck_serves_the_user_of_the_request_token_and_refuses_no_or_an_unknown_token()
    {
        await using var host = await TestHost.StartAsync("WebApi");
        var token = SignIn();

        async Task<string> Post(string action, string body)
        {
            // Every request here, refusals included, has to answer 200; a refusal is told apart
            // only by its JSON.
            var response = await host.Client.PostAsync("UserFilterApiProbe/v1/" + action, new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        var byToken = await Post("Who", "{\"Access_Token\":\"" + token + "\"}");
        // The unknown Access_Token is passed over, and the user is served from Refer_Token.
        var byReferToken = await Post("Who", "{\"Access_Token\":\"unknown\",\"Refer_Token\":\"" + token + "\"}");
        var byForm = await host.Client.PostAsync("UserFilterApiProbe/v1/Who", new FormUrlEncodedContent(new Dictionary<string, string> { ["Access_Token"] = token }));
        var none = await Post("Who", "{}");
        // A POST with no body at all must be refused in the same way as "{}".
        var bodyless = await host.Client.PostAsync("UserFilterApiProbe/v1/Who", null);
        var unknown = await Post("Who", "{\"Access_Token\":\"unknown-" + Guid.NewGuid() + "\"}");

        Assert.Equal("T1/U1", byToken.Trim('"'));
        Assert.Equal("T1/U1", byReferToken.Trim('"'));
        Assert.Equal("T1/U1", (await byForm.Content.ReadAsStringAsync()).Trim('"'));
        foreach (var refused in new[] { JObject.Parse(none), JObject.Parse(unknown), JObject.Parse(await bodyless.Content.ReadAsStringAsync()) })
        {
            Assert.False((bool)refused["flag"]);
            Assert.Equal("Not Login", (string)refused["msg"]);
        }
        Assert.Equal("open", (await Post("Open", "{}")).Trim('"'));
    }

    [Fact]
    public async Task SetLoginUserTimeout_extends_the_signed_in_users_cache_entry_after_an_action()
    {
        // LoginUserTimeout is 7. Both users start with a one-minute entry, so an entry that is
        // later found with 6 to 7 minutes left shows it was extended to 7.
        await using var host = await TestHost.StartAsync("WebMvc", environment: ("AppSetting__LoginUserTimeout", "7"));
        var ssid = SignIn(timeout: TimeSpan.FromMinutes(1));
        var mobileToken = SignIn("M1", timeout: TimeSpan.FromMinutes(1));

        Assert.Equal("touched", (await Get(host, "UserFilterProbe/Touch", ssid)).Body);
        var mobileRequest = new HttpRequestMessage(HttpMethod.Get, "UserFilterProbe/Touch");
        mobileRequest.Headers.TryAddWithoutValidation("Authorization", "MobileUser " + mobileToken);
        Assert.Equal("touched", await (await host.Client.SendAsync(mobileRequest)).Content.ReadAsStringAsync());

        // The SSID's entry was extended to about 7 minutes, while the mobile token's entry kept
        // its original minute or less.
        Assert.InRange((await host.Redis().KeyTimeToLiveAsync(LoginUserStore.Key(ssid))).Value, TimeSpan.FromMinutes(6), TimeSpan.FromMinutes(7));
        // only an app user's entry is extended, not a mobile user's
        Assert.InRange((await host.Redis().KeyTimeToLiveAsync(LoginUserStore.Key(mobileToken))).Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task GetTotalCount_gives_a_search_asking_for_the_total_count_a_longer_command_timeout()
    {
        await using var host = await TestHost.StartAsync("WebMvc");

        // The PageInfo fields are bound from the query string. Asking for the total count should
        // set the timeout to 120; leaving it out should leave the item unset, which the action
        // returns as null.
        var withCount = JObject.Parse((await Get(host, "UserFilterProbe/Search?PageInfo.IsGetTotalCount=true&PageInfo.PageSize=20")).Body);
        var withoutCount = JObject.Parse((await Get(host, "UserFilterProbe/Search?PageInfo.PageSize=20")).Body);

        Assert.Equal(120, (int)withCount["timeout"]);
        Assert.Equal(JTokenType.Null, withoutCount["timeout"].Type);
    }

    [Fact]
    public async Task Gateway_leaves_X_Frame_Options_off_the_paths_listed_in_the_framework_config()
    {
        const string listedPath = "/UserFilterProbe/Framed";
        // The config file is written into the test's base directory before the host starts.
        var file = Path.Combine(AppContext.BaseDirectory, QuantumFrameWorkCoreConfig.ConfigFileName);
        File.WriteAllText(file, $"<configuration><SameOriginIgnore Path=\"{listedPath}\" /></configuration>");
        // the file is read once per process: when a test before this one has read it, the cached document gets the node the file holds
        var document = QuantumFrameWorkCoreConfig.GetConfigXml();
        var node = (XmlElement)document.SelectSingleNode($"//SameOriginIgnore[@Path='{listedPath}']");
        // The node is added to the cached document only when the file was already read earlier in
        // the process and the node is missing; if there is no root element, one is created first.
        if (node == null)
        {
            if (document.DocumentElement == null) document.AppendChild(document.CreateElement("configuration"));
            node = document.CreateElement("SameOriginIgnore");
            node.SetAttribute("Path", listedPath);
            document.DocumentElement!.AppendChild(node);
        }
        try
        {
            // Running as the Gateway system is what brings in the security headers tested here.
            await using var host = await TestHost.StartAsync(sysId: "Gateway");

            var listed = await Get(host, "UserFilterProbe/Framed");
            var otherCase = await Get(host, "UserFilterProbe/framed");

            Assert.Equal("framed", listed.Body);
            Assert.False(listed.Response.Headers.Contains("X-Frame-Options"));
            // The path is matched case-sensitively: the lower-case "framed" still gets SAMEORIGIN.
            Assert.Equal("SAMEORIGIN", otherCase.Response.Headers.GetValues("X-Frame-Options").Single());
        }
        finally
        {
            // The node is removed from the cached document and the file is deleted, so later tests
            // in the same process see no exemption.
            node.ParentNode!.RemoveChild(node);
            File.Delete(file);
        }
    }
}
