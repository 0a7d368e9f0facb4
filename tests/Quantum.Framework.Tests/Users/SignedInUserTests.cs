/*
 * Checks how the program finds the signed-in user of a request for each host kind. The probe
 * controllers answer with the resolved user's "TTID/UserID", or with fixed text for actions that a
 * permission map guards. A test stores a user through the sign-in helper, which returns a session
 * id, and sends that id as an SSID cookie, an Authorization header with a scheme, a token header
 * or a body token, depending on the host kind. The permission test configures ActionPermissionMap
 * entries through environment variables. The handler tests skip HTTP: they build a
 * DefaultHttpContext in a service scope and call AuthenticateAsync on it, sometimes with a test
 * identity reader in front of the scope's services.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using ScmSignIn;
using Xunit;

namespace Quantum.Framework.Tests.Users;

/// <summary>
/// A WebMvc controller as a subsystem writes it.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class UsersProbeController : Controller
{
    /// <summary>
    /// Answers with the resolved user as "TTID/UserID", so a user signed in with the defaults gives
    /// "T1/U1".
    /// </summary>
    public IActionResult Who()
    {
        var user = UserContext.GetLoginUser();
        return Content(user.TTID + "/" + user.UserID);
    }

    /// <summary>
    /// MenuAction, ButtonAction, UdfAction and DefaultAction are the actions that the permission
    /// test's map entries name; their fixed bodies only prove that the action ran.
    /// </summary>
    public IActionResult MenuAction() => Content("menu");

    public IActionResult ButtonAction() => Content("button");

    public IActionResult UdfAction() => Content("udf");

    public IActionResult DefaultAction() => Content("default");

    /// <summary>
    /// Map entry 3 names this action, but because the action allows anonymous access the permission
    /// test still expects 200 for a user with no roles.
    /// </summary>
    [AllowAnonymous]
    public IActionResult Open() => Content("open");

    /// <summary>
    /// The SSID cookie is set twice so the test can check that the second value replaces the first
    /// while the Lang cookie stays.
    /// </summary>
    [AllowAnonymous]
    public IActionResult SetCookies()
    {
        QuantumHttpContextFactory.Context.SetCookie("Lang", "en");
        QuantumHttpContextFactory.Context.SetCookie("SSID", "first");
        QuantumHttpContextFactory.Context.SetCookie("SSID", "second");
        return Content("cookies");
    }
}

/// <summary>
/// A WebApi/OpenApi controller as a subsystem writes it.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class UsersApiProbeController : BaseApiController
{
    /// <summary>
    /// On WebApi hosts the string result can come back as a quoted JSON string, which is why the
    /// tests trim the quotes before comparing.
    /// </summary>
    public string Who()
    {
        var user = UserContext.GetLoginUser();
        return user.TTID + "/" + user.UserID;
    }

    /// <summary>
    /// Because of [Authorize], the authentication handler decides the request; the OpenApi test
    /// expects 401 when there is no token header and when there are two.
    /// </summary>
    [Authorize]
    public string Guarded() => "guarded:" + UserContext.GetLoginUser().UserID;
}

/// <summary>
/// Signed-in users: a user stored by the sign-in stand-in is served through each way a request
/// can name it; requests naming none are refused.
/// </summary>
public class SignedInUserTests
{
    /// <summary>
    /// Stores the user for five minutes and returns the session id that tests send as the SSID
    /// cookie or the token. With the defaults, the user resolves to "T1/U1". Roles that are not
    /// given stay null.
    /// </summary>
    private static string SignIn(string ttid = "T1", string userId = "U1", List<MenuRole> menus = null, List<ButtonRole> buttons = null)
    {
        return ScmSignInStandIn.SignIn(new DTO_LOGIN_USER_INFO { TTID = ttid, UserID = userId, MenuRoles = menus, ButtonRoles = buttons }, timeout: TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// A POST carries a "{}" JSON body and a GET carries none. Headers are added without validation
    /// so that values such as "TenantManagerUser &lt;id&gt;" or a raw Cookie header go out exactly
    /// as written. The helper returns the status together with the body text.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> Send(TestHost host, HttpMethod method, string path, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(method, path);
        if (method == HttpMethod.Post)
        {
            request.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
        }
        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        var response = await host.Client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WebMvc_serves_the_user_of_the_SSID_cookie_and_refuses_requests_without_one()
    {
        await using var host = await TestHost.StartAsync("WebMvc");
        var ssid = SignIn();

        var signedIn = await Send(host, HttpMethod.Get, "UsersProbe/Who", ("Cookie", "SSID=" + ssid));
        var tenantManager = await Send(host, HttpMethod.Get, "UsersProbe/Who", ("Authorization", "TenantManagerUser " + ssid));
        var noCookie = await Send(host, HttpMethod.Get, "UsersProbe/Who");
        // A fresh GUID makes sure this SSID matches no stored user.
        var unknown = await Send(host, HttpMethod.Get, "UsersProbe/Who", ("Cookie", "SSID=unknown-" + Guid.NewGuid()));
        // WebMvc reads no token header
        var header = await Send(host, HttpMethod.Get, "UsersProbe/Who", ("qt-rq-tk", ssid));

        Assert.Equal("T1/U1", signedIn.Body);
        Assert.Equal("T1/U1", tenantManager.Body);
        // The refusals are checked only by their body: none of them may reveal the user, and each
        // must carry the program's message for a user who is not signed in or whose session has
        // expired.
        foreach (var refused in new[] { noCookie, unknown, header })
        {
            Assert.DoesNotContain("T1/U1", refused.Body);
            Assert.Contains("用户未登录或会话已过期", refused.Body);
        }
    }

    [Fact]
    public async Task Setting_the_SSID_again_replaces_its_value_and_keeps_the_other_cookies()
    {
        await using var host = await TestHost.StartAsync("WebMvc");
        var response = await host.Client.GetAsync("UsersProbe/SetCookies");
        // Splitting on ';' keeps only the "name=value" part of each Set-Cookie header and drops
        // its attributes. Exactly two headers are expected, in this order.
        Assert.Equal(new[] { "Lang=en", "SSID=second" }, response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
    }

    [Fact]
    public async Task WebApi_serves_the_user_of_the_Authorization_header_the_token_header_or_the_body_token()
    {
        await using var host = await TestHost.StartAsync("WebApi");
        var ssid = SignIn();

        var byAuthorization = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Who", ("Authorization", "token " + ssid));
        var byHeader = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Who", ("qt-rq-tk", ssid));
        var tenantManager = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Who", ("Authorization", "TenantManagerUser " + ssid));
        // AuthenticateOnlyForWebApiMiddleware signs in the user of the body's token
        var byBody = await host.Client.PostAsync("UsersApiProbe/v1/Who", new StringContent("{\"token\":\"" + ssid + "\"}", System.Text.Encoding.UTF8, "application/json"));
        var unknown = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Who", ("qt-rq-tk", "unknown-" + Guid.NewGuid()));

        Assert.Equal("T1/U1", byAuthorization.Body.Trim('"'));
        Assert.Equal("T1/U1", byHeader.Body.Trim('"'));
        Assert.Equal("T1/U1", tenantManager.Body.Trim('"'));
        Assert.Equal("T1/U1", (await byBody.Content.ReadAsStringAsync()).Trim('"'));
        Assert.DoesNotContain("T1/U1", unknown.Body);
        // An unknown token does not reveal the user; it gets a JSON answer with flag set to false.
        Assert.Contains("\"flag\":false", unknown.Body);
    }

    [Fact]
    public async Task OpenApi_serves_the_token_header_user_and_refuses_two_token_headers()
    {
        await using var host = await TestHost.StartAsync("OpenApi");
        var ssid = SignIn();

        var one = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Guarded", ("qt-rq-tk", ssid));
        // Sending both qt-rq-tk and qt-rq-mobile-tk counts as two token headers, which is refused
        // even though each one names a known user.
        var two = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Guarded", ("qt-rq-tk", ssid), ("qt-rq-mobile-tk", ssid));
        var none = await Send(host, HttpMethod.Post, "UsersApiProbe/v1/Guarded");

        Assert.Equal(HttpStatusCode.OK, one.Status);
        Assert.Contains("guarded:U1", one.Body);
        Assert.Equal(HttpStatusCode.Unauthorized, two.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, none.Status);
    }

    [Fact]
    public async Task ActionPermissionCheck_answers_403_without_the_menu_or_button_role_the_map_requires()
    {
        // Double underscores nest the configuration keys, so ActionPermissionMap__0__SYSID becomes
        // the SYSID of entry 0. The map says: MenuAction needs menu M1 for any method;
        // ButtonAction needs menu M2 with function Save, for GET only; UdfAction needs function
        // Udf1 and no menu; Open needs M9; Who needs M9 but only under system OTHER; and a
        // _DEFAULT_ controller entry puts DefaultAction under M1. MvcActionPermissionCheckTTID
        // limits the checks to tenant T1.
        await using var host = await TestHost.StartAsync("WebMvc", "SCM",
            ("AppSetting__MvcActionPermissionCheckTTID", "T1"),
            ("ActionPermissionMap__0__SYSID", "SCM"), ("ActionPermissionMap__0__CONTROLLERNAME", "UsersProbe"), ("ActionPermissionMap__0__ACTIONNAME", "MenuAction"), ("ActionPermissionMap__0__HTTPMETHOD", "ANY"), ("ActionPermissionMap__0__MENUID", "M1"),
            ("ActionPermissionMap__1__SYSID", "SCM"), ("ActionPermissionMap__1__CONTROLLERNAME", "UsersProbe"), ("ActionPermissionMap__1__ACTIONNAME", "ButtonAction"), ("ActionPermissionMap__1__HTTPMETHOD", "GET"), ("ActionPermissionMap__1__MENUID", "M2"), ("ActionPermissionMap__1__FUNCTIONID", "Save"),
            ("ActionPermissionMap__2__SYSID", "SCM"), ("ActionPermissionMap__2__CONTROLLERNAME", "UsersProbe"), ("ActionPermissionMap__2__ACTIONNAME", "UdfAction"), ("ActionPermissionMap__2__HTTPMETHOD", "ANY"), ("ActionPermissionMap__2__FUNCTIONID", "Udf1"),
            ("ActionPermissionMap__3__SYSID", "SCM"), ("ActionPermissionMap__3__CONTROLLERNAME", "UsersProbe"), ("ActionPermissionMap__3__ACTIONNAME", "Open"), ("ActionPermissionMap__3__HTTPMETHOD", "ANY"), ("ActionPermissionMap__3__MENUID", "M9"),
            ("ActionPermissionMap__4__SYSID", "OTHER"), ("ActionPermissionMap__4__CONTROLLERNAME", "UsersProbe"), ("ActionPermissionMap__4__ACTIONNAME", "Who"), ("ActionPermissionMap__4__HTTPMETHOD", "ANY"), ("ActionPermissionMap__4__MENUID", "M9"),
            ("ActionPermissionMap__5__SYSID", "SCM"), ("ActionPermissionMap__5__CONTROLLERNAME", "_DEFAULT_"), ("ActionPermissionMap__5__ACTIONNAME", "DefaultAction"), ("ActionPermissionMap__5__HTTPMETHOD", "ANY"), ("ActionPermissionMap__5__MENUID", "M1"));

        // Each user holds one role shape: the right menu, the right menu under another system,
        // only a button, a user-defined button, the same button not marked as user-defined, no
        // roles at all, or a user of tenant T2.
        var menuUser = SignIn(menus: new() { new MenuRole { SysID = "SCM", MenuID = "M1" } });
        var otherSysMenuUser = SignIn(menus: new() { new MenuRole { SysID = "OTHER", MenuID = "M1" } });
        var buttonUser = SignIn(buttons: new() { new ButtonRole { SysID = "SCM", MenuID = "M2", Name = "Save" } });
        var udfUser = SignIn(buttons: new() { new ButtonRole { SysID = "SCM", MenuID = "", Name = "Udf1", IsUdfButton = "Y" } });
        var notUdfUser = SignIn(buttons: new() { new ButtonRole { SysID = "SCM", MenuID = "", Name = "Udf1", IsUdfButton = "N" } });
        var noRoleUser = SignIn();
        var otherTenantUser = SignIn(ttid: "T2");

        // Sends the user's SSID cookie, and the XMLHttpRequest header when ajax is true, to a
        // UsersProbe action; the method defaults to GET. Only the status is returned.
        async Task<HttpStatusCode> Status(string ssid, string action, HttpMethod method = null, bool ajax = false)
        {
            var headers = new List<(string, string)> { ("Cookie", "SSID=" + ssid) };
            if (ajax) headers.Add(("X-Requested-With", "XMLHttpRequest"));
            return (await Send(host, method ?? HttpMethod.Get, "UsersProbe/" + action, headers.ToArray())).Status;
        }

        // menu only
        Assert.Equal(HttpStatusCode.OK, await Status(menuUser, "MenuAction"));
        // This user holds M1 under system OTHER, so it fails: the role's SysID has to match the
        // running system SCM.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(otherSysMenuUser, "MenuAction"));
        // A button role under M2 does not give menu M1.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(buttonUser, "MenuAction"));
        var denied = await Send(host, HttpMethod.Get, "UsersProbe/MenuAction", ("Cookie", "SSID=" + noRoleUser));
        Assert.Equal(HttpStatusCode.Forbidden, denied.Status);
        // A page request that is refused gets this exact text as its body; the ajax request on the
        // next line gets the same 403.
        Assert.Equal("您没有权限执行此操作。", denied.Body);
        Assert.Equal(HttpStatusCode.Forbidden, await Status(noRoleUser, "MenuAction", ajax: true));
        // menu and button, for GET only
        Assert.Equal(HttpStatusCode.OK, await Status(buttonUser, "ButtonAction"));
        // Holding menu M2 is not enough without the Save button, so menuUser, who holds only M1,
        // is refused.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(menuUser, "ButtonAction"));
        // Entry 1 applies to GET only, so a POST to the same action is not checked.
        Assert.Equal(HttpStatusCode.OK, await Status(menuUser, "ButtonAction", HttpMethod.Post));
        // an action that only a _DEFAULT_ entry names
        Assert.Equal(HttpStatusCode.OK, await Status(menuUser, "DefaultAction"));
        // A user without M1 is refused here, which shows that the _DEFAULT_ entry applies to this
        // controller's action.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(noRoleUser, "DefaultAction"));
        // user-defined button without menu
        Assert.Equal(HttpStatusCode.OK, await Status(udfUser, "UdfAction"));
        // The same Udf1 button passes only when IsUdfButton is "Y".
        Assert.Equal(HttpStatusCode.Forbidden, await Status(notUdfUser, "UdfAction"));
        // not checked: anonymous action, map of another system, tenant not configured
        Assert.Equal(HttpStatusCode.OK, await Status(noRoleUser, "Open"));
        Assert.Equal(HttpStatusCode.OK, await Status(noRoleUser, "Who"));
        // A user of tenant T2 passes, because checks are configured only for T1.
        Assert.Equal(HttpStatusCode.OK, await Status(otherTenantUser, "MenuAction"));
    }

    /// <summary>
    /// Each method returns the field the test set. A field left unset returns null, or a tuple of
    /// nulls, which the handler treats as having found no user before it moves on.
    /// </summary>
    private sealed class TestIdentityInfoReader : IQuantumIdentityInfoReader
    {
        public (string Token, string UserId, object User) TenantManager;
        public MobileLoginUserInfo Mobile;
        public Tuple<string, DTO_LOGIN_USER_INFO> AppUser;
        public string Token;

        public (string Token, string UserId, object User) GetTenantManagerLoginUser(HttpContext httpContext) => TenantManager;
        public MobileLoginUserInfo GetMobileLoginUser(HttpContext httpContext) => Mobile;
        public Tuple<string, DTO_LOGIN_USER_INFO> GetLoginUser(HttpContext httpContext) => AppUser;
        public string ReadAuthToken(HttpContext httpContext) => Token;
    }

    /// <summary>
    /// The request's services with an identity reader registered.
    /// </summary>
    private sealed class WithReader(IServiceProvider inner, IQuantumIdentityInfoReader reader) : IServiceProvider
    {
        /// <summary>
        /// Returns the test reader when IQuantumIdentityInfoReader is asked for and passes every
        /// other type to the scope, so the handler finds the reader through RequestServices without
        /// it being registered in the host.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(IQuantumIdentityInfoReader) ? reader : inner.GetService(serviceType);
    }

    /// <summary>
    /// Authenticates the headers with no identity reader, so only the host's own services are used.
    /// </summary>
    private static Task<AuthenticateResult> Authenticate(TestHost host, params (string Name, string Value)[] headers) => Authenticate(host, null, headers);

    /// <summary>
    /// The context's services come from a new scope, which is disposed when the call ends. The
    /// headers are appended to the request, and the host's IHttpContextAccessor points at this
    /// context while AuthenticateAsync runs with the default scheme. The finally block clears the
    /// accessor even when authentication throws, so no later request sees this context.
    /// </summary>
    private static async Task<AuthenticateResult> Authenticate(TestHost host, IQuantumIdentityInfoReader reader, params (string Name, string Value)[] headers)
    {
        using var scope = host.Host.Services.CreateScope();
        var httpContext = new DefaultHttpContext { RequestServices = reader == null ? scope.ServiceProvider : new WithReader(scope.ServiceProvider, reader) };
        foreach (var (name, value) in headers)
        {
            httpContext.Request.Headers.Append(name, value);
        }
        var accessor = host.Host.Services.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = httpContext;
        try
        {
            return await httpContext.AuthenticateAsync();
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    /// <summary>
    /// Reads the AuthWayDesc claim, which says which path set the user; it is null when
    /// authentication produced no principal.
    /// </summary>
    private static string AuthWay(AuthenticateResult result) => result.Principal?.FindFirst("AuthWayDesc")?.Value;

    [Fact]
    public async Task Handler_on_OpenApi_tries_Authorization_then_one_token_header()
    {
        await using var host = await TestHost.StartAsync("OpenApi");
        var ssid = SignIn();

        var mobile = await Authenticate(host, ("Authorization", "MobileUser " + ssid));
        Assert.Equal("MobileUser set by OpenApiToken", AuthWay(mobile));

        // The scheme name is matched case-sensitively: "mobileuser" is not recognised, and the
        // failure carries the handler's message for an unknown scheme.
        Assert.Contains("无法识别的认证类型", (await Authenticate(host, ("Authorization", "mobileuser " + ssid))).Failure.Message);
        Assert.Equal("TenantManagerUser set by OpenApiToken", AuthWay(await Authenticate(host, ("Authorization", "TenantManagerUser " + ssid))));

        // an Authorization header of another shape, or naming an unknown user, leaves the token headers to decide
        Assert.True((await Authenticate(host, ("Authorization", "token a b"), ("qt-rq-tk", ssid))).Succeeded);
        Assert.True((await Authenticate(host, ("Authorization", "token unknown"), ("qt-rq-tk", ssid))).Succeeded);
        // Authorization wins over the token header
        var other = SignIn(userId: "U2");
        // The Authorization header names U2 and the token header names U1; the answer is U2, so
        // Authorization is tried first.
        Assert.Equal("U2", (await Authenticate(host, ("Authorization", "token " + other), ("qt-rq-tk", ssid))).Principal.FindFirst(ClaimTypes.Name).Value);

        // The qt-rq-tenant-tk header signs in the same stored user as a tenant manager.
        var tenantManager = await Authenticate(host, ("qt-rq-tenant-tk", ssid));
        Assert.Equal("TenantManagerUser set by OpenApiToken", AuthWay(tenantManager));
        Assert.Equal("U1", tenantManager.Principal.FindFirst(ClaimTypes.Name).Value);
        Assert.False((await Authenticate(host, ("qt-rq-tenant-tk", "unknown"))).Succeeded);
        // An unknown qt-rq-tk fails with this message instead of falling back to anything else.
        Assert.Equal("Handle Authenticate Fail", (await Authenticate(host, ("qt-rq-tk", "unknown"))).Failure.Message);
    }

    [Fact]
    public async Task Handler_asks_a_registered_identity_reader_first()
    {
        await using var host = await TestHost.StartAsync("OpenApi");
        var ssid = SignIn();
        var user = new DTO_LOGIN_USER_INFO { TTID = "T1", UserID = "U3" };
        // Every call carries a valid Authorization header, so any answer that comes from the
        // reader shows the reader was asked before the headers.
        var header = ("Authorization", "token " + ssid);

        // The tenant-manager user wins even though the same reader also returns an app user.
        Assert.Equal("TenantManagerUser set by IQuantumIdentityInfoReader", AuthWay(await Authenticate(host, new TestIdentityInfoReader { TenantManager = ("tk", "M1", new object()), AppUser = Tuple.Create("s", user) }, header)));
        Assert.Equal("MobileUser set by IQuantumIdentityInfoReader", AuthWay(await Authenticate(host, new TestIdentityInfoReader { Mobile = new MobileLoginUserInfo { UserId = "M2", Token = "tk", User = user, ShowTimeZone = "UTC" } }, header)));
        // The reader's app user U3 wins over both the reader's own token and the header, which
        // both name U1.
        var appUser = await Authenticate(host, new TestIdentityInfoReader { AppUser = Tuple.Create("s", user), Token = ssid }, header);
        Assert.Equal("AppUser set by IQuantumIdentityInfoReader.GetLoginUser", AuthWay(appUser));
        Assert.Equal("U3", appUser.Principal.FindFirst(ClaimTypes.Name).Value);
        // With only a token, the handler looks that token up in the store and finds the signed-in
        // U1.
        var byToken = await Authenticate(host, new TestIdentityInfoReader { Token = ssid });
        Assert.Equal("AppUser set by IQuantumIdentityInfoReader.ReadSsid", AuthWay(byToken));
        Assert.Equal("U1", byToken.Principal.FindFirst(ClaimTypes.Name).Value);
        // a reader that knows nobody leaves the request to the headers
        Assert.Equal("AppUser set by OpenApiToken", AuthWay(await Authenticate(host, new TestIdentityInfoReader { Token = "unknown" }, header)));
    }
}
