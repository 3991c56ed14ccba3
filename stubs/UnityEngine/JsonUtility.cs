// Stand-in for the Unity engine's JsonUtility, handed on to System.Text.Json with public fields.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }
}
