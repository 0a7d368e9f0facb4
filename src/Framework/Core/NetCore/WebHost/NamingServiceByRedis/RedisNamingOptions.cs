/*
 * Declares an options class that adds no members to BaseOptions.
 */
using Quantum.Framework.Core.IConfigAndServicesCenter;

namespace Quantum.Framework.Core.NetCore.WebHost.NamingServiceByRedis
{
    public class RedisNamingOptions : BaseOptions
    {
    }
}
