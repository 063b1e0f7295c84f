/*
 * Answers "which places of this kind lie within radius of here" by merging several sources by
 * type. Chop requests combine MapBlips' Pay 'n' Spray list, saved lots whose name starts with
 * "Brucie" and the player's ChopBook marks. Shop requests return nothing. Other types take
 * candidates from the WorldSpots grid, cached per cell, and dealerships add entries from the lots
 * dictionary. That dictionary is loaded once from two files and grown by ScanLots when parked cars
 * cluster on a spot matching a DealerDefs entry. Spray, grid and lot results are filtered by
 * Areas.Open, while marked chop shops are kept regardless.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;

namespace GTA4Overhaul
{
    // Job places. Spots.Near(type, pos, r) answers "where is a place of this
    // kind near here?": chop shops come from the map's sprays and marked
    // places, dealerships from known lots, and the rest from a
    // coordinate-deterministic grid of candidates, each snapped onto the
    // pavement. Same cell twice = the same spot.
    internal static class Spots
    {
        public const string Dealership = "dealership";
        public const string Chop = "chop";
        public const string Shop = "shop";

        /// <summary>
        /// Grid spots are keyed by type plus cell, for example "dealership3,-2", so a cell yields
        /// the same SpotPlace object each time, snapped position included.
        /// </summary>
        private static readonly Dictionary<string, SpotPlace> cache = new Dictionary<string, SpotPlace>();
        // Car dealership lots, discovered from parked cars or listed by hand.
        // Persisted so they survive restarts.
        private static readonly Dictionary<long, SpotPlace> lots = new Dictionary<long, SpotPlace>();
        /// <summary>
        /// TickCount deadline for ScanLots, kept apart from MapBlips' own throttle.
        /// </summary>
        private static int nextScan;
        private static bool lotsLoaded;

        private static string LotsPath
        {
            get { return Path.Combine(Game.InstallFolder, "GTA4Lots3.txt"); }
        }

        private static string ManualPath
        {
            get { return Path.Combine(Game.InstallFolder, "GTA4DealershipsManual.txt"); }
        }

        // Known car dealerships, recognised by district and street.
        // A street-less match needs 3 extra cars at the scene.
        private sealed class DealerDef
        {
            public string Name;
            public string[] Districts;
            public string[] Streets;
            public int Island; // 0 = any
            /// <summary>
            /// Fewest clustered cars a scan must see before this entry can match.
            /// </summary>
            public int MinCars;
        }

        private static readonly DealerDef[] DealerDefs = new DealerDef[]
        {
            new DealerDef { Name = "Brucie's Executive Lifestyle Autos",
                Districts = new string[] { "east hook" },
                Streets = new string[] { "mohanet" }, MinCars = 3 },
            new DealerDef { Name = "Bohan used car lot",
                Island = 2, Districts = new string[] { }, Streets = new string[] { }, MinCars = 8 },
            new DealerDef { Name = "Grotti Showroom", Districts = new string[] { "middle park east" },
                Streets = new string[] { "pyrite", "bismarck" }, MinCars = 2 },
            new DealerDef { Name = "Auto Eroticar", Districts = new string[] { "alderney city" },
                Streets = new string[] { "lockowski", "keneckie" }, MinCars = 4 },
            new DealerDef { Name = "Westdyke Autos", Districts = new string[] { "leftwood", "westdyke" },
                Streets = new string[] { "lemhi", "sacramento" }, MinCars = 4 },
            new DealerDef { Name = "Tudor used car lot", Districts = new string[] { "tudor" },
                Streets = new string[] { }, MinCars = 8 },
        };

        private static string MatchDealer(GTA.Vector3 c, int cars)
        {
            // The district is normalised by Boroughs.Norm and then compared by equality or
            // substring. The street is looked up later, only when an entry needs it.
            string d = Boroughs.Norm(Boroughs.District(c));
            int isl = Boroughs.Island(c);
            string streetLower = null; // computed once, only if a record asks
            for (int k = 0; k < DealerDefs.Length; k++)
            {
                DealerDef r = DealerDefs[k];
                // Entries are tried in array order and the first that passes every test wins.
                if (cars < r.MinCars) continue;
                if (r.Island != 0 && isl != r.Island) continue;
                // An entry with no districts matches any district. Bohan's lot therefore relies on
                // its island and eight cars, and Tudor's on its district and eight cars.
                bool districtMatch = r.Districts.Length == 0;
                foreach (string n in r.Districts)
                    if (d == n || d.Contains(n)) districtMatch = true;
                if (!districtMatch) continue;
                // Already known?
                bool exists = false;
                // An entry whose name is already in lots is skipped, so scanning never adds a
                // second lot under a stored name.
                foreach (SpotPlace l in lots.Values)
                    if (l.Name == r.Name) exists = true;
                if (exists) continue;
                if (r.Streets.Length > 0)
                {
                    if (streetLower == null)
                        streetLower = (Boroughs.Street(c) ?? "").ToLowerInvariant();
                    bool onStreet = false;
                    foreach (string s in r.Streets)
                        if (streetLower.Contains(s)) onStreet = true;
                    // A known street must contain one of the entry's street words. With no street
                    // name the entry can still match, but only with three more cars. For example,
                    // Grotti Showroom (MinCars 2) needs 5 clustered cars where the street lookup
                    // is empty.
                    if (streetLower.Length > 0 && !onStreet) continue;
                    if (streetLower.Length == 0 && cars < r.MinCars + 3) continue;
                }
                return r.Name;
            }
            return null;
        }

        private static void LoadLots()
        {
            // Runs once per session. The flag is set first, so a read failure is not retried and
            // lots keeps whatever was parsed before it.
            if (lotsLoaded) return;
            lotsLoaded = true;
            try
            {
                // Discovered lots first, hand-listed ones after, so a
                // hand-listed entry replaces a discovery on the same spot.
                if (File.Exists(LotsPath))
                {
                    string[] rows = File.ReadAllLines(LotsPath);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        string[] q = rows[i].Split(';');
                        // Discovered rows need four fields; a fifth, when present, is the name.
                        if (q.Length < 4) continue;
                        GTA.Vector3 pos = new GTA.Vector3(Ui.P(q[0]), Ui.P(q[1]), Ui.P(q[2]));
                        // X, rounded, goes into the high 32 bits; Y, rounded and taken as
                        // unsigned, goes into the low 32 bits (shift binds tighter than ^). X
                        // 100.4 and Y -5.6 give 100 << 32 with a low half of 4294967290.
                        // Math.Round rounds halves to even, so 2.5 becomes 2.
                        long key = (long)Math.Round(pos.X) << 32 ^ (uint)(int)Math.Round(pos.Y);
                        lots[key] = new SpotPlace
                        {
                            Pos = pos,
                            Heading = Ui.P(q[3]),
                            Real = true,
                            Name = q.Length > 4 ? q[4] : "Car dealership"
                        };
                    }
                }
                if (File.Exists(ManualPath))
                {
                    string[] rows = File.ReadAllLines(ManualPath);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        string ln = rows[i];
                        if (ln.StartsWith("#")) continue; // comment line
                        string[] q = ln.Split(';');
                        // Hand-listed rows need only three fields; heading defaults to 0 and name
                        // to "Car dealership".
                        if (q.Length < 3) continue;
                        GTA.Vector3 pos = new GTA.Vector3(Ui.P(q[0]), Ui.P(q[1]), Ui.P(q[2]));
                        long key = (long)Math.Round(pos.X) << 32 ^ (uint)(int)Math.Round(pos.Y);
                        lots[key] = new SpotPlace
                        {
                            Pos = pos,
                            Heading = q.Length > 3 ? Ui.P(q[3]) : 0f,
                            Real = true,
                            Name = q.Length > 4 ? q[4] : "Car dealership"
                        };
                    }
                }
            }
            catch { }
        }

        private static void SaveLots()
        {
            try
            {
                List<string> rows = new List<string>();
                // Every entry in lots is written as a five-field row, hand-listed ones included,
                // and LoadLots reads that row back.
                foreach (SpotPlace l in lots.Values)
                    rows.Add(Ui.F(l.Pos.X) + ";" + Ui.F(l.Pos.Y) + ";" + Ui.F(l.Pos.Z)
                        + ";" + Ui.F(l.Heading) + ";" + l.Name);
                File.WriteAllLines(LotsPath, rows.ToArray());
            }
            catch { }
        }

        // Every car dealership lot the mod knows, discovered or hand-listed.
        public static List<SpotPlace> KnownLots()
        {
            LoadLots();
            // Returns a copy of the values, so callers can't add or remove lots.
            return new List<SpotPlace>(lots.Values);
        }

        /// <summary>
        /// Chance and Salt are handed to WorldSpots.Spot with each cell. Dealerships get chance 0
        /// and salt 3; other types that reach the grid get 9 and 5.
        /// </summary>
        private static int Chance(string type)
        {
            if (type == Dealership) return 0;
            if (type == Chop) return 6;
            return 9;
        }

        private static int Salt(string type)
        {
            if (type == Dealership) return 3;
            if (type == Chop) return 4;
            return 5;
        }

        // Chop shops: the map's Pay 'n' Sprays, Brucie's garage fronts and
        // the places the player marked.
        private static List<SpotPlace> ChopSpots(GTA.Vector3 pos, float radius)
        {
            List<SpotPlace> found = new List<SpotPlace>();
            // Sprays() may start a full MapBlips rescan.
            foreach (SpotPlace s in MapBlips.Sprays())
                if (Ui.Dist2D(s.Pos, pos) <= radius) found.Add(s);
            LoadLots();
            foreach (SpotPlace l in lots.Values)
                if (l.Name != null && l.Name.StartsWith("Brucie")
                    && Ui.Dist2D(l.Pos, pos) <= radius)
                    found.Add(new SpotPlace
                    {
                        Pos = l.Pos, Heading = l.Heading,
                        Name = "Brucie's garage front", Real = true
                    });
            // Nothing in a closed area.
            found.RemoveAll(delegate(SpotPlace s) { return !Areas.Open(s.Pos); });
            // Marked spots join the pool, with their blips kept up to date.
            foreach (GTA.Vector3 m in ChopBook.Book.All())
                if (Ui.Dist2D(m, pos) <= radius)
                    found.Add(new SpotPlace { Pos = m, Name = "Chop shop (marked)", Real = true });
            // The marked spots were added after the closed-area filter, so they are returned even
            // inside a closed area. EnsureBlips then rebuilds the chop blips if the book's count
            // changed.
            ChopBook.EnsureBlips();
            return found;
        }

        public static string ChopSummary()
        {
            // Sprays, marks and Brucie lots are counted whether or not they lie in a closed area,
            // so this total can be larger than what ChopSpots returns.
            int sprays = MapBlips.Sprays().Count;
            int marked = ChopBook.Book.All().Count;
            int brucies = 0;
            LoadLots();
            foreach (SpotPlace l in lots.Values)
                if (l.Name != null && l.Name.StartsWith("Brucie")) brucies++;
            return "Chop shops: " + (sprays + marked + brucies) + " known (Pay n Spray icons "
                + sprays + ", marked " + marked + ", Brucie " + brucies + ")";
        }

        // Everything of this type within `radius` of pos.
        public static List<SpotPlace> Near(string type, GTA.Vector3 pos, float radius)
        {
            List<SpotPlace> found = new List<SpotPlace>();
            if (type == Chop)
            {
                found = ChopSpots(pos, radius);
            }
            else if (type == Shop)
            {
                // No procedural shops.
            }
            else
            {
                // Cells searched on each side of pos's cell. Radius 500 gives ceil(1.25) = 2, a 5
                // by 5 block; radius 0 gives 0, only the home cell.
                int reach = (int)Math.Ceiling(radius / 400f);
                int gx = WorldSpots.CellOf(pos.X), gy = WorldSpots.CellOf(pos.Y);
                for (int dx = -reach; dx <= reach; dx++)
                    for (int dy = -reach; dy <= reach; dy++)
                    {
                        int cx = gx + dx, cy = gy + dy;
                        GTA.Vector3 c;
                        // A cell for which WorldSpots.Spot returns false is skipped.
                        if (!WorldSpots.Spot(cx, cy, Salt(type), Chance(type), pos.Z, out c)) continue;
                        // The distance test uses the raw candidate c, while the spot returned
                        // holds the snapped position.
                        if (Ui.Dist2D(c, pos) > radius) continue;
                        string key = type + cx + "," + cy;
                        SpotPlace s;
                        if (!cache.TryGetValue(key, out s))
                        {
                            // Heading is taken from the cell numbers alone and folded into 0..359.
                            // Cell (1,2) gives 37 + 182 = 219; cell (-3,0) gives -111, then +360 =
                            // 249.
                            float heading = (((cx * 37 + cy * 91) % 360) + 360) % 360;
                            // Chop shops sit on a quiet road, the rest on the pavement.
                            GTA.Vector3 where = type == Chop ? Util.SecludedRoadPos(c) : Compat.Pavement(c);
                            s = new SpotPlace
                            {
                                Pos = where,
                                Heading = heading,
                                Real = false,
                                Name = type == Chop ? "Chop shop" : type == Dealership ? "Car dealer" : "Corner store"
                            };
                            cache[key] = s;
                        }
                        found.Add(s);
                    }
                // Dealership lots: known ones plus a fresh scan nearby.
                if (type == Dealership)
                {
                    // ScanLots may store a new lot before the lots within radius are gathered, so
                    // a lot found here is returned in this same call.
                    LoadLots();
                    ScanLots(pos);
                    foreach (SpotPlace v in lots.Values)
                        if (Ui.Dist2D(v.Pos, pos) <= radius) found.Add(v);
                }
                // Nothing in a closed area.
                found.RemoveAll(delegate(SpotPlace s) { return !Areas.Open(s.Pos); });
            }
            // A shop request returns an empty list; a chop request returns ChopSpots' list as
            // built.
            return found;
        }

        // A closed Burger Shot / Cluckin' Bell is a dead-end contact.
        public static bool IsClosedOutlet(SpotPlace s)
        {
            // A null spot or a null name counts as not closed.
            if (s == null || s.Name == null) return false;
            // The district is lowercased and the names are matched case-insensitively, so only the
            // district text has to contain the lowercase word.
            string d = (Boroughs.District(s.Pos) ?? "").ToLowerInvariant();
            if (s.Name.IndexOf("Burger Shot", StringComparison.OrdinalIgnoreCase) >= 0
                && d.Contains("cerveza")) return true;
            if (s.Name.IndexOf("Cluckin", StringComparison.OrdinalIgnoreCase) >= 0
                && (d.Contains("northwood") || d.Contains("berchem"))) return true;
            return false;
        }

        // The nearest police station in an open area, within max.
        public static SpotPlace NearestStation(GTA.Vector3 p, float max)
        {
            SpotPlace best = null;
            // bd starts at max and the test is strict, so a station exactly max away is not
            // returned; with none closer, the result is null.
            float bd = max;
            List<SpotPlace> all = MapBlips.Stations();
            for (int i = 0; i < all.Count; i++)
            {
                if (!Areas.Open(all[i].Pos)) continue;
                float d = Ui.Dist2D(all[i].Pos, p);
                if (d < bd) { bd = d; best = all[i]; }
            }
            return best;
        }

        // Is anything of this type near us?
        public static bool NearSpot(string type, GTA.Vector3 pos, float radius)
        {
            // Builds the full list, so for dealerships this can also run ScanLots and write the
            // lots file.
            return Near(type, pos, radius).Count > 0;
        }

        // Discovery: parked, empty cars standing together make a car lot.
        // Needs 2+ within 22 m, no known lot within 60 m, at most six lots,
        // and a match against the dealer list. Result written to file.
        private static void ScanLots(GTA.Vector3 pos)
        {
            // Runs at most one pass per 3000 ms of TickCount; calls inside that window do nothing.
            int now = Environment.TickCount;
            if (now < nextScan) return;
            nextScan = now + 3000;
            GTA.Vehicle[] cars = null;
            try { cars = World.GetVehicles(pos, 120f); }
            catch { }
            // A failed or null vehicle query ends this pass, and the throttle has already moved
            // forward.
            if (cars == null) return;
            List<GTA.Vector3> parked = new List<GTA.Vector3>();
            for (int i = 0; i < cars.Length; i++)
            {
                try
                {
                    // Left out: vehicles failing Compat.Ok, the one in Ui.ProtectedVehicle, cars
                    // faster than 0.4 and those failing the seat native. A car whose checks throw
                    // is skipped.
                    if (!Compat.Ok(cars[i])) continue;
                    if (Ui.ProtectedVehicle != null && cars[i].Equals(Ui.ProtectedVehicle)) continue;
                    if (cars[i].Speed > 0.4f) continue; // just parked counts
                    if (!GTA.Native.Function.Call<bool>("IS_CAR_PASSENGER_SEAT_FREE", Compat.A(cars[i]), -1)) continue;
                    parked.Add(cars[i].Position);
                }
                catch { }
            }
            for (int i = 0; i < parked.Count; i++)
            {
                // a cluster around car i
                float cx = 0, cy = 0, cz = 0; int n = 0;
                // Each parked car seeds its own cluster of every parked car within 22 of it,
                // itself included, so n counts the seed. For cars at x 0, 10 and 20 on one line,
                // seed 0 takes all three (20 < 22), giving n = 3 and centre x 10.
                for (int j = 0; j < parked.Count; j++)
                    if (Ui.Dist2D(parked[i], parked[j]) < 22f)
                    { cx += parked[j].X; cy += parked[j].Y; cz += parked[j].Z; n++; }
                // Once six lots are stored, loaded ones included, no more are added.
                if (n < 2 || lots.Count >= 6) continue;
                GTA.Vector3 center = new GTA.Vector3(cx / n, cy / n, cz / n);
                bool taken = false;
                foreach (SpotPlace l in lots.Values)
                    if (Ui.Dist2D(l.Pos, center) < 60f) taken = true;
                if (taken) continue;
                // Only a cluster that matches a known dealer counts.
                string dealerName = MatchDealer(center, n);
                if (dealerName == null) continue;
                // Keyed by rounded position, so the same lot updates in place.
                long skey = (long)Math.Round(center.X) << 32 ^ (uint)(int)Math.Round(center.Y);
                // The key comes from the raw centre, but the stored position is snapped by
                // Compat.Pavement. Heading is (|X|*7 + |Y|*13) mod 360; centre (10, 0) gives 70.
                lots[skey] = new SpotPlace
                {
                    Pos = Compat.Pavement(center),
                    Heading = (float)((Math.Abs(center.X) * 7 + Math.Abs(center.Y) * 13) % 360),
                    Real = true,
                    Name = dealerName
                };
                // The file is rewritten after each new lot, so several lots in one pass mean
                // several writes.
                SaveLots();
            }
        }
    }
}
