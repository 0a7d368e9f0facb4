/*
 * Exercises BaseController's actions, served as the "Base" controller of a TestHost started with
 * its default kind, and OpenApiController's GetConvertValue, all over real HTTP. WebMvcHostFixture
 * starts one host and all tests of the class share it. Because of that, each test makes a fresh
 * TTID with NewTtid and keys its cache entries by it, so tests stay apart. A user is signed in
 * with ScmSignInStandIn.SignIn and sent as the SSID cookie. The cached data an action reads is
 * written straight into CacheManager's cache before the call, and some results are read back from
 * the cache afterwards. The model types at the top are named by type name in the requests.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using ScmSignIn;
using Xunit;

namespace Quantum.Framework.Tests.BaseCtrl;

/// <summary>
/// The row type that BeforeCallUdfButtonFilter reads the posted data as, named in the request by
/// typeFullName.
/// </summary>
public class FilterRow
{
    public string CODE { get; set; }
    public int QTY { get; set; }
}

/// <summary>
/// Declared in the order B, C, A. GetModelDescribe is expected to list A (Order 1), then B (Order
/// 2), then C, which has no Display Order.
/// </summary>
public class DescribeModel
{
    [Display(Order = 2)] public string B { get; set; }
    public string C { get; set; }
    [Display(Order = 1)] public string A { get; set; }
}

/// <summary>
/// An empty interface, so that a ConvertValue attribute can name a converter by interface; the test
/// expects STATE to answer the same dictionary as STATUS.
/// </summary>
public interface IStatusConvert
{
}

public class StatusConvert : IStatusConvert, IConvertValue
{
    /// <summary>
    /// Ignores its parameter and returns one language, "zh-cn", mapping the keys "1" and "0" to
    /// their display names.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> GetConvertDictionary(string parameter) =>
        new() { { "zh-cn", new Dictionary<string, string> { { "1", "启用" }, { "0", "停用" } } } };
}

public class ConvertModel
{
    /// <summary>
    /// STATUS names the converter class and STATE names its interface; the GetConvertValue test
    /// expects both to resolve to the same dictionary.
    /// </summary>
    [ConvertValue(typeof(StatusConvert))] public string STATUS { get; set; }
    [ConvertValue(typeof(IStatusConvert))] public string STATE { get; set; }
}

/// <summary>
/// BaseController's actions (as the "Base" controller of the WebMvc host) and OpenApiController,
/// called over HTTP with a user signed in through the sign-in stand-in and the cache filled as the
/// other SCM services fill it.
/// </summary>
public sealed class WebMvcHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until xUnit calls InitializeAsync, which it does once before the class's first test;
    /// DisposeAsync runs after the last test.
    /// </summary>
    public TestHost Host { get; private set; }

    public async Task InitializeAsync() => Host = await TestHost.StartAsync();

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

public class BaseControllerActionTests : IClassFixture<WebMvcHostFixture>
{
    private readonly TestHost host;

    public BaseControllerActionTests(WebMvcHostFixture fixture) => host = fixture.Host;

    /// <summary>
    /// "T" plus the first 8 hex digits of a new Guid, giving for example "T1a2b3c4d", which is 9
    /// characters.
    /// </summary>
    private static string NewTtid() => "T" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns a Cookie header value. The user's UserID is "U1", which is why the per-user cache
    /// keys below contain "_U1_".
    /// </summary>
    private static string SignIn(string ttid, string pasteSearchSet = null) =>
        "SSID=" + ScmSignInStandIn.SignIn(new DTO_LOGIN_USER_INFO { TTID = ttid, UserID = "U1", PASTE_SEARCH_SET = pasteSearchSet });

    /// <summary>
    /// If both form and json are given, json wins because it is assigned last. The content type is
    /// null when the answer has none.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body, string ContentType)> Send(TestHost host, HttpMethod method, string url, string cookie = null, string form = null, string json = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (form != null) request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await host.Client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(), response.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// Looks up the property name ignoring case, because the answers differ in casing. When the
    /// property is missing it throws with the whole body in the message, so the failure shows what
    /// came back.
    /// </summary>
    private static JToken J(string body, string name) => JObject.Parse(body).GetValue(name, StringComparison.OrdinalIgnoreCase) ?? throw new Xunit.Sdk.XunitException("no " + name + " in " + body);

    [Fact]
    public async Task TipList_answers_the_tenants_quotations()
    {
        var ttid = NewTtid();
        var cookie = SignIn(ttid);
        // Quotations are stored under TTID + "Quotations" as CRLF-separated lines, and TipList is
        // expected to answer them joined by '$'.
        CacheManager.GetCache().Set(ttid + "Quotations", "第一条\r\n第二条");
        var (_, body, _) = await Send(host, HttpMethod.Get, "Base/TipList?title=订单-新建", cookie);
        Assert.True((bool)J(body, "success"));
        Assert.Equal("第一条$第二条", (string)J(body, "msg"));

        // With this cached value the action answers success false, and it does the same when
        // called without a signed-in user.
        CacheManager.GetCache().Set(ttid + "Quotations", "空");
        Assert.False((bool)J((await Send(host, HttpMethod.Get, "Base/TipList?title=x", cookie)).Body, "success"));
        Assert.False((bool)J((await Send(host, HttpMethod.Get, "Base/TipList?title=x")).Body, "success"));
    }

    [Fact]
    public async Task DynamicList_renders_its_view_with_the_model()
    {
        // Sent without a cookie. Each query parameter is expected as a data- attribute in the
        // HTML, with multiselect "TRUE" lowered to "true", and data-render-hidden-column is "true"
        // even though it is not passed.
        var (status, body, type) = await Send(host, HttpMethod.Get, "Base/DynamicList?typeName=Order.Dto&ac=/Order/List&filters=f1&multiselect=TRUE&maxSelectCount=7&ruleSet=r1");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("text/html", type);
        foreach (var expected in new[] { "data-type-name=\"Order.Dto\"", "data-ac=\"/Order/List\"", "data-filters=\"f1\"", "data-multiselect=\"true\"", "data-max-select-count=\"7\"", "data-rule-set=\"r1\"", "data-render-hidden-column=\"true\"" })
        {
            Assert.Contains(expected, body);
        }
    }

    [Fact]
    public async Task AuditLog_builds_its_page_with_the_version_and_theme()
    {
        // The text of Version.txt in the base directory shows up as the stylesheet's t= suffix.
        // The file is deleted in finally so later tests on the shared host do not see it.
        var file = Path.Combine(AppContext.BaseDirectory, "Version.txt");
        File.WriteAllText(file, "v42");
        try
        {
            var (_, body, type) = await Send(host, HttpMethod.Get, "Base/AuditLog?t=a&s=b&p=c");
            Assert.Equal("text/html", type);
            Assert.Contains("/Content/theme/gray/Quantum.FrameWorkCore.WebUI.css?t=v42", body);
            Assert.Contains("Quantum.FrameworkCore.in18-", body);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task BaseExportData_checks_the_page_size_and_stores_the_excel_format()
    {
        var ttid = NewTtid();
        var cookie = SignIn(ttid);
        // PageSize 20001 is refused and 20000 is accepted, so the largest allowed export page is
        // 20000 rows.
        var (_, body, _) = await Send(host, HttpMethod.Post, "Base/BaseExportData", cookie, "typeName=x&actionName=y&searchParameters.PageInfo.PageSize=20001");
        Assert.False((bool)J(body, "success"));

        (_, body, _) = await Send(host, HttpMethod.Post, "Base/BaseExportData?excelFormat=2003", cookie, "typeName=x&actionName=y&searchParameters.PageInfo.PageSize=20000");
        Assert.True((bool)J(body, "success"));
        // The requested excelFormat is kept per TTID and user, and here read back for user "U1".
        Assert.Equal("2003", ExcelFormatCache.GetExcelFormatCache(ttid, "U1"));
    }

    [Fact]
    public async Task SetMenuTop_and_CancelMenuTop_store_the_resorted_buttons()
    {
        var ttid = NewTtid();
        var cookie = SignIn(ttid);
        // Three buttons, add, edit and del, each with OldSort and NewSort equal to its index.
        var buttons = "[{\"Name\":\"add\",\"OldSort\":0,\"NewSort\":0},{\"Name\":\"edit\",\"OldSort\":1,\"NewSort\":1},{\"Name\":\"del\",\"OldSort\":2,\"NewSort\":2}]";
        // Topping del moves it to the front while the other buttons keep their order. The list is
        // stored in the hash TTID + "_U1_MenuButtonSet" under the field "SCM_" + gridId.
        var (_, body, _) = await Send(host, HttpMethod.Post, "Base/SetMenuTop", cookie, "gridId=g1&selectBtnName=del&buttonNameListStr=" + Uri.EscapeDataString(buttons));
        Assert.Equal("del,add,edit", string.Join(",", J(body, "data").Select(x => (string)x["Name"] ?? (string)x["name"])));
        var stored = CacheManager.GetCache().GetHash<List<MenuButtonSort>>(ttid + "_U1_MenuButtonSet", "SCM_g1");
        Assert.Equal("del,add,edit", string.Join(",", stored.Select(x => x.Name)));
        Assert.True(stored[0].IsTop);

        // The topped list from the answer is posted back as the input for CancelMenuTop.
        var topped = J(body, "data").ToString();
        (_, body, _) = await Send(host, HttpMethod.Post, "Base/CancelMenuTop", cookie, "gridId=g1&selectBtnName=del&buttonNameListStr=" + Uri.EscapeDataString(topped));
        // Cancelling keeps the returned order del, add, edit but clears IsTop on del, and answers
        // oldSort 2, del's original position.
        Assert.Equal("del,add,edit", string.Join(",", J(body, "data").Select(x => (string)x["Name"] ?? (string)x["name"])));
        stored = CacheManager.GetCache().GetHash<List<MenuButtonSort>>(ttid + "_U1_MenuButtonSet", "SCM_g1");
        Assert.False(stored.Single(x => x.Name == "del").IsTop);
        Assert.Equal(2, (int)J(body, "oldSort"));
    }

    [Fact]
    public async Task GetPasteSearchSet_answers_the_users_setting_or_in()
    {
        // A user whose PASTE_SEARCH_SET is "like" gets "like"; a call with no user gets "in".
        Assert.Equal("like", (string)J((await Send(host, HttpMethod.Get, "Base/GetPasteSearchSet", SignIn(NewTtid(), "like"))).Body, "data"));
        Assert.Equal("in", (string)J((await Send(host, HttpMethod.Get, "Base/GetPasteSearchSet")).Body, "data"));
    }

    [Fact]
    public async Task GetModelDescribe_lists_sorted_properties_then_the_udf_fields_shown_in_query()
    {
        var ttid = NewTtid();
        var cookie = SignIn(ttid);
        // UdfRecordSetLine.TypeName is compared in the "FullName, AssemblyName" form, while the
        // request passes only FullName as qdt.
        var typeName = typeof(DescribeModel).FullName + ", " + typeof(DescribeModel).Assembly.GetName().Name;
        // Only UDF1 both matches the type and is shown in query. UDF2 has IsShowInQuery 0, and
        // UDF3 belongs to another type.
        CacheManager.GetCache().Set(ttid + "_UdfRecordSetLine", new List<UdfRecordSetLine>
        {
            new() { TypeName = typeName, Name = "UDF1", IsShowInQuery = 1 },
            new() { TypeName = typeName, Name = "UDF2", IsShowInQuery = 0 },
            new() { TypeName = "Other, Other", Name = "UDF3", IsShowInQuery = 1 },
        });
        var (_, body, _) = await Send(host, HttpMethod.Get, "Base/GetModelDescribe?qdt=" + typeof(DescribeModel).FullName + "&tn=grid1", cookie);
        var data = J(body, "data");
        // The Display-ordered properties come first, then the UDF fields, with SortID numbered
        // from 1 in that order.
        Assert.Equal("A,B,C,UDF1", string.Join(",", data.Select(x => (string)(x["PropName"] ?? x["propName"]))));
        Assert.Equal("1,2,3,4", string.Join(",", data.Select(x => (int)(x["SortID"] ?? x["sortID"]))));
    }

    [Fact]
    public async Task BeforeCallUdfButtonFilter_checks_every_row_against_the_cached_rules()
    {
        var ttid = NewTtid();
        var cookie = SignIn(ttid);
        // Filter "f1" in the hash TTID + "_UdfButtonFilters" requires CODE to begin with "AB" and
        // QTY to be greater than 2. The hash expires in ten minutes.
        CacheManager.GetCache().SetHash(ttid + "_UdfButtonFilters", new Dictionary<string, List<UdfButtonFilterRule>>
        {
            { "f1", new() { new() { SORTID = 1, FIELD_NAME = "CODE", QUERY_METHOD = "bw", FILED_VALUE = "AB" }, new() { SORTID = 2, LOGIC = "and", FIELD_NAME = "QTY", QUERY_METHOD = ">", FILED_VALUE = "2" } } }
        }, DateTime.Now.AddMinutes(10));
        var url = "Base/BeforeCallUdfButtonFilter?filterGuid={0}&typeFullName=" + typeof(FilterRow).FullName;

        // Both rows meet both rules, so the call succeeds.
        var (_, body, _) = await Send(host, HttpMethod.Post, string.Format(url, "f1"), cookie, json: "{\"filterErrorMsg\":\"not allowed\",\"data\":[{\"CODE\":\"AB1\",\"QTY\":3},{\"CODE\":\"AB2\",\"QTY\":9}]}");
        Assert.True((bool)J(body, "success"));

        (_, body, _) = await Send(host, HttpMethod.Post, string.Format(url, "f1"), cookie, json: "{\"filterErrorMsg\":\"not allowed\",\"data\":[{\"CODE\":\"AB1\",\"QTY\":3},{\"CODE\":\"CD2\",\"QTY\":9}]}");
        // The second row's CODE "CD2" fails the first rule, so the answer is success false with
        // the posted filterErrorMsg as msg.
        Assert.False((bool)J(body, "success"));
        Assert.Equal("not allowed", (string)J(body, "msg"));

        (_, body, _) = await Send(host, HttpMethod.Post, string.Format(url, "none"), cookie, json: "{\"data\":[]}");
        // A filterGuid with no cached rules succeeds and answers the fixed message under msg.
        Assert.True((bool)J(body, "success"));
        Assert.Equal("无过滤条件", (string)J(body, "msg"));
    }

    [Fact]
    public async Task Actions_that_need_a_user_refuse_without_one()
    {
        // Sent without a cookie, and SetMenuTop is called with GET here. Only the body is checked
        // for the login-required text, not the status.
        foreach (var url in new[] { "Base/GetModelDescribe?qdt=x&tn=y", "Base/SetMenuTop?gridId=g&selectBtnName=a&buttonNameListStr=[]" })
        {
            var (_, body, _) = await Send(host, HttpMethod.Get, url);
            Assert.Contains("需要登录以后访问", body);
        }
    }

    [Fact]
    public async Task Public_helpers_answer_logo_and_script_name()
    {
        var (status, body, _) = await Send(host, HttpMethod.Get, "Base/GetDefaultLogo");
        Assert.Equal(HttpStatusCode.OK, status);
        // The answer is a JSON string holding Base64; the decoded bytes must begin with the PNG
        // signature.
        var png = Convert.FromBase64String(JToken.Parse(body).ToString());
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        // The Lang cookie picks which in18 script name is answered.
        Assert.Equal("Quantum.FrameworkCore.in18-en-us.js", (await Send(host, HttpMethod.Get, "Base/GetJsIn18Name", "Lang=en-us")).Body);
        // a language that the subsystem's resource converter (SCM.ApiKinds.Contract) does not list
        Assert.Equal("Quantum.FrameworkCore.in18-zh-cn.js", (await Send(host, HttpMethod.Get, "Base/GetJsIn18Name", "Lang=fr-fr")).Body);
    }

    [Fact]
    public async Task OpenApi_GetConvertValue_answers_the_key_name_dictionary_also_of_a_converter_named_by_its_interface()
    {
        foreach (var name in new[] { "STATUS", "STATE" })
        {
            // Whether the ConvertValue attribute names the class or its interface, the answer is
            // StatusConvert's key-to-name map.
            var (_, body, _) = await Send(host, HttpMethod.Get, "OpenApi/GetConvertValue?type=" + typeof(ConvertModel).FullName + "&name=" + name);
            var dic = JObject.Parse(body);
            Assert.Equal("启用", (string)dic["1"]);
            Assert.Equal("停用", (string)dic["0"]);
        }
        // A property without a ConvertValue attribute answers an empty object.
        Assert.Equal("{}", (await Send(host, HttpMethod.Get, "OpenApi/GetConvertValue?type=" + typeof(ConvertModel).FullName + "&name=NONE")).Body);
    }
}
