/*
 * Runs an optional drug-van job as a three-phase state machine held in phase: 0 idle, 1 a gang van
 * cruising, 2 the player carrying it. A 500 ms tick spawns the van when things are quiet, watches
 * for the player taking the driver's seat, then marks yards, sends rival cars after the van and
 * pays out once the van is parked at a yard and the player has walked 150 m away. Other scripts
 * reach the job through the Bus delegates set in the constructor, for gang theft or crew pickup of
 * the van. Every way the job ends goes through Cleanup, which releases all spawned entities and
 * resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    public class DrugVans : Script
    {
        static readonly string[] VanModels = new string[] { "burrito", "speedo", "pony" };
        static readonly string[] ChaseModels = new string[] { "sentinel", "feroci", "premier", "oracle", "admiral" };
        Random rng = new Random();
        Vehicle van;
        Ped driver, guard;
        int nextGuardShot;
        int guardFightAt;
        int dropStage;
        int nextDropHint;
        Vector3 dropYard;
        Blip vanBlip, destBlip;
        Vector3 dest;
        /// <summary>
        /// The other fields are read according to this value. Cleanup is the only code that sets it
        /// back to 0.
        /// </summary>
        int phase;  // 0 none, 1 cruising, 2 carrying
        int nextVan, endAt, nextChase, awayMs;
        int spawnedChasers;
        bool wasDead;
        string lastErr;
        /// <summary>
        /// A tick time for a pending crew pickup. 0 means none is pending, and OnTick pays out once
        /// the time has passed.
        /// </summary>
        int gangVanAt;
        List<Chaser> chasers = new List<Chaser>();
        List<Vector3> yardPos = new List<Vector3>();
        List<Blip> yardBlips = new List<Blip>();

        class Chaser
        {
            public Vehicle Car;
            public Ped A, B;
        }

        public DrugVans()
        {
            Boot.Enter("DrugVans");
            // The first van comes 5 to 9 minutes after the script loads. Later gaps are set in
            // OnTick.
            nextVan = Environment.TickCount + rng.Next(300000, 540000);
            // Exposes the driver only while the van is still cruising with him alive. Callers get
            // null otherwise.
            Bus.VanPed = delegate { return phase == 1 && Compat.Ok(driver) && !Compat.Dead(driver) ? driver : null; };
            Bus.VanInfo = delegate
            {
                Ped p = Player.Character;
                return phase == 1 && Compat.Ok(van) && Compat.Ok(p) ? "drug van " + (int)Ui.Dist(p.Position, van.Position) + " m away" : null;
            };
            // Gang theft of a cruising van. The player gets the gang's remainder of a random
            // 3000–7000 haul. For example, a stolen value of 5000 with cutPct 30 gives 5000*70/100
            // = 3500. On success the van is deleted before Cleanup(false), so Cleanup does not
            // release it a second time.
            Bus.VanGang = delegate(int cutPct, bool success)
            {
                if (phase != 1) { Ui.Msg("The van is gone."); return; }
                if (success)
                {
                    int stolen = rng.Next(3000, 7001);
                    int cut = stolen * (100 - cutPct) / 100;
                    Bus.Earn(Player, cut, 4);
                    Phone.Send("VAN", "YOUR PEOPLE TOOK THE DRUG VAN AND SOLD IT: +$" + cut + " (THEIR CUT " + cutPct + "%).");
                    if (Compat.Ok(van)) { try { van.Delete(); } catch { } }
                    Cleanup(false);
                }
                else
                {
                    Phone.Send("VAN", "YOUR PEOPLE COULD NOT GET THE VAN.");
                    Cleanup(true);
                }
            };
            Bus.VanParkedInfo = delegate
            {
                Ped p = Player.Character;
                // Shown only for a van already taken (phase 2) and within 400 m of a player who is
                // on foot.
                return phase == 2 && Compat.Ok(van) && Compat.Ok(p) && Compat.Ok(p) && Ui.Dist(p.Position, van.Position) < 400f && !p.isInVehicle()
                    ? "your parked drug van " + (int)Ui.Dist(p.Position, van.Position) + " m away" : null;
            };
            Bus.VanPickup = delegate { GangCollectVan(); };
            Interval = 500;
            Tick += OnTick;
            PerFrameDrawing += OnDraw;
            Boot.Done("DrugVans");
        }

        void GangCollectVan()
        {
            // A pickup can only be booked once the player has taken the van. OnTick then checks
            // that the van still exists when the 45 seconds are up.
            if (phase != 2 || !Compat.Ok(van)) { Ui.Msg("There is no parked drug van."); return; }
            gangVanAt = Environment.TickCount + 45000;
            Phone.Send("VAN", "YOUR PEOPLE WILL COLLECT THE VAN IN ABOUT 45 SECONDS. STAY AWAY FROM IT, THE RIVALS ARE STILL LOOKING.");
        }

        /// <summary>
        /// Ends the job. Pass vanToo as false when the van has already been deleted or is handled
        /// by the caller, so it is not touched here. Peds are released to the game, and chaser
        /// crews are set to wander first so they stop pursuing. The counters are cleared so the
        /// next van starts fresh.
        /// </summary>
        void Cleanup(bool vanToo)
        {
            Util.DropBlip(ref vanBlip);
            Util.DropBlip(ref destBlip);
            DropYards();
            Bus.RemoveSpecial(driver);
            Bus.RemoveSpecial(guard);
            Ped[] list = new Ped[] { driver, guard };
            foreach (Ped p in list)
                if (Compat.Ok(p))
                {
                    try { p.NoLongerNeeded(); } catch { }
                }
            if (vanToo && Compat.Ok(van))
            {
                try { van.NoLongerNeeded(); } catch { }
            }
            foreach (Chaser c in chasers)
            {
                Bus.RemoveSpecial(c.A);
                Bus.RemoveSpecial(c.B);
                if (Compat.Ok(c.A))
                {
                    try { Compat.Wander(c.A); c.A.NoLongerNeeded(); } catch { }
                }
                if (Compat.Ok(c.B))
                {
                    try { Compat.Wander(c.B); c.B.NoLongerNeeded(); } catch { }
                }
                if (Compat.Ok(c.Car))
                {
                    try { c.Car.NoLongerNeeded(); } catch { }
                }
            }
            // The list is cleared only after the loop, so removing entries cannot disturb the
            // iteration.
            chasers.Clear();
            van = null; driver = null; guard = null;
            phase = 0;
            spawnedChasers = 0;
            awayMs = 0;
            guardFightAt = 0;
            dropStage = 0;
        }

        void SpawnVan(Ped pl)
        {
            // A spot on a road, well away from the player.
            Vector3 spot = Util.RoadSpot(pl.Position, rng, 160f, 260f);
            if (!Areas.Open(spot))
            {
                nextVan = Environment.TickCount + 30000;
                return;
            }
            Vehicle car = null;
            // Tries each model at most once, starting at a random index and wrapping around. For
            // example, start 2 tries pony, then burrito, then speedo. It stops at the first one
            // that gives a valid car.
            int start = rng.Next(VanModels.Length);
            for (int t = 0; t < VanModels.Length && car == null; t++)
            {
                try { car = Util.MakeCar(new Model(VanModels[(start + t) % VanModels.Length]), spot); }
                catch { }
                if (!Compat.Ok(car)) car = null;
            }
            if (car == null) return;

            // The van needs a driver, so without one the car is deleted and no job starts. The
            // guard is optional, and when missing the van simply has no shooter.
            Ped d = Compat.Spawn(Cfg.GangModels, spot, rng);
            if (d == null)
            {
                try { car.Delete(); } catch { }
                return;
            }
            Util.Warp(d, car, VehicleSeat.Driver);
            Ped g = Compat.Spawn(Cfg.GangModels, spot, rng);
            if (g != null) { Util.Warp(g, car, VehicleSeat.RightFront); Compat.Arm(g); Bus.AddSpecial(g); }
            Bus.AddSpecial(d);
            try { d.Task.CruiseWithVehicle(car, 25f, true); } catch { }

            van = car;
            driver = d;
            guard = g;

            try
            {
                vanBlip = car.AttachBlip();
                vanBlip.Color = BlipColor.Yellow;
                Util.NameBlip(vanBlip, "Drug van");
            }
            catch { }
            phase = 1;
            // The player has 12 minutes to take the cruising van before phase 1 times out.
            endAt = Environment.TickCount + 720000;
            Ui.Log("GTA4DrugVans.log", DateTime.Now.ToString("HH:mm:ss") + " van spawned at " + spot.X + "," + spot.Y);
            Game.DisplayText("A drug van is cruising nearby (yellow blip). Take it!", 5000);
            Phone.Send("VAN", "A dealer's supply van is cruising around town (yellow blip). Take it and bring it to the yard I'll mark. Rivals want it too.");
        }

        /// <summary>
        /// Checks the native in-car test first. As a fallback, the player's current car must be the
        /// van itself or sit within 2.5 m of it. Any exception counts as not driving.
        /// </summary>
        bool PlayerDrivesVan(Ped pl)
        {
            try
            {
                if (!Compat.Ok(van)) return false;
                // IS_CHAR_IN_CAR is the reliable test.
                if (Function.Call<bool>("IS_CHAR_IN_CAR", Compat.A(pl), Compat.A(van))) return true;
                if (pl.isInVehicle())
                {
                    Vehicle v = pl.CurrentVehicle;
                    if (Compat.Ok(v) && (v.Equals(van) || Ui.Dist(v.Position, van.Position) < 2.5f)) return true;
                }
            }
            catch { }
            return false;
        }

        void Say(string msg)
        {
            Game.DisplayText(msg, 6000);
            Ui.Log("GTA4DrugVans.log", DateTime.Now.ToString("HH:mm:ss") + " " + msg);
        }

        /// <summary>
        /// Spawns one rival car 90–140 m from the player on a road, picking the model the same way
        /// as SpawnVan. A driver is required. The passenger is optional and is set to fight the
        /// player straight away. spawnedChasers counts every successful spawn and feeds the cap of
        /// 5 in OnTick.
        /// </summary>
        void SpawnChaser(Ped pl)
        {
            Vector3 spot = Util.RoadSpot(pl.Position, rng, 90f, 140f);
            Vehicle car = null;
            int start = rng.Next(ChaseModels.Length);
            for (int t = 0; t < ChaseModels.Length && car == null; t++)
            {
                try { car = Util.MakeCar(new Model(ChaseModels[(start + t) % ChaseModels.Length]), spot); }
                catch { }
                if (!Compat.Ok(car)) car = null;
            }
            if (car == null) return;
            Ped d = Compat.Spawn(Cfg.GangModels, spot, rng);
            Ped p = Compat.Spawn(Cfg.GangModels, spot, rng);
            if (d == null)
            {
                try { car.Delete(); } catch { }
                return;
            }
            Util.Warp(d, car, VehicleSeat.Driver);
            Compat.Arm(d);
            Bus.AddSpecial(d);
            if (p != null)
            {
                Util.Warp(p, car, VehicleSeat.RightFront);
                Compat.Arm(p);
                Bus.AddSpecial(p);
                Util.Fight(p, pl);
            }
            chasers.Add(new Chaser { Car = car, A = d, B = p });
            spawnedChasers++;
            try { d.Task.DriveTo(car, van, 75f, false, false); } catch { }
        }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:DrugVans");
            // Runs before the player checks, so a due crew pickup is settled even on a tick where
            // the player is dead. gangVanAt is cleared first so a failure cannot repeat the
            // payout.
            if (gangVanAt != 0 && Environment.TickCount >= gangVanAt)
            {
                try
                {
                    gangVanAt = 0;
                    if (phase == 2 && Compat.Ok(van))
                    {
                        // The crew keeps 45%. For example, a value of 6000 gives 6000*55/100 =
                        // 3300 to the player.
                        int pay = rng.Next(3000, 7001) * 55 / 100;
                        Bus.Earn(Player, pay, 4);
                        Phone.Send("VAN", "YOUR PEOPLE COLLECTED THE VAN: +$" + pay + " (THEY KEEP 45%).");
                        try { van.Delete(); } catch { }
                        Cleanup(false);
                    }
                }
                catch (Exception ex) { Util.Trace("DrugVans collect: " + ex.Message); }
            }
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                // Cleanup fires only on the tick the player dies, not on every tick while dead.
                if (dead && !wasDead) Cleanup(true);
                wasDead = dead;
                if (dead) return;
                int now = Environment.TickCount;

                if (phase == 0)
                {
                    // A van now and then, when things are quiet.
                    if (now >= nextVan && Player.WantedLevel == 0 && Ui.Owner == null && Director.May("Vans", false))
                    {
                        SpawnVan(pl);
                        nextVan = now + rng.Next(480000, 720000);
                    }
                    return;
                }
                // Must come before the generic "van gone" check. If the van vanished after being
                // parked at the yard (dropStage 1) and the player is over 100 m from the yard, the
                // delivery still pays instead of ending the job empty.
                if ((!Compat.Ok(van) || Compat.CarWrecked(van)) && phase == 2 && dropStage == 1 && Ui.Dist2D(pl.Position, dropYard) > 100f)
                {
                    PayVan(pl);
                    return;
                }
                // Van dead / gone -> end.
                if (!Compat.Ok(van) || Compat.CarWrecked(van))
                {
                    Phone.Send("VAN", "The van is gone. Job over.");
                    Say("The drug van is gone (destroyed or removed). Job over.");
                    Cleanup(true);
                    return;
                }

                if (phase == 1)
                {
                    if (now > endAt)
                    {
                        Phone.Send("VAN", "The van left town. Too slow.");
                        Cleanup(true);
                        return;
                    }
                    // The guard leans out and shoots only when you nose in.
                    if (now >= nextGuardShot && Compat.Ok(van) && !PlayerDrivesVan(pl))
                    {
                        nextGuardShot = now + 2000;
                        float dist = Ui.Dist(pl.Position, van.Position);
                        bool armed = Compat.Armed(pl);
                        bool provoked = (dist < 40f && (Bus.Shooting() || (armed && Compat.Targetting(Player)))) ||
                                        (dist < 12f && armed);
                        if (provoked)
                        {
                            if (Compat.Ok(guard) && !Compat.Dead(guard))
                            {
                                Compat.Arm(guard);
                                Util.ShootFrom(guard, pl);
                            }
                            else if (Compat.Ok(driver) && !Compat.Dead(driver) && dist < 25f) // one gun left
                            {
                                Compat.Arm(driver);
                                Util.ShootFrom(driver, pl);
                            }
                        }
                    }
                    // Player takes over the driver's seat.
                    if (PlayerDrivesVan(pl))
                    {
                        phase = 2;
                        endAt = now + 600000; // 10 minutes to make the drop
                        // The first rival refresh comes 6 s after the takeover. The two chasers
                        // spawned below start driving at once.
                        nextChase = now + 6000;
                        Util.DropBlip(ref vanBlip);
                        // Three green yard blips; the GPS route leads to the closest.
                        DropYards();
                        yardPos.AddRange(Util.PickQuietSpots(van.Position, rng, 3, 450f, 1500f, true));
                        // Falls back to ordinary spots when no quiet spots are found, using the
                        // same 450–1500 m range from the van.
                        if (yardPos.Count == 0) yardPos.AddRange(Util.PickSpots(van.Position, rng, 3, 450f, 1500f, true));
                        for (int yi = 0; yi < yardPos.Count; yi++)
                        {
                            try
                            {
                                Blip yb = Blip.AddBlip(yardPos[yi]);
                                yb.Color = BlipColor.Green;
                                yb.Scale = 1.2f;
                                Util.NameBlip(yb, "Van yard " + (yi + 1));
                                yardBlips.Add(yb);
                            }
                            catch { }
                        }
                        dest = NearestYard(van.Position);
                        // Turns on GPS routing only for the blip stored at the same index as the
                        // nearest yard.
                        try { if (yardBlips.Count > 0) yardBlips[yardPos.IndexOf(dest)].RouteActive = true; } catch { }

                        // Guards bail out and chase on foot.
                        Bus.RemoveSpecial(driver);
                        Bus.RemoveSpecial(guard);
                        Ped[] olds = new Ped[] { driver, guard };
                        foreach (Ped old in olds)
                            if (Compat.Ok(old) && !Compat.Dead(old))
                            {
                                try { old.Task.LeaveVehicle(van, true); }
                                catch { }
                                Compat.Arm(old);
                            }
                        // The guards get 1.5 s to climb out before the phase-2 block below decides
                        // whether they shoot or fight.
                        guardFightAt = now + 1500;

                        Phone.Send("VAN", "You've got the van. Take it to ANY of the " + yardPos.Count +
                            " green yards on your map (the GPS route leads to the nearest). A rival crew just spotted you - they'll follow you all the way.");
                        Say("DRUG VAN taken! Deliver it to one of the green yards on your map. Rivals are coming for it.");
                        for (int i = 0; i < 2; i++) SpawnChaser(pl);
                    }
                    return;
                }

                // Phase 2: carrying.
                // The guards come out either way: shoot if you are still in the van,
                // otherwise fight - but wait until they are really out of the van first.
                if (guardFightAt != 0 && now >= guardFightAt)
                {
                    guardFightAt = 0;
                    Ped[] olds = new Ped[] { driver, guard };
                    foreach (Ped old in olds)
                        if (Compat.Ok(old) && !Compat.Dead(old))
                        {
                            bool in1 = false;
                            try { in1 = old.isInVehicle(); } catch { }
                            if (in1 && PlayerDrivesVan(pl))
                            {
                                try { old.Task.LeaveVehicle(van, true); }
                                catch { }
                                guardFightAt = now + 1500;
                            }
                            else if (in1) Util.ShootFrom(old, pl);
                            else Util.Fight(old, pl);
                        }
                }
                // This deadline was set at the takeover, 10 minutes for the drop.
                if (now > endAt)
                {
                    Phone.Send("VAN", "Too slow - the buyer walked away.");
                    Cleanup(true);
                    return;
                }
                // Abandoned: too long away from the van and the deal is off.
                bool in2 = PlayerDrivesVan(pl);
                // awayMs grows 500 per tick (Interval 500) while the van is not yet parked, no crew
                // pickup is pending and the player is over 60 m from it. 25000 ms ends the job. Any
                // other tick resets it.
                if (dropStage == 0 && gangVanAt == 0 && !in2 && Ui.Dist(pl.Position, van.Position) > 60f) awayMs += 500;
                else awayMs = 0;
                if (awayMs > 25000)
                {
                    Phone.Send("VAN", "You abandoned the van. Deal's off.");
                    Cleanup(true);
                    return;
                }

                // Chasers follow the van.
                if (now >= nextChase)
                {
                    nextChase = now + 8000;
                    for (int i = chasers.Count - 1; i >= 0; i--)
                    {
                        Chaser c = chasers[i];
                        if (!Compat.Ok(c.Car) || !Compat.Ok(c.A) || Compat.Dead(c.A)) { chasers.RemoveAt(i); continue; }
                        try { c.A.Task.DriveTo(c.Car, van, 75f, false, false); }
                        catch { }
                        if (c.B != null && Compat.Ok(c.B) && !Compat.Dead(c.B)) Util.Fight(c.B, pl);
                    }
                    if (chasers.Count < 2 && spawnedChasers < 5) SpawnChaser(pl);
                }
                // The target is re-picked each tick as the yard nearest the van, so the player may
                // deliver to any of the marked yards.
                if (yardPos.Count > 0) dest = NearestYard(van.Position);

                // The hand-off: park the van at the yard, walk 150 m away, money lands.
                if (dropStage == 0)
                {
                    // Distance is measured flat (2D), so height differences at the yard do not
                    // matter. The player must be out of the van to start the hand-off.
                    bool atYard = Ui.Dist2D(van.Position, dest) < 14f;
                    if (atYard && !in2)
                    {
                        dropStage = 1;
                        // The yard is frozen here, so later changes to dest cannot move the
                        // walk-away check.
                        dropYard = dest;
                        Phone.Send("VAN", "VAN PARKED. NOW WALK AWAY FROM THE YARD (150 METRES). THE BUYER COLLECTS IT WHEN YOU ARE GONE.");
                        Say("Van parked. Walk away from the yard (150 m) - the buyer collects it when you are gone.");
                    }
                    else if (atYard && in2 && now >= nextDropHint)
                    {
                        nextDropHint = now + 9000;
                        Game.DisplayText("This is the yard: park the van and get out.", 3000);
                    }
                }
                else
                {
                    float dYard = Ui.Dist2D(pl.Position, dropYard);
                    if (in2 || Ui.Dist2D(van.Position, dropYard) > 25f)
                    {
                        dropStage = 0; // back in the van (or the van moved) - not delivered yet
                        if (in2) Say("You took the van again. Park it at a yard and get out to deliver.");
                        else
                        {
                            // A negative value buys time. Ticks spent away add 500, and the job
                            // ends only above 25000, so about 110 ticks (55 s) away instead of 51.
                            // Any tick back near the van resets it to 0 anyway.
                            awayMs = -30000; // extra time to get back to the van
                            Say("Somebody moved the van away from the yard. Get it back to a yard and park it.");
                        }
                    }
                    else if (dYard > 150f)
                    {
                        PayVan(pl); // got out, van sitting in the yard, distance reached
                    }
                }
            }
            catch (Exception ex)
            {
                LogOnce(ex.ToString());
            }
        }

        /// <summary>
        /// Pays 3000–7000, costs 8 trust and tries to add 15–30 units of a random drug index (0–5)
        /// to the bag. info is what PutInBag reports as added, and 0 is treated as having no bag.
        /// The van reference is saved before Cleanup nulls the field, then released here, since
        /// Cleanup(false) leaves the van alone.
        /// </summary>
        void PayVan(Ped pl)
        {
            int pay = rng.Next(3000, 7001);
            Bus.Earn(Player, pay, 4);
            // A stolen van costs some trust.
            if (Bus.TrustHit != null) Bus.TrustHit(8f, "a stolen van");
            int drug = rng.Next(6);
            int amt = rng.Next(15, 31);
            int info = Bus.PutInBag(drug, amt);
            Phone.Send("VAN", "Delivered! +$" + pay + (info > 0 ? " and " + info + "x " + Cfg.DrugName[drug] + " for your bag." : "."));
            Say("Van delivered: +$" + pay + (info > 0 ? " and " + info + " " + Cfg.DrugName[drug] + " in your bag." : ".") + (info == 0 ? " (no bag, so no drugs)" : ""));
            Vehicle v = van;
            Cleanup(false);
            if (Compat.Ok(v))
            {
                try { v.NoLongerNeeded(); } catch { }
            }
        }

        Vector3 NearestYard(Vector3 from)
        {
            // With no yards this returns the starting point itself. The 1e9 start makes the first
            // yard win otherwise.
            Vector3 best = yardPos.Count > 0 ? yardPos[0] : from;
            float bestD = 1e9f;
            foreach (Vector3 v in yardPos)
            {
                float d = Ui.Dist2D(v, from);
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        void DropYards()
        {
            foreach (Blip b in yardBlips)
            {
                try { b.Delete(); }
                catch { }
            }
            yardBlips.Clear();
            yardPos.Clear();
        }

        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:DrugVans");
            try
            {
                if (phase == 0) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || !Compat.Ok(van)) return;
                List<string> lines = new List<string>();
                if (phase == 1)
                {
                    lines.Add("DRUG VAN");
                    lines.Add("Take the van: " + (int)Ui.Dist(pl.Position, van.Position) + " m");
                }
                else
                {
                    lines.Add(dropStage == 1 ? "WALK AWAY FROM THE YARD" : "DELIVER THE VAN: PARK AND GET OUT");
                    lines.Add(dropStage == 1
                        ? "Distance from the yard: " + (int)Ui.Dist2D(pl.Position, dropYard) + " / 150 m   Rivals: " + chasers.Count
                        : "Nearest yard: " + (int)Ui.Dist2D(van.Position, dest) + " m   Rivals: " + chasers.Count);
                    // Shown only while the away counter is running, so the player sees it before
                    // the 25 s limit is reached.
                    if (awayMs > 0) lines.Add("Get back to the van!");
                }
                Ui.Right(e, 17, lines);
            }
            catch { }
        }

        /// <summary>
        /// Drops only an exact repeat of the last message, so an error that recurs every tick is
        /// logged once until a different one appears.
        /// </summary>
        void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4DrugVans.log", s);
        }
    }
}
