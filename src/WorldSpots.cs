using System;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// The small spots that make the city read as lived-in. This file adds no
    /// behaviour of its own - it only says where spots sit.
    /// </summary>
    internal static class WorldSpots
    {
        /// <summary>Metres along each side of a cell.</summary>
        public const float Cell = 400f;

        public static int CellOf(float v)
        {
            // Floor, not truncation, so -1 m lands in cell -1 rather than sharing cell 0.
            return (int)Math.Floor(v / Cell);
        }

        /// <summary>The one way to pack two cell indices into a map key.
        /// Do not hand-roll this in a feature file.</summary>
        public static long Key(int cx, int cy)
        {
            // cx fills the high 32 bits. cy goes through uint so a negative value does not
            // sign-extend over cx; cy -1 becomes 0x00000000FFFFFFFF.
            return ((long)cx << 32) ^ (uint)cy;
        }

        /// <summary>Whether a cell holds a spot, and where. Outcomes depend only on the cell and
        /// the salt, and not on the player's position.</summary>
        private static int Hash(int cx, int cy, int salt)
        {
            // Products overflow and wrap freely; only the bits matter.
            int h = cx * 73856093 ^ cy * 19349663 ^ salt * 83492791;
            h ^= h >> 13;
            h *= 1540483477;
            h ^= h >> 15;
            // The sign bit is masked off so % 100 always lands in 0..99.
            return h & 0x7fffffff;
        }

        /// <summary>0..99, so a feature can tune keep and lock off one roll.</summary>
        public static int Roll(int cx, int cy, int salt)
        {
            return Hash(cx, cy, salt) % 100;
        }

        public static bool Spot(int cx, int cy, int salt, int chancePercent, float z, out Vector3 pos)
        {
            int h = Hash(cx, cy, salt);
            pos = new Vector3(0, 0, z);
            // A chance of 0 never places a spot; 100 always does.
            if (h % 100 >= chancePercent) return false;
            // Ten bits each from separate ranges of the hash, so X and Y vary independently.
            float fx = ((h >> 7) & 0x3ff) / 1023f;
            float fy = ((h >> 17) & 0x3ff) / 1023f;
            // The spot stays within 10%..90% of the cell, 40 m from any edge. For example, cell 2
            // with fraction 0.5 gives 1000 m.
            pos = new Vector3((cx + 0.1f + 0.8f * fx) * Cell, (cy + 0.1f + 0.8f * fy) * Cell, z);
            return true;
        }
    }
}
