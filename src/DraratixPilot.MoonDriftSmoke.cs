/*
 * Validates the Moon drift motion in two stages and writes the results as JSON evidence. The first
 * stage replays reference tables through DraratixMoonDrift and DraratixMoonStartup, tracking the
 * largest error per quantity. It then checks that integrated startup velocity does not depend on
 * step size. If any offline check fails, it writes the evidence and throws before any live run.
 * The second stage drives six airborne cases and four ground-contact cases on a temporary floor,
 * comparing motor velocity with LastMoonCombined, which TryMoonMotion sets on each advance, and
 * restores all touched state in the finally block.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using RoR2;
using RoR2.UI;
using KinematicCharacterController;
using RoR2.Modding;
using HG;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        IEnumerator MoonDriftSmoke()
        {
            // Flags combined with &= below stay false once any sample fails; the maxima only grow,
            // so diff ends holding the worst sample per quantity.
            var diff=new MoonDriftCheck();
            // Both tables must be loaded before Cases, Profiles and References are read below.
            DraratixMoonDriftReferences.Load();
            DraratixMoonStartupAssets.Load();
            foreach(var item in DraratixMoonDriftReferences.Cases)
            {
                var core=new DraratixMoonDrift(item.bits,item.air,item.incoming,1.3f,false,false,null,null);
                for(int i=0;i<item.rows.Length;i++)
                {
                    var row=item.rows[i];
                    // Row 0 is compared with the freshly built core without stepping; each later
                    // row first applies its own drop flag and then steps once, so row i reflects i
                    // steps.
                    if(i>0)
                    {
                        core.DropPending=row.drop;
                        core.Step();
                    }
                    diff.referenceSamples++;
                    for(int k=0;k<4;k++)
                        diff.maxSlotError=Mathf.Max(diff.maxSlotError,(core.Slot(k+1)-row.slots[k]).magnitude);
                    diff.maxKernelError=Mathf.Max(diff.maxKernelError,(core.KernelDelta-row.delta).magnitude);
                    // One maximum covers both the current and the previous clock mismatch.
                    diff.maxClockError=Mathf.Max(diff.maxClockError,Mathf.Abs(core.Clock-row.clock),Mathf.Abs(core.Previous-row.previous));
                    // DeltaAngle wraps the difference, so yaws of 359 and 1 differ by 2 degrees
                    // rather than 358.
                    diff.maxYawError=Mathf.Max(diff.maxYawError,Mathf.Abs(Mathf.DeltaAngle(core.Yaw,row.yaw)));
                    // The check also requires Captures to be exactly 1 after every row.
                    diff.nativeStates&= core.Phase==row.phase&&core.Stage==row.stage&&core.Mask==row.mask
                        &&(core.Ended?1:0)==row.ended&&Mathf.Abs(core.Rate-row.rate)<.000001f&&core.Captures==1;
                }
                // The integration check runs only for cases without a drop.
                if(!item.drop)
                {
                    // Direction bits map to profile names, and any value other than 4, 20, 36, 8
                    // or 24 falls through to "back_right"; the _air or _gnd suffix comes from
                    // item.air.
                    string name=item.bits==4?"front":item.bits==20?"front_left":
                        item.bits==36?"front_right":item.bits==8?"back":
                        item.bits==24?"back_left":"back_right";
                    var startupProfile=Array.Find(DraratixMoonStartupAssets.Profiles,x=>x.name==name+(item.air?"_air":"_gnd"));
                    Vector3 expected=Vector3.zero;
                    for(int i=0;i<item.rows.Length-1;i++)
                    {
                        var row=item.rows[i];
                        // Each row adds its x/z vector, with the delta's x negated, plus slot 4's
                        // x/z, scaled by 0.1*1.3168553; Y is dropped. The last row is excluded.
                        expected+=(new Vector3(-row.delta.x,0,row.delta.z)+new Vector3(row.slots[3].x,0,row.slots[3].z))*(0.1f*1.3168553f);
                    }
                    // Every step size must reach the same sum within tolerance.
                    float[] scales={1/50f,1/100f,1/20f,1/30f};
                    foreach(var scale in scales)
                    {
                        // A fresh startup for each step size keeps the runs independent.
                        var startup=new DraratixMoonStartup(startupProfile,item.incoming,Vector3.forward,null,null);
                        Vector3 integrated=Vector3.zero;
                        float clockSeconds=0f;
                        // Example: 61 rows give until = 1 s, which is 30 steps at 1/30 s or 50 at
                        // 1/50 s. Min clamps the final step, and the epsilon prevents a tiny extra
                        // step from accumulated rounding.
                        float until=(item.rows.Length-1)/60f;
                        while(clockSeconds<until-.0000001f)
                        {
                            float step=Mathf.Min(scale,until-clockSeconds);
                            integrated+=startup.Advance(step,null,.1f*1.3168553f,1f)*step;
                            clockSeconds+=step;
                        }
                        diff.maxIntegrationError=Mathf.Max(diff.maxIntegrationError,(integrated-expected).magnitude);
                    }
                }
            }
            // The sample count must match exactly 2880, the total number of rows across all cases.
            diff.nativeReferences=diff.referenceSamples==2880&&diff.maxSlotError<.00002f&&diff.maxKernelError<.00003f&&diff.maxYawError<.00005f&&diff.maxClockError<.001f;
            diff.substepIntegration=diff.maxIntegrationError<.00015f;
            foreach(var reference in DraratixMoonStartupAssets.References)
            {
                var startup=new DraratixMoonStartup(reference.profile,reference.incoming,Vector3.forward,null,null);
                // Frame 0 is checked before any Advance and each later frame after one 1/60 s
                // advance, so reference.rows and profile.frames need at least 9 entries.
                for(int i=0;i<9;i++)
                {
                    if(i>0)startup.Advance(1/60f,null,.1f*1.3168553f,1f);
                    diff.startupSamples++;
                    diff.startupReferencesPreserved&=(startup.SourceSlot-reference.rows[i].slot).magnitude<.00002f
                        &&Mathf.Abs(Mathf.DeltaAngle(startup.SourceYaw,reference.rows[i].yaw))<.00005f
                        &&Mathf.Abs(startup.ClipSeconds-reference.profile.frames[i].time)<.000001f
                        &&Mathf.Abs(startup.Rate-reference.profile.frames[i].rate)<.000001f&&startup.Captures==1;
                }
            }
            // Failing here ends the coroutine with an exception, so the live runs never start.
            if(!diff.nativeReferences||!diff.nativeStates||!diff.startupReferencesPreserved||!diff.substepIntegration)
            {
                File.WriteAllText(EvidencePath("moon_drift_smoke.json"),JsonUtility.ToJson(diff,true));
                throw new InvalidOperationException("Moon native drift references "+JsonUtility.ToJson(diff));
            }

            var cases=new MoonDriftCase[6];
            var contacts=new MoonDriftContact[4];
            // Motor settings, aim and target lock are captured so the finally block can restore
            // them.
            var m=Body.characterMotor;
            Vector3 foot=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            float gravity=m.gravityScale,airControl=m.airControl;
            bool oldLock=TargetLock.Enabled,oldAim=qaAimEnabled;
            CharacterBody oldTarget=TargetLock.Target;Vector3 oldPoint=qaAimPoint;
            GameObject floor=null;
            try
            {
                floor=new GameObject("Draratix Moon drift QA floor");
                floor.layer=LayerIndex.world.intVal;
                // The box is 1 unit thick and centred 29.5 above the saved foot, so its top sits
                // at +30, where the ground cases are teleported.
                floor.transform.position=foot+Vector3.up*29.5f;
                floor.AddComponent<BoxCollider>().size=new Vector3(300,1,300);
                // Syncs transforms so the new collider is seen by physics before the next
                // simulation step.
                Physics.SyncTransforms();
                // Targeting and inputs are cleared so that only the Moon action moves the body.
                TargetLock.Enabled=false;TargetLock.Target=null;qaAimEnabled=true;
                qaFire=qaHoldBD=qaHoldThrust=false;Body.inputBank.moveVector=Vector3.zero;qaHeadingMoving=false;
                for(int i=0;i<6;i++)
                {
                    // Cases 0–2 are front and 3–5 back; i%3 gives lateral 0, -1, +1 in turn.
                    cases[i]=new MoonDriftCase{direction=i<3?"front":"back",lateral=i%3==1?-1:i%3==2?1:0};var c=cases[i];
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;
                    // Zero gravity plus a forced unground 120 units up makes this an airborne
                    // start; the two yields let the teleport settle.
                    m.gravityScale=0f;TeleportWeaponQAFoot(foot+Vector3.up*120f);
                    m.Motor.ForceUnground(20f);m.velocity=Vector3.zero;
                    yield return new WaitForFixedUpdate();yield return null;
                    qaAimPoint=Body.corePosition+Vector3.forward*100f;BoostGauge=100f;
                    var start=m.Motor.TransientPosition;c.started=ExecuteI(c.direction,c.lateral);
                    var live=moonStartup;
                    if(live==null)throw new InvalidOperationException("Moon drift missing");
                    // A new startup must begin with a single capture at rate exactly 0.5.
                    c.startupPreserved=live.Captures==1&&live.Rate==.5f;
                    // For 1.25 s of fixed updates, motor x/z velocity must match LastMoonCombined,
                    // and root, carry and drift writes must sum to it within 0.003.
                    float end=Time.time+1.25f;
                    while(Time.time<end)
                    {
                        yield return new WaitForFixedUpdate();
                        c.samples++;
                        c.maxWriteError=Mathf.Max(c.maxWriteError,new Vector2(m.velocity.x-LastMoonCombined.x,m.velocity.z-LastMoonCombined.z).magnitude);
                        var restored=OriginalMotion.LastRootWritten+MoonCarryWritten+MoonDriftWritten;
                        c.rootAndSlotsCompose&=new Vector2(restored.x-LastMoonCombined.x,restored.z-LastMoonCombined.z).magnitude<.003f;
                        // Only steps whose drift write exceeds 1 count toward the more-than-25
                        // threshold below.
                        if(MoonDriftWritten.magnitude>1f)c.driftSamples++;
                    }
                    c.sourceDriftAdded=c.driftSamples>25;
                    c.distance=new Vector2(m.Motor.TransientPosition.x-start.x,m.Motor.TransientPosition.z-start.z).magnitude;
                    c.actualMovement=c.distance>1f&&c.samples>60;
                    // Only the first case waits up to 4 s for the core clock to reach 8000 and
                    // then checks that the move is still airborne and still writing drift.
                    if(i==0)
                    {
                        float pause=Time.time+4f;
                        while(live.Core.Clock<8000f&&Time.time<pause)yield return new WaitForFixedUpdate();
                        c.airHoldContinues=live.Core.Clock>=8000f&&OriginalMotion.IsRootActive&&SpecialMoveName=="Moon"
                            &&!m.isGrounded&&!live.Core.LandingRequested&&MoonDriftWritten.magnitude>1f;
                        int pausedTick=live.Tick;float pausedClock=live.Core.Clock,saved=Time.timeScale;
                        try
                        {
                            // With timeScale at 0 no fixed updates run, so tick and clock must be
                            // unchanged after 0.12 s of real time; finally restores the previous
                            // scale.
                            Time.timeScale=0f;yield return new WaitForSecondsRealtime(.12f);
                            c.pauseFrozen=live.Tick==pausedTick&&live.Core.Clock==pausedClock;
                        }
                        finally{Time.timeScale=saved;}
                    }
                    LandingUntil=0f;BoostGauge=100f;qaHoldBD=true;
                    // A BD start must clear the startup and the special move.
                    c.BDCancelClears=StartBD(KeyCode.L,false)&&moonStartup==null&&SpecialMoveName=="None";
                    qaHoldBD=false;EndBD();
                }
                for(int i=0;i<4;i++)
                {
                    // Contacts 0–1 are front and 2–3 back; odd indices request a drop.
                    contacts[i]=new MoonDriftContact{direction=i<2?"front":"back",drop=(i&1)!=0};var c=contacts[i];
                    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;
                    // Each contact case starts 30 units up on the floor with normal gravity, then
                    // waits up to 3 s to ground and up to 3 s for the landing lock to clear, or
                    // throws.
                    m.gravityScale=gravity;TeleportWeaponQAFoot(foot+Vector3.up*30f);
                    m.Motor.ForceUnground(0f);m.velocity=Vector3.zero;yield return new WaitForFixedUpdate();yield return null;
                    float settle=Time.time+3f;while(!m.isGrounded&&Time.time<settle)yield return new WaitForFixedUpdate();yield return null;
                    settle=Time.time+3f;while(LandingLocked&&Time.time<settle)yield return new WaitForFixedUpdate();
                    if(!m.isGrounded||LandingLocked)throw new InvalidOperationException("Moon drift ground/recovery");
                    ActionUntil=LandingUntil=nextBoost=0f;qaAimPoint=Body.corePosition+Vector3.forward*100f;
                    // The clock variable is reused as the peak foot height, starting from foot0;
                    // until is the start time, and tick is the contact count before the action.
                    var start=m.Motor.TransientPosition;float foot0=Body.footPosition.y,clock=foot0;float until=Time.time;int tick=MoonContacts;
                    BoostGauge=100f;
                    c.started=ExecuteI(c.direction,0f);
                    var live=moonStartup;
                    bool attempted=false,main=false;
                    settle=Time.time+6f;
                    while(SpecialMoveName=="Moon"&&Time.time<settle)
                    {
                        // Elapsed*60 expresses the pose time in 60 Hz frames.
                        c.leftGround|=!m.isGrounded;clock=Mathf.Max(clock,Body.footPosition.y);float poseSeconds=OriginalMotion.Elapsed*60f;
                        // At frame 12, once, main ammo is refilled and a burst attempted;
                        // mainBlocked holds only if ammo is unchanged and no burst started.
                        if(poseSeconds>=12f&&!main)
                        {
                            main=true;mainAmmo=150;mainReload=0;mainWasHeld=false;
                            int before=mainAmmo;UpdateMainBurst(true);
                            c.mainBlocked=mainAmmo==before&&!mainBurst;
                        }
                        // The drop is requested once at frame 16, and the loop then waits up to
                        // 0.1 s for the core to bind it; the bind must land at frame 60 or later
                        // with rate 1.4.
                        if(c.drop&&!attempted&&poseSeconds>=16f)
                        {
                            attempted=true;c.dropAccepted=RequestMoonDrop();
                            float earlyWindow=Time.time+.1f;
                            while(live.Core.DropBinds==0&&Time.time<earlyWindow)yield return new WaitForFixedUpdate();
                            c.sourceDropBind=live.Core.DropBinds==1&&moonDropped&&OriginalMotion.Elapsed*60f>=60f;
                            c.dropRate=live.Rate;c.sourceDropRate=Mathf.Abs(c.dropRate-1.4f)<.001f;
                        }
                        yield return new WaitForFixedUpdate();
                    }
                    // Exactly one new contact must have been counted, and the body must be
                    // grounded.
                    c.contact=MoonContacts==tick+1&&m.isGrounded;
                    c.landingPose=SpecialMoveName=="Landing"&&ActionClip=="landlong_sht_gnd_fr";
                    c.rise=clock-foot0;c.seconds=Time.time-until;
                    // Signed distance along world forward.
                    c.distance=Vector3.Dot(m.Motor.TransientPosition-start,Vector3.forward);
                }
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;m.gravityScale=0f;
                TeleportWeaponQAFoot(foot+Vector3.up*120f);m.Motor.ForceUnground(20f);
                // A forward-moving sub_right action must not start a Moon startup, and its weapon
                // carry must still match the motor velocity.
                m.velocity=Vector3.forward*12f;BeginSourceAction("sub_right",true,false);
                yield return new WaitForSeconds(.15f);
                diff.movingKUnaffected=moonStartup==null&&weaponCarry!=null&&WeaponCarryRootComposed
                    &&new Vector2(m.velocity.x-LastCombinedWeaponVelocity.x,m.velocity.z-LastCombinedWeaponVelocity.z).magnitude<.003f;
            }
            finally
            {
                // Runs even when a check throws, restoring gravity, position, aim and lock state
                // captured before the try.
                qaFire=qaHoldBD=qaHoldThrust=false;StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=nextBoost=0f;
                m.gravityScale=gravity;m.Motor.ForceUnground(0f);TeleportWeaponQAFoot(foot);m.velocity=Vector3.zero;
                TargetLock.Enabled=oldLock;TargetLock.Target=oldTarget;qaAimEnabled=oldAim;qaAimPoint=oldPoint;
                // Destroy is deferred to the end of the frame, so the floor is deactivated first;
                // that lets temporaryFloorRemoved read activeSelf as false immediately.
                if(floor!=null){floor.SetActive(false);UnityEngine.Object.Destroy(floor);}
                diff.cleanup=moonStartup==null&&weaponCarry==null&&SpecialMoveName=="None";
                diff.temporaryFloorRemoved=floor==null||!floor.activeSelf;
                diff.hostAccelerationRestored=Mathf.Abs(m.airControl-airControl)<.00001f;
                // The closing brace of diff's JSON is cut off and both case arrays are appended by
                // hand. The first flag puts commas before every element after the first, and null
                // entries left by an early exception are skipped.
                string j=JsonUtility.ToJson(diff,true);j=j.Substring(0,j.LastIndexOf('}'))+",\"observedCases\":[";
                bool first=false;foreach(var row in cases)if(row!=null){if(first)j+=",";j+=JsonUtility.ToJson(row);first=true;}
                j+="],\"observedContacts\":[";first=false;
                foreach(var row in contacts)if(row!=null){if(first)j+=",";j+=JsonUtility.ToJson(row);first=true;}
                j+="]}";File.WriteAllText(EvidencePath("moon_drift_smoke.json"),j);Debug.Log("[EvsaVel.Playable] MOON_DRIFT "+j);
            }
        }
        /// <summary>
        /// Each Moon property reads zero, or rate 1, when no startup is active.
        /// </summary>
        public Vector3 MoonCarryWritten=>moonStartup!=null?moonStartup.LastCarryWritten:Vector3.zero;
        public Vector3 MoonRootWritten=>moonStartup!=null?moonStartup.LastRootWritten:Vector3.zero;
        public Vector3 MoonDriftWritten=>moonStartup!=null?moonStartup.LastDriftWritten:Vector3.zero;
        public float MoonCurrentRate=>moonStartup!=null?moonStartup.Rate:1f;
        public bool MoonStartupActive=>moonStartup!=null;
        public Vector3 LastMoonCombined{get;private set;}
        /// <summary>
        /// Returns false with zero velocity, next = elapsed and forward = +Z unless a Moon startup
        /// is active. Otherwise it copies the motor's grounded state into the core before Advance,
        /// reports the clip time and facing, and records the velocity in LastMoonCombined.
        /// MoonDrops counts once when DropBinds first turns positive, guarded by moonDropped.
        /// </summary>
        public bool TryMoonMotion(DraratixOriginalMotion.Profile root,float scale,float dt,float elapsed,float laterRate,out Vector3 v,out float next,out Vector3 forward)
        {
            v=Vector3.zero;next=elapsed;forward=Vector3.forward;
            if(specialMove!=SpecialMove.Moon||moonStartup==null)return false;
            moonStartup.Core.Grounded=Body.characterMotor.isGrounded;
            v=moonStartup.Advance(dt,root,scale,laterRate);
            if(!moonDropped&&moonStartup.Core.DropBinds>0){moonDropped=true;MoonDrops++;}
            next=moonStartup.ClipSeconds;forward=moonStartup.Forward;
            LastMoonCombined=v;
            return true;
        }
    }
}
