/*
 * Supplies a fixed table of 106 records, each tying an action name to a seed clip name, a playback
 * clip name, a first-row flag, a delta, seven unsigned arguments and parallel arrays of active
 * flags, times and weights. Nothing here computes or changes data; the static initializer builds
 * the whole array once and it is then read by index through Rows. Rows for one action sit next to
 * each other, and each run opens with a row whose first flag is set. The array order therefore
 * carries meaning and must be kept when rows are added, removed or moved.
 */
namespace EvsaVel.Stage3Preview
{
	/// <summary>
	/// Static holder with no instance state and no methods; its only member is the Rows table. The
	/// runtime runs the field initializer before Rows is first read, so a reader never sees a
	/// partly built array. All 106 rows and every array inside them are allocated at that moment.
	/// </summary>
	public static class DraratixNativeBindingReference
	{
		/// <summary>
		/// One step of an action, kept as plain public fields with no constructor logic or
		/// validation, so any combination of values can be assigned. The table keeps shape rules
		/// that the class itself does not enforce: args has seven entries in every row, active and
		/// times have equal lengths of one or two, and weights is one entry shorter than times.
		/// Because Row is a class, each element of Rows is a shared reference, and changing a field
		/// changes it for every holder of that row.
		/// </summary>
		public sealed class Row
		{
			/// <summary>
			/// Name of the action the row belongs to. Consecutive rows with the same action form
			/// one sequence, and each action name appears in exactly one unbroken run. Finding a
			/// sequence therefore means finding its first row and reading on until the name
			/// changes. Runs range from a single row (assist_call_gnd, assist_call_air, Back995,
			/// Back996, Back997, HeelEnter and HeelGroundContact) up to eight rows (sub_neutral,
			/// sub_neutral_air, spin_front_gnd and spin_front_air).
			/// </summary>
			public string action;

			/// <summary>
			/// Clip name the action starts from. It holds the same value on every row of a run, and
			/// it equals the clip of that run's first row. A reader can therefore take the seed
			/// from any row of a run and get the opening clip, even on later rows where clip has
			/// moved on to another name.
			/// </summary>
			public string seed;

			/// <summary>
			/// Clip this row plays. It matches seed on every row except five, each a later row of
			/// its run. The last spin_back row switches to acrobat12a_sht_gnd_fr. The second
			/// heelkick_gnd and heelkick_air rows switch to heelkick11a_sht_gnd_fr, and the second
			/// awakening_gnd and awakening_air rows switch to moonsault11a_sht_gnd_fr. args[2]
			/// follows clip rather than seed: each clip has its own args[2], and no two clips share
			/// one. A clip change must therefore come with the args[2] already used by that clip
			/// elsewhere in the table.
			/// </summary>
			public string clip;

			/// <summary>
			/// Set on the opening row of every run and clear on all the others, so a reader can
			/// split the table into sequences without comparing action names. Every single-row
			/// entry has it set. Rows with first set have args[4] of zero, with two exceptions:
			/// Back996 starts at 1800 and HeelGroundContact starts at 4100. Their times entries
			/// show the same values divided by 6000, 0.3 and 0.6833334.
			/// </summary>
			public bool first;

			/// <summary>
			/// Non-negative spacing value for the row. It is 0 on each opening row of a multi-row
			/// run. It is 1 on the last five entries, Back995 through HeelGroundContact, which are
			/// single-row runs with first set. Later rows carry values from 5 to 59. For example,
			/// cs_neutral_gnd reads 0, 9, 44, which sums to 53 over the run. sub_neutral reads 0,
			/// 25 and then six rows of 7, and spin_front_gnd reads 0, 59, five rows of 8, and then
			/// 11.
			/// </summary>
			public float delta;

			/// <summary>
			/// Seven unsigned values in fixed positions. Index 0 is 2 and index 1 is the same large
			/// constant in every row, and index 6 is 0 in every row. Index 2 is tied one-to-one to
			/// clip. Index 3 is 100 on every row except the third spin_back row, where it is 150.
			/// Index 4 never decreases while the clip stays the same within a run, and it sets
			/// times. Index 5 is 0 on most rows; 1, 2 and 5 appear only on certain opening or
			/// closing rows, such as 5 on the awakening clip-change rows.
			/// </summary>
			public uint[] args;

