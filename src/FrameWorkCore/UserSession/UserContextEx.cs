using Quantum.Framework.Core.StandardLib.InternalIOC;

namespace Quantum.FrameWorkCore.UserSession
{
    /// <summary>
    /// 用户上下文扩展 for token callers (WebApi).
    /// </summary>
    public static class UserContextEx
    {
        /// <summary>
        /// 单点登录地址 (AppSetting SSOLoginUrl), handed to callers that are not signed in.
        /// </summary>
        public static string SSologinUrl => StandardToolFactory.ToolInstanst?.GetAppSetting("SSOLoginUrl");

        /// <summary>
        /// True when a user is stored under the token; else, when a user is stored under the
        /// refer token, that token becomes the token.
        /// </summary>
        public static bool IsLogin(ref string token, string referToken)
        {
            if (LoginUserStore.Get(token) != null)
            {
                return true;
            }
            if (LoginUserStore.Get(referToken) != null)
            {
                token = referToken;
                return true;
            }
            return false;
        }
    }
}
