using System.Collections.Generic;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Recorded weak-reaction timelines: per case the globals listed in Globals for every frame,
    /// plus the end tick and bound pose. The hard-reaction timeline reads the same Globals columns.
    /// The table holds no case, so the timeline checks report their case counts as failed.
    /// </summary>
    public static class DraratixWeakReactionReference
    {
        public sealed class Case
        {
            public int status;
            public int direction;
            public bool air;
            public int[][] states;
            public int endTick;
            public uint pose;
        }
        public static readonly int[] Globals = new int[0];
        public static readonly Case[] Cases = new Case[0];
    }

    /// <summary>
    /// Original main-gun loop recording, one row per 60 Hz tick: start group, frame (shots from
    /// frame 14), clock seconds after the tick and loop binds on that tick, as DraratixMainPoseClock
    /// steps them. The table holds no row, so MainAxisSmoke reports nativePoseLoop false.
    /// </summary>
    public static class DraratixMainLoopReference
    {
        public static readonly float[][] Rows = new float[0][];
    }

    /// <summary>
    /// Source cut-in timing: each original_cutin_timeline.bin variant has 80 frames at 60 per
    /// second (DraratixAwakeningPresentation).
    /// </summary>
    public static class DraratixSourceCutins
    {
        public const int CutinFrames = 80;
    }

    /// <summary>
    /// Tags one missile muzzle found by MuzzleSmoke with its source index.
    /// </summary>
    public sealed class DraratixMuzzleIndicator : MonoBehaviour
    {
        public int SourceIndex;
    }

    /// <summary>
    /// Lighting checkpoints of the native GameObjectLighting on the body (added with the body's
    /// other components): CaptureCheck reports the body's enabled renderers and whether their
    /// shaders are supported.
    /// </summary>
    public sealed class DraratixSourceLightingCheckpoints : MonoBehaviour
    {
        public DraratixPilot.LightingCheck CaptureCheck()
        {
            var check = new DraratixPilot.LightingCheck();
            var shaders = new List<string>();
            check.allVariantsSupported = true;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || renderer.sharedMaterial == null) continue;
                check.litRenderers++;
                Shader shader = renderer.sharedMaterial.shader;
                if (shader == null || shaders.Contains(shader.name)) continue;
                shaders.Add(shader.name);
                check.allVariantsSupported &= shader.isSupported;
            }
            check.shaders = shaders.ToArray();
            check.variants = shaders.Count;
            check.allVariantsSupported &= check.variants > 0;
            return check;
        }
    }
}
