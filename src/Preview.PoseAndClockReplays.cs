/*
 * Replays recorded binary inputs through Unity-side pose sampling, blend-pool and clock code, and
 * writes binary readbacks plus evidence records. Capture renders one framed image and dumps mesh
 * and direction readbacks next to the PNG. Each of the three replay coroutines hashes its input
 * file with SHA-256 into the evidence, checks an ASCII tag and version, and parses the whole
 * input. It then feeds that input through OriginalPoseSampler, OriginalBlendPool,
 * OriginalClockController or OriginalRelativeClockController and mirrors each step into a readback
 * file. Any exception goes to Fail and ends the coroutine, while a clean finish sets a completion
 * flag, calls SaveEvidence and logs a marker line.
 */
using BepInEx;
using RoR2;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace EvsaVel.Stage3Preview {
 public sealed partial class Preview:MonoBehaviour{
 /// <summary>
 /// A nativeFrame below zero, the default -1, is recorded as unspecified through
 /// nativeFrameSpecified. The outputs share the name prefix: name.png, name.vertices.bin headed by
 /// an eight-byte ASCII tag, and name.directions.bin. The vertex count and bounds come from
 /// FrameCamera before the image is read back, and bounds are stored as min xyz then max xyz. The
 /// finally block releases and destroys the render target and readback texture even when writing
 /// fails.
 /// </summary>
 void Capture(Clip clip,float time,bool mask,string name,float nativeFrame=-1f){Bounds bounds=FrameCamera(out int vertices);RenderTexture color=new RenderTexture(settings.imageSize,settings.imageSize,24,RenderTextureFormat.ARGB32);color.Create();Texture2D readback=new Texture2D(settings.imageSize,settings.imageSize,TextureFormat.RGB24,false);try{ReadRenderedImage(readback,color);string file=Path.Combine(settings.outputDirectory,name+".png");File.WriteAllBytes(file,readback.EncodeToPNG());string dump=Path.Combine(settings.outputDirectory,name+".vertices.bin");using(BinaryWriter w=new BinaryWriter(File.Create(dump),System.Text.Encoding.UTF8)){w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWVTX1"));WriteMeshReadback(w);}
string directions=Path.Combine(settings.outputDirectory,name+".directions.bin");using(BinaryWriter w=new BinaryWriter(File.Create(directions),System.Text.Encoding.UTF8))WriteDirectionReadback(w);
evidence.captures.Add(new CaptureEvidence{animation=clip.name,time=time,nativeFrame=nativeFrame,nativeFrameSpecified=nativeFrame>=0f,file=file,vertexDump=dump,directionDump=directions,maskVisible=mask,vertices=vertices,bounds=new float[]{bounds.min.x,bounds.min.y,bounds.min.z,bounds.max.x,bounds.max.y,bounds.max.z}});
// Evidence is saved after every capture, so a later failure still leaves the earlier captures in
// the record.
SaveEvidence();Debug.Log("[EvsaVel.Stage3] CAPTURE "+file);}
finally{color.Release();UnityEngine.Object.Destroy(color);UnityEngine.Object.Destroy(readback);}}
 /// <summary>
 /// A try with a catch cannot contain yield return, so the whole input is validated up front.
 /// Sampling then yields once per request, spreading the work over frames. sampleCount is declared
 /// outside the try so the later loop can flag extra requests.
 /// </summary>
 IEnumerator ReplayPortablePoseSampling(){int sampleCount=0;
 // The header holds the tag, version 1, the entry count 78, four sampler policy floats, then 78
 // parent indices. Each parent must be below its own index, with a negative index marking a root,
 // so the hierarchy pass can build every accumulated matrix in one forward sweep. Each clip stores
 // frames*78*10 floats, so 2 frames give 1560.
 OriginalPoseSampler sampler;OriginalPoseKeys[] originalClips;PortablePoseCase[] requests;int[] parents;try{byte[] source=File.ReadAllBytes(Path.Combine(root,settings.portablePosePath));using(System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create())evidence.portablePoseInputSHA256=BitConverter.ToString(h.ComputeHash(source)).Replace("-","").ToLowerInvariant();using(BinaryReader r=new BinaryReader(new MemoryStream(source),System.Text.Encoding.UTF8)){if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWPSE1"||r.ReadInt32()!=1||r.ReadInt32()!=78)throw new InvalidDataException("Original pose input version");float[] policy=ReadFloats(r,4);sampler=new OriginalPoseSampler(78,policy[0],policy[1],policy[2],policy[3]);parents=new int[78];for(int i=0;i<78;i++){parents[i]=r.ReadInt32();if(parents[i]>=i)throw new InvalidDataException("Original pose hierarchy");}int clipCount=r.ReadInt32();if(clipCount<1||clipCount>256)throw new InvalidDataException("Original pose clip count");originalClips=new OriginalPoseKeys[clipCount];for(int i=0;i<clipCount;i++){OriginalPoseKeys clip=new OriginalPoseKeys{name=r.ReadString(),frames=r.ReadInt32()};if(clip.frames<1||clip.frames>10000)throw new InvalidDataException("Original frame count");clip.keys=ReadFloats(r,clip.frames*78*10);originalClips[i]=clip;}
 // The requests are the sampleCount samples followed by resourceCount extra cases, at most 20000
 // in total. A case with n layers (1 to 4) has n clip/frame pairs and n-1 weights, and every clip
 // index must fall inside the clip table.
 sampleCount=r.ReadInt32();int resourceCount=r.ReadInt32();if(sampleCount<1||sampleCount+resourceCount>20000)throw new InvalidDataException("Pose request count");requests=new PortablePoseCase[sampleCount+resourceCount];for(int i=0;i<requests.Length;i++){int layers=r.ReadInt32();if(layers<1||layers>4)throw new InvalidDataException("Pose layers");PortablePoseCase c=new PortablePoseCase{clips=new int[layers],frames=new float[layers],weights=new float[layers-1]};for(int l=0;l<layers;l++){c.clips[l]=r.ReadInt32();c.frames[l]=r.ReadSingle();if(c.clips[l]<0||c.clips[l]>=clipCount)throw new InvalidDataException("Pose clip index");}for(int l=0;l<layers-1;l++)c.weights[l]=r.ReadSingle();requests[i]=c;}
 // Trailing bytes reject the file, so the producer and this parser must agree exactly on the
 // layout.
 if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unconsumed original pose input");evidence.portablePoseClips=clipCount;}}
 catch(Exception ex){Fail(ex);yield break;}
 // Layer 0 is sampled alone, then each later layer is blended onto the running pose with the
 // weight before it. Three layers give Blend(Blend(S0,S1,w0),S2,w1).
 using(BinaryWriter writer=new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory,"portable_pose_readback.bin")),System.Text.Encoding.UTF8)){writer.Write(System.Text.Encoding.ASCII.GetBytes("HWEWPSR1"));writer.Write(1);writer.Write(requests.Length);for(int request=0;request<requests.Length;request++){try{PortablePoseCase c=requests[request];float[] pose=sampler.Sample(originalClips[c.clips[0]],c.frames[0]);for(int l=1;l<c.clips.Length;l++)pose=sampler.Blend(pose,sampler.Sample(originalClips[c.clips[l]],c.frames[l]),c.weights[l-1]);
 // Each record holds the request index and a flag that is true for the extra cases. With
 // sampleCount 3 and resourceCount 2, indices 3 and 4 are flagged. The entry count and every pose
 // float follow, and a NaN or infinity stops the replay mid-file.
 writer.Write(request);writer.Write(request>=sampleCount);writer.Write(78);foreach(float value in pose){if(float.IsNaN(value)||float.IsInfinity(value))throw new InvalidDataException("Nonfinite portable pose");writer.Write(value);}
 // Each entry's ten floats split at offsets 0, 3 and 7 for TRS. Multiplying parent by local gives
 // the accumulated matrix, which relies on every parent having been filled earlier in the array.
 Matrix4x4[] locals=new Matrix4x4[78];for(int i=0;i<78;i++){Matrix4x4 local=TRS(V3(pose,i*10),Q(pose,i*10+3),V3(pose,i*10+7));locals[i]=parents[i]<0?local:locals[parents[i]]*local;WriteMatrix(writer,locals[i]);}
 // The case counter only grows after a full record is written. yield return sits outside the inner
 // try, so the coroutine can pause between requests.
 evidence.portablePoseCases++;}catch(Exception ex){Fail(ex);yield break;}yield return null;}}
 // The completion flag and scope text are set only when every request succeeded, and final
 // constraint or mesh acceptance is explicitly recorded as false.
 evidence.portablePoseSamplingCompleted=true;evidence.portablePoseFinalConstraintOrMeshAcceptance=false;evidence.portablePoseScope="Original raw integer component keys, raw quaternion endpoint retention and source fractional NLERP, source layer SLERP and hierarchy computed in RoR2. Leaf decoding remains offline original code; layer weights explicit original-manager reference. Constraints/aim/parts/root/physics and final model frame integration remain separate.";SaveEvidence();Debug.Log("[EvsaVel.Stage3] PORTABLE_POSE_SAMPLING_COMPLETE "+evidence.portablePoseCases);}
 /// <summary>
 /// This field order is the readback format for both clock files, so changing it breaks their
 /// readers.
 /// </summary>
 static void WriteEase(BinaryWriter w,OriginalEaseState s){w.Write(s.Start);w.Write(s.End);w.Write(s.Value);w.Write(s.Elapsed);w.Write(s.Duration);w.Write(s.Progress);w.Write(s.Kind);}
 /// <summary>
 /// A pool snapshot holds the active indices in order, the free indices, every ease state, then the
 /// computed weights, each list prefixed by its count.
 /// </summary>
 static void WritePool(BinaryWriter w,OriginalBlendPool pool){w.Write(pool.Active.Count);foreach(int value in pool.Active)w.Write(value);w.Write(pool.Free.Count);foreach(int value in pool.Free)w.Write(value);w.Write(pool.States.Length);foreach(OriginalEaseState s in pool.States)WriteEase(w,s);float[] weights=pool.Weights();w.Write(weights.Length);foreach(float v in weights)w.Write(v);}
 /// <summary>
 /// Op 0 binds (clip, frame, blend, kind, loop), op 1 advances by a delta, and op 2 sets rate and
 /// blend rate. Any other op throws, which aborts the whole replay.
 /// </summary>
 static ClockEvent ReadClockEvent(BinaryReader r){ClockEvent e=new ClockEvent{op=r.ReadInt32()};if(e.op==0){e.clip=r.ReadInt32();e.frame=r.ReadSingle();e.blend=r.ReadSingle();e.kind=r.ReadInt32();e.loop=r.ReadBoolean();}else if(e.op==1)e.delta=r.ReadSingle();else if(e.op==2){e.rate=r.ReadSingle();e.blendRate=r.ReadSingle();}else throw new InvalidDataException("Clock event");return e;}
 /// <summary>
 /// Unlike pose sampling, this coroutine never yields mid-work, so the whole file runs in one frame
 /// inside one try. The header holds the tag, version 1, 78, four sampler policy floats, five event
 /// policy floats, the parent indices and 1 to 256 clips.
 /// </summary>
 IEnumerator ReplayPortableClocks(){try{byte[] source=File.ReadAllBytes(Path.Combine(root,settings.portableClockPath));using(System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create())evidence.portableClockInputSHA256=BitConverter.ToString(h.ComputeHash(source)).Replace("-","").ToLowerInvariant();using(BinaryReader r=new BinaryReader(new MemoryStream(source),System.Text.Encoding.UTF8))using(BinaryWriter w=new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory,"portable_clock_readback.bin")),System.Text.Encoding.UTF8)){if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWCLK1"||r.ReadInt32()!=1||r.ReadInt32()!=78)throw new InvalidDataException("Clock input version");float[] policy=ReadFloats(r,4);float[] eventPolicy=ReadFloats(r,5);int[] parents=new int[78];for(int i=0;i<78;i++)parents[i]=r.ReadInt32();int clipCount=r.ReadInt32();if(clipCount<1||clipCount>256)throw new InvalidDataException("Clock clips");OriginalPoseKeys[] clips=new OriginalPoseKeys[clipCount];for(int i=0;i<clipCount;i++){var c=new OriginalPoseKeys{name=r.ReadString(),frames=r.ReadInt32()};c.keys=ReadFloats(r,c.frames*78*10);clips[i]=c;}
 // In section one, each ease state is evaluated once with eventPolicy[0] and written back, after
 // the count is echoed.
 w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWCLR1"));w.Write(1);int easeCount=r.ReadInt32();w.Write(easeCount);for(int i=0;i<easeCount;i++){var e=new OriginalEaseState{Kind=r.ReadInt32(),Elapsed=r.ReadSingle(),Duration=r.ReadSingle(),Start=r.ReadSingle(),End=r.ReadSingle()};e.Evaluate(eventPolicy[0]);WriteEase(w,e);evidence.portableClockEasingCases++;}
 // In section two, each pool script runs on a fresh pool. Op 0 changes nothing and only snapshots,
 // op 1 selects a slot whose index is written, and op 2 advances. selected stays -1 for ops other
 // than 1.
 int poolCount=r.ReadInt32();w.Write(poolCount);for(int i=0;i<poolCount;i++){int capacity=r.ReadInt32();int operations=r.ReadInt32();OriginalBlendPool pool=new OriginalBlendPool(capacity,eventPolicy[0]);w.Write(capacity);w.Write(operations);for(int j=0;j<operations;j++){int op=r.ReadInt32();int selected=-1;if(op==1){float duration=r.ReadSingle();int kind=r.ReadInt32();selected=pool.Select(duration,kind);}else if(op==2)pool.Advance(r.ReadSingle());else if(op!=0)throw new InvalidDataException("Pool operation");w.Write(selected);WritePool(w,pool);evidence.portableClockPoolSteps++;}}
 int controllerCount=r.ReadInt32();w.Write(controllerCount);
 // Section three shares one controller with four clocks and one sampler across all events, so
 // state carries from step to step.
 OriginalClockController clock=new OriginalClockController(4,eventPolicy);OriginalPoseSampler sampler=new OriginalPoseSampler(78,policy[0],policy[1],policy[2],policy[3]);
 // Clip duration is (frames-1)/60 seconds, so 61 frames give 1.0.
 for(int step=0;step<controllerCount;step++){ClockEvent e=ReadClockEvent(r);int bound=-1;if(e.op==0)bound=clock.Bind(e.clip,(clips[e.clip].frames-1)/60f,e.frame,e.blend,e.kind,e.loop);else if(e.op==1)clock.Advance(e.delta);else{clock.Rate=e.rate;clock.BlendRate=e.blendRate;}
 w.Write(step);w.Write(bound);WritePool(w,clock.Pool);w.Write(clock.Rate);w.Write(clock.BlendRate);w.Write(clock.LastDelta);w.Write(clock.PreviousFrame);w.Write(clock.BindingFlag);foreach(OriginalAnimationClock c in clock.Clocks){w.Write(c.Clip);w.Write(c.Time);w.Write(c.Duration);w.Write(c.Loop);}
 // Active clocks are blended in pool order. The first becomes the base and layer k blends in with
 // weights[k-1], matching the layering in the pose replay.
 float[] base_pose=null;float[] weights=clock.Pool.Weights();for(int layer=0;layer<clock.Pool.Active.Count;layer++){OriginalAnimationClock c=clock.Clocks[clock.Pool.Active[layer]];float[] sample=sampler.SampleTime(clips[c.Clip],c.Time);base_pose=base_pose==null?sample:sampler.Blend(base_pose,sample,weights[layer-1]);}
 // A step with no active clock has no pose and aborts the replay.
 if(base_pose==null)throw new InvalidDataException("Empty controller pose");foreach(float value in base_pose){if(float.IsInfinity(value)||float.IsNaN(value))throw new InvalidDataException("Nonfinite controller pose");w.Write(value);}Matrix4x4[] controllerLocals=new Matrix4x4[78];for(int boneIndex=0;boneIndex<78;boneIndex++){Matrix4x4 controllerLocal=TRS(V3(base_pose,boneIndex*10),Q(base_pose,boneIndex*10+3),V3(base_pose,boneIndex*10+7));controllerLocals[boneIndex]=parents[boneIndex]<0?controllerLocal:controllerLocals[parents[boneIndex]]*controllerLocal;WriteMatrix(w,controllerLocals[boneIndex]);}
 evidence.portableClockPoseSteps++;}
 // Leftover input bytes fail the replay after all output has been written, so completion is not
 // flagged.
 if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unconsumed clock inputs");}
 evidence.portableClockCompleted=true;evidence.portableClockScope="Native ease0..8, ordered blend pool and clock time/rate control computed in Unity; poses sampled from original raw keys using computed times/weights. Explicit bind/rate/delta events and lastFrame/60 duration policy. Negative-relative bind, source provider end flags/root-origin correction, final constraints/aim/physics/Mesh and original lifecycle remain open.";SaveEvidence();Debug.Log("[EvsaVel.Stage3] PORTABLE_CLOCK_COMPLETE "+evidence.portableClockPoseSteps);}catch(Exception ex){Fail(ex);}yield break;}
 /// <summary>
 /// Each root state is written as current, previous and baseline matrices, then offset rotation
 /// xyzw and offset translation xyz.
 /// </summary>
 static void WriteClockRoots(BinaryWriter writer,OriginalClockRoots roots){foreach(OriginalRootClockState s in roots.States){WriteMatrix(writer,s.Current);WriteMatrix(writer,s.Previous);WriteMatrix(writer,s.Baseline);writer.Write(s.OffsetRotation.x);writer.Write(s.OffsetRotation.y);writer.Write(s.OffsetRotation.z);writer.Write(s.OffsetRotation.w);writer.Write(s.OffsetTranslation.x);writer.Write(s.OffsetTranslation.y);writer.Write(s.OffsetTranslation.z);}}
 /// <summary>
 /// Ready and NeedsRest are indexed the same way as Core.Clocks, so their arrays must be at least
 /// that long.
 /// </summary>
 static void WriteRelativeState(BinaryWriter writer,OriginalRelativeClockController controller,OriginalClockRoots roots){OriginalClockController c=controller.Core;WritePool(writer,c.Pool);writer.Write(c.Rate);writer.Write(c.BlendRate);writer.Write(c.LastDelta);writer.Write(c.PreviousFrame);writer.Write(c.BindingFlag);for(int i=0;i<c.Clocks.Length;i++){OriginalAnimationClock clk=c.Clocks[i];writer.Write(clk.Clip);writer.Write(clk.Time);writer.Write(clk.Duration);writer.Write(clk.Loop);writer.Write(controller.Ready[i]);writer.Write(controller.NeedsRest[i]);}WriteClockRoots(writer,roots);}
 /// <summary>
 /// Version 2 input adds four relative constants and a negative epsilon, and must hold exactly 85
 /// clips. Each clip carries its own key count (frames up to 10000) and a runtime header that must
 /// match a fixed magic and versions 1 and 2. Duration mode 2 keeps the value as seconds, mode 1
 /// divides it by 60 (30 becomes 0.5), and other modes give 0. Keys are totalKeys*10 floats, one
 /// entry per key, matching the single-entry sampler below.
 /// </summary>
 IEnumerator ReplayRelativeClocks(){try{byte[] source=File.ReadAllBytes(Path.Combine(root,settings.portableRelativeClockPath));using(System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create())evidence.portableRelativeClockInputSHA256=BitConverter.ToString(h.ComputeHash(source)).Replace("-","").ToLowerInvariant();using(BinaryReader r=new BinaryReader(new MemoryStream(source)))using(BinaryWriter w=new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory,"portable_relative_clock.bin")))){if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWREL1"||r.ReadInt32()!=2)throw new InvalidDataException("Relative clock input version");float[] policy=ReadFloats(r,4),eventPolicy=ReadFloats(r,5),relativeConstants=ReadFloats(r,4);float negativeEpsilon=r.ReadSingle();int animationCount=r.ReadInt32();if(animationCount!=85)throw new InvalidDataException("Relative clock clips");OriginalPoseKeys[] clips=new OriginalPoseKeys[animationCount];for(int i=0;i<animationCount;i++){OriginalPoseKeys c=new OriginalPoseKeys{name=r.ReadString(),frames=r.ReadInt32()};int totalKeys=r.ReadInt32();if(totalKeys<c.frames||totalKeys>10000)throw new InvalidDataException("Relative source key count");if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new InvalidDataException("Original runtime header version");float runtimeDuration=r.ReadSingle();int durationMode=r.ReadInt16();r.ReadUInt16();c.durationSeconds=durationMode==2?runtimeDuration:durationMode==1?runtimeDuration/60f:0f;c.keys=ReadFloats(r,totalKeys*10);clips[i]=c;}
 int scenarioCount=r.ReadInt32();w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWRER1"));w.Write(1);w.Write(scenarioCount);
 // Every scenario builds a new sampler, controller, roots and root motion, so no state leaks
 // between scenarios. Each step reads an event plus a bindingEnded flag and writes state before
 // sampling. It then samples each active clock into roots, marks it evaluated and writes state
 // again. Finally it passes the active root matrix and the flag to root motion and writes the
 // active, world, previous and delta matrices.
 for(int scenario=0;scenario<scenarioCount;scenario++){int directionFrames=r.ReadInt32();int eventCount=r.ReadInt32();OriginalPoseSampler sampler=new OriginalPoseSampler(1,policy[0],policy[1],policy[2],policy[3]);OriginalRelativeClockController controller=new OriginalRelativeClockController(directionFrames,eventPolicy,relativeConstants);OriginalClockRoots roots=new OriginalClockRoots(directionFrames,sampler,eventPolicy[1],negativeEpsilon,policy[0],policy[1],1);OriginalRootMotion rootMotion=new OriginalRootMotion();w.Write(scenario);w.Write(directionFrames);w.Write(eventCount);for(int step=0;step<eventCount;step++){ClockEvent e=ReadClockEvent(r);bool bindingEnded=r.ReadBoolean();int bound=-1;if(e.op==0)bound=controller.Bind(e.clip,clips[e.clip],e.frame,e.blend,e.kind,e.loop,roots);else if(e.op==1)controller.Advance(e.delta);else{controller.Core.Rate=e.rate;controller.Core.BlendRate=e.blendRate;}w.Write(step);w.Write(bound);w.Write(bindingEnded);WriteRelativeState(w,controller,roots);foreach(int clockIndex in controller.Core.Pool.Active){OriginalAnimationClock clock=controller.Core.Clocks[clockIndex];roots.Sample(clockIndex,clips[clock.Clip],clock.Time);controller.PoseEvaluated(clockIndex);}WriteRelativeState(w,controller,roots);Matrix4x4 active=roots.Active(controller.Core);rootMotion.Advance(active,bindingEnded);WriteMatrix(w,active);WriteMatrix(w,rootMotion.World);WriteMatrix(w,rootMotion.Previous);WriteMatrix(w,rootMotion.Delta);evidence.portableRelativeClockSteps++;}evidence.portableRelativeClockScenarios++;}
 if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unconsumed relative clock input");}
 // Unlike the other replays, no scope text is stored here; only the flag, the save and the log
 // marker.
 evidence.portableRelativeClockCompleted=true;SaveEvidence();Debug.Log("[EvsaVel.Stage3] PORTABLE_RELATIVE_CLOCK_COMPLETE "+evidence.portableRelativeClockSteps);}
 catch(Exception ex){Fail(ex);}yield break;}
}}
