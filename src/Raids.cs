/*
 * Keeps police heat per zone, keyed by the normalized turf name, and compares it with a threshold
 * that a bribed judge or island chief raises. Raid blocks, protection windows and bribe timers are
 * all stored as end times on an internal game-minute counter. TickClock advances that counter from
 * the world clock, so TickClock must be called regularly or nothing expires. Save writes every
 * live timer as minutes remaining, and EnsureLoaded adds those minutes back onto the current
 * counter. Bribe prices grow with total heat up to caps read from GTA4Bribes.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA;
using GTA4Overhaul;

namespace GTA4Overhaul
{
    internal static class Raids
    {
        /// <summary>
        /// Zone key to the gameMin at which its raid block ends.
        /// </summary>
        public static readonly Dictionary<string, long> Until = new Dictionary<string, long>();
        /// <summary>
        /// Heat per zone, capped at 200 by AddHeat; HeatPos keeps the latest position seen, Names
        /// the display name, and Isle the island number.
        /// </summary>
        public static readonly Dictionary<string, float> Heat = new Dictionary<string, float>();
        public static readonly Dictionary<string, Vector3> HeatPos = new Dictionary<string, Vector3>();
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        public static readonly Dictionary<string, int> Isle = new Dictionary<string, int>();
        public static readonly System.Collections.Generic.Dictionary<int, long> ChiefUntil = new System.Collections.Generic.Dictionary<int, long>();
	public static readonly System.Collections.Generic.Dictionary<string, long> Protected = new System.Collections.Generic.Dictionary<string, long>();
	private static readonly System.Random protectRng = new System.Random();
	/// <summary>
	/// -1 means TickClock has not run yet, so its first call only records the time.
	/// </summary>
	private static int lastMinOfDay = -1;

	/// <summary>
	/// Heat dropped per zone today through LayLow; it resets when the game day index changes.
	/// </summary>
	private static readonly Dictionary<string, float> layLowUsed = new Dictionary<string, float>();
	private static long layLowDay = -1;
        public const int WarnCost = 600;
	public const float WarnReach = 12f;

        /// <summary>
        /// AddHeat bumps the three counters, and Count goes through the save file.
        /// </summary>
        public static int Count, AddedOk, SkippedNoZone, SkippedMission;
        private static long gameMin;

        public const float JudgeCut = 0.40f;
        public const float ChiefCut = 0.20f;
        public static long JudgeUntil, SlowUntil;
	public const float LayLowPerHour = 2f;
        public const float LayLowDailyCap = 12f;
        public static float BaseThreshold { get { return Ini.F("Tuning", "RaidHeatThreshold", 60f, 10f, 1000f); } }
        public static float HeatPerMinute { get { return Ini.F("Tuning", "RaidHeatPerMinute", 0.45f, 0f, 20f); } }
        public static int ZoneCooldownMs { get { return Ini.Minutes("RaidZoneCooldownMinutes", 2400000, 0, WarnCost); } }
        // Two cooldowns: a fixed per-zone one (40 min by default) and a random one
        // for any raid (35-50 min by default).
        public static int AnyCooldownMinMs { get { return Ini.Minutes("RaidAnyCooldownMinMinutes", 2100000, 0, WarnCost); } }
        /// <summary>
        /// Forces the maximum above the minimum so the random range is never empty.
        /// </summary>
        public static int AnyCooldownMaxMs { get { return Math.Max(AnyCooldownMinMs + 1, Ini.Minutes("RaidAnyCooldownMaxMinutes", 3000000, 0, WarnCost)); } }
        public const int DefaultChiefMax = 30000;
        public const int DefaultJudgeMax = 60000;
        private static int chiefMax = 30000, judgeMax = 60000;
        private static bool capsLoaded;
        public static long GameMinutes { get { return gameMin; } }
        public static string ZoneKey(Vector3 p) { return Boroughs.Norm(Boroughs.Turf(p)); }
        /// <summary>
        /// A zone with no entry is never blocked.
        /// </summary>
        public static bool Blocked(string zoneNorm) { long t; return Until.TryGetValue(zoneNorm, out t) && gameMin < t; }
        /// <summary>
        /// Skips computing the zone key when no raid has ever been recorded.
        /// </summary>
        public static bool BlockedAt(Vector3 p) { return Until.Count > 0 && Blocked(ZoneKey(p)); }
        public static int MinutesLeft(string zoneNorm) { long t; return Until.TryGetValue(zoneNorm, out t) ? (int)Math.Max(0, t - gameMin) : 0; }
        public static bool JudgeActive { get { return gameMin < JudgeUntil; } }
        public static bool ChiefActive(int isl) { long t; return ChiefUntil.TryGetValue(isl, out t) && gameMin < t; }
        /// <summary>
        /// With the default 60, a judge makes it 90; ThresholdFor then takes a chief zone to 112.5.
        /// </summary>
        public static float Threshold { get { return BaseThreshold * (JudgeActive ? 1.5f : 1f); } }
	// Per-zone threshold: a bribed judge raises every zone, a bribed chief only the
	// zone on her beat.
	public static float ThresholdFor(string zoneNorm)
	{
	    // An unknown zone leaves isl at 0, so it gets no chief bonus.
	    int isl; Isle.TryGetValue(zoneNorm, out isl);
	    return BaseThreshold * (JudgeActive ? 1.5f : 1f) * (isl > 0 && ChiefActive(isl) ? 1.25f : 1f);
	}

        // Cuts every zone's heat by the given fraction.
        public static void ReduceAll(float fraction)
        {
            // Copies the keys first, because writing to Heat while iterating its live key
            // collection throws. With fraction 0.4, a heat of 50 becomes 30.
            List<string> keys = new List<string>(Heat.Keys);
            foreach (string k in keys) Heat[k] = Heat[k] * (1f - fraction);
            Save();
        }

        public static void AddHeat(Vector3 p, float amount)
        {
            EnsureLoaded();
            // With HeatMul 1, an amount of 10 becomes 7.5, then 6.75 in a slow window, then 5.06
            // if the island chief is paid; heat that arrives while Director.Paused is dropped.
            amount *= 0.75f * Rep.HeatMul();
            if (gameMin < SlowUntil) amount *= 0.9f;
            if (Director.Paused) { SkippedMission++; return; }
            string z = ZoneKey(p);
            // Positions outside any zone, keyed as empty or "zone -1", add nothing.
            if (z.Length == 0 || z == "zone -1") { SkippedNoZone++; return; }
            AddedOk++;
            int isl = Boroughs.Island(p);
            if (ChiefActive(isl)) amount *= 0.75f;
            float cur; Heat.TryGetValue(z, out cur);
            Heat[z] = Math.Min(200f, cur + amount);
            HeatPos[z] = p;
            Isle[z] = isl;
            // The name is set only the first time a zone heats up; the position and island are
            // refreshed every time.
            if (!Names.ContainsKey(z)) Names[z] = Boroughs.Turf(p);
        }

        // Lay low: every zone's heat drops 2 per hour, at most 12 per zone
        // per game day.
        public static float LayLow(int hours)
        {
            // The day index is gameMin / 1440, and a new day clears every zone's used allowance.
            long today = gameMin / 1440L;
            if (today != layLowDay) { layLowDay = today; layLowUsed.Clear(); }

            float dropped = 0f;
            List<string> keys = new List<string>(Heat.Keys);
            foreach (string z in keys)
            {
                float used; layLowUsed.TryGetValue(z, out used);
                // The drop is the smallest of 2 per hour, what is left of the 12 daily cap, and
                // the current heat. For 4 hours with 6 used and a heat of 5, that is min(8, 6, 5)
                // = 5.
                float budget = Math.Min(Math.Min(LayLowPerHour * hours, LayLowDailyCap - used), Heat[z]);
                if (budget <= 0f) continue;
                Heat[z] -= budget;
                layLowUsed[z] = used + budget;
                dropped += budget;
            }
            Save();
            return dropped;
        }

        public static float LayLowLeftToday()
        {
            long today = gameMin / 1440L;
            // On a new day nothing has been used yet, so the full cap is left.
            if (today != layLowDay) return LayLowDailyCap;
            float most = 0f;
            foreach (KeyValuePair<string, float> kv in Heat)
            {
                float used; layLowUsed.TryGetValue(kv.Key, out used);
                // Reports the largest drop any single zone could still take today, limited by its
                // heat.
                most = Math.Max(most, Math.Min(LayLowDailyCap - used, kv.Value));
            }
            return Math.Max(0f, most);
        }

        public static void ReduceZone(string z, float amount)
        {
            float cur;
            // An unknown zone is left as is and no save happens.
            if (!Heat.TryGetValue(z, out cur)) return;
            Heat[z] = Math.Max(0f, cur - amount);
            Save();
        }

        public static int ChiefMax { get { LoadCaps(); return chiefMax; } }
        public static int JudgeMax { get { LoadCaps(); return judgeMax; } }

        // Reads chief_max / judge_max from GTA4Bribes.txt, once.
        // Missing or garbage values fall back to the defaults above.
        static void LoadCaps()
        {
            if (capsLoaded) return;
            // The flag is set before reading, so a missing or unreadable file is never retried
            // this session.
            capsLoaded = true;
            try
            {
                string path = System.IO.Path.Combine(GTA.Game.InstallFolder, "GTA4Bribes.txt");
                if (!System.IO.File.Exists(path)) return;
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    int v;
                    if (!int.TryParse(line.Substring(eq + 1).Trim(), out v)) continue;
                    // Values are clamped to 1000..10,000,000, and a later line for the same key
                    // wins.
                    v = Math.Max(1000, Math.Min(10000000, v));
                    if (key == "chief_max") chiefMax = v;
                    else if (key == "judge_max") judgeMax = v;
                }
            }
            catch { }
        }

        // heat 0 -> baseCost, heat >> h0 -> maxCost, rising along
        // 1-e^(-heat/h0).
        public static int BribePrice(int baseCost, int maxCost, float heat, float h0)
        {
            // Negative heat counts as 0. With base 3000, max 30000 and heat equal to h0, the
            // factor is 1 - e^-1 ≈ 0.632, which gives 20067.
            return (int)(baseCost + (maxCost - baseCost) * (1.0 - Math.Exp(-Math.Max(0f, heat) / h0)));
        }

        public static int ChiefCost(int isl)
        {
            // Priced on total heat across all zones, then scaled by Rep.BribeMul.
            return (int)(BribePrice(3000, ChiefMax, TotalHeat(), 45f) * Rep.BribeMul());
        }
        public static int JudgeCost()
        {
            // h0 of 150 makes the judge's price climb about three times more slowly than the
            // chief's.
            return (int)(BribePrice(8000, JudgeMax, TotalHeat(), 150f) * Rep.BribeMul());
        }
        public static float TotalHeat()
        {
            float t = 0;
            foreach (KeyValuePair<string, float> kv in Heat) t += kv.Value;
            return t;
        }

	public static int Hops(Vector3 a, Vector3 b)
	{
		// Counts district borders by default.
		return Hops(a, b, delegate(Vector3 p) { return Boroughs.Norm(Boroughs.District(p)); });
	}

	public static int Hops(Vector3 a, Vector3 b, Func<Vector3, string> nameOf)
	{
	    float dx = b.X - a.X, dy = b.Y - a.Y;
	    float len = (float)Math.Sqrt(dx * dx + dy * dy);
	    // Straight segments longer than 1800 units return 99 without sampling.
	    if (len > 1800f) return 99;
	    // Samples about every 70 units, with at least 3 points; a length of 700 gives 10 steps and
	    // 11 samples, all at a's height.
	    int steps = Math.Max(2, (int)(len / 70f));
	    string prev = null; int hops = 0;
	    for (int i = 0; i <= steps; i++)
	    {
		Vector3 p = new Vector3(a.X + dx * i / steps, a.Y + dy * i / steps, a.Z);
		string n = nameOf(p);
		if (string.IsNullOrEmpty(n)) continue;
		// Blank names are skipped without resetting prev, so A, blank, B counts one hop, while A,
		// B, A counts two.
		if (prev != null && n != prev) hops++;
		prev = n;
	    }
	    return hops;
	}

        public static string HotText()
        {
            // best starts at 0, so if no zone has positive heat the text is "NONE".
            string bestKey = null; float best = 0;
            foreach (KeyValuePair<string, float> kv in Heat)
                if (kv.Value > best) { best = kv.Value; bestKey = kv.Key; }
            if (bestKey == null) return "NONE";
            string nm = Names.ContainsKey(bestKey) ? Names[bestKey] : bestKey;
            // Shows the global Threshold, not the per-zone ThresholdFor.
            return nm.ToUpper() + " " + (int)best + "/" + (int)Threshold;
        }

        public static string Report()
        {
            List<KeyValuePair<string, float>> rows = new List<KeyValuePair<string, float>>(Heat);
            // Sorted hottest first.
            rows.Sort(delegate(KeyValuePair<string, float> x, KeyValuePair<string, float> y) { return y.Value.CompareTo(x.Value); });
            StringBuilder sb = new StringBuilder("TASK FORCE HEAT (RAID AT " + (int)Threshold + "): ");
            int n = 0;
            foreach (KeyValuePair<string, float> kv in rows)
            {
                // Because rows are sorted, stopping at the first value below 1 skips only smaller
                // ones; at most 5 zones are listed.
                if (kv.Value < 1f || n >= 5) break;
                string nm = Names.ContainsKey(kv.Key) ? Names[kv.Key] : kv.Key;
                sb.Append(nm.ToUpper() + " " + (int)kv.Value + (Blocked(kv.Key) ? " (RAID)" : "") + ". ");
                n++;
            }
            if (n == 0) sb.Append("NOTHING YET. ");
            sb.Append("JUDGE: " + (JudgeActive ? "ON PAYROLL " + (JudgeUntil - gameMin) + " MIN" : "NONE") + ". ");
            foreach (KeyValuePair<int, long> kv in ChiefUntil)
                if (gameMin < kv.Value) sb.Append("CHIEF " + (kv.Value - gameMin) + " MIN. ");
            return sb.ToString();
        }

        static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Heat.txt"); } }
        static bool loaded;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set first, so the file is read once; a bad number aborts the rest
            // through the catch but keeps lines already applied.
            loaded = true;
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq);
                    string val = line.Substring(eq + 1);
                    string[] f = val.Split(';');
                    // A heat row needs 7 fields in the order zone, heat, x, y, z, name, island.
                    if (key == "h" && f.Length >= 7)
                    {
                        // z;heat;x;y;z;name;isl
                        Heat[f[0]] = Ui.P(f[1]);
                        HeatPos[f[0]] = new Vector3(Ui.P(f[2]), Ui.P(f[3]), Ui.P(f[4]));
                        Names[f[0]] = f[5];
                        Isle[f[0]] = int.Parse(f[6]);
                    }
                    else if (key == "count") Count = int.Parse(val);
                    else if (key == "judge") JudgeUntil = gameMin + long.Parse(val);
                    else if (key == "chief" && f.Length >= 2) ChiefUntil[int.Parse(f[0])] = gameMin + long.Parse(f[1]);
                    else if (key == "raid" && f.Length >= 2) Until[f[0]] = gameMin + long.Parse(f[1]);
                    else if (key == "prot" && f.Length >= 2) Protected[f[0]] = gameMin + long.Parse(f[1]);
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, float> kv in Heat)
                {
                    Vector3 p;
                    // A zone with no stored position is not written.
                    if (!HeatPos.TryGetValue(kv.Key, out p)) continue;
                    int ch;
                    Isle.TryGetValue(kv.Key, out ch);
                    lines.Add("h=" + string.Join(";", new string[]
                    {
                        kv.Key, Ui.F(kv.Value), Ui.F(p.X), Ui.F(p.Y), Ui.F(p.Z),
                        Names.ContainsKey(kv.Key) ? Names[kv.Key] : kv.Key,
                        ch.ToString()
                    }));
                }
                lines.Add("count=" + Count);
                // Only timers still running are written, so expired ones vanish from the file.
                if (JudgeActive) lines.Add("judge=" + (JudgeUntil - gameMin));
                foreach (KeyValuePair<int, long> kv in ChiefUntil)
                    if (gameMin < kv.Value) lines.Add("chief=" + kv.Key + ";" + (kv.Value - gameMin));
                foreach (KeyValuePair<string, long> kv in Until)
                    if (gameMin < kv.Value) lines.Add("raid=" + kv.Key + ";" + (kv.Value - gameMin));
                foreach (KeyValuePair<string, long> kv in Protected)
                    if (gameMin < kv.Value) lines.Add("prot=" + kv.Key + ";" + (kv.Value - gameMin));
                // Rewrites the whole file on every save.
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch { }
        }

	public static bool StartOk(float distToCenter, float zoneRadius, float distToPlayer, float dz)
	{
	    // For a zone radius of 100, the start must be at least 140 units from the centre, 200 from
	    // the player, and within 8 in height.
	    return distToCenter >= zoneRadius + 40f && distToPlayer >= 200f && Math.Abs(dz) <= 8f;
	}

	public static int RandomProtectMinutes()
	{
	    double u = protectRng.NextDouble();
	    // The result runs from 2880 to 7200 minutes, two to five game days, and the power of 1.6
	    // favours shorter spans; u = 0.5 gives about 4300.
	    return (int)(1440 * (2 + 3 * Math.Pow(u, 1.6)));
	}

	public static void Protect(string zoneNorm, int minutes)
	{
	    // An empty key is not stored, but Save still runs.
	    if (zoneNorm.Length > 0) Protected[zoneNorm] = gameMin + minutes;
	    Save();
	}

	public static bool IsProtected(string zoneNorm)
	{
	    long until;
	    return Protected.TryGetValue(zoneNorm, out until) && gameMin < until;
	}

	public static void TickClock()
	{
	    try
	    {
		// Minutes into the game day, from 0 to 1439.
		int now = (int)GTA.World.CurrentDayTime.TotalMinutes;
		if (lastMinOfDay >= 0)
		{
		    int delta = now - lastMinOfDay;
		    // Crossing midnight wraps the difference: going from 1430 to 5 adds 15, so the counter
		    // only moves forward.
		    if (delta < 0) delta += 1440;
		    gameMin += delta;
		}
		lastMinOfDay = now;
	    }
	    catch { }
	}
    }
}
