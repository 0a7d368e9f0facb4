/*
 * Holds the authentication scheme name shared by the handler's ticket and the service
 * registration.
 */
using Microsoft.AspNetCore.Authentication;

namespace Quantum.Framework.Core.NetCore.WebHostV4.Authentications
{
    public class QuantumSubsystemAuthenticationOptions : AuthenticationSchemeOptions
    {
        public const string Scheme = "QuantumSubsystemAuth";
    }
}
