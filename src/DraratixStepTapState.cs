/*
 * DraratixMainColor turns HDR colours into display greys and scales muzzle alpha.
 * DraratixPoseMoveFixture overwrites a pilot body's move vector every frame while it is armed.
 * DraratixStepTapState turns per-frame axis bitmasks into side-dash activations, accepting press,
 * release and press again on the same axis within the time limits.
 */
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class DraratixMainColor
    {
        public const float MuzzleScale=0.10f,MuzzleGain=0.6f;
        /// <summary>
        /// Tone-maps the brightest channel with h/(1+h). For example, (3,1,0) gives 0.75 grey, and
        /// the alpha is only clamped.
        /// </summary>
        public static Color Display(Color source)
        {
            float hdr=Mathf.Max(0.0f,Mathf.Max(source.r,Mathf.Max(source.g,source.b)));
            float display=hdr/(1.0f+hdr);
            return new Color(display,display,display,Mathf.Clamp01(source.a));
        }

        public static Color Muzzle(Color source,bool emittedMesh)
        {
            var c=Display(source);
            // For mesh emissions, the alpha is shared out by dividing by MeshEmissions.
            c.a*=MuzzleGain/(emittedMesh?DraratixMainSourceCurves.MeshEmissions:1);return c;
        }
    }

    /// <summary>
    /// Order -50 makes this LateUpdate run before scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class DraratixPoseMoveFixture:MonoBehaviour
    {
        public DraratixPilot pilot;
        public bool armed;
        public Vector3 direction;
        private void LateUpdate()
        {
            if(armed && pilot!=null && pilot.QAControlling && pilot.Body!=null)
                pilot.Body.inputBank.moveVector=direction;
        }
    }

    /* Side dashes require two off/on transitions of one movement axis within
       the tap window; a held axis, chord, or blocked frame is not an activation. */
    public sealed class DraratixStepTapState
    {
        public const double MinimumSeparation=0.03;
        public static double Window=0.18;
        public static double MaximumFirstHold=0.12;
        private int axis=-1;
        private double firstDown;
        private bool released;
        public int Accepted,Rejected;
        public void Clear(){axis=-1;released=false;}
        /// <summary>
        /// Bits 0–3 each stand for one axis direction, and the method returns that direction's
        /// index on a completed double tap, or -1. For example, down bit 2 at 0 s, up at 0.05 s and
        /// down again at 0.10 s returns 2.
        /// </summary>
        public int Feed(int down,int up,int held,double now,bool blocked)
        {
            if(blocked){Clear();return -1;}
            if(axis>=0 && now-firstDown>Window)Clear();
            // x&(x-1) is nonzero when more than one bit is set, so chords and multi-direction
            // holds are rejected.
            if((held&(held-1))!=0 || (down&(down-1))!=0){Clear();Rejected++;return -1;}
            if(axis>=0 && (up&(1<<axis))!=0)
            {
                // Releasing later than MaximumFirstHold counts as a hold, not a tap.
                if(now-firstDown<=MaximumFirstHold)released=true;else{Clear();Rejected++;}
            }
            if(down==0)return -1;
            // Finds the lowest pressed bit, and bits above 3 are ignored.
            int a=0;for(;a<4 && (down&(1<<a))==0;a++);
            if(a==4)return -1;
            if(axis==a && released && now-firstDown>=MinimumSeparation && now-firstDown<=Window)
            {
                Clear();Accepted++;return a;
            }
            // Any other press, including a new axis, restarts tracking from now.
            axis=a;firstDown=now;released=false;return -1;
        }
    }
}
