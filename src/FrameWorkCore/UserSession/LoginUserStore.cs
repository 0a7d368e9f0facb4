using Quantum.FrameWorkCore.Cache;

namespace Quantum.FrameWorkCore.UserSession
{
    /// <summary>
    /// Where the SCM sign-in service keeps a signed-in user: the shared cache, under
    /// KeyPrefix + the SSID (or token) it issued.
    /// </summary>
    public static class LoginUserStore
    {
        public const string KeyPrefix = "LoginUser_";

        public static string Key(string ssid) => KeyPrefix + ssid;

        /// <summary>
        /// The stored user, or null for an empty or unknown SSID.
        /// </summary>
        public static DTO_LOGIN_USER_INFO Get(string ssid)
        {
            if (string.IsNullOrWhiteSpace(ssid))
            {
                return null;
            }
            return CacheManager.GetCache().Get<DTO_LOGIN_USER_INFO>(Key(ssid));
        }
    }
}
