/*
 * Holds one DI scope's caller identity, user type, time zone and per-request items. Each
 * SetWorkContextIdentity* method replaces the whole identity and resets UserType and the private
 * app-user flag. Only SetWorkContextIdentity, called directly or through the ssid variant, turns
 * that flag on, so IsAppUserAuthenticated is true only after it runs with a non-null user.
 * GetLoginUser and Tenant read the stored user back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.TenantWorkContexts;
using Quantum.Framework.WorkContexts.WorkContextProperties;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.Framework.WorkContexts
{
    /// <summary>
    /// The work context of one DI scope (one request): the identity that authentication or a
    /// filter sets, read back by UserContext and the controllers.
    /// </summary>
    public class DefaultWorkContext : IWorkContextSetter
    {
        private bool _isAppUser;

        public DefaultWorkContext(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public IServiceProvider ServiceProvider { get; }

        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();

        public WorkContextIdentity Identity { get; private set; } = new WorkContextIdentity();

        public UserType UserType { get; private set; } = UserType.None;

        /// <summary>
        /// A new TenantInfo is made on each read. It is null when there is no user, when the user
        /// is not a DTO_LOGIN_USER_INFO, or when TTID is null.
        /// </summary>
        public ITenantInfo Tenant => GetLoginUser()?.TTID is string ttid ? new TenantInfo(ttid) : null;

        public IMapper Mapper => ServiceProvider.GetService<IMapper>();

        public WorkContextTimeZoneInfo TimeZone { get; private set; }

        /// <summary>
        /// Without an ssid this returns the current identity's user; with one, it returns the
        /// store's user for that ssid, whatever the current identity is.
        /// </summary>
        public DTO_LOGIN_USER_INFO GetLoginUser(string ssid = null)
        {
            if (ssid == null)
            {
                return Identity.User as DTO_LOGIN_USER_INFO;
            }
            return LoginUserStore.Get(ssid);
        }

        public bool IsAppUserAuthenticated()
        {
            return Identity.IsAuthenticated && _isAppUser;
        }

        public void SetWorkContextIdentity(string ssid, DTO_LOGIN_USER_INFO user)
        {
            Identity = new WorkContextIdentity { IsAuthenticated = user != null, UserId = user?.UserID, Ssid = ssid, User = user };
            _isAppUser = user != null;
            UserType = user != null ? UserType.TenantUser : UserType.None;
            // The first non-blank SHOW_TIME_ZONE wins: set "A", then a user with "B", and the zone
            // stays "A" unless SetTimeZone replaces it.
            if (user != null && TimeZone == null && !string.IsNullOrWhiteSpace(user.SHOW_TIME_ZONE))
            {
                TimeZone = new WorkContextTimeZoneInfo(user.SHOW_TIME_ZONE);
            }
        }

        public Task SetWorkContextIdentityBySsidAsync(string ssid)
        {
            SetWorkContextIdentity(ssid, LoginUserStore.Get(ssid));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Without a user, the user stored under the token is used; unknown tokens leave the
        /// context unauthenticated.
        /// </summary>
        public void SetWorkContextIdentityForMobileUser(string userId, string token, object user = null)
        {
            user ??= LoginUserStore.Get(token);
            // When userId is null, the id comes from a DTO_LOGIN_USER_INFO user; any other user
            // type leaves UserId null.
            Identity = new WorkContextIdentity { IsAuthenticated = user != null, UserId = userId ?? (user as DTO_LOGIN_USER_INFO)?.UserID, Ssid = token, User = user };
            _isAppUser = false;
            UserType = user != null ? UserType.TenantUser : UserType.None;
        }

        public void SetWorkContextIdentityForTenantManagerUser(string userId, object user, string token)
        {
            Identity = new WorkContextIdentity { IsAuthenticated = user != null, UserId = userId, Ssid = token, User = user };
            _isAppUser = false;
            // Manager users count as Application, not TenantUser.
            UserType = user != null ? UserType.Application : UserType.None;
        }

        public void SetTimeZone(WorkContextTimeZoneInfo timeZoneInfo)
        {
            TimeZone = timeZoneInfo;
        }
    }
}
