/*
 * Loads a binary preview asset into Unity objects, skins it on the CPU for each sampled pose, and
 * renders an isolated snapshot of it. LoadAsset reads one fixed-order stream: header, nodes,
 * images, materials, skins, parts, clips. It rejects leftover bytes, builds meshes and renderers
 * under displayRoot, and records counts and hashes in the evidence record. Pose resets nodes to
 * rest and samples clip tracks. It then runs the local adjustment hooks and composes world
 * matrices in index order. It may override body nodes from the native matrix sidecar before
 * SkinMeshes rewrites every vertex. SetUpCamera must run before FrameCamera and ReadRenderedImage,
 * which changes global render settings only for the duration of one render.
 */
using System; using System.IO; using System.Text; using System.Collections; using System.Collections.Generic; using System.Security.Cryptography;
using UnityEngine; using UnityEngine.Rendering; using UnityEngine.UI;
namespace EvsaVel.Stage3Preview {
public sealed partial class Preview : MonoBehaviour {
    void LoadAsset() {
        // The hash covers the raw file bytes before any parsing, written as lowercase hex with the
        // dashes removed.
        byte[] raw=File.ReadAllBytes(Path.Combine(root,settings.dataPath));
        using (var sha=SHA256.Create()) evidence.payloadSHA256=BitConverter.ToString(sha.ComputeHash(raw)).Replace("-","").ToLowerInvariant();
        displayRoot=new GameObject("Original EvsaVel").transform; displayRoot.SetParent(transform,false);
        using (var r=new BinaryReader(new MemoryStream(raw),Encoding.UTF8)) {
            // The header is 8 ASCII magic bytes followed by an int32 version that must be 1.
            // BinaryReader reads little-endian numbers and length-prefixed UTF-8 strings.
            if (Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEW3PV1"||r.ReadInt32()!=1) throw new InvalidDataException("Preview format");
            nodes=new Node[r.ReadInt32()];
            // Each node holds a name, a parent index and rest translation, rotation and scale. The
            // parent must have a lower index, or be negative for a root, so a single forward pass
            // in Pose always finds the parent's world matrix already built. For example, node 3
            // with parent 5 throws here.
            for(int i=0;i<nodes.Length;i++){Node n=new Node();n.name=r.ReadString();n.parent=r.ReadInt32();n.restT=ReadV3(r);n.restQ=ReadQ(r);n.restS=ReadV3(r);if(n.parent>=i)throw new InvalidDataException("Non-topological original hierarchy");nodes[i]=n;}
            // Images are decoded as sRGB RGBA32, and LoadImage resizes the 2x2 placeholder. The
            // raw PNG bytes are kept so LinearImage can decode the same data again as linear.
            images=new Texture2D[r.ReadInt32()];imageBytes=new byte[images.Length][];for(int i=0;i<images.Length;i++){var b=r.ReadBytes(r.ReadInt32());imageBytes[i]=b;var t=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(t,b,false))throw new InvalidDataException("Original PNG decode");t.name="OriginalPNG_"+i;t.wrapMode=TextureWrapMode.Repeat;images[i]=t;}
            var sh=DraratixShaders.ModelShader;
            evidence.shader=sh.name;
            evidence.shaderProperties=new string[sh.GetPropertyCount()];for(int i=0;i<evidence.shaderProperties.Length;i++)evidence.shaderProperties[i]=sh.GetPropertyName(i);
            materials=new Material[r.ReadInt32()];
            // Record layout: name, RGBA color, metallic, roughness, emissive RGB, then five image
            // indices used below as base, normal, metallic-roughness, occlusion and emissive, then
            // a double-sided flag. A negative index means the slot is unused.
            for(int i=0;i<materials.Length;i++){var m=DraratixShaders.ModelMaterial();m.name=r.ReadString();var color=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());float metal=r.ReadSingle(),rough=r.ReadSingle();Vector3 emissive=ReadV3(r);int bi=r.ReadInt32(),ni=r.ReadInt32(),mi=r.ReadInt32(),oi=r.ReadInt32(),ei=r.ReadInt32();var ais=r.ReadBoolean();
                if(m.HasProperty("_Color"))m.SetColor("_Color",color);
                if(bi>=0)m.mainTexture=images[bi];
                if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metal);
                // Smoothness is the inverse of roughness, so roughness 0.3 becomes 0.7. It is
                // written under both property names because the shader may expose either one.
                if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",1f-rough);
                if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",1f-rough);
                // Normal maps take the linear decode, so their vectors are not altered by sRGB
                // conversion.
                if(ni>=0){if(m.HasProperty("_BumpMap"))m.SetTexture("_BumpMap",LinearImage(ni));if(m.HasProperty("_NormalTex"))m.SetTexture("_NormalTex",LinearImage(ni));m.EnableKeyword("_NORMALMAP");}
                if(oi>=0&&m.HasProperty("_OcclusionMap"))m.SetTexture("_OcclusionMap",LinearImage(oi));
                if(ei>=0){if(m.HasProperty("_EmissionMap"))m.SetTexture("_EmissionMap",images[ei]);if(m.HasProperty("_EmTex"))m.SetTexture("_EmTex",images[ei]);var ec=new Color(emissive.x,emissive.y,emissive.z,1f);if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",ec);if(m.HasProperty("_EmColor"))m.SetColor("_EmColor",ec);m.EnableKeyword("_EMISSION");}
                // In Unity's CullMode a value of 0 means Off, so double-sided materials draw back
                // faces.
                if(ais&&m.HasProperty("_Cull"))m.SetInt("_Cull",0);
                if(mi>=0&&m.HasProperty("_MetallicGlossMap")){
                    // The source keeps metallic in blue and roughness in green. Red becomes blue
                    // scaled by metal, and alpha becomes smoothness. For example, b=200 with metal
                    // 0.5 gives R=100, and g=128 with rough 1 gives A=127. The new texture is
                    // linear, and the gloss scale is 1 because alpha already holds the final
                    // smoothness.
                    Texture2D source=LinearImage(mi);Color32[] p=source.GetPixels32();for(int j=0;j<p.Length;j++){Color32 q=p[j];p[j]=new Color32((byte)Mathf.RoundToInt(q.b*metal),0,0,(byte)Mathf.RoundToInt(255-q.g*rough));}Texture2D unity=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false,true);unity.SetPixels32(p);unity.Apply();m.SetTexture("_MetallicGlossMap",unity);if(m.HasProperty("_GlossMapScale"))m.SetFloat("_GlossMapScale",1f);m.EnableKeyword("_METALLICGLOSSMAP");
                }
                materials[i]=m;
            }
            // Each skin lists its joint node indices first, then one inverse bind matrix per joint
            // in the same order. evidence.skinJoints adds up the joints of every skin.
            skins=new Skin[r.ReadInt32()];foreach(int i in Range(skins.Length)){Skin s=new Skin();s.name=r.ReadString();s.joints=new int[r.ReadInt32()];s.inverse=new Matrix4x4[s.joints.Length];for(int j=0;j<s.joints.Length;j++)s.joints[j]=r.ReadInt32();for(int j=0;j<s.joints.Length;j++)s.inverse[j]=ReadMatrix(r);skins[i]=s;evidence.skinJoints+=s.joints.Length;}
            parts=new Part[r.ReadInt32()];
            for(int p=0;p<parts.Length;p++){
                Part part=new Part();part.name=r.ReadString();part.node=r.ReadInt32();part.skin=r.ReadInt32();part.visible=r.ReadBoolean();
                // Each attribute stores a name, a width (floats per vertex) and a vertex count,
                // followed by width times count floats.
                int attrs=r.ReadInt32();for(int a=0;a<attrs;a++){string name=r.ReadString();var d=new AttributeData();d.width=r.ReadInt32();d.count=r.ReadInt32();d.values=ReadFloats(r,d.width*d.count);part.attributes.Add(name,d);}
                // Each submesh stores a material index, an index count and that many indices.
                // total counts indices across all submeshes for the evidence record.
                int subs=r.ReadInt32();part.indices=new int[subs][];part.materials=new int[subs];int total=0;for(int s=0;s<subs;s++){part.materials[s]=r.ReadInt32();part.indices[s]=new int[r.ReadInt32()];for(int i=0;i<part.indices[s].Length;i++)part.indices[s][i]=r.ReadInt32();total+=part.indices[s].Length;}
                // POSITION is required, and its count sets the vertex count for every output
                // buffer of this part.
                int vc=part.attributes["POSITION"].count;part.output=new Vector3[vc];part.normals=new Vector3[vc];part.tangents=new Vector4[vc];
                part.extraDirections=new AttributeData[DirectionAttributes.Length];part.directionOutput=new List<Vector3>[DirectionAttributes.Length];
                // Every entry in DirectionAttributes must be present with width 3 and one value
                // per vertex, otherwise loading stops.
                for(int d=0;d<DirectionAttributes.Length;d++){AttributeData source;if(!part.attributes.TryGetValue(DirectionAttributes[d],out source)||source.width!=3||source.count!=vc)throw new InvalidDataException("Missing or malformed original direction "+DirectionAttributes[d]);part.extraDirections[d]=source;part.directionOutput[d]=new List<Vector3>(new Vector3[vc]);}
                // 32-bit indices allow more than 65535 vertices. MarkDynamic suits a mesh whose
                // vertices are rewritten on every pose.
                part.mesh=new Mesh();part.mesh.name=part.name+"_original_geometry";part.mesh.indexFormat=IndexFormat.UInt32;part.mesh.MarkDynamic();part.mesh.vertices=new Vector3[vc];
                if(part.attributes.ContainsKey("TEXCOORD_0"))part.mesh.uv=UV(part.attributes["TEXCOORD_0"]);
                if(part.attributes.ContainsKey("TEXCOORD_1"))part.mesh.uv2=UV(part.attributes["TEXCOORD_1"]);
                // The second and third index of each triangle are swapped on a copy, so (0,1,2)
                // becomes (0,2,1). This reverses winding to match the Z negation in SkinMeshes,
                // and part.indices stays in its stored order.
                part.mesh.subMeshCount=subs;for(int s=0;s<subs;s++){var ix=(int[])part.indices[s].Clone();for(int i=0;i<ix.Length;i+=3){int x=ix[i+1];ix[i+1]=ix[i+2];ix[i+2]=x;}part.mesh.SetTriangles(ix,s,false);}
                part.go=new GameObject(part.name);part.go.layer=PreviewLayer;part.go.transform.SetParent(displayRoot,false);part.go.AddComponent<MeshFilter>().sharedMesh=part.mesh;
                // Submesh s draws with materials[part.materials[s]]. Probes are off so scene
                // probes do not light the preview.
                var mr=part.go.AddComponent<MeshRenderer>();Material[] ms=new Material[subs];for(int s=0;s<subs;s++)ms[s]=materials[part.materials[s]];mr.sharedMaterials=ms;mr.lightProbeUsage=LightProbeUsage.Off;mr.reflectionProbeUsage=ReflectionProbeUsage.Off;
                parts[p]=part;evidence.vertices+=vc;evidence.indices+=total;evidence.meshDetails.Add(new MeshEvidence{name=part.name,vertices=vc,indices=total,attributes=attrs,joints=skins[part.skin].joints.Length,defaultVisible=part.visible});
            }
            clips=new Clip[r.ReadInt32()];
            for(int c=0;c<clips.Length;c++){Clip clip=new Clip();clip.name=r.ReadString();clip.tracks=new Track[r.ReadInt32()];
                // A track stores a node, a path (0 translation, 1 rotation, 2 scale in Pose), and
                // a width of 4 only for rotation. Then come n times and n*width values. Times must
                // be ascending because Pose binary-searches them, and the clip's duration is the
                // latest last key across its tracks.
                for(int t=0;t<clip.tracks.Length;t++){Track tr=new Track();tr.node=r.ReadInt32();tr.path=r.ReadInt32();tr.width=tr.path==1?4:3;int n=r.ReadInt32();tr.times=ReadFloats(r,n);tr.values=ReadFloats(r,n*tr.width);clip.duration=Mathf.Max(clip.duration,tr.times[n-1]);clip.tracks[t]=tr;}clips[c]=clip;}
            // Any bytes left after the clips mean the layout did not match, so the load is
            // rejected.
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unconsumed original asset bytes");
        }
        // The sidecar is read after the nodes because it checks its indices against nodes.Length.
        if(!string.IsNullOrEmpty(settings.nativeMatrixPath))LoadNativeMatrices();
        evidence.nodes=nodes.Length;evidence.skins=skins.Length;evidence.meshes=parts.Length;evidence.animations=clips.Length;evidence.textures=images.Length;
        // Fixed expected totals, one set per mode, must match exactly. A mismatch throws before
        // any loaded flag is set or evidence is saved.
        if(assistMode?evidence.vertices!=12853||evidence.skinJoints!=71||evidence.animations!=49:evidence.vertices!=11636||evidence.skinJoints!=90||evidence.animations!=85)throw new InvalidDataException("Original asset counts changed");
        evidence.metallicRoughnessChannelsAdapted=true;evidence.normalAndDataTexturesLinear=true;evidence.assetLoaded=true;SaveEvidence();Debug.Log("[EvsaVel.Stage3] ORIGINAL_ASSET_LOADED vertices="+evidence.vertices+" joints="+evidence.skinJoints+" clips="+clips.Length);
    }
    /// <summary>
    /// Results are cached by image index, so each data image is decoded as linear at most once and
    /// shared by every material that uses it.
    /// </summary>
    Texture2D LinearImage(int index){Texture2D t;if(linearImages.TryGetValue(index,out t))return t;
        // Only data slots are decoded as linear. All color maps remain sRGB.
        t=new Texture2D(2,2,TextureFormat.RGBA32,false,true);if(!ImageConversion.LoadImage(t,imageBytes[index],false))throw new InvalidDataException("Original data PNG decode");t.name="OriginalLinearPNG_"+index;t.wrapMode=TextureWrapMode.Repeat;linearImages.Add(index,t);return t;}
    static IEnumerable<int> Range(int n){for(int i=0;i<n;i++)yield return i;}
    /// <summary>
    /// Takes the first two floats of each width-sized stride and flips V to 1 minus v, so stored v
    /// 0.25 becomes 0.75.
    /// </summary>
    static Vector2[] UV(AttributeData a){Vector2[]r=new Vector2[a.count];for(int i=0;i<a.count;i++)r[i]=new Vector2(a.values[i*a.width],1-a.values[i*a.width+1]);return r;}
    /// <summary>
    /// Both read consecutive floats starting at the given offset, and Q reads them in x, y, z, w
    /// order.
    /// </summary>
    static Vector3 V3(float[]a,int at){return new Vector3(a[at],a[at+1],a[at+2]);}static Quaternion Q(float[]a,int at){return new Quaternion(a[at],a[at+1],a[at+2],a[at+3]);}
    /// <summary>
    /// The sidecar is hashed the same way as the main asset.
    /// </summary>
    void LoadNativeMatrices(){byte[]raw=File.ReadAllBytes(Path.Combine(root,settings.nativeMatrixPath));using(var sha=SHA256.Create())evidence.nativeBodyMatrixSHA256=BitConverter.ToString(sha.ComputeHash(raw)).Replace("-","").ToLowerInvariant();
        // The sidecar must list exactly 78 body node indices, and both they and the root parent
        // must be valid node indices.
        using(var r=new BinaryReader(new MemoryStream(raw),Encoding.UTF8)){if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWMX01"||r.ReadInt32()!=1)throw new InvalidDataException("Native matrix sidecar version");nativeRootParent=r.ReadInt32();nativeBodyNodes=new int[r.ReadInt32()];if(nativeBodyNodes.Length!=78||nativeRootParent<0||nativeRootParent>=nodes.Length)throw new InvalidDataException("Original body node count/root");for(int i=0;i<nativeBodyNodes.Length;i++){nativeBodyNodes[i]=r.ReadInt32();if(nativeBodyNodes[i]<0||nativeBodyNodes[i]>=nodes.Length)throw new InvalidDataException("Original body node index");}
            // Each clip name maps to samples, and each sample holds a frame number and 78 matrices
            // in the same order as nativeBodyNodes.
            int clips=r.ReadInt32();for(int c=0;c<clips;c++){string name=r.ReadString();var samples=new MatrixSample[r.ReadInt32()];for(int s=0;s<samples.Length;s++){var sm=new MatrixSample();sm.frame=r.ReadSingle();sm.body=new Matrix4x4[78];for(int j=0;j<78;j++)sm.body[j]=ReadMatrix(r);samples[s]=sm;}nativeMatrixClips.Add(name,samples);}
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unconsumed native matrix sidecar bytes");}
        evidence.nativeBodyMatrixSidecarLoaded=true;}
    /// <summary>
    /// A clip with no sidecar entry throws instead of falling back to track sampling.
    /// </summary>
    void ApplyNativeBodyMatrices(Clip clip,float time){MatrixSample[] samples;if(!nativeMatrixClips.TryGetValue(clip.name,out samples))throw new InvalidDataException("Missing native matrix clip "+clip.name);
        // Only an exact frame is accepted: time is scaled by 60 and must land within 0.0001 of a
        // stored frame. Time 0.5 matches frame 30, while 0.51 throws.
        MatrixSample before=Array.Find(samples,s=>Mathf.Abs(s.frame-time*60)<0.0001f);if(before==null)throw new InvalidDataException("No exact native matrix time; matrix interpolation is not an accepted source animation substitute");
        // Body matrices are relative to the root parent's world matrix, which was built by the
        // normal pass in Pose.
        bool[] assigned=new bool[nodes.Length];Matrix4x4 root=nodes[nativeRootParent].world;
        for(int i=0;i<nativeBodyNodes.Length;i++){int joint=nativeBodyNodes[i];nodes[joint].world=root*before.body[i];assigned[joint]=true;}        
        // Nodes not overridden are rebuilt in index order, so a child of an overridden body node
        // follows that node's new world matrix.
        for(int i=0;i<nodes.Length;i++)if(!assigned[i]){Node n=nodes[i];Matrix4x4 l=TRS(n.t,n.q,n.s);n.world=n.parent<0?l:nodes[n.parent].world*l;}
    }
    /// <summary>
    /// Builds rotation times scale, with each scale factor applied to its own column and
    /// translation in the last column. This matches Matrix4x4.TRS when the quaternion has unit
    /// length.
    /// </summary>
    static Matrix4x4 TRS(Vector3 t,Quaternion q,Vector3 s){float x=q.x,y=q.y,z=q.z,w=q.w;Matrix4x4 m=Matrix4x4.identity;
        m[0,0]=(1-2*y*y-2*z*z)*s.x;m[1,0]=(2*x*y+2*z*w)*s.x;m[2,0]=(2*x*z-2*y*w)*s.x;
        m[0,1]=(2*x*y-2*z*w)*s.y;m[1,1]=(1-2*x*x-2*z*z)*s.y;m[2,1]=(2*y*z+2*x*w)*s.y;
        m[0,2]=(2*x*z+2*y*w)*s.z;m[1,2]=(2*y*z-2*x*w)*s.z;m[2,2]=(1-2*x*x-2*y*y)*s.z;m[0,3]=t.x;m[1,3]=t.y;m[2,3]=t.z;return m;}
    void Pose(Clip clip,float time,bool mask){
        // Source animations start from neutral node state each sampled frame.
        foreach(var n in nodes){n.t=n.restT;n.q=n.restQ;n.s=n.restS;}
        foreach(var tr in clip.tracks){
            // A negative result is the complement of the insertion point. With times {0,1,2} and
            // time 1.5 it gives hi=2, lo=1 and f=0.5. Times past the end clamp to the last two
            // keys with f=1, and times before the start give lo=hi=0.
            int exact=Array.BinarySearch(tr.times,time);int hi,lo;
            if(exact>=0){lo=hi=exact;}else{hi=Math.Min(~exact,tr.times.Length-1);lo=Math.Max(0,hi-1);if(Mathf.Abs(tr.times[hi]-time) < 1e-6f) lo=hi;}
            float f=hi==lo?0:Mathf.Clamp01((time-tr.times[lo])/(tr.times[hi]-tr.times[lo]));Node n=nodes[tr.node];int a=lo*tr.width,b=hi*tr.width;
            // Path 0 writes translation, path 2 writes scale, and every other path writes
            // rotation.
            if(tr.path==0)n.t=Vector3.LerpUnclamped(V3(tr.values,a),V3(tr.values,b),f);
            else if(tr.path==2)n.s=Vector3.LerpUnclamped(V3(tr.values,a),V3(tr.values,b),f);
            else n.q=lo==hi?Q(tr.values,a):Quaternion.SlerpUnclamped(Q(tr.values,a),Q(tr.values,b),f);
        }
        // These hooks run after track sampling and before world composition, so any change they
        // make to local values is included in the matrices built next.
        ApplyNativeSourceTransition();ApplyPilotAimLocals();BlendMainCancelLocals();ApplySourceWeaponParts();ApplyAssistAttachmentLocals();
        for(int i=0;i<nodes.Length;i++){Node n=nodes[i];Matrix4x4 l=TRS(n.t,n.q,n.s);n.world=n.parent<0?l:nodes[n.parent].world*l;}
        // The && short-circuits. ApplyPilotAimConstraints runs only if ApplyDeathConstraints
        // returns false, and the sidecar override runs only if both return false.
        if(!ApplyDeathConstraints()&&!ApplyPilotAimConstraints()&&evidence.nativeBodyMatrixSidecarLoaded)ApplyNativeBodyMatrices(clip,time);
        SkinMeshes(mask);
    }
    void SkinMeshes(bool mask){
        if(PilotReady&&FastPilotSkinning){SkinPilotMeshes(mask);return;}
        foreach(var p in parts){
            // A hidden part is still shown when mask is true. Each palette entry is the joint's
            // world matrix times its inverse bind matrix.
            p.go.SetActive(p.visible||mask);Skin s=skins[p.skin];Matrix4x4[] m=new Matrix4x4[s.joints.Length];
            for(int i=0;i<m.Length;i++)m[i]=nodes[s.joints[i]].world*s.inverse[i];
            var pos=p.attributes["POSITION"];var nor=p.attributes["NORMAL"];var ji=p.attributes["JOINTS_0"];var wt=p.attributes["WEIGHTS_0"];AttributeData tan=null;p.attributes.TryGetValue("TANGENT",out tan);
            for(int v=0;v<pos.count;v++){
                Vector3 P=V3(pos.values,v*pos.width),N=V3(nor.values,v*nor.width),PN=Vector3.zero,NN=Vector3.zero,TN=Vector3.zero;
                // Up to four influences per vertex are used, and zero weights are skipped. Joint
                // indices are stored as floats and index this skin's palette, not the node array.
                for(int k=0;k<4;k++){float w=wt.values[v*wt.width+k];if(w==0)continue;int j=(int)ji.values[v*ji.width+k];Matrix4x4 M=m[j];PN+=M.MultiplyPoint3x4(P)*w;NN+=M.MultiplyVector(N)*w;if(tan!=null)TN+=M.MultiplyVector(V3(tan.values,v*tan.width))*w;}
                if(float.IsNaN(PN.x)||float.IsInfinity(PN.x)||float.IsNaN(PN.y)||float.IsInfinity(PN.y)||float.IsNaN(PN.z)||float.IsInfinity(PN.z))throw new InvalidDataException("Nonfinite original skin output");
                // Negating Z mirrors the result into Unity's handedness, and the tangent's w sign
                // is flipped to match. Without tangent data, w defaults to 1.
                p.output[v]=new Vector3(PN.x,PN.y,-PN.z);NN.Normalize();p.normals[v]=new Vector3(NN.x,NN.y,-NN.z);TN.Normalize();p.tangents[v]=new Vector4(TN.x,TN.y,-TN.z,tan==null?1:-tan.values[v*tan.width+3]);
                for(int d=0;d<DirectionAttributes.Length;d++){
                    // Extra directions are skinned as vectors (no translation) and are not
                    // normalized, so their length scales with the joint transforms.
                    Vector3 D=V3(p.extraDirections[d].values,v*3),DN=Vector3.zero;
                    for(int k=0;k<4;k++){float w=wt.values[v*wt.width+k];if(w==0)continue;int j=(int)ji.values[v*ji.width+k];DN+=m[j].MultiplyVector(D)*w;}
                    if(!Finite(DN))throw new InvalidDataException("Nonfinite original extra direction");
                    p.directionOutput[d][v]=new Vector3(DN.x,DN.y,-DN.z);
                }
            }
            p.mesh.vertices=p.output;p.mesh.normals=p.normals;if(tan!=null)p.mesh.tangents=p.tangents;p.mesh.RecalculateBounds();
            // DirectionChannels is indexed in parallel with DirectionAttributes, so each skinned
            // direction is uploaded as a UV channel.
            for(int d=0;d<DirectionChannels.Length;d++)p.mesh.SetUVs(DirectionChannels[d],p.directionOutput[d]);
        }
        evidence.cpuSkinningFinite=true;
    }
    void SetUpCamera(){
        // The camera stays disabled and draws only when ReadRenderedImage calls Render.
        var cameraRoot=new GameObject("Stage3 isolated render camera");cameraRoot.transform.SetParent(transform,false);camera=cameraRoot.AddComponent<Camera>();camera.enabled=false;
        camera.renderingPath=RenderingPath.Forward;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.12f,.14f,.17f,1);camera.cullingMask=1<<PreviewLayer;camera.nearClipPlane=.01f;camera.farClipPlane=1000;camera.orthographic=true;
        var lightRoot=new GameObject("Stage3 preview light");lightRoot.transform.SetParent(transform,false);keyLight=lightRoot.AddComponent<Light>();keyLight.type=LightType.Directional;keyLight.intensity=1.4f;keyLight.cullingMask=1<<PreviewLayer;keyLight.transform.rotation=Quaternion.Euler(35,145,0);
    }
    Bounds FrameCamera(out int vertices){
        Bounds b=new Bounds();bool first=true;vertices=0;
        // Bounds cover only active parts. If no part is active, b stays a zero-size box at the
        // origin.
        foreach(var p in parts)if(p.go.activeSelf){if(first){b=p.mesh.bounds;first=false;}else b.Encapsulate(p.mesh.bounds);vertices+=p.output.Length;}
        // size is the largest extent. For size 2 the orthographic half-height is 1.34, the camera
        // sits 6 units away along a fixed diagonal, and the far plane is 30.
        float size=Mathf.Max(b.size.y,Mathf.Max(b.size.x,b.size.z));camera.orthographicSize=size*.67f;camera.transform.position=b.center+new Vector3(1.1f,.35f,-2f).normalized*size*3f;camera.transform.LookAt(b.center);camera.farClipPlane=size*10+10;return b;
    }
    void ReadRenderedImage(Texture2D image,RenderTexture target){var old=RenderTexture.active;var oldTarget=camera.targetTexture;camera.targetTexture=target;
        // Isolate native-object fidelity from scene/skybox/fog lighting. The complete source textures remain unmodified.
        var oldList=new List<Light>();var oldMask=new List<int>();var oldAmbient=RenderSettings.ambientMode;var oldColor=RenderSettings.ambientLight;var oldProbe=RenderSettings.ambientProbe;var oldReflection=RenderSettings.reflectionIntensity;var oldFog=RenderSettings.fog;var oldSun=RenderSettings.sun;
        // Every light mask and render setting changed in this block is restored in the finally
        // clause, even if rendering throws. Lights destroyed in the meantime are skipped.
        try{
            // Other lights that reach the preview layer lose that layer bit, so only keyLight
            // lights the model. Their masks are saved for restoring.
            foreach(var l in UnityEngine.Object.FindObjectsOfType<Light>()){if(l==keyLight||(l.cullingMask&(1<<PreviewLayer))==0)continue;oldList.Add(l);oldMask.Add(l.cullingMask);l.cullingMask&=~(1<<PreviewLayer);}
            evidence.maximumOtherSceneLightsExcluded=Math.Max(evidence.maximumOtherSceneLightsExcluded,oldList.Count);
            // Fog is off and ambient light is a flat mid-grey, so scene settings do not tint the
            // snapshot.
            RenderSettings.fog=false;RenderSettings.sun=keyLight;RenderSettings.ambientMode=AmbientMode.Flat;RenderSettings.ambientLight=new Color(.40f,.40f,.40f,1);
            var white=new Color(.40f,.40f,.40f,1);var probe=new SphericalHarmonicsL2();probe.AddAmbientLight(white);RenderSettings.ambientProbe=probe;RenderSettings.reflectionIntensity=0;
            keyLight.enabled=true;keyLight.color=Color.white;keyLight.intensity=1.4f;keyLight.transform.rotation=Quaternion.Euler(35,-35,0);
            // ReadPixels copies from RenderTexture.active, so target is made active first. The
            // image must fit within target.
            camera.Render();evidence.previewLightingIsolated=true;RenderTexture.active=target;image.ReadPixels(new Rect(0,0,image.width,image.height),0,0);image.Apply();
        } finally { for(int i=0;i<oldList.Count;i++)if(oldList[i]!=null)oldList[i].cullingMask=oldMask[i];RenderSettings.fog=oldFog;RenderSettings.sun=oldSun;RenderSettings.ambientMode=oldAmbient;RenderSettings.ambientLight=oldColor;RenderSettings.ambientProbe=oldProbe;RenderSettings.reflectionIntensity=oldReflection;RenderTexture.active=old;camera.targetTexture=oldTarget;}
    }
}
}
