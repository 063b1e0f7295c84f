/*
 * Feature rules with no game calls: ride seating and car choice, crew-attack odds, street-war and
 * rival-dealer chances, outfit and look cycling, and finishing-move timings. Each static class
 * holds one feature's constants and the arithmetic that turns inputs into a chance, score, reward
 * or next choice, and results are clamped to fixed ranges. Only the crew-attack cost and cooldown
 * read settings, which they fetch from Ini on each access.
 */
using System;
using System.Collections.Generic;

namespace GTA4Overhaul
{
    // ============================================================================= Getting a ride
    internal static class RideRules
    {
        public const float SearchRadius = 60f;
        public const float ArriveDist = 22f;
        public const int BoardTimeoutMs = 15000;
        public const int SpawnAfterMs = 6000;
        public const int SearchEveryMs = 5000;
        public const int OrderEveryMs = 2500;
        public const int LeaveTimeoutMs = 7000;
        public const int SettleAfterSatMs = 5000;

        // Driver plus passengers
        public static int Capacity(int passengerSeats)
        {
            // Negative seat counts count as zero, so capacity is never below 1.
            return 1 + Math.Max(0, passengerSeats);
        }

        /// <summary>
        /// Need is clamped to 1-2, and any car with 1-4 passenger seats holds at least 2, so this
        /// is true exactly when the seat count is 1 to 4. For example, 1 seat and need 5 fits.
        /// </summary>
        public static bool Fits(int passengerSeats, int need)
        {
            if (passengerSeats < 1 || passengerSeats > 4) return false;
            return Capacity(passengerSeats) >= Math.Min(Math.Max(1, need), 2);
        }

        // Lower is better: distance, a penalty for an occupied car and for every seat missing
        public static float Score(float dist, int passengerSeats, int need, bool occupied)
        {
            // Each missing seat costs a full search radius; for example, 30 m away, 1 passenger
            // seat (capacity 2), need 4 and occupied scores 30 + 40 + 2 x 60 = 190.
            float penalty = occupied ? 40f : 0f;
            return dist + penalty + Math.Max(0, need - Capacity(passengerSeats)) * SearchRadius;
        }

        /// <summary>
        /// Converts m/s to mph with 2.237, then adds 8 mph, plus 15 more beyond 40 m. At 10 m/s and
        /// 50 m that gives 45.4 mph, held within 15-70; on foot the speed is always 40.
        /// </summary>
        public static float FollowMph(float ms, float dist, bool playerInCar)
        {
            if (!playerInCar) return 40f;
            float mph = ms * 2.237f + 8f + (dist > 40f ? 15f : 0f);
            return Math.Max(15f, Math.Min(70f, mph));
        }
    }

    // ============================================================================= Crew attacks
    internal static class AttackRules
    {
        public const int MinMen = 2;
        public const int MaxMen = 8;
        public const int MinMs = 240000;
        public const int MaxMs = 420000;
        public const int CarSeats = 4;

        public static int CostPerMan
        {
            // Read from Ini on every access: default 400, range 0-100000.
            get { return Ini.I("Tuning", "CrewAttackCostPerMan", 400, 0, 100000); }
        }

        public static int CooldownMs
        {
            // Read through Ini.Minutes on every access, with default 900000 and range 0-240.
            get { return Ini.Minutes("CrewAttackCooldownMinutes", 900000, 0, 240); }
        }

        /// <summary>
        /// Extra men above 2 add 0.05 each, up to 0.3 at 8. Trust above 50 lowers the odds and
        /// trust below raises them, by at most 0.2. For example, 5 men, weapon 2, trust 75 and
        /// district 0 give 0.35 + bonus + 0.06 + 0.15 - 0.1 - 0.05 = 0.41 + bonus, held within
        /// 0.1-0.9.
        /// </summary>
        public static float Odds(float avgLevel, float avgWeapon, int men, float trust, int districtClass)
        {
            float extraMen = Math.Min(0.3f, 0.05f * Math.Max(0, men - 2));
            float odds = 0.35f + CrewRules.OddsBonus(avgLevel) + 0.03f * Math.Max(0f, avgWeapon) + extraMen;
            odds -= Math.Max(-0.2f, Math.Min(0.2f, (trust - 50f) * 0.004f));
            if (districtClass == 0) odds -= 0.05f;
            return Math.Max(0.1f, Math.Min(0.9f, odds));
        }
    }

    // ============================================================================= Street war simulation
    internal static class WarSim
    {
        public const int TickMs = 20000;
        public const int ReturnRadius = 250;
        public const int NoteMs = 60000;

