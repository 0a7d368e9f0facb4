using System.Reflection;
using Quantum.Framework.Infrastructure.TypeFinders;

namespace Quantum.Framework.Core.StandardLib.Utility;

/// <summary>
/// Finds types and assemblies of the running application.
/// </summary>
public static class ReflectionHelper
{
    /// <summary>
    /// The contract assemblies are the SCM.*.dll files beside the program (their xml comments are
    /// the SCM.*.xml files that Swagger reads).
    /// </summary>
    public static IEnumerable<Assembly> GetContractAssemblys()
    {
        var baseDirectory = AppContext.BaseDirectory;
        foreach (var file in Directory.GetFiles(baseDirectory, "SCM.*.dll"))
        {
            yield return Assembly.LoadFrom(file);
        }
    }

    /// <summary>
    /// Every concrete, non-generic class of the program's assemblies (those the type finder
    /// loads, the contract assemblies among them) that can be assigned to T.
    /// </summary>
    public static List<Type> GetAssignableFrom<T>()
    {
        return Singleton<ITypeFinder>.Instance.FindClassesOfType<T>().Where(t => !t.IsGenericTypeDefinition).ToList();
    }
}
