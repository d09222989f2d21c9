/*
 * Drives a timed motion state on a fixed 60 Hz clock and runs in-game self-checks for missile
 * homing, item scaling and main-weapon cadence. The motion state builds a stage object whose
 * callbacks read the live lock target and body. AddNeutralIMotion cuts each variable frame into
 * 1/60 s slices and steps the stage at each slice boundary. The two check coroutines change
 * weapon, aim, inventory and frame-rate state inside try/finally blocks that put it back. They
 * then write their results as JSON under EvidencePath and log the same JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using HG;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        public bool NeutralIMotionActive { get { return neutralIMotion; } }
        /// <summary>
        /// Outside the motion this is true; inside it, main fire waits on the stage, and a missing
        /// stage counts as blocked.
        /// </summary>
        public bool NIAllowsMain { get { return !neutralIMotion || (niStage != null && niStage.MainAllowed); } }
        public int NIPhase { get { return niStage != null ? niStage.Phase : 0; } }
        /// <summary>
        /// The stage clock is divided by 6000, so a clock of 3000 reads as 0.5; it reads 0 when no
        /// stage exists.
        /// </summary>
        public float NISourcePoseTime { get { return niStage != null ? niStage.Clock / 6000f : 0f; } }
        /// <summary>
        /// The heading is captured once here, and every later local vector is rotated by this fixed
        /// heading, not the current facing. Each start builds a new stage and rewires all callbacks
        /// as closures over the live TargetLock and Body.
        /// </summary>
        void BeginNeutralIMotion() {
            neutralIMotion = true; neutralIMotionClock = niRemainder = 0f; neutralIHeading = Facing();
            NeutralILastWritten = NeutralICapturedRecovery = Vector3.zero;
            OriginalMotion.Begin("50spmovefr11a_sht_air_fr", neutralIHeading, false, false);
            niStage = new DraratixNIStage();
            niStage.VM.ObserveSyscall += ObserveOriginalEffect;
            // Distance and TargetAngle fall back to 10000 and 0 whenever this returns false: lock
            // disabled, no target, or a dead target.
            niStage.HasTarget = () => TargetLock != null && TargetLock.Enabled && TargetLock.Target != null && TargetLock.Target.healthComponent.alive;
            // The world distance is divided by WorldScale and multiplied by 100; for example, 5
            // units with a WorldScale of 0.5 gives 1000.
            niStage.Distance = () => niStage.HasTarget() ? Vector3.Distance(Body.corePosition, TargetLock.Target.corePosition)/DraratixProjectileRules.WorldScale*100f : 10000f;
            // Signed yaw about world up from the captured heading, times 100; a target 30 degrees
            // to the right gives 3000, and one to the left gives a negative value.
            niStage.TargetAngle = () => niStage.HasTarget() ? Vector3.SignedAngle(neutralIHeading, TargetLock.Target.corePosition-Body.corePosition, Vector3.up)*100f : 0f;
            // Rotates the current world velocity into the frame of the captured heading.
            niStage.Incoming = () => Quaternion.Inverse(Quaternion.LookRotation(neutralIHeading))*Body.characterMotor.velocity;
            // Only a spend of exactly 32 counts as a callback; every amount is deducted and added
            // to the cost total.
            niStage.Spend = amount => { DeductSourceBoost(amount); NeutralICostUnits += amount; if (amount == 32) NeutralICostCallbacks++; };
            // Only two pose ids are mapped to animations, and any other id throws. The blend
            // argument is not used.
            niStage.Bind = (pose,blend) => { string action = pose == 207033151u ? "50spmovefr11a_sht_air_fr" : pose == 3928328623u ? "kamae_sht_air_fr" : null; if (action == null) throw new InvalidDataException("NI source pose"); Animate(action, 60f); };
            Visual.BeginNativeSource("NI"); niStage.AnimationCommand = Visual.NativeStageCommand; niStage.AnimationAdvance = Visual.AdvanceNativeStage;
            // Setting dashUntil to now ends any running dash as the stage starts.
            niStage.Enter(); dashUntil = Time.time; NeutralIStarts++; LastNeutralIStarted = Time.time;
        }
        /// <summary>
        /// Neither cancel nor complete clears niStage, so NIPhase and NISourcePoseTime keep reading
        /// the last stage afterwards.
        /// </summary>
        void CancelNeutralIMotion() { if (!neutralIMotion) return; neutralIMotion = neutralICost = false; if (Visual != null) Visual.ClearNativeBody(); ActionUntil = Time.time; if (OriginalMotion != null) OriginalMotion.PreserveAirMomentum(); }
        /// <summary>
        /// Returns false and leaves the motion running until the stage reports Ended. Only a
        /// completed motion records LastNeutralICostEnd.
        /// </summary>
        public bool CompleteNeutralIMotion() { if (!neutralIMotion || niStage == null || !niStage.Ended) return false; neutralIMotion = neutralICost = false; if (Visual != null) Visual.ClearNativeBody(); LastNeutralICostEnd = Time.time; ActionUntil = Time.time; OriginalMotion.PreserveAirMomentum(); return true; }
        /// <summary>
        /// Turns a variable frame time into whole 1/60 s stage steps. niRemainder holds the
        /// fraction of the current step already used and carries over between calls. Each slice
        /// runs at most to the end of that step, adds the stage velocity rotated by the heading,
        /// and steps the stage when the step fills. Example from remainder 0 with dt 0.025: one
        /// 1/60 s slice fills the step and calls Step(), then 0.00833 s leaves the remainder at 0.5
        /// for the next call.
        /// </summary>
        public Vector3 AddNeutralIMotion(Vector3 velocity,float dt) {
            if(!neutralIMotion)return velocity; float remaining=dt; Vector3 localDelta=Vector3.zero;
            // The 0.99999 threshold absorbs float rounding so a step that is full is never
            // skipped. Slot4 is captured in world space only on the step that enters phase 3, and
            // every step spent in phase 3 is counted.
            while(remaining>0.000001f){float stepLimit=Mathf.Min(remaining,(1f-niRemainder)/60f);localDelta+=Quaternion.LookRotation(neutralIHeading)*niStage.Velocity*stepLimit;niRemainder+=stepLimit*60f;remaining-=stepLimit;if(niRemainder>=0.99999f){niRemainder=0f;int previous=niStage.Phase;niStage.Step();if(previous!=3&&niStage.Phase==3)NeutralICapturedRecovery=Quaternion.LookRotation(neutralIHeading)*niStage.Slot4;if(niStage.Phase==3)NeutralIRecoveryWrites++;}}
            // The result is the average velocity over dt, and only x and z are replaced, so the
            // caller's vertical velocity passes through. With dt of 0 the loop does nothing and x
            // and z become 0; the 0.0001 floor stops a division by zero.
            velocity.x=localDelta.x/Mathf.Max(dt,0.0001f); velocity.z=localDelta.z/Mathf.Max(dt,0.0001f); neutralIMotionClock+=dt;NeutralILastElapsed=neutralIMotionClock;NeutralISourceSpeed=niStage.Speed;NeutralILastWritten=velocity;NeutralIMotionWrites++;return velocity;
        }
        IEnumerator NeutralIMotionSmoke() { yield return NIStageSmoke(); }

        public float ChargeValue { get { return chargeState.Value; } }
        public bool SourceChargeReady { get { return chargeState.Ready; } }

        /// <summary>
        /// Runs offline stepper checks first, then a live check against a summoned target with
        /// temporarily granted items. Everything granted is removed again in the finally block
        /// before the JSON is written.
        /// </summary>
        IEnumerator ItemHomingSmoke() {
            ItemHomingCheck check=new ItemHomingCheck();
            DraratixProjectileRules.Load();
            uint pack=1470642578u;
            int simulatedHits=0;
            for(int c=0;c<12;c++) {
                // Even cases launch 35 degrees to one side of forward and odd cases 35 degrees to
                // the other.
                DraratixMissileStepper sim=new DraratixMissileStepper(pack,Vector3.zero,Quaternion.Euler(0f,c%2==0?35f:-35f,0f)*Vector3.forward);
                sim.ReliableHoming=true;
                bool contact=false;
                // The target starts 2 + c%3 high and 18 + 2c ahead; case 5 starts at height 4 and
                // distance 28.
                Vector3 p=new Vector3(0f,2f+(c%3),18f+c*2),lastTarget=p;
                // Each case gets at most 360 frames, six seconds at 60 Hz, and stops at the first
                // contact.
                for(int f=0;f<360&&!contact;f++) {
                    float t=(f+1)/60f;
                    Vector3 targetAt=lastTarget=new Vector3(Mathf.Sin(t*2f+c)*5f,2f+(c%3)+Mathf.Sin(t*1.7f)*3f,18f+c*2+Mathf.Cos(t*1.3f)*4f);
                    // Finds the point on the step segment a to b closest to the target, clamped to
                    // the segment. A zero-length segment uses a. Contact means that point is
                    // within 0.65. The shared contact flag ends the frame loop.
                    sim.Hit=(a,b)=>{Vector3 s=b-a;float u=s.sqrMagnitude>0.000001f?Mathf.Clamp01(Vector3.Dot(targetAt-a,s)/s.sqrMagnitude):0f;contact=Vector3.Distance(a+s*u,targetAt)<0.65f;return contact;};
                    // The stepper receives both the previous target position p and the current
                    // one, so it sees the target's motion.
                    sim.Advance(1f/60f,p,targetAt,true);
                    p=targetAt;
                }
                if(contact)simulatedHits++;
                check.simulatedCases++;
            }
            check.simulatedHits=simulatedHits;
            // The check passes only if all 12 cases hit.
            check.movingTargetsHit=simulatedHits==check.simulatedCases;
            DraratixMissileStepper cut=new DraratixMissileStepper(pack,Vector3.zero,Vector3.forward);
            // After BreakGuidance, a target off to the right must leave Forward exactly unchanged
            // and Guidance false.
            cut.ReliableHoming=true;cut.BreakGuidance();cut.Advance(0.2f,Vector3.right*10f,Vector3.right*20f,true);
            check.cutGuidancePreserved=!cut.Guidance&&cut.Forward==Vector3.forward;
            DraratixMissileStepper straight=new DraratixMissileStepper(pack,Vector3.zero,Vector3.forward);
            straight.ReliableHoming=true;straight.Advance(0.1f,Vector3.right,Vector3.right,false);
            check.noTargetStraight=straight.Forward==Vector3.forward;
            // The stepper's speed must match the rule speed for age Age-1, converted by
            // WorldScale*60, within 0.01.
            check.sourceSpeedUnchanged=Mathf.Abs(straight.Speed-DraratixProjectileRules.Speed(pack,straight.Age-1)*DraratixProjectileRules.WorldScale*60f)<0.01f;
            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> load=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab"); yield return load;
            CharacterMaster master=null; Inventory inv=Body.inventory;
            // The permanent counts are saved first so the cleanup can remove only what this check
            // added.
            int syringe=inv.GetItemCountPermanent(RoR2Content.Items.Syringe),icbm=inv.GetItemCountPermanent(DLC1Content.Items.MoreMissile),
                crowbar=inv.GetItemCountPermanent(RoR2Content.Items.Crowbar),bleed=inv.GetItemCountPermanent(RoR2Content.Items.BleedOnHit),
                alien=inv.GetItemCountPermanent(RoR2Content.Items.AlienHead),backup=inv.GetItemCountPermanent(RoR2Content.Items.SecondarySkillMagazine);
            bool oldLock=TargetLock.Enabled,oldAim=qaAimEnabled;CharacterBody oldTarget=TargetLock.Target;Vector3 oldPoint=qaAimPoint;
            Action<DamageReport> itemHitHandler=null;
            try{StopWeaponAction();OriginalMotion.Stop();
                // The summon is placed 50 units above the body on the monster team, ignoring the
                // team member limit.
                master=new MasterSummon { masterPrefab=load.Result,position=Body.corePosition+Vector3.up*50f,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true,useAmbientLevel=false}.Perform();
                yield return new WaitForSeconds(0.2f); CharacterBody target=master.GetBody();
                // AI is turned off and health is raised to 100000 and refilled. Gravity and
                // velocity are zeroed so the target hangs still. SyncTransforms makes the hurtbox
                // position read below current.
                foreach(RoR2.CharacterAI.BaseAI ai in master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true))ai.enabled=false;
                target.baseMaxHealth=100000f;target.RecalculateStats();target.healthComponent.HealFraction(1f,default(ProcChainMask));
                target.characterMotor.gravityScale=0f;target.characterMotor.velocity=Vector3.zero;Physics.SyncTransforms();
                Vector3 pos=target.mainHurtBox.transform.position;
                DraratixDamageGroup damageGroup=new DraratixDamageGroup { Source=DamageSource.Secondary };
                float hp=target.healthComponent.health;
                uint hitGroup=DraratixProjectileRules.Rows[pack].hit;
                // Each damage figure is the drop in health from one hit. The two hits use the same
                // hit group and arguments, first without a Crowbar and then with one.
                damageGroup.Damage(Body,target.healthComponent,hitGroup,12f,false,pos,0f,null,default(ProcChainMask));
                check.baseDamage=hp-target.healthComponent.health;
                inv.GiveItemPermanent(RoR2Content.Items.Crowbar,1);
                target.healthComponent.HealFraction(1f,default(ProcChainMask)); hp=target.healthComponent.health;
                // A new group is built so the second hit starts from the same group state as the
                // first.
                damageGroup=new DraratixDamageGroup { Source=DamageSource.Secondary };
                damageGroup.Damage(Body,target.healthComponent,hitGroup,12f,false,pos,0f,null,default(ProcChainMask));
                check.boostedDamage=hp-target.healthComponent.health;check.damageItemScales=check.boostedDamage>check.baseDamage;
                inv.GiveItemPermanent(RoR2Content.Items.Syringe,8);Body.RecalculateStats();
                check.attackSpeed=Body.attackSpeed;
                mainWasHeld=false;mainAmmo=150;mainReload=0f;
                ActionUntil=LandingUntil=0f;qaAimEnabled=true;qaAimPoint=Body.corePosition+BodyHeading*50f;TargetLock.Enabled=false;
                UpdateMainBurst(true);
                check.mainInterval=mainNextPair-mainBurstStarted;
                // The pair interval must equal 4/60 s divided by attack speed; at attack speed 2
                // that is about 0.0333 s.
                check.attackSpeedScales=Mathf.Abs(check.mainInterval-(4f/60f)/Body.attackSpeed)<0.001f;
                StopWeaponAction();qaFire=Firing=mainBurst=false;
                inv.GiveItemPermanent(RoR2Content.Items.AlienHead,2);inv.GiveItemPermanent(RoR2Content.Items.SecondarySkillMagazine,2);
                Body.RecalculateStats();
                // Waits one frame after the stat recalculation before reading the item-adjusted
                // capacity.
                yield return null;UpdateItemCapacity();
                check.cooldownItems=ItemRecharge(5f,Body.skillLocator.secondary)<5f;
                check.backupMagazine=MissileCapacity==42+backup;
                nextMissile=0f;missileAmmo=1;missileReload=0f;
                FireOrdinaryMicro();
                // With one missile loaded, a single shot must empty the ammo and set the reload to
                // now plus the item-adjusted recharge of a 5 s base.
                check.actualReloadScales=missileAmmo==0&&Mathf.Abs(missileReload-Time.time-ItemRecharge(5f,Body.skillLocator.secondary))<0.01f;
                missileAmmo=MissileCapacity;missileReload=0f;
                int sourceShots=SourceShotsFired;float sourceAt=Time.time;FireSourceCS("neutral");
                string csAction=SourceActionName;float expected=DraratixSourceWeapons.Actions[csAction].duration/Body.attackSpeed;
                // Waits until the action clears or its attack-speed-scaled duration plus 0.3 s
                // passes. The check then asks for exactly 6 shots and an end within the duration
                // plus 0.15 s.
                float csEnd=Time.time+expected+0.3f;
                while(SourceActionName!=null&&Time.time<csEnd)yield return null;
                check.CSAttackSpeedScales=SourceActionName==null&&SourceShotsFired-sourceShots==6&&Time.time-sourceAt<=expected+0.15f;
                inv.GiveItemPermanent(DLC1Content.Items.MoreMissile,1);inv.GiveItemPermanent(RoR2Content.Items.BleedOnHit,200);
                // The spawned missile takes the pending shot and group. They are cleared in
                // finally even if FireMissile throws.
                int before=0;DraratixMissileFlight.Pending=DraratixSourceWeapons.Shots[pack];DraratixMissileFlight.PendingGroup=new DraratixDamageGroup { Source=DamageSource.Secondary };
                var itemMask=new ProcChainMask();itemMask.AddProc(ProcType.Missile);
                // Flags whether any damage from this object to the target is tagged with the
                // Secondary damage source.
                itemHitHandler=report=>{if(report!=null&&report.victimBody==target&&report.damageInfo.attacker==gameObject)check.skillSourceTagged|=report.damageInfo.damageType.damageSource==DamageSource.Secondary;};
                GlobalEventManager.onServerDamageDealt+=itemHitHandler;
                try{MissileUtils.FireMissile(pos-Vector3.forward*12f,Body,itemMask,target.mainHurtBox.gameObject,Body.damage,false,DraratixContent.Missile,DamageColorIndex.Default,Vector3.forward,0f,false);
                }finally{DraratixMissileFlight.Pending=null;DraratixMissileFlight.PendingGroup=null;}
                // Counts this object's missiles within 20 units of the target; with one extra
                // missile item the check expects 3.
                foreach(DraratixMissileFlight f in FindObjectsOfType<DraratixMissileFlight>()){ProjectileController p=f.GetComponent<ProjectileController>();if(p.owner==gameObject&&Vector3.Distance(f.transform.position,pos)<20f){before++;check.procMaskPreserved|=p.procChainMask.HasProc(ProcType.Missile);}}
                check.extraMissiles=before;check.ICBMThreeMissiles=before==3;
                hp=target.healthComponent.health;float until=Time.time+2.5f;
                // Polls for up to 2.5 s until the target's health drops, recording how close each
                // missile gets.
                while(Time.time<until&&target.healthComponent.health>=hp){
                    foreach(DraratixMissileFlight f in FindObjectsOfType<DraratixMissileFlight>()) if(f.GetComponent<ProjectileController>().owner==gameObject){
                        check.trackedFrames++;
                        check.closestMissile=Mathf.Min(check.closestMissile,Vector3.Distance(f.SimulatedPosition,target.mainHurtBox.transform.position));
                        check.lastFlight="age="+f.SourceAge+" guidance="+f.Guidance+" pos="+f.SimulatedPosition+" target="+target.mainHurtBox.transform.position;
                    }
                    yield return null;
                }
                check.actualMissileDamage=target.healthComponent.health<hp;check.actualHits=check.actualMissileDamage?1:0;
                // A DotController on the target is taken as the sign that an on-hit item proc
                // happened.
                check.nativeItemProc=DotController.FindDotController(target.gameObject)!=null;check.procEvents=check.nativeItemProc?1:0;
            }finally{
                if(itemHitHandler!=null)GlobalEventManager.onServerDamageDealt-=itemHitHandler;
                StopWeaponAction();qaFire=Firing=mainBurst=false;
                mainWasHeld=false;mainAmmo=150;mainReload=0f;
                foreach(DraratixMissileFlight f in FindObjectsOfType<DraratixMissileFlight>())if(f.GetComponent<ProjectileController>().owner==gameObject)NetworkServer.Destroy(f.gameObject);
                // Removes only the surplus over each saved count. Saved 1 and now 2 removes 1;
                // counts that fell below the saved value are left as they are.
                foreach(Tuple<ItemDef,int> restore in new Tuple<ItemDef,int>[] {Tuple.Create(RoR2Content.Items.Syringe,syringe),Tuple.Create(DLC1Content.Items.MoreMissile,icbm),Tuple.Create(RoR2Content.Items.Crowbar,crowbar),Tuple.Create(RoR2Content.Items.BleedOnHit,bleed),Tuple.Create(RoR2Content.Items.AlienHead,alien),Tuple.Create(RoR2Content.Items.SecondarySkillMagazine,backup)}) { int remove=inv.GetItemCountPermanent(restore.Item1)-restore.Item2;if(remove>0)inv.RemoveItemPermanent(restore.Item1,remove); }
                Body.RecalculateStats();
                TargetLock.Enabled=oldLock;TargetLock.Target=oldTarget;qaAimEnabled=oldAim;qaAimPoint=oldPoint;
                if(master!=null){if(master.GetBody()!=null)NetworkServer.Destroy(master.GetBody().gameObject);NetworkServer.Destroy(master.gameObject);}
                UpdateItemCapacity();
                // The check passes only when all six item counts equal their saved values again.
                check.inventoryRestored=inv.GetItemCountPermanent(RoR2Content.Items.AlienHead)==alien&&inv.GetItemCountPermanent(RoR2Content.Items.SecondarySkillMagazine)==backup
                    &&inv.GetItemCountPermanent(RoR2Content.Items.Syringe)==syringe&&inv.GetItemCountPermanent(DLC1Content.Items.MoreMissile)==icbm
                    &&inv.GetItemCountPermanent(RoR2Content.Items.Crowbar)==crowbar&&inv.GetItemCountPermanent(RoR2Content.Items.BleedOnHit)==bleed;
                check.cleanup=true;
            }
            // Written after the finally block, so the file includes the cleanup results.
            File.WriteAllText(EvidencePath("item_homing_smoke.json"),JsonUtility.ToJson(check,true));
            Debug.Log("[EvsaVel.Playable] ITEM_HOMING "+JsonUtility.ToJson(check));
        }

        /// <summary>
        /// Checks catch-up after a hitch, the minimum shots for a tap, cadence at 15, 30 and 60
        /// fps, and fire with the timescale at zero. It also reads the muzzle and bullet render
        /// counters, then puts the frame rate, aim and weapon state back.
        /// </summary>
        IEnumerator MainFeelSmoke() {
            var e = new MainFeelCheck();
            int savedFPS = Application.targetFrameRate, savedVsync = QualitySettings.vSyncCount;
            bool oldAim = qaAimEnabled, oldLock = TargetLock.Enabled;
            Vector3 oldPoint = qaAimPoint;
            var fx = GetComponent<DraratixMainEffects>();
            var bullets = GetComponent<DraratixBallistics>();
            try {
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
                TargetLock.Enabled=false;qaAimEnabled=true;qaAimPoint=Body.corePosition+BodyHeading*100f;
                qaFire=mainWasHeld=false;
                mainAmmo=150;mainReload=0f;
                int before=Rounds;
                UpdateMainBurst(true);
                // Moving both timestamps back 0.25 s fakes a hitch. Pairs fall due at 0, 1/15,
                // 2/15 and 0.2 s, so 4 pairs and 8 rounds must come out at once.
                mainNextPair-=0.25f;mainBurstStarted-=0.25f;
                DrainMainPairs(Time.time,true);
                e.hitchCatchesElapsedPairs=Rounds-before==8&&mainPairs==4;
                mainNextPair-=0.2f;mainBurstStarted-=0.2f;
                DrainMainPairs(Time.time,false);
                // Another 0.2 s back with fire released must add just one pair, giving 5 pairs and
                // 10 rounds in total, and end the burst.
                e.tapMinimumPreserved=Rounds-before==10&&mainPairs==5&&!mainBurst;
                UpdateMainBurst(false);bullets.Clear();fx.Clear();
                foreach(int fps in new[]{15,30,60}) {
                    // Unity ignores targetFrameRate while vSyncCount is above zero, so vsync is
                    // switched off first.
                    QualitySettings.vSyncCount=0;Application.targetFrameRate=fps;
                    yield return new WaitForSecondsRealtime(0.15f);
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
                    mainWasHeld=false;mainAmmo=150;mainReload=0f;
                    int history=SourceShotHistory.Count;before=Rounds;qaFire=true;
                    // Holding fire for 1.08 s covers 15 pairs spaced 4/60 s apart, and completion
                    // expects 30 rounds, 30 traces and ammo down from 150 to 120.
                    float at=Time.time;UpdateMainBurst(true);yield return new WaitForSeconds(1.08f);
                    var row=new MainCadenceCase { fps=fps,rounds=Rounds-before,ammo=mainAmmo,duration=Time.time-at,paired=true,deadlineError=0f };
                    qaFire=mainBurst=Firing=false;
                    var traces=SourceShotHistory.GetRange(history,SourceShotHistory.Count-history);
                    row.events=traces.Count;
                    for(int expected=0;expected<traces.Count;expected++){
                        var trace=traces[expected];row.paired&=trace.action=="main"&&trace.muzzleResolved;
                        // Each odd trace must share its requested time with the trace before it,
                        // so shots come in pairs.
                        if(expected%2==1)row.paired&=Mathf.Abs(trace.requestedTime-traces[expected-1].requestedTime)<0.0001f;
                        // Integer division expected/2 gives the pair index. Trace 5 belongs to
                        // pair 2, which is due at 8/60, about 0.133 s.
                        row.deadlineError=Mathf.Max(row.deadlineError,Mathf.Abs(trace.requestedTime-expected/2*4f/60f));
                        row.maxDispatchDelay=Mathf.Max(row.maxDispatchDelay,trace.actualTime-trace.requestedTime);
                    }
                    row.sourceCadence=row.deadlineError<0.001f;
                    row.completed=row.rounds==30&&row.ammo==120&&row.events==30;
                    // Fire stays held after the burst, and no round may fire for 0.2 s without a
                    // release.
                    int after=Rounds;qaFire=true;yield return new WaitForSeconds(0.2f);
                    row.releaseRequired=Rounds==after;qaFire=false;
                    yield return null;e.cases.Add(row);
                }
                Application.targetFrameRate=savedFPS;QualitySettings.vSyncCount=savedVsync;
                mainWasHeld=false;mainAmmo=150;mainReload=0f;qaFire=true;UpdateMainBurst(true);
                yield return new WaitForSeconds(0.16f);yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("main_original_layers_actual.png"));
                float oldScale=Time.timeScale;before=Rounds;
                try {
                    // The wait uses realtime because scaled time does not advance at timescale 0;
                    // no round may fire during it.
                    Time.timeScale=0f;yield return new WaitForSecondsRealtime(0.12f);
                    e.pausedNoFire=Rounds==before;
                } finally { Time.timeScale=oldScale; }
                // The expected layout has a unit flare, a streak stretched ten times along x,
                // and a hidden shell.
                e.sourceRenderLayers=DraratixMainEffectsAssets.FlareScale==Vector3.one&&DraratixMainEffectsAssets.StreakScale==new Vector3(10f,1f,1f)&&DraratixMainEffectsAssets.ShellScale==Vector3.zero;
                e.additiveMaterial=fx.AdditiveBlend;e.shader=fx.ShaderName;
                e.actualMuzzleFollow=fx.AttachmentError<0.001f;e.attachmentError=fx.AttachmentError;
                e.muzzlePulses=fx.Pulses;e.muzzleFrames=fx.RenderedFrames;e.bulletFrames=bullets.RenderedFrames;
                e.visibleMuzzle=fx.CameraVisibleFrames>0&&fx.Pulses>10;e.visibleProjectiles=bullets.CameraVisibleFrames>0;
                // Both effect pools must report zero dropped entries.
                e.noPoolOverflow=fx.Dropped==0&&bullets.Dropped==0;
            } finally {
                // Runs even when an earlier step throws, restoring frame rate, vsync, weapon state
                // and aim.
                Application.targetFrameRate=savedFPS;QualitySettings.vSyncCount=savedVsync;
                qaFire=Firing=mainBurst=pendingMain=mainWasHeld=false;
                mainAmmo=150;mainReload=0f;qaAimEnabled=oldAim;qaAimPoint=oldPoint;TargetLock.Enabled=oldLock;
                fx.Clear();bullets.Clear();e.cleanup=true;
            }
            string payload=JsonUtility.ToJson(e,true);
            var cases=new List<string>();
            foreach(var row in e.cases)cases.Add(JsonUtility.ToJson(row));
            // Cuts the closing brace from the object JSON and appends a "cases" array built from
            // each row's own JSON.
            payload=payload.TrimEnd().TrimEnd('}')+",\"cases\":["+string.Join(",",cases.ToArray())+"]}";
            File.WriteAllText(EvidencePath("main_feel_smoke.json"),payload);
            Debug.Log("[EvsaVel.Playable] MAIN_FEEL "+payload);
        }
    }
}
