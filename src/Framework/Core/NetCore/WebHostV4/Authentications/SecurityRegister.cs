/*
 * Registers authentication with the subsystem scheme as the default scheme, so endpoints that
 * require authentication use the subsystem handler without naming a scheme.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.IConfigAndServicesCenter;

namespace Quantum.Framework.Core.NetCore.WebHostV4.Authentications
{
    public class SecurityRegister : IQuantumServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            // Authenticate, challenge, sign-in and the general default all point to the same name
            // that is passed to QuantumSubsystemAuthentication, keeping the defaults and the
            // registered scheme in step.
            services
                .AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = QuantumSubsystemAuthenticationOptions.Scheme;
                    options.DefaultScheme = QuantumSubsystemAuthenticationOptions.Scheme;
                    options.DefaultSignInScheme = QuantumSubsystemAuthenticationOptions.Scheme;
                    options.DefaultChallengeScheme = QuantumSubsystemAuthenticationOptions.Scheme;
                })
                .QuantumSubsystemAuthentication(QuantumSubsystemAuthenticationOptions.Scheme);
        }
    }
}
