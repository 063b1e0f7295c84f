using System;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Region wall: areas (boroughs and bridge islands) open after a quiet crossing and close again
    // when the player picks up heat there that they did not earn themselves.
    public class Unlock : Script
    {
        private int graceUntil, nextBorder;
        private int prevWanted;                   // wanted level seen on the previous tick
        private int clearUntil;
        private int probeUntil, probeArea = -1;   // escape probe after a border crossing (see OnTick)
        private int lastIsland;                   // bridge island the player is on now
        private int probeIsland;                  // same probe, for a bridge crossing
        private int nextIslandCheck;
        private int lastArea = int.MinValue;      // borough the player stood in last tick
        private string lastErr;

        public Unlock()
        {
            Boot.Enter("Unlock");
            Interval = 400;
            Tick += OnTick;
            Boot.Done("Unlock");
        }

        private bool NearBorder(Ped pl, int area)
        {
            for (int r = 1; r <= 2; r++)
                for (int a = 0; a < 8; a++)
                {
                    double ang = a * Math.PI / 4.0;
                    float d = 110f * r;
                    Vector3 p = new Vector3(pl.Position.X + (float)Math.Cos(ang) * d, pl.Position.Y + (float)Math.Sin(ang) * d, pl.Position.Z);
                    int b = Boroughs.AreaOf(p);
                    if (b >= 0 && b != area) return true;
                }
            return false;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Unlock");
            try
            {
                Ped pl = Player.Character;
                // While dead or invalid, the previous wanted level is reset. Otherwise heat from
                // the last life could look like a fresh jump after respawn.
                if (!Compat.Ok(pl) || Compat.Dead(pl)) { prevWanted = 0; return; }   // fresh life, fresh slate
                // While paused, the wanted level is still followed, so the jump check does not
                // fire on heat gained during the pause.
                if (Director.Paused) { prevWanted = Player.WantedLevel; return; }    // paused: just track the heat
                int now = Environment.TickCount;
                int a = Boroughs.AreaOf(pl.Position);

                // A tick with no known borough (a < 0) neither counts as a crossing nor updates
                // lastArea. Crossing via unmapped ground compares against the last known borough.
                bool crossed = lastArea != int.MinValue && a >= 0 && a != lastArea;
                if (crossed) graceUntil = now + 20000;
                // On the very first read, the borough the player starts in is opened, so they are
                // never walled in at load.
                if (a >= 0) { Areas.Current = a; if (lastArea == int.MinValue && !Areas.IsOpen(a)) Areas.Set(a, true); }
                if (crossed)
                {
                    // ESCAPE PROBE: after a quiet crossing, watch the new borough for a few seconds;
                    // if no star shows up in that window, the borough gets opened.
                    probeArea = -1;
                    // The probe only starts on a quiet crossing: no stars last tick, no own heat
                    // for 8 s, and not shooting.
                    if (prevWanted == 0 && now - Bus.LastOwnHeat > 8000 && !Bus.Shooting()) { probeArea = a; probeUntil = now + 5000; }
                }
                else if (probeArea >= 0 && a != probeArea) probeArea = -1;   // stepped into a third borough too quick: that pass opens nothing
                if (a >= 0) lastArea = a;

                // BRIDGE READ: the island the player stands on is tracked like a borough; islands 3 and up
                // can be walled.
                if (now >= nextIslandCheck)
                {
                    nextIslandCheck = now + 1000;
                    int isl = Boroughs.Island(pl.Position);
                    if (isl > 0)
                    {
                        Areas.CurrentIsland = isl;
                        // lastIsland is 0 only before the first positive read. Island values of 0
                        // or below are ignored and never reset it.
                        if (lastIsland == 0)
                        {
                            // first read: this island is open because you're standing on it
                            if (isl >= 3) Areas.SetIsland(isl, true);
                        }
                        else if (isl != lastIsland)
                        {
                            graceUntil = now + 20000;     // a bridge crossing is a crossing, same grace
                            probeIsland = 0;
                            // This uses the live wanted level, unlike the borough probe, which
                            // uses the previous tick's. The island probe shares probeUntil with
                            // the borough probe, so a later crossing resets both timers.
                            if (isl >= 3 && Player.WantedLevel == 0 && now - Bus.LastOwnHeat > 8000 && !Bus.Shooting())
                            { probeIsland = isl; probeUntil = now + 6000; }
                        }
                        lastIsland = isl;
                    }
                }

                // HEAT HOLD: a fresh star the player did not earn closes the area they're standing in and
                // the star is given back. Bus.LastOwnHeat is stamped on heat the player earned.
                int wanted = Player.WantedLevel;
                // Heat counts as the player's own within 8 s of a stamp or while shooting. Such
                // heat never closes an area.
                bool ownHeat = now - Bus.LastOwnHeat < 8000 || Bus.Shooting();
                int isNow = Boroughs.Island(pl.Position);
                // A jump from at most 1 star straight to 4 or more, not earned by the player,
                // closes the area anywhere. The smaller check below applies only within 20 s of a
                // crossing.
                if (wanted >= 4 && prevWanted <= 1 && !ownHeat)
                {
                    if (a >= 0) { Areas.Set(a, false); probeArea = -1; }
                    if (isNow >= 3) { Areas.SetIsland(isNow, false); probeIsland = 0; }
                    Player.WantedLevel = prevWanted;          // give the star back
                    wanted = prevWanted;
                    clearUntil = now + 25000;                 // keep cops cleared until then
                }
                else if (now < graceUntil && wanted > prevWanted && wanted >= 3 && !ownHeat)
                {
                    if (a >= 0) { Areas.Set(a, false); probeArea = -1; }
                    if (isNow >= 3) { Areas.SetIsland(isNow, false); probeIsland = 0; }
                    Player.WantedLevel = prevWanted;
                    wanted = prevWanted;
                    clearUntil = now + 15000;                 // entry grace: give the star back as well
                }
                // This is stored after any star give-back, so the restored level is the baseline
                // for the next tick.
                prevWanted = wanted;
                if (probeIsland >= 3 && now >= probeUntil && lastIsland == probeIsland && wanted == 0)
                { Areas.SetIsland(probeIsland, true); probeIsland = 0; }   // clean: opened now
                // The probe opens the area only if the player is still in it when the window ends
                // with zero stars. Leaving before then cancels it, as handled above.
                if (probeArea >= 0 && now >= probeUntil && a == probeArea && wanted == 0)
                { Areas.Set(a, true); probeArea = -1; }   // clean: opened now

                if (now >= nextBorder)
                {
                    nextBorder = now + 1200;
                    bool deny = now < clearUntil;
                    if (!deny && wanted == 0 && a >= 0 && NearBorder(pl, a)) deny = true;
                    // The radius is 220 during the post-closure hold and 100 for the routine clear
                    // near a border at zero stars.
                    if (deny) Function.Call("CLEAR_AREA_OF_COPS", pl.Position.X, pl.Position.Y, pl.Position.Z, (now < clearUntil) ? 220f : 100f);
                }
            }
            catch (Exception ex) { if (ex.Message != lastErr) { lastErr = ex.Message; Ui.Log("GTA4Unlock.log", ex.ToString()); } }
        }
    }
}
