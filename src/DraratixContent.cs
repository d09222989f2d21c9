/*
 * Builds a playable survivor by cloning the game's Commando body, survivor definition, lobby
 * display and missile projectile through Addressables, then rewiring the clones and registering
 * them in a private ContentPack. LoadStaticContentAsync does all of the work and publishes the
 * clones through static fields that other components read. GenerateContentPackAsync then copies
 * that pack out to the game. Each skill definition starts one of the small states below, which
 * hand off to the body's DraratixPilot and then return to DraratixMain. DraratixMain wraps input
 * gathering and movement with pilot hooks, and DraratixDisplay swaps the lobby model once a
 * Preview finishes loading.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using RoR2.UI.SkinControllers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace EvsaVel.Stage3Preview {
  public sealed class DraratixContent : IContentPackProvider {
    public string identifier { get { return "local.evsavel.playablepreview"; } }
    /// <summary>
    /// Base folder for the portrait and the display model. It must be assigned before loading
    /// starts, because Path.Combine throws on a null path.
    /// </summary>
    public static string Root;
    /// <summary>
    /// Prefabs and assets in the fields below are null until LoadStaticContentAsync reaches the
    /// line that assigns them.
    /// </summary>
    public static GameObject Body;
    public static SurvivorDef Survivor;
    public static GameObject Tracer;
    public static GameObject Missile;
    public static GameObject NativeMissile;
    public static GameObject BurstMissile;
    public static GameObject BurstEffect;
    public static bool AutoTest;
    public static float BoostDoubleTapWindow = 0.38f;
    /// <summary>
    /// Filled during LoadStaticContentAsync and copied out unchanged by GenerateContentPackAsync.
    /// </summary>
    readonly ContentPack pack = new ContentPack();
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
      // Writes the pack identifier through reflection rather than through a public setter, so it
      // matches this provider's identifier.
      typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier, null);
      var bodyOp = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
      yield return bodyOp;
      var runtimePrefab = bodyOp.Result;
      // Throwing here aborts content loading entirely rather than leaving a survivor with no body.
      if (runtimePrefab == null) throw new InvalidDataException("Commando body runtime shell unavailable");
      var shaderOp = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
      yield return shaderOp;
      DraratixShaders.CaptureModelMaterial(shaderOp.Result);
      // Clones parented under this inactive object stay dormant as prefabs, and DontDestroyOnLoad
      // keeps them alive across scene loads.
      var prefabStorage = new GameObject("DraratixPrototypePrefabStorage");
      prefabStorage.SetActive(false);
      Object.DontDestroyOnLoad(prefabStorage);
      Body = Object.Instantiate(runtimePrefab, prefabStorage.transform);
      Body.name = "EvsaVelPreviewBody";
      // Gives the clone its own network asset id so that networking does not confuse it with the
      // Commando prefab. The missile clones below get their own distinct ids the same way.
      typeof(NetworkIdentity).GetField("m_AssetId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Body.GetComponent<NetworkIdentity>(), NetworkHash128.Parse("748a50b7a11e46efabcaf016a413d543"));
      // Only the state machine named "Body" is switched, so that it both starts in and returns to
      // DraratixMain.
      foreach (var machine in Body.GetComponents<EntityStateMachine>()) if (machine.customName == "Body") { machine.mainStateType=new SerializableEntityStateType(typeof(DraratixMain)); machine.initialStateType=machine.mainStateType; }
      var body=Body.GetComponent<CharacterBody>();
      body.baseNameToken="重武装高达 EW"; body.subtitleNameToken="武装与操作测试版";
      body.baseMaxHealth=220f; body.levelMaxHealth=66f; body.baseMoveSpeed=7f; body.baseRegen=1f; body.baseJumpPower=15f;
      body.rootMotionInMainState=false;
      // With no pod prefab, the body spawns without the drop-pod intro.
      body.preferredPodPrefab=null;
      body.preferredInitialStateType=new SerializableEntityStateType(typeof(DraratixMain));
      // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the PNG's
      // dimensions.
      if(File.Exists(Path.Combine(Root,"preview_portrait.png"))){var texture=new Texture2D(2,2);ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(Root,"preview_portrait.png")));body.portraitIcon=texture;}
      // Components added to the prefab are carried by every spawned instance of the body.
      Body.AddComponent<DraratixPilot>();Body.AddComponent<DraratixTargetLock>();Body.AddComponent<DraratixOriginalMotion>();Body.AddComponent<DraratixBattleHUD>();Body.AddComponent<DraratixAwakeningPresentation>();Body.AddComponent<DraratixTraversalEffects>();Body.AddComponent<DraratixRainbowStep>();Body.AddComponent<DraratixBallistics>();Body.AddComponent<DraratixOriginalParticleEffects>();Body.AddComponent<DraratixCharacterEffects>();Body.AddComponent<DraratixSourceEffectCommands>();Body.AddComponent<DraratixMainEffects>();Body.AddComponent<DraratixMainHitEffects>();Body.AddComponent<DraratixMissileEffects>();Body.AddComponent<DraratixCloseMuzzleEffects>();Body.AddComponent<DraratixCombatEffects>();Body.AddComponent<DraratixOriginalAudio>();Body.AddComponent<DraratixVoice>();Body.AddComponent<DraratixDeath>();Body.AddComponent<DraratixReactions>();Body.AddComponent<DraratixSourceLightingCheckpoints>();
      var originalSkillLocator=runtimePrefab.GetComponent<SkillLocator>();
      var skillLocator=Body.GetComponent<SkillLocator>();
      // Both arrays are ordered primary, secondary, utility, special, and index s refers to the
      // same slot in each.
      var previewSlots=new[]{skillLocator.primary,skillLocator.secondary,skillLocator.utility,skillLocator.special};
      var sourceSlots=new[]{originalSkillLocator.primary,originalSkillLocator.secondary,originalSkillLocator.utility,originalSkillLocator.special};
      var defs=new SkillDef[4];
      var families=new SkillFamily[4];
      // Only the first four entries become skill activation states. DraratixMain is the fifth
      // entry so it is registered as an entity state type at the end.
      var states=new[]{typeof(DraratixPrototypeFire),typeof(DraratixMissilesState),typeof(DraratixBoostState),typeof(DraratixBarrageState),typeof(DraratixMain)};
      var skillNames=new[]{"双加特林","微型导弹","方向翻跃","一齐射击 · S觉醒"};
      var skillInfo=new[]{"左键/J：点按10发、长按最多30发；150发弹池，空弹装填6秒。","N/左右U单次发射1颗微型导弹；前U踵落，后U抓取后零距离齐射。本地40发；U按本地60源帧计数蓄力后松开，按方向发射6颗腿部CS导弹，不消耗普通U弹数。","Shift/I配合WASD翻跃，消耗气槽；L或空格跳跃，空中按住L推进。","R/K配合方向一齐射击。O为方向旋转射击。Q在50%以上觉醒槽时启动。此处选择局外觉醒类型；数值为PvE测试适配。"};
      // Each slot clones Commando's first variant, so the original SkillDef is never mutated, and
      // then it overwrites its tokens, state and stock rules.
      for(int s=0;s<4;s++){
        var def=Object.Instantiate(sourceSlots[s].skillFamily.variants[0].skillDef);
        def.name="DraratixPreviewSkill"+s+(s==3?"_S":"");
        def.skillName=def.name;
        def.skillNameToken=skillNames[s];
        def.skillDescriptionToken=skillInfo[s];
        def.activationState=new SerializableEntityStateType(states[s]);
        def.baseMaxStock=1;
        def.requiredStock=1;
        // The primary consumes no stock, so holding fire never empties it. The other slots spend
        // their single stock and recharge.
        def.stockToConsume=s==0 ? 0 : 1;
        // Recharge intervals by slot: primary 0s, secondary 0.7s, utility 0.8s, special 1s.
        def.baseRechargeInterval=new[]{0f,.7f,.8f,1}[s];
        // Only the primary can be held to keep activating. The other slots need a fresh press each
        // time.
        def.mustKeyPress=s!=0;
        def.suppressSkillActivation=false;
        def.activationStateMachineName="Weapon";
        def.cancelSprintingOnActivation=true;
        defs[s]=def;
        var family=ScriptableObject.CreateInstance<SkillFamily>();
        family.name="DraratixPreviewFamily"+s;
        family.variants=new[]{new SkillFamily.Variant{skillDef=def,viewableNode=new ViewablesCatalog.Node(def.skillNameToken,false)}};
        families[s]=family;
        // Replaces the private family on the cloned body's slot, so the cloned body stops sharing
        // Commando's family asset.
        typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(previewSlots[s],family);
      }
      // The F and E variants are copies of the S definition with the same activation state. They
      // differ only in name and token, and they give the special slot three loadout choices.
      var awakeningF=Object.Instantiate(defs[3]);awakeningF.name="DraratixPreviewSkill3_F";awakeningF.skillName="DraratixPreviewSkill3_F";awakeningF.skillNameToken="一齐射击 · F觉醒";
      var awakeningE=Object.Instantiate(defs[3]);awakeningE.name="DraratixPreviewSkill3_E";awakeningE.skillName="DraratixPreviewSkill3_E";awakeningE.skillNameToken="一齐射击 · E觉醒";
      families[3].variants=new[]{new SkillFamily.Variant{skillDef=defs[3],viewableNode=new ViewablesCatalog.Node(defs[3].skillNameToken,false)},new SkillFamily.Variant{skillDef=awakeningF,viewableNode=new ViewablesCatalog.Node(awakeningF.skillNameToken,false)},new SkillFamily.Variant{skillDef=awakeningE,viewableNode=new ViewablesCatalog.Node(awakeningE.skillNameToken,false)}};
      var survivorOp = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SurvivorDef>("RoR2/Base/Commando/Commando.asset");
      yield return survivorOp;
      // Instantiating the survivor asset keeps the shared Commando SurvivorDef untouched.
      Survivor = Object.Instantiate(survivorOp.Result);
      Survivor.name = "EvsaVelPlayablePreview";
      Survivor.bodyPrefab = Body;
      Survivor.displayNameToken = body.baseNameToken;
      Survivor.descriptionToken = "原模型、原动画的独立操作测试角色。WASD移动，空格/K跳跃，鼠标瞄准，左键/J双加特林。导弹、气槽、觉醒和完整派生尚未接入。移动/碰撞暂用RoR2角色基础控制。";
      Survivor.unlockableDef = null; Survivor.unlockableName=""; Survivor.hidden=false; Survivor.desiredSortPosition=100;
      var displayOp = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
      yield return displayOp; var display=Object.Instantiate(displayOp.Result, prefabStorage.transform); display.name="DraratixPreviewDisplay"; display.AddComponent<DraratixDisplay>(); Survivor.displayPrefab=display;
      var tracerOp=UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab"); yield return tracerOp; Tracer=tracerOp.Result;
      // Clearing ghostPrefab removes the stock missile visual from the clone only. NativeMissile
      // still keeps its ghost.
      var missileOp=UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/MissileProjectile.prefab"); yield return missileOp; NativeMissile=missileOp.Result;Missile=Object.Instantiate(NativeMissile,prefabStorage.transform);Missile.name="EvsaVelOriginalMissile";Missile.GetComponent<ProjectileController>().ghostPrefab=null;
      typeof(NetworkIdentity).GetField("m_AssetId",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(Missile.GetComponent<NetworkIdentity>(),NetworkHash128.Parse("74eafab7a11e46efabcaf016a413d545"));
      // Strips the homing controller, the rotation PID and the impact handlers so that
      // DraratixMissileFlight and DraratixOriginalMissileImpact fully control flight and hits.
      foreach(var behavior in Missile.GetComponents<MonoBehaviour>()) if(behavior is MissileController||behavior.GetType().Name=="QuaternionPID"||behavior is IProjectileImpactBehavior)Object.DestroyImmediate(behavior);
      Missile.AddComponent<DraratixMissileFlight>();Missile.AddComponent<DraratixOriginalMissileImpact>();pack.projectilePrefabs.Add(new[]{Missile});
      // Cloned from the already modified Missile, so it inherits its custom flight component.
      BurstMissile=Object.Instantiate(Missile,prefabStorage.transform);BurstMissile.name="EvsaVelAwakeningMissile";typeof(NetworkIdentity).GetField("m_AssetId",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(BurstMissile.GetComponent<NetworkIdentity>(),NetworkHash128.Parse("74eafab7a11e46efabcaf016a413d544"));
      // Any impact behaviour on the clone is removed, leaving DraratixBurstMissile to handle what
      // happens on impact.
      foreach(var behavior in BurstMissile.GetComponents<MonoBehaviour>()) if(behavior is IProjectileImpactBehavior)Object.DestroyImmediate(behavior);
      BurstMissile.AddComponent<DraratixBurstMissile>();pack.projectilePrefabs.Add(new[]{BurstMissile});
      pack.projectilePrefabs.Add(DraratixNetworkProjectiles.Create(prefabStorage.transform));
      var burstOp=UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Characters/Scav/Skills/OmniExplosionVFXScavCannonImpactExplosion.prefab");
      yield return burstOp;BurstEffect=burstOp.Result;
      // Replaces the description assigned earlier.
      Survivor.descriptionToken="原模型、原动画的独立武装测试角色。J主射/U导弹/L跳跃推进/K一齐射击/O旋转射击/I方向翻跃/Q觉醒。也支持鼠标左/右键、空格、Shift和R。局外在特殊技能配装选择F/S/E测试适配。援护、原特效、完整取消和联机尚未完成。";
      // Checks that the source prefab has no DraratixPilot and still has its pod, and that each of
      // the four slots has a family and definition distinct from Commando's. Any overlap throws
      // before registration.
      bool isolated=runtimePrefab.GetComponent<DraratixPilot>()==null && runtimePrefab.GetComponent<CharacterBody>().preferredPodPrefab!=null;
      for(int s=0;s<4;s++)isolated&=previewSlots[s].skillFamily!=sourceSlots[s].skillFamily && defs[s]!=sourceSlots[s].skillFamily.variants[0].skillDef;
			if(!isolated)throw new InvalidDataException("Original prefab isolation failed");
			// The JSON is fixed text and is written only after the isolation check above has
			// passed.
			File.WriteAllText(DraratixRuntimeFiles.EvidencePath("original_prefab_isolation.json"),"{\"passed\":true,\"separate_body\":true,\"separate_skill_defs_and_families\":true,\"original_body_has_no_pilot_component\":true,\"original_pod_preserved\":true,\"original_survivor_in_run_regression_tested\":false}");
			pack.bodyPrefabs.Add(new[]{Body});pack.survivorDefs.Add(new[]{Survivor});pack.skillDefs.Add(defs);pack.skillDefs.Add(new[]{awakeningF,awakeningE});pack.skillFamilies.Add(families);pack.entityStateTypes.Add(states);
      args.ReportProgress(1f);Debug.Log("[EvsaVel.Playable] CONTENT_READY dedicated original-model prototype");
    }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
      ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break;
    }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
  }
  /// <summary>
  /// Fires nothing itself and only stays active while the primary button is held. Releasing the
  /// button, or a missing body, returns the authority to the main state.
  /// </summary>
  public sealed class DraratixPrototypeFire : BaseSkillState {
    public override void FixedUpdate() {
      base.FixedUpdate();
      if(!isAuthority)return;
      if(!inputBank.skill1.down||characterBody==null)outer.SetNextStateToMain();
    }
    /// <summary>
    /// Any priority lets every other state interrupt this one.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Any;}
  }
  public sealed class DraratixMissilesState : BaseSkillState {
    /// <summary>
    /// One-shot state that calls the pilot once on the authority and then leaves on the first
    /// FixedUpdate. The boost and barrage states below follow the same pattern.
    /// </summary>
    public override void OnEnter(){base.OnEnter();if(isAuthority){var pilot=GetComponent<DraratixPilot>();if(pilot!=null)pilot.MicroMissiles(false);}}
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority)outer.SetNextStateToMain();}
    public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Any;}
  }
  public sealed class DraratixBoostState : BaseSkillState {
    public override void OnEnter(){base.OnEnter();if(isAuthority){var pilot=GetComponent<DraratixPilot>();if(pilot!=null)pilot.Boost();}}
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority)outer.SetNextStateToMain();}
    public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Any;}
  }
  public sealed class DraratixBarrageState : BaseSkillState {
    public override void OnEnter(){base.OnEnter();if(isAuthority){var pilot=GetComponent<DraratixPilot>();if(pilot!=null)pilot.Barrage(false);}}
    public override void FixedUpdate(){base.FixedUpdate();if(isAuthority)outer.SetNextStateToMain();}
    public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Any;}
  }
  public sealed class DraratixDisplay : MonoBehaviour {
    GameObject visual;
    IEnumerator Start() {
      // Captured before the new model is added, so only the Commando display renderers are hidden
      // later.
      var originals=GetComponentsInChildren<Renderer>(true);
      visual=new GameObject("OriginalDraratixDisplay");visual.transform.SetParent(transform,false);
      var preview=visual.AddComponent<Preview>();preview.InitializePilot(DraratixContent.Root,null,transform);
      while(!preview.PilotReady&&!preview.LoadFailed)yield return null;
      // The stock renderers are hidden only on success. On failure the Commando display stays
      // visible and the error is logged.
      if(preview.PilotReady){foreach(var renderer in originals)if(renderer!=null)renderer.forceRenderingOff=true;}
      else if(preview.LoadFailed)Debug.LogError("[EvsaVel] Display original-model load failed: "+preview.LoadFailure);
    }
    /// <summary>
    /// The generated model is a child of this object, so it is destroyed along with the display.
    /// </summary>
    void OnDestroy() { if(visual!=null)Destroy(visual); }
  }
  public sealed class DraratixMain : GenericCharacterMain {
    /// <summary>
    /// The pilot hook runs before the base class reads inputs.
    /// </summary>
    protected override void GatherInputs(){var local=GetComponent<DraratixPilot>();if(local!=null)local.BeforeGatherInputs();base.GatherInputs();}
    /// <summary>
    /// Captures the run intent before base movement and lets the pilot adjust the result right
    /// after it.
    /// </summary>
    public override void HandleMovements(){var local=GetComponent<DraratixPilot>();if(local!=null)local.CaptureNativeRunIntent();base.HandleMovements();if(local!=null)local.AfterHandleMovements();}
  }
}