        /// <summary>
        /// Level counts as at least 1; level 3 with weapon 2 gives 0.5 + 0.45 + 0.1 = 1.05.
        /// </summary>
        public static float AllyPower(int level, int weapon)
        {
            return 0.5f + 0.15f * Math.Max(1, level) + 0.05f * Math.Max(0, weapon);
        }

        public static float KillChance(float totalPower)
        {
            // Rises 0.12 per power point and reaches its 0.9 cap at power 7.5.
            return Math.Min(0.9f, 0.12f * Math.Max(0f, totalPower));
        }

        public static float LossChance(int rivalsLeft, float totalPower)
        {
            if (rivalsLeft <= 0) return 0f;
            // Grows with the square root of rivals and shrinks with power; for example, 4 rivals
            // at power 10 give 0.1 x 2 / 2 = 0.1.
            float chance = 0.1f * (float)Math.Sqrt(rivalsLeft) / (1f + Math.Max(0f, totalPower) / 10f);
            return Math.Min(0.8f, chance);
        }

        /// <summary>
        /// At most one kill and one loss per tick, from two independent rolls; with no allies left,
        /// neither is rolled.
        /// </summary>
        public static void Tick(float totalPower, int rivalsLeft, int allies, Random rng, out int kills, out int losses)
        {
            kills = 0;
            losses = 0;
            if (allies <= 0) return;
            if (rng.NextDouble() < KillChance(totalPower)) kills = 1;
            if (rng.NextDouble() < LossChance(rivalsLeft, totalPower)) losses = 1;
        }
    }

    // ============================================================================= Rival dealers
    internal static class RivalRules
    {
        public const int WarNeed = 7;
        public const int WarMs = 360000;
        public const int SimMs = 20000;
        public const int LiveRadius = 220;
        public const int JoinRadius = 300;
        public const int MaxLive = 5;
        public const int MaxSpawnPerSide = 14;
        public const float FloodMul = 0.75f;
        public const float ShortageMul = 1.3f;
        public const int FloodGameMin = 360;
        public const int ShortageGameMin = 480;
        public const int CrackdownProtectMin = 180;
        public const int FavourJoinedWinner = 15;
        public const int FavourLoserOfWinner = -8;
        public const int FavourJoinedLoser = 5;
        public const int FavourWinnerAgainst = -5;
        public const float TrustShakenLoser = -6f;
        public const float TrustNewMasters = 55f;
        public const float TrustHeld = 8f;
        public const float TrustCrackdown = -10f;
        public const float TrustBossHit = -15f;

        // Game minutes that must pass between two events of a kind
        public static readonly long[] GapMin = { 10080L, 4320L, 5760L, 7200L };
        public static readonly double[] DailyChance = { 0.15, 0.3, 0.2, 0.12 };

        /// <summary>
        /// kind indexes GapMin, so it must be 0-3.
        /// </summary>
        public static bool May(int kind, long gameMin, long lastMin)
        {
            return gameMin - lastMin >= GapMin[kind];
        }

        public static float ScoreChance(float myPower, float otherPower, bool defender)
        {
            // For example, power 5 against 3 as defender gives 0.3 + 0.08 + 0.05 = 0.43, held
            // within 0.1-0.6.
            float chance = 0.3f + 0.04f * (myPower - otherPower) + (defender ? 0.05f : 0f);
            return Math.Max(0.1f, Math.Min(0.6f, chance));
        }

        public static bool AttackerWinsOnTime(int attScore, int defScore)
        {
            // A tie goes to the defender.
            return attScore > defScore;
        }

        public static int JoinReward(int myKills)
        {
            // Negative kills count as zero; 3 kills pay 1200 + 1200 = 2400.
            return 1200 + 400 * Math.Max(0, myKills);
        }
    }

    // ============================================================================= Look: cars, outfits, props
    internal static class LookRules
    {
        public const int PropMax = 30;

        /// <summary>
        /// The leading empty entry means no preferred car: Label shows it as the 'none' text, and
        /// CarModelsFor falls back to the defaults.
        /// </summary>
        public static readonly string[] CarChoices =
        {
            "", "premier", "oracle", "schafter", "admiral", "washington", "esperanto", "sentinel", "feroci", "merit",
            "intruder", "presidente", "primo", "solair", "vincent", "sultan", "stretch", "cavalcade", "landstalker",
            "huntley", "hellfury", "bobber", "sanchez", "pcj600", "nrg900", "vader", "freeway", "faggio"
        };

