/*
 * Drives a rigged character preview that follows a game character. Each frame it picks an
 * animation clip from the pilot component's firing, airborne, movement and action state, poses the
 * skeleton, then scales and places the display root at the body's foot position. A per-frame cache
 * skips repeated posing; it is keyed on a revision counter and the pilot's inputs, and
 * InvalidatePilotPose bumps that revision so the next refresh recomputes. A separate clock
 * controller binds source clips from command arrays, advances in frames at 60 per second, and
 * samples and blends its active clips onto the main skin's joints. Setup runs as a coroutine that
 * measures the idle pose once, and it must set PilotReady before any refresh poses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Rewired;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;
using Object=UnityEngine.Object;

namespace EvsaVel.Stage3Preview {
public sealed partial class Preview:MonoBehaviour {
    /// <summary>
    /// Skins each active continuous part on the CPU. poses must hold an entry for every active
    /// rig's key, and a missing one throws rather than leaving a mesh unposed. Each pose stores ten
    /// floats per joint: translation at 0, a rotation quaternion at 3 and scale at 7.
    /// </summary>
    void DrawTaskWorldGuns(Dictionary<uint,float[]> poses){
     foreach(ContinuousPartRig target in continuousParts){
      Part part=parts[target.part];
      if(!part.go.activeSelf)continue;
      float[] pose;
      if(!poses.TryGetValue(target.key,out pose))throw new InvalidDataException("Missing live task shell pose");
      int jointCount=target.parents.Length;
      Matrix4x4[] global=new Matrix4x4[jointCount];
      // Globals are built in index order, so every parent index must be lower than its child's; a
      // negative parent marks a root.
      for(int j=0;j<jointCount;j++){
       Matrix4x4 local=OriginalBodyMatrixMath.TRS(V3(pose,j*10),Q(pose,j*10+3),V3(pose,j*10+7));
       global[j]=target.parents[j]<0?local:OriginalBodyMatrixMath.Multiply(global[target.parents[j]],local);
      }
      Matrix4x4 basis=nodes[target.basis].world;
      Matrix4x4[] pointMatrices=new Matrix4x4[jointCount];
      Matrix4x4[] vectorMatrices=new Matrix4x4[jointCount];
      for(int j=0;j<jointCount;j++){
       // glob is a struct copy, so normalizing its first three columns strips scale for direction
       // transforms while global keeps scale for positions. A zero-length column means a collapsed
       // axis and throws, and the !(len>0) form also catches NaN.
       Matrix4x4 glob=global[j];
       for(int column=0;column<3;column++){
        float len=0;
        for(int row=0;row<4;row++)len+=global[j][row,column]*global[j][row,column];
        if(!(len>0))throw new InvalidDataException("Task shell zero direction");
        float inv=1/(float)Math.Sqrt(len);
        for(int row=0;row<4;row++)glob[row,column]*=inv;
       }
       pointMatrices[j]=global[j]*target.inverse[j];
       vectorMatrices[j]=glob*target.inverse[j];
       // Joint nodes receive the posed world matrix under the basis node, so anything reading
       // these nodes matches the skinned mesh.
       nodes[skins[part.skin].joints[j]].world=basis*global[j];
      }
      // Each vertex has four joint influences and 18 source floats: a position, then five
      // direction vectors at offsets 3, 6, 9, 12 and 15. Zero weights are skipped.
      for(int v=0;v<part.output.Length;v++){
       Vector3 p=Vector3.zero;
       Vector3[] vectors=new Vector3[5];
       for(int j=0;j<4;j++){
        float weight=target.weights[v*4+j];
        if(weight==0)continue;
        int joint=target.joints[v*4+j];
        p+=pointMatrices[joint].MultiplyPoint3x4(V3(target.vertices,v*18))*weight;
        for(int k=0;k<5;k++)vectors[k]+=vectorMatrices[joint].MultiplyVector(V3(target.vertices,v*18+(k+1)*3))*weight;
       }
       p=basis.MultiplyPoint3x4(p);
       // Z is negated after the basis transform, mirroring into the output convention; the
       // direction vectors get the same flip below.
       part.output[v]=new Vector3(p.x,p.y,-p.z);
       if(!Finite(part.output[v]))throw new InvalidDataException("Task shell nonfinite position");
       for(int k=0;k<5;k++){Vector3 o=basis.MultiplyVector(BodyUnit(vectors[k]));vectors[k]=new Vector3(o.x,o.y,-o.z);}
       part.normals[v]=vectors[0];
       // Handedness is measured on the unmirrored source vectors: the cross of offset 3 and offset
       // 9, dotted with offset 6. The z flip reverses handedness, hence the negated tangent w.
       float handedness=Vector3.Dot(Vector3.Cross(V3(target.vertices,v*18+3),V3(target.vertices,v*18+9)),V3(target.vertices,v*18+6))<0?-1f:1f;
       part.tangents[v]=new Vector4(vectors[2].x,vectors[2].y,vectors[2].z,-handedness);
       // The three remaining direction vectors go into extra UV channels.
       part.directionOutput[0][v]=vectors[1];
       part.directionOutput[1][v]=vectors[3];
       part.directionOutput[2][v]=vectors[4];
      }
      part.mesh.vertices=part.output;
      part.mesh.normals=part.normals;
      part.mesh.tangents=part.tangents;
      for(int i=0;i<3;i++)part.mesh.SetUVs(DirectionChannels[i],part.directionOutput[i]);
      // Bounds are recomputed because the vertices move on every call, and stale bounds could cull
      // the mesh.
      part.mesh.RecalculateBounds();
     }
    }
    /// <summary>
    /// Empty when no clip is selected, including when a resolved clip is not found in clips.
    /// </summary>
    public string PublishedPilotClip => pilotClip>=0?clips[pilotClip].name:"";
    public int PublishedPilotFrame => pilotPublishedFrame;
    /// <summary>
    /// Dumps the first part's renderer bounds, the root scale, the anchor, the camera position and
    /// the baseline measured at setup as indented JSON. noPod is true when there is no body or the
    /// body has no current vehicle.
    /// </summary>
    public void WritePilotDiagnostics(string path){
     Bounds b=parts[0].go.GetComponent<Renderer>().bounds;
     Camera main=Camera.main;
     File.WriteAllText(path,JsonUtility.ToJson(new PilotVisualDiagnostics{
      worldCenter=b.center,
      worldSize=b.size,
      lossyScale=displayRoot.lossyScale,
      anchor=pilotBody!=null?pilotBody.footPosition:pilotDisplay.position,
      cameraPosition=main!=null?main.transform.position:Vector3.zero,
      sourceCenter=pilotCenter,
      sourceHeight=pilotBaselineHeight,
      sourceBottom=pilotBottom,
      clip=pilotClip>=0?clips[pilotClip].name:"",
      noPod=pilotBody==null||pilotBody.currentVehicle==null
      },true));
    }
    /// <summary>
    /// Stores the follow targets, then loads from path. Either a body or a display keeps the visual
    /// running and supplies the anchor.
    /// </summary>
    public void InitializePilot(string path,CharacterBody body,Transform display){
     pilotBody=body;
     pilotDisplay=display;
     Initialize(path);
    }
    /// <summary>
    /// unchecked lets the counter wrap at int.MaxValue instead of throwing. The cache only compares
    /// for equality, so a wrapped value still invalidates.
    /// </summary>
    public void InvalidatePilotPose()=>pilotRevision=unchecked(pilotRevision+1);
    /// <summary>
    /// force skips the cache check but still requires PilotReady. During death playback, that path
    /// replaces posing entirely.
    /// </summary>
    public void RefreshPilotPose(bool force=false){
     if(DeathPlaybackActive){
      RefreshDeathPlayback();
      return;
     }
     if(!PilotReady)return;
     DraratixPilot cachedState=pilotBody==null?null:pilotBody.GetComponent<DraratixPilot>();
     // The pose is skipped only when this frame was already published, nothing was invalidated,
     // and every cached input still matches. Without a DraratixPilot, only the frame and revision
     // are checked. Passing force bypasses the cache.
     if(!force&&CachePilotPose&&pilotPublishedFrame==Time.frameCount&&pilotPublishedRevision==pilotRevision&&(
        cachedState==null||
        (cachedPilotAction==cachedState.ActionClip&&cachedAimSerial==cachedState.MainAimSerial&&
         cachedFoot==pilotBody.footPosition&&cachedHeading==cachedState.BodyHeading&&
         cachedSourceTime==cachedState.SourcePoseTime&&
         cachedRootTime==(cachedState.OriginalMotion==null?0f:cachedState.OriginalMotion.Elapsed)&&
         cachedMask==(cachedState.Awakened||cachedState.SourceMaskVisible)&&
         cachedFiring==cachedState.Firing&&
         cachedLocomotionBlocked==(cachedState.Overheated||cachedState.LandingLocked)&&
         cachedMoveInput==pilotBody.inputBank.moveVector))){
      PoseCacheHits++;
      return;
     }
     long started=Stopwatch.GetTimestamp();
     DraratixPilot state=pilotBody==null?null:pilotBody.GetComponent<DraratixPilot>();
     bool firing=state!=null&&state.Firing;
     bool airborne=pilotBody!=null&&pilotBody.characterMotor!=null&&!pilotBody.characterMotor.isGrounded;
     // With no pilot component, moving only needs a body whose move input is longer than 0.1
     // (squared, 0.01). Overheating or a landing lock forces moving to false.
     bool moving=state==null||(!state.Overheated&&!state.LandingLocked)?pilotBody!=null&&pilotBody.inputBank.moveVector.sqrMagnitude>0.01f:false;
     // Priority: firing while standing aims, then airborne, then running, then ground idle. Firing
     // while running picks the run loop, because the aim clip needs !moving.
     string suffix=firing&&!moving?"aimingmain_sht_gnd_fr":airborne?"kamae_sht_air_fr":moving?"runloop_sht_gnd_fr":"kamae_sht_gnd_fr";
     // An action clip wins while its time window is open, except that boost and run actions are
     // suppressed while overheated.
     bool actionActive=state!=null&&Time.time<state.ActionUntil&&
      !string.IsNullOrEmpty(state.ActionClip)&&
      (!state.Overheated||(!state.ActionClip.StartsWith("boost",StringComparison.Ordinal)&&!state.ActionClip.StartsWith("run",StringComparison.Ordinal)));
     if(actionActive)suffix=state.ActionClip;
     // Clips are matched by name suffix. The first match wins, and no match falls back to the idle
     // index found at setup.
     int selected=Array.FindIndex(clips,c=>c.name.EndsWith(suffix,StringComparison.Ordinal));
     if(selected<0)selected=pilotIdle;
     // Switching clips restarts local time. Otherwise time advances only on the first refresh of a
     // frame, so forced or repeated refreshes in one frame don't advance it twice.
     if(selected!=pilotClip){pilotClip=selected;pilotTime=0;}
     else if(pilotPublishedFrame!=Time.frameCount)pilotTime+=Time.deltaTime;
     Clip clip=clips[pilotClip];
     // For actions, the root motion's elapsed time is used when it is playing the same profile;
     // otherwise the time since the action began, clamped to the clip. Looping clips wrap by
     // duration, and a zero-length clip stays at 0.
     float poseTime=actionActive?
      (state.OriginalMotion!=null&&state.OriginalMotion.IsRootActive&&
       state.OriginalMotion.CurrentProfile==state.ActionClip?
       state.OriginalMotion.Elapsed:
       Mathf.Clamp(Time.time-state.ActionStarted,0,clip.duration)):
      (clip.duration>0?pilotTime%clip.duration:0);
     // The overrides apply in order, so a neutral motion's source time replaces a source action's
     // time.
     if(state!=null&&state.SourceActionName!=null&&actionActive)poseTime=state.SourcePoseTime;
     if(state!=null&&state.NeutralIMotionActive)poseTime=state.NISourcePoseTime;
     // Applied before the common resolver and Pose run; the facing step below assigns the same
     // rotation again.
     if(state!=null&&state.UsesSeparatedHeading) displayRoot.rotation=Quaternion.LookRotation(state.BodyHeading)*Quaternion.Euler(0,180,0);
     // The resolver may replace both clip and time. Re-indexing keeps pilotClip in step, and a
     // clip outside clips gives -1, which the pilotClip>=0 checks treat as no clip.
     if(state!=null){ResolveNativeCommon(state,airborne,moving,actionActive,ref clip,ref poseTime);
     pilotClip=Array.IndexOf(clips,clip);}
     pilotPoseTime=poseTime;
     Pose(clip,poseTime,state!=null&&(state.Awakened||state.SourceMaskVisible));
     // Parts 1 and 2 always show. Part 3 shows only with the awakened or source-mask state,
     // matching the flag given to Pose.
     parts[1].go.SetActive(true);parts[2].go.SetActive(true);
     parts[3].go.SetActive(state!=null&&(state.Awakened||state.SourceMaskVisible));
     // The target height is clamped to 2.2–3 and divided by the idle height. For example, radius 1
     // gives 2.4, and with an idle height of 1.2 the scale is 2. With no body, 2.4 is used.
     float pilotScale=Mathf.Clamp(pilotBody==null?2.4f:Mathf.Max(2.2f,pilotBody.bestFitActualRadius*2.4f),2.2f,3f)/pilotBaselineHeight;
     Vector3 parentScale=displayRoot.parent.lossyScale;
     // Dividing by the parent's lossy scale makes the root's world scale equal pilotScale; the
     // 0.001 floor avoids division by zero.
     displayRoot.localScale=new Vector3(
      pilotScale/Mathf.Max(0.001f,parentScale.x),
      pilotScale/Mathf.Max(0.001f,parentScale.y),
      pilotScale/Mathf.Max(0.001f,parentScale.z));
     Vector3 anchor;
     Quaternion facing;
     if(pilotBody!=null){
      anchor=pilotBody.footPosition;
      Transform model=pilotBody.modelLocator.modelTransform;
      facing=state!=null&&state.UsesSeparatedHeading?Quaternion.LookRotation(state.BodyHeading):model!=null?model.rotation:pilotBody.transform.rotation;
     }else{ anchor=pilotDisplay.position;facing=pilotDisplay.rotation;}
     // The 180-degree yaw turns the model to face along facing.
     displayRoot.rotation=facing*Quaternion.Euler(0,180,0);
     // This is root drift from the setup pose, with z flipped like the mesh. Subtracting it below
     // keeps the model on the anchor even when the clip moves its root.
     Vector3 sourceRootVector=nodes[0].world.MultiplyPoint3x4(Vector3.zero)-pilotOriginalRoot;
     sourceRootVector.z=-sourceRootVector.z;
     // The offsets put the bottom of the idle bounds on the anchor and its horizontal center over
     // it, scaled and rotated into place.
     displayRoot.position=anchor+displayRoot.rotation*(new Vector3(
      -pilotCenter.x*pilotScale,-pilotBottom*pilotScale,-pilotCenter.z*pilotScale)-
      sourceRootVector*pilotScale);
     pilotWasFiring=firing;
     pilotPublishedFrame=Time.frameCount;
     pilotPublishedRevision=pilotRevision;
     // These values must match what the cache test above compares. Fields beyond the action and
     // aim serial are stored, and tested, only when a pilot component exists.
     cachedPilotAction=state==null?null:state.ActionClip;
     cachedAimSerial=state==null?0:state.MainAimSerial;
     if(state!=null){
      cachedFoot=pilotBody.footPosition;cachedHeading=state.BodyHeading;
      cachedSourceTime=state.SourcePoseTime;
      cachedRootTime=state.OriginalMotion==null?0:state.OriginalMotion.Elapsed;
      cachedMask=state.Awakened||state.SourceMaskVisible;cachedFiring=state.Firing;
      cachedLocomotionBlocked=state.Overheated||state.LandingLocked;
      cachedMoveInput=pilotBody.inputBank.moveVector;
     }
     UpdateWeaponMuzzleTransforms();
     PoseEvaluations++;
     // Timestamp ticks are converted to milliseconds through Stopwatch.Frequency. Only evaluated
     // poses are counted, not cache hits.
     PoseMilliseconds+=(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency;
    }
    /// <summary>
    /// Runs after the frame's Update calls, so the pose follows the body's latest position. It
    /// stops once there is no body, display or death playback.
    /// </summary>
    void LateUpdate(){if(PilotReady&&(pilotBody!=null||pilotDisplay!=null||DeathPlaybackActive))RefreshPilotPose();}
    /// <summary>
    /// Readies the renderers and disables the preview camera and key light. It then poses idle at
    /// time 0 without the mask and records the baseline height, bottom, center and root origin that
    /// scaling and placement rely on. Any failure goes to Fail and ends the coroutine before
    /// PilotReady is set.
    /// </summary>
    IEnumerator RunPilotVisual(){
     try{
      foreach(Part part in parts)
       {part.go.layer=0;part.go.GetComponent<Renderer>().lightProbeUsage=LightProbeUsage.BlendProbes;}
      foreach(Material material in materials)
       DraratixShaders.ConfigureModel(material);
      if(camera!=null)camera.enabled=false;
      if(keyLight!=null)keyLight.enabled=false;
      int idle=Array.FindIndex(clips,c=>c.name.Contains("kamae_sht_gnd_fr"));
      if(idle<0)throw new InvalidDataException("Original idle missing");
      Pose(clips[idle],0,false);
      Bounds b=parts[0].mesh.bounds;
      // The height has a 0.1 floor because it divides the target height.
      pilotBaselineHeight=Mathf.Max(.1f,b.size.y);pilotBottom=b.min.y;pilotCenter=b.center;
      pilotOriginalRoot=nodes[0].world.MultiplyPoint3x4(Vector3.zero);
      PrepareDeathPlayback();
      PilotReady=true;pilotIdle=idle;
     }catch(Exception exception){Fail(exception);yield break;}
     while((pilotBody!=null||pilotDisplay!=null||DeathPlaybackActive)&&PilotReady)yield return null;
     foreach(Part part in parts)part.go.SetActive(false);
    }
    /// <summary>
    /// Syscall observer. Only id 74 is forwarded to the body's effect commands, and never in assist
    /// mode or while the common pose source reports death.
    /// </summary>
    void ObserveOriginalEffect(int sid,uint[] a,uint result){
     if(sid!=74||pilotBody==null||assistMode)return;
     DraratixSourceEffectCommands effects=pilotBody.GetComponent<DraratixSourceEffectCommands>();
     if(effects!=null && (nativeCommon==null || !nativeCommon.Death))
      effects.Command(a);
    }
    /// <summary>
    /// Acts only while QA controls the pilot. Setting aimSerial to -1 and bumping the revision
    /// forces the next refresh to recompute.
    /// </summary>
    public void InvalidateMainAimForQA(){
     if(pilotBody==null||!pilotBody.GetComponent<DraratixPilot>().QAControlling)return;
     aimSerial=-1;
     InvalidatePilotPose();
    }
    /// <summary>
    /// Writes the evidence as JSON to a fixed file name in the output directory; skipped without
    /// settings or a directory.
    /// </summary>
    void SavePlayableEvidence(){
     if(settings==null||string.IsNullOrEmpty(settings.outputDirectory))return;
     StringBuilder json=new StringBuilder();
     WriteJson(json,evidence);
     File.WriteAllText(Path.Combine(settings.outputDirectory,"unity_runtime_evidence.json"),json.ToString());
    }
    public bool OriginalModelLoaded=>evidence.assetLoaded&&PilotReady;
    public int OriginalModelVertices=>evidence.vertices;
    public int OriginalModelMeshes=>parts!=null?parts.Length:0;
    /// <summary>
    /// True when any active part has an enabled renderer that is not forced off and a mesh with
    /// vertices.
    /// </summary>
    public bool OriginalModelVisible{
     get{
      if(!PilotReady||parts==null)return false;
      foreach(Part part in parts)if(part.go!=null&&part.go.activeInHierarchy){
       Renderer renderer=part.go.GetComponent<Renderer>();
       if(renderer!=null&&renderer.enabled&&!renderer.forceRenderingOff&&part.mesh.vertexCount>0)return true;
      }
      return false;
     }
    }
    /// <summary>
    /// The time of the clock in the last active slot; 0 when unbound or when nothing is active.
    /// </summary>
    public float NativeSourcePoseTime{get{if(nativeSourceController==null||!nativeSourceBound)return 0;List<int> active=nativeSourceController.Pool.Active;if(active.Count==0)return 0;return nativeSourceController.Clocks[active[active.Count-1]].Time;}}
    /// <summary>
    /// The owner-active check runs before nativeSourceOwner is replaced, so it tests the previous
    /// owner. If that owner is still active and a controller exists, the clock is kept and only the
    /// owner and age reset. Otherwise a fresh controller is seeded with the current clip at the
    /// current pose time, in frames (seconds×60).
    /// </summary>
    public void BeginNativeSource(string owner="weapon"){
     CancelOriginalReaction();EnsureNativeStorage();PrepareNativeAssistBase();
     nativeBodyMask.Select(1u,0);nativeBodyMask.Publish();
     bool active=NativeOwnerActive();
     nativeSourceOwner=owner;nativeSourceAge=0;
     if(active&&nativeSourceController!=null)return;
     nativeSourceController=new OriginalClockController(2,DraratixNativeBindData.Constants);
     // Stays unbound until BindNativeSource succeeds, so NativeOwnerActive reports false until
     // then.
     nativeSourceController.LastDelta=0;nativeSourceBound=false;
     nativeT=new[]{new Vector3[nodes.Length],new Vector3[nodes.Length]};
     nativeS=new[]{new Vector3[nodes.Length],new Vector3[nodes.Length]};
     nativeQ=new[]{new Quaternion[nodes.Length],new Quaternion[nodes.Length]};
     int seed=assistMode?
      Array.FindIndex(clips,c=>c.name.EndsWith(assistActor.Clip,StringComparison.Ordinal)):
      pilotClip>=0?pilotClip:pilotIdle;
     if(seed<0)throw new InvalidOperationException("Native pose seed absent");
     nativeSourceController.Bind(seed,clips[seed].duration,
      assistMode?assistActor.PoseTime*60:pilotPoseTime*60,0,
      0,false);
    }
    /// <summary>
    /// Requires a completed bind. In assist mode the assist actor decides; otherwise the owner
    /// string selects which pilot flag must be set, and any other owner counts as inactive.
    /// </summary>
    bool NativeOwnerActive(){
     if(!nativeSourceBound)return false;
     if(assistMode)return assistActor!=null&&assistActor.Active;
     if(pilotBody==null)return false;
     DraratixPilot pilot=pilotBody.GetComponent<DraratixPilot>();
     if(pilot==null)return false;
     return (nativeSourceOwner=="weapon"&&pilot.SourceActionName!=null)||
      (nativeSourceOwner=="NI"&&pilot.NeutralIMotionActive)||
      (nativeSourceOwner=="sideI"&&pilot.OriginalMotion!=null&&pilot.OriginalMotion.SideStage!=null)||
      (nativeSourceOwner=="moonI"&&pilot.MoonStartupActive)||
      (nativeSourceOwner=="frontU"&&pilot.ForwardNativePoseActive)||
      (nativeSourceOwner=="backU"&&pilot.BackMeleeActive);
    }
    /// <summary>
    /// The age starts at the motion's elapsed time, so later AdvanceNativeSource calls advance only
    /// by motion time that passes after the bind.
    /// </summary>
    public void BindNativeMotion(string owner,uint[] args){
     BeginNativeSource(owner);
     NativeStageCommand(args);
     nativeSourceAge=pilotBody.GetComponent<DraratixPilot>().OriginalMotion.Elapsed;
    }
    /// <summary>
    /// Frames run at 60 per second; for example, 6 frames add 0.1 s to the age that
    /// AdvanceNativeSource compares against.
    /// </summary>
    public void AdvanceNativeStage(float frames){
     if(nativeSourceController==null)return;
     nativeSourceController.Advance(frames);
     if(assistMode && nativeBodyMask!=null)nativeBodyMask.Advance(frames);
     nativeSourceAge+=frames/60d;
     InvalidatePilotPose();
    }
    /// <summary>
    /// args[0] selects the command: 2 binds, 3 and 4 go to the mask, and 5 sets the rate; any other
    /// opcode is ignored. Integer args are scaled by 0.01, so 150 gives a rate of 1.5.
    /// </summary>
    public void NativeStageCommand(uint[] args){
     if(args[0]==2u){
      string suffix=assistMode?DraratixAssistSourceAssets.Poses[args[2]]:DraratixNativeBindData.Poses[args[2]];
      // Cloned so the caller's array is unchanged when args[1] is set to the value
      // BindNativeSource requires.
      uint[] actual=(uint[])args.Clone();
      actual[1]=3251580306u;
      BindNativeSource(suffix,(int)args[4]/6000f,(int)args[3]*.01f,actual);
     }else if(args[0]==3u||args[0]==4u)
      NativeMaskCommand(args);
     else if(args[0]==5u)
      NativeSourceRate((int)args[2]*.01f);
    }
    /// <summary>
    /// Only moves forward: an age not past the recorded one is ignored. The gap converts to frames
    /// at 60 per second; for example, going from 1.0 to 1.25 advances 15 frames.
    /// </summary>
    public void AdvanceNativeSource(double actionAge){
     if(nativeSourceController==null||actionAge<=nativeSourceAge)return;
     nativeSourceController.Advance((float)((actionAge-nativeSourceAge)*60));
     nativeSourceAge=actionAge;
     InvalidatePilotPose();
    }
    /// <summary>
    /// Accepts only a seven-element opcode-2 array with the expected args[1] and a zero args[6].
    /// Binding starts at args[4]×0.01 with args[5] as the blend value. Both rate and blend rate
    /// take rate.
    /// </summary>
    public void BindNativeSource(string suffix,float seconds,float rate,uint[] args){
     if(nativeSourceController==null)throw new InvalidOperationException("Native source clock not initialized");
     if(args==null||args.Length!=7||args[0]!=2u||
        args[1]!=3251580306u||args[6]!=0)
      throw new InvalidOperationException("Unverified original body binding");
     int index=Array.FindIndex(clips,c=>c.name.EndsWith(suffix,StringComparison.Ordinal));
     if(index<0)throw new InvalidOperationException("Original binding clip missing: "+suffix);
     nativeSourceController.Rate=nativeSourceController.BlendRate=rate;
     nativeSourceController.Bind(index,clips[index].duration,
      (int)args[4]*.01f,(int)args[5],0,false);
     nativeSourceBound=true;NativeSourceLastBlend=args[5];NativeSourceBinds++;
     if(args[5]!=0)NativeSourceNonzeroBinds++;
     InvalidatePilotPose();
    }
    public void NativeSourceRate(float rate){
     if(nativeSourceController==null)return;
     nativeSourceController.Rate=nativeSourceController.BlendRate=rate;
    }
    /// <summary>
    /// Starts from the rest pose, so nodes without a track keep it; each track is sampled by binary
    /// search over its key times.
    /// </summary>
    void SampleNativeSource(int slot,Clip c,float time){
     for(int i=0;i<nodes.Length;i++){nativeT[slot][i]=nodes[i].restT;nativeQ[slot][i]=nodes[i].restQ;nativeS[slot][i]=nodes[i].restS;}
     foreach(Track track in c.tracks){
      // An exact match uses that key. Otherwise ~index is the insertion point: high is clamped to
      // the last key and low is the key before it, at least 0. For times {0,1,2} at 1.5, low is 1,
      // high is 2 and blend is 0.5. Before the first key both are 0, and past the end blend clamps
      // to 1, holding the last key.
      int index=Array.BinarySearch(track.times,time),high=index>=0?index:Math.Min(~index,track.times.Length-1),low=index>=0?index:Math.Max(0,high-1);
      float blend=high==low?0:Mathf.Clamp01((time-track.times[low])/(track.times[high]-track.times[low])),lowOffset=low*track.width,highOffset=high*track.width;
      // Path 0 is translation, path 2 is scale, and anything else is rotation. Values are stored
      // as track.width floats per key.
      if(track.path==0)nativeT[slot][track.node]=Vector3.LerpUnclamped(V3(track.values,(int)lowOffset),V3(track.values,(int)highOffset),blend);
      else if(track.path==2)nativeS[slot][track.node]=Vector3.LerpUnclamped(V3(track.values,(int)lowOffset),V3(track.values,(int)highOffset),blend);
      else nativeQ[slot][track.node]=low==high?Q(track.values,(int)lowOffset):Quaternion.SlerpUnclamped(Q(track.values,(int)lowOffset),Q(track.values,(int)highOffset),blend);
     }
    }
    /// <summary>
    /// With the common pose source present, it only advances motion-driven owners and applies the
    /// common layers. Otherwise the first active slot is the base and each later slot is blended
    /// over it with weights[age-1], so the weights array is one shorter than the active list. Only
    /// the main skin's joints are written.
    /// </summary>
    void ApplyNativeSourceTransition(){
     if(nativeCommon!=null){
      if(NativeOwnerActive()&&(nativeSourceOwner=="frontU"||nativeSourceOwner=="backU"))
       AdvanceNativeSource(pilotBody.GetComponent<DraratixPilot>().OriginalMotion.Elapsed);
      ApplyNativeCommonLayers();return;
     }
     if(!NativeOwnerActive()||nativeSourceController==null)return;
     if(nativeSourceOwner=="frontU"||nativeSourceOwner=="backU")
      AdvanceNativeSource(pilotBody.GetComponent<DraratixPilot>().OriginalMotion.Elapsed);
     List<int> active=nativeSourceController.Pool.Active;
     if(active.Count==0)return;
     foreach(int slot in active){
      OriginalAnimationClock clock=nativeSourceController.Clocks[slot];
      SampleNativeSource(slot,clips[clock.Clip],clock.Time);
     }
     int baseSlot=active[0];
     int[] joints=skins[parts[0].skin].joints;
     foreach(int node in joints){nodes[node].t=nativeT[baseSlot][node];nodes[node].q=nativeQ[baseSlot][node];nodes[node].s=nativeS[baseSlot][node];}
     float[] weights=nativeSourceController.Pool.Weights();
     for(int age=1;age<active.Count;age++){
      int slot=active[age];float weight=weights[age-1];
      foreach(int node in joints){nodes[node].t=Vector3.LerpUnclamped(nodes[node].t,nativeT[slot][node],weight);nodes[node].q=OriginalQuaternionInterpolation.Blend(nodes[node].q,nativeQ[slot][node],weight);nodes[node].s=Vector3.LerpUnclamped(nodes[node].s,nativeS[slot][node],weight);}
     }
     ApplyNativeAssistMask();
    }
    void EnsureNativeCommon()
    {
     // Built once, and never in assist mode.
     if(nativeCommon!=null||assistMode)return;
     EnsureNativeStorage();LoadDeathClips();LoadOriginalReactionClips();
     // Death clips are appended after the regular clips, so an index below clips.Length means the
     // same clip in both lists.
     nativeCommonClips=new Clip[clips.Length+deathClips.Length];Array.Copy(clips,nativeCommonClips,clips.Length);
     Array.Copy(deathClips,0,nativeCommonClips,clips.Length,deathClips.Length);
     nativeBase=new OriginalClockController(2,DraratixNativeBindData.Constants);
     nativeBase.LastDelta=0;
     int seed=pilotClip>=0?pilotClip:pilotIdle;
     // Seeded with the current or idle clip at the current pose time in frames.
     nativeBase.Bind(seed,clips[seed].duration,pilotPoseTime*60,0,0,false);
     nativeBaseT=new Vector3[nodes.Length];nativeBaseS=new Vector3[nodes.Length];
     nativeBaseQ=new Quaternion[nodes.Length];
     nativeCommon=new DraratixCommonPoseSource(NativeCommonCommand);
     nativeCommon.VM.ObserveSyscall+=ObserveOriginalEffect;
     nativeCommonAt=Time.time;
    }
    public int NativeCommonState=>nativeCommonState;
    /// <summary>
    /// The name of the clip on the last active base clock, looked up in the combined list; null
    /// when nothing runs.
    /// </summary>
    public string NativeCommonClip{get{
      if(nativeBase==null||nativeBase.Pool.Active.Count==0)return null;
      List<int> active=nativeBase.Pool.Active;
      return nativeCommonClips[nativeBase.Clocks[active[active.Count-1]].Clip].name;
     }}
    public string NativeCommonDebug{get{
      if(nativeBase==null)return "none";
      List<int> active=nativeBase.Pool.Active;
      OriginalAnimationClock c=active.Count==0?null:nativeBase.Clocks[active[active.Count-1]];
      return "time="+(c==null?0:c.Time)+" duration="+(c==null?0:c.Duration)+
       " rate="+nativeBase.Rate+" last="+nativeBase.LastDelta+
       " remainder="+nativeCommonRemainder+
       " ticks="+(nativeCommon==null?0:nativeCommon.Tick)+
       " binds="+NativeCommonBinds+" finished="+CommonFinished;
     }}
    /// <summary>
    /// Buffers are reallocated only when the node count changes. The mask is created once over
    /// every main-skin joint, registered as group 1 with identity indices, then selected and
    /// published.
    /// </summary>
    void EnsureNativeStorage(){
     if(nativeT==null||nativeT[0].Length!=nodes.Length){
      nativeT=new[]{new Vector3[nodes.Length],new Vector3[nodes.Length]};
      nativeS=new[]{new Vector3[nodes.Length],new Vector3[nodes.Length]};
      nativeQ=new[]{new Quaternion[nodes.Length],new Quaternion[nodes.Length]};
     }
     if(nativeBodyMask==null){
      int count=skins[parts[0].skin].joints.Length;
      nativeBodyMask=new OriginalBoneMaskController(count,DraratixNativeBindData.Constants[0]);
      int[] indices=new int[count];for(int i=0;i<count;i++)indices[i]=i;
      nativeBodyMask.Register(1u,indices);
      nativeBodyMask.Select(1u,0);
      nativeBodyMask.Publish();
     }
    }
    /// <summary>
    /// Truncates toward zero, while NaN and values outside int range become Int32.MinValue. For
    /// example, 3.9 gives 3, -3.9 gives -3 and 3e9 gives MinValue.
    /// </summary>
    static int NativeTruncate(Single value)=>!Single.IsNaN(value)?(!(value>=2147483648F||value<-2147483648F)?(int)value:Int32.MinValue):Int32.MinValue;
 }
}
