namespace Quantum.Framework.Core.IConfigAndServicesCenter;

/// <summary>
/// A naming service (service registry): the instances of the registered services.
/// </summary>
public interface IQtNamingServiceCenter
{
    Task<List<QtServiceInstance>> GetAllInstance(int count);

    Task<QtServiceInstance> GetOneHealthyInstance(string serviceName);
}

public class QtServiceInstance
{
    public string ServiceName { get; set; }
    public string Ip { get; set; }
    public int Port { get; set; }
}
