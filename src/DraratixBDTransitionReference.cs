/*
 * Lists the VM binds expected for state 29, for ground and air starts at nine headings each. Every
 * case expects a single bind at tick 0 whose seven arguments differ only in the third, which is
 * chosen by heading band.
 */
namespace EvsaVel.Stage3Preview {
/// <summary>
/// Holds data only; each Case pairs a state, an air flag and a start heading with the binds
/// expected afterwards.
/// </summary>
public static class DraratixBDTransitionReference {
  /// <summary>
  /// The bands split at ±70: headings from -180 to -70 expect 0x739CC5DB, from -69.99 to 69.99
  /// expect 0xB451B7BB, and from 70 to 180 expect 0x54648B4C, the same for air and ground. The
  /// pairs -70/-69.99 and 69.99/70 pin each boundary to within 0.01, so -70 falls in the low band
  /// and 70 in the high band. The second argument, 0xC1CF2D92, equals DraratixBDNormalSource's
  /// reply to system call 75.
  /// </summary>
  public static readonly DraratixCommonReference.Case[] Cases = {
    new DraratixCommonReference.Case {state=29,air=false,heading=-180,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=-90,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=-70,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=-69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=0,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=70,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=90,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=false,heading=180,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=-180,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=-90,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=-70,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x739CC5DB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=-69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=0,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0xB451B7BB,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=70,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=90,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}},
    new DraratixCommonReference.Case {state=29,air=true,heading=180,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2,0xC1CF2D92,0x54648B4C,100,0,0,0}}}}
  };
}
}
