/*
 * Renders boost jet effects for a pilot and holds two unrelated helpers. Start builds one hidden
 * mesh object for each boost jet with a matching effect id, and all of them share one tinted
 * material. LateUpdate hides everything while a DraratixSourceEffectCommands component is
 * managing. Otherwise, while dashing, stepping or thrusting, it places each jet object on its bone
 * matrix and moves a center trail. DraratixAimResources reads aim pose data from a strict binary
 * layout, and OriginalFriction slows a velocity and checks that against a reference table.
 */
using RoR2;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
/// <summary>
/// The high order value makes these callbacks run after scripts with lower order values.
/// </summary>
[DefaultExecutionOrder(10500)]
public sealed class DraratixTraversalEffects : MonoBehaviour {
  /// <summary>
  /// Parallel lists that are filled together in Start: objects[i] draws jets[i].
  /// </summary>
  readonly List<GameObject> objects=new List<GameObject>();
  readonly List<DraratixBoostResources.Jet> jets=new List<DraratixBoostResources.Jet>();
  DraratixPilot pilot; Material material,centerMaterial; GameObject centerObject; TrailRenderer centerTrail;
  /// <summary>
  /// These are diagnostic outputs written by LateUpdate. The per-mode frame counters only grow on
  /// frames where at least one jet object was shown.
  /// </summary>
  public string Mode="off"; public bool CenterTrailVisible; public int CenterTrailFrames; public int VisibleEmitters,CameraVisibleEmitters,RenderedFrames,DashFrames,StepFrames,ThrustFrames;
  public float MaximumAttachmentError; public string ShaderName;
  void Awake(){pilot=GetComponent<DraratixPilot>();}
  void Start(){
    DraratixCombatAssets.Load();
    var resources=DraratixBoostResources.Get();
    // The cloud shader is preferred. Without it, the first non-null material found under Tracer's
    // children, inactive ones included, is copied instead.
    var cloud=DraratixShaders.FindOptional("Hopoo Games/FX/Cloud Remap");
    if(cloud==null){
      foreach(var probe in DraratixContent.Tracer.GetComponentsInChildren<Renderer>(true))
        if(probe.sharedMaterial!=null){material=new Material(probe.sharedMaterial);break;}
    }else{
      material=new Material(cloud);
    }
    // If this throws, Start stops before any jet object exists, so LateUpdate has nothing to
    // place.
    if(material==null)throw new System.InvalidOperationException("RoR2 traversal effect material unavailable");
    ShaderName=material.shader.name; material.mainTexture=resources.Texture;
    if(material.HasProperty("_TintColor"))material.SetColor("_TintColor",new Color(.25f,.62f,1f,.8f));
    // Each property is set only if the shader has it, so the same setup fits either material
    // source.
    foreach(var property in new[]{"_Cloud1Tex","_Cloud2Tex","_RemapTex"}) if(material.HasProperty(property))material.SetTexture(property,Texture2D.whiteTexture);
    // If the shader uses these as blend factors, One and One give additive blending.
    foreach(var property in new[]{"_SrcBlend","_DstBlend","_Boost","_AlphaBoost"})if(material.HasProperty(property))material.SetFloat(property,1f);
    // A cull value of zero is Off, so both faces of the mesh draw.
    if(material.HasProperty("_Cull"))material.SetFloat("_Cull",0f);
    if(material.HasProperty("_AlphaBias"))material.SetFloat("_AlphaBias",0f);
    foreach(var jet in resources.Jets){
      // Jets with any other effect id are skipped, so objects can hold fewer entries than Jets.
      if(jet.effect!=0xc0674cc5u)continue;
      var vernierObject=new GameObject("OriginalVernier_"+jet.bone);vernierObject.transform.SetParent(transform,false);
      vernierObject.AddComponent<MeshFilter>().sharedMesh=DraratixCombatAssets.Meshes[0xc0674cc5u].mesh;
      var renderer=vernierObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
      // Each object starts inactive and stays hidden until LateUpdate finds a valid bone matrix
      // for it.
      vernierObject.SetActive(false);objects.Add(vernierObject);jets.Add(jet);
    }
  }
  void LateUpdate(){
    if(pilot==null||pilot.Body==null)return;
    var managed=GetComponent<DraratixSourceEffectCommands>();
    // While another component is managing the effects, this one hides its own objects and stops
    // its trail. In that case VisibleEmitters reports every jet when managed.Active is set, and
    // zero otherwise.
    if(managed!=null&&managed.Managing){
      foreach(var child in objects)child.SetActive(false);
      if(centerTrail!=null)centerTrail.emitting=false;
      CenterTrailVisible=false;VisibleEmitters=managed.Active?DraratixBoostResources.Get().Jets.Length:0;Mode=managed.Active?"SOURCE":"off";return;
    }
    // Effects are driven only for a body with effective authority and a live health component.
    bool localAlive=pilot.Body.hasEffectiveAuthority&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive;
    bool dash=localAlive&&pilot.IsBoostDashing;bool step=localAlive&&pilot.StepEffectActive;bool thrust=localAlive&&pilot.BoostThrusting;
    // Mode takes the first active state in the order dash, step, thrust. The frame counters
    // further down can still count more than one state in the same frame.
    Mode=dash?"BD":step?"STEP":thrust?"THRUST":"off";VisibleEmitters=CameraVisibleEmitters=0;
    if(centerTrail==null){
      // The trail is created on the first frame that passes the guards above. It has no parent, so
      // it stays in world space, and it tapers from 0.35 to zero width over 0.18 seconds.
      centerObject=new GameObject("DraratixOriginalCenterTrail");centerTrail=centerObject.AddComponent<TrailRenderer>();centerMaterial=DraratixCombatAssets.Material(0xa5550f37u);centerTrail.sharedMaterial=centerMaterial;centerTrail.time=.18f;centerTrail.startWidth=.35f;centerTrail.endWidth=0f;centerTrail.minVertexDistance=.04f;centerTrail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;centerTrail.receiveShadows=false;}
    // Short-circuiting means the bone matrix is only queried while some mode is active. If that
    // lookup fails, the trail is hidden.
    bool centerVisible=localAlive&&(dash||step||thrust)&&pilot.Visual!=null&&pilot.Visual.OriginalEffectMatrix("ATH_V_BACK_N",Vector3.zero,out var centerMatrix);
    CenterTrailVisible=centerVisible;
    if(centerVisible){
      pilot.Visual.OriginalEffectMatrix("ATH_V_BACK_N",Vector3.zero,out centerMatrix);centerObject.transform.position=centerMatrix.MultiplyPoint3x4(Vector3.zero);CenterTrailFrames++;
    }
    // Turning emission off stops new points, while points already laid down fade out over the
    // trail time.
    centerTrail.emitting=centerVisible;
    for(int i=0;i<objects.Count;i++){
      var child=objects[i];var jet=jets[i];
      if((dash||step||thrust)&&pilot.Visual!=null&&pilot.Visual.OriginalEffectMatrix(jet.bone,jet.offset,out var matrix)){
        // The origin comes from the matrix translation, and the rotation is built from the
        // matrix's forward and up axes.
        var origin=matrix.MultiplyPoint3x4(Vector3.zero);var up=matrix.MultiplyVector(Vector3.up);var side=matrix.MultiplyVector(Vector3.right);var forward=matrix.MultiplyVector(Vector3.forward);
        float sideScale=side.magnitude*jet.scale;
        child.transform.SetPositionAndRotation(origin,Quaternion.LookRotation(forward,up));
        // The scale is divided by this object's lossy x scale because each object is parented
        // here. For example, a side length of 2, a jet scale of 0.5 and a lossy scale of 2 give a
        // local scale of 0.5, which is a world size of about 1. The Max call guards against a zero
        // scale.
        child.transform.localScale=Vector3.one*sideScale/Mathf.Max(.0001f,transform.lossyScale.x);child.SetActive(true);VisibleEmitters++;if(child.GetComponent<Renderer>().isVisible)CameraVisibleEmitters++;
        // This keeps the largest gap ever seen between the placed position and its target. It is
        // never reset.
        MaximumAttachmentError=Mathf.Max(MaximumAttachmentError,Vector3.Distance(child.transform.position,origin));
      }else{child.SetActive(false);}
    }
    if(VisibleEmitters>0){RenderedFrames++;if(dash)DashFrames++;if(step)StepFrames++;if(thrust)ThrustFrames++;}
  }
  /// <summary>
  /// Clearing the trail keeps old points from showing as a streak when the component is enabled
  /// again.
  /// </summary>
  void OnDisable(){if(centerTrail!=null){centerTrail.emitting=false;centerTrail.Clear();}CenterTrailVisible=false;foreach(var child in objects)if(child!=null)child.SetActive(false);VisibleEmitters=0;}
  /// <summary>
  /// centerObject has no parent, so it is destroyed here rather than with this object.
  /// </summary>
  void OnDestroy(){if(centerObject!=null)Destroy(centerObject);if(centerMaterial!=null)Destroy(centerMaterial);foreach(var child in objects)if(child!=null)Destroy(child);if(material!=null)Destroy(material);}
}

