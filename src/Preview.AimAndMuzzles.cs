/*
 * Poses a skinned character model on the CPU from animation clips and turns bone results into
 * scene-space transforms for gameplay code. An assist coroutine measures a rest pose, then poses
 * and places the mesh each frame while its actor is active. For the pilot, aim clips replace the
 * local transforms of the 78 aim bodies, optionally blended from a snapshot of a cancelled pose,
 * and a constraint pass then writes world matrices. Muzzle and effect queries map node world
 * matrices through a z-mirror and displayRoot. Most queries return false until PilotReady is set.
 */
using System.Collections;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public sealed partial class Preview : MonoBehaviour {
 /// <summary>
 /// Renderers are prepared once, and the rest pose at time 0 of the named charge clip gives the
 /// size used for all later frames. Example: a bounds height of 1.1 gives assistScale 2.0, so the
 /// shown model is 2.2 units tall.
 /// </summary>
 IEnumerator RunAssistVisual() {
  foreach (var part in parts) { part.go.layer=0; part.go.GetComponent<Renderer>().lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.BlendProbes; }
  foreach (var m in materials) DraratixShaders.ConfigureModel(m);
  var clip=System.Array.Find(clips,a=>a.name=="001hito_016gundmw_004dthell_001_kakuf10a_stk_air_fr");
  if(clip==null) throw new InvalidDataException("Original assist charge missing");
  Pose(clip,0,false); var bounds=parts[0].mesh.bounds;
  // The 0.1 floor keeps the scale finite when the posed mesh has flat bounds.
  assistHeight=Mathf.Max(.1f,bounds.size.y); assistBottom=bounds.min.y; assistCenter=bounds.center;
  // PilotReady is set only after the rest measurements exist, so queries that check it never see
  // unset scale or offsets.
  assistRestRoot=nodes[0].world.MultiplyPoint3x4(Vector3.zero); assistScale=2.2f/assistHeight; PilotReady=true;
  while(assistActor!=null){ bool visible=assistActor.Active;
   // A part is shown only when the actor is active and the part is flagged visible.
   foreach(var part in parts) part.go.SetActive(visible&&part.visible);
   if(visible){ var pose=System.Array.Find(clips,a=>a.name=="001hito_016gundmw_004dthell_001_"+assistActor.Clip);
    if(pose==null) throw new InvalidDataException("Missing original assist clip "+assistActor.Clip);
    // Pose time is clamped to the clip, so a PoseTime of 5 on a 3-second clip holds the last
    // frame.
    Pose(pose,Mathf.Clamp(assistActor.PoseTime,0,pose.duration),false); displayRoot.localRotation=Quaternion.Euler(0,180,0);
    displayRoot.localScale=Vector3.one*assistScale;
    // The root's travel since the rest pose is negated in z to match the mirrored space the
    // skinned vertices are written in.
    var rootDelta=nodes[0].world.MultiplyPoint3x4(Vector3.zero)-assistRestRoot; rootDelta.z=-rootDelta.z;
    // The offset puts the rest mesh's bottom-center at the parent origin and subtracts root travel
    // so the model stays in place. It is rotated by the same 180° yaw as the children so both
    // agree.
    displayRoot.localPosition=displayRoot.localRotation*(new Vector3(-assistCenter.x*assistScale,-assistBottom*assistScale,-assistCenter.z*assistScale)-rootDelta*assistScale); AssistPoseFrames++;
    // The break makes each posed frame count at most once, however many parts are on screen.
    foreach(var part in parts) if(part.go.activeInHierarchy&&part.go.GetComponent<Renderer>().isVisible){ AssistVisibleFrames++; break; }
   } yield return null; }
 }
 /// <summary>
 /// Runs only in assist mode and clears PilotReady before destroying the meshes, materials and
 /// textures, so queries stop reading posed data. Clearing linearImages keeps a second call from
 /// touching destroyed textures.
 /// </summary>
 public void DisposeAssist(){ if(!assistMode) return; PilotReady=false; if(parts!=null) foreach(var p in parts) if(p.mesh!=null) Destroy(p.mesh); if(materials!=null) foreach(var m in materials) if(m!=null) Destroy(m); if(images!=null) foreach(var t in images) if(t!=null) Destroy(t); foreach(var t in linearImages.Values) if(t!=null) Destroy(t); linearImages.Clear(); }
 /// <summary>
 /// Linear blend skinning done on the CPU; mask forces every part active, hidden ones too, so all
 /// output buffers get filled.
 /// </summary>
 void SkinPilotMeshes(bool mask) {
  // Matrix arrays are allocated once per skin, sized by joint count, and reused on every call.
  if(pilotSkinMatrices==null) { pilotSkinMatrices=new Matrix4x4[skins.Length][]; for(var s=0;s<skins.Length;s++) pilotSkinMatrices[s]=new Matrix4x4[skins[s].joints.Length]; }
  // Each joint matrix is the node's current world matrix times its inverse bind matrix.
  for(var skin=0; skin<skins.Length; skin++) { var data=skins[skin]; var matrices=pilotSkinMatrices[skin]; for(var j=0;j<matrices.Length;j++) matrices[j]=nodes[data.joints[j]].world*data.inverse[j]; }
  foreach(var part in parts) {
   part.go.SetActive(part.visible||mask); var matrices=pilotSkinMatrices[part.skin];
   var pos=part.attributes["POSITION"]; var nrm=part.attributes["NORMAL"]; part.attributes.TryGetValue("TANGENT",out var tan);
   var joints=part.attributes["JOINTS_0"]; var weights=part.attributes["WEIGHTS_0"];
   // Up to four influences per vertex; zero weights are skipped. m starts all zero, so weights of
   // 0.25 and 0.75 give 0.25·A + 0.75·B. Only the top three rows are summed because
   // MultiplyPoint3x4 ignores the fourth.
   for(var v=0;v<pos.count;v++){ Matrix4x4 m=default; for(var j=0;j<4;j++){ var w=weights.values[v*weights.width+j]; if(w==0) continue; var src=matrices[(int)joints.values[v*joints.width+j]];
    m.m00+=src.m00*w;m.m01+=src.m01*w;m.m02+=src.m02*w;m.m03+=src.m03*w;m.m10+=src.m10*w;m.m11+=src.m11*w;m.m12+=src.m12*w;m.m13+=src.m13*w;m.m20+=src.m20*w;m.m21+=src.m21*w;m.m22+=src.m22*w;m.m23+=src.m23*w; }
    // Negating z changes handedness for Unity; a non-finite position throws. Normals are
    // renormalized because blended matrices can scale them.
    var r=m.MultiplyPoint3x4(V3(pos.values,v*pos.width)); if(!Finite(r)) throw new System.InvalidOperationException("Nonfinite optimized original mesh"); part.output[v]=new Vector3(r.x,r.y,-r.z); r=m.MultiplyVector(V3(nrm.values,v*nrm.width)).normalized; part.normals[v]=new Vector3(r.x,r.y,-r.z);
    // Tangent w is negated because the z-mirror flips the handedness of the tangent basis.
    if(tan!=null){ r=m.MultiplyVector(V3(tan.values,v*tan.width)).normalized; part.tangents[v]=new Vector4(r.x,r.y,-r.z,-tan.values[v*tan.width+3]); }
    // Extra direction attributes use a fixed stride of 3 and are transformed as vectors without
    // renormalizing.
    for(var channel=0;channel<DirectionAttributes.Length;channel++){ r=m.MultiplyVector(V3(part.extraDirections[channel].values,v*3)); part.directionOutput[channel][v]=new Vector3(r.x,r.y,-r.z); }
   }
   part.mesh.vertices=part.output; part.mesh.normals=part.normals; if(tan!=null) part.mesh.tangents=part.tangents;
   // Directions are handed to the shader through the UV channels listed in DirectionChannels.
   for(var channel=0;channel<DirectionChannels.Length;channel++) part.mesh.SetUVs(DirectionChannels[channel],part.directionOutput[channel]);
   // Bounds must follow the moved vertices, or culling and the assist visibility count would use
   // stale boxes.
   part.mesh.RecalculateBounds();
  } evidence.cpuSkinningFinite=true;
 }
 /// <summary>
 /// Measures how far the fast skinning path strays from the reference path: 6 clips × 3 sample
 /// points = 18 poses. It returns the largest per-vertex distance for each output kind.
 /// </summary>
 public float[] CheckFastSkinning() {
  float geometry=0,normal=0,tangent=0,direction=0;
  string[] names={"kamae_sht_gnd_fr","heelkick11a_sht_air_fr","aimingmain_sht_gnd_fr","45sub11a_sht_air_fr","moonsault11a_sht_gnd_fr","acrobat11a_sht_gnd_fr"};
  // The first clip whose name ends with the suffix (ordinal) is used; a missing one throws.
  foreach(var name in names) { int index=System.Array.FindIndex(clips,c=>c.name.EndsWith(name,System.StringComparison.Ordinal)); if(index<0) throw new System.InvalidOperationException("Skin comparison clip missing "+name);
   // Samples at 0%, 37% and 83% of duration; a 2-second clip gives 0, 0.74 and 1.66 seconds.
   foreach(var fraction in new[]{0f,.37f,.83f}) { FastPilotSkinning=false; Pose(clips[index],clips[index].duration*fraction,true);
    var full=new Vector3[parts.Length][]; var fullNormal=new Vector3[parts.Length][]; var fullTangent=new Vector4[parts.Length][]; var fullDirections=new Vector3[parts.Length][][];
    // Copies are required because the fast pass writes into the same output arrays in place.
    for(var p=0;p<parts.Length;p++){ full[p]=(Vector3[])parts[p].output.Clone(); fullNormal[p]=(Vector3[])parts[p].normals.Clone(); fullTangent[p]=(Vector4[])parts[p].tangents.Clone(); fullDirections[p]=new Vector3[3][]; for(var c=0;c<3;c++) fullDirections[p][c]=parts[p].directionOutput[c].ToArray(); }
    FastPilotSkinning=true; SkinPilotMeshes(true);
    for(var p=0;p<parts.Length;p++) for(var v=0;v<full[p].Length;v++) {
     geometry=Mathf.Max(geometry,Vector3.Distance(full[p][v],parts[p].output[v])); normal=Mathf.Max(normal,Vector3.Distance(fullNormal[p][v],parts[p].normals[v])); tangent=Mathf.Max(tangent,Vector4.Distance(fullTangent[p][v],parts[p].tangents[v]));
     for(var c=0;c<3;c++) direction=Mathf.Max(direction,Vector3.Distance(fullDirections[p][c][v],parts[p].directionOutput[c][v]));
    }
   }
  }
  // Rebuilds the displayed pose from the current clip so the last test pose does not stay on
  // screen.
  InvalidatePilotPose(); RefreshPilotPose(true);
  // Order is geometry, normal, tangent, direction.
  return new[]{geometry,normal,tangent,direction};
 }
 /// <summary>
 /// The offset is applied in bone space first, then the z-mirror, then displayRoot's transform to
 /// world. Bones match by exact name or by a "/bone" suffix.
 /// </summary>
 public bool OriginalEffectMatrix(string bone,Vector3 offset,out Matrix4x4 matrix) {
  matrix=Matrix4x4.identity; if(!PilotReady||nodes==null||displayRoot==null) return false;
  int index=System.Array.FindIndex(nodes,n=>n.name==bone||n.name.EndsWith("/"+bone,System.StringComparison.Ordinal)); if(index<0) return false;
  matrix=displayRoot.localToWorldMatrix*Matrix4x4.Scale(new Vector3(1,1,-1))*nodes[index].world*Matrix4x4.Translate(offset); return true;
 }
 /// <summary>
 /// Loaded once, with node names, so the resource can map its bodies to node indices.
 /// </summary>
 void EnsurePilotAimResources() {
  if(aimResources==null) {
   var names=new string[nodes.Length]; for(var i=0;i<nodes.Length;i++) names[i]=nodes[i].name;
   aimResources=new DraratixAimResources(Path.Combine(DraratixContent.Root,"original_aim_runtime.bin"),names);
  }
 }
 /// <summary>
 /// Body i maps to node NodeIds[i]; NodeIds must hold at least 78 entries.
 /// </summary>
 Matrix4x4[] AimBodyWorlds() { var result=new Matrix4x4[78]; for(var i=0;i<result.Length;i++) result[i]=nodes[aimResources.NodeIds[i]].world; return result; }
 /// <summary>
 /// Picks the left or right hand node, finds it among the aim bodies and binds with ±π limits on
 /// the first two axes; a hand that is not an aim body throws.
 /// </summary>
 void BindLiveMainAim(Matrix4x4[] previous,DraratixPilot p,float duration) { liveAim=new OriginalWorldAim(); int hand=System.Array.FindIndex(nodes,n=>n.name=="Draratix/"+(p.MainLeftArm?"ATH_TE_L90":"ATH_TE_R")),handBody=System.Array.IndexOf(aimResources.NodeIds,hand); if(handBody<0) throw new InvalidDataException("Original selected hand alias"); liveAim.Bind(previous,new[]{handBody,-1},0,new[]{-Mathf.PI,-Mathf.PI,0,0},new[]{Mathf.PI,Mathf.PI,0,0},duration); }
 public bool MainAimStopped => liveAim!=null && liveAim.Stop;
 public bool MainCancelBlendActive => cancelFromQ!=null;
 /// <summary>
 /// Refreshes first so the snapshot matches what is on screen, then stores every node's local TRS
 /// with the source clip and time. At 60 frames per second, a source time of 0.5 s reports frame
 /// 30.
 /// </summary>
 public void BeginMainCancelTransition() {
  RefreshPilotPose(true); EnsurePilotAimResources(); DraratixTransitionRules.Load();
  cancelFromT=new Vector3[nodes.Length]; cancelFromS=new Vector3[nodes.Length]; cancelFromQ=new Quaternion[nodes.Length];
  for(var i=0;i<nodes.Length;i++){ cancelFromT[i]=nodes[i].t; cancelFromQ[i]=nodes[i].q; cancelFromS[i]=nodes[i].s; }
  cancelSourceClip=pilotClip<0?null:clips[pilotClip]; cancelSourceTime=pilotPoseTime; cancelBlendAt=Time.time;
  MainCancelOutgoingFrame=cancelSourceTime*60; MainCancelOutgoingAngle=0; MainCancelBlendWeight=0; MainCancelTransitions++; InvalidatePilotPose();
 }
 /// <summary>
 /// Blends aim bodies from the outgoing clip, which keeps playing from the snapshot, toward the
 /// current aim locals over MainBlendFrames.
 /// </summary>
 void BlendMainCancelLocals() {
  if(cancelFromQ==null) return;
  var p=pilotBody==null?null:pilotBody.GetComponent<DraratixPilot>();
  // The blend is dropped when the pilot stops firing or starts a source action; weight 1 lets
  // callers treat it as finished.
  if(p==null||!p.Firing||p.SourceActionName!=null) { cancelFromQ=null; cancelFromT=cancelFromS=null; cancelSourceClip=null; MainCancelBlendWeight=1; return; }
  aimLocalsApplied=true;
  float seconds=Mathf.Max(0,Time.time-cancelBlendAt);
  // Elapsed is counted in 60 Hz frames and capped at the duration; 0.1 s gives 6 frames.
  cancelEase.Start=0; cancelEase.End=1; cancelEase.Kind=0; cancelEase.Duration=DraratixTransitionRules.MainBlendFrames; cancelEase.Elapsed=Mathf.Min(seconds*60,cancelEase.Duration); cancelEase.Evaluate(1.1920929e-07f);
  MainCancelBlendWeight=cancelEase.Value;
  // The outgoing clip advances from the snapshot time up to its end; without a clip the snapshot
  // holds still.
  float sourceTime=cancelSourceClip==null?cancelSourceTime:Mathf.Min(cancelSourceTime+seconds,cancelSourceClip.duration);
  MainCancelOutgoingFrame=sourceTime*60;
  // Working copies keep the snapshot intact for later frames and for the angle check.
  var sourceT=(Vector3[])cancelFromT.Clone(); var sourceQ=(Quaternion[])cancelFromQ.Clone(); var sourceS=(Vector3[])cancelFromS.Clone();
  if(cancelSourceClip!=null && seconds>0) foreach(var track in cancelSourceClip.tracks) {
   // BinarySearch returns the complement of the insertion index on a miss. With keys [0, .1, .2]
   // and time .15, late is 2, early is 1 and rel is .5. At time .3, late stays 2 and rel clamps to
   // 1.
   int exact=System.Array.BinarySearch(track.times,sourceTime); int late=exact>=0?exact:System.Math.Min(~exact,track.times.Length-1); int early=exact>=0?exact:System.Math.Max(0,late-1);
   float rel=late==early?0:Mathf.Clamp01((sourceTime-track.times[early])/(track.times[late]-track.times[early])); int a=early*track.width,b=late*track.width;
   // Path 0 is translation and 2 is scale; any other path is a rotation, with slerp skipped when
   // both keys coincide.
   if(track.path==0) sourceT[track.node]=Vector3.LerpUnclamped(V3(track.values,a),V3(track.values,b),rel);
   else if(track.path==2) sourceS[track.node]=Vector3.LerpUnclamped(V3(track.values,a),V3(track.values,b),rel);
   else sourceQ[track.node]=early==late?Q(track.values,a):Quaternion.SlerpUnclamped(Q(track.values,a),Q(track.values,b),rel);
  }
  // Weight 0 shows the outgoing pose and 1 the current one. The angle records the largest drift of
  // outgoing rotations from the snapshot.
  foreach(var n in aimResources.NodeIds) { var node=nodes[n]; MainCancelOutgoingAngle=Mathf.Max(MainCancelOutgoingAngle,Quaternion.Angle(cancelFromQ[n],sourceQ[n])); node.t=Vector3.LerpUnclamped(sourceT[n],node.t,MainCancelBlendWeight); node.q=OriginalQuaternionInterpolation.Blend(sourceQ[n],node.q,MainCancelBlendWeight); node.s=Vector3.LerpUnclamped(sourceS[n],node.s,MainCancelBlendWeight); }
  // The snapshot is released once the blend completes.
  if(MainCancelBlendWeight>=1) { cancelFromQ=null; cancelFromT=cancelFromS=null; cancelSourceClip=null; }
 }
 /// <summary>
 /// Ready only for the serial bound last. While a cancel blend is still running, phase 2 is passed
 /// instead of 1.
 /// </summary>
 public bool MainAimStartupReady(int serial) {
  return PilotReady && aimSerial==serial && liveAim!=null && OriginalAimStartupReady.Evaluate(true,liveAim.JustBound,1,MainCancelBlendActive && MainCancelBlendWeight<1 ? 2 : 1,liveAim.Blend.Elapsed,liveAim.Blend.Duration);
 }
 public float MainAimStartupFrame => mainPoseClock?.StartupFrames ?? 0;
 public float MainNativePoseFrame => (mainPoseClock?.Seconds ?? 0)*60;
 public int MainNativePoseLoops => mainPoseClock?.LoopBinds ?? 0;
 public bool MainRecoveryComplete => mainPoseClock==null || mainPoseClock.Complete;
 /// <summary>
 /// Starts recovery and rebinds aim at once, with zero duration, from the current body worlds.
 /// </summary>
 public void MainReleasePose() { if(mainPoseClock==null||pilotBody==null) return; mainPoseClock.BeginRecovery(); BindLiveMainAim(AimBodyWorlds(),pilotBody.GetComponent<DraratixPilot>(),0); InvalidatePilotPose(); }
 public void MainFirstPair() { if(mainPoseClock!=null)mainPoseClock.Fired=true; }
 /// <summary>
 /// Both flags are reset first, so a skipped frame leaves constraints off.
 /// </summary>
 void ApplyPilotAimLocals() {
  aimLocalsApplied=false; LocomotionMainOverlay=false;
  if(pilotBody==null||!PilotReady) return;
  var p=pilotBody.GetComponent<DraratixPilot>();
  // aimSerial -1 forces a fresh bind when the main pose next becomes active.
  if(p==null||!p.MainPoseActive||nativeReactionActive) { aimSerial=-1; AimFamily=-1; return; }
  EnsurePilotAimResources(); var previous=AimBodyWorlds();
  if(aimSerial!=p.MainAimSerial) {
   DraratixTransitionRules.Load(); mainBindWorlds=previous;
   // Aim clips come in groups of five per arm: 0–4 right, 5–9 left. The clock runs on the group's
   // first clip.
   mainPoseClock=new DraratixMainPoseClock(aimResources.Clips[(p.MainLeftArm?1:0)*5].durationSeconds); BindLiveMainAim(previous,p,DraratixTransitionRules.AimBindFrames); aimSerial=p.MainAimSerial; aimFrame=Time.frameCount;
  }
  // Advances once per rendered frame. When the clock ticks, the stored bind worlds are refreshed
  // for the next rebind callback.
  if(aimFrame!=Time.frameCount) { int oldTick=mainPoseClock.Tick; mainPoseClock.Advance(Time.deltaTime,()=>BindLiveMainAim(mainBindWorlds??previous,p,1),()=>liveAim.Advance(1)); if(mainPoseClock.Tick!=oldTick) mainBindWorlds=previous; aimFrame=Time.frameCount; }
  // The target goes into displayRoot space, then is z-mirrored into node space.
  var target=displayRoot.InverseTransformPoint(p.OwnVisualAimPoint()); target.z=-target.z;
  var shoulder=previous[1].MultiplyPoint3x4(Vector3.zero);
  liveAim.Update(Matrix4x4.identity,shoulder,new[]{target,target});
  var factors=liveAim.Factors(); AimSideFactor=factors[0]; AimVerticalFactor=factors[1];
  AimFamily=p.MainLeftArm?1:0; int clipFirst=AimFamily*5; var selected=new[]{clipFirst,clipFirst+1,clipFirst+2,clipFirst+3,clipFirst+4};
  // The base sample is the group's first clip, with additive components from all five weighted by
  // the side and vertical factors.
  float seconds=mainPoseClock.Seconds; var selectedSample=aimResources.Sampler.SampleTime(aimResources.Clips[clipFirst],seconds);
  var additive=aimResources.Direction.Components(aimResources.Clips,selected,seconds);
  var sample=OriginalDirectionMath.Compose(selectedSample,additive,factors[0],factors[1]);
  // The overlay applies while boosting or moving, with a squared input above .05 (about .22
  // magnitude), unless overheated or landing-locked.
  LocomotionMainOverlay=!p.Overheated&&!p.LandingLocked&&(p.IsBoostDashing||p.Body.inputBank.moveVector.sqrMagnitude>.05f);
  MainUpperLocalChange=0f;
  int muneBody=System.Array.FindIndex(aimResources.NodeIds,x=>nodes[x].name=="Draratix/MUNE1");
  // Samples hold 10 floats per body: translation 0–2, rotation 3–6, scale 7–9.
  Quaternion muneRotation=muneBody<0?Quaternion.identity:Q(sample,muneBody*10+3);
  if(LocomotionMainOverlay&&muneBody>=0) {
   var chain=new System.Collections.Generic.List<int>(); int p2=aimResources.Parents[muneBody]; while(p2>=0){chain.Add(p2);p2=aimResources.Parents[p2];}
   // Walks root to parent, building MUNE1's parent rotation from the live locals and from the
   // sample.
   var baseWorld=Quaternion.identity; var poseWorld=Quaternion.identity; for(int c=chain.Count-1;c>=0;c--) { int bodyIndex=chain[c]; baseWorld*=nodes[aimResources.NodeIds[bodyIndex]].q; poseWorld*=Q(sample,bodyIndex*10+3); }
   // Rebased so the live parent chain times the new local equals the sampled world rotation of
   // MUNE1.
   muneRotation=Quaternion.Inverse(baseWorld)*poseWorld*muneRotation;
  }
  // With the overlay, only MUNE1 and its descendants are written, so the lower body keeps its
  // locomotion pose.
  for(var i=0;i<78;i++) { var n=nodes[aimResources.NodeIds[i]]; int ancestor=i; while(ancestor>=0 && ancestor!=muneBody) ancestor=aimResources.Parents[ancestor]; if(LocomotionMainOverlay && ancestor!=muneBody) continue;
   int offset=i*10; var rotation=LocomotionMainOverlay&&i==muneBody ? muneRotation : Q(sample,offset+3);
   // Records the largest rotation change for QA checks.
   if(LocomotionMainOverlay&&p.QAControlling) MainUpperLocalChange=Mathf.Max(MainUpperLocalChange,Quaternion.Angle(n.q,rotation));
   n.t=V3(sample,offset); n.q=rotation; n.s=V3(sample,offset+7); }
  if(LocomotionMainOverlay) LocomotionMainPoseFrames++;
  aimLocalsApplied=true;
 }
 /// <summary>
 /// Runs only after aim locals were applied this frame. The solver sets the 78 aim worlds; other
 /// nodes are rebuilt in array order. That is correct only when each one's parent is an aim body or
 /// comes earlier.
 /// </summary>
 bool ApplyPilotAimConstraints() {
  if(!aimLocalsApplied) return false;
  var result=aimResources.Constraints.Apply(AimBodyWorlds());
  var constrained=new bool[nodes.Length];
  for(var i=0;i<78;i++) { int n=aimResources.NodeIds[i]; nodes[n].world=result[i]; constrained[n]=true; }
  for(var i=0;i<nodes.Length;i++) if(!constrained[i]) { var n=nodes[i]; var local=TRS(n.t,n.q,n.s); n.world=n.parent<0 ? local : nodes[n.parent].world*local; }
  return true;
 }
 /// <summary>
 /// The axis is the bone's local x, z-mirrored and turned into world space.
 /// </summary>
 public bool GunAxis(string bone,out Vector3 axis) {
  axis=Vector3.forward; int index=System.Array.FindIndex(nodes,n=>n.name==bone||n.name.EndsWith("/"+bone,System.StringComparison.Ordinal)); if(index<0) return false;
  var local=nodes[index].world.MultiplyVector(Vector3.right); local.z=-local.z; axis=displayRoot.TransformDirection(local).normalized; return true;
 }
 public string PilotBaseClip => pilotClip<0 ? null : clips[pilotClip].name;
 /// <summary>
 /// The key is written as 8 uppercase hex digits; 255 gives "DraratixOriginalShot_000000FF".
 /// </summary>
 public string WeaponMuzzleName(uint key)=>"DraratixOriginalShot_"+key.ToString("X8");
 /// <summary>
 /// Matches "Draratix/"+name exactly and returns local values, not world ones.
 /// </summary>
 public bool BoneLocalForQA(string name,out Vector3 position,out Quaternion rotation){int i=System.Array.FindIndex(nodes,n=>n.name=="Draratix/"+name);position=i<0?Vector3.zero:nodes[i].t;rotation=i<0?Quaternion.identity:nodes[i].q;return i>=0;}
 /// <summary>
 /// Muzzles are cached per key. A new child under displayRoot is added to the model's ChildLocator
 /// so it can be found by name; null is returned without a body.
 /// </summary>
 public Transform BindWeaponMuzzle(DraratixSourceWeapons.Shot shot) {
  Transform existing;
  if(weaponMuzzleTransforms.TryGetValue(shot.key,out existing)) return existing;
  if(pilotBody==null) return null;
  var model=pilotBody.modelLocator.modelTransform;
  var locator=model.GetComponent<ChildLocator>(); if(locator==null) locator=model.gameObject.AddComponent<ChildLocator>();
  var child=new GameObject(WeaponMuzzleName(shot.key)); child.transform.SetParent(displayRoot,false);
  var transform=child.transform;
  // The private transformPairs array is read by reflection and replaced with a longer copy.
  var field=typeof(ChildLocator).GetField("transformPairs",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
  var pairs=new System.Collections.Generic.List<ChildLocator.NameTransformPair>((ChildLocator.NameTransformPair[])field.GetValue(locator));
  pairs.Add(new ChildLocator.NameTransformPair{name=child.name,transform=transform});
  field.SetValue(locator,pairs.ToArray()); weaponMuzzleTransforms.Add(shot.key,transform); return transform;
 }
 /// <summary>
 /// A muzzle whose bone lookup fails keeps its last transform.
 /// </summary>
 void UpdateWeaponMuzzleTransforms() {
  foreach(var entry in weaponMuzzleTransforms) {
   var shot=DraratixSourceWeapons.Shots[entry.Key];
   if(!OriginalMuzzle(shot.bone,shot.offset,out var position,out var rotation)) continue;
   entry.Value.SetPositionAndRotation(position,rotation);
  }
 }
 /// <summary>
 /// The bone map is built once. The pose is packed as 10 floats per node, deformed once per model
 /// in turn, then unpacked.
 /// </summary>
 void ApplySourceWeaponParts() {
  if(pilotBody==null)return;
  var source=pilotBody.GetComponent<DraratixPilot>();
  if(source==null||source.SourceParts==null)return;
  if(weaponBoneIndices==null) { weaponBoneIndices=new System.Collections.Generic.Dictionary<uint,System.Collections.Generic.Dictionary<uint,int>>();
   foreach(var model in DraratixSourceWeapons.ModelBones) {
    var bones=new System.Collections.Generic.Dictionary<uint,int>();
    // A missing bone throws; a repeated alias key throws from Dictionary.Add.
    foreach(var alias in model.Value) { int index=System.Array.FindIndex(nodes,n=>n.name==alias.Value); if(index<0) throw new InvalidDataException("Missing original part bone "+alias.Value); bones.Add(alias.Key,index); }
    weaponBoneIndices.Add(model.Key,bones);
   }
  }
  var pose=new float[nodes.Length*10];
  for(var i=0;i<nodes.Length;i++) { var n=nodes[i]; int o=i*10; pose[o]=n.t.x; pose[o+1]=n.t.y; pose[o+2]=n.t.z; pose[o+3]=n.q.x; pose[o+4]=n.q.y; pose[o+5]=n.q.z; pose[o+6]=n.q.w; pose[o+7]=n.s.x; pose[o+8]=n.s.y; pose[o+9]=n.s.z; }
  foreach(var model in source.SourceParts.Models) pose=OriginalPartDeform.Apply(model,pose,weaponBoneIndices[model.Key]);
  for(var i=0;i<nodes.Length;i++) { int o=i*10; nodes[i].t=new Vector3(pose[o],pose[o+1],pose[o+2]); nodes[i].q=new Quaternion(pose[o+3],pose[o+4],pose[o+5],pose[o+6]); nodes[i].s=new Vector3(pose[o+7],pose[o+8],pose[o+9]); }
 }
 /// <summary>
 /// Bones match by "/bone" suffix or exact name. The offset is in bone space, and forward and up
 /// are z-mirrored into world space.
 /// </summary>
 public bool OriginalMuzzle(string bone,Vector3 offset,out Vector3 position,out Quaternion rotation) {
  position=Vector3.zero; rotation=Quaternion.identity;
  if(!PilotReady||nodes==null||displayRoot==null||string.IsNullOrEmpty(bone)) return false;
  int index=System.Array.FindIndex(nodes,n=>n.name.EndsWith("/"+bone,System.StringComparison.Ordinal)||n.name==bone); if(index<0) return false;
  var m=nodes[index].world; var p=m.MultiplyPoint3x4(offset); p.z=-p.z; position=displayRoot.TransformPoint(p);
  var axis=m.MultiplyVector(Vector3.forward); var upAxis=m.MultiplyVector(Vector3.up); axis.z=-axis.z; upAxis.z=-upAxis.z; axis=displayRoot.TransformDirection(axis); upAxis=displayRoot.TransformDirection(upAxis);
  // A bone scaled to nearly zero has no usable forward axis, so no rotation is returned.
  if(axis.sqrMagnitude<.001f) return false;
  rotation=Quaternion.LookRotation(axis,upAxis); return true;
 }
}
}