			/// <summary>
			/// Flags of 0 or 1, one for each entry of times. A row built with new int[1] holds a
			/// single 0. Within a run, the last flag of each row differs from the last flag of the
			/// row before it. cs_neutral_gnd reads 1, 0, 1, and spin_front_gnd opens with {0, 1}
			/// and then reads 0, 1, 0, 1, 0, 1, 0. The only two-entry rows, each {0, 1}, are the
			/// spin_front_gnd and spin_front_air openers and Back996.
			/// </summary>
			public int[] active;

			/// <summary>
			/// One value for each active entry. In every row the last entry equals args[4] divided
			/// by 6000. For example, 1000 gives 0.16666667, 5500 gives 0.9166667 and 6800 gives
			/// 1.1333334. Rows with args[4] of 0 use new float[1] or new float[2], which the
			/// runtime fills with zeros. Back996 is the only row with a non-zero earlier entry:
			/// 0.016666668 sits before 0.3, which is 1800 / 6000. Editing args[4] without editing
			/// times, or the other way round, breaks this match.
			/// </summary>
			public float[] times;

			/// <summary>
			/// One entry shorter than times in every row, so single-entry rows carry an empty array
			/// and two-entry rows carry one weight. The only non-zero weight is 0.5 on Back996. The
			/// two-entry spin_front_gnd and spin_front_air openers use new float[1], which the
			/// runtime fills with a zero.
			/// </summary>
			public float[] weights;
		}

