// Stand-in for the SCM sign-in service (the SCM system's single sign-on), which is not part of
// this program and is not rebuilt. The real service signs a user in, issues the SSID (cookie
// "SSID") or token, and keeps the user in the shared cache where this program reads it
// (LoginUserStore: key "LoginUser_" + SSID, the DTO_LOGIN_USER_INFO as JSON). This stand-in only
// stores a given user that way, so that a run or a test can sign one in. It checks
// no password: its HTTP action answers only when AppSetting:SignInStandInEnabled is "true".
// It also reads a tenant manager's token (IIdentityInfoReaderForTenantManagerOpenApi) from the
// users that it stores.
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;

namespace ScmSignIn
{
    public static class ScmSignInStandIn
    {
        /// <summary>
        /// Stores the user under the SSID (a new one when none is given) for the timeout (the
        /// login timeout by default) and returns the SSID.
        /// </summary>
        public static string SignIn(DTO_LOGIN_USER_INFO user, string ssid = null, TimeSpan? timeout = null)
        {
            ssid = string.IsNullOrWhiteSpace(ssid) ? Guid.NewGuid().ToString("N") : ssid;
            CacheManager.GetCache().Set(LoginUserStore.Key(ssid), user, timeout ?? SetLoginUserTimeoutFilert.Timeout);
            return ssid;
        }

        public static bool Enabled => string.Equals(StandardToolFactory.ToolInstanst?.GetAppSetting("SignInStandInEnabled"), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// POST ScmSignInStandIn/SignIn (body: the user as JSON, optional ?ssid=) stores the user and
    /// sets the SSID cookie.
    /// </summary>
    [AllowAnonymous]
    [Route("ScmSignInStandIn/[action]")]
    public class ScmSignInStandInController : Controller
    {
        [HttpPost]
        public IActionResult SignIn([FromBody] DTO_LOGIN_USER_INFO user, [FromQuery] string ssid = null)
        {
            if (!ScmSignInStandIn.Enabled || user == null)
            {
                return NotFound();
            }
            ssid = ScmSignInStandIn.SignIn(user, ssid);
            QuantumHttpContextFactory.Context.SetCookie("SSID", ssid);
            return Json(new { ssid });
        }
    }

    /// <summary>
    /// A tenant manager's token is the SSID of a stored user: (token, the user's UserID, the user),
    /// or no user for an unknown token.
    /// </summary>
    public class ScmSignInTenantManagerReader : IIdentityInfoReaderForTenantManagerOpenApi
    {
        public (string Token, string UserId, object User) GetTenantManagerLoginUser(string token)
        {
            var user = LoginUserStore.Get(token);
            return (token, user?.UserID, user);
        }
    }

    public class ScmSignInStandInRegister : IQuantumServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            services.AddSingleton<IIdentityInfoReaderForTenantManagerOpenApi, ScmSignInTenantManagerReader>();
        }
    }
}
