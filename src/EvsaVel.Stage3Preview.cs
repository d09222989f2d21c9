/*
 * Creates, at mod pre-launch, a Unity object that survives scene loads and hands the mod's folder
 * to a Preview component. It also declares the serializable settings and evidence records, plus
 * plain data holders for nodes, skins, clips, matrix samples, control samples and mesh parts.
 * Settings holds input paths and switches, and most of them start unset. RuntimeEvidence gathers
 * flags, counts, hashes and fixed scope notes into one report object. OriginalRootMotion reduces
 * each incoming root matrix to a yaw-and-translation pose and accumulates the step between poses
 * into a world matrix. Its binding check can clear the previous pose so that the next step starts
 * again from identity.
 */
using System;
using System.IO;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Modding;
using UnityEngine;
using EvsaVel.OriginalEffects;

namespace EvsaVel.Stage3Preview {
  public static class Entry {
    /// <summary>
    /// The folder is the parent of Application.dataPath joined with "Mods" and the mod identifier.
    /// The host is marked DontDestroyOnLoad before the component is added, so the Preview outlives
    /// scene changes. Initialize receives the folder before the log line is written.
    /// </summary>
    public static void PreLaunch(Mod mod) {
      var dir = Path.Combine(Path.GetDirectoryName(Application.dataPath), "Mods", mod.identifier);
      var go = new GameObject("EvsaVel Stage3 original asset validation");
      UnityEngine.Object.DontDestroyOnLoad(go);
      go.AddComponent<Preview>().Initialize(dir);
      Debug.Log("[EvsaVel.Stage3] PreLaunch entered: " + dir);
    }
  }

