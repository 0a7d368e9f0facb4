namespace Quantum.Framework.Core.StandardLib.CommonModels;

/// <summary>
/// One entry of the "DbInfos" list in appsettings: a named database connection.
/// </summary>
public class DbInfo
{
    public string Name { get; set; }
    public string DbType { get; set; }
    public string ConnectionString { get; set; }
}
