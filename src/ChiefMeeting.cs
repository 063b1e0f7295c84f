/*
 * Runs a police-chief meeting that the player pays to cut heat. Another script sets
 * Meeting.Request, which OnTick consumes by calling Arrange: it picks a spot, marks it with a
 * centre blip and a 16-blip ring, and starts a 10-minute timer. When the player comes within 170
 * m, the chief and up to two guards spawn; the E key or the phone menu's Bus.ChiefBribe callback
 * handles payment. Once Meeting.Bribed turns true, or on timeout, wanted stars, damage or a kill,
 * Finish marks the static Meeting state done, and Cleanup releases everything 20 seconds later.
 */
using GTA;
using System;
using System.Collections.Generic;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    public class ChiefMeeting : Script
    {
        /// <summary>
        /// One blip colour index, cast to BlipColor, for the centre blip, the ring and the chief's
        /// blip.
        /// </summary>
        const int MeetingBlipColor = 8;

        private readonly Random rng = new Random();
        /// <summary>
        /// Guards spawned with the chief; this script owns them and releases them in Cleanup.
        /// </summary>
        private readonly List<Ped> guards = new List<Ped>();
        /// <summary>
        /// The ring of small blips around the meeting spot, deleted in Finish or Cleanup.
        /// </summary>
        private readonly List<Blip> ring = new List<Blip>();

        static readonly string[] ChiefModels = { "M_M_FATCOP_01", "M_M_FEDCO" };
        static readonly string[] SecurityModels = { "M_M_SECURITYMAN", "M_Y_BOUNCER_01", "M_Y_BOUNCER_02", "M_M_ENFORCER" };

        /// <summary>
        /// Earliest tick time for the next chief spawn attempt, so attempts are spaced at least 3
        /// seconds apart.
        /// </summary>
        int nextChiefSpawn;
        Blip spotBlip, chiefBlip;
        /// <summary>
        /// expireAt is the meeting deadline, 10 minutes after Arrange; endAt is when Cleanup runs,
        /// 20 seconds after Finish.
        /// </summary>
        int expireAt, endAt;
        /// <summary>
        /// Last tick's death state, so Cleanup runs once when the player dies rather than on every
        /// tick while dead.
        /// </summary>
        bool wasDead;
        string lastErr;

        /// <summary>
        /// Sets Meeting.ScriptLoaded so other scripts can see this one is running, and ticks every
        /// 300 ms.
        /// </summary>
        public ChiefMeeting()
        {
            Boot.Enter("ChiefMeeting");
            Meeting.ScriptLoaded = true;
            Interval = 300;
            Tick += OnTick;
            KeyDown += OnKey;
            PerFrameDrawing += OnDraw;
            Boot.Done("ChiefMeeting");
        }

        // The meeting spot: a point 120-450 m away from the player, or a road spot if none is found.
        Vector3 PickSpot(Ped pl)
        {
            var spots = Util.PickSpots(pl.Position, rng, 1, 120f, 450f, true);
            if (spots.Count > 0) return spots[0];
            return Util.RoadSpot(pl.Position, rng, 150f, 300f);
        }

        /// <summary>
        /// Returns null only if the blip itself can't be made; a failed colour or scale change
        /// still returns the blip.
        /// </summary>
        Blip MakeBlip(Vector3 pos, float scale, string name)
        {
            Blip b = null;
            try { b = Blip.AddBlip(pos); } catch { }
            if (b == null) return null;
            try { b.Color = (BlipColor)MeetingBlipColor; b.Scale = scale; } catch { }
            if (name != null) Util.NameBlip(b, name);
            return b;
        }

        /// <summary>
        /// The checks run in order: wanted stars, an unfinished meeting, then total heat under 1;
        /// each failure only shows a message.
        /// </summary>
        void Arrange(Ped pl, int isl)
        {
            if (Player.WantedLevel > 0)
            {
                Ui.Msg("Lose the cops first - the chief won't set up a meeting with a wanted man."); return;
            }
            // A meeting that is Done but still waiting for Cleanup doesn't block a new one; the
            // Cleanup below tears it down first.
            if (Meeting.Active && !Meeting.Done)
            {
                Ui.Msg("A meeting is already set up - go to the green marker (" + (int)Ui.Dist2D(pl.Position, Meeting.Pos) + " m away).");
                return;
            }
            float heat = Raids.TotalHeat();
            if (heat < 1f)
            {
                Ui.Msg("There is no heat anywhere. The chief has nothing to bury."); return;
            }
            Cleanup();  // and make sure nothing else is alive

            Meeting.Pos = PickSpot(pl);
            Meeting.Island = Boroughs.Island(Meeting.Pos);
            Meeting.Active = true; Meeting.Done = false; Meeting.Bribed = false;
            // Reset so the kill reward can fire again for this meeting.
            chiefKilled = false;
            // 600000 ms is the 10 minutes promised in the phone text.
            expireAt = Environment.TickCount + 600000;

            spotBlip = MakeBlip(Meeting.Pos, 1.6f, "Police chief - meeting");
            if (spotBlip != null) try { spotBlip.RouteActive = true; } catch { }
            int ringBlips = 0;
            // Sixteen blips 40 m from the centre, 22.5 degrees apart; for k = 4 the angle is pi/2,
            // so that blip sits at (X, Y + 40).
            for (int k = 0; k < 16; k++)
            {
                double a = k * Math.PI * 2.0 / 16;
                var b = MakeBlip(new Vector3(Meeting.Pos.X + (float)Math.Cos(a) * 40f,
                    Meeting.Pos.Y + (float)Math.Sin(a) * 40f, Meeting.Pos.Z), 0.45f, null);
                if (b != null) { ring.Add(b); ringBlips++; }
            }
            int d = (int)Ui.Dist2D(pl.Position, Meeting.Pos);
            Util.Trace("chief: meeting at " + (int)Meeting.Pos.X + "," + (int)Meeting.Pos.Y + " " + d +
                       " m away, center blip " + (spotBlip != null) + ", ring " + ringBlips + "/16");
            // Only when every blip failed is the spot moved to pavement 35-55 m from the player,
            // and d is updated so the text gives the new distance.
            if (spotBlip == null && ringBlips == 0)
            {
                // A meeting nobody can find is not a meeting: put it next to the player.
                Meeting.Pos = Compat.Pavement(Ui.Around(pl.Position, rng, 35f, 55f));
                d = (int)Ui.Dist2D(pl.Position, Meeting.Pos);
                Util.Trace("chief: no blips could be made, meeting moved next to the player");
            }
            Phone.Send("CHIEF", "THE POLICE CHIEF WILL SEE YOU " + d + " M AWAY AT THE GREEN BLIP (GPS ROUTE ON, 10 MIN). ONLY " +
                                    "HE AND HIS TWO MEN LEAVE YOU ALONE - THE POLICE DO NOT, SO COME CLEAN, " +
                                    "NO STARS. BRING $" + Raids.ChiefCost(isl) + ". PAY IN THE PHONE MENU (F10) " +
                                    "NEXT TO HIM.");
        }

        /// <summary>
        /// If the chief can't be spawned, no guards spawn either; each guard that fails to spawn is
        /// skipped, so there are zero to two.
        /// </summary>
        void SpawnChief()
        {
            var ch = Compat.Spawn(ChiefModels, Compat.Pavement(Meeting.Pos), rng);
            if (ch == null) return;
            Meeting.Chief = ch; Compat.Stand(ch);
            // Registered with Bus as special and non-cop peds; Cleanup removes both registrations.
            Bus.AddSpecial(ch); Bus.AddNonCop(ch);
            try
            {
                // If AttachBlip throws, the rest of the blip setup is skipped and the chief stays
                // unmarked.
                chiefBlip = ch.AttachBlip();
                chiefBlip.Color = (BlipColor)MeetingBlipColor; chiefBlip.Scale = 1.2f;
                Util.NameBlip(chiefBlip, "Police chief");
            }
            catch { }
            Util.Trace("chief: the chief is at the meeting spot");

            for (int n = 0; n < 2; n++)
            {
                var g = Compat.Spawn(SecurityModels, Ui.Around(Meeting.Pos, rng, 2f, 4f), rng);
                if (g == null) continue;
                Compat.Stand(g); Bus.AddSpecial(g); Bus.AddNonCop(g);
                guards.Add(g);
            }
        }

        /// <summary>
        /// Set once the player kills the chief; it stops the kill reward from repeating and
        /// silences BreakTruce's 'hurt' message.
        /// </summary>
        bool chiefKilled;
        // Strike the truce: called when the player attacks the chief or his men.
        void BreakTruce(Ped pl)
        {
            if (!chiefKilled) Phone.Send("CHIEF", "YOU HURT THE CHIEF'S PEOPLE. HE IS GONE AND HIS MEN ARE AFTER YOU.");
            if (Compat.Ok(Meeting.Chief)) Util.Flee(Meeting.Chief, pl);
            foreach (var g in guards) if (Compat.Ok(g)) Util.Fight(g, pl);
            Finish(false);
        }

        /// <summary>
        /// Sets Done and starts the 20-second wait before Cleanup; it removes the spot and ring
        /// blips but leaves the chief, his blip and the guards. On success the chief walks 60-120 m
        /// away.
        /// </summary>
        void Finish(bool success)
        {
            Meeting.Done = true;
            endAt = Environment.TickCount + 20000;
            Util.DropBlip(ref spotBlip);
            foreach (var b in ring) { try { b.Delete(); } catch { } }
            ring.Clear();
            if (success && Compat.Ok(Meeting.Chief))
                try { Meeting.Chief.Task.GoTo(Compat.Pavement(Ui.Around(Meeting.Pos, rng, 60f, 120f))); } catch { }
        }

        /// <summary>
        /// Removes the Bus registrations even for peds that are no longer valid, and releases only
        /// valid ones. It then resets Meeting so a new request can be arranged.
        /// </summary>
        void Cleanup()
        {
            Util.DropBlip(ref spotBlip);
            Util.DropBlip(ref chiefBlip);
            foreach (var b in ring) { try { b.Delete(); } catch { } }
            ring.Clear();
            Bus.RemoveSpecial(Meeting.Chief);
            Bus.RemoveNonCop(Meeting.Chief);
            if (Compat.Ok(Meeting.Chief)) { try { Meeting.Chief.NoLongerNeeded(); } catch { } }
            foreach (var g in guards)
            {
                Bus.RemoveSpecial(g); Bus.RemoveNonCop(g);
                if (Compat.Ok(g)) { try { g.NoLongerNeeded(); } catch { } }
            }
            guards.Clear();
            Meeting.Chief = null; Meeting.Active = false; Meeting.Done = false;
        }

        /// <summary>
        /// Order per tick: death handling, a pending request, the Done wait, timeout, bribe, chief
        /// spawn, wanted check, kill check, then damage.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:ChiefMeeting");
            try
            {
                var pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int ms = Environment.TickCount;
                bool dead = Compat.Dead(pl);
                // The pending request is dropped as well, so a request made just before death
                // doesn't arrange a meeting after respawn.
                if (dead && !wasDead) { Cleanup(); Meeting.Request = false; }
                wasDead = dead;
                if (dead) return;

                if (Meeting.Request) { Meeting.Request = false; Arrange(pl, Meeting.RequestIsland); }

                if (!Meeting.Active) return;

                // While Done, nothing below runs; the tick only waits for endAt and then calls
                // Cleanup.
                if (Meeting.Done) { if (ms >= endAt) Cleanup(); return; }

                if (ms > expireAt)
                {
                    Phone.Send("CHIEF", "THE CHIEF GOT TIRED OF WAITING AND LEFT. ARRANGE A NEW MEETING (F10).");
                    Finish(false); return;
                }
                // Checked before the chief spawn and the damage checks, so a payment ends the
                // meeting peacefully on the next tick.
                if (Meeting.Bribed)
                {
                    Phone.Send("CHIEF", "A PLEASURE DOING BUSINESS. THE CHIEF LEAVES.");
                    Finish(true); return;
                }

                // The chief shows up once the player is near
                if ((Meeting.Chief == null || !Compat.Ok(Meeting.Chief)) &&
                    Ui.Dist2D(pl.Position, Meeting.Pos) < 170f && ms >= nextChiefSpawn)
                {
                    // The timer is set before the attempt, so a failed spawn is retried 3 seconds
                    // later while the player stays within 170 m.
                    nextChiefSpawn = ms + 3000;
                    Meeting.Chief = null;
                    SpawnChief();
                }

                // Cops showed up anyway: the protection is over
                if (Player.WantedLevel > 0 && Meeting.Chief != null && Ui.Dist2D(pl.Position, Meeting.Pos) <= 65f)
                {
                    Phone.Send("CHIEF", "COPS ON YOUR TAIL! THE CHIEF AND HIS MEN LEFT. LOSE THE POLICE, THEN " +
                                            "ARRANGE A NEW MEETING AT A NEW SPOT (F10).");
                    if (Compat.Ok(Meeting.Chief)) Util.Flee(Meeting.Chief, pl);
                    foreach (var g in guards) if (Compat.Ok(g)) Util.Flee(g, pl);
                    Finish(false); return;
                }

                // Attacked the chief or his crew: the truce is dead
                if (Compat.Ok(Meeting.Chief) && Compat.Dead(Meeting.Chief) && Compat.DamagedBy(Meeting.Chief, pl) && !chiefKilled)
                {
                    chiefKilled = true;
                    Bus.PriceBoostUntil = Raids.GameMinutes + 1440L;
                    Raids.AddHeat(pl.Position, 30f);
                    Phone.Send("CHIEF", "YOU KILLED THE POLICE CHIEF. THE DEALERS ARE CELEBRATING: YOU SELL " +
                                            "FOR 35% MORE FOR A GAME DAY. THE " +
                                            "POLICE WILL NOT FORGET: HEAT UP.");
                    Util.Trace("chief: killed by the player");
                    Rep.StyleAdd(-15, "killed the chief");
                }
                // Any damage the player did to the chief or to a living guard ends the meeting
                // through BreakTruce; Done then stops this check from running again.
                bool gunplay = Compat.Ok(Meeting.Chief) && Compat.DamagedBy(Meeting.Chief, pl);
                foreach (var g in guards) if (Compat.Ok(g) && Compat.DamagedBy(g, pl)) gunplay = true;
                if (gunplay) BreakTruce(pl);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// E works only while a meeting is pending and unpaid, no UI owns input, and the player is
        /// near the chief and facing him within 70.
        /// </summary>
        void OnKey(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key != Keys.E || Ui.Owner != null || !Meeting.Active || Meeting.Done || Meeting.Bribed) return;
                var pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                if (!Meeting.NearChief(pl) || !Util.Facing(pl, Meeting.Chief.Position, 70f)) return;

                // When payment can't go through (stars, no heat, or too little clean money),
                // Bus.ChiefBribe is still called, and only the handover animation and trace are
                // skipped.
                if (Player.WantedLevel > 0 || Raids.TotalHeat() < 1f || Bus.Clean(Player) < Raids.ChiefCost(Meeting.Island))
                {
                    if (Bus.ChiefBribe != null) Bus.ChiefBribe();
                    return;
                }
                Anim.Deal(pl, false);
                Util.Trace("chief: E handover");
                if (Bus.ChiefBribe != null) Bus.ChiefBribe();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Draws the meeting panel each frame while a meeting is pending.
        /// </summary>
        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:ChiefMeeting");
            try
            {
                if (!Meeting.Active || Meeting.Done) return;
                var pl = Player.Character; if (!Compat.Ok(pl)) return;
                // Seconds left, clamped at 0; 125 seconds shows as 2:05.
                int left = Math.Max(0, (expireAt - Environment.TickCount) / 1000);
                var lines = new List<string>();
                lines.Add("POLICE CHIEF MEETING");
                lines.Add((int)Ui.Dist2D(pl.Position, Meeting.Pos) + " m   " + (left / 60) + ":" + (left % 60).ToString("00") +
                          "   (green blip, GPS on)");
                // The hint depends on whether the chief has spawned yet.
                if (Meeting.InZone(pl)) lines.Add(Meeting.Chief != null ? "Face the chief and press E to hand over the money (clean money only)" : "Wait a moment - he is arriving");
                Ui.Right(e, 6, lines);
            }
            catch { }
        }

        /// <summary>
        /// Writes an error only when it differs from the last one logged, so an exception repeating
        /// every tick is logged once.
        /// </summary>
        void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Chief.log", s); }
    }
}
