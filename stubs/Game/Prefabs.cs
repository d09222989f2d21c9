// Stand-in for the host game (RoR2): builders for the stock prefabs and defs the game would load from its assets.
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Builds inactive prefabs shaped like the game's own (the host part registers them as assets).</summary>
    public static class HostPrefabs
    {
        static GameObject storage;

        static Transform Storage
        {
            get
            {
                if (storage == null)
                {
                    storage = new GameObject("HostPrefabStorage");
                    storage.SetActive(false);
                    Object.DontDestroyOnLoad(storage);
                }
                return storage.transform;
            }
        }

        /// <summary>A body with health, motor, input, team, four skills (state machines "Body" and "Weapon"), model, hurt box and camera parameters.</summary>
        public static GameObject CreateBodyPrefab(string name, bool withPod = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Storage, false);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<EquipmentSlot>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.preferredInitialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            // The pod is a bare GameObject with no components. The game's survivor pods are full
            // prefabs with their own seat and entity states.
            if (withPod) body.preferredPodPrefab = new GameObject(name + "Pod");
            if (withPod) body.preferredPodPrefab.transform.SetParent(Storage, false);
            var main = go.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.mainStateType = main.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.mainStateType = weapon.initialStateType = new SerializableEntityStateType(typeof(Idle));
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            go.AddComponent<SkillLocator>();
            string[] slots = { "Primary", "Secondary", "Utility", "Special" };
            for (int i = 0; i < 4; i++)
            {
                var skill = go.AddComponent<GenericSkill>();
                skill.skillName = name + slots[i];
                skill.slot = (SkillSlot)i;
                var def = ScriptableObject.CreateInstance<SkillDef>();
                def.name = skill.skillName + "Def";
                def.skillName = def.name;
                def.activationState = new SerializableEntityStateType(typeof(Idle));
                def.baseRechargeInterval = i == 0 ? 0f : 4f;
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = skill.skillName + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.name, false) } };
                skill.SetSkillFamily(family);
            }
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = new Vector3(0f, -go.GetComponent<CharacterMotor>().capsuleHeight * 0.5f, 0f);
            model.AddComponent<ChildLocator>();
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            var hurt = new GameObject("MainHurtBox");
            hurt.layer = LayerIndex.entityPrecise.intVal;
            hurt.transform.SetParent(model.transform, false);
            hurt.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            var capsule = hurt.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.8f;
            hurt.AddComponent<HurtBox>();
            var pivot = new GameObject("CameraPivot");
            pivot.transform.SetParent(go.transform, false);
            pivot.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var ctp = go.AddComponent<CameraTargetParams>();
            ctp.cameraPivotTransform = pivot.transform;
            ctp.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            ctp.cameraParams.name = name + "CameraParams";
            return go;
        }

        /// <summary>A master that spawns <paramref name="bodyPrefab"/>; AI-driven unless <paramref name="player"/>.</summary>
        public static GameObject CreateMasterPrefab(string name, GameObject bodyPrefab, bool player = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Storage, false);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            else go.AddComponent<BaseAI>();
            return go;
        }

        public static SurvivorDef CreateSurvivorDef(string name, GameObject bodyPrefab, GameObject displayPrefab = null)
        {
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = name;
            def.bodyPrefab = bodyPrefab;
            def.displayPrefab = displayPrefab;
            def.displayNameToken = name.ToUpperInvariant() + "_NAME";
            return def;
        }

        /// <summary>A projectile with controller, damage, target, steering and single-target impact, a collider and a rigidbody.</summary>
        public static GameObject CreateMissilePrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Storage, false);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<SphereCollider>().radius = 0.2f;
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<ProjectileController>().ghostPrefab = new GameObject(name + "Ghost");
            go.GetComponent<ProjectileController>().ghostPrefab.transform.SetParent(Storage, false);
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileTargetComponent>();
            go.AddComponent<MissileController>();
            go.AddComponent<ProjectileSingleTargetImpact>();
            return go;
        }

        /// <summary>A tracer effect (EffectComponent + Tracer).</summary>
        public static GameObject CreateTracerPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Storage, false);
            go.AddComponent<EffectComponent>();
            go.AddComponent<Tracer>();
            return go;
        }
    }
}
