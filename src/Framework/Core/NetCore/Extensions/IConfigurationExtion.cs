/*
 * Adds an IConfiguration check that is true whenever the ElasticApm:ServerUrl section has a
 * non-null value.
 */
using Microsoft.Extensions.Configuration;

namespace Quantum.Framework.Core.NetCore.Extensions;

public static class IConfigurationExtion
{
    public static bool HasElasticApmEnabled(this IConfiguration config)
    {
        return config.GetSection("ElasticApm:ServerUrl").Value != null;
    }
}