        static readonly string[] Bikes =
        {
            "hellfury", "bobber", "sanchez", "pcj600", "nrg900", "vader", "freeway", "faggio", "hexer", "innovation",
            "nightblade", "wayfarer", "diabolus", "lycan", "revenant"
        };

        /// <summary>
        /// Case-insensitive; null or empty is never a bike.
        /// </summary>
        public static bool IsBike(string model)
        {
            if (string.IsNullOrEmpty(model)) return false;
            foreach (var bike in Bikes)
                if (string.Equals(bike, model, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The next entry in the list in the given direction; an unknown current value starts at the first
        public static string Step(string[] list, string current, int dir)
        {
            if (list == null || list.Length == 0) return "";
            int at = -1;
            for (int i = 0; i < list.Length; i++)
            {
                if (string.Equals(list[i], current ?? "", StringComparison.OrdinalIgnoreCase)) { at = i; break; }
            }
            if (at < 0) return list[0];
            // The double modulo keeps the index non-negative when stepping back: at 0 with dir -1
            // in a 28-entry list, (-1 % 28 + 28) % 28 = 27.
            return list[((at + dir) % list.Length + list.Length) % list.Length];
        }

        public static int StepIndex(int cur, int count, int dir)
        {
            if (count <= 0) return 0;
            // Wraps both ways like Step; a count of zero or less gives 0.
            return ((cur + dir) % count + count) % count;
        }

        // Props run from -1 (none) to count - 1
        public static int StepProp(int cur, int count, int dir)
        {
            // Shifts the range up by one so 'none' becomes slot 0. For example, count 3 with cur
            // -1 and dir -1 gives slot 0, which wraps to 3 and returns prop 2. A cur below -1
            // counts as -1.
            int slots = count + 1;
            int slot = Math.Max(0, cur + 1);
            return ((slot + dir) % slots + slots) % slots - 1;
        }

        public static string[] CarModelsFor(string pref, string[] defaults)
        {
            // The preference goes first and the defaults follow unchanged; a preference already in
            // the defaults appears twice.
            if (string.IsNullOrEmpty(pref)) return defaults;
            var models = new string[defaults.Length + 1];
            models[0] = pref;
            Array.Copy(defaults, 0, models, 1, defaults.Length);
            return models;
        }

        // "component:drawable:texture,..." - malformed or out-of-range entries are skipped
        public static List<int[]> OutfitParse(string o)
        {
            var parts = new List<int[]>();
            if (string.IsNullOrEmpty(o)) return parts;
            foreach (var entry in o.Split(','))
            {
                string[] f = entry.Split(':');
                int comp, draw, tex;
                // Accepted ranges: component 0-199, drawable -1 to 999, texture 0-999; an entry
                // without exactly three fields is dropped.
                if (f.Length == 3 && int.TryParse(f[0], out comp) && int.TryParse(f[1], out draw) && int.TryParse(f[2], out tex) &&
                    comp >= 0 && comp < 200 && draw >= -1 && draw < 1000 && tex >= 0 && tex < 1000)
                    parts.Add(new[] { comp, draw, tex });
            }
            return parts;
        }

        public static bool OutfitHas(string o, int comp)
        {
            foreach (var part in OutfitParse(o))
                if (part[0] == comp) return true;
            return false;
        }

        /// <summary>
        /// Every entry for the component is updated; otherwise one is appended, dropping the oldest
        /// at 24 entries. The string is rebuilt from the parse, so malformed entries vanish:
        /// setting 4:2:1 on "3:1:0,x" gives "3:1:0,4:2:1".
        /// </summary>
        public static string OutfitSet(string o, int comp, int draw, int tex)
        {
            var parts = OutfitParse(o);
            bool found = false;
            foreach (var part in parts)
            {
                if (part[0] != comp) continue;
                part[1] = draw;
                part[2] = tex;
                found = true;
            }
            if (!found)
            {
                if (parts.Count >= 24) parts.RemoveAt(0);
                parts.Add(new[] { comp, draw, tex });
            }
            var text = new List<string>();
            foreach (var part in parts) text.Add(part[0] + ":" + part[1] + ":" + part[2]);
            return string.Join(",", text.ToArray());
        }

        public static string Label(string value, string none)
        {
            return string.IsNullOrEmpty(value) ? none : value.ToUpperInvariant();
        }
    }

    // ============================================================================= Finishing moves
    internal static class ExecRules
    {
        public const int AimMs = 1100;

        /// <summary>
        /// Melee finishes take 3500 ms and others 1200 ms.
        /// </summary>
        public static int FinishMs(bool melee)
        {
            return melee ? 3500 : 1200;
        }
    }
}
