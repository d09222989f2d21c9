using System;
namespace EvsaVel.Stage3Preview {
// Gate of primary fire. The aim must be active and must not have been bound on this tick. It must
// run at full rate, with at most one blend running (as in OriginalSceneClockQueries.BlendFinished).
// Its bind blend must have reached its duration within OriginalWorldAim's 1e-6 epsilon. That last
// test also lets a blend with no duration count as done at once.
public static class OriginalAimStartupReady {
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  public static bool Evaluate(bool active,bool justBound,float rate,int blends,float elapsed,float duration)=>
    active&&!justBound&&rate>=1f&&OriginalSceneClockQueries.BlendFinished(blends)!=0&&F(duration-elapsed)<1e-6f;
}
}
