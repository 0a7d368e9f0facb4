using Microsoft.Extensions.Configuration;
using Quantum.Framework.Core.StandardLib.CommonModels;

namespace Quantum.FrameWorkCore.BaseClass;

/// <summary>
/// The "DbInfos" list of appsettings, found by name (case-insensitive); an unknown name gives null.
/// </summary>
public class DbInfos
{
    private readonly List<DbInfo> _dbInfos;

    public DbInfos(IConfiguration config)
    {
        _dbInfos = config.GetSection("DbInfos").Get<List<DbInfo>>() ?? new List<DbInfo>();
    }

    public DbInfo this[string name] => _dbInfos.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
}
