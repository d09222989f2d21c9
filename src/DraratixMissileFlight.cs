/*
 * Loads projectile flight and hit tables from a binary file, checks them against recorded native
 * steering and speed samples, and uses them to fly missiles on the server and apply corrected
 * damage. DraratixMissileFlight picks its shot row in Awake and builds a DraratixMissileStepper
 * once the ProjectileController initializes. Each FixedUpdate advances the stepper, copies its
 * pose into the Rigidbody, and expires the missile by age or range. Impacts found along each step
 * go to a burst component or to DraratixOriginalMissileImpact. Damage then passes through a
 * DraratixDamageGroup, which scales each hit by a per-victim count of earlier hits.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;

namespace EvsaVel.Stage3Preview {
public static class DraratixProjectileRules {
	/// <summary>
	/// Converts source distances into world units: row ranges, initial velocity and the fallback
	/// mesh scale are all multiplied by it.
	/// </summary>
	public const float WorldScale = 0.13168553f;
	/// <summary>
	/// Correction multipliers indexed by a victim's clamped hit count; filled by Load.
	/// </summary>
	public static float[] Corrections;
	/// <summary>
	/// Keyed by shot key; each row's hit field selects an entry in Hits.
	/// </summary>
	public static readonly Dictionary<uint,Row> Rows=new Dictionary<uint,Row>();
	public static readonly Dictionary<uint,Hit> Hits=new Dictionary<uint,Hit>();
	/// <summary>
	/// delay is subtracted from age before acceleration applies; mode 0 disables steering, 1
	/// rotates about the cross axis, any other value steers yaw and pitch separately; maxAge,
	/// minTravel and near only gate steering when positive.
	/// </summary>
	public sealed class Row{public uint key,hit;public int delay,mode,minAge,maxAge;public float acceleration,minSpeed,maxSpeed,turn,cone,pitchTurn,pitchCone,near,minTravel,maxTravel,range;}
	/// <summary>
	/// correction is truncated to int and added to the victim's count after each hit.
	/// </summary>
	public sealed class Hit{public int damage,down;public float correction;}
	/// <summary>
	/// Sample counts and largest deviations from the self-test at the end of Load.
	/// </summary>
	public static int NativeSpeedCases,NativeSteerCases;
	public static float SpeedError,SteerError;
	/// <summary>
	/// File layout in order: 8-byte header, 139 rows, 34 hits, 101 correction floats, steering
	/// samples, speed samples. Returns early once Rows holds anything, so the file is read at most
	/// once per successful load.
	/// </summary>
	public static void Load(){
		// Shots must be loaded first because the speed self-test calls Speed, which reads
		// DraratixSourceWeapons.Shots.
		DraratixSourceWeapons.Load(); if(Rows.Count>0)return;
		using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_projectile_runtime.bin")))){
			if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWPROJ01")throw new InvalidDataException("Projectile source format");
			int n=r.ReadInt32(); if(n!=139)throw new InvalidDataException("Projectile source count");
			for(int i=0;i<n;i++){
				// Initializer members are evaluated left to right, so the reads follow the file's
				// field order exactly; reordering them corrupts every later value.
				var row=new Row{key=r.ReadUInt32(),delay=r.ReadInt32(),acceleration=r.ReadSingle(),minSpeed=r.ReadSingle(),maxSpeed=r.ReadSingle(),mode=r.ReadInt32(),turn=r.ReadSingle(),cone=r.ReadSingle(),pitchTurn=r.ReadSingle(),pitchCone=r.ReadSingle(),minAge=r.ReadInt32(),maxAge=r.ReadInt32(),near=r.ReadSingle(),minTravel=r.ReadSingle(),maxTravel=r.ReadSingle(),range=r.ReadSingle(),hit=r.ReadUInt32()};
				// Dictionary.Add throws on a duplicate key, so the file cannot hold two rows for
				// one shot.
				Rows.Add(row.key,row);
			}
			n=r.ReadInt32(); if(n!=34)throw new InvalidDataException("Source hit count");
			for(int i=0;i<n;i++){uint key=r.ReadUInt32();Hits.Add(key,new Hit{damage=r.ReadInt32(),correction=r.ReadSingle(),down=r.ReadInt32()});}
			// 101 entries match the 0..100 clamp used by DraratixDamageGroup.
			Corrections=new float[101]; for(int i=0;i<101;i++)Corrections[i]=r.ReadSingle();
			// Steering self-test: each sample steers from Vector3.forward toward a yaw/pitch
			// direction with fixed turn and cone values and keeps the largest distance from the
			// recorded vector.
			NativeSteerCases=r.ReadInt32();
			for(int i=0;i<NativeSteerCases;i++){
				int mode=r.ReadInt32();float yaw=r.ReadSingle(),pitch=r.ReadSingle(),factor=r.ReadSingle();
				Vector3 native=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
				Vector3 targetDirection=Direction(yaw,pitch);
				Vector3 produced=Steer(new Row{mode=mode,turn=mode==1?4f:2f,cone=90f,pitchTurn=0.6f,pitchCone=35f},Vector3.forward,targetDirection,factor);
				SteerError=Mathf.Max(SteerError,Vector3.Distance(produced,native));
			}
			NativeSpeedCases=r.ReadInt32();
			// Speed self-test: compares Speed at a recorded age with the expected value for that
			// shot.
			for(int i=0;i<NativeSpeedCases;i++){uint key=r.ReadUInt32();float age=r.ReadSingle(),expected=r.ReadSingle();SpeedError=Mathf.Max(SpeedError,Mathf.Abs(Speed(key,age)-expected));}
			// Fails unless the whole stream is consumed and both errors are within 1e-5.
			if(r.BaseStream.Position!=r.BaseStream.Length||SpeedError>1e-5f||SteerError>1e-5f)throw new InvalidDataException("Native projectile arithmetic comparison failed");
		}
	}
	/// <summary>
	/// Linear ramp clamped to the row's limits. Example: initialSpeed 2, acceleration 0.5, delay
	/// 10, age 14 gives 2+0.5*4=4; with maxSpeed 3 it returns 3. Before the delay the ramp term is
	/// zero. Missing keys throw KeyNotFoundException.
	/// </summary>
	public static float Speed(uint key,float age){
		var shot=DraratixSourceWeapons.Shots[key];var row=Rows[key];
		float v=shot.initialSpeed+row.acceleration*Mathf.Max(0,age-row.delay);
		return v<row.minSpeed?row.minSpeed:Mathf.Min(v,row.maxSpeed);
	}
	/// <summary>
	/// The first 8 ticks always allow steering, even if enabled was cleared. Afterwards the near,
	/// age and travel limits clear enabled once passed, which latches steering off. Before minAge
	/// or minTravel, steering is only paused. Example: minAge 20, maxAge 60: age 10 returns false
	/// but keeps enabled, while age 61 clears it.
	/// </summary>
	public static bool CanSteer(Row r,int age,float distance,float traveled,ref bool enabled){
		if(age<8)return true;if(!enabled)return false;
		if(r.near>0 && distance<=r.near){enabled=false;return false;}
		if(r.maxAge>0){if(age<r.minAge)return false;if(age>r.maxAge){enabled=false;return false;}}
		if(r.minTravel>0){if(traveled<r.minTravel)return false;if(traveled>=r.maxTravel){enabled=false;return false;}}
		return true;
	}
	/// <summary>
	/// Yaw turns from +Z toward +X about the Y axis, and pitch raises toward +Y; yaw 90, pitch 0
	/// gives (1,0,0).
	/// </summary>
	static Vector3 Direction(float yaw,float pitch){yaw*=Mathf.Deg2Rad;pitch*=Mathf.Deg2Rad;return new Vector3(Mathf.Sin(yaw)*Mathf.Cos(pitch),Mathf.Sin(pitch),Mathf.Cos(yaw)*Mathf.Cos(pitch));}
	/// <summary>
	/// Returns current unchanged (not normalized) for a near-zero target or mode 0; otherwise the
	/// result is a unit vector.
	/// </summary>
	public static Vector3 Steer(Row r,Vector3 current,Vector3 target,float factor){
		if(target.sqrMagnitude<1e-6f || r.mode==0)return current;
		current.Normalize();target.Normalize();
		// Only targets inside the cone are chased, and the turn per call is min(angle,
		// turn)*factor. Example: angle 10, turn 4, factor 0.5 rotates 2 degrees. A zero cross
		// product with opposite directions leaves current unchanged.
		if(r.mode==1){float angle=Vector3.Angle(current,target);if(angle>r.cone || angle<1e-5f)return current;Vector3 axis=Vector3.Cross(current,target);if(axis.sqrMagnitude<1e-12f)return current;return (Quaternion.AngleAxis(Mathf.Min(angle,r.turn)*factor,axis.normalized)*current);}
		float yaw=Mathf.Atan2(current.x,current.z)*Mathf.Rad2Deg,pitch=Mathf.Atan2(current.y,new Vector2(current.x,current.z).magnitude)*Mathf.Rad2Deg;
		float targetYaw=Mathf.Atan2(target.x,target.z)*Mathf.Rad2Deg,targetPitch=Mathf.Atan2(target.y,new Vector2(target.x,target.z).magnitude)*Mathf.Rad2Deg;
		// DeltaAngle wraps to -180..180, so yaw 170 toward -170 is +20, not -340.
		float yawDelta=Mathf.DeltaAngle(yaw,targetYaw),pitchDelta=Mathf.DeltaAngle(pitch,targetPitch);
		// If either axis is outside its cone, there is no steering at all.
		if(Mathf.Abs(yawDelta)>r.cone || Mathf.Abs(pitchDelta)>r.pitchCone)return current;
		// Each axis moves toward the target by at most its own turn limit times factor, preserving
		// the sign of the delta.
		return Direction(yaw+Mathf.Sign(yawDelta)*Mathf.Min(Mathf.Abs(yawDelta),r.turn)*factor,pitch+Mathf.Sign(pitchDelta)*Mathf.Min(Mathf.Abs(pitchDelta),r.pitchTurn)*factor);
	}
}

/// <summary>
/// One group can be shared by several missiles through PendingGroup, so the per-victim correction
/// accumulates across a volley.
/// </summary>
public sealed class DraratixDamageGroup {
	static int nextNetworkGroup;
	/// <summary>
	/// Unique per instance, starting at 1; Interlocked keeps it distinct if groups are created on
	/// several threads.
	/// </summary>
	public readonly uint NetworkGroup=(uint)Interlocked.Increment(ref nextNetworkGroup);
	readonly Dictionary<HealthComponent,int> correction=new Dictionary<HealthComponent,int>();
	public DamageSource Source=DamageSource.Primary;
	public int Hits;public float RawSourceDamage,CorrectedSourceDamage;
	/// <summary>
	/// Example: row.damage 100, a victim with count 0 and a multiplier of 0.75 gives damage 75, so
	/// an uncorrectedDamage of 40 becomes 30. owner must be non-null because its gameObject is
	/// read.
	/// </summary>
	public void Damage(CharacterBody owner,HealthComponent victim,uint hit,float uncorrectedDamage,bool crit,Vector3 position,float proc,GameObject inflictor=null,ProcChainMask mask=default){
		DraratixProjectileRules.Load();DraratixProjectileRules.Hit row;
		// Non-positive row damage is rejected here, which also keeps the division below from
		// dividing by zero.
		if(victim==null || !victim.alive || !DraratixProjectileRules.Hits.TryGetValue(hit,out row) || row.damage<=0)return;
		int shots;
		correction.TryGetValue(victim,out shots);
		int damage=Mathf.CeilToInt(row.damage*DraratixProjectileRules.Corrections[Mathf.Clamp(shots,0,100)]);
		float amount=uncorrectedDamage*damage/row.damage;
		// The count is stored before TakeDamage, so the next hit on this victim already uses the
		// raised count.
		correction[victim]=Mathf.Clamp(shots+(int)row.correction,0,100);
		DamageInfo info=new DamageInfo{attacker=owner.gameObject,inflictor=inflictor==null?owner.gameObject:inflictor,damage=amount,crit=crit,position=position,procCoefficient=proc,procChainMask=mask,damageType=new DamageTypeCombo{damageSource=Source}};
		victim.TakeDamage(info);
		// Hit events are raised here because damage is applied directly rather than through a
		// projectile's own damage path.
		GlobalEventManager.instance.OnHitEnemy(info,victim.gameObject);GlobalEventManager.instance.OnHitAll(info,victim.gameObject);
		// Totals are in source units, not in the scaled damage dealt.
		Hits++;RawSourceDamage+=row.damage;CorrectedSourceDamage+=damage;
	}
}

[DefaultExecutionOrder(0)]
public sealed class DraratixMissileFlight:MonoBehaviour {
	/// <summary>
	/// Handoff read in Awake, which runs during instantiation, so spawners must set these before
	/// creating the missile.
	/// </summary>
	public static DraratixSourceWeapons.Shot Pending;
	public static DraratixDamageGroup PendingGroup;
	public DraratixSourceWeapons.Shot Source;
	public DraratixDamageGroup Group;
	ProjectileController controller;Rigidbody motor;Vector3 launch;Transform target;
	int age;float remainder;float traveled;
	public int LastPhysicsStartAge;public float LastPhysicsStartPhase,LastPhysicsSeconds;
	bool initialized,guidance=true;DraratixMissileStepper flightState;
	Vector3 previousTarget;DraratixPilot targetPilot;int targetGuidanceEpoch;
	public bool OriginalVisualReady;
	public int SourceVisualVertices;
	public bool OriginalFallbackAllocated{get{return originalVisual!=null;}}
	/// <summary>
	/// Reused buffer; SphereCastNonAlloc returns at most 32 hits and drops the rest.
	/// </summary>
	readonly RaycastHit[] impactSweep=new RaycastHit[32];
	/// <summary>
	/// Casts a sphere as wide as the collider's smallest extent, with a minimum of 0.01. It skips
	/// the missile's own and the owner's colliders, the owner's health and friendly-fire
	/// rejections, and impacts the nearest remaining hit. World colliders without a HurtBox are
	/// accepted.
	/// </summary>
	bool SweepImpact(Vector3 origin,Vector3 forward,float distance){
		CharacterBody owner=controller.owner==null?null:controller.owner.GetComponent<CharacterBody>();if(owner==null)return false;
		Collider collider=GetComponent<Collider>();float radius=collider==null?0.01f:Mathf.Max(0.01f,Mathf.Min(collider.bounds.extents.x,Mathf.Min(collider.bounds.extents.y,collider.bounds.extents.z)));
		int found=Physics.SphereCastNonAlloc(origin,radius,forward,impactSweep,distance,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
		int accepted=-1;float nearest=float.PositiveInfinity;
		for(int i=0;i<found;i++){
			RaycastHit candidate=impactSweep[i];
			if(candidate.collider==null || candidate.collider.transform.IsChildOf(transform) || candidate.collider.transform.IsChildOf(owner.transform))continue;
			HurtBox target=candidate.collider.GetComponent<HurtBox>();
			if(target==null){CharacterBody body=candidate.collider.GetComponentInParent<CharacterBody>();if(body!=null)target=body.mainHurtBox;}
			if(target!=null && (target.healthComponent==null || target.healthComponent==owner.healthComponent || !FriendlyFireManager.ShouldDirectHitProceed(target.healthComponent,owner.teamComponent.teamIndex)))continue;
			if(candidate.distance<nearest){nearest=candidate.distance;accepted=i;}
		}
		if(accepted<0)return false;RaycastHit selected=impactSweep[accepted];
		ProjectileImpactInfo info=new ProjectileImpactInfo{collider=selected.collider,estimatedPointOfImpact=selected.point,estimatedImpactNormal=selected.normal};
		DraratixBurstMissile burst=GetComponent<DraratixBurstMissile>();
		// A missile without a burst component must carry DraratixOriginalMissileImpact.
		if(burst!=null)burst.OnProjectileImpact(info);else GetComponent<DraratixOriginalMissileImpact>().OnProjectileImpact(info);
		return true;
	}
	void Awake(){
		// A nonzero metadata key wins; otherwise the row comes from the static handoff of this
		// class or of DraratixBurstMissile.
		var metadata=GetComponent<DraratixProjectileMetadata>();if(metadata!=null && metadata.SourceKey!=0){DraratixSourceWeapons.Load();Source=DraratixSourceWeapons.Shots[metadata.SourceKey];}else Source=Pending??DraratixBurstMissile.Pending;
		Group=PendingGroup;
		// Setup waits for onInitialized so that the controller's owner and target are available.
		controller=GetComponent<ProjectileController>();controller.onInitialized+=Initialized;motor=GetComponent<Rigidbody>();
	}
	/// <summary>
	/// These fall back to fields cached in FixedUpdate or the transform before the stepper exists.
	/// </summary>
	public int SourceAge{get{return flightState==null?age:flightState.Age;}}
	public bool Guidance{get{return flightState==null?guidance:flightState.Guidance;}}
	public Vector3 SimulatedPosition{get{return flightState==null?transform.position:flightState.Position;}}
	public Transform InitialTarget{get{return target;}}
	/// <summary>
	/// Throws if no shot row was resolved in Awake, and runs only once because of the initialized
	/// flag.
	/// </summary>
	void Initialized(ProjectileController c){
		if(initialized)return;if(Source==null)throw new InvalidDataException("Original missile source row missing");
		long loadStart=DraratixColdShot.Clock();
		DraratixSourceWeapons.Load();DraratixProjectileRules.Load();DraratixColdShot.Add(10,loadStart);if(Group==null)Group=new DraratixDamageGroup();
		var targetComponent=GetComponent<ProjectileTargetComponent>();target=targetComponent==null?null:targetComponent.target;
		previousTarget=target==null?Vector3.zero:target.position;
		HurtBox targetBox=target==null?null:target.GetComponent<HurtBox>();targetPilot=targetBox==null||targetBox.healthComponent==null?null:targetBox.healthComponent.GetComponent<DraratixPilot>();
		// Snapshot compared each FixedUpdate; a changed epoch on the target's pilot breaks
		// guidance.
		targetGuidanceEpoch=targetPilot==null?0:targetPilot.GuidanceEpoch;
		flightState=new DraratixMissileStepper(Source.key,transform.position,transform.forward);flightState.ReliableHoming=true;
		// Each stepper segment is swept for collisions through SweepImpact.
		flightState.Hit=SweepSegment;
		launch=transform.position;motor.useGravity=false;motor.angularVelocity=Vector3.zero;motor.velocity=transform.forward*(DraratixProjectileRules.Speed(Source.key,0)*DraratixProjectileRules.WorldScale*60f);
		DraratixCombatAssets.Load();var g=DraratixCombatAssets.Meshes[3422290885u];SourceVisualVertices=g.positions.Length;
		DraratixPilot owner=controller.owner==null?null:controller.owner.GetComponent<DraratixPilot>();
		long trailStart=DraratixColdShot.Clock();gameObject.AddComponent<DraratixMissileTrail>().Initialize(owner,Source.key);DraratixColdShot.Add(11,trailStart);
		// Ready only for the 202-vertex mesh with either native effects or the fallback renderer
		// showing the matching texture.
		long effectStart=DraratixColdShot.Clock();DraratixMissileFlightEffects effects=gameObject.AddComponent<DraratixMissileFlightEffects>();effects.Initialize(owner);DraratixColdShot.Add(12,effectStart);OriginalVisualReady=SourceVisualVertices==202&&(effects.NativeEnabled||(originalRenderer!=null&&originalRenderer.enabled&&originalVisualMaterial!=null&&originalVisualMaterial.mainTexture==DraratixCombatAssets.Textures[3422290885u]));
		initialized=true;
	}
	public static int FallbackModelAllocations,FallbackMaterialAllocations;
	GameObject originalVisual;Material originalVisualMaterial;Renderer originalRenderer;
	/// <summary>
	/// Builds the fallback child once; the scale divides by the parent's lossy scale so that the
	/// world size equals WorldScale. The material instance is owned here and destroyed in
	/// OnDestroy.
	/// </summary>
	internal Renderer EnsureOriginalVisual(){
		if(originalVisual!=null)return originalRenderer;
		DraratixCombatAssets.Load();var geometry=DraratixCombatAssets.Meshes[3422290885u];
		originalVisual=new GameObject("DraratixOriginalMissileMesh");FallbackModelAllocations++;originalVisual.transform.SetParent(transform,false);
		originalVisual.transform.localRotation=Quaternion.Euler(0,180,0);Vector3 parent=transform.lossyScale;originalVisual.transform.localScale=new Vector3(DraratixProjectileRules.WorldScale/Mathf.Abs(parent.x),DraratixProjectileRules.WorldScale/Mathf.Abs(parent.y),DraratixProjectileRules.WorldScale/Mathf.Abs(parent.z));
		originalVisual.AddComponent<MeshFilter>().sharedMesh=geometry.mesh;
		originalVisualMaterial=DraratixCombatAssets.OriginalSurfaceMaterial(3422290885u);FallbackMaterialAllocations++;originalRenderer=originalVisual.AddComponent<MeshRenderer>();originalRenderer.sharedMaterial=originalVisualMaterial;originalRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
		SourceVisualVertices=geometry.positions.Length;OriginalVisualReady=SourceVisualVertices==202&&originalVisualMaterial.mainTexture==DraratixCombatAssets.Textures[3422290885u];return originalRenderer;
	}
	/// <summary>
	/// Segments shorter than 1e-4 are not swept.
	/// </summary>
	bool SweepSegment(Vector3 from,Vector3 to){
		Vector3 delta=to-from;return delta.sqrMagnitude>1e-8f&&SweepImpact(from,delta.normalized,delta.magnitude);
	}
	public void CutGuidance(){if(flightState!=null)flightState.BreakGuidance();}
	/// <summary>
	/// Runs on the server only. A dead target is dropped, and the last known target position is
	/// then passed with hasTarget false.
	/// </summary>
	void FixedUpdate(){
		if(!NetworkServer.active || !initialized)return;
		DraratixProjectileRules.Row r=DraratixProjectileRules.Rows[Source.key];
		if(target!=null){
			HurtBox targetBox=target.GetComponent<HurtBox>();
			if(targetBox!=null && (targetBox.healthComponent==null || !targetBox.healthComponent.alive)){target=null;ProjectileTargetComponent native=GetComponent<ProjectileTargetComponent>();if(native!=null)native.target=null;}
			if(targetPilot!=null && targetPilot.GuidanceEpoch!=targetGuidanceEpoch){flightState.BreakGuidance();}
		}
		LastPhysicsStartAge=flightState.Age;LastPhysicsStartPhase=flightState.Phase;LastPhysicsSeconds=Time.fixedDeltaTime;
		Vector3 currentTarget=target==null?previousTarget:target.position;
		// A false result stops all further updates by clearing initialized.
		if(!flightState.Advance(Time.fixedDeltaTime,previousTarget,currentTarget,target!=null)){initialized=false;return;}
		previousTarget=currentTarget;
		age=flightState.Age;guidance=flightState.Guidance;traveled=flightState.Traveled;
		motor.angularVelocity=Vector3.zero;motor.MoveRotation(Util.QuaternionSafeLookRotation(flightState.Forward));
		// Velocity is set to cover the gap to the stepper position in one physics step, so the
		// Rigidbody lands where the stepper says.
		motor.velocity=(flightState.Position-motor.position)/Mathf.Max(1e-6f,Time.fixedDeltaTime);
		// Example: range 500 gives a launch-distance limit of about 65.84, and the travel limit is
		// max(120, 98.76)=120. Without a range, only the age limit of 720 applies.
		if(age>=720||(r.range>0&&(Vector3.Distance(launch,flightState.Position)>r.range*DraratixProjectileRules.WorldScale||traveled>Mathf.Max(120f,r.range*DraratixProjectileRules.WorldScale*1.5f)))){
			DraratixBurstMissile burst=GetComponent<DraratixBurstMissile>();
			if(burst!=null) burst.Expire();
			else NetworkServer.Destroy(gameObject);
		}
	}
	void OnDestroy(){if(controller!=null)controller.onInitialized-=Initialized;if(originalVisualMaterial!=null)Destroy(originalVisualMaterial);}
}

/// <summary>
/// Applies at most one impact on the server, then destroys the projectile.
/// </summary>
public sealed class DraratixOriginalMissileImpact:MonoBehaviour,IProjectileImpactBehavior {
	bool hit;
	public void OnProjectileImpact(ProjectileImpactInfo info){
		if(hit || !NetworkServer.active)return;
		DraratixMissileFlight flight=GetComponent<DraratixMissileFlight>();ProjectileController pc=GetComponent<ProjectileController>();CharacterBody owner=pc.owner==null?null:pc.owner.GetComponent<CharacterBody>();
		HurtBox target=info.collider==null?null:info.collider.GetComponent<HurtBox>();
		if(target==null && info.collider!=null){CharacterBody body=info.collider.GetComponentInParent<CharacterBody>();if(body!=null)target=body.mainHurtBox;}
		if(target!=null && owner!=null){
			// Self-hits and friendly-fire rejections return before hit is set, so the missile
			// keeps flying.
			if(target.healthComponent==owner.healthComponent || !FriendlyFireManager.ShouldDirectHitProceed(target.healthComponent,owner.teamComponent.teamIndex))return;
			ProjectileDamage damage=GetComponent<ProjectileDamage>();
			if(flight!=null&&flight.Source!=null)flight.Group.Damage(owner,target.healthComponent,DraratixProjectileRules.Rows[flight.Source.key].hit,damage.damage,damage.crit,info.estimatedPointOfImpact,pc.procCoefficient,gameObject,pc.procChainMask);
		}
		// Effects and the network impact are published even for world hits; key 0 is used when no
		// shot row is known.
		if(owner!=null){
			var effects=owner.GetComponent<DraratixCombatEffects>();
			if(effects!=null)effects.MissileImpact(info.estimatedPointOfImpact,flight==null||flight.Source==null?0:flight.Source.key,info.estimatedImpactNormal);
			DraratixNetwork.PublishImpact(owner,flight==null||flight.Source==null?0:flight.Source.key,info.estimatedPointOfImpact,info.estimatedImpactNormal);
		}
		hit=true;NetworkServer.Destroy(gameObject);
	}
}

public static class DraratixEffectMaterial {
	/// <summary>
	/// Prefers the Cloud Remap shader and otherwise copies the first material on the tracer's
	/// renderers. Each call returns a new Material that the caller must destroy.
	/// </summary>
	public static Material Create() {
		Shader shader=DraratixShaders.FindOptional("Hopoo Games/FX/Cloud Remap");
		if(shader!=null)return new Material(shader);
		if(DraratixContent.Tracer!=null)foreach(Renderer candidate in DraratixContent.Tracer.GetComponentsInChildren<Renderer>(true))if(candidate.sharedMaterial!=null)return new Material(candidate.sharedMaterial);
		throw new System.InvalidOperationException("Draratix effect shader unavailable in the loaded RoR2 assets");
	}
}
}
