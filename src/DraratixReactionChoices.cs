/*
 * Holds a fixed table of 148 reaction choices and looks one up by four keys: function, status,
 * airness and direction. Callers go through Get, which walks the static Rows array in declaration
 * order. It returns the first row whose four keys all match, or throws InvalidDataException when
 * no row matches. The table is built once by the static initializer and nothing here changes it
 * afterwards, so repeated calls with the same keys return the same Choice instance. Every row
 * carries a seven-element args array, and only the third element differs from row to row.
 */
namespace EvsaVel.Stage3Preview;

/// <summary>
/// The 148 knock-opponents-back choices, keyed by function family, status,
/// airness and direction.
/// </summary>
public static class DraratixReactionChoices
{
    /// <summary>
    /// One table row: four key fields that Get compares, and the args payload it hands back. Choice
    /// is a class with public mutable fields, so every lookup for the same keys returns the very
    /// object stored in Rows. Any write a caller makes to a field or to an args element is
    /// therefore seen by all later lookups and by anyone enumerating Rows. Every entry in Rows sets
    /// all five fields through an object initializer. A Choice built elsewhere without args would
    /// hold null there.
    /// </summary>
    public sealed class Choice
    {
        /// <summary>
        /// Function family key, compared first in Get. The table uses only 667, 684 and 697. Family
        /// 667 pairs with every status from 200 through 212, while 684 and 697 both use only the
        /// even statuses 300, 302, 304 and 306. A call such as Get(684, 301, false, 0) finds
        /// nothing and throws.
        /// </summary>
        public int function;
        /// <summary>
        /// Status key, which only has meaning together with function, because 684 and 697 reuse the
        /// same four status numbers with different args. Within family 667, statuses 200 and 201
        /// carry identical args for each airness and direction. Status 204 uses one value,
        /// 451603941, for all four ground directions and another, 199350955, for all four air
        /// directions.
        /// </summary>
        public int status;
        /// <summary>
        /// Direction key, 0 through 3 in the table. Statuses 200 through 207 of family 667, and
        /// every status of 684 and 697, have all four directions. Statuses 208 through 212 of 667
        /// have only 0 and 2, so Get(667, 210, false, 1) throws. In families 684 and 697,
        /// directions 1, 2 and 3 share one args value and direction 0 has its own, except status
        /// 306, where all four match. For example, 684/300 gives 2468063640 for direction 0 and
        /// 2468136028 for directions 1, 2 and 3.
        /// </summary>
        public int direction;
        /// <summary>
        /// Airness key: each status and direction pair has a ground row (false) and an air row
        /// (true). In families 684 and 697 the two rows hold the same args, so the flag does not
        /// change the result there. In family 667 the ground and air rows always differ. For
        /// example, status 200 direction 0 maps to 2866430726 on the ground and 3151066184 in the
        /// air.
        /// </summary>
        public bool air;
        /// <summary>
        /// Seven-value payload returned with the row. In every row, element 0 is 2, element 1 is
        /// 3251580306, element 3 is 100 and elements 4 to 6 are 0, so only element 2 tells rows
        /// apart. The array is reached by reference through the returned Choice, and nothing in the
        /// type stops writes into its elements. A change made through one lookup is visible to
        /// every later lookup of the same keys.
        /// </summary>
        public uint[] args;
    }

