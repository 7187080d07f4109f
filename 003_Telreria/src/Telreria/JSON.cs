using Newtonsoft.Json;

namespace Telreria
{
    /// <summary>
    /// JSON as the central host and the key files use it: property names as written, dates in
    /// ISO 8601.
    /// </summary>
    public static class JSON
    {
        public static string Serialize(object? value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T? Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Empty or unreadable text gives the default.
        /// </summary>
        public static T TryDeserialize<T>(string? json, T defaultValue)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return defaultValue;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(json) ?? defaultValue;
            }
            catch (JsonException)
            {
                return defaultValue;
            }
        }

        public static T? TryDeserialize<T>(string? json)
        {
            return TryDeserialize<T?>(json, default);
        }
    }
}
