/*
 * Wires two startup steps into a generic host. One registers a configuration callback that stacks
 * optional JSON files. The other creates the app host config and publishes it through
 * `Singleton<IQuantumAppHostConfig>`. The callback reads that singleton to pick a TTID-specific
 * file, so `ConfigureQuantumAppHostConfig` has to be called before the host is built for that file
 * to be added.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.TypeFinders;
using Quantum.Framework.WebApp.Hosting;

namespace Quantum.Framework.Core.NetCore.WebHostV4;

public static class Scm7FrameworkServiceExtensions
{
    /// <summary>
    /// The delegate runs when the host builds its configuration. Later sources override earlier
    /// ones for the same key, so the call order below sets priority.
    /// </summary>
    public static void LoadConfigureAppConfiguration(
        this IHostBuilder hostBuilder,
        QuantumApplicationBuildContext quantumApplicationBuildContext
    )
    {
        hostBuilder.ConfigureAppConfiguration(
            (
                HostBuilderContext builderContext,
                IConfigurationBuilder configurationBuilder
            ) =>
            {
                var logger = quantumApplicationBuildContext.BootstrapLogger;
                logger.LogInformation("Application Configuration(IConfiguration) init...");
                //启动时, 可根据环境加载不同补充文件配置
                if (builderContext.HostingEnvironment.IsRunningInK8s())
                {
                    // Only one of the k8s and docker files is ever added, and the k8s check wins
                    // because it runs first.
                    configurationBuilder.AddJsonFile(
                        $"appsettings.k8s.json",
                        optional: true,
                        reloadOnChange: false
                    );
                }
                else if (builderContext.HostingEnvironment.IsRunningInContainer())
                {
                    configurationBuilder.AddJsonFile(
                        $"appsettings.docker.json",
                        optional: true,
                        reloadOnChange: false
                    );
                }


                //注意: 后面的文件配置会覆盖前面的配置(key相同)
                configurationBuilder.AddJsonFile(
                    $"custsettings.json",
                    optional: true,
                    reloadOnChange: false
                );
                // This is skipped when no host config has been published or when its TTID is
                // empty. A match also republishes the same object under the customize singleton.
                if (Singleton<IQuantumAppHostConfig>.Instance
                            is IQuantumCustmizeAppHostConfig configurator
                            && !string.IsNullOrEmpty(configurator.TTID))
                {
                    Singleton<IQuantumCustmizeAppHostConfig>.Instance= configurator;
                    configurationBuilder.AddJsonFile(
                        $"custsettings.{configurator.TTID}.json",
                        optional: true,
                        reloadOnChange: false
                    );
                }

                // With EnvironmentName "Production" this adds custsettings.Production.json, which
                // overrides the TTID file.
                configurationBuilder
                    .AddJsonFile(
                        $"custsettings.{builderContext.HostingEnvironment.EnvironmentName}.json",
                        optional: true,
                        reloadOnChange: false
                    );


                // These are added last, so their keys win over every file above.
                configurationBuilder // 最高优先级配置文件
                    .AddJsonFile("appsettings.runtime.json", optional: true, reloadOnChange: false)
                    .AddJsonFile("custsettings.runtime.json", optional: true, reloadOnChange: false);

                logger.LogInformation("Application Configuration(IConfiguration) init completed");
            }
        );
    }

    public static IQuantumAppHostConfig
        ConfigureQuantumAppHostConfig<TQuantumAppHostConfig>(
            this IHostBuilder hostBuilder,
            QuantumApplicationBuildContext quantumApplicationBuildContext
        )
        where TQuantumAppHostConfig : IQuantumAppHostConfig
    {
        IQuantumAppHostConfig appConfig = null;
        var appConfigType = typeof(TQuantumAppHostConfig);
        // A concrete class is built directly through its parameterless constructor. An interface
        // or abstract type falls back to scanning for implementations.
        if (appConfigType.IsClass && !appConfigType.IsAbstract)
        {
            appConfig = (IQuantumAppHostConfig)Activator.CreateInstance(appConfigType);
        }
        else
        {
            var appConfigTypes = Singleton<ITypeFinder>.Instance
                .FindClassesOfType<IQuantumAppHostConfig>(true)?.ToList();
            // A null or empty result gives the not-found error. Two or more matches give an error
            // listing each full name.
            if (appConfigTypes?.Count != 1)
            {
                if (appConfigTypes?.Any() != true)
                {
                    throw new Exception($"未找到{nameof(IQuantumAppHostConfig)}");
                }

                throw new Exception($"找到多个{nameof(IQuantumAppHostConfig)}," +
                                    $"[{string.Join(",", appConfigTypes.Select(x => x.FullName))}]," +
                                    $" 请指定唯一的AppConfig");
            }

            // `Single` cannot throw here because the count was just checked to be exactly one.
            appConfig = (IQuantumAppHostConfig)Activator.CreateInstance(appConfigTypes.Single());
        }

        // Both branches cast the result of `CreateInstance`, so this guard covers a null instance.
        if (appConfig == null)
        {
            throw new Exception($"{appConfigType}初始化失败");
        }

        // This is published so the configuration callback can see it when it runs later.
        Singleton<IQuantumAppHostConfig>.Instance = appConfig;

        return appConfig;
    }
}
