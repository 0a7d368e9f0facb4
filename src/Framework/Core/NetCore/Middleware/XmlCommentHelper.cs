/*
 * Reads XML documentation comments for methods and types at run time. On first use, every .xml
 * file under the application base directory is loaded and indexed by the assembly name it
 * declares. A lookup then builds the member's key string: M: or T: plus the namespace-qualified
 * name and, for methods, the parameter types. It finds the matching member element in that
 * assembly's document and returns the summary, returns or named param text with its lines trimmed.
 * When nothing is found, the member name or the requested node name is returned instead.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
namespace Quantum.Framework.Core.NetCore.Middleware
{
    /// <summary>
    /// Xml comment helper
    /// </summary>
    internal static class XmlCommentHelper
    {
        /// <summary>
        /// Get the xml comment
        /// </summary>
        /// <param name="describe">The MemberInfo to want to get xml comment</param>
        /// <param name="nodeName">The xml node name, summary/param/returns</param>
        /// <returns></returns>
        public static string GetXmlCommentDescribe(this MemberInfo describe, string nodeName = "summary")
        {
            // Only MethodInfo and Type are supported; properties, fields and other members throw
            // ArgumentException.
            string xmlDescribe = describe switch
            {
                MethodInfo method => GetXmlCommentDescribeForMethodInfo(method, nodeName),
                Type type => GetXmlCommentDescribeForType(type, nodeName),
                _ => throw new ArgumentException("describe,获取注释信息失败！！不支持" + describe.GetType().FullName + "的类型获取注释信息！！"),
            };
            // When no text is found, summary and returns fall back to the member's Name, and any
            // other node name is returned as is, e.g. a missing param "id" yields "id".
            if (string.IsNullOrEmpty(xmlDescribe) && describe != null)
            {
                switch (nodeName.ToLower())
                {
                    case "summary":
                    case "returns":
                        xmlDescribe = describe.Name;
                        break;

                    default:
                        xmlDescribe = nodeName;
                        break;
                }
            }
            return xmlDescribe;
        }

        private static string GetXmlCommentDescribeForMethodInfo(MethodInfo method, string nodeName = "summary")
        {
            string _assemblyName = GetAssemblyName(method.DeclaringType);
            string _key = GetXmlCommentKey(method);
            return GetXmlCommentDescribeByAssemblyName(_assemblyName, _key, nodeName);
        }

        private static string GetXmlCommentDescribeForType(Type type, string nodeName = "summary")
        {
            return GetXmlCommentDescribeByAssemblyName(GetAssemblyName(type), GetXmlCommentKey(type), nodeName);
        }

        /// <summary>
        /// Loaded once, on the first lookup, by scanning all subdirectories of the base directory;
        /// later lookups only read this dictionary.
        /// </summary>
        static Lazy<ConcurrentDictionary<string, XDocument>> _XmlDocuments = new Lazy<ConcurrentDictionary<string, XDocument>>(() =>
        {
            var dic = new ConcurrentDictionary<string, XDocument>();

            var baseDirectory = AppContext.BaseDirectory;
            foreach (var file in Directory.GetFiles(baseDirectory, "*.xml", SearchOption.AllDirectories))
            {
                var xDocument = XDocument.Load(file);

                string assemblyName = xDocument.Element("doc")?.Element("assembly")?.Element("name")?.Value;
                if (!string.IsNullOrEmpty(assemblyName))
                {
                    // Files without a doc/assembly/name element are skipped, and TryAdd keeps the
                    // first file found for an assembly name, so later files with the same name are
                    // ignored.
                    dic.TryAdd(assemblyName, xDocument);
                }
            }
            return dic;
        });

        private static string GetXmlCommentDescribeByAssemblyName(string assemblyName, string key, string nodeName = "summary")
        {
            if (!string.IsNullOrEmpty(assemblyName))
            {
                if (_XmlDocuments.Value.TryGetValue(assemblyName, out XDocument xmlDoc))
                {
                    // Linear scan for the member whose name attribute equals the built key
                    // exactly, so any difference in the key format means no match.
                    var member = xmlDoc.Element("doc")?.Element("members")?.Elements("member")?.FirstOrDefault(node => node.Attribute("name")?.Value == key);
                    if (member != null)
                    {
                        // summary and returns read the child element of that name; any other
                        // nodeName is matched against the name attribute of the param elements.
                        switch (nodeName.ToLower())
                        {
                            case "summary":
                            case "returns":
                                member = member.Element(nodeName.ToLower());
                                break;

                            default:
                                member = member.Elements("param")
                                    .FirstOrDefault(ele => ele.Attribute("name")?.Value == nodeName);
                                break;
                        }
                        var result = member?.Value;
                        if (!string.IsNullOrEmpty(result))
                        {
                            // Trims each line, drops blank ones and rejoins them with \n, e.g. "\n
                            // Gets x\n    " becomes "Gets x".
                            result = string.Join('\n',
                                                 result.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(x => x.Trim())
                                                     .Where(x => !string.IsNullOrWhiteSpace(x)));
                        }

                        // This is null when the member exists but lacks the requested node; the
                        // caller treats null and empty alike.
                        return result;
                    }
                }
            }

            return string.Empty;
        }
        private static string GetAssemblyName(Type type)
        {
            // A null type gives a null name, which makes the lookup return an empty string.
            return type?.Assembly.GetName().Name;
        }
        private static string GetXmlCommentKey(this MethodInfo method)
        {
            string _prefix = "M:";
            // Generic parameters become a backtick plus their position, e.g. `0; other parameter
            // types are written with their generic arguments expanded.
            string _params = string.Join(",", method.GetParameters().Select(p => p.ParameterType.IsGenericParameter ? $"`{p.ParameterType.GenericParameterPosition}" : GetTypeQualifiedFormatKey(p.ParameterType, true)));
            // e.g. Foo(int, List<string>) on N.C gives
            // M:N.C.Foo(System.Int32,System.Collections.Generic.List{System.String}).
            return $"{_prefix}{GetTypeQualifiedFormatKey(method.DeclaringType)}.{method.Name}({_params})";
        }
        private static string GetXmlCommentKey(this Type type)
        {
            return "T:" + GetTypeQualifiedFormatKey(type);
        }
        /// <summary>
        /// 类型限定的格式化键
        /// </summary>
        private static string GetTypeQualifiedFormatKey(Type type, bool expandGenericArgs = false)
        {
            // Arrays recurse on the element type and append [], e.g. string[] gives
            // System.String[].
            if (type.IsArray)
            {
                return $"{GetTypeQualifiedFormatKey(type.GetElementType(), expandGenericArgs)}[]";
            }

            StringBuilder key = new StringBuilder();
            if (!string.IsNullOrEmpty(type.Namespace))
            {
                key.Append($"{type.Namespace}.");
            }

            // Enclosing type names come between the namespace and the name, e.g. Inner nested in
            // Outer in namespace N gives N.Outer.Inner.
            if (type.IsNested)
            {
                key.Append($"{string.Join(".", GetNestedTypeNames(type))}.");
            }
            // With expansion, List<string> gives System.Collections.Generic.List{System.String};
            // without it, the raw Name such as List`1 is used.
            if (type.IsConstructedGenericType && expandGenericArgs)
            {
                var typeName = type.Name.Split('`').First();
                key.Append(typeName);
                //展开泛型类型参数
                var genericArgsNames = type.GetGenericArguments().Select(t => t.IsGenericParameter ? $"`{t.GenericParameterPosition}" : GetTypeQualifiedFormatKey(t, expandGenericArgs: true));
                key.Append($"{{{string.Join(",", genericArgsNames)}}}");
            }
            else
            {
                key.Append(type.Name);
            }

            return key.ToString();
        }
        /// <summary>
        /// 递归读取所有嵌套的定义类型的名称
        /// </summary>
        private static IEnumerable<string> GetNestedTypeNames(Type type)
        {
            // Recurses up the declaring chain before yielding, so names come outermost first, e.g.
            // C nested in B nested in A yields A then B.
            if (type.IsNested)
            {
                if (type.DeclaringType == null)
                {
                    yield break;
                }

                foreach (var declaringType in GetNestedTypeNames(type.DeclaringType))
                {
                    yield return declaringType;
                }

                yield return type.DeclaringType.Name;
            }
        }
    }
}
