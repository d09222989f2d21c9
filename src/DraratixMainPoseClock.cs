using System;
namespace EvsaVel.Stage3Preview {
// Pose clock of the main-gun aim. It ticks at the script machine's fixed 60 Hz, whatever the frame
// time. The clip's first Turn frames are the firing loop and the rest is the release. Before the
// first pair, the clock plays up to the end of the loop and holds there, counting startup frames.
// Once fired, each tick at the end of the loop wraps it back to frame 0 and rebinds the aim.
// Recovery jumps to the end of the loop and plays out to the end of the clip.
public sealed class DraratixMainPoseClock {
  const int Turn=(int)DraratixPilot.MainTurnFrames;
  readonly float duration;float remainder;int frame;bool recovering;
  public int Tick,StartupFrames,LoopBinds;public bool Fired{get;set;}
  public DraratixMainPoseClock(float durationSeconds){duration=durationSeconds;}
  public float Seconds=>frame/60f;
  // Finished uses the machine's clip-end test, so recovery is complete at the last frame of the
  // clip (frame 34 for 0.56666666 s).
  public bool Complete=>recovering&&OriginalSceneClockQueries.Finished(duration,Seconds,true)!=0;
  public void BeginRecovery(){recovering=true;frame=Math.Max(frame,Turn);}
  // dt is counted in 60 Hz frames, and a frame within 0.00001 of complete counts as whole.
  // So 0.01 s + 0.04 s gives 3 ticks, the same as three steps of 1/60 s.
  public void Advance(float dt,Action rebind,Action step){remainder+=dt*60f;while(remainder>=.99999f){remainder=Math.Max(0f,remainder-1f);Step(rebind,step);}}
  // One tick. A rebind comes before the aim step, so a 1-frame rebind has finished by the end of
  // the tick.
  public void Step(Action rebind,Action step){
    Tick++;
    if(recovering){if(!Complete)frame++;}
    else{if(!Fired)StartupFrames++;if(frame<Turn)frame++;else if(Fired){frame=0;LoopBinds++;rebind?.Invoke();}}
    step?.Invoke();
  }
}
}
