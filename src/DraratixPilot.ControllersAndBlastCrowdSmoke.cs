/*
 * Runs in-game self-checks of the pilot's source step effects and burst areas, records each
 * outcome in a check object, and writes the results as JSON evidence files. ControllersSmokeBody
 * drives step variants and renders each one through StepCloseup, then compares step requests with
 * and without awakening, then runs a burst area against one summoned beetle. BlastCrowdSmokeBody
 * runs a burst area against six beetles and two extra hurtboxes. BlastCrowdSmoke and
 * SourceStepSmoke wrap a body coroutine so that an exception is stored in the result and the
 * evidence is still written. Each body saves the pilot's motor, lock and position state and
 * restores it in its finally block.
 */
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        private IEnumerator ControllersSmokeBody(ControllersCheck e)
        {
            DraratixSourceEffectCommands commands = GetComponent<DraratixSourceEffectCommands>();
            DraratixCharacterEffects effects = GetComponent<DraratixCharacterEffects>();
            // The handle and the summoned master are declared outside the try block so that the
            // finally block can stop and destroy them.
            DraratixCharacterEffects.Handle handle = null;
            Vector3 foot = Body.footPosition;
            CharacterMotor motor = Body.characterMotor;
            float originalGravity = motor.gravityScale;
            // These values are captured before anything changes so that the finally block can put
            // them back.
            float oldAwake = awakeUntil; string oldType = AwakeningType; bool oldLock = TargetLock.Enabled;
            CharacterMaster master = null;
            DraratixBurstArea area = null;
            try
            {
                // Clears any running action, motion and target lock so that each step starts from
                // idle.
                StopWeaponAction(); OriginalMotion.Stop(); TargetLock.Enabled = false;
                ActionUntil = LandingUntil = 0f;
                // Records whether the table entry for variant 0 under this key equals the given
                // constant.
                e.rawBurstTable = DraratixBurstParameters.Data.Integer(0, 0x120BCD80U, false) == 0x5B10DFC8U;
                e.allFourGraphsVisible = e.sourceBlueRequests = true;
                List<string> names = new List<string>();
                // Variants 0 through 4 each run the same sequence, and any single failure clears
                // the shared flags.
                foreach (int item in new int[] { 0, 1, 2, 3, 4 })
                {
                    // The effect id that is expected for this variant is read from the burst
                    // parameter table.
                    int variant = item; uint expected = DraratixBurstParameters.Data.Integer(variant, 0x120BCD80U, false);
                    OriginalMotion.Begin("stepbgn_sht_gnd_lf", BodyHeading, false, false);
                    commands.PlayStep(2, 9000, variant);
                    yield return new WaitForSeconds(0.08f);
                    handle = commands.MoveHandle(1U, 4U);
                    // Both the handle's effect and the last step effect must equal the table value
                    // for this variant.
                    e.sourceBlueRequests &= handle != null && handle.Effect == expected && commands.LastStepEffect == expected;
                    yield return new WaitForSeconds(0.08f);
                    // The second wait gives the effect time to render before its visible frames
                    // are checked.
                    e.allFourGraphsVisible &= handle != null && handle.VisibleFrames > 0 && handle.Failure == null;
                    if (handle != null)
                    {
                        // Renders a closeup on each frame for up to 0.25 s and stops at the first
                        // frame with a nonzero pixel count. bluePixels keeps the largest count
                        // seen across all variants.
                        float deadline = Time.time + 0.25f;
                        while (Time.time < deadline)
                        {
                            int current = StepCloseup(handle.ActiveRenderers(), "blue_" + variant);
                            e.bluePixels = Mathf.Max(e.bluePixels, current);
                            if (current > 0) break;
                            yield return null;
                        }
                    }
                    // The effect id is stored as eight hex digits, in variant order.
                    names.Add(expected.ToString("X8")); e.blueCases++; OriginalMotion.Stop();
                    // The same command is sent in the finally block. Together with clearing
                    // effects, it keeps leftovers from one variant out of the next.
                    commands.Command(new uint[] { 1U, 1U, 4U }); effects.Clear(); yield return null;
                }
                // Blue is counted as actually drawn if any variant produced at least one pixel.
                e.effects = names.ToArray(); e.blueActualPixels = e.bluePixels > 0;
                // The first pass runs with awakening off and the second with awakening on.
                foreach (bool awakened in new bool[] { false, true })
                {
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; BoostGauge = 100f;
                    // awakeUntil set 10 s ahead makes awakening active for the pass, and 0 leaves
                    // it inactive.
                    AwakeningType = "S"; awakeUntil = awakened ? Time.time + 10f : 0f;
                    // Waits out the remaining step repeat time plus a 0.04 s margin so the coming
                    // StartStep is not rejected by the repeat timer.
                    yield return new WaitForSeconds(StepRepeatRemaining + 0.04f);
                    BeginSourceAction("sub_neutral", false, true); yield return new WaitForSeconds(0.04f);
                    // The counters are sampled after the sub action has started, so each delta
                    // counts only the step.
                    int actualBefore = commands.OriginalBlueRequests; int normalBefore = commands.OriginalStepRequests;
                    bool accepted = StartStep("left");
                    yield return new WaitForSeconds(0.08f);
                    // With awakening on, the step must raise the blue request count by exactly one
                    // and use variant 4's table effect. Without it, the ordinary step count must
                    // rise by exactly one.
                    if (awakened) e.shootingAwakeningCancel = accepted && commands.OriginalBlueRequests == actualBefore + 1 && commands.LastStepEffect == DraratixBurstParameters.Data.Integer(4, 0x120BCD80U, false);
                    else e.ordinaryShootingStaysOrdinary = accepted && commands.OriginalStepRequests == normalBefore + 1;
                    commands.Command(new uint[] { 1U, 1U, 4U }); commands.Command(new uint[] { 1U, 1U, 0U }); effects.Clear();
                }
                StopWeaponAction(); OriginalMotion.Stop(); nextBoost = LandingUntil = ActionUntil = 0f; BoostGauge = 100f; awakeUntil = 0f;
                yield return new WaitForSeconds(StepRepeatRemaining + 0.04f);
                ExecuteI("neutral", 0f); yield return new WaitForSeconds(0.08f);
                int rainbowBefore = commands.OriginalRainbowRequests; LandingUntil = 0f;
                e.neutralICancelRainbow = StartStep("right");
                yield return new WaitForSeconds(0.08f);
                e.neutralICancelRainbow &= commands.OriginalRainbowRequests == rainbowBefore + 1;
                StopWeaponAction(); OriginalMotion.Stop(); commands.Command(new uint[] { 1U, 1U, 4U }); effects.Clear();
                // The yield waits until the async load of the beetle master prefab completes.
                AsyncOperationHandle<GameObject> request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                yield return request;
                // The burst point sits 45 units above the pilot's core.
                Vector3 point = Body.corePosition + Vector3.up * 45f;
                MasterSummon summon = new MasterSummon
                {
                    masterPrefab = request.Result, position = point, rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false
                };
                // 0.15 s gives the summoned master time to spawn its body.
                master = summon.Perform(); yield return new WaitForSeconds(0.15f);
                CharacterBody victim = master == null ? null : master.GetBody();
                if (victim == null) throw new InvalidOperationException("Source blast native victim absent");
                // The victim's AI is turned off, it is given the map-zone item, its health is
                // raised to 50000 and then fully healed, and it is made weightless and ungrounded
                // so it stays where it is placed.
                foreach (var ai in master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                victim.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
                victim.baseMaxHealth = 50000f; victim.RecalculateStats(); victim.healthComponent.HealFraction(1f, default);
                victim.characterMotor.gravityScale = 0f; victim.characterMotor.velocity = Vector3.zero;
                victim.characterMotor.Motor.ForceUnground(6f);
                e.completeSourceAge = e.perTargetIntervals = true;
                for (int trial = 0; trial < 2; trial++)
                {
                    // Trial 0 puts the victim at the burst point. Trial 1 puts it 100 units to the
                    // right and brings it in later.
                    Vector3 outsideOffset = trial == 0 ? Vector3.zero : Vector3.right * 100f;
                    // The shift is the gap from the hurtbox to the target, so the hurtbox lands on
                    // point plus offset. For example, a hurtbox 1 unit above the foot moves the
                    // foot to 1 unit below the target.
                    TeleportHelper.TeleportBody(victim, victim.footPosition + point + outsideOffset - victim.mainHurtBox.transform.position);
                    // SyncTransforms, followed by a fixed update and a frame, lets physics queries
                    // see the new position before the area starts.
                    victim.characterMotor.velocity = Vector3.zero; Physics.SyncTransforms();
                    yield return new WaitForFixedUpdate(); yield return null;
                    GameObject areaObject = new GameObject("Owned original per-target blast fixture");
                    areaObject.transform.position = point;
                    area = areaObject.AddComponent<DraratixBurstArea>();
                    area.Initialize(Body, new DraratixDamageGroup(), default, 0x927523E0U);
                    // observed keeps the component reference so its counters can still be read
                    // after area compares equal to null.
                    DraratixBurstArea observed = area;
                    if (trial == 1)
                    {
                        // Trial 1 stays outside for 1.15 s before being moved onto the point.
                        yield return new WaitForSeconds(1.15f);
                        TeleportHelper.TeleportBody(victim, victim.footPosition + point - victim.mainHurtBox.transform.position);
                        victim.characterMotor.velocity = Vector3.zero; Physics.SyncTransforms();
                    }
                    // Waits up to 2 s for the area's object to be destroyed.
                    float deadline = Time.time + 2f;
                    while (area != null && Time.time < deadline) yield return null;
                    // A complete area life is expected to be exactly 90 evaluations.
                    e.completeSourceAge &= observed.Evaluations == 90;
                    e.evaluations += observed.Evaluations;
                    int victimId = victim.healthComponent.GetInstanceID();
                    // Hit frames are keyed by the health component's instance id. A victim that
                    // was never hit yields an empty array.
                    int[] frames = observed.VictimFrames.TryGetValue(victimId, out List<int> recorded) ? recorded.ToArray() : new int[0];
                    // Consecutive hits must be exactly 5 evaluations apart.
                    for (int index = 1; index < frames.Length; index++) e.perTargetIntervals &= frames[index] - frames[index - 1] == 5;
                    if (trial == 0)
                    {
                        e.earlyFrames = frames; e.earlyHits = frames.Length;
                        // 14 hits starting at frame 0 means frames 0, 5, …, 65.
                        e.compatibilityDamageCeiling = frames.Length == 14 && observed.GatedContacts >= 4;
                        e.perTargetIntervals &= frames.Length == 14 && frames[0] == 0;
                    }
                    else
                    {
                        e.lateFrames = frames; e.lateHits = frames.Length;
                        // A late entry passes when the first hit lands at evaluation 65 or later.
                        e.lateEntryHits = frames.Length > 0 && frames[0] >= 65;
                    }
                }
            }
            finally
            {
                // Cleanup runs whether the coroutine finishes or throws. It destroys the fixture
                // and the networked body and master, then restores the saved pilot state.
                if (area != null) UnityEngine.Object.Destroy(area.gameObject);
                if (master != null)
                {
                    CharacterBody body = master.GetBody();
                    if (body != null) NetworkServer.Destroy(body.gameObject);
                    NetworkServer.Destroy(master.gameObject);
                }
                if (handle != null) handle.Stop();
                // Both commands are sent, in this order, before effects are cleared.
                commands.Command(new uint[] { 1U, 1U, 0U }); commands.Command(new uint[] { 1U, 1U, 4U });
                effects.Clear(); StopWeaponAction(); OriginalMotion.Stop();
                AwakeningType = oldType; awakeUntil = oldAwake; TargetLock.Enabled = oldLock;
                motor.gravityScale = originalGravity;
                // Returns the pilot to the foot position saved at the start.
                TeleportHelper.TeleportBody(Body, foot);
                motor.velocity = Vector3.zero;
                ActionUntil = LandingUntil = 0f; e.cleanup = true;
            }
        }

        /// <summary>
        /// Steps the body coroutine one MoveNext at a time inside try/catch, because C# does not
        /// allow yield return inside a try block that has a catch. An exception stores its text in
        /// result.failure and ends the loop, and the JSON is written either way.
        /// </summary>
        private IEnumerator BlastCrowdSmoke()
        {
            BlastCrowdCheck result = new BlastCrowdCheck();
            IEnumerator iterator = BlastCrowdSmokeBody(result);
            while (true)
            {
                bool more;
                object current = null;
                try
                {
                    more = iterator.MoveNext();
                    if (more) current = iterator.Current;
                }
                catch (Exception exception)
                {
                    result.failure = exception.ToString();
                    Debug.LogError("[EvsaVel] Blast crowd QA " + exception);
                    break;
                }
                if (!more) break;
                yield return current;
            }
            // The file gets indented JSON, and the log line gets the compact form.
            File.WriteAllText(EvidencePath("source_blast_crowd_smoke.json"), JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] SOURCE_BLAST_CROWD " + JsonUtility.ToJson(result));
        }

        private IEnumerator BlastCrowdSmokeBody(BlastCrowdCheck e)
        {
            // Everything created is tracked in these lists so that the finally block can destroy
            // it even after a partial failure.
            List<CharacterMaster> masters = new List<CharacterMaster>();
            List<CharacterBody> bodies = new List<CharacterBody>();
            List<GameObject> duplicates = new List<GameObject>();
            DraratixBurstArea area = null;
            DraratixSourceEffectCommands commands = GetComponent<DraratixSourceEffectCommands>();
            DraratixCharacterEffects effects = GetComponent<DraratixCharacterEffects>();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale; bool locked = TargetLock.Enabled;
            try
            {
                StopWeaponAction(); OriginalMotion.Stop(); TargetLock.Enabled = false;
                ActionUntil = LandingUntil = 0f; motor.velocity = Vector3.zero;
                AsyncOperationHandle<GameObject> request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                yield return request;
                Vector3 center = Body.corePosition + Vector3.up * 55f;
                // Six beetles are summoned at one centre 55 units above the core, and a null
                // master aborts the run.
                for (int index = 0; index < 6; index++)
                {
                    MasterSummon summon = new MasterSummon
                    {
                        masterPrefab = request.Result, position = center, rotation = Quaternion.identity,
                        teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true,
                        useAmbientLevel = false
                    };
                    CharacterMaster master = summon.Perform();
                    if (master == null) throw new InvalidOperationException("Blast crowd summon absent");
                    masters.Add(master);
                }
                yield return new WaitForSeconds(0.15f);
                for (int index = 0; index < masters.Count; index++)
                {
                    CharacterBody body = masters[index].GetBody();
                    if (body == null) throw new InvalidOperationException("Blast crowd body absent");
                    bodies.Add(body);
                    foreach (var ai in masters[index].GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                    body.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
                    body.baseMaxHealth = 50000f; body.RecalculateStats(); body.healthComponent.HealFraction(1f, default);
                    body.characterMotor.gravityScale = 0f; body.characterMotor.velocity = Vector3.zero;
                    // Both the character motor and its inner motor are disabled so that the
                    // positions assigned directly below stick.
                    body.characterMotor.enabled = false;
                    if (body.characterMotor.Motor != null) body.characterMotor.Motor.enabled = false;
                    // Places the hurtboxes on a 3 by 2 grid with 0.7 spacing. For example, index 4
                    // gives x offset (1 - 1) * 0.7 = 0 and z offset (1 - 0.5) * 0.7 = 0.35.
                    body.gameObject.transform.position += center + new Vector3((index % 3 - 1) * 0.7f, 0f,
                        (index / 3 - 0.5f) * 0.7f) - body.mainHurtBox.transform.position;
                }
                // Two extra trigger hurtboxes, 0.2 in radius, are parented under body 0's main
                // hurtbox and point at the same health component.
                for (int duplicate = 0; duplicate < 2; duplicate++)
                {
                    GameObject extra = new GameObject("Owned duplicate source-blast hurtbox");
                    duplicates.Add(extra);
                    extra.layer = LayerIndex.entityPrecise.intVal;
                    extra.transform.SetParent(bodies[0].mainHurtBox.transform, false);
                    SphereCollider collider = extra.AddComponent<SphereCollider>();
                    collider.radius = 0.2f; collider.isTrigger = true;
                    extra.AddComponent<HurtBox>().healthComponent = bodies[0].healthComponent;
                    e.duplicateHurtboxes++;
                }
                Physics.SyncTransforms();
                yield return new WaitForFixedUpdate(); yield return null;
                GameObject areaObject = new GameObject("Owned original blast crowd fixture");
                areaObject.transform.position = center;
                area = areaObject.AddComponent<DraratixBurstArea>();
                area.Initialize(Body, new DraratixDamageGroup(), default, 0x927523E0U);
                DraratixBurstArea observed = area;
                // One 3 s deadline is shared by all three waits below.
                float deadline = Time.time + 3f;
                while (area != null && area.Evaluations < 21 && Time.time < deadline) yield return null;
                // Body 5 leaves after 21 evaluations. The value is -1 if the area is already gone.
                e.leftAt = area == null ? -1 : area.Evaluations;
                bodies[5].gameObject.transform.position += Vector3.right * 100f;
                Physics.SyncTransforms();
                while (area != null && area.Evaluations < 46 && Time.time < deadline) yield return null;
                // Body 5 comes back after 46 evaluations.
                e.returnedAt = area == null ? -1 : area.Evaluations;
                bodies[5].gameObject.transform.position += Vector3.left * 100f;
                Physics.SyncTransforms();
                while (area != null && Time.time < deadline) yield return null;
                e.evaluations = observed.Evaluations; e.strictSourceAge = e.evaluations == 90;
                e.sixVictims = bodies.Count == 6; e.sourceIntervals = true;
                e.victims = new BlastVictimCheck[bodies.Count];
                for (int index = 0; index < bodies.Count; index++)
                {
                    int victimId = bodies[index].healthComponent.GetInstanceID();
                    List<int> frameList;
                    if (!observed.VictimFrames.TryGetValue(victimId, out frameList)) frameList = new List<int>();
                    e.victims[index] = new BlastVictimCheck { id = victimId, hits = frameList.Count, frames = frameList.ToArray() };
                    // Bodies 0 through 4 must be hit 14 times at exactly 0, 5, …, 65.
                    if (index < 5)
                    {
                        e.sixVictims &= frameList.Count == 14;
                        for (int frame = 0; frame < frameList.Count; frame++) e.sourceIntervals &= frameList[frame] == frame * 5;
                    }
                    else
                    {
                        // For body 5, every hit must fall before it left or at or after its
                        // return, at least one hit must come after the return, and some gap
                        // between hits must exceed 5.
                        bool hasInterval = false, returned = false, prior = true;
                        for (int frame = 0; frame < frameList.Count; frame++)
                        {
                            prior &= frameList[frame] < e.leftAt || frameList[frame] >= e.returnedAt;
                            if (frameList[frame] >= e.returnedAt) returned = true;
                            if (frame > 0 && frameList[frame] - frameList[frame - 1] > 5) hasInterval = true;
                        }
                        e.exitAndReturn = e.leftAt >= 21 && e.returnedAt >= 46 &&
                            frameList.Count > 0 && hasInterval && returned && prior;
                        e.sixVictims &= frameList.Count > 0;
                    }
                }
                // Deduplication holds when both extra hurtboxes exist and body 0 still has exactly
                // 14 hits.
                e.multipleHurtboxesDeduplicated = e.duplicateHurtboxes == 2 && e.victims[0].hits == 14;
            }
            finally
            {
                // Destroys the fixture, the extra hurtboxes, and each networked body and master,
                // then restores the saved pilot state.
                if (area != null) UnityEngine.Object.Destroy(area.gameObject);
                foreach (GameObject extra in duplicates) if (extra != null) UnityEngine.Object.Destroy(extra);
                foreach (CharacterMaster master in masters)
                    if (master != null)
                    {
                        CharacterBody body = master.GetBody();
                        if (body != null) NetworkServer.Destroy(body.gameObject);
                        NetworkServer.Destroy(master.gameObject);
                    }
                commands.Command(new uint[] { 1U, 1U, 0U }); commands.Command(new uint[] { 1U, 1U, 4U });
                effects.Clear(); StopWeaponAction(); OriginalMotion.Stop();
                TargetLock.Enabled = locked; motor.gravityScale = gravity;
                TeleportHelper.TeleportBody(Body, foot);
                motor.velocity = Vector3.zero; ActionUntil = LandingUntil = 0f;
                e.cleanup = true;
            }
        }

        /// <summary>
        /// Draws the given renderers' meshes offscreen into a 256 by 256 texture, saves a PNG under
        /// the given name, and returns the number of pixels with any nonzero RGB.
        /// </summary>
        private int StepCloseup(Renderer[] renderers, string name)
        {
            // An empty array returns 0 before any object is created.
            if (renderers.Length == 0) return 0;
            GameObject cameraObject = null; RenderTexture target = null; Texture2D readback = null;
            List<Material> materials = new List<Material>();
            // The active render target and the sRGB write state are saved so that the finally
            // block can restore them.
            RenderTexture previous = RenderTexture.active; bool previousSrgb = GL.sRGBWrite;
            try
            {
                // The camera frames the union of all renderer bounds.
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
                Debug.Log("[EvsaVel] STEP_CLOSEUP_BEGIN " + name + " bounds=" + bounds);
                cameraObject = new GameObject("Owned source step projection");
                Camera camera = cameraObject.AddComponent<Camera>();
                // The camera stays disabled and is used only for its matrices, since the meshes
                // are drawn by hand.
                camera.enabled = false; camera.nearClipPlane = 0.001f; camera.farClipPlane = 10000f; camera.fieldOfView = 40f;
                // The camera sits along the normalized direction (0.4, 1, 0.6), at twice the
                // bounds diagonal with a minimum of 0.03. For example, a diagonal of 1 puts it 2
                // units from the centre.
                cameraObject.transform.position = bounds.center + new Vector3(0.4f, 1f, 0.6f).normalized * Mathf.Max(0.03f, bounds.size.magnitude * 2f);
                cameraObject.transform.LookAt(bounds.center, Vector3.up);
                target = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                target.Create(); camera.targetTexture = target;
                // Color and depth are cleared to transparent black, and sRGB writes are turned off
                // so values are written linearly.
                Graphics.SetRenderTarget(target); GL.Clear(true, true, Color.clear); GL.sRGBWrite = false;
                // The projection is adjusted for drawing into a texture on the current graphics
                // API.
                Matrix4x4 projection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
                foreach (Renderer renderer in renderers)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    // Renderers without a usable mesh are skipped, and each copied material is
                    // destroyed in the finally block.
                    if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0) continue;
                    Material material = new Material(renderer.sharedMaterial); materials.Add(material);
                    // This is the model-view matrix of the renderer as seen by the camera.
                    Matrix4x4 view = camera.worldToCameraMatrix * renderer.transform.localToWorldMatrix;
                    // The model-view columns go into _MainView0 through 3 and the projection
                    // columns into _MainView8 through 11. _MainCamera0 and _MainCamera1 carry
                    // near, far, -m22 and m23.
                    for (int row = 0; row < 4; row++)
                    {
                        material.SetVector("_MainView" + row.ToString(), view.GetColumn(row));
                        material.SetVector("_MainView" + (row + 8).ToString(), projection.GetColumn(row));
                    }
                    material.SetVector("_MainCamera0", new Vector4(camera.nearClipPlane, camera.farClipPlane, 0f, -projection.m22));
                    material.SetVector("_MainCamera1", new Vector4(projection.m23, 0f, 0f, 0f));
                    // A pass that fails to set throws, and the finally block still restores the
                    // state.
                    if (!material.SetPass(0)) throw new InvalidOperationException("Source step draw pass unavailable");
                    Graphics.DrawMeshNow(filter.sharedMesh, renderer.transform.localToWorldMatrix);
                }
                // Makes the target active so that ReadPixels reads from it.
                RenderTexture.active = target;
                readback = new Texture2D(256, 256, TextureFormat.RGBA32, false, true);
                readback.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0, false);
                readback.Apply();
                int pixels = 0;
                // Alpha is ignored, so a pixel counts if its red, green or blue is above 0.
                foreach (Color32 pixel in readback.GetPixels32())
                    if (pixel.r > 0 || pixel.g > 0 || pixel.b > 0) pixels++;
                File.WriteAllBytes(EvidencePath("step_closeup_" + name + ".png"), readback.EncodeToPNG());
                Debug.Log("[EvsaVel] STEP_CLOSEUP_END " + name + " pixels=" + pixels);
                return pixels;
            }
            finally
            {
                // Restores the render state before destroying the temporary objects.
                GL.sRGBWrite = previousSrgb; RenderTexture.active = previous;
                foreach (Material material in materials) UnityEngine.Object.Destroy(material);
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                if (readback != null) UnityEngine.Object.Destroy(readback);
                // The camera object is deactivated before Destroy, which takes effect only at the
                // end of the frame.
                if (cameraObject != null) { cameraObject.SetActive(false); UnityEngine.Object.Destroy(cameraObject); }
            }
        }

        /// <summary>
        /// Uses the same stepping wrapper as BlastCrowdSmoke around SourceStepSmokeBody and writes
        /// the step effects result to its own evidence file.
        /// </summary>
        private IEnumerator SourceStepSmoke()
        {
            StepEffectsCheck result = new StepEffectsCheck();
            IEnumerator iterator = SourceStepSmokeBody(result);
            while (true)
            {
                bool more;
                object current = null;
                try
                {
                    more = iterator.MoveNext();
                    if (more) current = iterator.Current;
                }
                catch (Exception exception)
                {
                    result.failure = exception.ToString();
                    Debug.LogError("[EvsaVel] Source step QA " + exception);
                    break;
                }
                if (!more) break;
                yield return current;
            }
            File.WriteAllText(EvidencePath("source_step_effects_smoke.json"), JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] SOURCE_STEP_EFFECTS " + JsonUtility.ToJson(result));
        }
    }
}
