namespace Quantum.Framework.Core.ConfigAndServiceCenterByNacos;

/// <summary>
/// The listener that StandardTool adds to the config center for the QuantumConfig; it is added
/// once per process.
/// </summary>
public class QuantumConfigChangeLisener
{
    private static volatile bool _isLisened;

    public QuantumConfigChangeLisener()
    {
        _isLisened = true;
    }

    public static bool IsLisened() => _isLisened;
}
