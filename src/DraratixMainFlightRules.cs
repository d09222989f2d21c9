/*
 * Replays recorded guidance cases for the main projectile through DraratixProjectileRules, and
 * fails the load if the replay drifts from the recorded directions and positions. The file holds a
 * magic, a table of radii keyed by ID, and a list of cases. Each case advances a simulated
 * projectile one step toward a target on a circle.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static class DraratixMainFlightRules
{
    /// <summary>
    /// Key of the row in DraratixProjectileRules.Rows that this replay simulates.
    /// </summary>
    private const uint MainRowID = 4185823173u;
    /// <summary>
    /// Filled once by Load; while the table is non-empty, later Load calls return at once.
    /// </summary>
    public static readonly Dictionary<uint, float> Radii = new();
    public static int NativeCases;
    /// <summary>
    /// Largest deviation seen across all cases.
    /// </summary>
    public static float DirectionError, PositionError;

    public static void Load()
    {
        if (Radii.Count != 0) return;
        DraratixProjectileRules.Load();
        string file = Path.Combine(DraratixContent.Root, "original_main_ballistics.bin");
        using var r = new BinaryReader(File.OpenRead(file));
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWMAIN01") throw new InvalidDataException("Main projectile source magic");
        int radii = r.ReadInt32();
        for (int i = 0; i < radii; i++) Radii.Add(r.ReadUInt32(), r.ReadSingle());
        NativeCases = r.ReadInt32();
        Vector3 p = Vector3.zero, d = Vector3.forward;
        float age = 0;
        bool front = true;
        var main = DraratixProjectileRules.Rows[MainRowID];
        for (int i = 0; i < NativeCases; i++)
        {
            float angle = r.ReadSingle();
            int step = r.ReadInt32();
            bool steer = r.ReadBoolean(), expected = r.ReadBoolean();
            Vector3 expectedDirection = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            Vector3 expectedPosition = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Step 0 starts a new flight from the origin, heading along +Z.
            if (step == 0) { p = Vector3.zero; d = Vector3.forward; age = 0; front = true; }
            // The target lies 800 units out in the XZ plane; for example, an angle of 90 gives
            // (800, 0, 0).
            Vector3 target = new(Mathf.Sin(angle * Mathf.Deg2Rad) * 800f, 0,
                Mathf.Cos(angle * Mathf.Deg2Rad) * 800f);
            bool steering = DraratixProjectileRules.CanSteer(main, step, Vector3.Distance(p, target), age, ref front);
            // Turn gain is 1.25 for the first 8 steps and 1 afterwards.
            if (steering) d = DraratixProjectileRules.Steer(main, d, target - p, step < 8 ? 1.25f : 1f);
            float speed = DraratixProjectileRules.Speed(MainRowID, step);
            // age sums the distance travelled, not elapsed time.
            p += d * speed; age += speed;
            // Steering and the front flag must match each case exactly, while direction and
            // position only need to stay within tolerance.
            if (steering != steer || front != expected) throw new InvalidDataException("Main native guidance boundary");
            DirectionError = Mathf.Max(DirectionError, Vector3.Distance(d, expectedDirection));
            PositionError = Mathf.Max(PositionError, Vector3.Distance(p, expectedPosition));
        }
        // Requires exactly 500 cases, no trailing bytes, a direction error of at most 0.0001 and a
        // position error of at most 0.02.
        if (r.BaseStream.Position != r.BaseStream.Length || NativeCases != 500 ||
            DirectionError > 0.0001f || PositionError > 0.02f)
            throw new InvalidDataException(
                "Main projectile native trajectory mismatch dir=" + DirectionError + " pos=" + PositionError);
    }
}
