/*
 * Runs the district and turf side of the crew mod as per-tick methods that take the player ped and
 * a millisecond `now`, plus key handlers that return true when they used up the press. All of them
 * share the class's fields: `turfs`, the `collectors` standing in them,
 * `trust`/`trustPos`/`trustOffered` keyed by the normalized zone name, the single pending
 * `buyMeet`, the bagman fields and the `revenge` wave. Trust in a rival zone drops in TrustHitZone
 * and recovers each in-game hour in TrustTick. A drop below 70 unlocks a buyout meeting through
 * BuyMenuJ and CallBuyMeeting; below 30 it allows a coup. Income builds up in each turf's Accrued
 * and leaves through CollectorKey or a bagman trip. Most state changes end with Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Crew and turf control: allied crews fight at your side, owned districts pay
    // income you collect from their leader or send a bagman for, and rival districts
    // can be bought or fall to a coup once their trust is low.
    public partial class CrewTurf : Script
    {
        // ---- ally cars ----
        void AllyTick(Ped pl, int now)
        {
            // Iterates backwards so that RemoveAt(i) inside the loop does not skip the next car.
            for (int i = allyCars.Count - 1; i >= 0; i--)
            {
                var a = allyCars[i];
                bool anyAlive = false;
                // A car counts as alive while at least one of its men is valid and not dead.
                foreach (var m in a.Men) if (Compat.Ok(m) && !Compat.Dead(m)) anyAlive = true;
                // Before arrival a lost vehicle ends the entry. After arrival the men are on foot,
                // so only their deaths matter.
                if (!anyAlive || (!Compat.Ok(a.V) && !a.Arrived))
                {
                    Util.DropBlip(ref a.B); allyCars.RemoveAt(i); continue;
                }
                if (!a.Arrived)
                {
                    // drive to the player and stay for five minutes
                    float d = Compat.Ok(a.V) ? Ui.Dist(a.V.Position, pl.Position) : 0;
                    // Arrival within 14 m starts the stay: 5*60*1000 = 300000 ms after `now`,
                    // checked against Until below.
                    if (d < 14f)
                    {
                        // Arrived is set first so that this block and the driving branches never
                        // run again for this car.
                        a.Arrived = true; a.Until = now + 5 * 60 * 1000;
                        foreach (var m in a.Men)
                            if (Compat.Ok(m) && !Compat.Dead(m))
                                try { m.Task.LeaveVehicle(a.V, false); } catch { }
                        // The route blip is only needed while driving, so it goes on arrival.
                        Util.DropBlip(ref a.B);
                    }
                    else if (!a.Relocated && now - a.Start > 30000 && d > 30f)
                    {
                        // still driving half a minute in: they got stuck, put them near the player
                        a.Relocated = true;
                        // Relocated is set before the move, so a car is teleported at most once.
                        // The 30 s check uses Start, and the d > 30 condition leaves cars that are
                        // already close alone.
                        try { a.V.Position = ArrivalSpot(pl, 30f, 45f, false); } catch { }
                    }
                    else if (now >= a.NextOrder)
                    {
                        // The drive order is reissued every 4 s. Men[0] always exists here,
                        // because an empty Men list leaves anyAlive false and the entry was
                        // removed above.
                        a.NextOrder = now + 4000;
                        try { a.Men[0].Task.DriveTo(a.V, pl.Position, 60f, false, false); } catch { }
                    }
                }
                else if (now > a.Until)
                {
                    // Removing before the cleanup is fine, because the backward loop never
                    // revisits index i.
                    allyCars.RemoveAt(i);
                    foreach (var m in a.Men)
                    {
                        // RemoveSpecial runs for every man, even invalid ones, so none stays
                        // registered.
                        Bus.RemoveSpecial(m);
                        if (Compat.Ok(m)) { try { Compat.Wander(m); m.NoLongerNeeded(); } catch { } }
                    }
                    if (Compat.Ok(a.V)) { try { a.V.NoLongerNeeded(); } catch { } }
                    Ui.Msg("Your friends go home.");
                }
                else
                {
                    // fighting: each man goes for the nearest hostile
                    if (now < a.NextOrder) continue;
                    // Targets are re-picked every 3 s rather than on every tick.
                    a.NextOrder = now + 3000;
                    foreach (var m in a.Men)
                    {
                        if (!Compat.Ok(m) || Compat.Dead(m)) continue;
                        // Starting best at 60 means only hostiles closer than 60 m to this man can
                        // be chosen.
                        Ped victim = null; float best = 60f;
                        // Each source is a delegate that returns a list; a source that throws or
                        // returns null is skipped.
                        foreach (var src in Bus.HostileSources)
                        {
                            List<Ped> list = null;
                            try { list = src(); } catch { }
                            if (list == null) continue;
                            foreach (var h in list)
                                if (Compat.Ok(h) && !Compat.Dead(h))
                                {
                                    float d = Ui.Dist(m.Position, h.Position);
                                    if (d < best) { best = d; victim = h; }
                                }
                        }
                        // With no hostile in range, a man more than 14 m from the player walks
                        // back to him.
                        if (victim != null) Util.Fight(m, victim);
                        else if (Ui.Dist(m.Position, pl.Position) > 14f)
                            try { m.Task.GoTo(pl); } catch { }
                    }
                }
            }
        }

        // ---- rival gangs: save / load ----
        void RivalsSave(StringBuilder sb)
        {
            // Writes key=values lines with the values joined by ';'. RivalsLoad gets the key and
            // the values as an array, so the order here is the order they are read back.
            sb.AppendLine("rvl=" + lastEvent[0] + ";" + lastEvent[1] + ";" + lastEvent[2] + ";" + lastEvent[3]);
            var pw = new StringBuilder();
            for (int i = 0; i < Gangs.Power.Length; i++)
                pw.Append((i > 0 ? ";" : "") + Gangs.Power[i].ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("gpw=" + pw);
            // One gov line per override entry.
            foreach (var kv in Gangs.Override) sb.AppendLine("gov=" + kv.Key + ";" + kv.Value);
        }

        void RivalsLoad(string key, string[] s)
        {
            // A parse failure abandons the rest of that line, and values assigned before it stay.
            // A bad third rvl value, for example, keeps the first two updated.
            try
            {
                // An rvl line with fewer than four values is ignored entirely.
                if (key == "rvl" && s.Length >= 4)
                {
                    for (int i = 0; i < 4; i++) lastEvent[i] = long.Parse(s[i]);
                }
                else if (key == "gpw")
                {
                    // Bounded by both lengths: extra saved values are ignored, and slots with no
                    // saved value keep their current power.
                    for (int i = 0; i < s.Length && i < Gangs.Power.Length; i++)
                        Gangs.Power[i] = float.Parse(s[i], CultureInfo.InvariantCulture);
                }
                else if (key == "gov" && s.Length >= 2)
                    Gangs.Override[s[0]] = int.Parse(s[1]);
            }
            catch { }
        }

        // ---------------- DISTRICT LEADERS (collectors) ----------------
        // A leader stands in each owned district and hands over its income
        // when you face him and press E (a blip marks him)

        void NetDraw(GraphicsEventArgs e)
        {
            // Drawing errors are swallowed so that one bad ped cannot break the frame.
            try
            {
                var pl = Player.Character;
                // While the buyout menu owns the UI, only the menu is drawn.
                if (Ui.Owner == "buyout") { buyMenu.Draw(e); return; }
                // Any other UI owner hides the hints and the bodyguard list.
                if (!Compat.Ok(pl) || Ui.Owner != null) return;

                // Shows a hint for each collector within 5 m that the player faces, using
                // Util.Facing with 70f, with Accrued truncated to whole dollars.
                foreach (var c in collectors)
                    if (Compat.Ok(c.P) && Ui.Dist(pl.Position, c.P.Position) < 5f
                        && Util.Facing(pl, c.P.Position, 70f))
                        Ui.Hint(e, "E - collect $" + (int)c.T.Accrued + " from your district leader (" + c.T.Name + ")");
                // The meeting hint needs a spawned boss, so it appears only after BuyMeetTick has
                // created him.
                if (buyMeet != null && Compat.Ok(buyMeet.Boss)
                    && Ui.Dist(pl.Position, buyMeet.Boss.Position) < 5f
                    && Util.Facing(pl, buyMeet.Boss.Position, 70f))
                    Ui.Hint(e, "E - pay $" + buyMeet.Price + " for " + buyMeet.Zone + " (clean money)");

                // Lists each crew member with a valid ped, whether he is down or standing.
                var lines = new List<string>();
                foreach (var m in crew)
                {
                    if (m.Ped == null || !Compat.Ok(m.Ped)) continue;
                    // Health is clamped to 0..100 for display: 150 shows as 100%, and -20 shows as
                    // 0%.
                    lines.Add(m.Name + "  " + RoleName[m.Role] + " L" + m.Level
                        + (m.Down ? "  DOWN (E)" : "  " + Math.Max(0, Math.Min(100, m.Ped.Health)) + "%"));
                }
                // The header is added only when at least one bodyguard line exists.
                if (lines.Count > 0)
                {
                    lines.Insert(0, "BODYGUARDS");
                    Ui.Right(e, 24, lines);
                }
            }
            catch { }
        }

        void CollectorsTick(Ped pl, int now)
        {
            // Scans at most once every 3000 ms.
            if (now < nextCollectorScan) return;
            nextCollectorScan = now + 3000;
            foreach (var t in turfs)
            {
                // A turf whose position is (0,0) in X and Y has no placed spot and gets no
                // collector.
                if (t.Pos.X == 0f && t.Pos.Y == 0f) continue;
                Collector c = null;
                // Finds this turf's collector. This method adds one only when none exists, so at
                // most one per turf comes from here.
                foreach (var x in collectors) if (x.T == t) c = x;
                // Uses 2D distance, so height differences do not matter.
                float d = Ui.Dist2D(pl.Position, t.Pos);
                // Spawns within 130 m but releases only beyond 230 m, so a player standing at 180
                // m neither spawns nor loses him. A turf with Leader 3, an active war or an
                // underAttack blocks spawning.
                if (c == null && d < 130f && t.Leader != 3 && war == null && underAttack == null)
                {
                    var p = Compat.Spawn(ModelsFor(t.Gang), Util.SidewalkSpot(t.Pos), rng);
                    // A failed spawn is simply retried on the next scan.
                    if (p == null) continue;
                    Compat.Holster(p);
                    Compat.Stand(p);
                    // Registering the ped with Bus.AddSpecial is undone by RemoveSpecial in both
                    // release paths below.
                    Bus.AddSpecial(p);
                    c = new Collector { T = t, P = p };
                    try
                    {
                        // If attaching the blip fails, c.B stays null, which CollectorGps checks
                        // for.
                        c.B = p.AttachBlip();
                        c.B.Color = BlipColor.Green; c.B.Scale = 0.9f;
                        Util.NameBlip(c.B, "District leader");
                    }
                    catch { }
                    collectors.Add(c);
                }
                else if (c != null && (d > 230f || !Compat.Ok(c.P) || Compat.Dead(c.P)))
                {
                    Util.DropBlip(ref c.B);
                    Bus.RemoveSpecial(c.P);
                    if (Compat.Ok(c.P)) { try { c.P.NoLongerNeeded(); } catch { } }
                    collectors.Remove(c);
                }
            }
            // Second pass: a collector whose turf is no longer in `turfs` is released, because the
            // loop above never visits it.
            for (int i = collectors.Count - 1; i >= 0; i--)
            {
                var c = collectors[i];
                if (turfs.Contains(c.T)) continue;
                Util.DropBlip(ref c.B);
                Bus.RemoveSpecial(c.P);
                if (Compat.Ok(c.P)) { try { c.P.NoLongerNeeded(); } catch { } }
                collectors.RemoveAt(i);
            }
        }

        // GPS to the leader of the turf the player stands in
        bool CollectorGps()
        {
            // Returns false when the player stands in no owned turf, meaning the request was not
            // handled.
            var t = TurfAt(Player.Character);
            if (t == null) return false;
            // A raid freeze blocks collection but still returns true, so the request counts as
            // handled.
            if (Raids.Blocked(Boroughs.Norm(t.Name)))
            {
                Ui.Msg("The police raid froze everything in " + t.Name + " - " + Raids.MinutesLeft(Boroughs.Norm(t.Name)) + " min.");
                return true;
            }
            // When the turf has a spawned collector with a blip, its route is switched on.
            // CollectorKey switches it off after paying.
            foreach (var c in collectors)
                if (c.T == t && c.B != null)
                {
                    try { c.B.RouteActive = true; } catch { }
                    Ui.Msg("Your district leader waits at the green blip (GPS on). Face him and press E: $" + (int)t.Accrued + ".");
                    CloseZoneMenu();
                    return true;
                }
            // With no collector spawned, it falls back to a standalone green blip at the turf
            // position, unless the turf has no placed spot.
            if (t.Pos.X == 0f && t.Pos.Y == 0f) return false;
            try
            {
                var b = Blip.AddBlip(t.Pos);
                b.Color = BlipColor.Green;
                b.RouteActive = true;
                Util.NameBlip(b, "District leader");
                Ui.Msg("Head to the green blip: your district leader waits there.");
            }
            catch { }
            CloseZoneMenu();
            return true;
        }

        bool CollectorKey(Ped pl)
        {
            foreach (var c in collectors)
            {
                // E needs a live collector within 4.5 m that the player faces.
                if (!Compat.Ok(c.P) || Compat.Dead(c.P) || Ui.Dist(pl.Position, c.P.Position) > 4.5f
                    || !Util.Facing(pl, c.P.Position, 70f)) continue;
                if (Raids.Blocked(Boroughs.Norm(c.T.Name)))
                {
                    Ui.Msg("The police raid froze everything in " + c.T.Name + " - " + Raids.MinutesLeft(Boroughs.Norm(c.T.Name)) + " min.");
                    return true;
                }
                // The payout is truncated, but Accrued is reset to zero in full. With 12.7
                // accrued, for example, $12 is paid and the 0.7 is gone, while 0.8 counts as
                // nothing to collect.
                int cash = (int)c.T.Accrued;
                if (cash < 1)
                {
                    Ui.Msg("Nothing to collect from your leader in " + c.T.Name + " yet.");
                    return true;
                }
                Anim.Deal(pl, false);
                c.T.Accrued = 0f;
                // A personal collection raises loyalty by 3, capped at 100.
                c.T.Loyalty = Math.Min(100f, c.T.Loyalty + 3f);
                Bus.Earn(Player, cash, 5);
                if (c.B != null) { try { c.B.RouteActive = false; } catch { } }
                Ui.Msg("Your leader in " + c.T.Name + " hands over $" + cash + ".");
                Save();
                // The first qualifying collector handles the press. False is returned only when
                // none qualifies.
                return true;
            }
            return false;
        }

        // The best idle crew member collects the income of all turfs not frozen by a raid
        bool BagmanTrip()
        {
            if (turfs.Count == 0) { Ui.Msg("You do not own any turf yet."); return true; }
            // Only one bagman trip can run at a time.
            if (bagmanM != null) { Ui.Msg(bagmanM.Name + " is already out collecting."); return true; }
            Member bag = null;
            // Picks the highest-level ready member. With the strict comparison, a tie goes to the
            // one earliest in `crew`.
            foreach (var m in crew) if (Ready(m) && (bag == null || m.Level > bag.Level)) bag = m;
            if (bag == null)
            {
                Ui.Msg("Your bagman has to be an IDLE crew member and nobody is free. Meet your district leaders instead (J in a turf).");
                return true;
            }
            int total = 0, frozen = 0;
            // Frozen turfs are counted for the message and left untouched. Each other turf adds
            // its truncated Accrued: 10.9, 0.5 and 20.2 give 10 + 0 + 20 = 30.
            foreach (var t in turfs)
            {
                if (Raids.Blocked(Boroughs.Norm(t.Name))) { frozen++; continue; }
                int cash = (int)t.Accrued;
                if (cash < 1) continue;
                total += cash;
            }
            if (total < 1)
            {
                Ui.Msg(frozen > 0 ? "Nothing to collect (" + frozen + " turf(s) frozen by a raid)." : "Nothing to collect yet.");
                return true;
            }
            // Resets every unfrozen turf, including those under $1 that added nothing, so their
            // fractions are dropped.
            foreach (var t in turfs) if (!Raids.Blocked(Boroughs.Norm(t.Name))) t.Accrued = 0f;
            bagmanM = bag;
            bagmanCarry = total;
            // Random.Next excludes its upper bound, so the return falls between 150000 and 240000
            // ms, that is 2.5 to 4 minutes.
            bagmanAt = Environment.TickCount + rng.Next(150000, 240001);
            bag.Away = "bagman";
            // Marks him away and keeps HurtUntil ten minutes past the planned return. BagmanTick
            // clears both when he comes back.
            bag.HurtUntil = bagmanAt + 10 * 60 * 1000;
            // Whole minutes by integer division: 200000 ms shows as 3.
            Phone.Send("GANG", bag.Name.ToUpper() + " (L" + bag.Level + ") IS OUT COLLECTING $" + total
                + " FROM ALL YOUR TURFS. HE KEEPS 20%. BACK IN ABOUT "
                + ((bagmanAt - Environment.TickCount) / 60000) + " MINUTES.");
            Save();
            return true;
        }

        // Normal case: the bagman brings the money minus his 20% cut.
        // Robbed: only 40% arrives and he may be busted too.
        void BagmanTick(Ped pl, int now)
        {
            // Nothing happens until the planned return time.
            if (bagmanM == null || now < bagmanAt) return;
            var m = bagmanM;
            // The trip is cleared before the crew check. A member no longer in `crew` ends it
            // without any payout.
            bagmanM = null;
            if (!crew.Contains(m)) return;
            // One roll against CrewRules.BagmanOdds decides whether the trip succeeds or is
            // robbed.
            bool success = rng.NextDouble() < CrewRules.BagmanOdds(m.Level, Rep.GangOddsBonus());
            m.Away = null;
            m.HurtUntil = 0;
            if (success)
            {
                // Integer percentage: 1234 carried returns 1234*80/100 = 987 on success.
                int back = bagmanCarry * 80 / 100;
                Bus.Earn(Player, back, 5);
                GiveXp(m, 6);
                Phone.Send("GANG", m.Name.ToUpper() + " IS BACK: $" + back + " (HIS CUT 20% OF $" + bagmanCarry + ").");
            }
            else
            {
                // When robbed, 1234 carried returns 1234*40/100 = 493.
                int back = bagmanCarry * 40 / 100;
                Bus.Earn(Player, back, 5);
                GiveXp(m, 2);
                Phone.Send("GANG", m.Name.ToUpper() + " WAS ROBBED ON THE WAY: ONLY $" + back + " OF $" + bagmanCarry + " MADE IT.");
                // A bust roll happens only on the robbed path, and its chance depends on his
                // level.
                if (rng.NextDouble() < CrewRules.BustChance(m.Level))
                {
                    m.BustedUntil = now + 10 * 60 * 1000;
                    Phone.Send("GANG", m.Name.ToUpper() + " WAS BUSTED TOO. A LAWYER GETS HIM OUT.");
                }
            }
            bagmanCarry = 0;
            Save();
        }
        // ========================================================================
        // NET 3.2: buy a rival zone + gang revenge.
        // The native scan sees rival gangs, the Boroughs table gives price class.
        // ========================================================================
        bool Net_RivalZone(string zone)
        {
            // Returns true only for a named zone that the player does not own, that is not already
            // among `outsiders`, and where the native scan finds a gang.
            if (string.IsNullOrEmpty(zone)) return false;
            if (FindTurf(zone) != null) return false;                        // yours, not theirs
            foreach (var o in outsiders)
                if (Boroughs.Norm(o.Name) == Boroughs.Norm(zone)) return false; // already seen
            var pl = Player.Character; if (!Compat.Ok(pl)) return false;
            // A negative gang index means no gang holds the zone. An exception also counts as not
            // a rival zone.
            try { return Gangs.NativeGang(Boroughs.Norm(zone), Boroughs.Island(pl.Position)) >= 0; }
            catch { return false; }
        }

        // Trust in a rival zone, 0-100; missing = 100
        float TrustOf(string zone)
        { float v; return trust.TryGetValue(Boroughs.Norm(zone), out v) ? v : 100f; }

        // Trust hit in the rival zone the player stands in
        void TrustHit(float amount, string why)
        {
            if (!Net_RivalZone(curZone)) return;     // trust is a rivals-only mechanic
            TrustHitZone(curZone, amount, why);
        }
        // Every held district loses loyalty; the player is warned below 60% and 30%
        void LoyaltyOutside(float loss) => LoyaltyOutside(loss, null);
        /// <summary>
        /// Loyalty stops at 0, and a warning goes out only when a threshold is crossed. 62 minus 5
        /// gives 57 and the 60% message; 65 minus 40 crosses both thresholds, but the else-if sends
        /// only the 60% one.
        /// </summary>
        void LoyaltyOutside(float loss, string why)
        {
            foreach (var t in turfs)
            {
                float before = t.Loyalty;
                t.Loyalty = Math.Max(0f, t.Loyalty - loss);
                if (before >= 60f && t.Loyalty < 60f)
                    Phone.Send("TURF", "YOUR PEOPLE IN " + t.Name.ToUpper() + " "
                        + (why ?? "FEEL FORGOTTEN WHILE YOU WORK OTHER TURFS") + " (LOYALTY "
                        + (int)t.Loyalty + "%). THEY SKIM, AND A TRAITOR WILL FIND IT EASIER THERE. GO HOME, COLLECT FROM YOUR LEADER, HIRE A GUARD.");
                else if (before >= 30f && t.Loyalty < 30f)
                    Phone.Send("TURF", "THE PEOPLE OF " + t.Name.ToUpper() + " ARE LOSING FAITH IN YOU (" + (int)t.Loyalty + "%).");
            }
        }

        void TrustHitZone(string zone, float amount, string why)
        {
            amount *= Rep.TrustHitMul();             // reputation scales the hit
            // Normalizing the key makes `trust`, `trustPos`, `trustOffered` and the Raids calls
            // all use one spelling.
            string k = Boroughs.Norm(zone);
            // A zone with no entry yet starts from 100.
            float before = TrustOf(k);
            float after = Math.Max(0f, before - amount);
            trust[k] = after;
            var pl = Player.Character;
            // Stores where the hit happened. TrustTick needs this position to place a coup turf,
            // and skips zones that have none.
            if (Compat.Ok(pl)) trustPos[k] = pl.Position;
            // The buyout offer is sent once per zone, when trust first crosses below 70: 75 minus
            // 10 gives 65 and triggers it.
            if (before >= 70f && after < 70f && !trustOffered.Contains(k))
            {
                trustOffered.Add(k);
                // which gang holds it
                int g = 0;
                // Gang 0 is used if the lookup throws. A negative index falls back to "LOCAL GANG"
                // in the message.
                try { g = Gangs.NativeGang(k, Compat.Ok(pl) ? Boroughs.Island(pl.Position) : 0); } catch { }
                Phone.Send("TURF", "THE " + (g >= 0 ? Gangs.All[g].Name.ToUpper() : "LOCAL GANG") + " LEADER OF " + zone.ToUpper()
                    + " WANTS TO TALK: HIS PEOPLE DO NOT TRUST HIM ANYMORE (" + (int)after + "%). PRESS J IN " + zone.ToUpper()
                    + " TO CALL A MEETING AND BUY THE TURF. THE LOWER THE TRUST, THE CHEAPER.");
            }
            // This warning has no once-only set, so it repeats whenever trust recovers above 30
            // and falls below it again.
            if (before >= 30f && after < 30f)
                Phone.Send("TURF", "TRUST IN " + zone.ToUpper() + " IS BELOW " + 30 + "%: HIS OWN PEOPLE MAY TURN ON HIM AND HAND THE TURF TO YOU.");
            Util.Trace("trust " + k + " " + (int)before + " -> " + (int)after + (why != null ? " (" + why + ")" : ""));
            // Every hit is saved at once.
            Save();
        }

        void TrustTick(Ped pl, int now)
        {
            // Uses in-game minutes, so recovery follows game time rather than real time.
            long hour = Raids.GameMinutes;
            // The first call only seeds the baseline, so no recovery is applied for time before
            // it.
            if (lastTrustMin == 0) lastTrustMin = hour;
            // Recovery applies once 60 or more in-game minutes have passed, with fractional hours:
            // 90 minutes gives 1.5, which adds 0.15 loyalty per turf.
            if (hour - lastTrustMin >= 60)
            {
                float hours = (hour - lastTrustMin) / 60f;
                lastTrustMin = hour;
                // trust recovers over time
                var keys = new List<string>(trust.Keys);
                foreach (var k in keys)
                    trust[k] = Math.Min(100f, trust[k] + CrewRules.Recovery(hours));
                // owned districts slowly regain loyalty
                foreach (var t in turfs)
                    t.Loyalty = Math.Min(100f, t.Loyalty + 0.1f * hours);
            }
            if (now < nextCoupCheck) return;
            // Coup checks run at most every 180000 ms of real time.
            nextCoupCheck = now + 3 * 60 * 1000;
            if (turfs.Count >= MaxTurfs) return;     // territory full: no more coups for you
            if (!Director.May("Coup", false)) return;
            // Iterates over a copy, because a successful coup removes the entry from `trust`.
            foreach (var kv in new List<KeyValuePair<string, float>>(trust))
            {
                if (kv.Value >= 30f) continue;
                if (FindTurf(kv.Key) != null) continue;
                // Only zones below 30 trust that the player does not own get a roll, with
                // CrewRules.CoupChance based on the trust value.
                if (rng.NextDouble() >= CrewRules.CoupChance(kv.Value)) continue;
                Vector3 where;
                if (!trustPos.TryGetValue(kv.Key, out where)) continue;
                int gang = 0;
                try { gang = Gangs.NativeGang(kv.Key, Boroughs.Island(where)); } catch { }
                // A zone where no native gang is found yields no turf.
                if (gang < 0) continue;
                // The new turf takes its name from Boroughs.Turf at the recorded position, not
                // from the trust key, and its position is where trust was last hit.
                turfs.Add(new Turf { Name = Boroughs.Turf(where), Gang = gang, Pos = where, Leader = 0 });
                trust.Remove(kv.Key);
                Raids.Protect(kv.Key, Raids.RandomProtectMinutes()); // fresh turf: cops stay away for a while
                RefreshGangs();
                Rep.Add("turf", 3f, "a coup in " + kv.Key);
                Rep.StyleAddCapped("coup", 3f, 6f, 60 * 60 * 1000, "they came to you");
                Phone.Send("TURF", "THE PEOPLE OF " + kv.Key.ToUpper() + " TURNED ON THE " + Gangs.All[gang].Name.ToUpper() + ": THE TURF IS YOURS NOW. NO SHOT WAS FIRED.");
                Save();
                // At most one coup happens per check.
                break;
            }
        }

        // District name for the zone under this position; falls back to the given key.
        string DistrictName(Vector3 at, string fallbackKey)
        {
            // An empty result or an exception returns the given fallback key.
            try { string d = Boroughs.District(at); if (!string.IsNullOrEmpty(d)) return d; } catch { }
            return fallbackKey;
        }
        // J in a rival zone you stand in: offer a buyout meeting if trust is low enough
        bool BuyMenuJ()
        {
            // Returns false outside a rival zone, so the J press is reported as not handled.
            if (!Net_RivalZone(curZone)) return false;
            // Needs trust under 70 and an offer already sent by TrustHitZone.
            if (TrustOf(curZone) >= 70f || !trustOffered.Contains(Boroughs.Norm(curZone))) return false;
            if (buyMeet != null) { Ui.Msg("A meeting is already set up (green blip)."); return true; }
            if (Environment.TickCount < buyMeetBlockUntil)
            { Ui.Msg("They are still angry that you skipped the last meeting: " + (((buyMeetBlockUntil - Environment.TickCount) / 60000).ToString()) + " min."); return true; }
            // When the territory is full it returns false without opening the menu.
            if (turfs.Count >= MaxTurfs) return false;  // territory full
            int cls = Boroughs.ClassOfName(Boroughs.Norm(curZone));
            // Price = CrewRules.TurfPrice(class, trust) × Rep.BuyoutMul() ×
            // Gangs.BuyoutPowerMul(gang). CallBuyMeeting recomputes the price the same way when
            // the meeting is set.
            int price = (int)(CrewRules.TurfPrice(cls, TrustOf(curZone)) * Rep.BuyoutMul() * Gangs.BuyoutPowerMul(Gangs.NativeGang(Boroughs.Norm(curZone), Boroughs.Island(Player.Character.Position))));
            buyMenu.Clear();
            buyMenu.Sel = 0;
            buyMenu.Title = curZone.ToUpper() + "   trust " + (int)TrustOf(curZone) + "%";
            buyMenu.Add(1, "Call a meeting and BUY the turf  ($" + price + ", clean money)");
            buyMenu.Add(2, "Start a gang war instead");
            buyMenu.Add(0, "Close");
            // Setting the owner makes NetDraw draw this menu and hide all other hints.
            Ui.Owner = "buyout";
            return true;
        }

        /// <summary>
        /// Clears the owner only if the buyout menu holds it, so another owner is left alone.
        /// </summary>
        void CloseBuyMenu() { if (Ui.Owner == "buyout") Ui.Owner = null; buyMenu.Clear(); }

        void CallBuyMeeting(Ped pl)
        {
            // Only one meeting can exist at a time.
            if (!Compat.Ok(pl) || buyMeet != null) return;
            // The zone is captured now, so the meeting stays tied to it after the player moves.
            string zone = curZone;
            int cls = Boroughs.ClassOfName(Boroughs.Norm(zone));
            int gang = 0;
            try { gang = Gangs.NativeGang(Boroughs.Norm(zone), Boroughs.Island(pl.Position)); } catch { }
            // meeting site on the pavement some distance away
            var cands = Util.PickSpots(pl.Position, rng, 1, 90f, 220f, true);
            // If PickSpots finds nothing within 90-220 m, it falls back to a pavement spot from
            // Ui.Around.
            Vector3 at = cands.Count > 0 ? Compat.Pavement(cands[0])
                : Compat.Pavement(Ui.Around(pl.Position, rng, 80, 140));
            // The meeting expires 8 minutes after it is called, checked in BuyMeetTick.
            buyMeet = new BuyMeeting { Zone = zone, Gang = gang,
                Price = (int)(CrewRules.TurfPrice(cls, TrustOf(zone)) * Rep.BuyoutMul() * Gangs.BuyoutPowerMul(gang)),
                Until = Environment.TickCount + 8 * 60 * 1000, Pos = at };
            try
            {
                buyMeet.B = Blip.AddBlip(at);
                buyMeet.B.Color = BlipColor.Green; buyMeet.B.Scale = 1.5f;
                buyMeet.B.RouteActive = true;
                Util.NameBlip(buyMeet.B, "Turf meeting");
            }
            catch { }
            Phone.Send("TURF", "THE LEADER OF " + zone.ToUpper() + " MEETS YOU AT THE GREEN BLIP (8 MINUTES, GPS ON). BRING $"
                + buyMeet.Price + " IN CLEAN MONEY: FACE HIM AND PRESS E. OR KILL HIM - BUT HIS CREW WILL COME FOR YOU.");
        }

        // The player called a meeting and never came: the gang remembers
        void MeetingStoodUp()
        {
            if (buyMeet == null) return;
            // Costs favour with the meeting's gang and blocks new meetings for 15 minutes through
            // buyMeetBlockUntil, which BuyMenuJ checks.
            Rep.FavorAdd(buyMeet.Gang, -5f, "a meeting you called and skipped");
            buyMeetBlockUntil = Environment.TickCount + 15 * 60 * 1000;
            // Clamps the gang index into Gangs.All so the message always has a name: -1 becomes 0.
            int g = Math.Max(0, Math.Min(Gangs.All.Length - 1, buyMeet.Gang));
            Phone.Send("TURF", "THE LEADER OF " + buyMeet.Zone.ToUpper()
                + " CAME TO THE MEETING YOU CALLED AND YOU NEVER SHOWED UP. THE " + Gangs.All[g].Name.ToUpper()
                + " REMEMBER (FAVOUR -5). NO NEW MEETING FOR 15 MINUTES.");
        }

        /// <summary>
        /// With boss false, the boss ped is not released; the path where he was killed uses this.
        /// </summary>
        void DropBuyMeet(bool boss)
        {
            if (buyMeet == null) return;
            Util.DropBlip(ref buyMeet.B);
            // Guards are always released and sent wandering.
            foreach (var g in buyMeet.Guards)
            {
                Bus.RemoveSpecial(g);
                if (Compat.Ok(g)) { try { Compat.Wander(g); g.NoLongerNeeded(); } catch { } }
            }
            if (boss && buyMeet.Boss != null && Compat.Ok(buyMeet.Boss))
            {
                Bus.RemoveSpecial(buyMeet.Boss);
                try { Compat.Wander(buyMeet.Boss); buyMeet.Boss.NoLongerNeeded(); } catch { }
            }
            buyMeet = null;
        }

        void BuyMeetTick(Ped pl, int now)
        {
            if (buyMeet == null) return;
            // The boss spawns once, when the player comes within 130 m in 2D. Spawned is set
            // first, and a failed spawn cancels the whole meeting.
            if (!buyMeet.Spawned && Ui.Dist2D(pl.Position, buyMeet.Pos) < 130f)
            {
                buyMeet.Spawned = true;
                var boss = Compat.Spawn(ModelsFor(buyMeet.Gang), buyMeet.Pos, rng);
                if (boss == null)
                {
                    Ui.Msg("Nobody came to the meeting.");
                    DropBuyMeet(true);
                    return;
                }
                Compat.Arm(boss);
                Compat.Holster(boss);
                Compat.Stand(boss);
                Bus.AddSpecial(boss);
                // The boss gets 50 armour; setting it may fail silently.
                try { boss.Armor = 50; } catch { }
                buyMeet.Boss = boss;
                // Up to two guards spawn 2-5 m around the spot; failed spawns are skipped.
                for (int i = 0; i < 2; i++)
                {
                    var g = Compat.Spawn(ModelsFor(buyMeet.Gang), Compat.Pavement(Ui.Around(buyMeet.Pos, rng, 2f, 5f)), rng);
                    if (g == null) continue;
                    Compat.Arm(g);
                    Compat.Holster(g);
                    Compat.Stand(g);
                    Bus.AddSpecial(g);
                    buyMeet.Guards.Add(g);
                }
                // The position blip is replaced by one that follows the boss.
                Util.DropBlip(ref buyMeet.B);
                try
                {
                    buyMeet.B = boss.AttachBlip();
                    buyMeet.B.Color = BlipColor.Green; buyMeet.B.Scale = 1.2f;
                    Util.NameBlip(buyMeet.B, "Turf leader");
                }
                catch { }
            }
            // The boss counts as killed only if he is dead and the player damaged him.
            if (buyMeet.Boss != null && Compat.Ok(buyMeet.Boss) && Compat.Dead(buyMeet.Boss)
                && Compat.DamagedBy(buyMeet.Boss, pl))
            {
                string zone = buyMeet.Zone;
                int gang = buyMeet.Gang;
                // Trust drops by 10 and stops at 0: 25 becomes 15.
                trust[Boroughs.Norm(zone)] = Math.Max(0f, TrustOf(zone) - 10f);
                Rep.StyleAddCapped("leaderkill", -8f, 16f, 60 * 60 * 1000, "killed a turf leader at a meeting");
                Phone.Send("TURF", "YOU KILLED THE LEADER OF " + zone.ToUpper() + " AT THE MEETING. TRUST THERE -10% - BUT HIS CREW SENDS 5 CARS FOR YOU. SURVIVE.");
                StartRevenge(zone, gang, now);
                DropBuyMeet(false);
            }
            else if (now > buyMeet.Until || (buyMeet.Spawned && Ui.Dist(pl.Position, buyMeet.Pos) > 500f))
            {
                Ui.Msg("The meeting is off.");
                MeetingStoodUp();
                DropBuyMeet(true);
            }
        }

        // E facing the leader at the meeting: pay clean money and take the turf
        bool BuyKey(Ped pl)
        {
            // E does something here only while a live boss exists.
            if (buyMeet == null || buyMeet.Boss == null || !Compat.Ok(buyMeet.Boss) || Compat.Dead(buyMeet.Boss)) return false;
            if (Ui.Dist(pl.Position, buyMeet.Boss.Position) > 4.5f || !Util.Facing(pl, buyMeet.Boss.Position, 70f)) return false;
            // Payment must come from clean money alone.
            if (Bus.Clean(Player) < buyMeet.Price)
            {
                Ui.Msg("He wants $" + buyMeet.Price + " in CLEAN money. You have $" + Bus.Clean(Player) + " clean. Launder your money first (F10).");
                return true;
            }
            if (turfs.Count >= MaxTurfs)
            {
                Ui.Msg("You already hold " + MaxTurfs + " neighbourhoods.");
                return true;
            }
            Anim.Deal(pl, false);
            Bus.SpendClean(Player, buyMeet.Price);
            string zone = buyMeet.Zone;
            int gang = buyMeet.Gang;
            // The new turf is placed at the player's current position, and Leader 1 marks a bought
            // turf.
            var t = new Turf { Name = zone, Gang = gang, Pos = pl.Position, Leader = 1 };
            turfs.Add(t);
            // Removing the trust and offer entries stops the zone counting as a rival with a
            // pending offer.
            trust.Remove(Boroughs.Norm(zone));
            trustOffered.Remove(Boroughs.Norm(zone));
            Raids.Protect(Boroughs.Norm(zone), Raids.RandomProtectMinutes());
            RefreshGangs();
            Rep.Add("turf", 3f, "bought " + zone);
            Rep.StyleAddCapped("buyturf", 4f, 12f, 60 * 60 * 1000, "bought a turf");
            TraitorRisk++;
            Phone.Send("TURF", zone.ToUpper() + " IS YOURS: YOU PAID $" + buyMeet.Price + ". THE LEADER STAYS AS YOUR DISTRICT LEADER (+25% INCOME).");
            // The boss flees before the meeting is dropped and released.
            Util.Flee(buyMeet.Boss, pl);
            DropBuyMeet(true);
            Save();
            return true;
        }

        void StartRevenge(string zone, int gang, int now)
        {
            // Any earlier revenge wave is released first, so only one runs at a time.
            StopRevenge();
            revengeZone = Boroughs.Norm(zone);
            revengeGang = gang;
            // The wave lasts 5 minutes, and the first spawn is due 3000 ms after it starts.
            revengeUntil = now + 5 * 60 * 1000;
            revengeSpawnAt = now + 3000;
            revengeSpawned = 0;
        }

        void StopRevenge()
        {
            // Releases every revenge man and vehicle so the game can clean them up.
            foreach (var r in revenge)
            {
                foreach (var m in r.Men)
                {
                    Bus.RemoveSpecial(m);
                    if (Compat.Ok(m)) { try { m.NoLongerNeeded(); } catch { } }
                }
                if (Compat.Ok(r.V)) { try { r.V.NoLongerNeeded(); } catch { } }
            }
            revenge.Clear();
            revengeUntil = 0;
            revengeSpawned = 0;
            // An empty zone key is left behind after the reset.
            revengeZone = "";
        }
    }

}
