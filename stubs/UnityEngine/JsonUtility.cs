// Stand-in for the Unity engine's JsonUtility, handed on to System.Text.Json with public fields.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Only a JSON object fills a T; other text gives an empty result.</summary>
        public static T FromJson<T>(string json) =>
            json.TrimStart().StartsWith("{") ? JsonSerializer.Deserialize<T>(json, options) : default;

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }
}
