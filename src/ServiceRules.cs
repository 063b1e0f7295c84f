/*
 * Central tuning for hired services. Fixed prices, odds, distances and timings are constants, and
 * Ini-backed values are fetched through Ini on every property access. Small pure helpers turn
 * distances, timestamps and random draws into decisions. The helpers keep no state: callers pass
 * in the current time, distances and a Random.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    internal static class ServiceRules
    {
        public const int GangMoleInformant = 1500;
        public const int GangMoleUndercover = 3000;
        public const int DropCut = 35, DropOdds = 85, HitCut = 50, HitOdds = 80, MoleOdds = 80;
        public const int SniperCover = 4000;
        public const int CoverKills = 4, CoverMs = 120000, CoverFirstMs = 2000, CoverRange = 200;
        public const int CoverNoTargetNoteMs = 20000, CoverTickMs = 100, NormalTickMs = 1000;
        /// <summary>
        /// Each getter calls Ini anew; nothing is cached in this class.
        /// </summary>
        public static int SniperHit { get { return Ini.I("Tuning", "SniperHitPrice", 3500, 0, 1000000); } }
        public static int SniperInformant { get { return Ini.I("Tuning", "SniperInformantPrice", CoverFirstMs, 0, 1000000); } }
        public static int SniperUndercover { get { return Ini.I("Tuning", "SniperUndercoverPrice", 3500, 0, 1000000); } }
        public static int SniperCooldownMs { get { return Ini.Seconds("SniperCooldownSeconds", 240000, 0, 3600); } }
        public static readonly double[] CoverTimesDefault = new double[]{0.47,2.21,2.93,3.9};
        /// <summary>
        /// Reads newline-separated lines of comma-separated numbers, skipping blank and '#' lines.
        /// Values are parsed with the invariant culture and kept only if at least 0 and below 60;
        /// others are dropped silently. The result is sorted ascending, and null means null input
        /// or nothing usable. Example: "3.9, 0.5\n# x\n70" gives [0.5, 3.9].
        /// </summary>
        public static double[] ParseTimes(string text) {
            if (text == null) return null;
            List<double> r = new List<double>();
            foreach (string line0 in text.Split('\n')) {
                string line = line0.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                foreach (string p0 in line.Split(',')) { double v; if (double.TryParse(p0.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0 && v < 60) r.Add(v); }
            }
            if (r.Count == 0) return null; r.Sort(); return r.ToArray();
        }
        public const int ButcherBackupMs = 240000;
        public static int ButcherBackupPrice { get { return Ini.I("Tuning", "ButcherBackupPrice", GangMoleInformant, 0, 1000000); } }
        public static int ButcherBackupCooldownMs { get { return Ini.Seconds("ButcherBackupCooldownSeconds", 180000, 0, 3600); } }
        public const int ButcherMolotovGapMs = 9000;
        public const float ButcherRange = 70f;
        public const float ButcherMolotovMin = 14f;
        /// <summary>
        /// True only for distances above 14 and up to 40, once now reaches nextMolotovAt. Past the
        /// cooldown, 20 throws, while 10 or 45 does not.
        /// </summary>
        public static bool ButcherThrowsMolotov(float distToTarget, int now, int nextMolotovAt) { return distToTarget > ButcherMolotovMin && distToTarget <= 40f && now >= nextMolotovAt; }
        public static int StrikeChaseMs { get { return Ini.Seconds("StrikeChaseSeconds", 30000, 5, 600); } }
        public static int StrikeApproachMs { get { return Ini.Seconds("StrikeApproachSeconds", 45000, 5, 900); } }
        public static int StrikeHardCapMs { get { return Ini.Seconds("StrikeHardCapSeconds", 240000, 30, 1800); } }
        public const int StrikeFightCapMs = 90000;
        public const int FightPauseMs = 3000;
        public const float ContactMelee = 10f, ContactGun = 40f;
        public const float MeleeKillMetres = 7f, GunKillMetres = 40f;
        public const float StrikeSpawnMin = 55f, StrikeSpawnMax = 85f;
        /// <summary>
        /// Melee crews count as in contact within 10 and gun crews within 40.
        /// </summary>
        public static bool InContact(bool melee, float nearestCrew) { return nearestCrew <= (melee ? ContactMelee : ContactGun); }
        public static int SureKillMs(bool melee) { return melee ? 25000 : 10000; }
        public static bool ChaseOver(int now, int lastContact, int start, bool onFoot, bool contact)
        {
            // Never over during contact. The clock runs from the last contact, or from start if
            // there has been none. The chase limit applies after any contact or when on foot; the
            // approach limit applies only with no contact and onFoot false. Example: no contact,
            // StrikeApproachMs 45000, start 0, now 50000 gives true.
            if (contact) return false;
            int lastSighting = lastContact != 0 ? lastContact : start;
            int limit = (lastContact != 0 || onFoot) ? StrikeChaseMs : StrikeApproachMs;
            return now - lastSighting > limit;
        }
        /// <summary>
        /// A kill may be finished within 7 for melee and within 40 for guns.
        /// </summary>
        public static bool MayFinishKill(bool melee, float nearestCrewToTarget) { return nearestCrewToTarget <= (melee ? MeleeKillMetres : GunKillMetres); }
        /// <summary>
        /// Kind 1 prices as an informant; every other kind prices as undercover.
        /// </summary>
        public static int SniperMole(int kind) { return kind == 1 ? SniperInformant : SniperUndercover; }
        public static int GangMole(int kind) { return kind == 1 ? GangMoleInformant : GangMoleUndercover; }
        public static int Delay(string kind, Random rng, bool remote)
        {
            // Any kind starting with "snipe" bypasses the switch: 25000..45000 when remote,
            // 8000..15000 otherwise, both inclusive because Next excludes its upper value.
            if (kind.StartsWith("snipe")) return remote ? rng.Next(25000,45001) : rng.Next(8000,15001);
            return Delay(kind, rng);
        }
        public static int Delay(string kind, Random rng)
        {
            // Unknown kinds use 25000..45000; gang-heist waits longest at 150000..300000.
            switch(kind)
            {
                case "snipe-hit": case "snipe-mole": return rng.Next(CoverNoTargetNoteMs, 40001);
                case "gang-drop": return rng.Next(40000, 70001); case "gang-hit": return rng.Next(50000, 90001);
                case "gang-courier": case "gang-van": return rng.Next(25000, 45001);
                case "snipe-courier": return rng.Next(CoverNoTargetNoteMs, 40001);
                case "butch-hit": case "butch-mole": case "butch-courier": case "butch-traitor": case "butch-witness": return rng.Next(12000, 25001);
                case "gang-heist": return rng.Next(150000, 300001);
                default: return rng.Next(25000, 45001);
            }
        }
        public static bool Roll(int oddsPercent, Random rng) { return rng.Next(CoverTickMs) < oddsPercent; }
        /// <summary>
        /// The bonus fraction is rounded to whole points and the sum clamped to 5..95. So 85 with
        /// 0.30 gives 115, clamped to 95, and 80 with 0.04 gives 84.
        /// </summary>
        public static int Odds(int baseOdds, float bonus) { return Math.Max(5, Math.Min(95, baseOdds + (int)Math.Round(bonus * 100))); }
    }
}
