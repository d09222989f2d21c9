/*
 * Merges assist hit rows from a binary file under the content root into the shared projectile hit
 * table, after projectile rules load. The file needs an eight-byte ASCII tag, an Int32 count and
 * that many 16-byte rows; a wrong tag, a duplicate key or leftover bytes throws
 * InvalidDataException.
 */
using System.IO;
using System.Text;

namespace EvsaVel.Stage3Preview {
    public static class DraratixAssistRules {
        static bool loaded;
        public static void Load() {
            if (loaded) return;
            DraratixProjectileRules.Load();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_assist_rules.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWASST01") throw new InvalidDataException("Assist source rules");
                int count = reader.ReadInt32();
                for (int index = 0; index < count; index++) { uint key = reader.ReadUInt32(); var hit = new DraratixProjectileRules.Hit { damage = reader.ReadInt32(), correction = reader.ReadSingle(), down = reader.ReadInt32() }; if (DraratixProjectileRules.Hits.ContainsKey(key)) throw new InvalidDataException("Assist hit row collision"); DraratixProjectileRules.Hits.Add(key, hit); }
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Assist source rules trailing data");
            }
            // Set only after every check passes, so a throw leaves the flag false.
            loaded = true;
        }
    }
}
