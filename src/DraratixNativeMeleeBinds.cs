/*
 * Holds five fixed seven-value unsigned integer arrays as public static fields. All five share
 * their first, second and fourth values, and differ only in their third, fifth or sixth values.
 */
using BepInEx;
namespace EvsaVel.Stage3Preview
{
    public static class DraratixNativeMeleeBinds
    {
        public static readonly uint[] Back995 = new uint[] { 2u,3251580306u,3669926017u,100u,0u,0u,0u };
        /// <summary>
        /// Matches Back995 except for its fifth and sixth values.
        /// </summary>
        public static readonly uint[] Back996 = new uint[] { 2u,3251580306u,3669926017u,100u,1800u,2u,0u };
        public static readonly uint[] Back997 = new uint[] { 2u,3251580306u,2799666522u,100u,0u,0u,0u };
        public static readonly uint[] HeelEnter = new uint[] { 2u,3251580306u,2143543888u,100u,0u,0u,0u };
        public static readonly uint[] HeelGroundContact = new uint[] { 2u,3251580306u,1858655518u,100u,4100u,0u,0u };
    }
}
