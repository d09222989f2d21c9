/*
 * Provides the death playback, the assist-mode body masking and a set of self-check routines that
 * drive the Preview component's animation clocks against reference tables. Each self-check saves
 * shared fields such as nativeBase, swaps in fresh OriginalClockController instances seeded in the
 * same way, and then restores the saved fields and calls InvalidatePilotPose in a finally block.
 * Death playback starts in StartDeathPlayback, which detaches the object and records where the
 * display root stood. RefreshDeathPlayback then poses every frame, moves the display root by the
 * animated root offset and destroys the object once an exit condition holds. Death clips are read
 * once from a binary file whose header, counts and length are all checked.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using RoR2; using UnityEngine; using UnityEngine.SceneManagement;

namespace EvsaVel.Stage3Preview {
public sealed partial class Preview : MonoBehaviour {
 /// <summary>
 /// The weight comes from the joint's slot in the first part's skin, not from the node id. Each
 /// joint is blended from the saved base pose toward the current pose: w=0 keeps the base and w=0.5
 /// lands halfway. Weights of 0.999999 or more leave the current pose untouched. The frame counter
 /// only advances when the guard passes, and AssistMaskPublicationQA relies on it.
 /// </summary>
 void ApplyNativeAssistMask() { if (!assistMode || nativeAssistBaseQ == null || nativeBodyMask == null) return; int[] joints = skins[parts[0].skin].joints; for (int index = 0; index < joints.Length; index++) { int node = joints[index]; float w = nativeBodyMask.Published[index]; if (w >= 0.999999f) continue; nodes[node].t = Vector3.LerpUnclamped(nativeAssistBaseT[node], nodes[node].t, w); nodes[node].s = Vector3.LerpUnclamped(nativeAssistBaseS[node], nodes[node].s, w); nodes[node].q = OriginalQuaternionInterpolation.Blend(nativeAssistBaseQ[node], nodes[node].q, w); } AssistMaskPoseFrames++; }
 /// <summary>
 /// Binds every choice row on a fresh controller seeded with pilotIdle, starts the reaction and
 /// checks the newest active clock, which is the last entry in Pool.Active. Expected time is
 /// args[4]/6000, so 3000 gives 0.5 s, and expected rate is args[3]*0.01, so 150 gives 1.5. It then
 /// samples every distinct reaction clip for finite output.
 /// </summary>
 public ReactionBankCheck ExerciseReactionBank() {
   EnsureNativeCommon(); ReactionBankCheck result = new ReactionBankCheck();
   result.registrations = OriginalReactionRegistrations; result.uniquePoses = reactionClips.Count;
   // The loops overwrite nativeBase, and BeginOriginalReaction can change the reaction fields, so
   // all of them are saved here and put back in finally.
   OriginalClockController oldBase = nativeBase; DraratixWeakReactionSource oldWeak = nativeWeakReaction; DraratixHardReactionSource oldHard = nativeHardReaction; int oldCommon = nativeCommonState; bool oldReaction = nativeReactionActive;
   try {
     for (int i = 0; i < DraratixReactionChoices.Rows.Length; i++) { DraratixReactionChoices.Choice choice = DraratixReactionChoices.Rows[i]; nativeBase = new OriginalClockController(2, DraratixNativeBindData.Constants); nativeBase.LastDelta = 0f; nativeBase.Bind(pilotIdle, clips[pilotIdle].duration, 0f, 0f, 0, false); BeginOriginalReaction(choice.function, choice.status, choice.air, choice.direction); List<int> active = nativeBase.Pool.Active; OriginalAnimationClock clock = nativeBase.Clocks[active[active.Count - 1]]; float rateError = Mathf.Abs(nativeBase.Rate - ((int)choice.args[3] * 0.01f)); result.maxRateError = Mathf.Max(result.maxRateError, rateError); bool ok = clock.Clip == reactionClips[choice.args[2]] && Mathf.Abs(clock.Time - ((int)choice.args[4] / 6000f)) < 0.00001f && rateError < 0.000001f; result.passed &= ok; if (!ok && result.mismatch == null) result.mismatch = choice.function + "/" + choice.status + "/" + choice.direction + " clip=" + clock.Clip + " expected=" + reactionClips[choice.args[2]] + " time=" + clock.Time + " rate=" + nativeBase.Rate + " error=" + rateError; result.bindings++; }
     // The HashSet samples a clip only once when several keys map to it. Bind receives the offset
     // scaled by 60 while Pose receives seconds, so a 2 s clip at fraction 0.5 gets 60 and 1. Mesh
     // bounds whose squared size reaches 1e9 count as non-finite.
     foreach (int clipIndex in new HashSet<int>(reactionClips.Values)) foreach (float fraction in new[] { 0f, 0.5f, 1f }) { nativeBase = new OriginalClockController(2, DraratixNativeBindData.Constants); nativeBase.LastDelta = 0f; nativeBase.Bind(clipIndex, clips[clipIndex].duration, clips[clipIndex].duration * 60f * fraction, 0f, 0, false); nativeReactionActive = true; Pose(clips[clipIndex], clips[clipIndex].duration * fraction, false); result.samples++; foreach (Part part in parts) { Bounds bounds = part.mesh.bounds; float magnitude = bounds.size.sqrMagnitude; result.allFinite &= !float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude < 1e9f; } foreach (Node node in nodes) for (int e = 0; e < 16; e++) result.allFinite &= !float.IsNaN(node.world[e]) && !float.IsInfinity(node.world[e]); }
   } catch (Exception error) { result.passed = false; result.error = error.ToString(); } finally { nativeBase = oldBase; nativeWeakReaction = oldWeak; nativeHardReaction = oldHard; nativeCommonState = oldCommon; nativeReactionActive = oldReaction; nativeCommonAt = Time.time; InvalidatePilotPose(); }
   // The fixed totals 172 and 148 make the check fail when a table changes size, even if every row
   // matched.
   result.passed &= result.allFinite && result.registrations == 172 && result.bindings == 148; return result;
 }
 public float ReactionClockForQA { get { return CommonClipTime; } }
 /// <summary>
 /// Steps an assist source four times, then sends a mask command and advances 5 twice. It passes
 /// only if the first published weight lies strictly between 0 and 1, the second is exactly 0, and
 /// at least two masked pose frames ran.
 /// </summary>
 public bool AssistMaskPublicationQA() {
   if (!assistMode) return false;
   EnsureNativeStorage(); DraratixAssistSource source = new DraratixAssistSource(AssistClipDuration); source.AnimationCommand = NativeStageCommand; source.AnimationAdvance = AdvanceNativeStage; source.Enter(917, false); for (int i = 0; i < 4; i++) source.Step();
   Clip clip = Array.Find(clips, c => c.name.EndsWith(source.Clip, StringComparison.Ordinal)); Pose(clip, source.TimeSeconds, false); int before = AssistMaskPoseFrames;
   // Returns false when the mask command did not create a source controller. The first weight is
   // read after one advance and the hit after the second.
   nativeBodyMask.Select(1u, 0f); nativeBodyMask.Publish(); NativeMaskCommand(new uint[] { 4u, 3251580306u, 10u }); if (nativeSourceController == null) return false; AdvanceNativeStage(5f); Pose(clip, NativeSourcePoseTime, false); float weapon = nativeBodyMask.Published[0]; AdvanceNativeStage(5f); Pose(clip, NativeSourcePoseTime, false); bool hit = nativeBodyMask.Published[0] == 0f;
   // Publishes the same selection made before the command again, so the mask is not left at the
   // command's result.
   nativeBodyMask.Select(1u, 0f); nativeBodyMask.Publish();
   return weapon > 0f && weapon < 1f && hit && AssistMaskPoseFrames >= before + 2;
 }
 public int NativeStopPoolCountQA { get { return nativeBase == null ? 0 : nativeBase.Pool.Active.Count; } }
 /// <summary>
 /// Every read sends the command again through NativeCommonCommand.
 /// </summary>
 public uint NativeStopQueryQA { get { return NativeCommonCommand(new uint[] { 8u, 3251580306u }); } }
 /// <summary>
 /// Runs in two phases. First it replays the query operations on a standalone controller and checks
 /// the active pool count and BlendFinished after each one; an unknown op changes nothing but is
 /// still checked. Then, for each direction case, it checks the commands whose first word is 2
 /// against the expected binds in order.
 /// </summary>
 public bool RunStopReferenceQA(out int queries, out int callbacks) {
   // An out parameter cannot be captured by an anonymous method, so the callback counts into
   // localCallbacks, which is copied out at the end.
   queries = callbacks = 0; int localCallbacks = 0; OriginalClockController source = new OriginalClockController(2, DraratixNativeBindData.Constants); source.LastDelta = 0f; bool ok = true;
   foreach (DraratixRunStopReference.Query query in DraratixRunStopReference.Queries) { switch (query.op) { case "seed": source.Bind(0, 1f, 0f, 0f, 0, false); break; case "run": source.Bind(1, 1f, 0f, 4f, 0, false); break; case "stop": source.Bind(0, 1f, 0f, 10f, 0, false); break; case "advance": source.Advance(query.delta); break; }
   ok &= source.Pool.Active.Count == query.count && OriginalSceneClockQueries.BlendFinished(source.Pool.Active.Count) == query.result; queries++; }
   EnsureNativeCommon(); OriginalClockController oldBase = nativeBase;
   // The callback captures tick, so binds made during Enter are seen at tick 0 and binds made
   // during the loop at ticks 1 to 19. Every command is still forwarded to NativeCommonCommand.
   // Too many binds fail the check, and so do too few, through the final cursor comparison.
   try { foreach (DraratixCommonReference.Case test in DraratixRunStopReference.Directions) { nativeBase = new OriginalClockController(2, DraratixNativeBindData.Constants); nativeBase.LastDelta = 0f; nativeBase.Bind(pilotIdle, clips[pilotIdle].duration, 0f, 0f, 0, false); int cursor = 0, tick = 0; DraratixCommonPoseSource fresh = new DraratixCommonPoseSource(delegate(uint[] a) { if (a[0] == 2) { if (cursor >= test.binds.Length) ok = false; else { DraratixCommonReference.Bind bind = test.binds[cursor]; ok &= bind.tick == tick && a.Length == bind.args.Length; for (int i = 0; i < Math.Min(a.Length, bind.args.Length); i++) ok &= a[i] == bind.args[i]; } cursor++; localCallbacks++; } return NativeCommonCommand(a); }); fresh.Inputs(test.air, test.heading); fresh.Enter(test.state); for (tick = 1; tick < 20; tick++) { nativeBase.Advance(1f); fresh.Step(); } ok &= cursor == test.binds.Length; } }
   finally { nativeBase = oldBase; InvalidatePilotPose(); }
   callbacks = localCallbacks; return ok;
 }
 public float PilotPoseTimeForRunQA { get { return pilotPoseTime; } }
 /// <summary>
 /// Works like the direction phase of RunStopReferenceQA but runs 79 ticks per case. It also
 /// requires every active clock time to stay finite and records a message for the first mismatch.
 /// </summary>
 public CommonReferenceCheck ExerciseCommonReferences() {
   EnsureNativeCommon(); OriginalClockController oldBase = nativeBase; DraratixCommonPoseSource oldCommon = nativeCommon; CommonReferenceCheck result = new CommonReferenceCheck();
   try { foreach (DraratixCommonReference.Case test in DraratixCommonReference.Cases) {
     nativeBase = new OriginalClockController(2, DraratixNativeBindData.Constants); nativeBase.LastDelta = 0f; nativeBase.Bind(pilotIdle, clips[pilotIdle].duration, 0f, 0f, 0, false); int tick = 0, cursor = 0;
     DraratixCommonPoseSource fresh = new DraratixCommonPoseSource(delegate(uint[] a) { if (a[0] == 2) { if (cursor >= test.binds.Length) result.passed = false; else { DraratixCommonReference.Bind bind = test.binds[cursor]; result.passed &= bind.tick == tick && a.Length == bind.args.Length; for (int i = 0; i < Math.Min(a.Length, bind.args.Length); i++) result.passed &= a[i] == bind.args[i]; } cursor++; result.bindings++; } return NativeCommonCommand(a); });
     fresh.Inputs(test.air, test.heading); fresh.Enter(test.state);
     for (tick = 1; tick < 80; tick++) { nativeBase.Advance(1f); fresh.Step(); foreach (int id in nativeBase.Pool.Active) result.finite &= !float.IsNaN(nativeBase.Clocks[id].Time) && !float.IsInfinity(nativeBase.Clocks[id].Time); }
     // Because of the null test, the message describes the first failing case; observed is how
     // many bind commands that case produced.
     result.passed &= cursor == test.binds.Length; result.cases++; if (!result.passed && result.error == null) result.error = "Mismatch state=" + test.state + " air=" + test.air + " heading=" + test.heading + " observed=" + cursor + " expected=" + test.binds.Length;
   } }
   catch (Exception error) { result.passed = false; result.error = error.ToString(); } finally { nativeBase = oldBase; nativeCommon = oldCommon; InvalidatePilotPose(); }
   return result;
 }
 public float NativeMaskFactorForQA { get { return nativeBodyMask == null ? 0f : nativeBodyMask.Published[0]; } }
 public bool NativeBaseFiniteForQA { get { return nativeBase != null && !float.IsNaN(CommonClipTime) && !float.IsInfinity(CommonClipTime); } }
 /// <summary>
 /// With deathMaster cleared, RefreshDeathPlayback can no longer end playback because the master's
 /// body is alive.
 /// </summary>
 public void IgnoreLiveMasterForDetachedDeathQA() { deathMaster = null; }
 public string NativeTransitionJson(object value) { StringBuilder sb = new StringBuilder(); WriteJson(sb, value); return sb.ToString(); }
 /// <summary>
 /// A row marked first resets source ownership, begins a "weapon" source and seeds a new controller
 /// with the clip whose name ends with row.seed. Later rows advance by row.delta and bind with time
 /// args[4]/6000 and rate args[3]*0.01. Exceptions pass to the caller after the finally block
 /// resets ownership.
 /// </summary>
 public NativeBindingCheck ExerciseNativeBindings() {
   NativeBindingCheck result = new NativeBindingCheck();
   try { foreach (DraratixNativeBindingReference.Row row in DraratixNativeBindingReference.Rows) {
     if (row.first) { nativeSourceBound = false; nativeSourceOwner = null; BeginNativeSource("weapon"); int seed = Array.FindIndex(clips, c => c.name.EndsWith(row.seed, StringComparison.Ordinal)); nativeSourceController = new OriginalClockController(2, DraratixNativeBindData.Constants); nativeSourceController.LastDelta = 0f; nativeSourceController.Bind(seed, clips[seed].duration, 0f, 0f, 0, false); }
     if (row.delta > 0f) nativeSourceController.Advance(row.delta);
     BindNativeSource(row.clip, (int)row.args[4] / 6000f, (int)row.args[3] * 0.01f, row.args);
     // Clock times are compared only when the pool sizes agree; a size mismatch clears orderedPool
     // without adding to maxTimeError.
     List<int> pool = nativeSourceController.Pool.Active; result.orderedPool &= pool.Count == row.active.Length; if (pool.Count == row.active.Length) for (int i = 0; i < pool.Count; i++) { result.orderedPool &= pool[i] == row.active[i]; result.maxTimeError = Mathf.Max(result.maxTimeError, Mathf.Abs(nativeSourceController.Clocks[pool[i]].Time - row.times[i])); }
     float[] weights = nativeSourceController.Pool.Weights(); result.orderedPool &= weights.Length == row.weights.Length; for (int i = 0; i < Math.Min(weights.Length, row.weights.Length); i++) result.maxWeightError = Mathf.Max(result.maxWeightError, Mathf.Abs(weights[i] - row.weights[i]));
     // nonzero counts the rows whose args[5] is positive.
     result.bindings++; if (row.args[5] > 0) result.nonzero++;
   } result.matched = result.orderedPool && result.maxTimeError < 0.00002f && result.maxWeightError < 0.00002f; return result; }
   finally { nativeSourceBound = false; nativeSourceOwner = null; InvalidatePilotPose(); }
 }
 public void ClearNativeBody() { nativeSourceBound = false; nativeSourceOwner = null; InvalidatePilotPose(); }
 /// <summary>
 /// Returns false when the model is not ready or has no materials, and when any entry is null.
 /// </summary>
 public bool AllModelMaterialsUseShader(Shader expected) { if (!PilotReady || materials == null || materials.Length == 0) return false; foreach (Material material in materials) if (material == null || material.shader != expected) return false; return true; }
 /// <summary>
 /// Draws the banner only when loading failed outside assist mode and a pilot body or display
 /// exists. When a body exists, it must also be the first local user's cached body. The box width
 /// is capped at 820 or the screen width minus 30, the error text is cut to 420 characters, and
 /// GUI.color is restored afterwards.
 /// </summary>
 void OnGUI() { if (!LoadFailed || assistMode || (pilotBody == null && pilotDisplay == null)) return; if (pilotBody != null) { LocalUser user = LocalUserManager.GetFirstLocalUser(); if (user == null || user.cachedBody != pilotBody) return; } Color old = GUI.color; GUI.color = new Color(0.25f, 0.04f, 0.04f, 0.98f); Rect box = new Rect(15, 15, Mathf.Min(820, Screen.width - 30), 130); GUI.Box(box, ""); GUI.color = Color.white; GUIStyle style = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 16, richText = false }; string error = LoadFailure ?? "Unknown model error"; if (error.Length > 420) error = error.Substring(0, 420); GUI.Label(new Rect(box.x + 12, box.y + 8, box.width - 24, box.height - 12), "重武装 EW 0.13.37：原模型加载失败，当前显示备用枪手。\n" + error, style); GUI.color = old; }
 /// <summary>
 /// Returns at once once clips are cached. The file holds an 8-byte ASCII tag and a clip count that
 /// must be 2. Each clip has a key matched against the fixed table, a name, 20 to 200 tracks and,
 /// per track, a bone resolved to a node index. Each track also has a path from 0 to 2, a width of
 /// 4 for path 1 and 3 otherwise, and 2 to 1000 samples. A path-1 track with 10 samples reads 10
 /// times and 40 values. The duration is the latest final time, and any unread bytes are rejected.
 /// </summary>
 void LoadDeathClips() { if (deathClips != null) return; using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_death.bin")))) { if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWDEAD01" || r.ReadInt32() != 2) throw new InvalidDataException("Death source header"); deathClips = new Clip[2]; uint[] keys = { 0xf8a45b62u, 0x4b74f3cfu }; for (int c = 0; c < 2; c++) { if (r.ReadUInt32() != keys[c]) throw new InvalidDataException("Death pose key"); Clip clip = new Clip { name = ReadDeathText(r) }; int count = r.ReadInt32(); if (count < 20 || count > 200) throw new InvalidDataException("Death tracks"); clip.tracks = new Track[count]; for (int i = 0; i < count; i++) { string bone = ReadDeathText(r); Track t = new Track { node = Array.FindIndex(nodes, n => n.name == bone), path = r.ReadInt32() }; if (t.node < 0 || t.path < 0 || t.path > 2) throw new InvalidDataException("Death bone " + bone); t.width = t.path == 1 ? 4 : 3; int tc = r.ReadInt32(); if (tc < 2 || tc > 1000) throw new InvalidDataException("Death source samples"); t.times = ReadFloats(r, tc); t.values = ReadFloats(r, tc * t.width); clip.duration = Mathf.Max(clip.duration, t.times[tc - 1]); clip.tracks[i] = t; } deathClips[c] = clip; } if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Death source trailing data"); } }
 /// <summary>
 /// Names carry a length prefix of 1 to 200 bytes and are decoded as UTF-8.
 /// </summary>
 static string ReadDeathText(BinaryReader r) { int n = r.ReadInt32(); if (n < 1 || n > 200) throw new InvalidDataException("Death name"); return Encoding.UTF8.GetString(r.ReadBytes(n)); }
 void PrepareDeathPlayback() { LoadDeathClips(); LoadOriginalReactionClips(); EnsurePilotAimResources(); }
 /// <summary>
 /// The solver's output overwrites the worlds of the first 78 mapped nodes. Every other node is
 /// rebuilt from its local TRS times its parent's world in index order, so a parent must come
 /// earlier in nodes for its matrix to be current.
 /// </summary>
 bool ApplyDeathConstraints() { if (!DeathPlaybackActive && !nativeReactionActive) return false; EnsurePilotAimResources(); Matrix4x4[] worlds = aimResources.Constraints.Apply(AimBodyWorlds()); bool[] applied = new bool[nodes.Length]; for (int i = 0; i < 78; i++) { int id = aimResources.NodeIds[i]; nodes[id].world = worlds[i]; applied[id] = true; } for (int id = 0; id < nodes.Length; id++) if (!applied[id]) { Node node = nodes[id]; Matrix4x4 local = TRS(node.t, node.q, node.s); node.world = node.parent < 0 ? local : nodes[node.parent].world * local; } return true; }
 /// <summary>
 /// Loads the clips, refreshes the pose and records the body before the display is detached.
 /// Clearing pilotBody and pilotDisplay also turns off the OnGUI banner.
 /// </summary>
 public DraratixDeathRecord StartDeathPlayback(CharacterBody body, bool mask) {
   LoadDeathClips(); RefreshPilotPose(true); deathMask = mask; deathMaster = body.master; deathScene = SceneManager.GetActiveScene().handle; DeathRecord = new DraratixDeathRecord { bodyId = body.GetInstanceID(), actualLethal = body.healthComponent != null && !body.healthComponent.alive, origin = body.footPosition };
   transform.SetParent(null, true); deathOrigin = displayRoot.position; deathRotation = displayRoot.rotation; deathStarted = Time.time; pilotBody = null; pilotDisplay = null; DeathPlaybackActive = true;
   // detached is read after SetParent(null), so it reports whether the object is still unparented
   // once the explosion component has been added.
   gameObject.AddComponent<DraratixDeathExplosion>().Initialize(DeathRecord, body.corePosition); DeathRecord.detached = transform.parent == null;
   cancelFromQ = null; cancelFromT = cancelFromS = null; cancelSourceClip = null; aimLocalsApplied = false;
   // deathRootFirst is the root's world position at time 0 of the first clip, and root offsets are
   // measured from it.
   BeginNativeDeath(); Pose(deathClips[0], 0f, deathMask); DeathRecord.clip = deathClips[0].name; deathRootFirst = nodes[0].world.MultiplyPoint3x4(Vector3.zero); return DeathRecord;
 }
 /// <summary>
 /// Playback ends when the scene changes, when a live local body without DraratixPilot appears,
 /// when the master's body is alive again, or when the explosion allows cleanup.
 /// removedOnRoleChange is false only when cleanup was the sole cause.
 /// </summary>
 void RefreshDeathPlayback() { if (!DeathPlaybackActive) return; float elapsed = Mathf.Max(0f, Time.time - deathStarted); DeathRecord.elapsed = elapsed; Scene scene = SceneManager.GetActiveScene(); bool sceneChanged = scene.handle != deathScene; LocalUser user = LocalUserManager.GetFirstLocalUser(); bool replacement = user != null && user.cachedBody != null && user.cachedBody.healthComponent.alive && user.cachedBody.GetComponent<DraratixPilot>() == null; bool masterBody = deathMaster != null && deathMaster.GetBody() != null && deathMaster.GetBody().healthComponent.alive; if (sceneChanged || replacement || masterBody || GetComponent<DraratixDeathExplosion>().CanCleanup) { DeathRecord.finished = true; DeathRecord.removedOnRoleChange = replacement || sceneChanged || masterBody; DeathPlaybackActive = false; Destroy(gameObject); return; }
   // Frames on deathClips[1] count as loop frames, and frames on any other clip count as reaction
   // frames.
   Clip clip; float time; ResolveNativeDeath(out clip, out time); Pose(clip, time, deathMask); DeathRecord.clip = clip.name; DeathRecord.frames++; if (clip == deathClips[1]) DeathRecord.loopFrames++; else DeathRecord.reactionFrames++;
   // Records the largest angle a rotation track reaches away from its rest pose, and mesh sizes
   // relative to pilotBaselineHeight.
   foreach (var t in clip.tracks) if (t.path == 1) DeathRecord.maxBoneAngle = Mathf.Max(DeathRecord.maxBoneAngle, Quaternion.Angle(nodes[t.node].restQ, nodes[t.node].q)); DeathRecord.maxBodySizeRatio = Mathf.Max(DeathRecord.maxBodySizeRatio, parts[0].mesh.bounds.size.magnitude / pilotBaselineHeight); foreach (Part p in parts) DeathRecord.maxPartSizeRatio = Mathf.Max(DeathRecord.maxPartSizeRatio, (p.mesh.bounds.center.magnitude + p.mesh.bounds.size.magnitude) / pilotBaselineHeight);
   // The offset follows the root only during the first clip and is held afterwards. A root moving
   // from the origin to (0,0,1) gives (0,0,1), which is negated to (0,0,-1), scaled by lossyScale,
   // rotated by deathRotation and added to deathOrigin.
   Vector3 first = nodes[0].world.MultiplyPoint3x4(Vector3.zero), offset; if (clip == deathClips[0]) { offset = first - deathRootFirst; deathLastOffset = offset; } else offset = deathLastOffset;
   offset.z = -offset.z;
   Vector3 position = deathOrigin + deathRotation * Vector3.Scale(offset, displayRoot.lossyScale); DeathRecord.rootDistance = Mathf.Max(DeathRecord.rootDistance, Vector3.Distance(deathOrigin, position)); displayRoot.SetPositionAndRotation(position, deathRotation);
   // Parts 1 and 2 are forced visible every frame, and part 3 follows the mask flag.
   parts[1].go.SetActive(true); parts[2].go.SetActive(true); parts[3].go.SetActive(deathMask);
 }
 /// <summary>
 /// Hides parts through forceRenderingOff, so their objects stay active.
 /// </summary>
 public void SetDeathSourceVisible(bool visible) { if (parts == null) return; foreach (Part part in parts) if (part.go != null) { Renderer renderer = part.go.GetComponent<Renderer>(); if (renderer != null) renderer.forceRenderingOff = !visible; } }
 public bool DeathSourceRenderersHidden { get { if (parts == null) return false; foreach (Part part in parts) if (part.go != null && !part.go.GetComponent<Renderer>().forceRenderingOff) return false; return true; } }
 public void InitializeAssist(string path, DraratixDeathscytheActor actor) { assistMode = true; assistActor = actor; Initialize(path); }
 public bool AssistLoaded { get { return assistMode && PilotReady; } }
 public int AssistVertexCount { get { return evidence.vertices; } }
 /// <summary>
 /// Looks up the exact name made from the fixed prefix plus the suffix, and returns 0 when no clip
 /// matches.
 /// </summary>
 public float AssistClipDuration(string suffix) { Clip clip = Array.Find(clips, c => c.name == "001hito_016gundmw_004dthell_001_" + suffix); return clip == null ? 0f : clip.duration; }
 /// <summary>
 /// Measures the straight-line distance between two root translation samples (node 0, path 0) and
 /// multiplies it by assistScale. It does not measure path length, and it returns 0 when the clip
 /// or track is missing.
 /// </summary>
 public float AssistAdvance(string suffix, float from, float to) { Clip clip = Array.Find(clips, c => c.name == "001hito_016gundmw_004dthell_001_" + suffix); if (clip == null) return 0f; Track track = Array.Find(clip.tracks, t => t.node == 0 && t.path == 0); if (track == null) return 0f; return Vector3.Distance(AssistTranslation(track, from), AssistTranslation(track, to)) * assistScale; }
 /// <summary>
 /// An exact hit uses that sample. Otherwise ~i is the insertion point and becomes b, clamped to
 /// the last sample, with a one step before it. With times [0,1,2] and time 1.5, a=1, b=2 and
 /// f=0.5. Times before the first sample give that sample, and times past the end clamp to the last
 /// one.
 /// </summary>
 Vector3 AssistTranslation(Track t, float time) { int i = Array.BinarySearch(t.times, time); int a, b; if (i >= 0) a = b = i; else { b = Math.Min(~i, t.times.Length - 1); a = Math.Max(0, b - 1); } float f = b == a ? 0f : Mathf.Clamp01((time - t.times[a]) / (t.times[b] - t.times[a])); return Vector3.LerpUnclamped(V3(t.values, a * 3), V3(t.values, b * 3), f); }
 /// <summary>
 /// Giving these attachment nodes identity locals makes each one's world equal to its parent's
 /// world.
 /// </summary>
 void ApplyAssistAttachmentLocals() { if (assistMode) foreach (Node n in nodes) if (n.parent >= 0 && n.name.EndsWith("/GBL_RT", StringComparison.Ordinal)) { n.t = Vector3.zero; n.q = Quaternion.identity; n.s = Vector3.one; } }
 /// <summary>
 /// Passes only when exactly two such nodes exist and each world matrix matches its parent's within
 /// 0.00001.
 /// </summary>
 public bool AssistAttachmentParentsMatch() { if (!assistMode || !PilotReady) return false; int seen = 0; foreach (Node n in nodes) if (n.parent >= 0 && n.name.EndsWith("/GBL_RT", StringComparison.Ordinal)) { seen++; Matrix4x4 p = nodes[n.parent].world; for (int i = 0; i < 16; i++) if (Mathf.Abs(n.world[i] - p[i]) > .00001f) return false; } return seen == 2; }
 /// <summary>
 /// Looks up the named muzzle with a zero local offset and discards its rotation.
 /// </summary>
 public bool AssistBone(string name, out Vector3 position) { Quaternion q; return OriginalMuzzle(name, Vector3.zero, out position, out q); }
}
}