public sealed class DraratixAimResources {
  public static DraratixAimResources Instance;
  public readonly OriginalPoseKeys[] Clips;
  public readonly int[] Parents,NodeIds;
  public readonly OriginalPoseSampler Positive;
  public readonly OriginalUnifiedPoseSampler Sampler;
  public readonly OriginalDirectionSampler Direction;
  public readonly OriginalConstraints Constraints;
  /// <summary>
  /// Reads fields in this fixed order: magic, 14 header floats, 78 parent indices, 780 rest floats,
  /// 78 bone names, 10 clips, a constraint block and two constants. Any mismatch throws
  /// InvalidDataException.
  /// </summary>
  public DraratixAimResources(string path,string[] names){
    using(var r=new BinaryReader(File.OpenRead(path))){
      if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWAIM002")throw new InvalidDataException("Aim source format");
      var p=Floats(r,14);
      Parents=new int[78];for(int i=0;i<78;i++)Parents[i]=r.ReadInt32();
      var rest=Floats(r,780);
      // NodeIds maps each file bone to its index in names, and every name must be present there.
      NodeIds=new int[78];for(int i=0;i<78;i++){var name=Text(r);NodeIds[i]=System.Array.IndexOf(names,name);if(NodeIds[i]<0)throw new InvalidDataException("Missing source aim bone "+name);}
      int count=r.ReadInt32();if(count!=10)throw new InvalidDataException("Both source aim families required");
      Clips=new OriginalPoseKeys[10];
      for(int i=0;i<10;i++){
        var clip=new OriginalPoseKeys{name=Text(r),frames=r.ReadInt32()};
        if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new InvalidDataException("Source aim MINA");
        float value=r.ReadSingle();int basis=r.ReadInt16();r.ReadUInt16();
        // Basis 1 counts frames at 60 per second, so a value of 120 gives 2 seconds. Basis 2 is
        // already in seconds. Any other basis gives zero.
        clip.durationSeconds=basis==1?value/60:basis==2?value:0;
        clip.missingFlags=new int[78];for(int j=0;j<78;j++)clip.missingFlags[j]=r.ReadInt32();
        // Each frame holds 780 floats, so a 30-frame clip reads 23,400 of them. The root keys take
        // 10 floats per counted entry.
        clip.keys=Floats(r,clip.frames*780);
        clip.rootKeys=Floats(r,r.ReadInt32()*10);
        Clips[i]=clip;
      }
      // Positive is built first because both Sampler and Constraints take it as input.
      Positive=new OriginalPoseSampler(78,p[0],p[1],p[2],p[3]);
      Sampler=new OriginalUnifiedPoseSampler(Positive,78,p,p[5],rest);
      Direction=new OriginalDirectionSampler(p[0],p[1],p[6],p[5]);
      var constraintState=OriginalConstraints.Read(r);
      Constraints=new OriginalConstraints(constraintState,Parents,Positive);
      // Both constants must match exactly, and the stream must end right after them.
      if(r.ReadSingle()!=1.5707964f||r.ReadSingle()!=1.3962635f||r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Aim constants/trailing data");
    }
  }
  static float[] Floats(BinaryReader r,int n){var a=new float[n];for(int i=0;i<n;i++)a[i]=r.ReadSingle();return a;}
  /// <summary>
  /// Lengths are limited to between 0 and 512 bytes, which are then decoded as UTF-8.
  /// </summary>
  static string Text(BinaryReader r){int count=r.ReadInt32();if(count<0||count>512)throw new InvalidDataException("Aim text");return Encoding.UTF8.GetString(r.ReadBytes(count));}
}

public static class OriginalFriction {
  public const float Epsilon=0.00000011920929f;
  public const float StopSpeed=0.081748426f;
  public const float Deceleration=0.065398745f;
  /// <summary>
  /// Works in place, so both arrays need at least four elements. The fourth component is only
  /// zeroed or copied, because drop[3] stays zero.
  /// </summary>
  public static void Advance(float[] velocity,float[] previous,float delta){
    // Despite its name, this value is the squared length, and it is compared against Epsilon and
    // against dropSpeed, which is also squared.
    float speed=velocity[0]*velocity[0]+velocity[1]*velocity[1]+velocity[2]*velocity[2];
    if(speed>Epsilon){
      float length=(float)System.Math.Sqrt(speed);
      float horizontal=previous[0]*previous[0]+previous[1]*previous[1]+previous[2]*previous[2];
      // A velocity that is already slow with a near-zero previous vector snaps both vectors to
      // zero.
      if(horizontal<=Epsilon&&length<=StopSpeed){for(int i=0;i<4;i++)velocity[i]=previous[i]=0;return;}
      // The drop points against the velocity with a length of delta times Deceleration. With a
      // velocity of (1,0,0) and a delta of 1, the velocity becomes about 0.9346.
      float amount=(delta*Deceleration)*-1f;
      var drop=new float[4];
      for(int i=0;i<3;i++)drop[i]=(velocity[i]/length)*amount;
      float dropSpeed=drop[0]*drop[0]+drop[1]*drop[1]+drop[2]*drop[2];
      // If one step would overshoot zero, both vectors are zeroed. For example, with a speed of
      // 0.05 and a delta of 1, 0.0025 is less than about 0.00428.
      if(speed<dropSpeed){for(int i=0;i<4;i++)velocity[i]=previous[i]=0;return;}
      for(int i=0;i<4;i++){velocity[i]+=drop[i];previous[i]=velocity[i];}
    }else for(int i=0;i<4;i++)previous[i]=velocity[i];
  }
  /// <summary>
  /// Runs 510 rows through Advance and tracks the largest absolute error over all eight outputs. A
  /// NaN or any error above 5e-6 throws. On success it writes a JSON summary, and the
  /// playable_evidence folder must already exist for that write.
  /// </summary>
  public static void Verify(string root){
    string path=Path.Combine(root,"original_friction_reference.bin");
    float maximum=0;int count;string codeHash;
    using(var r=new BinaryReader(File.OpenRead(path))){
      if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWFRC001")throw new InvalidDataException("Original friction table magic");
      // The 32 bytes are written as 64 lowercase hex characters.
      count=r.ReadInt32();codeHash=System.BitConverter.ToString(r.ReadBytes(32)).Replace("-","").ToLowerInvariant();
      if(count!=510)throw new InvalidDataException("Original friction case count");
      for(int row=0;row<count;row++){
        var v=new float[4];var p=new float[4];
        // Only three components of each vector are read, so the fourth expected values are
        // compared against results that started at zero.
        for(int i=0;i<3;i++)v[i]=r.ReadSingle();for(int i=0;i<3;i++)p[i]=r.ReadSingle();
        float delta=r.ReadSingle();
        Advance(v,p,delta);
        for(int i=0;i<4;i++)maximum=System.Math.Max(maximum,System.Math.Abs(v[i]-r.ReadSingle()));
        for(int i=0;i<4;i++)maximum=System.Math.Max(maximum,System.Math.Abs(p[i]-r.ReadSingle()));
      }
      if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Original friction trailing bytes");
    }
    if(float.IsNaN(maximum)||maximum>5e-06f)throw new InvalidDataException("Original friction mismatch "+maximum.ToString());
    File.WriteAllText(Path.Combine(root,"playable_evidence/original_friction_check.json"),"{\"passed\":true,\"actual_RoR2\":true,\"native_cases\":"+count+",\"max_error\":"+maximum.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+",\"original_code_sha256\":\""+codeHash+"\",\"native_EXVS_launched\":false}");
  }
  [System.Serializable]public class Case{public float[] vector,previous,expected,expectedPrevious;public float delta;}
  [System.Serializable]public class Reference{public Case[] rows;public string originalCodeSHA256;}
}
}
