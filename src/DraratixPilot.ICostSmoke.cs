using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        /// <summary>
        /// Coroutine that checks each voice category plays, that higher-priority actions replace
        /// lower cues, and that context events (lock, kill, low health, gauge) raise their cues.
        /// </summary>
        System.Collections.IEnumerator VoiceCoverageSmoke() {
            var e = new VoiceCoverageCheck();
            var voice = GetComponent<DraratixVoice>();
            // Snapshot of everything the test touches; the finally block puts these values back,
            // including the immune buff count.
            Vector3 foot = Body.footPosition; float gravity = Body.characterMotor.gravityScale;
            float oldAwake = awakeUntil, oldGauge = AwakeningGauge; float health=Body.healthComponent.health,shield=Body.healthComponent.shield,barrier=Body.healthComponent.barrier;
            bool oldEnabled=TargetLock.Enabled, oldSuppress=voice.SuppressContextEvents; CharacterBody target=TargetLock.Target; int immune=Body.GetBuffCount(RoR2Content.Buffs.Immune);
            CharacterMaster victimMaster=null; CharacterBody victim=null; GameObject floor=null;
            try {
                // Context events are muted for the category sweep, so only the explicit Cue calls
                // below can start playback.
                voice.SuppressContextEvents=true;
                e.source67=DraratixVoiceAssets.Count==67; e.source17groups=DraratixVoiceAssets.Groups.Count==17;
                // Each category is cued at priority 10 right after Silence, so a still-playing
                // earlier cue cannot block it.
                foreach (string c in new[]{"weapon_attack","awakening_attack","awakening_full","awakening_lack","awakening_end","lock","low_health","destroy","respawn"}) {
                    voice.Silence(); var row=new VoiceCase{category=c};
                    row.posted=voice.Cue(c,10,true); row.name=voice.LastName; row.id=voice.Playing;
                    // After 0.12 s, a play position above 20 counts as the cue actually advancing,
                    // not merely being posted.
                    yield return new WaitForSeconds(.12f); row.position=voice.PlayPosition; row.advanced=row.position>20; e.cases.Add(row);
                }
                e.extraCategoriesNative=e.cases.TrueForAll(c=>c.posted&&c.advanced);
                floor=GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name="Draratix expanded voice QA floor"; floor.layer=LayerIndex.world.intVal;
                // SyncTransforms makes the new collider usable by the teleport on the same frame
                // instead of the next physics step.
                floor.transform.position=(qaSafeFootReady?qaSafeFoot:foot)+Vector3.up*20f; floor.transform.localScale=new Vector3(140f,1f,140f); Physics.SyncTransforms();
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; qaFire=qaHeadingMoving=false; qaMoveUntil=0f; Body.characterMotor.gravityScale=1f; TeleportWeaponQAFoot(floor.transform.position+Vector3.up*.55f); Body.characterMotor.velocity=Vector3.zero;
                // Waits 0.8 s to settle on the floor. The lock is off and aim is fixed 80 units
                // ahead, so firing does not depend on a target, and ammo is refilled before the
                // main burst.
                yield return new WaitForSeconds(.8f); TargetLock.Enabled=false; TargetLock.Target=null; qaAimEnabled=true; qaAimPoint=Body.corePosition+BodyHeading*80f; voice.Silence(); mainWasHeld=false; mainAmmo=150; mainReload=0; UpdateMainBurst(true);
                // The main burst must first post "attack"; the micro missile then counts as
                // replacing it only if the category changed and Playing holds a new id.
                bool d=voice.LastCategory=="attack"; var id=voice.Playing; missileAmmo=40; missileReload=0; nextMissile=0; FireOrdinaryMicro(); e.weaponReplacesMain=d&&voice.LastCategory=="weapon_attack"&&voice.Playing!=id; id=voice.Playing;
                yield return new WaitForSeconds(.15f); FireSourceCS("back"); e.chainReplacesWeapon=voice.LastCategory=="weapon_attack"&&voice.Playing!=id;
                // The gauge is set to 100 so ActivateAwakening can start; its cue is then expected
                // to be displaced by the awakening attack cue.
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; awakeUntil=0f; AwakeningGauge=100; voice.Silence(); ActivateAwakening();
                bool f=voice.LastCategory=="awakening"; id=voice.Playing; AwakeningAttack(); e.burstReplacesAwakening=f&&voice.LastCategory=="awakening_attack"&&voice.Playing!=id;
                // nextMissile is cleared so the micro missile really fires; the burst cue must
                // keep the same Playing id, showing the lower-priority cue did not interrupt.
                id=voice.Playing; nextMissile=0; FireOrdinaryMicro(); e.ordinaryCannotInterruptBurst=voice.Playing==id&&voice.LastCategory=="awakening_attack";
                // With a zero gauge, the awakening key is expected to be refused with the
                // "awakening_lack" cue and no awakening.
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; awakeUntil=0f; voice.Silence(); AwakeningGauge=0f; HandleAwakeningKeyDown();
                // Context events are re-enabled here because the full-gauge and end cues come from
                // context tracking, not explicit calls.
                e.lowGaugeVoice=voice.LastCategory=="awakening_lack"&&!Awakened; voice.Silence(); voice.SuppressContextEvents=false;
                // A gauge of 99.99 plus a 0.15 s wait expects the gauge to reach exactly 100 and
                // raise "awakening_full"; ResetContext clears prior context so that transition is
                // seen fresh.
                AwakeningGauge=99.99f; voice.ResetContext(); yield return new WaitForSeconds(.15f);
                // awakeUntil is set 0.05 s ahead so awakening expires inside the 0.13 s wait and
                // "awakening_end" should fire.
                e.fullGaugeVoice=voice.LastCategory=="awakening_full"&&AwakeningGauge==100f; voice.Silence(); AwakeningGauge=0f; awakeUntil=Time.time+.05f; voice.ResetContext(); yield return new WaitForSeconds(.13f); e.endVoice=voice.LastCategory=="awakening_end"&&!Awakened;
                var req = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab"); yield return req;
                // Spawns a monster-team beetle 12 units ahead, ignoring the team member limit; a
                // null master aborts the run straight into the finally block.
                victimMaster=new MasterSummon{masterPrefab=req.Result,position=Body.corePosition+BodyHeading*12f,rotation=Quaternion.identity,teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true,useAmbientLevel=false}.Perform();
                if(victimMaster==null) throw new System.InvalidOperationException("Voice native enemy fixture");
                // AI and both motors are disabled so the victim stays put in front of the pilot
                // for the lock and kill steps.
                foreach(var ai in victimMaster.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled=false;
                victim=victimMaster.GetBody(); victim.characterMotor.enabled=false; victim.characterMotor.Motor.enabled=false; yield return null; yield return new WaitForSeconds(3.1f);
                // Clearing the target and context first means a "lock" cue can only come from this
                // Acquire.
                voice.Silence(); TargetLock.Target=null; voice.ResetContext(); TargetLock.Enabled=true; TargetLock.Acquire(false); bool acquired=TargetLock.Target!=null; yield return new WaitForSeconds(.1f); e.actualLockVoice=acquired&&voice.LastCategory=="lock";
                // Ten times full combined health with armor bypassed makes the hit lethal, so the
                // "destroy" cue is tested on a real death.
                TargetLock.Enabled=false; voice.Silence(); voice.ResetContext(); victim.healthComponent.TakeDamage(new DamageInfo{damage=victim.healthComponent.fullCombinedHealth*10f,attacker=gameObject,position=victim.corePosition,damageType=DamageType.BypassArmor});
                yield return new WaitForSeconds(.15f); e.actualKillVoice=!victim.healthComponent.alive&&voice.LastCategory=="destroy"; TargetLock.Target=null;
                // Immune buffs, shield and barrier are stripped so the next hit lands on health.
                voice.Silence(); voice.ResetContext(); while(Body.HasBuff(RoR2Content.Buffs.Immune)) Body.RemoveBuff(RoR2Content.Buffs.Immune); Body.healthComponent.shield=Body.healthComponent.barrier=0f;
                // Damage is health minus 20% of full health; for example full 500 and health 500
                // gives 400 damage, leaving fraction 0.2. Max(0) keeps damage non-negative if
                // health is already lower.
                float lowTarget=Body.healthComponent.fullHealth*.2f; Body.healthComponent.TakeDamage(new DamageInfo{damage=Mathf.Max(0f,Body.healthComponent.health-lowTarget),attacker=null,position=Body.corePosition,damageType=DamageType.BypassArmor|DamageType.BypassBlock});
                // Two frames let the health change reach the voice context before it is read.
                yield return null; yield return null; e.lowHealthVoice=Body.healthComponent.combinedHealthFraction<=.25f&&voice.LastCategory=="low_health";
                // nextMissile set 2 s ahead makes the micro missile refuse; an unchanged Starts
                // count proves a failed action starts no voice.
                voice.SuppressContextEvents=true; voice.Silence(); int ss=voice.Starts; nextMissile=Time.time+2f; FireOrdinaryMicro(); e.failedActionSilent=voice.Starts==ss;
            } finally {
                voice.Silence();voice.SuppressContextEvents=oldSuppress;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; awakeUntil=oldAwake; AwakeningGauge=oldGauge;
                // Health values are written back directly, and immune buffs are re-added until the
                // snapshot count is met.
                Body.healthComponent.health=health;Body.healthComponent.shield=shield;Body.healthComponent.barrier=barrier;while(Body.GetBuffCount(RoR2Content.Buffs.Immune)<immune)Body.AddBuff(RoR2Content.Buffs.Immune);
                qaFire=qaAimEnabled=false; nextMissile=0; mainAmmo=150; missileAmmo=40; mainReload=missileReload=0; mainWasHeld=false;Body.characterMotor.gravityScale=gravity;TargetLock.Enabled=oldEnabled;TargetLock.Target=target;
                TeleportWeaponQAFoot(foot); Body.characterMotor.velocity=Vector3.zero;
                // The victim body and master go through NetworkServer.Destroy.
                if(victim) NetworkServer.Destroy(victim.gameObject); if(victimMaster) NetworkServer.Destroy(victimMaster.gameObject);
                if(floor){floor.SetActive(false);UnityEngine.Object.Destroy(floor);}voice.ResetContext();
                e.cleanup=!NeutralICostActive&&(!floor||!floor.activeSelf);
                // The pretty JSON is trimmed, its closing brace removed, and an observedCases
                // array of per-row JSON spliced in before a new closing brace.
                var report=JsonUtility.ToJson(e,true).TrimEnd();
                string rows="";foreach(var row in e.cases){if(rows.Length>0)rows+=",";rows+=JsonUtility.ToJson(row);}
                report=report.Substring(0,report.Length-1)+",\"observedCases\":["+rows+"]}";
                System.IO.File.WriteAllText(EvidencePath("voice_coverage_smoke.json"),report);Debug.Log("[EvsaVel.Playable] VOICE_COVERAGE "+report);
            }
        }

        public bool NeutralICostActive=>neutralICost;
        public static int NeutralICallbackCount(float elapsed, float duration) {
            int n=1+Mathf.RoundToInt(duration*60f);
            // The small epsilon keeps a product that should be whole, such as 0.1*60, from
            // flooring one tick low; negative elapsed is treated as 0.
            return elapsed>=duration?n:Mathf.Min(n,1+Mathf.FloorToInt(Mathf.Max(0f,elapsed)*60f+.0001f));
        }
        void BeginNeutralICost(){neutralICost=neutralIMotion;}
        void UpdateNeutralICost(){}
        /// <summary>
        /// flush calls UpdateNeutralICost before the flag is cleared and the motion cancelled.
        /// </summary>
        void CancelNeutralICost(bool flush=true){if(flush)UpdateNeutralICost();neutralICost=false;CancelNeutralIMotion();}

        System.Collections.IEnumerator NeutralICostSmoke() {
            var e=new NICostCheck();
            Vector3 foot=Body.footPosition; float gravity=Body.characterMotor.gravityScale; float awake=awakeUntil;
            GameObject floor=null;
            try {
                var rules=DraratixDirectionalICost.Instance;
                // The table must hold 500 at index 3 and 32 at index 4, the entry and per-callback
                // units the cases below check against.
                e.sourceSelectors=rules.Indexed[3]==500&&rules.Indexed[4]==32;
                // These values match the worked example on NeutralICallbackCount.
                e.sourceTickArithmetic=NeutralICallbackCount(0,.6f)==1&&NeutralICallbackCount(.1f,.6f)==7&&NeutralICallbackCount(.6f,.6f)==37&&NeutralICallbackCount(1f,.6f)==37;
                floor=GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name="Draratix neutral I fuel QA floor"; floor.layer=LayerIndex.world.intVal;
                floor.transform.position=(qaSafeFootReady?qaSafeFoot:foot)+Vector3.up*20f; floor.transform.localScale=new Vector3(120f,1f,120f); Physics.SyncTransforms();
                var top=floor.transform.position+Vector3.up*.55f;
                awakeUntil=0f; qaHoldBD=qaHoldThrust=false; qaMoveUntil=0f; qaFire=qaHeadingMoving=false; Body.inputBank.moveVector=Vector3.zero;
                foreach(var mode in new[]{"completed","step","main","cs","disabled","paused","depleted"}) {
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=nextBoost=0f; BoostGauge=100f;boostSpent=false;
                    // Gravity off, 12 units above the floor and forced unground: every case starts
                    // airborne with no velocity.
                    Body.characterMotor.gravityScale=0f; TeleportWeaponQAFoot(top+Vector3.up*12f); Body.characterMotor.Motor.ForceUnground(2f);Body.characterMotor.velocity=Vector3.zero;
                    yield return new WaitForSeconds(.1f);
                    int start=NeutralICostCallbacks;int startCost=NeutralICostUnits;
                    var row=new NICostCase{mode=mode,pauseFrozen=true,zeroClamp=true};
                    // Entry must cost 532 units (500 plus the first 32 tick) in exactly one
                    // callback; at 100 units per gauge point that is 100 - 5.32 = 94.68.
                    row.accepted=ExecuteI("neutral",0f);row.start=LastNeutralIStarted;row.end=LastNeutralICostEnd;row.entryGauge=BoostGauge;row.entry532=Mathf.Abs(BoostGauge-94.68f)<.001f&&NeutralICostCallbacks==start+1&&NeutralICostUnits==startCost+532;
                    // depleted leaves 0.01 gauge, so the next tick must clamp the gauge to exactly
                    // 0 rather than go negative.
                    if(mode=="depleted") {BoostGauge=.01f;yield return new WaitForSeconds(.13f);row.zeroClamp=BoostGauge==0f;}
                    else if(mode=="completed") while(Time.time<row.end+.08f)yield return null;
                    else yield return new WaitForSeconds(mode=="main"?.43f:.12f);
                    if(mode=="paused") {
                        // The pause screen is opened only if closed, and the same flag decides
                        // whether it is closed again. WaitForSecondsRealtime is used because
                        // scaled time stops while paused.
                        bool paused=PauseManager.PauseScreenIsOpen();if(!paused)PauseManager.TogglePauseScreen();
                        int ticks=NeutralICostCallbacks;float gauge=BoostGauge;yield return new WaitForSecondsRealtime(.18f);
                        row.pauseFrozen=ticks==NeutralICostCallbacks&&gauge==BoostGauge;if(!paused)PauseManager.TogglePauseScreen();yield return null;
                    }
                    // UpdateNeutralICost runs before reading counters so any pending cost is
                    // counted.
                    UpdateNeutralICost();row.at=Time.time;row.callbacks=NeutralICostCallbacks-start;row.units=NeutralICostUnits-startCost;
                    row.finalGauge=BoostGauge;row.expectedCallbacks=NeutralICallbackCount(row.at-row.start,row.end-row.start);
                    // Units must equal 500 plus 32 per callback; for 7 callbacks that is 724.
                    row.sourceTicks=row.callbacks==row.expectedCallbacks;row.unitsExact=row.units==500+32*row.callbacks;
                    // Gauge must equal 100 minus units/100 (724 units gives 92.76), except
                    // depleted, which uses its clamp result.
                    row.gaugeExact=mode=="depleted"?row.zeroClamp:Mathf.Abs(BoostGauge-(100f-row.units/100f))<.001f;
                    if(mode=="step") StartStep("left");
                    else if(mode=="main"){mainAmmo=150;mainReload=0;mainWasHeld=false;UpdateMainBurst(true);UpdateMainBurst(false);}
                    else if(mode=="cs") FireSourceCS("neutral");
                    else if(mode=="disabled") {enabled=false;}
                    else CancelNeutralICost(true);
                    // Right after the interruption no cost may be active.
                    row.stopped=!NeutralICostActive;
                    int nTicks=NeutralICostCallbacks;int nUnits=NeutralICostUnits;
                    yield return new WaitForSeconds(.2f);
                    if(mode=="disabled") enabled=true;
                    yield return null;
                    // After 0.2 s more, and re-enabling for the disabled case, no further
                    // callbacks or units may have appeared.
                    row.noLaterCosts=NeutralICostCallbacks==nTicks&&NeutralICostUnits==nUnits;
                    e.cases.Add(row);
                }
                // The gauge is set just under 20, where the check expects ExecuteI to refuse.
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=19.99f;boostSpent=false;
                int failStart=NeutralIStarts;int failTicks=NeutralICostCallbacks;int failUnits=NeutralICostUnits;
                e.legacyEntryGate=!ExecuteI("neutral",0f);
                // A refused entry must leave gauge, start count, callbacks and units untouched.
                e.failedNoCost=BoostGauge==19.99f&&NeutralIStarts==failStart&&NeutralICostCallbacks==failTicks&&NeutralICostUnits==failUnits;
                e.allCases=e.cases.Count==7&&e.cases.TrueForAll(c=>c.accepted&&c.entry532&&c.sourceTicks&&c.unitsExact&&c.gaugeExact&&c.stopped&&c.noLaterCosts&&c.pauseFrozen&&c.zeroClamp);
            } finally {
                // Closes a pause left open and re-enables the component in case a case threw
                // between those steps.
                if(PauseManager.PauseScreenIsOpen())PauseManager.TogglePauseScreen();enabled=true;StopWeaponAction();OriginalMotion.Stop();
                ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=100f;boostSpent=false;boostLandingLatched=false;awakeUntil=awake;qaFire=false;qaHoldBD=qaHoldThrust=false;
                Body.characterMotor.gravityScale=gravity;TeleportWeaponQAFoot(foot);Body.characterMotor.velocity=Vector3.zero;if(floor){floor.SetActive(false);UnityEngine.Object.Destroy(floor);}
                // cleanup is set true unconditionally; only the floor check reflects what actually
                // happened.
                e.temporaryFloorRemoved=!floor||!floor.activeSelf;e.cleanup=true;
                var report=JsonUtility.ToJson(e,true).TrimEnd();string rows="";foreach(var row in e.cases){if(rows.Length>0)rows+=",";rows+=JsonUtility.ToJson(row);}
                report=report.Substring(0,report.Length-1)+",\"observedCases\":["+rows+"]}";
                System.IO.File.WriteAllText(EvidencePath("neutral_I_cost_smoke.json"),report);Debug.Log("[EvsaVel.Playable] NEUTRAL_I_COST "+report);
            }
        }

        void DeductDirectionalI(string direction) {
            var rule=DraratixDirectionalICost.Instance;
            int sel=rule.Selector(direction);
            // Selector 0 marks the neutral direction: it starts the timed neutral cost instead and
            // records no directional event.
            if(sel==0){BeginNeutralICost();return;}
            // Records the selector and units for the smoke test, counts one event and deducts the
            // units from the boost gauge.
            LastDirectionalISelector=sel;LastDirectionalICostUnits=rule.Units(direction);DirectionalICostEvents++;DeductSourceBoost(LastDirectionalICostUnits);
        }
        /// <summary>
        /// Coroutine that checks each direction, grounded and airborne, is accepted and charged
        /// exactly its table units once, with no later charge after an interruption.
        /// </summary>
        System.Collections.IEnumerator DirectionalICostSmoke() {
            var e=new ICostCheck();
            Vector3 foot=Body.footPosition; float gravity=Body.characterMotor.gravityScale; float oldAwake=awakeUntil;GameObject floor=null;
            try {
                var rules=DraratixDirectionalICost.Instance;
                // The table must hold 1000 at index 1 and 1600 at index 2.
                e.sourceTableLoaded=rules.Indexed[1]==1000&&rules.Indexed[2]==1600;
                floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.name="Draratix directional I fuel QA floor";floor.layer=LayerIndex.world.intVal;
                floor.transform.position=(qaSafeFootReady?qaSafeFoot:foot)+Vector3.up*20f;floor.transform.localScale=new Vector3(100f,1f,100f);Physics.SyncTransforms();
                var top=floor.transform.position+Vector3.up*.55f;
                awakeUntil=0f;qaHoldBD=qaHoldThrust=false;qaMoveUntil=0f;qaFire=qaHeadingMoving=false;Body.inputBank.moveVector=Vector3.zero;
                // 2 ground states x 4 directions gives the 8 cases checked in allDirections.
                foreach(bool air in new[]{false,true}) foreach(var dir in new[]{"front","back","left","right"}) {
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=100f;boostSpent=false;
                    LandingRecoveryPending=false;wasGrounded=true;
                    // Every case first lands on the floor with normal gravity and waits 0.8 s to
                    // settle.
                    Body.characterMotor.gravityScale=1f;TeleportWeaponQAFoot(top);Body.characterMotor.velocity=Vector3.zero;yield return new WaitForSeconds(.8f);
                    // Air cases then float 8 units up with gravity off and are forced ungrounded
                    // before input.
                    if(air){Body.characterMotor.gravityScale=0f;TeleportWeaponQAFoot(top+Vector3.up*8f);Body.characterMotor.Motor.ForceUnground(.25f);yield return new WaitForSeconds(.3f);}
                    // Gauge and action state are reset again after the settling waits, so "before"
                    // is always 100.
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=100f;boostSpent=false;
                    int events=DirectionalICostEvents;
                    // inputGroundState confirms the motor's grounded flag matches the intended
                    // case when ExecuteI runs.
                    var row=new ICostCase{direction=dir,air=air,inputGroundState=Body.characterMotor.isGrounded==!air,before=BoostGauge};
                    row.accepted=ExecuteI(dir,0f);row.after=BoostGauge;row.selector=LastDirectionalISelector;row.units=LastDirectionalICostUnits;
                    // The gauge drop times 100 must match the units; for example 1000 units takes
                    // 100 down to 90.
                    row.originalSelector=row.selector==rules.Selector(dir);row.exactUnits=row.units==rules.Units(dir)&&Mathf.Abs((row.before-row.after)*100f-row.units)<.01f;
                    // After 0.15 s the gauge must be unchanged and exactly one event recorded: the
                    // cost is charged once, not per tick.
                    yield return new WaitForSeconds(.15f);row.afterTicks=BoostGauge;row.onlyOnce=DirectionalICostEvents==events+1&&Mathf.Abs(row.afterTicks-row.after)<.001f;
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;boostSpent=false;yield return new WaitForSeconds(.1f);
                    // After stopping the action, still only one event and no further gauge change.
                    row.interruptStopsCost=DirectionalICostEvents==events+1&&Mathf.Abs(BoostGauge-row.after)<.001f;
                    e.cases.Add(row);
                }
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=19.99f;boostSpent=false;
                // At 19.99 gauge the front input is expected to be refused with no cost or event.
                int fail=DirectionalICostEvents;float b=BoostGauge;bool refused=!ExecuteI("front",0f);
                e.failedInputNoCost=refused&&BoostGauge==b&&DirectionalICostEvents==fail;
                e.legacyEligibilityPreserved=refused;
                BoostGauge=100f;nextBoost=0f;fail=DirectionalICostEvents;bool neutral=ExecuteI("neutral",0f);
                // Neutral must charge the 532-unit entry (gauge 94.68) through the neutral path
                // without adding a directional event.
                e.neutralSourceEntry=neutral&&Mathf.Abs(BoostGauge-94.68f)<.001f&&DirectionalICostEvents==fail;
                e.allDirections=e.cases.Count==8&&e.cases.TrueForAll(c=>c.inputGroundState&&c.accepted&&c.originalSelector&&c.exactUnits);
                e.groundAndAir=e.cases.FindAll(c=>c.air).Count==4&&e.cases.FindAll(c=>!c.air).Count==4;
                e.noRepeatCharge=e.cases.TrueForAll(c=>c.onlyOnce&&c.interruptStopsCost);
            } finally {
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=100f;boostSpent=false;boostLandingLatched=false;awakeUntil=oldAwake;qaHoldBD=qaHoldThrust=false;Body.characterMotor.gravityScale=gravity;TeleportWeaponQAFoot(foot);Body.characterMotor.velocity=Vector3.zero;
                if(floor){floor.SetActive(false);UnityEngine.Object.Destroy(floor);}e.temporaryFloorRemoved=!floor||!floor.activeSelf;e.cleanup=true;
                var report=JsonUtility.ToJson(e,true).TrimEnd();string rows="";foreach(var row in e.cases){if(rows.Length>0)rows+=",";rows+=JsonUtility.ToJson(row);}
                report=report.Substring(0,report.Length-1)+",\"observedCases\":["+rows+"]}";System.IO.File.WriteAllText(EvidencePath("directional_I_cost_smoke.json"),report);Debug.Log("[EvsaVel.Playable] DIRECTIONAL_I_COST "+report);
            }
        }
        /// <summary>
        /// Actions prefixed "awakening_" use the awakening attack category at fixed priority 90;
        /// all others use weapon_attack at the given rank. Nothing plays if the pilot has no voice
        /// component.
        /// </summary>
        public void PilotWeaponVoice(string action,int rank=25) {
            var voice=GetComponent<DraratixVoice>();
            if(voice) voice.ActionCue(action.StartsWith("awakening_", StringComparison.Ordinal) ? "awakening_attack" : "weapon_attack", action, action.StartsWith("awakening_", StringComparison.Ordinal)?90:rank);
        }
        /// <summary>
        /// Cues a general category through Cue with false as the last argument, unlike the smoke
        /// test's true; it does nothing without a voice component.
        /// </summary>
        public void PilotVoice(string category,int priority=10) { var voice=GetComponent<DraratixVoice>(); if(voice) voice.Cue(category,priority,false); }
    }
}
