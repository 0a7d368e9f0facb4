namespace Quantum.Framework.ComponentModels
{
    /// <summary>
    /// The user types named in "Authorization: &lt;type&gt; &lt;token&gt;".
    /// </summary>
    public enum AuthenticationUserTypes
    {
        AppUser,
        MobileUser,
        TenantManagerUser
    }
}
