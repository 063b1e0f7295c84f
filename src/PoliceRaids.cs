/*
 * Runs police raids on gang turfs. Once a minute every turf from Bus.OwnedTurfs gains heat. Every
 * five seconds the hottest eligible zone near the player may be scheduled, and after a two-minute
 * warning StartRaid freezes it; TickRaid spawns two agent teams once the player is within 480.
 * pendingZone marks the warning phase and activeZone the fight phase, and the code's own
 * transitions never set both. EndRaid, player death and a director pause tear the state down. A
 * broken raid hands its surviving agents to the retreat lists, which OnTick keeps driving after
 * the raid is gone.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Heat builds every minute in every turf the gangs own. When a zone's heat
    // reaches its threshold (Raids.ThresholdFor), SWAT and the FBI warn you by
    // phone and hit that place two minutes later. Kill the raid leader (who has
    // a map blip) or all of them and nothing happens.
    // If it succeeds, income and dealers there stay frozen for 2-3 game hours.
    // A running raid ends as soon as its zone is blocked (Raids.Blocked).
    public class PoliceRaids : Script
    {
        // Retreat: after a broken raid the surviving agents get back into their
        // cars (or walk) and drive away.
        private int rtStart;
        /// <summary>
        /// rtStart (above) and rtNext are Environment.TickCount stamps: the retreat's 15, 25 and 90
        /// second limits count from rtStart, and rtNext throttles TickRetreat to one pass every
        /// 2000 ms.
        /// </summary>
        private int rtNext;
        /// <summary>
        /// Escape point taken once per retreat on its first TickRetreat pass, from Util.RoadSpot
        /// around the player with bounds 350 and 500; rtHasAway marks it as set and StartRetreat
        /// clears it.
        /// </summary>
        private Vector3 rtAway;
        private bool rtHasAway;
        private const float ZoneRadius = 250f; // radius of the zone ring on the map
        /// <summary>
        /// Green routed blip at safePos, made only for owned zones during the warning phase;
        /// DropZoneMarks removes it together with the zone ring.
        /// </summary>
        private Blip safeBlip;
        private Vector3 safePos;
        /// <summary>
        /// Tick before which CheckTriggers schedules no raid in any zone; EndRaid sets it. It
        /// starts at zero, so the first check is not held back.
        /// </summary>
        private int nextAnyRaid;
        /// <summary>
        /// Men sent through Bus.RaidDefend while a raid is pending, summed across calls; StartRaid
        /// uses the total for its cover roll and then resets it to zero.
        /// </summary>
        private int raidDefenders;
        /// <summary>
        /// False when Bus.TurfGang is missing or returns -2 for the pending zone; it gates the
        /// warning, the safe point and the evacuation penalty.
        /// </summary>
        private bool ownedZone;
        /// <summary>
        /// Set in StartRaid when an owned zone went unwarned and the defenders did not cover;
        /// EndRaid then asks Bus.RaidConsequence for the penalty text.
        /// </summary>
        private bool failedEvac;
        /// <summary>
        /// Set in TickRaid when the leader is dead or no agents remain; EndRaid reads it to lift
        /// the freeze and to start the retreat.
        /// </summary>
        private bool broken;
        private bool warned;
        /// <summary>
        /// NearWarnSpot also needs this blip to be non-null, so dropping it turns the free E
        /// warning off as well.
        /// </summary>
        private Blip warnBlip;
        private Vector3 warnPos;
        /// <summary>
        /// Only one of these is set at a time: CheckTriggers fills pendingZone, and StartRaid moves
        /// it to activeZone.
        /// </summary>
        private string pendingZone, activeZone;
        /// <summary>
        /// Kept after the warning phase, because StartRaid copies it into activeCenter.
        /// </summary>
        private Vector3 pendingPos;
        private Vector3 activeCenter;
        private int pendingAt;
        /// <summary>
        /// Tick stamps that throttle the minute heat step, the 3 s agent orders and the 5 s trigger
        /// check.
        /// </summary>
        private int nextMinute, nextDirect, nextTrigger;
        /// <summary>
        /// False until the player first comes within 480 of the raid centre; the break check and
        /// agent orders wait for it.
        /// </summary>
        private bool teamsSpawned;
        /// <summary>
        /// Previous tick's death state, so the death teardown runs once per death and not on every
        /// dead tick.
        /// </summary>
        private bool wasDead;
        private int nextRelocate;
        /// <summary>
        /// The ped whose death breaks the raid; it stays null when the first FBI agent failed to
        /// spawn.
        /// </summary>
        private Ped leader;
        private Blip leaderBlip;
        private string lastErr;
        /// <summary>
        /// Removes the warning-phase map marks. Each delete failure is swallowed, so one stale blip
        /// does not stop the others from being removed.
        /// </summary>
        private void DropZoneMarks()
        {
            foreach (Blip b in zoneRing) { try { b.Delete(); } catch { } }
            zoneRing.Clear();
            Util.DropBlip(ref safeBlip);
        }

        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Agents of the current raid. TickRaid prunes dead or invalid ones, and an empty list
        /// breaks the raid.
        /// </summary>
        private readonly List<Ped> agents = new List<Ped>();
        private readonly List<Vehicle> cars = new List<Vehicle>();
        // Set at team spawn, parallel lists: every agent and the car he came in,
        // kept for the retreat.
        private readonly List<Ped> allAgents = new List<Ped>();
        /// <summary>
        /// Entries can be null when SpawnCar failed, and they are still added so the index pairing
        /// with allAgents holds.
        /// </summary>
        private readonly List<Vehicle> allAgentCar = new List<Vehicle>();
        /// <summary>
        /// Retreat copies of the surviving allAgents/allAgentCar pairs, in the same index order;
        /// while rtPeds is non-empty, OnTick keeps calling TickRetreat.
        /// </summary>
        private readonly List<Ped> rtPeds = new List<Ped>();
        private readonly List<Vehicle> rtCars = new List<Vehicle>();
        /// <summary>
        /// Cars whose occupants were already ordered out near the centre; straggler moves skip
        /// them, so an emptied car is not teleported.
        /// </summary>
        private readonly List<Vehicle> unloaded = new List<Vehicle>();
        /// <summary>
        /// Every ped any agent was told to fight; EndRaid counts the ones now dead or failing
        /// Compat.Ok as taken.
        /// </summary>
        private readonly List<Ped> counted = new List<Ped>();
        /// <summary>
        /// The 18-blip fight ring at radius 260, separate from the 20-blip warning ring in
        /// zoneRing.
        /// </summary>
        private readonly List<Blip> ring = new List<Blip>();
        /// <summary>
        /// Tick per zone before which it cannot be scheduled again, set in StartRaid from
        /// Raids.ZoneCooldownMs.
        /// </summary>
        private readonly Dictionary<string, int> cooldown = new Dictionary<string, int>();
        private readonly List<Blip> zoneRing = new List<Blip>();
        /// <summary>
        /// SpawnCar tries these in order, and the first model that yields a valid vehicle is used.
        /// </summary>
        private static readonly string[] SwatCars = { "noose", "police2", "police" };
        private static readonly string[] FbiCars = { "fbi", "noose", "police" };
        private static readonly string[] SwatPeds = { "M_Y_SWAT" };
        private static readonly string[] FbiPeds = { "M_M_FBI" };

        /// <summary>
        /// Wires the script into the shared Bus hooks and starts a 1000 ms tick; heat is first
        /// added 60 s after load.
        /// </summary>
        public PoliceRaids ()
        {
            Boot.Enter("PoliceRaids");
            Raids.EnsureLoaded();
            // gang retaliation asks "is the hood on fire right now?"
            Bus.RaidActiveNow = () => pendingZone != null || activeZone != null;
            // Lets other scripts see living raid agents as hostiles; the list is rebuilt on every
            // call.
            Bus.HostileSources.Add(() => {
                var l = new List<Ped>();
                foreach (Ped p in agents) if (Compat.Ok(p) && !Compat.Dead(p)) l.Add(p);
                return l;
            });
            nextMinute = Environment.TickCount + 60000;
            Interval = 1000;
            Tick += OnTick;
            PerFrameDrawing += OnDraw;
            // Gives text only while an owned zone is pending, otherwise null.
            Bus.RaidDefendInfo = delegate() {
                return pendingZone != null && ownedZone ? "a police raid is coming to " + ZoneName(pendingZone) : null;
            };
            // Adds to raidDefenders instead of replacing it, so repeated sends stack; the message
            // falls back to "the zone" when nothing is pending.
            Bus.RaidDefend = delegate(int men) {
                raidDefenders += men;
                Phone.Send("RAID", men + " MEN ARE ON THEIR WAY TO " + ZoneName(pendingZone ?? "the zone").ToUpper()
                    + ". THEY CAN COVER FOR PEOPLE YOU DO NOT GET OUT - BUT GETTING THEM OUT IS STILL BETTER.");
            };
            // E next to the warn blip in your turf = free warning
            KeyDown += delegate (object s, KeyEventArgs e) {
                // Needs E, no Ui.Owner and NearWarnSpot; Warn(false) skips the money check.
                if (e.Key == System.Windows.Forms.Keys.E && Ui.Owner == null && NearWarnSpot()) Warn(false);
            };
            // F10 entry: warn your men from the phone (paid)
            Bus.RaidWarnInfo = delegate () {
                return pendingZone != null && ownedZone && !warned
                    ? "Warn my men in " + ZoneName(pendingZone) + " before the raid ($" + Raids.WarnCost + ")" : null;
            };
            // Passes on Warn's result: null on success, otherwise the reason nothing happened.
            Bus.RaidWarn = delegate () { return Warn(true); };
            Boot.Done("PoliceRaids");
        }

        /// <summary>
        /// The order inside matters. The retreat runs first, so it keeps going while the player is
        /// dead; then come the death and pause teardowns, the minute heat step, the 5 s trigger
        /// check, the switch from pending to active, and the raid tick.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
          Crumb.Set("T:PoliceRaids");
          try
          {
            Raids.TickClock();
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            int now = Environment.TickCount;
            // Retreat errors are caught here, so a failure in the retreat does not skip the rest
            // of the tick.
            if (rtPeds.Count > 0) { try { TickRetreat(pl, now); } catch (Exception ex) { LogOnce(ex.ToString()); } }
            bool dead = Compat.Dead(pl);
            // death ends everything and clears the map (it runs before the dead guard)
            if (dead && !wasDead)
            {
                // Releases the agents, drops every blip and clears both phases; the freeze in
                // Raids.Until is left as it is.
                CleanupTeams();
                DropWarn();
                pendingZone = null;
                activeZone = null;
                DropRing();
                DropZoneMarks();
                Bus.RaidFight = false;
                Director.Ended("raid");
            }
            // While the director is paused, stop the raid where it is:
            // pending raid dropped, teams deleted, the map painted back to
            // normal - and nothing progresses until un-paused.
            if (Director.Paused && (pendingZone != null || activeZone != null))
            {
                pendingZone = null;
                if (activeZone != null)
                {
                    // Unlike the death path, a pause also lifts the freeze on the active zone.
                    Raids.Until.Remove(activeZone);
                    activeZone = null;
                    DropRing();
                }
                CleanupTeams();
                DropWarn();
                Bus.RaidFight = false;
                Director.Ended("raid");
            }
            // Stored before the dead return, so the death branch fires only on the tick the player
            // dies.
            wasDead = dead;

            if (dead) return;

            // Heat and scheduling only advance while the player is alive, since the dead return
            // comes first.
            if (now >= nextMinute)
            {
                nextMinute = now + 60000;
                EveryMinute(now);
            }
            if (now >= nextTrigger)
            {
                nextTrigger = now + 5000;
                CheckTriggers(pl, now);
            }
            // Fires once the 120 s from CheckTriggers has passed; StartRaid sets activeZone, so
            // TickRaid already runs in this same tick.
            if (pendingZone != null && now >= pendingAt) StartRaid(pl, now);
            if (activeZone != null) TickRaid(pl, now);

            // close to a running raid with agents about: raid fight, no wanted level
            bool fight = activeZone != null && teamsSpawned && agents.Count > 0 && Ui.Dist2D(pl.Position, activeCenter) < 320f;
            Bus.RaidFight = fight;
            // The wanted level is cleared on each tick of the fight, so shooting agents brings no
            // police chase.
            if (fight && Player.WantedLevel > 0) Player.WantedLevel = 0;
          } catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Adds heat to each owned turf with a cap of 200, records each turf's first known position
        /// and island, drops freezes whose end in game minutes has passed, then saves. Example:
        /// with a gain of 20 and an active chief the gain becomes 15, and heat 190 becomes min(200,
        /// 205) = 200.
        /// </summary>
        private void EveryMinute(int now)
        {
            if (Bus.OwnedTurfs != null)
            {
                foreach (KeyValuePair<string, Vector3> kv in Bus.OwnedTurfs())
                {
                    // A missing key leaves h at 0, so a new turf starts from zero.
                    float h;
                    Raids.Heat.TryGetValue(kv.Key, out h);
                    float gain = Raids.HeatPerMinute;
                    // an active chief on the island slows the heat build
                    if (kv.Value.X != 0f && Raids.ChiefActive(Boroughs.Island(kv.Value))) gain *= 0.75f;
                    Raids.Heat[kv.Key] = Math.Min(200f, h + gain);
                    // Position and island are stored only once, so later changes to the turf
                    // centre are not picked up.
                    if (!Raids.HeatPos.ContainsKey(kv.Key) && kv.Value.X != 0f)
                    {
                        Raids.HeatPos[kv.Key] = kv.Value;
                        Raids.Isle[kv.Key] = Boroughs.Island(kv.Value);
                    }
                    if (!Raids.Names.ContainsKey(kv.Key)) Raids.Names[kv.Key] = Title(kv.Key);
                }
            }
            // Expired keys are gathered first, because removing from Raids.Until while enumerating
            // it would throw.
            List<string> done = new List<string>();
            foreach (KeyValuePair<string, long> kv in Raids.Until) if (Raids.GameMinutes >= kv.Value) done.Add(kv.Key);
            foreach (string k in done) Raids.Until.Remove(k);
            Raids.Save();
        }

        /// <summary>
        /// Schedules at most one zone. A candidate needs heat at or above its threshold and must
        /// not be blocked, protected or on cooldown; it also needs a known position in an open
        /// area. Candidates are sorted hottest first, only the top three are tried, and the first
        /// within two hops of the player wins. Example: with A 150, B 140, C 130 and D 120, D is
        /// never tried on this pass.
        /// </summary>
        private void CheckTriggers(Ped pl, int now)
        {
            if (pendingZone != null || activeZone != null) return;
            if (Environment.TickCount < nextAnyRaid) return;
            if (!Director.May("Raids", true)) return;
            List<KeyValuePair<string, float>> cands = new List<KeyValuePair<string, float>>();
            foreach (KeyValuePair<string, float> kv in Raids.Heat)
            {
                if (kv.Value < Raids.ThresholdFor(kv.Key) || Raids.Blocked(kv.Key)) continue;
                if (Raids.IsProtected(kv.Key)) continue;
                int cdEnd;
                if (cooldown.TryGetValue(kv.Key, out cdEnd) && now < cdEnd) continue;
                if (!Raids.HeatPos.ContainsKey(kv.Key)) continue;
                // only open areas get raided
                if (!Areas.Open(Raids.HeatPos[kv.Key])) continue;
                cands.Add(kv);
            }
            if (cands.Count == 0) return;
            // Comparing y to x gives descending order, so the hottest zone comes first.
            cands.Sort((x, y) => y.Value.CompareTo(x.Value));
            for (int i = 0; i < cands.Count && i < 3; i++)
            {
                Vector3 p = Raids.HeatPos[cands[i].Key];
                // A zone that is too far is only skipped on this pass and stays a candidate for
                // later checks.
                if (Raids.Hops(pl.Position, p) > 2) continue;
                pendingZone = cands[i].Key;
                pendingPos = p;
                pendingAt = now + 120000;
                Director.Started("raid", true);
                ownedZone = Bus.TurfGang != null && Bus.TurfGang(pendingZone) != -2;
                // the map opens with the warning, not the team
                DropZoneMarks();
                // Twenty blips 18 degrees apart at ZoneRadius; at b = 5 the angle is pi/2, which
                // puts the blip at (X, Y + 250). A failed blip is skipped, leaving a gap.
                for (int b = 0; b < 20; b++)
                {
                    double a = b * Math.PI * 2 / 20.0;
                    try { Blip m = Blip.AddBlip(new Vector3(pendingPos.X + (float)Math.Cos(a) * ZoneRadius, pendingPos.Y + (float)Math.Sin(a) * ZoneRadius, pendingPos.Z)); m.Color = BlipColor.Red; m.Scale = 0.6f; zoneRing.Add(m); } catch { }
                }
                // the safe point: on a street 450-600 away from the zone
                if (ownedZone)
                {
                    Vector3 f = Ui.Around(pendingPos, rng, 450f, 600f);
                    safePos = World.GetNextPositionOnStreet(f);
                    try { safeBlip = Blip.AddBlip(safePos); safeBlip.Color = BlipColor.Green; safeBlip.Scale = 1.4f; safeBlip.RouteActive = true; Util.NameBlip(safeBlip, "Safe point"); } catch { }
                }
                // Reset after ownedZone is known, so a previous raid's warning or outcome does not
                // carry over.
                warned = false; failedEvac = false; broken = false;
                if (ownedZone)
                {
                    warnPos = Util.SidewalkSpot(pendingPos); // in the zone itself: walking there is the point
                    try { warnBlip = Blip.AddBlip(warnPos); warnBlip.Color = BlipColor.Green; warnBlip.Scale = 1.3f; warnBlip.RouteActive = true; Util.NameBlip(warnBlip, "Warn your men (E)"); } catch { }
                    Phone.Send("INFORMANT", "SWAT AND THE FBI MOVE ON YOUR TURF " + ZoneName(pendingZone).ToUpper() + " IN 2 MINUTES. WARN YOUR MEN OR THEY GET ARRESTED: CALL THEM FROM THE PHONE (F10 > WARN MY MEN, $" + Raids.WarnCost + ") OR GO TO THE GREEN BLIP AND PRESS E (FREE). THEN NOBODY IS LEFT TO ARREST.");
                }
                else Phone.Send("INFORMANT", "SWAT AND THE FBI ARE STAGING NEAR " + ZoneName(pendingZone).ToUpper() + " - THE HEAT THERE IS TOO HIGH. THEY MOVE IN ABOUT 2 MINUTES. GET YOUR PEOPLE OUT.");
                // Ends the loop, so only one zone is scheduled per check.
                return;
            }
        }

        /// <summary>
        /// Upper-cases the first character and every character after a space and leaves the others
        /// unchanged: "east hook" becomes "East Hook".
        /// </summary>
        private static string Title(string n)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool up = true;
            foreach (char c in n) { sb.Append(up ? char.ToUpperInvariant(c) : c); up = c == ' '; }
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the name stored by EveryMinute and formats the key on the fly otherwise.
        /// </summary>
        private string ZoneName(string z)
        {
            return Raids.Names.ContainsKey(z) ? Raids.Names[z] : Title(z);
        }

        /// <summary>
        /// Turns the pending warning into an active raid. It settles the evacuation outcome,
        /// freezes the zone, cuts its heat, sets the zone cooldown, counts and saves, then draws
        /// the fight ring. pendingPos must still hold the zone position, because it becomes the
        /// raid centre.
        /// </summary>
        private void StartRaid(Ped pl, int now)
        {
            string zone = pendingZone;
            pendingZone = null;
            DropZoneMarks();
            failedEvac = ownedZone && !warned;
            // Cover chance is 20% per defender, capped at 80%: one man gives 0.2, two give 0.4,
            // and four or more give 0.8.
            if (failedEvac && raidDefenders > 0 && rng.NextDouble() < Math.Min(0.8, 0.2 * raidDefenders))
            {
                // defenders sent to the zone covered for the men
                failedEvac = false;
                Phone.Send("RAID", "YOUR " + raidDefenders + " MEN HELD THE LINE IN " + ZoneName(zone).ToUpper()
                    + ": NOBODY WAS LEFT TO BE TAKEN. NO PENALTY.");
            }
            raidDefenders = 0;
            if (ownedZone && !failedEvac) Phone.Send("RAID", "GOOD: YOUR MEN IN " + ZoneName(zone).ToUpper() + " WERE WARNED AND ARE OUT OF SIGHT. THE RAID STARTS - NO ONE LEFT TO ARREST.");
            DropWarn();
            // The upper bound of rng.Next is exclusive, so the freeze lasts 120 to 180 game
            // minutes.
            Raids.Until[zone] = Raids.GameMinutes + rng.Next(120, 181);
            // Keeps 40% of the heat, so 160 becomes 64; a zone with no entry is set to 0.
            Raids.Heat[zone] = Raids.Heat.ContainsKey(zone) ? Raids.Heat[zone] * 0.4f : 0f;
            cooldown[zone] = now + Raids.ZoneCooldownMs;
            Raids.Count++;
            Raids.Save();

            activeZone = zone;
            activeCenter = pendingPos;
            teamsSpawned = false;
            counted.Clear();
            broken = false;

            DropRing();
            // Radius 260, just outside the 250 warning ring, with blips 20 degrees apart; null or
            // failed blips are not stored.
            for (int i = 0; i < 18; i++)
            {
                double a = i * Math.PI * 2 / 18.0;
                try
                {
                    Blip b = Blip.AddBlip(new Vector3(activeCenter.X + (float)Math.Cos(a) * 260f, activeCenter.Y + (float)Math.Sin(a) * 260f, activeCenter.Z));
                    if (b != null) { b.Color = BlipColor.Red; b.Scale = 0.6f; ring.Add(b); }
                }
                catch { }
            }
            Phone.Send("RAID", "SWAT AND THE FBI ARE HITTING " + ZoneName(zone).ToUpper() + ": ONE ARMOURED SWAT VAN AND ONE FBI CAR. KILL THE LEADER (RED STAR BLIP) OR ALL OF THEM TO BREAK THE RAID - THEN NOTHING HAPPENS. OTHERWISE INCOME AND DEALERS THERE STAY FROZEN FOR 2-3 GAME HOURS.");
        }

        private void DropRing()
        {
            foreach (Blip b in ring) { try { b.Delete(); } catch { } }
            ring.Clear();
        }

        /// <summary>
        /// Failures are swallowed per model. When every model fails the result is null, and the
        /// team then spawns on foot.
        /// </summary>
        private Vehicle SpawnCar(string[] models, Vector3 pos)
        {
            foreach (string m in models)
            {
                Vehicle v = null;
                try { v = Util.MakeCar(new Model(m), pos); } catch { }
                if (Compat.Ok(v)) return v;
            }
            return null;
        }

        /// <summary>
        /// Spawns up to four agents at pos and seats them by index when a car exists. On the FBI
        /// team the first two get pistols and the rest get MP5s. The FBI agent at index 0 becomes
        /// the raid leader only while none is set, which is why SpawnTeams clears leader first; if
        /// that agent fails to spawn, only losing every agent breaks the raid.
        /// </summary>
        private void SpawnTeam(Vector3 pos, bool fbi)
        {
            Vehicle car = SpawnCar(fbi ? FbiCars : SwatCars, pos);
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            // the team's lead: the first agent that spawned
            Ped teamLead = null;
            for (int i = 0; i < 4; i++)
            {
                bool chief = fbi && i < 2;
                Ped p = Compat.Spawn(chief ? FbiPeds : SwatPeds, pos, rng);
                // A failed spawn skips its index but keeps the seat mapping, so later agents still
                // get their own seat.
                if (p == null) continue;
                if (car != null) Util.Warp(p, car, seats[i]);
                try
                {
                    // If setting the weapon throws, the catch falls back to Compat.Arm.
                    if (chief) { p.Weapons.Glock.Ammo = 200; p.Weapons.Glock.Select(); }
                    else { p.Weapons.MP5.Ammo = 400; p.Weapons.MP5.Select(); }
                }
                catch { Compat.Arm(p); }
                Bus.AddSpecial(p);
                agents.Add(p);
                allAgents.Add(p);
                allAgentCar.Add(car);
                if (teamLead == null) teamLead = p;
                if (chief && i == 0 && leader == null)
                {
                    leader = p;
                    try { leaderBlip = p.AttachBlip(); leaderBlip.Color = BlipColor.Red; leaderBlip.Scale = 1.3f; Util.NameBlip(leaderBlip, "Raid leader"); }
                    catch { }
                }
            }
            if (car != null)
            {
                cars.Add(car);
                try { Function.Call("SWITCH_CAR_SIREN", Compat.A(car), true); } catch { }
                if (teamLead != null)
                {
                    // Only the first agent that spawned gets a drive order, towards the street
                    // point nearest the raid centre at speed 55.
                    try { teamLead.Task.DriveTo(car, World.GetNextPositionOnStreet(activeCenter), 55f, false, false); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Looks for a road start on the far side of the centre as seen from the player, turned by
        /// sideDeg. It tries 14 angles, each 310-450 from the centre, and rejects spots on another
        /// island or refused by Raids.StartOk. Example: sideDeg 40 at step -2 gives 40 - 50 = -10
        /// degrees from the base direction. If all tries fail it falls back to Util.HiddenSpot near
        /// the player.
        /// </summary>
        private Vector3 RaidStart(Ped pl, float sideDeg)
        {
            int isl = Boroughs.Island(activeCenter);
            float dx = activeCenter.X - pl.Position.X, dy = activeCenter.Y - pl.Position.Y;
            // The squared distance 100 means 10 units: if the player is closer than that to the
            // centre the direction is undefined, so a random angle is used.
            double baseA = dx * dx + dy * dy > 100f ? Math.Atan2(dy, dx) : rng.NextDouble() * Math.PI * 2;
            int[] steps = { 0, +1, -1, +2, -2, +3, -3, +4, -4, +5, -5, +6, -6, 7 }; // +-25deg per step
            for (int s = 0; s < steps.Length; s++)
            {
                double a = baseA + (sideDeg + steps[s] * 25f) * Math.PI / 180.0;
                float d = 310f + (float)rng.NextDouble() * 140f;
                Vector3 c = new Vector3(activeCenter.X + (float)Math.Cos(a) * d, activeCenter.Y + (float)Math.Sin(a) * d, activeCenter.Z);
                Vector3 sp = Util.RoadSpot(c, rng, 0f, 35f);
                if (isl >= 0 && Boroughs.Island(sp) != isl) continue; // never the other island
                if (!Raids.StartOk(Ui.Dist2D(sp, activeCenter), ZoneRadius, Ui.Dist2D(sp, pl.Position),
                    sp.Z - activeCenter.Z)) continue;
                return sp;
            }
            return Util.HiddenSpot(pl, rng, 200f, 280f, true);
        }

        /// <summary>
        /// SWAT starts on the far side and FBI 40 degrees off it, so the two teams do not share a
        /// spot.
        /// </summary>
        private void SpawnTeams(Ped pl)
        {
            leader = null;
            SpawnTeam(RaidStart(pl, 0f), false);
            SpawnTeam(RaidStart(pl, 40f), true);
        }

        // ----------------------------------------------------- early warning ---
        private bool NearWarnSpot()
        {
            // The warning spot counts only while an owned raid is pending, unwarned and with its
            // blip present; the player must be alive and within 12 of warnPos.
            if (pendingZone == null || !ownedZone || warned || warnBlip == null) return false;
            Ped pl = Player.Character;
            return Compat.Ok(pl) && !Compat.Dead(pl) && Ui.Dist2D(pl.Position, warnPos) <= 12f;
        }

        // byPhone = paid warning from the phone menu (works anywhere)
        private string Warn(bool byPhone)
        {
            // Returns null on success, otherwise a message for the caller. Both paths set warned
            // and drop the blip, which also removes the E prompt and the F10 entry.
            if (pendingZone == null || !ownedZone) return "No raid is coming to a turf of yours.";
            if (warned) return "Your men were already warned.";
            if (byPhone)
            {
                // Money is checked before paying, so a failed phone warning costs nothing.
                if (Player.Money < Raids.WarnCost) return "Warning your men costs $" + Raids.WarnCost + ".";
                Bus.SpendBlack(Player, Raids.WarnCost);
            }
            warned = true;
            DropWarn();
            Phone.Send("RAID", byPhone
                ? "YOU CALLED YOUR MEN IN " + ZoneName(pendingZone).ToUpper() + ": THEY ARE LEAVING THE NEIGHBOURHOOD NOW."
                : "YOU WARNED YOUR MEN IN " + ZoneName(pendingZone).ToUpper() + " FACE TO FACE: THEY ARE LEAVING NOW.");
            return null;
        }

        private void DropWarn()
        {
            Util.DropBlip(ref warnBlip);
        }

        // who the agents go after: defenders, dealers and gang members -
        // never cops, the player or his crew
        private bool IsTarget(Ped p, Ped pl)
        {
            // The order matters: invalid, dead, the player, cops and crew are rejected before any
            // reason to attack is checked.
            if (!Compat.Ok(p) || Compat.Dead(p) || p.Equals(pl) || Compat.IsCop(p)) return false;
            if (Bus.IsCrew != null && Bus.IsCrew(p)) return false;
            if (Bus.IsDefender != null && Bus.IsDefender(p)) return true; // the raid's own people
            if (Bus.DrugDealerNear != null)
            {
                // A ped counts as a dealer only when the dealer found within 1.5 of it is that ped
                // itself.
                Ped d = Bus.DrugDealerNear(p.Position, 1.5f);
                if (d != null && d.Equals(p)) return true;
            }
            return Compat.IsGang(p);
        }

        // Team cars and agents that fell far behind the player, or ended up on
        // another island, are moved to a spot nearer him [P098].
        private void BringStragglersCloser(Ped pl)
        {
            // Cars not yet unloaded are moved when they are on another island or at least 330
            // away; agents on foot use 380, and riding agents move with their car. When the
            // player's island is below zero, the island test is skipped.
            int isl = Boroughs.Island(pl.Position);
            foreach (Vehicle c in cars)
            {
                if (!Compat.Ok(c) || unloaded.Contains(c)) continue;
                if (!(isl >= 0 && Boroughs.Island(c.Position) != isl) && Ui.Dist2D(c.Position, pl.Position) < 330f) continue;
                Vector3 s;
                if (NearSpot(pl, isl, true, out s)) { try { c.Position = s; } catch { } Util.Trace("raid: a team car was brought closer"); }
            }
            foreach (Ped a in agents)
            {
                if (!Compat.Ok(a) || Compat.Dead(a)) continue;
                bool inCar = false;
                try { inCar = a.isInVehicle(); } catch { }
                if (inCar) continue;
                if (!(isl >= 0 && Boroughs.Island(a.Position) != isl) && Ui.Dist2D(a.Position, pl.Position) < 380f) continue;
                Vector3 s;
                if (NearSpot(pl, isl, false, out s)) { try { a.Position = s; } catch { } Util.Trace("raid: an agent was brought closer"); }
            }
        }

        /// <summary>
        /// Ten tries around the player, then four around the raid centre, each 150-230 out. A spot
        /// must be on the player's island, at least 90 from him and within 12 of his height. On
        /// failure spot stays at the player's position and false tells the caller not to move
        /// anything.
        /// </summary>
        private bool NearSpot(Ped pl, int isl, bool road, out Vector3 spot)
        {
            spot = pl.Position;
            for (int t = 0; t < 14; t++)
            {
                Vector3 c = Ui.Around(t < 10 ? pl.Position : activeCenter, rng, 150f, 230f);
                Vector3 s = road ? Util.RoadSpot(c, rng, 0f, 30f) : Compat.Pavement(c);
                if (isl >= 0 && Boroughs.Island(s) != isl) continue;
                if (Ui.Dist2D(s, pl.Position) < 90f || Math.Abs(s.Z - pl.Position.Z) > 12f) continue;
                spot = s;
                return true;
            }
            return false;
        }

        // ----------------------------------------------------- the fight -----
        private void TickRaid(Ped pl, int now)
        {
            // On each 1 s tick: the end check, the lazy team spawn, the break check, straggler
            // moves every 10 s, then car unloading and target orders every 3 s.
            if (!Raids.Blocked(activeZone)) { EndRaid(); return; } // the raid stops the moment the zone is no longer frozen

            float dist = Ui.Dist2D(pl.Position, activeCenter);
            // Until the player comes this close the raid has no agents, and the break check is
            // skipped.
            if (!teamsSpawned && dist < 480f)
            {
                SpawnTeams(pl);
                teamsSpawned = true;
                // The first straggler move comes 45 s after spawn, then one every 10 s.
                nextRelocate = now + 45000;
            }

            if (teamsSpawned && !broken)
            {
                // The actual leader ped is tracked: only a DEAD leader, or
                // every agent gone, breaks the raid - walking away does not.
                if (leader != null && (!Compat.Ok(leader) || Compat.Dead(leader)) || agents.Count == 0)
                {
                    broken = true;
                    EndRaid();
                    return;
                }
            }

            // If the player has walked far away without killing them, the team
            // regroups near him at a fair distance - it never lets go for good.
            if (teamsSpawned && now >= nextRelocate)
            {
                nextRelocate = now + 10000;
                try { BringStragglersCloser(pl); }
                catch (Exception ex) { LogOnce(ex.ToString()); }
            }

            if (!teamsSpawned || now < nextDirect) return;
            nextDirect = now + 3000;

            // A car within 70 of the centre is unloaded only once, and then every live agent gets
            // a leave order for it.
            foreach (Vehicle c in cars)
            {
                if (!Compat.Ok(c) || unloaded.Contains(c)) continue;
                if (Ui.Dist2D(c.Position, activeCenter) > 70f) continue;
                unloaded.Add(c);
                foreach (Ped a in agents)
                    if (Compat.Ok(a) && !Compat.Dead(a)) { try { a.Task.LeaveVehicle(c, false); } catch { } }
            }

            // Counts down, so RemoveAt does not skip the next agent; pruning here is also what
            // empties agents for the break check on a later tick.
            for (int i = agents.Count - 1; i >= 0; i--)
            {
                Ped a = agents[i];
                if (!Compat.Ok(a) || Compat.Dead(a)) { agents.RemoveAt(i); continue; }
                bool inCar = false;
                try { inCar = a.isInVehicle(); } catch { }
                if (inCar) continue;

                Ped best = null;
                // Starts at the 90 search radius, so only a target closer than 90 can win.
                float bestDist = 90f;
                Ped[] hits = World.GetPeds(a.Position, 90f);
                if (hits != null)
                {
                    foreach (Ped p in hits)
                    {
                        if (!IsTarget(p, pl)) continue;
                        float d = Ui.Dist(a.Position, p.Position);
                        if (d < bestDist) { bestDist = d; best = p; }
                    }
                }
                if (best != null)
                {
                    try { a.Task.FightAgainst(best); } catch { }
                    if (!counted.Contains(best)) counted.Add(best);
                }
                else
                {
                    // With no target, the agent walks to a pavement point 20-180 from the centre,
                    // chosen afresh every 3 s.
                    try { a.Task.GoTo(Compat.Pavement(Ui.Around(activeCenter, rng, 20f, 180f))); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A broken raid lifts the freeze; a failed evacuation with a RaidConsequence hook gets
        /// penalty text; any other case is a plain report. Every path protects the zone, slows
        /// raids for 1440 game minutes, sets the global cooldown and tears down the map and teams.
        /// </summary>
        private void EndRaid()
        {
            int taken = 0;
            foreach (Ped p in counted) if (!Compat.Ok(p) || Compat.Dead(p)) taken++;
            string zone = activeZone;
            if (broken)
            {
                Raids.Until.Remove(zone);
                Phone.Send("RAID", "YOU BROKE THE RAID ON " + ZoneName(zone).ToUpper() + ". NOBODY WAS ARRESTED AND NOTHING IS FROZEN. THE TASK FORCE LEAVES THE ZONE ALONE FOR A FEW GAME DAYS.");
            }
            else if (failedEvac && Bus.RaidConsequence != null)
            {
                string cons = Bus.RaidConsequence(zone);
                Phone.Send("RAID", "THE RAID ON " + ZoneName(zone).ToUpper() + " IS OVER. YOU DID NOT WARN YOUR MEN IN TIME. " + (cons != null ? cons.ToUpper() : "") + " THE TASK FORCE TOOK DOWN " + taken + ".");
            }
            else Phone.Send("RAID", "THE RAID ON " + ZoneName(zone).ToUpper() + " IS OVER. THE TASK FORCE TOOK DOWN " + taken + ". INCOME AND DEALERS ARE BACK.");
            Raids.Protect(zone, Raids.RandomProtectMinutes()); // grace period before this zone's next raid
            Raids.SlowUntil = Raids.GameMinutes + 1440L;
            // Next's max is exclusive, so the delay falls from AnyCooldownMinMs up to one below
            // AnyCooldownMaxMs.
            nextAnyRaid = Environment.TickCount + rng.Next(Raids.AnyCooldownMinMs, Raids.AnyCooldownMaxMs);
            activeZone = null;
            DropRing();
            // Must come before CleanupTeams, because StartRetreat copies the survivors from
            // allAgents, which the cleanup clears.
            if (broken) StartRetreat();
            CleanupTeams(keepForRetreat: broken);
            DropWarn();
            DropZoneMarks();
            Bus.RaidFight = false;
            Director.Ended("raid");
        }

        // ----------------------------------------------------- HUD -----
        private void OnDraw(object sender, GraphicsEventArgs e)
        {
          Crumb.Set("D:PoliceRaids");
          try
          {
            List<string> lines = new List<string>();
            int now = Environment.TickCount;
            if (pendingZone != null)
            {
                // Integer division floors the time left: 75400 ms gives s = 75, shown as 1:15.
                int s = Math.Max(0, (pendingAt - now) / 1000);
                lines.Add("RAID ON " + ZoneName(pendingZone).ToUpper());
                lines.Add("In " + s / 60 + ":" + (s % 60).ToString("00") + (ownedZone ? (warned ? "   YOUR MEN ARE WARNED" : "   NOT WARNED YET") : ""));
                if (ownedZone && !warned) lines.Add("F10 > Warn my men ($" + Raids.WarnCost + "), or go to the green blip and press E");
            }
            else if (activeZone != null && teamsSpawned)
            {
                lines.Add("RAID: " + ZoneName(activeZone).ToUpper());
                lines.Add("Agents left: " + agents.Count + (leader != null && Compat.Ok(leader) && !Compat.Dead(leader) ? "   LEADER ALIVE" : ""));
                lines.Add("Kill the leader to break it");
            }
            if (NearWarnSpot()) Ui.Hint(e, "Press E - warn your men (they leave before the raid)");
            if (lines.Count > 0) Ui.Right(e, 21, lines);
          }
          catch { }
        }

        private void CleanupTeams() { CleanupTeams(false); }

        // ----------------------------------------------------- retreat -------
        // Entered when the team leader dies or the whole team is wiped: every
        // surviving agent goes for his team car and leaves at speed.
        private void StartRetreat()
        {
            // A previous retreat is released first, so its peds are not lost when the lists are
            // filled again; rtNext = 0 lets the first pass run at once.
            EndRetreat();
            rtPeds.Clear();
            rtCars.Clear();
            rtHasAway = false;
            rtStart = Environment.TickCount;
            rtNext = 0;
            for (int i = 0; i < allAgents.Count; i++)
                if (Compat.Ok(allAgents[i]) && !Compat.Dead(allAgents[i]))
                {
                    rtPeds.Add(allAgents[i]);
                    rtCars.Add(allAgentCar[i]);
                    // Clears the fight orders, so the orders from TickRetreat take over.
                    try { allAgents[i].Task.ClearAll(); } catch { }
                }
            Util.Trace("raid: leader down - " + rtPeds.Count + " agents retreat");
        }

        /// <summary>
        /// Live survivors farther than 120 from the player are deleted, and closer or dead ones are
        /// released with NoLongerNeeded; cars follow the same 120 rule. RemoveSpecial runs for
        /// every listed ped before the validity check.
        /// </summary>
        private void EndRetreat()
        {
            Ped pl = Player.Character;
            bool have = Compat.Ok(pl);
            foreach (Ped p in rtPeds)
            {
                Bus.RemoveSpecial(p);
                if (!Compat.Ok(p)) continue;
                try
                {
                    if (have && Ui.Dist(p.Position, pl.Position) > 120f && !Compat.Dead(p)) p.Delete();
                    else p.NoLongerNeeded();
                }
                catch { }
            }
            foreach (Vehicle v in rtCars)
            {
                if (!Compat.Ok(v)) continue;
                try
                {
                    if (have && Ui.Dist(v.Position, pl.Position) > 120f) v.Delete();
                    else v.NoLongerNeeded();
                }
                catch { }
            }
            rtPeds.Clear();
            rtCars.Clear();
        }

        /// <summary>
        /// Every 2 s, each live survivor without a usable car walks to rtAway. The others take a
        /// seat chosen by how many earlier survivors share their car, and whoever sits in the
        /// driver seat drives to rtAway at 60. Example: survivors at indices 0, 2 and 3 sharing one
        /// car get Driver, RightFront and LeftRear.
        /// </summary>
        private void TickRetreat(Ped pl, int now)
        {
            if (now < rtNext) return;
            rtNext = now + 2000;
            if (!rtHasAway) { rtAway = Util.RoadSpot(pl.Position, rng, 350f, 500f); rtHasAway = true; }
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            bool near = false, anyLeft = false;
            for (int i = 0; i < rtPeds.Count; i++)
            {
                Ped p = rtPeds[i];
                Vehicle car = rtCars[i];
                if (!Compat.Ok(p) || Compat.Dead(p)) continue;
                anyLeft = true;
                if (Ui.Dist(p.Position, pl.Position) < 160f) near = true;
                bool inCar = false;
                try { inCar = p.isInVehicle(); } catch { }
                bool carOk = Compat.Ok(car) && !Compat.CarWrecked(car);
                if (!carOk)
                {
                    // no usable car: walk away
                    if (!inCar) Util.GoNav(p, rtAway, true);
                    continue;
                }
                int taken = 0;
                for (int j = 0; j < i; j++)
                    if (rtCars[j] != null && rtCars[j].Equals(car) && Compat.Ok(rtPeds[j]) && !Compat.Dead(rtPeds[j])) taken++;
                // A fifth or later rider in the same car is capped at RightRear.
                VehicleSeat seat = seats[Math.Min(taken, 3)];
                if (!inCar)
                {
                    float d = Ui.Dist(p.Position, car.Position);
                    // After 25 s, an agent within 70 of his car is warped in, trying his seat and
                    // then RightRear; before that he walks up and only enters once within 40.
                    if (now - rtStart > 25000 && d < 70f)
                    { if (!Util.Warp(p, car, seat)) Util.Warp(p, car, VehicleSeat.RightRear); }
                    else if (d < 40f) { try { p.Task.EnterVehicle(car, seat); } catch { } }
                    else Util.GoNav(p, car.Position, true);
                }
                else
                {
                    Ped drv = null;
                    try { drv = car.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                    if (drv != null && drv.Equals(p)) { try { p.Task.DriveTo(car, rtAway, 60f, false, false); } catch { } }
                    else if (taken == 0 && (drv == null || !Compat.Ok(drv) || Compat.Dead(drv)))
                    {
                        if (Util.Warp(p, car, VehicleSeat.Driver)) { try { p.Task.DriveTo(car, rtAway, 60f, false, false); } catch { } }
                    }
                }
            }
            // The retreat ends once nobody is left, after 90 s at most, or when
            // no survivor has been near the player for 15 s.
            if (!(anyLeft && now - rtStart <= 90000) || (!near && now - rtStart > 15000))
                EndRetreat();
        }

        // keepForRetreat: agents and cars on the retreat list are left alone;
        // everything else is released.
        private void CleanupTeams(bool keepForRetreat)
        {
            // With keepForRetreat, agents and cars on the retreat lists keep their special status,
            // and only the rest are released.
            if (keepForRetreat)
            {
                foreach (Ped p in agents)
                    if (!rtPeds.Contains(p))
                    {
                        Bus.RemoveSpecial(p);
                        if (Compat.Ok(p)) { try { p.NoLongerNeeded(); } catch { } }
                    }
                foreach (Vehicle v in cars)
                    if (!rtCars.Contains(v))
                        if (Compat.Ok(v)) { try { v.NoLongerNeeded(); } catch { } }
            }
            if (!keepForRetreat)
            {
                foreach (Ped p in agents)
                {
                    Bus.RemoveSpecial(p);
                    if (Compat.Ok(p)) { try { p.NoLongerNeeded(); } catch { } }
                }
                foreach (Vehicle c in cars)
                    if (Compat.Ok(c)) { try { c.NoLongerNeeded(); } catch { } }
            }
            // Emptied in both modes; after this, the retreat survivors are reachable only through
            // rtPeds and rtCars.
            allAgents.Clear();
            allAgentCar.Clear();
            agents.Clear();
            cars.Clear();
            unloaded.Clear();
            Util.DropBlip(ref leaderBlip);
            leader = null;
            teamsSpawned = false;
        }

        private void LogOnce(string s)
        {
            // A message equal to the last one is skipped, so an error that repeats every tick is
            // written once; a different error in between lets it be logged again.
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Raids.log", s);
        }
    }
}
