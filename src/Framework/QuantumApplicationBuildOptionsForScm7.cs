namespace Quantum.Framework;

/// <summary>
/// 构建HOST框架-SCM项目
/// </summary>
public class QuantumApplicationBuildOptionsForScm7 : QuantumApplicationBuildOptionsForScm7<IQuantumAppHostConfig>
{
}
