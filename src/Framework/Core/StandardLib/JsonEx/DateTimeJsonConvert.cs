/*
 * Newtonsoft converter for DateTime and DateTime? values, registered among the MVC JSON converters
 * by the build options.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Quantum.Framework.Core.StandardLib.JsonEx
{
    /// <summary>
    /// 日期写为 "yyyy-MM-dd HH:mm:ss"; 读取时接受任何可解析的日期文本, 空文本为null
    /// </summary>
    public class DateTimeJsonConvert : JsonConverter
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        /// <summary>
        /// Blank or null input gives null for DateTime?; a non-nullable DateTime cannot hold null,
        /// so that case throws with the JSON path so the failing field can be found.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || (reader.TokenType == JsonToken.String && string.IsNullOrWhiteSpace((string)reader.Value)))
            {
                if (objectType == typeof(DateTime))
                {
                    throw new JsonSerializationException($"不能把空值转换为日期: {reader.Path}");
                }
                return null;
            }
            if (reader.TokenType == JsonToken.Date)
            {
                // A reader that has already parsed the token as a date may hand back a
                // DateTimeOffset, which is turned into local time; otherwise the boxed DateTime is
                // returned as it is.
                return reader.Value is DateTimeOffset offset ? offset.LocalDateTime : (DateTime)reader.Value;
            }
            // Any other token is turned into text and parsed with the invariant culture; text that
            // does not parse makes DateTime.Parse throw FormatException.
            return DateTime.Parse(reader.Value.ToString(), CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // A boxed DateTime? arrives as a plain DateTime or as null, so this cast covers both
            // declared types; DateTime.Kind is ignored and the value is written as it stands.
            writer.WriteValue(((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture));
        }
    }
}
