/*
 * Holds a fixed, read-only-by-convention table that pairs a numeric state, an airborne flag and a
 * heading with one or more timed argument rows. Each Case entry carries a list of Bind entries,
 * and each Bind couples a tick with seven unsigned integer arguments. Lookup or playback logic
 * lives elsewhere. Consumers can only read Cases directly. Nothing here keeps state beyond the
 * static array, which is built once when the class is first used.
 */
namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Static container only: it has no methods, so matching a Case to a runtime situation is up to
    /// the caller, which must compare state, air and heading itself.
    /// </summary>
    public static class DraratixCommonReference
    {
        /// <summary>
        /// One timed row inside a Case. tick is an offset, and in every shown Case the first Bind
        /// has tick 0 with later ticks rising (0, 38, 77 for state 3; 0, 8, 46 for state 30). args
        /// always holds seven values in this table. In every row the first is 2, the second
        /// 3251580306, the fourth 100 and the last 0, while the third and sixth vary. The fifth is
        /// 0 except in two places: 2000 in state 30's tick-0 row, and 4294967196 in state 3's later
        /// rows, which is the bit pattern of int -100 if reinterpreted.
        /// </summary>
        public sealed class Bind { public int tick; public uint[] args; }
        /// <summary>
        /// Key plus payload: state, air and heading together identify an entry, and no triple
        /// repeats in Cases. heading is 0 for the base entries; only states 2, 13, 17, 21, 25 and
        /// 29 also have -90, 90 and 180 variants. Those values are exact in float, so equality
        /// tests against these literals hold. binds is never empty here. Fields are public and
        /// mutable, so editing one instance changes it for every reader of Cases.
        /// </summary>
        public sealed class Case { public int state; public bool air; public float heading; public Bind[] binds; }

        /// <summary>
        /// Layout: first a heading-0 block for states 1 through 31 without 4 and 12, each state
        /// listed grounded then airborne (58 entries). Then the directional block for the six
        /// states above, six entries each (36), giving 94 in all. Grounded and airborne rows share
        /// identical args except for states 13 to 28, where the third argument differs by air (for
        /// example, state 13 uses 2738016699 on ground and 2990139125 in air). The heading-90 and
        /// heading-180 rows share a third argument for states 2 and 29 only. readonly fixes the
        /// array reference alone; elements and their fields remain writable.
        /// </summary>
        public static readonly Case[] Cases = new Case[]
        {
            new Case { state=1, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4214144737, 100, 0, 10, 0 } } } },
            new Case { state=1, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4214144737, 100, 0, 10, 0 } } } },
            new Case { state=2, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 530077401, 100, 0, 4, 0 } } } },
            new Case { state=2, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 530077401, 100, 0, 4, 0 } } } },
            new Case { state=3, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2556046555, 100, 0, 0, 0 } }, new Bind { tick=38, args=new uint[] { 2, 3251580306, 2556046555, 100, 4294967196, 1, 0 } }, new Bind { tick=77, args=new uint[] { 2, 3251580306, 2556046555, 100, 4294967196, 1, 0 } } } },
            new Case { state=3, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2556046555, 100, 0, 0, 0 } }, new Bind { tick=38, args=new uint[] { 2, 3251580306, 2556046555, 100, 4294967196, 1, 0 } }, new Bind { tick=77, args=new uint[] { 2, 3251580306, 2556046555, 100, 4294967196, 1, 0 } } } },
            new Case { state=5, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2166866242, 100, 0, 2, 0 } } } },
            new Case { state=5, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2166866242, 100, 0, 2, 0 } } } },
            new Case { state=6, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2166866242, 100, 0, 6, 0 } } } },
            new Case { state=6, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2166866242, 100, 0, 6, 0 } } } },
            new Case { state=7, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 620960438, 100, 0, 30, 0 } } } },
            new Case { state=7, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 620960438, 100, 0, 30, 0 } } } },
            new Case { state=8, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 24757177, 100, 0, 10, 0 } } } },
            new Case { state=8, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 24757177, 100, 0, 10, 0 } } } },
            new Case { state=9, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3600463826, 100, 0, 30, 0 } } } },
            new Case { state=9, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3600463826, 100, 0, 30, 0 } } } },
            new Case { state=10, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2203364838, 100, 0, 0, 0 } } } },
            new Case { state=10, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2203364838, 100, 0, 0, 0 } } } },
            new Case { state=11, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3924921253, 100, 0, 0, 0 } } } },
            new Case { state=11, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3924921253, 100, 0, 0, 0 } } } },
            new Case { state=13, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=13, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=14, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=14, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=15, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=15, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=16, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=16, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=17, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=17, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=18, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=18, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=19, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=19, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=20, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=20, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=21, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=21, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=22, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=22, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=23, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=23, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=24, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738016699, 100, 0, 2, 0 } } } },
            new Case { state=24, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990139125, 100, 0, 2, 0 } } } },
            new Case { state=25, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=25, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=26, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=26, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=27, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=27, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=28, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2875038194, 100, 0, 4, 0 } } } },
            new Case { state=28, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3126243004, 100, 0, 4, 0 } } } },
            new Case { state=29, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3025254331, 100, 0, 0, 0 } } } },
            new Case { state=29, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3025254331, 100, 0, 0, 0 } } } },
            new Case { state=30, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3025254331, 100, 2000, 4, 0 } }, new Bind { tick=8, args=new uint[] { 2, 3251580306, 994960718, 100, 0, 0, 0 } }, new Bind { tick=46, args=new uint[] { 2, 3251580306, 994960718, 100, 0, 0, 0 } } } },
            new Case { state=30, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3025254331, 100, 2000, 4, 0 } }, new Bind { tick=8, args=new uint[] { 2, 3251580306, 994960718, 100, 0, 0, 0 } }, new Bind { tick=46, args=new uint[] { 2, 3251580306, 994960718, 100, 0, 0, 0 } } } },
            new Case { state=31, air=false, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3158245362, 100, 0, 0, 0 } } } },
            new Case { state=31, air=true, heading=0f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3158245362, 100, 0, 0, 0 } } } },
            new Case { state=2, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3629458617, 100, 0, 4, 0 } } } },
            new Case { state=2, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4289554990, 100, 0, 4, 0 } } } },
            new Case { state=2, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4289554990, 100, 0, 4, 0 } } } },
            new Case { state=2, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3629458617, 100, 0, 4, 0 } } } },
            new Case { state=2, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4289554990, 100, 0, 4, 0 } } } },
            new Case { state=2, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 4289554990, 100, 0, 4, 0 } } } },
            new Case { state=13, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1694475227, 100, 0, 2, 0 } } } },
            new Case { state=13, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1124592972, 100, 0, 2, 0 } } } },
            new Case { state=13, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738207871, 100, 0, 2, 0 } } } },
            new Case { state=13, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1978963093, 100, 0, 2, 0 } } } },
            new Case { state=13, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1376573954, 100, 0, 2, 0 } } } },
            new Case { state=13, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990443313, 100, 0, 2, 0 } } } },
            new Case { state=17, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1821436818, 100, 0, 4, 0 } } } },
            new Case { state=17, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1265149189, 100, 0, 4, 0 } } } },
            new Case { state=17, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2874864694, 100, 0, 4, 0 } } } },
            new Case { state=17, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2107366620, 100, 0, 4, 0 } } } },
            new Case { state=17, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1516474955, 100, 0, 4, 0 } } } },
            new Case { state=17, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3125920632, 100, 0, 4, 0 } } } },
            new Case { state=21, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1694475227, 100, 0, 2, 0 } } } },
            new Case { state=21, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1124592972, 100, 0, 2, 0 } } } },
            new Case { state=21, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2738207871, 100, 0, 2, 0 } } } },
            new Case { state=21, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1978963093, 100, 0, 2, 0 } } } },
            new Case { state=21, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1376573954, 100, 0, 2, 0 } } } },
            new Case { state=21, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2990443313, 100, 0, 2, 0 } } } },
            new Case { state=25, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1821436818, 100, 0, 4, 0 } } } },
            new Case { state=25, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1265149189, 100, 0, 4, 0 } } } },
            new Case { state=25, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2874864694, 100, 0, 4, 0 } } } },
            new Case { state=25, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 2107366620, 100, 0, 4, 0 } } } },
            new Case { state=25, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1516474955, 100, 0, 4, 0 } } } },
            new Case { state=25, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 3125920632, 100, 0, 4, 0 } } } },
            new Case { state=29, air=false, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1939654107, 100, 0, 0, 0 } } } },
            new Case { state=29, air=false, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1415875404, 100, 0, 0, 0 } } } },
            new Case { state=29, air=false, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1415875404, 100, 0, 0, 0 } } } },
            new Case { state=29, air=true, heading=-90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1939654107, 100, 0, 0, 0 } } } },
            new Case { state=29, air=true, heading=90f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1415875404, 100, 0, 0, 0 } } } },
            new Case { state=29, air=true, heading=180f, binds=new[] { new Bind { tick=0, args=new uint[] { 2, 3251580306, 1415875404, 100, 0, 0, 0 } } } },
        };
    }
}
