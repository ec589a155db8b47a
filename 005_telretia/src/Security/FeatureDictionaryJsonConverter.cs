/*
 * Reads the server's "features" value into a name → enabled map. The server may send an object
 * mapping each feature name to a flag ("1", 1, true …) or an array of the enabled names; null or
 * any other shape gives an empty map. Feature names compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace telretia.Security
{
    internal sealed class FeatureDictionaryJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Dictionary<string, bool>);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            JToken token = JToken.Load(reader);

            if (token is JObject map)
            {
                foreach (JProperty property in map.Properties())
                {
                    if (!string.IsNullOrWhiteSpace(property.Name))
                        result[property.Name.Trim()] = IsEnabled(property.Value);
                }
            }
            else if (token is JArray names)
            {
                foreach (JToken name in names)
                {
                    if (name.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)name))
                        result[((string)name).Trim()] = true;
                }
            }

            return result;
        }

        private static bool IsEnabled(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                    return (long)value != 0;
                case JTokenType.Float:
                    return (double)value != 0;
                case JTokenType.String:
                    string text = ((string)value).Trim();
                    if (bool.TryParse(text, out bool flag))
                        return flag;
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) && number != 0;
                default:
                    return false;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value as Dictionary<string, bool>);
        }
    }
}
