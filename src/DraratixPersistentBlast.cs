/*
 * Shows a blast sphere at this object whose radius changes over time, until its owner dies. The
 * radius is sampled from a source envelope by age at 60 frames per second and scaled to world
 * units, or else it stays constant. Initialize plays a character effect whose matrix reads the
 * live radius, or adds a fallback sphere when no effect is played. LateUpdate pushes the radius to
 * whichever one exists and copies frame counts to the pilot.
 */
using UnityEngine;
using RoR2;
using EvsaVel.OriginalEffects;

namespace EvsaVel.Stage3Preview {
    /// Keeps the observed 89071598 SphereMesh expansion alive for the actor burst.
    public sealed class DraratixPersistentBlast : MonoBehaviour {
        DraratixCharacterEffects.Handle original; DraratixBlastSphereVisual sphere; CharacterBody owner; DraratixPilot pilot;
        OriginalBlastEnvelope sourceEnvelope;
        float born, constantRadius;
        /// <summary>
        /// An age of 0.5 s samples envelope frame 30; times before born clamp to frame 0.
        /// </summary>
        public int Frames, VisibleFrames, LastAtlasFrame; public bool Ready; public float RadiusWorld { get { return sourceEnvelope != null ? sourceEnvelope.Radius((uint)Mathf.Max(0, Mathf.FloorToInt((Time.time - born) * 60f))) * DraratixProjectileRules.WorldScale : constantRadius; } }
        public DraratixCharacterEffects.Handle SourceHandle { get { return original; } }
        public DraratixBlastSphereVisual Sphere { get { return sphere; } }
        /// <summary>
        /// born is set first, so the initial size is the envelope's frame-0 radius.
        /// </summary>
        public void Initialize(CharacterBody body, DraratixBurstEnvelopes.Area area) { sourceEnvelope = area.Shape; born = Time.time; Initialize(body, RadiusWorld, area.Seconds); }
        public void Initialize(CharacterBody body, float size, float duration) {
            constantRadius = size;
            owner = body; pilot = body.GetComponent<DraratixPilot>();
            float sourceRadius = 0.06584276f;
            // The lambda reads RadiusWorld each time it runs, and scaling by RadiusWorld /
            // sourceRadius draws a shape of radius sourceRadius at the world radius.
            DraratixCharacterEffects effects = body.GetComponent<DraratixCharacterEffects>(); if (effects != null) original = effects.Play(89071598u, () => Matrix4x4.TRS(transform.position, Quaternion.identity, Vector3.one * (RadiusWorld / sourceRadius)), duration);
            if (original != null) original.PostShapeRadiusWorld = size;
            // Used when the body has no effects component or Play returned null.
            if (original == null) { sphere = gameObject.AddComponent<DraratixBlastSphereVisual>(); sphere.Initialize(body, size, duration); }
            Ready = true;
            if (pilot != null) pilot.PersistentBlastStarts++;
        }
        void LateUpdate() {
            if (!Ready) return;
            if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive) { UnityEngine.Object.Destroy(gameObject); return; }
            if (original != null) { original.PostShapeRadiusWorld = RadiusWorld; Frames = original.Frames; VisibleFrames = original.VisibleFrames; if (pilot != null) { pilot.PersistentBlastFrames++; if (VisibleFrames > 0) pilot.PersistentBlastVisibleFrames++; } return; }
            sphere.SetRadius(RadiusWorld); Frames = sphere.Frames; VisibleFrames = sphere.VisibleFrames; LastAtlasFrame = sphere.LastAtlasFrame; AllCellsValid = sphere.AllCellsValid;
            if (pilot != null) { pilot.PersistentBlastFrames++; if (sphere.VisibleFrames > 0) pilot.PersistentBlastVisibleFrames++; }
        }
        void OnDestroy() { Ready = false; if (original != null) original.Finish(); }
        public bool AllCellsValid = true;
    }
}
