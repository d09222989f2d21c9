/*
 * Plays a summoned assist that charges at the owner's locked target, then runs a chain of
 * source-driven attack states that deal damage on the server. Summon resets counters, places the
 * actor beside the owner and starts Attack through GuardedAttack, which turns any thrown error
 * into a logged SourceError and a call to Finish. Attack advances a DraratixAssistSource at a
 * fixed 60 ticks per second and feeds its hit windows to SweepSourceWindow and ApplyHit. It can
 * grab the target through targetHold, which PublishSource and LateUpdate keep placed or release.
 * On clients the actor instead mirrors packets from ApplyNetworkPose, and Finish is the shared
 * exit that releases the hold and clears the run.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
    public sealed class DraratixDeathscytheActor : MonoBehaviour {
        public DraratixPilot Owner;
        public Preview Visual;
        /// <summary>
        /// Each effect command's arguments are stored as one comma-joined hex string, so identical
        /// commands are kept once.
        /// </summary>
        public readonly HashSet<string> EffectCommands = new HashSet<string>();
        readonly DraratixTargetHold targetHold = new DraratixTargetHold();
        public bool Active;
        public bool Special;
        public bool RecordDiagnostics;
        public string Clip = "kakuf10a_stk_air_fr";
        public float PoseTime;
        public int Starts, Hits, Swings, WorldBlocks, Completed;
        public float SourceDamage, ChargeDistance;
        public string LastBlock;
        public string HitDiagnostics;
        /// <summary>
        /// Fixed buffer for the non-allocating overlap query; colliders beyond 96 in one query are
        /// not seen.
        /// </summary>
        readonly Collider[] overlaps = new Collider[96];
        public uint LastHit;
        public uint SelectedCommand;
        public RoR2.CharacterBody Target;
        public DraratixAssistSource Source;
        public HealthComponent CapturedVictim;
        public int SourceTransitions;
        public int SourceGrabHits;
        public int SourceRepeatHits;
        public int SourcePauseTicks;
        public string SourceCallbacks;
        public string SourceError;
        /// <summary>
        /// The remote fields are read only while NetworkPlayback is set, and ApplyNetworkPose fills
        /// them.
        /// </summary>
        bool remoteBlade;
        float remoteUntil;
        float nextNetworkPose;
        float remoteRate;
        public bool BladeActive {
            get { return NetworkPlayback ? remoteBlade : Source != null && Source.BladeActive; }
        }
        public bool NetworkPlayback;
        public int HoldCaptures, HoldReleases;
        /// <summary>
        /// Cleared at the start of each ApplyHit, so a health component with several hurtboxes in
        /// range is damaged once per call.
        /// </summary>
        readonly HashSet<RoR2.HealthComponent> victims = new HashSet<HealthComponent>();
        DraratixDamageGroup damageGroup;
        public bool TargetHeld { get { return targetHold.Active; } }
        public int HoldWrites { get { return targetHold.Writes; } }

        public void Initialize(DraratixPilot owner) {
            Owner = owner;
            Visual = gameObject.AddComponent<Preview>();
            Visual.InitializeAssist(DraratixContent.Root, this);
            gameObject.AddComponent<DraratixAssistTrail>().Initialize(this);
        }

        public bool Ready { get { return Visual != null && Visual.AssistLoaded; } }

        public bool Summon(bool special) {
            NetworkPlayback = false;
            // Refuses a second summon while one runs, before the assist visuals have loaded, or
            // when the owner is missing or dead.
            if (Active || !Ready || Owner == null || !Owner.Body.healthComponent.alive) return false;
            DraratixAssistRules.Load();
            Special = special;
            // The selected command must match the expected value for the chosen mode; a mismatch
            // throws before Active is set, so no run starts.
            SelectedCommand = DraratixAssistSourceAssets.Select(special ? 2 : 0, 1, 0x4AC375C7u);
            if (SelectedCommand != (special ? 3282006540u : 707084146u)) throw new InvalidDataException("Unexpected source assist command");
            CapturedVictim = null;
            SourceTransitions = SourceGrabHits = SourceRepeatHits = SourcePauseTicks = 0;
            SourceCallbacks = "";
            SourceError = "";
            ChargeDistance = 0; LastBlock = ""; HitDiagnostics = ""; SourceDamage = 0; Starts++;
            // A null target is allowed: the charge then heads straight ahead, and the run ends
            // after the charge without a hit phase.
            Target = Owner.TargetLock == null ? null : Owner.TargetLock.Target;
            Vector3 forward = Owner.BodyHeading;
            // Cross(up, forward) points to the owner's right, so the actor appears 1.5 units to
            // that side, facing the owner's heading.
            transform.SetPositionAndRotation(Owner.Body.footPosition + Vector3.Cross(Vector3.up, forward) * 1.5f, Util.QuaternionSafeLookRotation(forward));
            Active = true;
            damageGroup = new DraratixDamageGroup();
            // The coroutine handle is kept so Cancel can stop it.
            attack = StartCoroutine(GuardedAttack());
            return true;
        }

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so the inner enumerator is
        /// advanced by hand inside the try and its values are yielded afterwards. Any exception is
        /// recorded, logged and ends the run through Finish.
        /// </summary>
        IEnumerator GuardedAttack() { IEnumerator attack = Attack(); while (true) { bool next; object current; try { next = attack.MoveNext(); current = next ? attack.Current : null; } catch (Exception error) { SourceError = error.ToString(); UnityEngine.Debug.LogError("[EvsaVel.Assist] " + SourceError); Finish(); yield break; } if (!next) yield break; yield return current; } }
        IEnumerator Attack() {
            Visual.BeginNativeSource("assist");
            Source = new DraratixAssistSource(Visual.AssistClipDuration);
            Source.EffectCommand = a => EffectCommands.Add(string.Join(",", Array.ConvertAll(a, v => v.ToString("X"))));
            Source.AnimationCommand = Visual.NativeStageCommand;
            Source.AnimationAdvance = Visual.AdvanceNativeStage;
            Source.DirectDamage = DamageCaptured;
            Source.Enter(Special ? 0x3A7 : 0x395, false);
            PublishSource();
            // remainder carries unspent frame time from one frame to the next; the charge phase is
            // capped at 2.5 seconds.
            float remainder = 0f, deadline = Time.time + 2.5f;
            while (Time.time < deadline && Owner != null && Owner.Body.healthComponent.alive) {
                remainder += Time.deltaTime;
                // Runs as many 1/60 s ticks as the stored time allows: a 0.04 s frame gives two
                // ticks and carries about 0.0067 s forward.
                while (remainder >= 1f / 60f) {
                    remainder -= 1f / 60f;
                    float before = Source.TimeSeconds; Source.Step();
                    // The distance the actor may move this tick comes from the clip's own motion
                    // between the previous and the new source time.
                    float gameplayDistance = Visual.AssistAdvance(Source.Clip, before, Source.TimeSeconds);
                    // Without a live target the endpoint sits 100 units ahead and moves with the
                    // actor, so the charge ends only on the deadline or a wall.
                    Vector3 endpoint = Target != null && Target.healthComponent.alive ? Target.corePosition : transform.position + transform.forward * 100;
                    targetRadius = Target == null ? 0 : Target.bestFitActualRadius;
                    Vector3 difference = endpoint - (transform.position + Vector3.up * 1.1f);
                    // Reaching the stop range (target radius plus 1.8, measured from 1.1 units
                    // above the actor) breaks only the tick loop; the check after PublishSource
                    // then ends the charge.
                    if (difference.magnitude <= targetRadius + 1.8f) break;
                    Vector3 direction = difference.normalized, flat = direction; flat.y = 0;
                    // Turns on the horizontal plane only, and skips turning when the direction is
                    // almost vertical.
                    if (flat.sqrMagnitude > .001f) transform.rotation = Util.QuaternionSafeLookRotation(flat);
                    Vector3 worldFront = transform.position + Vector3.up * .9f;
                    // A surface whose normal has y below 0.55 counts as a wall and ends the charge
                    // by moving the deadline to now; a flatter hit lifts the actor to 0.05 above
                    // the hit point instead.
                    if (Physics.SphereCast(worldFront, .2f, direction, out RaycastHit worldHit, gameplayDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                        if (worldHit.normal.y < .55f) { WorldBlocks++; LastBlock = worldHit.collider.name; deadline = Time.time; break; }
                        Vector3 grounded = transform.position; grounded.y = Mathf.Max(grounded.y, worldHit.point.y + .05f); transform.position = grounded;
                    }
                    // Movement is clamped so the actor stops at the stop range: with 0.5
                    // available, a 2.0 gap and radius 0, it moves max(0, 2.0 - 1.8) = 0.2.
                    float traveled = Mathf.Min(gameplayDistance, Mathf.Max(0, difference.magnitude - targetRadius - 1.8f));
                    transform.position += direction * traveled; ChargeDistance += traveled;
                }
                PublishSource();
                if (Target != null && Vector3.Distance(transform.position + Vector3.up * 1.1f, Target.corePosition) <= targetRadius + 1.8f) break;
                yield return null;
            }
            // The hit phase needs a live target within radius plus 2.5, a looser range than the
            // 1.8 used to stop the charge.
            if (Target == null || !Target.healthComponent.alive || Vector3.Distance(transform.position + Vector3.up * 1.1f, Target.corePosition) > targetRadius + 2.5f) { Finish(); yield break; }
            // Each pass enters a callback state and steps it until Continuation names a next state
            // or the source finishes, then chains on; the whole phase is capped at 10 seconds.
            int callback = Special ? 0x3A8 : 0x396;
            bool continued = false;
            deadline = Time.time + 10;
            while (Time.time < deadline && Owner != null && Owner.Body.healthComponent.alive) {
                Source.Enter(callback, continued); SourceCallbacks += callback + ","; SourceTransitions++;
                uint window = 0; bool windowHit = false, phaseHit = false; int next = -1;
                PublishSource();
                while (Time.time < deadline) {
                    // If the captured victim dies during a drag, no later
                    // callback can finish the ability. Release immediately.
                    if (CapturedVictim != null && !CapturedVictim.alive) { Finish(); yield break; }
                    SweepSourceWindow(ref window, ref windowHit, ref phaseHit);
                    // Held can only be kept here, never set: it drops once the captured victim is
                    // gone or dead.
                    Source.Held = CapturedVictim != null && CapturedVictim.alive && Source.Held;
                    // Continuation is told whether any window in this phase landed; state 0x3AE is
                    // always passed as having landed.
                    next = Source.Continuation(phaseHit || callback == 0x3AE);
                    if (next >= 0 || Source.Finished) break;
                    // Ticks follow real frame time, and each tick sweeps again, so a hit window
                    // that opens and closes between two frames is still applied.
                    yield return null; remainder += Time.deltaTime;
                    while (remainder >= 1f / 60f) { remainder -= 1f / 60f; Source.Step(); PublishSource(); SweepSourceWindow(ref window, ref windowHit, ref phaseHit); }
                }
                // No next state means the deadline ran out or the source finished; the run then
                // counts as completed.
                if (next < 0) break;
                // Next state 0x3A9 is entered and must force one specific action, or the throw
                // ends the run through GuardedAttack; then 0x3AC is entered and the chain resumes
                // at 0x3AD in continued mode.
                if (next == 0x3A9) { Source.Enter(0x3A9, true); if (Source.ForcedAction != 3180477212u) throw new InvalidDataException("Original assist forced follow-up"); Source.Enter(0x3AC, false); callback = 0x3AD; continued = true; }
                else { callback = next; continued = false; }
            }
            SourcePauseTicks = Source.PauseTicks; Completed++; Finish();
        }
        /// <summary>
        /// A newly opened non-zero window makes one counted swing. While the same window stays open
        /// without a hit, each later sweep retries without counting another swing. A hit shows as
        /// Hits increasing, and phaseHit stays set for the rest of the phase.
        /// </summary>
        void SweepSourceWindow(ref uint window, ref bool windowHit, ref bool phaseHit) {
            uint current = Source.HitWindow;
            if (current != window) {
                window = current; windowHit = false;
                if (window != 0) { int before = Hits; ApplyHit(window); windowHit = Hits > before; phaseHit |= windowHit; }
            } else if (window != 0 && !windowHit) {
                int before = Hits; ApplyHit(window, false); windowHit = Hits > before; phaseHit |= windowHit;
            }
        }
        /// <summary>
        /// Copies source state into the public fields read by the visuals and the network code, and
        /// keeps the held target placed only while the source still reports Held.
        /// </summary>
        void PublishSource() {
            Clip = Source.Clip; PoseTime = Source.TimeSeconds; SourcePauseTicks = Source.PauseTicks;
            if (targetHold.Active) { if (Source.Held) targetHold.Place(); else ReleaseHeldTarget(); }
        }
        /// <summary>
        /// HoldReleases counts only the release of an active hold; Dispose is called either way.
        /// </summary>
        void ReleaseHeldTarget() { if (targetHold.Active) HoldReleases++; targetHold.Dispose(); }
        public void ApplyNetworkPose(DraratixPacket packet) {
            // The first remote packet switches the actor to playback and stops any local run.
            if (!NetworkPlayback) { Cancel(); NetworkPlayback = true; }
            Active = packet.firing; remoteBlade = packet.bd; Clip = packet.clip; PoseTime = packet.poseAge; remoteRate = packet.age;
            // If no new packet arrives for 2 seconds, LateUpdate marks the remote actor inactive.
            remoteUntil = Time.time + 2;
            transform.SetPositionAndRotation(packet.position, Util.QuaternionSafeLookRotation(packet.direction));
        }
        void LateUpdate() {
            // Between packets, PoseTime advances by frame time scaled by the sender's rate.
            if (NetworkPlayback) { if (Time.time > remoteUntil) Active = false; else if (Active) PoseTime += Time.deltaTime * remoteRate; return; }
            // The server sends the pose at most once every 0.05 s, whether or not a run is active.
            if (NetworkServer.active && Time.time >= nextNetworkPose) { nextNetworkPose = Time.time + .05f; DraratixNetwork.PublishAssist(this); }
            // A missing or dead owner cancels the run on every frame that this holds.
            if (Owner == null || Owner.Body == null || Owner.Body.healthComponent == null || !Owner.Body.healthComponent.alive) { Cancel(); return; }
            if (targetHold.Active) { if (Source != null && Source.Held) targetHold.Place(); else ReleaseHeldTarget(); }
        }
        /// <summary>
        /// The hold is released before CapturedVictim is cleared, and the final publish goes out
        /// with Active false. Finish can run more than once: from the coroutine, from Cancel, from
        /// OnDisable and from OnDestroy.
        /// </summary>
        void Finish() {
            ReleaseHeldTarget();
            Active = false;
            if (NetworkServer.active) DraratixNetwork.PublishAssist(this);
            if (Visual != null) Visual.ClearNativeBody();
            attack = null; Target = null; CapturedVictim = null;
        }
        /// <summary>
        /// When Finish has already run inside the coroutine, attack is null and only Finish
        /// repeats.
        /// </summary>
        public void Cancel() { if (attack != null) StopCoroutine(attack); Finish(); }
        void OnDisable() { Cancel(); }
        void OnDestroy() { Cancel(); if (Visual != null) Visual.DisposeAssist(); }

        Coroutine attack;
        float targetRadius;

        /// <summary>
        /// Runs only on the server; request false marks a retry inside a window whose swing was
        /// already counted. Targets come from an overlap sphere of radius 2.3, centred 1.2 up and
        /// 1.1 ahead, filtered to live, hittable victims other than the owner that are in line of
        /// sight from 1 unit above the actor.
        /// </summary>
        void ApplyHit(uint key, bool request = true) {
            if (!NetworkServer.active || Owner == null) return;
            if (request) Swings++;
            LastHit = key;
            victims.Clear();
            Vector3 center = transform.position + Vector3.up * 1.2f + transform.forward * 1.1f;
            int overlapCount = Physics.OverlapSphereNonAlloc(center, 2.3f, overlaps, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            if (RecordDiagnostics && Target != null) HitDiagnostics += Clip + " target=" + Target.corePosition + " actor=" + transform.position + " center=" + center + " overlaps=" + overlapCount + " distance=" + Vector3.Distance(center, Target.corePosition).ToString("F3") + ";";
            // The victim joins the set before the line-of-sight test, so if its first overlapping
            // hurtbox is blocked, its other hurtboxes are skipped in this call.
            for (int i = 0; i < overlapCount; i++) { HurtBox box = overlaps[i].GetComponent<HurtBox>(); HealthComponent victim = box == null ? null : box.healthComponent; if (victim == null || victim == Owner.Body.healthComponent || !victim.alive || !FriendlyFireManager.ShouldDirectHitProceed(victim, Owner.Body.teamComponent.teamIndex) || !victims.Add(victim)) continue; if (Physics.Linecast(transform.position + Vector3.up, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // A key missing from the hit table throws, and GuardedAttack turns that into an
                // ended run.
                var impact = DraratixProjectileRules.Hits[key];
                // Damage scales the owner's damage by the row value over 12: a row value of 18
                // gives 1.5 times body damage.
                damageGroup.Damage(Owner.Body, victim, key, Owner.Body.damage * (impact.damage / 12f), Owner.Body.RollCrit(), box.transform.position, .5f, null);
                // A capture needs special mode, callback 0x3A8 or 0x3AD, the locked target as
                // victim, no earlier capture and a successful hold; it then sets Held on the
                // source.
                Hits++; if (Special && (Source.Callback == 0x3A8 || Source.Callback == 0x3AD) && Target != null && victim == Target.healthComponent && CapturedVictim == null && targetHold.Capture(victim.body, transform)) { CapturedVictim = victim; Source.Held = true; HoldCaptures++; }
                SourceDamage = damageGroup.CorrectedSourceDamage;
                DraratixCombatEffects effects = Owner.GetComponent<DraratixCombatEffects>(); if (effects != null) effects.Impact(box.transform.position, transform.forward); } }
        /// <summary>
        /// The source calls this for hits on the grabbed victim, so no overlap or line-of-sight
        /// test applies; each call counts as both a swing and a hit.
        /// </summary>
        void DamageCaptured(uint key) {
            if (CapturedVictim == null || !CapturedVictim.alive || !NetworkServer.active) return;
            DraratixProjectileRules.Hit impact = DraratixProjectileRules.Hits[key];
            // Falls back to the victim's transform when it has no body.
            Vector3 position = CapturedVictim.body == null ? CapturedVictim.transform.position : CapturedVictim.body.corePosition;
            damageGroup.Damage(Owner.Body, CapturedVictim, key, Owner.Body.damage * (impact.damage / 12f), Owner.Body.RollCrit(), position, .5f, null);
            SourceDamage = damageGroup.CorrectedSourceDamage;
            SourceGrabHits++;
            if (key == 0x1F0D9A13u) SourceRepeatHits++;
            Swings++; Hits++;
            DraratixCombatEffects effects = Owner.GetComponent<DraratixCombatEffects>();
            if (effects != null) effects.Impact(position, transform.forward);
        }
    }

}
