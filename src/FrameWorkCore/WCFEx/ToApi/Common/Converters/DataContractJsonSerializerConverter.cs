/*
 * A Json.NET converter that hands types marked [DataContract] to DataContractJsonSerializer. Their
 * JSON then follows that serializer's member names and formats, while Json.NET still writes the
 * rest of the document. The constructor flags decide whether the converter takes part in reading,
 * writing or both.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    /// <summary>
    /// 标有[DataContract]的类型(WCF契约)交给DataContractJsonSerializer读写, 与原WCF服务的JSON一致
    /// </summary>
    public class DataContractJsonSerializerConverter : JsonConverter
    {
        private readonly bool _canRead;
        private readonly bool _canWrite;

        public DataContractJsonSerializerConverter(bool canRead, bool canWrite)
        {
            _canRead = canRead;
            _canWrite = canWrite;
        }

        public override bool CanRead => _canRead;

        public override bool CanWrite => _canWrite;

        public override bool CanConvert(Type objectType)
        {
            // Passing false means only an attribute declared on the type itself counts, not one on
            // a base class.
            return objectType.GetCustomAttribute<DataContractAttribute>(false) != null;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // The token is loaded and re-written as compact JSON text so
            // DataContractJsonSerializer can read it from a UTF-8 stream. The settings in
            // serializer play no part in reading the object.
            var json = JToken.Load(reader).ToString(Formatting.None);
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return new DataContractJsonSerializer(objectType).ReadObject(stream);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            using var stream = new MemoryStream();
            new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
            // The output is inserted as raw JSON, so Json.NET adds no escaping or formatting
            // inside it.
            writer.WriteRawValue(Encoding.UTF8.GetString(stream.ToArray()));
        }
    }
}