		/// <summary>
		/// The explicit length 106 must equal the number of initializers, or the compiler rejects
		/// the array, so adding or removing a row means changing this count too. readonly locks
		/// only the array reference; elements can still be replaced and their fields rewritten by
		/// any code that reaches Rows. Several ground and air variants match field for field apart
		/// from action: spin_front_gnd and spin_front_air, heelkick_gnd and heelkick_air,
		/// assist_call_gnd and assist_call_air, and awakening_gnd and awakening_air. cs_neutral,
		/// cs_front and cs_back also share identical rows within each of gnd and air.
		/// </summary>
		public static readonly Row[] Rows = new Row[106]
		{
			new Row
			{
				// Opening row of the cs_neutral_gnd run, which, like every cs_ run, has three
				// rows. Across that run, args[4] goes 0, 1000, 5500, so dividing by 6000 gives
				// times of 0, 0.16666667 and 0.9166667. active goes 1, 0, 1 and delta goes 0, 9,
				// 44, while first is set only here. The cs_left and cs_right runs follow the same
				// numbers and differ only in seed, clip and args[2].
				action = "cs_neutral_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_neutral_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_neutral_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_gnd",
				seed = "legmiss11a_sht_gnd_fr",
				clip = "legmiss11a_sht_gnd_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1187368510u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_gnd",
				seed = "legmiss11a_sht_gnd_lf",
				clip = "legmiss11a_sht_gnd_lf",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2800808649u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_gnd",
				seed = "legmiss11a_sht_gnd_lf",
				clip = "legmiss11a_sht_gnd_lf",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 2800808649u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_gnd",
				seed = "legmiss11a_sht_gnd_lf",
				clip = "legmiss11a_sht_gnd_lf",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 2800808649u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_gnd",
				seed = "legmiss11a_sht_gnd_rt",
				clip = "legmiss11a_sht_gnd_rt",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2164833374u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_gnd",
				seed = "legmiss11a_sht_gnd_rt",
				clip = "legmiss11a_sht_gnd_rt",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 2164833374u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_gnd",
				seed = "legmiss11a_sht_gnd_rt",
				clip = "legmiss11a_sht_gnd_rt",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 2164833374u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_neutral_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_neutral_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_neutral_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_front_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_back_air",
				seed = "legmiss11a_sht_air_fr",
				clip = "legmiss11a_sht_air_fr",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 1473182064u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_air",
				seed = "legmiss11a_sht_air_lf",
				clip = "legmiss11a_sht_air_lf",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 3086730631u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_air",
				seed = "legmiss11a_sht_air_lf",
				clip = "legmiss11a_sht_air_lf",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 3086730631u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_left_air",
				seed = "legmiss11a_sht_air_lf",
				clip = "legmiss11a_sht_air_lf",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 3086730631u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_air",
				seed = "legmiss11a_sht_air_rt",
				clip = "legmiss11a_sht_air_rt",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2416151312u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_air",
				seed = "legmiss11a_sht_air_rt",
				clip = "legmiss11a_sht_air_rt",
				first = false,
				delta = 9f,
				args = new uint[7] { 2u, 3251580306u, 2416151312u, 100u, 1000u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.16666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "cs_right_air",
				seed = "legmiss11a_sht_air_rt",
				clip = "legmiss11a_sht_air_rt",
				first = false,
				delta = 44f,
				args = new uint[7] { 2u, 3251580306u, 2416151312u, 100u, 5500u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.9166667f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 25f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral",
				seed = "issei11a_sht_gnd_fr",
				clip = "issei11a_sht_gnd_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1575282726u, 100u, 3200u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.53333336f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 25f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 2600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.43333337f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_neutral_air",
				seed = "issei11a_sht_air_fr",
				clip = "issei11a_sht_air_fr",
				first = false,
				delta = 7f,
				args = new uint[7] { 2u, 3251580306u, 1290788712u, 100u, 3200u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.53333336f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_left",
				seed = "45sub11a_sht_air_fr",
				clip = "45sub11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 3530425044u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_left",
				seed = "45sub11a_sht_air_fr",
				clip = "45sub11a_sht_air_fr",
				first = false,
				delta = 16f,
				args = new uint[7] { 2u, 3251580306u, 3530425044u, 100u, 1600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.26666668f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_left",
				seed = "45sub11a_sht_air_fr",
				clip = "45sub11a_sht_air_fr",
				first = false,
				delta = 52f,
				args = new uint[7] { 2u, 3251580306u, 3530425044u, 100u, 6800u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 1.1333334f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_right",
				seed = "45sub11b_sht_air_fr",
				clip = "45sub11b_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2784022564u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_right",
				seed = "45sub11b_sht_air_fr",
				clip = "45sub11b_sht_air_fr",
				first = false,
				delta = 16f,
				args = new uint[7] { 2u, 3251580306u, 2784022564u, 100u, 1600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.26666668f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_right",
				seed = "45sub11b_sht_air_fr",
				clip = "45sub11b_sht_air_fr",
				first = false,
				delta = 52f,
				args = new uint[7] { 2u, 3251580306u, 2784022564u, 100u, 6800u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 1.1333334f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front",
				seed = "isseibs11a_sht_gnd_fr",
				clip = "isseibs11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 171395072u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front",
				seed = "isseibs11a_sht_gnd_fr",
				clip = "isseibs11a_sht_gnd_fr",
				first = false,
				delta = 14f,
				args = new uint[7] { 2u, 3251580306u, 171395072u, 100u, 900u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.15f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front",
				seed = "isseibs11a_sht_gnd_fr",
				clip = "isseibs11a_sht_gnd_fr",
				first = false,
				delta = 12f,
				args = new uint[7] { 2u, 3251580306u, 171395072u, 100u, 2200u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.36666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front_air",
				seed = "isseibs11a_sht_air_fr",
				clip = "isseibs11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 456949582u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front_air",
				seed = "isseibs11a_sht_air_fr",
				clip = "isseibs11a_sht_air_fr",
				first = false,
				delta = 14f,
				args = new uint[7] { 2u, 3251580306u, 456949582u, 100u, 900u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.15f },
				weights = new float[0]
			},
			new Row
			{
				action = "sub_front_air",
				seed = "isseibs11a_sht_air_fr",
				clip = "isseibs11a_sht_air_fr",
				first = false,
				delta = 12f,
				args = new uint[7] { 2u, 3251580306u, 456949582u, 100u, 2200u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.36666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_neutral",
				seed = "20kakb11a_sht_air_fr",
				clip = "20kakb11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1710560975u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "spin_neutral",
				seed = "20kakb11a_sht_air_fr",
				clip = "20kakb11a_sht_air_fr",
				first = false,
				delta = 20f,
				args = new uint[7] { 2u, 3251580306u, 1710560975u, 100u, 1500u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.25f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_neutral",
				seed = "20kakb11a_sht_air_fr",
				clip = "20kakb11a_sht_air_fr",
				first = false,
				delta = 24f,
				args = new uint[7] { 2u, 3251580306u, 1710560975u, 100u, 3900u, 2u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.65000004f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_left",
				seed = "37tksy11a_sht_air_fr",
				clip = "37tksy11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2952665483u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "spin_left",
				seed = "37tksy11a_sht_air_fr",
				clip = "37tksy11a_sht_air_fr",
				first = false,
				delta = 32f,
				args = new uint[7] { 2u, 3251580306u, 2952665483u, 100u, 3300u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.55f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_left",
				seed = "37tksy11a_sht_air_fr",
				clip = "37tksy11a_sht_air_fr",
				first = false,
				delta = 15f,
				args = new uint[7] { 2u, 3251580306u, 2952665483u, 100u, 3600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.6f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_left",
				seed = "37tksy11a_sht_air_fr",
				clip = "37tksy11a_sht_air_fr",
				first = false,
				delta = 12f,
				args = new uint[7] { 2u, 3251580306u, 2952665483u, 100u, 3600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.6f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_left",
				seed = "37tksy11a_sht_air_fr",
				clip = "37tksy11a_sht_air_fr",
				first = false,
				delta = 21f,
				args = new uint[7] { 2u, 3251580306u, 2952665483u, 100u, 5700u, 2u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.95000005f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_right",
				seed = "37tksy11b_sht_air_fr",
				clip = "37tksy11b_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 3630222203u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "spin_right",
				seed = "37tksy11b_sht_air_fr",
				clip = "37tksy11b_sht_air_fr",
				first = false,
				delta = 32f,
				args = new uint[7] { 2u, 3251580306u, 3630222203u, 100u, 3300u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.55f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_right",
				seed = "37tksy11b_sht_air_fr",
				clip = "37tksy11b_sht_air_fr",
				first = false,
				delta = 15f,
				args = new uint[7] { 2u, 3251580306u, 3630222203u, 100u, 3600u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.6f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_right",
				seed = "37tksy11b_sht_air_fr",
				clip = "37tksy11b_sht_air_fr",
				first = false,
				delta = 12f,
				args = new uint[7] { 2u, 3251580306u, 3630222203u, 100u, 3600u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.6f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_right",
				seed = "37tksy11b_sht_air_fr",
				clip = "37tksy11b_sht_air_fr",
				first = false,
				delta = 21f,
				args = new uint[7] { 2u, 3251580306u, 3630222203u, 100u, 5700u, 2u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.95000005f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_back",
				seed = "acrobat11a_sht_gnd_fr",
				clip = "acrobat11a_sht_gnd_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 220659830u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "spin_back",
				seed = "acrobat11a_sht_gnd_fr",
				clip = "acrobat11a_sht_gnd_fr",
				first = false,
				delta = 5f,
				args = new uint[7] { 2u, 3251580306u, 220659830u, 100u, 1200u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.20000002f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_back",
				seed = "acrobat11a_sht_gnd_fr",
				clip = "acrobat11a_sht_gnd_fr",
				first = false,
				delta = 19f,
				args = new uint[7] { 2u, 3251580306u, 220659830u, 150u, 4000u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.6666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_back",
				seed = "acrobat11a_sht_gnd_fr",
				clip = "acrobat12a_sht_gnd_fr",
				first = false,
				delta = 10f,
				args = new uint[7] { 2u, 3251580306u, 2968349880u, 100u, 0u, 0u, 0u },
				active = new int[1],
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 0u, 2u, 0u },
				active = new int[2] { 0, 1 },
				times = new float[2],
				weights = new float[1]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 59f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_gnd",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 11f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 6200u, 1u, 0u },
				active = new int[1],
				times = new float[1] { 1.0333334f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 0u, 2u, 0u },
				active = new int[2] { 0, 1 },
				times = new float[2],
				weights = new float[1]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 59f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1],
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 8f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 5100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.85f },
				weights = new float[0]
			},
			new Row
			{
				action = "spin_front_air",
				seed = "37tksfr11a_sht_air_fr",
				clip = "37tksfr11a_sht_air_fr",
				first = false,
				delta = 11f,
				args = new uint[7] { 2u, 3251580306u, 2290769485u, 100u, 6200u, 1u, 0u },
				active = new int[1],
				times = new float[1] { 1.0333334f },
				weights = new float[0]
			},
			new Row
			{
				action = "heelkick_gnd",
				seed = "heelkick11a_sht_air_fr",
				clip = "heelkick11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2143543888u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "heelkick_gnd",
				seed = "heelkick11a_sht_air_fr",
				clip = "heelkick11a_sht_gnd_fr",
				first = false,
				delta = 25f,
				args = new uint[7] { 2u, 3251580306u, 1858655518u, 100u, 4600u, 1u, 0u },
				active = new int[1],
				times = new float[1] { 0.7666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "heelkick_air",
				seed = "heelkick11a_sht_air_fr",
				clip = "heelkick11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 2143543888u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "heelkick_air",
				seed = "heelkick11a_sht_air_fr",
				clip = "heelkick11a_sht_gnd_fr",
				first = false,
				delta = 25f,
				args = new uint[7] { 2u, 3251580306u, 1858655518u, 100u, 4600u, 1u, 0u },
				active = new int[1],
				times = new float[1] { 0.7666667f },
				weights = new float[0]
			},
			new Row
			{
				action = "assist_call_gnd",
				seed = "asist11a_sht_air_fr",
				clip = "asist11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1844002544u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "assist_call_air",
				seed = "asist11a_sht_air_fr",
				clip = "asist11a_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 1844002544u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "awakening_gnd",
				seed = "15bakutyu2kai_sht_air_fr",
				clip = "15bakutyu2kai_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 4027052795u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "awakening_gnd",
				seed = "15bakutyu2kai_sht_air_fr",
				clip = "moonsault11a_sht_gnd_fr",
				first = false,
				delta = 40f,
				args = new uint[7] { 2u, 3251580306u, 2240632369u, 100u, 0u, 5u, 0u },
				active = new int[1],
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "awakening_air",
				seed = "15bakutyu2kai_sht_air_fr",
				clip = "15bakutyu2kai_sht_air_fr",
				first = true,
				delta = 0f,
				args = new uint[7] { 2u, 3251580306u, 4027052795u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "awakening_air",
				seed = "15bakutyu2kai_sht_air_fr",
				clip = "moonsault11a_sht_gnd_fr",
				first = false,
				delta = 40f,
				args = new uint[7] { 2u, 3251580306u, 2240632369u, 100u, 0u, 5u, 0u },
				active = new int[1],
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "Back995",
				seed = "kakub11a_sht_air_fr",
				clip = "kakub11a_sht_air_fr",
				first = true,
				delta = 1f,
				args = new uint[7] { 2u, 3251580306u, 3669926017u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "Back996",
				seed = "kakub11a_sht_air_fr",
				clip = "kakub11a_sht_air_fr",
				first = true,
				delta = 1f,
				args = new uint[7] { 2u, 3251580306u, 3669926017u, 100u, 1800u, 2u, 0u },
				active = new int[2] { 0, 1 },
				times = new float[2] { 0.016666668f, 0.3f },
				weights = new float[1] { 0.5f }
			},
			new Row
			{
				action = "Back997",
				seed = "kakub21a_sht_air_fr",
				clip = "kakub21a_sht_air_fr",
				first = true,
				delta = 1f,
				args = new uint[7] { 2u, 3251580306u, 2799666522u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "HeelEnter",
				seed = "heelkick11a_sht_air_fr",
				clip = "heelkick11a_sht_air_fr",
				first = true,
				delta = 1f,
				args = new uint[7] { 2u, 3251580306u, 2143543888u, 100u, 0u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1],
				weights = new float[0]
			},
			new Row
			{
				action = "HeelGroundContact",
				seed = "heelkick11a_sht_gnd_fr",
				clip = "heelkick11a_sht_gnd_fr",
				first = true,
				delta = 1f,
				args = new uint[7] { 2u, 3251580306u, 1858655518u, 100u, 4100u, 0u, 0u },
				active = new int[1] { 1 },
				times = new float[1] { 0.6833334f },
				weights = new float[0]
			}
		};
	}
}
