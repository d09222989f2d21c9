/*
 * Registers custom UNet message handlers so a client with authority over a pilot can send shot
 * requests, assist requests and pose state to the server. The server checks packet contents,
 * connection ownership and sequence numbers, applies what passes and rebroadcasts it. Clients then
 * replay the rebroadcast events locally, skipping shots and poses for bodies they control
 * themselves. The file also builds per-key networked missile prefabs and a server-side hold that
 * pins a target body to an anchor while its motor, physics and AI are suspended. It also lazily
 * loads binary blast-envelope and hit-interval tables from embedded resources. Install must run
 * before any traffic, and Dispose undoes it.
 */
using System;
using System.Collections.Generic;
using NetworkManagerSystem=RoR2.Networking.NetworkManagerSystem;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
public static class DraratixNetwork {
    /// <summary>
    /// Request goes from client to server and Event from server to clients. State has a server
    /// handler for uploaded poses and a client handler for relayed ones.
    /// </summary>
    const short Request = 30561, Event = 30562, State = 30563;
    /// <summary>
    /// Holds the clients whose handlers were registered here, so StartClient skips repeats and
    /// Dispose knows which clients to unregister; it is emptied whenever any client stops.
    /// </summary>
    static readonly HashSet<NetworkClient> clients=new HashSet<NetworkClient>();
    static bool installed; public static int SentShots, AcceptedShots, RejectedPackets, ClientShots, BlastEvents, PosePackets;
    public static string Failure;
    /// <summary>
    /// The installed flag makes repeat calls do nothing. It also registers at once on an already
    /// running server and on existing clients, because the start events for those have already
    /// fired.
    /// </summary>
    public static void Install(){
        if(installed)return;
        installed=true;
        NetworkManagerSystem.onStartServerGlobal+=StartServer;
        NetworkManagerSystem.onStartClientGlobal+=StartClient;
        NetworkManagerSystem.onStopClientGlobal+=ClearClients;
        if(NetworkServer.active)StartServer();
        foreach(var client in NetworkClient.allClients)StartClient(client);
    }
    static void StartServer(){
        // If either id is already taken, the call records Failure and registers nothing, leaving
        // the other handler in place; Event is not checked because the server does not handle it.
        if(NetworkServer.handlers.ContainsKey(Request)||NetworkServer.handlers.ContainsKey(State)){
            Failure="Draratix message identifier already registered"; Debug.LogError(Failure); return;
        }
        NetworkServer.RegisterHandler(Request,ReceiveRequest);
        NetworkServer.RegisterHandler(State,ReceiveState);
    }
    static void StartClient(NetworkClient c){
        if(c==null||clients.Contains(c))return;
        // Same guard as on the server, but for the two ids a client listens on.
        if(c.handlers.ContainsKey(Event)||c.handlers.ContainsKey(State)){
            Failure="Draratix client message identifier already registered"; Debug.LogError(Failure); return;
        }
        c.RegisterHandler(Event,ReceiveEvent);
        c.RegisterHandler(State,ReceiveClientState);
        clients.Add(c);
    }
    static void ClearClients(){ clients.Clear(); }
    /// <summary>
    /// Server handlers are removed only while the server is still active; client handlers are
    /// removed for every tracked client.
    /// </summary>
    public static void Dispose(){
        if(!installed)return;
        NetworkManagerSystem.onStartServerGlobal-=StartServer;
        NetworkManagerSystem.onStartClientGlobal-=StartClient;
        NetworkManagerSystem.onStopClientGlobal-=ClearClients;
        foreach(var client in clients){
            if(client==null)continue;
            client.UnregisterHandler(Event); client.UnregisterHandler(State);
        }
        clients.Clear();
        if(NetworkServer.active){ NetworkServer.UnregisterHandler(Request); NetworkServer.UnregisterHandler(State); }
        installed=false;
    }
    /// <summary>
    /// Looks up the net id in the server or client scene and returns null when the object is
    /// missing or has no DraratixPilot.
    /// </summary>
    static DraratixPilot Pilot(NetworkInstanceId id,bool server){
        var obj=server?NetworkServer.FindLocalObject(id):ClientScene.FindLocalObject(id);
        return obj==null?null:obj.GetComponent<DraratixPilot>();
    }
    /// <summary>
    /// Returns true only for a live body whose identity has this connection as client-authority
    /// owner, or whose master's player user connects through this connection; any null link along
    /// the way gives false.
    /// </summary>
    public static bool Owned(DraratixPilot p,NetworkConnection c){
        if(p==null||p.Body==null||c==null||p.Body.healthComponent==null||!p.Body.healthComponent.alive)return false;
        var id=p.GetComponent<NetworkIdentity>();
        if(id!=null&&id.clientAuthorityOwner==c)return true;
        var master=p.Body.master;
        var user=master==null?null:master.playerCharacterMasterController;
        return user!=null&&user.networkUser!=null&&user.networkUser.connectionToClient==c;
    }
    /// <summary>
    /// Returns the body's main hurt box object rather than the body, and null when either is
    /// missing.
    /// </summary>
    public static GameObject Target(NetworkInstanceId id,bool server){
        var obj=server?NetworkServer.FindLocalObject(id):ClientScene.FindLocalObject(id);
        var body=obj==null?null:obj.GetComponent<RoR2.CharacterBody>();
        return body!=null&&body.mainHurtBox!=null?body.mainHurtBox.gameObject:null;
    }
    /// <summary>
    /// Inverse of Target: it walks up from any child, such as a hurt box, to the CharacterBody and
    /// returns Invalid when there is none.
    /// </summary>
    public static NetworkInstanceId TargetId(GameObject target){
        var body=target==null?null:target.GetComponentInParent<RoR2.CharacterBody>();
        var id=body==null?null:body.GetComponent<NetworkIdentity>();
        return id==null?NetworkInstanceId.Invalid:id.netId;
    }
    static bool Finite(float x){return !float.IsNaN(x)&&!float.IsInfinity(x);}
    static bool Finite(Vector3 v){return Finite(v.x)&&Finite(v.y)&&Finite(v.z);}
    /// <summary>
    /// A null action or clip counts as empty. Awakening must be exactly one of the three letters,
    /// so null fails. Every float and vector must be finite so NaN or infinity never reaches a
    /// position.
    /// </summary>
    static bool Valid(DraratixPacket p){
        return p!=null&&p.kind<=4&&(p.action??"").Length<=64&&(p.clip??"").Length<=128
            &&(p.awakening=="F"||p.awakening=="S"||p.awakening=="E")
            &&Finite(p.position)&&Finite(p.direction)&&Finite(p.age)&&Finite(p.poseAge)&&Finite(p.remaining)&&Finite(p.boost)&&Finite(p.awake);
    }
    static NetworkClient LocalClient{ get{ return NetworkManager.singleton==null?null:NetworkManager.singleton.client; }}
    /// <summary>
    /// The owner's NetworkShotSequence is incremented before sending so every request carries a new
    /// number for the server's AcceptNetworkSequence. SentShots counts each send attempt whatever
    /// Send returns.
    /// </summary>
    public static bool SendShot(DraratixPilot owner,uint key,string action,Vector3 position,Vector3 direction,GameObject target,DraratixDamageGroup group){
        var client=LocalClient;
        if(client==null||!client.isConnected||!owner.Body.hasEffectiveAuthority)return false;
        var p=new DraratixPacket{kind=0,body=owner.Body.netId,target=TargetId(target),sequence=++owner.NetworkShotSequence,key=key,group=group.NetworkGroup,action=action,position=position,direction=direction};
        SentShots++; return client.Send(Request,p);
    }
    /// <summary>
    /// Server-only broadcast without sequence or damage group; clients replay it as kind 0 in
    /// ReceiveEvent.
    /// </summary>
    public static void PublishShot(DraratixPilot owner,uint key,string action,Vector3 position,Vector3 direction,GameObject target){
        if(!NetworkServer.active)return;
        NetworkServer.SendToAll(Event,new DraratixPacket{kind=0,body=owner.Body.netId,target=TargetId(target),key=key,action=action,position=position,direction=direction});
    }
    /// <summary>
    /// Kind 1 carries only the blast key and position; clients create the blast area from these.
    /// </summary>
    public static void PublishBlast(RoR2.CharacterBody owner,uint key,Vector3 position){
        if(!NetworkServer.active||owner==null)return;
        NetworkServer.SendToAll(Event,new DraratixPacket{kind=1,body=owner.netId,key=key,position=position});
    }
    /// <summary>
    /// Kind 4 reuses the direction field for the surface normal.
    /// </summary>
    public static void PublishImpact(RoR2.CharacterBody owner,uint key,Vector3 position,Vector3 normal){
        if(!NetworkServer.active||owner==null)return;
        NetworkServer.SendToAll(Event,new DraratixPacket{kind=4,body=owner.netId,key=key,position=position,direction=normal});
    }
    /// <summary>
    /// Kind 3 reuses fields. Age carries the source rate (0 when there is no source), poseAge
    /// carries PoseTime, and firing and bd carry the actor's two flags.
    /// </summary>
    public static void PublishAssist(DraratixDeathscytheActor actor){
        if(!NetworkServer.active||actor.Owner==null)return;
        NetworkServer.SendByChannelToAll(Event,new DraratixPacket{kind=3,body=actor.Owner.Body.netId,position=actor.transform.position,direction=actor.transform.forward,clip=actor.Clip,poseAge=actor.PoseTime,age=actor.Source==null?0:actor.Source.Rate,firing=actor.Active,bd=actor.BladeActive},0);
    }
    /// <summary>
    /// The key field encodes the special flag as 1 or 0. This request uses the same sequence
    /// counter as shots, and it sends the lock's current projectile target.
    /// </summary>
    public static bool RequestAssist(DraratixPilot owner,bool special){
        var client=LocalClient;
        if(client==null||!client.isConnected)return false;
        return client.Send(Request,new DraratixPacket{kind=2,body=owner.Body.netId,sequence=++owner.NetworkShotSequence,key=special?1u:0u,target=TargetId(owner.TargetLock.ProjectileTarget())});
    }
    /// <summary>
    /// A host relays the pose straight to all clients. A pure client uploads it, and the server
    /// validates and rebroadcasts it in ReceiveState.
    /// </summary>
    public static void SendState(DraratixPilot owner,DraratixPacket p){
        if(NetworkServer.active) NetworkServer.SendByChannelToAll(State,p,0);
        else { var client=LocalClient; if(client!=null&&client.isConnected) client.SendByChannel(State,p,0); }
    }
    /// <summary>
    /// Checks run in order: packet fields, connection ownership of the pilot, then the non-pose
    /// sequence. Any exception while reading or applying also counts as a rejected packet.
    /// </summary>
    public static void ReceiveRequest(NetworkMessage message){
        try{
            var p=message.ReadMessage<DraratixPacket>();
            var owner=Pilot(p.body,true);
            if(!Valid(p)||!Owned(owner,message.conn)||!owner.AcceptNetworkSequence(p.sequence,false)){RejectedPackets++;return;}
            // Assist request: the lock target becomes the body behind the sent hurt box, or null
            // if it did not resolve. The request counts as accepted only when Summon returns true.
            if(p.kind==2){
                var target=Target(p.target,true);
                if(owner.TargetLock!=null) owner.TargetLock.Target=target==null?null:target.GetComponent<RoR2.HurtBox>().healthComponent.body;
                if(owner.AssistActor!=null&&owner.AssistActor.Summon(p.key!=0)) return;
                RejectedPackets++;return;
            }
            DraratixSourceWeapons.Load(); DraratixSourceWeapons.Shot shot;
            // The key must be a known source shot. Direction length must be between 0.5 and 2
            // (squared 0.25 to 4), and the origin must lie within 64 units of the body core. For
            // example, (0,0,1.5) has a squared length of 2.25, so it passes and is normalized to
            // (0,0,1).
            if(p.kind!=0||!DraratixSourceWeapons.Shots.TryGetValue(p.key,out shot)||p.direction.sqrMagnitude<0.25f||p.direction.sqrMagnitude>4f||Vector3.SqrMagnitude(p.position-owner.Body.corePosition)>64*64){RejectedPackets++;return;}
            // The server fires with the resolved target and the owner's damage group for the sent
            // id, then forwards the same packet to every client as an Event.
            owner.ExecuteResolvedSourceShot(p.key,p.action,p.position,p.direction.normalized,null,Target(p.target,true),owner.NetworkDamageGroup(p.group),false);
            AcceptedShots++;
            NetworkServer.SendToAll(Event,p);
        }catch(Exception e){RejectedPackets++;Debug.LogError("[EvsaVel] Network request rejected: "+e.Message);}
    }
    /// <summary>
    /// Pose uploads pass the sequence check with the pose flag set. After being applied they are
    /// relayed on channel 0 so other clients receive them.
    /// </summary>
    static void ReceiveState(NetworkMessage message){
        try{
            var p=message.ReadMessage<DraratixPacket>();
            var owner=Pilot(p.body,true);
            if(!Valid(p)||!Owned(owner,message.conn)||!owner.AcceptNetworkSequence(p.sequence,true)){RejectedPackets++;return;}
            owner.ApplyNetworkPose(p);
            NetworkServer.SendByChannelToAll(State,p,0);
        }catch(Exception e){RejectedPackets++;Debug.LogError("[EvsaVel] Network pose rejected: "+e.Message);}
    }
    /// <summary>
    /// On a host the server path has already applied the pose. Poses for a body this client has
    /// authority over are ignored, so the relayed copy of its own upload never overwrites local
    /// state.
    /// </summary>
    static void ReceiveClientState(NetworkMessage message){
        if(NetworkServer.active)return;
        try{
            var p=message.ReadMessage<DraratixPacket>();
            var owner=Pilot(p.body,false);
            if(!Valid(p)||owner==null||owner.Body.hasEffectiveAuthority)return;
            owner.ApplyNetworkPose(p); PosePackets++;
        }catch(Exception e){Debug.LogError("[EvsaVel] Remote pose: "+e.Message);}
    }
    /// <summary>
    /// Hosts skip these events, and every event is dropped until the pilot's visual reports
    /// PilotReady.
    /// </summary>
    static void ReceiveEvent(NetworkMessage message){
        if(NetworkServer.active)return;
        try{
            var p=message.ReadMessage<DraratixPacket>();
            var owner=Pilot(p.body,false);
            if(!Valid(p)||owner==null||owner.Visual==null||!owner.Visual.PilotReady)return;
            if(p.kind==1){
                // Only keys with a burst envelope create a blast. The area gets a fresh damage
                // group and an empty proc chain mask.
                if(!DraratixBurstEnvelopes.ContainsShot(p.key))return;
                var pulse=new GameObject("EvsaVel replicated original blast"){transform={position=p.position}}.AddComponent<DraratixBurstArea>();
                pulse.Initialize(owner.Body,new DraratixDamageGroup(),default(RoR2.ProcChainMask),p.key); BlastEvents++;
            } else if(p.kind==4) {
                var effects=owner.GetComponent<DraratixCombatEffects>();
                if(effects!=null)effects.MissileImpact(p.position,p.key,p.direction);
            } else if(p.kind==3) {
                if(owner.AssistActor!=null)owner.AssistActor.ApplyNetworkPose(p);
            } else if(p.kind==0&&!owner.Body.hasEffectiveAuthority)
                { owner.ExecuteResolvedSourceShot(p.key,p.action,p.position,p.direction.normalized,null,Target(p.target,false),new DraratixDamageGroup(),true);ClientShots++;}
        }catch(Exception e){Debug.LogError("[EvsaVel] Remote effect: "+e.Message);}
    }
}
/// <summary>
/// Attached to each per-key missile clone to hold its shot key and whether it came from the burst
/// missile.
/// </summary>
public sealed class DraratixProjectileMetadata:MonoBehaviour { public uint SourceKey; public bool Burst; }
public static class DraratixNetworkProjectiles {
    static readonly Dictionary<uint,GameObject> prefabs=new Dictionary<uint,GameObject>();
    /// <summary>
    /// Falls back to the shared burst or plain missile when no per-key prefab exists.
    /// </summary>
    public static GameObject For(uint key,bool burst){GameObject item;return prefabs.TryGetValue(key,out item)?item:(burst?DraratixContent.BurstMissile:DraratixContent.Missile);}
    /// <summary>
    /// Builds prefabs only once; later calls return an empty array. Each shot of kind 3 gets a
    /// clone under holder. Its NetworkIdentity's private m_AssetId is set by reflection to a fixed
    /// prefix plus the key as eight lowercase hex digits, so key 0x1A2B gets suffix "00001a2b" and
    /// name EvsaVelSourceMissile_00001A2B.
    /// </summary>
    public static GameObject[] Create(Transform holder){
        if(prefabs.Count>0)return new GameObject[0];
        DraratixSourceWeapons.Load();
        var created=new List<GameObject>();
        foreach(var shot in DraratixSourceWeapons.Shots.Values){
            if(shot.kind!=3)continue;
            bool burst=DraratixBurstEnvelopes.ContainsShot(shot.key);
            var item=UnityEngine.Object.Instantiate<GameObject>(burst?DraratixContent.BurstMissile:DraratixContent.Missile,holder);
            item.name="EvsaVelSourceMissile_"+shot.key.ToString("X8");
            var metadata=item.AddComponent<DraratixProjectileMetadata>();
            metadata.SourceKey=shot.key;
            metadata.Burst=burst;
            var asset=NetworkHash128.Parse("74eafab7a11e46efabcaf016"+shot.key.ToString("x8"));
            typeof(NetworkIdentity).GetField("m_AssetId",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(item.GetComponent<NetworkIdentity>(),asset);
            prefabs.Add(shot.key,item);created.Add(item);
        }
        return created.ToArray();
    }
    public static int Count{get{return prefabs.Count;}}
}
/// <summary>
/// Server-side grab of a character. The static owners map allows at most one hold per health
/// component.
/// </summary>
public sealed class DraratixTargetHold:IDisposable {
    /// <summary>
    /// Shared across all holds and keyed by health component; an entry is added on Capture and
    /// removed only by its own hold's Dispose.
    /// </summary>
    static readonly Dictionary<RoR2.HealthComponent,DraratixTargetHold> owners=new Dictionary<RoR2.HealthComponent,DraratixTargetHold>();
    RoR2.CharacterBody body; RoR2.HealthComponent health; RoR2.CharacterMotor motor; Rigidbody rigid; Transform anchor;
    readonly List<Behaviour> ais=new List<Behaviour>(); readonly List<bool> enabledAI=new List<bool>();
    Vector3 offset,velocity,angular; float gravity; bool motorEnabled,kccEnabled,kinematic,useGravity; public int Writes;
    public bool Active{ get{ return body!=null&&health!=null&&health.alive; } }
    public Vector3 ContactOffset{ get{ return offset; } }
    /// <summary>
    /// First releases this hold's previous target, then refuses a target held by another hold. It
    /// saves motor, rigidbody and AI state and suspends them. Offset is stored in the anchor's
    /// local space, so Place keeps the same relative spot as the anchor moves or turns.
    /// </summary>
    public bool Capture(RoR2.CharacterBody target,Transform owner){
        if(!NetworkServer.active||target==null||owner==null||target.healthComponent==null||!target.healthComponent.alive)return false;
        Dispose(); DraratixTargetHold existing;
        if(owners.TryGetValue(target.healthComponent,out existing)&&existing!=this)return false;
        body=target;health=target.healthComponent;anchor=owner;owners.Add(health,this);
        offset=owner.InverseTransformPoint(body.transform.position);motor=body.characterMotor;
        if(motor!=null){gravity=motor.gravityScale;velocity=motor.velocity;motorEnabled=motor.enabled;
            kccEnabled=motor.Motor!=null&&motor.Motor.enabled;
            motor.gravityScale=0;motor.velocity=Vector3.zero;motor.enabled=false;
            if(motor.Motor!=null)motor.Motor.enabled=false;}
        rigid=body.GetComponent<Rigidbody>();if(rigid!=null){kinematic=rigid.isKinematic;useGravity=rigid.useGravity;
            // Velocity comes from the rigidbody only when there is no motor, since the motor's
            // velocity was already saved; angular velocity is saved only for a non-kinematic body.
            if(!kinematic){if(motor==null)velocity=rigid.velocity;angular=rigid.angularVelocity;}
            rigid.isKinematic=true;rigid.useGravity=false;}
        // All BaseAI components under the master, inactive ones included, are disabled. Their
        // previous enabled flags go in a parallel list at the same index.
        if(body.master!=null){var controllers=body.master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true);
            foreach(var ai in controllers){ais.Add(ai);enabledAI.Add(ai.enabled);ai.enabled=false;}}
        Place();return true;
    }
    /// <summary>
    /// Releases the target as soon as it dies or the anchor is gone. Otherwise it writes the
    /// position to the kinematic motor, the transform and the rigidbody, clears move input, and
    /// counts the write.
    /// </summary>
    public void Place(){
        if(!Active||anchor==null){Dispose();return;}
        Vector3 target=anchor.TransformPoint(offset);
        if(motor!=null){motor.velocity=Vector3.zero;
            if(motor.Motor!=null)motor.Motor.SetPosition(target,true);}
        body.transform.position=target;
        if(rigid!=null)rigid.position=target;
        if(body.inputBank!=null)body.inputBank.moveVector=Vector3.zero;
        Writes++;
    }
    /// <summary>
    /// Restores every saved setting; once the fields are null, a further call changes nothing.
    /// </summary>
    public void Dispose(){
        DraratixTargetHold existing;
        if(health!=null&&owners.TryGetValue(health,out existing)&&existing==this)owners.Remove(health);
        if(motor!=null){if(motor.Motor!=null)motor.Motor.enabled=kccEnabled;motor.enabled=motorEnabled;motor.gravityScale=gravity;motor.velocity=velocity;}
        if(rigid!=null){rigid.isKinematic=kinematic;rigid.useGravity=useGravity;if(!kinematic){rigid.velocity=velocity;rigid.angularVelocity=angular;}}
        for(int i=0;i<ais.Count;i++)if(ais[i]!=null)ais[i].enabled=enabledAI[i];
        ais.Clear();enabledAI.Clear();body=null;health=null;motor=null;rigid=null;anchor=null;
    }
}
public static class DraratixBurstParameters {
    static EvsaVel.OriginalEffects.OriginalBurstParameters data;
    public static EvsaVel.OriginalEffects.OriginalBurstParameters Data{
        get{ return data??(data=new EvsaVel.OriginalEffects.OriginalBurstParameters(DraratixExtraEffectResources.Get("source_burst_parameters"))); }
    }
    /// <summary>
    /// "S" maps to 4 and "E" to 1; anything else, "F" included, maps to 0.
    /// </summary>
    public static int Variant(string choice){
        return choice=="S"?4:(choice=="E"?1:0);
    }
    /// <summary>
    /// Reads one integer for the variant from the lazily built parameter table; any nonzero value
    /// gives true.
    /// </summary>
    public static bool ShootingStep(string choice){ return Data.Integer(Variant(choice),38887049,false)!=0; }
}
public static class DraratixBurstEnvelopes {
    /// <summary>
    /// Interval comes from the hit-interval table for Hit. Seconds assumes 60 frames per second, so
    /// 90 frames gives 1.5 s.
    /// </summary>
    public sealed class Area { public uint Key,Hit; public EvsaVel.OriginalEffects.OriginalBlastEnvelope Shape; public uint Interval{get{return DraratixBlastHitRules.ForHit(Hit);}} public float Seconds{get{return Shape.Frames/60f;}} }
    static readonly Dictionary<uint,Area> areas=new Dictionary<uint,Area>();
    static readonly Dictionary<uint,uint> shots=new Dictionary<uint,uint>();
    /// <summary>
    /// Parsed once, while areas is empty. The data has a header check, then area records (key, hit,
    /// initial, final, frames), then shot-to-area pairs. It must end exactly at the last byte, and
    /// a duplicate key makes Add throw.
    /// </summary>
    public static void Load(){
        if(areas.Count>0)return;
        using(var r=new System.IO.BinaryReader(new System.IO.MemoryStream(DraratixExtraEffectResources.Get("burst_rules")))) {
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWBRST55")throw new System.IO.InvalidDataException("Source blast envelope header");
            int count=r.ReadInt32();
            for(int i=0;i<count;i++){
                var area=new Area{Key=r.ReadUInt32(),Hit=r.ReadUInt32(),Shape=new EvsaVel.OriginalEffects.OriginalBlastEnvelope{Initial=r.ReadSingle(),Final=r.ReadSingle(),Frames=r.ReadInt32()}};
                // A positive frame count keeps Seconds above zero.
                if(area.Shape.Frames<=0)throw new System.IO.InvalidDataException("Source blast envelope duration");
                areas.Add(area.Key,area);
            }
            count=r.ReadInt32();
            for(int i=0;i<count;i++)shots.Add(r.ReadUInt32(),r.ReadUInt32());
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Source blast envelope trailing bytes");
        }
    }
    public static bool ContainsShot(uint key){Load();return shots.ContainsKey(key);}
    /// <summary>
    /// Throws KeyNotFoundException for an unmapped shot, which is why ReceiveEvent checks
    /// ContainsShot first.
    /// </summary>
    public static Area ForShot(uint key){Load();return areas[shots[key]];}
}
public static class DraratixBlastHitRules {
    static readonly Dictionary<uint,uint> values=new Dictionary<uint,uint>();
    /// <summary>
    /// Lazily parses header, count and key-value pairs, with no trailing bytes allowed. An unknown
    /// key throws KeyNotFoundException.
    /// </summary>
    public static uint ForHit(uint key){
        if(values.Count==0){
            using(var r=new System.IO.BinaryReader(new System.IO.MemoryStream(DraratixExtraEffectResources.Get("source_blast_hit_intervals")))) {
                if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWINT056")throw new System.IO.InvalidDataException("Source hit interval header");
                int count=r.ReadInt32();for(int i=0;i<count;i++)values.Add(r.ReadUInt32(),r.ReadUInt32());
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Source hit interval trailing bytes");
            }
        }
        return values[key];
    }
}
}
