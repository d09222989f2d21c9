/*
 * Groups three static helpers. One does 4x4 matrix products and TRS construction with every
 * intermediate passed through a byte round trip in a fixed summation order. DraratixShotJit.Warm
 * looks up a fixed list of methods by name and parameter count once, requests each one's entry
 * pointer, and stores per-method outcomes and total time in a Result kept in Last.
 * DraratixColdShot, once armed by Prepare, times up to eight shots: Begin opens a row, Clock and
 * Add fill timing slots, End closes the row, and Save writes the rows as JSON.
 */
using EvsaVel.OriginalEffects;
using RoR2;
using RoR2.Projectile;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UE = UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class OriginalBodyMatrixMath058
    {
        /// <summary>
        /// Each element is summed as (row·col for index 2 plus index 0) plus (index 3 plus index
        /// 1), always in this pairing; reordering would change the rounding in the last bits.
        /// </summary>
        public static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 product = new Matrix4x4();
            for (int column = 0; column < 4; column++)
                for (int row = 0; row < 4; row++)
                    product[row, column] = G(G(G(a[row, 2] * b[2, column]) + G(a[row, 0] * b[0, column])) +
                                             G(G(a[row, 3] * b[3, column]) + G(a[row, 1] * b[1, column])));
            return product;
        }

        /// <summary>
        /// Builds the rotation from the quaternion as given, without normalizing, scales columns 0,
        /// 1 and 2 by scale x, y and z, and writes translation into column 3; row 3 stays 0,0,0,1
        /// from identity.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 translate, Quaternion rotate, Vector3 scale)
        {
            float xx = G(G(rotate.x + rotate.x) * rotate.x), yy = G(G(rotate.y + rotate.y) * rotate.y),
                  zz = G(G(rotate.z + rotate.z) * rotate.z), xy = G(G(rotate.x + rotate.x) * rotate.y),
                  xz = G(G(rotate.x + rotate.x) * rotate.z), yz = G(G(rotate.y + rotate.y) * rotate.z),
                  xw = G(G(rotate.x + rotate.x) * rotate.w), yw = G(G(rotate.y + rotate.y) * rotate.w),
                  zw = G(G(rotate.z + rotate.z) * rotate.w);
            Matrix4x4 m = UE.Matrix4x4.identity;
            m[0, 0] = G(G(G(1f - yy) - zz) * scale.x); m[1, 0] = G(G(xy + zw) * scale.x); m[2, 0] = G(G(xz - yw) * scale.x);
            m[0, 1] = G(G(xy - zw) * scale.y); m[1, 1] = G(G(G(1f - xx) - zz) * scale.y); m[2, 1] = G(G(yz + xw) * scale.y);
            m[0, 2] = G(G(xz + yw) * scale.z); m[1, 2] = G(G(yz - xw) * scale.z); m[2, 2] = G(G(G(1f - xx) - yy) * scale.z);
            m[0, 3] = translate.x; m[1, 3] = translate.y; m[2, 3] = translate.z;
            return m;
        }

        /// <summary>
        /// Round-trips the value through its four bytes, giving a value held at 32-bit float width.
        /// </summary>
        private static float G(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
    }

    public static class DraratixShotJit
    {
        /// <summary>
        /// Outcome of the first Warm call, kept for later callers and diagnostics.
        /// </summary>
        public static Result Last;
        /// <summary>
        /// Publishes the Result before any work, so a failure partway still leaves an attempted
        /// record that stops Warm from running again.
        /// </summary>
        private static Result BeginAttempt()
        {
            Result value = new Result { attempted = true };
            Last = value;
            return value;
        }

        [Serializable]
        public sealed class MethodRecord
        {
            public string name;
            public bool pointerAvailable;
            public bool skipped;
            public string error;
        }

        [Serializable]
        public sealed class Result
        {
            public bool attempted;
            public bool completed;
            public bool efficacyVerified;
            public int requested;
            public int pointers;
            public int skipped;
            public int errors;
            public double milliseconds;
            public string failure;
            public MethodRecord[] methods;
        }

        /// <summary>
        /// DeclaredOnly means inherited members are not searched; only members declared on the
        /// given type count.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                                        BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Adds one record and counts it as requested, then classifies it: a null method is an
        /// error, one without a managed body is skipped, and any other requests its entry pointer,
        /// where zero counts as an error.
        /// </summary>
        private static void Prepare(MethodBase method, string label, List<MethodRecord> rows, Result result)
        {
            MethodRecord row = new MethodRecord { name = label };
            rows.Add(row);
            ++result.requested;
            if (method == null)
            {
                row.error = "Expected method not found";
                ++result.errors;
                return;
            }
            try
            {
                MethodImplAttributes impl = method.GetMethodImplementationFlags();
                // These kinds have no managed body to prepare: abstract, open generic, P/Invoke,
                // internal-call or runtime-implemented methods.
                if (method.IsAbstract || method.ContainsGenericParameters || method.DeclaringType.ContainsGenericParameters ||
                    (method.Attributes & MethodAttributes.PinvokeImpl) != 0 || (impl & MethodImplAttributes.InternalCall) != 0 ||
                    (impl & MethodImplAttributes.Runtime) != 0 || method.GetMethodBody() == null)
                {
                    row.skipped = true;
                    ++result.skipped;
                    return;
                }
                row.pointerAvailable = method.MethodHandle.GetFunctionPointer() != IntPtr.Zero;
                if (row.pointerAvailable) ++result.pointers;
                else
                {
                    row.error = "Managed entry pointer unavailable";
                    ++result.errors;
                }
            }
            catch (Exception e)
            {
                // Any reflection exception becomes an error for this method instead of ending the
                // whole pass.
                row.error = e.GetType().Name + ": " + e.Message;
                ++result.errors;
            }
        }

        /// <summary>
        /// Takes the single method with this name and parameter count; a second match records an
        /// ambiguous error with no pointer request, and no match passes null so Prepare records it
        /// as not found.
        /// </summary>
        private static void Method(Type type, string name, int arguments, List<MethodRecord> rows, Result result)
        {
            MethodInfo selected = null;
            foreach (MethodInfo value in type.GetMethods(All))
            {
                if (value.Name != name || value.GetParameters().Length != arguments) continue;
                if (selected != null) { Prepare(null, type.FullName + "::" + name + " (ambiguous)", rows, result); return; }
                selected = value;
            }
            Prepare(selected, type.FullName + "::" + name, rows, result);
        }

        /// <summary>
        /// Only the first call does the work; later calls return the same Result, and problems are
        /// logged as a warning and returned rather than thrown.
        /// </summary>
        public static Result Warm()
        {
            if (Last != null && Last.attempted) return Last;
            Result result = BeginAttempt();
            List<MethodRecord> rows = new List<MethodRecord>(17);
            long began = Stopwatch.GetTimestamp();
            try
            {
                Method(typeof(DraratixPilot), "FireOrdinaryMicro", 0, rows, result);
                Method(typeof(DraratixPilot), "PlayOrdinaryPod", 1, rows, result);
                Method(typeof(DraratixPilot), "ApplyWeaponPart", 1, rows, result);
                Method(typeof(DraratixPilot), "FireSourceShot", 5, rows, result);
                Method(typeof(DraratixPilot), "ExecuteResolvedSourceShot", 8, rows, result);
                Method(typeof(Preview), "RefreshMuzzlePose", 0, rows, result);
                Method(typeof(Preview), "RefreshPilotPose", 1, rows, result);
                Method(typeof(Preview), "OriginalMuzzle", 4, rows, result);
                Method(typeof(DraratixMissileFlight), "Awake", 0, rows, result);
                Method(typeof(DraratixMissileFlight), "Initialized", 1, rows, result);
                Method(typeof(DraratixMissileTrail), "Initialize", 2, rows, result);
                Method(typeof(DraratixMissileFlightEffects), "Initialize", 1, rows, result);
                ConstructorInfo constructor = null;
                foreach (ConstructorInfo value in typeof(DraratixCharacterEffects.Handle).GetConstructors(All))
                {
                    // Picks the first instance constructor with eight parameters.
                    if (!value.IsStatic && value.GetParameters().Length == 8) { constructor = value; break; }
                }
                Prepare(constructor, typeof(DraratixCharacterEffects.Handle).FullName + "::.ctor", rows, result);
                Method(typeof(DraratixCharacterEffects.Handle), "Get", 3, rows, result);
                Method(typeof(ProjectileManager), "FireProjectileServer", 4, rows, result);
                Method(typeof(ProjectileManager), "InitializeProjectile", 2, rows, result);
                // Set only if every lookup ran without an exception reaching the catch below.
                result.completed = true;
            }
            catch (Exception e) { result.failure = e.GetType().Name + ": " + e.Message; ++result.errors; }
            finally
            {
                result.methods = rows.ToArray();
                // Converts Stopwatch ticks to milliseconds as ticks times 1000 over Frequency; the
                // finally fills methods and timing even after a failure.
                result.milliseconds = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
            }
            if (result.errors > 0)
                UE.Debug.LogWarning("[EvsaVel] Optional managed shot JIT preparation: " + result.pointers +
                                    " pointers, " + result.errors + " errors; normal initialization continues");
            return result;
        }
    }

    /// <summary>
    /// Per-shot timing recorder with a fixed capacity of eight rows.
    /// </summary>
    public static class DraratixColdShot
    {
        [Serializable]
        public sealed class Shot
        {
            /// <summary>
            /// The before and after values are snapshots taken in Begin and End, so their
            /// difference shows what one shot added to the projectile rules and the pilot's shot
            /// count.
            /// </summary>
            public int ordinal, frame, rulesBefore, rulesAfter, shotsBefore, shotsAfter, maps;
            public bool voiceReady;
            public double totalMs, voiceMs, podMs, poseMs, muzzleAimMs, resolvedMs, networkMs,
                traceMs, prefabMs, spawnMs, launchEffectMs, rulesMs, trailMs, flightEffectMs,
                nativeSpawnMs, nativeFirstStepMs, mapMs;
        }

        [Serializable]
        public sealed class Report
        {
            public bool actualRoR2 = true;
            public int count;
            public Shot[] shots;
        }

        /// <summary>
        /// Fixed capacity; shots after the eighth are not recorded until Prepare runs again.
        /// </summary>
        private static readonly Shot[] rows = new Shot[8];
        /// <summary>
        /// 各shotの監視は明示的に始めた経路だけで有効にする。
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// Arms recording and replaces all rows with fresh ones, so a second Prepare discards
        /// earlier results.
        /// </summary>
        public static void Prepare()
        {
            enabled = true;
            for (int index = 0; index < rows.Length; index++) rows[index] = new Shot();
            count = 0;
            current = null;
        }
        /// <summary>
        /// Row being filled between Begin and End; null means no shot is open.
        /// </summary>
        private static Shot current;
        private static long began;
        private static int count;
        /// <summary>
        /// NativeCompute counters captured in Begin and subtracted in End to get this shot's map
        /// calls and time.
        /// </summary>
        private static long maps;
        private static double mapMs;

        /// <summary>
        /// Returns 0 while no shot is open, and Add treats that as a no-op, so callers can time
        /// sections unconditionally.
        /// </summary>
        public static long Clock() { return current != null ? Stopwatch.GetTimestamp() : 0; }
        public static void Begin(DraratixPilot pilot)
        {
            // Opens no row when recording is not armed or all eight rows are used.
            if (!enabled || count >= rows.Length) return;
            current = rows[count];
            // The ordinal is one-based: the first shot after Prepare gets 1.
            current.ordinal = ++count;
            current.frame = UE.Time.frameCount;
            current.rulesBefore = DraratixProjectileRules.Rows.Count;
            current.shotsBefore = pilot.SourceShotsFired;
            DraratixVoice voice = pilot.GetComponent<DraratixVoice>();
            current.voiceReady = voice != null && voice.Ready;
            maps = NativeCompute.PerfMapCalls;
            mapMs = NativeCompute.PerfMapMilliseconds;
            began = Stopwatch.GetTimestamp();
        }
        /// <summary>
        /// Adds the milliseconds elapsed since start to one of fifteen slots chosen by kind 0 to
        /// 14; any other kind is dropped.
        /// </summary>
        public static void Add(int kind, long start)
        {
            if (current == null || start == 0) return;
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            switch (kind)
            {
                case 0: current.voiceMs += ms; break;
                case 1: current.podMs += ms; break;
                case 2: current.poseMs += ms; break;
                case 3: current.muzzleAimMs += ms; break;
                case 4: current.resolvedMs += ms; break;
                case 5: current.networkMs += ms; break;
                case 6: current.traceMs += ms; break;
                case 7: current.prefabMs += ms; break;
                case 8: current.spawnMs += ms; break;
                case 9: current.launchEffectMs += ms; break;
                case 10: current.rulesMs += ms; break;
                case 11: current.trailMs += ms; break;
                case 12: current.flightEffectMs += ms; break;
                case 13: current.nativeSpawnMs += ms; break;
                case 14: current.nativeFirstStepMs += ms; break;
            }
        }
        /// <summary>
        /// Closes the open row with its total time and counter deltas; the row keeps its values
        /// until Save or Prepare.
        /// </summary>
        public static void End(DraratixPilot pilot)
        {
            if (current == null) return;
            current.totalMs = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
            current.rulesAfter = DraratixProjectileRules.Rows.Count;
            current.shotsAfter = pilot.SourceShotsFired;
            // Difference of the map call counter, narrowed to int for the row.
            current.maps = (int)(NativeCompute.PerfMapCalls - maps);
            current.mapMs = NativeCompute.PerfMapMilliseconds - mapMs;
            current = null;
        }
        /// <summary>
        /// Disarms recording and writes only the rows used so far, so a count of 3 copies rows 0 to
        /// 2. The outer object is built as text, with each row serialized separately by
        /// JsonUtility.
        /// </summary>
        public static void Save(string path)
        {
            enabled = false;
            Shot[] filled = new Shot[count];
            Array.Copy(rows, filled, count);
            List<string> json = new List<string>();
            foreach (Shot row in filled) json.Add(UE.JsonUtility.ToJson(row, true));
            System.IO.File.WriteAllText(path, "{\"actualRoR2\":true,\"count\":" + count + ",\"shots\":[" +
                                           string.Join(",", json.ToArray()) + "]}");
        }
    }
}
