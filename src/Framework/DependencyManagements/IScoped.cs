namespace Quantum.Framework.DependencyManagements
{
    /// <summary>
    /// 实现此接口的类按自身类型注册为Scoped服务
    /// </summary>
    public interface IScoped
    {
    }

    /// <summary>
    /// 实现此接口的类按自身类型注册为Singleton服务
    /// </summary>
    public interface ISingleton
    {
    }
}
