using Quantum.Framework.Core.ConfigAndServiceCenterByNacos;

namespace Quantum.Framework.Core.IConfigAndServicesCenter;

/// <summary>
/// A config center: reads a config text by data id and group, and calls a listener when it changes.
/// </summary>
public interface IQtConfigServersCenter
{
    Task<string> Get(string dataId, string groupName);

    void AddListener(string dataId, string groupName, QuantumConfigChangeLisener listener);
}