  /// <summary>
  /// Only dataPath, startupDelaySeconds (8) and imageSize (1024) have defaults. Every other path
  /// starts null and every switch starts false, so readers must handle those unset values.
  /// </summary>
  [Serializable] public class Settings {
    public string dataPath = "stage3_preview.bin";
    public string nativeMatrixPath;
    public string nativeControlPath;
    public string portablePosePath;
    public string portableClockPath;
    public string portableRelativeClockPath;
    public string portableUnifiedPath;
    public string portableDirectionPath;
    public string portableFullScenePath;
    public float startupDelaySeconds = 8f;
    public int imageSize = 1024;
    public bool captureAllClips;
    public bool captureMaskPairOnly;
    public bool replayAllFrames;
    public string outputDirectory;
    public Settings() { }
  }
  [Serializable] public class MeshEvidence {
    public string name; public int vertices, indices, attributes, joints; public bool defaultVisible;
    public MeshEvidence() { }
  }
  [Serializable] public class CaptureEvidence {
    public string animation; public float time, nativeFrame; public string file, vertexDump, directionDump; public bool maskVisible;
    public bool nativeFrameSpecified; public int vertices; public float[] bounds;
    public CaptureEvidence() { }
  }
  /// <summary>
  /// A flat report. meshDetails and captures start as empty lists, so entries can be added without
  /// a null check. The scope strings are fixed text that travels with the results.
  /// </summary>
  [Serializable] public class RuntimeEvidence {
    public bool entered, assetLoaded, cpuSkinningFinite, renderReadbackCompleted, stage3Complete;
    public string unityVersion, graphicsDevice, shader, payloadSHA256, previewAssemblySHA256;
    public int nodes, skins, skinJoints, meshes, vertices, indices, animations, textures;
    public List<MeshEvidence> meshDetails = new List<MeshEvidence>();
    public List<CaptureEvidence> captures = new List<CaptureEvidence>();
    public string error;
    public bool nativeBodyMatrixSidecarLoaded; public string nativeBodyMatrixSHA256;
    public string nativeBodyMatrixScope = "Optional original body78 root-relative matrices at exact cached times; original root-to-actor schedule and child weapon pose export fidelity remain separate.";
    public string scope = "Existing corrected original GLB transported exactly. Original hierarchy, mesh attributes, skin weights, inverse binds, embedded PNGs and85baked clips are loaded. CPU matrix skinning renders in RoR2 Unity. Native-vs-export near-unit-Q difference, original shader equivalence, original scene scheduling and fullStage3 acceptance remain open.";
    public string[] shaderProperties;
    public bool metallicRoughnessChannelsAdapted, normalAndDataTexturesLinear;
    public bool previewLightingIsolated;
    public bool maskReferenceAdjacent;
    public int maximumOtherSceneLightsExcluded;
    public bool sequentialNativeFrameReplayCompleted;
    public int sequentialNativeFrameCount;
    public string sequentialReadbackFile;
    public string sequentialGPUReadbackFile;
    public int sequentialGPUImageSize;
    public bool meshVertexGetterReadbackUsed;
    public bool extraDirectionMeshGetterReadbackUsed;
    public string sequentialScope = "Every cached original frame presented in sequence and actual Mesh.vertices read back. Animation-frame stepping is explicit; wall-clock60Hz, original action-trigger/blend/pause policies and full scene scheduling are not proved by sequential playback alone.";
    public string extraDirectionScope = "Original BINORMAL0/BINORMAL1/TANGENT1 stored as Vector3 in Unity UV channels4/5/6. Weighted linear CPU skin transform and handedness conversion preserve lengths; original shader consumption is not verified.";
    public bool controlledRootReplayCompleted;
    public int controlledRootTicks;
    public string controlledRootPayloadSHA256;
    public string controlledRootReadbackFile;
    public string controlledRootScope = "Native blended body/root input fixture; runtime root controller computes actor motion. Original gameplay event timing, portable pose blending, full scene/physics and child-local pose fidelity remain open.";
    public bool continuousPartsMeshCompleted;
    public string continuousPartsScope;
    public bool portableFullSceneCompleted;
    public int portableFullSceneSteps, portableFullSceneScenarios;
    public string portableFullSceneInputSHA256;
    public bool portableMscTasksCompleted;
    public int portableMscTaskDriverSteps;
    public bool portableSceneMscCompleted;
    public int portableSceneMscCalls;
    public string portableSceneMscSHA256;
    public bool portableDirectionCompleted;
    public int portableDirectionCases;
    public string portableDirectionInputSHA256;
    public bool portableUnifiedCompleted;
    public int portableUnifiedSteps, portableUnifiedScenarios, portableUnifiedClockPoseSamples;
    public string portableUnifiedInputSHA256;
    public bool portableRelativeClockCompleted;
    public int portableRelativeClockSteps, portableRelativeClockScenarios;
    public string portableRelativeClockInputSHA256;
    public bool portableClockCompleted;
    public int portableClockEasingCases, portableClockPoolSteps, portableClockPoseSteps;
    public string portableClockInputSHA256, portableClockScope;
    public bool portablePoseSamplingCompleted;
    public bool portablePoseFinalConstraintOrMeshAcceptance;
    public int portablePoseCases, portablePoseClips;
    public string portablePoseInputSHA256, portablePoseScope;
    public bool nativeQuaternionExportDifferenceResolved;
    public bool originalShaderFidelityVerified, sourceGameComparisonVerified;
    public RuntimeEvidence() { }
  }

