/*
 * Turns numeric command arrays from a source effect script into particle effects on a character,
 * and also plays standalone world effects. Command offers each array first to a dust component,
 * then to a move-effect table keyed by group and slot, and finally treats op 3 and op 4 as the
 * start and end of a vernier group. LateUpdate then starts each move effect that has no handle
 * yet. Once a vernier command has arrived, it also applies any timed stop and rebuilds the jets
 * for the current group. PlayStep drives a script machine that is built on first use and whose
 * syscall 74 feeds back into Command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EvsaVel.OriginalEffects;

namespace EvsaVel.Stage3Preview
{
	public sealed class DraratixSourceEffectCommands : MonoBehaviour
	{
		/// <summary>
		/// A move effect's ids and local transform, as set by commands; Handle stays null until
		/// LateUpdate starts it, and MoveAnchor reads the transform fields each time the anchor
		/// delegate runs.
		/// </summary>
		private sealed class MoveEffect
		{
			public uint Effect;
			public uint Model;
			public uint Bone;
			public int Group;
			public int Slot;
			public Vector3 Position;
			public Vector3 Angles;
			public Vector3 Scale = Vector3.one;
			public DraratixCharacterEffects.Handle Handle;
		}

		private DraratixPilot pilot;
		private DraratixCharacterEffects effects;
		private readonly List<DraratixCharacterEffects.Handle> verniers =
			new List<DraratixCharacterEffects.Handle>();
		/// <summary>
		/// A value of -1 means no vernier group is selected; Active reports whether one is.
		/// </summary>
		private int group = -1;
		private int quality = 2;
		/// <summary>
		/// stopMode 0 means no stop is pending, 1 the four-tick drain and 2 the one-tick stop;
		/// stopAt holds the Time.time deadline, or -1 when none is set.
		/// </summary>
		private int stopMode;
		private float stopAt = -1f;
		public int Commands;
		public int VernierStarts;
		public int VernierStops;
		public int UnsupportedMask;
		public int OperationMask;
		public bool ReceivedVernierCommand;
		public readonly HashSet<string> Observed = new HashSet<string>();
		private readonly Dictionary<ulong, MoveEffect> moveEffects =
			new Dictionary<ulong, MoveEffect>();
		public int MoveStarts;
		public int MoveStops;
		private OriginalMscMachine stepScript;
		public int OriginalStepRequests;
		public int OriginalRainbowRequests;
		private int stepVariant = 0;
		public int OriginalBlueRequests;
		public uint LastStepEffect;
		public bool Managing
		{
			get { return ReceivedVernierCommand && effects != null && effects.Ready; }
		}
		public bool Active
		{
			get { return group >= 0; }
		}
		/// <summary>
		/// Packs group into the high 32 bits and slot into the low ones, so group 2 and slot 5 give
		/// 0x0000000200000005.
		/// </summary>
		private static ulong SlotKey(uint group, uint slot)
		{
			return (((ulong)group) << 32) | slot;
		}
		public DraratixCharacterEffects.Handle MoveHandle(uint group, uint slot)
		{
			MoveEffect value;
			return moveEffects.TryGetValue(SlotKey(group, slot), out value) ?
				value.Handle : null;
		}

		public bool PlayStep(bool rainbow, int sourceYaw)
		{
			return PlayStep(rainbow ? 1 : 0, sourceYaw, 0);
		}
		/// <summary>
		/// Returns false without running anything when effects are not ready; kind 0, 1 or 2
		/// selects which request counter grows, and any other kind throws.
		/// </summary>
		public bool PlayStep(int kind, int sourceYaw, int variant)
		{
			if (effects == null || !effects.Ready)
				return false;
			if (kind < 0 || kind > 2) throw new ArgumentOutOfRangeException("kind");
			// Stored in a field because the syscall delegate is created only once and must read
			// the current call's variant.
			stepVariant = variant;
			if (stepScript == null)
			{
				DraratixNIStageAssets.Load();
				stepScript = new OriginalMscMachine(DraratixNIStageAssets.Program);
				stepScript.Globals[21] = -1043386990;
				// Syscall 0 with first argument 393230 is answered from the burst parameters for
				// the current variant; syscall 74 is forwarded to Command and records a[1] as
				// LastStepEffect when op is 0; any other id throws.
				stepScript.Syscall = delegate(int sid, uint[] a)
				{
					if (sid == 0 && a.Length == 2 && a[0] == 393230u)
						return DraratixBurstParameters.Data.Integer(
							stepVariant, a[1], false);
					if (sid != 74)
						throw new InvalidOperationException(
							"Unexpected source step effect interface");
					if (a.Length >= 2 && a[0] == 0) LastStepEffect = a[1];
					Command(a);
					return 0;
				};
			}
			// Kind 0 runs entry 363 with no arguments and then 364 with the yaw; kinds 1 and 2 run
			// 366 with the kind and then 367 with the yaw. Counters grow only after both runs
			// return.
			stepScript.Run(kind == 0 ? 363 : 366,
				kind == 0 ? new uint[0] : new uint[] { (uint)kind });
			stepScript.Run(kind == 0 ? 364 : 367, new uint[] { (uint)sourceYaw });
			if (kind == 0) OriginalStepRequests++;
			else if (kind == 1) OriginalRainbowRequests++;
			else OriginalBlueRequests++;
			return true;
		}
		/// <summary>
		/// Returns true when the array counts as handled, including updates aimed at an unknown
		/// slot, and false when Command should keep looking. Kind 0 replaces a slot and finishes
		/// its old handle, and kind 1 removes the slot.
		/// </summary>
		private bool MoveCommand(uint[] a)
		{
			int kind = (int)a[0];
			if (kind == 0 && a.Length >= 6)
			{
				ulong key = SlotKey(a[4], a[5]);
				MoveEffect old;
				if (moveEffects.TryGetValue(key, out old) && old.Handle != null)
					old.Handle.Finish();
				moveEffects[key] = new MoveEffect()
				{
					Effect = a[1], Model = a[2], Bone = a[3],
					Group = (int)a[4], Slot = (int)a[5]
				};
				return true;
			}
			if (kind == 1 && a.Length >= 3)
			{
				MoveEffect old;
				ulong key = SlotKey(a[1], a[2]);
				if (moveEffects.TryGetValue(key, out old))
				{
					if (old.Handle != null) old.Handle.Finish();
					moveEffects.Remove(key);
					MoveStops++;
				}
				return true;
			}
			if (kind >= 8 && kind <= 10 && a.Length >= 6)
			{
				MoveEffect value;
				if (!moveEffects.TryGetValue(SlotKey(a[1], a[2]), out value))
					return true;
				// A nonzero seventh element is not handled here, so Command goes on to its other
				// cases.
				if (a.Length >= 7 && a[6] != 0)
					return false;
				// Values are cast to int first so that large words read as negative hundredths;
				// for example 150, 0 and 4294967246 give (1.5, 0, -0.5).
				Vector3 v = new Vector3((int)a[3], (int)a[4], (int)a[5]) * .01f;
				if (kind == 8) value.Position = v;
				else if (kind == 9) value.Angles = v;
				else value.Scale = v;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Looks up the bone name by model and bone index; it throws when the visual cannot resolve
		/// that bone.
		/// </summary>
		private Matrix4x4 MoveAnchor(MoveEffect value)
		{
			DraratixSourceWeapons.Load();
			string source = DraratixSourceWeapons.ModelBones[value.Model][value.Bone];
			Matrix4x4 m;
			if (!pilot.Visual.OriginalEffectMatrix(source, Vector3.zero, out m))
				throw new MissingReferenceException("Original move effect bone " + source);
			// The fixed local particle transform supplies the
			// model handedness conversion once for scale and angles.
			return m * Matrix4x4.TRS(value.Position,
				Quaternion.Euler(value.Angles),
				value.Scale) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f) / DraratixProjectileRules.WorldScale);
		}
		private void Awake()
		{
			pilot = GetComponent<DraratixPilot>();
			effects = GetComponent<DraratixCharacterEffects>();
		}

		/// <summary>
		/// Each non-empty array is counted and recorded in hexadecimal in Observed, where
		/// duplicates collapse. Mask bits are set only for ops below 31 so the shift stays inside
		/// an int.
		/// </summary>
		public void Command(uint[] a)
		{
			if (a == null || a.Length == 0) return;
			Commands++;
			Observed.Add(string.Join(",", Array.ConvertAll(a,
				delegate(uint v) { return v.ToString("X"); })));
			int op = (int)a[0];
			var dust = GetComponent<DraratixSourceDust>();
			if (dust == null)
				dust = gameObject.AddComponent<DraratixSourceDust>();
			if (dust.Command(a))
			{
				if (op < 31) OperationMask |= 1 << op;
				return;
			}
			if (op < 31) OperationMask |= 1 << op;
			if (MoveCommand(a)) return;
			if (op == 3 && a.Length >= 2) // free-start
			{
				int request = (int)a[1];
				int requestedQuality = a.Length > 2 ? (int)a[2] : 2;
				ReceivedVernierCommand = true;
				stopAt = -1f; stopMode = 0;
				// Repeating the current group only cancels a pending stop; a different group
				// finishes the current jets, and LateUpdate spawns the new ones.
				if (request == group) return;
				StopVerniers();
				group = request; quality = requestedQuality;
			}
			else if (op == 4) // free-end
			{
				ReceivedVernierCommand = true;
				// MScM ending mode 1 is the 4-tick drain; mode 2 is 1 tick.
				int requestedMode = a.Length > 1 && a[1] == 1u ? 2 : 1;
				if (stopMode == 0 && requestedMode == 1)
				{ stopMode = 1; stopAt = Time.time + 4f / 60f; }
				else if (stopMode == 1 && requestedMode == 2)
				{ stopMode = 2; stopAt = Time.time + 1f / 60f; }
				else if (requestedMode == 2 && stopMode == 0)
				{ stopMode = 2; stopAt = Time.time + 1f / 60f; }
			}
			else if (op < 31) UnsupportedMask |= 1 << op;
		}

		private Matrix4x4 Bone(DraratixBoostResources.Jet jet)
		{
			Matrix4x4 source;
			if (pilot == null || pilot.Visual == null ||
				!pilot.Visual.OriginalEffectMatrix(jet.bone, jet.offset, out source))
				throw new MissingReferenceException("Original vernier attachment unavailable");
			// The fixed particle stage applies the model-handedness correction
			// exactly once.
			float s = jet.scale / DraratixProjectileRules.WorldScale;
			// Scales uniformly by the jet scale over WorldScale and negates z.
			return source * Matrix4x4.Scale(new Vector3(s, s, -s));
		}

		/// <summary>
		/// A move effect whose Play returned null keeps a null handle and is retried on the next
		/// frame. Verniers are rebuilt only when a group is set and every earlier handle has been
		/// disposed.
		/// </summary>
		private void LateUpdate()
		{
			if (pilot == null || pilot.Body == null ||
				effects == null || !effects.Ready) return;
			foreach (MoveEffect value in moveEffects.Values)
			{
				if (value.Handle == null)
				{
					MoveEffect captured = value;
					value.Handle = effects.Play(value.Effect,
						delegate() { return MoveAnchor(captured); }, -1f);
					if (value.Handle != null) MoveStarts++;
				}
			}
			if (!Managing)
				return;
			if (!pilot.Body.healthComponent.alive)
			{
				group = -1;
				StopVerniers();
				return;
			}
			if (stopAt >= 0 && Time.time >= stopAt)
			{
				group = -1;
				stopAt = -1f;
				StopVerniers();
			}
			verniers.RemoveAll(delegate(
				DraratixCharacterEffects.Handle h) { return h.Disposed; });
			if (group < 0 || verniers.Count > 0)
				return;
			if (group >= 27)
			{
				// Future states require their own accessory scripts. Do not fall
				// back to a legacy jet for these states.
				UnsupportedMask |= 1 << 30;
				return;
			}
			// Jets whose state bit matches the group are gathered by effect id, so each effect
			// gets one PlayGroup call covering all of its mounts; VernierStarts grows once per
			// rebuild.
			var perEffect = new Dictionary<uint, List<Func<Matrix4x4>>>();
			foreach (var jet in DraratixBoostResources.Get().Jets)
				if ((jet.states & (1 << group)) != 0)
				{
					List<Func<Matrix4x4>> mounts;
					if (!perEffect.TryGetValue(jet.effect, out mounts))
					{
						mounts = new List<Func<Matrix4x4>>();
						perEffect.Add(jet.effect, mounts);
					}
					var captured = jet;
					mounts.Add(delegate() { return Bone(captured); });
				}
			foreach (var pair in perEffect)
			{
				var handle = effects.PlayGroup(pair.Key, pair.Value.ToArray());
				if (handle != null)
					verniers.Add(handle);
			}
			if (verniers.Count > 0)
				VernierStarts++;
		}

		private void StopVerniers()
		{
			if (verniers.Count > 0) VernierStops++;
			foreach (var h in verniers) h.Finish();
			verniers.Clear();
		}
		/// <summary>
		/// Clears the group and drops every move entry, but ReceivedVernierCommand stays set.
		/// </summary>
		private void OnDisable()
		{
			group = -1;
			StopVerniers();
			foreach (MoveEffect value in moveEffects.Values)
				if (value.Handle != null) value.Handle.Finish();
			moveEffects.Clear();
		}
	}
	/// <summary>
	/// Loads one effect by key at a fixed world position, updates it late in the frame, and frees
	/// its resources when it finishes or fails.
	/// </summary>
	[DefaultExecutionOrder(10553)]
	public sealed class DraratixWorldSourceEffect : MonoBehaviour
	{
		private OriginalEffects.ParticlePrograms programs;
		private OriginalEffects.ParticleDefinition definition;
		public DraratixCharacterEffects.Handle Handle;
		public bool Complete;
		public bool Ready;
		public string Failure;
		/// <summary>
		/// Any exception while loading the embedded shader library or the definition file is stored
		/// in Failure, logged and followed by Dispose, and the method then returns false.
		/// </summary>
		public bool Initialize(uint key, Vector3 position)
		{
			try
			{
				Stream library = typeof(DraratixWorldSourceEffect).Assembly
					.GetManifestResourceStream("EvsaVel.original_effect_shaders.gz");
				programs = new ParticlePrograms(library);
				definition = new ParticleDefinition(programs,
					File.ReadAllBytes(Path.Combine(DraratixContent.Root,
					"original_effects/" + DraratixCharacterEffectFiles.Files[key])),
					true, true, true);
				Handle = new DraratixCharacterEffects.Handle(key, programs, definition,
					delegate() { return Matrix4x4.TRS(position, Quaternion.identity,
					Vector3.one); }, -1f, null, null, null);
				Ready = true;
				return true;
			}
			catch (Exception e)
			{
				Failure = e.ToString();
				Debug.LogError("[EvsaVel] World source effect unavailable: " + e);
				Dispose();
				return false;
			}
		}
		private void LateUpdate()
		{
			if (!Ready || Complete) return;
			// Once Update returns false, the handle's failure text is copied and resources are
			// released; Complete then stops any further updates.
			if (!Handle.Update()) { Complete = true; Failure = Handle.Failure; Dispose(); }
		}
		/// <summary>
		/// Releases the handle, the definition and the programs, in the reverse of the order they
		/// were created.
		/// </summary>
		private void Dispose()
		{
			Ready = false;
			if (Handle != null) Handle.Dispose();
			if (definition != null) definition.Dispose();
			if (programs != null) programs.Dispose();
		}
		private void OnDestroy()
		{
			Dispose();
		}
	}
}
