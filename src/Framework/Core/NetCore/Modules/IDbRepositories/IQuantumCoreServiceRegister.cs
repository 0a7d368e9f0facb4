/*
 * Defines the contract for one step of core service registration: a step adds its services to the
 * container from the configuration and host environment, and Order places it among the other
 * steps.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Quantum.Framework.Core.NetCore.Modules.IDbRepositories;

/// <summary>
/// 框架核心服务注册, 按Order顺序执行
/// </summary>
public interface IQuantumCoreServiceRegister
{
    int Order { get; }
    void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment);
}
