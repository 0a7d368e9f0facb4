/*
 * Wraps Newtonsoft.Json with static settings built once and shared by every call; both settings
 * objects add the framework's DateTime and int converters. The second one also swaps in
 * IgnoreDataContractResolver, which is used only by IgnoreDataContractDeserialize.
 */
using Newtonsoft.Json;
using Quantum.Framework.Core.StandardLib.JsonEx;
using System;

namespace Quantum.FrameWorkCore.JsonEx
{
    /// <summary>
    /// 框架的JSON读写: 日期为 "yyyy-MM-dd HH:mm:ss", 整数接受数字文本
    /// </summary>
    public static class JsonConvert
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Converters = { new DateTimeJsonConvert(), new IntJsonConvert() }
        };

        /// <summary>
        /// The converter list is the same as in _settings, so only the contract resolver differs;
        /// keep the two lists in step.
        /// </summary>
        private static readonly JsonSerializerSettings _ignoreDataContractSettings = new JsonSerializerSettings
        {
            ContractResolver = new IgnoreDataContractResolver(),
            Converters = { new DateTimeJsonConvert(), new IntJsonConvert() }
        };

        public static T DeserializeObject<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, _settings);
        }

        /// <summary>
        /// 按声明的属性名反序列化, 不理会[DataContract]/[DataMember]
        /// </summary>
        public static object IgnoreDataContractDeserialize(string json, Type type)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(json, type, _ignoreDataContractSettings);
        }

        /// <summary>
        /// This is an extension on any object, so it can be called on null, which Newtonsoft writes
        /// as "null".
        /// </summary>
        public static string JsonSerializer(this object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, _settings);
        }
    }
}
