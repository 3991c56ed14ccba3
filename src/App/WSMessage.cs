/*
 * Defines the JSON message shapes exchanged over the WebSocket, plus a small hand-rolled parser
 * for them. Incoming text is read twice. ParseType deserializes only the type header with
 * JsonUtility. ParsePayload then cuts the raw text after the first "payload" key out of the string
 * and deserializes that slice into the requested payload class. WSOutMessage stamps outgoing
 * messages with a Unix millisecond timestamp, and the payload classes are flat field holders whose
 * names match the JSON keys.
 */
using System;
using UnityEngine;

namespace DigitalHuman.App
{
    [Serializable]
    public class WSMessageHeader
    {
        public string type;
        public long ts;
    }

    public static class WSMessageParser
    {
        public static string ParseType(string json)
        {
            var h = JsonUtility.FromJson<WSMessageHeader>(json);
            // Returns an empty string rather than null when the header or its type field is null.
            return h?.type ?? "";
        }

        public static T ParsePayload<T>(string json)
        {
            // The search is purely textual: it matches the first occurrence of the quoted key
            // anywhere in the text.
            int pStart = json.IndexOf("\"payload\"");
            if (pStart < 0) return default;
            int colon = json.IndexOf(':', pStart);
            if (colon < 0) return default;
            int start = colon + 1;
            while (start < json.Length && json[start] == ' ') start++;
            // Returns default when nothing but spaces follows the colon.
            if (start >= json.Length) return default;

            string sub;
            if (json[start] == '{')
            {
                // Brace depth counting finds the matching close brace; braces inside string values
                // are skipped.
                int depth = 0;
                int end = start;
                bool inString = false;
                for (; end < json.Length; end++)
                {
                    // Inside a string, a backslash skips the escaped character, so an escaped
                    // quote does not end the string.
                    if (inString) { if (json[end] == '\\') end++; else if (json[end] == '"') inString = false; }
                    else if (json[end] == '"') inString = true;
                    else if (json[end] == '{') depth++;
                    else if (json[end] == '}') { depth--; if (depth == 0) { end++; break; } }
                }
                // For "payload":{"a":{"b":1}} the depth goes 1, 2, 1, 0 and the slice is
                // {"a":{"b":1}}. If the braces never balance, end reaches json.Length and the
                // slice takes the rest of the text.
                sub = json.Substring(start, end - start);
            }
            else
            {
                // A non-object value ends at the next comma or closing brace and is trimmed of
                // surrounding whitespace.
                int commaOrBrace = json.IndexOfAny(new[] { ',', '}' }, start);
                if (commaOrBrace < 0) commaOrBrace = json.Length;
                sub = json.Substring(start, commaOrBrace - start).Trim();
            }
            return JsonUtility.FromJson<T>(sub);
        }
    }

    [Serializable]
    public class WSOutMessage
    {
        public string type;
        public object payload;
        public long ts;

        public WSOutMessage(string type, object payload = null)
        {
            this.type = type;
            // A null payload is replaced by an empty anonymous object, so the field is never null
            // after construction.
            this.payload = payload ?? new { };
            this.ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    [Serializable] public class StartTalkingPayload { public string audio_b64; public string text; }
    [Serializable] public class TalkingBeginPayload { public int sample_rate; public int channels; public string text; }
    [Serializable] public class AudioChunkPayload { public string pcm_b64; }
    [Serializable] public class SetExpressionPayload { public string name; public float weight; public float duration; }
    [Serializable] public class PlayAnimationPayload { public string name; }
    [Serializable] public class LoadAvatarPayload { public string vrm_path; }
    [Serializable] public class LoadAvatarDataPayload { public string vrm_b64; }
    [Serializable] public class DanceBpmPayload { public float bpm; }
    [Serializable] public class SetPositionPayload { public int x; public int y; }
    [Serializable] public class SetScalePayload { public float scale; }
    [Serializable] public class ReadyPayload { public string version; }
    [Serializable] public class AvatarClickedPayload { public string part; }
}
