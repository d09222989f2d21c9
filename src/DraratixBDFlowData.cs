/*
 * Exposes case and selector arrays by re-reading two fixtures' Value on every access.
 */
namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixBDFlowData
    {
        public static Case[] Cases => CasesFixture.Value;
        public static int[][] Selectors => SelectorsFixture.Value;
    }
}
