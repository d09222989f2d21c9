/*
 * Runs two scripted in-game checks of the pilot's main weapon, its startup and its firing axis,
 * and also holds the basis that BD steering directions are turned by. MainAxisSmoke first runs
 * MainStartupSmoke to completion and then does its own pass. Each pass saves the body's position,
 * gravity, target lock, Immune buff count and one item count, then grants immunity and the item.
 * It moves the body to a fixed origin, drives firing through the qa flags and scores the shots
 * recorded in SourceShotHistory. Each pass restores that state in finally and writes its JSON
 * evidence file there, so a result is written even when a step throws.
 */
using UnityEngine;
using RoR2;

namespace EvsaVel.Stage3Preview {
public sealed partial class DraratixPilot : MonoBehaviour {
	private System.Collections.IEnumerator MainStartupSmoke() {
		// These values are captured before anything is changed, so finally can put back the
		// position, gravity scale and lock state.
		var e = new MainStartupCheck(); var motor = Body.characterMotor; var foot = Body.footPosition; float gravity = motor.gravityScale;
		var target = TargetLock.Target; bool locked = TargetLock.Enabled;
		var inventory = Body.inventory; var item = DLC4Content.Items.IgnoreMapZonesUntilRemoval;
		// given records whether the item was granted, so finally removes only the one copy this
		// run added and keeps any copies the body already had.
		int originalItem = inventory.GetItemCountPermanent(item), immune = Body.GetBuffCount(RoR2Content.Buffs.Immune); bool given=false;
		try {
			// The readiness table is checked before any state is changed; its result and row count
			// go into the evidence.
			e.nativeReadyPredicate = VerifyMainStartupNativeRows(out e.nativeRows);
			DraratixTransitionRules.Load();
			// This passes only when the loaded rules give exactly 13 aim bind frames and 12 blend
			// frames; it is exact float equality, so 13.0001 fails.
			e.nativeBindingDuration = DraratixTransitionRules.AimBindFrames == 13f && DraratixTransitionRules.MainBlendFrames == 12f;
			Body.AddBuff(RoR2Content.Buffs.Immune); inventory.GiveItemPermanent(item,1); given=true;
			// Every later phase returns to this origin, 120 units above the starting feet, through
			// PrepareBDTurnFlight, so each case starts from the same place.
			var origin = BDClearQAOrigin(foot + Vector3.up * 120f); qaAimEnabled = true;
			TargetLock.Enabled=true; TargetLock.Target=null; qaAimEnabled=false;
			yield return PrepareBDTurnFlight(origin);
			qaHoldBD = qaHeadingMoving = false; qaBDTurnMask = 0; Body.inputBank.moveVector = Vector3.zero; StopWeaponAction();
			mainWasHeld = mainBurst = Firing = pendingMain = false; ActionUntil = 0; qaAimEnabled = true; qaAimPoint = Body.corePosition + Vector3.forward*100;
			// Baseline: one update runs with qaMainStartupBypass set, and the flag is cleared at
			// once. Any shot recorded gives the angle to the aim point that the gated first shot
			// is later compared with.
			mainAmmo = 150; mainReload = 0; int beforeNoReady = SourceShotHistory.Count; qaMainStartupBypass = true; UpdateMainBurst(true); qaMainStartupBypass = false;
			if (SourceShotHistory.Count > beforeNoReady) e.baselineFirstTargetError = Vector3.Angle(SourceShotHistory[beforeNoReady].direction, (qaAimPoint - SourceShotHistory[beforeNoReady].position).normalized);
			StopWeaponAction(); mainWasHeld = mainBurst = Firing = pendingMain = false;
			// Each vector holds yaw, pitch and a BD flag in z. Only the last entry sets z, so six
			// cases fire while hovering and one fires straight ahead while BD is held.
			foreach (var direction in new Vector3[] { new Vector3(-60,0,0), new Vector3(0,0,0), new Vector3(60,0,0), new Vector3(0,35,0), new Vector3(0,-35,0), new Vector3(180,0,0), new Vector3(0,0,1) }) {
				// Each case restarts from the origin with the weapon stopped, 150 ammo and no
				// reload, so nothing carries over from the previous case.
				qaAimEnabled=false; yield return PrepareBDTurnFlight(origin); qaFire=false; qaHoldBD=false;
				qaHeadingMoving=false; qaBDTurnMask=0;
				Body.inputBank.moveVector=Vector3.zero; StopWeaponAction(); mainBurst=mainWasHeld=pendingMain=Firing=false;
				mainAmmo=150; mainReload=0; ActionUntil=0; TargetLock.Enabled=true;
				// Both angles are negated, so positive yaw aims left and positive pitch aims up.
				// For yaw 60 the point lies 100 units out, 60 degrees left of world forward.
				qaAimEnabled = true; qaAimPoint = Body.corePosition + Quaternion.Euler(-direction.y, -direction.x, 0) * Vector3.forward * 100;
				var c = new MainStartupCase { yaw=direction.x, pitch=direction.y, bd=direction.z>0 };
				// In the BD case, BD is held moving forward with turn mask 4 and started directly
				// before fire is pressed.
				if (c.bd) { qaHoldBD = true; qaHeadingMoving = true; qaHeadingVector = Vector3.forward; qaBDTurnMask = 4; StartBD(KeyCode.L, false); }
				int from = SourceShotHistory.Count; int beforeAmmo = mainAmmo;
				qaFire = true; UpdateMainBurst(true); Visual.RefreshPilotPose(true);
				// A correct start begins the burst with zero pairs and no shot yet; unchanged ammo
				// means no round was spent before the aim was ready.
				c.startedWithoutShot = mainBurst && mainPairs == 0 && SourceShotHistory.Count == from;
				c.noAmmoBeforeReady = mainAmmo == beforeAmmo;
				// Only the first case (yaw -60) tests pausing. After 0.06 s it freezes time for
				// 0.15 s of real time and passes if neither the startup frame nor the round count
				// moves.
				if (e.cases.Count == 0) {
					yield return new WaitForSeconds(0.06f); yield return new WaitForEndOfFrame();
					e.pauseFrameBefore = Visual.MainAimStartupFrame; int roundsBefore = Rounds;
					Time.timeScale = 0; yield return new WaitForSecondsRealtime(0.15f);
					e.pauseFrameAfter = Visual.MainAimStartupFrame;
					e.pauseFrozen = Rounds == roundsBefore && Mathf.Abs(e.pauseFrameBefore - e.pauseFrameAfter) < 0.00001f;
					Time.timeScale = 1;
				}
				// This waits up to 1.2 s for the first shot. On timeout, firstSeconds is -1 and
				// firstAtReady fails.
				float deadline = Time.time + 1.2f;
				while (SourceShotHistory.Count == from && Time.time < deadline) yield return null;
				c.firstFrame = Visual.MainAimStartupFrame;
				c.firstSeconds = SourceShotHistory.Count > from ? SourceShotHistory[from].actualTime : -1f;
				// The first shot must come at startup frame 13 or later, with the visual reporting
				// ready for the current aim serial.
				c.firstAtReady = SourceShotHistory.Count > from && c.firstFrame >= 13f && Visual.MainAimStartupReady(MainAimSerial);
				// Fire is released and the burst gets up to 1 s to finish, so the count below
				// covers the whole burst.
				qaFire=false; deadline = Time.time + 1f;
				while (mainBurst && Time.time < deadline) yield return null;
				c.shotsFromGuns = true;
				// Only entries tagged main from this case are scored. Every one must come from a
				// resolved muzzle on its gun axis, within 0.001.
				for (int i = from; i < SourceShotHistory.Count; i++) {
					var t = SourceShotHistory[i]; if (t.action != "main") continue; c.rounds++;
					if (c.rounds == 1) c.firstTargetError = Vector3.Angle(t.direction, (qaAimPoint - t.position).normalized);
					c.shotsFromGuns &= t.muzzleResolved && t.gunAxisUsed && t.gunAxisError < 0.001f;
					c.maxTargetError = Mathf.Max(c.maxTargetError, Vector3.Angle(t.direction, (qaAimPoint - t.position).normalized));
				}
				// A single press must give exactly ten rounds; 9 or 11 both fail. Non-BD cases
				// pass bdContinues automatically.
				c.minimumBurst = c.rounds == 10; c.bdContinues = !c.bd || bd;
				e.allStartupGates &= c.startedWithoutShot && c.noAmmoBeforeReady && c.firstAtReady && c.minimumBurst && c.bdContinues;
				e.maximumTargetError = Mathf.Max(e.maximumTargetError, c.maxTargetError);
				// The worst angle over all cases must stay under 6 degrees.
				e.allAxes &= c.shotsFromGuns && c.maxTargetError < 6f;
				e.cases.Add(c);
			}
			// cases[1] is the yaw 0, pitch 0 case, aimed like the baseline. With a baseline of 40
			// degrees it must land under 20; a baseline of 30 or less fails outright.
			e.firstShotImproved = e.baselineFirstTargetError > 30 && e.cases[1].firstTargetError < e.baselineFirstTargetError * 0.5f;
			qaAimEnabled=false; yield return PrepareBDTurnFlight(origin);
			qaHoldBD = qaHeadingMoving = false; qaBDTurnMask = 0; Body.inputBank.moveVector=Vector3.zero; StopWeaponAction(); mainWasHeld=mainBurst=Firing=pendingMain=false; ActionUntil=0;
			qaAimEnabled=true; qaAimPoint=Body.corePosition+Vector3.forward*100; mainAmmo=150; mainReload=0;
			// Side cancel: a left special melee starts, the test waits until its motion passes 26
			// frames at 60 per second (about 0.43 s) or 1 s, and then fire is pressed.
			int sideCancels = SideMainCancels;
			BeginSpecialMelee("left",0); float until=Time.time+1;
			while (OriginalMotion.Elapsed*60<26 && Time.time<until) yield return null;
			int beforeSide=SourceShotHistory.Count; qaFire = true; until=Time.time+1;
			while (SourceShotHistory.Count==beforeSide && Time.time<until) yield return null;
			e.sideFirstFrame = Visual.MainAimStartupFrame;
			// This needs exactly one new side cancel, a first shot at frame 13 or later and a
			// recorded shot. The next checks need a fully blended cancel and horizontal speed
			// above 1.
			e.sideCancelWithGate = SideMainCancels == sideCancels + 1 && e.sideFirstFrame >= 13 && SourceShotHistory.Count > beforeSide;
			e.sideCancelBlendCompleted = Visual.MainCancelBlendWeight == 1;
			e.sideCancelInertia = new Vector2(motor.velocity.x,motor.velocity.z).magnitude>1;
			qaFire=false; yield return new WaitForSeconds(.4f);
			qaAimEnabled=false; yield return PrepareBDTurnFlight(origin);
			qaHoldBD = false; qaHeadingMoving=false; qaBDTurnMask = 0; StopWeaponAction(); mainWasHeld=false; mainBurst=false; pendingMain=false;
			Firing=false; mainAmmo=150; mainReload=0; ActionUntil=0; qaAimEnabled=true; qaAimPoint=Body.corePosition+Vector3.forward*100;
			// Holding fire for 1.4 s must give exactly 30 rounds.
			int before=Rounds; qaFire=true; yield return new WaitForSeconds(1.4f); qaFire=false;
			e.maxBurst=Rounds-before==30;
			StopWeaponAction(); mainWasHeld=false; mainBurst=false; pendingMain=false; Firing=false; ActionUntil=0;
			// After a stop with fire released, one update must leave no pairs and startup frame 0,
			// so the next burst aims from scratch.
			UpdateMainBurst(true); Visual.RefreshPilotPose(true);
			e.restartFresh = mainPairs == 0 && Visual.MainAimStartupFrame == 0;
			int beforeMissiles=MissilesFired; missileAmmo=80; missileReload=0; nextMissile=0;
			// A micro missile fired mid-burst must add exactly one missile while the main burst
			// stays active.
			FireOrdinaryMicro(); e.ordinaryUParallel=MissilesFired==beforeMissiles+1 && mainBurst;
			// After the stop and an update with false, no round may fire for 0.3 s and the burst
			// must be off.
			qaFire=false; StopWeaponAction(); UpdateMainBurst(false);
			int shot=Rounds; yield return new WaitForSeconds(.3f);
			e.cancelStopsPending = Rounds == shot && !mainBurst;
			e.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
		} finally {
			Time.timeScale=1; qaFire=false; qaAimEnabled=false; qaHeadingMoving=false; qaBDTurnInput=false; qaHoldBD=false;
			StopWeaponAction(); OriginalMotion.Stop(); mainBurst=mainWasHeld=pendingMain=Firing=false; motor.gravityScale=gravity;
			TargetLock.Target = target; TargetLock.Enabled=locked; Body.inputBank.moveVector=Vector3.zero;
			// The body is put 0.1 below the saved feet and its velocity is zeroed.
			TeleportHelper.TeleportBody(Body,foot-Vector3.up*.1f); motor.velocity=Vector3.zero;
			while(Body.GetBuffCount(RoR2Content.Buffs.Immune)>immune) Body.RemoveBuff(RoR2Content.Buffs.Immune);
			if(given) inventory.RemoveItemPermanent(item,1);
			// These two results are computed after the restore, so they measure the restored
			// state.
			e.mapBoundsItemRestored = inventory.GetItemCountPermanent(item) == originalItem;
			e.cleanup = Body.GetBuffCount(RoR2Content.Buffs.Immune)==immune && !qaAimEnabled && !qaFire;
			System.IO.File.WriteAllText(EvidencePath("main_startup_smoke.json"), Visual.NativeTransitionJson(e));
			Debug.Log("[EvsaVel.Playable] MAIN_STARTUP " + JsonUtility.ToJson(e));
		}
	}
	/// <summary>
	/// A pure table check; &amp;&amp; stops at the first row that disagrees, so the result does not
	/// say which row failed.
	/// </summary>
	private bool VerifyMainStartupNativeRows(out int count) {
		// These rows state the readiness table: with normal speed, only frame 13 or later, no
		// blocking flag and one pending pair reads as ready; zero or partial speed never does, and
		// a duration value at or below 0.0000005 overrides the frame count.
		const float normal = 1f; const float duration = 13f;
		// Besides the rules stated above, a fourth argument of 0 passes just as 1 does while 2
		// fails, and a speed of 0.000001 fails just as 0.0000005 does.
		bool ready =
			!OriginalAimStartupReady.Evaluate(true, true, normal, 1, 0, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 1, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 2, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 3, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 4, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 5, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 6, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 7, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 8, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 9, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 10, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 11, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 12, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, true, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 0, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 2, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, 0, 1, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, 0.0000005f, 1, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, 0.000001f, 1, 13, duration) &&
			!OriginalAimStartupReady.Evaluate(true, false, 0.5f, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 13, duration) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 0, 0) &&
			OriginalAimStartupReady.Evaluate(true, false, normal, 1, 0, 0.0000005f) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 0, 0.000001f) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 0, 0.5f) &&
			!OriginalAimStartupReady.Evaluate(true, false, normal, 1, 0, 1f);
		// This is a fixed count that matches the 32 Evaluate rows above, so it must be changed by
		// hand when a row is added or removed.
		count = 32;
		return ready;
	}
	/// <summary>
	/// The startup check runs first, so the state saved here is the state that check left after its
	/// own restore.
	/// </summary>
	private System.Collections.IEnumerator MainAxisSmoke() {
		yield return MainStartupSmoke();
		var e = new MainAxisCheck(); var motor=Body.characterMotor; var foot=Body.footPosition; float gravity=motor.gravityScale;
		var target=TargetLock.Target; bool locked=TargetLock.Enabled;
		var inventory=Body.inventory; var item=DLC4Content.Items.IgnoreMapZonesUntilRemoval; int originalItem=inventory.GetItemCountPermanent(item), immune=Body.GetBuffCount(RoR2Content.Buffs.Immune); bool given=false; GameObject floor=null;
		try {
			// Reference rows are replayed with a new clock at speed 1 whenever column 0 changes. A
			// column 1 value of 14 or more marks a fired step, column 2 is the expected seconds
			// and column 3 the expected new loop binds.
			DraratixMainPoseClock source=null; int lastStart=-1, loops=0;
			foreach (var row in DraratixMainLoopReference.Rows) {
				if(lastStart!=(int)row[0]){lastStart=(int)row[0];source=new DraratixMainPoseClock(1);loops=0;}
				source.Fired=row[1]>=14;source.Step(null,null);
				e.maxSourceTimeError=Mathf.Max(e.maxSourceTimeError,Mathf.Abs(source.Seconds-row[2]));
				e.nativePoseLoop&=source.LoopBinds-loops==(int)row[3];loops=source.LoopBinds;
				e.nativeRows++;if(row[3]>0)e.nativeBinds++;
			}
			// The table must have exactly 160 rows, match timing within 0.000001 s and have 12
			// rows that add binds; rows are counted, not binds.
			e.nativePoseLoop&=e.nativeRows==160&&e.maxSourceTimeError<0.000001f&&e.nativeBinds==12;
			// Recovery at speed 0.56666666 must start at MainTurnFrames, measured in 60ths of a
			// second, and be Complete after 24 steps.
			var partial=new DraratixMainPoseClock(0.56666666f); partial.BeginRecovery();
			e.normalRecoveryStartsAt10=Mathf.Abs(partial.Seconds*60-MainTurnFrames)<0.00001f;
			for(int i=0;i<24;i++)partial.Step(null,null);
			e.normalRecoveryFinishes=partial.Complete;
			// Each clock advances 1 s in total, one in 60 equal slices and one in 20 pairs of 0.01
			// s and 0.04 s. Tick, binds and seconds must match, so results do not depend on how
			// frame time is split.
			var oneTick=new DraratixMainPoseClock(1);var twoTicks=new DraratixMainPoseClock(1);oneTick.Fired=twoTicks.Fired=true;
			for(int i=0;i<60;i++)oneTick.Advance(1f/60f,null,null);
			for(int i=0;i<20;i++){twoTicks.Advance(.01f,null,null);twoTicks.Advance(.04f,null,null);}
			e.partitionIndependent=oneTick.Tick==twoTicks.Tick&&oneTick.LoopBinds==twoTicks.LoopBinds&&Mathf.Abs(oneTick.Seconds-twoTicks.Seconds)<.000001f;
			Body.AddBuff(RoR2Content.Buffs.Immune);inventory.GiveItemPermanent(item,1);given=true;
			var origin=BDClearQAOrigin(foot+Vector3.up*120);TargetLock.Enabled=true;TargetLock.Target=null;
			foreach(string side in new[]{"left","right"}){
				qaAimEnabled=false;yield return PrepareBDTurnFlight(origin);qaHoldBD=qaHeadingMoving=false;qaBDTurnMask=0;
				Body.inputBank.moveVector=Vector3.zero;StopWeaponAction();pendingMain=Firing=mainBurst=mainWasHeld=false;ActionUntil=0;mainAmmo=150;mainReload=0;
				qaAimEnabled=true;qaAimPoint=Body.corePosition+Vector3.forward*100;
				int before=SideMainCancels;bool start=BeginSpecialMelee(side,0);float end=Time.time+1;
				while(OriginalMotion.Elapsed*60<26&&Time.time<end)yield return null;
				int from=SourceShotHistory.Count;qaFire=true;yield return new WaitForSeconds(.65f);qaFire=false;
				// Each side passes only with a started melee, exactly one new cancel, a shot and a
				// finished blend.
				e.bothSideCancels&=start&&SideMainCancels==before+1&&SourceShotHistory.Count>from&&Visual.MainCancelBlendWeight==1;
				for(int i=from;i<SourceShotHistory.Count;i++){var t=SourceShotHistory[i];if(t.action!="main")continue;e.sideShots++;e.maxSideAxisError=Mathf.Max(e.maxSideAxisError,Vector3.Angle(t.direction,(qaAimPoint-t.position).normalized));}
				// maxSideAxisError carries over between sides, so the right-side check also holds
				// the left side's worst angle under 6 degrees.
				e.bothSideCancels&=e.maxSideAxisError<6f;
			}
			qaAimEnabled=false;
			ResetBDTransitionFixture();Visual.CommonMoveIntentQA=-1;
			// A temporary 200 by 200 floor on the world layer sits half a unit under the origin.
			// SyncTransforms registers it with physics before the body drops onto it.
			floor=new GameObject("Owned main-axis ground fixture");floor.layer=LayerIndex.world.intVal;floor.transform.position=origin-Vector3.up*.5f;
			floor.AddComponent<BoxCollider>().size=new Vector3(200,1,200);Physics.SyncTransforms();
			motor.gravityScale=1;TeleportHelper.TeleportBody(Body,origin+Vector3.up);motor.velocity=Vector3.zero;
			// The test steps fixed updates for up to 3 s until the body is grounded with no
			// landing lock; only a missing ground aborts the run.
			float furnitureDeadline=Time.time+3;while((!motor.isGrounded||LandingLocked)&&Time.time<furnitureDeadline)yield return new WaitForFixedUpdate();
			if(!motor.isGrounded)throw new System.InvalidOperationException("Main axis ground fixture unavailable");
			yield return new WaitForSeconds(.75f);Visual.CancelOriginalReaction();LandingUntil=0;
			// There are two ground cases: standing, and moving right while aiming forward, so the
			// second one fires across its own heading.
			foreach(bool cpu in new[]{false,true}){
				StopWeaponAction();pendingMain=Firing=mainBurst=mainWasHeld=false;ActionUntil=0;mainAmmo=150;mainReload=0;
				qaAimEnabled=false;Body.characterDirection.moveVector=Body.characterDirection.forward=Vector3.forward;Visual.RefreshPilotPose(true);yield return null;
				qaAimEnabled=true;qaAimPoint=Body.corePosition+Vector3.forward*100;qaHeadingMoving=cpu;qaHeadingVector=Vector3.right;Body.inputBank.moveVector=cpu?Vector3.right:Vector3.zero;
				int from=SourceShotHistory.Count;qaFire=true;yield return new WaitForSeconds(.75f);
				// After 0.75 s of held fire, time pauses for 0.1 s of real time; the pose frame
				// and the loop count must not move.
				int loopsBefore=Visual.MainNativePoseLoops;yield return new WaitForEndOfFrame();float frame=Visual.MainNativePoseFrame;
				Time.timeScale=0;yield return new WaitForSecondsRealtime(.1f);bool paused=Visual.MainNativePoseLoops==loopsBefore&&Mathf.Abs(Visual.MainNativePoseFrame-frame)<.00001f;Time.timeScale=1;
				qaFire=false;float burstEnd=Time.time+1;while(mainBurst&&Time.time<burstEnd)yield return null;
				float err=0;int fired=0;var ground=new GroundMainAxisCase{moving=cpu,heading=BodyHeading,selectionYaw=MainSelectionYawHundredths};
				for(int i=from;i<SourceShotHistory.Count;i++){var t=SourceShotHistory[i];if(t.action!="main")continue;ground.trace.Add(t);fired++;if(fired==1){ground.firstError=Vector3.Angle(t.direction,(qaAimPoint-t.position).normalized);ground.firstDirection=t.direction;}err=Mathf.Max(err,Vector3.Angle(t.direction,(qaAimPoint-t.position).normalized));}
				ground.shots=fired;ground.maxError=err;ground.grounded=motor.isGrounded;e.groundCases.Add(ground);
				// A case needs to stay grounded with at least ten shots, all under 6 degrees.
				// loopingWhileHeld and pauseFrozen need only one case to pass.
				e.groundShots+=fired;e.maxGroundAxisError=Mathf.Max(e.maxGroundAxisError,err);bool ok=motor.isGrounded&&fired>=10&&err<6f;
				if(cpu)e.groundedMovingMain=ok;else e.groundedMain=ok;e.loopingWhileHeld|=loopsBefore>=2;
				e.pauseFrozen|=paused;
				qaHeadingMoving=false;Body.inputBank.moveVector=Vector3.zero;
			}
			qaFire=false;float finish=Time.time+2;while(mainBurst&&Time.time<finish)yield return null;
			// Recovery must be active right after the burst ends and must finish within 0.5 s
			// without firing.
			int finalRounds=Rounds;bool fullRecovery=mainRecovery;yield return new WaitForSeconds(.5f);
			e.noRecoveryShots=Rounds==finalRounds;e.normalRecoveryFinishes&=fullRecovery&&!mainRecovery&&!Firing;
			StopWeaponAction();mainWasHeld=false;mainBurst=false;pendingMain=false;Firing=false;ActionUntil=0;
			// After a forced stop, an update must restart the burst at pose frame 0, which shows
			// that recovery can be cut short.
			UpdateMainBurst(true);Visual.RefreshPilotPose(true);e.recoveryCanCancel=mainBurst&&Visual.MainNativePoseFrame==0;
			qaFire=true;float boundDeadline=Time.time+1;while(Rounds==finalRounds&&Time.time<boundDeadline)yield return null;
			// Once a round fires, invalidating the aim must hold fire for 0.1 s, and firing must
			// resume within the next 0.25 s.
			int boundRounds=Rounds;Visual.InvalidateMainAimForQA();yield return new WaitForSeconds(.1f);
			e.invalidatedPoseWaits=Rounds==boundRounds;
			yield return new WaitForSeconds(.25f);e.recoveredPoseAccurate=Rounds>boundRounds&&!Visual.MainAimStopped;
			qaFire=false;
			e.audioPlaybackRetained=DraratixRuntimeFiles.NativeAudioAvailable&&DraratixAudioAssets.BankLoaded&&GetComponent<DraratixOriginalAudio>().NativeEnds>0&&GetComponent<DraratixVoice>().Ready&&DraratixVoiceAssets.Loaded;
			e.materials=Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
		}
		finally{Time.timeScale=1;qaMainStartupBypass=qaFire=qaAimEnabled=qaHeadingMoving=qaBDTurnInput=qaHoldBD=false;ResetBDTransitionFixture();Visual.CommonMoveIntentQA=-1;if(floor){floor.SetActive(false);Destroy(floor);}motor.gravityScale=gravity;TargetLock.Enabled=locked;TargetLock.Target=target;Body.inputBank.moveVector=Vector3.zero;TeleportHelper.TeleportBody(Body,foot-Vector3.up*.1f);motor.velocity=Vector3.zero;while(Body.GetBuffCount(RoR2Content.Buffs.Immune)>immune)Body.RemoveBuff(RoR2Content.Buffs.Immune);if(given)inventory.RemoveItemPermanent(item,1);e.mapBoundsItemRestored=inventory.GetItemCountPermanent(item)==originalItem;e.cleanup=Body.GetBuffCount(RoR2Content.Buffs.Immune)==immune&&!qaFire&&!bd;System.IO.File.WriteAllText(EvidencePath("main_axis_smoke.json"),Visual.NativeTransitionJson(e));}
	}
	/// <summary>
	/// The current heading is frozen as the basis, so later heading changes do not turn BD
	/// directions until this method runs again.
	/// </summary>
	private void BeginBDSteering() {
		bdSteeringBasis = Quaternion.LookRotation(BodyHeading);
		NormalBDSource.EnableStartupSteering = true; NormalBDSource.ReadLoopInput = ReadOriginalBDLoopInput;
		BDInputSelector = new DraratixBDInputSelector();
	}
	/// <summary>
	/// With no NormalBDSource, the result is the basis heading itself.
	/// </summary>
	public Vector3 BDSteeringForward { get { return bdSteeringBasis * (NormalBDSource != null ? NormalBDSource.LoopForward : Vector3.forward); } }
	public Vector3 BDThrustForward { get { return bdSteeringBasis * NormalBDSource.ThrustForward; } }
}
}
