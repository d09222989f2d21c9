/*
 * Drives missile projectiles from a binary rules table. DraratixProjectileRules loads per-shot
 * speed, steering and hit rules and checks its own speed and steering arithmetic against reference
 * cases stored in the same file. DraratixMissileFlight lets a DraratixMissileStepper advance the
 * missile each server physics tick, feeds the resulting pose into the Rigidbody, and sphere-casts
 * each step for impacts. Impacts go to DraratixBurstMissile when present, otherwise to
 * DraratixOriginalMissileImpact. That class applies damage through a shared DraratixDamageGroup,
 * which scales repeated hits on the same victim using the loaded correction curve.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using RoR2;

namespace EvsaVel.Stage3Preview {
public static class DraratixProjectileRules {
 /// <summary>
 /// One row per shot key. The age and travel windows and near feed CanSteer, the turn and cone
 /// values feed Steer, and hit selects an entry in Hits.
 /// </summary>
 public sealed class Row { public uint key,hit; public int delay,mode,minAge,maxAge; public float acceleration,minSpeed,maxSpeed,turn,cone,pitchTurn,pitchCone,near,minTravel,maxTravel,range; }
 public sealed class Hit { public int damage,down; public float correction; }
 /// <summary>
 /// A non-empty Rows is the only loaded marker Load checks, so later calls return right after
 /// DraratixSourceWeapons.Load.
 /// </summary>
 public static readonly Dictionary<uint, Row> Rows = new Dictionary<uint, Row>();
 public static readonly Dictionary<uint, Hit> Hits = new Dictionary<uint, Hit>();
 public static float[] Corrections;
 public static int NativeSpeedCases, NativeSteerCases;
 public static float SpeedError, SteerError;
 public const float WorldScale = 0.13168553f;
 /// <summary>
 /// Reads the file sequentially, so field order here must match the file exactly. The fixed counts
 /// (139 rows, 34 hits, 101 corrections) and the final position check reject any layout drift.
 /// </summary>
 public static void Load() { DraratixSourceWeapons.Load(); if (Rows.Count!=0) return;
 using (var file=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_projectile_runtime.bin")))) {
 if (Encoding.ASCII.GetString(file.ReadBytes(8))!="HWPROJ01") throw new InvalidDataException("Projectile source format");
 int count=file.ReadInt32(); if (count!=139) throw new InvalidDataException("Projectile source count");
 for (int i=0;i<count;i++) { var r=new Row{key=file.ReadUInt32(),delay=file.ReadInt32(),acceleration=file.ReadSingle(),minSpeed=file.ReadSingle(),maxSpeed=file.ReadSingle(),mode=file.ReadInt32(),turn=file.ReadSingle(),cone=file.ReadSingle(),pitchTurn=file.ReadSingle(),pitchCone=file.ReadSingle(),minAge=file.ReadInt32(),maxAge=file.ReadInt32(),near=file.ReadSingle(),minTravel=file.ReadSingle(),maxTravel=file.ReadSingle(),range=file.ReadSingle(),hit=file.ReadUInt32()}; Rows.Add(r.key,r); }
 count=file.ReadInt32(); if (count!=34) throw new InvalidDataException("Source hit count");
 for (int i=0;i<count;i++){uint key=file.ReadUInt32(); Hits.Add(key,new Hit{damage=file.ReadInt32(),correction=file.ReadSingle(),down=file.ReadInt32()});}
 Corrections=new float[101]; for (int i=0;i<101;i++) Corrections[i]=file.ReadSingle();
 NativeSteerCases=file.ReadInt32();
 // Each steering case rebuilds a synthetic row (turn 4 for mode 1, otherwise 2) and steers from
 // straight ahead toward the stored yaw and pitch. SteerError keeps the largest distance from the
 // stored result vector.
 for (int i=0;i<NativeSteerCases;i++){int mode=file.ReadInt32();float yaw=file.ReadSingle(),pitch=file.ReadSingle(),turn=file.ReadSingle();var native=new Vector3(file.ReadSingle(),file.ReadSingle(),file.ReadSingle());var target=Direction(yaw,pitch);var next=Steer(new Row{mode=mode,turn=mode==1?4f:2f,cone=90,pitchTurn=.6f,pitchCone=35},Vector3.forward,target,turn);SteerError=Mathf.Max(SteerError,Vector3.Distance(next,native));}
 NativeSpeedCases=file.ReadInt32();
 for (int i=0;i<NativeSpeedCases;i++){uint key=file.ReadUInt32();float age=file.ReadSingle(),speed=file.ReadSingle();SpeedError=Mathf.Max(SpeedError,Mathf.Abs(Speed(key,age)-speed));}
 // Load fails unless every byte was consumed and both replayed computations agree within 1e-5.
 if (file.BaseStream.Position!=file.BaseStream.Length || SpeedError>1e-5f || SteerError>1e-5f) throw new InvalidDataException("Native projectile arithmetic comparison failed");
 } }
 /// <summary>
 /// Linear acceleration starts after delay, and the result is then clamped, with the minimum
 /// checked first. With initialSpeed 10, acceleration 0.5, delay 4 and age 10, v is 10+0.5*6=13,
 /// which becomes 12 when maxSpeed is 12. Throws when either table lacks the key.
 /// </summary>
 public static float Speed(uint key, float age) { var s=DraratixSourceWeapons.Shots[key];var r=Rows[key];float v=s.initialSpeed+r.acceleration*Mathf.Max(0,age-r.delay); return v<r.minSpeed?r.minSpeed:Mathf.Min(v,r.maxSpeed); }
 /// <summary>
 /// The first 8 ages always allow steering, even when enabled is false. Afterwards, reaching near,
 /// passing maxAge or reaching maxTravel clears enabled permanently. Being below minAge or
 /// minTravel only refuses this step. The age test is strict (&gt;maxAge) while the travel test is
 /// inclusive (&gt;=maxTravel).
 /// </summary>
 public static bool CanSteer(Row r,int age,float distance,float traveled,ref bool enabled){ if(age<8)return true; if(!enabled)return false; if(r.near>0&&distance<=r.near){enabled=false;return false;} if(r.maxAge>0){if(age<r.minAge)return false;if(age>r.maxAge){enabled=false;return false;}} if(r.minTravel>0){if(traveled<r.minTravel)return false;if(traveled>=r.maxTravel){enabled=false;return false;}} return true; }
 /// <summary>
 /// Yaw turns about Y starting from +Z and pitch raises toward +Y. Yaw 0 and pitch 0 give (0,0,1),
 /// and yaw 90 gives (1,0,0).
 /// </summary>
 static Vector3 Direction(float yaw,float pitch){yaw*=Mathf.Deg2Rad;pitch*=Mathf.Deg2Rad;return new Vector3(Mathf.Sin(yaw)*Mathf.Cos(pitch),Mathf.Sin(pitch),Mathf.Cos(yaw)*Mathf.Cos(pitch));}
 /// <summary>
 /// Mode 0 or a near-zero target leaves the heading unchanged. Mode 1 rotates about the cross axis
 /// by min(angle, turn)*factor, but only inside cone: a 10 degree error with turn 4 and factor 1
 /// turns 4 degrees. Other modes split the error into yaw and pitch with DeltaAngle wrapping, stop
 /// turning if either error exceeds its cone, and step each error by at most its turn times factor.
 /// </summary>
 public static Vector3 Steer(Row r,Vector3 current,Vector3 target,float factor){if(target.sqrMagnitude<.000001f||r.mode==0)return current;current.Normalize();target.Normalize();if(r.mode==1){float total=Vector3.Angle(current,target);if(total>r.cone||total<.00001f)return current;Vector3 axis=Vector3.Cross(current,target);if(axis.sqrMagnitude<.000000000001f)return current;return Quaternion.AngleAxis(Mathf.Min(total,r.turn)*factor,axis.normalized)*current;}float currentYaw=Mathf.Atan2(current.x,current.z)*Mathf.Rad2Deg,currentPitch=Mathf.Atan2(current.y,new Vector2(current.x,current.z).magnitude)*Mathf.Rad2Deg,targetYaw=Mathf.Atan2(target.x,target.z)*Mathf.Rad2Deg,targetPitch=Mathf.Atan2(target.y,new Vector2(target.x,target.z).magnitude)*Mathf.Rad2Deg;float yawError=Mathf.DeltaAngle(currentYaw,targetYaw),pitchError=Mathf.DeltaAngle(currentPitch,targetPitch);if(Mathf.Abs(yawError)>r.cone||Mathf.Abs(pitchError)>r.pitchCone)return current;return Direction(currentYaw+Mathf.Sign(yawError)*Mathf.Min(Mathf.Abs(yawError),r.turn)*factor,currentPitch+Mathf.Sign(pitchError)*Mathf.Min(Mathf.Abs(pitchError),r.pitchTurn)*factor);}
}
/// <summary>
/// Each instance takes the next id from a shared atomic counter. The per-victim correction counts
/// live in the group, so every shot sharing a group scales its damage together. Damage skips dead
/// or null victims and unknown or non-positive hit rules. It reads the curve at the current count
/// (0 for a new victim), rounds rule.damage times that factor up, and scales uncorrectedDamage by
/// that ratio. For example, with rule.damage 40 and factor 0.5, sourceDamage is 20 and the result
/// is half. The count then grows by the rule's correction, clamped to 0..100.
/// </summary>
public sealed class DraratixDamageGroup { static int nextNetworkGroup; public readonly uint NetworkGroup = (uint)Interlocked.Increment(ref nextNetworkGroup); public int Hits; public DamageSource Source=DamageSource.Primary; readonly Dictionary<HealthComponent,int> correction=new Dictionary<HealthComponent,int>(); public float RawSourceDamage,CorrectedSourceDamage; public void Damage(CharacterBody owner,HealthComponent victim,uint hit,float uncorrectedDamage,bool crit,Vector3 position,float proc,GameObject inflictor=null,ProcChainMask mask=new ProcChainMask()){DraratixProjectileRules.Load();DraratixProjectileRules.Hit rule;if(victim==null||!victim.alive||!DraratixProjectileRules.Hits.TryGetValue(hit,out rule)||rule.damage<=0)return;int count;correction.TryGetValue(victim,out count);int sourceDamage=Mathf.CeilToInt(rule.damage*DraratixProjectileRules.Corrections[Mathf.Clamp(count,0,100)]);float result=uncorrectedDamage*sourceDamage/rule.damage;correction[victim]=Mathf.Clamp(count+(int)rule.correction,0,100);DamageInfo info=new DamageInfo{attacker=owner.gameObject,inflictor=inflictor==null?owner.gameObject:inflictor,damage=result,crit=crit,position=position,procCoefficient=proc,procChainMask=mask,damageType=new DamageTypeCombo{damageSource=Source}};victim.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,victim.gameObject);GlobalEventManager.instance.OnHitAll(info,victim.gameObject);Hits++;RawSourceDamage+=rule.damage;CorrectedSourceDamage+=sourceDamage;}}
[DefaultExecutionOrder(0)]
public sealed class DraratixMissileFlight : MonoBehaviour {
 /// <summary>
 /// Awake reads these statics, so they must be set before the prefab is instantiated.
 /// </summary>
 public static DraratixSourceWeapons.Shot Pending;
 public static DraratixDamageGroup PendingGroup;
 public DraratixSourceWeapons.Shot Source; public DraratixDamageGroup Group;
 ProjectileController controller;Rigidbody motor;Transform target;bool guidance=true;bool initialized;Vector3 launch,previousTarget;int age;float remainder,traveled;
 DraratixMissileStepper flightState;
 readonly RaycastHit[] impactSweep=new RaycastHit[32];
 DraratixPilot targetPilot;int targetGuidanceEpoch;
 GameObject originalVisual;Material originalVisualMaterial;
 /// <summary>
 /// The sphere radius is the smallest bounds extent, with a floor of 0.01. Hits on the missile
 /// itself, its owner, hurtboxes without health, or targets blocked by friendly fire are skipped.
 /// World geometry without a hurtbox still counts. The nearest remaining hit is sent to the impact
 /// handler, and returning true tells the stepper it struck something. With no owner body, nothing
 /// ever hits.
 /// </summary>
 bool SweepImpact(Vector3 origin,Vector3 forward,float distance){
  var owner=controller.owner==null?null:controller.owner.GetComponent<CharacterBody>();if(owner==null)return false;
  var collider=GetComponent<Collider>();
  float radius=collider==null?.01f:Mathf.Max(.01f,Mathf.Min(collider.bounds.extents.x,Mathf.Min(collider.bounds.extents.y,collider.bounds.extents.z)));
  int count=Physics.SphereCastNonAlloc(origin,radius,forward,impactSweep,distance,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
  int selected=-1;float selectedDistance=Mathf.Infinity;
  for(int i=0;i<count;i++){
   RaycastHit candidate=impactSweep[i];if(candidate.collider==null||candidate.collider.transform.IsChildOf(transform)||candidate.collider.transform.IsChildOf(owner.transform))continue;
   HurtBox hit=candidate.collider.GetComponent<HurtBox>();if(hit==null){var body=candidate.collider.GetComponentInParent<CharacterBody>();if(body!=null)hit=body.mainHurtBox;}
   if(hit!=null&&(hit.healthComponent==null||hit.healthComponent==owner.healthComponent||!FriendlyFireManager.ShouldDirectHitProceed(hit.healthComponent,owner.teamComponent.teamIndex)))continue;
   if(candidate.distance<selectedDistance){selectedDistance=candidate.distance;selected=i;}
  }
  if(selected<0)return false;
  RaycastHit selectedHit=impactSweep[selected];
  ProjectileImpactInfo info=new ProjectileImpactInfo{collider=selectedHit.collider,estimatedPointOfImpact=selectedHit.point,estimatedImpactNormal=selectedHit.normal};
  var burst=GetComponent<DraratixBurstMissile>();if(burst!=null)burst.OnProjectileImpact(info);else GetComponent<DraratixOriginalMissileImpact>().OnProjectileImpact(info);
  return true;
 }
 /// <summary>
 /// A non-zero metadata SourceKey takes precedence over the pending statics.
 /// </summary>
 void Awake(){var metadata=GetComponent<DraratixProjectileMetadata>();if(metadata!=null&&metadata.SourceKey!=0){DraratixSourceWeapons.Load();Source=DraratixSourceWeapons.Shots[metadata.SourceKey];}else Source=Pending??DraratixBurstMissile.Pending;Group=PendingGroup;controller=GetComponent<ProjectileController>();controller.onInitialized+=Initialized;motor=GetComponent<Rigidbody>();}
 /// <summary>
 /// These fall back to the component's own fields until Initialized creates the stepper.
 /// </summary>
 public int SourceAge=>flightState==null?age:flightState.Age;
 public bool Guidance=>flightState==null?guidance:flightState.Guidance;
 public Vector3 SimulatedPosition=>flightState==null?transform.position:flightState.Position;
 public Transform InitialTarget=>target;
 /// <summary>
 /// Runs once. It snapshots the target pilot's GuidanceEpoch so that FixedUpdate can detect a later
 /// change, and hands the stepper SweepSegment as its collision test. The Rigidbody starts without
 /// gravity, moving at the age-0 speed times WorldScale times 60.
 /// </summary>
 void Initialized(ProjectileController c){if(initialized)return;if(Source==null)throw new InvalidDataException("Original missile source row missing");DraratixSourceWeapons.Load();DraratixProjectileRules.Load();if(Group==null)Group=new DraratixDamageGroup();var component=GetComponent<ProjectileTargetComponent>();target=component==null?null:component.target;previousTarget=target==null?Vector3.zero:target.position;var hit=target==null?null:target.GetComponent<HurtBox>();targetPilot=hit==null||hit.healthComponent==null?null:hit.healthComponent.GetComponent<DraratixPilot>();targetGuidanceEpoch=targetPilot==null?0:targetPilot.GuidanceEpoch;flightState=new DraratixMissileStepper(Source.key,transform.position,transform.forward);flightState.ReliableHoming=true;flightState.Hit=SweepSegment;launch=transform.position;motor.useGravity=false;motor.angularVelocity=Vector3.zero;motor.velocity=transform.forward*(DraratixProjectileRules.Speed(Source.key,0)*DraratixProjectileRules.WorldScale*60f);
     // Dividing WorldScale by the parent's absolute lossy scale makes the child's net scale
     // magnitude WorldScale whatever the prefab scale is. OnDestroy releases the material.
     DraratixCombatAssets.Load();originalVisual=new GameObject("DraratixOriginalMissileMesh");originalVisual.transform.SetParent(transform,false);originalVisual.transform.localRotation=Quaternion.Euler(0,180f,0);var scale=transform.lossyScale;originalVisual.transform.localScale=new Vector3(DraratixProjectileRules.WorldScale/Mathf.Abs(scale.x),DraratixProjectileRules.WorldScale/Mathf.Abs(scale.y),DraratixProjectileRules.WorldScale/Mathf.Abs(scale.z));var geometry=DraratixCombatAssets.Meshes[3422290885u];var filter=originalVisual.AddComponent<MeshFilter>();filter.sharedMesh=geometry.mesh;originalVisualMaterial=DraratixCombatAssets.OriginalSurfaceMaterial(3422290885u);var renderer=originalVisual.AddComponent<MeshRenderer>();renderer.sharedMaterial=originalVisualMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
     gameObject.AddComponent<DraratixMissileTrail>().Initialize(controller.owner==null?null:controller.owner.GetComponent<DraratixPilot>(),Source.key);
     var flightEffects=gameObject.AddComponent<DraratixMissileFlightEffects>();flightEffects.Initialize(controller.owner==null?null:controller.owner.GetComponent<DraratixPilot>());
     // Ready only when something is visible, the mesh has 202 vertices and the material carries
     // the matching texture.
     SourceVisualVertices=geometry.positions.Length;OriginalVisualReady=(renderer.enabled||flightEffects.NativeEnabled)&&SourceVisualVertices==202&&renderer.sharedMaterial.mainTexture==DraratixCombatAssets.Textures[3422290885u];
  // Set last, so FixedUpdate stays idle if any step above throws.
  initialized=true;
 }
 public bool OriginalVisualReady;public int SourceVisualVertices;
 /// <summary>
 /// Segments shorter than 1e-4 are not swept.
 /// </summary>
 bool SweepSegment(Vector3 from,Vector3 to){Vector3 delta=to-from;return delta.sqrMagnitude>.00000001f&&SweepImpact(from,delta.normalized,delta.magnitude);}
 public void CutGuidance(){if(flightState!=null)flightState.BreakGuidance();}
 /// <summary>
 /// Runs on the server only. A target whose health is gone is dropped, and it is also cleared from
 /// ProjectileTargetComponent.
 /// </summary>
 void FixedUpdate(){if(!NetworkServer.active||!initialized)return;var r=DraratixProjectileRules.Rows[Source.key];if(target!=null){var hurt=target.GetComponent<HurtBox>();if(hurt!=null&&(hurt.healthComponent==null||!hurt.healthComponent.alive)){target=null;var component=GetComponent<ProjectileTargetComponent>();if(component!=null)component.target=null;}if(targetPilot!=null&&targetPilot.GuidanceEpoch!=targetGuidanceEpoch)flightState.BreakGuidance();}
     // While no target exists, the last target position is passed as both positions. When Advance
     // returns false, initialized is cleared and all later ticks are skipped. Velocity is set to
     // the displacement divided by the tick time, so physics lands the body at the stepper's
     // position. Expiry example: with range 500, the launch-distance limit is about 65.84 and the
     // travel cap is max(120, 98.76)=120.
     LastPhysicsStartAge=flightState.Age;LastPhysicsStartPhase=flightState.Phase;LastPhysicsSeconds=Time.fixedDeltaTime;Vector3 currentTarget=target==null?previousTarget:target.position;if(!flightState.Advance(Time.fixedDeltaTime,previousTarget,currentTarget,target!=null)){initialized=false;return;}previousTarget=currentTarget;age=flightState.Age;guidance=flightState.Guidance;traveled=flightState.Traveled;motor.angularVelocity=Vector3.zero;motor.MoveRotation(Util.QuaternionSafeLookRotation(flightState.Forward));motor.velocity=(flightState.Position-motor.position)/Mathf.Max(.000001f,Time.fixedDeltaTime);if(age>=720||(r.range>0&&(Vector3.Distance(launch,flightState.Position)>r.range*DraratixProjectileRules.WorldScale||traveled>Mathf.Max(120f,r.range*DraratixProjectileRules.WorldScale*1.5f)))){var native=GetComponent<DraratixBurstMissile>();if(native!=null)native.Expire();else NetworkServer.Destroy(gameObject);}}
 /// <summary>
 /// Unsubscribes the handler and destroys the material Initialized obtained, since this component
 /// keeps it.
 /// </summary>
 void OnDestroy(){if(controller!=null)controller.onInitialized-=Initialized;if(originalVisualMaterial!=null)Destroy(originalVisualMaterial);}
 public int LastPhysicsStartAge;public float LastPhysicsStartPhase,LastPhysicsSeconds;
}
public sealed class DraratixOriginalMissileImpact : MonoBehaviour,IProjectileImpactBehavior {
 /// <summary>
 /// Guards against handling a second impact after the first one has already started destroying the
 /// object.
 /// </summary>
 bool hit;
 public void OnProjectileImpact(ProjectileImpactInfo info){if(hit||!NetworkServer.active)return;var flight=GetComponent<DraratixMissileFlight>();var c=GetComponent<ProjectileController>();var owner=c.owner==null?null:c.owner.GetComponent<CharacterBody>();
  // Mirrors SweepImpact: use the collider's own hurtbox, otherwise the parent body's main hurtbox.
  var victimHit=info.collider==null?null:info.collider.GetComponent<HurtBox>();if(victimHit==null&&info.collider!=null){var victimBody=info.collider.GetComponentInParent<CharacterBody>();if(victimBody!=null)victimHit=victimBody.mainHurtBox;}
  // Returning here on self hits or blocked friendly fire leaves the missile alive and skips
  // effects.
  if(victimHit!=null&&owner!=null){if(victimHit.healthComponent==owner.healthComponent||!FriendlyFireManager.ShouldDirectHitProceed(victimHit.healthComponent,owner.teamComponent.teamIndex))return;ProjectileDamage component=GetComponent<ProjectileDamage>();
   // The row's hit key chooses the damage rule, and ProjectileDamage supplies the uncorrected
   // amount and crit.
   if(flight!=null&&flight.Source!=null)flight.Group.Damage(owner,victimHit.healthComponent,DraratixProjectileRules.Rows[flight.Source.key].hit,component.damage,component.crit,info.estimatedPointOfImpact,c.procCoefficient,gameObject,c.procChainMask);}
  // Effects and the network message use key 0 when there is no flight source. World hits without a
  // victim still reach this point.
  if(owner!=null){var ownerEffects=owner.GetComponent<DraratixCombatEffects>();if(ownerEffects!=null)ownerEffects.MissileImpact(info.estimatedPointOfImpact,flight==null||flight.Source==null?0:flight.Source.key,info.estimatedImpactNormal);DraratixNetwork.PublishImpact(owner,flight==null||flight.Source==null?0:flight.Source.key,info.estimatedPointOfImpact,info.estimatedImpactNormal);}
  hit=true;NetworkServer.Destroy(gameObject);
 }
}
/// <summary>
/// Returns a new Material on every call. It prefers the Cloud Remap shader, otherwise copies the
/// first material found on the tracer's renderers (inactive ones included), and throws if neither
/// is available.
/// </summary>
public static class DraratixEffectMaterial { public static Material Create(){ var cloudRemap=DraratixShaders.FindOptional("Hopoo Games/FX/Cloud Remap"); if(cloudRemap!=null)return new Material(cloudRemap); if(DraratixContent.Tracer!=null)foreach(var renderer in DraratixContent.Tracer.GetComponentsInChildren<Renderer>(true))if(renderer.sharedMaterial!=null)return new Material(renderer.sharedMaterial); throw new InvalidOperationException("Draratix effect shader unavailable in the loaded RoR2 assets"); } }
}
