/*
 * Keeps a local player's enemy target lock for a DraratixPilot body and bends the RoR2 camera
 * around it. Update gates on Local, then ticks a scan every 0.25 s that acquires the nearest enemy
 * within Range and line of sight, or swaps to a much nearer one. It drops a target that dies,
 * leaves range or stays occluded too long, then installs a private copy of the body's camera
 * params and writes the native camera's pitchYaw through reflection. LateUpdate rewrites the HUD's
 * "info" input hints, and ReleaseFraming and RefreshOriginalHints undo those changes. AimRay and
 * ProjectileTarget let other code redirect shots at the live target, and DraratixPacket is a
 * network message whose two methods share one field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HG.BlendableTypes;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace EvsaVel.Stage3Preview {
// Draratix-only lock.
[DefaultExecutionOrder(10000)]
public sealed class DraratixTargetLock : MonoBehaviour {
    /// <summary>
    /// Flipped by ToggleLock; while false, Update clears Target every frame and skips the periodic
    /// scan.
    /// </summary>
    public bool Enabled = true;
    public CharacterBody Target;
    /// <summary>
    /// Reused buffer, cleared and refilled by each Acquire call.
    /// </summary>
    readonly List<CharacterBody> candidates = new List<CharacterBody>();
    public const float Range = 120f;
    public int Acquisitions;
    public int Switches;
    public float MaxCameraError;
    /// <summary>
    /// occludedAt is -1 while the target is visible, otherwise the time line of sight was first
    /// lost.
    /// </summary>
    DraratixPilot pilot; float occludedAt = -1f;
    /// <summary>
    /// scanAt is the next time the 0.25 s scan may run; cameraData and angles are cached per camera
    /// mode.
    /// </summary>
    float scanAt; object cameraData; FieldInfo angles;
    RoR2.CameraModes.CameraModeBase cameraMode;
    Font font;
    bool warned;
    /// <summary>
    /// Reflection handles on InputBindingDisplayController, used by LateUpdate both for the
    /// diagnostic dump and to overwrite label text.
    /// </summary>
    static readonly FieldInfo guiHint = typeof(InputBindingDisplayController).GetField("guiLabel", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo worldHint = typeof(InputBindingDisplayController).GetField("label", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo refreshHint = typeof(InputBindingDisplayController).GetMethod("Refresh", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Set when the lock is turned off, so the next free-view camera write snaps yaw to the model
    /// instead of turning toward it.
    /// </summary>
    bool freeViewFrontPending;
    public int FreeViewFrontResets;
    /// <summary>
    /// FreeGroundPitch is used as both min and max pitch when unlocked, which pins the pitch;
    /// MaximumUpPitch is the lower pitch bound while locked.
    /// </summary>
    public const float FreeGroundPitch = 18f, MaximumUpPitch = -8f;
    public float ExtraCameraDistance, ExtraPivotHeight;
    public float WrittenPitch; public int CameraWrites;
    /// <summary>
    /// framingParams is the body component we patched, originalParams its prior params restored on
    /// release, ownedParams our copy, and baseParams the data that FrameGround rebuilds from each
    /// frame.
    /// </summary>
    CameraTargetParams framingParams; CharacterCameraParams originalParams, ownedParams; CharacterCameraParamsData baseParams;
    HUD hintHUD; InputBindingDisplayController[] infoHints;
    public bool InfoHintUpdated;
    /// <summary>
    /// After Tab cycling, PreferNearby leaves the chosen target alone until this time, which is 3 s
    /// later.
    /// </summary>
    float manualTargetUntil;
    public int NearbyRetargets;
    /// <summary>
    /// True only while our copy is still installed; it turns false if other code replaced
    /// cameraParams.
    /// </summary>
    public bool HasFramingProfile { get { return ownedParams != null && framingParams != null && framingParams.cameraParams == ownedParams; } }
    /// <summary>
    /// Puts the original params back only if our copy is still installed, so another component's
    /// replacement is not overwritten; it can be called repeatedly.
    /// </summary>
    void ReleaseFraming() {
        if (framingParams != null && framingParams.cameraParams == ownedParams) framingParams.cameraParams = originalParams;
        if (ownedParams != null) Destroy(ownedParams);
        framingParams = null; ownedParams = null; originalParams = null;
        ExtraCameraDistance = ExtraPivotHeight = 0f;
    }
    /// <summary>
    /// Reinstalls a fresh copy whenever the body's component changed or its params were swapped
    /// out. Example: locked with the target 40 units higher gives a distance goal of min(8, 4.8) =
    /// 4.8 and a pivot goal of min(1, 1.2) = 1.
    /// </summary>
    void FrameGround(bool locked, float height) {
        CameraTargetParams ctp = pilot.Body.GetComponent<CameraTargetParams>();
        if (ctp == null) return;
        if (framingParams != ctp || ownedParams == null || ctp.cameraParams != ownedParams) {
            ReleaseFraming();
            framingParams = ctp;
            originalParams = ctp.cameraParams;
            baseParams = CharacterCameraParamsData.basic;
            // A weight of 1 makes baseParams take the original's values; without original params
            // it keeps the basic defaults.
            if (originalParams != null) CharacterCameraParamsData.Blend(ref originalParams.data, ref baseParams, 1f);
            ownedParams = originalParams != null ? Instantiate(originalParams) : ScriptableObject.CreateInstance<CharacterCameraParams>();
            ownedParams.name = "DraratixOnlyGroundVisibleCamera";
            ctp.cameraParams = ownedParams;
        }
        // Frame-rate independent smoothing: at 60 fps, 1 - e^(-0.1) ≈ 0.095, so about 9.5% of the
        // gap closes each frame.
        float blend = 1f - Mathf.Exp(-6f * Time.deltaTime);
        ExtraCameraDistance = Mathf.Lerp(ExtraCameraDistance, locked ? Mathf.Min(8f, Mathf.Max(0f, height) * 0.12f) : 0f, blend);
        ExtraPivotHeight = Mathf.Lerp(ExtraPivotHeight, locked ? Mathf.Min(1f, Mathf.Max(0f, height) * 0.03f) : 0f, blend);
        CharacterCameraParamsData data = baseParams;
        Vector3 local = baseParams.idealLocalCameraPos.value;
        // Keeps the camera at least 8 units behind, plus the extra distance; a base z of -4 with
        // extra 4.8 gives -12.8.
        local.z = -Mathf.Max(8f, Mathf.Abs(local.z)) - ExtraCameraDistance;
        data.idealLocalCameraPos = local;
        data.pivotVerticalOffset = baseParams.pivotVerticalOffset.value + ExtraPivotHeight;
        // Locked on a target more than 3 units higher, pitch may not go below 6; otherwise it may
        // go down to -8. Unlocked, min and max are both 18.
        data.minPitch = locked ? (height > 3f ? 6f : MaximumUpPitch) : FreeGroundPitch;
        data.maxPitch = locked ? 55f : FreeGroundPitch;
        ownedParams.data = data;
    }
    /// <summary>
    /// Returns false when the point is in front of the camera and inside the inner box (x
    /// 0.06–0.94, y 0.10–0.90). Otherwise it pushes the direction from the centre out to x ±0.44 or
    /// y ±0.38, whichever it reaches first. Example: p = (1.5, 0.5, 5) gives direction (1, 0) and
    /// scale 0.44, so the viewport is (0.94, 0.5).
    /// </summary>
    public static bool EdgeIndicator(Camera camera, Vector3 target, out Vector2 viewport, out Vector2 direction) {
        viewport = Vector2.zero; direction = Vector2.up;
        if (camera == null) return false;
        Vector3 p = camera.WorldToViewportPoint(target);
        if (p.z > 0f && p.x >= 0.06f && p.x <= 0.94f && p.y >= 0.10f && p.y <= 0.90f) return false;
        direction = new Vector2(p.x - 0.5f, p.y - 0.5f);
        // Points behind the camera project mirrored, so the direction is flipped to point the
        // right way.
        if (p.z <= 0f) direction = -direction;
        if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;
        float scale = Mathf.Min(0.44f / Mathf.Max(0.0001f, Mathf.Abs(direction.x)), 0.38f / Mathf.Max(0.0001f, Mathf.Abs(direction.y)));
        viewport = new Vector2(0.5f, 0.5f) + direction * scale; return true;
    }
    /// <summary>
    /// Lets each active "info" hint Refresh its own text, then drops the cache so the next
    /// LateUpdate collects the hints again.
    /// </summary>
    void RefreshOriginalHints() {
        if (infoHints != null) foreach (var h in infoHints) if (h && h.isActiveAndEnabled && string.Equals(h.actionName, "info", StringComparison.OrdinalIgnoreCase)) refreshHint.Invoke(h, null);
        infoHints = null; hintHUD = null;
    }
    /// <summary>
    /// With execution order 10000 this runs after most scripts, so the "~" text overwrites whatever
    /// the hint wrote this frame.
    /// </summary>
    void LateUpdate() {
        LocalUser user; if (!Local(out user) || user.cameraRigController == null || user.cameraRigController.targetBody != pilot.Body) return;
        HUD h = user.cameraRigController.hud; if (h == null) return;
        bool replacedHUD = h != hintHUD;
        // Collects the hints again when the HUD instance changes, or until at least one label has
        // been written.
        if (replacedHUD || !InfoHintUpdated) { RefreshOriginalHints();
        hintHUD = h; infoHints = h.GetComponentsInChildren<InputBindingDisplayController>(true); }
        // One-time diagnostic: the component list is written only while the file does not exist.
        if (!File.Exists(Path.Combine(DraratixContent.Root, "playable_evidence/info_hint_components.txt"))) {
        string c = "Count=" + infoHints.Length + "\n";
        foreach (var r in infoHints) if (r) c += r.name + " action=" + r.actionName + " gui=" + (guiHint.GetValue(r) == null ? "null" : guiHint.GetValue(r).GetType().FullName) + " world=" + (worldHint.GetValue(r) == null ? "null" : worldHint.GetValue(r).GetType().FullName) + "\n";
        File.WriteAllText(Path.Combine(DraratixContent.Root, "playable_evidence/info_hint_components.txt"), c);
        }
        // Sets text through a reflected "text" property, so both the GUI and the world label types
        // are handled without naming their classes.
        foreach (var r in infoHints) if (r && string.Equals(r.actionName, "info", StringComparison.OrdinalIgnoreCase))
                    foreach (FieldInfo field in new[] {guiHint, worldHint}) {
                        var label = field.GetValue(r) as UnityEngine.Object; if (label == null) continue;
                        PropertyInfo text = label.GetType().GetProperty("text"); if (text == null) continue;
                        text.SetValue(label, "~", null); InfoHintUpdated = true;
        }
    }
    /// <summary>
    /// u is assigned even when this returns false; Update relies on that to decide whether to
    /// release framing.
    /// </summary>
    bool Local(out LocalUser u) {
        u = LocalUserManager.GetFirstLocalUser();
        return pilot != null && pilot.Body != null && pilot.Body.hasEffectiveAuthority && pilot.Body.isPlayerControlled && pilot.Body.healthComponent != null && pilot.Body.healthComponent.alive && u != null && u.cachedBody == pilot.Body && Time.timeScale > 0f && !u.isUIFocused;
    }
    void Awake() {
        pilot = GetComponent<DraratixPilot>();
        font = Font.CreateDynamicFontFromOSFont("Microsoft YaHei", 14);
    }
    /// <summary>
    /// Aim point is the main hurt box when there is one, else corePosition.
    /// </summary>
    Vector3 Position(CharacterBody b) { return b.mainHurtBox != null ? b.mainHurtBox.transform.position : b.corePosition; }
    /// <summary>
    /// Requires an alive enemy-team body within 120 units (compared squared, 14400). With visible
    /// set, it also needs a clear world-layer linecast from the pilot's core; Update passes false
    /// to separate loss from occlusion.
    /// </summary>
    bool Valid(CharacterBody b, bool visible) {
        if (b == null || b == pilot.Body || b.healthComponent == null || !b.healthComponent.alive || b.teamComponent == null || pilot.Body.teamComponent == null || !TeamMask.GetEnemyTeams(pilot.Body.teamComponent.teamIndex).HasTeam(b.teamComponent.teamIndex) || Vector3.SqrMagnitude(Position(b) - pilot.Body.corePosition) > Range * Range) return false;
        if (!visible) return true;
        Vector3 from = pilot.Body.corePosition, to = Position(b);
        return !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    public bool CanTarget(CharacterBody b) { return Valid(b, true); }
    float DistanceTo(CharacterBody b) { return Vector3.Distance(Position(b), pilot.Body.corePosition); }
    /// <summary>
    /// Sorts by distance, then by angle from forward, then by instance id, so equal keys still get
    /// a fixed order and Tab cycling is repeatable.
    /// </summary>
    void SortCandidates(Vector3 forward) {
        candidates.Sort((a, b) => {
            int d = DistanceTo(a).CompareTo(DistanceTo(b)); if (d != 0) return d;
            int angle = Vector3.Angle(forward, Position(a) - pilot.Body.corePosition).CompareTo(Vector3.Angle(forward, Position(b) - pilot.Body.corePosition));
            return angle == 0 ? a.GetInstanceID().CompareTo(b.GetInstanceID()) : angle; });
    }
    /// <summary>
    /// With cycle, it picks the entry after the current target and wraps; a target missing from the
    /// list gives IndexOf -1, so index 0. Example: 3 candidates with the current one at index 2
    /// gives (2+1)%3 = 0.
    /// </summary>
    public void Acquire(bool cycle) {
        LocalUser user; if (!Local(out user) || !Enabled) return;
        Vector3 forward = user.cameraRigController != null && user.cameraRigController.sceneCam != null ? user.cameraRigController.sceneCam.transform.forward : pilot.Body.inputBank.aimDirection;
        candidates.Clear();
        foreach (CharacterBody b in CharacterBody.readOnlyInstancesList) if (Valid(b, true)) candidates.Add(b);
        SortCandidates(forward);
        // No valid candidate clears the target, even when cycling.
        if (candidates.Count == 0) { Target = null; return; }
        CharacterBody next = candidates[0];
        if (cycle && Target != null) { int i = candidates.IndexOf(Target); next = candidates[(i + 1) % candidates.Count]; }
        if (cycle) manualTargetUntil = Time.time + 3f;
        // Counters and the occlusion timer change only when the target actually changes.
        if (next != Target) {
            if (cycle) Switches++; else Acquisitions++;
            Target = next;
        occludedAt = -1f;
    }
    }
    void PreferNearby(LocalUser user) {
        // Threat awareness may change an automatic lock, never override manual cycling
        // and never change a discrete client command or its authoritative hit window.
        if (Time.time < manualTargetUntil || pilot.Firing || Time.time < pilot.ActionUntil) return;
        CharacterBody current = Target;
        if (current == null) { Acquire(false); return; }
        // Example: the current target is 40 away, so a rival must be closer than 40*0.75 - 2 = 28.
        float currentDistance = DistanceTo(current);
        // Hysteresis limits retargeting while still eliminating obviously wrong far locks.
        foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            if (Valid(b, true) && DistanceTo(b) + 2f < currentDistance * 0.75f) {
                // Acquire picks the nearest candidate overall, not necessarily the body that
                // passed the test.
                Acquire(false);
                if (Target != current) { NearbyRetargets++; }
                break;
        }
    }
    public static bool IsUnlockKey(KeyCode key) { return key == KeyCode.LeftAlt || key == KeyCode.RightAlt; }
    /// <summary>
    /// Enabling clears the pending snap; disabling requests it.
    /// </summary>
    public void ToggleLock() { Enabled = !Enabled; Target = null; freeViewFrontPending = !Enabled; }
    void Update() {
        // Pausing or UI focus keeps the framing; it is released only when the body is gone, dead,
        // or no longer this user's.
        LocalUser user; if (!Local(out user)) { if (user == null || pilot == null || pilot.Body == null || user.cachedBody != pilot.Body || pilot.Body.healthComponent == null || !pilot.Body.healthComponent.alive) ReleaseFraming(); return; }
        if (!pilot.QAControlling && (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt))) ToggleLock();
        if (!Enabled) Target = null;
        if (Enabled && !pilot.QAControlling && Input.GetKeyDown(KeyCode.Tab)) Acquire(true);
        // Death or leaving range drops the target at once; occlusion drops it only after more than
        // 0.8 s.
        if (Target != null && !Valid(Target, false)) Target = null;
        if (Target != null && !Valid(Target, true)) {
            if (occludedAt < 0f) occludedAt = Time.time; else if (Time.time - occludedAt > 0.8f) Target = null;
        } else occludedAt = -1f;
        if (Enabled && Time.time >= scanAt) { scanAt = Time.time + 0.25f; if (Target == null) Acquire(false); else if (!pilot.QAControlling) PreferNearby(user); }
        CameraRigController rig = user.cameraRigController;
        // During cutscenes or camera overrides, our framing is removed and no angles are written.
        if (rig == null || rig.targetBody != pilot.Body || rig.isCutscene || rig.hasOverride || rig.cameraMode == null) { ReleaseFraming(); return; }
        bool lockActive = Enabled && Target != null;
        FrameGround(lockActive, lockActive ? Position(Target).y - pilot.Body.corePosition.y : 0f);
        // Instance data is fetched again when the camera mode changes, and the pitchYaw field is
        // looked up on its runtime type.
        if (cameraMode != rig.cameraMode || cameraData == null) { cameraMode = rig.cameraMode; cameraData = cameraMode.DebugGetInstanceData(rig); angles = cameraData == null ? null : cameraData.GetType().GetField("pitchYaw", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
        // Warns only once; framing stays applied, and AimRay and ProjectileTarget still work.
        if (angles == null || angles.FieldType != typeof(PitchYawPair)) { if (!warned) { warned = true; Debug.LogWarning("[EvsaVel.Lock] Native camera pitch/yaw is unavailable; aim lock remains enabled"); } return; }
        var c = (PitchYawPair)angles.GetValue(cameraData);
        // Yaw and locked pitch turn at most 540 degrees per second.
        float step = 540f * Time.deltaTime;
        if (!lockActive) {
            // Aim-lock off: face the model.
            Vector3 faceFlat = pilot.Body.characterDirection != null ? pilot.Body.characterDirection.forward : pilot.Body.transform.forward;
            faceFlat.y = 0f;
            if (faceFlat.sqrMagnitude > 1e-3f) {
                float desiredYaw = Util.QuaternionSafeLookRotation(faceFlat).eulerAngles.y;
                c.yaw = freeViewFrontPending ? desiredYaw : Mathf.MoveTowardsAngle(c.yaw, desiredYaw, step);
                // Keep the horizon visible with a fixed +18 degree pitch.
                c.pitch = Mathf.MoveTowardsAngle(c.pitch, FreeGroundPitch, 220f * Time.deltaTime);
                WrittenPitch = c.pitch; CameraWrites++;
                angles.SetValue(cameraData, c);
                // Exactly one pass snaps the yaw after unlocking; later passes follow smoothly.
                if (freeViewFrontPending) { freeViewFrontPending = false; FreeViewFrontResets++; }
            }
            return;
        }
        Vector3 cam = rig.sceneCam != null ? rig.sceneCam.transform.position : pilot.Body.corePosition;
        // Aims at 35% of the height difference: a target 20 units above is aimed at 7 above the
        // pilot's core.
        Vector3 targetAim = Position(Target); targetAim.y = pilot.Body.corePosition.y + (targetAim.y - pilot.Body.corePosition.y) * 0.35f;
        Vector3 d = targetAim - cam;
        if (d.sqrMagnitude < 0.01f) return;
        Vector3 e = Util.QuaternionSafeLookRotation(d).eulerAngles;
        // DeltaAngle maps euler x from 0–360 to -180–180, so 350 becomes -10.
        float pitch = Mathf.DeltaAngle(0f, e.x), yaw = e.y;
        // The desired pitch is clamped before stepping, then the result is clamped again because
        // the current pitch may start outside -8 to 55.
        c.pitch = Mathf.MoveTowardsAngle(c.pitch, Mathf.Clamp(pitch, Position(Target).y > pilot.Body.corePosition.y + 3f ? 6f : MaximumUpPitch, 55f), step);
        c.pitch = Mathf.Clamp(c.pitch, MaximumUpPitch, 55f);
        c.yaw = Mathf.MoveTowardsAngle(c.yaw, yaw, step);
        WrittenPitch = c.pitch; CameraWrites++;
        angles.SetValue(cameraData, c);
    }
    /// <summary>
    /// Keeps the original origin and only turns the ray toward the target, and only while the lock
    /// is on, valid and visible.
    /// </summary>
    public Ray AimRay(Ray original) {
        LocalUser user; if (!Enabled || Target == null || !Local(out user) || !Valid(Target, true)) return original;
        Vector3 toTarget = Position(Target) - original.origin;
        return toTarget.sqrMagnitude > 0.01f ? new Ray(original.origin, toTarget.normalized) : original;
    }
    /// <summary>
    /// Returns null unless the lock is on and the target is visible; it prefers the hurt box
    /// object.
    /// </summary>
    public GameObject ProjectileTarget() {
        if (!Enabled || Target == null || !Valid(Target, true)) return null;
        return Target.mainHurtBox != null ? Target.mainHurtBox.gameObject : Target.gameObject;
    }
    void OnDisable() { ReleaseFraming(); }
    /// <summary>
    /// Also restores the HUD hints and frees the font created in Awake.
    /// </summary>
    void OnDestroy() {
        ReleaseFraming(); RefreshOriginalHints();
        Target = null; cameraData = null; angles = null;
        if (font != null) Destroy(font);
    }
}
/// <summary>
/// Serialize and Deserialize must keep the same field order; null strings are sent as "" or "S".
/// </summary>
public sealed class DraratixPacket : MessageBase {
    public byte kind; public NetworkInstanceId body, target; public uint key, group, poseToken, sequence;
    public Vector3 position, direction;
    public string action = "", clip = "";
    public string awakening = "S";
    public float age, poseAge, remaining, boost, awake;
    public bool firing, bd;
    public override void Serialize(NetworkWriter w) { w.Write(kind); w.Write(body); w.Write(target); w.Write(sequence); w.Write(key); w.Write(group); w.Write(poseToken); w.Write(position); w.Write(direction); w.Write(action ?? ""); w.Write(clip ?? ""); w.Write(awakening ?? "S"); w.Write(age); w.Write(poseAge); w.Write(remaining); w.Write(boost); w.Write(awake); w.Write(firing); w.Write(bd); }
    public override void Deserialize(NetworkReader r) { kind = r.ReadByte(); body = r.ReadNetworkId(); target = r.ReadNetworkId(); sequence = r.ReadUInt32(); key = r.ReadUInt32(); group = r.ReadUInt32(); poseToken = r.ReadUInt32(); position = r.ReadVector3(); direction = r.ReadVector3(); action = r.ReadString(); clip = r.ReadString(); awakening = r.ReadString(); age = r.ReadSingle(); poseAge = r.ReadSingle(); remaining = r.ReadSingle(); boost = r.ReadSingle(); awake = r.ReadSingle(); firing = r.ReadBoolean(); bd = r.ReadBoolean(); }
}
}
