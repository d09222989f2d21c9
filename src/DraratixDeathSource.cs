/*
 * Loads a recorded death-script program with its reference runs, and a fixed-layout effect file of
 * 36 nodes and 18 surfaces, each lazily and at most once through static Load methods.
 * DraratixDeathSource runs the script on an OriginalMscTasks VM and answers its world syscalls,
 * recording the tick at which it spawns an effect, hides, detaches and ends. Callers construct it,
 * call Enter once, then call Step per tick until Ended; Spawn, if set, receives each effect id as
 * it fires. Node.Sample evaluates the effect nodes' piecewise-linear curves.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using RoR2.CharacterAI;
using EntityStates;
using EntityStates.Merc;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static EvsaVel.Stage3Preview.DraratixContent;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace EvsaVel.Stage3Preview
{
    public static class DraratixDeathSourceAssets
    {
        public sealed class Reference
        {
            public int mode;
            public bool fast;
            public int[][] rows;
        }

        public static OriginalMscProgram Program;
        public static Reference[] References;

        /// <summary>
        /// Reads an 8-byte tag, a length-prefixed program, then reference records of mode, fast
        /// flag (any nonzero int is true), row count and six ints per row; the file must hold
        /// exactly three records and no trailing bytes.
        /// </summary>
        public static void Load()
        {
            if (Program != null) return;
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(Root, "original_death_controller.bin"))))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWDEFX01") throw new InvalidDataException("Death controller magic");
                Program = new OriginalMscProgram(r.ReadBytes(r.ReadInt32()));
                References = new Reference[r.ReadInt32()];
                for (int i = 0; i < References.Length; i++)
                {
                    var q = new Reference { mode = r.ReadInt32(), fast = r.ReadInt32() != 0, rows = new int[r.ReadInt32()][] };
                    for (int j = 0; j < q.rows.Length; j++)
                    {
                        q.rows[j] = new int[6];
                        for (int k = 0; k < 6; k++) q.rows[j][k] = r.ReadInt32();
                    }
                    References[i] = q;
                }
                if (References.Length != 3 || r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Death reference layout");
            }
        }
    }

    public sealed class DraratixDeathSource
    {
        /// <summary>
        /// Built with DraratixDeathSourceAssets.Program and 9, with WorldSyscall routed to World so
        /// every syscall the script makes is answered here.
        /// </summary>
        public readonly OriginalMscTasks VM;
        public readonly OriginalBattleTables Tables;
        public readonly int Mode;
        public readonly bool Fast;
        /// <summary>
        /// Event ticks start at -1, meaning the event has not happened yet; each one holds the
        /// value of Tick when its syscall arrived.
        /// </summary>
        public int Tick, EffectTick = -1, HiddenTick = -1, DetachTick = -1, EndTick = -1;
        public uint Effect;
        public bool Hidden;
        /// <summary>
        /// Because Step returns early once this is true, an end seen at tick N freezes Tick at N.
        /// </summary>
        public bool Ended => EndTick >= 0;
        public Action<uint> Spawn;

        public DraratixDeathSource(int mode = 0, bool fast = false)
        {
            Mode = mode;
            Fast = fast;
            DraratixDeathSourceAssets.Load();
            Tables = new OriginalBattleTables(DraratixDeathSourceAssets.Program);
            VM = new OriginalMscTasks(DraratixDeathSourceAssets.Program, 9);
            VM.WorldSyscall = World;
            VM.Globals[21] = unchecked((int)0xc1cf2d92);
            VM.Globals[71] = 100; VM.Globals[284] = 100; VM.Globals[466] = 100;
        }

        /// <summary>
        /// Binds task 0 to program entry 856 with no arguments and runs the first VM step at Tick
        /// 0, so events raised here record tick 0.
        /// </summary>
        public void Enter()
        {
            VM.Bind(0, VM.Program.Entries[856], new uint[0]);
            VM.Step(new int[1]);
        }

        public void Step()
        {
            if (Ended) return;
            Tick++;
            VM.Step(new int[1]);
        }

        /// <summary>
        /// Zero-id queries expose Mode and Fast, report 0 for a few flags and send three-argument
        /// 0x10001 lookups to Tables; any other zero-id query throws. Specific matches on 71, 74
        /// and 75 are tested before the catch-all so their side effects run, and any syscall id not
        /// listed throws.
        /// </summary>
        uint World(int sid, uint[] a)
        {
            if (sid == 0)
            {
                if (a.Length == 1 && a[0] == 0xb0003) return (uint)Mode;
                if (a.Length == 1 && a[0] == 0xd0000) return (uint)(Fast ? 1 : 0);
                if (a.Length == 2 && a[0] == 0x400000 && (a[1] == 6 || a[1] == 7 || a[1] == 8)) return 0;
                if (a.Length == 3 && a[0] == 0x10001) return Tables.Query(a);
                throw new InvalidDataException("Death source world query");
            }
            if (sid == 75 && a.Length == 1 && a[0] == 1) return 0xc1cf2d92;
            // Effect and EffectTick are set before Spawn runs, so the callback can read both.
            if (sid == 74 && a[0] == 7) { Effect = a[1]; EffectTick = Tick; Spawn?.Invoke(Effect); return 0; }
            // Hidden becomes true when the third argument is 0, so a later call with a nonzero
            // value shows the source again.
            if (sid == 71 && a[0] == 9) { Hidden = a[2] == 0; HiddenTick = Tick; return 0; }
            if (sid == 91) { DetachTick = Tick; return 0; }
            if (sid == 77 && a.Length == 2 && a[0] == 0 && a[1] == 1) { EndTick = Tick; return 0; }
            if (sid == 1 || sid == 70 || sid == 71 || sid == 74 || sid == 75 || sid == 83 || sid == 85 || sid == 88 || sid == 90) return 0;
            throw new InvalidDataException("Death source SYS " + sid);
        }
    }

    public static class DraratixDeathEffectAssets
    {
        public sealed class Node
        {
            public int id, kind, count, parent = -1, material, secondMaterial;
            public int[] children;
            public float life, variation, radius;
            public Vector3 scale, position, rotation;
            public uint mesh;
            public Vector2[][] curves;

            /// <summary>
            /// Finds the first key whose x is at or past percent and interpolates from the key
            /// before it; for keys (0,0),(1,10) a percent of 0.25 gives 2.5. Values before the
            /// first key or after the last clamp to the end values, the Max guards keys sharing an
            /// x, and an empty curve yields 1 for channels 9 and up, 0 otherwise.
            /// </summary>
            public float Sample(int channel, float percent)
            {
                var p = curves[channel];
                if (p.Length == 0) return channel >= 9 ? 1 : 0;
                if (percent <= p[0].x) return p[0].y;
                for (int i = 1; i < p.Length; i++) if (percent <= p[i].x)
                    return Mathf.LerpUnclamped(p[i - 1].y, p[i].y, (percent - p[i - 1].x) / Mathf.Max(0.000001f, p[i].x - p[i - 1].x));
                return p[p.Length - 1].y;
            }
        }

        public sealed class Surface
        {
            public uint texture;
            public int blend, cells, rawField80;
        }

        public static Node[] Nodes;
        public static Surface[] Surfaces;
        public static int RenderNodes, CurveKeys;
        public static Mesh Quad;

        static int I(byte[] b, int p) { return BitConverter.ToInt32(b, p); }
        static uint U(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static float F(byte[] b, int p) { return BitConverter.ToSingle(b, p); }
        static Vector3 V(byte[] b, int p) { return new Vector3(F(b, p), F(b, p + 4), F(b, p + 8)); }

        /// <summary>
        /// Requires DraratixCombatAssets so each surface texture can be checked against its texture
        /// table.
        /// </summary>
        public static void Load()
        {
            if (Nodes != null) return;
            DraratixCombatAssets.Load();
            var file = File.ReadAllBytes(Path.Combine(Root, "original_effects/0x1587139A_869.bin"));
            // The header must declare 36 nodes, 0x2dc curve keys and 18 materials, and the file
            // must be exactly 40872 bytes, which is the sum of the sections laid out below.
            if (U(file, 0) != 0x42584645u || I(file, 12) != 36 || I(file, 16) != 0x2dc || I(file, 20) != 18 || file.Length != 40872)
                throw new InvalidDataException("Original death EFXB layout");
            // Nodes start at 24 and take 880 bytes each, so 24 + 36 * 880 = 31704 is where the
            // curve keys start; 732 keys of 8 bytes end at 37560, where 18 materials of 184 bytes
            // end at 40872.
            const int nodesOffset = 24, curvesOffset = 31704, materialsOffset = curvesOffset + 0x2dc * 8;
            CurveKeys = 0x2dc;
            Nodes = new Node[36];
            Surfaces = new Surface[18];
            for (int m = 0; m < 18; m++)
            {
                int p = materialsOffset + m * 184;
                // Two specific texture ids get 64 cells, every other texture gets 1.
                Surfaces[m] = new Surface { texture = U(file, p + 4), blend = I(file, p + 28), rawField80 = I(file, p + 80), cells = U(file, p + 4) == 0xfa9977ab || U(file, p + 4) == 0x522afa2d ? 64 : 1 };
                if (!DraratixCombatAssets.Textures.ContainsKey(Surfaces[m].texture)) throw new InvalidDataException("Death material source texture");
            }
            for (int i = 0; i < 36; i++)
            {
                // Each node block begins with a child count at +4 and up to eight child indices
                // from +8, and its property fields start 40 bytes in.
                int p = nodesOffset + i * 880, n = p + 40;
                int children = I(file, p + 4);
                if (children < 0 || children > 8) throw new InvalidDataException("Death effect child count");
                var node = new Node { id = i, kind = I(file, n), life = F(file, n + 4), variation = F(file, n + 8), count = I(file, n + 20), radius = F(file, n + 32), position = V(file, n + 184), scale = V(file, n + 200), rotation = V(file, n + 248), mesh = U(file, n + 280), material = I(file, n + 296), secondMaterial = I(file, n + 304), children = new int[children], curves = new Vector2[16][] };
                for (int j = 0; j < children; j++) node.children[j] = I(file, p + 8 + j * 4);
                for (int c = 0; c < 16; c++)
                {
                    // Each of the 16 channels is a count and an offset into the shared key table,
                    // each key being an x and a y float, and every range must fit inside the 732
                    // keys.
                    int offset = I(file, n + 52 + c * 8), count = I(file, n + 48 + c * 8);
                    if (offset < 0 || count < 0 || offset + count > 0x2dc) throw new InvalidDataException("Death curve reference");
                    node.curves[c] = new Vector2[count];
                    for (int k = 0; k < count; k++) node.curves[c][k] = new Vector2(F(file, curvesOffset + (offset + k) * 8), F(file, curvesOffset + (offset + k) * 8 + 4));
                }
                Nodes[i] = node;
                if (node.kind == 1 || node.kind == 3) RenderNodes++;
            }
            for (int i = 0; i < 36; i++) foreach (var child in Nodes[i].children)
            {
                // Every child must have a higher index than its parent and only one parent, so the
                // hierarchy is a forest whose parents always come before their children in Nodes.
                if (child <= i || child >= 36 || Nodes[child].parent >= 0) throw new InvalidDataException("Death hierarchy");
                Nodes[child].parent = i;
            }
            // Nodes of kind 1 or 3 are counted as render nodes, and exactly 15 are required.
            if (RenderNodes != 15) throw new InvalidDataException("Death render-node count");
            // Unit quad centred on the origin in the XY plane, with UVs spanning 0 to 1, two
            // triangles and white vertex colours.
            Quad = new Mesh { name = "Host quad for source death sprite render nodes" };
            Quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            Quad.triangles = new[] { 0, 1, 2, 1, 3, 2 };
            Quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            Quad.RecalculateNormals();
            Quad.RecalculateBounds();
        }
    }
}
