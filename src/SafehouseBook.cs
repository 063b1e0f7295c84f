/*
 * Keeps a short list of visited positions in memory. The list is loaded once from a text file in
 * the game folder and written back in full after each saved addition and after a clear. Load feeds
 * each file line through Add without saving, so points from the file follow the same distance and
 * size rules as new ones. All, Add and Clear load first, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GTA;

namespace GTA4Overhaul {
    // Where the player has been. A point within 25 units of one already kept
    // is not added again.
    // Kept in GTA4Safehouses.txt, one "x;y;z" per line, newest last, 12 max.
    internal static class SafehouseBook {
        private const int Max = 12;
        private const float SameSpot = 25f;

        /// <summary>
        /// Oldest first. Add drops index 0 when full, so the newest twelve stay.
        /// </summary>
        private static readonly List<Vector3> list = new List<Vector3>();
        /// <summary>
        /// Set before the file is read, so the Add calls inside Load don't re-enter it and a failed
        /// read is not retried.
        /// </summary>
        private static bool loaded;

        private static string FilePath {
            get {
                return Path.Combine(Game.InstallFolder, "GTA4Safehouses.txt");
            }
        }

        public static List<Vector3> All() {
            Load();
            return new List<Vector3>(list);
        }

        public static void Load() {
            if (loaded) return;
            loaded = true;
            try {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath)) {
                    string[] p = line.Split(';');
                    // A line with fewer than three fields is skipped, fields after the third are
                    // ignored, and a line with any unparsable number is dropped.
                    if (p.Length < 3) continue;
                    float x, y, z;
                    if (float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                        float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                        float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        Add(new Vector3(x, y, z), false);
                }
            } catch {
            }
        }

        public static bool Add(Vector3 p, bool save) {
            if (!loaded) Load();
            // If any kept point is closer than SameSpot by Ui.Dist2D, the new point is rejected:
            // false is returned and nothing is saved.
            foreach (Vector3 old in list) if (Ui.Dist2D(old, p) < SameSpot) return false;
            // At 12 entries the oldest is removed before the new one is appended, so the count
            // never passes Max.
            if (list.Count >= Max) list.RemoveAt(0);
            list.Add(p);
            if (save) Save();
            return true;
        }

        public static void Save() {
            try {
                List<string> lines = new List<string>();
                foreach (Vector3 p in list)
                    lines.Add(p.X.ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                              p.Y.ToString("0.0", CultureInfo.InvariantCulture) + ";" +
                              p.Z.ToString("0.0", CultureInfo.InvariantCulture));
                // Rewrites the whole file with one decimal per coordinate. Write errors are
                // swallowed, so memory and file can differ.
                File.WriteAllLines(FilePath, lines.ToArray());
            } catch {
            }
        }

        public static void Clear() {
            // Loading first marks the book as loaded, so a later Load cannot bring the cleared
            // points back from the file.
            Load();
            list.Clear();
            Save();
        }
    }
}
