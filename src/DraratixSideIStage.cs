/*
 * Runs a side-I stage script from the DraratixNIStageAssets program on a VM, answering each
 * syscall it makes and exposing phase, end state, pose and a carry vector read from slot 4. Each
 * Step advances animation once and the clock by 100 before stepping the VM, and animation commands
 * go out through AnimationCommand. DraratixSideIReferences loads eight recorded cases of
 * direction, incoming vector and per-tick rows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using static EvsaVel.Stage3Preview.DraratixContent;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace EvsaVel.Stage3Preview
{
    public sealed class DraratixSideIStage
    {
        public readonly OriginalSceneVelocity Slots = new OriginalSceneVelocity();
        readonly Vector3 incoming;
        public Action<uint[]> AnimationCommand; public Action<float> AnimationAdvance;
        public OriginalMscTasks VM;
        public int Tick, Clock, Previous, Captures;
        public uint Pose;
        public bool RootPaused, RootReleased;
        public Vector3 Carry => new Vector3(Slots.Vectors[4][0], Slots.Vectors[4][1], Slots.Vectors[4][2]);
        public Vector3 HorizontalCarry { get { var v = Carry; v.y = 0; return v; } }
        public int Phase => VM.Globals[192];
        public bool Ended => VM.Globals[186] != 0;

        /// <summary>
        /// Direction 1 sets global 181 to 16 and any other value sets it to 0; incoming is kept to
        /// fill the captured environment vector later.
        /// </summary>
        public DraratixSideIStage(int direction, Vector3 sourceIncoming)
        {
            DraratixNIStageAssets.Load();
            incoming = sourceIncoming;
            VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
            VM.WorldSyscall = World;
            VM.Globals[21] = unchecked((int)0xc1cf2d92);
            VM.Globals[284] = 100; VM.Globals[466] = 100;
            VM.Globals[181] = direction == 1 ? 16 : 0;
            VM.Globals[44] = -1;
        }

        public void Enter()
        {
            VM.Bind(0, VM.Program.Entries[974], new uint[0]);
            VM.Step(new int[1]);
        }

        /// <summary>
        /// Previous keeps the clock from before this tick, so clock queries during the VM step see
        /// a window of 100 units.
        /// </summary>
        public void Step()
        {
            if (Ended) return;
            AnimationAdvance?.Invoke(1f);
            Tick++;
            Previous = Clock;
            Clock += 100;
            VM.Step(new int[1]);
        }

        /// <summary>
        /// True only when both arrays have the same length and the same values in order.
        /// </summary>
        static bool Same(uint[] a, params uint[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Each accepted syscall matches exact argument shapes; an unmatched call falls through
        /// every branch and throws with its id and hex arguments.
        /// </summary>
        uint World(int sid, uint[] a)
        {
            if (sid == 75 && Same(a, 1)) return 0xc1cf2d92;
            if (sid == 2 && Same(a, 3)) return 0;
            if (sid == 0)
            {
                if (Same(a, 0x40000, 5) || Same(a, 0x40001, 5) || Same(a, 0x6000d) || Same(a, 0xf0000, 7)) return 0;
                if (Same(a, 0x40003, 6)) return 10000;
                if (a.Length == 3 && a[0] == 0x10000 && a[1] == 0) return 0;
            }
            if (sid == 1 && (Same(a, 0x30001, 1) || Same(a, 0x10000, 0, 0x42, 0))) return 0;
            if (sid == 72 && (Same(a, 14) || Same(a, 10, 0, 0, 0) || Same(a, 9, 0, 0, 0) || Same(a, 3))) return 0;
            if (sid == 71)
            {
                // A copy is handed out, so the receiver cannot alter the VM's argument array.
                if (a[0] == 2 || a[0] == 3 || a[0] == 4 || a[0] == 5) AnimationCommand?.Invoke((uint[])a.Clone());
                // Setting a pose also resets Clock and Previous to the fifth argument, so the next
                // Step's window starts from that value.
                if (a[0] == 2) { Pose = a[2]; Clock = (int)a[4]; Previous = Clock; return 0; }
                if (a[0] == 0 || a[0] == 1) return (uint)Clock;
                // Passes the previous clock divided by 100 and the current clock divided by 6000
                // to FrameGate, along with the third argument.
                if (a[0] == 15) return OriginalSceneClockQueries.FrameGate(Previous / 100f, Clock / 6000f, false, (int)a[2], true);
                if (a[0] == 3 || a[0] == 4 || a[0] == 5 || a[0] == 7 || a[0] == 16 || a[0] == 17 || a[0] == 18) return 0;
            }
            if (sid == 70)
            {
                int op = (int)a[0];
                if (op == 3 || op == 4 || op == 14)
                {
                    // Only slot 4 may be captured, the slot Carry reads from.
                    if (a[1] != 4) throw new InvalidDataException("Side I unowned capture slot");
                    // Capturing writes the incoming vector with a zero fourth component into
                    // EnvironmentWorld before Slots handles the call, and Captures counts each
                    // capture.
                    if (op == 4) { Slots.EnvironmentWorld[0] = incoming.x; Slots.EnvironmentWorld[1] = incoming.y; Slots.EnvironmentWorld[2] = incoming.z; Slots.EnvironmentWorld[3] = 0; Captures++; }
                    return Slots.Syscall(a);
                }
                if (op == 6) { RootPaused = a[1] != 0; return 0; }
                if (op == 17 && Same(a, 17, 2)) { RootReleased = true; return 0; }
                if (op == 5 && Same(a, 5, 200, 100, 100) || op == 0 || (op == 9 && Same(a, 9, 2))) return 0;
                throw new InvalidDataException("Unported side I motion command " + op);
            }
            if (sid == 74 || sid == 76 || sid == 79 || sid == 83 || sid == 88) return 0;
            throw new InvalidDataException("Unprovided side I SYS " + sid + "/" + string.Join(",", Array.ConvertAll(a, x => x.ToString("X"))));
        }
    }

    public static class DraratixSideIReferences
    {
        public sealed class Row
        {
            public int tick, phase, ended, clock;
            public uint pose;
            public Vector3 carry;
        }

        public sealed class Case
        {
            public int direction;
            public Vector3 incoming;
            public Row[] rows;
        }

        public static Case[] Cases;

        public static void Load()
        {
            if (Cases != null) return;
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(Root, "original_side_I_stages.bin"))))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWSDI001") throw new InvalidDataException("Side I reference magic");
                Cases = new Case[r.ReadInt32()];
                if (Cases.Length != 8) throw new InvalidDataException("Side I reference cases");
                for (int k = 0; k < Cases.Length; k++)
                {
                    var c = new Case { direction = r.ReadInt32(), incoming = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                    c.rows = new Row[r.ReadInt32()];
                    for (int j = 0; j < c.rows.Length; j++)
                    {
                        var z = new Row { tick = r.ReadInt32(), phase = r.ReadInt32(), ended = r.ReadInt32(), clock = r.ReadInt32(), pose = r.ReadUInt32(), carry = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                        // Each row carries one more float after the carry vector, which is read
                        // only to advance the stream.
                        r.ReadSingle();
                        c.rows[j] = z;
                    }
                    Cases[k] = c;
                }
                // The file must end exactly after the eighth case.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Side I reference trailing data");
            }
        }
    }
}
