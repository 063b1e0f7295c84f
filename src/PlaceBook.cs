/*
 * Keeps small, capped lists of saved positions, one text line per point in a file under the
 * install folder. PlaceBook reads its file lazily on first use and rejects new points within 25 of
 * a kept one. When full it evicts the oldest point, and after each change it rewrites the whole
 * file. StoreBook and ChopBook each own one book. ChopBook also keeps one map blip per marked chop
 * shop and rebuilds the blips when the book's count changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GTA;

namespace GTA4Overhaul
{
    // A small, persistent list of player-saved places.
    // Stored as "x;y;z" in the game folder; best-effort IO.
    internal sealed class PlaceBook
    {
        private readonly string file;
        private readonly int max;
        private readonly List<GTA.Vector3> list = new List<GTA.Vector3>();
        /// <summary>
        /// Set before the file is read, so a missing or unreadable file is tried only once per
        /// session. The book then works from whatever was parsed.
        /// </summary>
        private bool loaded;

        public PlaceBook(string fileName, int maxPlaces) { file = fileName; max = maxPlaces; }

        private string FilePath
        {
            get { return Path.Combine(Game.InstallFolder, file); }
        }

        public List<GTA.Vector3> All()
        {
            Load();
            // Returns a copy, so callers can change the returned list without touching the book.
            return new List<GTA.Vector3>(list);
        }

        private void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] q = lines[i].Split(';');
                    float x, y, z;
                    // Lines with fewer than three fields, or any field that fails
                    // invariant-culture parsing, are skipped; extra fields are ignored. Loaded
                    // points go through AddNoSave, so the 25 and max rules also apply to the
                    // file's contents.
                    if (q.Length >= 3
                        && float.TryParse(q[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(q[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && float.TryParse(q[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        AddNoSave(new GTA.Vector3(x, y, z));
                }
            }
            catch { /* a broken file shouldn't stop the mod */ }
        }

        private bool AddNoSave(GTA.Vector3 p)
        {
            for (int i = 0; i < list.Count; i++)
                if (Ui.Dist2D(list[i], p) < 25f) return false; // same place
            // Points are only appended, so list[0] is the oldest. With max 10 and ten points kept,
            // an eleventh point removes list[0].
            if (list.Count >= max) list.RemoveAt(0); // keep it recent
            list.Add(p);
            return true;
        }

        public bool Add(GTA.Vector3 p)
        {
            // Loads first, so the file's points are present before the new point is checked and
            // before Save rewrites the file.
            Load();
            bool added = AddNoSave(p);
            if (added) Save();
            return added;
        }

        public void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                for (int i = 0; i < list.Count; i++)
                    lines.Add(list[i].X.ToString("0.0", CultureInfo.InvariantCulture) + ";"
                        + list[i].Y.ToString("0.0", CultureInfo.InvariantCulture) + ";"
                        + list[i].Z.ToString("0.0", CultureInfo.InvariantCulture));
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        public void Clear()
        {
            // Loads first, so the emptied list is saved over the file rather than refilled by a
            // later Load.
            Load();
            list.Clear();
            Save();
        }
    }

    // Stores the player has marked.
    internal static class StoreBook
    {
        public static readonly PlaceBook Book = new PlaceBook("GTA4Stores.txt", 10);

        public static List<SpotPlace> All()
        {
            List<SpotPlace> result = new List<SpotPlace>();
            foreach (GTA.Vector3 p in Book.All())
                result.Add(new SpotPlace { Pos = p, Heading = 0f, Name = "Store (marked)", Real = true });
            return result;
        }
    }

    // Chop shops the player has marked, each with its own map blip.
    internal static class ChopBook
    {
        public static readonly PlaceBook Book = new PlaceBook("GTA4Chops.txt", 8);
        private static readonly List<Blip> blips = new List<Blip>();
        /// <summary>
        /// Count of places the current blips were built for; -1 forces a rebuild on the next
        /// EnsureBlips.
        /// </summary>
        private static int blipsFor = -1;

        public static void EnsureBlips()
        {
            List<GTA.Vector3> places = Book.All();
            // Only the count is compared, so a different place at the same count keeps the old
            // blips unless blipsFor is reset, which Mark does after a successful add.
            if (blipsFor == places.Count) return;
            // All old blips are deleted and new ones added for every place. A blip whose creation
            // throws is skipped, which leaves fewer blips than places.
            foreach (Blip b in blips)
            {
                try { b.Delete(); }
                catch { }
            }
            blips.Clear();
            foreach (GTA.Vector3 p in places)
            {
                try
                {
                    Blip b = Blip.AddBlip(p);
                    b.Color = BlipColor.Orange;
                    b.Scale = 0.9f;
                    Util.NameBlip(b, "Chop shop");
                    blips.Add(b);
                }
                catch { }
            }
            blipsFor = places.Count;
        }

        public static bool Mark(GTA.Vector3 p)
        {
            bool added = Book.Add(p);
            if (added) blipsFor = -1; // a full book swaps places without changing its count
            EnsureBlips();
            return added;
        }
    }
}
