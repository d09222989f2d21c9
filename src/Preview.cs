/*
 * Starts a preview component from the mod loader and defines the serializable settings and
 * evidence records plus the plain skeleton and animation containers the preview uses. PreLaunch
 * builds the mod's folder path under a Mods directory beside the game data folder, creates a
 * persistent GameObject, and hands that path to a Preview component. Settings carries input paths
 * and capture options with defaults; RuntimeEvidence, MeshEvidence and CaptureEvidence gather
 * counts, hashes, flags and fixed scope text. Node, Skin, Track, Clip and MatrixSample hold
 * hierarchy, skinning, animation and matrix data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2.Modding;
using EvsaVel.OriginalEffects;

namespace EvsaVel.Stage3Preview {
    public static class Entry {
        /// <summary>
        /// Receives the loader's Mod and derives the mod folder from Application.dataPath's parent.
        /// A dataPath of Game/X_Data gives Game/Mods/&lt;identifier&gt;.
        /// </summary>
        public static void PreLaunch(Mod mod) {
            string directory = Path.Combine(Path.GetDirectoryName(
                UnityEngine.Application.dataPath), "Mods", mod.identifier);
            GameObject host = new GameObject(
                "EvsaVel Stage3 original asset validation");
            // Keeps the host and its Preview alive across scene loads, since it is created before
            // any scene is entered.
            UnityEngine.Object.DontDestroyOnLoad(host);
            // Initialize runs before the log line, so a failure there is thrown before the entry
            // message is written.
            host.AddComponent<Preview>().Initialize(directory);
            UnityEngine.Debug.Log("[EvsaVel.Stage3] PreLaunch entered: " +
                directory);
        }
    }

    /// <summary>
    /// Defaults apply to any field a loaded settings object leaves unset; the path fields other
    /// than dataPath default to null.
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
        /// <summary>
        /// Output image size and startup delay in seconds default to 1024 and 8.
        /// </summary>
        public int imageSize = 1024;
        public float startupDelaySeconds = 8f;
        public bool captureAllClips;
        public bool captureMaskPairOnly;
        public bool replayAllFrames;
        public string outputDirectory;
    }

    [Serializable] public class MeshEvidence {
        public string name;
        public int vertices;
        public int indices;
        public int attributes;
        public int joints;
        public bool defaultVisible;
    }

    [Serializable] public class CaptureEvidence {
        public string animation;
        public float time;
        public float nativeFrame;
        /// <summary>
        /// Tells whether nativeFrame holds a value, since a float field cannot mark its own
        /// absence.
        /// </summary>
        public bool nativeFrameSpecified;
        public string file;
        public string vertexDump;
        public string directionDump;
        public int vertices;
        /// <summary>
        /// Float array; its length is not fixed by this type.
        /// </summary>
        public float[] bounds;
        public bool maskVisible;
    }

    [Serializable] public class RuntimeEvidence {
        public string unityVersion;
        public string graphicsDevice;
        public string shader;
        /// <summary>
        /// Fixed descriptive text carried into every evidence record unchanged unless code
        /// overwrites it.
        /// </summary>
        public string nativeBodyMatrixScope =
            "Optional original body78 root-relative matrices at exact cached times; original root-to-actor schedule and child weapon pose export fidelity remain separate.";
        public string scope =
            "Existing corrected original GLB transported exactly. Original hierarchy, mesh attributes, skin weights, inverse binds, embedded PNGs and85baked clips are loaded. CPU matrix skinning renders in RoR2 Unity. Native-vs-export near-unit-Q difference, original shader equivalence, original scene scheduling and fullStage3 acceptance remain open.";
        public string payloadSHA256;
        public string previewAssemblySHA256;
        public string error;
        public int nodes;
        public int skins;
        public int skinJoints;
        public int meshes;
        public int vertices;
        public int indices;
        public int animations;
        public int textures;
        /// <summary>
        /// Lists start empty rather than null, so entries can be added without a null check.
        /// </summary>
        public List<MeshEvidence> meshDetails =
            new List<MeshEvidence>();
        public List<CaptureEvidence> captures =
            new List<CaptureEvidence>();
        public string extraDirectionScope =
            "Original BINORMAL0/BINORMAL1/TANGENT1 stored as Vector3 in Unity UV channels4/5/6. Weighted linear CPU skin transform and handedness conversion preserve lengths; original shader consumption is not verified.";
        /// <summary>
        /// Progress flags all start false and are set only when the matching step is reached.
        /// </summary>
        public bool entered;
        public bool assetLoaded;
        public bool cpuSkinningFinite;
        public bool renderReadbackCompleted;
        public bool stage3Complete;
        public bool nativeQuaternionExportDifferenceResolved;
        public bool originalShaderFidelityVerified;
        public bool sourceGameComparisonVerified;
        public string controlledRootScope =
            "Native blended body/root input fixture; runtime root controller computes actor motion. Original gameplay event timing, portable pose blending, full scene/physics and child-local pose fidelity remain open.";
        public string controlledRootPayloadSHA256;
        public string controlledRootReadbackFile;
        public bool continuousPartsMeshCompleted;
        public string continuousPartsScope;
        public bool portableFullSceneCompleted;
        public int portableFullSceneSteps;
        public int portableFullSceneScenarios;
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
        public int portableUnifiedSteps;
        public int portableUnifiedScenarios;
        public int portableUnifiedClockPoseSamples;
        public string portableUnifiedInputSHA256;
        public bool portableRelativeClockCompleted;
        public int portableRelativeClockSteps;
        public int portableRelativeClockScenarios;
        public string portableRelativeClockInputSHA256;
        public bool portableClockCompleted;
        public int portableClockEasingCases;
        public int portableClockPoolSteps;
        public int portableClockPoseSteps;
        public string portableClockInputSHA256;
        public string portableClockScope;
        public bool portablePoseSamplingCompleted;
        public bool portablePoseFinalConstraintOrMeshAcceptance;
        public int portablePoseCases;
        public int portablePoseClips;
        public string portablePoseInputSHA256;
        public string portablePoseScope;
        public bool nativeBodyMatrixSidecarLoaded;
        public string nativeBodyMatrixSHA256;
        public string[] shaderProperties;
        public bool metallicRoughnessChannelsAdapted;
        public bool normalAndDataTexturesLinear;
        public bool previewLightingIsolated;
        public bool maskReferenceAdjacent;
        public int maximumOtherSceneLightsExcluded;
        public bool sequentialNativeFrameReplayCompleted;
        public bool meshVertexGetterReadbackUsed;
        public bool extraDirectionMeshGetterReadbackUsed;
        public int sequentialNativeFrameCount;
        public string sequentialReadbackFile;
        public string sequentialGPUReadbackFile;
        public int sequentialGPUImageSize;
        public string sequentialScope =
            "Every cached original frame presented in sequence and actual Mesh.vertices read back. Animation-frame stepping is explicit; wall-clock60Hz, original action-trigger/blend/pause policies and full scene scheduling are not proved by sequential playback alone.";
        public bool controlledRootReplayCompleted;
        public int controlledRootTicks;
    }

    /// <summary>
    /// A hierarchy node: parent is an index, restT, restQ and restS are the rest transform, t, q
    /// and s the current one, and world the resulting matrix.
    /// </summary>
    class Node {
        public string name;
        public int parent;
        public Vector3 restT, restS, t, s;
        public Quaternion restQ, q;
        public Matrix4x4 world;
    }
    /// <summary>
    /// joints and inverse are parallel arrays, one inverse matrix per joint.
    /// </summary>
    class Skin {
        public string name; public int[] joints; public Matrix4x4[] inverse;
    }
    /// <summary>
    /// A keyed track: times holds the key times and values the samples for the node and path given
    /// by its integer fields.
    /// </summary>
    class Track {
        public int node, path, width; public float[] times, values;
    }
    class Clip {
        public string name; public Track[] tracks; public float duration;
    }
    /// <summary>
    /// One cached frame number paired with an array of body matrices.
    /// </summary>
    class MatrixSample {
        public float frame; public Matrix4x4[] body;
    }
}
