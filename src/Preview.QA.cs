using System;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Weapon presentation reads for DraratixPilot.MuzzleSmoke and PresentationSmoke. The weapon
    /// anchor of an action is the bone and offset of its first shot.
    /// </summary>
    public sealed partial class Preview
    {
        public Transform pilotTransform => displayRoot;
        /// <summary>The source model file the pilot was built from.</summary>
        public string XmlModel => settings == null ? null : settings.dataPath;
        DraratixSourceWeapons.Shot weaponAnchor;
        /// <summary>
        /// Poses the clip the action has bound by the given 60 Hz action frame, at that frame.
        /// Returns false for an unknown action or one with no clip or shot.
        /// </summary>
        bool PoseWeaponFrame(string action, float frame)
        {
            DraratixSourceWeapons.Load();
            if (!PilotReady || !DraratixSourceWeapons.Actions.TryGetValue(action, out var source)) return false;
            float time = frame / 60f;
            DraratixSourceWeapons.Event bind = null, shot = null;
            foreach (var e in source.events)
            {
                if (e.kind == 1 && shot == null) shot = e;
                // The first bind is kept for frames before it, so an early frame still has a clip.
                if (e.kind == 2 && (bind == null || e.time <= time + .0001f)) bind = e;
            }
            if (bind == null || shot == null) return false;
            weaponAnchor = DraratixSourceWeapons.Shots[shot.key];
            int clip = Array.FindIndex(clips, c => c.name == bind.clip || c.name.EndsWith("_" + bind.clip, StringComparison.Ordinal));
            if (clip < 0) return false;
            Pose(clips[clip], bind.start + Mathf.Max(0f, time - bind.time) * bind.rate, false);
            return true;
        }
        /// <summary>The anchor at an action frame; the live pose is rebuilt on the next refresh.</summary>
        public Vector3 WeaponAnchorSample(string action, int frame)
        {
            PoseWeaponFrame(action, frame);
            Vector3 anchor = RenderedWeaponAnchorSample();
            InvalidatePilotPose();
            return anchor;
        }
        public void PresentOriginalWeaponFrame(string action, float frame) { PoseWeaponFrame(action, frame); }
        public Vector3 RenderedWeaponAnchorSample()
        {
            return weaponAnchor != null && OriginalMuzzle(weaponAnchor.bone, weaponAnchor.offset, out Vector3 position, out Quaternion rotation) ? position : Vector3.zero;
        }
    }
}
