using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GTA4Overhaul
{
    // Reads GTA4Settings.ini from the game folder.
    // Every reader clamps to a safe range and falls back to its default,
    // so a garbled line can never crash or freeze anything.
    internal static class Ini
    {
        public const string FileName = "GTA4Settings.ini";

        private static Dictionary<string, string> map;

        // Returns a human-readable note about lines that were NOT understood, so the caller can
        // tell the player instead of silently pretending the settings loaded.
        public static string Parse(string[] lines, Dictionary<string, string> into)
        {
            string section = "", skipped = "";
            for (int n = 0; n < lines.Length; n++)
            {
                string L = (lines[n] ?? "").Trim();
                // Blank lines and lines opening with '#' or ';' are whole-line comments and are
                // neither stored nor reported as skipped.
                if (L.Length == 0 || L[0] == '#' || L[0] == ';') continue;
                if (L[0] == '[')
                {
                    int e = L.IndexOf(']');
                    // A header needs at least one character between the brackets; "[]" or a header
                    // with no ']' is reported as skipped and the current section stays as it was.
                    if (e > 1) section = L.Substring(1, e - 1).Trim(); else skipped += "line " + (n + 1) + " ";
                    continue;
                }

                int eq = L.IndexOf('=');
                // A line with no '=' or with '=' in first place has no key, so it is reported by
                // its 1-based line number.
                if (eq <= 0) { skipped += "line " + (n + 1) + " "; continue; }
                string key = L.Substring(0, eq).Trim();
                string val = L.Substring(eq + 1).Trim();

                // strip an inline comment - a bare "#" is NOT one, "=#4F7B4F" is a colour
                int k = val.IndexOf(" ;");
                // Only " ;" and " #" with a space in front end a value, so "Color=#4F7B4F" keeps
                // its '#', while "Speed=3 ; fast" is stored as "3".
                if (k >= 0) val = val.Substring(0, k).Trim();
                k = val.IndexOf(" #");
                if (k >= 0) val = val.Substring(0, k).Trim();
                // A key that comes before any header is stored as ".Key", because the section
                // starts empty.
                string full = section + "." + key;

                // Keep the full dotted name: "Section.Key".
                into[full] = val;
            }
            // This is empty when every line was understood; otherwise it reads like "line 4 line 9
            // ".
            return skipped;
        }

        private static void Load()
        {
            // The file is read only once, on first use. Later edits to the file are not picked up
            // until the script restarts.
            if (map != null) return;
            // The map is assigned before the read, so a failed read leaves it empty rather than
            // null, and every reader falls back to its default.
            map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = Path.Combine(GTA.Game.InstallFolder, FileName);
                // With no settings file, Problems stays empty and every lookup returns null.
                if (File.Exists(p)) Problems = Parse(File.ReadAllLines(p), map);
            }
            catch { }
        }

        // A player-facing note: lines the file contained that nobody understood.
        public static string Problems = "";

        // full is the dotted path exactly as written, "Section.Key"
        public static string Get(string section, string key)
        {
            Load();
            string v;
            // Lookups ignore case because the map is built with an OrdinalIgnoreCase comparer.
            return map.TryGetValue(section + "." + key, out v) ? v : null;
        }

        // Every key under one section, with the section prefix taken off.
        public static List<KeyValuePair<string, string>> Section(string section)
        {
            Load();
            var rows = new List<KeyValuePair<string, string>>();
            string pre = section + ".";
            foreach (var e in map)
                if (e.Key.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                    rows.Add(new KeyValuePair<string, string>(e.Key.Substring(pre.Length), e.Value));
            return rows;
        }

        // A toggle reads "yes/no", "on/off", "true/false" or "1/0".
        public static bool Truthy(string v, bool def)
        {
            if (v == null) return def;
            v = v.Trim().ToLowerInvariant();
            if (v == "1" || v == "on" || v == "yes" || v == "true") return true;
            if (v == "0" || v == "off" || v == "no" || v == "false") return false;
            // Any word that is not listed, such as "maybe", returns the caller's default and not
            // false.
            return def;
        }

        public static int I(string section, string key, int def, int min, int max)
        {
            string v = Get(section, key);
            int n;
            // A missing value or one that is not a whole number gives back def exactly as passed,
            // without clamping to min/max.
            if (v == null || !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return def;
            // An out-of-range value is clamped, not rejected. With min 1 and max 10, a setting of
            // 50 gives 10.
            return Math.Max(min, Math.Min(max, n));
        }

        public static float F(string section, string key, float def, float min, float max)
        {
            string v = Get(section, key);
            float n;
            // InvariantCulture means a decimal point must be '.', so "1,5" fails to parse and
            // returns def.
            if (v == null || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return def;
            return Math.Max(min, Math.Min(max, n));
        }

        // Tick lengths are stored in minutes / seconds and turned into milliseconds here.
        public static int Minutes(string key, int defMs, int minMin, int maxMin)
        {
            string v = Get("Tuning", key);
            float n;
            if (v == null || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return defMs;
            // The clamp is applied in minutes before the conversion. For example, "2.5" with a
            // range of 1..10 gives 150000 ms.
            return (int)(Math.Max(minMin, Math.Min(maxMin, n)) * 60000f);
        }

        public static int Seconds(string key, int defMs, int minSec, int maxSec)
        {
            string v = Get("Tuning", key);
            float n;
            if (v == null || !float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return defMs;
            // For example, "0.5" with minSec 1 is clamped to 1 and gives 1000 ms.
            return (int)(Math.Max(minSec, Math.Min(maxSec, n)) * 1000f);
        }
    }
}