  /// <summary>
  /// These are field bags with no behaviour or checks. Whoever fills them must keep the array
  /// lengths and indices consistent.
  /// </summary>
  class Node { public string name; public int parent; public Vector3 restT,restS,t,s; public Quaternion restQ,q; public Matrix4x4 world; }
  class Skin { public string name; public int[] joints; public Matrix4x4[] inverse; }
  class Track { public int node,path; public float[] times,values; public int width; }
  class Clip { public string name; public Track[] tracks; public float duration; }
  class MatrixSample { public float frame; public Matrix4x4[] body; }
  /// <summary>
  /// Carries the same values that OriginalRootMotion takes: the model ids, scriptTag and
  /// rootSelector for the binding check, and root and paused for a step.
  /// </summary>
  class ControlSample {
    public int tick; public bool paused, hasBinding; public uint boundModel,currentPrimaryModel;
    public int scriptTag,rootSelector; public float animationDelta; public Matrix4x4 root;
    public Matrix4x4[] body;
  }
  /// <summary>
  /// World starts at identity and is only changed through Delta in Advance. Previous holds the last
  /// flattened pose, or identity after a reset.
  /// </summary>
  public sealed class OriginalRootMotion {
    public Matrix4x4 World = Matrix4x4.identity, Previous = Matrix4x4.identity, Delta = Matrix4x4.identity;
    /// <summary>
    /// Returns true and clears Previous only when the bound model is the current primary model and
    /// the selector derived from scriptTag equals rootSelector. For example, boundModel ==
    /// currentPrimaryModel with scriptTag 3 and rootSelector 1 resets the pose.
    /// </summary>
    public bool OnSourcePoseBound(uint boundModel, uint currentPrimaryModel, int scriptTag, int rootSelector) {
      // scriptTag 2 maps to selector 0, scriptTag 3 maps to 1, and any other tag maps to -1. A
      // rootSelector of -1 therefore also matches untagged calls.
      var pendingSelector = scriptTag == 2 ? 0 : scriptTag == 3 ? 1 : -1;
      var reset = boundModel == currentPrimaryModel && pendingSelector == rootSelector;
      // After a reset, the next Advance measures its step from identity, so the whole current pose
      // is applied to World once.
      if (reset) Previous = Matrix4x4.identity;
      return reset;
    }
    /// <summary>
    /// Steps must arrive in frame order, because each Delta is measured against the pose kept from
    /// the previous call.
    /// </summary>
    public void Advance(Matrix4x4 current, bool paused) {
      // Reads the yaw about Y from matrix entries [0,2] and [2,2] (Unity's [row,col]). For a pure
      // Y rotation these are sin and cos of the angle, so Atan2 recovers it.
      var angle = Math.Atan2(current[0,2], (double)current[2,2]);
      var c = (float)Math.Cos(angle); var s = (float)Math.Sin(angle);
      // Rebuilds a clean rotation about Y and drops any pitch, roll or scale carried by the input.
      var facing = Matrix4x4.identity; facing[0,0]=c; facing[0,2]=s; facing[2,0]=-s; facing[2,2]=c;
      // Keeps the input translation unchanged.
      facing[0,3]=current[0,3]; facing[1,3]=current[1,3]; facing[2,3]=current[2,3];
      // A paused frame contributes no motion at all.
      Delta = paused ? Matrix4x4.identity : (Previous.inverse * facing);
      // Previous is updated even while paused, so motion that happened during a pause is never
      // applied afterwards.
      Previous = facing;
      // Deltas are right-multiplied into World. Example: with Previous at identity and the input
      // translated to (1,0,2), Delta is that translation. If the next input is at (1,0,3), Delta
      // is a move of (0,0,1), and World ends at (1,0,3).
      World = World * Delta;
    }
  }
  /// <summary>
  /// Holds a flat values array with its width and count stored beside it. Nothing here checks that
  /// the three agree.
  /// </summary>
  class AttributeData { public int width, count; public float[] values; }
  /// <summary>
  /// Runtime state for one mesh. attributes starts empty; the arrays stay null until they are
  /// filled.
  /// </summary>
  class Part {
    public string name; public int node, skin; public bool visible;
    public Mesh mesh; public GameObject go; public int[][] indices; public int[] materials;
    public Vector3[] output, normals; public Vector4[] tangents;
    public AttributeData[] extraDirections;
    public List<Vector3>[] directionOutput;
    public Dictionary<string,AttributeData> attributes = new Dictionary<string,AttributeData>();
  }
}
