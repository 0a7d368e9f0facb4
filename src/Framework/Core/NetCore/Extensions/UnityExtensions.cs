/*
 * Two extension overloads fetch a service of type T. One takes it from an IWorkContext via Resolve
 * and the other from an IServiceProvider via GetService, and each throws ArgumentNullException
 * when its source is null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Quantum.Framework.Core.NetCore.Extensions;

public static class UnityExtensions
{
    [Obsolete("不推荐使用，请直接使用unity.Resolve方法")]
    public static T CR<T>(this IWorkContext unity, T t)
        where T : class
    {
        if (unity == null) throw new ArgumentNullException(nameof(unity));
        return unity.Resolve<T>();
    }

    [Obsolete("临时过度, 后续直接重命名为GetService")]
    public static T CR<T>(this IServiceProvider unity, T t)
        where T : class
    {
        if (unity == null) throw new ArgumentNullException(nameof(unity));
        // The null-forgiving operator only silences the compiler: if T is not registered,
        // GetService returns null and so does this method.
        return unity.GetService<T>()!;
    }
}
