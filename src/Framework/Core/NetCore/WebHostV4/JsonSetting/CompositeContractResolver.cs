/*
 * Newtonsoft contract resolver that the OpenApi host kind installs, keeping property names exactly
 * as declared.
 */
using Newtonsoft.Json.Serialization;

namespace Quantum.Framework.Core.NetCore.WebHostV4.JsonSetting
{
    /// <summary>
    /// OpenApi模式的解析器: 名称一律保持声明的大小写(不转camelCase), [DataMember(Name)]仍然有效
    /// </summary>
    public class CompositeContractResolver : DefaultContractResolver
    {
        public CompositeContractResolver()
        {
            // DefaultNamingStrategy returns names unchanged, so a property OrderNo is written as
            // OrderNo rather than orderNo.
            NamingStrategy = new DefaultNamingStrategy();
        }
    }
}
