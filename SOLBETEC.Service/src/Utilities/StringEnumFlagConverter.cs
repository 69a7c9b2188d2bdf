/*
 * Serializes flag enums as a JSON array of names instead of one comma-joined string, and reads
 * either form back. Both directions reuse StringEnumConverter: WriteJson splits the base's output
 * on ", ". ReadJson joins an array's names with that same separator before handing them to the
 * base.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SOLBETEC.Service.Utilities
{
    internal sealed class StringEnumFlagConverter : StringEnumConverter
    {
        private const string Separator = ", ";

        /// <summary>
        /// Integer values stay allowed, so numeric JSON still deserializes.
        /// </summary>
        public StringEnumFlagConverter(NamingStrategy namingStrategy) : base(namingStrategy, allowIntegerValues: true)
        {
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            string valueString;

            using (JTokenWriter tokenWriter = new JTokenWriter())
            {
                // The base writes into a token first, so its joined name string can be split
                // before anything reaches the real writer.
                base.WriteJson(tokenWriter, value, serializer);
                tokenWriter.Flush();

                valueString = tokenWriter.Token.Value<string>();
            }

            if (valueString == null)
            {
                writer.WriteNull();
                return;
            }

            string[] values = valueString.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).ToArray();

            // A single flag stays a plain string, so A gives "A". A|B, which the base writes as
            // "A, B", becomes ["A","B"].
            if (values.Length == 1)
            {
                writer.WriteValue(values[0]);
            }
            else
            {
                writer.WriteStartArray();

                foreach (string enumValue in values)
                    writer.WriteValue(enumValue);

                writer.WriteEndArray();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // An array such as ["A","B"] is rebuilt as "A, B" and parsed by the base as A|B.
            if (reader.TokenType == JsonToken.StartArray)
            {
                // Moves past StartArray onto the first element; the loop then stops at the first
                // token that isn't a string.
                reader.Read();

                StringBuilder stringBuilder = new StringBuilder();

                while (reader.TokenType == JsonToken.String)
                {
                    stringBuilder.AppendFormat("{0}{1}", reader.Value, Separator);
                    reader.Read();
                }

                // Drops the separator appended after the last name. The reader stays on the
                // array's end, the last token of this value.
                if (stringBuilder.Length == 0)
                    stringBuilder.Append(0); // An empty array sets no flag.
                else
                    stringBuilder.Length -= Separator.Length;

                using (JTokenReader jTokenReader = new JTokenReader(stringBuilder.ToString()))
                {
                    // The base expects the reader to sit on the value, so one Read moves onto the
                    // single string token.
                    jTokenReader.Read();

                    return base.ReadJson(jTokenReader, objectType, existingValue, serializer);
                }
            }

            // An empty or whitespace string leaves the target's existing value unchanged.
            if (reader.TokenType == JsonToken.String && string.IsNullOrWhiteSpace(reader.Value.ToString()))
                return existingValue;

            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }
}
