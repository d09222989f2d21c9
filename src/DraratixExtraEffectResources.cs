/*
 * Lazily unpacks a gzip-compressed embedded resource into a name-to-bytes cache on first use and
 * serves lookups from it. GetOriginal falls back to a file under the content root's
 * original_effects folder when a name is not packed, while Get throws for unknown names.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
namespace EvsaVel.Stage3Preview
{
    public static class DraratixExtraEffectResources
    {
        static Dictionary<string, byte[]> files;
        static void Load()
        {
            if (files != null) return;
            var loaded = new Dictionary<string, byte[]>();
            var stream = typeof(DraratixExtraEffectResources).Assembly.GetManifestResourceStream("EvsaVel.extra_effect_resources.gz");
            if (stream == null) throw new InvalidDataException("Original extra effect resources missing");
            using (var compressed = new GZipStream(stream, CompressionMode.Decompress)) using (var reader = new BinaryReader(compressed))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HAEFX051") throw new InvalidDataException("Extra effect resource header");
                // After the 8-byte tag come an entry count of 1 to 100 and, per entry, a
                // length-prefixed name and an int32 size up to 16 MiB followed by that many bytes;
                // a short read, duplicate name or leftover byte throws.
                var count = reader.ReadInt32(); if (count < 1 || count > 100) throw new InvalidDataException("Extra effect resource count");
                for (var i = 0; i < count; i++) { var name = reader.ReadString(); var size = reader.ReadInt32(); if (size < 0 || size > 16777216) throw new InvalidDataException("Extra effect resource size"); var data = reader.ReadBytes(size); if (data.Length != size) throw new EndOfStreamException(); loaded.Add(name, data); }
                if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Extra effect trailing bytes");
            }
            // The cache is published only after a full successful parse, so a failed load leaves
            // it null and the next call retries.
            files = loaded;
        }
        public static byte[] Get(string name) { Load(); return files[name]; }

        public static byte[] GetOriginal(string name) { Load(); byte[] resource; if (files.TryGetValue(name, out resource)) return resource; return File.ReadAllBytes(Path.Combine(DraratixContent.Root, "original_effects/" + name)); }
    }
}
