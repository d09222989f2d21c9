// Stand-in for the host game (RoR2): bodies, masters, health, motion, input, teams and inventory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1
        }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);

        public string baseNameToken = "";
        public string subtitleNameToken = "";
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public bool rootMotionInMainState;
        public bool isPlayerControlled;
        internal float bestFitRadius = 0.5f;
        public float baseMaxHealth = 110f, levelMaxHealth = 33f;
        public float baseRegen = 1f, baseMoveSpeed = 7f, baseJumpPower = 15f, baseDamage = 12f;
        internal float levelRegen = 0.2f, levelMoveSpeed, levelJumpPower, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public float level = 1f;
        public GameObject currentVehicle;
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity id ? id.netId : NetworkInstanceId.Invalid;
        public CharacterMaster master;
        internal bool authorityOverride = true;

        sealed class BuffState
        {
            public CharacterBody owner;
            public readonly Dictionary<BuffDef, int> counts = new Dictionary<BuffDef, int>();
            public readonly List<KeyValuePair<BuffDef, float>> timed = new List<KeyValuePair<BuffDef, float>>();
        }

        // A clone copies this reference from its original, so the owner check gives each body its own buffs.
        BuffState buffState;
        Dictionary<BuffDef, int> buffs => State.counts;
        List<KeyValuePair<BuffDef, float>> timedBuffs => State.timed;

        BuffState State
        {
            get
            {
                if (buffState == null || !ReferenceEquals(buffState.owner, this)) buffState = new BuffState { owner = this };
                return buffState;
            }
        }
        bool statsReady;
        float _maxHealth, _regen, _moveSpeed, _jumpPower, _damage, _attackSpeed, _crit, _armor;

        public float maxHealth { get { EnsureStats(); return _maxHealth; } }
        internal float regen { get { EnsureStats(); return _regen; } }
        public float moveSpeed { get { EnsureStats(); return _moveSpeed; } }
        internal float jumpPower { get { EnsureStats(); return _jumpPower; } }
        public float damage { get { EnsureStats(); return _damage; } }
        public float attackSpeed { get { EnsureStats(); return _attackSpeed; } }
        public float crit { get { EnsureStats(); return _crit; } }
        internal float armor { get { EnsureStats(); return _armor; } }
        public float bestFitActualRadius => bestFitRadius;
        /// <summary>
        /// Authority here comes from a settable field that starts true, so every body behaves as if
        /// it owns itself. In the game, this property reflects network authority.
        /// </summary>
        public bool hasEffectiveAuthority => authorityOverride;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();
        public Inventory inventory => master != null ? master.inventory : GetComponent<Inventory>();

        public Vector3 corePosition
        {
            get
            {
                var box = GetComponentInChildren<HurtBox>();
                return box != null && box.transform != transform ? box.transform.position : transform.position + Vector3.up * bestFitRadius;
            }
        }

        public Vector3 footPosition => characterMotor != null ? transform.position - Vector3.up * characterMotor.capsuleHeight * 0.5f : transform.position;

        void OnEnable()
        {
            if (!instances.Contains(this)) instances.Add(this);
        }

        void OnDisable()
        {
            instances.Remove(this);
        }

        void OnDestroy()
        {
            instances.Remove(this);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var entry = timedBuffs[i];
                float left = entry.Value - Time.fixedDeltaTime;
                if (left > 0f) timedBuffs[i] = new KeyValuePair<BuffDef, float>(entry.Key, left);
                else
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(entry.Key);
                }
            }
            var health = healthComponent;
            if (health != null && health.alive && regen > 0f) health.Heal(regen * Time.fixedDeltaTime, default(ProcChainMask), false);
        }

        void EnsureStats()
        {
            if (!statsReady) RecalculateStats();
        }

        /// <summary>
        /// In this stub, stats come only from the base and per-level values plus Syringe, which
        /// adds 15 percent attack speed per stack. The game's recalculation also takes in many
        /// other items and buffs. Example: level 3 with 110 base and 33 per level gives 110 + 33 ×
        /// 2 = 176 max health, and 2 Syringes turn an attack speed of 1 into 1.3.
        /// </summary>
        public void RecalculateStats()
        {
            statsReady = true;
            float lv = Mathf.Max(0f, level - 1f);
            var inv = inventory;
            int syringe = inv != null ? inv.GetItemCountEffective(RoR2Content.Items.Syringe) : 0;
            float oldMax = _maxHealth;
            _maxHealth = baseMaxHealth + levelMaxHealth * lv;
            _regen = baseRegen + levelRegen * lv;
            _moveSpeed = baseMoveSpeed + levelMoveSpeed * lv;
            _jumpPower = baseJumpPower + levelJumpPower * lv;
            _damage = baseDamage + levelDamage * lv;
            _attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + 0.15f * syringe);
            _crit = baseCrit + levelCrit * lv;
            _armor = baseArmor + levelArmor * lv;
            var health = healthComponent;
            if (health != null)
            {
                if (oldMax > 0f && _maxHealth > oldMax) health.health += _maxHealth - oldMax;
                health.health = Mathf.Min(health.health, _maxHealth);
            }
            var skills = skillLocator;
            if (skills != null) skills.RecalculateSkills(inv);
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef == null) return;
            buffs.TryGetValue(buffDef, out int count);
            buffs[buffDef] = buffDef.canStack || count == 0 ? count + 1 : count;
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef == null || !buffs.TryGetValue(buffDef, out int count)) return;
            if (count <= 1) buffs.Remove(buffDef);
            else buffs[buffDef] = count - 1;
        }

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef != null && buffs.TryGetValue(buffDef, out int count) ? count : 0;
        }

        public bool RollCrit()
        {
            return Util.CheckRoll(crit, master);
        }

        internal void SetBodyStateToPreferredInitialState()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine != null && preferredInitialStateType.stateType != null) machine.SetState(EntityStateCatalog.InstantiateState(preferredInitialStateType));
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public bool preventGameOver = true;
        public TeamIndex teamIndex = TeamIndex.Player;
        internal GameObject bodyInstanceObject;
        internal float spawnLevel = 1f;

        public Inventory inventory
        {
            get
            {
                var inv = GetComponent<Inventory>();
                return inv != null ? inv : gameObject.AddComponent<Inventory>();
            }
        }

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody()
        {
            return bodyInstanceObject != null ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        /// <summary>Spawns the body with its foot at <paramref name="position"/>.</summary>
        internal CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyPrefab == null) return null;
            var prefabMotor = bodyPrefab.GetComponent<CharacterMotor>();
            if (prefabMotor != null) position += Vector3.up * prefabMotor.capsuleHeight * 0.5f;
            var instance = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            instance.SetActive(true);
            var body = instance.GetComponent<CharacterBody>();
            bodyInstanceObject = instance;
            if (body != null)
            {
                body.master = this;
                body.level = spawnLevel;
                var team = body.teamComponent;
                if (team != null) team.teamIndex = teamIndex;
                var pc = playerCharacterMasterController;
                body.isPlayerControlled = pc != null;
                body.RecalculateStats();
                var health = body.healthComponent;
                if (health != null) health.health = body.maxHealth;
                body.SetBodyStateToPreferredInitialState();
                var motor = body.characterMotor;
                if (motor != null && motor.Motor != null) motor.Motor.SetPosition(position, true);
                if (pc != null && pc.networkUser != null && pc.networkUser.localUser != null) pc.networkUser.localUser.cachedBody = body;
            }
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            return Respawn(footPosition, rotation, false);
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage)
        {
            if (bodyInstanceObject != null) UnityEngine.Object.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
            return SpawnBody(footPosition, rotation);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master != null ? master.GetBody() : null;

        // The game maps the player's keys to the body's input bank: WASD moves along the view's
        // flattened axes, the player's equipment action (6) holds the equipment button.
        void Update()
        {
            var current = body;
            if (current == null || current.inputBank == null || networkUser == null || networkUser.localUser == null) return;
            var rig = networkUser.localUser.cameraRigController;
            Transform view = rig != null && rig.sceneCam != null ? rig.sceneCam.transform : current.transform;
            Vector3 forward = Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            current.inputBank.moveVector = Vector3.ClampMagnitude(right * x + forward * z, 1f);
            current.inputBank.activateEquipment.PushState(networkUser.localUser.inputPlayer.GetButton(6));
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel = true;

        /// <summary>
        /// This stub never reads ignoreTeamMemberLimit or useAmbientLevel, so a summon starts at
        /// its master's spawn level. The game instead lifts the summon to the ambient level when
        /// useAmbientLevel is true.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (masterPrefab == null) return null;
            var instance = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            instance.SetActive(true);
            var master = instance.GetComponent<CharacterMaster>();
            if (master == null) return null;
            TeamIndex team = TeamIndex.Neutral;
            if (teamIndexOverride.HasValue) team = teamIndexOverride.Value;
            else if (summonerBodyObject != null && summonerBodyObject.GetComponent<TeamComponent>() != null) team = summonerBodyObject.GetComponent<TeamComponent>().teamIndex;
            master.teamIndex = team;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public float barrier;
        bool deathRaised;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body != null ? body.maxHealth : 100f;
        internal float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        /// <summary>
        /// Here, full combined health is just full health, while the game also adds the shield
        /// maximum. As a result, combinedHealthFraction can pass 1 in this stub: health 100 of 100
        /// plus shield 20 gives 1.2.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        void Awake()
        {
            var b = body;
            if (b != null) health = b.maxHealth;
        }

        /// <summary>
        /// This stub ignores procChainMask and nonRegen and only clamps to full health. The game's
        /// heal also applies item healing modifiers.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask)
        {
            return Heal(fraction * fullHealth, procChainMask, true);
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Min(barrier + value, fullBarrier);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo))
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damage = combinedHealth,
                damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock,
                position = transform.position,
                procCoefficient = 0f
            };
            float dealt = combinedHealth;
            health = shield = barrier = 0f;
            var report = new DamageReport(info, this, dealt);
            Died(report);
        }

        /// <summary>
        /// In this stub, only immunity, Crowbar, crit doubling and armor change the damage. The
        /// game's damage path runs many more item and buff effects. Crowbar adds 75 percent per
        /// stack while the victim is at 90 percent or more of full combined health. For armor, 50
        /// scales damage by 100/150, about 0.67, and -50 scales it by 2 - 100/150, about 1.33.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            var victim = body;
            if (victim != null && victim.HasBuff(RoR2Content.Buffs.Immune) && (damageInfo.damageType.damageType & DamageType.BypassBlock) == 0) damageInfo.rejected = true;
            if (damageInfo.rejected) return;
            float amount = damageInfo.damage;
            var attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody != null && attackerBody.inventory != null)
            {
                int crowbar = attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.Crowbar);
                if (crowbar > 0 && combinedHealth >= fullCombinedHealth * 0.9f) amount *= 1f + 0.75f * crowbar;
            }
            if (damageInfo.crit) amount *= 2f;
            if (victim != null && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = victim.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(0f, amount);
            float left = amount;
            float fromBarrier = Mathf.Min(barrier, left);
            barrier -= fromBarrier;
            left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left);
            shield -= fromShield;
            left -= fromShield;
            bool nonLethal = (damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health >= 1f;
            health = Mathf.Max(nonLethal ? 1f : 0f, health - left);
            if ((damageInfo.damageType.damageType & DamageType.VoidDeath) != 0) health = 0f;
            var report = new DamageReport(damageInfo, this, amount);
            foreach (var receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
            GlobalEventManager.RaiseDamageDealt(report);
            if (!alive) Died(report);
        }

        void Died(DamageReport report)
        {
            if (deathRaised) return;
            deathRaised = true;
            var victim = body;
            var master = victim != null ? victim.master : null;
            GlobalEventManager.RaiseCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death != null) death.OnDeath();
            // Extra Life revives the body at once here. The game waits a short delay before
            // respawning the master.
            if (master != null && master.inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife) > 0)
            {
                master.inventory.RemoveItemPermanent(RoR2Content.Items.ExtraLife, 1);
                master.inventory.GiveItemPermanent(RoR2Content.Items.ExtraLifeConsumed, 1);
                master.Respawn(victim.footPosition, victim.transform.rotation, true);
            }
            else if (master != null && master.playerCharacterMasterController != null && !master.preventGameOver && Run.instance != null)
            {
                Run.instance.BeginGameOver();
            }
        }
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        internal EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;

        internal void OnDeath()
        {
            var machine = deathStateMachine != null ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine != null && deathState.stateType != null) machine.SetNextState(EntityStateCatalog.InstantiateState(deathState));
        }
    }

    public class CharacterMotor : BaseCharacterController
    {
        internal static bool simulateMotion = true;

        public Vector3 velocity;
        public Vector3 moveDirection;
        public float gravityScale = 1f;
        public float airControl = 0.25f;
        public float capsuleHeight = 1.82f;
        bool isAirControlForced;
        bool grounded = true;

        public bool isGrounded
        {
            get { return grounded; }
            set { grounded = value; }
        }

        public CharacterBody body => GetComponent<CharacterBody>();

        public override void OnForceUnground()
        {
            grounded = false;
        }

        /// <summary>
        /// This stub moves the body with its own integration: it approaches the wished speed,
        /// applies gravity and snaps to ground found by a raycast. The game's motor supplies
        /// velocity and rotation to the kinematic controller's update callbacks instead.
        /// </summary>
        public void FixedUpdate()
        {
            if (!enabled) return;
            var kinematic = Motor;
            if (kinematic != null) kinematic.Tick();
            if (!simulateMotion || kinematic != null && !kinematic.enabled) return;
            float dt = Time.fixedDeltaTime;
            var b = body;
            float speed = b != null ? b.moveSpeed : 7f;
            Vector3 wish = moveDirection * speed;
            float control = grounded && !isAirControlForced ? 1f : airControl;
            velocity.x = Mathf.MoveTowards(velocity.x, wish.x, 60f * control * dt);
            velocity.z = Mathf.MoveTowards(velocity.z, wish.z, 60f * control * dt);
            bool ungroundForced = kinematic != null && kinematic.MustUnground;
            if (!grounded || ungroundForced || velocity.y > 0f) velocity.y += Physics.gravity.y * gravityScale * dt;
            Vector3 position = transform.position + velocity * dt;
            bool landed = false;
            if (velocity.y <= 0f && !ungroundForced)
            {
                float reach = 0.3f + Mathf.Abs(velocity.y) * dt;
                float half = capsuleHeight * 0.5f;
                if (Physics.Raycast(transform.position + Vector3.up * (0.3f - half), Vector3.down, out RaycastHit hit, reach + 0.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    position.y = hit.point.y + half;
                    landed = true;
                }
            }
            if (landed && !grounded && b != null)
            {
                Vector3 impact = velocity;
                velocity.y = 0f;
                grounded = true;
                GlobalEventManager.instance.OnCharacterHitGround(b, impact);
            }
            else if (landed) velocity.y = 0f;
            grounded = landed;
            if (kinematic != null) kinematic.SetPosition(position, true);
            else transform.position = position;
        }

        internal void Jump(float horizontalMultiplier, float verticalMultiplier)
        {
            var b = body;
            velocity.y = (b != null ? b.jumpPower : 15f) * verticalMultiplier;
            grounded = false;
            if (Motor != null) Motor.ForceUnground(0.1f);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        internal float turnSpeed = 720f;

        public Vector3 forward
        {
            get { return transform.forward; }
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) transform.rotation = Util.QuaternionSafeLookRotation(value);
            }
        }

        void FixedUpdate()
        {
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude < 1e-6f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Util.QuaternionSafeLookRotation(flat), turnSpeed * Time.fixedDeltaTime);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            internal bool wasDown;
            public bool hasPressBeenClaimed;
            internal bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, activateEquipment;
        public Vector3 moveVector;
        Vector3 _aimDirection = Vector3.forward;
        Vector3? _aimOrigin;

        public Vector3 aimDirection
        {
            get { return _aimDirection; }
            set { _aimDirection = value.sqrMagnitude > 1e-8f ? value.normalized : Vector3.forward; }
        }

        internal Vector3 aimOrigin
        {
            get
            {
                if (_aimOrigin.HasValue) return _aimOrigin.Value;
                var body = GetComponent<CharacterBody>();
                return body != null ? body.corePosition : transform.position;
            }
            set { _aimOrigin = value; }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// <summary>
    /// The game also defines Lunar and Void teams between Monster and Count, but this stub names
    /// only three. Count stays 5, so the masks still span five slots.
    /// </summary>
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Count = 5
    }

    public struct TeamMask
    {
        public byte a;

        internal static readonly TeamMask all = new TeamMask { a = 0x1F };

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        internal void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = all;
            mask.RemoveTeam(teamIndex);
            mask.RemoveTeam(TeamIndex.Neutral);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Player;
    }

    public static class FriendlyFireManager
    {
        internal static bool friendlyFire;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (victim == null) return false;
            var team = victim.GetComponent<TeamComponent>();
            return team == null || friendlyFire || team.teamIndex != attackerTeamIndex || attackerTeamIndex == TeamIndex.None;
        }
    }

    public class Inventory : MonoBehaviour
    {
        sealed class ItemState
        {
            public Inventory owner;
            public readonly Dictionary<ItemDef, int> permanent = new Dictionary<ItemDef, int>();
        }

        // A clone copies this reference from its original, so the owner check gives each inventory its own counts.
        ItemState itemState;
        Dictionary<ItemDef, int> permanent => State.permanent;

        ItemState State
        {
            get
            {
                if (itemState == null || !ReferenceEquals(itemState.owner, this)) itemState = new ItemState { owner = this };
                return itemState;
            }
        }
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCountPermanent(ItemDef itemDef) => itemDef != null && permanent.TryGetValue(itemDef, out int n) ? n : 0;
        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountPermanent(itemDef);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            Change(permanent, itemDef, count);
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1)
        {
            Change(permanent, itemDef, -count);
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            currentEquipmentIndex = equipmentIndex;
            Changed();
        }

        void Change(Dictionary<ItemDef, int> table, ItemDef itemDef, int delta)
        {
            if (itemDef == null || delta == 0) return;
            table.TryGetValue(itemDef, out int n);
            n = Math.Max(0, n + delta);
            if (n == 0) table.Remove(itemDef);
            else table[itemDef] = n;
            Changed();
        }

        void Changed()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body != null && body.inventory == this) body.RecalculateStats();
            }
        }
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public int stock = 1;

        // The game's part: a press of the body's equipment button uses a charge.
        void FixedUpdate()
        {
            var inputBank = GetComponent<InputBankTest>();
            if (inputBank != null && inputBank.activateEquipment.justPressed && stock > 0) stock--;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] Transform _modelTransform;

        public Transform modelTransform
        {
            get { return _modelTransform != null ? _modelTransform : transform; }
            set { _modelTransform = value; }
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
            {
                if (transformPairs[i].name == childName) return i;
            }
            return -1;
        }

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    }

    public class HurtBox : MonoBehaviour
    {
        [SerializeField] HealthComponent _healthComponent;

        public HealthComponent healthComponent
        {
            get { return _healthComponent != null ? _healthComponent : GetComponentInParent<HealthComponent>(); }
            set { _healthComponent = value; }
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            TeleportBody(body, targetFootPosition, false);
        }

        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (body == null) return;
            if (forceOutOfVehicle) body.currentVehicle = null;
            var motor = body.characterMotor;
            Vector3 position = motor != null ? targetFootPosition + Vector3.up * motor.capsuleHeight * 0.5f : targetFootPosition;
            if (motor != null && motor.Motor != null) motor.Motor.SetPosition(position, true);
            body.transform.position = position;
        }
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed = 0
        }

        sealed class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attacker;
            internal float damagePerTick;
            internal float timeLeft;
        }

        internal GameObject victimObject;
        readonly List<DotStack> stacks = new List<DotStack>();
        float tickTimer;
        static readonly Dictionary<GameObject, DotController> byVictim = new Dictionary<GameObject, DotController>();

        public static DotController FindDotController(GameObject victimObject)
        {
            if (victimObject == null) return null;
            if (byVictim.TryGetValue(victimObject, out var found) && found != null) return found;
            return null;
        }

        internal static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            if (victimObject == null || dotIndex == DotIndex.None) return;
            var controller = FindDotController(victimObject);
            if (controller == null)
            {
                controller = new GameObject("DotController").AddComponent<DotController>();
                controller.victimObject = victimObject;
                byVictim[victimObject] = controller;
            }
            var attacker = attackerObject != null ? attackerObject.GetComponent<CharacterBody>() : null;
            float baseDamage = attacker != null ? attacker.damage : 12f;
            controller.stacks.Add(new DotStack { dotIndex = dotIndex, attacker = attackerObject, damagePerTick = baseDamage * 0.2f * damageMultiplier, timeLeft = duration });
        }

        void FixedUpdate()
        {
            var health = victimObject != null ? victimObject.GetComponent<HealthComponent>() : null;
            if (health == null || !health.alive)
            {
                if (victimObject != null) byVictim.Remove(victimObject);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            tickTimer -= Time.fixedDeltaTime;
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                stacks[i].timeLeft -= Time.fixedDeltaTime;
                if (stacks[i].timeLeft <= 0f) stacks.RemoveAt(i);
            }
            if (tickTimer > 0f) return;
            tickTimer = 0.25f;
            foreach (var stack in stacks.ToArray())
            {
                health.TakeDamage(new DamageInfo { attacker = stack.attacker, damage = stack.damagePerTick, damageType = DamageType.DoT, dotIndex = stack.dotIndex, position = victimObject.transform.position, procCoefficient = 0f });
            }
            if (stacks.Count == 0)
            {
                byVictim.Remove(victimObject);
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
    }
}
