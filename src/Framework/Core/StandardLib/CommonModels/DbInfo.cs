namespace Quantum.Framework.Core.StandardLib.CommonModels;

/// <summary>
/// One entry of the "DbInfos" list in appsettings, found by its name.
/// </summary>
public class DbInfo
{
    public string Name { get; set; }
}