    /// <summary>
    /// Returns the row whose four keys equal the arguments, using a linear scan of Rows. The
    /// condition compares function, status, air and direction with &amp;&amp;, so a mismatch on an
    /// earlier key skips the later comparisons. Each call checks up to 148 rows, and a miss always
    /// walks the whole table before throwing. The parameters come in the order function, status,
    /// air, direction, which differs from the field order in Choice. So Get(697, 304, true, 0) asks
    /// for direction 0 in the air and yields the row whose args[2] is 198439747.
    /// </summary>
    public static Choice Get(int function, int status, bool air, int direction)
    {
        // Scans in declaration order and stops at the first full match. If a duplicate key tuple
        // were added, the earlier row would shadow the later one. The table as written has exactly
        // one row per tuple, so order does not affect which row is returned.
        foreach (var c in Rows)
            if (c.function == function && c.status == status && c.air == air && c.direction == direction)
                return c;
        // Reached only when no row matches. That covers any function other than 667, 684 or 697,
        // the odd statuses and anything outside 300 to 306 for 684 and 697, and statuses outside
        // 200 to 212 for 667. It also covers directions 1 and 3 for 667 statuses 208 to 212, and
        // any direction outside 0 to 3. Get never returns null, so callers that probe a
        // combination that may be missing have to catch this exception.
        throw new System.IO.InvalidDataException("Original reaction choice absent");
    }

    /// <summary>
    /// Public static table read by Get and also open to direct enumeration. Rows are grouped by
    /// function, then status, then airness with ground before air, then direction ascending. Get
    /// relies on that order only in that the first match wins. The 148 rows split into 64 for 667
    /// statuses 200 to 207 (eight each) and 20 for 667 statuses 208 to 212 (four each). Families
    /// 684 and 697 have 32 rows each. The readonly modifier prevents replacing the array, but its
    /// elements and their fields remain writable.
    /// </summary>
    public static readonly Choice[] Rows =
    {
        new() { function = 667, status = 200, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2866430726u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 1257209841u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2866622146u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 1830236518u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 3151066184u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 1541687487u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 3151370636u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 200, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 2082211368u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2866430726u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 1257209841u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2866622146u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 1830236518u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 3151066184u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 1541687487u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 3151370636u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 201, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 2082211368u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 445803674u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 4205269101u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 445972830u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 3713998586u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 194599892u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 3953944355u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 194917904u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 202, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 3428067764u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 55812727u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 3815153280u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 55889843u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 3298742295u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 307795257u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 4067273166u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 308279549u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 203, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 3583371097u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 451603941u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 451603941u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 451603941u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 451603941u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 199350955u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 199350955u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 199350955u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 204, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 199350955u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2458026781u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 2458250969u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2458250969u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 2458250969u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 2206839891u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 2207177111u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 2207177111u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 205, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 2207177111u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2432090182u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 2432090182u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 3917731839u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 3917731839u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 2180904712u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 2180904712u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 4169719985u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 206, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 4169719985u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 3917789755u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 3917789755u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2431757698u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 2431757698u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 4170157429u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 4170157429u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 2180684492u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 207, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 2180684492u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 208, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2042159359u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 208, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2042596667u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 208, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 1756616625u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 208, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 1756674677u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 209, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 1249789884u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 209, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 1249454712u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 209, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 1534423282u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 209, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 1534205238u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 210, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 3831072774u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 210, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 3831424450u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 210, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 4115840840u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 210, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 4116042380u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 211, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 4103154526u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 211, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 4103489178u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 211, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 3852082192u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 211, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 3852300756u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 212, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 449864134u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 212, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 450300930u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 212, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 198923912u, 100u, 0u, 0u, 0u } },
        new() { function = 667, status = 212, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 198982476u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 2468063640u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 2468063640u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 300, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 2468136028u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 422300898u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 422300898u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 302, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 422355238u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 926241747u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 926241747u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 304, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 926039575u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 684, status = 306, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 4193008321u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 3933816225u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 3933816225u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 300, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 3934136421u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 1512304102u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 1512304102u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 302, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 1512341538u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 198439747u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 198439747u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 304, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 198483591u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 0, air = false, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 1, air = false, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 2, air = false, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 3, air = false, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 0, air = true, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 1, air = true, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 2, air = true, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
        new() { function = 697, status = 306, direction = 3, air = true, args = new uint[] { 2u, 3251580306u, 4171520866u, 100u, 0u, 0u, 0u } },
    };
}
