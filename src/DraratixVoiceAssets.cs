/*
 * Loads voice clip metadata and the voice sound bank with reference counting. Acquire parses 67
 * clips into Groups by category, rewrites a gain value in the bank bytes from Volume, and loads
 * the bank from 16-byte-aligned unmanaged memory. Release unloads the bank and clears the groups
 * when the last reference goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
namespace EvsaVel.Stage3Preview {
	public static class DraratixVoiceAssets {
		static string Text(BinaryReader r) {
			int n = r.ReadInt32();
			// Strings are length-prefixed UTF-8 of 1 to 160 bytes.
			if (n < 1 || n > 160) throw new InvalidDataException("Voice string");
			return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
		}
		public sealed class Clip {
			public string category, name; public uint id; public int frames, rate;
			public float Duration { get { return (float)frames / rate; } }
		}
		public static uint Bank; public static bool Loaded; public static int References, Count;
		public static readonly Dictionary<string, List<Clip>> Groups =
			new Dictionary<string, List<Clip>>();
		public static float Volume = .8f;
		public static void Acquire() {
			// Later calls only count references, so a changed Volume takes effect only after a
			// full Release.
			if (Loaded) { ++References; return; }
			Groups.Clear();
			using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(
				DraratixContent.Root, "original_voice_runtime.bin")))) {
				if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HVOICE01") {
					throw new InvalidDataException("Voice magic");
				}
				Bank = r.ReadUInt32(); Count = r.ReadInt32();
				if (Count != 67) throw new InvalidDataException("Voice count");
				for (int i = 0; i < Count; ++i) {
					Clip c = new Clip { category = Text(r), name = Text(r), id = r.ReadUInt32(), frames = r.ReadInt32(), rate = r.ReadInt32() };
					if (!c.name.StartsWith("vo_16_p02_", StringComparison.Ordinal) ||
						c.rate != 48000 || c.frames < 1 || c.frames > 480000) {
						throw new InvalidDataException("Voice source layout");
					}
					List<Clip> list;
					if (!Groups.TryGetValue(c.category, out list)) {
						list = new List<Clip>();
						Groups.Add(c.category, list);
					}
					list.Add(c);
				}
				if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Voice trailing data");
			}
			byte[] bank = File.ReadAllBytes(Path.Combine(DraratixContent.Root, "evsavel_voice.bnk"));
			// The bank is walked as chunks of a 4-byte tag and a 4-byte length. In the HIRC chunk,
			// objects are a type byte plus a 4-byte size.
			for (int o = 0; o + 8 <= bank.Length; ) {
				int length = BitConverter.ToInt32(bank, o + 4);
				if (System.Text.Encoding.ASCII.GetString(bank, o, 4) == "HIRC") {
					int q = o + 12;
					for (int n = BitConverter.ToInt32(bank, o + 8); n-- > 0; ) {
						int rest = BitConverter.ToInt32(bank, q + 1);
						if (bank[q] == 2) {
							int p = q + 5;
							if (bank[p + 31] != 2 || bank[p + 32] != 0) throw new InvalidDataException("Voice gain layout");
							// Writes 20·log10(Volume) as a float, with Volume floored at 0.00001.
							// The default 0.8 gives about -1.94, and 0 gives -100.
							Array.Copy(BitConverter.GetBytes(20f * Mathf.Log10(Mathf.Max(.00001f, Volume))), 0, bank, p + 34, 4);
						}
						q += 5 + rest;
					}
				}
				o += 8 + length;
			}
			// The 15 extra bytes let the start be rounded up to the next multiple of 16 while
			// staying inside the block.
			IntPtr raw = Marshal.AllocHGlobal(bank.Length + 15);
			try {
				IntPtr aligned = new IntPtr((raw.ToInt64() + 15) & ~15L);
				Marshal.Copy(bank, 0, aligned, bank.Length);
				uint id;
				AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(aligned, (uint)bank.Length, out id);
				// The loaded id must equal the one stored in the metadata file.
				if (result != AKRESULT.AK_Success || id != Bank) throw new InvalidDataException("Voice bank " + result);
				Loaded = true; References = 1;
			} finally { Marshal.FreeHGlobal(raw); }
		}
		public static void Release() {
			if (References > 0) --References;
			if (References == 0 && Loaded) {
				// The engine call is skipped when native audio is unavailable, but the loaded
				// state and groups are still cleared.
				if (DraratixRuntimeFiles.NativeAudioAvailable) {
					AkSoundEngine.UnloadBank(Bank, IntPtr.Zero);
				}
				Loaded = false;
				Groups.Clear();
			}
		}
	}
}
