/*
 * Runs the ground dust effect for a pilot's body. Command arms the effect with (5, 9) and clears
 * it with (6, x). LateUpdate steps at 60 ticks per second, counts consecutive grounded ticks and
 * asks OriginalDustSelector for an effect key. When that key changes, it replaces the playing
 * effect.
 */
using EvsaVel.OriginalEffects;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
[DefaultExecutionOrder(10545)]
public sealed class DraratixSourceDust : MonoBehaviour {
 DraratixPilot pilot;DraratixCharacterEffects effects;DraratixCharacterEffects.Handle active;
 bool requested;int contacts;float remainder;uint current;Vector3 floorPoint;
 public int Starts,Stops,Commands,GroundFrames;
 public uint Current=>current;public bool Requested=>requested;public bool Visible=>active!=null&&!active.Disposed&&active.VisibleFrames>0;
 void Awake(){pilot=GetComponent<DraratixPilot>();effects=GetComponent<DraratixCharacterEffects>();}
 public bool Command(uint[] args){if(args==null||args.Length==0)return false;if(args[0]==5u&&args.Length==2&&args[1]==9u){Commands++;requested=true;return true;}
  // (6, 1) with no pending request is counted but changes nothing. Every other accepted value
  // clears the request; 256 stops the effect immediately and the rest let it finish.
  if(args[0]!=6u||args.Length!=2||(args[1]!=0&&args[1]!=1&&args[1]!=255&&args[1]!=256))return false;Commands++;if(args[1]!=1||requested){requested=false;Stop(args[1]==256u);}return true;}
 void Stop(bool immediate=false){if(active!=null){if(immediate)active.Stop();else active.Finish();Stops++;active=null;}current=0;}
 /// <summary>
 /// A dead body stops the effect at once. Fractional ticks carry over: a deltaTime of 0.02 gives
 /// 1.2, so one tick runs and 0.2 remains.
 /// </summary>
 void LateUpdate(){if(pilot==null||pilot.Body==null||effects==null||!effects.Ready)return;if(!pilot.Body.healthComponent.alive){requested=false;Stop(true);return;}if(Time.timeScale<=0f)return;remainder+=Time.deltaTime*60f;int frames=(int)remainder;remainder-=frames;if(frames==0)return;
  // The ray starts 0.1 above the foot and reaches 0.5 down, so the ground must lie within 0.4
  // below the foot.
  CharacterMotor motor=pilot.Body.characterMotor;RaycastHit hit=default;float unit=DraratixProjectileRules.WorldScale;bool ground=motor!=null&&motor.isGrounded&&Physics.Raycast(pilot.Body.footPosition+Vector3.up*.1f,Vector3.down,out hit,.5f,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
  if(ground){contacts+=frames;floorPoint=hit.point;}else contacts=0;GroundFrames=contacts;
  // Converts velocity to units per 60 Hz tick.
  Vector3 unitSpeed=motor==null?Vector3.zero:motor.velocity/(unit*60f);
  uint key=requested&&ground?OriginalDustSelector.Select(contacts,0,(pilot.Body.footPosition.y-floorPoint.y)/unit,unitSpeed.x,unitSpeed.y,unitSpeed.z):0u;
  // The effect keeps running while the key is unchanged and it is still live. The lambda reads
  // floorPoint and BodyHeading whenever it is called.
  if(key==current&&(active==null||!active.Disposed))return;Stop();if(key==0)return;current=key;active=effects.Play(key,()=>Matrix4x4.TRS(floorPoint,Quaternion.LookRotation(pilot.BodyHeading),Vector3.one),-1);if(active!=null)Starts++;
 }
 /// <summary>
 /// Resets the tick and contact state so re-enabling starts from a clean count.
 /// </summary>
 void OnDisable(){requested=false;contacts=0;remainder=0;Stop(true);}
}
}
