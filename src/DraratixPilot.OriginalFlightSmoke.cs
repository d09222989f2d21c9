/*
 * Runs three in-game diagnostic coroutines that push the pilot through scripted scenarios, read
 * counters exposed by the effect, ballistics and command components, take screenshots, and write
 * JSON evidence files through EvidencePath. Each routine first snapshots gravity scale, foot
 * position, aim override and other state it will change. It then lifts the body into the air with
 * zero gravity and aim forced forward, and restores the snapshot in a finally block, so an
 * exception or an early stop still puts the body back. The qa-prefixed fields are shared input
 * overrides that these routines set and clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2Projectile=RoR2.Projectile;
using Rewired;

namespace EvsaVel.Stage3Preview {
	public sealed partial class DraratixPilot : MonoBehaviour {
		/// <summary>
		/// Steps BDVisualBody by hand because C# does not allow yield return inside a try that has
		/// a catch. Each MoveNext runs inside the try, and the yielded value is forwarded outside
		/// it, so Unity still runs waits and nested coroutines. An exception stops the loop and
		/// keeps its text, and BDVisualBody's finally runs as the exception leaves MoveNext.
		/// </summary>
		IEnumerator BDVisualSmoke() {
			var records = new List<string>();
			var body = BDVisualBody(records); string failure = null;
			while (true) { bool next=false; object current=null; try { next = body.MoveNext(); if (next) current = body.Current; } catch (Exception ex) { failure = ex.ToString(); Debug.LogError("[EvsaVel] BD visual diagnostic " + ex); break; }
				if (!next) break; yield return current; }
			// Built by string concatenation because each record is already a JSON object string. A
			// null failure becomes the literal null, and an empty record list gives [], so a
			// report is written even when the run aborts before sampling.
			File.WriteAllText(EvidencePath("bd_visual_diagnostic.json"), "{\"actualRoR2\":true,\"failure\":" + (failure == null ? "null" : JsonUtility.ToJson(new BDVisualFailure { message = failure })) + ",\"records\":[" + string.Join(",", records.ToArray()) + "]}");
			Debug.Log("[EvsaVel.Playable] BD_VISUAL_DIAGNOSTIC_DONE failure=" + failure);
		}
		/// <summary>
		/// Starts BD while hovering, screenshots it at fixed source frames, and at frames 6 and 18
		/// appends one JSON row per matching combined mesh. It then checks that the emitters stop
		/// after EndBD and runs the material sampling pass. Any throw here is reported by
		/// BDVisualSmoke.
		/// </summary>
		IEnumerator BDVisualBody(List<string> records) {
			var fx = GetComponent<DraratixCharacterEffects>(); var commands = GetComponent<DraratixSourceEffectCommands>();
			var motor = Body.characterMotor; var foot = Body.footPosition; var gravity = motor.gravityScale; var oldLock = TargetLock.Enabled; var oldTarget = TargetLock.Target;
			// textures holds instance IDs so each bound texture is dumped to PNG only once, even
			// when several renderers share it.
			var oldAim = qaAimEnabled; var oldPoint = qaAimPoint; var textures = new HashSet<int>();
			try {
				// Waits on realtimeSinceStartup, so the 30 second limit is unaffected by
				// timeScale.
				float ready = Time.realtimeSinceStartup + 30f; while (!fx.Ready && Time.realtimeSinceStartup < ready) yield return null;
				if (!fx.Ready) throw new InvalidOperationException("BD source graph unavailable");
				// Sets up a hover 15 units above the foot position with zero gravity, forced
				// ungrounding and no target lock. Aim is fixed 100 units ahead and BD is held with
				// a forward heading.
				ResetBDTransitionFixture(); TargetLock.Enabled=false; TargetLock.Target=null; motor.gravityScale=0f;
				TeleportHelper.TeleportBody(Body, foot + Vector3.up*15f); motor.Motor.ForceUnground(5f); motor.velocity=Vector3.zero;
				qaAimEnabled=true; qaAimPoint=Body.corePosition + Vector3.forward*100f; qaHoldBD=qaHeadingMoving=true; qaHeadingVector=Body.inputBank.moveVector=Vector3.forward;
				// One frame passes between this setup and StartBD. A false result throws, which
				// ends the run with a failure entry.
				yield return null; if (!StartBD(KeyCode.L,false)) throw new InvalidOperationException("BD did not start");
				float started=Time.time;
				// Frame numbers are counted at 60 per second of scaled time since BD started. For
				// example, frame 18 waits until 0.3 s have passed and frame 75 until 1.25 s.
				foreach (int frame in new [] { 2, 6, 18, 42, 75 }) {
					while ((Time.time-started)*60f < frame) yield return null;
					// WaitForEndOfFrame lets the frame finish rendering before the capture.
					yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("bd_visual_frame_" + frame + ".png"));
					// At frame 6 the nested BDIsolateVisual coroutine runs to completion before
					// any renderer is sampled.
					if (frame == 6) yield return BDIsolateVisual();
					if (frame == 6 || frame == 18)
						foreach (var r in FindObjectsOfType<MeshRenderer>()) if (r.enabled && r.gameObject.activeInHierarchy && (r.name.StartsWith("OriginalCombined_C0674CC5_") || r.name.StartsWith("OriginalCombined_3AA86061_") || r.name.StartsWith("OriginalCombined_591D8A27_"))) {
							// Renderers without a mesh or with an empty mesh are skipped, so no
							// row is written for them.
							var mf=r.GetComponent<MeshFilter>(); if (mf==null || mf.sharedMesh==null || mf.sharedMesh.vertexCount==0) continue; var m=r.sharedMaterial;
							// sourceFrame records the frame actually reached, which can be later
							// than the target when frames run long.
							var row=new BDVisualRow { name=r.name, sourceFrame=(int)((Time.time-started)*60f), vertices=mf.sharedMesh.vertexCount, size=r.bounds.size,
								texture=m.mainTexture==null?"null":m.mainTexture.name, shader=m.shader.name, sourceBlend=m.GetFloat("_MainSrcBlend"), destinationBlend=m.GetFloat("_MainDstBlend"),
								uvMin=Vector2.one*float.PositiveInfinity, uvMax=Vector2.one*float.NegativeInfinity };
							foreach (var uv in mf.sharedMesh.uv) { row.uvMin=Vector2.Min(row.uvMin,uv); row.uvMax=Vector2.Max(row.uvMax,uv); } if (m.mainTexture is Texture2D tx) {
								// Alpha is scanned over every pixel: alphaMin starts at 1 and can
								// only fall. Pixels with alpha 0 count as transparent and pixels
								// with alpha 255 as opaque. Slashes in the texture name are
								// replaced so the dump stays a flat file name.
								row.alphaMin=1f; foreach (var p in tx.GetPixels32()) { row.alphaMin=Mathf.Min(row.alphaMin,p.a/255f); row.alphaMax=Mathf.Max(row.alphaMax,p.a/255f); if (p.a==0) row.transparentPixels++; if (p.a==255) row.opaquePixels++; } if (textures.Add(tx.GetInstanceID())) File.WriteAllBytes(EvidencePath("bd_bound_" + tx.name.Replace("/","_") + ".png"), tx.EncodeToPNG()); }
							row.pixels = StepCloseup(new Renderer[] {r}, "bd_frame" + frame + "_" + row.name); records.Add(JsonUtility.ToJson(row));
						}
				}
				// Releases the hold and ends BD, then waits half a scaled second before the
				// stopped screenshot.
				qaHoldBD=false; EndBD(); yield return new WaitForSeconds(.5f); yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("bd_visual_stopped.png"));
				// Emitters still active after that half second count as a failure.
				if (commands.Active) throw new InvalidOperationException("BD emitters did not stop");
				BDMaterialSamplingSmoke();
			} finally {
				// Restores every override even after a throw. qaFire is cleared here too, although
				// this routine never sets it.
				qaFire=qaHoldBD=qaHeadingMoving=false; qaAimEnabled=oldAim; qaAimPoint=oldPoint; ResetBDTransitionFixture(); motor.gravityScale=gravity; motor.Motor.ForceUnground(0f); TeleportHelper.TeleportBody(Body,foot); motor.velocity=Vector3.zero; TargetLock.Enabled=oldLock; TargetLock.Target=oldTarget;
			}
		}
		/// <summary>
		/// Checks four routes in turn: the vernier boost during BD, awakening, main-gun native
		/// bullets, and the missile trail. Each result is a before-and-after delta of a component
		/// counter. The finally block writes the report, so a throw still leaves a file with
		/// whatever fields were set.
		/// </summary>
		IEnumerator CharacterRoutesSmoke() {
			var r = new CharacterRouteCheck(); var fx = GetComponent<DraratixCharacterEffects>(); var commands = GetComponent<DraratixSourceEffectCommands>(); var motor = Body.characterMotor; var foot = Body.footPosition; var gravity = motor.gravityScale;
			var oldAim=qaAimEnabled; var point=qaAimPoint;
			try {
				ResetBDTransitionFixture(); TargetLock.Enabled=false; TargetLock.Target=null; qaAimEnabled=true; qaAimPoint=Body.corePosition + Vector3.forward*100f; motor.gravityScale=0f; motor.Motor.ForceUnground(15f); motor.velocity=Vector3.zero;
				qaHeadingMoving=qaHoldBD=true; qaHeadingVector=Body.inputBank.moveVector=Vector3.forward;
				// Times StartBD and the forced pose refresh separately, and sums them as the cost
				// of the first start.
				int starts=commands.VernierStarts, visible=fx.VisibleFrames; var sw=System.Diagnostics.Stopwatch.StartNew(); r.bdStarted=StartBD(KeyCode.L,false); r.startBDMilliseconds=(float)sw.Elapsed.TotalMilliseconds; sw.Restart(); Visual.RefreshPilotPose(true); sw.Stop(); r.refreshPoseMilliseconds=(float)sw.Elapsed.TotalMilliseconds; r.firstStartMilliseconds=r.startBDMilliseconds+r.refreshPoseMilliseconds; yield return new WaitForSeconds(.2f);
				// Samples one scaled second of frames. Dividing by Mathf.Max(1, frames) avoids
				// division by zero: 60 frames totalling 1000 ms give a mean of about 16.7 ms.
				float end=Time.time+1f, sum=0f, effectCost=0f; while (Time.time<end) { yield return null; sum+=Time.unscaledDeltaTime*1000f; effectCost+=(float)fx.LastUpdateMilliseconds; r.maximumEffectMilliseconds=Mathf.Max(r.maximumEffectMilliseconds,(float)fx.LastUpdateMilliseconds); r.frames++; r.maximumFrameMilliseconds=Mathf.Max(r.maximumFrameMilliseconds,Time.unscaledDeltaTime*1000f); r.peakHandles=Mathf.Max(r.peakHandles,fx.ActiveCount); } r.meanFrameMilliseconds=sum/Mathf.Max(1,r.frames);
				r.meanEffectMilliseconds=effectCost/Mathf.Max(1,r.frames); r.sourceBoostRequested=commands.VernierStarts>starts; r.sourceBoostDrew=fx.VisibleFrames>visible; yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("source_vernier_BD_actual.png"));
				// sourceBoostStopped requires the commands to be inactive 1.1 s after EndBD.
				// VernierStops is a running total, so any earlier stop also satisfies its half of
				// the check.
				yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame(); qaHoldBD=false; EndBD(); yield return new WaitForSeconds(1.1f); r.sourceBoostStopped=!commands.Active && commands.VernierStops>0;
				// A full gauge of 100 lets ActivateAwakening start. After 0.24 s the effect Starts
				// and VisibleFrames counters must both have grown.
				ResetBDTransitionFixture(); int begin=fx.Starts; visible=fx.VisibleFrames; AwakeningGauge=100f; ActivateAwakening(); yield return new WaitForSeconds(.24f);
				r.awakeningStarted=Awakened && fx.Starts>begin; r.awakeningDrew=fx.VisibleFrames>visible; yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("source_awakening_actual.png"));
				// Clearing awakeUntil is expected to end awakening within the 0.8 s wait.
				yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame(); awakeUntil=0f; yield return new WaitForSeconds(.8f); r.awakeningStopped=!Awakened;
				ResetBDTransitionFixture(); var bullets=GetComponent<DraratixBallistics>(); int nativeBefore=bullets.NativeBulletDrawFrames;
				// Fills ammo and clears reload so fire can start at once. The gun fires for 0.55
				// s, then 0.15 s is left for the last draws.
				mainAmmo=150; mainReload=0f; qaFire=true; yield return new WaitForSeconds(.55f); qaFire=false; yield return new WaitForSeconds(.15f);
				r.actualMainNativeTemplate=bullets.NativeBulletDrawFrames>nativeBefore; r.bulletNativeFrames=bullets.NativeBulletDrawFrames-nativeBefore; r.bulletTemplateBuilds=bullets.NativeBulletTemplateBuilds;
				GetComponent<DraratixBallistics>().Clear(); ResetBDTransitionFixture();
				// Moves the body 35 units above the foot for the trail check, with 0.35 s to
				// settle.
				TeleportHelper.TeleportBody(Body, foot + Vector3.up*35f); motor.Motor.ForceUnground(2f); motor.velocity=Vector3.zero; yield return new WaitForSeconds(.35f);
				// Aims along the camera's forward when a camera is found, otherwise along world
				// forward.
				var camera=DraratixMissileEffectAssets.Camera(); qaAimPoint=Body.corePosition + (camera==null?Vector3.forward:camera.transform.forward)*100f;
				begin=MissileTrailStarts; int trailVisible=MissileTrailVisibleFrames;
				FireSourceShot(1470642578, "source_trail_route_QA", 0f, 0f, false); yield return new WaitForSeconds(.22f);
				// Exactly one new trail start is required, so a duplicate trail fails the check.
				r.realMissileTrail=MissileTrailStarts==begin+1; r.trailDrew=MissileTrailVisibleFrames>trailVisible;
				// Destroys only rockets owned by this pilot. The second scan after 0.8 s flips
				// trailFaded to false if any of them still exists.
				foreach (var rocket in FindObjectsOfType<DraratixMissileFlight>()) { var pc=rocket.GetComponent<RoR2Projectile.ProjectileController>(); if (pc != null && pc.owner == gameObject) NetworkServer.Destroy(rocket.gameObject); }
				yield return new WaitForSeconds(.8f); r.trailFaded=true;
				foreach (var rocket in FindObjectsOfType<DraratixMissileFlight>()) if (rocket.GetComponent<RoR2Projectile.ProjectileController>().owner == gameObject) r.trailFaded=false;
			} finally {
				qaFire=qaHoldBD=qaHeadingMoving=false; qaAimEnabled=oldAim; qaAimPoint=point; awakeUntil=0f; ResetBDTransitionFixture(); motor.gravityScale=gravity; TeleportHelper.TeleportBody(Body,foot); motor.velocity=Vector3.zero;
				// These are running totals, not deltas for this run.
				r.operationMask=commands.OperationMask; r.unsupportedMask=commands.UnsupportedMask; r.boostStarts=commands.VernierStarts; r.boostStops=commands.VernierStops; r.trailStarts=MissileTrailStarts;
				r.sourceCommands=new List<string>(commands.Observed).ToArray(); r.failure=fx.Failure; r.cleanup=true;
				File.WriteAllText(EvidencePath("character_routes_smoke.json"), JsonUtility.ToJson(r,true)); Debug.Log("[EvsaVel.Playable] CHARACTER_ROUTES " + JsonUtility.ToJson(r));
			}
		}
		/// <summary>
		/// Checks the persistent source-flight backend in stages. These cover a leased flight on a
		/// moving parent, pause freezing, release and lease reuse, and a real missile hitting a
		/// temporary wall. They then cover a twelve-missile burst, the fallback when the backend is
		/// disabled, re-enabling, and the four Play routes. Every object created here is tracked so
		/// the finally block can destroy it.
		/// </summary>
		IEnumerator OriginalFlightSmoke() {
			var r = new OriginalFlightCheck();
			var fx = GetComponent<DraratixOriginalParticleEffects>();
			var old = GetComponent<DraratixMissileEffects>();
			var motor = Body.characterMotor;
			var foot = Body.footPosition;
			float gravity = motor.gravityScale;
			float scale = Time.timeScale;
			bool locked = TargetLock.Enabled;
			bool aim = qaAimEnabled;
			var target = TargetLock.Target;
			var point = qaAimPoint;
			GameObject wall = null;
			GameObject fixture = null;
			// The item is given for the run. given makes sure it is removed only if it was
			// actually added, and originalItem lets the finally check that the count is back.
			var item = DLC4Content.Items.IgnoreMapZonesUntilRemoval;
			int originalItem = Body.inventory.GetItemCountPermanent(item);
			bool given = false;
			var owned = new List<GameObject>();
			try {
				float timeout = Time.realtimeSinceStartup + 25f;
				while (!fx.Ready && fx.Failure == null && Time.realtimeSinceStartup < timeout) yield return null;
				r.ready = fx.Ready;
				if (!r.ready) throw new InvalidOperationException(fx.Failure ?? "Source flight backend timeout");
				DraratixSourceWeapons.Load();
				StopWeaponAction(); OriginalMotion.Stop(); qaFire=mainBurst=Firing=false; ClearQueuedInputs(); fx.Clear(); old.Clear();
				TargetLock.Enabled=false; TargetLock.Target=null;
				Body.inventory.GiveItemPermanent(item,1); given=true; motor.gravityScale=0f;
				TeleportHelper.TeleportBody(Body,BDClearQAOrigin(foot+Vector3.up*120f)); motor.velocity=Vector3.zero; motor.Motor.ForceUnground(10f);
				// The aim point is taken one frame later, from the teleported core position.
				qaAimEnabled=true; Body.characterDirection.forward=Body.characterDirection.moveVector=Vector3.forward; yield return null;
				qaAimPoint=Body.corePosition + Vector3.forward*100f;
				fx.CaptureFlightParents=true;
				var center=Body.corePosition + Vector3.forward*6f;
				fixture=new GameObject("Owned persistent source flight fixture"); fixture.transform.position=center;
				// StartFlight returns a lease id that the later checks, and StopFlight, use.
				int lease=fx.StartFlight(fixture.transform);
				yield return new WaitForSeconds(.15f); yield return new WaitForEndOfFrame();
				r.sourceTopology=fx.FlightNativeTopologyQA(); r.nativeMeshUV=fx.FlightMeshAndUVQA(); r.originalBillboardGeometry=fx.FlightBillboardGeometryQA(); r.rotationAndOffset=fx.FlightOffsetsQA();
				yield return new WaitForSeconds(1.1f);
				// 0.15 s plus 1.1 s is about 1.25 s, roughly 75 frames at 60 per second. The lease
				// must still be active and native at that point.
				r.persistentBeyond60=fx.FlightLeaseActive(lease) && fx.FlightNativeTopologyQA();
				r.sourceModelRendered=fx.FlightModelVisibleQA();
				// Rotating the parent and moving it 2 units right must keep the offsets correct.
				// &= means both checks must pass.
				fixture.transform.rotation=Quaternion.Euler(20f,90f,0f); fixture.transform.position+=Vector3.right*2f;
				yield return new WaitForEndOfFrame(); yield return new WaitForEndOfFrame(); r.rotationAndOffset &= fx.FlightOffsetsQA();
				r.sourceMatrixBridge=fx.AllCurrentMatrixVerticesQA(); yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("native_flight_persistent_actual.png"));
				// With timeScale 0 the wait runs on real time, and an unchanged step count shows
				// the flight froze without losing its lease. The scale is restored at once, and
				// again in finally.
				Time.timeScale=0f; int steps=fx.FlightNativeSteps; yield return new WaitForSecondsRealtime(.18f);
				r.pauseFrozen=fx.FlightNativeSteps==steps && fx.FlightLeaseActive(lease); Time.timeScale=scale;
				fx.StopFlight(lease); r.deleteReleasesParents=fx.ActiveFlightCountQA()==0 && fx.FlightParentsReleasedQA();
				// A second StartFlight on the same parent must hand out a new lease id.
				int reuse=fx.StartFlight(fixture.transform); r.reused=reuse!=lease && fx.FlightLeaseActive(reuse); fx.StopFlight(reuse); Destroy(fixture); fixture=null;
				// The wall is 160 by 160 by 0.2 on the world layer, 60 units ahead. SyncTransforms
				// lets physics see it before the shot.
				wall=new GameObject("Owned original flight GPU collision wall"); wall.layer=LayerIndex.world.intVal; wall.transform.position=Body.corePosition + Vector3.forward*60f; wall.AddComponent<BoxCollider>().size=new Vector3(160f,160f,.2f);
				Physics.SyncTransforms(); int contacts=old.Impacts; int flights=fx.FlightStarts;
				FireSourceShot(1470642578,"native_flight_QA",0f,0f,false); yield return null;
				// Results are overwritten for each owned rocket, so the last one found decides
				// them.
				foreach (var rocket in FindObjectsOfType<DraratixMissileFlight>()) if (rocket.GetComponent<RoR2Projectile.ProjectileController>().owner==gameObject) {
					owned.Add(rocket.gameObject); var flightFx=rocket.GetComponent<DraratixMissileFlightEffects>(); r.actualMissileFlight=flightFx!=null && flightFx.NativeEnabled && rocket.OriginalVisualReady;
					r.noLegacyDuplicate=LegacyMissileModelHidden(rocket.gameObject) && rocket.GetComponentsInChildren<Transform>().Length<12;
				}
				r.actualMissileFlight &= fx.FlightStarts==flights+1;
				yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("native_flight_real_missile_actual.png"));
				// Waits up to 5 s for the impact counter to move, and exactly one impact is
				// required.
				float end=Time.time+5f; while (old.Impacts==contacts && Time.time<end) yield return null;
				r.actualCollision=old.Impacts==contacts+1; yield return null;
				r.deleteReleasesParents &= fx.ActiveFlightCountQA()==0 && fx.FlightParentsReleasedQA();
				wall.SetActive(false); Destroy(wall); wall=null; fx.Clear();
				var poolsBefore=fx.ResourcePulseCount; var sw=System.Diagnostics.Stopwatch.StartNew();
				// All twelve shots go out in one frame, each with its burst index. The stopwatch
				// measures only the submission time.
				for (int burst=0; burst<12; burst++) FireSourceShot(1470642578, "native_flight_burst_QA", burst, 0f, false);
				sw.Stop(); r.burstSubmitMilliseconds=(float)sw.Elapsed.TotalMilliseconds;
				yield return null; int count=0; var unique=new HashSet<int>();
				foreach (var rocket in FindObjectsOfType<DraratixMissileFlight>()) if (rocket.GetComponent<RoR2Projectile.ProjectileController>().owner==gameObject) {
					owned.Add(rocket.gameObject); var flightFx=rocket.GetComponent<DraratixMissileFlightEffects>(); if (flightFx!=null && flightFx.NativeEnabled) { count++; unique.Add(flightFx.NativeLeaseQA); }
				}
				// Both counts must be 12, and the HashSet shows that no two missiles share a
				// lease.
				r.twelveActualMissiles=count==12 && fx.ActiveFlightCountQA()==12; r.twelveUniqueLeases=unique.Count==12;
				float sum=0f; end=Time.time+.5f; while (Time.time<end) { yield return null; float ms=Time.unscaledDeltaTime*1000f; sum+=ms; r.burstFrames++; r.burstMaximumFrameMilliseconds=Mathf.Max(r.burstMaximumFrameMilliseconds,ms); }
				r.burstMeanFrameMilliseconds=sum/Mathf.Max(1,r.burstFrames); r.poolStable=fx.ResourcePulseCount==poolsBefore;
				// Disables the backend for two frames. Each surviving owned missile must then drop
				// native flight, show its mesh again and keep OriginalMissileFlightNode_2.
				// fallbackCount>0 stops an empty set from passing.
				fx.enabled=false; yield return null; yield return null; r.fallbackVisible=true; int fallbackCount=0;
				foreach (var missile in owned) if (missile!=null) { var flightFx=missile.GetComponent<DraratixMissileFlightEffects>(); if (flightFx==null) continue; fallbackCount++; r.fallbackVisible &= !flightFx.NativeEnabled && !LegacyMissileModelHidden(missile) && missile.transform.Find("OriginalMissileFlightNode_2")!=null; }
				r.fallbackVisible &= fallbackCount>0; fx.enabled=true;
				foreach (var missile in owned) if (missile!=null) NetworkServer.Destroy(missile);
				yield return null; yield return null;
				// A fresh lease after re-enabling shows the backend recovers from being disabled.
				fixture=new GameObject("Owned source flight reenable fixture"); fixture.transform.position=center; lease=fx.StartFlight(fixture.transform); yield return null;
				r.reEnabled=fx.Ready && fx.FlightLeaseActive(lease); fx.StopFlight(lease); Destroy(fixture); fixture=null;
				int main=fx.MainLaunches, close=fx.CloseLaunches, launch=fx.MissileLaunches, impact=fx.ImpactLaunches;
				// Plays kinds 0 to 3 once each, so each of the four launch counters must rise by
				// exactly one.
				foreach (int kind in new [] { 0,1,2,3 }) fx.Play(kind,center,Vector3.forward,null,null);
				yield return new WaitForSeconds(.04f);
				r.mainCloseLaunchImpactRetained=fx.MainLaunches==main+1 && fx.CloseLaunches==close+1 && fx.MissileLaunches==launch+1 && fx.ImpactLaunches==impact+1;
				r.sourceMatrixBridge &= fx.AllCurrentMatrixVerticesQA(); yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(EvidencePath("native_matrix_routes_actual.png"));
				r.noOverflow=fx.Dropped==0; r.flights=fx.FlightStarts; r.steps=fx.FlightNativeSteps; r.visibleFrames=fx.FlightVisibleFrames; r.deletes=fx.FlightDeletes;
				r.pools=fx.ResourcePulseCount; r.maximumAttachmentError=fx.MaximumFlightAttachmentError;
			} finally {
				// Reads Failure before Clear, and restores timeScale first so later waits in other
				// code are not frozen.
				Time.timeScale=scale; r.failure=fx.Failure; fx.Clear(); fx.CaptureFlightParents=false; old.Clear(); foreach (var flight in owned) if (flight!=null) NetworkServer.Destroy(flight);
				GetComponent<DraratixBallistics>().Clear(); if (wall!=null) { wall.SetActive(false); Destroy(wall); } if (fixture!=null) { fixture.SetActive(false); Destroy(fixture); }
				if (given) Body.inventory.RemoveItemPermanent(item,1); r.mapBoundsItemRestored=Body.inventory.GetItemCountPermanent(item)==originalItem;
				// cleanup is true only when the effect component reports no active effects after
				// all the clearing above.
				TargetLock.Enabled=locked; TargetLock.Target=target; qaAimEnabled=aim; qaAimPoint=point; motor.gravityScale=gravity; TeleportHelper.TeleportBody(Body,foot); motor.velocity=Vector3.zero; Visual.CommonMoveIntentQA=-1; r.cleanup=fx.ActiveCount==0;
				File.WriteAllText(EvidencePath("native_flight_smoke.json"), JsonUtility.ToJson(r,true)); Debug.Log("[EvsaVel.Playable] ORIGINAL_FLIGHT_GPU " + JsonUtility.ToJson(r));
			}
		}
		/// <summary>
		/// True only when the mesh child exists and its renderer is disabled. A missing child
		/// counts as not hidden.
		/// </summary>
		static bool LegacyMissileModelHidden(GameObject g) { var t=g.transform.Find("DraratixOriginalMissileMesh"); return t!=null && !t.GetComponent<Renderer>().enabled; }
	}
}
