/*
 * Runs the player's paid gang menu and the work it schedules. A menu choice in Act charges money,
 * rolls the outcome and queues a timed Order; OnTick runs each order once its time comes, often by
 * starting a Strike in which spawned gang men drive or walk to a target and fight him. The same
 * tick advances every live strike, the butcher backup team and the sniper cover schedule, and it
 * refunds pending orders when the player stays down for four ticks or a mission pauses play. The
 * orders and strikes lists, the sniper cooldown, the cover fields and the paged menu are shared by
 * all of these paths, and extra rows, actions and tick work plug in through the delegates
 * ExtraInit sets in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    // Gang services paid by the player: backup and cars, jobs handed to the gang, a sniper from far
    // away and the butchers.
    public partial class GangServices : Script
    {
        /// <summary>
        /// Read once when the class loads; OnKeyDown compares the pad-mapped key with it both to
        /// open the menu and to step back out of a section or close it.
        /// </summary>
        private static readonly Keys KeyMenu = Keybinds.Get("gang");
        /// <summary>
        /// One generator serves spot picking, car model rotation, gang choice, order delays and
        /// every success roll.
        /// </summary>
        private readonly Random rng = new Random();
        private readonly List<Order> orders = new List<Order>();
        private readonly MenuState menu = new MenuState { Skin = 2 };
        /// <summary>
        /// Tick count before which the sniper rows are hidden; every paid sniper order sets it, and
        /// Refund with the sniper flag puts it back to 0 so a refunded shot can be bought again at
        /// once.
        /// </summary>
        private int nextSniper;
        /// <summary>
        /// End of the two-minute cover window, 0 when no cover is on; CoverShot also cuts it to 2.5
        /// s after the last timed shot so OnTick closes the window soon after.
        /// </summary>
        private int coverUntil;
        /// <summary>
        /// Counts only shots that hit someone; if it is still 0 when the window ends, the $4,000 is
        /// refunded.
        /// </summary>
        private int coverKills;
        /// <summary>
        /// Tick count of the next CoverShot call; set 600 s ahead once the schedule is spent, so it
        /// does not fire again before the window closes.
        /// </summary>
        private int nextCoverShot;
        private int coverNoteAt;
        private int coverStartAt;     // 0 = waiting for the first enemy in range
        /// <summary>
        /// Index into coverTimes of the next shot; each shot advances it, whether or not it hits.
        /// </summary>
        private int coverIdx;
        private double[] coverTimes;  // timed shots, in seconds from the first one
        private bool clipPlaying;     // nearest-shot sounds already come from the rifle clip
        private readonly List<string> pageKeys = new List<string>();
        private string pageKey;
        private ButcherTeam bt;
        /// <summary>
        /// Cooldown end for the butcher backup, set when the team is sent, not when it leaves.
        /// </summary>
        private int nextButcherBackup;
        /// <summary>
        /// Edge detector: the cleanup for a downed player runs only on the tick deadTicks first
        /// reaches 4.
        /// </summary>
        private bool wasDead;
        /// <summary>
        /// Consecutive ticks the player has been dead or unusable; any tick with him up resets it
        /// to 0.
        /// </summary>
        private int deadTicks;
        /// <summary>
        /// Last message written by LogOnce; an identical next message is skipped.
        /// </summary>
        private string lastErr;
        /// <summary>
        /// Tried in rotation: spot attempt i starts at model i, so attempt 2 tries "premier" first
        /// and then wraps around the list.
        /// </summary>
        private static readonly string[] StrikeCars =
        {
            "sentinel", "feroci", "premier", "oracle", "admiral", "schafter"
        };
        /// <summary>
        /// Live strikes; UpdateStrikes walks it from the end because EndStrike removes entries
        /// during the walk.
        /// </summary>
        private readonly List<Strike> strikes = new List<Strike>();

        public GangServices()
        {
            // Boot.Enter and Boot.Done bracket the setup, with the Bus hooks published before
            // ExtraInit wires the extra delegates.
            Boot.Enter("GangServices");
            Bus.SoundReport = Sfx.Report;
            // Publishing these two lets another screen list the crew jobs and run them through
            // Act.
            Bus.CrewJobRows = CrewJobRows;
            Bus.CrewJobAct = CrewJobAct;
            ExtraInit();
            // Ticks start at 1 s; OnTick drops this to 100 ms only while a cover schedule is
            // running.
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("GangServices");
        }

        // The usual (not melee) strike.
        private bool StartStrike(Ped target, bool success, Action<bool> done)
        {
            return StartStrike(target, success, done, false);
        }

        // A street spot 40-70 m from the target, on his level, at least 30 m from the player and,
        // when possible, out of his view: used when the crew has to come on foot.
        private bool FootStart(Ped target, Ped pl, out Vector3 spot)
        {
            // The out value is set before the loop so it holds the target's position when no spot
            // is found.
            spot = target.Position;
            int t = 0;
            // Sixteen tries at most; every rejected candidate uses one, so the search always ends.
            while (t < 16)
            {
                Vector3 sp;
                if (!Util.StreetSpot(Ui.Around(target.Position, rng, 40f, 70f), 60f, out sp)) { t++; continue; }
                // Rejects spots more than 5 m above or below the target (another level) and spots
                // closer than 30 m to the player.
                if (Math.Abs(sp.Z - target.Position.Z) > 5f || Ui.Dist(sp, pl.Position) < 30f) { t++; continue; }
                // Only the first 12 tries insist on a spot the player is not facing; the last 4
                // take a spot in view rather than none.
                if (t < 12 && Util.Facing(pl, sp, 100f)) { t++; continue; }
                spot = sp;
                return true;
            }
            return false;
        }

        // The strike team: one gang car carrying up to 2 men of the local gang (melee men get a knife
        // or a bat, the others SMGs). When no car can be made nearby, the crew comes on foot: the men
        // spawn on a street close by and the car ride logic is skipped for them.
        private bool StartStrike(Ped target, bool success, Action<bool> done, bool melee)
        {
            Ped pl = Player.Character;
            // A false result tells the caller no strike began, so it reports the rolled outcome on
            // its own; that happens when the player or target is unusable or they are more than
            // 350 m apart.
            if (!Compat.Ok(pl) || !Compat.Ok(target) || Ui.Dist(pl.Position, target.Position) > 350f) return false;
            int local = Bus.LocalGang != null ? Bus.LocalGang() : -1;
            // A missing or negative local gang falls back to a random gang, so the team always has
            // models.
            if (local < 0) local = rng.Next(Gangs.All.Length);
            Vector3 spot = target.Position;

            // A car on a road 55-85 m from the target, on his level.
            Vehicle car = null;
            // Up to 4 road spots 55-85 m from the target; a spot more than 6 m off the target's
            // level is skipped, and at each level spot every model is tried before moving on.
            for (int i = 0; i < 4 && car == null; i++)
            {
                Vector3 s = Util.RoadSpot(target.Position, rng, 55f, 85f);
                if (Math.Abs(s.Z - target.Position.Z) > 6f) continue;
                spot = s;
                for (int m = 0; m < StrikeCars.Length && car == null; m++)
                {
                    // A throw from MakeCar and an unusable handle both leave car null, so the next
                    // model is tried.
                    try { car = Util.MakeCar(new Model(StrikeCars[(i + m) % StrikeCars.Length]), spot); } catch { }
                    if (!Compat.Ok(car)) car = null;
                }
            }
            bool foot = false;
            if (car == null)
            {
                // No car anywhere: the spot is replaced by a street spot for a crew on foot, or
                // the strike does not start.
                if (!FootStart(target, pl, out spot)) return false;
                foot = true;
            }
            var st = new Strike { Car = car, Target = target, Success = success, Done = done,
                Start = Environment.TickCount, Melee = melee };
            VehicleSeat[] want = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            int t = 0;
            // Five spawn tries at most to fill two men; each try counts, even a successful one and
            // a failed warp, so for example spawn, spawn fails, spawn whose warp fails, spawn
            // leaves t at 4 with two men at best.
            while (t < 5 && st.Crew.Count < 2)
            {
                Ped k = Compat.Spawn(Gangs.Models(local), spot, rng);
                if (k == null) { t++; continue; }
                // Registered as special so other code treats him apart; every exit path either
                // keeps him in the crew or unregisters him.
                Bus.AddSpecial(k);
                // The native call takes him out of any ped group; UpdateStrikes repeats this if he
                // later turns up in the player's group.
                try { Function.Call("REMOVE_CHAR_FROM_GROUP", Compat.A(k)); } catch { }
                // The first man must drive; the others take the first free seat from their own.
                int slot = st.Crew.Count;
                if (melee)
                {
                    try { k.Weapons.RemoveAll(); } catch { }
                    try
                    {
                        // Both melee weapons get one unit of ammo so either can be selected later.
                        k.Weapons.BaseballBat.Ammo = 1;
                        k.Weapons.Knife.Ammo = 1;
                        k.Weapons.Select(slot == 0 ? Weapon.Melee_Knife : Weapon.Melee_BaseballBat);
                    }
                    catch { }
                }
                else
                {
                    Compat.ArmSmg(k);
                    Compat.Draw(k);
                    Util.StayInCar(k);
                }
                if (!foot)
                {
                    bool ok = false;
                    // The driver tries only the Driver seat; the second man tries RightFront,
                    // LeftRear and RightRear in that order, stopping at the first that works.
                    for (int s = slot; s < (slot == 0 ? 1 : want.Length) && !ok; s++) ok = Util.Warp(k, car, want[s]);
                    // A second man no seat accepted gets one direct warp into the front passenger
                    // seat, judged by whether he ends up in a vehicle.
                    if (!ok && slot == 1 && Compat.Ok(car))
                    {
                        try { k.WarpIntoVehicle(car, VehicleSeat.RightFront); ok = k.isInVehicle(); }
                        catch { ok = false; }
                    }
                    // A man who cannot be seated is unregistered and deleted and never joins the
                    // crew; the try is still spent.
                    if (!ok) { Bus.RemoveSpecial(k); try { k.Delete(); } catch { } t++; continue; }
                }
                st.Crew.Add(k);
                t++;
            }
            Util.Trace("strike: team of " + st.Crew.Count + (foot ? " on foot" : " in a car")
                + (melee ? " (butchers)" : " (drive-by)"));
            // With no men the car is deleted and false goes back, so the order's callback runs on
            // the rolled outcome instead.
            if (st.Crew.Count == 0) { if (car != null) { try { car.Delete(); } catch { } } return false; }
            if (foot)
            {
                // The team is already on its feet: no ride, no exit wait later.
                st.Fired = true;
                st.FireAt = Environment.TickCount;
                st.Exited = true;
                st.ExitAt = st.FireAt;
            }
            try
            {
                // On foot the blip follows the first man; otherwise it sits on the car.
                st.B = (foot ? st.Crew[0].AttachBlip() : car.AttachBlip());
                st.B.Color = BlipColor.Green;
                Util.NameBlip(st.B, "Your gang");
            }
            catch { }
            if (!foot)
            {
                try { st.Crew[0].Task.DriveTo(car, target.Position, 55f, false, false); } catch { }
            }
            strikes.Add(st);
            // The target is marked as taken while the strike is on.
            try { if (!Bus.StrikeTargets.Contains(target)) Bus.StrikeTargets.Add(target); } catch { }
            return true;
        }

        // The team leaves: the first man in the car drives off, the men on foot run to a street away
        // from the player and the target; the strike ends a while later.
        private void BeginLeave(Strike st, int now)
        {
            // UpdateStrikes ends the strike once End passes, 30 s from now; NextOrder delays the
            // first re-manning order by 1.5 s.
            st.Leaving = true;
            st.End = now + 30000;
            st.NextOrder = now + 1500;
            // The target's red blip goes now; the team's green blip stays until EndStrike.
            Util.DropBlip(ref st.TB);
            Ped pl = Player.Character;
            // The flee origin falls back from the first man to the target and then to the player,
            // so a usable point is always found.
            Vector3 from = st.Crew.Count > 0 && Compat.Ok(st.Crew[0]) ? st.Crew[0].Position
                : (Compat.Ok(st.Target) ? st.Target.Position : pl.Position);
            Vector3 to = FleePoint(from, Compat.Ok(st.Target) ? st.Target.Position : from, pl);
            // Only the first living seated man gets the cruise order; other seated men get none
            // here, and men on foot each run to the flee point.
            bool driven = false;
            foreach (Ped k in st.Crew)
            {
                if (!Compat.Ok(k) || Compat.Dead(k)) continue;
                bool inCar = false;
                try { inCar = st.Car != null && k.isInVehicle(); } catch { }
                if (inCar)
                {
                    Util.StayInCar(k);
                    if (!driven)
                    {
                        driven = true;
                        try { k.Task.ClearAll(); k.Task.CruiseWithVehicle(st.Car, 70f, false); } catch { }
                    }
                }
                else
                {
                    try { k.Task.ClearAll(); } catch { }
                    Util.GoNav(k, to, true);
                }
            }
        }

        // A street point 90-140 m away from both the target and the player.
        private Vector3 FleePoint(Vector3 from, Vector3 target, Ped pl)
        {
            // Adds the vector from target to origin and the one from player to origin, so the sum
            // points away from both; origin (0,0), target (10,0) and player (0,10) give (-10,-10),
            // heading south-west.
            float dx = from.X - target.X, dy = from.Y - target.Y;
            float ax = from.X - pl.Position.X, ay = from.Y - pl.Position.Y;
            dx += ax; dy += ay;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // When the sum is shorter than 1 m, for example with the origin on top of both, a
            // random direction of unit length is used.
            if (len < 1f)
            {
                double a = rng.NextDouble() * Math.PI * 2.0;
                dx = (float)Math.Cos(a); dy = (float)Math.Sin(a); len = 1f;
            }
            // The distance is drawn from 90 m up to just under 140 m, and the height of the origin
            // is kept.
            float d = 90f + (float)rng.NextDouble() * 50f;
            Vector3 raw = new Vector3(from.X + dx / len * d, from.Y + dy / len * d, from.Z);
            Vector3 road;
            // When StreetSpot finds nothing within 60 m, the raw point is returned.
            return Util.StreetSpot(raw, 60f, out road) ? road : raw;
        }

        /// <summary>
        /// Cleans up a strike and reports it: the strike leaves the list first, then blips, men and
        /// car are dealt with, and Done is called last with the result.
        /// </summary>
        private void EndStrike(Strike st, bool ok)
        {
            // Removing first means the Done callback can never find this strike still in the list.
            strikes.Remove(st);
            Util.DropBlip(ref st.B);
            Util.DropBlip(ref st.TB);
            Ped pl = Player.Character;
            bool near = Compat.Ok(pl);
            foreach (Ped k in st.Crew)
            {
                Bus.RemoveSpecial(k);
                if (!Compat.Ok(k)) continue;
                // With the player unusable, near is false, so nobody counts as far and every man
                // is released rather than deleted; dead men are only ever released.
                bool far = near && Ui.Dist(k.Position, pl.Position) > 90f;
                try
                {
                    // Living men far from the player are deleted; the others walk off and are released.
                    if (far && !Compat.Dead(k)) k.Delete();
                    else { Compat.Wander(k); k.NoLongerNeeded(); }
                }
                catch { }
            }
            if (Compat.Ok(st.Car))
            {
                // The car follows the same 90 m rule: deleted when far from a usable player,
                // released otherwise.
                bool far = near && Ui.Dist(st.Car.Position, pl.Position) > 90f;
                try { if (far) st.Car.Delete(); else st.Car.NoLongerNeeded(); }
                catch { }
            }
            try
            {
                // Done runs after the cleanup, and the finally block still takes the target out of
                // StrikeTargets if the callback throws.
                if (st.Done != null) st.Done(ok);
            }
            finally
            {
                try { Bus.StrikeTargets.Remove(st.Target); } catch { }
            }
        }

        // The butchers as backup: 3 men with shotguns and Molotovs come by car and fight at the
        // player's side for 4 minutes.
        private void CallButcherBackup()
        {
            Ped pl = Player.Character;
            int now = Environment.TickCount;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            // One butcher team at a time, then a cooldown; both refusals cost nothing.
            if (bt != null) { Ui.Msg("The butchers are already with you."); return; }
            if (now < nextButcherBackup)
            {
                Ui.Msg("The butchers can come again in " + (nextButcherBackup - now) / 1000 + " s.");
                return;
            }
            // Scaled price truncated to whole dollars: a base of 1,000 with a multiplier of 1.15
            // gives 1,150.
            int price = (int)(ServiceRules.ButcherBackupPrice * Rep.BackupMul());
            // Money is only checked here; the charge comes after a car and at least one man exist,
            // so the failures below cost nothing.
            if (Player.Money < price) { Ui.Msg("The butchers cost $" + price + "."); return; }
            int local = Bus.LocalGang != null ? Bus.LocalGang() : -1;
            if (local < 0) local = rng.Next(Gangs.All.Length);
            Vehicle car = null;
            Vector3 arrive = pl.Position;
            // Up to 4 arrival spots 60-110 m from the player, each one tried with every model in
            // rotation.
            for (int i = 0; i < 4 && car == null; i++)
            {
                arrive = Bus.ArrivalSpot != null ? Bus.ArrivalSpot(pl, 60f, 110f, true)
                    : Util.RoadSpot(pl.Position, rng, 60f, 110f);
                for (int m = 0; m < StrikeCars.Length && car == null; m++)
                {
                    try { car = Util.MakeCar(new Model(StrikeCars[(i + m) % StrikeCars.Length]), arrive); } catch { }
                    if (!Compat.Ok(car)) car = null;
                }
            }
            if (car == null) { Ui.Msg("No car is available right now (nothing was charged)."); return; }
            var team = new ButcherTeam { Car = car, Start = now, NextOrder = now + 3000 };
            VehicleSeat[] want = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            // Exactly three spawn tries, one per seat; a failed spawn leaves its seat empty with
            // no retry.
            for (int m = 0; m < 3; m++)
            {
                Ped k = Compat.Spawn(Gangs.Models(local), arrive, rng);
                if (k == null) continue;
                Bus.AddSpecial(k);
                // Put in the player's relationship group so they take his side in fights.
                try { k.RelationshipGroup = RelationshipGroup.Player; }
                catch { }
                try
                {
                    k.Weapons.RemoveAll();
                    // 80 shotgun shells and 6 Molotovs, with the shotgun selected; the Molotovs
                    // are thrown through Util.Molotov in UpdateButcherTeam.
                    k.Weapons.BasicShotgun.Ammo = 80;
                    k.Weapons.MolotovCocktails.Ammo = 6;
                    k.Weapons.Select(Weapon.Shotgun_Basic);
                }
                catch { }
                Util.StayInCar(k);
                // A man who cannot be seated is deleted and not counted.
                if (!Util.Warp(k, car, want[m])) { try { k.Delete(); } catch { } }
                else team.Men.Add(k);
            }
            if (team.Men.Count == 0)
            {
                try { car.Delete(); } catch { }
                Ui.Msg("Nobody could be sent right now (nothing was charged).");
                return;
            }
            // Charged only now, once at least one man is seated.
            Bus.SpendBlack(Player, price);
            try
            {
                team.B = car.AttachBlip();
                team.B.Color = BlipColor.Green;
                Util.NameBlip(team.B, "The butchers");
            }
            catch { }
            try { team.Men[0].Task.DriveTo(car, pl.Position, 60f, false, false); }
            catch { }
            Rep.StyleAddCapped("butchers", -8f, 24f, 3600000, "called the butchers");
            bt = team;
            // The cooldown starts when the team is sent, so it runs during the team's 4 minutes.
            nextButcherBackup = now + ServiceRules.ButcherBackupCooldownMs;
            Phone.Send("GANG", "THE BUTCHERS ARE ON THE WAY: " + team.Men.Count
                + " MEN WITH SHOTGUNS AND MOLOTOVS. THEY FIGHT AT YOUR SIDE FOR 4 MINUTES.");
        }

        private void EndButcherTeam()
        {
            // bt is cleared before anything else, so a second call finds null and returns.
            ButcherTeam team = bt;
            bt = null;
            if (team == null) return;
            Util.DropBlip(ref team.B);
            foreach (Ped k in team.Men)
            {
                Bus.RemoveSpecial(k);
                // Living men are stopped, sent wandering and released; dead men are only
                // unregistered.
                if (Compat.Ok(k) && !Compat.Dead(k))
                {
                    try { k.Task.ClearAll(); } catch { }
                    try { Compat.Wander(k); } catch { }
                    try { k.NoLongerNeeded(); } catch { }
                }
            }
            // The car is released, never deleted, even when far away.
            if (Compat.Ok(team.Car)) { try { team.Car.NoLongerNeeded(); } catch { } }
            Phone.Send("GANG", "THE BUTCHERS ARE GONE.");
        }

        // The butchers drive to the player, get out and fight the nearest hostile (or cop when wanted)
        // with shotguns and Molotovs; with nobody to fight they follow the player.
        private void UpdateButcherTeam(int now)
        {
            if (bt == null) return;
            Ped pl = Player.Character;
            bool alive = false;
            foreach (Ped k in bt.Men) if (Compat.Ok(k) && !Compat.Dead(k)) alive = true;
            // The team ends when no man lives, 240 s (4 minutes) have passed since it was sent, or
            // the player is dead or unusable.
            if (!alive || now - bt.Start > 240000 || !Compat.Ok(pl) || Compat.Dead(pl)) { EndButcherTeam(); return; }
            if (now < bt.NextOrder) return;
            // New orders go out at most every 1.5 s.
            bt.NextOrder = now + 1500;
            // Drive-in stage: the men get out when the car is gone, when it is within 28 m of the
            // player, or 45 s after the call, whichever comes first.
            if (!bt.Out)
            {
                if (!Compat.Ok(bt.Car)) bt.Out = true;
                else
                {
                    if (Ui.Dist(bt.Car.Position, pl.Position) < 28f || now - bt.Start > 45000)
                    {
                        bt.Out = true;
                        foreach (Ped k in bt.Men)
                            if (Compat.Ok(k) && !Compat.Dead(k)) { try { k.Task.LeaveVehicle(bt.Car, false); } catch { } }
                        return;
                    }
                    // The driver is sent again to where the player is now, so a moving player is
                    // followed.
                    try { bt.Men[0].Task.DriveTo(bt.Car, pl.Position, 60f, false, false); } catch { }
                    return;
                }
            }
            float speed = 0f;
            try
            {
                Vector3 v = pl.Velocity;
                // Horizontal speed only, so falling or climbing does not count toward sprinting.
                speed = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
            }
            catch { }
            for (int i = 0; i < bt.Men.Count; i++)
            {
                Ped k = bt.Men[i];
                if (!Compat.Ok(k) || Compat.Dead(k)) continue;
                bool inCar = false;
                try { inCar = k.isInVehicle(); } catch { }
                if (inCar)
                {
                    // A man still seated after the exit order is told again to leave on each pass.
                    try { k.Task.LeaveVehicle(bt.Car, false); } catch { }
                }
                else
                {
                    // Hostiles within 70 m come first; cops within 60 m are taken only when the
                    // player is wanted and no hostile is near.
                    Ped t = NearestHostile(k, 70f);
                    if (t == null && Player.WantedLevel > 0) t = Util.CopNearest(k.Position, 60f);
                    if (t != null)
                    {
                        float d = Ui.Dist(k.Position, t.Position);
                        // Men beyond the third share the last Molotov timer; the team holds three
                        // men at most anyway.
                        int slot = Math.Min(i, 2);
                        // ServiceRules decides from distance and that man's timer; after a throw
                        // the same man waits 9 s, otherwise he fires the shotgun.
                        if (ServiceRules.ButcherThrowsMolotov(d, now, bt.NextMolotov[slot]))
                        {
                            bt.NextMolotov[slot] = now + 9000;
                            Util.Molotov(k, t);
                        }
                        else Util.Shotgun(k, t);
                    }
                    else if (Ui.Dist(k.Position, pl.Position) > 9f)
                        Util.GoNav(k, Util.ShortOf(pl.Position, k.Position, 3.5f), FollowRules.PlayerSprinting(speed));
                }
            }
        }

        /// <summary>
        /// Distance from the closest living man to the target; 1e9 stands for no distance when no
        /// man lives or the target is unusable.
        /// </summary>
        private float NearestCrew(Strike st)
        {
            float best = 1e9f;
            foreach (Ped k in st.Crew)
                if (Compat.Ok(k) && !Compat.Dead(k) && Compat.Ok(st.Target))
                {
                    float d = Ui.Dist(k.Position, st.Target.Position);
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// Advances every strike one step: end checks, the drive-off, a dead target, a trace line,
        /// the target blip and chase, the hard time cap, contact tracking, the drive-in, the fight
        /// orders and the forced finish, in that order, with any pass that ends the strike skipping
        /// the rest.
        /// </summary>
        private void UpdateStrikes(int now)
        {
            for (int i = strikes.Count - 1; i >= 0; i--)
            {
                Strike st = strikes[i];
                try
                {
                    bool alive = false;
                    foreach (Ped k in st.Crew) if (Compat.Ok(k) && !Compat.Dead(k)) alive = true;
                    // Ends at once when every man is dead, a car team's car is gone or the target
                    // is unusable; a target who vanished counts as done only if the roll said
                    // success.
                    if (!alive || (st.Car != null && !Compat.Ok(st.Car)) || !Compat.Ok(st.Target))
                    {
                        EndStrike(st, st.Success && !Compat.Ok(st.Target));
                        continue;
                    }
                    if (st.Leaving)
                    {
                        // A leaving strike ends 30 s after leaving began, with whatever Success it
                        // then holds.
                        if (now >= st.End) { EndStrike(st, st.Success); continue; }
                        // Every 2.5 s a car team is re-manned: a seated driver cruises on; else a
                        // seated man is warped into an empty or dead driver seat and cruises; else
                        // the nearest man on foot within 40 m walks to the driver seat.
                        if (!st.Melee && st.Car != null && Compat.Ok(st.Car) && now >= st.NextOrder)
                        {
                            st.NextOrder = now + 2500;
                            try
                            {
                                Ped driver = null;
                                Ped walker = null;
                                Ped rider = null;
                                float best = 40f;
                                foreach (Ped k in st.Crew)
                                {
                                    if (!Compat.Ok(k) || Compat.Dead(k)) continue;
                                    bool inCar = false;
                                    try { inCar = k.isInVehicle(); } catch { }
                                    if (inCar)
                                    {
                                        Ped seat = null;
                                        try { seat = st.Car.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                                        if (seat != null && seat.Equals(k)) driver = k; else rider = k;
                                    }
                                    else
                                    {
                                        float d = Ui.Dist(k.Position, st.Car.Position);
                                        if (d < best) { best = d; walker = k; }
                                    }
                                }
                                if (driver != null) driver.Task.CruiseWithVehicle(st.Car, 70f, false);
                                else if (rider != null)
                                {
                                    Ped seat = null;
                                    try { seat = st.Car.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                                    if (seat == null || !Compat.Ok(seat) || Compat.Dead(seat))
                                    {
                                        rider.WarpIntoVehicle(st.Car, VehicleSeat.Driver);
                                        rider.Task.CruiseWithVehicle(st.Car, 70f, false);
                                    }
                                }
                                else if (walker != null) walker.Task.EnterVehicle(st.Car, VehicleSeat.Driver);
                            }
                            catch { }
                        }
                        continue;
                    }
                    // A dead target is a success even when the roll said failure.
                    if (Compat.Dead(st.Target))
                    {
                        st.Success = true;
                        BeginLeave(st, now);
                        continue;
                    }
                    // Every 3 s one trace line lists the distances of each man; a man found in the
                    // player's group is taken out of it.
                    if (now >= st.NextTrace)
                    {
                        st.NextTrace = now + 3000;
                        try
                        {
                            Ped pl = Player.Character;
                            string line = "strike: target " + (int)Ui.Dist(st.Target.Position, pl.Position) + " m from you"
                                + (st.Car != null && Compat.Ok(st.Car)
                                    ? ", car " + (int)Ui.Dist(st.Car.Position, st.Target.Position) + " m from target"
                                    : ", on foot");
                            foreach (Ped k in st.Crew)
                            {
                                if (!Compat.Ok(k) || Compat.Dead(k)) { line += " | man dead/gone"; continue; }
                                bool inGroup = false;
                                try { inGroup = Player.Group.isMember(k); } catch { }
                                bool inCar = false;
                                try { inCar = k.isInVehicle(); } catch { }
                                line += " | man " + (int)Ui.Dist(k.Position, st.Target.Position) + " m from target, "
                                    + (int)Ui.Dist(k.Position, pl.Position) + " m from you"
                                    + (inCar ? ", in car" : ", on foot") + (inGroup ? ", IN YOUR GROUP: removed" : "");
                                if (inGroup)
                                {
                                    try { Function.Call("REMOVE_CHAR_FROM_GROUP", Compat.A(k)); } catch { }
                                }
                            }
                            Util.Trace(line);
                        }
                        catch { }
                    }
                    // After contact starts, the target gets a red blip once, and three times at
                    // most, 6 s apart, he is made to flee from the nearest living man.
                    if (st.Fired)
                    {
                        if (st.TB == null)
                        {
                            try
                            {
                                st.TB = st.Target.AttachBlip();
                                st.TB.Color = BlipColor.Red;
                                Util.NameBlip(st.TB, "Target");
                            }
                            catch { }
                        }
                        if (st.Chased < 3 && now >= st.NextChase)
                        {
                            st.NextChase = now + 6000;
                            st.Chased++;
                            Ped nearest = null;
                            float nd = 1e9f;
                            foreach (Ped k in st.Crew)
                                if (Compat.Ok(k) && !Compat.Dead(k))
                                {
                                    float d = Ui.Dist(k.Position, st.Target.Position);
                                    if (d < nd) { nd = d; nearest = k; }
                                }
                            if (nearest != null) Util.Flee(st.Target, nearest);
                        }
                    }
                    // Past the hard cap the job fails and the team leaves.
                    if (now - st.Start > ServiceRules.StrikeHardCapMs)
                    {
                        st.Success = false;
                        Phone.Send("GANG", "THEY GAVE UP: THE JOB TOOK TOO LONG.");
                        BeginLeave(st, now);
                        continue;
                    }
                    // FightStart marks when steady contact began; gaps in contact up to 3 s keep
                    // it, and a longer gap resets it to 0 so the kill timer starts over.
                    float crewDist = NearestCrew(st);
                    bool contact = ServiceRules.InContact(st.Melee, crewDist);
                    if (contact)
                    {
                        st.LastContact = now;
                        if (st.FightStart == 0) st.FightStart = now;
                    }
                    else if (st.FightStart != 0 && now - st.LastContact > 3000) st.FightStart = 0;
                    // ServiceRules judges the chase lost from the last contact, the start time,
                    // whether the team came on foot and current contact.
                    if (ServiceRules.ChaseOver(now, st.LastContact, st.Start, st.Car == null, contact))
                    {
                        st.Success = false;
                        Phone.Send("GANG", "THEY LOST HIM (30 SECONDS WITHOUT GETTING TO HIM). THE JOB FAILED.");
                        BeginLeave(st, now);
                        continue;
                    }
                    // Only car teams get here unfired: within 20 m of the target for butchers or
                    // 30 m for the drive-by, the driver slows to a 9 cruise; farther off he drives
                    // at the target every 1.5 s.
                    if (!st.Fired)
                    {
                        float cd = Ui.Dist(st.Car.Position, st.Target.Position);
                        if (cd < (st.Melee ? 20f : 30f))
                        {
                            st.Fired = true;
                            st.FireAt = now;
                            try { st.Crew[0].Task.CruiseWithVehicle(st.Car, 9f, false); } catch { }
                        }
                        else if (now >= st.NextDrive)
                        {
                            st.NextDrive = now + 1500;
                            try { st.Crew[0].Task.DriveTo(st.Car, st.Target.Position, 60f, false, false); } catch { }
                        }
                        // Until the car is close enough, nothing else in this pass runs.
                        if (!st.Fired) continue;
                    }
                    if (st.Melee)
                    {
                        // The first pass after arriving orders every man out; orders resume 1.2 s
                        // later and then every 1.5 s.
                        if (!st.Exited)
                        {
                            st.Exited = true;
                            st.ExitAt = now;
                            foreach (Ped k in st.Crew)
                                if (Compat.Ok(k) && !Compat.Dead(k)) { try { k.Task.LeaveVehicle(st.Car, false); } catch { } }
                        }
                        else if (now - st.ExitAt > 1200 && now >= st.NextOrder)
                        {
                            st.NextOrder = now + 1500;
                            // The lowest health starts at 100, so healths above 100 count as 100;
                            // a dead or gone man sets lost.
                            int minHealth = 100;
                            bool lost = false;
                            foreach (Ped k in st.Crew)
                            {
                                if (!Compat.Ok(k) || Compat.Dead(k)) lost = true;
                                else minHealth = Math.Min(minHealth, k.Health);
                            }
                            // Once ButcherMayEscalate agrees, Armed stays set for the rest of the
                            // strike.
                            if (!st.Armed && Util.ButcherMayEscalate(minHealth, lost)) st.Armed = true;
                            for (int m = 0; m < st.Crew.Count; m++)
                            {
                                Ped k = st.Crew[m];
                                if (!Compat.Ok(k) || Compat.Dead(k)) continue;
                                float d = Ui.Dist(k.Position, st.Target.Position);
                                if (st.Armed) Util.Escalate(k, st.Target);
                                else if (now >= st.NextMolotov && Util.MayOpenWithMolotov(d, 99999, false))
                                {
                                    st.NextMolotov = now + 12000;
                                    Util.Molotov(k, st.Target);
                                }
                                else if (d > 5f) Util.GoNav(k, st.Target.Position, true);
                                else Util.FightMelee(k, st.Target, m == 0 ? Weapon.Melee_Knife : Weapon.Melee_BaseballBat);
                            }
                        }
                    }
                    else if (now >= st.NextOrder)
                    {
                        // Drive-by orders go out every 2 s.
                        st.NextOrder = now + 2000;
                        int living = 0;
                        Ped last = null;
                        foreach (Ped k in st.Crew) if (Compat.Ok(k) && !Compat.Dead(k)) { living++; last = k; }
                        // A car team down to one living man: he gets out, and from 1.2 s later he
                        // walks until within 12 m and then shoots; a foot team with one man keeps
                        // shooting from where he stands.
                        bool alone = st.Car != null && living == 1;
                        if (alone)
                        {
                            if (!st.Exited)
                            {
                                st.Exited = true;
                                st.ExitAt = now;
                                Util.Trace("strike: one man only - he gets out and shoots on foot");
                                try { last.Task.LeaveVehicle(st.Car, false); } catch { }
                            }
                            else if (now - st.ExitAt > 1200)
                            {
                                if (Ui.Dist(last.Position, st.Target.Position) > 12f) Util.GoNav(last, st.Target.Position, true);
                                else Util.ShootFrom(last, st.Target);
                            }
                        }
                        else
                        {
                            // Every living man shoots except the car team's driver, who keeps
                            // driving; on foot all men shoot.
                            foreach (Ped k in st.Crew)
                                if (Compat.Ok(k) && !Compat.Dead(k) && (st.Car == null || k != st.Crew[0]))
                                    Util.ShootFrom(k, st.Target);
                            if (st.Car != null && now >= st.NextDrive)
                            {
                                st.NextDrive = now + 2500;
                                // The driver follows the target at speed 22, re-ordered every 2.5
                                // s.
                                try { st.Crew[0].Task.DriveTo(st.Car, st.Target.Position, 22f, false, false); } catch { }
                            }
                        }
                    }
                    if (st.FightStart != 0)
                    {
                        int fight = now - st.FightStart;
                        // A success strike forces the kill once steady contact has lasted past
                        // SureKillMs and MayFinishKill accepts the distance of the nearest man.
                        if (st.Success && fight > ServiceRules.SureKillMs(st.Melee) && ServiceRules.MayFinishKill(st.Melee, crewDist))
                        {
                            if (st.Melee)
                            {
                                try { st.Target.Die(); }
                                catch
                                {
                                    // If Die throws, zero health is tried instead.
                                    try { st.Target.Health = 0; } catch { }
                                }
                            }
                            else Util.BloodKill(st.Target);
                            BeginLeave(st, now);
                        }
                        else if (!st.Success && fight > 90000) BeginLeave(st, now);
                    }
                }
                catch (Exception ex)
                {
                    Util.Trace("strike error: " + ex.Message);
                    // Any exception ends the strike as a failure; if cleanup throws too, the
                    // strike is at least removed from the list.
                    try { EndStrike(st, false); }
                    catch
                    {
                        try { strikes.Remove(st); } catch { }
                    }
                }
            }
        }

        private void ReleaseOrders()
        {
            // Gives back the crew members tied to orders; callers clear the list themselves
            // afterwards.
            foreach (Order o in orders) if (o.Tag != null && Bus.CrewRelease != null) Bus.CrewRelease(o.Tag);
        }

        private float CrewOdds()
        {
            // 0 when no bonus hook is present.
            return Bus.CrewBonus != null ? Bus.CrewBonus(1) : 0f;
        }

        private void Refund(Order o, string msg)
        {
            // A kind starting with "snipe" marks a sniper refund, which lifts the sniper cooldown.
            Refund(o != null ? o.Price : 0, o != null && o.Kind != null && o.Kind.StartsWith("snipe"), msg);
        }

        private void Refund(int price, bool sniper, string msg)
        {
            if (price > 0)
            {
                Player.Money += price;
                // Refunded money is added to the dirty total as well as to cash.
                Bus.Dirty += price;
            }
            if (sniper) nextSniper = 0;
            Phone.Send("GANG", msg);
            // The phone gets the message in capitals; the screen lowers every letter after the
            // first, so "THE TARGET IS GONE." shows as "The target is gone."; an empty message
            // passes through unchanged.
            Ui.Msg(msg.Length > 0 ? msg.Substring(0, 1) + msg.Substring(1).ToLower() : msg);
        }

        private static Ped Pick(Order o, Func<Ped> cur)
        {
            // Prefers the person recorded when the order was queued while he lives, then whoever
            // the hook returns now, and null when neither exists.
            if (o != null && o.Target != null && Compat.Ok(o.Target) && !Compat.Dead(o.Target)) return o.Target;
            return cur != null ? cur() : null;
        }

        // True while the person the order was placed on is the target of a live strike: the strike owns him.
        private static bool Struck(Ped p)
        {
            try { return p != null && Bus.StrikeTargets.Contains(p); } catch { return false; }
        }

        private bool PendingExact(string kind)
        {
            // Only queued orders match, and only on the exact kind; a running strike is caught by
            // Struck instead.
            foreach (var o in orders) if (o.Kind == kind) return true;
            return false;
        }
        /// <summary>
        /// Invariant grouping, so 4000 shows as "$4,000" on every system locale.
        /// </summary>
        private static string Money(int n)
        { return "$" + n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Rebuilds the whole menu from current state, called on open, after each action and on
        /// every tick while the menu is open; Paginate then cuts it down to the overview or the
        /// open section.
        /// </summary>
        private void Build()
        {
            // The old selection index is kept so a refresh does not jump the cursor back to the
            // top.
            int keep = menu.Sel;
            menu.Clear();
            menu.Title = "GANG   cash $" + Player.Money + "   " + Rep.Level() + ", " + Rep.StyleName(Rep.Style);
            string hit = Bus.HitInfo != null ? Bus.HitInfo() : null;
            string mole = Bus.MoleText != null ? Bus.MoleText() : null;
            int kind = Bus.MoleKind != null ? Bus.MoleKind() : 0;
            int now = Environment.TickCount;

            // Rows with id -1 are text only: section headers and notes.
            menu.Add(-1, "BODYGUARDS AND CARS");
            if (Bus.CallBackup != null)
            {
                // Prices are truncated after scaling: with a multiplier of 1.2, 700 becomes 840
                // and 1050 becomes 1260.
                menu.Add(1, "Call backup: 2 men arrive by car, fight for you 10 minutes (not your crew)  ("
                    + Money((int)(700 * Rep.BackupMul())) + ")");
                menu.Add(2, "Call backup: 3 men arrive by car, fight for you 10 minutes (not your crew)  ("
                    + Money((int)(1050 * Rep.BackupMul())) + ")");
            }
            if (Bus.CallGangCar != null)
                menu.Add(3, "Have a gang car delivered  (" + Money((int)(300 * Rep.BackupMul())) + ")");
            string courier = Bus.CourierInfo != null ? Bus.CourierInfo() : null;
            int turfs = Bus.TurfCount != null ? Bus.TurfCount() : 0;
            menu.Add(-1, "LET THE GANG DO IT (your gang, not your crew: they keep a cut and can fail)");
            // Without a turf, the gang rows are replaced by a single note.
            if (turfs == 0) menu.Add(-1, "   you need a turf of your own first (J in a neighbourhood)");
            else
            {
            if (hit != null) menu.Add(21, "The hit " + hit + ": gang does it  (50% cut, 80% sure)" + (PendingExact("gang-hit") ? "  [on the way]" : ""));
            if (kind > 0) menu.Add(22, "The " + mole + ": gang deals with him  (" + Money(ServiceRules.GangMole(kind)) + ", 80% sure)" + (PendingExact("gang-mole") ? "  [on the way]" : ""));
            if (courier != null) menu.Add(23, "Rob the " + courier + ": gang drives by and does it  (40% cut, 85% sure)" + (PendingExact("gang-courier") ? "  [on the way]" : ""));
            if (hit == null && kind == 0 && courier == null) menu.Add(-1, "   no hit, informant, undercover agent or courier to hand over right now");
            }
            string traitorLine = Bus.TraitorTipText != null ? Bus.TraitorTipText() : null;
            if (traitorLine != null)
            {
                menu.Add(-1, "TRAITOR");
                menu.Add(50, traitorLine);
            }

            menu.Add(-1, "SNIPER (a long shot from far away, no stars for you)");
            if (now < nextSniper) menu.Add(-1, "   the sniper is relocating: " + (nextSniper - now) / 1000 + " s");
            else
            {
                // The sniper on the hit is offered only when the target has spawned; the label
                // keeps the text before the first "(", so "Target (area)" shows as "Target".
                if (hit != null && Bus.HitPed != null && Bus.HitPed() != null) menu.Add(10, "Sniper on your hit target: " + hit.Split('(')[0].Trim() + "  (" + Money(ServiceRules.SniperHit) + ", plain contract pay, no bonuses)");
                else if (hit != null) menu.Add(-1, "   the sniper needs to SEE your hit target first: he has not shown up yet");
                menu.Add(12, "Sniper COVER: 4 shots, ONE enemy falls at each shot (raid cops, gang attackers, war rivals)  ("
                    + Money(4000) + ", starts when an enemy is within 200 m)"
                    + (coverUntil > now ? "  [ACTIVE: " + coverKills + "/4]" : ""));
                if (kind > 0) menu.Add(11, "Sniper on the " + mole + "  (" + Money(ServiceRules.SniperMole(kind)) + ", heat cut, no pay)");
                // Extra sniper rows join this section only when the sniper is not relocating.
                if (extraSniper != null) extraSniper();
                if (hit == null && kind == 0 && extraSniper == null) menu.Add(-1, "   no hit target and no informant around right now");
            }
            menu.Add(-1, "BUTCHERS (ruthless: bats, knives, Molotovs, shotguns when shot at) - sends a message");
            if (bt != null)
                menu.Add(-1, "   The BUTCHERS are with you (" + Math.Max(0, (240000 - (now - bt.Start)) / 1000) + " s left)");
            else if (now < nextButcherBackup)
                menu.Add(-1, "   The butchers can come again in " + (nextButcherBackup - now) / 1000 + " s");
            else
                menu.Add(4, "Call the BUTCHERS as backup: 3 ruthless men arrive by car and fight at your side with SHOTGUNS and MOLOTOVS, 4 minutes  ("
                    + Money((int)(ServiceRules.ButcherBackupPrice * Rep.BackupMul())) + ")");
            if (extraButcher != null) extraButcher();
            if (extraBuild != null) extraBuild();

            if (orders.Count > 0)
            {
                menu.Add(-1, "ON THE WAY");
                // Each pending order shows its seconds until it runs, floored at 0.
                foreach (Order o in orders) menu.Add(-1, "   " + o.Label + ": " + Math.Max(0, (o.At - now) / 1000) + " s");
            }
            menu.Add(0, "Close");
            Paginate(keep);
        }

        // The menu as an overview of its sections; an open section shows only its own rows.
        private void Paginate(int keep)
        {
            var rows = new List<string>(menu.Rows);
            var ids = new List<int>(menu.Ids);
            string title = menu.Title;
            List<MenuPaging.Section> secs = MenuPaging.Split(rows, ids);
            MenuPaging.Section open = null;
            // If the remembered section no longer exists, for example when its rows vanished, the
            // overview is shown instead.
            if (pageKey != null) foreach (MenuPaging.Section s in secs) if (s.Key == pageKey) open = s;
            menu.Clear();
            pageKeys.Clear();
            if (open == null)
            {
                pageKey = null;
                for (int i = 0; i < secs.Count; i++)
                {
                    pageKeys.Add(secs[i].Key);
                    // Sections without any action are left out of the overview; the count in
                    // brackets is their number of actions.
                    if (secs[i].Actions > 0) menu.Add(1000 + i,
                        secs[i].Header + "   [" + secs[i].Actions + "]");
                }
                menu.Add(-1, "   Your crew: press F9 (the crew screen).");
                menu.Add(0, "Close");
                menu.Title = title;
            }
            else
            {
                menu.Title = title + "  >  " + open.Key;
                menu.Add(-1, open.Header);
                // Start is the header row and End is exclusive, so only the rows between them are
                // copied.
                for (int i = open.Start + 1; i < open.End; i++) menu.Add(ids[i], rows[i]);
                menu.Add(999, "<< back to the overview");
                menu.Add(0, "Close");
            }
            // The kept selection is clamped to the new row count; if it lands on a text row,
            // NumPad2 is sent to the menu so the cursor does not rest there.
            menu.Sel = Math.Max(0, Math.Min(keep, menu.Rows.Count - 1));
            if (menu.Ids[menu.Sel] == -1) menu.Key(System.Windows.Forms.Keys.NumPad2);
        }
        private void Open()
        {
            // Opens only when no other screen holds the UI and the player is alive.
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            Ui.Owner = "gang";
            pageKey = null;
            menu.Sel = 0;
            Build();
            if (menu.Ids.Count > 0 && menu.Ids[Math.Min(menu.Sel, menu.Ids.Count - 1)] == -1)
                menu.Key(System.Windows.Forms.Keys.NumPad2);
        }
        private void Close()
        {
            if (Ui.Owner == "gang") Ui.Owner = null;
            menu.Clear();
            pageKey = null;
        }
        private bool Pay(int price)
        {
            // Only a money check and the spend; refunds are handled elsewhere.
            if (Player.Money < price)
            {
                Ui.Msg("That costs " + Money(price) + ".");
                return false;
            }
            Bus.SpendBlack(Player, price);
            return true;
        }
        private void Queue(string kind, string label, int price, int cut, bool success)
        { Queue(kind, label, price, cut, success, false); }
        private void Queue(string kind, string label, int price, int cut, bool success, bool remote)
        {
            var o = new Order
            {
                Kind = kind, Label = label, Price = price, Cut = cut, Success = success,
                At = Environment.TickCount + ServiceRules.Delay(kind, rng, remote)
            };
            try
            {
                // The target is taken by kind suffix, so "gang-hit", "snipe-hit" and "butch-hit"
                // all record the hit person; kinds with no matching suffix get no target and are
                // looked up again when they run.
                Func<Ped> f = kind.EndsWith("hit") ? Bus.HitPed : kind.EndsWith("mole") ? Bus.MolePed
                    : kind.EndsWith("courier") ? Bus.CourierPed : kind.EndsWith("van") ? Bus.VanPed : null;
                if (f != null) o.Target = f();
            }
            catch { }
            // Drop and van jobs take one idle crew member along while the order runs.
            if ((kind == "gang-drop" || kind == "gang-van")
                && Bus.CrewSend != null && Bus.IdleCrew != null && Bus.IdleCrew() > 0)
            {
                // The tag is unique by tick and list size and is kept only when at least one
                // member was actually sent.
                string tk = "order" + Environment.TickCount + "_" + orders.Count;
                if (Bus.CrewSend(1, tk) > 0) o.Tag = tk;
            }
            orders.Add(o);
            Ui.Log("GTA4GangServices.log", "queued " + kind + " \"" + label + "\" price " + price + " cut " + cut
                + " success " + success + " in " + (o.At - Environment.TickCount) + " ms");
            Phone.Send("GANG", label.ToUpper() + ": ORDER GIVEN. " + (o.At - Environment.TickCount) / 1000 + " SECONDS.");
        }

        private void Act(int id)
        {
            // During a mission every action except Close is refused.
            if (Director.Paused && id != 0) { Ui.Msg("Not during a mission."); return; }
            if (id == 999) { pageKey = null; menu.Sel = 0; Build(); return; }
            // Overview rows open their section and rebuild at the top.
            if (id >= 1000 && id - 1000 < pageKeys.Count)
            {
                pageKey = pageKeys[id - 1000];
                menu.Sel = 0;
                Build();
                return;
            }
            // The extra actions get the id first; when they handle it the menu is rebuilt and the
            // switch is skipped.
            if (extraAct != null && extraAct(id)) { Build(); return; }
            switch (id)
            {
                // The menu closes before the external call, which may show its own messages.
                case 1: Close(); if (Bus.CallBackup != null) Bus.CallBackup(2); return;
                case 2: Close(); if (Bus.CallBackup != null) Bus.CallBackup(3); return;
                case 3: Close(); if (Bus.CallGangCar != null) Bus.CallGangCar(); return;
                case 4: Close(); CallButcherBackup(); return;

                case 10:
                {
                    if (Bus.HitInfo == null || Bus.HitInfo() == null) { Ui.Msg("There is no target."); break; }
                    if (!Pay(ServiceRules.SniperHit)) break;
                    nextSniper = Environment.TickCount + ServiceRules.SniperCooldownMs;
                    // A hit target who has not spawned makes the shot remote: success then needs a
                    // 90% roll and the delay is chosen as remote; a spawned target is a sure shot.
                    bool remote = Bus.HitPed == null || Bus.HitPed() == null;
                    Queue("snipe-hit", "Sniper on the hit target", ServiceRules.SniperHit, 0, !remote || ServiceRules.Roll(90, rng), remote);
                    break;
                }
                case 11:
                {
                    int k = Bus.MoleKind != null ? Bus.MoleKind() : 0;
                    if (k == 0) { Ui.Msg("Nobody to shoot right now."); break; }
                    int fee = ServiceRules.SniperMole(k);
                    if (!Pay(fee)) break;
                    nextSniper = Environment.TickCount + ServiceRules.SniperCooldownMs;
                    Ped p = Bus.MolePed != null ? Bus.MolePed() : null;
                    Ped pl = Player.Character;
                    // Remote when the person has not spawned, the player is unusable, or they are
                    // more than 300 m apart.
                    Queue("snipe-mole", "Sniper on the " + (k == 1 ? "informant" : "undercover agent"), fee,
                        0, true, p == null || !Compat.Ok(pl) || Ui.Dist(pl.Position, p.Position) > 300f);
                    break;
                }
                case 12:
                    if (coverUntil > Environment.TickCount) { Ui.Msg("The sniper is already covering you."); break; }
                    if (!Pay(4000)) break;
                    nextSniper = Environment.TickCount + ServiceRules.SniperCooldownMs;
                    // A 120 s window, a first check 2 s from now, and coverStartAt at 0 so
                    // CoverShot waits for the first enemy before the schedule starts.
                    coverUntil = Environment.TickCount + 120000;
                    coverKills = 0;
                    nextCoverShot = Environment.TickCount + 2000;
                    coverNoteAt = 0;
                    coverStartAt = 0;
                    coverIdx = 0;
                    // The shot schedule comes from Sfx, and its length sets how many shots are
                    // fired.
                    coverTimes = Sfx.CoverTimes();
                    clipPlaying = false;
                    Phone.Send("GANG", "SNIPER IN POSITION IN 2 SECONDS. HE FIRES " + coverTimes.Length
                        + " SHOTS AS SOON AS AN ENEMY IS WITHIN 200"
                        + " M - ONE ENEMY FALLS AT EACH SHOT: POLICE RAID TEAMS, GANG ATTACKERS, WAR RIVALS, AMBUSHERS.");
                    break;
                case 50:
                    if (Bus.TraitorTip != null) Bus.TraitorTip();
                    break;
                case 23:
                {
                    // Refused when the same order is queued or a strike already owns the courier.
                    if (PendingExact("gang-courier")) { Ui.Msg("They are already on it."); break; }
                    if (Bus.CourierPed == null || Bus.CourierPed() == null) { Ui.Msg("There is no courier."); break; }
                    if (Struck(Bus.CourierPed())) { Ui.Msg("They are already on it."); break; }
                    // Free to order; the gang keeps 40% and success is rolled now against 85%
                    // adjusted by rep.
                    Queue("gang-courier", "Gang robs the courier", 0, 40,
                        ServiceRules.Roll(ServiceRules.Odds(85, Rep.GangOddsBonus()), rng));
                    break;
                }
                case 20:
                    if (PendingExact("gang-drop")) { Ui.Msg("They are already on it."); break; }
                    if (Bus.DropInfo == null || Bus.DropInfo() == null) { Ui.Msg("There is no drop job."); break; }
                    // Drop and van odds also count the crew bonus, since those orders take a crew
                    // member along.
                    Queue("gang-drop", "Gang does the drop job", 0, 35,
                        ServiceRules.Roll(ServiceRules.Odds(85, Rep.GangOddsBonus() + CrewOdds()), rng));
                    break;
                case 24:
                    if (PendingExact("gang-van")) { Ui.Msg("They are already on it."); break; }
                    if (Bus.VanPed == null || Bus.VanPed() == null) { Ui.Msg("There is no drug van to steal."); break; }
                    Queue("gang-van", "Gang steals the drug van", 0, 45,
                        ServiceRules.Roll(ServiceRules.Odds(75, Rep.GangOddsBonus() + CrewOdds()), rng));
                    break;
                case 25:
                    Close();
                    if (Bus.VanPickup != null) Bus.VanPickup();
                    return;
                case 21:
                {
                    if (PendingExact("gang-hit")) { Ui.Msg("They are already on it."); break; }
                    if (Bus.HitInfo == null || Bus.HitInfo() == null) { Ui.Msg("There is no hit to hand over."); break; }
                    if (Bus.HitPed != null && Struck(Bus.HitPed())) { Ui.Msg("They are already on it."); break; }
                    Queue("gang-hit", "Gang does the hit", 0, 50,
                        ServiceRules.Roll(ServiceRules.Odds(80, Rep.GangOddsBonus()), rng));
                    break;
                }
                case 22:
                {
                    if (PendingExact("gang-mole")) { Ui.Msg("They are already on it."); break; }
                    int k = Bus.MoleKind != null ? Bus.MoleKind() : 0;
                    if (k == 0) { Ui.Msg("Nobody to deal with right now."); break; }
                    if (Bus.MolePed != null && Struck(Bus.MolePed())) { Ui.Msg("They are already on it."); break; }
                    int fee = ServiceRules.GangMole(k);
                    if (!Pay(fee)) break;
                    Queue("gang-mole", "Gang deals with the " + (k == 1 ? "informant" : "undercover agent"), fee, 0,
                        ServiceRules.Roll(ServiceRules.Odds(80, Rep.GangOddsBonus()), rng));
                    break;
                }
                case 0: Close(); return;
                // Text rows and unknown ids just refresh the menu.
                default: Build(); return;
            }
            Build();
        }

        /// <summary>
        /// Runs a due order: the crew tied to it is returned first with the rolled outcome, the
        /// extra kinds are handled by extraExecute, and each kind below either acts at once or
        /// starts a strike whose callback settles the job.
        /// </summary>
        private void Execute(Order o)
        {
            Ui.Log("GTA4GangServices.log", "execute " + o.Kind + " \"" + o.Label + "\" success " + o.Success);
            // The crew gets the rolled outcome even if the job then runs as a strike with a
            // different result.
            if (o.Tag != null && Bus.CrewReturn != null) Bus.CrewReturn(o.Tag, o.Success);
            if (extraExecute != null) extraExecute(o);
            switch (o.Kind)
            {
                case "snipe-hit":
                    // A successful shot also needs the hit to still be open and a sniper hook;
                    // otherwise the money comes back.
                    if (o.Success && Bus.HitInfo != null && Bus.HitInfo() != null && Bus.HitSniper != null)
                    {
                        Ped tgt = Bus.HitPed != null ? Bus.HitPed() : null;
                        if (tgt != null) Sfx.Sniper(tgt.Position); else Sfx.SniperFar();
                        Bus.HitSniper();
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                        Rep.Add("hit", 1f, null);
                    }
                    else if (!o.Success) Refund(o, "THE SNIPER HAD NO CLEAR SHOT AT THE TARGET. YOUR MONEY IS BACK.");
                    else Refund(o, "THE TARGET IS GONE. YOUR SNIPER MONEY IS BACK.");
                    break;
                case "snipe-mole":
                    if ((Bus.MoleKind != null ? Bus.MoleKind() : 0) > 0 && Bus.MoleTakenCare != null)
                    {
                        Ped mp = Bus.MolePed != null ? Bus.MolePed() : null;
                        if (mp != null) Sfx.Sniper(mp.Position); else Sfx.SniperFar();
                        Bus.MoleTakenCare(true);
                        Rep.StyleAddCapped("pro", 1f, 6f, 3600000, "a professional job");
                    }
                    else Refund(o, "NOBODY LEFT TO SHOOT. YOUR SNIPER MONEY IS BACK.");
                    break;
                case "gang-drop":
                    if (Bus.DropGang != null) Bus.DropGang(o.Cut, o.Success);
                    break;
                case "gang-hit":
                {
                    Ped t = Pick(o, Bus.HitPed);
                    // The cut is copied into a local so the callback does not depend on the order
                    // object.
                    int cut = o.Cut;
                    // With no target or no strike, the gang result is reported at once with the
                    // rolled outcome.
                    if (t == null || !StartStrike(t, o.Success, ok => { if (Bus.HitGang != null) Bus.HitGang(cut, ok); }))
                    { if (Bus.HitGang != null) Bus.HitGang(cut, o.Success); }
                    break;
                }
                case "gang-mole":
                {
                    Ped t = Pick(o, Bus.MolePed);
                    int price = o.Price;
                    Action<bool> arrive = ok =>
                    {
                        if (!ok)
                            Phone.Send("GANG", "YOUR PEOPLE COULD NOT GET TO HIM. NO REFUND.");
                        else if ((Bus.MoleKind != null ? Bus.MoleKind() : 0) > 0 && Bus.MoleTakenCare != null)
                            Bus.MoleTakenCare(true);
                        else
                        {
                            // Half the fee back when the person is no longer there, with integer
                            // halving: a fee of 2,500 gives 1,250.
                            Player.Money += price / 2;
                            Phone.Send("GANG", "HE WAS GONE BEFORE THEY ARRIVED. HALF OF THE FEE IS BACK.");
                        }
                    };
                    if (t == null || !StartStrike(t, o.Success, arrive)) arrive(o.Success);
                    break;
                }
                case "gang-courier":
                {
                    Ped t = Pick(o, Bus.CourierPed);
                    int cut = o.Cut;
                    Action<bool> gang = ok => { if (Bus.CourierGang != null) Bus.CourierGang(cut, ok); };
                    if (t == null || !StartStrike(t, o.Success, gang)) gang(o.Success);
                    break;
                }
                case "gang-van":
                {
                    Ped t = Pick(o, Bus.VanPed);
                    int cut = o.Cut;
                    Action<bool> gang = ok => { if (Bus.VanGang != null) Bus.VanGang(cut, ok); };
                    if (t == null || !StartStrike(t, o.Success, gang)) gang(o.Success);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs once per Interval: detects a downed player, cancels orders during a mission, runs
        /// due orders, updates strikes, butchers, extras and cover, and refreshes an open menu.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:GangServices");
            try
            {
            Ped pl = Player.Character;
            bool down = !Compat.Ok(pl) || Compat.Dead(pl);
            // At the default 1 s interval, four ticks down is about four seconds.
            deadTicks = down ? deadTicks + 1 : 0;

            // Four ticks down (dead or gone): every order is called off and refunded, the menu
            // closes and the strikes end.
            bool gone = deadTicks >= 4;
            if (gone && !wasDead)
            {
                int refund = 0;
                foreach (Order o in orders) refund += o.Price;
                if (refund > 0)
                {
                    Player.Money += refund; Bus.Dirty += refund;
                    Phone.Send("GANG", "YOU WENT DOWN: YOUR ORDERS WERE CALLED OFF AND $" + refund + " IS BACK.");
                }
                ReleaseOrders();
                orders.Clear();
                Close();
                foreach (Strike x in new List<Strike>(strikes)) EndStrike(x, false);
                // -1 tells the extra tick the player went down.
                if (extraTick != null) extraTick(-1);
            }
            wasDead = gone;
            // While the player is down nothing else runs, including due orders.
            if (gone) return;
            // A mission is on: orders placed before it do not run.
            if (Director.Paused && orders.Count > 0)
            {
                int refund = 0;
                foreach (Order o in orders) refund += o.Price;
                ReleaseOrders();
                orders.Clear();
                // The sniper flag is passed, so the sniper cooldown is lifted too, and the message
                // is sent even when nothing was paid.
                Refund(refund, true, "A MISSION IS ON: YOUR ORDERS WERE CALLED OFF"
                    + (refund > 0 ? " AND $" + refund + " IS BACK." : "."));
            }

            int now = Environment.TickCount;
            // Due orders run in reverse order of queueing, each removed before it runs so it
            // cannot run twice.
            for (int i = orders.Count - 1; i >= 0; i--)
            {
                // The bound check keeps the index valid if the list shrank during the loop.
                if (i >= orders.Count || now < orders[i].At) continue;
                Order o = orders[i];
                orders.RemoveAt(i);
                try { Execute(o); }
                catch (Exception ex)
                {
                    LogOnce("order " + o.Kind + ": " + ex);
                    // A failed order refunds only what was paid, so free orders just log the
                    // error.
                    if (o.Price > 0) Refund(o, "THE ORDER FAILED (" + o.Label.ToUpper() + "). YOUR MONEY IS BACK.");
                }
            }
            // Each part has its own try, so an error in one still lets the others run this tick.
            try { UpdateStrikes(now); }
            catch (Exception ex) { LogOnce("strikes: " + ex); }
            try { UpdateButcherTeam(now); }
            catch (Exception ex) { LogOnce("butcher team: " + ex); }
            try { if (extraTick != null) extraTick(now); }
            catch (Exception ex) { LogOnce("extra tick: " + ex); }

            // The timed cover: nearest enemy gets one shot whenever this tick falls past its time mark;
            // the cover ends when the last shot is fired or the two minutes run out.
            if (coverUntil > now && now >= nextCoverShot) CoverShot(pl, now);
            // When the window ends with no kill, the full price comes back and the sniper cooldown
            // is lifted.
            if (coverUntil > 0 && now >= coverUntil)
            {
                coverUntil = 0;
                coverStartAt = 0;
                if (coverKills == 0) Refund(4000, true,
                    "THE SNIPER NEVER HAD A TARGET (NOBODY HOSTILE WITHIN 200 M). YOUR " + Money(4000) + " IS BACK.");
                else Phone.Send("GANG", "THE SNIPER IS GONE (" + coverKills + " DOWN).");
            }
            // 100 ms ticks only while a cover schedule runs, so a shot due at 1.35 s lands within
            // about 0.1 s of its mark instead of up to a second late.
            Interval = coverUntil > now && coverStartAt != 0 ? 100 : 1000;
            // The open menu is rebuilt each tick so cash and countdowns stay current.
            if (Ui.Owner == "gang") Build();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // The nearest living ped from the hostile sources (ambushers, raid cops, gang attackers,
        // war rivals) within range.
        private Ped NearestHostile(Ped pl, float range)
        {
            Ped best = null;
            float bestD = range;
            foreach (var src in Bus.HostileSources)
            {
                List<Ped> list = null;
                // A source that throws or returns null is skipped.
                try { list = src(); }
                catch { }
                if (list == null) continue;
                foreach (Ped p in list)
                {
                    if (!Compat.Ok(p) || Compat.Dead(p)) continue;
                    float d = Ui.Dist(pl.Position, p.Position);
                    if (d < bestD) { bestD = d; best = p; }
                }
            }
            return best;
        }

        // One timed shot of the cover: the nearest hostile falls
        private void CoverShot(Ped pl, int now)
        {
            // Loaded again if missing, so a cover started without it still has a schedule.
            if (coverTimes == null) coverTimes = Sfx.CoverTimes();
            if (coverStartAt == 0)
            {
                // Wait for the first enemy; the schedule starts with his shot
                if (NearestHostile(pl, 200f) == null)
                {
                    // No enemy yet: checked again on the next tick, with the note throttled to
                    // every 20 s.
                    nextCoverShot = now + 300;
                    if (now >= coverNoteAt)
                    {
                        coverNoteAt = now + 20000;
                        Ui.Msg("Sniper: nobody hostile within 200 m. I wait.");
                    }
                    return;
                }
                // The first enemy starts the schedule: shot i is due at coverStartAt plus
                // coverTimes[i] seconds, so times of 0.4 and 1.5 put shots at 400 ms and 1,500 ms
                // after this tick.
                coverStartAt = now;
                coverIdx = 0;
                // When the clip plays, it carries the shot sounds and the single sniper sound
                // below is skipped.
                clipPlaying = Sfx.PlayCover();
                nextCoverShot = coverStartAt + (int)(coverTimes[0] * 1000);
                return;
            }
            // A spent schedule or four kills pushes the next call 600 s ahead; the window then
            // ends by coverUntil.
            if (coverIdx >= coverTimes.Length || coverKills >= 4)
            {
                nextCoverShot = now + 600000;
                return;
            }
            // Each shot looks for the nearest enemy again, so a missed slot is still used up.
            Ped target = NearestHostile(pl, 200f);
            if (target != null)
            {
                if (!clipPlaying) Sfx.Sniper(target.Position);
                Util.BloodKill(target);
                coverKills++;
                Ui.Msg("Sniper: shot " + (coverIdx + 1) + "/" + coverTimes.Length + ": one down.");
            }
            else Ui.Msg("Sniper: shot " + (coverIdx + 1) + "/" + coverTimes.Length + ": nobody in range.");
            coverIdx++;
            // After the last shot the window closes 2.5 s later and OnTick sends the closing
            // message.
            if (coverIdx >= coverTimes.Length) { coverUntil = now + 2500; nextCoverShot = now + 600000; }
            else nextCoverShot = coverStartAt + (int)(coverTimes[coverIdx] * 1000);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Keys are passed through Ui.Pad before use, and every check below uses the mapped
                // key.
                Keys k = Ui.Pad(e.Key);
                if (Ui.Owner == "gang")
                {
                    // While the menu is open it takes every key; close or the menu key first steps
                    // back from a section to the overview, and only a second press closes.
                    MenuAct a = menu.Key(k);
                    if (a == MenuAct.Confirm) Act(menu.SelectedId);
                    else if (a == MenuAct.Close || k == KeyMenu)
                    { if (pageKey != null) { pageKey = null; menu.Sel = 0; Build(); } else Close(); }
                }
                else if (extraKey != null && extraKey(k)) return;
                else if (k == KeyMenu && Ui.Owner == null) Open();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }
        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:GangServices");
            try
            {
                // Drawing happens every frame but only while this menu owns the UI.
                if (Ui.Owner == "gang") menu.Draw(e);
                if (extraDraw != null) extraDraw(e);
            }
            catch { }
        }
        /// <summary>
        /// Only consecutive repeats are dropped; two alternating errors are both logged every time.
        /// </summary>
        private void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4GangServices.log", s); }

        /// <summary>
        /// A queued job, created by Queue and consumed once by Execute when its time comes.
        /// </summary>
        private sealed class Order
        {
            /// <summary>
            /// Routes Execute and ExtraExecute; its suffix also picks the target in Queue, and a
            /// "snipe" prefix marks sniper refunds.
            /// </summary>
            public string Kind;
            public string Label;
            /// <summary>
            /// Token for crew members sent along; null when none were sent.
            /// </summary>
            public string Tag;
            public string Zone;
            /// <summary>
            /// Tick count at which OnTick runs the order.
            /// </summary>
            public int At;
            /// <summary>
            /// Percentage the gang keeps from the payout.
            /// </summary>
            public int Cut;
            /// <summary>
            /// Amount paid, used for refunds; 0 for orders paid by cut.
            /// </summary>
            public int Price;
            public int Tier;
            /// <summary>
            /// Rolled when queued, so the outcome is fixed before the order runs.
            /// </summary>
            public bool Success;
            /// <summary>
            /// Person recorded at queue time; Pick uses it while he lives.
            /// </summary>
            public Ped Target;
        }

        private sealed class ButcherTeam
        {
            public Vehicle Car;
            public int Start;
            public int NextOrder;
            /// <summary>
            /// Set once the men are ordered out of the car; from then on each man fights or follows
            /// on his own.
            /// </summary>
            public bool Out;
            public Blip B;
            public readonly List<Ped> Men = new List<Ped>();
            /// <summary>
            /// Per-man Molotov timers for up to three men.
            /// </summary>
            public readonly int[] NextMolotov = new int[3];
        }
    }
}
