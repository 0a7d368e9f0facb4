/*
 * Registers the subsystem authentication scheme on an AuthenticationBuilder under a scheme name
 * the caller chooses, with its options and handler types fixed.
 */
using Microsoft.AspNetCore.Authentication;

namespace Quantum.Framework.Core.NetCore.WebHostV4.Authentications
{
    public static class QuantumSubsystemAuthenticationExtensions
    {
        /// <summary>
        /// Adds the subsystem scheme, handled by QuantumSubsystemAuthenticationHandler.
        /// </summary>
        public static AuthenticationBuilder QuantumSubsystemAuthentication(this AuthenticationBuilder builder, string scheme)
        {
            // The null is the scheme's display name, so it has none, and no configure delegate is
            // passed, so QuantumSubsystemAuthenticationOptions keeps its defaults.
            return builder.AddScheme<QuantumSubsystemAuthenticationOptions, QuantumSubsystemAuthenticationHandler>(scheme, null);
        }
    }
}
