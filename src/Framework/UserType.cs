namespace Quantum.Framework
{
    /// <summary>
    /// 工作上下文的用户类型
    /// </summary>
    public enum UserType
    {
        /// <summary>未认证</summary>
        None = 0,
        /// <summary>租户下的用户 (AppUser, MobileUser)</summary>
        TenantUser,
        /// <summary>应用 (TenantManagerUser)</summary>
        Application,
        /// <summary>租户与用户</summary>
        TenantAndUser
    }
}
