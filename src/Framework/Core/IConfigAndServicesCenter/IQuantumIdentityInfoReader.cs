using System;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.Framework.Core.IConfigAndServicesCenter
{
    /// <summary>
    /// Optional (register one to use it): reads who the request is from before the built-in
    /// header/cookie rules of the authentication handler.
    /// </summary>
    public interface IQuantumIdentityInfoReader
    {
        /// <summary>
        /// A tenant manager when User is not null.
        /// </summary>
        (string Token, string UserId, object User) GetTenantManagerLoginUser(HttpContext httpContext);

        /// <summary>
        /// A mobile user, or null.
        /// </summary>
        MobileLoginUserInfo GetMobileLoginUser(HttpContext httpContext);

        /// <summary>
        /// An app user with its SSID, or null.
        /// </summary>
        Tuple<string, DTO_LOGIN_USER_INFO> GetLoginUser(HttpContext httpContext);

        /// <summary>
        /// An SSID to look the app user up by, or null.
        /// </summary>
        string ReadAuthToken(HttpContext httpContext);
    }

    /// <summary>
    /// Reads the tenant manager of an OpenApi tenant token (qt-rq-tenant-tk / "TenantManagerUser" authorization).
    /// </summary>
    public interface IIdentityInfoReaderForTenantManagerOpenApi
    {
        (string Token, string UserId, object User) GetTenantManagerLoginUser(string token);
    }

    public class MobileLoginUserInfo
    {
        public string UserId { get; set; }

        public string Token { get; set; }

        public object User { get; set; }

        public string ShowTimeZone { get; set; }
    }
}
