/*
 * Newtonsoft converter used only for reading int and int? values; writing falls back to the
 * serializer's default.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Quantum.Framework.Core.StandardLib.JsonEx
{
    /// <summary>
    /// 整数读取时也接受数字文本("12")与空文本(int?为null)
    /// </summary>
    public class IntJsonConvert : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int) || objectType == typeof(int?);
        }

        /// <summary>
        /// With CanWrite false, Newtonsoft writes these values itself and never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Blank or null input gives null for int? and throws with the JSON path for int.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || (reader.TokenType == JsonToken.String && string.IsNullOrWhiteSpace((string)reader.Value)))
            {
                if (objectType == typeof(int))
                {
                    throw new JsonSerializationException($"不能把空值转换为整数: {reader.Path}");
                }
                return null;
            }
            // The string "12" gives 12; an integer token arrives as a long and is converted, and a
            // value outside the int range throws OverflowException; a float token such as 2.5 is
            // rounded to even, giving 2; text such as "1.5" throws FormatException.
            return Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
