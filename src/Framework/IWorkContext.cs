using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.TenantWorkContexts;
using Quantum.Framework.WorkContexts.WorkContextProperties;
using Quantum.FrameWorkCore.UserSession;

namespace Quantum.Framework
{
    /// <summary>
    /// 工作上下文核心: the services of one request (or one created scope) and its items.
    /// </summary>
    public interface IWorkContextCore
    {
        IServiceProvider ServiceProvider { get; }

        IDictionary<string, object> Items { get; }
    }

    /// <summary>
    /// 工作上下文: who the request runs as.
    /// </summary>
    public interface IWorkContext : IWorkContextCore
    {
        WorkContextIdentity Identity { get; }

        UserType UserType { get; }

        ITenantInfo Tenant { get; }

        IMapper Mapper { get; }

        WorkContextTimeZoneInfo TimeZone { get; }

        /// <summary>
        /// 当前登录用户; with a token, the user stored under that token.
        /// </summary>
        DTO_LOGIN_USER_INFO GetLoginUser(string ssid = null);

        bool IsAppUserAuthenticated();
    }

    /// <summary>
    /// Sets the identity of the work context (authentication, filters).
    /// </summary>
    public interface IWorkContextSetter : IWorkContext
    {
        void SetWorkContextIdentity(string ssid, DTO_LOGIN_USER_INFO user);

        Task SetWorkContextIdentityBySsidAsync(string ssid);

        void SetWorkContextIdentityForMobileUser(string userId, string token, object user = null);

        /// <summary>
        /// The token becomes the identity's Ssid, which the filters read as the tenant token.
        /// </summary>
        void SetWorkContextIdentityForTenantManagerUser(string userId, object user, string token);

        void SetTimeZone(WorkContextTimeZoneInfo timeZoneInfo);
    }

    /// <summary>
    /// 工作上下文的身份
    /// </summary>
    public class WorkContextIdentity
    {
        public bool IsAuthenticated { get; set; }

        public string UserId { get; set; }

        public string Ssid { get; set; }

        public object User { get; set; }
    }

    public static class WorkContextCoreResloveExtensions
    {
        /// <summary>
        /// The service from the work context's container, or null when none is registered.
        /// </summary>
        public static T Resolve<T>(this IWorkContextCore workContext)
        {
            return workContext.ServiceProvider.GetService<T>();
        }
    }
}
