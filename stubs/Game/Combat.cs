// Stand-in for the host game (RoR2, RoR2.Projectile): damage, attacks, projectiles, effects and the global combat events.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        Stun1s = 1u << 5,
        BypassBlock = 1u << 6,
        DoT = 1u << 10,
        FallDamage = 1u << 11,
        VoidDeath = 1u << 15
    }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8
    }

    [Serializable]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => (int)damageType ^ ((int)damageSource << 24);
    }

    public enum DamageColorIndex : byte
    {
        Default
    }

    public enum ProcType
    {
        Behemoth,
        BounceNearby,
        ChainLightning,
        Missile,
        LightningStrikeOnHit,
        BleedOnHit
    }

    [Serializable]
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;

        public void AddProc(ProcType procType) => mask |= 1UL << (int)procType;
        public bool HasProc(ProcType procType) => (mask & (1UL << (int)procType)) != 0;
        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => mask.GetHashCode();
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;
        public readonly DamageTypeCombo damageType;

        internal DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            damageType = damageInfo != null ? damageInfo.damageType : default(DamageTypeCombo);
            victimBody = victim != null ? victim.body : null;
            attacker = damageInfo != null ? damageInfo.attacker : null;
            attackerBody = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager _instance;

        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerDamageDealt;

        public static GlobalEventManager instance
        {
            get
            {
                if (_instance == null)
                {
                    var holder = new GameObject("GlobalEventManager");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        void Awake()
        {
            if (_instance == null) _instance = this;
        }

        internal static void RaiseDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
        }

        internal static void RaiseCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
        }

        public bool IsImmuneToFallDamage(CharacterBody body)
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { body }, out object r)) return (bool)r;
            return body == null || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
        }

        public void OnCharacterHitGround(CharacterBody characterBody, Vector3 impactVelocity)
        {
            if (characterBody == null) return;
            float speed = -impactVelocity.y;
            if (speed <= 38f || IsImmuneToFallDamage(characterBody)) return;
            var health = characterBody.healthComponent;
            if (health == null) return;
            float fraction = Mathf.Clamp01((speed - 38f) / 23f) * 0.6f;
            health.TakeDamage(new DamageInfo
            {
                damage = health.fullCombinedHealth * fraction,
                position = characterBody.footPosition,
                damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.FallDamage,
                procCoefficient = 0f
            });
        }

        /// <summary>
        /// Only the bleed item is handled here. The game's OnHitEnemy also applies many other
        /// on-hit item effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || victim == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f || damageInfo.attacker == null) return;
            var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            var inventory = attacker != null ? attacker.inventory : null;
            if (inventory == null) return;
            int bleed = inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
            if (bleed > 0 && !damageInfo.procChainMask.HasProc(ProcType.BleedOnHit) && Util.CheckRoll(10f * bleed * damageInfo.procCoefficient, attacker.master))
            {
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient, 1f);
            }
        }

        /// <summary>
        /// The body is empty in this stub. The game's OnHitAll applies hit-anywhere item effects,
        /// such as Behemoth's explosion.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet
        }

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float damage = 1f;
        public float force;
        public bool isCrit;
        public float maxDistance = 200f;
        public float minSpread;
        public float maxSpread;
        public float radius;
        public uint bulletCount = 1;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public string muzzleName = "";
        public GameObject tracerEffectPrefab;

        /// <summary>
        /// This stub ignores minSpread and maxSpread. Every bullet follows the same line from
        /// origin, and a body counts as hit when its core position lies within radius plus its fit
        /// radius of that line. The game spreads bullets and finds hurtboxes with physics casts.
        /// </summary>
        public void Fire()
        {
            var ownerBody = owner != null ? owner.GetComponent<CharacterBody>() : null;
            TeamIndex team = ownerBody != null && ownerBody.teamComponent != null ? ownerBody.teamComponent.teamIndex : TeamIndex.None;
            Vector3 direction = aimVector.sqrMagnitude > 1e-8f ? aimVector.normalized : Vector3.forward;
            Vector3 start = MuzzlePosition() ?? origin;
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++)
            {
                float limit = maxDistance;
                if (Physics.Raycast(origin, direction, out RaycastHit wall, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) limit = wall.distance;
                CharacterBody victim = null;
                float best = limit;
                foreach (var body in CharacterBody.readOnlyInstancesList)
                {
                    if (body == null || body == ownerBody || body.healthComponent == null || !body.healthComponent.alive) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(body.healthComponent, team)) continue;
                    Vector3 offset = body.corePosition - origin;
                    float along = Vector3.Dot(offset, direction);
                    if (along < 0f || along > best) continue;
                    float miss = (offset - direction * along).magnitude;
                    if (miss > radius + body.bestFitActualRadius) continue;
                    best = along;
                    victim = body;
                }
                Vector3 end = origin + direction * best;
                if (victim != null)
                {
                    float scale = falloffModel == FalloffModel.None ? 1f : falloffModel == FalloffModel.DefaultBullet ? Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, best)) : Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(25f, 60f, best));
                    var info = new DamageInfo
                    {
                        attacker = owner,
                        inflictor = weapon != null ? weapon : owner,
                        damage = damage * scale,
                        crit = isCrit,
                        force = direction * force * scale,
                        position = end,
                        procChainMask = procChainMask,
                        procCoefficient = procCoefficient,
                        damageType = damageType
                    };
                    victim.healthComponent.TakeDamage(info);
                    GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
                }
                if (tracerEffectPrefab != null) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = start }, false);
            }
        }

        Vector3? MuzzlePosition()
        {
            if (string.IsNullOrEmpty(muzzleName) || weapon == null) return null;
            var locator = weapon.GetComponent<ModelLocator>();
            var model = locator != null ? locator.modelTransform : weapon.transform;
            var child = model != null ? model.GetComponent<ChildLocator>() : null;
            var muzzle = child != null ? child.FindChild(muzzleName) : null;
            return muzzle != null ? muzzle.position : (Vector3?)null;
        }
    }

    public static class MissileUtils
    {
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, Vector3 initialDirection, float force, bool addMissileProc)
        {
            if (projectilePrefab == null) return;
            int extra = attackerBody != null && attackerBody.inventory != null ? attackerBody.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile) : 0;
            float damage = extra > 1 ? missileDamage * (1f + 0.5f * (extra - 1)) : missileDamage;
            var mask = procChainMask;
            if (addMissileProc) mask.AddProc(ProcType.Missile);
            Vector3 direction = initialDirection.sqrMagnitude > 1e-8f ? initialDirection.normalized : Vector3.up;
            var info = new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                position = position,
                rotation = Util.QuaternionSafeLookRotation(direction),
                procChainMask = mask,
                target = victim,
                owner = attackerBody != null ? attackerBody.gameObject : null,
                damage = damage,
                crit = isCrit,
                force = force
            };
            ProjectileManager.instance.FireProjectile(info);
            if (extra <= 0) return;
            Vector3 axis = Vector3.Cross(direction, Vector3.up);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
            foreach (float angle in new[] { 45f, -45f })
            {
                info.rotation = Util.QuaternionSafeLookRotation(Quaternion.AngleAxis(angle, axis) * direction);
                ProjectileManager.instance.FireProjectile(info);
            }
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        internal GameObject rootObject;
        internal short modelChildIndex = -1;

        public void SetChildLocatorTransformReference(GameObject rootObject, int childIndex)
        {
            this.rootObject = rootObject;
            modelChildIndex = (short)childIndex;
        }

        public Transform ResolveChildLocatorTransformReference()
        {
            if (rootObject == null) return null;
            if (modelChildIndex >= 0)
            {
                var locator = rootObject.GetComponent<ModelLocator>();
                var model = locator != null ? locator.modelTransform : rootObject.transform;
                var child = model != null ? model.GetComponent<ChildLocator>() : null;
                var found = child != null ? child.FindChild(modelChildIndex) : null;
                if (found != null) return found;
            }
            return rootObject.transform;
        }

        internal EffectData Clone()
        {
            return (EffectData)MemberwiseClone();
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    internal static class EffectManager
    {
        /// <summary>
        /// The transmit flag is ignored and the effect is only spawned locally. The game sends
        /// transmitted effects over the network.
        /// </summary>
        internal static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null || effectData == null) return;
            var instance = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component != null) component.effectData = effectData.Clone();
        }
    }

    public class Tracer : MonoBehaviour
    {
        public float speed = 1000f;
        internal float length = 20f;
        Vector3 startPos;
        Vector3 endPos;
        float distanceTraveled;
        float totalDistance;
        bool _startCalled;

        void Start()
        {
            var effect = GetComponent<EffectComponent>();
            var data = effect != null ? effect.effectData : null;
            if (data != null)
            {
                var source = data.ResolveChildLocatorTransformReference();
                startPos = source != null && data.rootObject != null ? source.position : data.start;
                endPos = data.origin;
            }
            else
            {
                startPos = transform.position;
                endPos = transform.position;
            }
            totalDistance = Vector3.Distance(startPos, endPos);
            transform.position = startPos;
            _startCalled = true;
        }

        void Update()
        {
            if (!_startCalled) return;
            distanceTraveled += speed * Time.deltaTime;
            if (totalDistance > 0f) transform.position = Vector3.Lerp(startPos, endPos, Mathf.Clamp01(distanceTraveled / totalDistance));
            if (speed > 0f && distanceTraveled >= totalDistance + length) Destroy(gameObject);
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerIndex(int layer)
        {
            intVal = layer;
        }

        public LayerMask mask => (LayerMask)(intVal >= 0 ? 1 << intVal : 0);

        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(12);
        internal static readonly LayerIndex projectile = new LayerIndex(14);
    }

    public static class Util
    {
        static readonly System.Random random = new System.Random(1);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        /// <summary>
        /// The luck argument and the master are ignored here. The game rolls extra times when luck
        /// is nonzero, and its master overload uses that master's luck. Rolls here all come from
        /// one generator seeded with 1, so the sequence of results repeats on every run.
        /// </summary>
        internal static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return random.NextDouble() * 100.0 < percentChance;
        }

        internal static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, 0f, master);
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public ProcChainMask procChainMask;
        /// <summary>
        /// ProjectileManager here never reads this value. The game applies a positive speedOverride
        /// to the spawned projectile's speed.
        /// </summary>
        public float speedOverride { get; set; }
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        internal int catalogIndex = -1;
        public TeamIndex teamIndex = TeamIndex.None;

        public event Action<ProjectileController> onInitialized;

        internal void RaiseInitialized()
        {
            onInitialized?.Invoke(this);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageTypeCombo damageType;
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    public class MissileController : MonoBehaviour
    {
        public float maxVelocity = 25f;
        public float acceleration = 3f;
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        bool alive = true;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            var box = impactInfo.collider != null ? impactInfo.collider.GetComponent<HurtBox>() : null;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (box != null && box.healthComponent != null && damage != null)
            {
                TeamIndex team = controller != null ? controller.teamIndex : TeamIndex.None;
                if (!FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, team)) return;
                var info = new DamageInfo
                {
                    attacker = controller != null ? controller.owner : null,
                    inflictor = gameObject,
                    damage = damage.damage,
                    crit = damage.crit,
                    force = transform.forward * damage.force,
                    position = impactInfo.estimatedPointOfImpact,
                    procChainMask = controller != null ? controller.procChainMask : default(ProcChainMask),
                    procCoefficient = controller != null ? controller.procCoefficient : 1f,
                    damageType = damage.damageType
                };
                box.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, box.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, box.healthComponent.gameObject);
            }
            else return;
            alive = false;
            Destroy(gameObject);
        }
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;
        ushort nextPredictionId;

        public static ProjectileManager instance
        {
            get
            {
                if (_instance == null)
                {
                    var holder = new GameObject("ProjectileManager");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<ProjectileManager>();
                }
                return _instance;
            }
        }

        void Awake()
        {
            if (_instance == null) _instance = this;
        }

        /// <summary>
        /// This stub always spawns the projectile directly. In the game, a call made on a client is
        /// sent to the server instead.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            FireProjectileServer(fireProjectileInfo, null, ++nextPredictionId, 0.0);
        }

        /// <summary>
        /// clientAuthorityOwner, predictionId and fastForwardTime are ignored here. The game uses
        /// them for client prediction and to advance the projectile by the fast-forward time.
        /// </summary>
        public GameObject FireProjectileServer(FireProjectileInfo fireProjectileInfo, GameObject clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            if (fireProjectileInfo.projectilePrefab == null) return null;
            var instance = UnityEngine.Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            instance.SetActive(true);
            var controller = instance.GetComponent<ProjectileController>();
            if (controller == null) return instance;
            InitializeProjectile(controller, fireProjectileInfo);
            return instance;
        }

        public static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            if (projectileController == null) return;
            var go = projectileController.gameObject;
            projectileController.owner = fireProjectileInfo.owner;
            projectileController.procChainMask = fireProjectileInfo.procChainMask;
            var ownerTeam = fireProjectileInfo.owner != null ? fireProjectileInfo.owner.GetComponent<TeamComponent>() : null;
            projectileController.teamIndex = ownerTeam != null ? ownerTeam.teamIndex : TeamIndex.None;
            go.transform.SetPositionAndRotation(fireProjectileInfo.position, fireProjectileInfo.rotation);
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                damage.damage = fireProjectileInfo.damage;
                damage.force = fireProjectileInfo.force;
                damage.crit = fireProjectileInfo.crit;
            }
            var targeting = go.GetComponent<ProjectileTargetComponent>();
            if (targeting != null && fireProjectileInfo.target != null) targeting.target = fireProjectileInfo.target.transform;
            projectileController.RaiseInitialized();
        }
    }

    public static class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        internal static void Register(GameObject prefab)
        {
            if (prefab == null || prefabs.Contains(prefab)) return;
            var controller = prefab.GetComponent<ProjectileController>();
            if (controller != null) controller.catalogIndex = prefabs.Count;
            prefabs.Add(prefab);
        }

        public static int GetProjectileIndex(GameObject projectileObject)
        {
            if (projectileObject == null) return -1;
            var controller = projectileObject.GetComponent<ProjectileController>();
            if (controller != null && controller.catalogIndex >= 0) return controller.catalogIndex;
            return prefabs.IndexOf(projectileObject);
        }
    }
}
