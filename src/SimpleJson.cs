namespace DalneTro
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text.Json;

    /// <summary>
    /// A JSON object as SimpleJson parses and writes it. It derives from Dictionary so that a
    /// parsed object casts to Dictionary&lt;string, object&gt;.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class JsonObject : Dictionary<string, object>
    {
        public override string ToString()
        {
            return SimpleJson.SerializeObject(this) ?? string.Empty;
        }
    }

    /// <summary>
    /// Writes and parses JSON through System.Text.Json. Parsed objects become JsonObject, arrays
    /// JsonArray, whole numbers long and other numbers double.
    /// </summary>
    internal static class SimpleJson
    {
        public static string SerializeObject(object json)
        {
            return JsonSerializer.Serialize(json);
        }

        public static object DeserializeObject(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return ToObject(document.RootElement);
            }
        }

        /// <summary>
        /// Fills the public properties of T whose names match the JSON's keys exactly.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonObject jsonObject = new JsonObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        jsonObject[property.Name] = ToObject(property.Value);
                    }
                    return jsonObject;
                case JsonValueKind.Array:
                    JsonArray jsonArray = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        jsonArray.Add(ToObject(item));
                    }
                    return jsonArray;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long whole;
                    return element.TryGetInt64(out whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
