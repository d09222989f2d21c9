namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixHardReactionReference
    {
        /// <summary>
        /// One timed binding within a reference case: the tick it fires at and its arguments.
        /// </summary>
        public sealed class Bind
        {
            public int tick;
            public uint[] args;
        }

        /// <summary>
        /// One expected hard-hit reaction, keyed by status, direction and airborne flag.
        /// </summary>
        public sealed class Case
        {
            public int status;
            public int direction;
            public bool air;
            public int[][] states;
            public Bind[] binds;
        }

        /// <summary>
        /// The recorded hard-reaction timelines. The table holds no case, so the timeline check
        /// reports its case count as failed.
        /// </summary>
        public static readonly Case[] Cases = new Case[0];
    }
}
