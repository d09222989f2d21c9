/*
 * Lazily loads a speed table from a binary file and integrates it over a time span. The file holds
 * an 8-byte tag, fixed header integers that must match, a near distance, a frame count that must
 * be 24, and then two branches of 24 speeds with no trailing bytes. A second class reads eight
 * indexed costs once, at type initialization.
 */
using System.IO;
using RoR2;
using UnityEngine;
namespace EvsaVel.Stage3Preview {
	public static class DraratixHeelApproach {
		public static int[][] Speeds; public static int NearDistance, Frames;
		public static void Load() {
			// Non-null Speeds means the table is loaded, so later calls return at once.
			if (Speeds != null) {
				return;
			}
			using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(
				DraratixContent.Root, "original_heel_approach.bin")))) {
				if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWHEEL01") {
					throw new InvalidDataException("Heel approach magic");
				}
				if (reader.ReadInt32() != 170 || reader.ReadInt32() != 10 ||
					reader.ReadInt32() != 200 || reader.ReadInt32() != 90) {
					throw new InvalidDataException("Heel source startup");
				}
				NearDistance = reader.ReadInt32();
				if (reader.ReadInt32() != 400) throw new InvalidDataException("Heel radius fixture");
				Frames = reader.ReadInt32();
				if (Frames != 24) throw new InvalidDataException("Heel startup frames");
				Speeds = new[] { new int[Frames], new int[Frames] };
				for (int b = 0; b < 2; b++) {
					for (int i = 0; i < Frames; i++) Speeds[b][i] = reader.ReadInt32();
				}
				if (reader.BaseStream.Position != reader.BaseStream.Length) {
					throw new InvalidDataException("Heel trailing data");
				}
			}
		}
		public static float Integrate(int branch, float start, float end) {
			Load();
			float total = 0f;
			// Seconds become frames at 60 per second and are clamped to the table. For example,
			// 0.01 to 0.03 seconds gives 0.6 to 1.8 frames: frame 0 counts with weight 0.4 and
			// frame 1 with weight 0.8, each speed divided by 100.
			start = Mathf.Clamp(start * 60f, 0f, Frames);
			end = Mathf.Clamp(end * 60f, 0f, Frames);
			for (int frame = Mathf.FloorToInt(start); frame < Frames && frame < end; frame++) {
				float overlap = Mathf.Max(0f,
					Mathf.Min(end, frame + 1f) - Mathf.Max(start, frame));
				total += Speeds[branch][frame] / 100f * overlap;
			}
			return total;
		}
	}
	public sealed class DraratixDirectionalICost {
		public readonly int[] Indexed = new int[8];
		DraratixDirectionalICost() {
			using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(
				DraratixContent.Root, "original_I_costs.bin")))) {
				if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWICST01") {
					throw new InvalidDataException("I source cost format");
				}
				for (int i = 0; i < 8; i++) Indexed[i] = reader.ReadInt32();
				// The tag plus eight 4-byte ints must end at byte 40 exactly.
				if (Indexed[1] != 1000 || Indexed[2] != 1600 || reader.BaseStream.Position != 40L) {
					throw new InvalidDataException("I source cost table");
				}
			}
		}
		public int Selector(string direction) {
			if (direction == "front" || direction == "back") return 2;
			if (direction == "left" || direction == "right") return 3;
			return 0;
		}
		public int Units(string direction) {
			int selector = Selector(direction);
			// Front and back use selector 2, which reads Indexed[1] (checked to be 1000). Left and
			// right read Indexed[2] (checked to be 1600). Any other string costs 0.
			return selector == 0 ? 0 : Indexed[selector - 1];
		}
		/// <summary>
		/// Built at type initialization, so a bad file fails on first use of the class.
		/// </summary>
		public static readonly DraratixDirectionalICost Instance = new DraratixDirectionalICost();
	}
}
