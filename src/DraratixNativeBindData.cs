/*
 * Attaches fixed native binding records to the pose-request events (those with kind 2) of 31 named
 * actions in DraratixSourceWeapons.Actions, after confirming that each action still holds exactly
 * the expected events. For each action, Attach filters the kind-2 events and checks how many there
 * are. Then, event by event, it checks the clip name and time before assigning a fresh
 * seven-element uint array to nativeBind. The third element of every array is the key in Poses
 * whose value equals the clip just checked, so the Poses table and the literals in Attach have to
 * change together. A running counter must reach 101 at the end. Any mismatch throws
 * InvalidDataException, and bindings already written for earlier actions stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Holds no instance state. Both static readonly fields are built once, when the type is first
    /// touched. Readonly fixes only the references, so the array and the dictionary can still be
    /// changed in place. Attach reads neither field: the pose keys it writes are literals repeated
    /// from Poses, not looked up in it.
    /// </summary>
    public static class DraratixNativeBindData
    {
        /// <summary>
        /// Holds five floats, including 0.016666668 (one sixtieth) and its reciprocal 60f. The
        /// event times checked in Attach are whole multiples of that sixtieth; for example, 0.15 is
        /// 9 × 0.016666668. The time tolerance in Attach is its own literal 1e-5f and is not read
        /// from this array.
        /// </summary>
        public static readonly float[] Constants = new[] { 1e-06f, 0.016666668f, 60f, 1e-06f, 0.0001f };
        /// <summary>
        /// Maps uint keys to clip names. The collection initializer calls Add for each pair, so a
        /// repeated key would throw while the type initializes, and any first use of the class
        /// would then fail. Each third element that Attach writes appears here as a key, with the
        /// same clip name Attach checks. For example, 1187368510u maps to legmiss11a_sht_gnd_fr,
        /// the clip of every cs_neutral_gnd event. Most entries, such as the step, boost and guard
        /// clips, are not referred to by any binding in Attach.
        /// </summary>
        public static readonly Dictionary<uint, string> Poses = new Dictionary<uint, string>
        {
            {1575282726u, "issei11a_sht_gnd_fr"},
            {1290788712u, "issei11a_sht_air_fr"},
            {3530425044u, "45sub11a_sht_air_fr"},
            {2784022564u, "45sub11b_sht_air_fr"},
            {456949582u, "isseibs11a_sht_air_fr"},
            {171395072u, "isseibs11a_sht_gnd_fr"},
            {1710560975u, "20kakb11a_sht_air_fr"},
            {2952665483u, "37tksy11a_sht_air_fr"},
            {3630222203u, "37tksy11b_sht_air_fr"},
            {220659830u, "acrobat11a_sht_gnd_fr"},
            {2240632369u, "moonsault11a_sht_gnd_fr"},
            {4056774949u, "15sokutyu_sht_gnd_lf"},
            {3593811890u, "15sokutyu_sht_gnd_rt"},
            {417081647u, "kyobugat11a_sht_air_fr"},
            {165092961u, "kyobugat11a_sht_gnd_fr"},
            {2799666522u, "kakub21a_sht_air_fr"},
            {3086730631u, "legmiss11a_sht_air_lf"},
            {2416151312u, "legmiss11a_sht_air_rt"},
            {1473182064u, "legmiss11a_sht_air_fr"},
            {2800808649u, "legmiss11a_sht_gnd_lf"},
            {2164833374u, "legmiss11a_sht_gnd_rt"},
            {1187368510u, "legmiss11a_sht_gnd_fr"},
            {2203364838u, "landlong_sht_gnd_fr"},
            {2968349880u, "acrobat12a_sht_gnd_fr"},
            {24757177u, "jumpbsttop_sht_gnd_fr"},
            {79112921u, "guardend_sht_air_fr"},
            {207033151u, "50spmovefr11a_sht_air_fr"},
            {215507600u, "guardbgn_sht_air_fr"},
            {389530933u, "guardloop_sht_air_fr"},
            {530077401u, "runbgn_sht_gnd_fr"},
            {620960438u, "jumpbstrise_sht_gnd_fr"},
            {658833073u, "chaseend_sht_air_fr"},
            {668799779u, "gatling00_b_wepdefx181_sht_gnd_fr"},
            {791394040u, "chasebgn_sht_air_fr"},
            {994960718u, "boostloop_sht_gnd_fr"},
            {1124592972u, "stepbgn_sht_gnd_lf"},
            {1265149189u, "stepend_sht_gnd_lf"},
            {1376573954u, "stepbgn_sht_air_lf"},
            {1415875404u, "boostbgn_sht_gnd_lf"},
            {1417535371u, "chaseloop_sht_air_fr"},
            {1516474955u, "stepend_sht_air_lf"},
            {1694475227u, "stepbgn_sht_gnd_rt"},
            {1821436818u, "stepend_sht_gnd_rt"},
            {1844002544u, "asist11a_sht_air_fr"},
            {1858655518u, "heelkick11a_sht_gnd_fr"},
            {1939654107u, "boostbgn_sht_gnd_rt"},
            {1978963093u, "stepbgn_sht_air_rt"},
            {2107366620u, "stepend_sht_air_rt"},
            {2143543888u, "heelkick11a_sht_air_fr"},
            {2166866242u, "jumpbgn_sht_gnd_fr"},
            {2240489926u, "15winbgn02_sht_gnd_fr"},
            {2282142529u, "aimingmain_sht_gnd_fr"},
            {2290769485u, "37tksfr11a_sht_air_fr"},
            {2352226004u, "attackhitbk_stk_air_fr"},
            {2556046555u, "runloop_sht_gnd_fr"},
            {2575395075u, "37tksfr11a_sht_gnd_fr"},
            {2738016699u, "stepbgn_sht_gnd_fr"},
            {2738207871u, "stepbgn_sht_gnd_bk"},
            {2874864694u, "stepend_sht_gnd_bk"},
            {2875038194u, "stepend_sht_gnd_fr"},
            {2990139125u, "stepbgn_sht_air_fr"},
            {2990443313u, "stepbgn_sht_air_bk"},
            {3025254331u, "boostbgn_sht_gnd_fr"},
            {3066026368u, "winbgn01_sht_gnd_fr"},
            {3125920632u, "stepend_sht_air_bk"},
            {3126243004u, "stepend_sht_air_fr"},
            {3158245362u, "boostend_sht_gnd_fr"},
            {3243663933u, "losepose01_sht_gnd_fr"},
            {3300681636u, "guardhitbk_sht_air_fr"},
            {3352146594u, "aimingsub_sht_gnd_fr"},
            {3600463826u, "jumpbstfall_sht_gnd_fr"},
            {3629458617u, "runbgn_sht_gnd_rt"},
            {3669926017u, "kakub11a_sht_air_fr"},
            {3924921253u, "landshort_sht_gnd_fr"},
            {3928328623u, "kamae_sht_air_fr"},
            {4027052795u, "15bakutyu2kai_sht_air_fr"},
            {4214144737u, "kamae_sht_gnd_fr"},
            {4289554990u, "runbgn_sht_gnd_lf"}
        };
        /// <summary>
        /// Requires DraratixSourceWeapons.Actions to already hold every one of the 31 action names
        /// used below, each with an events array. The checks read only kind, clip and time, never
        /// nativeBind. A second call on unchanged data therefore passes again and writes equal,
        /// newly allocated arrays. The exception message is the same for every action, so only the
        /// stack trace shows which check failed.
        /// </summary>
        public static void Attach()
        {
            // Counts only bindings actually written. Each increment follows a passed check and an
            // assignment, so the final comparison confirms how many events were bound in total.
            int removed = 0;
            // Array.FindAll keeps the source order and returns only kind-2 events, so events of
            // other kinds are neither checked nor changed. Index 0 is therefore the first stored
            // pose request. Because the times checked below rise with the index, the stored order
            // must match that ascending order or a clip or time check throws.
            var events_0 = Array.FindAll(DraratixSourceWeapons.Actions["cs_neutral_gnd"].events, e => e.kind == 2);
            // The exact count is checked before any indexing. This keeps the fixed indices below
            // in range, and it rejects an action that has gained or lost a pose request, rather
            // than silently binding only some of them.
            if (events_0.Length != 3) throw new InvalidDataException("Original pose binding count");
            // Both the clip name and the time must match. The time passes if it lies within 1e-5
            // of the literal. At 0 that means any stored time from -0.00001 to 0.00001; a stored
            // 0.00002 would throw.
            if (events_0[0].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_0[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // The array layout used throughout: the first two elements are the same in every
            // binding (2u and 3251580306u), the third is the Poses key for the checked clip, the
            // fourth is 100u except in one spin_back binding, and the seventh is always 0u. In
            // every action, the first event carries 0u in the fifth slot. Each assignment
            // allocates a new array, so no two events share one.
            events_0[0].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,0u,0u,0u };
            // Incremented only after the check above has passed and the array is written. A throw
            // on the check therefore leaves the counter, and this event's binding, untouched.
            removed++;
            // The second request sits at 0.15, which is 9 sixtieths. A stored 0.15001 passes
            // because the difference of 0.00001 is not greater than 1e-5; a stored 0.1501 differs
            // by 0.0001 and throws.
            if (events_0[1].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_0[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // Same pose key as the first event, but the fifth slot is 1000u instead of 0u. That
            // slot is the only element that changes between the three cs_neutral_gnd bindings.
            events_0[1].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,1000u,0u,0u };
            removed++;
            // The third request is at 0.8833333, which is 53 sixtieths, and is bound below with
            // 5500u in the fifth slot. Across this action, the fifth slot goes 0, 1000, 5500 as
            // the time goes 0, 0.15, 0.8833333.
            if (events_0[2].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_0[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_0[2].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,5500u,0u,0u };
            removed++;
            // cs_front_gnd is bound exactly like cs_neutral_gnd: the same front ground clip at the
            // same three times, with the same key 1187368510u and fifth slots 0, 1000 and 5500.
            var events_1 = Array.FindAll(DraratixSourceWeapons.Actions["cs_front_gnd"].events, e => e.kind == 2);
            if (events_1.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_1[0].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_1[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_1[0].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,0u,0u,0u };
            removed++;
            if (events_1[1].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_1[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_1[1].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,1000u,0u,0u };
            removed++;
            if (events_1[2].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_1[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_1[2].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,5500u,0u,0u };
            removed++;
            // cs_back_gnd also checks the front-facing clip legmiss11a_sht_gnd_fr rather than a
            // back variant, so it receives the same front key as the two ground actions before it.
            var events_2 = Array.FindAll(DraratixSourceWeapons.Actions["cs_back_gnd"].events, e => e.kind == 2);
            if (events_2.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_2[0].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_2[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_2[0].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,0u,0u,0u };
            removed++;
            if (events_2[1].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_2[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_2[1].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,1000u,0u,0u };
            removed++;
            if (events_2[2].clip != "legmiss11a_sht_gnd_fr" || Math.Abs(events_2[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_2[2].nativeBind = new uint[] {2u,3251580306u,1187368510u,100u,5500u,0u,0u };
            removed++;
            // The left ground action switches to the _lf clip. Its three bindings carry key
            // 2800808649u, which Poses maps to legmiss11a_sht_gnd_lf, with the same times and
            // fifth slots as the front actions.
            var events_3 = Array.FindAll(DraratixSourceWeapons.Actions["cs_left_gnd"].events, e => e.kind == 2);
            if (events_3.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_3[0].clip != "legmiss11a_sht_gnd_lf" || Math.Abs(events_3[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_3[0].nativeBind = new uint[] {2u,3251580306u,2800808649u,100u,0u,0u,0u };
            removed++;
            if (events_3[1].clip != "legmiss11a_sht_gnd_lf" || Math.Abs(events_3[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_3[1].nativeBind = new uint[] {2u,3251580306u,2800808649u,100u,1000u,0u,0u };
            removed++;
            if (events_3[2].clip != "legmiss11a_sht_gnd_lf" || Math.Abs(events_3[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_3[2].nativeBind = new uint[] {2u,3251580306u,2800808649u,100u,5500u,0u,0u };
            removed++;
            // Mirror of the left block for the right side. Key 2164833374u maps to
            // legmiss11a_sht_gnd_rt. Times and slot values are unchanged from the other ground
            // actions.
            var events_4 = Array.FindAll(DraratixSourceWeapons.Actions["cs_right_gnd"].events, e => e.kind == 2);
            if (events_4.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_4[0].clip != "legmiss11a_sht_gnd_rt" || Math.Abs(events_4[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_4[0].nativeBind = new uint[] {2u,3251580306u,2164833374u,100u,0u,0u,0u };
            removed++;
            if (events_4[1].clip != "legmiss11a_sht_gnd_rt" || Math.Abs(events_4[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_4[1].nativeBind = new uint[] {2u,3251580306u,2164833374u,100u,1000u,0u,0u };
            removed++;
            if (events_4[2].clip != "legmiss11a_sht_gnd_rt" || Math.Abs(events_4[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_4[2].nativeBind = new uint[] {2u,3251580306u,2164833374u,100u,5500u,0u,0u };
            removed++;
            // The air actions repeat the ground pattern with air clips. The front-facing air key
            // 1473182064u maps to legmiss11a_sht_air_fr.
            var events_5 = Array.FindAll(DraratixSourceWeapons.Actions["cs_neutral_air"].events, e => e.kind == 2);
            if (events_5.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_5[0].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_5[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_5[0].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,0u,0u,0u };
            removed++;
            if (events_5[1].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_5[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_5[1].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,1000u,0u,0u };
            removed++;
            if (events_5[2].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_5[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_5[2].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,5500u,0u,0u };
            removed++;
            // cs_front_air has the same clip, times and fifth slots as cs_neutral_air.
            var events_6 = Array.FindAll(DraratixSourceWeapons.Actions["cs_front_air"].events, e => e.kind == 2);
            if (events_6.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_6[0].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_6[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_6[0].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,0u,0u,0u };
            removed++;
            if (events_6[1].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_6[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_6[1].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,1000u,0u,0u };
            removed++;
            if (events_6[2].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_6[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_6[2].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,5500u,0u,0u };
            removed++;
            // As on the ground, the back air action checks and binds the front-facing air clip,
            // not a back variant.
            var events_7 = Array.FindAll(DraratixSourceWeapons.Actions["cs_back_air"].events, e => e.kind == 2);
            if (events_7.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_7[0].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_7[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_7[0].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,0u,0u,0u };
            removed++;
            if (events_7[1].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_7[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_7[1].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,1000u,0u,0u };
            removed++;
            if (events_7[2].clip != "legmiss11a_sht_air_fr" || Math.Abs(events_7[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_7[2].nativeBind = new uint[] {2u,3251580306u,1473182064u,100u,5500u,0u,0u };
            removed++;
            // Left air uses key 3086730631u for legmiss11a_sht_air_lf. The three times and the
            // fifth-slot values 0, 1000 and 5500 match every other cs_ action.
            var events_8 = Array.FindAll(DraratixSourceWeapons.Actions["cs_left_air"].events, e => e.kind == 2);
            if (events_8.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_8[0].clip != "legmiss11a_sht_air_lf" || Math.Abs(events_8[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_8[0].nativeBind = new uint[] {2u,3251580306u,3086730631u,100u,0u,0u,0u };
            removed++;
            if (events_8[1].clip != "legmiss11a_sht_air_lf" || Math.Abs(events_8[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_8[1].nativeBind = new uint[] {2u,3251580306u,3086730631u,100u,1000u,0u,0u };
            removed++;
            if (events_8[2].clip != "legmiss11a_sht_air_lf" || Math.Abs(events_8[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_8[2].nativeBind = new uint[] {2u,3251580306u,3086730631u,100u,5500u,0u,0u };
            removed++;
            // Right air uses key 2416151312u for legmiss11a_sht_air_rt. This is the last of the
            // ten three-event cs_ actions, which together contribute 30 to the counter.
            var events_9 = Array.FindAll(DraratixSourceWeapons.Actions["cs_right_air"].events, e => e.kind == 2);
            if (events_9.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_9[0].clip != "legmiss11a_sht_air_rt" || Math.Abs(events_9[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_9[0].nativeBind = new uint[] {2u,3251580306u,2416151312u,100u,0u,0u,0u };
            removed++;
            if (events_9[1].clip != "legmiss11a_sht_air_rt" || Math.Abs(events_9[1].time - 0.15f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_9[1].nativeBind = new uint[] {2u,3251580306u,2416151312u,100u,1000u,0u,0u };
            removed++;
            if (events_9[2].clip != "legmiss11a_sht_air_rt" || Math.Abs(events_9[2].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_9[2].nativeBind = new uint[] {2u,3251580306u,2416151312u,100u,5500u,0u,0u };
            removed++;
            // sub_neutral expects eight requests on one clip. After the first at 0, they run from
            // 0.41666666 to 1.1166667 in steps of 7 sixtieths (about 0.1166667), for example
            // 0.41666666, 0.53333336, 0.65.
            var events_10 = Array.FindAll(DraratixSourceWeapons.Actions["sub_neutral"].events, e => e.kind == 2);
            if (events_10.Length != 8) throw new InvalidDataException("Original pose binding count");
            if (events_10[0].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[0].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,0u,0u,0u };
            removed++;
            if (events_10[1].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[1].time - 0.41666666f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // From the second event onward, the fifth slot is 2600u for six consecutive requests,
            // and only the last one differs.
            events_10[1].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            if (events_10[2].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[2].time - 0.53333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[2].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            if (events_10[3].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[3].time - 0.65f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[3].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            if (events_10[4].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[4].time - 0.76666665f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[4].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            if (events_10[5].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[5].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[5].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            // The stored time must be within 1e-5 of exactly 1, so a value accumulated as 0.99999
            // passes but 0.9999 does not.
            if (events_10[6].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[6].time - 1f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_10[6].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,2600u,0u,0u };
            removed++;
            if (events_10[7].clip != "issei11a_sht_gnd_fr" || Math.Abs(events_10[7].time - 1.1166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // The eighth and last request, at 1.1166667, gets 3200u in the fifth slot instead of
            // 2600u.
            events_10[7].nativeBind = new uint[] {2u,3251580306u,1575282726u,100u,3200u,0u,0u };
            removed++;
            // The air variant of sub_neutral uses the same eight times and the same fifth-slot
            // sequence (0, six times 2600, then 3200), with the air key 1290788712u.
            var events_11 = Array.FindAll(DraratixSourceWeapons.Actions["sub_neutral_air"].events, e => e.kind == 2);
            if (events_11.Length != 8) throw new InvalidDataException("Original pose binding count");
            if (events_11[0].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[0].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,0u,0u,0u };
            removed++;
            if (events_11[1].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[1].time - 0.41666666f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[1].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[2].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[2].time - 0.53333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[2].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[3].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[3].time - 0.65f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[3].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[4].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[4].time - 0.76666665f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[4].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[5].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[5].time - 0.8833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[5].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[6].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[6].time - 1f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[6].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,2600u,0u,0u };
            removed++;
            if (events_11[7].clip != "issei11a_sht_air_fr" || Math.Abs(events_11[7].time - 1.1166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_11[7].nativeBind = new uint[] {2u,3251580306u,1290788712u,100u,3200u,0u,0u };
            removed++;
            // sub_left and sub_right each check a different clip (45sub11a versus 45sub11b), both
            // air-facing. Their three bindings use fifth slots 0, 1600 and 6800 at times 0,
            // 0.26666668 and 1.1333333.
            var events_12 = Array.FindAll(DraratixSourceWeapons.Actions["sub_left"].events, e => e.kind == 2);
            if (events_12.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_12[0].clip != "45sub11a_sht_air_fr" || Math.Abs(events_12[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_12[0].nativeBind = new uint[] {2u,3251580306u,3530425044u,100u,0u,0u,0u };
            removed++;
            if (events_12[1].clip != "45sub11a_sht_air_fr" || Math.Abs(events_12[1].time - 0.26666668f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_12[1].nativeBind = new uint[] {2u,3251580306u,3530425044u,100u,1600u,0u,0u };
            removed++;
            if (events_12[2].clip != "45sub11a_sht_air_fr" || Math.Abs(events_12[2].time - 1.1333333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_12[2].nativeBind = new uint[] {2u,3251580306u,3530425044u,100u,6800u,0u,0u };
            removed++;
            // Mirror of sub_left with the 45sub11b clip and key 2784022564u. Times and slot values
            // are identical.
            var events_13 = Array.FindAll(DraratixSourceWeapons.Actions["sub_right"].events, e => e.kind == 2);
            if (events_13.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_13[0].clip != "45sub11b_sht_air_fr" || Math.Abs(events_13[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_13[0].nativeBind = new uint[] {2u,3251580306u,2784022564u,100u,0u,0u,0u };
            removed++;
            if (events_13[1].clip != "45sub11b_sht_air_fr" || Math.Abs(events_13[1].time - 0.26666668f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_13[1].nativeBind = new uint[] {2u,3251580306u,2784022564u,100u,1600u,0u,0u };
            removed++;
            if (events_13[2].clip != "45sub11b_sht_air_fr" || Math.Abs(events_13[2].time - 1.1333333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_13[2].nativeBind = new uint[] {2u,3251580306u,2784022564u,100u,6800u,0u,0u };
            removed++;
            // sub_front binds the isseibs ground clip at 0, 0.23333333 (14 sixtieths) and
            // 0.43333334 (26 sixtieths), with fifth slots 0, 900 and 2200.
            var events_14 = Array.FindAll(DraratixSourceWeapons.Actions["sub_front"].events, e => e.kind == 2);
            if (events_14.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_14[0].clip != "isseibs11a_sht_gnd_fr" || Math.Abs(events_14[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_14[0].nativeBind = new uint[] {2u,3251580306u,171395072u,100u,0u,0u,0u };
            removed++;
            if (events_14[1].clip != "isseibs11a_sht_gnd_fr" || Math.Abs(events_14[1].time - 0.23333333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_14[1].nativeBind = new uint[] {2u,3251580306u,171395072u,100u,900u,0u,0u };
            removed++;
            if (events_14[2].clip != "isseibs11a_sht_gnd_fr" || Math.Abs(events_14[2].time - 0.43333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_14[2].nativeBind = new uint[] {2u,3251580306u,171395072u,100u,2200u,0u,0u };
            removed++;
            // sub_front_air matches sub_front except for the air clip and key 456949582u.
            var events_15 = Array.FindAll(DraratixSourceWeapons.Actions["sub_front_air"].events, e => e.kind == 2);
            if (events_15.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_15[0].clip != "isseibs11a_sht_air_fr" || Math.Abs(events_15[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_15[0].nativeBind = new uint[] {2u,3251580306u,456949582u,100u,0u,0u,0u };
            removed++;
            if (events_15[1].clip != "isseibs11a_sht_air_fr" || Math.Abs(events_15[1].time - 0.23333333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_15[1].nativeBind = new uint[] {2u,3251580306u,456949582u,100u,900u,0u,0u };
            removed++;
            if (events_15[2].clip != "isseibs11a_sht_air_fr" || Math.Abs(events_15[2].time - 0.43333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_15[2].nativeBind = new uint[] {2u,3251580306u,456949582u,100u,2200u,0u,0u };
            removed++;
            // spin_neutral has three requests. Its last binding, at 0.73333335, is the first in
            // this method with a nonzero sixth slot (2u).
            var events_16 = Array.FindAll(DraratixSourceWeapons.Actions["spin_neutral"].events, e => e.kind == 2);
            if (events_16.Length != 3) throw new InvalidDataException("Original pose binding count");
            if (events_16[0].clip != "20kakb11a_sht_air_fr" || Math.Abs(events_16[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_16[0].nativeBind = new uint[] {2u,3251580306u,1710560975u,100u,0u,0u,0u };
            removed++;
            if (events_16[1].clip != "20kakb11a_sht_air_fr" || Math.Abs(events_16[1].time - 0.33333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_16[1].nativeBind = new uint[] {2u,3251580306u,1710560975u,100u,1500u,0u,0u };
            removed++;
            if (events_16[2].clip != "20kakb11a_sht_air_fr" || Math.Abs(events_16[2].time - 0.73333335f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // Apart from 3900u in the fifth slot, this binding differs from the earlier two only
            // by the 2u in the sixth slot.
            events_16[2].nativeBind = new uint[] {2u,3251580306u,1710560975u,100u,3900u,2u,0u };
            removed++;
            // spin_left expects five requests on 37tksy11a. The fifth slots run 0, 3300, 3600,
            // 3600, 5700, and only the last binding sets the sixth slot to 2u.
            var events_17 = Array.FindAll(DraratixSourceWeapons.Actions["spin_left"].events, e => e.kind == 2);
            if (events_17.Length != 5) throw new InvalidDataException("Original pose binding count");
            if (events_17[0].clip != "37tksy11a_sht_air_fr" || Math.Abs(events_17[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_17[0].nativeBind = new uint[] {2u,3251580306u,2952665483u,100u,0u,0u,0u };
            removed++;
            if (events_17[1].clip != "37tksy11a_sht_air_fr" || Math.Abs(events_17[1].time - 0.53333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_17[1].nativeBind = new uint[] {2u,3251580306u,2952665483u,100u,3300u,0u,0u };
            removed++;
            if (events_17[2].clip != "37tksy11a_sht_air_fr" || Math.Abs(events_17[2].time - 0.78333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_17[2].nativeBind = new uint[] {2u,3251580306u,2952665483u,100u,3600u,0u,0u };
            removed++;
            if (events_17[3].clip != "37tksy11a_sht_air_fr" || Math.Abs(events_17[3].time - 0.98333335f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_17[3].nativeBind = new uint[] {2u,3251580306u,2952665483u,100u,3600u,0u,0u };
            removed++;
            if (events_17[4].clip != "37tksy11a_sht_air_fr" || Math.Abs(events_17[4].time - 1.3333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // The fifth request at 1.3333334 (80 sixtieths) closes spin_left with 5700u and a
            // sixth slot of 2u, the same pattern as the last binding of spin_neutral.
            events_17[4].nativeBind = new uint[] {2u,3251580306u,2952665483u,100u,5700u,2u,0u };
            removed++;
            // spin_right mirrors spin_left event for event, using the 37tksy11b clip and key
            // 3630222203u.
            var events_18 = Array.FindAll(DraratixSourceWeapons.Actions["spin_right"].events, e => e.kind == 2);
            if (events_18.Length != 5) throw new InvalidDataException("Original pose binding count");
            if (events_18[0].clip != "37tksy11b_sht_air_fr" || Math.Abs(events_18[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_18[0].nativeBind = new uint[] {2u,3251580306u,3630222203u,100u,0u,0u,0u };
            removed++;
            if (events_18[1].clip != "37tksy11b_sht_air_fr" || Math.Abs(events_18[1].time - 0.53333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_18[1].nativeBind = new uint[] {2u,3251580306u,3630222203u,100u,3300u,0u,0u };
            removed++;
            if (events_18[2].clip != "37tksy11b_sht_air_fr" || Math.Abs(events_18[2].time - 0.78333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_18[2].nativeBind = new uint[] {2u,3251580306u,3630222203u,100u,3600u,0u,0u };
            removed++;
            if (events_18[3].clip != "37tksy11b_sht_air_fr" || Math.Abs(events_18[3].time - 0.98333335f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_18[3].nativeBind = new uint[] {2u,3251580306u,3630222203u,100u,3600u,0u,0u };
            removed++;
            if (events_18[4].clip != "37tksy11b_sht_air_fr" || Math.Abs(events_18[4].time - 1.3333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_18[4].nativeBind = new uint[] {2u,3251580306u,3630222203u,100u,5700u,2u,0u };
            removed++;
            // spin_back mixes two clips in one action. The first three requests are on acrobat11a,
            // and the fourth, at 0.56666666, switches to acrobat12a with its own key and a fifth
            // slot of 0.
            var events_19 = Array.FindAll(DraratixSourceWeapons.Actions["spin_back"].events, e => e.kind == 2);
            if (events_19.Length != 4) throw new InvalidDataException("Original pose binding count");
            if (events_19[0].clip != "acrobat11a_sht_gnd_fr" || Math.Abs(events_19[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_19[0].nativeBind = new uint[] {2u,3251580306u,220659830u,100u,0u,0u,0u };
            removed++;
            if (events_19[1].clip != "acrobat11a_sht_gnd_fr" || Math.Abs(events_19[1].time - 0.083333336f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_19[1].nativeBind = new uint[] {2u,3251580306u,220659830u,100u,1200u,0u,0u };
            removed++;
            if (events_19[2].clip != "acrobat11a_sht_gnd_fr" || Math.Abs(events_19[2].time - 0.4f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // The only binding in this method whose fourth slot is 150u rather than 100u; its
            // fifth slot is 4000u.
            events_19[2].nativeBind = new uint[] {2u,3251580306u,220659830u,150u,4000u,0u,0u };
            removed++;
            // A new clip restarts the fifth slot at 0u, as with the first event of each action.
            if (events_19[3].clip != "acrobat12a_sht_gnd_fr" || Math.Abs(events_19[3].time - 0.56666666f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_19[3].nativeBind = new uint[] {2u,3251580306u,2968349880u,100u,0u,0u,0u };
            removed++;
            // spin_front_gnd checks the air-facing clip 37tksfr11a_sht_air_fr even though the
            // action name ends in gnd, so it uses the air key 2290769485u. Poses also lists a gnd
            // variant of this clip, which no binding uses.
            var events_20 = Array.FindAll(DraratixSourceWeapons.Actions["spin_front_gnd"].events, e => e.kind == 2);
            if (events_20.Length != 8) throw new InvalidDataException("Original pose binding count");
            if (events_20[0].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // Unlike the other actions, the first binding here already carries 2u in the sixth
            // slot.
            events_20[0].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,0u,2u,0u };
            removed++;
            if (events_20[1].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[1].time - 0.98333335f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            // The next six requests, from 0.98333335 to 1.65, are spaced 8 sixtieths apart (about
            // 0.1333333), and each gets 5100u in the fifth slot.
            events_20[1].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_20[2].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[2].time - 1.1166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[2].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_20[3].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[3].time - 1.25f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[3].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_20[4].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[4].time - 1.3833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[4].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_20[5].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[5].time - 1.5166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[5].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_20[6].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[6].time - 1.65f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[6].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            // The last request comes 11 sixtieths after the one before it, at 1.8333334. It is
            // bound with 6200u and a sixth slot of 1u.
            if (events_20[7].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_20[7].time - 1.8333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_20[7].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,6200u,1u,0u };
            removed++;
            // spin_front_air is identical to spin_front_gnd in clip, times and every array value.
            var events_21 = Array.FindAll(DraratixSourceWeapons.Actions["spin_front_air"].events, e => e.kind == 2);
            if (events_21.Length != 8) throw new InvalidDataException("Original pose binding count");
            if (events_21[0].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[0].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,0u,2u,0u };
            removed++;
            if (events_21[1].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[1].time - 0.98333335f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[1].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[2].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[2].time - 1.1166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[2].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[3].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[3].time - 1.25f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[3].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[4].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[4].time - 1.3833333f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[4].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[5].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[5].time - 1.5166667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[5].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[6].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[6].time - 1.65f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[6].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,5100u,0u,0u };
            removed++;
            if (events_21[7].clip != "37tksfr11a_sht_air_fr" || Math.Abs(events_21[7].time - 1.8333334f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_21[7].nativeBind = new uint[] {2u,3251580306u,2290769485u,100u,6200u,1u,0u };
            removed++;
            // heelkick_gnd starts on the air clip at time 0 and moves to the ground clip at
            // 0.41666666 (25 sixtieths). The second binding carries 4600u and a sixth slot of 1u.
            var events_22 = Array.FindAll(DraratixSourceWeapons.Actions["heelkick_gnd"].events, e => e.kind == 2);
            if (events_22.Length != 2) throw new InvalidDataException("Original pose binding count");
            if (events_22[0].clip != "heelkick11a_sht_air_fr" || Math.Abs(events_22[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_22[0].nativeBind = new uint[] {2u,3251580306u,2143543888u,100u,0u,0u,0u };
            removed++;
            if (events_22[1].clip != "heelkick11a_sht_gnd_fr" || Math.Abs(events_22[1].time - 0.41666666f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_22[1].nativeBind = new uint[] {2u,3251580306u,1858655518u,100u,4600u,1u,0u };
            removed++;
            // heelkick_air repeats heelkick_gnd exactly, including the air-then-ground clip order.
            var events_23 = Array.FindAll(DraratixSourceWeapons.Actions["heelkick_air"].events, e => e.kind == 2);
            if (events_23.Length != 2) throw new InvalidDataException("Original pose binding count");
            if (events_23[0].clip != "heelkick11a_sht_air_fr" || Math.Abs(events_23[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_23[0].nativeBind = new uint[] {2u,3251580306u,2143543888u,100u,0u,0u,0u };
            removed++;
            if (events_23[1].clip != "heelkick11a_sht_gnd_fr" || Math.Abs(events_23[1].time - 0.41666666f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_23[1].nativeBind = new uint[] {2u,3251580306u,1858655518u,100u,4600u,1u,0u };
            removed++;
            // The assist actions have a single request each. Their count check of 1 guards the
            // only index used, 0.
            var events_24 = Array.FindAll(DraratixSourceWeapons.Actions["assist_call_gnd"].events, e => e.kind == 2);
            if (events_24.Length != 1) throw new InvalidDataException("Original pose binding count");
            if (events_24[0].clip != "asist11a_sht_air_fr" || Math.Abs(events_24[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_24[0].nativeBind = new uint[] {2u,3251580306u,1844002544u,100u,0u,0u,0u };
            removed++;
            // The air assist binding is identical to the ground one, using key 1844002544u.
            var events_25 = Array.FindAll(DraratixSourceWeapons.Actions["assist_call_air"].events, e => e.kind == 2);
            if (events_25.Length != 1) throw new InvalidDataException("Original pose binding count");
            if (events_25[0].clip != "asist11a_sht_air_fr" || Math.Abs(events_25[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_25[0].nativeBind = new uint[] {2u,3251580306u,1844002544u,100u,0u,0u,0u };
            removed++;
            // Each awakening action has two requests on different clips. The second, on
            // moonsault11a at 0.6666667 (40 sixtieths), keeps 0u in the fifth slot but sets the
            // sixth slot to 5u, the only 5 in this method.
            var events_26 = Array.FindAll(DraratixSourceWeapons.Actions["awakening_gnd"].events, e => e.kind == 2);
            if (events_26.Length != 2) throw new InvalidDataException("Original pose binding count");
            if (events_26[0].clip != "15bakutyu2kai_sht_air_fr" || Math.Abs(events_26[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_26[0].nativeBind = new uint[] {2u,3251580306u,4027052795u,100u,0u,0u,0u };
            removed++;
            if (events_26[1].clip != "moonsault11a_sht_gnd_fr" || Math.Abs(events_26[1].time - 0.6666667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_26[1].nativeBind = new uint[] {2u,3251580306u,2240632369u,100u,0u,5u,0u };
            removed++;
            // awakening_air is identical to awakening_gnd. These are the last assignments,
            // bringing the counter to 101.
            var events_27 = Array.FindAll(DraratixSourceWeapons.Actions["awakening_air"].events, e => e.kind == 2);
            if (events_27.Length != 2) throw new InvalidDataException("Original pose binding count");
            if (events_27[0].clip != "15bakutyu2kai_sht_air_fr" || Math.Abs(events_27[0].time - 0f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_27[0].nativeBind = new uint[] {2u,3251580306u,4027052795u,100u,0u,0u,0u };
            removed++;
            if (events_27[1].clip != "moonsault11a_sht_gnd_fr" || Math.Abs(events_27[1].time - 0.6666667f) > 1e-5f) throw new InvalidDataException("Original pose request mismatch");
            events_27[1].nativeBind = new uint[] {2u,3251580306u,2240632369u,100u,0u,5u,0u };
            removed++;
            // The pod actions must have no kind-2 events at all. Nothing is written for them, but
            // if any of them gains a pose request, Attach throws instead of leaving that event
            // unbound.
            var events_28 = Array.FindAll(DraratixSourceWeapons.Actions["pod_ordinary_left"].events, e => e.kind == 2);
            if (events_28.Length != 0) throw new InvalidDataException("Original pose binding count");
            var events_29 = Array.FindAll(DraratixSourceWeapons.Actions["pod_ordinary_right"].events, e => e.kind == 2);
            if (events_29.Length != 0) throw new InvalidDataException("Original pose binding count");
            var events_30 = Array.FindAll(DraratixSourceWeapons.Actions["pod_release"].events, e => e.kind == 2);
            if (events_30.Length != 0) throw new InvalidDataException("Original pose binding count");
            // The total is the sum of the per-action counts: 10×3 + 2×8 + 4×3 + 3 + 2×5 + 4 + 2×8
            // + 2×2 + 2×1 + 2×2 = 101. A block edited to add or drop an assignment without a
            // matching increment makes this throw, even though all the per-action checks before it
            // passed.
            if (removed != 101) throw new InvalidDataException("Original binding extent");
        }
    }
}
