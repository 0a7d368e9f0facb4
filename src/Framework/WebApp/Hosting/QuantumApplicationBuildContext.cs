using Microsoft.Extensions.Logging;

namespace Quantum.Framework.WebApp.Hosting;

/// <summary>
/// 构建HOST的上下文
/// </summary>
public class QuantumApplicationBuildContext
{
    /// <summary>
    /// 容器建立前使用的日志
    /// </summary>
    public ILogger BootstrapLogger { get; set; }

    public string[] Args { get; set; }
}
