/*
 * Static helpers shared by the mod's scripts: finding street, pavement and secluded positions
 * around a point, spawning cars and hostile peds, and giving peds fight, flee or travel tasks
 * through native calls. They also check vehicles and nearby police and write a throttled trace
 * log. The spot pickers build on each other: RoadSpot and StreetSpot snap random points to the
 * street, SecludedSpot scores pavement points around them, and PickSpots and PickQuietSpots
 * combine these into lists spaced 250 m apart. Many engine calls sit in try/catch with a fallback
 * value, so those helpers return a default instead of throwing. Static state holds the blip-name
 * setting, trace throttling, a cache of secluded spots and one random generator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GTA;
using GTA.Native;

namespace GTA4Overhaul {
    static class Util {
        /// <summary>
        /// Straight-line distance to the nearest street point; 0 when the lookup throws, which
        /// SeclusionScore then scores as lying on the road.
        /// </summary>
        static float RoadDist(Vector3 p) { try { return Ui.Dist(p, World.GetNextPositionOnStreet(p)); } catch { return 0f; } }
        /// <summary>
        /// Falls back to the input point itself when the lookup throws.
        /// </summary>
        static Vector3 Street(Vector3 p) { try { return World.GetNextPositionOnStreet(p); } catch { return p; } }
        static float PavDist(Vector3 p) { return Ui.Dist(p, Compat.Pavement(p)); }
        static int blipNamesMode = -1;                       // -1 unknown, 0 off, 1 on

        /// <summary>
        /// Snaps raw to the street, then tries eight street points 90 m out at 45-degree steps,
        /// keeping whichever lies furthest from its pavement point while staying under 170 m from
        /// raw. Example: a candidate 12 m from pavement beats a start at 5 m, but one 180 m from
        /// raw is dropped however far it is.
        /// </summary>
        public static Vector3 SecludedRoadPos(Vector3 raw) {
            Vector3 best = Street(raw);
            float bestD = PavDist(best);
            for (int i = 0; i < 8; i++) {
                double a = i * Math.PI/4.0;
                Vector3 cand = Street(new Vector3(raw.X + (float)Math.Cos(a)*90f, raw.Y + (float)Math.Sin(a)*90f, raw.Z));
                float d = PavDist(cand);
                if (d > bestD && Ui.Dist(cand, raw) < 170f) { best = cand; bestD = d; }
            }
            return best;
        }
        // further from the road scores higher up to 45 m, past 70 m it loses again, and drifting from the asked-for spot costs a little
        static float SeclusionScore(Vector3 p, Vector3 raw) {
            // Example: a point 30 m from the road and 10 m from raw scores 30 - 0.5 = 29.5; one 80
            // m from the road with no drift scores 45 - 10 = 35.
            float road = RoadDist(p);
            float score = Math.Min(road, 45f);
            if (road > 70f) score -= road - 70f;
            score -= Ui.Dist(p, raw) * 0.05f;
            return score;
        }

        public static void NameBlip(Blip b, string name) {                                // tells the map what the place is
            if (b == null || string.IsNullOrEmpty(name)) return;
            try {
                // The setting is read once, on the first named blip. Names stay on unless some
                // trimmed line of GTA4Blips.txt equals names=0, and a missing file also means on.
                // The mode is set to 1 before reading, so a read that throws leaves names on and
                // is not retried.
                if (blipNamesMode < 0) {
                    blipNamesMode = 1;
                    string f = System.IO.Path.Combine(Game.InstallFolder, "GTA4Blips.txt");
                    if (System.IO.File.Exists(f)) foreach (string ln in System.IO.File.ReadAllLines(f)) if (ln.Trim() == "names=0") blipNamesMode = 0;
                }
                if (blipNamesMode == 0) return;
                StringBuilder sb = new StringBuilder();
                // Keeps only ASCII letters, digits, spaces and hyphens, capped at 24 kept
                // characters; for example "Pier 45 (east)" becomes "Pier 45 east".
                foreach (char c in name) {
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ' || c == '-') sb.Append(c);
                    if (sb.Length >= 24) break;
                }
                string nm = sb.ToString().Trim();
                // A name with nothing left after filtering leaves the blip's current name
                // untouched.
                if (nm.Length > 0) b.Name = nm;
            } catch { }
        }

        /// <summary>
        /// Probes from 8 m above fallbackZ and accepts the ground only between -50 and 400 and
        /// within 25 m of fallbackZ. Otherwise, or on failure, it returns fallbackZ lowered by 0.9.
        /// Example: fallbackZ 20 with ground found at 60 gives 19.1.
        /// </summary>
        public static float GroundZ(Vector3 p, float fallbackZ) {
            try {
                float z = World.GetGroundZ(new Vector3(p.X, p.Y, fallbackZ + 8f));
                if (z > -50f && z < 400f && Math.Abs(z - fallbackZ) < 25f) return z;
            } catch { }
            return fallbackZ - 0.9f;
        }
        /// <summary>
        /// Draws up to 16 random street points between minD and maxD of from and returns the first
        /// within 7 m of from's height; otherwise it returns the last one drawn, so hills and
        /// bridges still yield a point.
        /// </summary>
        public static Vector3 RoadSpot(Vector3 from, System.Random rng, float minD, float maxD) {
            const int tries = 16;
            Vector3 fallback = World.GetNextPositionOnStreet(Ui.Around(from, rng, minD, maxD));
            for (int i = 0; i < tries; i++) {
                Vector3 c = World.GetNextPositionOnStreet(Ui.Around(from, rng, minD, maxD));
                if (Math.Abs(c.Z - from.Z) <= 7f) return c;
                fallback = c;
            }
            return fallback;
        }
        // a street spot that has valid ground under it, or the spot itself when the player stands close by at the same height
        public static bool SafeSpawnPos(Vector3 pos, out Vector3 safe) {
            safe = pos;
            try {
                Vector3 s = World.GetNextPositionOnStreet(pos);
                float z = Ui.Dist2D(s, pos);
                // SpotRules judges the horizontal gap and the height difference. When it passes, x
                // and y are kept and z becomes street height plus 0.4, but only if the two heights
                // differ by over 1 m.
                if (SpotRules.Ok(z, s.Z - pos.Z)) { if (Math.Abs(pos.Z - s.Z) > 1f) safe = new Vector3(pos.X, pos.Y, s.Z + 0.4f); return true; }
                Ped pl = null; try { pl = Game.LocalPlayer.Character; } catch {}
                // A spot within 30 m across and 3.5 m in height of the player is accepted as
                // given.
                if (Compat.Ok(pl) && Ui.Dist2D(pos, pl.Position) <= 30f && Math.Abs(pos.Z - pl.Position.Z) <= 3.5f) return true;
                Vector3 snap;
                // As a last try, a pavement-or-street point is used, but only when the street was
                // within 40 m across.
                if (z <= 40f && StreetSpot(pos, 40f, out snap)) { safe = snap; return true; }
                return false;
            } catch { return true; }
        }

        /// <summary>
        /// Refuses when the nearest street is over 30 m away across or more than 8 m up or down.
        /// Within 6 m it keeps x and y and only takes the street height; further out it moves onto
        /// the street point. Example: a 4 m gap at street z 10 gives (x, y, 10); a 15 m gap gives
        /// the street point itself.
        /// </summary>
        public static bool SafeRoadPos(Vector3 pos, out Vector3 safe) {
            safe = pos;
            try {
                Vector3 s = World.GetNextPositionOnStreet(pos);
                float gap = Ui.Dist2D(s, pos);
                if (gap > 30f || Math.Abs(s.Z - pos.Z) > 8f) return false;
                safe = gap <= 6f ? new Vector3(pos.X, pos.Y, s.Z) : s;
                return true;
            } catch { return true; }
        }
        // a vehicle on the street that is level with it, a car dropped up a storey floats and spins on nothing
        public static Vehicle MakeCar(Model m, Vector3 pos) {
            Vector3 safe; if (!SafeRoadPos(pos, out safe)) { Trace("car refused: no road within 30 m of " + ((int)pos.X) + "," + ((int)pos.Y) + " (water, void or roof)"); return null; }
            try { if (!m.isValid) { Trace("car refused: model does not exist in this game"); return null; } } catch { }
            Crumb.Set("MakeCar " + ((int)safe.X) + "," + ((int)safe.Y));
            Vehicle v = World.CreateVehicle(m, safe);
            Crumb.Set("MakeCar done");
            // Valid cars are tracked in Bus.ModCars, which is first cleared of entries no longer
            // valid and holds at most 120; past that the car is still returned but not tracked.
            if (Compat.Ok(v)) { Bus.ModCars.RemoveAll(x => !Compat.Ok(x)); if (Bus.ModCars.Count < 120) Bus.ModCars.Add(v); }
            return v;
        }

        /// <summary>
        /// Applies the same SpotRules test as SafeSpawnPos to the gap to the nearest street point;
        /// an engine failure counts as not ok.
        /// </summary>
        public static bool StreetOk(Vector3 p) {
            try { Vector3 s = World.GetNextPositionOnStreet(p); return SpotRules.Ok(Ui.Dist2D(s, p), s.Z - p.Z); }
            catch { return false; }
        }
        public static bool StreetSpot(Vector3 raw, float maxD, out Vector3 spot) {   // the street point it was measured against, lifted onto the pavement beside it
            spot = raw;
            try {
                Vector3 s = World.GetNextPositionOnStreet(raw);
                // Beyond maxD across, spot stays raw and false comes back.
                if (Ui.Dist2D(s, raw) > maxD) return false;
                Vector3 pav = Compat.Pavement(s);
                spot = StreetOk(pav) ? pav : s;
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// The bool overload maps true to gear 1 (Uzi) and false to gear 0.
        /// </summary>
        public static GTA.Ped SpawnHostile(Vector3 nearPos, System.Random rng, string[] models, bool smg) {
            return SpawnHostile(nearPos, rng, models, smg ? 1 : 0);
        }
        // gear: 2 or more = MP5 tucked away, 1 = Uzi tucked away, otherwise the usual arming.
        public static GTA.Ped SpawnHostile(Vector3 nearPos, System.Random rng, string[] models, int gear) {
            // Spawns on the pavement point near nearPos; a null from Compat.Spawn is passed
            // straight back.
            GTA.Ped p = Compat.Spawn(models, Compat.Pavement(nearPos), rng);
            if (p == null) return null;
            try {
                if (gear >= 2) { p.Weapons.MP5.Ammo = 300; Compat.Holster(p); }
                else if (gear == 1) { p.Weapons.Uzi.Ammo = 300; Compat.Holster(p); }
                else Compat.Arm(p);
            } catch { }
            return p;
        }

        public static void Fight(Ped p, Ped target) { Compat.Draw(p); try { p.Task.FightAgainst(target); } catch { } }
        /// <summary>
        /// Returns 99 on failure, so a failed lookup reads as far from the road and passes the 4.5
        /// m test in SidewalkSpot.
        /// </summary>
        static float RoadGap(Vector3 p) { try { return Ui.Dist2D(p, World.GetNextPositionOnStreet(p)); } catch { return 99f; } }
        // a walkable spot a step clear of the road, if asking exactly where produced one that is still on the
        // asphalt the best what was found
        public static Vector3 SidewalkSpot(Vector3 near) {
            Vector3 best = Compat.Pavement(near); float bestGap = RoadGap(best);
            if (bestGap >= 4.5f) return best;
            // Up to 14 random points within 16 m on each axis are tried. The first that is 4.5 m
            // clear and within 4 m of near's height wins; otherwise the clearest one at that
            // height is kept.
            for (int tries = 0; tries < 14; tries++) {
                Vector3 c = new Vector3(near.X + (float)(sideRng.NextDouble()*2.0 - 1.0)*16f, near.Y + (float)(sideRng.NextDouble()*2.0 - 1.0)*16f, near.Z);
                Vector3 p = Compat.Pavement(c); float gap = RoadGap(p);
                if (gap >= 4.5f && Math.Abs(p.Z - near.Z) < 4f) return p;
                if (gap > bestGap && Math.Abs(p.Z - near.Z) < 4f) { best = p; bestGap = gap; }
            }
            return best;
        }
        private static readonly System.Random sideRng = new System.Random();
        /// <summary>
        /// Fires one bullet at the ped from 4 m beyond it on the side away from the player, 1.7 m
        /// up, aimed 0.35 m above its position, then kills it outright. If Die throws, health is
        /// set to 0. When the player is under 1 m away, the direction falls back to +X.
        /// </summary>
        public static void BloodKill(Ped t) {
            if (!Compat.Ok(t) || Compat.Dead(t)) return;
            try {
                Ped pl = Game.LocalPlayer.Character;
                Vector3 tp = t.Position;
                float dx = tp.X - pl.Position.X, dy = tp.Y - pl.Position.Y, d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d < 1f) { dx = 1f; dy = 0f; d = 1f; }
                // from over their head, four metres out on the far side from the player
                Vector3 src = new Vector3(tp.X + dx / d * 4f, tp.Y + dy / d * 4f, tp.Z + 1.7f);
                Function.Call("FIRE_SINGLE_BULLET",
                    src.X, src.Y, src.Z,
                    tp.X, tp.Y, tp.Z + 0.35f, 400);
            } catch { }
            try { if (!Compat.Dead(t)) t.Die(); } catch { try { t.Health = 0; } catch { } }
        }
        /// <summary>
        /// Unless Tuning/SkipBodyRefresh is 1, makes the ped visible and re-applies its current
        /// drawable and texture on each component 0 to 10 that has any drawable variations. Each
        /// component that fails is skipped without stopping the rest.
        /// </summary>
        public static void RefreshBody(Ped p) {
            if (!Compat.Ok(p)) return;
            if (Ini.I("Tuning", "SkipBodyRefresh", 0, 0, 1) == 1) return;
            try { Function.Call("SET_CHAR_VISIBLE", Compat.A(p), true); } catch { }
            for (int c = 0; c <= 10; c++) {
                try {
                    if (Function.Call<int>("GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS", Compat.A(p), c) > 0) {
                        int dr = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(p), c);
                        int tx = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(p), c);
                        Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(p), c, dr, tx);
                    }
                } catch { }
            }
        }
        public static void Block(Ped p, bool on) { try { Function.Call("SET_BLOCKING_OF_NON_TEMPORARY_EVENTS", Compat.A(p), on); } catch { } }
        public static void NoDrown(Ped p) { try { Function.Call("SET_CHAR_DROWNS_IN_WATER", Compat.A(p), false); } catch { } }
        public static bool InWater(Ped p) { try { return Function.Call<bool>("IS_CHAR_IN_WATER", Compat.A(p)); } catch { return false; } }
        // the police ped standing closest
        public static Ped CopNearest(Vector3 from, float range) {
            // Because bestD starts at range, only cops strictly closer than range count. Dead,
            // invalid and non-police peds are skipped, and null comes back when none is found or
            // GetPeds fails.
            Ped best = null; float bestD = range;
            Ped[] ps = null;
            try { ps = World.GetPeds(from, range); } catch { }
            if (ps == null) return null;
            foreach (Ped c in ps) { if (!Compat.Ok(c) || Compat.Dead(c) || !Compat.IsCop(c)) continue; float d = Ui.Dist(from, c.Position); if (d < bestD) { bestD = d; best = c; } }
            return best;
        }
        /// <summary>
        /// Keeps the ped seated during combat and lets it shoot from the car.
        /// </summary>
        public static void StayInCar(Ped p) {
            try { Function.Call("SET_CHAR_WILL_LEAVE_CAR_IN_COMBAT", Compat.A(p), false); } catch { }
            try { Function.Call("SET_CHAR_WILL_DO_DRIVEBYS", Compat.A(p), true); } catch { }
        }
        // a shooter sat in a car stays in and fires from the seat, anyone else fights on foot
        public static void ShootFrom(Ped shooter, Ped target) {
            Compat.Draw(shooter);
            bool inCar = false; try { inCar = shooter.isInVehicle(); } catch { }
            if (inCar) { StayInCar(shooter); try { shooter.Task.ShootAt(target, ShootMode.RapidFire, 3000); } catch { } }
            else Fight(shooter, target);
        }
        public static void Helmet(Ped p, bool on) { try { if (on) Function.Call("GIVE_PED_HELMET", Compat.A(p)); else Function.Call("REMOVE_PED_HELMET", Compat.A(p), true); } catch { } }
        /// <summary>
        /// Returns a point gap metres from to, along the line toward from, at to's height; if from
        /// lies within gap of to, to itself comes back. Example: to (0,0), from (10,0) and gap 3
        /// give (3,0).
        /// </summary>
        public static Vector3 ShortOf(Vector3 to, Vector3 from, float gap) {
            float dx = from.X - to.X, dy = from.Y - to.Y, d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d <= gap || d < 0.01f) return to;
            return new Vector3(to.X + dx / d * gap, to.Y + dy / d * gap, to.Z);
        }
        /// <summary>
        /// Passes 3 to the nav-mesh native when sprint is set, else 2; if the native throws, a
        /// plain GoTo task is used instead.
        /// </summary>
        public static void GoNav(Ped p, Vector3 to, bool sprint) {
            try {
                Crumb.Set("GoNav");
                Function.Call("TASK_FOLLOW_NAV_MESH_TO_COORD", Compat.A(p), to.X, to.Y, to.Z, sprint ? 3 : 2, -1, 1f);
            } catch { try { p.Task.GoTo(to); } catch { } }
        }
        public static void FightMelee(Ped p, Ped target, Weapon melee) { try { p.Weapons.Select(melee); } catch { } try { p.Task.FightAgainst(target); } catch { } }
        /// <summary>
        /// Molotov gives two bottles and Shotgun gives 80 shells, each selected before the fight
        /// task starts.
        /// </summary>
        public static void Molotov(Ped p, Ped target) { try { p.Weapons.MolotovCocktails.Ammo = 2; p.Weapons.Select(Weapon.Thrown_Molotov); } catch { } try { p.Task.FightAgainst(target); } catch { } }
        public static void Shotgun(Ped p, Ped target) { try { p.Weapons.BasicShotgun.Ammo = 80; p.Weapons.Select(Weapon.Shotgun_Basic); } catch { } try { p.Task.FightAgainst(target); } catch { } }
        // shotgun within 12 m, pistol beyond that
        public static void Escalate(Ped p, Ped target) {
            // The ammo counts of 60 or 90 are assigned, so that is what the ped holds afterward
            // regardless of any earlier ammo.
            bool close = Ui.Dist(p.Position, target.Position) <= 12f;
            try {
                if (close) { p.Weapons.BasicShotgun.Ammo = 60; p.Weapons.Select(Weapon.Shotgun_Basic); }
                else { p.Weapons.Glock.Ammo = 90; p.Weapons.Select(Weapon.Handgun_Glock); }
            } catch { }
            try { p.Task.FightAgainst(target); } catch { }
        }
        public static bool ButcherMayEscalate(int msSinceExit, int lowestHealth) { return lowestHealth < 70; }
        /// <summary>
        /// Both overloads allow escalation below 70 health; the second one also allows it when
        /// oneIsDown.
        /// </summary>
        public static bool ButcherMayEscalate(int lowestHealth, bool oneIsDown) { return oneIsDown || lowestHealth < 70; }
        /// <summary>
        /// Requires not being armed for a gun fight, a target over 14 m and at most 35 m away, and
        /// over 12 s since the last throw.
        /// </summary>
        public static bool MayOpenWithMolotov(float distToTarget, int msSinceLastThrow, bool armedForGunFight) {
            return !armedForGunFight && distToTarget > 14f && distToTarget <= 35f && msSinceLastThrow > 12000;
        }
        /// <summary>
        /// Judges by the vehicle's passenger seat count: right front needs 1, left rear 2, right
        /// rear 3, and any other non-driver seat 1. The driver seat always counts, and when the
        /// lookup throws only the driver seat does.
        /// </summary>
        public static bool HasSeat(GTA.Vehicle v, GTA.VehicleSeat s) {
            try {
                int n = v.PassengerSeats;
                if (s == GTA.VehicleSeat.Driver) return true;
                if (s == GTA.VehicleSeat.RightFront) return n >= 1;
                if (s == GTA.VehicleSeat.LeftRear) return n >= 2;
                if (s == GTA.VehicleSeat.RightRear) return n >= 3;
                return n >= 1;
            } catch { return s == GTA.VehicleSeat.Driver; }
        }
        // true when the ped was actually put into the seat
        public static bool Warp(GTA.Ped p, GTA.Vehicle v, GTA.VehicleSeat seat) {
            try {
                if (!Compat.Ok(p) || !Compat.Ok(v) || !HasSeat(v, seat)) return false;
                Crumb.Set("Warp into " + seat.ToString()); p.WarpIntoVehicle(v, seat); Crumb.Set("Warp done"); return true;
            } catch { return false; }                            // a warp that fails means the ride never began
        }
        /// <summary>
        /// Returns the model hash as decimal text, or "0" when the native fails.
        /// </summary>
        public static string ModelKey(GTA.Ped p) {
            try { int m = Function.Call<int>("GET_CHAR_MODEL", Compat.A(p)); return m.ToString(); } catch { return "0"; }
        }
        private static string lastTrace; private static int lastTraceAt;
        public static void Trace(string text) {
            try {
                // the same text again within five seconds is one event
                int now = Environment.TickCount;
                if (text == lastTrace && now - lastTraceAt < 5000) return;
                lastTrace = text; lastTraceAt = now;
                string p = Path.Combine(Game.InstallFolder, "GTA4Trace.log");
                // rolled over once it grows past 150000 bytes
                if (File.Exists(p) && new FileInfo(p).Length > 150000L) File.Delete(p);
                // Each line holds the local time to the millisecond, two spaces, then the text.
                File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + text + "\r\n");
            } catch { }
        }
        /// <summary>
        /// b is nulled even when Delete throws, so the caller's variable never keeps the old
        /// reference.
        /// </summary>
        public static void DropBlip(ref Blip b) { try { if (b != null) b.Delete(); } catch { } b = null; }
        /// <summary>
        /// Keyed by caller-chosen ids. The first result for a key is reused afterward even if raw
        /// differs, and entries are never removed.
        /// </summary>
        static readonly Dictionary<long, Vector3> secludedCache = new Dictionary<long, Vector3>();
        public static Vector3 SecludedSpotCached(long key, Vector3 raw) {
            Vector3 v;
            if (secludedCache.TryGetValue(key, out v)) return v;
            v = SecludedSpot(raw);
            secludedCache[key] = v;
            return v;
        }
        /// <summary>
        /// Returns true when any valid, living police ped within range passes Compat.Spotted toward
        /// pl.
        /// </summary>
        public static bool CopSees(Ped pl, float range) {
            Ped[] ps = World.GetPeds(pl.Position, range);
            if (ps == null) return false;
            foreach (Ped c in ps) if (Compat.Ok(c) && !Compat.Dead(c) && Compat.IsCop(c) && Compat.Spotted(c, pl)) return true;
            return false;
        }
        public static void Flee(Ped p, Ped from) {
            try { Function.Call("TASK_SMART_FLEE_CHAR", Compat.A(p), Compat.A(from), 100f, 60000); } catch { }
        }
        /// <summary>
        /// Invalid vehicles and police vehicles count as no-ride, as does any listed model; a model
        /// comparison that throws is skipped.
        /// </summary>
        public static bool IsNoRide(GTA.Vehicle v) {
            if (!Compat.Ok(v)) return true;
            if (IsPoliceVehicle(v)) return true;
            string[] np = { "ambulance", "firetruck", "stockade", "pstockade", "nstockade", "noose", "bus",
                "packer", "trashmaster", "flatbed", "benson", "mule", "phantom", "biff", "yankee", "airtug",
                "forklift", "tanker", "ambulance2", "taxi" };
            foreach (string n in np) {
                try { if (v.Model.Equals(new GTA.Model(n))) return true; } catch { }
            }
            return false;
        }

        public static bool IsPoliceVehicle(GTA.Vehicle v) {
            if (!Compat.Ok(v)) return false;
            string[] pc = { "police", "police2", "polpatriot", "noose", "nstockade", "pstockade" };
            foreach (string n in pc) {
                try { if (v.Model.Equals(new GTA.Model(n))) return true; } catch { }
            }
            return false;
        }

        // a spot the player is not looking at: road = true keeps it on the street, road = false lifts it onto the pavement
        public static Vector3 HiddenSpot(GTA.Ped pl, System.Random rng, float minD, float maxD, bool road) {
            Vector3 fb = World.GetNextPositionOnStreet(pl.Position);
            bool got = false;
            // Up to 14 random points are tried, and a pavement try more than 60 m from any street
            // is skipped. The first point outside the player's 75-degree half-angle view wins.
            // Otherwise the last usable point is returned, or, if none was usable, the street
            // point nearest the player.
            for (int i = 0; i < 14; i++) {
                Vector3 raw = Ui.Around(pl.Position, rng, minD, maxD);
                Vector3 pos;
                if (road) pos = World.GetNextPositionOnStreet(raw);
                else if (!StreetSpot(raw, 60f, out pos)) continue;
                fb = pos; got = true;
                if (!Facing(pl, pos, 75f)) return pos;
            }
            return got ? fb : World.GetNextPositionOnStreet(pl.Position);
        }

        /// <summary>
        /// Heading 0 looks along +Y, and the forward vector is (-sin h, cos h). Its dot with the
        /// unit direction is compared with the cosine of the half angle. Example: heading 90 gives
        /// forward (-1,0), so a target due -X has dot 1 and is in view. Targets under 1.2 m away,
        /// or a failure, count as faced.
        /// </summary>
        public static bool Facing(GTA.Ped viewer, Vector3 target, float halfAngleDeg) {
            try {
                float h = viewer.Heading * (float)Math.PI / 180f;
                float dx = target.X - viewer.Position.X, dy = target.Y - viewer.Position.Y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                if (len < 1.2f) return true;
                float dot = (-(float)Math.Sin(h) * dx + (float)Math.Cos(h) * dy) / len;
                return dot >= (float)Math.Cos(halfAngleDeg * Math.PI / 180.0);
            } catch { return true; }
        }

        public static bool NearRoad(Vector3 p, float r) {
            try { return Ui.Dist2D(World.GetNextPositionOnStreet(p), p) <= r; } catch { return false; }
        }

        /// <summary>
        /// Returns true on an empty list.
        /// </summary>
        private static bool FarFromAll(List<Vector3> list, Vector3 p, float d) {
            foreach (Vector3 o in list) if (Ui.Dist2D(o, p) < d) return false;
            return true;
        }

        /// <summary>
        /// Works in three stages. First, MapBlips drop places between minD and maxD that are open
        /// are shuffled and turned into secluded spots, each kept if it passes StreetOk and is 250
        /// m from every pick. Next, up to 60 random road draws fill any gap; each must lie within
        /// 120 m of its draw, and the first 30 also need a known island. Finally, if the list is
        /// still empty, one street point is added.
        /// </summary>
        public static List<Vector3> PickSpots(Vector3 from, System.Random rng, int count, float minD, float maxD, bool sameIsland = false) {
            List<Vector3> list = new List<Vector3>();
            List<SpotPlace> pool = new List<SpotPlace>();
            // A mineIsland of 0, from sameIsland being false or from an unknown island, turns the
            // island filter off everywhere below.
            int mineIsland = sameIsland ? Boroughs.Island(from) : 0;
            foreach (SpotPlace q in MapBlips.DropPlaces()) { float d = Ui.Dist2D(q.Pos, from); if (d >= minD && d <= maxD && Areas.Open(q.Pos) && (mineIsland <= 0 || Boroughs.Island(q.Pos) == mineIsland)) pool.Add(q); }
            // Fisher–Yates shuffle, so which valid places get picked first varies with rng.
            for (int i = pool.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); SpotPlace t = pool[i]; pool[i] = pool[j]; pool[j] = t; }
            foreach (SpotPlace q in pool) {
                if (list.Count >= count) break;
                Vector3 sp = SecludedSpot(q.Pos);
                if (StreetOk(sp) && FarFromAll(list, sp, 250f) && (mineIsland <= 0 || Boroughs.Island(sp) == mineIsland)) list.Add(sp);
            }
            for (int fb = 0; list.Count < count && fb < 60; fb++) {
                Vector3 road = RoadSpot(from, rng, minD, maxD);
                Vector3 sp = SecludedSpot(road);
                bool branch = fb < 30;
                if (StreetOk(sp) && Ui.Dist2D(sp, road) < 120f && Areas.Open(sp) && (!branch || Boroughs.Island(sp) > 0) && (mineIsland <= 0 || Boroughs.Island(sp) == mineIsland) && FarFromAll(list, sp, 250f))
                    list.Add(sp);
            }
            if (list.Count == 0) { // never leave the player with nothing at all
                // The ring is at least 150 to 300 m out and grows with minD; for example, minD 400
                // gives 200 to 400 m.
                Vector3 sp = World.GetNextPositionOnStreet(Ui.Around(from, rng, Math.Max(150f, minD * 0.5f), Math.Max(300f, minD)));
                list.Add(sp);
            }
            return list;
        }

        /// <summary>
        /// A pavement point more than 14 m from the road adds 12, and more than 8 m adds 4. Each
        /// vehicle within 40 m adds 2, up to 10. Example: pavement 10 m away with 3 cars gives 4 +
        /// 6 = 10.
        /// </summary>
        public static int StreetBusyness(Vector3 road) {
            int b = 0;
            try { Vector3 pav = World.GetNextPositionOnPavement(road); float pg = Ui.Dist2D(road, pav); if (pg > 14f) b += 12; else if (pg > 8f) b += 4; } catch { }
            try { GTA.Vehicle[] vs = World.GetVehicles(road, 40f); if (vs != null) b += Math.Min(10, vs.Length * 2); } catch { }
            return b;
        }
        public static List<Vector3> PickQuietSpots(Vector3 from, System.Random rng, int count, float minD, float maxD, bool sameIsland) {
            List<Vector3> cand = new List<Vector3>(); List<int> busy = new List<int>();
            int mineIsland = sameIsland ? Boroughs.Island(from) : 0;
            // Up to 70 draws gather at most 24 candidates. Each is snapped to the street and must
            // pass StreetOk, be open and be on the island when required. It must also lie within
            // 120 m of its draw and no closer to from than 0.6 × minD.
            for (int t = 0; t < 70 && cand.Count < 24; t++) {
                Vector3 seed = RoadSpot(from, rng, minD, maxD);
                Vector3 r; try { r = World.GetNextPositionOnStreet(seed); } catch { continue; }
                if (!StreetOk(r) || !Areas.Open(r)) continue;
                if (mineIsland > 0 && Boroughs.Island(r) != mineIsland) continue;
                if (Ui.Dist2D(r, seed) > 120f || Ui.Dist2D(r, from) < minD * 0.6f) continue;
                int score = StreetBusyness(r);
                cand.Add(r); busy.Add(score);
            }
            List<Vector3> pick = new List<Vector3>();
            for (int n = 0; n < cand.Count && pick.Count < count; n++) {                       // the lowest busyness score that is at least 250 metres from everything already chosen gets taken each time
                int best = -1;
                // Taken candidates are marked with busyness -1 so this scan skips them; ties go to
                // the earlier candidate.
                for (int x = 0; x < cand.Count; x++) { if (busy[x] < 0) continue; if (!FarFromAll(pick, cand[x], 250f)) continue; if (best < 0 || busy[x] < busy[best]) best = x; }
                if (best < 0) break;
                pick.Add(cand[best]); Trace("yard: street busyness " + busy[best] + " at " + ((int)cand[best].X) + "," + ((int)cand[best].Y)); busy[best] = -1;
            }
            return pick;
        }

        /// <summary>
        /// Starts from the street-side spot within 120 m, or else the raw pavement point. It then
        /// tests 16 pavement points at 22.5-degree steps whose radius cycles through 20, 38, 56 and
        /// 74 m, keeping the one that passes StreetOk with the highest SeclusionScore.
        /// </summary>
        public static Vector3 SecludedSpot(Vector3 raw) {
            Vector3 best;
            if (!StreetSpot(raw, 120f, out best)) best = Compat.Pavement(raw);
            float bestScore = SeclusionScore(best, raw);
            for (int i = 0; i < 16; i++) {
                double ang = i * Math.PI / 8.0;
                float d = 20f + (i % 4) * 18f;
                Vector3 c = Compat.Pavement(new Vector3(raw.X + (float)Math.Cos(ang) * d, raw.Y + (float)Math.Sin(ang) * d, raw.Z));
                if (!StreetOk(c)) continue;
                float s = SeclusionScore(c, raw);
                if (s > bestScore) { best = c; bestScore = s; }
            }
            return best;
        }
    }
}
