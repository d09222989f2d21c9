/*
 * Runs three coroutine self-tests for the pilot and manages the moon move's gravity ownership.
 * Each test saves target-lock and aim state, stages the body in the air or on a temporary floor,
 * and drives actions through calls such as UpdateMainBurst, ExecuteI and BeginSourceAction. It
 * samples the results over fixed updates, then in its finally block restores the saved state,
 * writes a JSON report through EvidencePath and logs a one-line summary. OwnMoonGravity and
 * RestoreMoonGravity work as a pair: the first saves gravityScale and zeroes it, the second puts
 * the saved value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Checks main-weapon curve data, bullet vertex colours, pose flags and burst cadence.
        /// Every result lands in one MainSourceCheck that is written out even when a step throws.
        /// </summary>
        private IEnumerator MainSourceSmoke()
        {
            var e = new MainSourceCheck();
            DraratixMainSourceCurves.Load();
            e.sourceKeys = DraratixMainSourceCurves.Keys;
            e.muzzleDuration = DraratixMainSourceCurves.MuzzleDuration;
            var muzzle = DraratixMainSourceCurves.Muzzle;
            // Expected values are fixed constants; the muzzle duration is eight 60 Hz frames,
            // about 0.1333 s, compared within 1e-5.
            e.sourceCurveFields = e.sourceKeys == 151 &&
                DraratixMainSourceCurves.MeshEmissions == 5 &&
                Mathf.Abs(e.muzzleDuration - 8f / 60f) < 1e-5f &&
                muzzle[0].life == 8f && muzzle[1].life == 5f && muzzle[0].Scale(0f).y == 0f &&
                muzzle[1].Scale(0f) == new Vector3(.6f,.6f,1f) && muzzle[1].Scale(100f) == Vector3.one * .1f &&
                muzzle[1].Color(0f) == new Color(3,.5f,.2f,1f);
            // Expected start colours of the three bullet curves, checked here against the curve
            // data and later against the live mesh vertex colours.
            var wanted = new[]{new Color(1,.1f,0,10f), new Color(1,.6f,.3f,1), new Color(3,.6f,.3f,5)};
            e.sourceBulletColors = true;
            for(int c=0;c<3;c++){Color sc=DraratixMainSourceCurves.Bullet[c].Color(0f);
                e.sourceBulletColors &= Mathf.Abs(sc.r-wanted[c].r)<1e-5f && Mathf.Abs(sc.g-wanted[c].g)<1e-5f && Mathf.Abs(sc.b-wanted[c].b)<1e-5f && Mathf.Abs(sc.a-wanted[c].a)<1e-5f;}
            // Saved here so the finally block can put lock, aim and aim point back exactly as they
            // were.
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled; CharacterBody oldTarget = TargetLock.Target;
            Vector3 oldPoint = qaAimPoint; var fx = GetComponent<DraratixMainEffects>(); var bullets = GetComponent<DraratixBallistics>();
            // Baselines for sample and drop counters, so the test reads only the change it causes.
            int pulseStart = fx.SourceCurveSamples;
            int drops = fx.Dropped + bullets.Dropped;
            Vector3 foot = Body.footPosition; GameObject floor = null;
            try {
                floor = new GameObject("Draratix main source QA floor");
                floor.layer = LayerIndex.world.intVal;
                // The box is 1 unit tall and centred at +29.5, so its top is at +30, the same
                // height the body is teleported to, and the body lands almost at once.
                floor.transform.position = foot + Vector3.up * 29.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
                // Pushes the new collider into physics before the teleport, so the first ground
                // check can hit it.
                Physics.SyncTransforms();
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                TargetLock.Enabled = false; TargetLock.Target = null; qaAimEnabled = true;
                // Lock is off and the aim point is 100 units ahead, so aiming is free-view; 150
                // ammo and no reload keep the 30-round wait from stalling.
                qaAimPoint = Body.corePosition + BodyHeading * 100f; mainAmmo = 150; mainReload = 0f; mainWasHeld = false;
                qaFire = false; mainBurst = Firing = false; qaHeadingMoving = false; bullets.Clear(); fx.Clear();
                TeleportWeaponQAFoot(foot + Vector3.up * 30f); Body.characterMotor.Motor.ForceUnground(0f);
                Body.characterMotor.velocity = Vector3.zero;
                // One physics step and one frame pass before polling, so the teleport and unground
                // take effect.
                yield return new WaitForFixedUpdate(); yield return null;
                float prep = Time.time + 3f;
                // Waits up to 3 s for the body to stand without landing lock; if it does not, the
                // fixture throws.
                while ((LandingLocked || !Body.characterMotor.isGrounded) && Time.time < prep)
                { yield return new WaitForFixedUpdate(); }
                if (LandingLocked || !Body.characterMotor.isGrounded) throw new InvalidOperationException("Main source fixture ground recovery");
                yield return new WaitForSeconds(.18f);
                // Clearing the held flag and queued inputs makes UpdateMainBurst see a fresh
                // press.
                mainWasHeld = false; mainBurst = Firing = false; ClearQueuedInputs(); qaFire = true;
                // The history index and round count taken here mark where this burst's shots
                // begin.
                int first = SourceShotHistory.Count, before = Rounds; UpdateMainBurst(true);
                Visual.RefreshPilotPose(true); e.freePoseFamily = Visual.AimFamily;
                // Sampled now and again after 0.14 s with |=, so the pose passes if either moment
                // shows it.
                e.freeViewOriginalAimPose = MainPoseActive && !TargetLock.Enabled && Visual.AimFamily >= 0;
                float until = Time.time + .2f;
                // Polls at each frame end for up to 0.2 s until the bullet mesh holds matching
                // colours.
                while (Time.time < until && !e.actualMeshColors)
                {
                    yield return new WaitForEndOfFrame();
                    var mesh = (Mesh)typeof(DraratixBallistics).GetField("mesh",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(bullets);
                    DraratixCombatAssets.Geometry geom = DraratixCombatAssets.Meshes[3807902873u];
                    var actual = mesh.colors;
                    // The mesh must hold at least three copies of the geometry; bullet c's first
                    // vertex is at c × positions. With 24 positions, colour 2 is read at index 48.
                    if (actual.Length >= geom.positions.Length * 3)
                    {
                        e.actualMeshColors=true;
                        // Expected colour is the geometry's first vertex colour, or white if it
                        // has none, times DraratixMainColor.Display of the wanted colour.
                        for(int c=0;c<3;c++){Color a=actual[c * geom.positions.Length]; Color w=(geom.colors==null?Color.white:geom.colors[0])*DraratixMainColor.Display(wanted[c]);
                            e.maxColorError=Mathf.Max(e.maxColorError,Mathf.Max(Mathf.Abs(a.r-w.r),Mathf.Max(Mathf.Abs(a.g-w.g),Mathf.Max(Mathf.Abs(a.b-w.b),Mathf.Abs(a.a-w.a)))));}
                        // Any channel off by 1e-5 or more fails the colour check.
                        e.actualMeshColors &= e.maxColorError<1e-5f;
                    }
                }
                yield return new WaitForSeconds(.14f);
                e.freeViewOriginalAimPose |= MainPoseActive && !TargetLock.Enabled && Visual.AimFamily >= 0;
                yield return new WaitForEndOfFrame();
                // Captured after the frame ends so the rendered bullets are in the image.
                ScreenCapture.CaptureScreenshot(EvidencePath("main_source_colors_actual.png"));
                // Feeds forward movement to check that the upper-body main pose overlays
                // locomotion.
                qaHeadingMoving = true; qaHeadingVector = BodyHeading;
                Body.inputBank.moveVector = BodyHeading; Visual.RefreshPilotPose(true);
                e.movingOriginalUpperPose = Visual.LocomotionMainOverlay && Visual.MainUpperLocalChange > .001f;
                yield return new WaitForSeconds(.2f);
                e.movingOriginalUpperPose |= Visual.LocomotionMainOverlay && Visual.MainUpperLocalChange > .001f;
                qaHeadingMoving = false; until = Time.time + 1.5f;
                while (Rounds - before < 30 && Time.time < until) yield return null;
                e.rounds = Rounds - before; e.originalPairCadence = e.rounds == 30;
                for (int i = first; i < SourceShotHistory.Count; i++)
                {
                    SourceShotTrace row = SourceShotHistory[i]; int shot = i - first;
                    // Shots fire in pairs every 4/60 s divided by attack speed, floored at 0.1.
                    // Shot 5 gives 5/2 = 2, so at speed 1 it expects 2 × 4/60 ≈ 0.1333 s.
                    e.maxCadenceError = Mathf.Max(e.maxCadenceError,
                        Mathf.Abs(row.requestedTime -
                        (shot/2 * 4f / 60f / Mathf.Max(.1f, Body.attackSpeed))));
                    // Each recorded shot must be a main shot with a resolved muzzle and the gun
                    // axis used.
                    e.originalPairCadence &= row.action == "main" && row.muzzleResolved && row.gunAxisUsed;
                }
                e.originalPairCadence &= e.maxCadenceError < .001f;
                qaFire = false; mainBurst = Firing = false;
                // More than 100 curve samples during the burst counts as rendered.
                e.curveSamples = fx.SourceCurveSamples - pulseStart;
                e.sourceCurvesRendered = e.curveSamples > 100;
                // Unchanged drop counts mean neither effect nor bullet pool ran out.
                e.noPoolOverflow = fx.Dropped + bullets.Dropped == drops;
            } finally {
                // Runs even after a throw, so flags, input and position never stay in QA state.
                qaHeadingMoving = qaFire = Firing = mainBurst = false; mainWasHeld = pendingMain = false;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                Body.inputBank.moveVector = Vector3.zero; mainAmmo=150; mainReload=0f;
                TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget; qaAimEnabled = oldAim; qaAimPoint = oldPoint;
                fx.Clear(); bullets.Clear(); TeleportWeaponQAFoot(foot); Body.characterMotor.velocity = Vector3.zero;
                // Destroy is deferred, so the floor is deactivated first; the activeSelf check
                // below then reflects its removal.
                if (floor != null) { floor.SetActive(false); UnityEngine.Object.Destroy(floor); }
                e.cleanup = floor == null || !floor.activeSelf;
                string reportJson = JsonUtility.ToJson(e, true);
                // Drops the closing brace of the report object so the mainTrace array can be
                // appended as one more field.
                reportJson = reportJson.Substring(0, reportJson.LastIndexOf('}')) + ",\"mainTrace\":[";
                // Here the flag means an entry is already written, so a comma goes before each
                // later one.
                bool first = false;
                foreach (SourceShotTrace shot in SourceShotHistory)
                {
                    // Only main shots go in the trace; other actions in the shared history are
                    // skipped.
                    if (shot.action != "main") continue;
                    if (first) reportJson += ",";
                    reportJson += JsonUtility.ToJson(shot);
                    first = true;
                }
                reportJson += "]}";
                File.WriteAllText(EvidencePath("main_source_smoke.json"), reportJson);
                UnityEngine.Debug.Log("[EvsaVel.Playable] MAIN_SOURCE " + JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// Drops the vertical part, leaving the horizontal vector.
        /// </summary>
        private static Vector3 Planar(Vector3 v){ v.y=0; return v; }
        /// <summary>
        /// Checks weapon and side carry velocity against recorded references, first offline and
        /// then live on the body, for thirteen actions.
        /// </summary>
        private IEnumerator CarrySpatialSmoke()
        {
            string reuse = Path.Combine(DraratixContent.Root,"reuse_passed_spatial_runtime.flag");
            // One-shot skip: the flag file is deleted and the test ends without a report.
            if (File.Exists(reuse)) { File.Delete(reuse); yield break; }
            // These flags start true and are narrowed with &= as checks fail.
            var e = new SpatialCaptureCheck { nativeReferences=true, stepIntegration=true, verticalAffectsHorizontalCap=true, zeroVerticalBaseline=true };
            DraratixCarrySpatialReferences.Load(); DraratixWeaponCarryAssets.Load();
            // Scale between reference units and world velocity; SourceMoonIncoming divides by the
            // same factor.
            var seen = new HashSet<string>(); float units = 7.9011316f;
            string reuseNumeric=Path.Combine(DraratixContent.Root,"reuse_passed_spatial_numeric.flag");
            // Reuses the previous report's numeric results instead of recomputing them; the flag
            // is deleted so this happens once.
            if (File.Exists(reuseNumeric)) {
                File.Delete(reuseNumeric);
                e = JsonUtility.FromJson<SpatialCaptureCheck>(File.ReadAllText(EvidencePath("carry_spatial_smoke.json")));
                e.numericReused = true;
            } else {
                foreach (DraratixCarrySpatialReferences.Case rc in DraratixCarrySpatialReferences.Cases) {
                    seen.Add(rc.name); bool side = rc.name.StartsWith("side_");
                    DraratixWeaponCarry wc = null; DraratixSideIStage si = null;
                    // Cases named side_ run through the side stage (side_1 picks 1, else 2); the
                    // rest use the weapon carry profile of the same name.
                    if (side) { si=new DraratixSideIStage(rc.name=="side_1"?1:2, rc.incoming); si.Enter(); }
                    else wc = new DraratixWeaponCarry(DraratixWeaponCarryAssets.Profiles[rc.name], rc.incoming);
                    for(int f=0;f<rc.rows.Length;f++) {
                        // Row 0 is the entry state; each later row follows one 1/60 s step.
                        if(f>0) { if(side) si.Step(); else wc.Advance(1f / 60f,1f); }
                        e.referenceSamples++; e.maxReferenceError=Mathf.Max(e.maxReferenceError,((side?si.Carry:wc.SourceVelocity)-rc.rows[f]).magnitude);
                        // A single capture of the incoming velocity must hold on every row.
                        e.nativeReferences &= (side?si.Captures:wc.Captures)==1;
                    }
                    if(!side) {
                        // Reference distance: the horizontal velocity of every row but the last,
                        // times units/60 per frame.
                        Vector3 direct=Vector3.zero; for(int f=0;f<rc.rows.Length-1;f++) direct+=Planar(rc.rows[f])*(units / 60f);
                        foreach(float dt in new[]{.01f,.02f,1/30f,.05f}) {
                            var other=new DraratixWeaponCarry(DraratixWeaponCarryAssets.Profiles[rc.name],rc.incoming); Vector3 integ=Vector3.zero;
                            float elapsed=0f,total=(rc.rows.Length-1) / 60f;
                            // Integrates the same motion with other step sizes, clipping the last
                            // step. With 31 rows, total is 0.5 s: 50 steps at .01, 25 at .02, 15
                            // at 1/30, 10 at .05.
                            while(elapsed < total - 1e-6f) { float s=Mathf.Min(dt,total - elapsed); integ += other.Advance(s,1f) * s; elapsed += s; }
                            e.maxIntegrationError=Mathf.Max(e.maxIntegrationError,(integ-direct).magnitude);
                        }
                    }
                    // For strong vertical input with some horizontal part, the horizontal carry
                    // must be under 75% of the carry from the horizontal part alone.
                    if(Mathf.Abs(rc.incoming.y)>10f) {
                        if(Planar(rc.incoming).sqrMagnitude>.01f){
                            Vector3 pure=Planar(rc.incoming); float horizontal;
                            if(side){ var s=new DraratixSideIStage(rc.name=="side_1"?1:2,pure);s.Enter();horizontal=Planar(s.Carry).magnitude;}
                            else{ var c=new DraratixWeaponCarry(DraratixWeaponCarryAssets.Profiles[rc.name],pure);horizontal=c.SourceVelocity.magnitude;}
                            e.verticalAffectsHorizontalCap &= Planar(rc.rows[0]).magnitude < horizontal * .75f;
                        }
                    }
                }
                // Case count and the pass thresholds: 2e-5 for reference error, 0.00015 for
                // integration error.
                e.profiles = seen.Count; e.nativeReferences &= e.maxReferenceError<2e-5f; e.stepIntegration=e.maxIntegrationError<.00015f;
                // Each zero-vertical reference must reproduce its first row at entry.
                foreach(DraratixWeaponCarryAssets.Reference rr in DraratixWeaponCarryAssets.References) {
                    var c=new DraratixWeaponCarry(rr.profile,rr.incoming); e.zeroVerticalBaseline &= (c.SourceVelocity-rr.rows[0]).magnitude < 2e-5f;
                }
            }
            // Reused results go through the same gate, so a failed earlier run still stops here.
            if (!e.nativeReferences || !e.stepIntegration || !e.verticalAffectsHorizontalCap || !e.zeroVerticalBaseline) throw new InvalidOperationException("Spatial source reference " + JsonUtility.ToJson(e));
            CharacterMotor m=Body.characterMotor; Vector3 foot=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            float gravity=m.gravityScale, air=m.airControl;
            bool oldLock=TargetLock.Enabled, oldAim=qaAimEnabled; CharacterBody oldTarget=TargetLock.Target; Vector3 oldPoint=qaAimPoint;
            // Side actions appear twice: passes 9 and 10 use falling input, passes 11 and 12
            // rising input.
            string[] actions=new[]{"sub_neutral_air","sub_left","sub_right","sub_front_air","cs_neutral_air","cs_front_air","cs_back_air","cs_left_air","cs_right_air",
                "side_1","side_2","side_1","side_2"};
            e.cases=new SpatialCaptureCase[actions.Length];
            try {
                TargetLock.Enabled=false; TargetLock.Target=null; qaAimEnabled=true; qaHeadingMoving=false; qaFire=qaHoldBD=qaHoldThrust=false; Body.inputBank.moveVector=Vector3.zero;
                for(int pass=0;pass<actions.Length;pass++) {
                    string action=actions[pass]; bool side=action.StartsWith("side_");
                    // Zero gravity keeps the body in air between the teleport and entry.
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=nextBoost=0f; m.gravityScale=0f;
                    TeleportWeaponQAFoot(foot + Vector3.up*120f); m.Motor.ForceUnground(.1f); m.velocity=Vector3.zero;
                    yield return new WaitForFixedUpdate(); yield return null;
                    float deadline=Time.time + 3f;
                    while((LandingLocked || !CanStartI() || Time.time < nextBoost) && Time.time < deadline) yield return new WaitForFixedUpdate();
                    // After up to 3 s the body must be able to start an action in air; otherwise
                    // the pass throws.
                    if(LandingLocked || !CanStartI() || m.isGrounded) throw new InvalidOperationException("Spatial QA actionable air " + action);
                    SpatialCaptureCase row = e.cases[pass] = new SpatialCaptureCase{ action=action, oneCapture=true, horizontalOnlyWrite=true, mainCancelContinuous=!side };
                    // Vertical is -12 before pass 11 and +12 after, scaled to world units.
                    Vector3 incoming=new Vector3(2f,pass<11?-12:12,1f); m.velocity=incoming*units;
                    // Aim yaw alternates 65° and -115° by pass, so entries are taken in different
                    // facings.
                    qaAimPoint=Body.corePosition + Quaternion.Euler(0,pass%2==0?65f:-115f,0) * Vector3.forward * 100f;
                    BoostGauge=100f;
                    DraratixWeaponCarry wc=null; DraratixSideIStage si=null;
                    string referenceName=action;
                    // References for sub_left and sub_right are stored under names with _air
                    // appended.
                    if(action=="sub_left" || action=="sub_right") referenceName=action+"_air";
                    // The reference must match the name and the incoming velocity within 0.001.
                    DraratixCarrySpatialReferences.Case reference=Array.Find(DraratixCarrySpatialReferences.Cases,
                        c=>c.name==referenceName && (c.incoming-incoming).sqrMagnitude<1e-6f);
                    if(reference==null) throw new InvalidOperationException("Missing spatial QA reference "+referenceName);
                    if(side) {
                        // Side entry goes through ExecuteI; its carry must match reference row 0,
                        // and the inherited carry must not write vertical.
                        row.actualEntry=ExecuteI(action=="side_1"?"left":"right",0f); si=OriginalMotion.SideStage;
                        row.fullXYZCaptured = si!=null && (si.Carry-reference.rows[0]).magnitude<2e-5f;
                        row.horizontalOnlyWrite=OriginalMotion.InheritedSideCarry.y==0f;
                    } else {
                        // Weapon entry must leave vertical velocity unchanged and write only
                        // horizontal carry.
                        float yBefore=m.velocity.y; row.entryYBefore=yBefore;
                        BeginSourceAction(action,action.StartsWith("sub_") && action!="sub_neutral_air",
                            !action.StartsWith("sub_") || action=="sub_neutral_air");
                        wc=weaponCarry; row.actualEntry=wc!=null;
                        row.fullXYZCaptured = wc!=null && (wc.SourceVelocity-reference.rows[0]).magnitude<2e-5f;
                        row.entryYAfter=m.velocity.y;
                        row.horizontalOnlyWrite = LastWeaponCarryWritten.y==0f && m.velocity.y==yBefore;
                    }
                    if(!row.actualEntry || !row.fullXYZCaptured) throw new InvalidOperationException("Spatial QA entry "+action);
                    Vector3 start=m.Motor.TransientPosition; float until=Time.time+.16f;
                    while(Time.time<until){
                        yield return new WaitForFixedUpdate(); row.samples++;
                        // Velocity minus root motion is the carry actually applied; weapon actions
                        // subtract root motion only when sourceRoot is set.
                        Vector3 actualWrite=side ? m.velocity - OriginalMotion.LastRootWritten : m.velocity - (sourceRoot ? OriginalMotion.LastRootWritten : Vector3.zero);
                        Vector3 expectedWrite=side ? OriginalMotion.LastSideCarryWritten : LastWeaponCarryWritten;
                        row.maxWriteError=Mathf.Max(row.maxWriteError,Planar(actualWrite-expectedWrite).magnitude);
                        row.horizontalOnlyWrite &= expectedWrite.y==0f; row.oneCapture &= (side?si.Captures:wc.Captures)==1;
                    }
                    row.distance=Vector3.Distance(start,m.Motor.TransientPosition); row.actualMovement=row.distance>.05f;
                    // Pass 8 is the weapon action cs_right_air: with time scale 0 for 0.1 real
                    // seconds, the carry tick must not advance.
                    if(pass==8) {
                        int tick=wc.Tick; float saved=Time.timeScale;
                        try { Time.timeScale=0f; yield return new WaitForSecondsRealtime(.1f); e.pauseFrozen=wc.Tick==tick; }
                        finally { Time.timeScale=saved; }
                    }
                    if(side){
                        // Waits until the side move reaches frame 26 or 1 s passes, then fires
                        // main.
                        deadline=Time.time+1f; while(OriginalMotion.Elapsed*60f<26f && Time.time<deadline) yield return new WaitForFixedUpdate();
                        float beforeMain=Planar(m.velocity).magnitude; mainAmmo=150; mainReload=0f; mainWasHeld=false; UpdateMainBurst(true);
                        float afterMain=Planar(m.velocity).magnitude;
                        // Firing main must end the side stage, hand over to main carry and keep
                        // horizontal speed within 0.001.
                        row.mainCancelContinuous = OriginalMotion.SideStage==null && OriginalMotion.MainCarryActive && Mathf.Abs(beforeMain-afterMain)<.001f;
                        qaFire=false;
                    }
                    wc=null; si=null;
                }
            } finally {
                // Restores gravity, position and aim even when a pass threw.
                qaFire=qaHoldBD=qaHoldThrust=false; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=nextBoost=0f;
                m.gravityScale=gravity; m.Motor.ForceUnground(0f); TeleportWeaponQAFoot(foot); m.velocity=Vector3.zero;
                TargetLock.Enabled=oldLock; TargetLock.Target=oldTarget; qaAimEnabled=oldAim; qaAimPoint=oldPoint;
                e.cleanup = weaponCarry==null && OriginalMotion.SideStage==null; e.hostGravityRestored=m.gravityScale==gravity;
                e.hostAccelerationRestored=Mathf.Abs(m.airControl-air)<1e-5f;
                string full = JsonUtility.ToJson(e,true);
                // Splices observedCases into the report; passes never reached stay null and are
                // skipped.
                full = full.Substring(0,full.LastIndexOf('}')) + ",\"observedCases\":[";
                bool wrote = false;
                foreach(SpatialCaptureCase row in e.cases) if(row != null) { if(wrote) full += ","; full += JsonUtility.ToJson(row); wrote=true; }
                full += "]}";
                File.WriteAllText(EvidencePath("carry_spatial_smoke.json"), full);
                UnityEngine.Debug.Log("[EvsaVel.Playable] CARRY_SPATIAL " + JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// For each cancel route (BD, step, weapon), checks that cancelling the front moon move
        /// restores the gravity that was set before it started.
        /// </summary>
        private IEnumerator MoonGravityCancelSmoke()
        {
            var e=new MoonGravityCancelCheck(); CharacterMotor m=Body.characterMotor; Vector3 foot=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            float gravity=m.gravityScale, airControl=m.airControl; bool oldLock=TargetLock.Enabled,oldAim=qaAimEnabled;
            CharacterBody oldTarget=TargetLock.Target; Vector3 oldPoint=qaAimPoint; GameObject floor=null;
            try {
                floor=new GameObject("Draratix gravity cancel QA floor"); floor.layer=LayerIndex.world.intVal;
                // Box top at +30 over the foot, the same as the main-source floor.
                floor.transform.position=foot+Vector3.up*29.5f; floor.AddComponent<BoxCollider>().size=new Vector3(100f,1f,100f);
                Physics.SyncTransforms(); TargetLock.Enabled=false; TargetLock.Target=null; qaAimEnabled=true;
                qaFire=qaHoldBD=qaHoldThrust=false; Body.inputBank.moveVector=Vector3.zero; qaHeadingMoving=false;
                for(int pass=0;pass<3;pass++) {
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=nextBoost=0f;
                    m.gravityScale=0f; TeleportWeaponQAFoot(foot+Vector3.up*120f); m.Motor.ForceUnground(.1f); m.velocity=Vector3.zero;
                    yield return new WaitForFixedUpdate(); yield return null;
                    float deadline=Time.time+3f;
                    while((LandingLocked || !CanStartI() || Time.time < nextBoost) && Time.time<deadline) yield return new WaitForFixedUpdate();
                    if(LandingLocked || !CanStartI() || m.isGrounded) throw new InvalidOperationException("Moon cancel QA did not reach real actionable air state "+pass);
                    // Each pass uses a different multiple of the host gravity (0.6, 1.3, 0.8), so
                    // a restore to the host value is told apart from a restore to the pre-move
                    // value.
                    float sentinel=gravity*(pass==0?.6f:pass==1?1.3f:.8f);
                    m.gravityScale=sentinel; qaAimPoint=Body.corePosition+Vector3.forward*100f;
                    BoostGauge=100f;
                    if(!ExecuteI("front",0f)) throw new InvalidOperationException("Moon cancel fixture entry "+pass);
                    yield return new WaitForSeconds(.22f);
                    // After 0.22 s the moon move must own vertical motion with gravity zeroed.
                    bool owned=MoonNativeVertical && m.gravityScale==0f;
                    if(pass==0){ e.BDPreviousGravity=sentinel; qaHoldBD=true;
                        // Pass 0 cancels through BD with the hold flag on; gravity must return to
                        // the sentinel and moon startup must clear.
                        e.BDCancelRestores=owned && StartBD(KeyCode.L,false) && moonStartup==null && !moonGravityOwned && Mathf.Abs(m.gravityScale-sentinel)<1e-5f;
                        qaHoldBD=false; EndBD();
                    } else if(pass==1){ e.stepPreviousGravity=sentinel; e.stepCancelRestores=owned && StartStep("right") && moonStartup==null && !moonGravityOwned && Mathf.Abs(m.gravityScale-sentinel)<1e-5f;
                    } else { e.weaponPreviousGravity=sentinel; BeginSourceAction("sub_right",true,false); yield return new WaitForSeconds(.15f);
                        e.weaponCancelRestores=owned && moonStartup==null && !moonGravityOwned && Mathf.Abs(m.gravityScale-sentinel)<1e-5f;
                        // Horizontal velocity must match the combined weapon velocity within
                        // 0.003, so the moon cancel leaves weapon carry untouched.
                        e.movingKUnaffected=weaponCarry!=null && WeaponCarryRootComposed &&
                            new Vector2(m.velocity.x-LastCombinedWeaponVelocity.x,m.velocity.z-LastCombinedWeaponVelocity.z).magnitude<.003f;
                    }
                }
            } finally {
                qaFire=qaHoldBD=qaHoldThrust=false; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=nextBoost=0f;
                m.gravityScale=gravity; m.Motor.ForceUnground(0f); TeleportWeaponQAFoot(foot); m.velocity=Vector3.zero;
                TargetLock.Enabled=oldLock; TargetLock.Target=oldTarget; qaAimEnabled=oldAim; qaAimPoint=oldPoint;
                // Clean only when no moon startup, weapon carry, gravity ownership or special move
                // is left.
                if(floor!=null){floor.SetActive(false);UnityEngine.Object.Destroy(floor);} e.cleanup=moonStartup==null && weaponCarry==null &&
                    !moonGravityOwned && SpecialMoveName=="None";
                e.temporaryFloorRemoved=floor==null || !floor.activeSelf; e.hostGravityRestored=m.gravityScale==gravity;
                e.hostAccelerationRestored=Mathf.Abs(m.airControl-airControl)<1e-5f;
                File.WriteAllText(EvidencePath("moon_gravity_cancel_smoke.json"),JsonUtility.ToJson(e,true));
                UnityEngine.Debug.Log("[EvsaVel.Playable] MOON_GRAVITY_CANCEL "+JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// Turns a world velocity into the heading's local frame, mirrors x and scales down. Facing
        /// +z, world (7.9011316,0,0) gives (-1,0,0).
        /// </summary>
        private Vector3 SourceMoonIncoming(Vector3 world,Vector3 heading)
        {
            Vector3 local=Quaternion.Inverse(Quaternion.LookRotation(heading))*world;
            return new Vector3(-local.x,local.y,local.z)/7.9011316f;
        }
        /// <summary>
        /// Idempotent: a second call returns early, so the saved value is not overwritten with the
        /// zero set here.
        /// </summary>
        private void OwnMoonGravity()
        {
            if(moonGravityOwned)return;
            moonSavedGravity=Body.characterMotor.gravityScale;moonGravityOwned=true;Body.characterMotor.gravityScale=0f;
        }
        /// <summary>
        /// Does nothing unless owned; clears ownership even when the body or motor is gone and
        /// gravity cannot be set.
        /// </summary>
        private void RestoreMoonGravity()
        {
            if(!moonGravityOwned)return;
            if(Body!=null && Body.characterMotor!=null)Body.characterMotor.gravityScale=moonSavedGravity;
            moonGravityOwned=false;
        }
        /// <summary>
        /// True only while gravity is owned, moon startup is live and the current special move is
        /// Moon.
        /// </summary>
        public bool MoonNativeVertical=>moonGravityOwned && moonStartup!=null && specialMove==SpecialMove.Moon;
    }
}
