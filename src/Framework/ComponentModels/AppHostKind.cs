namespace Quantum.Framework.ComponentModels;

/// <summary>
/// 宿主类型
/// </summary>
public enum AppHostKind
{
    WebMvc,
    WebApi,
    OpenApi
}
