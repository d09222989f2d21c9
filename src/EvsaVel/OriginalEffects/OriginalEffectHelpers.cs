/*
 * Collects per-frame helpers for effect playback, each self-contained and sharing no state with
 * the others. The stateful ones (the hit cooldown, the post filter and the strip builder) expect
 * Tick once per frame. The burst table reads typed values out of a validated binary blob, and the
 * selectors return 32-bit ids or raw values for other code to resolve. StripGeometry runs two GPU
 * passes per Tick and must see its counts in CountBytes before ReadComplete validates them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.OriginalEffects;

public sealed class OriginalHitCooldown {
  /// <summary>
  /// uint.MaxValue marks a free bucket, so it is reserved and never used as a live id.
  /// </summary>
  public readonly uint[] Ids = { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue };

  // _7ad7a0: equal id is rejected; add to free bucket; replace oldest only if all buckets are occupied
  public readonly uint[] Remaining = new uint[4];
  /// <summary>
  /// Returns true only when id took a bucket. When all four are busy, the bucket with the smallest
  /// Remaining is overwritten. For example, with remainings 5, 2, 9 and 7, the second bucket is
  /// replaced. If every busy bucket holds uint.MaxValue as its remaining, none is strictly smaller
  /// and the id is refused.
  /// </summary>
  public bool Admit(uint id, uint interval) {
    for (var i = 0; i < 4; ++i) if (Ids[i] == id) return false;
    for (var i = 0; i < 4; ++i) if (Ids[i] == uint.MaxValue) {
        Ids[i] = id; Remaining[i] = interval; return true;
      }
    var oldest = -1; var min = uint.MaxValue;
    for (var i = 0; i < 4; ++i)
      if (Ids[i] != uint.MaxValue && Remaining[i] < min) { min = Remaining[i]; oldest = i; }
    if (oldest < 0) return false;
    Ids[oldest] = id; Remaining[oldest] = interval; return true;
  }

  // _7ad940: an elapsed timer releases the bucket
  public void Tick() {
    // A bucket admitted with interval 2 goes 2 to 1, then 1 to 0, and is freed on the third Tick.
    for (var i = 0; i < 4; ++i) if (Ids[i] != uint.MaxValue) {
        if (Remaining[i] == 0) Ids[i] = uint.MaxValue;
        else Remaining[i]--;
      }
  }
}

public sealed class OriginalBurstParameters {
  public OriginalBurstParameters(byte[] source) {
    bytes = source;
    // The table must be at least 32 bytes of header, starting with the magic value, with counts at
    // bytes 16, 20 and 24.
    if (source.Length < 32 || BitConverter.ToUInt32(source, 0) != 0xCDABB8A9)
      throw new InvalidDataException("Source burst table magic");
    int rows = BitConverter.ToInt32(source, 16), fields = BitConverter.ToInt32(source, 20),
        stride = BitConverter.ToInt32(source, 24);
    // The length must match exactly: the header, 16 bytes per field (a 4-byte id plus a 12-byte
    // entry), 4 bytes per row id, then stride bytes per row. With 6 rows and 105 fields, row data
    // starts at byte 1736.
    if (rows != 6 || fields != 105 || stride < 4 || 32L + fields * 16L + rows * 4L + (long)rows * stride != source.Length)
      throw new InvalidDataException("Source burst table extent");
    var ids = 32 + fields * 16; var start = ids + rows * 4;
    for (var row = 0; row < rows; ++row)
      this.rows.Add(BitConverter.ToUInt32(source, ids + row * 4), start + row * stride);
    for (var index = 0; index < fields; ++index) {
      var id = BitConverter.ToUInt32(source, 32 + index * 4);
      // Each 12-byte entry holds an 8-byte offset within a row, then a 4-byte type read at offset
      // + 8.
      var offset = BitConverter.ToUInt64(source, 32 + fields * 4 + index * 12);
      // The check keeps every 4-byte read inside its row.
      if (offset + 4UL > (ulong)stride) throw new InvalidDataException("Source burst field extent");
      this.fields.Add(id, (int)offset);
      types.Add(id, BitConverter.ToInt32(source, 40 + fields * 4 + index * 12));
    }
  }

  /// <summary>
  /// alternate overrides variant. Variants other than 1 to 4 fall to the last id.
  /// </summary>
  public static uint Row(int variant, bool alternate = false) => alternate ? 0x76EF065F :
    variant == 1 ? 0xDD36F7E0 : variant == 2 ? 0x7B41FC54 : variant == 3 ? 0xBEE6C2DA :
    variant == 4 ? 0x1891C96E : 0xECDEED7D;

  /// <summary>
  /// Returns the raw 32 bits. An unknown row or field id throws KeyNotFoundException.
  /// </summary>
  public uint Bits(uint row, uint field) => BitConverter.ToUInt32(bytes, rows[row] + fields[field]);

  public uint Integer(int variant, uint field, bool alternate = false) {
    // Type 5 marks float fields, which this integer path refuses.
    if (types[field] == 5) throw new InvalidDataException("Source floating query requires native hundredths conversion");
    return Bits(Row(variant, alternate), field);
  }

  public float Float(int variant, uint field) {
    if (types[field] != 5) throw new InvalidDataException("Source burst field is not float");
    // Always reads the non-alternate row for the variant.
    return BitConverter.ToSingle(bytes, rows[Row(variant, false)] + fields[field]);
  }

  private readonly byte[] bytes;
  private readonly Dictionary<uint, int> rows = new Dictionary<uint, int>(), fields = new Dictionary<uint, int>(), types = new Dictionary<uint, int>();
}

public sealed class OriginalBlastEnvelope {
  public float Initial, Final; public int Frames;

  /// <summary>
  /// Interpolates linearly from Initial to Final over Frames, then halves. With Initial 10, Final
  /// 2, Frames 4 and age 2: (0.5*10 + 2*0.5)*0.5 = 3.
  /// </summary>
  public float Radius(uint age) => ((1f - age / (float)Frames) * Initial + Final * (age / (float)Frames)) * 0.5f;

  public bool Active(uint age) => age < (uint)Frames;
}

public static class OriginalDustSelector {
  public static uint Select(int groundFrames, int surface, float heightAboveFloor, float x, float y, float z) {
    // Returns 0 after fewer than 2 ground frames, or unless the height is below 5. The negated
    // form also rejects a NaN height.
    if (groundFrames < 2 || !(heightAboveFloor < 5f)) return 0;
    // Only the horizontal x/z distance decides the near or far variant.
    var far = (float)Math.Sqrt(x * x + z * z) > 0.5f;
    switch (surface) {
      case -1: // native fallback is also normal
      case 0: return far ? (uint)0xD46E4677 : (uint)0x4D6717CD;
      case 1:
      case 2:
      case 3: return far ? (uint)0xCD757736 : (uint)0x547C268C;
      default: throw new ArgumentOutOfRangeException("surface","Original space surface requires its stage timer bridge");
    }
  }
}

public sealed class PostFilter {
  public int Slot = -1, Age, Duration;
  public Float4 Color; public float Alpha, PreviousAlpha;
  /// <summary>
  /// Treats an alpha below 1e-6 in magnitude as off.
  /// </summary>
  public bool Enabled => Math.Abs(Alpha) >= 1e-6f;

  // _820540: inactive/different selection refills 14 or 40 and dissolves to zero
  public void Tick(int selected, Float4 target) {
    var active = selected >= 0 && selected < 128;
    // A selection change restarts the fade from the current alpha. A slot in 0..127 fades in over
    // 14 ticks; any other slot fades out over 40.
    if (selected != Slot) { PreviousAlpha = Alpha; Age = 0; Duration = active ? 14 : 40; Slot = selected; }
    // An inactive selection keeps the old color but targets zero alpha.
    if (active) Color = target; else Color.W = 0;
    if (Age < Duration) {
      ++Age;
      var t = Age / (float)Duration;
      // Blends toward the current target alpha, which is re-read each tick. From 1 to a target of
      // 0.5 over 14 ticks, tick 7 gives 0.75. After Duration, alpha holds.
      Alpha = ((1f - t) * PreviousAlpha) + Color.W * t;
    }
  }

  // _820760 kind 1 and _820b90 radius as a sphere grown by 3.5
  public static bool ContainsSphere(float dx,float dy,float dz,float radius,int kind) {
    if(kind!=1) throw new ArgumentException("Source sphere shape kind");
    var d=(float)Math.Sqrt(dx*dx+dy*dy+dz*dz);
    // Passes when radius exceeds distance minus 3.5. For example, distance 10 and radius 7 passes,
    // since 7 > 6.5.
    return radius>d-3.5f;
  }
}

public struct PostControl {
  public uint Kind; public bool Enabled; public Float4 Color; public float Strength, Rate;

  public static PostControl Evaluate(Element element,int elapsedFrames,float alphaScale=1,
    bool parentEnabled=true) {
    if(element.Kind!=10||element.PostEffectType>2) throw new ArgumentException("Source post element");
    var r=new PostControl{Kind=element.PostEffectType,Rate=element.PostEffectRate};
    // Bit 0 of ActionFlags makes a type-2 element loop forever.
    var infinite=element.PostEffectType==2&&(element.ActionFlags&1)!=0;
    // SET_LOOP_ENV_COLOR_RATE_AND_STRENGTH: Span=fmod(Frame,LIFE); Over=Frame
    var loop=infinite&&element.LifeBase>0?(float)(elapsedFrames%element.LifeBase):elapsedFrames;
    // With LifeBase 60 and 150 frames elapsed, a looping element samples at 30/60 = 0.5. A finite
    // one samples at 2.5 and is disabled. A LifeBase of 0 or less samples at 1.
    var s=element.LifeBase<=0?1:loop/element.LifeBase;
    r.Color=new Float4(element.Curves[12].SampleCPU(s),element.Curves[13].SampleCPU(s),
      element.Curves[14].SampleCPU(s),element.Curves[15].SampleCPU(s)*alphaScale);
    // Strength is the alpha after alphaScale has been applied.
    r.Strength=r.Color.W;
    r.Enabled=parentEnabled&&Math.Abs(alphaScale)>=1e-6f&&(infinite||elapsedFrames<element.LifeBase);
    return r;
  }
}

public sealed class StripGeometry:IDisposable {
  public readonly NativeCompute.Storage Info,Vertices,Counts; public readonly byte[] InfoBytes,VertexBytes;
  public readonly byte[] CountBytes=new byte[32]; public int Count; public bool Disposed;
  private readonly ParticlePrograms p; private readonly ParticleDefinition d; private readonly NativeCompute g;
  private readonly NativeCompute.Scope scope; private readonly NativeCompute.Storage sort;
  private readonly int particles,segments;

  public StripGeometry(ParticlePrograms programs,ParticleDefinition definition,int particleCapacity) {
    p=programs; d=definition; g=p.GPU; particles=particleCapacity; int visible=1;
    // Sizes for the widest strip element (Kind 5), using at least 1.
    foreach(var e in d.Source.Elements) if(e.Kind==5) visible=Math.Max(visible,checked((int)e.U(496)));
    segments=checked(particles*32*visible);
    // checked turns any int overflow into an exception. The 65535 cap bounds the sort index.
    if(segments>65535) throw new ArgumentException("Source strip sort index capacity");
    InfoBytes=new byte[segments*128]; VertexBytes=new byte[segments*192]; scope=g.NewScope();
    try {
      Info=g.Structured(scope,InfoBytes,128,true,true); Vertices=g.RawOutput(scope,VertexBytes.Length);
      Counts=g.UInts(scope,CountBytes); var index=new byte[segments*8];
      // Each 8-byte sort entry holds its segment number in its upper 4 bytes, leaving the lower 4
      // zero.
      for(var i=0;i<segments;++i) NativeCompute.Put(index,i*8+4,(uint)i);
      sort=g.Structured(scope,index,8,false,false);
    } catch { Dispose(); throw; }
  }
  public void Tick(NativeCompute.Storage indices,NativeCompute.Storage objects,NativeCompute.Storage matrices,
    NativeCompute.Storage ring,IntPtr environment) {
    g.Clear();
    // Copies the count of indices into byte 12 of Counts, which sizes the first pass.
    g.Count(Counts.Buffer,12,indices.UAV); g.SRV(0,indices.SRV,Counts.SRV);
    g.SRV(3,objects.SRV,matrices.SRV,ring.SRV); g.SRV(12,d.Elements.SRV); g.Constants(0,environment);
    g.Outputs(new[]{Info.UAV},new uint[]{0});
    g.ExecuteGroups(p.Kernel("efxExtractDrawInfoStrip3rd"),particles);
    g.Clear();
    // Copies the number of Info records written by the first pass into byte 16. It must follow
    // that pass, because the second pass and ReadComplete use it.
    g.Count(Counts.Buffer,16,Info.UAV); g.SRV(0,Info.SRV,Counts.SRV,sort.SRV,objects.SRV);
    g.Outputs(new[]{Vertices.UAV},new uint[]{uint.MaxValue});
    g.Execute(p.Kernel("efxConstructDrawBufferStrip3rd"),segments);g.Clear();
  }
  // The established persistent trail (CharacterGraph's fast path) holds a single strip; the full
  // tick covers it.
  public void TickSinglePersistent(NativeCompute.Storage indices,NativeCompute.Storage objects,NativeCompute.Storage matrices,
    NativeCompute.Storage ring,IntPtr environment) => Tick(indices,objects,matrices,ring,environment);
  public void ReadComplete() {
    // Reads the segment count from byte 16 of CountBytes, so the counts from Tick must already be
    // there. The particle count at byte 12 appears only in the error.
    Count=BitConverter.ToInt32(CountBytes,16);
    if(Count<0||Count>segments)
      throw new InvalidOperationException("Original strip segment count overflow "+Count+" / "+segments+" particles "+BitConverter.ToInt32(CountBytes,12));
  }
  public void Dispose() {
    // Repeated calls are ignored. Disposing the scope releases the storages created under it.
    if(Disposed)return;Disposed=true;if(g!=null)g.Clear();if(scope!=null)scope.Dispose();
  }
}
