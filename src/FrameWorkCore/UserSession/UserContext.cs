using System;
using Quantum.Framework;
using Quantum.Framework.WorkContexts.WorkContextProperties;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace Quantum.FrameWorkCore.UserSession
{
    /// <summary>
    /// 用户上下文: the signed-in user of the current work context.
    /// </summary>
    public static class UserContext
    {
        private const string UserLanguagesKey = "UserContext_UserLanguages";

        private static IWorkContextSetter Current => Quantum.Framework.QuantumContexts.Context.CurrentWorkContext as IWorkContextSetter;

        public static bool IsLogin()
        {
            return Current?.GetLoginUser() != null;
        }

        /// <summary>
        /// 当前登录用户; throws NotLoginException when no user is signed in.
        /// </summary>
        public static DTO_LOGIN_USER_INFO GetLoginUser()
        {
            var user = Current?.GetLoginUser();
            if (user == null)
            {
                throw new NotLoginException(C.R("用户未登录或会话已过期"));
            }
            return user;
        }

        /// <summary>
        /// The user stored under the token, which becomes the current work context's user;
        /// throws NotLoginException for an unknown token.
        /// </summary>
        public static DTO_LOGIN_USER_INFO GetLoginUser(string token)
        {
            var user = LoginUserStore.Get(token);
            if (user == null)
            {
                throw new NotLoginException(C.R("用户未登录或会话已过期"));
            }
            Current?.SetWorkContextIdentity(token, user);
            return user;
        }

        /// <summary>
        /// Records the SSID of the current work context.
        /// </summary>
        public static void SetUserSessionID(string ssid)
        {
            var current = Current;
            if (current != null)
            {
                current.Identity.Ssid = ssid;
            }
        }

        public static string GetUserLanguages()
        {
            object languages = null;
            Current?.Items.TryGetValue(UserLanguagesKey, out languages);
            return languages as string;
        }

        public static void SetUserLanguages(string languages)
        {
            var current = Current;
            if (current != null)
            {
                current.Items[UserLanguagesKey] = languages;
            }
        }

        /// <summary>
        /// The display time zone of the work context (set at sign-in), else the user's
        /// SHOW_TIME_ZONE, else the local zone.
        /// </summary>
        public static TimeZoneInfo GetCurrentUserTimeZoneInfo()
        {
            var current = Current;
            return (current?.TimeZone ?? new WorkContextTimeZoneInfo(current?.GetLoginUser()?.SHOW_TIME_ZONE)).TimeZone;
        }
    }
}
