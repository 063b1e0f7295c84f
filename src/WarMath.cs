using System;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// The pure numbers of a turf war, kept free of game calls so they can be checked alone.
    /// </summary>
    internal static class WarMath
    {
        /// <summary>
        /// Attackers to kill for a war at level 1-5.
        /// </summary>
        public static int AttackersToKill(int level)
        {
            int[] kills = new int[] { 5, 6, 7, 8, 9 };
            // Level is clamped to 1-5, so level 1 needs 5 kills and level 5 needs 9.
            return kills[Math.Max(1, Math.Min(5, level)) - 1];
        }

        public static int DefendersMayFall(int level)
        {
            int[] fall = new int[] { 5, 8, 10, 12, 15 };
            // Level is clamped to 1-5, so level 1 allows 5 losses and level 5 allows 15.
            return fall[Math.Max(1, Math.Min(5, level)) - 1];
        }

        // cls 0 needs 6, any other class 5
        public static int NeedFor(int cls) { return cls == 0 ? 6 : 5; }

        // trust moves the need from -2 (below 20) to +2 (90 and up), never below 3
        public static int NeedForTrust(int cls, float trust)
        {
            // Trust 75 gives +1, so class 0 needs 7. Trust 10 gives -2, so class 1 needs 3.
            int bonus = trust >= 90f ? 2 : trust >= 70f ? 1 : trust >= 40f ? 0 : trust >= 20f ? -1 : -2;
            return Math.Max(3, NeedFor(cls) + bonus);
        }

        /// <summary>
        /// Bonus for the leftovers: 500 plus 400 each.
        /// </summary>
        public static int MopBonus(int leftovers)
        {
            // Negative leftovers count as 0, so the bonus is never below 500.
            return 500 + 400 * Math.Max(0, leftovers);
        }
    }
}
