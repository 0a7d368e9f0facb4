/*
 * Authenticates each request by filling the per-request work context identity from a series of
 * sources and turning the result into a claims ticket. HandleAuthenticateAsync tries, in order, an
 * optional IQuantumIdentityInfoReader, an Authorization header of the form "type token", the
 * OpenApi token headers, and finally an SSID cookie or header. Each step runs only while the
 * identity from IWorkContextSetter is still unauthenticated. The steps share that work context and
 * a claims list they append to, recording which source succeeded. An exception thrown by a step
 * stops the chain and becomes a failed result instead of propagating.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Quantum;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.ComponentModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.WebHostV4.Authentications
{
    public class QuantumSubsystemAuthenticationHandler : AuthenticationHandler<QuantumSubsystemAuthenticationOptions>
    {
        /// <summary>
        /// Its HostKind selects which sources the OpenApi token step and the fallback step read.
        /// </summary>
        private readonly IQuantumAppHostConfig _quantumAppHostConfig;
        /// <summary>
        /// Claim type under which SetClaimsAuthWayInfo records the source that succeeded.
        /// </summary>
        private const string IDENTITY_CLAIM_NAME_AUTH_WAY_DESCRIPTION = "AuthWayDesc";
        private const string AuthorizationKey = "Authorization";

        public QuantumSubsystemAuthenticationHandler(
            IOptionsMonitor<QuantumSubsystemAuthenticationOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IQuantumAppHostConfig quantumAppHostConfig)
            : base(options, logger, encoder, clock)
        {
            _quantumAppHostConfig = quantumAppHostConfig;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            try
            {
                List<Claim> claims = new List<Claim>();
                // The identity lives in this service, not in local state. Each step therefore
                // checks it again, and the first source that authenticates turns the later steps
                // into no-ops.
                var workContext = Context.RequestServices.GetRequiredService<IWorkContextSetter>();
                if (!workContext.Identity.IsAuthenticated)
                {
                    await TryIdentityByIdentityInfoReaderAsync(workContext, claims);
                }
                if (!workContext.Identity.IsAuthenticated)
                {
                    await TrySetIdentityByOpenApiTokenV2Async(workContext, claims);
                }
                if (!workContext.Identity.IsAuthenticated)
                {
                    await TrySetIdentityByOpenApiTokenAsync(workContext, claims);
                }
                if (!workContext.Identity.IsAuthenticated)
                {
                    await FallbackIdentitySetLogicAsync(workContext, claims);
                }
                if (workContext.Identity.IsAuthenticated)
                {
                    // The name claim uses the standard name claim type URI, with an empty string
                    // when the work context has no user id.
                    claims.Add(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", workContext.Identity.UserId ?? string.Empty));
                    // Giving ClaimsIdentity an authentication type makes the principal count as
                    // authenticated; the same string is also the scheme name.
                    return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, "QuantumSubsystemAuth")), "QuantumSubsystemAuth"));
                }
                return AuthenticateResult.Fail("Handle Authenticate Fail");
            }
            catch (System.Exception e)
            {
                // Catching here means a step that throws, such as one finding two OpenApi token
                // headers, fails authentication without running the remaining steps.
                Logger.LogError(e, "Handle Authenticate Fail");
                return AuthenticateResult.Fail("Handle Authentication Error, " + e.FullMessage());
            }
        }

        private async Task FallbackIdentitySetLogicAsync(IWorkContextSetter workContext, IList<Claim> claims)
        {
            if (!workContext.Identity.IsAuthenticated)
            {
                string ssid = string.Empty;
                // WebMvc hosts read the SSID cookie and OpenApi hosts read the qt-rq-tk header;
                // any other host kind leaves ssid empty, and nothing is attempted.
                switch (_quantumAppHostConfig.HostKind)
                {
                    case AppHostKind.WebMvc:
                        ssid = QuantumHttpContextFactory.Context.GetCookie("SSID");
                        break;
                    case AppHostKind.OpenApi:
                        ssid = Context.Request.Headers["qt-rq-tk"];
                        break;
                }
                if (ssid.IsNotNullOrEmpty())
                {
                    // The SSID claim is added before the lookup, so it is present whether or not
                    // the SSID resolves; the ticket is only built if it does.
                    claims.Add(new Claim("SSID", ssid));
                    await workContext.SetWorkContextIdentityBySsidAsync(ssid);
                }
            }
        }

        /// <summary>
        /// 为OpenApiToken头部认证专用.
        /// </summary>
        private async Task TrySetIdentityByOpenApiTokenAsync(IWorkContextSetter workContext, IList<Claim> claims)
        {
            // Applies only to OpenApi hosts. All three headers are collected first so that the
            // uniqueness rule below can be enforced.
            if (!workContext.Identity.IsAuthenticated && _quantumAppHostConfig.HostKind == AppHostKind.OpenApi)
            {
                // 检查多种可能的token头部
                var tokenHeaders = new List<string> { "qt-rq-tk", "qt-rq-tenant-tk" , "qt-rq-mobile-tk" };
                var foundTokens = new Dictionary<string, string>();

                foreach (var headerName in tokenHeaders)
                {
                    if (Context.Request.Headers.ContainsKey(headerName) &&
                        !Context.Request.Headers[headerName].IsNullOrEmpty())
                    {
                        foundTokens.TryAdd(headerName, Context.Request.Headers[headerName]);
                    }
                }

                // 验证token唯一性
                if (foundTokens.Count > 1)
                {
                    // Two or more non-empty token headers are treated as ambiguous and throw,
                    // listing the header names that were found.
                    var tokenKeys = foundTokens.Select(t => t.Key);
                    throw new Exception($"OpenApi项目认证的token只允许存在0或者1种,当前存在的token key有: {string.Join(",", tokenKeys)}");
                }

                if (foundTokens.Count == 1)
                {
                    var tokenHeader = foundTokens.First().Key;
                    var tokenValue = foundTokens.First().Value;
                    // The header name alone selects the user kind. Tenant manager tokens go
                    // through the resolved reader, mobile tokens are set without a user id, and
                    // qt-rq-tk is looked up as an SSID.
                    switch (tokenHeader)
                    {
                        case "qt-rq-tenant-tk":
                            // 处理租户管理用户token
                            var tenantService = workContext.Resolve<IIdentityInfoReaderForTenantManagerOpenApi>();
                            // The reader is resolved through the work context and must be
                            // registered whenever a tenant token is sent.
                            if (tenantService == null)
                            {
                                throw new Exception("接口IIdentityInfoReaderForTenantManagerOpenApi没有实现");
                            }
                            else
                            {
                                var tenantUser = tenantService.GetTenantManagerLoginUser(tokenValue);
                                workContext.SetWorkContextIdentityForTenantManagerUser(tenantUser.Item2, tenantUser.Item3, tenantUser.Item1);
                                SetClaimsAuthWayInfo(workContext, claims, "TenantManagerUser set by OpenApiToken");
                            }
                            break;
                        case "qt-rq-mobile-tk":
                            workContext.SetWorkContextIdentityForMobileUser(null, tokenValue);
                            SetClaimsAuthWayInfo(workContext, claims, "MobileUser set by OpenApiToken");
                            break;
                        case "qt-rq-tk":
                            await workContext.SetWorkContextIdentityBySsidAsync(tokenValue);
                            SetClaimsAuthWayInfo(workContext, claims, "AppUser set by OpenApiToken");
                            break;
                    }
                }
            }
        }

        private async Task TrySetIdentityByOpenApiTokenV2Async(IWorkContextSetter workContext, IList<Claim> claims)
        {
            // Runs for any host kind whenever an Authorization header is present.
            if (!workContext.Identity.IsAuthenticated && this.Context.Request.Headers.ContainsKey(AuthorizationKey))
            {
                var authorizationContent = this.Context.Request.Headers[AuthorizationKey].ToString();
                var newIdentityParts = authorizationContent?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only a header that splits into exactly two space-separated parts is handled; a
                // single word or three parts leaves the identity unset without error.
                switch (newIdentityParts?.Length)
                {
                    case 2:
                        // The scheme word token, in any letter case, is an alias for AppUser, so
                        // "token abc123" behaves like "AppUser abc123".
                        if (newIdentityParts[0].Equals("token", StringComparison.OrdinalIgnoreCase))
                        {
                            newIdentityParts[0] = nameof(AuthenticationUserTypes.AppUser);
                        }
                        // Parsing is case-sensitive, so MobileUser matches but mobileuser throws.
                        // An unrecognised type throws, and the whole authentication fails.
                        if (!Enum.TryParse<AuthenticationUserTypes>(newIdentityParts[0], out var authType))
                        {
                            throw new Exception($"无法识别的认证类型: [{authorizationContent}]");
                        }
                        var newToken = newIdentityParts[1];
                        // The branches mirror the header-based OpenApi step, with the parsed type
                        // taking the place of the header name; a parsed type with no case here
                        // sets nothing.
                        switch (authType)
                        {
                            case AuthenticationUserTypes.TenantManagerUser:
                                var tenantService = workContext.Resolve<IIdentityInfoReaderForTenantManagerOpenApi>();
                                if (tenantService == null)
                                {
                                    throw new Exception("接口IIdentityInfoReaderForTenantManagerOpenApi没有实现");
                                }
                                else
                                {
                                    var tenantUser = tenantService.GetTenantManagerLoginUser(newToken);
                                    workContext.SetWorkContextIdentityForTenantManagerUser(tenantUser.Item2, tenantUser.Item3, tenantUser.Item1);
                                    SetClaimsAuthWayInfo(workContext, claims, "TenantManagerUser set by OpenApiToken");
                                }
                                break;
                            case AuthenticationUserTypes.MobileUser:
                                workContext.SetWorkContextIdentityForMobileUser(null, newToken);
                                SetClaimsAuthWayInfo(workContext, claims, "MobileUser set by OpenApiToken");
                                break;
                            case AuthenticationUserTypes.AppUser:
                                await workContext.SetWorkContextIdentityBySsidAsync(newToken);
                                SetClaimsAuthWayInfo(workContext, claims, "AppUser set by OpenApiToken");
                                break;
                        }
                        break;
                }
            }
        }

        private async Task TryIdentityByIdentityInfoReaderAsync(IWorkContextSetter workContext, IList<Claim> claims)
        {
            // The reader is optional: GetService returns null when none is registered, and this
            // step is then skipped.
            var identityInfoReader = Context.RequestServices.GetService<IQuantumIdentityInfoReader>();
            if (identityInfoReader == null)
            {
                return;
            }
            var tenantManagerUser = identityInfoReader.GetTenantManagerLoginUser(Context);
            // A tenant manager is taken only when the third tuple item is non-null.
            if (tenantManagerUser.Item3 != null)
            {
                workContext.SetWorkContextIdentityForTenantManagerUser(tenantManagerUser.Item2, tenantManagerUser.Item3, tenantManagerUser.Item1);
                SetClaimsAuthWayInfo(workContext, claims, "TenantManagerUser set by IQuantumIdentityInfoReader");
            }
            // Within the reader the order is tenant manager, then mobile user, then app user, each
            // tried only if the previous one left the identity unauthenticated.
            if (!workContext.Identity.IsAuthenticated)
            {
                var mobileUser = identityInfoReader.GetMobileLoginUser(Context);
                if (mobileUser != null)
                {
                    workContext.SetWorkContextIdentityForMobileUser(mobileUser.UserId, mobileUser.Token, mobileUser.User);
                    // The reader's ShowTimeZone value is also copied into the work context as its
                    // time zone.
                    workContext.SetTimeZone(new Framework.WorkContexts.WorkContextProperties.WorkContextTimeZoneInfo(mobileUser.ShowTimeZone));
                    SetClaimsAuthWayInfo(workContext, claims, "MobileUser set by IQuantumIdentityInfoReader");
                }
            }
            if (!workContext.Identity.IsAuthenticated)
            {
                var appUser = identityInfoReader.GetLoginUser(Context);
                if (appUser != null)
                {
                    workContext.SetWorkContextIdentity(appUser.Item1, appUser.Item2);
                    SetClaimsAuthWayInfo(workContext, claims, "AppUser set by IQuantumIdentityInfoReader.GetLoginUser");
                }
                else
                {
                    // When the reader returns no app user, its raw auth token is treated as an
                    // SSID and resolved through the work context.
                    var ssid = identityInfoReader?.ReadAuthToken(Context);
                    if (ssid.IsNotNullOrEmpty())
                    {
                        await workContext.SetWorkContextIdentityBySsidAsync(ssid);
                        SetClaimsAuthWayInfo(workContext, claims, "AppUser set by IQuantumIdentityInfoReader.ReadSsid");
                    }
                }
            }
        }

        private static void SetClaimsAuthWayInfo(IWorkContextSetter workContext, IList<Claim> claims, string info)
        {
            // The claim is written only after a successful set, so a source that was tried but
            // failed leaves no trace in the claims.
            if (workContext.Identity.IsAuthenticated)
            {
                claims.Add(new Claim(IDENTITY_CLAIM_NAME_AUTH_WAY_DESCRIPTION, info));
            }
        }
    }
}
