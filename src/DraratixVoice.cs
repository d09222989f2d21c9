/*
 * Plays the local player's pilot voice lines through the Ak sound engine on a child emitter
 * object. A coroutine waits until the pilot body belongs to the first local user, then registers
 * the emitter, subscribes to the global death event and cues a spawn or respawn line. Each
 * LateUpdate keeps the emitter positioned, ends clips at their estimated length and turns health
 * drops and state changes into cues, while Cue arbitrates by rank, cooldown and a per-category
 * round-robin. On the pilot's death a DraratixVoiceTail takes over the emitter so the death line
 * can finish; both components pair DraratixVoiceAssets Acquire with Release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
    public sealed class DraratixVoice : MonoBehaviour {
        private DraratixPilot pilot;
        private GameObject emitter;
        private uint playing;
        private float until;
        private float cooldown;
        private int priority;
        private bool acquired;
        private bool dead;
        private float previousHealth;
        public bool SuppressContextEvents;
        private bool contextReady;
        private bool wasAwakened;
        private bool wasFull;
        private bool wasLow;
        private bool spawnPending;
        private string spawnCategory = "spawn";
        private CharacterBody previousTarget;
        private float nextLock;
        private float nextKill;
        private float lastActionAt = -10f;
        private string lastActionTag;
        private string ambient;
        private int ambientRank;
        private float ambientUntil;
        public static int ActualDeathHooks;
        /// <summary>Playing ID stored when the actual death clip starts.</summary>
        public static uint LastDeathPlaying;
        public bool Ready;
        public int Starts;
        public int Ends;
        public uint Playing { get { return playing; } }
        public int PlayPosition {
            get {
                if (playing == 0) return -1;
                int position;
                AKRESULT result = AkSoundEngine.GetSourcePlayPosition(playing, out position, true);
                LastQuery = result.ToString();
                return result == AKRESULT.AK_Success ? position : -1;
            }
        }
        public bool Silent { get { return playing == 0; } }
        public int Suppressed, Interrupts, PositionUpdates;
        private readonly Dictionary<string, int> next = new Dictionary<string, int>();
        public string LastCategory, LastName;
        public string LastQuery = "";
        public readonly Dictionary<string, int> CategoryStarts = new Dictionary<string, int>();
        private static readonly Dictionary<int, WeakReference> seenMasters = new Dictionary<int, WeakReference>();

        /// <summary>
        /// A body without authority ends the coroutine with Ready false and nothing acquired, so
        /// OnDestroy releases nothing; otherwise it waits for the pilot visual and for Own to hold
        /// before acquiring assets and registering the emitter.
        /// </summary>
        private IEnumerator Start() {
            pilot = GetComponent<DraratixPilot>();
            yield return null;
            while (pilot.Body == null) yield return null;
            if (!pilot.Body.hasEffectiveAuthority) yield break;
            while (pilot.Visual == null || !pilot.Visual.PilotReady) yield return null;
            while (!Own()) yield return null;
            DraratixVoiceAssets.Acquire();
            acquired = true;
            emitter = new GameObject("DraratixOriginalPilotVoice");
            emitter.transform.SetParent(transform, false);
            if (AkSoundEngine.RegisterGameObj(emitter, "DraratixOriginalPilotVoice") != AKRESULT.AK_Success)
                throw new System.IO.InvalidDataException("Voice emitter registration");
            previousHealth = pilot.Body.healthComponent.combinedHealth;
            GlobalEventManager.onCharacterDeathGlobal += Death;
            Ready = true;
            var master = pilot.Body.master;
            if (master != null) {
                int id = master.GetInstanceID();
                WeakReference old;
                // A master whose instance ID maps to a live weak reference to the same object has
                // spawned before and gets respawn; clearing past 128 entries bounds the map.
                spawnCategory = seenMasters.TryGetValue(id, out old) && old.Target == master ? "respawn" : "spawn";
                if (seenMasters.Count > 128) seenMasters.Clear();
                seenMasters[id] = new WeakReference(master);
            }
            ResetContext();
            // A spawn cue that fails is retried from LateUpdate while spawnPending holds.
            spawnPending = !Cue(spawnCategory, rank: 10);

        }

        private bool Own() {
            var local = LocalUserManager.GetFirstLocalUser();
            return pilot != null && pilot.Body != null && pilot.Body.hasEffectiveAuthority &&
                local != null && local.cachedBody == pilot.Body;
        }

        /// <summary>
        /// Counts end-of-event callbacks atomically on the instance passed as cookie.
        /// </summary>
        private static void Callback(object cookie, AkCallbackType type, AkCallbackInfo info) {
            var self = cookie as DraratixVoice;
            if (self != null && type == AkCallbackType.AK_EndOfEvent)
                System.Threading.Interlocked.Increment(ref self.Ends);
        }

        /// <summary>
        /// Unless forced, a cue is suppressed while the cooldown or current clip runs and its rank
        /// does not exceed the current priority; a higher rank interrupts. Example: after a rank 60
        /// damage line, a rank 5 lock cue is suppressed, while a rank 70 low_health cue silences it
        /// and plays. Forcing skips only this test, not the gates above it.
        /// </summary>
        public bool Cue(string category, int rank = 10, bool force = false) {
            if (!Ready || !isActiveAndEnabled || !Own() || Time.timeScale <= 0 ||
                DraratixVoiceAssets.Volume <= 0 || emitter == null) return false;
            List<DraratixVoiceAssets.Clip> clips;
            if (!DraratixVoiceAssets.Groups.TryGetValue(category, out clips)) return false;
            if (!force && ((Time.time < cooldown && rank <= priority) ||
                (playing != 0 && Time.time < until && rank <= priority))) {
                Suppressed++;
                return false;
            }
            if (playing != 0) { Interrupts++; Silence(); }
            int value;
            next.TryGetValue(category, out value);
            // Round-robin per category; the counter advances even when posting then fails.
            var selected = clips[value % clips.Count];
            next[category] = value + 1;
            AkSoundEngine.SetObjectPosition(emitter, emitter.transform);
            playing = AkSoundEngine.PostEvent(selected.id, emitter,
                (uint)(AkCallbackType.AK_EndOfEvent | AkCallbackType.AK_EnableGetSourcePlayPosition), Callback, this);
            if (playing == 0) return false;
            priority = rank;
            until = Time.time + selected.Duration + 0.05f;
            // until adds 50 ms to the clip length; ranks of 60 or more get a 0.1 s cooldown,
            // others 0.6 s.
            cooldown = Time.time + (rank >= 60 ? 0.10f : 0.60f);
            LastCategory = category; LastName = selected.name;
            Starts++;
            int categoryCount;
            CategoryStarts.TryGetValue(category, out categoryCount);
            CategoryStarts[category] = categoryCount + 1;
            return true;
        }

        /// <summary>
        /// Resets playback state either way; without native audio it skips the engine call,
        /// otherwise it stops the clip with a 30 ms fade.
        /// </summary>
        public void Silence() {
            if (!DraratixRuntimeFiles.NativeAudioAvailable) {
                playing = 0; until = cooldown = 0; priority = 0;
                return;
            }
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 30);
            playing = 0; until = cooldown = 0; priority = 0;
        }
        public bool ActionCue(string category, string action, int rank) {
            // Forces the cue when the action tag differs from the last played one, over 0.12 s
            // have passed, and rank is at least 20 and the current priority.
            bool force = action != lastActionTag && Time.time - lastActionAt > 0.12f && rank >= priority && rank >= 20;
            bool played = Cue(category, rank, force);
            if (played) { lastActionTag = action; lastActionAt = Time.time; }
            return played;
        }
        /// <summary>
        /// Snapshots state so only changes after this point trigger cues, and drops any queued
        /// ambient line.
        /// </summary>
        public void ResetContext() {
            ambient = null; contextReady = true;
            wasAwakened = pilot.Awakened;
            wasFull = pilot.AwakeningGauge >= 100;
            wasLow = pilot.Body.healthComponent.combinedHealthFraction <= 0.25f;
            previousTarget = pilot.TargetLock == null ? null : pilot.TargetLock.Target;
        }
        private void QueueAmbient(string category, int rank) {
            // Keeps the higher-or-equal rank line and restarts its 2.5 s expiry.
            if (ambient == null || rank >= ambientRank) { ambient = category; ambientRank = rank; ambientUntil = Time.time + 2.5f; }
        }
        /// <summary>
        /// Edge-triggered: cues fire on awakening ending, the gauge reaching 100 outside awakening,
        /// and health crossing down to 25 percent. While SuppressContextEvents holds, each frame
        /// re-snapshots, so changes during suppression never fire. Ambient lines wait until no clip
        /// runs and the cooldown is over, and drop after expiry or, for lock, when the target is
        /// lost.
        /// </summary>
        private void ContextEvents() {
            if (SuppressContextEvents) { ResetContext(); return; }
            if (!contextReady) ResetContext();
            bool awakened = pilot.Awakened;
            bool full = pilot.AwakeningGauge >= 100;
            bool low = pilot.Body.healthComponent.combinedHealthFraction <= 0.25f;
            if (wasAwakened && !awakened) Cue("awakening_end", 40);
            if (!awakened && full && !wasFull) Cue("awakening_full", 35);
            if (low && !wasLow) Cue("low_health", 70);
            CharacterBody target = pilot.TargetLock == null ? null : pilot.TargetLock.Target;
            // A new non-null target queues a rank 5 lock line at most every 3 s.
            if (target != previousTarget && target != null && Time.time >= nextLock) { QueueAmbient("lock", 5); nextLock = Time.time + 3; }
            previousTarget = target;
            wasAwakened = awakened; wasFull = full; wasLow = low;
            if (ambient == null) return;
            if (Time.time > ambientUntil || (ambient == "lock" && target == null)) { ambient = null; return; }
            if (Time.time >= until && Time.time >= cooldown && Cue(ambient, ambientRank)) ambient = null;
        }

        private void Death(DamageReport report) {
            if (!Ready || report == null) return;
            // A kill by this pilot queues a destroy line at most every 3 s.
            if (report.attackerBody == pilot.Body && report.victimBody != pilot.Body && Own() &&
                !SuppressContextEvents && Time.time >= nextKill) {
                QueueAmbient("destroy", 15); nextKill = Time.time + 3;
            }
            if (dead || report.victimBody != pilot.Body || !Own()) return;
            dead = true;
            if (Cue("death", 100, force: true)) {
                ActualDeathHooks++;
                LastDeathPlaying = playing;
            }
            // Hands the playing clip to a DraratixVoiceTail on the emitter, detached at its world
            // position so it outlives the pilot. The extra Acquire pairs with the tail's Release,
            // and clearing playing and emitter keeps Silence and OnDestroy here from stopping or
            // unregistering it; the tail runs on real time for the clip's remaining length, at
            // least 0.1 s.
            if (playing != 0 && emitter != null) {
                DraratixVoiceAssets.Acquire();
                var tail = emitter.AddComponent<DraratixVoiceTail>();
                tail.Playing = playing;
                tail.Until = Time.realtimeSinceStartup + Mathf.Max(0.1f, until - Time.time);
                emitter.transform.SetParent(null, true);
                playing = 0;
                emitter = null;
            }
        }

        private void LateUpdate() {
            if (!Ready) return;
            // Losing ownership or pausing silences every frame.
            if (!Own() || Time.timeScale <= 0) { Silence(); return; }
            if (emitter != null) {
                AkSoundEngine.SetObjectPosition(emitter, emitter.transform);
                PositionUpdates++;
            }
            // Ends the clip without fade once its estimated length has passed.
            if (playing != 0 && Time.time >= until) { AkSoundEngine.StopPlayingID(playing, 0); playing = 0; }
            if (dead || pilot.Body.healthComponent == null) return;
            if (spawnPending && !SuppressContextEvents) spawnPending = !Cue(spawnCategory, 10);
            float health = pilot.Body.healthComponent.combinedHealth;
            // Any drop over 0.01 in combined health cues a damage line.
            if (health < previousHealth - 0.01f) Cue("damage", 60);
            previousHealth = health;
            ContextEvents();
        }
        private void OnDisable() { Silence(); }
        private void OnDestroy() {
            GlobalEventManager.onCharacterDeathGlobal -= Death;
            Silence();
            if (emitter != null) {
                if (DraratixRuntimeFiles.NativeAudioAvailable) AkSoundEngine.UnregisterGameObj(emitter);
                UnityEngine.Object.Destroy(emitter);
            }
            Ready = false;
            // Releases assets only if Start acquired them.
            if (acquired) { acquired = false; DraratixVoiceAssets.Release(); }
        }
    }

    /// <summary>
    /// Keeps a detached emitter alive until its clip ends, then stops the clip, unregisters the
    /// emitter and releases the assets held for it.
    /// </summary>
    public sealed class DraratixVoiceTail : MonoBehaviour {
        public uint Playing;
        public float Until;
        private void Update() {
            var local = LocalUserManager.GetFirstLocalUser();
            // Also ends early when the game is paused or the local user's body has no
            // DraratixPilot.
            if (Time.realtimeSinceStartup >= Until || Time.timeScale <= 0 ||
                (local != null && local.cachedBody != null &&
                 local.cachedBody.GetComponent<DraratixPilot>() == null))
                UnityEngine.Object.Destroy(gameObject);
        }
        private void OnDestroy() {
            if (DraratixRuntimeFiles.NativeAudioAvailable) {
                if (Playing != 0) AkSoundEngine.StopPlayingID(Playing, 0);
                AkSoundEngine.UnregisterGameObj(gameObject);
            }
            DraratixVoiceAssets.Release();
        }
    }
}
