/*
 * Finds classes assignable to a given type in the loaded assemblies. Constructing
 * AppDomainTypeFinder first loads the program directory's Quantum.* and SCM.* assemblies that are
 * not loaded yet, so later searches see them; each search then scans every loaded, non-dynamic
 * assembly again.
 */
using System.Reflection;

namespace Quantum.Framework.Infrastructure.TypeFinders;

/// <summary>
/// 类型查找
/// </summary>
public interface ITypeFinder
{
    IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true);

    IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true);
}

/// <summary>
/// 在当前应用程序域及程序目录的 Quantum.* / SCM.* 程序集中查找类型
/// </summary>
public class AppDomainTypeFinder : ITypeFinder
{
    /// <summary>
    /// The Quantum.* / SCM.* assemblies of the program directory are loaded once, when the finder is made.
    /// </summary>
    public AppDomainTypeFinder()
    {
        // StartsWith with no comparison argument is case-sensitive, so a file named
        // "quantum.x.dll" is not loaded.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                     .Where(f => Path.GetFileName(f).StartsWith("Quantum.") || Path.GetFileName(f).StartsWith("SCM.")))
        {
            var name = AssemblyName.GetAssemblyName(file);
            // An assembly matching one already loaded is skipped, so the same assembly is not
            // loaded twice.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name)))
            {
                Assembly.LoadFrom(file);
            }
        }
    }

    public IEnumerable<Type> FindClassesOfType<T>(bool onlyConcreteClasses = true)
    {
        return FindClassesOfType(typeof(T), onlyConcreteClasses);
    }

    public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, bool onlyConcreteClasses = true)
    {
        // Interfaces and structs are never returned; abstract classes are returned only when
        // onlyConcreteClasses is false, and generic type definitions can be included.
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(GetTypes)
            .Where(t => assignTypeFrom.IsAssignableFrom(t) && t.IsClass && (!onlyConcreteClasses || !t.IsAbstract))
            .ToList();
    }

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // An assembly whose types partly fail to load still contributes the types that did
            // load.
            return ex.Types.Where(t => t != null);
        }
    }
}
