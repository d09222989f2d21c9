/*
 * Loads a fixed binary weapon table once into static dictionaries of shots, per-model bone names
 * and timed actions, and derives a cached list of missile muzzles from the shots.
 * DraratixBurstMissile looks up its shot record and, on a server-side impact, damages an enemy
 * target and then spawns a DraratixBurstArea. The area steps its source envelope at 60 frames per
 * second, growing its radius and applying rate-limited damage to overlapping enemies, then
 * destroys itself when the envelope time runs out. DraratixTracerOriginProbe records where a
 * tracer starts and where its attachment point is, for comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
    /// <summary>
    /// Load must have filled these tables before Shots, Actions or ModelBones are read directly;
    /// only the muzzle list calls Load itself.
    /// </summary>
    public static class DraratixSourceWeapons {
        /// <summary>
        /// One projectile record from the table, stored under its unique key.
        /// </summary>
        public sealed class Shot {
            public uint key;
            public string bone;
            public int cost, kind;
            public float yaw, pitch, initialSpeed, finalSpeed, damage;
            public Vector3 offset;
        }
        /// <summary>
        /// Which fields are set depends on kind: 1 sets key and slot, 2 sets clip, start and rate,
        /// 3 sets rate, 4 sets args, and 5 sets slot. Load never fills nativeBind.
        /// </summary>
        public sealed class Event {
            public float time, start, rate; public int kind, slot; public uint key;
            public string clip; public uint[] args, nativeBind;
        }
        public sealed class Action { public string name; public float duration; public Event[] events; }
        public static readonly Dictionary<uint, Shot> Shots = new Dictionary<uint, Shot>();
        public static readonly Dictionary<string, Action> Actions = new Dictionary<string, Action>();
        public static readonly Dictionary<uint, Dictionary<uint, string>> ModelBones = new Dictionary<uint, Dictionary<uint, string>>();
        /// <summary>
        /// Missile muzzles: the first missile shot (kind 3) of each bone, in table order, with the x
        /// of its offset.
        /// </summary>
        public sealed class Muzzle { public string bone; public float X; }
        /// <summary>
        /// Built once on first access and then reused; Load is not called again after that.
        /// </summary>
        static List<Muzzle> vmMissileMuzzles;
        public static List<Muzzle> VMMissileMuzzles {
            get {
                if (vmMissileMuzzles != null) return vmMissileMuzzles;
                Load();
                var muzzles = new List<Muzzle>();
                // Keeps only the first kind-3 shot seen for each bone; for example, missile shots
                // on bones A, A and B give muzzles [A, B], with A's x taken from its first shot.
                foreach (var shot in Shots.Values)
                    if (shot.kind == 3 && !muzzles.Exists(m => m.bone == shot.bone)) muzzles.Add(new Muzzle { bone = shot.bone, X = shot.offset.x });
                return vmMissileMuzzles = muzzles;
            }
        }
        /// <summary>
        /// Returns the bone's position in the muzzle list, or -1 when that bone has no missile
        /// shot.
        /// </summary>
        public static int MissileVM(string bone) => VMMissileMuzzles.FindIndex(m => m.bone == bone);

        /// <summary>
        /// Reads a string stored as an Int32 byte length followed by that many UTF-8 bytes; lengths
        /// outside 0 to 256 are rejected as corrupt.
        /// </summary>
        private static string String(BinaryReader r) {
            int length = r.ReadInt32();
            if (length < 0 || length > 256) throw new InvalidDataException("Weapon string length");
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        /// <summary>
        /// Returns at once if shots are already loaded. The file is read strictly in order: magic,
        /// exactly 139 shots, exactly 4 model bindings, then 10 to 100 actions. Any count outside
        /// its range, an unknown event kind or leftover bytes throws InvalidDataException.
        /// </summary>
        public static void Load() {
            if (Shots.Count > 0) { return; }
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_weapon_runtime.bin")))) {
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWWEAP02") throw new InvalidDataException("Original weapon table magic");
                int count = r.ReadInt32();
                if (count != 139) throw new InvalidDataException("Original projectile count");
                for (int i = 0; i < count; i++) {
                    var s = new Shot {
                        key = r.ReadUInt32(),
                        bone = String(r),
                        cost = r.ReadInt32(),
                        kind = r.ReadInt32(),
                        yaw = r.ReadSingle(),
                        pitch = r.ReadSingle(),
                        offset = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        initialSpeed = r.ReadSingle(),
                        finalSpeed = r.ReadSingle(),
                        damage = r.ReadSingle()
                    };
                    // Dictionary.Add throws on a duplicate key, so a key repeated in the table
                    // fails the load.
                    Shots.Add(s.key, s);
                }
                int modelCount = r.ReadInt32();
                if (modelCount != 4) throw new InvalidDataException("Weapon model binding count");
                for (int i = 0; i < modelCount; i++) {
                    uint model = r.ReadUInt32();
                    int boneCount = r.ReadInt32();
                    if (boneCount < 1 || boneCount > 300) throw new InvalidDataException("Weapon bone binding count");
                    var bones = new Dictionary<uint, string>();
                    // Each model maps bone ids to names, with 1 to 300 bones per model.
                    for (int j = 0; j < boneCount; j++) bones.Add(r.ReadUInt32(), String(r));
                    ModelBones.Add(model, bones);
                }
                int actionCount = r.ReadInt32();
                if (actionCount < 10 || actionCount > 100) throw new InvalidDataException("Source weapon action count");
                for (int i = 0; i < actionCount; i++) {
                    var a = new Action { name = String(r), duration = r.ReadSingle() };
                    int events = r.ReadInt32();
                    if (events < 1 || events > 3000) throw new InvalidDataException("Source weapon event count");
                    a.events = new Event[events];
                    for (int j = 0; j < events; j++) {
                        var e = new Event { time = r.ReadSingle(), kind = r.ReadInt32() };
                        if (e.kind == 1) { e.key = r.ReadUInt32(); e.slot = r.ReadInt32();
                            // Shot events must refer to a shot that is already loaded, which is
                            // why the shot section is read before the actions.
                            if (!Shots.ContainsKey(e.key)) throw new InvalidDataException("Unknown source shot"); }
                        else if (e.kind == 2) { e.clip = String(r); e.start = r.ReadSingle(); e.rate = r.ReadSingle(); }
                        else if (e.kind == 3) e.rate = r.ReadSingle();
                        else if (e.kind == 4) {
                            int n = r.ReadInt32();
                            // Part events carry 6 to 8 unsigned arguments, read as a count
                            // followed by the values.
                            if (n < 6 || n > 8) throw new InvalidDataException("Source part args");
                            e.args = new uint[n]; for (int k = 0; k < n; k++) e.args[k] = r.ReadUInt32();
                        }
                        else if (e.kind == 5) e.slot = r.ReadInt32();
                        else throw new InvalidDataException("Source event kind");
                        a.events[j] = e;
                    }
                    Actions.Add(a.name, a);
                }
                // The whole stream must be used up; extra bytes mean the layout does not match and
                // the load fails.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Original weapon trailing data");
                // Runs only after every table has loaded without error.
                DraratixNativeBindData.Attach();
            }
        }
    }

    /// <summary>
    /// Missile projectile that applies a direct hit on contact with an enemy and always ends in a
    /// blast area; detonation happens at most once.
    /// </summary>
    public sealed class DraratixBurstMissile : MonoBehaviour, IProjectileImpactBehavior {
        /// <summary>
        /// Fallback shot for missiles spawned without a metadata key; it is read in Awake, so it
        /// must be set before the projectile is instantiated.
        /// </summary>
        public static DraratixSourceWeapons.Shot Pending;
        DraratixSourceWeapons.Shot source;
        ProjectileController controller;
        bool detonated;
        void Awake() {
            var metadata = GetComponent<DraratixProjectileMetadata>();
            // A SourceKey of zero means no key, so the static Pending shot is used; a non-zero key
            // must exist in Shots or the lookup throws.
            if (metadata != null && metadata.SourceKey != 0) {
                DraratixSourceWeapons.Load();
                source = DraratixSourceWeapons.Shots[metadata.SourceKey];
            }
            else source = Pending;
            controller = GetComponent<ProjectileController>();
        }
        /// <summary>
        /// Detonates where the missile currently is, without applying a direct hit.
        /// </summary>
        public void Expire() { Detonate(transform.position); }
        public void OnProjectileImpact(ProjectileImpactInfo info) {
            // Impacts are handled only on the server, and only once.
            if (!NetworkServer.active || detonated) return;
            var hurt = info.collider == null ? null : info.collider.GetComponent<HurtBox>();
            var owner = controller.owner;
            var body = owner == null ? null : owner.GetComponent<CharacterBody>();
            var damageInfo = GetComponent<ProjectileDamage>();
            var flight = GetComponent<DraratixMissileFlight>();
            // When the collider has no HurtBox, falls back to the main hurt box of a CharacterBody
            // found in its parents.
            if (hurt == null && info.collider != null) {
                var could = info.collider.GetComponentInParent<CharacterBody>();
                if (could != null) hurt = could.mainHurtBox;
            }
            var pilot = body == null ? null : body.GetComponent<DraratixPilot>();
            // Only while QA control is on, stores a text description of the contacted collider for
            // diagnostics.
            if (pilot != null && pilot.QAControlling) pilot.LastWarheadContact = info.collider == null ? "null" : info.collider.name + " layer=" + info.collider.gameObject.layer + " hurt=" + (hurt == null ? "null" : hurt.name);
            // Touching the owner's own health returns without detonating, so the missile keeps
            // flying.
            if (hurt != null && hurt.healthComponent != null && body != null && hurt.healthComponent == body.healthComponent) return;
            // Only enemy-team bodies take the direct hit; neutral or friendly contacts still fall
            // through to the detonation.
            if (hurt != null && hurt.healthComponent != null && body != null && hurt.healthComponent.body != null &&
                    TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(hurt.healthComponent.body.teamComponent.teamIndex)) {
                flight.Group.Damage(body, hurt.healthComponent,
                    DraratixProjectileRules.Rows[source.key].hit, damageInfo.damage, damageInfo.crit,
                    info.estimatedPointOfImpact, controller.procCoefficient, gameObject, controller.procChainMask);
                var ownerPilot = body.GetComponent<DraratixPilot>();
                if (ownerPilot != null) ownerPilot.AwakeningWarheadHits++;
            }
            // Every impact that is not the owner detonates at the estimated impact point.
            Detonate(info.estimatedPointOfImpact);
        }
        void Detonate(Vector3 position) {
            if (detonated) return;
            detonated = true;
            var owner = controller.owner;
            var body = owner == null ? null : owner.GetComponent<CharacterBody>();
            var flight = GetComponent<DraratixMissileFlight>();
            // The blast area needs an owner body for damage and team checks; without one the
            // projectile is simply destroyed.
            if (body != null) {
                var area = new GameObject("EvsaVel original awakening blast");
                area.transform.position = position;
                area.AddComponent<DraratixBurstArea>().Initialize(body, flight.Group, controller.procChainMask, source.key);
                var pilot = body.GetComponent<DraratixPilot>();
                if (pilot != null) pilot.AwakeningBlastZones++;
            }
            NetworkServer.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Expanding blast that evaluates damage once per 60 Hz envelope frame and destroys its
    /// GameObject once the envelope's time has passed.
    /// </summary>
    public sealed class DraratixBurstArea : MonoBehaviour {
        float born;
        CharacterBody owner;
        DraratixDamageGroup group;
        ProcChainMask chainMask;
        public DraratixBurstEnvelopes.Area SourceEnvelope;
        public float RadiusWorld {
            get {
                // Converts elapsed time into an envelope frame at 60 per second; for example, 0.5
                // s after spawn gives frame 30.
                int frame = Mathf.Max(0, Mathf.FloorToInt((Time.time - born) * 60f));
                return SourceEnvelope.Shape.Radius((uint)frame) * DraratixProjectileRules.WorldScale;
            }
        }
        /// <summary>
        /// Must be called right after the component is added, since it sets the owner, envelope and
        /// start time that the pulse relies on. A null damage group is replaced with a new one.
        /// </summary>
        public void Initialize(CharacterBody body, DraratixDamageGroup damageGroup, ProcChainMask mask = default, uint shot = 2457150432u) {
            SourceEnvelope = DraratixBurstEnvelopes.ForShot(shot);
            DraratixNetwork.PublishBlast(body, shot, transform.position);
            born = Time.time; chainMask = mask; owner = body; group = damageGroup ?? new DraratixDamageGroup();
            StartCoroutine(Pulse());
        }
        public int Evaluations;
        public int GatedContacts;
        /// <summary>
        /// Cap on how many damaging contacts one victim can receive from a single area.
        /// </summary>
        public const int CompatibilityContactLimit = 14;
        /// <summary>
        /// Fixed overlap buffer; colliders beyond the first 128 in one query are ignored.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[128];
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        public readonly List<int> DamageFrames = new List<int>();
        public readonly Dictionary<int, List<int>> VictimFrames = new Dictionary<int, List<int>>();
        private readonly List<EvsaVel.OriginalEffects.OriginalHitCooldown> cooldowns = new List<EvsaVel.OriginalEffects.OriginalHitCooldown>();
        private readonly Dictionary<HealthComponent, int> buckets = new Dictionary<HealthComponent, int>();
        /// <summary>
        /// Admits a hit unless the victim has already reached the contact cap. Victims are put into
        /// cooldown buckets of four in the order they are first seen, so the fifth new victim sees
        /// a count of 4 and goes to bucket 1. Each bucket's cooldown then applies the envelope's
        /// interval.
        /// </summary>
        bool Admit(HealthComponent hp) {
            List<int> contacts;
            if (VictimFrames.TryGetValue(hp.GetInstanceID(), out contacts) && contacts.Count >= CompatibilityContactLimit) return false;
            int bucket;
            if (!buckets.TryGetValue(hp, out bucket)) {
                bucket = buckets.Count / 4;
                buckets.Add(hp, bucket);
                while (cooldowns.Count <= bucket) cooldowns.Add(new EvsaVel.OriginalEffects.OriginalHitCooldown());
            }
            return cooldowns[bucket].Admit((uint)hp.GetInstanceID(), SourceEnvelope.Interval);
        }
        void Evaluate(int frame) {
            // Cooldowns advance once per evaluated frame, except the first one.
            if (frame > 0) foreach (var cooldown in cooldowns) cooldown.Tick();
            Evaluations++;
            var pilot = owner.GetComponent<DraratixPilot>();
            // These counters increase on every peer; the damage below runs only on the server.
            if (pilot != null) { pilot.AwakeningBlastEvaluations++; pilot.AwakeningBlastPulses++; }
            if (!NetworkServer.active) return;
            victims.Clear();
            float radius = SourceEnvelope.Shape.Radius((uint)frame) * DraratixProjectileRules.WorldScale;
            int count = Physics.OverlapSphereNonAlloc(transform.position, radius, overlaps, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++) {
                var hurt = overlaps[i].GetComponent<HurtBox>();
                var hp = hurt == null ? null : hurt.healthComponent;
                // Skips empty, self, dead and friendly-fire-blocked targets. The victims set also
                // stops a body with several hurt boxes from being hit twice in one frame.
                if (hp == null || hp == owner.healthComponent || !hp.alive || !FriendlyFireManager.ShouldDirectHitProceed(hp, owner.teamComponent.teamIndex) || !victims.Add(hp)) continue;
                if (!Admit(hp)) { GatedContacts++; continue; }
                // Damage scales the owner's damage by the hit row's value divided by 12; for
                // example, a row value of 24 deals twice the owner's damage.
                group.Damage(owner, hp, SourceEnvelope.Hit, owner.damage * (DraratixProjectileRules.Hits[SourceEnvelope.Hit].damage / 12f), owner.RollCrit(),
                    hurt.transform.position, 0.2f, gameObject, chainMask);
                DamageFrames.Add(frame);
                List<int> frames;
                int victim = hp.GetInstanceID();
                if (!VictimFrames.TryGetValue(victim, out frames)) { frames = new List<int>(); VictimFrames.Add(victim, frames); }
                frames.Add(frame);
                if (pilot != null) pilot.AwakeningBlastHits++;
            }
        }
        IEnumerator Pulse() {
            var effects = owner == null ? null : owner.GetComponent<DraratixCombatEffects>();
            if (effects != null) {
                effects.BlastPulses++;
                gameObject.AddComponent<DraratixPersistentBlast>().Initialize(owner, SourceEnvelope);
            }
            int frame = 0;
            // Runs while the owner lives and frames remain. Each tick it evaluates every frame up
            // to the one due now, so at 30 fps two frames are processed per tick.
            while (owner != null && owner.healthComponent.alive && frame < SourceEnvelope.Shape.Frames) {
                // The due frame is clamped to the last envelope frame, so no frame past the end is
                // ever evaluated.
                int due = Mathf.Min(SourceEnvelope.Shape.Frames - 1,
                    Mathf.Max(0, Mathf.FloorToInt((Time.time - born) * 60f)));
                while (frame <= due) {
                    Evaluate(frame);
                    frame++;
                }
                if (frame < SourceEnvelope.Shape.Frames) yield return null;
            }
            // Waits out the rest of the envelope's duration before destroying the object,
            // including when the loop ended early because the owner died.
            float remaining = SourceEnvelope.Seconds - (Time.time - born);
            if (remaining > 0f) yield return new WaitForSeconds(remaining);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The high execution order makes this Start run after most other components' Start, so the
    /// Tracer has had its own Start before its private start position is read.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class DraratixTracerOriginProbe : MonoBehaviour {
        public Vector3 start, attachment;
        public bool captured;
        void Start() {
            var tracer = GetComponent<Tracer>();
            // Reads Tracer's non-public startPos by reflection, so this depends on that field's
            // name and type staying the same.
            var field = typeof(Tracer).GetField("startPos", BindingFlags.Instance | BindingFlags.NonPublic);
            var effect = GetComponent<EffectComponent>();
            Transform source = effect.effectData.ResolveChildLocatorTransformReference();
            start = (Vector3)field.GetValue(tracer);
            // Uses the child-locator transform when it resolves, otherwise falls back to the
            // effect data's start point.
            attachment = source != null ? source.position : effect.effectData.start;
            captured = true;
        }
    }
}
