/*
 * Newtonsoft contract resolver that ignores data contract attributes, so every public member is
 * serialized under its declared name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Quantum.Framework.Core.StandardLib.JsonEx
{
    /// <summary>
    /// 不理会[DataContract]/[DataMember]: 所有公开成员都参与, 名称用声明的名称
    /// </summary>
    public class IgnoreDataContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // OptOut is passed whatever mode the type asks for, so a [DataContract] type no longer
            // limits output to its [DataMember] members.
            var properties = base.CreateProperties(type, MemberSerialization.OptOut);
            foreach (var property in properties)
            {
                // This overwrites any name taken from [DataMember(Name)] or [JsonProperty], so a
                // member OrderNo is always written as OrderNo.
                property.PropertyName = property.UnderlyingName;
            }
            return properties;
        }
    }
}
