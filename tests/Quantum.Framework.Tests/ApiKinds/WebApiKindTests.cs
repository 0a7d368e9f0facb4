/*
 * Checks the WebApi host kind over HTTP against ApiKindsOrderController, a BaseApiController
 * declared in this file whose actions are reached under ApiKindsOrder/v1/. Each test starts a
 * TestHost of kind "WebApi", and one test also starts an "OpenApi" host, then asserts on the JSON
 * answer. The tests cover binding from JSON and from a form, the result code given to each kind of
 * error, refusal without a token, time-zone conversion of DateTime values, and trimming and
 * cleaning of query strings. A signed-in user is written straight into the cache under
 * LoginUserStore.Key(token), and that token is then sent in the qt-rq-tk header.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Xunit;

namespace Quantum.Framework.Tests.ApiKinds;

/// <summary>
/// OrderNo is required and Qty must lie in 1 to 100. At is the DateTime the host converts between
/// zones, and Schedule fills ServerTime so the answer shows At exactly as the action received it.
/// </summary>
public class ApiKindsOrderModel
{
    [Required]
    public string OrderNo { get; set; }

    [Range(1, 100)]
    public int Qty { get; set; }

    public DateTime At { get; set; }

    public string ServerTime { get; set; }
}

/// <summary>
/// A WebApi controller as a subsystem writes it (also listed in the OpenApi tests' Swagger document).
/// </summary>
public class ApiKindsOrderController : BaseApiController
{
    [AllowAnonymous]
    [HttpPost]
    public ApiKindsOrderModel Echo(ApiKindsOrderModel model) => model;

    /// <summary>
    /// Release always throws a BusinessException, so the tests can see how a business error is
    /// answered.
    /// </summary>
    [AllowAnonymous]
    [HttpPost]
    public ApiKindsOrderModel Release(ApiKindsOrderModel model) => throw new BusinessException("库存不足");

    /// <summary>
    /// Find wraps its argument in brackets, so the answer shows exactly what reached the action
    /// after the host trimmed and cleaned it.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    public string Find(string orderNo) => "[" + orderNo + "]";

    /// <summary>
    /// Schedule has no AllowAnonymous, so a request without a token is refused before the action
    /// runs.
    /// </summary>
    [HttpPost]
    public ApiKindsOrderModel Schedule(ApiKindsOrderModel model)
    {
        // The fixed format keeps culture settings out of the text the test compares.
        model.ServerTime = model.At.ToString("yyyy-MM-dd HH:mm:ss");
        return model;
    }
}

/// <summary>
/// The WebApi host kind: versioned routes, form-and-body binding, the ordered filters.
/// </summary>
public class WebApiKindTests
{
    private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// The token header is added only when a token is given. The status is expected to be 200 even
    /// for refused or failed calls, whose failure shows only in the body.
    /// </summary>
    private static async Task<JObject> Post(TestHost host, string path, HttpContent content, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        if (token != null) request.Headers.Add("qt-rq-tk", token);
        var response = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Versioned_action_binds_the_same_model_from_json_and_from_a_form()
    {
        await using var host = await TestHost.StartAsync("WebApi");

        var fromJson = await Post(host, "ApiKindsOrder/v1/Echo", Json("{\"OrderNo\":\"SO-1\",\"Qty\":3}"));
        // The same fields are sent as a form, and the result must equal the JSON-bound result text
        // for text.
        var fromForm = await Post(host, "ApiKindsOrder/v1/Echo", new FormUrlEncodedContent(new Dictionary<string, string> { ["OrderNo"] = "SO-1", ["Qty"] = "3" }));

        Assert.Equal("SO-1", (string)fromJson["OrderNo"]);
        Assert.Equal(3, (int)fromJson["Qty"]);
        Assert.Equal(fromJson.ToString(), fromForm.ToString());
        // only version 1.0 exists
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync("ApiKindsOrder/v2/Echo", Json("{}"))).StatusCode);
    }

    [Fact]
    public async Task Errors_answer_an_api_result_with_the_code_of_their_kind()
    {
        await using var host = await TestHost.StartAsync("WebApi");

        // Qty 500 lies outside 1 to 100 and OrderNo is missing, so the call answers ArgError with
        // a message that starts "Model Validate Error" and names both fields.
        var invalid = await Post(host, "ApiKindsOrder/v1/Echo", Json("{\"Qty\":500}"));
        Assert.False((bool)invalid["flag"]);
        Assert.Equal((int)ResultCodeEnum.ArgError, (int)invalid["resultCode"]);
        Assert.StartsWith("Model Validate Error", (string)invalid["msg"]);
        Assert.Contains("OrderNo", (string)invalid["msg"]);
        Assert.Contains("Qty", (string)invalid["msg"]);

        // Release throws a BusinessException, which answers BusinessError with the exception's
        // message as msg.
        var business = await Post(host, "ApiKindsOrder/v1/Release", Json("{\"OrderNo\":\"SO-1\",\"Qty\":1}"));
        Assert.False((bool)business["flag"]);
        Assert.Equal((int)ResultCodeEnum.BusinessError, (int)business["resultCode"]);
        Assert.Equal("库存不足", (string)business["msg"]);
    }

    [Fact]
    public async Task Action_without_AllowAnonymous_refuses_a_request_without_token_with_the_sign_in_address()
    {
        const string body = "{\"OrderNo\":\"SO-1\",\"Qty\":1,\"At\":\"2024-01-02 08:00:00\"}";
        // The double underscore stands for ':' in a configuration key, so this sets
        // AppSetting:SSOLoginUrl, and the refusal is expected to carry that address under data.
        await using (var host = await TestHost.StartAsync("WebApi", environment: ("AppSetting__SSOLoginUrl", "http://sso.test/login")))
        {
            var refused = await Post(host, "ApiKindsOrder/v1/Schedule", Json(body));

            Assert.False((bool)refused["flag"]);
            Assert.Equal((int)ResultCodeEnum.AuthFail, (int)refused["resultCode"]);
            Assert.Equal("参数错误，缺少访问令牌信息！", (string)refused["msg"]);
            Assert.Equal("http://sso.test/login", (string)refused["data"]);
        }
        // The OpenApi host refuses the same call in its own format, putting the same text under
        // errorMessage instead of msg.
        await using (var host = await TestHost.StartAsync("OpenApi"))
        {
            var refused = await Post(host, "ApiKindsOrder/v1/Schedule", Json(body));

            Assert.False((bool)refused["flag"]);
            Assert.Equal("参数错误，缺少访问令牌信息！", (string)refused["errorMessage"]);
        }
    }

    [Fact]
    public async Task DateTime_arrives_in_server_time_and_returns_in_the_users_time_zone()
    {
        await using var host = await TestHost.StartAsync("WebApi");
        // Picks a user zone that differs from the machine's zone: New York when the local base
        // offset is +9 hours, Tokyo otherwise. This way the conversion always moves the time.
        var userZone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.BaseUtcOffset == TimeSpan.FromHours(9) ? "America/New_York" : "Asia/Tokyo");
        // A fresh token keeps this user's cache entry apart from any other.
        var token = "apikinds-" + Guid.NewGuid().ToString("N");
        // SHOW_TIME_ZONE is the zone that incoming and outgoing DateTime values are converted from
        // and to. The entry expires after five minutes.
        CacheManager.GetCache().Set(LoginUserStore.Key(token), new DTO_LOGIN_USER_INFO { UserID = "U1", SHOW_TIME_ZONE = userZone.Id }, TimeSpan.FromMinutes(5));

        var result = await Post(host, "ApiKindsOrder/v1/Schedule", Json("{\"OrderNo\":\"SO-1\",\"Qty\":1,\"At\":\"2024-01-02 08:00:00\"}"), token);

        // An incoming At is read as the user's zone time and converted to server local time before
        // the action runs. For example, with a UTC server and a Tokyo user (+9), 08:00 arrives as
        // 23:00 of the day before.
        var expectedServerTime = TimeZoneInfo.ConvertTime(new DateTime(2024, 1, 2, 8, 0, 0), userZone, TimeZoneInfo.Local);
        Assert.Equal(expectedServerTime.ToString("yyyy-MM-dd HH:mm:ss"), (string)result["ServerTime"]);
        // On the way out At is converted back to the user's zone, so it returns as the exact text
        // that was sent.
        Assert.Equal("2024-01-02 08:00:00", (string)result["At"]);
    }

    [Fact]
    public async Task Query_strings_arrive_trimmed_and_without_script()
    {
        await using var host = await TestHost.StartAsync("WebApi");

        // Leading and trailing spaces are trimmed and the whole script element is removed, leaving
        // only "SO-1" inside the brackets.
        var response = await host.Client.GetStringAsync("ApiKindsOrder/v1/Find?orderNo=" + Uri.EscapeDataString("  SO-1<script>alert(1)</script> "));

        Assert.Equal("[SO-1]", response.Trim('"'));
        // From an img tag only the event-handler attribute is dropped; the tag itself and the text
        // " online = 1" stay, even though that text begins with "on".
        var tag = await host.Client.GetStringAsync("ApiKindsOrder/v1/Find?orderNo=" + Uri.EscapeDataString("<img src=x onerror=\"alert(1)\"> online = 1"));
        Assert.Equal("[<img src=x> online = 1]", tag.Trim('"'));
    }
}
