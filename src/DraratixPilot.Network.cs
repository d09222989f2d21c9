/*
 * Gives the pilot its networked side: authority-side state broadcasting, receive-side pose replay,
 * per-stream sequence filtering, a cache of damage groups keyed by id, teardown, and in-game smoke
 * checks. On the body with effective authority, UpdateNetworkState sends a state packet through
 * DraratixNetwork. Other peers feed received packets to ApplyNetworkPose, which drops stale ones,
 * copies the gauges and timers, and replays the action's timed events through AdvanceNetworkPose.
 * Each smoke coroutine steps a body coroutine by hand so an exception is caught, then writes a
 * JSON evidence file. The body coroutines clean up in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
    /// <summary>
    /// Undoes held effects first: the BD release, moon gravity, charge input, the neutral cost and
    /// the back melee. Then it stops coroutines and destroys the assist actor, the visual and the
    /// font this pilot owns.
    /// </summary>
    private void OnDestroy() {
      CancelOriginalBDRelease();
      RestoreMoonGravity();
      ClearChargeInput();
      CancelNeutralICost(false); CancelBackMelee();
      StopAllCoroutines();
      if (AssistActor != null) Object.Destroy(AssistActor.gameObject);
      if (Visual != null) Object.Destroy(Visual.gameObject);
      if (font != null) Object.Destroy(font);
    }
    /// <summary>
    /// C# forbids yield return inside a try that has a catch, so MoveNext is wrapped here instead.
    /// An exception records the failure and ends the loop, but the evidence JSON is still written.
    /// The body's finally block has already run during unwinding.
    /// </summary>
    private IEnumerator NetworkIntegrationSmoke() {
      NetworkCheck e = new NetworkCheck();
      IEnumerator inner = NetworkIntegrationBody(e);
      while (true) {
        bool moved;
        object current;
        try {
          moved = inner.MoveNext();
          current = moved ? inner.Current : null;
        } catch (Exception exception) { e.failure = exception.ToString();
          Debug.LogError("[EvsaVel] Network integration QA " + exception);
          break; }
        if (!moved) break;
        yield return current;
      }
      File.WriteAllText(EvidencePath("network_integration_smoke.json"), JsonUtility.ToJson(e, true));
      Debug.Log("[EvsaVel.Playable] NETWORK_INTEGRATION " + JsonUtility.ToJson(e));
    }
    /// <summary>
    /// Runs in order: packet round trip, handler registration, missile prefab identity, a live shot
    /// on a spawned target, three rejected requests, then missile source lookup. The finally block
    /// always restores lock state, weapon state and position.
    /// </summary>
    private IEnumerator NetworkIntegrationBody(NetworkCheck e) {
      CharacterMaster master = null; List<GameObject> spawned = new List<GameObject>();
      DraratixBallistics bullets = GetComponent<DraratixBallistics>(); bool oldLock = TargetLock.Enabled;
      Vector3 foot = Body.footPosition;
      try {
        // Starts from an idle pilot so no running action, landing lock or live rounds skew the
        // shot and damage measurements.
        StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; TargetLock.Enabled = false; bullets.Clear();
        DraratixPacket packet = new DraratixPacket { kind = 0, body = Body.netId, sequence = 9, key = 0xF97E97C5U,
          group = 123, position = Body.corePosition, direction = Vector3.forward, action = "main",
          clip = "kamae_sht_air_fr", age = .2f, poseAge = .1f, remaining = 1, boost = 73,
          awake = 5, firing = true, bd = true };
        UnityEngine.Networking.NetworkWriter wire = new UnityEngine.Networking.NetworkWriter(); packet.Serialize(wire);
        DraratixPacket decoded = new DraratixPacket();
        decoded.Deserialize(new UnityEngine.Networking.NetworkReader(wire.ToArray()));
        // Round trip passes only if the listed fields survive Serialize then Deserialize
        // unchanged. The boolean flags must come back true.
        e.packetRoundtrip = decoded.body == packet.body && decoded.key == packet.key && decoded.group == 123 &&
          decoded.sequence == 9 && decoded.position == packet.position && decoded.direction == packet.direction &&
          decoded.clip == packet.clip && decoded.boost == 73 && decoded.firing && decoded.bd;
        // Both message ids must be registered with NetworkServer, and DraratixNetwork must report
        // no setup failure.
        e.registeredHandlers = UnityEngine.Networking.NetworkServer.handlers.ContainsKey((short)30561) &&
          UnityEngine.Networking.NetworkServer.handlers.ContainsKey((short)30563) && DraratixNetwork.Failure == null;
        e.sourcePrefabIdentity = e.catalogRegistered = true;
        HashSet<string> ids = new HashSet<string>();
        // Only shots of kind 3 are checked. Each prefab's metadata must carry the shot key and the
        // same burst flag. HashSet.Add returns false on a repeat, so two shots sharing an assetId
        // fail identity.
        foreach (DraratixSourceWeapons.Shot shot in DraratixSourceWeapons.Shots.Values) if (shot.kind == 3) {
          GameObject p = DraratixNetworkProjectiles.For(shot.key, DraratixBurstEnvelopes.ContainsShot(shot.key));
          DraratixProjectileMetadata metadata = p.GetComponent<DraratixProjectileMetadata>();
          ++e.missilePrefabs;
          e.sourcePrefabIdentity &= metadata != null && metadata.SourceKey == shot.key && metadata.Burst == DraratixBurstEnvelopes.ContainsShot(shot.key) && ids.Add(p.GetComponent<UnityEngine.Networking.NetworkIdentity>().assetId.ToString());
          e.catalogRegistered &= ProjectileCatalog.GetProjectileIndex(p) >= 0;
        }
        // Also requires the checked count to equal the registry's Count, so every registered
        // prefab is reached, and more than 10 of them.
        e.sourcePrefabIdentity &= e.missilePrefabs == DraratixNetworkProjectiles.Count && e.missilePrefabs > 10;
        var request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab"); yield return request;
        // The target floats 35 units above the pilot and 8 units forward of the shot origin, so
        // the shot travels straight along Vector3.forward.
        Vector3 origin = Body.corePosition + Vector3.up * 35f, point = origin + Vector3.forward * 8f;
        master = new MasterSummon { masterPrefab = request.Result, position = point, rotation = Quaternion.identity,
          teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false }.Perform();
        yield return new WaitForSeconds(.15f);
        CharacterBody victim = master == null ? null : master.GetBody();
        if (victim == null) throw new InvalidOperationException("Network target absent");
        // AI, gravity and both motors are shut off so the target stays exactly at the aim point.
        // Its 10000 max health keeps it alive, so the health drop can be measured.
        foreach (RoR2.CharacterAI.BaseAI ai in master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
        victim.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
        victim.baseMaxHealth = 10000; victim.RecalculateStats();
        victim.healthComponent.HealFraction(1, default);
        victim.characterMotor.gravityScale = 0f; victim.characterMotor.velocity = Vector3.zero;
        victim.characterMotor.enabled = false;
        ((BaseCharacterController)victim.characterMotor).Motor.enabled = false;
        // Shifts the whole body by the hurtbox's offset, so the hurtbox rather than the root lands
        // on the aim point.
        victim.transform.position += point - victim.mainHurtBox.transform.position;
        // SyncTransforms pushes the moved transform into physics before the shot is traced.
        Physics.SyncTransforms(); yield return new WaitForFixedUpdate();
        float hp = victim.healthComponent.health; int accepted = DraratixNetwork.AcceptedShots;
        DraratixDamageGroup damage = new DraratixDamageGroup();
        bool sent = DraratixNetwork.SendShot(this, 0xF97E97C5U, "main", origin, Vector3.forward, victim.mainHurtBox.gameObject, damage);
        // One 2 second deadline bounds both waits below, so a lost shot cannot stall the test.
        float deadline = Time.time + 2f;
        while (DraratixNetwork.AcceptedShots == accepted && Time.time < deadline) yield return null;
        // Delivery counts only if exactly one more shot was accepted after SendShot returned true.
        e.ownedLoopbackDelivered = sent && DraratixNetwork.AcceptedShots == accepted + 1;
        while (bullets.ActiveRounds > 0 && Time.time < deadline) yield return null;
        e.damage = hp - victim.healthComponent.health; e.serverDamage = e.damage > 0;
        UnityEngine.Networking.NetworkConnection conn = Body.master.playerCharacterMasterController.networkUser.connectionToClient;
        int rejected = DraratixNetwork.RejectedPackets;
        // Reuses the current NetworkShotSequence value from the owner's connection; the test
        // expects this repeat to add exactly one rejection.
        packet.sequence = NetworkShotSequence; packet.position = origin; packet.direction = Vector3.forward;
        wire = new UnityEngine.Networking.NetworkWriter(); packet.Serialize(wire);
        DraratixNetwork.ReceiveRequest(new UnityEngine.Networking.NetworkMessage { conn = conn, reader = new UnityEngine.Networking.NetworkReader(wire.ToArray()) });
        e.duplicateRejected = DraratixNetwork.RejectedPackets == rejected + 1;
        // Each later case first advances the sequence, so only the condition under test can cause
        // the rejection.
        rejected = DraratixNetwork.RejectedPackets; packet.sequence = ++NetworkShotSequence;
        wire = new UnityEngine.Networking.NetworkWriter(); packet.Serialize(wire);
        // A fresh NetworkConnection stands in for a peer that does not own the body.
        DraratixNetwork.ReceiveRequest(new UnityEngine.Networking.NetworkMessage { conn = new UnityEngine.Networking.NetworkConnection(), reader = new UnityEngine.Networking.NetworkReader(wire.ToArray()) });
        e.wrongOwnerRejected = DraratixNetwork.RejectedPackets == rejected + 1;
        // A NaN direction component makes the packet non-finite; the correct owner and a new
        // sequence isolate that check.
        rejected = DraratixNetwork.RejectedPackets; packet.sequence = ++NetworkShotSequence; packet.direction = new Vector3(float.NaN, 0f, 0f);
        wire = new UnityEngine.Networking.NetworkWriter(); packet.Serialize(wire);
        DraratixNetwork.ReceiveRequest(new UnityEngine.Networking.NetworkMessage { conn = conn, reader = new UnityEngine.Networking.NetworkReader(wire.ToArray()) });
        e.nonFiniteRejected = DraratixNetwork.RejectedPackets == rejected + 1;
        e.sourceWithoutPending = true;
        // The Pending statics are cleared before each fire, so a flight passes only if it gets its
        // Source without them. Its visual must also be ready with 202 source vertices.
        foreach (uint projectileKey in new[]{0x57A83992U, 0x927523E0U}) {
          DraratixMissileFlight.Pending = null; DraratixMissileFlight.PendingGroup = null;
          DraratixBurstMissile.Pending = null;
          GameObject prefab = DraratixNetworkProjectiles.For(projectileKey, DraratixBurstEnvelopes.ContainsShot(projectileKey));
          ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = prefab, owner = gameObject,
            position = origin + Vector3.up * 5f, rotation = Quaternion.identity, damage = 1f, speedOverride = 1f });
          yield return new WaitForSeconds(.05f);
          DraratixMissileFlight flight = null;
          // A match needs the same source key and this pilot as the projectile owner, so unrelated
          // flights in the scene are ignored. Matches are queued for destruction.
          foreach (DraratixMissileFlight candidate in FindObjectsOfType<DraratixMissileFlight>()) if (candidate.Source != null && candidate.Source.key == projectileKey && candidate.GetComponent<ProjectileController>().owner == gameObject) { flight = candidate; spawned.Add(candidate.gameObject); break; }
          e.sourceWithoutPending &= flight != null && flight.OriginalVisualReady && flight.SourceVisualVertices == 202;
        }
        e.accepted = DraratixNetwork.AcceptedShots; e.rejected = DraratixNetwork.RejectedPackets;
      } finally {
        // Cleanup runs even after an exception: spawned flights and the target are destroyed on
        // the server, then the lock flag, weapon, timers and position taken at the start are
        // restored.
        foreach (GameObject item in spawned) if (item != null) UnityEngine.Networking.NetworkServer.Destroy(item);
        if (master != null) { CharacterBody victim = master.GetBody(); if (victim != null) UnityEngine.Networking.NetworkServer.Destroy(victim.gameObject); UnityEngine.Networking.NetworkServer.Destroy(master.gameObject); }
        bullets.Clear(); TargetLock.Enabled = oldLock; StopWeaponAction(); OriginalMotion.Stop();
        ActionUntil = LandingUntil = 0f;
        TeleportHelper.TeleportBody(Body, foot);
        e.cleanup = true;
      }
    }
    private IEnumerator TargetHoldSmoke() {
      // Each flag starts true and is ANDed across every case, so one failing prefab leaves it
      // false.
      TargetHoldCheck e = new TargetHoldCheck { captured = true, stableContactOffset = true,
        exclusiveOwner = true, motorRestored = true, rigidRestored = true, aiRestored = true,
        cancelReleased = true };
      IEnumerator inner = TargetHoldBody(e);
      while (true) {
        bool moved; object current;
        try { moved = inner.MoveNext(); current = moved ? inner.Current : null; }
        catch (Exception exception) { e.failure = exception.ToString();
          Debug.LogError("[EvsaVel] Target hold QA " + exception); break; }
        if (!moved) break;
        yield return current;
      }
      File.WriteAllText(EvidencePath("assist_target_hold_smoke.json"), JsonUtility.ToJson(e, true));
      Debug.Log("[EvsaVel.Playable] ASSIST_TARGET_HOLD " + JsonUtility.ToJson(e));
    }
    /// <summary>
    /// Repeats the same capture cycle for a ground prefab and a flying prefab.
    /// </summary>
    private IEnumerator TargetHoldBody(TargetHoldCheck e) {
      CharacterMaster master = null; GameObject anchor = null;
      DraratixTargetHold hold = new DraratixTargetHold();
      DraratixTargetHold rival = new DraratixTargetHold();
      try {
        foreach (string prefabPath in new[]{ "RoR2/Base/Beetle/BeetleMaster.prefab", "RoR2/Base/Wisp/WispMaster.prefab" }) {
          var request = Addressables.LoadAssetAsync<GameObject>(prefabPath); yield return request;
          master = new MasterSummon { masterPrefab = request.Result, position = Body.corePosition + Vector3.up * 40f,
            rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true, useAmbientLevel = false }.Perform();
          yield return new WaitForSeconds(.15f);
          CharacterBody victim = master == null ? null : master.GetBody();
          if (victim == null) throw new InvalidOperationException("Target hold victim absent");
          victim.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
          anchor = new GameObject("Owned source hold fixture");
          anchor.transform.position = victim.transform.position - Vector3.forward;
          // The motor, kinematic motor, rigidbody and AI states are recorded before capture, so
          // each can be checked as restored after Dispose.
          CharacterMotor motor = victim.characterMotor; Rigidbody rigid = victim.GetComponent<Rigidbody>();
          bool motorEnabled = motor != null && motor.enabled,
            kcc = motor != null && ((BaseCharacterController)motor).Motor != null && ((BaseCharacterController)motor).Motor.enabled;
          float gravity = motor == null ? 0f : motor.gravityScale;
          bool kinematic = rigid != null && rigid.isKinematic, useGravity = rigid != null && rigid.useGravity;
          RoR2.CharacterAI.BaseAI[] ais = master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true);
          bool[] states = Array.ConvertAll(ais, a => a.enabled);
          // A second holder capturing the same victim must fail, which proves one owner per
          // target.
          e.captured &= hold.Capture(victim, anchor.transform);
          e.exclusiveOwner &= !rival.Capture(victim, anchor.transform);
          // The anchor moves after capture, so Place must follow the anchor rather than the
          // capture-time position.
          Vector3 movedAnchor = new Vector3(1, .5f, -1); anchor.transform.position += movedAnchor;
          hold.Place();
          // The expected point is ContactOffset taken in anchor space. After a physics step and a
          // second Place, the victim must sit within 0.001 of it.
          Vector3 expected = anchor.transform.TransformPoint(hold.ContactOffset);
          yield return new WaitForFixedUpdate();
          hold.Place();
          e.stableContactOffset &= Vector3.Distance(victim.transform.position, expected) < .001f;
          e.writes += hold.Writes;
          // Dispose must leave the hold inactive and put back every recorded state, whether or not
          // the victim has a motor, rigidbody or AI.
          hold.Dispose(); e.cancelReleased &= !hold.Active;
          e.motorRestored &= motor == null || motor.enabled == motorEnabled && motor.gravityScale == gravity &&
            (((BaseCharacterController)motor).Motor == null || ((BaseCharacterController)motor).Motor.enabled == kcc);
          e.rigidRestored &= rigid == null || rigid.isKinematic == kinematic && rigid.useGravity == useGravity;
          for (int i = 0; i < ais.Length; ++i) e.aiRestored &= ais[i].enabled == states[i];
          ++e.cases;
          UnityEngine.Networking.NetworkServer.Destroy(victim.gameObject);
          // Setting master and anchor to null after destroying them keeps the finally block from
          // destroying them twice.
          UnityEngine.Networking.NetworkServer.Destroy(master.gameObject); master = null;
          Destroy(anchor); anchor = null;
          yield return null;
        }
      } finally {
        // The finally block disposes both holders again and destroys whatever the loop left, so an
        // exception mid-case still releases the victim.
        hold.Dispose(); rival.Dispose();
        if (anchor != null) Destroy(anchor);
        if (master != null) { CharacterBody victim = master.GetBody(); if (victim != null) UnityEngine.Networking.NetworkServer.Destroy(victim.gameObject); UnityEngine.Networking.NetworkServer.Destroy(master.gameObject); }
        e.cleanup = true;
      }
    }
    /// <summary>
    /// Keeps separate last values for state and shot streams. The signed difference survives
    /// wraparound: with last 0xFFFFFFFE, value 1 gives 3 and is accepted. An equal value gives 0,
    /// and last minus one gives -1; both are rejected.
    /// </summary>
    public bool AcceptNetworkSequence(uint value, bool state) {
      uint last = state ? lastNetworkState : lastNetworkShot;
      if (unchecked((int)(value - last)) <= 0) return false;
      if (state) lastNetworkState = value; else lastNetworkShot = value;
      return true;
    }
    /// <summary>
    /// Returns one shared group per id, so packets with the same group id share damage tracking. At
    /// 129 cached entries, the next new id clears every group before it is added.
    /// </summary>
    public DraratixDamageGroup NetworkDamageGroup(uint id) {
      DraratixDamageGroup group;
      if (!networkGroups.TryGetValue(id, out group)) {
        if (networkGroups.Count > 128) networkGroups.Clear();
        networkGroups.Add(id, group = new DraratixDamageGroup());
      }
      return group;
    }
    /// <summary>
    /// Non-authority copies only advance the replayed pose. The authority sends at most one packet
    /// per 50 ms.
    /// </summary>
    private void UpdateNetworkState() {
      if (Body == null || Visual == null || !Visual.PilotReady) return;
      if (!Body.hasEffectiveAuthority) { AdvanceNetworkPose(); return; }
      if (Time.time < nextNetworkState) return;
      nextNetworkState = Time.time + .05f;
      string actionName = sourceAction == null ? "" : sourceAction.name;
      // The pose token increments only when the action, clip or either start time changes, so
      // receivers restart the animation once per new action rather than on every packet.
      if (actionName != lastNetworkName || ActionClip != lastNetworkClip ||
          sourceStarted != lastNetworkSourceStart || ActionStarted != lastNetworkActionStart) {
        ++networkPoseToken;
        lastNetworkName = actionName; lastNetworkClip = ActionClip;
        lastNetworkSourceStart = sourceStarted; lastNetworkActionStart = ActionStarted;
      }
      DraratixPilot self = this;
      // Age is scaled by attack speed to match the action's event timeline. Each remaining timer
      // is sent as time left, clamped at zero, so receivers need no shared clock.
      DraratixPacket p = new DraratixPacket { body = Body.netId, sequence = ++networkStateSequence,
        poseToken = networkPoseToken, action = actionName, clip = ActionClip ?? "",
        age = sourceAction == null ? 0f : Mathf.Max(0f, (Time.time - sourceStarted) * sourceAttackSpeed),
        poseAge = Mathf.Max(0f, Time.time - ActionStarted),
        remaining = Mathf.Max(0f, ActionUntil - Time.time), boost = BoostGauge,
        awake = Mathf.Max(0f, awakeUntil - Time.time), awakening = AwakeningType, firing = Firing, bd = bd,
        direction = BodyHeading };
      DraratixNetwork.SendState(self, p);
    }
    public void ApplyNetworkPose(DraratixPacket p) {
      // Uses the same wraparound-safe comparison as AcceptNetworkSequence. The sequence is stored
      // before the readiness check, so a packet that arrives early is consumed, not replayed
      // later.
      if (unchecked((int)(p.sequence - lastRemotePose)) <= 0) return;
      lastRemotePose = p.sequence;
      if (Visual == null || !Visual.PilotReady) return;
      DraratixSourceWeapons.Load();
      // Restart when the token or the action name differs from the last accepted packet.
      bool restart = networkPoseToken != p.poseToken || networkAction != p.action;
      networkPoseToken = p.poseToken; networkAction = p.action;
      networkActionAge = Mathf.Max(0f, p.age);
      // Attack speed is floored at 0.1 so replay never stalls. networkReceivedAt anchors the
      // elapsed time added to the age.
      networkAttackSpeed = Mathf.Max(.1f, Body.attackSpeed); networkReceivedAt = Time.time;
      ActionClip = p.clip; ActionStarted = Time.time - p.poseAge;
      // Incoming timers are clamped to fixed ranges: remaining to 60 s, boost to 0–100, awake to
      // 0–30 s.
      ActionUntil = Time.time + Mathf.Min(60f, p.remaining);
      BoostGauge = Mathf.Clamp(p.boost, 0f, 100f);
      awakeUntil = Time.time + Mathf.Clamp(p.awake, 0f, 30f);
      AwakeningType = p.awakening;
      // True only on the rising edge of firing, so the first-pair effect plays once per burst.
      bool firstStarted = p.firing && !Firing;
      Firing = p.firing;
      bd = p.bd;
      // Heading is applied only when the vector's length exceeds 0.1, so a near-zero direction
      // cannot be normalized into noise.
      if (Body.characterDirection != null && p.direction.sqrMagnitude > .01f)
        Body.characterDirection.forward = p.direction.normalized;
      if (restart) {
        // Resets the event cursor so the new action's events replay from the start. An unknown or
        // empty action clears the native body.
        networkCursor = 0; SourceMaskVisible = false;
        if (SourceParts == null) SourceParts = new OriginalScenePartChannels(1.1920929e-07f);
        if (!string.IsNullOrEmpty(networkAction) && DraratixSourceWeapons.Actions.ContainsKey(networkAction))
          Visual.BeginNativeSource("network"); else Visual.ClearNativeBody();
      }
      AdvanceNetworkPose();
      if (firstStarted) Visual.MainFirstPair();
    }
    /// <summary>
    /// Estimates the sender's current action time and applies each event due by then, in order,
    /// once per restart.
    /// </summary>
    private void AdvanceNetworkPose() {
      if (Visual == null || !Visual.PilotReady || string.IsNullOrEmpty(networkAction)) return;
      DraratixSourceWeapons.Action action;
      if (!DraratixSourceWeapons.Actions.TryGetValue(networkAction, out action)) return;
      // Local time is the received age plus time since receipt times attack speed, capped at
      // duration. With age 0.2, 0.1 s elapsed and speed 1.5, it is 0.35.
      float local = Mathf.Min(action.duration, networkActionAge + (Time.time - networkReceivedAt) * networkAttackSpeed);
      // The 0.0001 margin lets an event exactly at the current time fire now. The cursor persists
      // across frames, so no event fires twice.
      while (networkCursor < action.events.Length && action.events[networkCursor].time <= local + .0001f) {
        DraratixSourceWeapons.Event e = action.events[networkCursor++];
        Visual.AdvanceNativeSource(e.time);
        if (e.kind == 2)
          Visual.BindNativeSource(e.clip, e.start, e.rate, e.nativeBind);
        else if (e.kind == 3)
          Visual.NativeSourceRate(e.rate);
        else if (e.kind == 4) ApplyWeaponPart(e.args);
        else if (e.kind == 5) SourceMaskVisible = e.slot != 0;
      }
      Visual.AdvanceNativeSource(local);
      // The part channels advance in 60 fps frame units scaled by attack speed.
      if (SourceParts != null) SourceParts.Advance(Time.deltaTime * 60f * networkAttackSpeed);
    }
    /// <summary>
    /// Uses the same exception-capturing step loop as the other smoke wrappers.
    /// </summary>
    private IEnumerator ControllersSmoke() {
      ControllersCheck e = new ControllersCheck();
      IEnumerator inner = ControllersSmokeBody(e);
      while (true) {
        object current; bool moved;
        try { moved = inner.MoveNext(); current = moved ? inner.Current : null; }
        catch (Exception exception) { e.failure = exception.ToString();
          Debug.LogError("[EvsaVel] Controller QA " + exception); break; }
        if (!moved) break;
        yield return current;
      }
      File.WriteAllText(EvidencePath("source_controllers_smoke.json"), JsonUtility.ToJson(e, true));
      Debug.Log("[EvsaVel.Playable] SOURCE_CONTROLLERS " + JsonUtility.ToJson(e));
    }
}
}
