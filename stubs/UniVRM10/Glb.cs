// Replacement for UniGLTF: reads the GLB container (12-byte header, JSON chunk, BIN chunk).
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace UniGLTF
{
    /// <summary>
    /// UniGLTF's GltfData carries more, such as the parsed glTF object model; this one keeps only
    /// the path, the JSON as a JsonDocument and the BIN chunk.
    /// </summary>
    public class GltfData
    {
        public GltfData(string targetPath, JsonDocument json, ArraySegment<byte> bin)
        {
            TargetPath = targetPath;
            Json = json;
            Bin = bin;
        }

        public string TargetPath { get; }
        public JsonDocument Json { get; }
        public ArraySegment<byte> Bin { get; }
    }

    public class GlbLowLevelParser
    {
        private const uint Magic = 0x46546C67;     // "glTF"
        private const uint JsonChunk = 0x4E4F534A; // "JSON"
        private const uint BinChunk = 0x004E4942;  // "BIN\0"

        private readonly string path;
        private readonly byte[] bytes;

        public GlbLowLevelParser(string path, byte[] bytes)
        {
            this.path = path;
            this.bytes = bytes;
        }

        public GltfData Parse()
        {
            if (bytes == null || bytes.Length < 12 || ReadUInt(0) != Magic)
            {
                throw new Exception("Not a GLB file");
            }
            uint version = ReadUInt(4);
            if (version != 2)
            {
                throw new Exception("Unsupported GLB version " + version);
            }
            long length = ReadUInt(8);
            if (length > bytes.Length)
            {
                throw new Exception("GLB is truncated: header says " + length + " bytes, got " + bytes.Length);
            }

            JsonDocument json = null;
            var bin = new ArraySegment<byte>(Array.Empty<byte>());
            int pos = 12;
            while (pos + 8 <= length)
            {
                long chunkLength = ReadUInt(pos);
                uint type = ReadUInt(pos + 4);
                pos += 8;
                if (pos + chunkLength > length)
                {
                    throw new Exception("GLB chunk runs past the end of the file");
                }
                if (json == null && type != JsonChunk)
                {
                    throw new Exception("GLB does not start with a JSON chunk");
                }
                if (type == JsonChunk && json == null)
                {
                    json = ParseJson(pos, (int)chunkLength);
                }
                else if (type == BinChunk && bin.Count == 0)
                {
                    bin = new ArraySegment<byte>(bytes, pos, (int)chunkLength);
                }
                pos += (int)chunkLength;
            }
            if (json == null)
            {
                throw new Exception("GLB has no JSON chunk");
            }
            return new GltfData(path, json, bin);
        }

        private uint ReadUInt(int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
        }

        private JsonDocument ParseJson(int offset, int count)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(bytes, offset, count));
            }
            catch (JsonException ex)
            {
                throw new Exception("GLB JSON chunk is not valid JSON: " + ex.Message, ex);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new Exception("GLB JSON chunk is not an object");
            }
            return doc;
        }
    }

    // Lenient lookups into glTF JSON: a missing or mistyped value reads as Undefined / the fallback.
    internal static class GltfJson
    {
        public static JsonElement Get(JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v))
            {
                return v;
            }
            return default;
        }

        public static JsonElement At(JsonElement e, int index)
        {
            if (e.ValueKind == JsonValueKind.Array && index >= 0 && index < e.GetArrayLength())
            {
                return e[index];
            }
            return default;
        }

        public static int Count(JsonElement e)
        {
            return e.ValueKind == JsonValueKind.Array ? e.GetArrayLength() : 0;
        }

        public static int Int(JsonElement e, int fallback)
        {
            return e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v : fallback;
        }

        public static float Float(JsonElement e, float fallback)
        {
            return e.ValueKind == JsonValueKind.Number ? e.GetSingle() : fallback;
        }

        public static string Str(JsonElement e)
        {
            return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }

        // An accessor's FLOAT components, width to an element, read from the BIN chunk.
        public static float[] Floats(JsonElement root, ArraySegment<byte> bin, int accessor, int width)
        {
            JsonElement a = At(Get(root, "accessors"), accessor);
            JsonElement view = At(Get(root, "bufferViews"), Int(Get(a, "bufferView"), -1));
            if (Int(Get(a, "componentType"), 0) != 5126 || view.ValueKind != JsonValueKind.Object)
            {
                return Array.Empty<float>();
            }
            int start = Int(Get(view, "byteOffset"), 0) + Int(Get(a, "byteOffset"), 0);
            int stride = Int(Get(view, "byteStride"), width * 4);
            var values = new float[Int(Get(a, "count"), 0) * width];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BinaryPrimitives.ReadSingleLittleEndian(bin.AsSpan(start + i / width * stride + i % width * 4, 4));
            }
            return values;
        }

        public static string IndexName(string prefix, int index)
        {
            return prefix + index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
