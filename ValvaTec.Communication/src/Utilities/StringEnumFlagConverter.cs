using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ValvaTec.Communication.Utilities
{
	/// <summary>
	/// A JSON converter that allows bitwise [flag] enum properties to be converted to and from JSON
	/// Will serialize enums as an array of selected values
	/// </summary>
	internal sealed class StringEnumFlagConverter : StringEnumConverter
	{
		private const string Separator = ", ";

		public StringEnumFlagConverter(NamingStrategy namingStrategy, bool allowIntegerValues = true) : base(namingStrategy, allowIntegerValues) { }

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			string selectedValues;
			using (var jsonWriter = new JTokenWriter())
			{
				base.WriteJson(jsonWriter, value, serializer);
				jsonWriter.Flush();
				// The base converter writes several flags as one comma-joined string, for example
				// "a, b", which is then split below.
				selectedValues = jsonWriter.Token.Value<string>();
			}

			// No enums are selected, write null
			if (selectedValues == null)
			{
				writer.WriteNull();
				return;
			}

			var values = selectedValues.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).ToArray();

			// Only one enum selected, write it as a normal value
			if (values.Count() == 1)
			{
				writer.WriteValue(values[0]);
				return;
			}

			// Multiple values selected, write an array of enum values
			writer.WriteStartArray();
			foreach (var v in values)
			{
				writer.WriteValue(v);
			}

			writer.WriteEndArray();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
            // An array such as ["a","b"] is joined back into "a, b" so the base converter can
            // parse the combined flags.
            if (reader.TokenType == JsonToken.StartArray)
			{
				// Read the starting bracket
				reader.Read();
				var sb = new StringBuilder();
				while (reader.TokenType == JsonToken.String)
				{
					sb.AppendFormat("{0}{1}", reader.Value, Separator);
					reader.Read();
				}

				// Chop off the trailing separator
				sb.Length -= Separator.Length;

				// Read the ending bracket
				reader.Read();

				using var jsonReader = new JTokenReader(sb.ToString());
				jsonReader.Read();

				return ReadJsonWithBaseConverter(jsonReader);
			}

			// Nullable types pass null values into here to differentiate them from non-nullable types.
			// If it's a null value, use whatever the existing value is
            if (reader.TokenType == JsonToken.String && string.IsNullOrWhiteSpace(reader.Value.ToString()))
            {
                return existingValue;
            }

            return ReadJsonWithBaseConverter(reader);
			
			object ReadJsonWithBaseConverter(JsonReader baseReader)
            {
                try
	            {
		            return base.ReadJson(baseReader, objectType, existingValue, serializer);
                }
                catch (JsonSerializationException) when (objectType.GetTypeInfo().IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Nullable<>))
	            {
		            return null;
	            }
            }
		}
	}
}
