/*
 * Runs several timed systems that share this class's fields: revenge waves of armed cars that hunt
 * the player, a decaying aggro value that can bring forward rival attacks and send drive-by cars,
 * crew members who take or spawn a car to follow the player, and gang wars between two rival gangs
 * that the player may join. Tick methods take `now` as a millisecond tick count and keep their
 * timers as absolute deadlines on that scale. A rival war is stored in `rw`. While the player is
 * far away it advances by dice rolls; when the player is near it is fought with spawned peds.
 * `ResolveRivalWar` applies the outcome and saves. `RivalsInit` publishes market and war-menu
 * delegates on `Bus` so other code can read and act on this state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;

namespace GTA4Overhaul
{
    public partial class CrewTurf : Script
    {
        // ---- revenge and aggro ----

        private void RevengeTick(Ped pl, int now)
        {
            // `revengeUntil` of 0 means no revenge is running; otherwise it is the tick at which
            // the player has survived it.
            if (revengeUntil == 0) return;
            if (now > revengeUntil)
            {
                Ui.Msg("The revenge is over. You survived.");
                StopRevenge();
                return;
            }
            // Up to five cars are attempted, one every 6 seconds. `revengeSpawned` counts
            // attempts, not successes, so a failed spawn still uses up one of the five.
            if (revengeSpawned < 5 && now >= revengeSpawnAt)
            {
                revengeSpawnAt = now + 6000;
                Vehicle car = null;
                Vector3 spot = pl.Position;
                // Tries up to three arrival spots 130–200 m away. At each spot it cycles
                // `BackupModels` from an offset of `revengeSpawned + tries`, so later waves and
                // retries start on different models; for example, with 4 models, wave 2 on retry 1
                // starts at index (2+1+0)%4 = 3.
                for (int tries = 0; tries < 3 && car == null; tries++)
                {
                    spot = ArrivalSpot(pl, 130f, 200f, false);
                    for (int m = 0; m < BackupModels.Length && car == null; m++)
                    {
                        try { car = Util.MakeCar(new Model(BackupModels[(revengeSpawned + tries + m) % BackupModels.Length]), spot); } catch { }
                        // An object that came back but fails `Compat.Ok` is discarded, so the
                        // loops keep searching.
                        if (!Compat.Ok(car)) car = null;
                    }
                }
                revengeSpawned++;
                if (car != null)
                {
                    RevengeCar rc = new RevengeCar { V = car };
                    // Only the driver and front passenger seats are filled, so each car carries at
                    // most two men.
                    VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront };
                    for (int k = 0; k < 2; k++)
                    {
                        Ped p = Compat.Spawn(ModelsFor(revengeGang), spot, rng);
                        if (p == null) continue;
                        Compat.ArmSmg(p);
                        Compat.Draw(p);
                        Bus.AddSpecial(p);
                        // A man who cannot be warped into his seat is deleted rather than left
                        // standing on foot.
                        if (!Util.Warp(p, car, seats[k])) { try { p.Delete(); } catch { } }
                        else rc.Men.Add(p);
                    }
                    // If nobody could be seated, the car is deleted so that no empty revenge car
                    // remains.
                    if (rc.Men.Count == 0)
                    {
                        try { car.Delete(); } catch { }
                    }
                    else
                    {
                        // The first seated man is sent to the player's position as it was at this
                        // moment; the loop below refreshes the target.
                        try { rc.Men[0].Task.DriveTo(car, pl.Position, 60f, false, false); } catch { }
                        revenge.Add(rc);
                    }
                }
            }
            // `alive` starts true while spawn attempts remain, so the revenge cannot end early;
            // after that, only a car with a living man keeps it going.
            bool alive = revengeSpawned < 5;
            foreach (RevengeCar w in revenge)
            {
                bool anyone = false;
                foreach (Ped z in w.Men) if (Compat.Ok(z) && !Compat.Dead(z)) anyone = true;
                if (!anyone) continue;
                alive = true;
                // Within 35 m, every living man in the car is set to fight the player once, and
                // `Fired` stops the order from repeating.
                if (!w.Fired && Compat.Ok(w.V) && Ui.Dist(w.V.Position, pl.Position) < 35f)
                {
                    w.Fired = true;
                    foreach (Ped m in w.Men) if (Compat.Ok(m) && !Compat.Dead(m)) Util.Fight(m, pl);
                }
                else if (!w.Fired && Compat.Ok(w.V) && now % 4000 < 1000)
                {
                    // While a car is still approaching, the drive order is reissued during the
                    // first second of every four-second window (`now % 4000 < 1000`), because the
                    // target position is fixed when each order is given.
                    try { w.Men[0].Task.DriveTo(w.V, pl.Position, 60f, false, false); } catch { }
                }
            }
            // Reached only once all five attempts are spent and no car has a living man left.
            if (!alive)
            {
                Ui.Msg("All 5 cars are finished. Nobody is left to avenge him.");
                StopRevenge();
            }
        }

        private void AggroTick(Ped pl, int now)
        {
            // Aggro decays by one point per minute of elapsed time; for example, 90 000 ms since
            // the last tick subtracts 1.5, and the value never drops below 0.
            if (aggro <= 0f) return;
            // A `lastNetTick` of 0 means it is not yet set, so the first tick subtracts nothing
            // instead of the whole uptime.
            if (lastNetTick == 0) lastNetTick = now;
            aggro = Math.Max(0f, aggro - (now - lastNetTick) / 60000f);
            lastNetTick = now;
            // After decay, checks happen at random gaps of 6 to 10 minutes (`Next`'s upper bound
            // is exclusive, hence 600001).
            if (now < nextAggroCheck) return;
            nextAggroCheck = now + rng.Next(360000, 600001);
            if (aggro < 15f) return;
            // Brings the next rival attack forward to at most max(150 s, 600 s × (1 − aggro/130))
            // from now. For example, aggro 65 gives 300 000 ms, and aggro of 130 or more hits the
            // 150 s floor. `Math.Min` can only make it sooner.
            nextRival = Math.Min(nextRival, now + (int)Math.Max(150000f, 600000f * (1f - aggro / 130f)));
            // A car is sent only while the player stands on a turf found by `TurfAt`, no `dbCar`
            // exists and the director allows it. The chance is aggro/150 capped at 0.6; for
            // example, aggro 45 gives 0.3.
            if (TurfAt(pl) != null && dbCar == null && Director.May("Rivals", false) && rng.NextDouble() < Math.Min(0.6, aggro / 150d))
            {
                int gang = 0;
                // Uses the gang native to `aggroZone` on the player's island. If the lookup
                // throws, `gang` stays 0; a negative result is replaced by a random gang.
                try { gang = Gangs.NativeGang(Boroughs.Norm(aggroZone), Boroughs.Island(pl.Position)); } catch { }
                if (gang < 0) gang = rng.Next(Gangs.All.Length);
                StartDriveByGang(pl, now, gang);
                Phone.Send("TURF", "THE GANGS YOU ANGERED SEND A CAR FOR YOU.");
            }
        }

        // ---- crew rides ----

        private bool InVehicleNow(Ped p)
        {
            // Any exception while reading vehicle state counts as "not in a vehicle".
            try { return p.isInVehicle(); }
            catch { return false; }
        }

        private bool ReservedForChase(Vehicle v)
        {
            // A car already used by a chase is never offered again, so two chases never share one
            // vehicle.
            foreach (Chase c in chases) if (c.V != null && c.V.Equals(v)) return true;
            return false;
        }

        /// <summary>
        /// Scans cars within 60 m of `center` and returns the one with the lowest
        /// `RideRules.Score`. It skips the excluded car, chase cars, the protected vehicle,
        /// non-cars, no-ride vehicles and cars whose seats do not fit `need`. `occupied` reports
        /// whether the chosen car has a foreign driver to be pulled out.
        /// </summary>
        private Vehicle FindRide(Ped pl, Vector3 center, Vehicle exclude, int need, out bool occupied)
        {
            occupied = false;
            Vehicle best = null;
            float bestScore = float.MaxValue;
            bool bestTaken = false;
            Vehicle[] cars = null;
            try { cars = World.GetVehicles(center, 60f); } catch { }
            // If the world query fails, no car is offered, and `StartChase` falls back to spawning
            // after its wait.
            if (cars == null) return null;
            foreach (Vehicle v in cars)
            {
                if (!Compat.Ok(v) || (exclude != null && v.Equals(exclude)) || ReservedForChase(v)) continue;
                if (Ui.ProtectedVehicle != null && v.Equals(Ui.ProtectedVehicle)) continue;
                bool isCar = true;
                // An unreadable model counts as a car; an unreadable seat count stays 0 and is
                // left to `RideRules.Fits`.
                try { isCar = v.Model.isCar; } catch { }
                if (!isCar || Util.IsNoRide(v)) continue;
                int seats = 0;
                try { seats = v.PassengerSeats; } catch { }
                if (!RideRules.Fits(seats, need)) continue;
                bool taken = false;
                try
                {
                    Ped driver = v.GetPedOnSeat(VehicleSeat.Driver);
                    if (Compat.Ok(driver))
                    {
                        // Cars driven by the player, a cop, a ped registered with `Bus.AddSpecial`
                        // (revenge men, war fighters) or a crew member are skipped. Any other
                        // driver marks the car as taken. An exception while reading the driver
                        // drops the car.
                        if (driver.Equals(pl) || Compat.IsCop(driver) || Bus.Special.Contains(driver)) continue;
                        bool ours = false;
                        foreach (Member x in crew) if (x.Ped != null && x.Ped.Equals(driver)) { ours = true; break; }
                        if (ours) continue;
                        taken = true;
                    }
                }
                catch { continue; }
                // A strictly lower score wins, so on a tie the car met first is kept.
                float score = RideRules.Score(Ui.Dist(v.Position, center), seats, need, taken);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = v;
                    bestTaken = taken;
                }
            }
            // `occupied` describes only the chosen car, not every taken car that was seen.
            occupied = bestTaken;
            return best;
        }

        /// <summary>
        /// Tries three arrival spots 70–110 m away and, at each, every model from `CarsFor`. The
        /// first usable car wins; if the model list is empty, the result is null.
        /// </summary>
        private Vehicle SpawnRide(Ped pl, IList<Member> riders)
        {
            string[] models = CarsFor(riders);
            for (int tries = 0; tries < 3; tries++)
            {
                Vector3 spot = ArrivalSpot(pl, 70f, 110f, true);
                for (int k = 0; k < models.Length; k++)
                {
                    Vehicle v = null;
                    // With a `PrefCar` result, each spot tries the list from index 0; otherwise
                    // the start shifts by `tries`. For example, with 3 models, try 2 goes 2, 0, 1.
                    try { v = Util.MakeCar(new Model(models[(PrefCar(riders).Length > 0 ? k : tries + k) % models.Length]), spot); } catch { }
                    if (Compat.Ok(v)) return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects crew waiting for a seat, finds a nearby car (or spawns one after a wait), and
        /// seats as many riders as the car allows; `UpdateChases` then runs the chase.
        /// </summary>
        private void StartChase(Ped pl, int now, Vehicle pv)
        {
            List<Member> riders = new List<Member>();
            foreach (Member m in crew)
            {
                // Only members flagged `NoSeat`, alive, not down, not already in a chase, on foot
                // and within 400 m qualify. `UpdateChases` sets `NoSeat` on members who failed to
                // board; `EndChase` clears it.
                if (m.Ped == null || !Compat.Ok(m.Ped) || Compat.Dead(m.Ped) || m.Down || m.InChase || !m.NoSeat || InVehicleNow(m.Ped)) continue;
                if (Ui.Dist(m.Ped.Position, pl.Position) > 400f) continue;
                riders.Add(m);
            }
            // With no riders, the wait timer resets, so the 6 s grace starts over the next time
            // riders appear.
            if (riders.Count == 0)
            {
                noRideSince = 0;
                return;
            }
            // `nextRideSearch` throttles searches to every 5 s; it drops to 2 s at the end if some
            // riders were left out.
            nextRideSearch = now + 5000;
            if (noRideSince == 0) noRideSince = now;
            bool stolen;
            // The search centres on the first rider and excludes `pv`, so the crew never takes
            // that car.
            Vehicle car = FindRide(pl, riders[0].Ped.Position, pv, riders.Count, out stolen);
            bool spawned = false;
            if (car == null)
            {
                // Spawning waits 6 s from when riders first started waiting; for example, waiting
                // since t=10000 means no spawn before t=16000.
                if (now - noRideSince < 6000) return;
                car = SpawnRide(pl, riders);
                spawned = car != null;
                if (car == null) return;
            }
            int seats = 0;
            try { seats = car.PassengerSeats; } catch { }
            VehicleSeat[] order = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            Chase ch = new Chase { V = car, Spawned = spawned, Stolen = stolen, Start = now, NextOrder = now + 4000 };
            // Seats fill in the fixed driver, front, rear-left, rear-right order. Filling stops at
            // `RideRules.Capacity`, at four, or at the first seat the car lacks. Spawned cars get
            // riders warped in; found cars get an enter order that `UpdateChases` follows up.
            for (int k = 0; k < riders.Count && ch.Crew.Count < RideRules.Capacity(seats) && ch.Crew.Count < 4; k++)
            {
                Member m = riders[k];
                VehicleSeat seat = order[ch.Crew.Count];
                if (!Util.HasSeat(car, seat)) break;
                m.InChase = true;
                m.Entering = false;
                ch.Crew.Add(m);
                if (spawned) Util.Warp(m.Ped, car, seat);
                else { try { m.Ped.Task.EnterVehicle(car, seat); } catch { } }
            }
            // With nobody seated, a spawned car is deleted, while a found car is left where it is.
            if (ch.Crew.Count == 0)
            {
                if (spawned) { try { car.Delete(); } catch { } }
                return;
            }
            chases.Add(ch);
            Util.Trace("ride: " + ch.Crew.Count + " bodyguard(s) take " + (spawned ? "a car that comes round the corner" : stolen ? "a car from its driver" : "an empty car") + " and follow you");
            // Riders left out get another search in 2 s instead of 5 s.
            if (ch.Crew.Count < riders.Count) nextRideSearch = now + 2000;
        }

        /// <summary>
        /// Clears every chase flag on the members so `StartChase` can pick them again. `leaveCar`
        /// hands the car back to the game with `NoLongerNeeded`; every call in this file passes
        /// true.
        /// </summary>
        private void EndChase(Chase ch, bool leaveCar)
        {
            foreach (Member m in ch.Crew)
            {
                m.InChase = false;
                m.NoSeat = false;
                m.Entering = false;
                m.NextGo = 0;
            }
            if (leaveCar && Compat.Ok(ch.V))
            {
                try { ch.V.NoLongerNeeded(); } catch { }
            }
            chases.Remove(ch);
        }

        /// <summary>
        /// Walks `chases` backwards because `EndChase` removes entries. Each chase goes through
        /// these steps: prune members, check the car, count who is aboard, handle an exit in
        /// progress, allow a 15 s boarding phase, drop anyone still outside, then follow the player
        /// or unload near them.
        /// </summary>
        private void UpdateChases(Ped pl, int now, bool inCar, Vehicle pv)
        {
            for (int i = chases.Count - 1; i >= 0; i--)
            {
                Chase ch = chases[i];
                for (int k = ch.Crew.Count - 1; k >= 0; k--)
                {
                    Member m = ch.Crew[k];
                    // Members dismissed from `crew`, invalid or dead are removed, and `InChase` is
                    // cleared for them.
                    if (!crew.Contains(m) || m.Ped == null || !Compat.Ok(m.Ped) || Compat.Dead(m.Ped))
                    {
                        m.InChase = false;
                        ch.Crew.RemoveAt(k);
                    }
                }
                if (ch.Crew.Count == 0 || !Compat.Ok(ch.V))
                {
                    EndChase(ch, true);
                    continue;
                }
                int aboard = 0;
                foreach (Member m in ch.Crew)
                {
                    bool inside = false;
                    try { inside = m.Ped.isInVehicle() && m.Ped.CurrentVehicle.Equals(ch.V); } catch { }
                    if (inside) aboard++;
                }
                if (ch.Leaving)
                {
                    // An exit in progress ends the chase once everyone is out, or 7 s after the
                    // exit order.
                    if (aboard == 0 || now - ch.LeftAt > 7000) EndChase(ch, true);
                    continue;
                }
                // During the first 15 s, boarding orders are reissued every 4 s; `NextOrder`
                // starts at `Start` + 4000.
                if (aboard < ch.Crew.Count && now - ch.Start < 15000)
                {
                    if (now < ch.NextOrder) continue;
                    ch.NextOrder = now + 4000;
                    VehicleSeat[] order = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                    for (int k = 0; k < ch.Crew.Count; k++)
                    {
                        bool inside = false;
                        try { inside = ch.Crew[k].Ped.isInVehicle(); } catch { }
                        // Crew index k maps to the same seat order `StartChase` used, and the
                        // order is given only if the car has that seat.
                        if (!inside && Util.HasSeat(ch.V, order[k]))
                        {
                            try { ch.Crew[k].Ped.Task.EnterVehicle(ch.V, order[k]); } catch { }
                        }
                    }
                    continue;
                }
                // After 15 s, anyone not inside this car is dropped with `NoSeat` set, so
                // `StartChase` can find them another ride.
                if (aboard < ch.Crew.Count)
                {
                    for (int k = ch.Crew.Count - 1; k >= 0; k--)
                    {
                        bool inside = false;
                        try { inside = ch.Crew[k].Ped.isInVehicle() && ch.Crew[k].Ped.CurrentVehicle.Equals(ch.V); } catch { }
                        if (!inside)
                        {
                            ch.Crew[k].InChase = false;
                            ch.Crew[k].NoSeat = true;
                            ch.Crew.RemoveAt(k);
                        }
                    }
                    if (ch.Crew.Count == 0)
                    {
                        EndChase(ch, true);
                        continue;
                    }
                }
                // The driver is whichever member sits in the driver seat; if there is none, no
                // drive order is given.
                Member driver = null;
                foreach (Member m in ch.Crew)
                {
                    try
                    {
                        Ped d = ch.V.GetPedOnSeat(VehicleSeat.Driver);
                        if (d != null && d.Equals(m.Ped)) driver = m;
                    }
                    catch { }
                }
                float dist = Ui.Dist(ch.V.Position, pl.Position);
                float speed = 0f;
                try { if (inCar && pv != null) speed = pv.Speed; } catch { }
                // Once the player is on foot and the car is within 22 m, everyone is told to get
                // out and the chase enters its leaving state.
                if (!inCar && dist < 22f)
                {
                    ch.Leaving = true;
                    ch.LeftAt = now;
                    foreach (Member m in ch.Crew)
                    {
                        try { m.Ped.Task.LeaveVehicle(ch.V, false); } catch { }
                    }
                    Util.Trace("ride: the crew arrive and get out");
                }
                else if (driver != null && now >= ch.NextOrder)
                {
                    // Otherwise the driver is re-aimed at the player every 2.5 s. The speed comes
                    // from `RideRules.FollowMph`, using the player's car speed (0 on foot), the
                    // distance and `inCar`.
                    ch.NextOrder = now + 2500;
                    try { driver.Ped.Task.DriveTo(ch.V, pl, RideRules.FollowMph(speed, dist, inCar), false, false); } catch { }
                }
            }
        }

        // ---- rivals ----

        private void RivalsInit()
        {
            // The multiplier applies only for indices 0–5 and only before `marketUntil[d]` in game
            // minutes. For example, with `marketUntil[2]`=1500, minute 1499 returns `marketMul[2]`
            // and minute 1500 returns 1.
            Bus.MarketMul = d => d < 0 || d >= 6 || Raids.GameMinutes >= marketUntil[d] ? 1f : marketMul[d];
            Bus.RivalWarRows = RivalWarRows;
            Bus.RivalWarJoin = RivalWarJoin;
        }

        /// <summary>
        /// Tries the four event kinds in random order. A kind is skipped when `RivalRules.May`
        /// rejects it against its `lastEvent` time, or when its `DailyChance` roll fails. The first
        /// event that actually fires is stamped, saved and ends the call, so at most one event
        /// starts per call.
        /// </summary>
        private void RollEvents(Ped pl, int now, long gm)
        {
            int[] order = { 0, 1, 2, 3 };
            // Fisher–Yates shuffle: each k from 3 down to 1 swaps with a random j in [0, k].
            for (int k = order.Length - 1; k > 0; k--)
            {
                int j = rng.Next(k + 1);
                int tmp = order[k];
                order[k] = order[j];
                order[j] = tmp;
            }
            foreach (int h in order)
            {
                if (!RivalRules.May(h, gm, lastEvent[h])) continue;
                if (rng.NextDouble() >= RivalRules.DailyChance[h]) continue;
                bool fired;
                switch (h)
                {
                    case 0: fired = StartRivalWar(pl, now); break;
                    case 1: fired = MarketEvent(gm); break;
                    case 2: fired = Crackdown(); break;
                    default: fired = BossHit(); break;
                }
                if (fired)
                {
                    lastEvent[h] = gm;
                    Save();
                    Util.Trace("rivals: event " + h + " at game minute " + gm);
                    break;
                }
            }
        }

        private int PickGang(int @not, bool weightByPower)
        {
            List<int> ids = new List<int>();
            List<float> weights = new List<float>();
            float total = 0f;
            for (int g = 0; g < Gangs.All.Length; g++)
            {
                if (g == @not || Gangs.Wiped[g]) continue;
                bool free = false;
                foreach (string z in Gangs.ZonesOf(g)) if (FindTurf(z) == null) { free = true; break; }
                if (!free) continue;
                ids.Add(g);
                float w = weightByPower ? 0.5f + Gangs.PowerOf(g) : 1f;
                weights.Add(w);
                total += w;
            }
            // -1 tells callers that no gang qualified.
            if (ids.Count == 0) return -1;
            float roll = (float)rng.NextDouble() * total;
            for (int k = 0; k < ids.Count; k++)
            {
                roll -= weights[k];
                if (roll <= 0f) return ids[k];
            }
            // Fallback for a roll that float rounding leaves just above 0 after the last weight.
            return ids[ids.Count - 1];
        }

        private string GangName(int g)
        {
            // Clamps the index so -1 or an oversized id names the first or last gang instead of
            // throwing.
            return Gangs.All[Math.Max(0, Math.Min(Gangs.All.Length - 1, g))].Name;
        }

        private bool StartRivalWar(Ped pl, int now)
        {
            // Only one rival war at a time, none while `war` or `cattack` is set, and none until
            // the player holds a turf.
            if (rw != null || war != null || cattack != null || turfs.Count == 0) return false;
            // Up to 14 road spots 500–1500 m away are tried. A spot must be open and lie in a
            // named zone the player does not hold, with a native defender that is not wiped. The
            // attacker is power-weighted and never the defender.
            for (int tries = 0; tries < 14; tries++)
            {
                Vector3 pos = Util.RoadSpot(pl.Position, rng, 500f, 1500f);
                if (!Areas.Open(pos)) continue;
                string zone = Boroughs.Turf(pos);
                if (string.IsNullOrEmpty(zone) || FindTurf(zone) != null) continue;
                int def = Gangs.NativeGang(Boroughs.Norm(zone), Boroughs.Island(pos));
                if (def < 0 || Gangs.Wiped[def]) continue;
                int att = PickGang(def, true);
                if (att < 0) continue;
                // The war lasts 6 minutes, the first dice round comes after 20 s and the first
                // phone update after 90 s.
                rw = new RivalWar { Att = att, Def = def, Zone = zone, Pos = pos, End = now + 360000, NextSim = now + 20000, NextNote = now + 90000 };
                // A blip failure is ignored; the war still starts.
                try
                {
                    rw.B = Blip.AddBlip(pos);
                    rw.B.Color = BlipColor.Orange;
                    rw.B.Scale = 1.4f;
                    Util.NameBlip(rw.B, "Gang war: " + GangName(att) + " vs " + GangName(def));
                }
                catch { }
                Phone.Send("GANG", "THE " + GangName(att).ToUpper() + " ARE ATTACKING THE " + GangName(def).ToUpper() + " IN " + zone.ToUpper() + " (" + (int)Ui.Dist2D(pl.Position, pos) + " M AWAY, ORANGE BLIP). IT LASTS ABOUT 6 MINUTES. COME CLOSE AND YOU CAN JOIN A SIDE (B MENU) - OR LET THEM FIGHT. WHO WINS TAKES THE NEIGHBOURHOOD.");
                Util.Trace("rivals: war " + att + " vs " + def + " in " + zone);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null unless a war exists and the player is within 300 m (2D). Otherwise it
        /// returns three rows: a header, then either a status row with a null third row once
        /// joined, or one join row for each side. Minutes left never show below 1.
        /// </summary>
        private string[] RivalWarRows()
        {
            Ped pl = Player.Character;
            if (rw == null || !Compat.Ok(pl) || Ui.Dist2D(pl.Position, rw.Pos) > 300f) return null;
            string head = "RIVAL WAR NEARBY: " + GangName(rw.Att) + " attack the " + GangName(rw.Def) + " in " + rw.Zone;
            string score = rw.AttScore + " - " + rw.DefScore + " (first to 7), about " + Math.Max(1, (rw.End - Environment.TickCount) / 60000) + " min left";
            if (rw.Side != 0)
                return new string[] { head, "You fight for the " + GangName(rw.Side == 1 ? rw.Att : rw.Def) + ": " + score + ", your kills " + rw.MyKills, null };
            return new string[] { head, "JOIN the " + GangName(rw.Att) + " (attackers). Score " + score, "JOIN the " + GangName(rw.Def) + " (defenders). Score " + score };
        }

        private void RivalWarJoin(int side)
        {
            Ped pl = Player.Character;
            if (rw == null || rw.Side != 0 || !Compat.Ok(pl) || Ui.Dist2D(pl.Position, rw.Pos) > 300f)
            {
                Ui.Msg("There is no war you can join here.");
                return;
            }
            // Side 1 joins the attackers and any other value the defenders; the check above allows
            // joining only once per war.
            rw.Side = side;
            int friend = side == 1 ? rw.Att : rw.Def;
            int foe = side == 1 ? rw.Def : rw.Att;
            Ui.Msg("You fight for the " + GangName(friend) + ". The " + GangName(foe) + " are your enemies until it is over. Win = favour, cash and a say in the neighbourhood; lose = their anger.");
        }

        /// <summary>
        /// The war goes live when the player is alive, not paused, has no `war` and is within 220
        /// m; live wars spawn real fighters and score their deaths. Leaving that range deletes the
        /// fighters, and scoring falls back to dice rolls every 20 s.
        /// </summary>
        private void UpdateRivalWar(Ped pl, int now)
        {
            if (rw == null) return;
            bool alive = Compat.Ok(pl) && !Compat.Dead(pl);
            bool near = alive && !Director.Paused && war == null && Ui.Dist2D(pl.Position, rw.Pos) < 220f;
            if (near && !rw.Live)
            {
                rw.Live = true;
                Util.Trace("rivals: the war goes live");
            }
            if (!near && rw.Live)
            {
                DespawnRivalWar();
                rw.Live = false;
            }
            if (rw.Live)
            {
                CountLiveDeaths(pl);
                SpawnRivalWave(pl, now);
                if (now >= rw.NextOrder)
                {
                    rw.NextOrder = now + 3000;
                    OrderRivalFighters(pl);
                }
            }
            else if (now >= rw.NextSim)
            {
                rw.NextSim = now + 20000;
                // Each side rolls on its own, so both scores can rise in the same round; the
                // defender's chance passes true.
                if (rng.NextDouble() < RivalRules.ScoreChance(Gangs.PowerOf(rw.Att), Gangs.PowerOf(rw.Def), false)) rw.AttScore++;
                if (rng.NextDouble() < RivalRules.ScoreChance(Gangs.PowerOf(rw.Def), Gangs.PowerOf(rw.Att), true)) rw.DefScore++;
            }
            // Phone updates go out every 2 minutes, only while the war is not live.
            if (now >= rw.NextNote && !rw.Live)
            {
                rw.NextNote = now + 120000;
                Phone.Send("GANG", "WAR IN " + rw.Zone.ToUpper() + ": " + GangName(rw.Att).ToUpper() + " " + rw.AttScore + " - " + rw.DefScore + " " + GangName(rw.Def).ToUpper() + ". ABOUT " + Math.Max(1, (rw.End - now) / 60000) + " MIN LEFT.");
            }
            // The first side to 7 ends the war. If both reach 7 together, the attacker wins only
            // with a strictly higher score, so 7–7 goes to the defenders. Timeouts are settled by
            // `AttackerWinsOnTime`.
            if (rw.AttScore >= 7 || rw.DefScore >= 7) ResolveRivalWar(rw.AttScore >= 7 && rw.AttScore > rw.DefScore);
            else if (now > rw.End) ResolveRivalWar(RivalRules.AttackerWinsOnTime(rw.AttScore, rw.DefScore));
        }

        /// <summary>
        /// Every dead or invalid fighter scores for the other side, so a lost attacker (side 0)
        /// gives the defenders a point. `MyKills` rises only for a still-valid enemy of the
        /// player's side that the player damaged.
        /// </summary>
        private void CountLiveDeaths(Ped pl)
        {
            for (int side = 0; side < 2; side++)
            {
                List<Npc> list = side == 0 ? rw.A : rw.D;
                for (int k = list.Count - 1; k >= 0; k--)
                {
                    Npc n = list[k];
                    if (Compat.Ok(n.P) && !Compat.Dead(n.P)) continue;
                    if (side == 0) rw.DefScore++; else rw.AttScore++;
                    // Having joined the attackers (`Side` 1) makes the defender list the enemy;
                    // having joined the defenders makes the attacker list the enemy; otherwise
                    // nobody is.
                    bool enemy = rw.Side == 1 ? side == 1 : rw.Side == 2 && side == 0;
                    if (enemy && Compat.Ok(n.P) && Compat.DamagedBy(n.P, pl)) rw.MyKills++;
                    Bus.RemoveSpecial(n.P);
                    if (Compat.Ok(n.P))
                    {
                        try { n.P.NoLongerNeeded(); } catch { }
                    }
                    list.RemoveAt(k);
                }
            }
        }

        private void SpawnRivalWave(Ped pl, int now)
        {
            for (int side = 0; side < 2; side++)
            {
                List<Npc> list = side == 0 ? rw.A : rw.D;
                int gang = side == 0 ? rw.Att : rw.Def;
                int spawned = side == 0 ? rw.SpawnedA : rw.SpawnedD;
                // Refills each side to 4 while fewer than 4 have been spawned, then only to 2,
                // with a cap of 14 spawns per side for the whole war. The counters live on `rw`,
                // so they carry over across despawns.
                while (list.Count < 5 && spawned < 14 && list.Count < 2 + (spawned < 4 ? 2 : 0))
                {
                    Vector3 spot;
                    // If no street spot is found within 60 m of a point 8–40 m from the war
                    // centre, or the spawn fails, this side stops for this tick and retries on the
                    // next.
                    if (!Util.StreetSpot(Ui.Around(rw.Pos, rng, 8f, 40f), 60f, out spot)) break;
                    Ped p = Compat.Spawn(ModelsFor(gang), spot, rng);
                    if (p == null) break;
                    Compat.Arm(p);
                    Bus.AddSpecial(p);
                    try { p.Armor = 30; } catch { }
                    list.Add(new Npc { P = p, Expire = now + 600000 });
                    spawned++;
                }
                if (side == 0) rw.SpawnedA = spawned; else rw.SpawnedD = spawned;
            }
        }

        /// <summary>
        /// Each living fighter targets the nearest living opponent within 80 m. Called every 3 s
        /// from `UpdateRivalWar`.
        /// </summary>
        private void OrderRivalFighters(Ped pl)
        {
            for (int side = 0; side < 2; side++)
            {
                List<Npc> mine = side == 0 ? rw.A : rw.D;
                List<Npc> theirs = side == 0 ? rw.D : rw.A;
                bool hostile = rw.Side == 1 ? side == 1 : rw.Side == 2 && side == 0;
                foreach (Npc n in mine)
                {
                    if (!Compat.Ok(n.P) || Compat.Dead(n.P)) continue;
                    Ped target = null;
                    float best = 80f;
                    foreach (Npc o in theirs)
                    {
                        if (!Compat.Ok(o.P) || Compat.Dead(o.P)) continue;
                        float d = Ui.Dist(n.P.Position, o.P.Position);
                        if (d < best)
                        {
                            best = d;
                            target = o.P;
                        }
                    }
                    // Fighters on the player's enemy side within 55 m switch to the player with a
                    // 40% chance per order; `hostile` uses the same rule as `CountLiveDeaths`.
                    if (hostile && Ui.Dist(n.P.Position, pl.Position) < 55f && rng.NextDouble() < 0.4) target = pl;
                    if (target != null) Util.Fight(n.P, target);
                }
            }
        }

        /// <summary>
        /// Deletes both sides' fighters and unregisters them. Spawn counters are kept, so a later
        /// visit continues toward the cap of 14.
        /// </summary>
        private void DespawnRivalWar()
        {
            foreach (Npc n in rw.A)
            {
                Bus.RemoveSpecial(n.P);
                if (Compat.Ok(n.P))
                {
                    try { n.P.Delete(); } catch { }
                }
            }
            foreach (Npc n in rw.D)
            {
                Bus.RemoveSpecial(n.P);
                if (Compat.Ok(n.P))
                {
                    try { n.P.Delete(); } catch { }
                }
            }
            rw.A.Clear();
            rw.D.Clear();
        }

        /// <summary>
        /// `rw` is cleared before anything else runs.
        /// </summary>
        private void ResolveRivalWar(bool attackerWon)
        {
            RivalWar w = rw;
            rw = null;
            ReleaseRivalWar(w);
            Util.DropBlip(ref w.B);
            int now = Environment.TickCount;
            string zone = Boroughs.Norm(w.Zone);
            int winner = attackerWon ? w.Att : w.Def;
            int loser = attackerWon ? w.Def : w.Att;
            // `ours` means the player holds the zone; in that case neither the ownership override
            // nor zone trust is changed.
            bool ours = FindTurf(w.Zone) != null;
            if (attackerWon)
            {
                if (!ours)
                {
                    // On an attacker win, the zone passes to the attacker with trust 55, and power
                    // moves +1/−1.
                    Gangs.Override[zone] = w.Att;
                    trust[zone] = 55f;
                }
                Gangs.PowerAdd(w.Att, 1f);
                Gangs.PowerAdd(w.Def, -1f);
                // The defender's other zones the player does not hold lose 6 trust, floored at 0;
                // for example, 4 becomes 0.
                foreach (string z in Gangs.ZonesOf(w.Def))
                    if (FindTurf(z) == null && Boroughs.Norm(z) != zone) trust[Boroughs.Norm(z)] = Math.Max(0f, TrustOf(z) - 6f);
            }
            else
            {
                // On a defender win, the defender gains 0.5 power, the attacker loses 1, and zone
                // trust rises by 8, capped at 100.
                Gangs.PowerAdd(w.Def, 0.5f);
                Gangs.PowerAdd(w.Att, -1f);
                if (!ours) trust[zone] = Math.Min(100f, TrustOf(zone) + 8f);
            }
            StringBuilder notes = new StringBuilder();
            if (w.Side != 0)
            {
                // The player won when the joined side matches the outcome: attackers with an
                // attacker win, defenders with a defender win.
                bool won = (w.Side == 1) == attackerWon;
                int friend = w.Side == 1 ? w.Att : w.Def;
                int foe = w.Side == 1 ? w.Def : w.Att;
                if (won)
                {
                    int reward = RivalRules.JoinReward(w.MyKills);
                    Bus.Earn(Player, reward, 0);
                    Rep.FavorAdd(friend, 15f, "fought on their side and won");
                    Rep.FavorAdd(foe, -8f, "you fought against them");
                    Rep.Add("turf", 1f, "joined a winning side");
                    notes.Append(" YOU FOUGHT FOR THE " + GangName(friend).ToUpper() + " AND WON: $" + reward + " (DIRTY) FOR " + w.MyKills + " KILLS, THEIR FAVOUR +15, THE " + GangName(foe).ToUpper() + " HATE YOU (-8).");
                }
                else
                {
                    Rep.FavorAdd(friend, 5f, "you stood by them");
                    Rep.FavorAdd(winner, -5f, "you fought against them");
                    notes.Append(" YOUR SIDE, THE " + GangName(friend).ToUpper() + ", LOST: THEY REMEMBER THAT YOU STOOD BY THEM (+5), THE " + GangName(winner).ToUpper() + " DO NOT (-5).");
                }
            }
            bool neighbours = false;
            // A neighbour is any held turf within 1200 m (2D). An attacker win next to one brings
            // the next rival attack within 4 minutes.
            foreach (Turf t in turfs) if (Ui.Dist2D(t.Pos, w.Pos) < 1200f) neighbours = true;
            if (ours)
                notes.Append(" THE ZONE IS YOURS ALREADY: YOU TOOK IT WHILE THEY FOUGHT.");
            else if (attackerWon && neighbours)
            {
                nextRival = Math.Min(nextRival, now + 240000);
                notes.Append(" " + GangName(w.Att).ToUpper() + " ARE YOUR NEIGHBOURS NOW AND STRONGER (POWER " + (int)Gangs.PowerOf(w.Att) + "): EXPECT THEM SOON.");
            }
            else if (attackerWon)
                notes.Append(" THE " + GangName(w.Def).ToUpper() + " ARE SHAKEN: THEIR OTHER NEIGHBOURHOODS TRUST THEM LESS (BUY-OUT AND COUPS GET CLOSER).");
            else
                notes.Append(" " + GangName(w.Att).ToUpper() + " LOST FACE (POWER " + (int)Gangs.PowerOf(w.Att) + ").");
            // The final message carries the score and the notes built above; `Save` then stores
            // the new ownership, trust and power.
            Phone.Send("GANG", "THE WAR FOR " + w.Zone.ToUpper() + " IS OVER: THE " + GangName(winner).ToUpper() + " "
                + (attackerWon ? "TOOK IT FROM THE " + GangName(loser).ToUpper() : "HELD IT AGAINST THE " + GangName(loser).ToUpper())
                + " (" + w.AttScore + " - " + w.DefScore + ")." + notes.ToString());
            Save();
        }
    }
}
