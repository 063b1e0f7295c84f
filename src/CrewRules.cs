using System;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// Pure rules for the crew gameplay: crew levels and promotions, the backup call, the
    /// turf bagman payout, district prices and the crew's 5-star skills. No GTA calls, so
    /// they can be checked on their own.
    /// </summary>
    internal static class CrewRules
    {
        public const int HomeMs = 45000;
        public const int DefendMaxMen = 8;
        public const int AllyLeaveMs = 7000;
        public static int ArriveMs
        {
            get { return Ini.Seconds("BackupArriveSeconds", 35000, 20, 600); }   // tune in the ini
        }
        public const int BustMs = 600000;              // a busted member is inside for ten minutes
        public const int MaxWeapon = 7;                // up to an M4
        public const int BagmanCutPercent = 20;
        public const int QuitFailures = 3;

        public const float OfferBelow = 70f;

        public const float CoupBelow = 30f;
        public const float RevengeDrop = 10f;
        public const float RevengeRecover = 25f;

        /// <summary>
        /// XP needed to rise from the given level (none past level 5).
        /// </summary>
        public static int XpNeeded(int level)
        {
            int[] need = new int[] { 30, 80, 160, 300 };
            // Level 1 or lower needs 30, level 4 needs 300, and level 5 or higher returns
            // int.MaxValue, so no more rises happen.
            return level >= 5 ? int.MaxValue : need[Math.Max(1, level) - 1];
        }

        public static float DeathChance(int level)
        {
            // Level 1 gives 0.24 and level 4 gives 0.06. From level 5 the 0.04 floor holds.
            return Math.Max(0.04f, 0.30f - 0.06f * level);
        }

        public static int HurtMs(int level)
        {
            // Level is clamped to 1-5, so level 1 gives 480000 ms (8 min) and level 5 gives 180000
            // ms (3 min).
            return 480000 - 75000 * (Math.Max(1, Math.Min(5, level)) - 1);
        }

        public static float BustChance(int level)
        {
            // Level 1 gives 0.35 and level 5 gives 0.15. The 0.10 floor only applies from level 6.
            return Math.Max(0.10f, 0.40f - 0.05f * level);
        }

        public static int LawyerCost(int level)
        {
            // Level is not clamped here. Level 1 costs 1000 and level 5 costs 2600.
            return 600 + 400 * level;
        }

        private static readonly float[] LevelOdds = new float[] { 0f, 0.05f, 0.12f, 0.20f, 0.29f };

        /// <summary>
        /// Bonus toward the fight odds from a war team's average crew level.
        /// </summary>
        public static float OddsBonus(float avgLevel)
        {
            // Average levels are clamped to 1-5 and shifted so that 0 indexes LevelOdds.
            float v = Math.Max(1f, Math.Min(5f, avgLevel)) - 1f;
            int i = (int)Math.Floor(v);
            // At level 5 i is 4, and without this check i + 1 would run past the table.
            if (i >= 4) return LevelOdds[4];
            float f = v - i;
            // Straight-line blend between levels. An average of 2.5 gives 0.05 + 0.07 * 0.5 =
            // 0.085.
            return LevelOdds[i] + (LevelOdds[i + 1] - LevelOdds[i]) * f;
        }

        public static readonly string[] WeaponNames = new string[]
            { "Glock", "Desert Eagle", "Uzi", "MP5", "Shotgun", "Combat shotgun", "AK-47", "M4" };

        public static int WeaponCost(int tier)
        {
            int[] cost = new int[] { 0, 500, 800, 1300, 1800, 2600, 3600, 5000 };
            // Out-of-range tiers clamp to the Glock (0) or the M4 (7) rather than throwing.
            return cost[Math.Max(0, Math.Min(7, tier))];
        }

        public static int WeaponMinLevel(int tier)
        {
            int[] need = new int[] { 1, 1, 2, 2, 3, 3, 4, 5 };
            return need[Math.Max(0, Math.Min(7, tier))];
        }

        public static bool CanUpgradeWeapon(int tier, int level)
        {
            // Tier 7 is the top, so this checks the level required by the next tier. For example,
            // tier 5 to 6 needs level 4.
            return tier < 7 && level >= WeaponMinLevel(tier + 1);
        }

        public static int WeaponAmmo(int tier)
        {
            int[] ammo = new int[] { 200, 100, 300, 300, 60, 60, 200, 200 };
            return ammo[Math.Max(0, Math.Min(7, tier))];
        }

        /// <summary>A crew saved in the old 0-4 format: Glock, Uzi, Shotgun, AK-47, M4.</summary>
        public static int FromOldTier(int old)
        {
            int[] map = new int[] { 0, 2, 4, 6, 7 };
            // Old tiers 0-4 map to new tiers 0, 2, 4, 6, 7, and out-of-range values clamp to the
            // ends.
            return map[Math.Max(0, Math.Min(4, old))];
        }

        /// <summary>
        /// Whether the role has an ability in the slot (role 3 has only the first).
        /// </summary>
        public static bool HasAbility(int role, int slot)
        {
            // Only roles 0-3 and slots 0-1 have abilities. Role 3's second slot is empty.
            return role >= 0 && role <= 3 && (slot == 0 || (slot == 1 && role != 3));
        }

        public static string AbilityName(int role, int slot)
        {
            string[,] name = new string[,]
            {
                { "Resupply", "Full plates" },
                { "Heavy armour", "Intimidate" },
                { "Field medic", "Trauma kit" },
                { "Bulletproof tyres", "" }
            };
            // Only role is clamped; a slot other than 0 or 1 throws. Role 3 slot 1 gives an empty
            // name.
            return name[Math.Max(0, Math.Min(3, role)), slot];
        }

        public static string AbilityText(int role, int slot)
        {
            string[,] text = new string[,]
            {
                { "gives you ammo and 50% armour when you are low (every 2 min)",
                  "armour up to 100% instead of 50%, every 90 s" },
                { "he always has full armour",
                  "scares the witnesses around him so they stop calling (every 30 s)" },
                { "heals you 40% when you are below 40% health (every 90 s)",
                  "heals you fully when you are nearly dead and gets a downed bodyguard back up (every 2 min)" },
                { "run-flat tyres: while he is with you the tyres of your vehicle cannot be shot out (always on)", "" }
            };
            return text[Math.Max(0, Math.Min(3, role)), slot];
        }

        public static int AbilityCost(int role, int slot)
        {
            // Role 3 slot 1 costs 0 because it has no ability.
            int[,] cost = new int[,] { { 1500, 3000 }, { 1200, 1000 }, { 1200, 2500 }, { 1200, 0 } };
            return cost[Math.Max(0, Math.Min(3, role)), slot];
        }

        public static int AbilityMinLevel(int role, int slot)
        {
            // Level 99 keeps role 3's empty second slot out of reach.
            int[,] need = new int[,] { { 1, 3 }, { 1, 2 }, { 1, 3 }, { 1, 99 } };
            return need[Math.Max(0, Math.Min(3, role)), slot];
        }

        public static int AbilityCooldownMs(int role, int slot)
        {
            int[,] cd = new int[,] { { 120000, 90000 }, { 0, 30000 }, { 90000, 120000 }, { 0, 0 } };
            return cd[Math.Max(0, Math.Min(3, role)), slot];
        }

        /// <summary>
        /// Odds of the bagman surviving a bag run.
        /// </summary>
        public static float BagmanOdds(int level, float repBonus)
        {
            // Level 3 with no rep bonus gives 0.95, and the result is capped at 0.98.
            return Math.Min(0.98f, 0.92f + 0.01f * level + repBonus);
        }

        /// <summary>
        /// Failures needed for the first roll: 3 (a rookie) up to 7 (a 5-star member).
        /// </summary>
        public static int QuitThreshold(int level)
        {
            return 2 + Math.Max(1, Math.Min(5, level));
        }

        /// <summary>
        /// Chance added for each roll, per level: 30% for a rookie down to 14% for a 5-star.
        /// </summary>
        public static float QuitStep(int level)
        {
            return Math.Max(0.1f, 0.34f - 0.04f * Math.Max(1, Math.Min(5, level)));
        }

        /// <summary>
        /// The chance one roll fires.
        /// </summary>
        public static float QuitChance(int fails, int level, int loyalty)
        {
            int need = QuitThreshold(level);
            if (fails < need)
                return 0f;
            // Each failure past the threshold adds a step, and each loyalty point takes off 0.04.
            // A rookie with 4 failures and loyalty 0 gets 0.30 * 2 = 0.60. The result is clamped
            // to 0-0.9.
            float chance = QuitStep(level) * (fails - need + 1) - 0.04f * loyalty;
            return Math.Max(0f, Math.Min(0.9f, chance));
        }

        public static int TurfPrice(int districtClass, float trust)
        {
            int[] list = new int[] { 9000, 14000, 22000 };
            // Class and trust are clamped, and the price is truncated. Class 1 at trust 50 costs
            // 7000, and trust 0 makes the turf free.
            return (int)(list[Math.Max(0, Math.Min(2, districtClass))]
                         * Math.Max(0f, Math.Min(100f, trust)) / 100f);
        }

        /// <summary>
        /// Coup chance: none at CoupBelow trust or above, rising as trust falls below it, at most 45%.
        /// </summary>
        public static float CoupChance(float trust)
        {
            // Trust 20 gives 0.15 + 0.10 = 0.25. The 0.45 cap is reached at trust 0.
            return trust >= CoupBelow ? 0f : Math.Min(0.45f, 0.15f + (CoupBelow - trust) * 0.01f);
        }

        /// <summary>
        /// Recovery for the given hours, 0.1 per hour.
        /// </summary>
        public static float Recovery(float hours)
        {
            return 0.1f * hours;
        }
    }
}
