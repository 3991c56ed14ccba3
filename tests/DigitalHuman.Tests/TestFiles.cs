// Test input files made in code: a small VRM and VRMA (GLB) and a WAV tone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DigitalHuman.Tests
{
    public static class TestFiles
    {
        // Humanoid bones (name, parent index, glTF local x, y); the model faces +Z, its left is +X.
        private static readonly (string Name, int Parent, float X, float Y)[] Body =
        {
            ("Hips", -1, 0f, 0.9f), ("Spine", 0, 0f, 0.1f), ("Chest", 1, 0f, 0.15f), ("Neck", 2, 0f, 0.2f), ("Head", 3, 0f, 0.15f),
            ("LeftShoulder", 2, 0.05f, 0.15f), ("LeftUpperArm", 5, 0.1f, 0f), ("LeftLowerArm", 6, 0.25f, 0f), ("LeftHand", 7, 0.25f, 0f),
            ("LeftUpperLeg", 0, 0.1f, -0.05f), ("LeftLowerLeg", 9, 0f, -0.4f), ("LeftFoot", 10, 0f, -0.4f),
        };

        /// <summary>
        /// 52 names, with the first six as listed and the rest Shape06 to Shape51; Vrm gives each
        /// one a morph target and lists them in the mesh extras.
        /// </summary>
        public static readonly string[] TargetNames = Enumerable.Range(0, 52).Select(i => i < 6
            ? new[] { "Fcl_EYE_Close", "Fcl_MTH_A", "Fcl_MTH_I", "Fcl_MTH_U", "Fcl_MTH_E", "Fcl_MTH_O" }[i]
            : "Shape" + i.ToString("00")).ToArray();

        // A VRM 1.0 (or 0.x) GLB: the skeleton above mirrored to the right, plus a "Face" mesh node under Head
        // that looks 20 degrees down. A 0.x model faces -Z, so its left is -X.
        public static byte[] Vrm(bool vrm0 = false)
        {
            // Body's 12 bones come first, then seven right-side copies of entries 5 to 11 at
            // indices 12 to 18.
            var bones = Body.ToList();
            // Each copy swaps the Left prefix for Right and negates X. A parent inside the left
            // limb shifts by seven, so RightUpperArm's parent 5 becomes 12, RightShoulder, while
            // parents Chest (2) and Hips (0) stay.
            bones.AddRange(Body.Skip(5).Select(b => ("Right" + b.Name.Substring(4), b.Parent >= 5 ? b.Parent + 7 : b.Parent, -b.X, b.Y)));
            // For a 0.x model, the X of every translation and of the Face rotation is negated.
            float front = vrm0 ? -1f : 1f;
            var nodes = bones.Select((b, i) =>
            {
                // Children are found by parent index; Head also gets index bones.Count, 19, the
                // Face node appended after the loop.
                var kids = Enumerable.Range(0, bones.Count).Where(c => bones[c].Parent == i).Concat(b.Name == "Head" ? new[] { bones.Count } : new int[0]).ToArray();
                var n = new Dictionary<string, object> { ["name"] = b.Name, ["translation"] = new[] { front * b.X, b.Y, 0f } };
                if (kids.Length > 0) n["children"] = kids;
                return (object)n;
            }).ToList();
            // 0.1736 and 0.9848 are the sine and cosine of 10 degrees, the half angle of a 20
            // degree turn about X.
            nodes.Add(new { name = "Face", mesh = 0, rotation = new[] { front * 0.1736f, 0f, 0f, 0.9848f } });
            // Lower camel case for humanBones, so LeftUpperArm becomes leftUpperArm.
            Func<string, string> camel = n => char.ToLowerInvariant(n[0]) + n.Substring(1);
            // 0.x lists humanBones as an array of bone and node pairs; 1.0 maps each bone name to
            // an object holding its node index.
            object ext = vrm0
                ? new { VRM = new { meta = new { title = "Test" }, humanoid = new { humanBones = bones.Select((b, i) => new { bone = camel(b.Name), node = i }) } } }
                : (object)new { VRMC_vrm = new { specVersion = "1.0", meta = new { name = "Test" }, humanoid = new { humanBones = bones.Select((b, i) => (camel(b.Name), i)).ToDictionary(p => p.Item1, p => new { node = p.i }) } } };
            // Every morph target reuses accessor 0, a single all-zero position.
            var prim = new { attributes = new { POSITION = 0 }, mode = 0, targets = TargetNames.Select(n => new { POSITION = 0 }) };
            // One 12-byte zero buffer backs the single VEC3 float accessor.
            return Glb(new
            {
                asset = new { version = "2.0" }, extensionsUsed = new[] { vrm0 ? "VRM" : "VRMC_vrm" }, extensions = ext,
                scene = 0, scenes = new[] { new { nodes = new[] { 0 } } }, nodes,
                meshes = new[] { new { name = "Face", primitives = new[] { prim }, extras = new { targetNames = TargetNames } } },
                accessors = new[] { new { bufferView = 0, componentType = 5126, count = 1, type = "VEC3", min = new[] { 0f, 0f, 0f }, max = new[] { 0f, 0f, 0f } } },
                bufferViews = new[] { new { buffer = 0, byteLength = 12 } }, buffers = new[] { new { byteLength = 12 } },
            }, new byte[12]);
        }

        // A VRMA GLB: one animation whose leftUpperArm turns 0 -> 35 degrees about Z and back over 0..length.
        public static byte[] Vrma(float length)
        {
            var bin = new MemoryStream();
            var w = new BinaryWriter(bin);
            // Three key times, 0, length/2 and length, then three quaternions: identity, then
            // 0.3007 and 0.9537 (sine and cosine of 17.5 degrees, giving 35 degrees about Z), then
            // identity again.
            foreach (float f in new[] { 0f, length / 2, length, 0f, 0f, 0f, 1f, 0f, 0f, 0.3007f, 0.9537f, 0f, 0f, 0f, 1f }) w.Write(f);
            // Accessor 0 reads the 12 bytes of times and accessor 1 the next 48 bytes of
            // quaternions, 60 bytes in all.
            return Glb(new
            {
                asset = new { version = "2.0" }, extensionsUsed = new[] { "VRMC_vrm_animation" },
                extensions = new { VRMC_vrm_animation = new { specVersion = "1.0", humanoid = new { humanBones = new { leftUpperArm = new { node = 0 } } } } },
                nodes = new[] { new { name = "LeftUpperArm" } },
                animations = new[] { new { channels = new[] { new { sampler = 0, target = new { node = 0, path = "rotation" } } }, samplers = new[] { new { input = 0, output = 1, interpolation = "LINEAR" } } } },
                accessors = new object[]
                {
                    new { bufferView = 0, componentType = 5126, count = 3, type = "SCALAR", min = new[] { 0f }, max = new[] { length } },
                    new { bufferView = 1, componentType = 5126, count = 3, type = "VEC4" },
                },
                bufferViews = new[] { new { buffer = 0, byteOffset = 0, byteLength = 12 }, new { buffer = 0, byteOffset = 12, byteLength = 48 } },
                buffers = new[] { new { byteLength = 60 } },
            }, bin.ToArray());
        }

        // 16-bit PCM WAV holding a 220 Hz sine tone.
        public static byte[] Wav(float seconds, int sampleRate = 16000, int channels = 1, float amplitude = 0.5f)
        {
            // For example, 0.5 s at 16000 Hz mono gives 8000 frames and 16000 data bytes.
            int frames = (int)(seconds * sampleRate), data = frames * channels * 2;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size counts the 36 header bytes after it plus the data, so the file is 44 +
            // data bytes long.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // A 16-byte fmt chunk: PCM format 1, channels, rate, then bytes per second.
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(sampleRate); w.Write(sampleRate * channels * 2);
            // Block align and 16 bits sit before the data size, which lands at offset 40; bits per
            // sample sits at offset 34.
            w.Write((short)(channels * 2)); w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data);
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                    w.Write((short)(amplitude * 32767 * Math.Sin(2 * Math.PI * 220 * i / sampleRate)));
            return ms.ToArray();
        }

        // GLB container: header, JSON chunk padded with spaces, BIN chunk padded with zeros.
        private static byte[] Glb(object json, byte[] bin)
        {
            // GLB chunks must be a multiple of 4 bytes, so the JSON is padded with spaces.
            var text = JsonSerializer.SerializeToUtf8Bytes(json).ToList();
            while (text.Count % 4 != 0) text.Add((byte)' ');
            var data = bin.ToList();
            while (data.Count % 4 != 0) data.Add(0);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // GLB magic, version 2, then the total length: the 12 header bytes, two 8-byte chunk
            // headers and both chunks.
            w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + text.Count + 8 + data.Count);
            // Each chunk is its length, its type tag and then its bytes; JSON comes first and BIN
            // second.
            w.Write(text.Count); w.Write(0x4E4F534A); w.Write(text.ToArray());
            w.Write(data.Count); w.Write(0x004E4942); w.Write(data.ToArray());
            return ms.ToArray();
        }
    }
}
