/*
 * Holds a fixed table of reference cases, each pairing a clip identifier with the input reaction
 * expected for it. Each case says whether that clip counts as a primary release, a secondary
 * release or no input, and can carry free-text notes. The class is static, so the table is built
 * once when the type is first used and read directly through the Cases field. The Case type only
 * stores values: its constructor copies its arguments into get-only properties, so an entry cannot
 * change after it is built.
 */
namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixHardReactionReference
    {
        /// <summary>
        /// In every entry listed here exactly one of the three flags is true, but the constructor
        /// does not check this, so a new entry could set none or several. The two note arguments
        /// are null unless a clip carries an explanation.
        /// </summary>
        public static readonly Case[] Cases =
        {
            new Case("1052605_passive_resultEffect_no_input", null, false, false, true, null),
            new Case("1051460_passive_resultEffect_no_input", null, false, false, true, null),
            new Case("1362696_key_2_obvious_burnish_frame_1", null, false, false, true, null),
            new Case("1362782_key_2_obvious_burnish_frame_4", null, false, false, true, null),
            new Case("1362803_key_2_obvious_burnish_frame_5", null, true, false, false, null),
            new Case("1362949_key_2_obvious_burnish_frame_8", null, false, false, true, null),
            new Case("1365445_key_2_obvious_burnish_frame_34", null, false, false, true, null),
            new Case("1374863_flux_charge_frame_3", null, true, false, false, null),
            new Case("1375559_flux_charge_frame_49", null, false, false, true, null),
            new Case("1376536_flux_charge_frame_101", null, false, false, true, null),
            new Case("1378422_flux_charge_frame_221", null, true, false, false, null),
            new Case("1379366_flux_charge_frame_281", null, true, false, false, null),
            new Case("1380273_flux_charge_frame_339", null, true, false, false, null),
            new Case("1380301_flux_charge_frame_341", null, false, false, true, null),
            new Case("1380333_flux_charge_frame_343", null, false, false, true, null),
            new Case("1380343_flux_charge_frame_344", null, false, false, true, null),
            new Case("1384888_flux_charge_frame_633", null, false, false, true, null),
            new Case("1391190_burnish_release_frame_35_ui", null, false, false, true, null),
            new Case("1391250_burnish_release_frame_38", null, false, false, true, null),
            new Case("1391372_burnish_release_frame_45", null, false, false, true, null),
            new Case("1391389_burnish_release_frame_46", null, true, false, false, "held special input; Burnish input had already released before the impact"),
            new Case("1391416_burnish_release_frame_47", null, false, false, true, null),
            new Case("1392450_burnish_release_frame_105_actual_special_release", null, false, false, true, null),
            new Case("1392553_burnish_release_frame_110_after_forced_content", null, false, true, false, null),
            new Case("1585013_special_landing_stun_start", "hitstop-2 artifact; RecA tagged because this frame also has active Primary input", false, false, true, null),
            new Case("1585027_special_landing_stun_end", null, false, false, true, null),
            new Case("1585038_special_landing_stun_end2", null, false, false, true, null),
            new Case("1585043_special_landing_stun_end3", null, false, false, true, null)
        };

        /// <summary>
        /// Sealed, with get-only properties, so a case built here keeps the values it was given.
        /// </summary>
        public sealed class Case
        {
            /// <summary>
            /// Arguments are stored in the order given, and the three bools share one type, so
            /// swapping two of them still compiles and silently changes the expected reaction.
            /// </summary>
            public Case(string clipId, string pairingNote, bool primaryRelease, bool secondaryRelease, bool noInput, string interpretation)
            {
                ClipId = clipId;
                // Null when the clip has no pairing remark; readers must allow for that.
                PairingNote = pairingNote;
                PrimaryRelease = primaryRelease;
                SecondaryRelease = secondaryRelease;
                NoInput = noInput;
                // Null in all but one entry above.
                Interpretation = interpretation;
            }

            public string ClipId { get; }
            public string PairingNote { get; }
            public bool PrimaryRelease { get; }
            public bool SecondaryRelease { get; }
            public bool NoInput { get; }
            public string Interpretation { get; }
        }
    }
}
