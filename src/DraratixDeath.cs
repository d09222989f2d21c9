/*
 * Watches global character deaths and reacts only to the death of its own body. It starts the
 * pilot's death playback and stores the returned record in the static Last. It subscribes in Awake
 * and unsubscribes in OnDestroy.
 */
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
/// <summary>
/// The four deathSource tick fields default to -1, and sourceCurves defaults to true.
/// </summary>
[System.Serializable] public sealed class DraratixDeathRecord{public int bodyId,frames,loopFrames,reactionFrames,deathSourceHideTick=-1,deathSourceDetachTick=-1,deathSourceEndTick=-1,deathSourceEffectTick=-1;public string clip;public bool actualLethal,detached,finished,removedOnRoleChange,sourceCurves=true;public float elapsed,rootDistance,maxBoneAngle,maxBodySizeRatio,maxPartSizeRatio;public Vector3 origin;public bool explosionStarted,explosionFinished,explosionSingleCell;public int explosionFrames,explosionVisibleFrames,explosionCell,explosionNearShellCulls;public float explosionAt;public bool dedicatedOriginalDeathExplosionConfirmed,nativeDeathController,deathSourceHidden;public int deathSourceTick,explosionLayerNodes,explosionInstances,explosionSourceKeyCount,explosionMeshVisibleFrames,explosionSpriteVisibleFrames,explosionCurveSamples;public uint deathExplosionEffect;public float explosionDuration;}
public sealed class DraratixDeath : MonoBehaviour {
 public static DraratixDeathRecord Last;
 private DraratixPilot pilot;private bool dead;
 void Awake(){pilot=GetComponent<DraratixPilot>();GlobalEventManager.onCharacterDeathGlobal+=Died;}
 /// <summary>
 /// The dead flag means playback starts at most once, even if more death reports arrive. Last is
 /// shared by all instances, so the most recent death overwrites it. With no pilot, dead is still
 /// set and Last is not changed.
 /// </summary>
 void Died(DamageReport report){if(dead||report==null||report.victimBody==null||report.victimBody.gameObject!=gameObject)return;dead=true;if(pilot)Last=pilot.BeginDeathPlayback();}
 void OnDestroy(){GlobalEventManager.onCharacterDeathGlobal-=Died;}}
}
