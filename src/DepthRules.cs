#nullable enable

using System;

namespace GTA4Overhaul
{
    /// <summary>
    /// Pure maths for gang management: numbers in, numbers out.
    /// </summary>
    internal static class DepthRules
    {
        /// <summary>0..100 ranking of how well a turf is being held.</summary>
        public static int Security(int level, int men, int tier, bool message, bool leaderRecruited)
        {
            // Example: level 3, 4 men, tier 1, message active and no leader recruited gives 24 +
            // 32 + 20 = 76.
            float s = 8f * level
                + men * (5f + 3f * tier)
                + (message ? 20f : 0f)
                - (leaderRecruited ? 10f : 0f);
            // Clamped to 0..100, so a recruited leader on an empty level-0 turf gives 0, not -10.
            return (int)Math.Max(0f, Math.Min(100f, s));
        }

        /// <summary>Dollars per day that must be available to keep the crew paid in a turf.</summary>
        public static int Upkeep(int men, int tier)
        {
            // Example: 5 men at tier 2 cost 5 x 280 = 1400 a day.
            return men * (120 + 80 * tier);
        }

        /// <summary>Hire cost, dollars, by equipment tier: 0 Glocks, 1 Uzis+armour, 2 MP5s+full armour.</summary>
        public static int HireCost(int tier)
        {
            return 600 + 300 * tier;
        }

        /// <summary>Tier upgrade cost, dollars.</summary>
        public static int UpgradeCost(int tier)
        {
            return 3000 * (tier + 1);
        }

        /// <summary>How many defenders fit a turf at once: grows with your level and the men, never more than 10.</summary>
        public static int DefenderCap(int level, int men)
        {
            // Example: level 5 with 3 men gives 1 + 2 + 3 = 6. The level is halved with integer
            // division.
            return Math.Min(10, 1 + level / 2 + men);
        }

        /// <summary>
        /// Chance (0.05..0.8) that a crewman turns traitor: rises with risk and the number of men, falls with security, halved by an active message.
        /// </summary>
        public static float TraitorChance(int risk, float avgSecurity, int totalMen, bool messageActive)
        {
            // Example: risk 2, security 50, 10 men gives 0.3 x 1.3 x 0.7 x 1.5 ≈ 0.41, or about
            // 0.20 with a message.
            float c = 0.3f * (1f + 0.15f * risk) * (1f - 0.6f * avgSecurity / 100f) * (1f + 0.05f * totalMen);
            if (messageActive) c *= 0.5f;
            return Math.Max(0.05f, Math.Min(0.8f, c));
        }

        /// <summary>Game MINUTES (1440 per day) until a traitor's takeover: 2..5 in-game days, stretched by up to half with security.</summary>
        public static long TakeoverMinutes(Random rng, float security)
        {
            double d = 2.0 + 3.0 * rng.NextDouble();
            d *= 1.0 + 0.5 * security / 100.0;
            // Example: a roll of 0.5 gives 3.5 days, and at security 100 that becomes 5.25 days,
            // or 7560 minutes.
            return (long)(d * 1440.0);
        }

        /// <summary>Dollars skimmed per drop: a cut of the accrued crew pay, at least 40, capped at what has accrued.</summary>
        public static int SkimAmount(Random rng, float accrued)
        {
            // The cut is 12–22% of the accrued pay. The 40-dollar floor is then capped by the
            // accrued pay, so 30 accrued yields 30 and 0 yields 0.
            float a = Math.Max(40f, accrued * (0.12f + 0.1f * (float)rng.NextDouble()));
            return (int)Math.Max(0f, Math.Min(accrued, a));
        }

        private static float Cl(float v) { return v < 0f ? 0f : v > 100f ? 100f : v; }

        /// <summary>Loyalty lost on a bulk deal; more when it was ripped.</summary>
        public static float BulkDealLoyaltyLoss(bool ripped)
        {
            return ripped ? 10f : 6f;
        }

        /// <summary>Loyalty lost from a rival trust hit, at least 0.15.</summary>
        public static float LoyaltyLoss(float rivalTrustHit)
        {
            return Math.Max(0.15f, rivalTrustHit * 0.4f);
        }

        /// <summary>Traitor weighting: disloyal men are the ones who turn.</summary>
        public static float LoyaltyTraitorWeight(float loyalty)
        {
            // Loyalty 100 gives 1.0; loyalty 0 gives 5.0, five times the weight.
            return 1.0f + (100f - Cl(loyalty)) / 25f;
        }

        /// <summary>Global multiplier on the traitor chance, from the crew's average loyalty.</summary>
        public static float LoyaltyTraitorMul(float avgLoyalty)
        {
            // Ranges from 1.0 at full average loyalty to 2.0 at zero.
            return 1.0f + (100f - Cl(avgLoyalty)) / 100f;
        }

        /// <summary>A turf's income works less well with men who are not pulling their weight any more.</summary>
        public static float LoyaltyIncomeMul(float loyalty)
        {
            // Only a man who has gone visibly cold starts costing you money, and the multiplier is never lower than 85%.
            return loyalty >= 60f ? 1f : 0.85f + 0.15f * Cl(loyalty) / 60f;
        }

        /// <summary>Security points lost for a cold crew.</summary>
        public static int LoyaltySecurity(float loyalty)
        {
            // Truncates toward zero: loyalty 35 gives -6.
            return -(int)((100f - Cl(loyalty)) / 10f);  // -0..10
        }

        /// <summary>Loyalty men earn while the player is on their own ground, for the seconds spent there.</summary>
        public static float LoyaltyGainInTurf(float seconds)
        {
            return 0.6f * seconds / 60f; // ~0.6 a minute of presence
        }

        /// <summary>Chance an outsider strikes: falls with security, at least 1 in 10.</summary>
        public static float OutsiderTakeChance(float security)
        {
            // Security 100 gives max(0.1, 0.18) = 0.18; the floor only bites if security exceeds
            // 100.
            return Math.Max(0.1f, 0.6f * (1f - 0.7f * security / 100f));
        }

        /// <summary>Equipment tier name for the menus: 0 Glocks, 1 Uzis + armour, 2 full kit.</summary>
        public static string TierName(int tier)
        {
            // Any tier other than 0 or 1, including a negative one, is named as the full kit.
            return tier == 0 ? "Glocks" : tier == 1 ? "Uzis + armour" : "MP5s + full armour";
        }
    }
}
