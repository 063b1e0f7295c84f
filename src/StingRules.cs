using System;

namespace GTA4Overhaul {
    // Chance() is the sting roll for a wanted level; WindowMinutes() is how long
    // after the stars clear the warning still reads as recent; Reckless() and
    // Shootout() are the extra grounds that are not a wanted level.
    internal static class StingRules {
        /// <summary>
        /// Stars outside 1..5 are clamped first; e.g. 3 stars with repAdd 0.1 give 0.35 + 0.30 +
        /// 0.1 = 0.75.
        /// </summary>
        public static float Chance(int stars, float repAdd) {
            // 0.35 plus 0.10 per star (1 to 5) plus repAdd, kept between 10% and 90%.
            return Math.Max(0.10f, Math.Min(0.90f, 0.35f + 0.10f * Math.Max(1, Math.Min(5, stars)) + repAdd));
        }
        public static int WindowMinutes(int stars) {
            // Six minutes per star after clamping: 1 star gives 6, 5 or more give 30.
            return Math.Max(1, Math.Min(5, stars)) * 6;
        }
        public static bool Reckless(float speed, int vehiclesNear, int seconds) {
            return speed > 25f && vehiclesNear >= 6 && seconds >= 8;
        }
        public static bool Shootout(int copKills, int healthLost) {
            // Heavy cop kills while losing little health; both limits include the boundary.
            return copKills >= 10 && healthLost <= 10;
        }
    }
}
