/*
 * Turns world positions into place information from the game's zone, street and map-area natives:
 * raw area numbers, district and street names, an island number, a title-cased turf name and a
 * dealer chance. District names go through Norm and are matched against fixed lowercase lists:
 * IslandNames gives the island, RoughDistricts and RichDistricts the class behind DealerChance.
 * Island and DealerChance cache results per grid cell in static dictionaries that are never
 * cleared, and Island logs each new district name it sees.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    internal static class Boroughs
    {
        // Read-only helpers: which GTA zone a position is in, and its label.

        public static int AreaOf(Vector3 p)
        {
            // Returns -1 when the native call throws.
            try { return Function.Call<int>("GET_MAP_AREA_FROM_COORDS", p.X, p.Y, p.Z); }
            catch { return -1; }
        }

        public static string NameOf(Vector3 p)
        {
            return "Zone " + AreaOf(p);
        }

        // The district's display name, or its raw zone label when no text is found.
        public static string District(Vector3 p)
        {
            try
            {
                string zone = World.GetZoneName(p);
                if (string.IsNullOrEmpty(zone)) return "";
                // Looks the zone label up in the game text; an empty or "NULL" answer falls back
                // to the raw label.
                string text = Function.Call<string>("GET_STRING_FROM_TEXT_FILE", zone);
                return string.IsNullOrEmpty(text) || text == "NULL" ? zone : text;
            }
            catch { return ""; }
        }

        // Lower case, letters and spaces only.
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            // Example: "Hove Beach!" becomes "hove beach"; digits and punctuation go, outer spaces
            // are trimmed, inner runs of spaces stay.
            string low = s.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char ch = low[i];
                if (char.IsLetter(ch) || ch == ' ') sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        // Exact name first, then the longest known name the district contains; 0 = unknown.
        public static int IslandOfName(string district)
        {
            string n = Norm(district);
            if (n.Length == 0) return 0;
            // Index 0 is an empty list, so the search covers islands 1 to 4.
            for (int isl = 1; isl < IslandNames.Length; isl++)
                foreach (string name in IslandNames[isl]) if (n == name) return isl;
            int best = 0, bestLen = 0;
            // Longest contained name wins, and ties keep the lower island. Example: "port tudor"
            // exact-matches island 4 before the shorter contained "tudor" is considered.
            for (int isl = 1; isl < IslandNames.Length; isl++)
                foreach (string name in IslandNames[isl])
                    if (n.Contains(name) && name.Length > bestLen) { best = isl; bestLen = name.Length; }
            return best;
        }

        public static int Island(Vector3 p)
        {
            // Key of a 60-unit grid cell, X cell in the high 32 bits and Y cell in the low; the
            // uint cast stops a negative Y from filling the high half with ones. All positions in
            // one cell share a result.
            long key = ((long)(int)Math.Floor(p.X / 60f) << 32) ^ (uint)(int)Math.Floor(p.Y / 60f);
            int isl;
            if (islandCache.TryGetValue(key, out isl)) return isl;
            string district = District(p);
            isl = IslandOfName(district);
            string n = Norm(district);
            // Logs each new normalised district once, for up to 150 distinct names.
            if (n.Length > 0 && seenDistricts.Count < 150 && seenDistricts.Add(n))
                Ui.Log("GTA4Areas.log", DateTime.Now.ToString("HH:mm:ss") + " district '" + district + "' -> " + IslandLabel[Math.Max(0, Math.Min(4, isl))] + (isl == 0 ? "  (UNKNOWN - tell me this name)" : ""));
            // Unknown results (0) are not cached, so the name lookup is repeated on the next call
            // in that cell.
            if (isl != 0) islandCache[key] = isl;
            return isl;
        }

        public static string Street(Vector3 p)
        {
            try
            {
                string street = World.GetStreetName(p);
                if (string.IsNullOrEmpty(street)) return "";
                string text = Function.Call<string>("GET_STRING_FROM_TEXT_FILE", street);
                return string.IsNullOrEmpty(text) || text == "NULL" ? street : text;
            }
            catch { return ""; }
        }

        // Chance of a dealer in a cell: rough districts 55, rich ones 8, the rest 25.
        public static int DealerChance(int cx, int cy, Vector3 raw)
        {
            // Cached per cell using the key from WorldSpots.Key; raw supplies the district lookup.
            long key = WorldSpots.Key(cx, cy);
            int chance;
            if (densityCache.TryGetValue(key, out chance)) return chance;
            string n = Norm(District(raw));
            // An empty district name keeps the ordinary chance of 25.
            chance = 25;
            if (n.Length > 0)
            {
                switch (ClassOfName(n))
                {
                    case 0: chance = 55; break;
                    case 2: chance = 8; break;
                    default: chance = 25; break;
                }
            }
            densityCache[key] = chance;
            return chance;
        }

        // The district as a title-cased turf name.
        public static string Turf(Vector3 p)
        {
            string n = Norm(District(p));
            if (n.Length == 0) return NameOf(p);
            // Two aliases are rewritten before capitalising.
            if (n == "francis intl airport") n = "francis international airport";
            if (n == "meat quarter") n = "the meat quarter";
            StringBuilder sb = new StringBuilder();
            bool upper = true;
            foreach (char ch in n)
            {
                // Capitalises the first letter and each letter after a space: "the meat quarter"
                // becomes "The Meat Quarter".
                sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = ch == ' ';
            }
            return sb.ToString();
        }

        // 0 = rough, 1 = ordinary, 2 = rich.
        public static int ClassOfName(string norm)
        {
            int cls = 1;
            // Rich names also match when contained; rough names only exactly, and the rough check
            // runs second, so it wins. Example: "port tudor" contains "tudor" and becomes 2, then
            // its exact rough match makes it 0.
            foreach (string d in RichDistricts) if (norm == d || norm.Contains(d)) { cls = 2; break; }
            foreach (string d in RoughDistricts) if (norm == d) { cls = 0; break; }
            return cls;
        }

        public static string Describe(Vector3 p)
        {
            string turf = Turf(p);
            int isl = Island(p);
            // The island label is added only for a known island.
            return turf + (isl > 0 ? " (" + IslandLabel[isl] + ")" : "");
        }

        /// <summary>
        /// Indexed by island number, same order as IslandLabel; all entries are lowercase, in
        /// Norm's form.
        /// </summary>
        private static readonly string[][] IslandNames = new string[][]
        {
            new string[0],
            new string[] { "beachgate", "beechwood city", "boabo", "downtown", "east hook", "firefly island", "firefly projects", "hove beach", "outlook", "rotterdam hill", "schottler", "south slopes", "cerveza heights", "charge island", "east island city", "francis international airport", "francis intl airport", "meadow hills", "meadows park", "steinway", "willis" },
            new string[] { "boulevard", "chase point", "fortside", "industrial", "little bay", "northern gardens", "south bohan" },
            new string[] { "castle garden city", "castle gardens", "chinatown", "city hall", "colony island", "east holland", "easton", "fishmarket north", "fishmarket south", "happiness island", "hatton gardens", "lancaster", "lancet", "little italy", "lower easton", "middle park", "middle park east", "middle park west", "north holland", "northwood", "presidents city", "purgatory", "star junction", "suffolk", "the exchange", "the meat quarter", "meat quarter", "the triangle", "varsity heights", "westminster" },
            new string[] { "alderney city", "acter", "acter industrial park", "berchem", "leftwood", "normandy", "port tudor", "tudor", "westdyke" }
        };

        public static readonly string[] IslandLabel = new string[] { "?", "Broker/Dukes", "Bohan", "Algonquin", "Alderney" };

        /// <summary>
        /// Grid-cell key to island number, filled only with known islands.
        /// </summary>
        private static readonly Dictionary<long, int> islandCache = new Dictionary<long, int>();
        private static readonly HashSet<string> seenDistricts = new HashSet<string>();

        private static readonly string[] RoughDistricts = new string[]
        {
            "south bohan", "fortside", "chase point", "little bay", "industrial", "boulevard", "northern gardens",
            "firefly projects", "beechwood city", "schottler", "hove beach", "east hook", "beachgate", "boabo",
            "firefly island", "north holland", "northwood", "east holland", "chinatown", "little italy",
            "presidents city", "purgatory", "cerveza heights", "willis", "steinway", "east island city",
            "charge island", "alderney city", "acter", "acter industrial park", "port tudor", "berchem"
        };

        private static readonly string[] RichDistricts = new string[]
        {
            "middle park east", "middle park west", "the exchange", "castle gardens", "castle garden city",
            "hatton gardens", "lancaster", "varsity heights", "westminster", "suffolk", "easton", "the triangle",
            "lancet", "city hall", "meadow hills", "rotterdam hill", "outlook", "francis international airport",
            "leftwood", "happiness island", "colony island", "normandy", "tudor", "westdyke"
        };

        private static readonly Dictionary<long, int> densityCache = new Dictionary<long, int>();
    }
}
