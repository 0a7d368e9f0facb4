using System.Reflection;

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
    /// Every concrete class of the loaded assemblies (and of the contract assemblies) that can be
    /// assigned to T.
    /// </summary>
    public static List<Type> GetAssignableFrom<T>()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Concat(GetContractAssemblys()).Distinct();
        var baseType = typeof(T);
        var types = new List<Type>();
        foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
        {
            Type[] assemblyTypes;
            try
            {
                assemblyTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                assemblyTypes = ex.Types.Where(t => t != null).ToArray();
            }
            types.AddRange(assemblyTypes.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && baseType.IsAssignableFrom(t)));
        }
        return types;
    }
}
