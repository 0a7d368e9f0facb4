namespace Quantum.Framework.Infrastructure;

/// <summary>
/// 进程内单例容器
/// </summary>
public class Singleton<T>
{
    public static T Instance { get; set; }
}
