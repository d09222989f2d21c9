// Stand-in for the host game (RoR2, EntityStates): skills, skill slots and the entity state machines that run them.
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary = 0,
        Secondary = 1,
        Utility = 2,
        Special = 3
    }

    public class SkillLocator : MonoBehaviour
    {
        /// <summary>
        /// Here each slot property searches the GenericSkill components for one whose slot matches.
        /// The setter retags the given skill, where the game's SkillLocator stores a plain
        /// reference field. So a skill assigned to two slots answers only for the last, and setting
        /// null leaves the old skill in place.
        /// </summary>
        public GenericSkill primary { get { return Find(SkillSlot.Primary); } set { Assign(value, SkillSlot.Primary); } }
        public GenericSkill secondary { get { return Find(SkillSlot.Secondary); } set { Assign(value, SkillSlot.Secondary); } }
        public GenericSkill utility { get { return Find(SkillSlot.Utility); } set { Assign(value, SkillSlot.Utility); } }
        public GenericSkill special { get { return Find(SkillSlot.Special); } set { Assign(value, SkillSlot.Special); } }

        GenericSkill Find(SkillSlot slot)
        {
            foreach (var skill in GetComponents<GenericSkill>()) if (skill.slot == slot) return skill;
            return null;
        }

        static void Assign(GenericSkill skill, SkillSlot slot)
        {
            if (skill != null) skill.slot = slot;
        }

        public void ResetSkills()
        {
            foreach (var skill in GetComponents<GenericSkill>()) skill.Reset();
        }

        public void ApplyAmmoPack()
        {
            foreach (var skill in GetComponents<GenericSkill>())
            {
                if (skill.CanApplyAmmoPack()) skill.ApplyAmmoPack();
            }
        }

        internal void RecalculateSkills(Inventory inventory)
        {
            int alien = inventory != null ? inventory.GetItemCountEffective(RoR2Content.Items.AlienHead) : 0;
            int magazine = inventory != null ? inventory.GetItemCountEffective(RoR2Content.Items.SecondarySkillMagazine) : 0;
            foreach (var skill in GetComponents<GenericSkill>())
            {
                skill.cooldownScale = Mathf.Pow(0.75f, alien);
                skill.SetBonusStockFromBody(skill.slot == SkillSlot.Secondary ? magazine : 0);
            }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        public string skillName = "";
        internal SkillSlot slot = SkillSlot.None;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public float temporaryCooldownPenalty;
        public float cooldownOverride;
        public int stock;
        internal float rechargeStopwatch;
        internal int bonusStockFromBody;
        SkillDef skillOverride;
        int variantIndex;
        bool stocked;

        public SkillFamily skillFamily => _skillFamily;
        internal SkillDef baseSkill => _skillFamily != null && _skillFamily.variants != null && _skillFamily.variants.Length > 0 ? _skillFamily.variants[Mathf.Clamp(variantIndex, 0, _skillFamily.variants.Length - 1)].skillDef : null;
        public SkillDef skillDef => skillOverride != null ? skillOverride : baseSkill;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int maxStock => (skillDef != null ? skillDef.baseMaxStock : 1) + bonusStockFromBody;
        public float baseRechargeInterval => skillDef != null ? skillDef.baseRechargeInterval : 0f;
        internal int rechargeStock => skillDef != null ? skillDef.rechargeStock : 1;

        internal float finalRechargeInterval
        {
            get
            {
                float nominal = cooldownOverride > 0f ? cooldownOverride : baseRechargeInterval;
                return Mathf.Min(nominal, Mathf.Max(0.5f, nominal * cooldownScale - flatCooldownReduction)) + temporaryCooldownPenalty;
            }
        }

        internal void SetSkillFamily(SkillFamily family)
        {
            _skillFamily = family;
        }

        internal void SetBonusStockFromBody(int bonus)
        {
            int before = maxStock;
            bonusStockFromBody = bonus;
            if (maxStock > before) stock += maxStock - before;
            stock = Mathf.Min(stock, maxStock);
        }

        void EnsureStocked()
        {
            if (stocked) return;
            stocked = true;
            stock = maxStock;
        }

        void FixedUpdate()
        {
            EnsureStocked();
            if (stock >= maxStock || skillDef == null)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Mathf.Min(maxStock, stock + rechargeStock);
            }
        }

        internal bool CanExecute()
        {
            EnsureStocked();
            var def = skillDef;
            return def != null && !def.suppressSkillActivation && stock >= def.requiredStock;
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var def = skillDef;
            var machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (machine == null || def.activationState.stateType == null) return false;
            var state = EntityStateCatalog.InstantiateState(def.activationState);
            if (state == null || !machine.SetInterruptState(state, def.interruptPriority)) return false;
            // Only stock is spent here; cancelSprintingOnActivation is never read. The game's
            // skill def also stops the body sprinting on execution when that flag is set.
            stock -= def.stockToConsume;
            return true;
        }

        public void Reset()
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[0], out object r)) return;
            stocked = true;
            rechargeStopwatch = 0f;
            stock = maxStock;
        }

        public void ApplyAmmoPack()
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[0], out object r)) return;
            stocked = true;
            if (stock < maxStock)
            {
                stock = Mathf.Min(maxStock, stock + rechargeStock);
                rechargeStopwatch = 0f;
            }
        }

        public bool CanApplyAmmoPack()
        {
            if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[0], out object r)) return (bool)r;
            EnsureStocked();
            return skillDef != null && rechargeStock > 0 && stock < maxStock;
        }
    }

    internal static class EntityStateCatalog
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void Register(Type stateType)
        {
            if (stateType != null) registered.Add(stateType);
        }

        internal static EntityState InstantiateState(SerializableEntityStateType serializableStateType) => InstantiateState(serializableStateType.stateType);

        internal static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        internal EntityState nextState { get; private set; }
        bool started;

        internal static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (gameObject == null) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>()) if (machine.customName == customName) return machine;
            return null;
        }

        void Start()
        {
            EnsureStarted();
        }

        void EnsureStarted()
        {
            // A clone copies its original's state references; those belong to the original.
            if (state != null && !ReferenceEquals(state.outer, this))
            {
                state = null;
                started = false;
            }
            if (nextState != null && !ReferenceEquals(nextState.outer, this)) nextState = null;
            if (started) return;
            started = true;
            if (state != null) return;
            var initial = EntityStateCatalog.InstantiateState(initialStateType.stateType != null ? initialStateType : mainStateType);
            SetState(initial ?? new Idle());
        }

        public void FixedUpdate()
        {
            EnsureStarted();
            if (nextState != null) SetState(nextState);
            if (state != null) state.FixedUpdateTick();
        }

        public void Update()
        {
            EnsureStarted();
            if (state != null) state.UpdateTick();
        }

        void OnDestroy()
        {
            if (state != null) state.OnExit();
            state = null;
        }

        internal void SetState(EntityState newState)
        {
            if (newState == null) return;
            started = true;
            nextState = null;
            var old = state;
            newState.outer = this;
            state = newState;
            if (old != null) old.OnExit();
            state.OnEnter();
        }

        internal void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            var main = EntityStateCatalog.InstantiateState(mainStateType);
            SetNextState(main ?? new Idle());
        }

        internal bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        internal bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            internal Node parent;
            readonly List<Node> children = new List<Node>();

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                if (parent != null) SetParent(parent);
            }

            public void SetParent(Node newParent)
            {
                if (parent != null) parent.children.Remove(this);
                parent = newParent;
                if (parent != null) parent.children.Add(this);
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        internal InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        internal int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool cancelSprintingOnActivation = true;
        public bool mustKeyPress;
        public bool suppressSkillActivation;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
    }
}

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = stateType != null ? stateType.AssemblyQualifiedName : "";
        }

        public Type stateType
        {
            get { return string.IsNullOrEmpty(_typeName) ? null : Type.GetType(_typeName); }
            set { _typeName = value != null ? value.AssemblyQualifiedName : ""; }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected set; }
        public float age { get; protected set; }

        protected GameObject gameObject => outer != null ? outer.gameObject : null;
        protected bool isAuthority => characterBody == null || characterBody.hasEffectiveAuthority;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();

        protected T GetComponent<T>() where T : Component => outer != null ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        internal void FixedUpdateTick() => FixedUpdate();
        internal void UpdateTick() => Update();

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    internal class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body == null) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }
    }

    public class BaseSkillState : BaseState
    {
    }

    public class BaseCharacterMain : BaseState
    {
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        readonly bool[] skillDown = new bool[4];
        readonly bool[] skillPressed = new bool[4];

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            var bank = inputBank;
            if (bank == null) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            jumpInputReceived = bank.jump.justPressed && !bank.jump.hasPressBeenClaimed;
            var buttons = new[] { bank.skill1, bank.skill2, bank.skill3, bank.skill4 };
            for (int i = 0; i < 4; i++)
            {
                skillDown[i] = buttons[i].down;
                skillPressed[i] = buttons[i].justPressed;
            }
        }

        public virtual void HandleMovements()
        {
            var motor = characterMotor;
            var direction = characterDirection;
            if (motor != null) motor.moveDirection = moveVector;
            if (direction != null) direction.moveVector = moveVector;
            // This stub only jumps from the ground. The game's GenericCharacterMain counts jumps
            // against the body's maximum jump count, so extra air jumps work there.
            if (jumpInputReceived && motor != null && motor.isGrounded)
            {
                motor.Jump(1f, 1f);
                var bank = inputBank;
                if (bank != null) bank.jump.hasPressBeenClaimed = true;
            }
            jumpInputReceived = false;
        }

        protected virtual void PerformInputs()
        {
            var locator = skillLocator;
            if (locator == null) return;
            var skills = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
            for (int i = 0; i < 4; i++)
            {
                var skill = skills[i];
                if (skill == null || skill.skillDef == null) continue;
                if (skill.skillDef.mustKeyPress ? skillPressed[i] : skillDown[i]) skill.ExecuteIfReady();
                skillPressed[i] = false;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    internal class GenericCharacterDeath : BaseState
    {
        internal static float bodyLifetime = 2f;
        bool removed;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (removed || fixedAge < bodyLifetime || gameObject == null) return;
            removed = true;
            Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Merc
{
    internal static class NamespaceMarker { }
}

namespace EntityStates.BeetleGuardMonster
{
    internal static class NamespaceMarker { }
}
