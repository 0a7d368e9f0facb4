/*
 * A hook for adding service registrations after the core ones, given the service collection,
 * configuration and host environment.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quantum.Framework.Core.IConfigAndServicesCenter;

/// <summary>
/// 服务注册, 在核心服务注册之后执行
/// </summary>
public interface IQuantumServiceRegister
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment);
}
