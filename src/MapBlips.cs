/*
 * Reads the game's own map blips and files their positions into cached place lists: stores, Pay
 * 'n' Sprays, police stations, safehouses, venues and drop hiding spots. Every public getter first
 * checks the shared nextScan tick. The first call after that tick passes runs Scan, which rebuilds
 * all six lists in one pass; calls in between get the lists already held. Scan walks six blip
 * types, reads each blip's icon and files the position under at most one list, dropping blips that
 * sit too close to one already kept. Waypoint walks the same blip types but neither reads nor
 * fills the cache.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    // Live discovery of the world's own places, from the game itself.
    //
    // Scans every blip of the relevant types, keeps the ones whose icon
    // says what we need, and sorts their positions into place lists.
    // Rescanned at most every ten seconds.
    internal static class MapBlips
    {
        /// <summary>
        /// The getters hand out these very list instances. Scan assigns new lists rather than
        /// editing these, so a list a caller already holds keeps its contents after a rescan.
        /// </summary>
        private static List<SpotPlace> found = new List<SpotPlace>();
        private static List<SpotPlace> sprays = new List<SpotPlace>();
        private static List<SpotPlace> stations = new List<SpotPlace>();
        private static List<SpotPlace> safehouses = new List<SpotPlace>();
        private static List<SpotPlace> venues = new List<SpotPlace>();
        private static List<SpotPlace> drops = new List<SpotPlace>();
        /// <summary>
        /// Environment.TickCount deadline shared by every getter, so a scan started through any one
        /// of them refreshes all six lists at once.
        /// </summary>
        private static int nextScan;

        // Hiding spots for a drop, taken from the map's own icons.
        public static List<SpotPlace> DropPlaces()
        {
            // Goes through Refresh, so this may start a full Scan. The list can still be empty if
            // no scan has yet seen a hiding-spot icon.
            Refresh();
            return drops;
        }

        private static void Refresh()
        {
            int now = Environment.TickCount;
            // Inside the ten-second window the cached lists are returned unchanged. The deadline
            // moves forward before Scan runs, so even a scan that finds nothing waits the full
            // 10000 ms before the next try.
            if (now < nextScan) return;
            nextScan = now + 10000;
            Scan();
        }

        public static List<SpotPlace> Stations()
        {
            Refresh();
            return stations;
        }

        public static List<SpotPlace> Safehouses()
        {
            Refresh();
            return safehouses;
        }

        public static List<SpotPlace> Venues()
        {
            Refresh();
            return venues;
        }

        public static bool NearStation(GTA.Vector3 p, float r)
        {
            // Stations() may rescan first. A station counts when Ui.Dist2D to p is at most r, so
            // one exactly r away matches; an empty list gives false.
            List<SpotPlace> all = Stations();
            for (int i = 0; i < all.Count; i++)
                if (Ui.Dist2D(all[i].Pos, p) <= r) return true;
            return false;
        }

        public static bool NearVenue(GTA.Vector3 p, float r)
        {
            // Same test as NearStation, run over the venue list.
            List<SpotPlace> s = Venues();
            for (int i = 0; i < s.Count; i++)
                if (Ui.Dist2D(s[i].Pos, p) <= r) return true;
            return false;
        }

        // Food places and gun shops: Burger Shot, Cluckin' Bell,
        // restaurants and the underground gun shop.
        public static List<SpotPlace> Stores()
        {
            // Same throttle as Refresh, written out inline; it reads and moves the same nextScan,
            // so it also rebuilds every other list.
            int now = Environment.TickCount;
            if (now >= nextScan)
            {
                nextScan = now + 10000;
                Scan();
            }
            return found;
        }

        // Pay 'n' Sprays (icon 75 on map blips).
        public static List<SpotPlace> Sprays()
        {
            int now = Environment.TickCount;
            if (now >= nextScan)
            {
                nextScan = now + 10000;
                Scan();
            }
            return sprays;
        }

        // The player's map waypoint: the first blip drawing the waypoint
        // icon, or any blip of the last type in the list.
        public static bool Waypoint(out GTA.Vector3 pos)
        {
            // pos is set to the zero vector first, so a false result still leaves it assigned, as
            // an out parameter requires.
            pos = new GTA.Vector3(0, 0, 0);
            // Types are tried in this order, so a waypoint-icon blip of an earlier type wins over
            // any blip of a later type.
            BlipType[] kinds = new BlipType[]
            {
                BlipType.Coordinate, BlipType.Unknown, BlipType.Contact,
                BlipType.Pickup, BlipType.PickupObject, BlipType.Object
            };
            for (int t = 0; t < kinds.Length; t++)
            {
                Blip[] blips = null;
                // A type whose lookup throws or returns null is skipped, and the search goes on
                // with the next type.
                try { blips = Blip.GetAllBlipsOfType(kinds[t]); }
                catch { continue; }
                if (blips == null) continue;
                for (int i = 0; i < blips.Length; i++)
                {
                    try
                    {
                        if (blips[i] == null || !blips[i].Exists()) continue;
                        if (blips[i].Icon == BlipIcon.Misc_Waypoint)
                        {
                            pos = blips[i].Position;
                            return true;
                        }
                        // For the Object type the icon is not checked. The first existing Object
                        // blip reached is returned whether or not it shows the waypoint icon.
                        if (kinds[t] == BlipType.Object)
                        {
                            pos = blips[i].Position;
                            return true;
                        }
                    }
                    catch { }
                }
            }
            // No blip of any listed type matched.
            return false;
        }

        private static void Scan()
        {
            // Scan fills fresh local lists and assigns them to the fields only at the end, so the
            // published lists are never half-built.
            List<SpotPlace> g = new List<SpotPlace>();
            List<SpotPlace> sp = new List<SpotPlace>();
            List<SpotPlace> st = new List<SpotPlace>();
            List<SpotPlace> sh = new List<SpotPlace>();
            List<SpotPlace> vn = new List<SpotPlace>();
            List<SpotPlace> dp = new List<SpotPlace>();
            // The same six blip types that Waypoint walks.
            BlipType[] types = new BlipType[]
            {
                BlipType.Coordinate, BlipType.Unknown, BlipType.Contact,
                BlipType.Pickup, BlipType.PickupObject, BlipType.Object
            };
            for (int t = 0; t < types.Length; t++)
            {
                Blip[] blips = null;
                try { blips = Blip.GetAllBlipsOfType(types[t]); }
                catch { continue; }
                if (blips == null) continue;
                for (int i = 0; i < blips.Length; i++)
                {
                    try
                    {
                        if (blips[i] == null || !blips[i].Exists()) continue;
                        // Each blip goes into at most one list. The drop-spot check runs first,
                        // then stations, safehouses and venues, then Pay 'n' Spray, then stores,
                        // and each branch ends with continue.
                        BlipIcon icon = blips[i].Icon;
                        // Police stations, safehouses and venues each get
                        // their own list.
                        List<SpotPlace> PlaceShops = null;
                        string PlaceName = null;
                        if (icon == BlipIcon.Building_PoliceStation)
                        {
                            PlaceShops = st;
                            PlaceName = "Police station";
                        }
                        else if (icon == BlipIcon.Building_Safehouse)
                        {
                            PlaceShops = sh;
                            PlaceName = "Safehouse";
                        }
                        else if (icon == BlipIcon.Store_Ammunation
                            || icon == BlipIcon.Building_VehicleGarage
                            || icon == BlipIcon.Building_Barber
                            || icon == BlipIcon.Weapon_BaseballBat
                            || icon == BlipIcon.Building_StripClub)
                        {
                            PlaceShops = vn;
                            PlaceName = "Venue";
                        }
                        // Hiding spots for drops.
                        string stash = null;
                        // A stash icon takes the blip before the place-list and store checks
                        // below, because its branch ends with continue.
                        if (icon == BlipIcon.Shops_CarWash) stash = "behind the car wash";
                        else if (icon == BlipIcon.Building_InternetCafe) stash = "the internet cafe back room";
                        else if (icon == BlipIcon.Strobe_LocoSyndicate) stash = "the garage yard";
                        else if (icon == BlipIcon.Venue_Bowling) stash = "the bowling alley bins";
                        else if (icon == BlipIcon.Venue_ClothesStore) stash = "the clothes store changing room";
                        else if (icon == BlipIcon.Building_PoliceLockup
                            || icon == BlipIcon.Building_Helicopter
                            || icon == BlipIcon.Building_Drill
                            || icon == BlipIcon.Shop_CarMod
                            || icon == BlipIcon.Shop_Worker
                            || icon == BlipIcon.Weapon_Fighting
                            || icon == BlipIcon.Weapon_Microphone
                            || icon == BlipIcon.Weapon_Photo
                            || icon == BlipIcon.Weapon_Pills) stash = "a station locker";
                        if (stash != null)
                        {
                            GTA.Vector3 s = blips[i].Position;
                            bool dup = false;
                            // A drop spot closer than 12 by Ui.Dist2D to one already kept counts
                            // as the same site; the other lists use 8. The first blip seen wins,
                            // and later blips at that site are ignored.
                            for (int j = 0; j < dp.Count; j++)
                                if (Ui.Dist2D(dp[j].Pos, s) < 12f) dup = true;
                            if (!dup) dp.Add(new SpotPlace { Pos = s, Heading = 0f, Name = stash, Real = true });
                            continue;
                        }
                        if (PlaceShops != null)
                        {
                            GTA.Vector3 p = blips[i].Position;
                            bool dup = false;
                            // PlaceShops points at st, sh or vn, so this single block fills
                            // whichever list the icon chose above.
                            for (int j = 0; j < PlaceShops.Count; j++)
                                if (Ui.Dist2D(PlaceShops[j].Pos, p) < 8f) dup = true;
                            if (!dup)
                                PlaceShops.Add(new SpotPlace
                                {
                                    Pos = p,
                                    Heading = 0f,
                                    Name = PlaceName,
                                    Real = true
                                });
                            continue;
                        }
                        // This check is reached only when the icon matched no stash or place-list
                        // icon.
                        if (icon == BlipIcon.Service_Spray)
                        {
                            GTA.Vector3 p = blips[i].Position;
                            bool dup = false;
                            for (int j = 0; j < sp.Count; j++)
                                if (Ui.Dist2D(sp[j].Pos, p) < 8f) dup = true;
                            if (!dup)
                                sp.Add(new SpotPlace
                                {
                                    Pos = p,
                                    Heading = 0f,
                                    Name = "Pay 'n' Spray",
                                    Real = true
                                });
                            continue;
                        }
                        string name = null;
                        if (icon == BlipIcon.Food_BurgerShot) name = "Burger Shot";
                        else if (icon == BlipIcon.Food_CluckinBell) name = "Cluckin' Bell";
                        else if (icon == BlipIcon.Food_Restaurant) name = "Restaurant";
                        else if (icon == BlipIcon.Weapon_GunCrazy) name = "Underground gun shop";
                        // Any icon not named in these checks is ignored.
                        if (name == null) continue;

                        GTA.Vector3 pos = blips[i].Position;
                        bool dup2 = false;
                        for (int j = 0; j < g.Count; j++)
                            if (Ui.Dist2D(g[j].Pos, pos) < 8f) dup2 = true;
                        if (dup2) continue; // two blips for one shopfront
                        g.Add(new SpotPlace
                        {
                            Pos = pos,
                            Heading = 0f,
                            Name = name,
                            Real = true
                        });
                    }
                    catch { /* a bad handle never stops the scan */ }
                }
            }

            // Publish only what a successful scan found — an empty scan
            // (game not ready) keeps whatever the previous one found.
            if (g.Count > 0) found = g;
            // A kind that vanishes from the map therefore stays in its list until a scan finds at
            // least one of that kind again.
            if (sp.Count > 0) sprays = sp;
            if (st.Count > 0) stations = st;
            if (sh.Count > 0) safehouses = sh;
            if (vn.Count > 0) venues = vn;
            if (dp.Count > 0) drops = dp;
        }
    }
}
