/*
 * Loads the charge reference file once and steps a single charge level at 60 ticks per second.
 * Load reads an 8-byte tag, fixed parameters, six named sample runs, and rejects any trailing
 * bytes. DraratixChargeState.Tick calls Load itself, so parameters are ready before the first
 * step. Advance turns elapsed seconds into whole ticks.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public static class DraratixChargeRules {
 public sealed class Reference {public string name; public Sample[] samples;}
 public struct Sample {public bool held,enabled,reset;public float fraction;public int level,ready;}
 public static int HoldFrames,DecayFrames,Stages;
 public static float High,Low;
 public static Reference[] References;
 /// <summary>
 /// Names are length-prefixed UTF-8, 1 to 80 bytes.
 /// </summary>
 private static string Text(BinaryReader r){int n=r.ReadInt32();if(n<1||n>80)throw new InvalidDataException("Charge reference name");return Encoding.UTF8.GetString(r.ReadBytes(n));}
 public static void Load(){
  if(References!=null)return;
  using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_charge.bin")))){
  if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWCHRG01")throw new InvalidDataException("Charge source magic");
  HoldFrames=r.ReadInt32();DecayFrames=r.ReadInt32();Stages=r.ReadInt32();High=r.ReadSingle();Low=r.ReadSingle();
  // Only these exact values are accepted: 60 frames to charge or drain, one stage, snap bounds
  // near 1 and 0.
  if(HoldFrames!=60||DecayFrames!=60||Stages!=1||High<.999f||Low>.001f)throw new InvalidDataException("Charge source parameters");
  int c=r.ReadInt32();if(c!=6)throw new InvalidDataException("Charge native reference count");
  References=new Reference[c];
  for(int i=0;i<c;i++){var item=new Reference{name=Text(r)};int n=r.ReadInt32();if(n<1||n>1000)throw new InvalidDataException("Charge native samples");item.samples=new Sample[n];for(int j=0;j<n;j++)item.samples[j]=new Sample{held=r.ReadBoolean(),enabled=r.ReadBoolean(),reset=r.ReadBoolean(),fraction=r.ReadSingle(),level=r.ReadInt32(),ready=r.ReadInt32()};References[i]=item;}
  if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Charge source trailing data");
  }
 }
}
public sealed class DraratixChargeState {
 public float Fraction,Remainder;
 public int Level;
 public bool Ready=>Level>=1;
 public float Value=>Mathf.Clamp01(Level+Fraction);
 public void Reset(){Fraction=Remainder=0;Level=0;}
 /// <summary>
 /// Held and enabled adds 1/60; enabled but released subtracts 1/60; disabled leaves the charge
 /// unchanged.
 /// </summary>
 public void Tick(bool held,bool enabled){
  DraratixChargeRules.Load();
  float delta=enabled?(held?1f/DraratixChargeRules.HoldFrames:-1f/DraratixChargeRules.DecayFrames):0;
  // Snapping at High stops float rounding from leaving Fraction just under 1. After 60 steps of
  // 1/60, the next tick sets 1, adds 1/60, and raises Level.
  if(delta>0&&Fraction>=DraratixChargeRules.High)Fraction=1;
  if(delta<0&&Fraction<=DraratixChargeRules.Low)Fraction=0;
  Fraction+=delta;
  // At Level 1, one release tick takes Fraction from 0 to -1/60, which becomes Level 0 with
  // Fraction 59/60.
  while(Fraction<0){if(Level>0){Fraction+=1;Level--;}else Fraction=0;}
  while(Fraction>=1){if(Level<DraratixChargeRules.Stages){Level++;Fraction-=1;}else{Level=DraratixChargeRules.Stages;Fraction=0;}}
  // At full level, Fraction stays 0, so Value is exactly 1.
  if(Level>=DraratixChargeRules.Stages)Fraction=0;
 }
 /// <summary>
 /// For example, dt 0.025 gives Remainder 1.5, so one tick runs and 0.5 carries over. Negative dt
 /// counts as zero.
 /// </summary>
 public void Advance(float dt,bool held){
  Remainder+=Mathf.Max(0,dt)*60f;
  int ticks=Mathf.FloorToInt(Remainder);
  Remainder-=ticks;
  for(int i=0;i<ticks;i++)Tick(held,true);
 }
}
}
