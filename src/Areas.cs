/*
 * Tracks which islands and map areas count as open, in two dictionaries read once from a text file
 * in the game folder and rewritten whole on every change. The first call to any public method
 * except Save and Describe loads the file, and rejects all of it if its recorded mission count is
 * above the game's current one. Open judges a position in a fixed order: islands 1 and 2, then the
 * recorded island flag, then CurrentIsland, then the recorded area flag, then Current. Set and
 * SetIsland store a new flag or an unlock, but never a lock over a stored open flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Which islands and map areas are open. The state is kept in
    // GTA4Areas.txt and is only read back while the save has passed at least
    // as many missions as when it was written. Once open, an island or area
    // stays open.
    internal static class Areas
    {
        /// <summary>
        /// Set before the file is read, so a missing, rejected or failing file is never read again
        /// and the dictionaries start empty for the session.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// Island that Open treats as open when islandState has no entry for it; only checked for
        /// islands 3 and up.
        /// </summary>
        public static int CurrentIsland;

        /// <summary>
        /// Area that Open treats as open when state has no entry for it; int.MinValue means no area
        /// is picked until this is set.
        /// </summary>
        public static int Current = int.MinValue;

        static readonly Dictionary<int, bool> state = new Dictionary<int, bool>();
        static readonly Dictionary<int, bool> islandState = new Dictionary<int, bool>();

        static string SavePath
        {
            get { return Path.Combine(Game.InstallFolder, "GTA4Areas.txt"); }
        }

        /// <summary>
        /// Returns 0 if the statistic call throws, so Save can write passed=0 and EnsureLoaded can
        /// compare against 0.
        /// </summary>
        static int Passed()
        {
            try { return Game.GetIntegerStatistic(IntegerStatistic.MISSIONS_PASSED); }
            catch { return 0; }
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(SavePath)) return;
                // With no passed= line, at stays 0 and the file is accepted; with several, the
                // last one counts.
                int at = 0;
                List<string> lines = new List<string>(File.ReadAllLines(SavePath));
                foreach (string ln in lines)
                    if (ln.StartsWith("passed=")) at = int.Parse(ln.Substring(7));
                // Example: file written at passed=12, game now reports 9 after loading an earlier
                // save, so nothing is loaded and every island and area falls back to the defaults
                // in Open.
                if (Passed() < at) return;
                foreach (string ln in lines)
                {
                    if (!ln.StartsWith("a=")) continue;
                    // "a=7;1" splits to ["7","1"] and opens area 7; any value other than "1" reads
                    // as locked. A malformed line throws, and the catch stops the read, keeping
                    // entries already stored.
                    string[] kv = ln.Substring(2).Split(';');
                    state[int.Parse(kv[0])] = kv[1] == "1";
                }
                foreach (string ln in lines)
                {
                    if (!ln.StartsWith("i=")) continue;
                    string[] kv = ln.Substring(2).Split(';');
                    islandState[int.Parse(kv[0])] = kv[1] == "1";
                }
            }
            catch { }
        }

        // Turf of a position: the island decides first, then the map area.
        public static bool Open(GTA.Vector3 p)
        {
            EnsureLoaded();
            int isl = Boroughs.Island(p);
            if (isl == 1 || isl == 2) return true;          // Broker / Dukes
            bool said;
            // An island with no recorded flag falls through to CurrentIsland; island 0 (unknown
            // district) skips both checks and goes to the area.
            if (isl >= 3 && islandState.TryGetValue(isl, out said)) return said;
            if (isl >= 3 && isl == CurrentIsland) return true;
            int area = Boroughs.AreaOf(p);
            // AreaOf returns -1 when the native call fails, and every negative area counts as
            // open.
            if (area < 0) return true;
            if (state.TryGetValue(area, out said)) return said;
            return area == Current;
        }

        /// <summary>
        /// Unlike Open, a missing entry reads as locked and Current is not consulted.
        /// </summary>
        public static bool IsOpen(int a) { EnsureLoaded(); bool said; return state.TryGetValue(a, out said) && said; }
        public static void SetIsland(int isl, bool open) {
            EnsureLoaded();
            bool was;
            // With no entry, was stays false, so a first locked reading is stored and saved.
            if (islandState.TryGetValue(isl, out was) && was == open) return;
            // OPEN is sticky: a locked reading never closes an opened island.
            if (!open && was) { Ui.Log("GTA4Areas.log", DateTime.Now.ToString("HH:mm:ss") + " ignored: island " + isl + " was already open, a locked reading cannot close it"); return; }
            islandState[isl] = open; Save();
            // The clamp keeps the index inside IslandLabel's five entries.
            Ui.Log("GTA4Areas.log", DateTime.Now.ToString("HH:mm:ss") + " island " + Boroughs.IslandLabel[Math.Max(0, Math.Min(4, isl))] + (open ? " OPEN" : " LOCKED"));
        }
        public static void OpenAll()
        {
            EnsureLoaded();
            // Overwrites islands 1 to 4 only; area flags are left as they are.
            for (int i = 1; i <= 4; i++) islandState[i] = true;
            Save();
            Ui.Log("GTA4Areas.log", DateTime.Now.ToString("HH:mm:ss") + " all islands marked OPEN by hand");
        }
        public static string Describe(GTA.Vector3 p)
        {
            int isl = Boroughs.Island(p);
            // The label uses the clamped island number, while the open/locked word comes from the
            // full check in Open.
            return Boroughs.IslandLabel[Math.Max(0, Math.Min(4, isl))] + " (" + (Open(p) ? "open" : "locked") + ")";
        }
        public static void Set(int a, bool open)
        {
            EnsureLoaded();
            bool was;
            if (state.TryGetValue(a, out was) && was == open) return;
            // OPEN is sticky for areas too.
            if (!open && was) return;
            state[a] = open; Save();
            Ui.Log("GTA4Areas.log", DateTime.Now.ToString("HH:mm:ss") + " area " + a + (open ? " OPEN" : " LOCKED"));
        }
        public static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                // The current mission count goes first so EnsureLoaded can reject the file after
                // an earlier save is loaded; I/O errors are swallowed by the catch.
                lines.Add("passed=" + Passed());
                foreach (KeyValuePair<int, bool> kv in state)
                    lines.Add("a=" + kv.Key + ";" + (kv.Value ? "1" : "0"));
                foreach (KeyValuePair<int, bool> kv in islandState)
                    lines.Add("i=" + kv.Key + ";" + (kv.Value ? "1" : "0"));
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch { }
        }
    }
}
