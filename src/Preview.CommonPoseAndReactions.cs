/*
 * Drives the pilot's common poses, hit reactions and death animation from scripted pose sources
 * that issue numeric command arrays into an animation clock controller, then samples and blends
 * those clocks onto the skeleton joints. Wall-clock time is turned into whole 60 Hz ticks, and
 * each tick advances the clocks and the body mask and then steps the active pose source. A
 * reaction, when active, takes precedence over the common state chosen from pilot movement and
 * action clip names. Several Exercise methods swap in fresh controllers, replay reference cases,
 * compare bindings and VM globals, and restore the saved fields in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public sealed partial class Preview : MonoBehaviour {
/// <summary>
/// Resets reaction and bypass flags and the tick remainder so death starts on a clean tick
/// boundary; state -3 marks death ownership until another state is entered.
/// </summary>
void BeginNativeDeath(){nativeReactionActive=false;nativeCommonBypass=false;EnsureNativeCommon();nativeCommonAt=Time.time;nativeCommonRemainder=0;nativeCommonState=-3;nativeCommon.EnterDeath();}
/// <summary>
/// Catches the clocks up by the real time elapsed since the last call, then reports the clip and
/// time of the newest active clock, which is the last entry in Pool.Active.
/// </summary>
void ResolveNativeDeath(out Clip clip,out float time){double now=Time.time;AdvanceNativeCommon((float)Math.Max(0,now-nativeCommonAt));nativeCommonAt=now;List<int>l=nativeBase.Pool.Active;OriginalAnimationClock c=nativeBase.Clocks[l[l.Count-1]];clip=nativeCommonClips[c.Clip];time=c.Time;}
public bool NativeBDReleaseComplete=>nativeCommon!=null&&nativeCommonState==31&&nativeCommon.Complete;
/// <summary>
/// Setting the state to -999 matches no real state, so the next resolve always re-enters whichever
/// state it picks.
/// </summary>
public void RequestNativeBDRelease(){nativeCommonState=-999;InvalidatePilotPose();}
/// <summary>
/// For each BD reference case, binds a fresh two-clock controller to the idle clip, enters state 29
/// and runs ticks 1 to 79. Every opcode-2 command is checked in order against the expected bind's
/// tick and arguments before it is executed; binds issued inside Enter are checked against tick 0.
/// </summary>
public BDReferenceCheck ExerciseBDDirectionReferences(){
EnsureNativeCommon();BDReferenceCheck result=new BDReferenceCheck();
OriginalClockController nativeSource=nativeBase;
try
{
foreach(DraratixCommonReference.Case row in DraratixBDTransitionReference.Cases)
{
nativeBase=new OriginalClockController(2,DraratixNativeBindData.Constants);nativeBase.LastDelta=0;nativeBase.Bind(pilotIdle,clips[pilotIdle].duration,0,0,0,false);
int cursor=0,tick=0;
DraratixCommonPoseSource source=new DraratixCommonPoseSource(a=>
{
if(a[0]==2)
{
bool expected=cursor<row.binds.Length;
if(expected)
{
DraratixCommonReference.Bind bind=row.binds[cursor];
expected=bind.tick==tick&&bind.args.Length==a.Length;
// Compares only the shared prefix of the argument arrays; a length difference was already marked
// as a mismatch on the line above.
for(int j=0;j<Math.Min(bind.args.Length,a.Length);j++)expected&=bind.args[j]==a[j];
}
result.passed&=expected;result.bindings++;cursor++;
}
return NativeCommonCommand(a);
});
source.Inputs(row.air,row.heading);source.Enter(29);
for(tick=1;tick<80;tick++)
{
nativeBase.Advance(1);source.Step();
result.finite&=!float.IsNaN(CommonClipTime)&&!float.IsInfinity(CommonClipTime);
}
// Fewer binds than expected also fails the case, since cursor must reach exactly the end of the
// list.
result.passed&=cursor==row.binds.Length;
result.cases++;
}
}
catch(Exception e){result.passed=false;result.error=e.ToString();}
finally{nativeBase=nativeSource;nativeCommonAt=Time.time;InvalidatePilotPose();}
// The totals must be exactly 18 cases and 18 bindings, so a reference table with a different shape
// fails even if every bind matched.
result.passed&=result.finite&&result.cases==18&&result.bindings==18;
return result;
}
/// <summary>
/// Looks up the case by air flag and a heading within 0.001 and names the pose given as the third
/// argument of its first bind; no match throws.
/// </summary>
public string BDOriginalStartClipForQA(bool air,float heading){
foreach(DraratixCommonReference.Case c in DraratixBDTransitionReference.Cases)
if(c.air==air&&Mathf.Abs(c.heading-heading)<.001f)return DraratixNativeBindData.Poses[c.binds[0].args[2]];
throw new InvalidOperationException("BD direction reference absent: "+heading);
}
public int WeakReactionTickForQA=>nativeWeakReaction==null?-1:nativeWeakReaction.Tick;
public int HardReactionStateForQA=>nativeHardReaction==null?-1:nativeHardReaction.State;
public bool OriginalReactionActive=>nativeReactionActive;
/// <summary>
/// Runs at most once and not in assist mode. Reads a gzip resource: an 8-byte header, a count that
/// must be 172, then per entry an archive id, a name and tracks of keyed samples. The clip array is
/// replaced only after the whole bank and its trailing-byte check succeed.
/// </summary>
void LoadOriginalReactionClips(){
if(reactionClips.Count>0||assistMode)return;
List<Clip>actual=new List<Clip>(clips);
using(Stream stream=typeof(DraratixEmbeddedResources).Assembly.GetManifestResourceStream("EvsaVel.reactions.gz"))
{
if(stream==null)throw new InvalidDataException("Original reaction bank absent");
using(GZipStream gzip=new GZipStream(stream,CompressionMode.Decompress))
using(BinaryReader r=new BinaryReader(gzip))
{
if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWREACT1")throw new InvalidDataException("Reaction bank header");
int count=r.ReadInt32();
if(count!=172)throw new InvalidDataException("Reaction registration count");
for(int c=0;c<count;c++)
{
uint archive=r.ReadUInt32();
string name=ReadDeathText(r);
Clip source=new Clip{name=name};
int tracks=r.ReadInt32();
if(tracks<1||tracks>300)throw new InvalidDataException("Reaction tracks");
source.tracks=new Track[tracks];
for(int t=0;t<tracks;t++)
{
string bone=ReadDeathText(r);
// Tracks target skeleton nodes by name; an unknown bone gives -1 and is rejected below together
// with a path outside 0 to 2.
Track track=new Track{node=Array.FindIndex(nodes,v=>v.name==bone),path=r.ReadInt32()};
if(track.node<0||track.path<0||track.path>2)throw new InvalidDataException("Reaction bone "+bone);
// Path 1 carries four floats per sample and the other paths three, so values holds samples times
// width floats.
track.width=track.path==1?4:3;
int samples=r.ReadInt32();
if(samples<1||samples>2000)throw new InvalidDataException("Reaction samples");
track.times=ReadFloats(r,samples);track.values=ReadFloats(r,samples*track.width);
// A clip's duration is the latest final key time over all its tracks.
source.duration=Mathf.Max(source.duration,track.times[samples-1]);
source.tracks[t]=track;
}
// A reaction whose name matches an existing clip reuses that clip index instead of adding a copy.
int pose=actual.FindIndex(v=>v.name==name);
if(pose<0){pose=actual.Count;actual.Add(source);}
// Several archive ids may alias one clip, but one id mapped to two different clips throws.
if(!reactionClips.ContainsKey(archive))reactionClips.Add(archive,pose);
else if(reactionClips[archive]!=pose)throw new InvalidDataException("Conflicting source reaction alias");
OriginalReactionRegistrations++;
}
if(r.Read()!=-1)throw new InvalidDataException("Reaction bank trailing bytes");
}
}
clips=actual.ToArray();
}
/// <summary>
/// Handles only opcode 2 itself, resolving a[2] through the reaction archive map; other opcodes go
/// to the common handler. a[3] sets both rates in hundredths, so 100 gives 1.0, and a[4] is scaled
/// the same way.
/// </summary>
uint NativeReactionCommand(uint[] a){
if(a[0]!=2)return NativeCommonCommand(a);
int c;
if(!reactionClips.TryGetValue(a[2],out c))throw new InvalidDataException("Source reaction pose absent");
nativeBase.Rate=nativeBase.BlendRate=(int)a[3]*0.01f;DraratixNativeClockBinding.Bind(nativeBase,c,clips[c].duration,(int)a[4]*0.01f,(int)a[5],a[6]!=0);
OriginalReactionBinds++;return 0;
}
/// <summary>
/// Chooses the pose source by function and status: 667 with status 201 to 203 gets a weak reaction
/// source, 684 with an even status from 300 to 306 gets a hard one, and any other pair issues one
/// bind taken from DraratixReactionChoices. Both scripted sources report their VM syscalls to
/// ObserveOriginalEffect.
/// </summary>
public void BeginOriginalReaction(int function,int status,bool air,int direction){
EnsureNativeCommon();nativeCommonBypass=false;nativeCommonHadAction=false;ClearNativeBody();
nativeReactionActive=true;nativeCommonState=-4;nativeWeakReaction=null;nativeHardReaction=null;
Func<uint[],uint> native=NativeReactionCommand;
if(function==667&&status>=201&&status<=203)
{
nativeWeakReaction=new DraratixWeakReactionSource(native);nativeWeakReaction.VM.ObserveSyscall+=ObserveOriginalEffect;nativeWeakReaction.Enter(status,air,direction);
}
else if(function==684&&(status==300||status==302||status==304||status==306))
{
nativeHardReaction=new DraratixHardReactionSource(native);nativeHardReaction.VM.ObserveSyscall+=ObserveOriginalEffect;
nativeHardReaction.Enter(status,air,direction,ReactionSourceVelocity);
}
else NativeReactionCommand(DraratixReactionChoices.Get(function,status,air,direction).args);
// Restarting the timing here keeps the first AdvanceNativeCommon call from replaying time spent
// before the reaction began.
nativeCommonAt=Time.time;nativeCommonRemainder=0;InvalidatePilotPose();
}
/// <summary>
/// Zero when there is no body or motor; otherwise the motor velocity divided by a fixed scale
/// before it reaches the hard reaction.
/// </summary>
Vector3 ReactionSourceVelocity=>pilotBody==null||pilotBody.characterMotor==null?Vector3.zero:pilotBody.characterMotor.velocity/7.9011316f;
void StepOriginalReaction(){
if(!nativeReactionActive)return;
// Prefers the motor's grounded flag; without a motor it keeps whatever air flag the active
// reaction source already holds.
bool air=pilotBody!=null&&pilotBody.characterMotor!=null?!pilotBody.characterMotor.isGrounded:nativeWeakReaction!=null?nativeWeakReaction.Air:nativeHardReaction!=null&&nativeHardReaction.Air;
if(nativeWeakReaction!=null)nativeWeakReaction.Step(air);
else if(nativeHardReaction!=null)nativeHardReaction.Step(air,ReactionSourceVelocity);
}
/// <summary>
/// Returns false once the reaction has ended, clearing it and forcing the common state to re-enter.
/// The end test is completion for weak reactions, completion or a recoverable state plus an action
/// for hard ones, and the newest clock finishing for a single-bind reaction.
/// </summary>
bool ResolveOriginalReaction(bool action,ref Clip selected,ref float time){
if(!nativeReactionActive)return false;
if(nativeWeakReaction!=null?nativeWeakReaction.Complete:nativeHardReaction!=null?nativeHardReaction.Complete||(nativeHardReaction.CanRecover&&action):CommonFinished)
{
nativeReactionActive=false;nativeWeakReaction=null;nativeHardReaction=null;nativeCommonState=-999;return false;
}
List<int>l=nativeBase.Pool.Active;
selected=nativeCommonClips[nativeBase.Clocks[l[l.Count-1]].Clip];time=CommonClipTime;
return true;
}
public void CancelOriginalReaction(){nativeHardReaction=null;nativeWeakReaction=null;nativeReactionActive=false;InvalidatePilotPose();}
/// <summary>
/// Replays every hard-reaction case frame by frame, comparing the watched VM globals with the
/// recorded states and each new binding with the expected tick and arguments. The whole reaction
/// and common state is saved first and restored in finally, so live playback is untouched.
/// </summary>
public HardTimelineCheck ExerciseHardReactionTimeline(){
EnsureNativeCommon();HardTimelineCheck result=new HardTimelineCheck();
OriginalClockController nativeSource=nativeBase;DraratixWeakReactionSource weak=nativeWeakReaction;DraratixHardReactionSource hard=nativeHardReaction;
bool wasActive=nativeReactionActive;int owner=nativeCommonState;
try
{
foreach(DraratixHardReactionReference.Case row in DraratixHardReactionReference.Cases)
{
nativeBase=new OriginalClockController(2,DraratixNativeBindData.Constants);nativeBase.LastDelta=0;nativeBase.Bind(pilotIdle,clips[pilotIdle].duration,0,0,0,false);
nativeWeakReaction=null;nativeReactionActive=true;nativeCommonBypass=false;
DraratixHardReactionSource source=new DraratixHardReactionSource(NativeReactionCommand);nativeHardReaction=source;
source.Enter(row.status,row.air,row.direction,row.air?Vector3.up:Vector3.zero);
int binding=0,bindings=0,oldState=-1;
for(int frame=0;frame<row.states.Length;frame++)
{
// Airborne cases simulate a ledge for frames 0 to 59, feeding upward velocity before frame 20 and
// downward after; frame 0 only checks the state left by Enter.
bool ledge=row.air&&frame<60;
if(frame>0){nativeBase.Advance(1);source.Step(ledge,ledge?(frame<20?Vector3.up:Vector3.down):Vector3.zero);}
for(int j=0;j<DraratixWeakReactionReference.Globals.Length;j++)
{
int global=DraratixWeakReactionReference.Globals[j];
// The watched global indices come from the weak-reaction reference list for both timelines.
bool globals=source.VM.Globals[global]==row.states[frame][j];
result.passed&=globals;result.values++;
if(!globals&&result.mismatch==null)result.mismatch=row.status+"/"+row.air+"/"+row.direction+" frame="+frame+" global="+global.ToString("X")+" actual="+source.VM.Globals[global]+" expected="+row.states[frame][j];
}
if(source.Bindings!=bindings)
{
// A change counts as correct only when exactly one new binding appeared and it matches the next
// expected entry.
bool expected=source.Bindings==bindings+1&&binding<row.binds.Length;
if(expected&&(row.binds[binding].tick!=frame||row.binds[binding].args.Length!=source.LastBind.Length))expected=false;
for(int j=0;expected&&j<Math.Min(row.binds[binding].args.Length,source.LastBind.Length);j++)expected&=row.binds[binding].args[j]==source.LastBind[j];
result.passed&=expected;
if(!expected&&result.mismatch==null)result.mismatch="Hard raw binding mismatch "+row.status+"/"+row.air+"/"+row.direction+" frame="+frame;
binding++;bindings=source.Bindings;result.bindings++;
}
// Whenever the hard state changes, the current clip is posed and every part's mesh bounds must be
// finite with a squared size under 1e9.
if(oldState!=source.State)
{
List<int>active=nativeBase.Pool.Active;OriginalAnimationClock clock=nativeBase.Clocks[active[active.Count-1]];
Pose(nativeCommonClips[clock.Clip],clock.Time,false);
foreach(Part part in parts)
{
float metric=part.mesh.bounds.size.sqrMagnitude;
result.finite&=!float.IsNaN(metric)&&!float.IsInfinity(metric)&&metric<1e9f;
}
oldState=source.State;result.poseSamples++;
}
result.frames++;
}
result.passed&=source.Complete&&binding==row.binds.Length;
result.cases++;
}
// Exact totals are required: 32 cases, 11520 frames and 144 bindings.
result.passed&=result.finite&&result.cases==32&&result.frames==11520&&result.bindings==144;
}
catch(Exception e){result.passed=false;result.error=e.ToString();}
finally{nativeBase=nativeSource;nativeWeakReaction=weak;nativeHardReaction=hard;nativeReactionActive=wasActive;nativeCommonState=owner;nativeCommonAt=Time.time;InvalidatePilotPose();}
return result;
}
public WeakTimelineCheck ExerciseWeakReactionTimeline(){
EnsureNativeCommon();WeakTimelineCheck result=new WeakTimelineCheck();
OriginalClockController nativeSource=nativeBase;DraratixWeakReactionSource weak=nativeWeakReaction;DraratixHardReactionSource hard=nativeHardReaction;
bool wasActive=nativeReactionActive;int owner=nativeCommonState;
try
{
foreach(DraratixWeakReactionReference.Case row in DraratixWeakReactionReference.Cases)
{
nativeBase=new OriginalClockController(2,DraratixNativeBindData.Constants);nativeBase.LastDelta=0;nativeBase.Bind(pilotIdle,clips[pilotIdle].duration,0,0,0,false);
// Uses the same entry path as live reactions, which also clears the body mask and sets the
// reaction state; the finally block restores the saved fields.
BeginOriginalReaction(667,row.status,row.air,row.direction);DraratixWeakReactionSource source=nativeWeakReaction;
for(int frame=0;frame<row.states.Length;frame++)
{
if(frame>0){nativeBase.Advance(1);source.Step(row.air);}
for(int j=0;j<DraratixWeakReactionReference.Globals.Length;j++)
{
int global=DraratixWeakReactionReference.Globals[j];bool same=source.VM.Globals[global]==row.states[frame][j];
result.passed&=same;result.values++;
if(!same&&result.mismatch==null)result.mismatch=row.status+"/"+row.air+"/"+row.direction+" frame="+frame+" global="+global.ToString("X")+" actual="+source.VM.Globals[global]+" expected="+row.states[frame][j];
}
result.frames++;
}
// Each case must finish at its recorded end tick with exactly one binding whose pose matches the
// recorded one.
result.passed&=source.Complete&&source.Tick==row.endTick&&source.Bindings==1&&source.LastPose==row.pose;result.bindings+=source.Bindings;result.cases++;
}
result.passed&=result.cases==24&&result.frames==1970&&result.bindings==24;
}
catch(Exception e){result.passed=false;result.error=e.ToString();}
finally{nativeBase=nativeSource;nativeWeakReaction=weak;nativeHardReaction=hard;nativeReactionActive=wasActive;nativeCommonState=owner;nativeCommonAt=Time.time;InvalidatePilotPose();}
return result;
}
/// <summary>
/// Executes one command for the common pose sources. The newest active clock, or null when none is
/// active, answers the finish and frame queries; opcodes with no case here throw.
/// </summary>
uint NativeCommonCommand(uint[]a){
List<int>l=nativeBase.Pool.Active;OriginalAnimationClock c=l.Count==0?null:nativeBase.Clocks[l[l.Count-1]];
switch(a[0]){
case 2:{
// Two fixed ids select the death clips, which sit at the indices just past the end of clips; other
// ids name a pose, matched exactly or as a suffix after an underscore.
string name=a[2]==4171520866u?deathClips[0].name:a[2]==1265955791u?deathClips[1].name:DraratixNativeBindData.Poses[a[2]];
int index=a[2]==4171520866u?clips.Length:a[2]==1265955791u?clips.Length+1:Array.FindIndex(nativeCommonClips,v=>v.name==name||v.name.EndsWith("_"+name,StringComparison.Ordinal));
if(index<0)throw new InvalidOperationException("Original common pose absent: "+name);
nativeBase.Rate=nativeBase.BlendRate=(int)a[3]*.01f;DraratixNativeClockBinding.Bind(nativeBase,index,nativeCommonClips[index].duration,(int)a[4]*.01f,(int)a[5],a[6]!=0);NativeCommonBinds++;return 0;}
case 3: case 4:
NativeMaskCommand(a);return 0;
case 5:nativeBase.Rate=nativeBase.BlendRate=(int)a[2]*.01f;return 0;
case 8:return OriginalSceneClockQueries.BlendFinished(nativeBase.Pool.Active.Count);
case 7:return OriginalSceneClockQueries.Finished(c==null?0:c.Duration,c==null?0:c.Time,c!=null);
case 15:return OriginalSceneClockQueries.FrameGate(nativeBase.PreviousFrame,c==null?0:c.Time,nativeBase.BindingFlag,(int)a[2],c!=null);
// Opcode 1 returns the clip length plus one 60 Hz frame in frames times 100; opcode 0 returns the
// elapsed frames capped one frame below that. For a 1 s clip the cap is 61 frames, so opcode 1
// gives 6100 and a clock at 0.5 s gives 3000.
case 0: case 1:{float floor=c==null?0:(c.Duration+0.016666668f)*60;return (uint)NativeTruncate((float)Math.Round((a[0]==1?floor:Mathf.Min(c==null?0:c.Time*60,floor-1))*100,MidpointRounding.AwayFromZero));}
default:throw new InvalidOperationException("Unported common animation opcode "+a[0]);
}
}
/// <summary>
/// Opcode 3 needs four elements and selects mask a[3] with a[2]; opcode 4 needs three and fades by
/// a[2].
/// </summary>
void NativeMaskCommand(uint[]a){EnsureNativeStorage();if(a[0]==3){if(a.Length!=4)throw new InvalidOperationException("Native mask extent");nativeBodyMask.Select(a[3],(int)a[2]);}
else{if(a.Length!=3)throw new InvalidOperationException("Native fade extent");nativeBodyMask.Fade((int)a[2]);}NativeMaskCommands++;InvalidatePilotPose();}
/// <summary>
/// Converts seconds to 60 Hz ticks and carries the fraction, so 0.025 s runs one tick and keeps
/// 0.5; the 0.99999 threshold absorbs float rounding.
/// </summary>
void AdvanceNativeCommon(float seconds){
nativeCommonRemainder+=Mathf.Max(0,seconds)*60;
while(nativeCommonRemainder>=.99999f)
{
nativeCommonRemainder-=1;
nativeBase.Advance(1);nativeBodyMask.Advance(1);
if(nativeReactionActive)StepOriginalReaction();else nativeCommon.Step();
// A looping death restarts its last bind whenever the current clip finishes.
if(nativeCommon.Death&&nativeCommon.DeathLoop&&CommonFinished&&nativeCommon.LastBind!=null)NativeCommonCommand(nativeCommon.LastBind);
}
}
float CommonClipTime{get{List<int>l=nativeBase.Pool.Active;return l.Count==0?0:nativeBase.Clocks[l[l.Count-1]].Time;}}
bool CommonFinished=>NativeCommonCommand(new uint[]{7,3251580306u})!=0;
static float NativeClipHeading(string suffix){return suffix.EndsWith("_lf",StringComparison.Ordinal)?90:suffix.EndsWith("_rt",StringComparison.Ordinal)?-90:suffix.EndsWith("_bk",StringComparison.Ordinal)?180:0;}
/// <summary>
/// Picks a state number from overheat, the action clip's prefix, step and jump follow-ups, landing,
/// vertical velocity and movement, in that priority. The source re-enters only when the state or
/// heading changes, and the clock's clip is reported only while no owner is active.
/// </summary>
void ResolveNativeCommon(DraratixPilot p,bool air,bool moving,bool action,ref Clip selected,ref float time){
if(CommonMoveIntentQA>=0)moving=CommonMoveIntentQA==1;
EnsureNativeCommon();if(nativeCommon==null)return;
double now=Time.time;AdvanceNativeCommon((float)Math.Max(0,now-nativeCommonAt));nativeCommonAt=now;
if(ResolveOriginalReaction(action,ref selected,ref time))return;
bool nativeActive=NativeOwnerActive();string suffix=action?p.ActionClip:"";float heading=NativeClipHeading(suffix);int s;
if(p!=null&&p.Overheated)s=air?-2:1;
else if(action&&suffix.StartsWith("stepbgn_", StringComparison.Ordinal))s=air?21:13;else if(action&&suffix.StartsWith("stepend_", StringComparison.Ordinal))s=air?25:17;
else if(action&&suffix.StartsWith("boostbgn_", StringComparison.Ordinal))s=29;else if(action&&suffix.StartsWith("boostloop_", StringComparison.Ordinal))s=30;
else if(action&&suffix.StartsWith("boostend_", StringComparison.Ordinal))s=31;
else if(action&&suffix.StartsWith("landlong_", StringComparison.Ordinal))s=10;else if(action&&suffix.StartsWith("landshort_", StringComparison.Ordinal))s=11;
else if(action&&suffix.StartsWith("jumpbstrise_", StringComparison.Ordinal))s=7;else if(action&&suffix.StartsWith("jumpbsttop_", StringComparison.Ordinal))s=8;
else if(action&&suffix.StartsWith("jumpbstfall_", StringComparison.Ordinal))s=9;else if(action&&suffix.StartsWith("jumpbgn_", StringComparison.Ordinal))s=5;
else if(!nativeActive&&!action&&(nativeCommonState==13||nativeCommonState==21))s=nativeCommonState==13?17:25;
else if(!nativeActive&&!action&&(nativeCommonState==17||nativeCommonState==25)&&!CommonFinished)s=nativeCommonState;
else if(!nativeActive&&p!=null&&p.LandingLocked&&!air)s=10;
else if(p!=null&&p.NativeJumpPoseSerial!=nativeCommonJumpSerial){nativeCommonJumpSerial=p.NativeJumpPoseSerial;s=5;}
else if(!nativeActive&&(nativeCommonState==5||nativeCommonState==6)&&!CommonFinished)s=air?6:5;
else if(air&&p!=null&&p.BoostThrusting&&p.Body.characterMotor.velocity.y>.5f)s=7;else if(air&&p!=null&&p.Body.characterMotor.velocity.y<-1)s=9;
else if(air&&nativeCommonState==7&&p!=null&&Mathf.Abs(p.Body.characterMotor.velocity.y)<=.5f)s=8;else if(air)s=-2;
else if(moving)s=nativeCommonState==2&&!CommonFinished?2:nativeCommonState is 2 or 3?3:2;else if(nativeCommonState==2||nativeCommonState==3||(nativeCommonState==4&&!nativeCommon.Complete))s=4;else s=1;
if(action&&s==29)heading=p.NativeBDStartHeading;
// Run intent and heading are captured only on first entering state 2 and reused while it lasts.
if(!nativeActive&&!action&&s==2&&nativeCommonState!=2)p.CaptureNativeRunIntent();if(!nativeActive&&!action&&s==2)heading=nativeCommonState==2?nativeCommonHeading:p.NativeRunStartHeading;
// When an owner just stopped, the base controller is restored from the source controller and the
// state forced to re-enter.
if(nativeCommonHadAction&&!nativeActive){nativeBase=nativeSourceController;nativeCommonState=-999;}nativeCommonHadAction=nativeActive;
// Other action clips bypass the common source, and layer application then skips it.
nativeCommonBypass=action&&!nativeActive&&!suffix.StartsWith("step", StringComparison.Ordinal)&&!suffix.StartsWith("boost", StringComparison.Ordinal)&&!suffix.StartsWith("land", StringComparison.Ordinal)&&!suffix.StartsWith("jump", StringComparison.Ordinal)&&!suffix.StartsWith("kamae_", StringComparison.Ordinal);
if(nativeCommonBypass)return;
// A step's air flag comes from "_air_" in its clip name, not from the motor.
if(!action&&(s==17||s==25))heading=nativeCommonHeading;bool source=action&&suffix.StartsWith("step", StringComparison.Ordinal)?suffix.Contains("_air_"):air;
nativeCommon.Inputs(source,heading);
// A transition log capped at 8192 characters is kept only while a QA move intent is set.
if(s!=nativeCommonState||heading!=nativeCommonHeading){if(CommonMoveIntentQA>=0&&NativeCommonQAHistory.Length<8192)NativeCommonQAHistory+=nativeCommonState+">"+s+"@"+now.ToString("F3")+" air="+air+" moving="+moving+" action="+action+" heading="+heading+" had="+nativeCommonHadAction+";";nativeCommonState=s;nativeCommonHeading=heading;nativeCommon.Enter(s);}
if(!nativeActive){List<int>l=nativeBase.Pool.Active;selected=nativeCommonClips[nativeBase.Clocks[l[l.Count-1]].Clip];time=CommonClipTime;}
}
/// <summary>
/// Poses the base controller, then, while an owner is active, layers the source controller over it
/// per joint by the body mask weight. At weight 0 a joint keeps the base pose, at 0.25 it moves a
/// quarter of the way toward the source, and at weights near 1 the source pose stays as is.
/// </summary>
void ApplyNativeCommonLayers(){
if(nativeCommon==null||nativeCommonBypass)return;
EnsureNativeStorage();ApplyNativeController(nativeBase,nativeCommonClips);if(!NativeOwnerActive()||nativeSourceController==null)return;
int[]j=skins[parts[0].skin].joints;foreach(int i in j){nativeBaseT[i]=nodes[i].t;nativeBaseS[i]=nodes[i].s;nativeBaseQ[i]=nodes[i].q;}
ApplyNativeController(nativeSourceController,clips);for(int n=0;n<j.Length;n++){int i=j[n];float m=nativeBodyMask.Published[n];
if(m<.999999f){nodes[i].t=Vector3.LerpUnclamped(nativeBaseT[i],nodes[i].t,m);nodes[i].s=Vector3.LerpUnclamped(nativeBaseS[i],nodes[i].s,m);nodes[i].q=OriginalQuaternionInterpolation.Blend(nativeBaseQ[i],nodes[i].q,m);}}
}
/// <summary>
/// Snapshots every node's transform once, only in assist mode.
/// </summary>
void PrepareNativeAssistBase(){if(!assistMode||nativeAssistBaseQ!=null)return;nativeAssistBaseT=new Vector3[nodes.Length];nativeAssistBaseS=new Vector3[nodes.Length];nativeAssistBaseQ=new Quaternion[nodes.Length];for(int i=0;i<nodes.Length;i++){nativeAssistBaseT[i]=nodes[i].t;nativeAssistBaseS[i]=nodes[i].s;nativeAssistBaseQ[i]=nodes[i].q;}}
/// <summary>
/// Samples every active clock, copies the first one's joint transforms, then blends each later
/// clock in with weights[n-1]; with no active clocks the nodes are left unchanged.
/// </summary>
void ApplyNativeController(OriginalClockController controller,Clip[]bank){
List<int>l=controller.Pool.Active;if(l.Count==0)return;
foreach(int slot in l){OriginalAnimationClock clock=controller.Clocks[slot];SampleNativeSource(slot,bank[clock.Clip],clock.Time);}
int p=l[0];int[]j=skins[parts[0].skin].joints;foreach(int i in j){nodes[i].t=nativeT[p][i];nodes[i].q=nativeQ[p][i];nodes[i].s=nativeS[p][i];}
float[]weights=controller.Pool.Weights();
for(int n=1;n<l.Count;n++){int s=l[n];float w=weights[n-1];foreach(int i in j){nodes[i].t=Vector3.LerpUnclamped(nodes[i].t,nativeT[s][i],w);nodes[i].q=OriginalQuaternionInterpolation.Blend(nodes[i].q,nativeQ[s][i],w);nodes[i].s=Vector3.LerpUnclamped(nodes[i].s,nativeS[s][i],w);}}
}
}
}
