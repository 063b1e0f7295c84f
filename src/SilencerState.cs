using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    /// <summary>
    /// A silencer is a thing you own: fitted onto a weapon, taken off again, or bought. This class holds
    /// what each class is called and costs, how far its shots carry, how many spares you have and which
    /// weapons carry one right now.
    /// </summary>
    internal static class SilencerState
    {
        public const int Other = 0, Pistol = 1, Smg = 2, Ar = 3, Sniper = 4, Shotgun = 5;

        public static readonly string[] ClassName = { "other", "pistol", "SMG", "assault rifle", "sniper rifle", "shotgun" };

        /// <summary>What one silencer costs for this class.</summary>
        public static readonly int[] Price = { 0, 400, 550, 700, 950, 0 };

        /// <summary>How many spare silencers you own, per class. Fitting uses these; buying adds to them.</summary>
        public static readonly int[] Stock = new int[6];

        // Metres: how far an unsilenced shot carries to cops and to civilians.
        static readonly float[] BaseCops = { 150f, 110f, 130f, 170f, 260f, 160f };
        static readonly float[] BaseCivs = { 60f, 45f, 55f, 70f, 100f, 65f };
        // The share of that range left with a silencer fitted.
        static readonly float[] Quiet = { 0.25f, 0.2f, 0.22f, 0.25f, 0.22f, 0.25f };

        static readonly HashSet<int> fitted = new HashSet<int>();
        static bool loaded;

        /// <summary>Which silencer class this weapon takes, 0 if it is not suppressable at all (melee, thrown, unknown).</summary>
        public static int ClassOf(Weapon w)
        {
            switch (w)
            {
                case Weapon.Handgun_Glock:
                case Weapon.Handgun_DesertEagle:
                case Weapon.Episodic_9:
                    return Pistol;
                case Weapon.SMG_Uzi:
                case Weapon.SMG_MP5:
                case Weapon.Episodic_12:
                case Weapon.Episodic_13:
                    return Smg;
                case Weapon.Rifle_AK47:
                case Weapon.Rifle_M4:
                case Weapon.Episodic_14:
                    return Ar;
                case Weapon.SniperRifle_Basic:
                case Weapon.SniperRifle_M40A1:
                case Weapon.Episodic_15:
                    return Sniper;
                case Weapon.Shotgun_Basic:
                case Weapon.Shotgun_Baretta:
                case Weapon.Episodic_2:
                case Weapon.Episodic_10:
                case Weapon.Episodic_11:
                    return Shotgun;
                default:
                    return Other;
            }
        }

        /// <summary>The Assault SMG is already suppressed, so it takes no fitting.</summary>
        public static bool BuiltIn(Weapon w) { return w == Weapon.Episodic_12; }

        public static bool CanFit(Weapon w) { int c = ClassOf(w); return c >= Pistol && c <= Sniper && !BuiltIn(w); }

        public static bool IsFitted(Weapon w) { EnsureLoaded(); return fitted.Contains((int)w); }

        /// <summary>Fit one onto this weapon: it comes out of your stock and stays fitted to that one gun.</summary>
        public static bool Fit(Weapon w, out string why)
        {
            EnsureLoaded();
            why = "";
            int c = ClassOf(w);
            if (!CanFit(w)) { why = BuiltIn(w) ? "The Assault SMG is already suppressed." : "This weapon cannot take a silencer."; return false; }
            if (fitted.Contains((int)w)) { why = "Already fitted."; return false; }
            // Stock has six slots, but only classes 1 to 4 get here, because CanFit allows only
            // those.
            if (Stock[c] <= 0) { why = "You have no " + ClassName[c] + " silencer. Buy one at a weapon dealer or gun shop (T)."; return false; }
            Stock[c]--;
            fitted.Add((int)w);
            Save();
            return true;
        }

        /// <summary>Take it off: it goes back into your stock, so you can put it on another (or the same) weapon later.</summary>
        public static bool Unfit(Weapon w, out string why)
        {
            EnsureLoaded();
            why = "";
            if (!fitted.Contains((int)w)) { why = "There is no silencer on this weapon."; return false; }
            // The stock goes back to this weapon's class, so fitting and removing keep the total
            // count unchanged.
            fitted.Remove((int)w);
            Stock[ClassOf(w)]++;
            Save();
            return true;
        }

        /// <summary>
        /// How far a shot of this class carries to cops and to civilians, cut down when it is silenced.
        /// </summary>
        public static void Hearing(int cls, bool silenced, out float cops, out float civs)
        {
            // An out-of-range class is treated as Other rather than throwing.
            if (cls < Other || cls > Shotgun) cls = Other;
            float q = silenced ? Quiet[cls] : 1f;
            // For example, a silenced pistol: 110 × 0.2 = 22 m for cops and 45 × 0.2 = 9 m for
            // civilians.
            cops = BaseCops[cls] * q;
            civs = BaseCivs[cls] * q;
        }

        static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Silencers.txt"); } }

        /// <summary>Reads the saved stock and fitted list, once.</summary>
        public static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before reading, so a failed read is never retried and leaves the defaults in
            // place.
            loaded = true;
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    if (k == "stock")
                    {
                        string[] p = v.Split(';');
                        // The saved values map to classes 1 to 4 in order. A bad number aborts the
                        // rest of the file.
                        for (int i = 0; i < p.Length && i + 1 < Stock.Length; i++) Stock[i + 1] = Math.Max(0, int.Parse(p[i]));
                    }
                    else if (k == "fit")
                    {
                        foreach (string id in v.Split(',')) { int x; if (int.TryParse(id, out x)) fitted.Add(x); }
                    }
                }
            }
            catch { }
        }

        /// <summary>Rewrites the stock and fit lines, keeping every other line of the file.</summary>
        public static void Save()
        {
            try
            {
                var lines = new List<string>();
                if (File.Exists(SavePath))
                    foreach (string l in File.ReadAllLines(SavePath)) if (!l.StartsWith("stock=") && !l.StartsWith("fit=")) lines.Add(l);
                // Four numbers are written in class order, matching what EnsureLoaded reads.
                lines.Add("stock=" + Stock[Pistol] + ";" + Stock[Smg] + ";" + Stock[Ar] + ";" + Stock[Sniper]);
                var ids = new List<string>();
                foreach (int id in fitted) ids.Add(id.ToString(CultureInfo.InvariantCulture));
                lines.Add("fit=" + string.Join(",", ids.ToArray()));
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch { }
        }
    }
}
