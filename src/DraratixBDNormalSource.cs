/*
 * Runs a loaded program on an OriginalMscTasks VM and answers its system calls from fixed tables,
 * callback input and a steering slot object. The constructor seeds globals and installs World as
 * the handler. Enter binds task 0 to entry 447 and runs the first VM step, then each Step advances
 * one tick. When the program raises global 12, Step rebinds task 0 to entry 449 and the loop phase
 * begins. World records the slot yaw, speed and turn values the program writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public sealed class DraratixBDNormalSource {
  public readonly OriginalMscTasks VM;
  /// <summary>
  /// Replies for system call 0 with leading argument 0x10001, keyed by the other two arguments
  /// packed high and low into one 64-bit value; unknown keys reply 0.
  /// </summary>
  private readonly Dictionary<ulong, uint> tables;
  /// <summary>
  /// Invoked before a VM step whenever steering is active; it should set InputMask and CameraYaw,
  /// which are then copied into global 94 and returned for call 0 with argument 262149.
  /// </summary>
  public Action<DraratixBDNormalSource> ReadLoopInput;
  public int InputMask, CameraYaw, TurnWrites, LastTurn, SlotYaw, StartHeading;
  public bool EnableStartupSteering;
  public readonly OriginalSceneVelocity SteeringSlots = new OriginalSceneVelocity();
  public bool LoopSteering => ReadLoopInput != null && Loop;
  public bool SteeringActive => ReadLoopInput != null && (Loop || EnableStartupSteering);
  public Vector3 LoopForward => new Vector3(-SteeringSlots.World[0,2], 0, SteeringSlots.World[2,2]).normalized;
  public Vector3 ThrustForward {
    get {
      // SlotYaw is read as hundredths of a degree and halved for a Y-axis quaternion: 9000 gives
      // 90°, a half angle of 0.785 rad and the quaternion (0, 0.707, 0, 0.707).
      float half = SlotYaw * 0.01f * Mathf.PI / 180 * 0.5f;
      var source = OriginalBodyMatrixMath.TRS(Vector3.zero, new Quaternion(0, (float)Math.Sin(half), 0,
        (float)Math.Cos(half)), Vector3.one);
      var frame = OriginalBodyMatrixMath.Multiply(SteeringSlots.World, source);
      return new Vector3(-frame[0,2], 0, frame[2,2]).normalized;
    }
  }
  public int Tick, Phase, SpeedUnits, LoopTick;
  public bool Loop => Phase == 1;
  public int Remaining => VM.Globals[171];
  public int Ready => VM.Globals[12];
  public DraratixBDNormalSource(bool air) {
    DraratixNIStageAssets.Load();
    VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
    VM.WorldSyscall = World;
    var support = new DraratixCommonPoseSource(_ => 0U); tables = support.Tables;
    // -1043386990 is the int holding the bit pattern 0xC1CF2D92, which is also the reply to system
    // call 75.
    VM.Globals[21] = -1043386990; VM.Globals[25] = air ? 0x1000000 : 0;
    VM.Globals[180] = VM.Globals[284] = VM.Globals[466] = 100; VM.Globals[44] = -1;
    VM.Globals[149] = -1028547310;
  }
  public void Enter() {
    if (EnableStartupSteering && ReadLoopInput != null) {
      ReadLoopInput(this); VM.Globals[94] = InputMask;
    }
    VM.Bind(0, VM.Program.Entries[447], new uint[0]);
    VM.Step(new int[1]);
  }
  public void Step() {
    Tick++;
    // Global 12 is cleared so the switch happens only once; LoopTick stays 0 on this tick and
    // reaches 1 on the next.
    if (Phase == 0 && Ready != 0) { Phase = 1; LoopTick = 0; VM.Globals[12] = 0; VM.Bind(0, VM.Program.Entries[449], new uint[0]); }
    else if (Loop) LoopTick++;
    // This is checked after the phase switch, so loop steering already reads input on the switch
    // tick.
    if (SteeringActive) { ReadLoopInput(this); VM.Globals[94] = InputMask; }
    VM.Step(new int[1]);
  }
  private static bool Same(uint[] a, params uint[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
  private uint World(int sid, uint[] a) {
    if (sid == 0) {
      if (a.Length == 3 && a[0] == 0x10001) {
        // Arguments {0x10001, 2, 29} look up key 0x20000001D and also capture global 273 as
        // StartHeading.
        if (a[1] == 2 && a[2] == 29) StartHeading = VM.Globals[273];
        return tables.TryGetValue((ulong)a[1] << 32 | a[2], out var v) ? v : 0;
      }
      // A negative CameraYaw is sent as two's complement, so -1 becomes 0xFFFFFFFF; without
      // steering the reply is 0.
      if (Same(a, 262149)) return SteeringActive ? (uint)CameraYaw : 0;
      if (a.Length == 2 && a[0] == 0xB0005) return DraratixBDTurnData.GlobalParameters.TryGetValue(
        a[1], out var value) ? value : throw new InvalidDataException("BD global parameter absent");
      if (Same(a, 262144U, 5U) || Same(a, 262145U, 5U) || Same(a, 393229U) || Same(a, 983040U, 7U) ||
          Same(a, 786443U) || Same(a, 786449U)) return 0U;
      if (Same(a, 1048576U, 100U)) return 100U;
      if (a.Length == 3 && a[0] == 0x60006 && a[1] == DraratixBDNormalData.TableID)
        return DraratixBDNormalData.Parameters.TryGetValue(a[2], out var value)
          ? value : throw new InvalidDataException("BD parameter absent");
    }
    if (sid == 75 && Same(a, 1)) return 0xC1CF2D92;
    if (sid == 70) {
      if (a[0] == 21 && a.Length == 2) return a[1];
      if (a[0] == 1 && a.Length == 5 && a[1] == 2) {
        // Both fields are stored before a nonzero a[3] throws; the int casts keep the bits, so
        // 0xFFFFFFFF becomes a SlotYaw of -1.
        SpeedUnits = (int)a[4]; SlotYaw = (int)a[2];
        if (a[3] != 0) throw new InvalidDataException("Unported BD slot pitch"); return 0;
      }
      // This must come before the zero reply below, which also accepts code 0: with steering off,
      // turn writes land there and are neither counted nor forwarded.
      if (a[0] == 0 && SteeringActive) {
        if (a.Length != 2) throw new InvalidDataException("BD turn arguments");
        LastTurn = (int)a[1]; TurnWrites++; return SteeringSlots.Syscall(a);
      }
      if (a[0] == 0 || a[0] == 3 || a[0] == 5 || a[0] == 6 || a[0] == 9 || a[0] == 16) return 0U;
      throw new InvalidDataException("Unprovided normal BD motion " + a[0]);
    }
    if (sid == 71 && (a[0] == 2 || a[0] == 3 || a[0] == 4 || a[0] == 5 || a[0] == 16 || a[0] == 17 || a[0] == 18)) return 0U;
    switch (sid) {
      case 74: case 76: case 79: case 83: case 88: return 0U;
    }
    if (sid == 1 && (a[0] == 0x30001 || a[0] == 0x10000)) return 0U;
    // Anything unmatched throws with the sid and hex arguments, e.g. sid 5 with {1, 255} gives
    // "Unprovided normal BD SYS 5/1,FF".
    throw new InvalidDataException("Unprovided normal BD SYS " + sid + "/" + string.Join(",", Array.ConvertAll(a,
      (Converter<uint,string>)(v => v.ToString("X")))));
  }}

public static class DraratixBDNormalData {
  public const uint TableID = 0xC2B19D12;
  /// <summary>
  /// Values above 0x7FFFFFFF encode negatives in two's complement, e.g. 0xFFFFFFFE is -2; a key
  /// absent here makes World throw.
  /// </summary>
  public static readonly Dictionary<uint, uint> Parameters = new Dictionary<uint, uint>{{114397741,0},{141248349,50},{191135957,50},{194952910,0},{217283287,0},{224113391,303},{241707944,140},{301981108,190},{397006893,9},{411654741,0},{699042308,0xFFFFFFFE},{745984167,7},{757648459,0},{771207061,20},{783193131,312},{855449308,2},{936497238,0xFFFFFFF6},{1006232094,100},{1077005188,70},{1104854725,110},{1167349226,0},{1296786922,0},{1298144853,30},{1332763565,25},{1417792756,230},{1455758983,92},{1479622391,5},{1586278211,0},{1593247159,6},{1618748860,280},{1818495127,0xFFFFFFFB},{1869552630,0},{1916929642,0},{1937597684,65},{2004131282,92},{2079607361,0},{2082828961,15},{2084369629,30},{2094245650,50},{2105145082,350},{2119727267,75},{2171853337,4},{2214869549,4},{2366281795,0xFFFFFFEC},{2396818798,92},{2459430772,0},{2516200301,0},{2545847804,12},{2587329416,0},{2661961366,75},{2681233959,0},{2761066425,364},{2774363230,95},{2815147015,35},{2987091913,70},{3154192353,80},{3323294593,310},{3334193991,16},{3445485948,11},{3477417305,10},{3598721956,30},{3715571947,92},{3726569818,3},{3808238587,0},{3851476962,0},{3860936497,1524},{3965193164,20},{4089032069,0},{4089760489,1533},{4098661710,85},{4116307185,280},{4172919918,0},{4274390687,90},{4286225547,0}};
  /// <summary>
  /// Sixty-five rows, with the first column holding the index 0–64. The second column is 0 for rows
  /// 0–3 and 1 after that, and the third drops by 100 per row to 0, restarting at 1900 in row 4.
  /// The last two columns step down by 5 per row, restart at 359–364 in row 4, and settle at
  /// 230–230 from row 31.
  /// </summary>
  public static readonly int[][] Reference = {
    new[]{0,0,300,0,359,364}, new[]{1,0,200,0,354,359}, new[]{2,0,100,0,349,354}, new[]{3,0,0,1,344,349},
    new[]{4,1,1900,0,359,364}, new[]{5,1,1800,0,354,359}, new[]{6,1,1700,0,349,354}, new[]{7,1,1600,0,344,349},
    new[]{8,1,1500,0,339,344}, new[]{9,1,1400,0,334,339}, new[]{10,1,1300,0,329,334}, new[]{11,1,1200,0,324,329},
    new[]{12,1,1100,0,319,324}, new[]{13,1,1000,0,314,319}, new[]{14,1,900,0,309,314}, new[]{15,1,800,0,304,309},
    new[]{16,1,700,0,299,304}, new[]{17,1,600,0,294,299}, new[]{18,1,500,0,289,294}, new[]{19,1,400,0,284,289},
    new[]{20,1,300,0,279,284}, new[]{21,1,200,0,274,279}, new[]{22,1,100,0,269,274}, new[]{23,1,0,0,264,269},
    new[]{24,1,0,0,259,264}, new[]{25,1,0,0,254,259}, new[]{26,1,0,0,249,254}, new[]{27,1,0,0,244,249},
    new[]{28,1,0,0,239,244}, new[]{29,1,0,0,234,239}, new[]{30,1,0,0,230,234}, new[]{31,1,0,0,230,230},
    new[]{32,1,0,0,230,230}, new[]{33,1,0,0,230,230}, new[]{34,1,0,0,230,230}, new[]{35,1,0,0,230,230},
    new[]{36,1,0,0,230,230}, new[]{37,1,0,0,230,230}, new[]{38,1,0,0,230,230}, new[]{39,1,0,0,230,230},
    new[]{40,1,0,0,230,230}, new[]{41,1,0,0,230,230}, new[]{42,1,0,0,230,230}, new[]{43,1,0,0,230,230},
    new[]{44,1,0,0,230,230}, new[]{45,1,0,0,230,230}, new[]{46,1,0,0,230,230}, new[]{47,1,0,0,230,230},
    new[]{48,1,0,0,230,230}, new[]{49,1,0,0,230,230}, new[]{50,1,0,0,230,230}, new[]{51,1,0,0,230,230},
    new[]{52,1,0,0,230,230}, new[]{53,1,0,0,230,230}, new[]{54,1,0,0,230,230}, new[]{55,1,0,0,230,230},
    new[]{56,1,0,0,230,230}, new[]{57,1,0,0,230,230}, new[]{58,1,0,0,230,230}, new[]{59,1,0,0,230,230},
    new[]{60,1,0,0,230,230}, new[]{61,1,0,0,230,230}, new[]{62,1,0,0,230,230}, new[]{63,1,0,0,230,230},
    new[]{64,1,0,0,230,230}};
}
}
