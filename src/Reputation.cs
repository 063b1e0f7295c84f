/*
 * Keeps the player's reputation in static state: four tracks, a single ruthless-to-diplomat style
 * value and a favor value per gang. This state loads from a text file in the game folder on the
 * first read and is rewritten in full after every change. Each change also appends a short note to
 * a six-entry history and may flash it on screen. Most derived multipliers and bonuses come in a
 * pure "Of" form that takes its inputs, plus a parameterless form that loads and passes the
 * current values. A Script ticks once a second to apply daily drift, and toggles a text panel
 * built from these numbers plus heat, money and loyalty lines, guarded by the shared Ui.Owner
 * string. A separate menu class holds rows and a cursor, skips heading rows on numpad moves and
 * draws itself in one of three skins.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    // REPUTATION, a record on four tracks: DEALING, HEISTS, TURF and HITS, each 0..100, saved to a
    // text file in the game folder.
    // STYLE, one axis from RUTHLESS (-100) to DIPLOMAT (+100). Ruthless and diplomatic play each bring
    // their own bonuses and penalties; the multipliers below are read by the rest of the mod.
    // Both style and the gang favor values drift back towards the middle once per game day.
    static class Rep
    {
        /// <summary>
        /// These keys are the file's keys and the only ones Add accepts; any other string is
        /// ignored by Add and reads as 0 from Get.
        /// </summary>
        public const string Dealing = "dealing", Heist = "heist", Turf = "turf", Hit = "hit";
        /// <summary>
        /// Public and also set by Load; every path here that changes it (Load, StyleAdd, drift)
        /// keeps it within -100..100.
        /// </summary>
        public static float Style; // -100 ruthless .. +100 diplomatic
        private static readonly string[] Tracks = { Dealing, Heist, Turf, Hit };
        /// <summary>
        /// Load fills it with 0 for every track, so members that index it directly (Overall, the
        /// turf and hit wrappers, Effects) call Load first.
        /// </summary>
        private static readonly Dictionary<string, float> val = new Dictionary<string, float>();
        /// <summary>
        /// Note caps it at six entries by dropping the oldest; the panel shows only the last three.
        /// </summary>
        public static readonly List<string> Recent = new List<string>();
        /// <summary>
        /// Set before the file is read, so a failed or partial read is not retried and leaves
        /// defaults for anything not parsed.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// Evaluated on every access, so Load and Save each resolve the path themselves.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Game.InstallFolder, "GTA4Rep.txt"); } }
        /// <summary>
        /// Reads "key=value" lines, splitting at the first '=' and parsing the value with the
        /// invariant culture. Lines with no '=', with '=' first, or with an unparsable value are
        /// skipped, as are unknown keys. For example "fav3=80" sets favor[3], while "fav9" fails
        /// the index check and "fav10" fails the length check.
        /// </summary>
        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Defaults are set before the existence check, so with no file all tracks start at 0,
            // style keeps its initial 0 and every favor keeps 50.
            foreach (string t in Tracks) val[t] = 0f;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string ln in File.ReadAllLines(FilePath))
                {
                    int eq = ln.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = ln.Substring(0, eq).Trim();
                    float f;
                    if (!float.TryParse(ln.Substring(eq + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) continue;
                    // Each value is clamped to its own range, so a hand-edited file cannot put
                    // style outside -100..100 or a track or favor outside 0..100.
                    if (k == "style") Style = Clamp(f, -100f, 100f);
                    else if (k.StartsWith("fav") && k.Length == 4 && char.IsDigit(k[3]) && k[3] - '0' < favor.Length) favor[k[3] - '0'] = Clamp(f, 0f, 100f);
                    else if (val.ContainsKey(k)) val[k] = Clamp(f, 0f, 100f);
                }
            }
            catch { }
        }
        /// <summary>
        /// Rewrites the whole file on each call: four tracks, then style, then one line per favor,
        /// each with one decimal in the invariant culture so Load parses it back. For example 12.34
        /// is stored as 12.3. Any IO error is swallowed, and the in-memory values stay as they are.
        /// </summary>
        public static void Save()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (string t in Tracks) sb.AppendLine(t + "=" + val[t].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("style=" + Style.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                for (int i = 0; i < favor.Length; i++) sb.AppendLine("fav" + i.ToString() + "=" + favor[i].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Returns lo below the range and hi above it; for example Clamp(130, 0, 100) gives 100.
        /// </summary>
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// An unknown track name gives 0 instead of throwing.
        /// </summary>
        public static float Get(string track) { Load(); float v; return val.TryGetValue(track, out v) ? v : 0f; }
        /// <summary>
        /// Plain average of the four tracks; for example 40, 20, 0 and 0 give 15.
        /// </summary>
        public static float Overall() { Load(); return (val[Dealing] + val[Heist] + val[Turf] + val[Hit]) / 4f; }

        /// <summary>
        /// Every note goes into the history; it is put on screen only when ms is positive, and
        /// display errors are swallowed so the caller still reaches its Save.
        /// </summary>
        private static void Note(string text, int ms)
        {
            Recent.Add(text);
            // Keeps the newest six.
            if (Recent.Count > 6) Recent.RemoveAt(0);
            try { if (ms > 0 && Math.Abs(0) == 0) Game.DisplayText(text, ms); } catch { }
        }
        /// <summary>
        /// Clamps the new total, so at 98 an amount of 5 stores 100 but the note still says +5.
        /// Only changes of 2 or more are flashed for 2.5 s; smaller ones go only into the history.
        /// Each accepted change is saved at once.
        /// </summary>
        public static void Add(string track, float amount, string why = null)
        {
            Load();
            if (!val.ContainsKey(track) || amount == 0f) return;
            val[track] = Clamp(val[track] + amount, 0f, 100f);
            // A positive amount gets " +" in front; a negative one gets only a space, because the
            // minus sign comes from the number itself, as in "Rep heist -3".
            Note("Rep " + track + (amount > 0 ? " +" : " ") + amount.ToString("0.#") + (why != null ? " (" + why + ")" : ""), Math.Abs(amount) >= 2f ? 2500 : 0);
            Save();
        }
        /// <summary>
        /// Negative deltas move towards ruthless and positive ones towards diplomat. A zero delta
        /// returns before any note or save. Only changes of 4 or more are flashed.
        /// </summary>
        public static void StyleAdd(float delta, string why)
        {
            Load();
            if (delta == 0f) return;
            Style = Clamp(Style + delta, -100f, 100f);
            // The label follows the sign: -5 reads "Ruthless -5" and +2 reads "Diplomat +2".
            Note((delta < 0 ? "Ruthless " : "Diplomat ") + (delta > 0 ? "+" : "") + delta.ToString("0.#") + (why != null ? " (" + why + ")" : ""), Math.Abs(delta) >= 4f ? 2500 : 0);
            Save();
        }
        // style change capped per key and time window, counted in 0.1-style points
        public static void StyleAddCapped(string key, float delta, float cap, int windowMs) { StyleAddCapped(key, delta, cap, windowMs, null); }
        /// <summary>
        /// Each key owns a cell of [window start tick, tenths awarded]. The window restarts once
        /// more than windowMs has passed since it began, not since the last award. Both directions
        /// spend the same budget. Example with cap 3: a first delta of 2 awards 2 (cell 20), a
        /// second delta of 2 awards only 1 (cell 30), and a third awards nothing until the window
        /// restarts.
        /// </summary>
        public static void StyleAddCapped(string key, float delta, float cap, int windowMs, string why)
        {
            int now = Environment.TickCount;
            int[] cell;
            if (!caps.TryGetValue(key, out cell) || now - cell[0] > windowMs) { cell = new int[] { now, 0 }; caps[key] = cell; }
            float room = cap - cell[1] / 10f;
            float awrd;
            if (delta < 0f) awrd = -Math.Min(-delta, room); else awrd = Math.Min(delta, room);
            // Nothing is awarded once the window's budget is used up.
            if (room <= 0f || awrd == 0f) return;
            // The amount is stored rounded to tenths, so an award of 0.26 adds 3 to the counter.
            cell[1] += (int)Math.Round(Math.Abs(awrd) * 10f);
            StyleAdd(awrd, why);
        }

        // FRIENDLY GANGS: a favor value per gang (50 to start), friendly from FriendlyAt upwards
        private static readonly float[] favor = { 50f, 50f, 50f, 50f, 50f, 50f, 50f, 50f };
        public const float FriendlyAt = 70f;
        /// <summary>
        /// An out-of-range gang index reads as a neutral 50, so Friendly is false for it.
        /// </summary>
        public static float Favor(int g) { Load(); return g >= 0 && g < favor.Length ? favor[g] : 50f; }
        public static bool Friendly(int g) { return Favor(g) >= FriendlyAt; }
        /// <summary>
        /// Ignores bad indexes and zero deltas, and clamps favor to 0..100. The note appears only
        /// on crossing upwards into friendly; falling back below gives no note.
        /// </summary>
        public static void FavorAdd(int g, float delta, string why)
        {
            Load();
            if (g < 0 || g >= favor.Length || delta == 0f) return;
            bool was = favor[g] >= FriendlyAt;
            favor[g] = Clamp(favor[g] + delta, 0f, 100f);
            if (!was && favor[g] >= FriendlyAt) Note("A gang likes you now: ask for backup in the B menu", 3500);
            Save();
        }
        private static long driftDay = -1; // game day the drift was last applied; -1 = not yet read
        /// <summary>
        /// Converts minutes to whole game days at 1440 a day. After the first call, each new day
        /// applies one drift step, with at most 5 steps per call, so a jump from day 3 to day 20
        /// drifts only 5 days. A day number at or below the stored one changes nothing, so after
        /// time goes backwards drift waits until the stored day is passed again.
        /// </summary>
        public static void DriftTick(long gameMinutes)
        {
            // the first call only records the day
            long day = gameMinutes / 1440L;
            if (driftDay < 0) { driftDay = day; return; }
            if (day <= driftDay) return;
            int days = (int)Math.Min(5L, day - driftDay); driftDay = day;
            Load();
            // DriftOf snaps style within 1 of zero to 0 (0.6 becomes 0), and FavorDriftOf snaps
            // favor between 49 and 51 to 50.
            for (int k = 0; k < days; k++) { Style = DriftOf(Style); for (int i = 0; i < favor.Length; i++) favor[i] = FavorDriftOf(favor[i]); }
            Save();
        }
        /// <summary>
        /// Save does not write this, so every cap window starts fresh each session.
        /// </summary>
        private static readonly Dictionary<string, int[]> caps = new Dictionary<string, int[]>(); // key -> [reset tick, awarded in 0.1-style points]

        public static string Level()
        {
            float o = Overall();
            // Thresholds run on the overall average; for example 30 gives "Known face" and exactly
            // 85 gives "Kingpin".
            return o < 10 ? "Nobody" : o < 25 ? "Street hustler" : o < 45 ? "Known face" : o < 65 ? "Made man" : o < 85 ? "Boss" : "Kingpin";
        }

        // ---- style curves (-100 ruthless .. +100 diplomat); the multipliers are 1.0 at style 0 ----
        public static float RuthOf(float style) { return Clamp((-style - 20f) / 80f, 0f, 1f); }
        /// <summary>
        /// Both curves are 0 between -20 and +20 and reach 1 at the ends, and at most one is
        /// nonzero at a time. For example style 60 gives Dip (60-20)/80 = 0.5, and style -100 gives
        /// Ruth 1.
        /// </summary>
        public static float DipOf(float style) { return Clamp((style - 20f) / 80f, 0f, 1f); }

        public static float Ruth() { Load(); return RuthOf(Style); }                       // 0..1 how far ruthless
        public static float Dip() { Load(); return DipOf(Style); }                         // 0..1 how far diplomatic
        /// <summary>
        /// Only one term acts at a time, so heat runs from 1.2 at style -100 down to 0.9 at style
        /// +100.
        /// </summary>
        public static float HeatMulOf(float style) { return 1f + 0.2f * RuthOf(style) - 0.1f * DipOf(style); }
        public static float BribeMulOf(float style) { return 1f + 0.3f * RuthOf(style) - 0.2f * DipOf(style); }
        /// <summary>
        /// Traitor odds go down to 0.65 when fully ruthless and up to 1.4 when fully diplomatic.
        /// </summary>
        public static float TraitorMulOf(float style) { return 1f - 0.35f * RuthOf(style) + 0.4f * DipOf(style); }
        /// <summary>
        /// Turf rep adds on top of style, so at style 0 with turf 100 income is 1.15, not 1.0.
        /// </summary>
        public static float IncomeMulOf(float style, float turfRep) { return 1f + 0.1f * RuthOf(style) - 0.08f * DipOf(style) + 0.15f * turfRep / 100f; }
        /// <summary>
        /// Math.Round rounds halves to even: style -100 gives 10, style 100 gives -5, and style 60
        /// gives -2.5, which rounds to -2.
        /// </summary>
        public static int SecurityBonusOf(float style) { return (int)Math.Round(10f * RuthOf(style) - 5f * DipOf(style)); }
        public static float BackupMulOf(float style) { return 1f - 0.2f * DipOf(style); }
        /// <summary>
        /// Ranges from -0.1 (fully diplomatic) to +0.1 (fully ruthless).
        /// </summary>
        public static float StingAddOf(float style) { return 0.1f * RuthOf(style) - 0.1f * DipOf(style); }   // added to a sting's odds

        // ---- rep numbers, with the track or the overall reputation passed in ----
        public static int HeistBonusOf(float overall) { return (int)(overall / 10f); }
        /// <summary>
        /// Example: dealing 50 and overall 40 give 0.05 + 0.02 = 0.07; the 0.10 cap is reached at
        /// dealing 80 with overall 40.
        /// </summary>
        public static float DealerDiscountOf(float dealing, float overall) { return Math.Min(0.10f, dealing / 1000f + overall / 2000f); }
        /// <summary>
        /// Example: hit 60 and overall 30 give 0.024 + 0.012 = 0.036; the 0.06 cap needs hit plus
        /// overall of 150.
        /// </summary>
        public static float GangOddsBonusOf(float hit, float overall) { return Math.Min(0.06f, hit / 2500f + overall / 2500f); }

        // dealings with rival turfs: how fast their trust falls and what buying a turf costs
        public static float TrustHitMulOf(float style) { return 1f + 0.2f * DipOf(style) - 0.2f * RuthOf(style); }
        /// <summary>
        /// Diplomats lose rival trust up to 1.2 times as fast and ruthless players 0.8 times as
        /// fast; buyouts cost 1.2 times when fully ruthless and 0.85 times when fully diplomatic.
        /// </summary>
        public static float BuyoutMulOf(float style) { return 1f + 0.2f * RuthOf(style) - 0.15f * DipOf(style); }

        // turf rep makes traitors rarer
        public static float TraitorRespectMulOf(float turfRep) { return 1f - 0.2f * turfRep / 100f; }

        // recruits a day: 1 at turf rep 25 or more, 2 at 60 or more
        public static int RecruitBonusOf(float turfRep) { return (turfRep >= 25f ? 1 : 0) + (turfRep >= 60f ? 1 : 0); }

        // contract pay rises with hit rep
        public static float HitPayMulOf(float hitRep) { return 1f + hitRep / 400f; }
        /// <summary>
        /// These wrappers call Load first so Style and the track values are read before use.
        /// </summary>
        public static float TrustHitMul() { Load(); return TrustHitMulOf(Style); }
        public static float BuyoutMul() { Load(); return BuyoutMulOf(Style); }
        public static float TraitorRespectMul() { Load(); return TraitorRespectMulOf(val[Turf]); }
        public static int RecruitBonus() { Load(); return RecruitBonusOf(val[Turf]); }
        public static float HitPayMul() { Load(); return HitPayMulOf(val[Hit]); }
        public static float HeatMul() { Load(); return HeatMulOf(Style); }
        public static float BribeMul() { Load(); return BribeMulOf(Style); }
        public static float TraitorMul() { Load(); return TraitorMulOf(Style); }
        public static float IncomeMul() { Load(); return IncomeMulOf(Style, val[Turf]); }
        public static int SecurityBonus() { Load(); return SecurityBonusOf(Style); }
        public static float BackupMul() { Load(); return BackupMulOf(Style); }
        public static float StingAdd() { Load(); return StingAddOf(Style); } // added to a sting's odds

        // style drifts back towards the middle: 1 point per game day
        public static float DriftOf(float style) { return style > 1f ? style - 1f : (style < -1f ? style + 1f : 0f); }
        // a gang's favor leans back towards 50 by 1 point per game day
        public static float FavorDriftOf(float f) { return f > 51f ? f - 1f : (f < 49f ? f + 1f : 50f); }

        /// <summary>
        /// Truncates, so an overall of 39.9 gives 3.
        /// </summary>
        public static int HeistBonus() { Load(); return HeistBonusOf(Overall()); } // +1 per 10 overall

        // discount: up to 10% off deals
        public static float DealerDiscount() { Load(); return DealerDiscountOf(val[Dealing], Overall()); }

        // gang jobs ride the hit track and your overall reputation
        public static float GangOddsBonus() { Load(); return GangOddsBonusOf(val[Hit], Overall()); }  // max 6%

        // one line: a bar from -100 to 100 with the dot where you sit
        public static string Bar(float style)
        {
            // Maps -100..100 onto slots 0..20: style -100 puts '#' at 0, style 0 puts it at 10
            // over the centre '|', and style 37 gives 13.7, rounded to 14. The clamp keeps
            // out-of-range input on the bar.
            int pos = (int)Math.Round((style + 100f) / 200f * 20f);
            char[] sbar = new char[21];
            for (int i = 0; i <= 20; i++) sbar[i] = i == 10 ? '|' : '.';
            sbar[Math.Max(0, Math.Min(20, pos))] = '#';
            return "RUTHLESS [" + new string(sbar) + "] DIPLOMAT";
        }
        public static string StyleName(float style)
        {
            // Boundaries are inclusive on the ruthless side only: -60 is "a merciless boss", -20
            // is "ruthless", and 20 is already "diplomatic".
            return style <= -60 ? "a merciless boss" : style <= -20 ? "ruthless" : style < 20 ? "balanced" : style < 60 ? "diplomatic" : "a smooth operator";
        }
        // plain-English list of what your reputation and style currently do for you or against you
        public static List<string> Effects()
        {
            // The percentages repeat the multiplier formulas inline and are truncated. For example
            // ruth 0.5 gives traitors 35*0.5 = 17.5, shown as 17% rarer. Curve values of 0.01 or
            // less count as balanced.
            Load();
            List<string> sb = new List<string>();
            float ruth = RuthOf(Style), dip = DipOf(Style);
            if (ruth > 0.01f)
            {
                // "Protection" is the 10% ruthless term of IncomeMulOf; the SOFT line below shows
                // its 8% diplomatic term.
                sb.Add("+ FEAR: traitors " + ((int)(35f * ruth)).ToString() + "% rarer, security +" + SecurityBonusOf(Style).ToString() + ", protection +" + ((int)(10f * ruth)).ToString() + "%");
                sb.Add("- HATED: heat +" + ((int)(20f * ruth)).ToString() + "%, bribes +" + ((int)(30f * ruth)).ToString() + "%, stings likelier");
            }
            if (dip > 0.01f)
            {
                sb.Add("+ FRIENDS: bribes -" + ((int)(20f * dip)).ToString() + "%, heat -" + ((int)(10f * dip)).ToString() + "%, backup and cars -" + ((int)(20f * dip)).ToString() + "%, stings rarer");
                sb.Add("- SOFT: traitors +" + ((int)(40f * dip)).ToString() + "% likelier, rivals attack more, protection -" + ((int)(8f * dip)).ToString() + "%");
            }
            if (ruth <= 0.01f && dip <= 0.01f) sb.Add("Your style is balanced: no bonus and no penalty yet. Kill (ruthless) or bribe and recruit (diplomat).");
            float d = DealerDiscount();
            if (d > 0.002f) sb.Add("+ DEALING: dealers sell to you " + (d * 100f).ToString("0.#") + "% cheaper");
            if (HeistBonus() > 0) sb.Add("+ OVERALL rep: heist rep +" + HeistBonus().ToString());
            // Example: turf 60 shows turfs paying +9%, traitors 12% rarer and +2 recruits a day,
            // matching IncomeMulOf, TraitorRespectMulOf and RecruitBonusOf.
            if (val[Turf] >= 5) sb.Add("+ TURF rep: your turfs pay +" + ((int)(15f * val[Turf] / 100f)).ToString() + "%, traitors " + ((int)(20f * val[Turf] / 100f)).ToString() + "% rarer" + (RecruitBonusOf(val[Turf]) > 0 ? ", +" + RecruitBonusOf(val[Turf]).ToString() + " recruit(s) a day" : ""));
            // Example: hit 40 shows 10% more, the same as HitPayMulOf giving 1.1.
            if (val[Hit] >= 10) sb.Add("+ HIT rep: contracts pay " + ((int)(100f * val[Hit] / 400f)).ToString() + "% more");
            float tm = TrustHitMulOf(Style), bm = BuyoutMulOf(Style);
            // Both values are 1 while style stays within ±20. At style -100, tm is 0.8, shown as
            // "-20% faster", and bm is 1.2, shown as "+20%".
            if (Math.Abs(tm - 1f) > 0.02f || Math.Abs(bm - 1f) > 0.02f) sb.Add("  rival turfs: trust falls " + (tm >= 1f ? "+" : "") + ((int)((tm - 1f) * 100f)).ToString() + "% faster, buying a turf costs " + (bm >= 1f ? "+" : "") + ((int)((bm - 1f) * 100f)).ToString() + "%");
            if (Math.Abs(Style) > 1f) sb.Add("  your style fades towards the middle by 1 point per game day");
            float gg = GangOddsBonus();
            if (gg > 0.002f) sb.Add("+ HITS/OVERALL: your gang's jobs succeed " + ((int)(gg * 100f)).ToString() + "% more often");
            return sb;
        }
    }

    // Reputation screen: a quick panel with a mini dashboard of it all
    public class Reputation : Script
    {
        /// <summary>
        /// The timer runs once a second. Each tick closes the panel if another screen has taken
        /// Ui.Owner, then passes the current game minutes to the daily drift, swallowing any error.
        /// </summary>
        public Reputation()
        {
            Boot.Enter("Reputation");
            Interval = 1000;
            Tick += (a, b) => { if (open && Ui.Owner != "rep") open = false; try { Rep.DriftTick(Raids.GameMinutes); } catch { } };
            KeyDown += OnKey;
            PerFrameDrawing += OnDraw;
            Boot.Done("Reputation");
        }

        /// <summary>
        /// The panel is drawn only while this is true and Ui.Owner is "rep"; the tick and key
        /// handler keep the two in step.
        /// </summary>
        private bool open;
        /// <summary>
        /// Static readonly, so the key is read once when the class is first used.
        /// </summary>
        private static readonly Keys KeyScreen = Keybinds.Get("rep");  // reputation screen key

        /// <summary>
        /// The screen key works only when no screen owns the UI or this one does. It toggles the
        /// panel, and it refuses to open while the player's character fails Compat.Ok or is dead.
        /// While open, the key that Ui.Pad maps to NumPad0 also closes it and releases ownership.
        /// </summary>
        private void OnKey(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                if (e.Key == KeyScreen && (Ui.Owner == null || Ui.Owner == "rep")) { if (open) { open = false; if (Ui.Owner == "rep") Ui.Owner = null; } else { var c = Player.Character; if (!Compat.Ok(c) || Compat.Dead(c)) return; open = true; Ui.Owner = "rep"; } }
                else if (open && Ui.Pad(e.Key) == Keys.NumPad0) { open = false; if (Ui.Owner == "rep") Ui.Owner = null; }
            }
            catch { }
        }

        private static string Bars(float v)
        {
            // One '#' per 10 points, rounded half to even, so 47 gives 5 and 45 gives 4; Get keeps
            // tracks in 0..100, so n stays within 0..10.
            int n = (int)Math.Round(v / 10f);
            return new string('#', n) + new string('.', 10 - n);
        }
        // The panel's text: rep levels, heat, money, loyalty and traitor info, effects, recent history.
        public static List<string> Lines() { return LinesFor(Game.LocalPlayer); }
        /// <summary>
        /// The reputation lines come first. Heat and money share one try block, so an error there
        /// drops the rest of that block but not the lines before or after it.
        /// </summary>
        public static List<string> LinesFor(Player player)
        {
            var sb = new List<string>();
            sb.Add("REPUTATION   " + Rep.Level() + "  (overall " + ((int)Rep.Overall()).ToString() + ")");
            sb.Add("Style: " + Rep.StyleName(Rep.Style) + "  (" + ((int)Rep.Style).ToString() + ")");
            sb.Add(Rep.Bar(Rep.Style));
            sb.Add("Dealing " + Bars(Rep.Get(Rep.Dealing)) + " " + ((int)Rep.Get(Rep.Dealing)).ToString());
            sb.Add("Heists  " + Bars(Rep.Get(Rep.Heist)) + " " + ((int)Rep.Get(Rep.Heist)).ToString());
            sb.Add("Turf    " + Bars(Rep.Get(Rep.Turf)) + " " + ((int)Rep.Get(Rep.Turf)).ToString());
            sb.Add("Hits    " + Bars(Rep.Get(Rep.Hit)) + " " + ((int)Rep.Get(Rep.Hit)).ToString());
            try
            {
                float heat = Raids.TotalHeat();
                string hot = ""; float most = 0f;
                // The hottest area is the one with the highest heat, named through Raids.Names
                // when known and by its raw key otherwise; it is listed only above 1.
                foreach (KeyValuePair<string, float> kv in Raids.Heat) if (kv.Value > most) { most = kv.Value; hot = Raids.Names.ContainsKey(kv.Key) ? Raids.Names[kv.Key] : kv.Key; }
                sb.Add("Heat: " + ((int)heat).ToString() + " in the city" + (most > 1f ? " (hottest: " + hot + " " + ((int)most).ToString() + ")" : ""));
                // The money line is added only when the player's character passes Compat.Ok.
                Ped pc = player.Character; if (Compat.Ok(pc)) sb.Add("Money: $" + player.Money.ToString() + "  (dirty $" + Bus.Dirty.ToString() + ", clean $" + Bus.Clean(player).ToString() + ")");
            }
            catch { }
            // Either hook may be null or may return null; in both cases no line is added.
            if (Bus.LoyaltyInfo != null) { string ln = Bus.LoyaltyInfo(); if (ln != null) sb.Add(ln); }
            if (Bus.TraitorInfo != null) { string ln = Bus.TraitorInfo(); if (ln != null) sb.Add(ln); }
            foreach (string line in Rep.Effects()) sb.Add(line);
            if (Rep.Recent.Count > 0)
            {
                sb.Add("Recently:");
                // Shows at most the three newest entries, oldest first.
                for (int i = Math.Max(0, Rep.Recent.Count - 3); i < Rep.Recent.Count; i++) sb.Add("  " + Rep.Recent[i]);
            }
            return sb;
        }

        // draws the panel only while it is open
        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Reputation");
            try
            {
                // The text is rebuilt every frame while the panel is visible, so it always
                // reflects current values.
                if (open && Ui.Owner == "rep")
                {
                    var sb = Lines();
                    sb.Add("(F5 or 0 closes)");
                    Ui.LeftAt(e, 0.16f, sb);
                }
            }
            catch { }
        }
    }

// A MENU WITH SKINS: navigated with the number pad (8/2 move, 5 confirm, 0 close), a window of
// visible rows that follows the cursor, and rows with id -1 acting as headings the cursor skips.
// Skin 0 is the default text box, skin 1 a Nokia-style phone screen, skin 2 a BlackBerry-style one;
// the phone skins restate a long selected row in full below the list.
internal sealed class MenuState
{
    /// <summary>
    /// Rows, their ids and the cursor shared by the key handler and all three skins.
    /// </summary>
    public string Title = "";
    public List<string> Rows = new List<string>();
    /// <summary>
    /// Parallel to Rows, and Add keeps both lists the same length; an id of -1 marks a heading.
    /// </summary>
    public List<int> Ids = new List<int>();
    /// <summary>
    /// Clear keeps it unless it is negative, so a menu refilled with the same rows keeps its
    /// position; reads use Math.Min to stay within the lists.
    /// </summary>
    public int Sel;
    public const int Visible = 15; // rows shown at once by the default skin
    public const int RowChars = 64; // longest row the default skin shows uncut
    public int Skin;  // 0 default, 1 Nokia 5110, 2 BlackBerry

    /// <summary>
    /// Both lists are cleared together, so they stay aligned.
    /// </summary>
    public void Clear() { Rows.Clear(); Ids.Clear(); if (Sel < 0) Sel = 0; }
    public void Add(int id, string label) { Ids.Add(id); Rows.Add(label); }
    /// <summary>
    /// Returns -1 both for an empty menu and when the cursor sits on a heading.
    /// </summary>
    public int SelectedId { get { return Ids.Count == 0 ? -1 : Ids[Math.Min(Sel, Ids.Count - 1)]; } }

    /// <summary>
    /// Any key closes an empty menu. Moving up adds Count-1 modulo Count, which steps back one and
    /// wraps: with 5 rows, up from row 0 goes to row 4. The loop takes at most Count steps,
    /// stopping on the first non-heading row. Confirm on a heading does nothing.
    /// </summary>
    public MenuAct Key(Keys k)
    {
        k = Ui.Pad(k);
        if (Rows.Count == 0) return MenuAct.Close;
        if (k == Keys.NumPad8 || k == Keys.NumPad2)
        {
            // step over headings (id -1); if every row is a heading the cursor ends where it started
            int step = k == Keys.NumPad8 ? Rows.Count - 1 : 1;
            for (int i = 0; i < Rows.Count; i++) { Sel = (Sel + step) % Rows.Count; if (Ids[Sel] != -1) break; }
        }
        else if (k == Keys.NumPad5) { if (Ids[Math.Min(Sel, Ids.Count - 1)] == -1) return MenuAct.None; return MenuAct.Confirm; }
        else if (k == Keys.NumPad0) return MenuAct.Close;
        return MenuAct.None;
    }

    /// <summary>
    /// Keeps max characters including the "..."; for example Cut("abcdefgh", 6) gives "abc...".
    /// </summary>
    public static string Cut(string s, int max) { return s.Length <= max ? s : s.Substring(0, Math.Max(0, max - 3)) + "..."; }

    /// <summary>
    /// Shows up to 15 rows with the cursor on the eighth, clamped to the ends. For example with 40
    /// rows, sel 20 gives first 13 (rows 13 to 27), and sel 38 gives first 25.
    /// </summary>
    public static void Window(int total, int sel, out int first, out int count)
    {
        count = Math.Min(total, Visible);
        first = total <= Visible ? 0 : Math.Max(0, Math.Min(total - Visible, sel - 7));
    }

    /// <summary>
    /// Fills at most `lines` rows of `width` characters. Each chunk breaks at its last space when
    /// that space lies past half the width; otherwise it is cut hard. If text remains after the
    /// last allowed row, that row ends in "...".
    /// </summary>
    private static void Wrap(string t, int width, int lines, List<string> into)
    {
        if (t == null) t = "";
        int at = 0;
        for (int l = 0; l < lines && at < t.Length; l++)
        {
            int take = Math.Min(width, t.Length - at);
            // Searches backwards within the current chunk only, so a space before `at` is never
            // used.
            if (at + take < t.Length) { int sp = t.LastIndexOf(' ', at + take - 1, take); if (sp > at + width / 2) take = sp - at; }
            string row = t.Substring(at, take).Trim();
            // Appending "..." and cutting to width keeps the last row within width: a full row
            // loses three characters to the ellipsis.
            if (l == lines - 1 && at + take < t.Length) row = Cut(row + "...", width);
            into.Add(row);
            at += take;
        }
    }

    /// <summary>
    /// Like Window, but with any visible count and the cursor centred at vis/2; the 9-row skin 1
    /// starts at sel-4.
    /// </summary>
    private static void Win(int total, int sel, int vis, out int first, out int count)
    {
        count = Math.Min(total, vis);
        first = total <= vis ? 0 : Math.Max(0, Math.Min(total - vis, sel - vis / 2));
    }

    /// <summary>
    /// Every size derives from Ui.CharW and Ui.LineH, with p as the screen's pixel unit, so the
    /// handset scales with text size. It sits centred horizontally, 10% down the screen.
    /// </summary>
    private void DrawNokia(GraphicsEventArgs e)
    {
        float c = Ui.CharW, h = Ui.LineH;
        float p = 0.8f * c;                                           // a pixel of the screen
        float cw = 44f * c + p * 2f, ch5 = 14f * h + p * 1.2f;
        float w = cw + p * 3f, ht = ch5 + p * 7.5f;
        float x = (Game.Resolution.Width - w) * 0.5f, y = Game.Resolution.Height * 0.10f;
        Color green = Color.FromArgb(255, 24, 38, 18), faint = Color.FromArgb(255, 82, 104, 70), shade = Color.FromArgb(255, 150, 176, 122);

        Ui.Box(e, x + 5, y + 6, w, ht, Color.FromArgb(90, 0, 0, 0));                                // shadow behind
        Ui.Box(e, x, y, w, ht, Color.FromArgb(245, 44, 58, 86));                                   // handset body
        Ui.Box(e, x, y, w, p * 0.7f, Color.FromArgb(255, 70, 86, 120));                             // a lighter strip at the top
        Ui.Label(e, "LIBERTY MOBILE", x + w * 0.5f - c * 7f, y + p * 0.9f, Color.FromArgb(255, 190, 200, 220));

        float cx = x + p * 1.5f, cy = y + p * 3f;
        Ui.Box(e, cx - 4, cy - 4, cw + 8, ch5 + 8, Color.FromArgb(255, 14, 18, 28));                // bezel behind the screen
        Ui.Box(e, cx, cy, cw, ch5, shade);                                          // the screen

        float tx = cx + p, ty = cy + p * 0.4f;
        string clock = "--:--"; try { TimeSpan t = World.CurrentDayTime; clock = t.Hours.ToString("00") + ":" + t.Minutes.ToString("00"); } catch { }
        Ui.Label(e, clock, tx, ty, green);
        float sig = cx + cw - p - c * 2.6f;
        for (int k = 0; k < 4; k++) Ui.Box(e, sig + k * c * 0.55f, ty + h * 0.75f - (k + 1) * h * 0.16f, c * 0.38f, (k + 1) * h * 0.16f, green);
        Ui.Label(e, Cut(Title, 35), tx + c * 6f, ty, green);
        Ui.Box(e, tx, ty + h * 1.02f, cw - p * 2f, 2f, green);                                     // heading rule

        float ry = ty + h * 1.2f;
        // Nine rows fit. Headings are trimmed and drawn faint without indent; the cursor bar is
        // never drawn on a heading.
        int first, count; Win(Rows.Count, Sel, 9, out first, out count);
        for (int i = first; i < first + count; i++)
        {
            bool heading = Ids[i] == -1;
            bool cur = i == Sel && !heading;
            if (cur) Ui.Box(e, tx - 2, ry - 1, cw - p * 2f + 4, h, green);
            string line = heading ? Rows[i].Trim() : Rows[i];
            Ui.Label(e, (cur ? "> " : (heading ? "" : "  ")) + Cut(line, 41), tx, ry, cur ? shade : (heading ? faint : green));
            ry += h;
        }
        // Fixed at ten lines below the header, whatever the number of rows drawn, so the arrows
        // and the description keep their places.
        ry = ty + h * 10.2f;
        if (first > 0) Ui.Label(e, "^", cx + cw - p - c, ty + h * 1.2f, faint);
        if (first + count < Rows.Count) Ui.Label(e, "v", cx + cw - p - c, ry - h, faint);

        Ui.Box(e, tx, ry + 2, cw - p * 2f, 1f, faint);
        var desc = new List<string>();
        // A selected non-heading row longer than the 41 characters the list shows is restated
        // below, wrapped into two lines of 44.
        if (Rows.Count > 0 && Ids[Math.Min(Sel, Ids.Count - 1)] != -1 && Rows[Math.Min(Sel, Rows.Count - 1)].Length > 41) Wrap(Rows[Math.Min(Sel, Rows.Count - 1)].Trim(), 44, 2, desc);
        for (int k = 0; k < desc.Count; k++) Ui.Label(e, desc[k], tx, ry + 3 + k * h, faint);

        Ui.Box(e, tx, cy + ch5 - h * 1.15f, cw - p * 2f, 1f, green);
        Ui.Label(e, "5 Select   8/2 Move   0 Back", tx, cy + ch5 - h * 1.05f, green);

        float by = cy + ch5 + p * 1.2f;
        Ui.Box(e, x + w * 0.5f, by + p, c * 5f, h * 0.9f, Color.FromArgb(255, 80, 98, 134));
        Ui.Box(e, x + w * 0.5f - c * 7f, by + p * 0.6f, c * 3.2f, h * 0.7f, Color.FromArgb(255, 66, 82, 114));
        Ui.Box(e, x + w * 0.5f + c * 7f, by + p * 0.6f, c * 3.2f, h * 0.7f, Color.FromArgb(255, 66, 82, 114));
    }

    /// <summary>
    /// Same layout logic as skin 1, with ten rows, rows cut at 53 characters and descriptions
    /// wrapped at 56, placed 8% down the screen.
    /// </summary>
    private void DrawBerry(GraphicsEventArgs e)
    {
        float c = Ui.CharW, h = Ui.LineH;
        float p = 0.8f * c;                                           // a pixel of the screen
        float cw = 56f * c + p * 2f, ch5 = 14f * h + p;
        float w = cw + p * 3f, ht = ch5 + p * 11f;
        float x = (Game.Resolution.Width - w) * 0.5f, y = Game.Resolution.Height * 0.08f;
        Color blue = Color.FromArgb(255, 20, 112, 214), white = Color.FromArgb(255, 238, 240, 245);
        Color orange = Color.FromArgb(255, 120, 170, 230);

        Ui.Box(e, x + 5, y + 6, w, ht, Color.FromArgb(100, 0, 0, 0));                           // shadow behind
        Ui.Box(e, x, y, w, ht, Color.FromArgb(248, 16, 16, 18));                                    // the case
        Ui.Box(e, x, y, w, p * 0.5f, Color.FromArgb(255, 150, 152, 160));                           // a lighter strip at the top
        float cx = x + p * 1.5f, cy = y + p * 1.4f;
        Ui.Box(e, cx - 3, cy - 3, cw + 6, ch5 + 6, Color.FromArgb(255, 60, 62, 70));                // bezel behind the screen
        Ui.Box(e, cx, cy, cw, ch5, Color.FromArgb(255, 24, 28, 40));                                // screen interior
        Ui.Box(e, cx, cy, cw, h * 1.25f, Color.FromArgb(255, 44, 50, 70));                          // header bar

        float tx = cx + p;
        string clock = "--:--"; try { TimeSpan t = World.CurrentDayTime; clock = t.Hours.ToString("00") + ":" + t.Minutes.ToString("00"); } catch { }
        Ui.Label(e, Cut(Title, 48), tx, cy + h * 0.12f, white);
        Ui.Label(e, clock, cx + cw - p - c * 5f, cy + h * 0.12f, orange);

        float ry = cy + h * 1.4f;
        int first, count; Win(Rows.Count, Sel, 10, out first, out count);
        for (int i = first; i < first + count; i++)
        {
            bool heading = Ids[i] == -1;
            bool cur = i == Sel && !heading;
            if (cur) Ui.Box(e, cx + 2, ry - 1, cw - 4, h, blue);                // the cursor bar
            if (heading) Ui.Box(e, tx, ry + h - 3, cw - p * 2f, 1f, Color.FromArgb(255, 70, 90, 130));   // the group rule
            Ui.Label(e, Cut(heading ? Rows[i].Trim() : Rows[i], 53), tx, ry,
                     cur ? white : (heading ? orange : Color.FromArgb(255, 205, 210, 222)));
            ry += h;
        }
        // Fixed at eleven lines below the top of the screen, for the same reason as in skin 1.
        ry = cy + h * 11.4f;
        if (first > 0) Ui.Label(e, "^", cx + cw - p - c, cy + h * 1.4f, orange);
        if (first + count < Rows.Count) Ui.Label(e, "v", cx + cw - p - c, ry - h, orange);

        var desc = new List<string>();
        // The full-row restatement applies only when the list had to cut the selected row at 53
        // characters.
        if (Rows.Count > 0 && Ids[Math.Min(Sel, Ids.Count - 1)] != -1 && Rows[Math.Min(Sel, Rows.Count - 1)].Length > 53) Wrap(Rows[Math.Min(Sel, Rows.Count - 1)].Trim(), 56, 2, desc);
        for (int k = 0; k < desc.Count; k++) Ui.Label(e, desc[k], tx, ry + 2 + k * h, orange);
        Ui.Label(e, "5 select   8/2 scroll   0 back", tx, cy + ch5 - h * 1.1f, Color.FromArgb(255, 150, 156, 170));

        // one key under the screen, then two rows of keyboard keys
        float by = cy + ch5 + p * 1.2f;
        // Purely decorative: one key under the screen, then two rows of ten keys spread across the
        // case width.
        Ui.Box(e, x + w * 0.5f, by + p * 0.3f, c * 2.2f, c * 2.2f, Color.FromArgb(255, 120, 124, 134));
        for (int k = 0; k < 2; k++)
            for (int i = 0; i < 10; i++)
                Ui.Box(e, x + p * 1.6f + i * ((w - p * 3.2f) / 10f), by + p * 2.2f + k * h * 1.05f, (w - p * 3.2f) / 10f - 4f, h * 0.85f, Color.FromArgb(255, 44, 46, 52));
    }

    /// <summary>
    /// Skin values other than 1 and 2 fall through to the default text box. It marks the cursor
    /// with "&gt; " but does not style headings, and it counts rows hidden above and below the
    /// window.
    /// </summary>
    public void Draw(GraphicsEventArgs e)
    {
        if (Skin == 1) { DrawNokia(e); return; }
        if (Skin == 2) { DrawBerry(e); return; }
        var lines = new List<string>();
        lines.Add(Cut(Title, 68));
        int first, count;
        Window(Rows.Count, Sel, out first, out count);
        if (first > 0) lines.Add("   ... " + first + " more above");
        // Rows longer than RowChars end in "...".
        for (int i = first; i < first + count; i++) lines.Add((i == Sel ? "> " : "   ") + Cut(Rows[i], RowChars));
        // a row hidden by the window is said so instead of silently dropped
        if (first + count < Rows.Count) lines.Add("   ... " + (Rows.Count - first - count) + " more below");
        lines.Add("8/2 select   5 confirm   0 close");
        Ui.MenuBox(e, lines);
    }
}
}
