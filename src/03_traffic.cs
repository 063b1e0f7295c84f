using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Busy city traffic and streets: raises ambient car and pedestrian density by preset and time of
    // day, adds extra cars and people near the player, and releases ours when far away or old.
    // The multipliers are set every frame; cleanup only touches OUR extras.
    public class Traffic : Script
    {
        static readonly string[] PedModels = {
            "M_Y_BUSINESS_01", "M_Y_BUSINESS_02", "M_M_BUSINESS_02", "M_M_BUSINESS_03",
            "M_Y_DOWNTOWN_01", "M_Y_DOWNTOWN_02", "M_Y_DOWNTOWN_03", "M_Y_STREET_01", "M_Y_STREET_02",
            "M_Y_STREET_03", "M_Y_STREET_04", "M_Y_SKATER_01", "M_Y_SHADY_02", "M_Y_DODGY_01",
            "M_M_ARMOURED", "M_Y_CHINATOWN_01", "M_Y_CHINATOWN_02", "M_Y_CHINATOWN_03",
            "M_Y_MULTIPLAYER", "M_M_TOURIST_01", "M_Y_TOURIST_02",
            "F_Y_BUSINESS_01", "F_Y_BUSINESS_02", "F_Y_DOWNTOWN_01", "F_Y_DOWNTOWN_02", "F_Y_STREET_01",
            "F_Y_STREET_02", "F_Y_STREET_05", "F_Y_STREET_07", "F_Y_SHOP_01", "F_Y_SHOP_02",
            "F_Y_TOURIST_01", "F_M_BUSINESS_02", "F_Y_SOCIALITE" };

        static readonly string[] CarModels = {
            "premier", "sentinel", "oracle", "admiral", "emperor", "esperanto", "ingot", "intruder",
            "manana", "moonbeam", "primo", "regina", "sabre", "solair", "stratum", "vigero",
            "willard", "vincent", "cavalcade", "landstalker", "huntley", "minivan", "stallion", "feroci",
            "schafter", "taxi", "pinnacle" };

        /// <summary>
        /// One of our spawned extras: driver or walker P, car V (walkers have none), spawn tick
        /// Born for the age limit.
        /// </summary>
        sealed class Extra { public Ped P; public Vehicle V; public int Born; }

        int hour = 12;
        Random rng = new Random();
        List<Extra> extraCars = new List<Extra>();
        List<Extra> extraPeds = new List<Extra>();
        int nextBoost;
        int nextPressure;
        string[] carPool;
        string[] pedPool;
        int poolAt;
        string lastErr;

        string[] CarPool(int now) { PoolCheck(now); return carPool; }
        string[] PedPool(int now) { PoolCheck(now); return pedPool; }

        /// <summary>
        /// Without soft mode the full model lists are used. In soft mode the sampled pools stay for
        /// PoolMinutes (25 min = 1500000 ms); the ReferenceEquals check forces a fresh sample right
        /// after switching from full lists to soft mode.
        /// </summary>
        void PoolCheck(int now)
        {
            if (!TrafficState.UsePool) { carPool = CarModels; pedPool = PedModels; poolAt = now; return; }
            if (carPool != null && !ReferenceEquals(carPool, CarModels) && now - poolAt < TrafficState.PoolMinutes * 60000) return;
            carPool = TrafficState.Sample(CarModels, TrafficState.PoolCars, rng);
            pedPool = TrafficState.Sample(PedModels, TrafficState.PoolPeds, rng);
            poolAt = now;
        }

        void ClearExtrasNow()
        {
            // Escape deletes our extras on the spot (unlike the gradual release elsewhere) and
            // blocks spawns for 60 s.
            foreach (Extra e in extraCars) { try { if (Compat.Ok(e.P)) e.P.Delete(); } catch { } try { if (e.V != null && Compat.Ok(e.V)) e.V.Delete(); } catch { } }
            foreach (Extra e in extraPeds) { try { if (Compat.Ok(e.P)) e.P.Delete(); } catch { } }
            extraCars.Clear(); extraPeds.Clear();
        }

        void OnKey(object sender, GTA.KeyEventArgs e)
        {
            if (e.Key == Keys.Escape && Switches.On("Traffic")) { ClearExtrasNow(); quietUntil = Environment.TickCount + 60000; }
        }

        public Traffic()
        {
            Boot.Enter("Traffic");
            TrafficState.EnsureLoaded();
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKey;
            PerFrameDrawing += OnFrame;
            Boot.Done("Traffic");
        }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Traffic");
            try { hour = World.CurrentDayTime.Hours; } catch { }
            try { Boost(); }
            catch (Exception ex) { if (ex.Message != lastErr) { lastErr = ex.Message; Ui.Log("GTA4Traffic.log", "Boost: " + ex.Message); } }
        }

        // Only OUR extras: cruising cars spawned out of sight on streets, and some people on the sidewalks.
        int lastBoostTick;
        int quietUntil;
        void Boost()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl) || !Switches.On("Traffic") || Director.Paused) return;
            int now = Environment.TickCount;
            // A long gap between ticks means the loop was paused (a cutscene, a mission) - stay quiet
            // for a while instead of spawning a swarm right after the player regains control.
            if (lastBoostTick != 0 && now - lastBoostTick > 3500) quietUntil = now + 12000;
            lastBoostTick = now;
            int wantCar, wantPed;
            TrafficState.ExtraTargets(out wantCar, out wantPed);
            Clean(extraCars, pl, now);
            Clean(extraPeds, pl, now);

            // ADAPTIVE: when the pool around the player is crowded, stop piling ours on top - existing
            // extras are released (no teleport) and the density settings are eased.
            if (now >= nextPressure)
            {
                // Counting vehicles and peds within 250 m is done only every 3 s; a failed count
                // reads as zero, i.e. no pressure.
                nextPressure = now + 3000;
                int cars = 0, peds = 0;
                try { cars = World.GetVehicles(pl.Position, 250f).Length; peds = World.GetPeds(pl.Position, 250f).Length; } catch { }
                bool pressure = TrafficState.Pressure(cars, peds);
                // Under pressure the density multipliers are scaled by 0.6 and capped (cars 1.0,
                // people 1.2); severe pressure caps them at 0.5 and 0.6. 99 means no cap.
                TrafficState.Throttle = pressure ? 0.6f : 1f;
                bool severe = TrafficState.Severe(cars, peds);
                TrafficState.CapCar = severe ? 0.5f : (pressure ? 1f : 99f);
                TrafficState.CapPed = severe ? 0.6f : (pressure ? 1.2f : 99f);
                if (pressure)
                {
                    // Ease, never dump: keep the extras at half (and none under severe pressure).
                    int targetCars = severe ? 0 : wantCar / 2, targetPeds = severe ? 0 : wantPed / 2;
                    while (extraCars.Count > targetCars && extraCars.Count > 0)
                    {
                        Extra e = extraCars[0];
                        try { if (Compat.Ok(e.P)) e.P.NoLongerNeeded(); if (e.V != null && Compat.Ok(e.V)) e.V.NoLongerNeeded(); } catch { }
                        extraCars.RemoveAt(0);
                    }
                    while (extraPeds.Count > targetPeds && extraPeds.Count > 0)
                    {
                        Extra e = extraPeds[0];
                        try { if (Compat.Ok(e.P)) e.P.NoLongerNeeded(); } catch { }
                        extraPeds.RemoveAt(0);
                    }
                    Util.Trace("traffic: pool pressure (" + cars + " cars, " + peds + " people): densities cut");
                }
            }
            // Also stops new spawns while under any pressure until the next check clears it.
            if (TrafficState.Throttle < 1f) return;   // the city's own crowd can be thick enough already

            // No spawns while wanted or while a menu owns the screen; spawn attempts at most every
            // 1.5 s.
            if (now < nextBoost || now < quietUntil || Player.WantedLevel > 0 || Ui.Owner != null) return;
            nextBoost = now + 1500;
            // In a vehicle the player covers ground fast: cars spawn further out and no walkers are added.
            bool indoor = false; try { indoor = pl.isInVehicle(); } catch { }

            // Cars cruising just outside the player's view, driven by a random pedestrian model.
            if (extraCars.Count < wantCar)
            {
                Vector3 spawn = Util.HiddenSpot(pl, rng, indoor ? 140.0f : 100.0f, indoor ? 220.0f : 170.0f, true);
                // A car spawns only near the player's ground level, in an open area, on a street.
                if (Math.Abs(spawn.Z - pl.Position.Z) <= 6.0f && Areas.Open(spawn) && Util.StreetOk(spawn))
                {
                    string[] cp = CarPool(now);
                    // Up to 3 consecutive models from a random start, wrapping round, in case one
                    // fails to load.
                    int start = rng.Next(cp.Length);
                    Vehicle v = null;
                    for (int attempt = 0; attempt < 3 && v == null; attempt++)
                    {
                        try { v = Util.MakeCar(new Model(cp[(start + attempt) % cp.Length]), spawn); } catch { }
                        if (!Compat.Ok(v)) v = null;
                    }
                    if (v != null)
                    {
                        // Put a driver behind the wheel before it cruises; if that fails, both go.
                        Ped p = Compat.Spawn(PedPool(now), spawn, rng);
                        if (p != null && Util.Warp(p, v, VehicleSeat.Driver))
                        {
                            // Cruise speed is a random 14-26.
                            try { p.Task.CruiseWithVehicle(v, rng.Next(14, 27), true); } catch { }
                            extraCars.Add(new Extra { P = p, V = v, Born = now });
                        }
                        else { if (p != null) { try { p.Delete(); } catch { } } try { v.Delete(); } catch { } }
                    }
                }
            }

            // A few people on the sidewalks or walking around further off.
            if (extraPeds.Count < wantPed && !indoor)
            {
                Vector3 spawn = Util.HiddenSpot(pl, rng, 60.0f, 130.0f, false);
                if (Math.Abs(spawn.Z - pl.Position.Z) <= 6.0f && Areas.Open(spawn))
                {
                    Ped p = Compat.Spawn(PedPool(now), spawn, rng);
                    if (p != null) { Compat.Wander(p); extraPeds.Add(new Extra { P = p, Born = now }); }
                }
            }
        }

        void Clean(List<Extra> list, Ped pl, int now)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Extra e = list[i];
                // Ours are released when gone, dead, far away or old.
                bool gone = !Compat.Ok(e.P) || Compat.Dead(e.P) || Ui.Dist(e.P.Position, pl.Position) > 280f
                    || now - e.Born > 480000;
                if (!gone) continue;
                try { if (Compat.Ok(e.P)) e.P.NoLongerNeeded(); } catch { }
                try { if (e.V != null && Compat.Ok(e.V)) e.V.NoLongerNeeded(); } catch { }
                list.RemoveAt(i);
            }
        }

        // Re-applied every frame, scaled by the throttle and bounded by the caps.
        void OnFrame(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Traffic");
            try
            {
                float ped, car;
                TrafficState.Multipliers(hour, out ped, out car);
                // Multipliers is called before the switch check, so settings load even when
                // traffic is off.
                if (!Switches.On("Traffic")) return;  // when off, the game's own densities apply
                // E.g. preset 2 people 2.0 x 0.6 throttle = 1.2, then capped at 1.2 under light
                // pressure.
                Function.Call("SET_PED_DENSITY_MULTIPLIER", Math.Min(ped * TrafficState.Throttle, TrafficState.CapPed));
                Function.Call("SET_CAR_DENSITY_MULTIPLIER", Math.Min(car * TrafficState.Throttle, TrafficState.CapCar));
                TrafficState.Calls++;
            }
            catch (Exception ex) { TrafficState.LastError = ex.Message; if (ex.Message != lastErr) { lastErr = ex.Message; Ui.Log("GTA4Traffic.log", ex.ToString()); } }
        }
    }

    // Traffic settings, saved to GTA4Traffic.txt in the game folder. Soft mode uses a sampled
    // subset of the vanilla models, resampled every PoolMinutes.
    internal static class TrafficState
    {
        public const int PoolMinutes = 25;
        public static int Calls;
        public static string LastError;
        public static bool Soft;
        /// <summary>
        /// Picks n distinct models with no repeats; n of 0 or at least the list size returns the
        /// whole list.
        /// </summary>
        public static string[] Sample(string[] all, int n, Random r)
        {
            if (n <= 0 || n >= all.Length) return all;
            List<string> bag = new List<string>(all); string[] outp = new string[n];
            for (int i = 0; i < n; i++) { int j = r.Next(bag.Count); outp[i] = bag[j]; bag.RemoveAt(j); }
            return outp;
        }

        // Pressure by how crowded the area around the player already is. Light: ease ours off;
        // severe: stop adding and take the densities right down.
        public static bool Pressure(int cars, int peds) { return cars >= 55 || peds >= 75; }
        public static bool Severe(int cars, int peds) { return cars >= 68 || peds >= 90; }

        static string Path_ { get { return System.IO.Path.Combine(GTA.Game.InstallFolder, "GTA4Traffic.txt"); } }
        public static void EnsureLoaded()
        {
            // Loaded once per session; a missing or unreadable file keeps the defaults. Values are
            // clamped: preset 0-3, ped/car 0.2-4, extra 0-60, model pools 0-40.
            if (loaded) return; loaded = true;
            try
            {
                if (!System.IO.File.Exists(Path_)) return;
                foreach (string raw in System.IO.File.ReadAllLines(Path_))
                {
                    int e = raw.IndexOf('='); if (e < 0) continue;
                    string k = raw.Substring(0, e).Trim(), v = raw.Substring(e + 1).Trim();
                    float f;
                    if (k == "preset") { int i; if (int.TryParse(v, out i)) Preset = Math.Max(0, Math.Min(3, i)); }
                    else if (k == "ped" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) CustomPed = Math.Max(0.2f, Math.Min(4f, f));
                    else if (k == "car" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) CustomCar = Math.Max(0.2f, Math.Min(4f, f));
                    else if (k == "auto") Auto = v != "0";
                    else if (k == "extra") { int i; if (int.TryParse(v, out i)) ExtraCap = Math.Max(0, Math.Min(60, i)); }
                    else if (k == "soft") Soft = v != "0";
                    else if (k == "carmodels") { int i; if (int.TryParse(v, out i)) PoolCars = Math.Max(0, Math.Min(40, i)); }
                    else if (k == "pedmodels") { int i; if (int.TryParse(v, out i)) PoolPeds = Math.Max(0, Math.Min(40, i)); }
                }
            }
            catch { }
        }
        public static void Save()
        {
            try
            {
                string t = "preset=" + Preset + "\r\nsoft=" + (Soft ? 1 : 0) + "\r\nauto=" + (Auto ? 1 : 0) + "\r\nextra=" + ExtraCap + "\r\ncarmodels=" + PoolCars + "\r\npedmodels=" + PoolPeds + "\r\n";
                // Custom multipliers are written only while set; -1 means unset and the preset
                // value is used.
                if (CustomPed > 0f) t += "ped=" + CustomPed.ToString("0.00", CultureInfo.InvariantCulture) + "\r\n";
                if (CustomCar > 0f) t += "car=" + CustomCar.ToString("0.00", CultureInfo.InvariantCulture) + "\r\n";
                System.IO.File.WriteAllText(Path_, t);
            }
            catch { }
        }

        public static readonly string[] Names = { "normal", "busy", "rush hour", "gridlock" };
        static readonly float[] Ped = { 1.0f, 1.5f, 2.0f, 2.6f };
        static readonly float[] Car = { 1.0f, 1.6f, 2.2f, 3.0f };
        public static int Preset = 1;
        // Preset 0 leaves the game's own densities; 1..3 are the busy modes. The one-key cycle walks
        // normal, then each busy level in full and soft variety, then repeats.
        static readonly int[] ComboPreset = { 0, 1, 1, 2, 2, 3, 3 };
        static readonly bool[] ComboSoft = { false, false, true, false, true, false, true };
        public static int ComboCount { get { return ComboPreset.Length; } }
        public static int Combo(int preset, bool soft)
        {
            // Soft only counts with a busy preset, so preset 0 always maps to index 0; an unknown
            // pair also falls back to 0.
            for (int i = 0; i < ComboPreset.Length; i++) if (ComboPreset[i] == preset && ComboSoft[i] == (soft && preset > 0)) return i;
            return 0;
        }
        public static void Next()
        {
            // Advance from the current saved state.
            EnsureLoaded();
            int i = (Combo(Preset, Soft) + 1) % ComboPreset.Length;
            Preset = ComboPreset[i]; Soft = ComboSoft[i];
            // Cycling clears custom multipliers so the new preset's values take effect.
            CustomPed = CustomCar = -1f; Save();
        }
        // Soft mode: a busy preset with a sampled model pool.
        public static bool UsePool { get { EnsureLoaded(); return Soft && Preset > 0; } }
        // How many car and ped models the soft pool holds.
        public static int PoolCars = 6, PoolPeds = 8;

        public static void Multipliers(int hour, out float ped, out float car)
        {
            EnsureLoaded();
            ped = CustomPed > 0 ? CustomPed : Ped[Preset];
            car = CustomCar > 0 ? CustomCar : Car[Preset];
            // With auto on, the car multiplier is raised by 25% (capped at 3.5) from 7 to 9 and 16
            // to 19. E.g. gridlock 3.0 becomes 3.5, not 3.75.
            bool rush = hour >= 7 && hour < 9 || hour >= 16 && hour < 19;
            if (Auto && rush && Preset > 0) car = Math.Min(3.5f, car * 1.25f);
        }

        // How many of OUR extra cruisers and walkers to carry, by preset, capped by ExtraCap (none at 0).
        public static int ExtraCap = 24;
        public static void ExtraTargets(out int cars, out int peds)
        {
            EnsureLoaded();
            int[] carN = { 0, 10, 16, 24 }, pedN = { 0, 14, 24, 34 };
            cars = Math.Min(carN[Preset], ExtraCap);
            // Walkers may go 10 above the cap: cap 12 at preset 3 gives 12 cars and 22 people.
            peds = Math.Min(pedN[Preset], ExtraCap + 10);
            if (ExtraCap <= 0) { cars = 0; peds = 0; }
        }
        public static float CustomPed = -1f, CustomCar = -1f;
        public static bool Auto = true;

        // Set by the pressure check: Throttle scales the multipliers, CapPed/CapCar bound them.
        public static float Throttle = 1f, CapCar = 99f, CapPed = 99f;

        static bool loaded;
        public static string Label()
        {
            EnsureLoaded();
            float p, c;
            // Shown for noon, so the label never includes the rush-hour boost.
            Multipliers(12, out p, out c);
            return Names[Preset] + (Preset > 0 ? (Soft ? " SOFT (less variety)" : " (full variety)") : "") + " (people x" + p.ToString("0.0", CultureInfo.InvariantCulture) + ", cars x" + c.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
    }
}
