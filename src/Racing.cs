/*
 * Runs a betting street race against a nearby NPC driver. F12 opens a bet menu when the player is
 * in a car next to another driver, and confirming a bet calls Challenge. Challenge picks a finish
 * point, takes the bet, pins the rival car and driver as mission entities and starts a 5 second
 * countdown. OnTick runs every 250 ms: it counts down, sends the rival off at GO, and ends the
 * race on a finish, a timeout or the rival's loss. End pays out and releases the rival. The string
 * "race" in Ui.Owner claims the shared menu so that keys and drawing go to it.
 */
using System;
using System.Collections.Generic;
using GTA;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    public class Racing : Script
    {
        /// <summary>
        /// F12 opens the menu, closes it, or abandons a running race. FinishRadius is the arrival
        /// distance for both racers, and it also adds up to 20 to the rival's drive value at GO.
        /// </summary>
        private static readonly Keys KeyMenu = Keys.F12;  const float FinishRadius = 20f;
        /// <summary>
        /// Menu ids are indexes into this array; a win credits twice the stake.
        /// </summary>
        static readonly int[] Bets = { 500, 2000, 5000 };

        readonly Random rng = new Random();
        readonly MenuState menu = new MenuState();

        Vehicle rival;
        Ped rivalDriver;
        Vector3 dest;
        string zone = "";
        Blip destBlip;
        Blip rivalBlip;
        /// <summary>
        /// active covers both the countdown and the race, while started turns true only at GO;
        /// wasDead lets death be handled once, on the tick it begins.
        /// </summary>
        bool active, started, wasDead;
        /// <summary>
        /// startAt and endAt are Environment.TickCount milliseconds; lastCount is the last
        /// countdown digit shown.
        /// </summary>
        int startAt, endAt, bet, lastCount;
        bool copSawRace;
        string lastErr;

        public Racing()
        {
		Boot.Enter("Racing");
            // With ticks every 250 ms, the 5000 ms countdown spans about 20 ticks, so every digit
            // is seen at least once.
            Interval = 250;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
		Boot.Done("Racing");
        }

	bool InCar(Ped pl)
	{
	    try { return pl.isInVehicle() && Compat.Ok(pl.CurrentVehicle); }
	    catch { return false; }
	}

        // Nearest car being driven by someone who is not us.
        Vehicle FindRival(Ped pl)
	{
            Vehicle own = null; try { own = pl.CurrentVehicle; } catch { }
            // Only cars strictly nearer than 14 units win, and each closer hit lowers the bar, so
            // the result is the nearest qualifying car or null.
            Vehicle best = null; float bestD = 14f;
            Ped[] near = World.GetPeds(pl.Position, 14f);
            if (near == null) return null;
            foreach (Ped p in near)
            {
                // Bus.Special holds the current race's driver (added in Challenge), which keeps
                // that driver from being picked again.
                if (!Compat.Ok(p) || p.Equals(pl) || Compat.Dead(p) || Compat.IsCop(p) || Bus.Special.Contains(p)) continue;
                bool inCar = false; try { inCar = p.isInVehicle(); } catch { }
                if (!inCar) continue;
                Vehicle v = null; try { v = p.CurrentVehicle; } catch { }
                // Reads as "invalid, or our own car", so people riding in the player's car are
                // never chosen.
                if (!Compat.Ok(v) || own != null && v.Equals(own)) continue;
                float d = Ui.Dist(v.Position, pl.Position);
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        // Driver is the ped sitting in that vehicle.
        Ped DriverOf(Vehicle v)
        {
            // Returns the first ped GetPeds lists within 6 units whose vehicle is v, whichever
            // seat it is in.
            Ped[] near = World.GetPeds(v.Position, 6f);
            if (near == null) return null;
            foreach (Ped p in near)
            {
                try { if (Compat.Ok(p) && p.isInVehicle() && p.CurrentVehicle.Equals(v)) return p; }
                catch { }
            }
            return null;
        }

        void OpenMenu()
	{
		// Another feature holding the UI, or a race already running, blocks the menu.
		if (Ui.Owner != null || active) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            if (!InCar(pl)) { Ui.Msg("Get in a vehicle and pull up next to another driver."); return; }
            if (FindRival(pl) == null) { Ui.Msg("No driver next to you. Pull up alongside a car first."); return; }
            // Once Owner is "race", OnKeyDown sends every key to this menu and OnDraw draws it.
            Ui.Owner = "race";
            menu.Sel = 0;
            menu.Clear();
            menu.Title = "CHALLENGE THE DRIVER NEXT TO YOU  Cash $" + Player.Money;
            // For index 1 this reads "Bet $2000  (win $4000)".
            for (int i = 0; i < Bets.Length; i++)
                menu.Add(i, "Bet $" + Bets[i] + "  (win $" + (Bets[i] * 2) + ")");
        }

	/// <summary>
	/// Only clears ownership that is still ours, so another feature's menu is left alone.
	/// </summary>
	void CloseMenu() { if (Ui.Owner == "race") Ui.Owner = null; menu.Clear(); }

        void Challenge(int betAmount)
	{
            // Checks are repeated because the car, the money or the rival may have changed while
            // the menu was open.
            Ped pl = Player.Character;
            if (!InCar(pl)) return;
            if (Player.Money < betAmount) { Ui.Msg("Not enough money."); return; }

            Vehicle v = FindRival(pl);
            if (v == null) { Ui.Msg("The driver drove off."); return; }
            Ped d = DriverOf(v);
            if (d == null) { Ui.Msg("Nobody is driving that car."); return; }

            // 40% refuse.
            if (rng.NextDouble() < 0.40) { Ui.Msg("\"Get lost.\"  The driver rejected the race."); return; }

            // Finish point in the same borough, 500-1100 m away.
            zone = Boroughs.NameOf(pl.Position);
            // Up to 25 tries for a road spot 500 to 1100 units out, kept only if it is at least
            // 350 units away on the flat and has the same borough name as the player's spot. If
            // none is found the race is called off before any money is taken.
            Vector3 target = pl.Position;
            bool got = false;
            for (int i = 0; i < 25 && !got; i++)
            {
                Vector3 q = Util.RoadSpot(pl.Position, rng, 500f, 1100f);
                if (Ui.Dist2D(q, pl.Position) < 350f) continue;
                if (Boroughs.NameOf(q) != zone) continue;
                target = q; got = true;
            }
            if (!got) { Ui.Msg("The driver accepted, but there is no finish point in " + zone + " - try elsewhere."); return; }

            // The stake leaves through Bus.SpendBlack only after every refusal path has passed, so
            // a declined challenge costs nothing.
            Bus.SpendBlack(Player, betAmount);
            bet = betAmount;
            dest = target;
            rival = v;
            rivalDriver = d;

            // Mission characters: real cars and drivers, never despawned here.
            try { v.isRequiredForMission = true; d.BecomeMissionCharacter(); }
            catch { }
            // End removes this entry through Bus.RemoveSpecial.
            Bus.AddSpecial(d);

            // Drops any leftover finish blip before a new one is made.
            Util.DropBlip(ref destBlip);
            try
            {
                destBlip = Blip.AddBlip(dest);
                if (destBlip != null) { destBlip.Color = (BlipColor)8; Util.NameBlip(destBlip, "Race finish"); }
		}
            catch { }
            try { rivalBlip = v.AttachBlip(); rivalBlip.Color = (BlipColor)9; Util.NameBlip(rivalBlip, "Rival racer"); }
            catch { }

            int now = Environment.TickCount;
            // If now is 100000, the race starts at 105000 and times out at 405000, five minutes
            // after GO.
            startAt = now + 5000;        // countdown
            endAt = startAt + 300000;    // 5:00 to finish after the start
            // Starting at 6 guarantees the first computed digit (5) differs and gets shown.
            lastCount = 6;
            started = false;
		copSawRace = false;
            active = true;
            // Clears the driver's current task so they wait out the countdown until DriveTo at GO.
            try { d.Task.ClearAll(); }
            catch { }
            Ui.Msg("The driver accepted! Race to the green blip in " + zone + ".");
        }

	void End(bool win, string msg)
	{
		// The stake was already taken, so a 500 bet credits 1000 here, a net gain of 500; a loss
		// credits nothing.
		if (win) Player.Money += bet * 2;
		active = false; started = false;
		Util.DropBlip(ref destBlip); Util.DropBlip(ref rivalBlip);
		// The driver and car are released only after the blips are gone, and the fields are nulled
		// so no later tick touches them.
		Bus.RemoveSpecial(rivalDriver);
		if (Compat.Ok(rivalDriver)) { try { rivalDriver.Task.ClearAll(); rivalDriver.NoLongerNeeded(); } catch { } }
		if (Compat.Ok(rival)) { try { rival.isRequiredForMission = false; rival.NoLongerNeeded(); } catch { } }
		rival = null; rivalDriver = null;
		Ui.Msg(msg);
        }

        void OnTick(object sender, EventArgs e)
	{
            Crumb.Set("T:Racing");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;

                bool dead = Compat.Dead(pl);
                // Fires only on the tick the player goes from alive to dead; it closes the menu
                // and forfeits any race.
                if (dead && !wasDead)
                {
                    CloseMenu();
                    if (active) End(false, "You crashed out of the race.");
                }
                wasDead = dead;
                // Dead players and idle ticks stop here, before any race logic.
                if (dead || !active) return;

                int now = Environment.TickCount;

                // The rival driver died or their car went: you win by default.
                if (!Compat.Ok(rival) || !Compat.Ok(rivalDriver) || Compat.Dead(rivalDriver))
                {
                    // This check comes before the countdown test, so losing the rival even during
                    // the countdown is a win.
                    End(true, "The other driver is out. You win by default: +$" + (bet * 2));
                    return;
                }

                // Pre-race countdown: 5, 4, 3, 2, 1, GO.
                if (!started)
                {
                    // Ceiling division: 4200 ms left gives 5, 3001 gives 4, and 0 or less gives 0,
                    // which is never shown.
                    int secs = (startAt - now + 999) / 1000;
                    if (secs != lastCount && secs > 0 && secs <= 5)
                    {
                        lastCount = secs;
                        Game.DisplayText(secs.ToString(), 900);
                    }
                    if (now >= startAt)
                    {
                        // started flips once, so DriveTo is issued a single time; the drive value
                        // is 55 plus up to FinishRadius, from 55 to 75.
                        started = true;
                        Game.DisplayText("GO!", 1500);
                        // Send the rival to the finish - leave them alone after this,
                        // or it becomes a forced follow.
                        try { rivalDriver.Task.DriveTo(rival, dest, 55f + (float)rng.NextDouble() * FinishRadius, false, false); }
                        catch { }
                    }
                    // During the countdown there is no cop check, no finish check and no timeout.
                    return;
                }

		// copSawRace limits this to one heat raise of 1 per race.
		if (!copSawRace && Util.CopSees(pl, 45f)) { copSawRace = true; Bus.RaiseHeat(Player, 1, "A cop saw the street race!"); }


                // You reached the finish on your own.
                if (InCar(pl) && Ui.Dist2D(pl.Position, dest) < FinishRadius)
                {
                    // The player is tested before the rival, so if both are inside the radius on
                    // the same tick the player wins; the player must be in a car.
                    End(true, "You won the race! +$" + (bet * 2));
                    return;
                }
                // They got there first: you lose your bet.
                if (Ui.Dist2D(rival.Position, dest) < FinishRadius)
                {
                    // Uses the rival car's position, not the driver's.
                    End(false, "You lost the race and your bet.");
                    return;
                }
                // Both ignored the timer.
                if (now > endAt)
                    End(false, "Nobody finished in time. The bet is lost.");
            }
            catch (Exception x) { LogOnce(x.ToString()); }
        }

        void OnKeyDown(object sender, KeyEventArgs e)
	{
            try
            {
                Keys k = Ui.Pad(e.Key);

                // While the menu is open every key is consumed here, so F12 closes the menu
                // instead of starting or abandoning.
                if (Ui.Owner == "race")
                {
                    MenuAct a = menu.Key(k);
                    // The selection is clamped to 0..2, and the menu is closed before Challenge so
                    // Ui.Owner is free again; the local bet shadows the field.
                    if (a == MenuAct.Confirm) { int bet = Bets[Math.Max(0, Math.Min(Bets.Length - 1, menu.SelectedId))]; CloseMenu(); Challenge(bet); }
                    else if (a == MenuAct.Close || k == KeyMenu) CloseMenu();
                    return;
                }

                // Abandoning keeps the stake gone; with no race, F12 goes on to OpenMenu's own
                // checks.
                if (k == KeyMenu) { if (active) End(false, "Race abandoned. Your bet is gone."); else OpenMenu(); }
            }
            catch (Exception x) { LogOnce(x.ToString()); }
        }

        void OnDraw(object sender, GraphicsEventArgs e)
	{
            Crumb.Set("D:Racing");
            try
            {
                // The menu is drawn whether or not a race is running.
                if (Ui.Owner == "race") menu.Draw(e);

                if (!active) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                List<string> lines = new List<string>();
                // Distances are flat and truncated to whole units.
                lines.Add(started
                    ? "RACE in " + zone + ":  finish " + (int)Ui.Dist2D(pl.Position, dest) + " m away"
                    : "RACE  get ready...");
                if (Compat.Ok(rival)) lines.Add("  rival: " + (int)Ui.Dist2D(rival.Position, dest) + " m from the finish");
                lines.Add("(F12 abandons the race)");
                Ui.Right(e, 10, lines);
            }
            catch { }
        }

        /// <summary>
        /// Only repeats of the immediately previous message are suppressed; two alternating errors
        /// are both logged every time.
        /// </summary>
        void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Racing.log", s); }
    }
}
