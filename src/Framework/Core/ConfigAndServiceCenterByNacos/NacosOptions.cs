namespace Quantum.Framework.Core.ConfigAndServiceCenterByNacos;

/// <summary>
/// Whether the Nacos naming and config center is in use. This version registers no naming or
/// config center, so it stays false unless a registration of one turns it on.
/// </summary>
public static class NacosOptions
{
    public static bool IsEnabled { get; set; }
}
