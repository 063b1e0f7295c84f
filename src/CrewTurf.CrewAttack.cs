/*
 * Runs the crew's paid attack on a rival zone: SpawnAttackCar seats the job's members in up to
 * four cars, CrewJobArrived turns them into war allies (joining, or starting, the gang war), and
 * CrewAttackTick turns a job whose cars fail, or whose player leaves, into a background attack
 * that resolves by dice after a delay. If the player walks away from a live war, VirtualizeWar
 * moves it to a 20-second background simulation; coming back within range calls ResumeWar, which
 * rebuilds the crew through SpawnAttackCar again. State is shared through cattack, war, backups,
 * leaving and the trust dictionary, and cars leave only through RemoveAttackCars, which drops them
 * from backups so every other method's prune sees them gone. Bulk deals that dock a gang's trust
 * and friendly-gang backup cars sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // turf wars: your crew takes and holds turfs from the city's gangs.
    public partial class CrewTurf : Script
    {
        // the crew rides in up to four cars; whoever finds no car or seat goes home.
        private bool SpawnAttackCar(CrewAttackJob j, Ped pl, int now)
        {
            // Seats are picked by how many men already sit in the car, so the driver seat fills
            // first; with perCar at 4 the index never passes the last entry.
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
            // A copy that drains as men board, so j.Men is not changed while cars are being
            // filled; whoever is left in it at the end goes home.
            List<Member> willCar = new List<Member>(j.Men);
            List<Member> walkers = new List<Member>();
            int perCar = 4;
            int tag = 0;
            // At most four cars (tag 0 to 3): 10 men ride as 4, 4 and 2 in three cars, and anyone
            // past the sixteenth seat is sent home.
            while (willCar.Count > 0 && tag < 4)
            {
                Vehicle v = null;
                Vector3 spawnAt = pl.Position;
                // Up to four spots, each trying every model in turn, so a car can take up to 4
                // times BackupModels.Length attempts.
                for (int tries = 0; tries < 4 && v == null; tries++)
                {
                    // Both distances grow by 25 per car already placed: tag 0 asks for 90 and 150,
                    // tag 2 for 140 and 200.
                    spawnAt = ArrivalSpot(pl, 90f + 25f * tag, 150f + 25f * tag, true);
                    // A random starting model, so repeated attacks don't always try the same car
                    // first.
                    int m0 = rng.Next(BackupModels.Length);
                    for (int mi = 0; mi < BackupModels.Length && v == null; mi++)
                    {
                        try { v = Util.MakeCar(new Model(BackupModels[(m0 + mi) % BackupModels.Length]), spawnAt); }
                        catch { }
                        // A result that fails Compat.Ok counts as no car, which keeps both loops
                        // trying.
                        if (!Compat.Ok(v)) { v = null; }
                    }
                }
                // No car after every try ends the loop; the men still in willCar are sent home
                // below.
                if (v == null) { break; }
                // The car expires 240 s after spawning; first orders are staggered 1.5 s per car
                // (3.0 s, 4.5 s, 6.0 s, 7.5 s), and Tag keeps the job the car belongs to.
                BackupCar bc = new BackupCar
                {
                    Car = v, Expire = now + 240000, NextOrder = now + 3000 + 1500 * tag,
                    Start = now, Tag = j
                };
                int cnt = Math.Min(perCar, willCar.Count);
                for (int i = 0; i < cnt; i++)
                {
                    // Men board in the order they appear in j.Men.
                    Member mb = willCar[0];
                    willCar.RemoveAt(0);
                    // The member's own gang picks the ped model when set (0 or above), otherwise
                    // the attacked job's gang.
                    Ped p = Compat.Spawn(ModelsFor(mb.Gang >= 0 ? mb.Gang : j.Gang), spawnAt, rng);
                    // A ped that won't spawn sends that member home; bc.Crew doesn't grow, so no
                    // seat is skipped.
                    if (p == null) { walkers.Add(mb); continue; }
                    Compat.Arm(p);
                    Bus.AddSpecial(p);
                    // A failed warp deletes the ped and sends the member home; the next man tries
                    // the same seat.
                    if (!Util.Warp(p, v, seats[bc.Crew.Count]))
                    {
                        try { p.Delete(); } catch { }
                        walkers.Add(mb);
                        continue;
                    }
                    bc.Crew.Add(p);
                    bc.Members.Add(mb);
                }
                // A car nobody could board is deleted and no further cars are tried; all remaining
                // men go home.
                if (bc.Crew.Count == 0)
                {
                    try { v.Delete(); } catch { }
                    break;
                }
                try { bc.B = v.AttachBlip(); bc.B.Color = BlipColor.Green; Util.NameBlip(bc.B, "Your crew"); }
                catch { }
                // The first seated man drives toward where the player stood at spawn time, not
                // where he is later.
                try { bc.Crew[0].Task.DriveTo(v, pl.Position, 60f, false, false); } catch { }
                // Each car goes into both the global backups list and the job; CrewJobArrived,
                // CrewJobLost and CrewAttackTick drop job cars no longer in backups.
                backups.Add(bc);
                j.Cars.Add(bc);
                tag++;
            }
            foreach (Member mb in willCar) { walkers.Add(mb); }
            // Walkers leave j.Men, so the job afterwards holds only men who got a seat.
            foreach (Member mb in walkers)
            {
                j.Men.Remove(mb);
                SendHome(mb, now);
            }
            Util.Trace("crew attack: " + j.Cars.Count + " car(s) with " + j.Men.Count
                + " men on the way to " + j.Zone);
            // False when no car carried anyone; ResumeWar uses that to put the men straight into
            // the zone on foot.
            return j.Cars.Count > 0;
        }

        // your part of the attack reached the zone.
        private void CrewJobArrived(object tag)
        {
            CrewAttackJob j = tag as CrewAttackJob;
            // Callbacks from a job that is no longer the current attack are ignored.
            if (j == null || j != cattack) { return; }
            Ped pl = Player.Character;
            int now = Environment.TickCount;
            // Arrived stays 0 until some car gets there; CrewAttackTick reads it to decide that
            // the cars failed.
            j.Arrived++;
            // Drops cars already removed from backups elsewhere.
            j.Cars.RemoveAll(c => { return !backups.Contains(c); });
            int fighting = 0;
            foreach (Member mb in j.Men)
            {
                // Only men with a ped who are not allies yet count as newly arrived, so a second
                // car doesn't recount the first car's men.
                if (mb.Ped == null || mb.WarAlly) { continue; }
                mb.Away = null; mb.HurtUntil = 0;
                mb.WarAlly = true; mb.Armed = false;
                fighting++;
            }
            // Three cases: a later car joining a war this job is already in, a war already running
            // that the job now joins, or no war, which starts one.
            if (j.Joined && war != null)
            {
                // NoBump is set by ResumeWar, so men coming back to a resumed war don't raise the
                // loss limit a second time.
                if (!j.NoBump) { war.OurLimit += fighting; }
                Ui.Msg("More of your crew arrive (" + fighting + "): " + CountAllies(j) + " are in the fight.");
            }
            else if (war != null)
            {
                j.Joined = true;
                if (!j.NoBump) { war.OurLimit += fighting; }
                Ui.Msg("Your crew is here and joins the war: " + war.Kills + "/" + war.Need + " rivals down.");
            }
            else
            {
                // StartWar runs only with a valid player ped and may still leave war null, handled
                // in the branch below.
                if (Compat.Ok(pl)) { StartWar(pl); }
                if (war != null)
                {
                    j.Joined = true;
                    j.Zone = war.Zone;
                    // The first arrival raises the loss limit by the job's men beyond three: a
                    // 7-man job adds 4, a 3-man job adds nothing.
                    war.OurLimit += Math.Max(0, j.Men.Count - 3);
                    Util.Trace("crew attack: the war in " + war.Zone + " started with " + fighting + " crew allies, "
                        + (j.Men.Count - fighting) + " more on the way");
                    Ui.Msg("Your crew is here: the GANG WAR for " + war.Zone + " is on and they fight beside you. Kill "
                        + war.Need + " rivals (anyone's kills count)."
                        + (j.Men.Count > fighting ? " More cars are coming." : ""));
                }
                else
                {
                    // CancelAttack sends every man home and clears cattack; the cost is refunded
                    // after that.
                    CancelAttack(j, now, "YOUR CREW ARRIVED BUT THE WAR COULD NOT START (THE RIVALS ARE REGROUPING OR THE ZONE IS NOT OPEN). THEY GO BACK TO THE SAFEHOUSE AND YOUR $" + j.Cost + " IS BACK.");
                    Player.Money += j.Cost;
                }
            }
        }
        /// <summary>
        /// Counts every man flagged as a war ally, so earlier arrivals are included in the message.
        /// </summary>
        private int CountAllies(CrewAttackJob j)
        {
            int n = 0;
            foreach (Member mb in j.Men) { if (mb.WarAlly) { n++; } }
            return n;
        }

        // your part of the attack was lost on the way: men with no ped and no car
        // go home; if nobody is left they stand down.
        private void CrewJobLost(object tag)
        {
            CrewAttackJob j = tag as CrewAttackJob;
            if (j == null || j != cattack) { return; }
            int now = Environment.TickCount;
            // Cars removed from backups elsewhere no longer count as on the way.
            j.Cars.RemoveAll(c => { return !backups.Contains(c); });
            List<Member> carred = new List<Member>();
            // Men seated in a surviving car are still travelling and must not be sent home.
            foreach (BackupCar c in j.Cars) { carred.AddRange(c.Members); }
            // Loops over a copy because members are removed from j.Men inside the loop.
            foreach (Member mb in new List<Member>(j.Men))
            {
                // Only men with neither a ped nor a surviving car are treated as lost.
                if (mb.Ped == null && !carred.Contains(mb)) { j.Men.Remove(mb); SendHome(mb, now); }
            }
            if (j.Men.Count == 0)
            {
                // With nobody left the job just ends; cars holding none of its men are not torn
                // down here.
                cattack = null;
                Ui.Msg("Your crew never made it.");
                return;
            }
            if (war != null) { return; } // they may make it for the war yet
            // With no war, a job that never joined and has no car left becomes a background
            // attack.
            if (!j.Joined && j.Cars.Count == 0)
            {
                ConvertToBackground(j, "The cars did not make it - your crew goes in on foot and reports later.");
            }
        }

        // cars gone on the way out (or remains of a converted attack)
        private void RemoveAttackCars(CrewAttackJob j)
        {
            // Loops over a copy of j.Cars; each car's peds, blip and vehicle go, and removing it
            // from backups makes later prunes skip it.
            foreach (BackupCar c in new List<BackupCar>(j.Cars))
            {
                foreach (Ped p in c.Crew)
                {
                    Bus.RemoveSpecial(p);
                    if (Compat.Ok(p)) { try { p.Delete(); } catch { } }
                }
                Util.DropBlip(ref c.B);
                if (Compat.Ok(c.Car)) { try { c.Car.Delete(); } catch { } }
                backups.Remove(c);
            }
            j.Cars.Clear();
        }
        // no car made it: your men go in on foot and report when they are back.
        private void ConvertToBackground(CrewAttackJob j, string why)
        {
            int now = Environment.TickCount;
            RemoveAttackCars(j);
            // Live false moves CrewAttackTick to the timed report branch.
            j.Live = false;
            foreach (Member mb in j.Men)
            {
                mb.WarAlly = false;
                // Away holds the job's tag and HurtUntil sits 15 min out while they are gone; the
                // report sets their state when they return.
                mb.Away = j.Tag; mb.HurtUntil = now + 900000;
                if (mb.Ped != null) { Release(mb, true); }
            }
            // The report comes 90 to 180 s later (Next's upper bound is exclusive, so 180000 is
            // the most).
            j.Ends = now + rng.Next(90000, 180001);
            Ui.Msg(why);
        }

        // the player or everything went away: cars gone, men released home.
        private void CancelAttack(CrewAttackJob j, int now, string pager)
        {
            // Cars and their peds go first, then every member's ped is released and the member
            // sent home.
            RemoveAttackCars(j);
            foreach (Member mb in j.Men)
            {
                if (mb.Ped != null) { Release(mb, true); }
                SendHome(mb, now);
            }
            // Only the current job clears cattack; cancelling an older one leaves the current
            // attack alone.
            if (cattack == j) { cattack = null; }
            // A null pager cancels without a phone message.
            if (pager != null) { Phone.Send("TURF", pager); }
        }

        // keep the war allies going: anyone near a rival gets pointed at them, anyone
        // far from the player gets back to him (only when not boarding a car).
        private void WarAllyTick(Ped pl, int now)
        {
            // Allies get orders only while the job has joined a live war, at most once every 3 s.
            if (cattack == null || !cattack.Joined || war == null) { return; }
            if (now < nextAllyOrder) { return; }
            nextAllyOrder = now + 3000;
            foreach (Member mb in cattack.Men)
            {
                if (!mb.WarAlly || mb.Ped == null || !Compat.Ok(mb.Ped) || Compat.Dead(mb.Ped)
                    || mb.Down) { continue; }
                // Orders are skipped entirely while playerBoarding is set.
                if (playerBoarding) { continue; }
                Ped foe = null;
                // Only enemies closer than 90 count; the nearest living one wins, and with none in
                // range a man more than 15 away walks back to the player.
                float best = 90f;
                foreach (Npc n in war.Enemies)
                {
                    if (!Compat.Ok(n.P) || Compat.Dead(n.P)) { continue; }
                    float d = Ui.Dist(mb.Ped.Position, n.P.Position);
                    if (d < best) { best = d; foe = n.P; }
                }
                if (foe != null) { Util.Fight(mb.Ped, foe); }
                else if (Ui.Dist(mb.Ped.Position, pl.Position) > 15f)
                {
                    try { mb.Ped.Task.GoTo(pl); }
                    catch { }
                }
            }
        }

        // the war finished (won or lost): the crew that showed up goes home.
        private void CrewWarEnded(bool won)
        {
            CrewAttackJob j = cattack;
            if (j == null || !j.Joined) { return; }
            // cattack is cleared before the teardown, so later calls return at the first check.
            cattack = null;
            int now = Environment.TickCount;
            RemoveAttackCars(j);
            int alive = 0;
            foreach (Member mb in j.Men)
            {
                // Members no longer in crew, such as those killed, get no XP and no send-home.
                if (!crew.Contains(mb)) { continue; }
                // 15 XP for a win, 5 for a loss.
                GiveXp(mb, won ? 15 : 5);
                if (mb.Ped != null && Compat.Ok(mb.Ped) && !Compat.Dead(mb.Ped))
                {
                    alive++;
                    mb.WarAlly = false;
                    try { Compat.Wander(mb.Ped); }
                    catch { }
                    // Living men wander for 7 s; LeavingTick then releases their peds and sends
                    // them home.
                    leaving.Add(new KeyValuePair<Member, int>(mb, now + 7000));
                }
                else { SendHome(mb, now); }
            }
            if (won) { Rep.Add("turf", 2f, "your crew helped to take " + j.Zone); }
            else
            {
                // A loss raises the zone's trust in the rivals by 5, capped at 100 (97 becomes
                // 100).
                float key = TrustOf(j.Zone);
                trust[Boroughs.Norm(j.Zone)] = Math.Min(100f, key + 5f);
            }
            Phone.Send("TURF", (won ? "YOU AND YOUR CREW TOOK " + j.Zone.ToUpper() + "."
                : "THE WAR FOR " + j.Zone.ToUpper()
                    + " IS LOST (THE RIVALS' PEOPLE TRUST THEM 5% MORE).")
                + " YOUR CREW GOES BACK TO THE SAFEHOUSE AND WAITS FOR THE NEXT OBJECTIVE (IDLE AGAIN IN ABOUT A MINUTE).");
            Save();
        }

        // released ally gangsters walk around for a few seconds, then go home
        private void LeavingTick(int now)
        {
            // Walks backwards so RemoveAt doesn't skip the entry that slides into place.
            for (int i = leaving.Count - 1; i >= 0; i--)
            {
                if (now < leaving[i].Value) { continue; }
                Member mb = leaving[i].Key;
                leaving.RemoveAt(i);
                // A member dropped from crew meanwhile is only removed from the list.
                if (crew.Contains(mb))
                {
                    if (mb.Ped != null) { Release(mb, true); }
                    SendHome(mb, now);
                }
            }
        }

        // the player left the war: it goes on in the background (red blip at the
        // zone) until he comes back or the time runs out.
        private void VirtualizeWar(string why)
        {
            // A second call, or a call with no war, does nothing.
            if (war == null || war.Virtual) { return; }
            int now = Environment.TickCount;
            EndWarCleanup();
            war.Virtual = true;
            war.VirtualSince = now;
            war.NextSim = now + 20000; // first sim sweep a short while in
            // The first progress message is due a minute in, then every minute.
            war.NextNote = now + 60000;
            int fighting = 0;
            // your crew on the war (in a car or on foot): they sim there until you return
            if (cattack != null && (cattack.Joined || cattack.Cars.Count > 0))
            {
                RemoveAttackCars(cattack);
                foreach (Member mb in cattack.Men)
                {
                    if (!crew.Contains(mb)) { continue; }
                    if (mb.Ped != null) { Release(mb, true); }
                    mb.WarAlly = false; mb.Armed = false;
                    // Away "war" is the marker VirtualWarTick and ResumeWar look for; HurtUntil is
                    // pushed 15 min out while they fight off-screen.
                    mb.Away = "war"; mb.HurtUntil = now + 900000;
                    fighting++;
                }
                // Joined and Live keep CrewAttackTick in its live branch, which does nothing while
                // the war exists.
                cattack.Joined = true; cattack.Live = true;
            }
            try { war.B = GTA.Blip.AddBlip(war.Pos); war.B.Color = BlipColor.Red; war.B.Scale = 1.5f; war.B.RouteActive = true; Util.NameBlip(war.B, "War: " + war.Zone); }
            catch { }
            // Whole minutes left plus one: 150000 ms left shows 3 min, and an overrun time shows
            // 1.
            int left = Math.Max(0, (war.End - now) / 60000) + 1;
            Phone.Send("TURF", why.ToUpper() + " THE WAR FOR " + war.Zone.ToUpper() + " GOES ON WITHOUT YOU. "
                + (fighting > 0 ? fighting + " OF YOUR CREW ARE STILL FIGHTING THERE (" + war.Kills + "/" + war.Need
                    + " RIVALS DOWN, " + war.OurLost + "/" + war.OurLimit + " OF YOUR PEOPLE LOST)."
                    : "NOBODY IS FIGHTING THERE NOW.")
                + " BE BACK WITHIN ABOUT " + left + " MIN (RED BLIP) TO FINISH IT.");
            Util.Trace("war: virtual (" + why + "), " + fighting + " crew fighting, kills " + war.Kills + "/" + war.Need);
        }

        // in virtual mode: your people and the rivals battle every 20 s in the
        // background; roll results put your people down; when you come back the
        // battle follows you again.
        private void VirtualWarTick(Ped pl, int now, bool dead)
        {
            if (war == null || !war.Virtual) { return; }
            // A living player within 250 (ground distance) of the war brings it back, unless a
            // mission pause is on.
            if (!dead && Compat.Ok(pl) && !Director.Paused
                && Ui.Dist2D(pl.Position, war.Pos) < 250f)
            {
                ResumeWar(pl, now);
                return;
            }
            // Timeout is checked before the sweep, so a war past its end fails instead of
            // simulating.
            if (now > war.End)
            {
                FailWar("The war for " + war.Zone + " is over: you were not there to finish it. The rivals held the zone.");
                return;
            }
            if (now < war.NextSim) { return; }
            war.NextSim = now + 20000;
            List<Member> fighters = new List<Member>();
            float allyPower = 0f;
            // Ally power sums only living members marked "war"; the rivals still needed are Need
            // minus Kills.
            foreach (Member mb in crew)
            {
                if (mb.Away == "war" && mb.Alive)
                {
                    fighters.Add(mb);
                    allyPower += WarSim.AllyPower(mb.Level, mb.Weapon);
                }
            }
            int killed; int detained;
            WarSim.Tick(allyPower, war.Need - war.Kills, fighters.Count, rng, out killed, out detained);
            war.Kills += killed;
            if (detained > 0)
            {
                // The lowest-level fighter takes the loss, and each sweep costs at most one of
                // your people whatever detained is.
                fighters.Sort((a, b) => { return a.Level.CompareTo(b.Level); });
                Member dw = fighters[0];
                war.OurLost++;
                // A death roll by level removes the member; otherwise he is hurt, and clearing
                // Away drops him from later sweeps.
                if (rng.NextDouble() < CrewRules.DeathChance(dw.Level))
                {
                    crew.Remove(dw);
                    Phone.Send("TURF", dw.Name.ToUpper() + " (L" + dw.Level + ") WAS KILLED IN THE WAR FOR "
                        + war.Zone.ToUpper() + ".");
                }
                else
                {
                    dw.Away = null; dw.HurtUntil = now + CrewRules.HurtMs(dw.Level);
                    Phone.Send("TURF", dw.Name.ToUpper() + " WENT DOWN IN THE WAR FOR " + war.Zone.ToUpper() + " (OUT FOR A WHILE).");
                }
            }
            // A win is checked before the loss limit, so a sweep that reaches both counts as won.
            if (war.Kills >= war.Need) { WinWar(); return; }
            if (war.OurLost >= war.OurLimit)
            {
                FailWar(war.OurLimit + " of your people went down - the gang war for " + war.Zone + " is lost.");
                return;
            }
            if (now >= war.NextNote)
            {
                war.NextNote = now + 60000;
                // Shows whole minutes left, at least 1.
                int left = Math.Max(1, (war.End - now) / 60000);
                Phone.Send("TURF", "WAR FOR " + war.Zone.ToUpper() + ": " + war.Kills + "/" + war.Need
                    + " RIVALS DOWN, " + war.OurLost + "/" + war.OurLimit + " OF YOUR PEOPLE LOST, "
                    + (fighters.Count > 0 ? fighters.Count + " OF YOUR CREW STILL FIGHT" : "NOBODY IS FIGHTING")
                    + ". ABOUT " + left + " MIN LEFT: COME BACK (RED BLIP).");
            }
        }

        // back at the zone: the war continues where it was (bodies kept).
        private void ResumeWar(Ped pl, int now)
        {
            war.Virtual = false;
            Util.DropBlip(ref war.B);
            war.NextSpawn = now + 2000; war.OutSince = 0;
            warStartTick = now; warLastFoot = now + 5000;
            war.Spawned = war.Kills; // bodies from the background battle count as spawned
            war.End += 30000; // time lost doesn't count against you
            // your crew comes back into the battle with you
            List<Member> back = new List<Member>();
            // Only living members still marked "war" come back.
            foreach (Member mb in crew) { if (mb.Away == "war" && mb.Alive) { back.Add(mb); } }
            bool carred = false;
            if (back.Count > 0 && cattack != null)
            {
                // The job's men are replaced with the returning fighters.
                cattack.Men.Clear();
                cattack.Men.AddRange(back);
                // Joined false and Arrived 0 make CrewJobArrived treat the cars as a fresh
                // arrival; NoBump keeps it from raising the loss limit again.
                cattack.Joined = false; cattack.Arrived = 0; cattack.NoBump = true; cattack.Live = true;
                // Marked away on the job while they ride in.
                foreach (Member mb in back) { mb.Away = cattack.Tag; mb.HurtUntil = now + 900000; }
                // SpawnAttackCar removes and sends home everyone it can't seat; false means no car
                // carried anyone.
                carred = SpawnAttackCar(cattack, pl, now);
                if (!carred)
                {
                    // no car could spawn: they are already in the zone on foot
                    cattack.Men.Clear();
                    // The list is rebuilt from back, since SpawnAttackCar removed the men it could
                    // not seat.
                    cattack.Men.AddRange(back);
                    foreach (Member mb in back)
                    {
                        mb.Away = null; mb.HurtUntil = 0;
                        if (mb.Ped == null)
                        {
                            // A member without a ped gets one near the player, using his own
                            // gang's models or the war's gang; Setup binds it to him.
                            Ped p = Compat.Spawn(ModelsFor(mb.Gang >= 0 ? mb.Gang : war.Gang), ArrivalSpot(pl, 40f, 70f, false), rng);
                            if (p != null) { Bus.AddSpecial(p); Setup(mb, p); }
                        }
                    }
                    cattack.Joined = true;
                    foreach (Member mb in back)
                    {
                        // Only men who have a ped become allies; those whose spawn failed stay off
                        // the field.
                        if (mb.Ped != null) { mb.WarAlly = true; mb.Armed = false; }
                    }
                }
            }
            Ui.Msg("You are back: the war for " + war.Zone + " is live again (" + war.Kills + "/" + war.Need + " rivals down, "
                + war.OurLost + "/" + war.OurLimit + " of your people lost)."
                + (back.Count > 0 ? " Your crew is coming back in." : ""));
            Util.Trace("war: resumed, " + back.Count + " crew");
        }

        // attack cars, releases and the background report
        private void CrewAttackTick(int now)
        {
            // Releases from finished wars are processed even when no attack is running.
            LeavingTick(now);
            if (cattack == null) { return; }
            CrewAttackJob j = cattack;
            Ped pl = Player.Character;
            if (j.Live)
            {
                // Before joining and with no war: a player more than 350 away (ground distance)
                // sends the crew in alone; otherwise, once every car is gone and none ever
                // arrived, they go in on foot.
                if (!j.Joined && war == null)
                {
                    if (Compat.Ok(pl) && Ui.Dist2D(pl.Position, j.Pos) > 350f)
                    {
                        ConvertToBackground(j, "You left the zone: your crew goes in alone and reports later.");
                    }
                    else
                    {
                        j.Cars.RemoveAll(c => { return !backups.Contains(c); });
                        if (j.Cars.Count == 0 && j.Arrived == 0)
                        {
                            ConvertToBackground(j, "The cars did not make it - your crew goes in on foot and reports later.");
                        }
                    }
                }
                else if (war == null)
                {
                    // the war is over: the crew that came goes home
                    j.Joined = false; CrewWarEnded(false);
                }
                // A live job never reaches the background report below.
                return;
            }
            // in the background: report here when back with the player
            if (now < j.Ends) { return; }
            // The job ends before the report, so nothing is reported twice.
            cattack = null;
            List<string> lines = new List<string>();
            if (j.Success)
            {
                // The zone is added only if you don't already own it and there is room under
                // MaxTurfs; the crew still gets XP and the report either way.
                if (FindTurf(j.Zone) == null && turfs.Count < MaxTurfs)
                {
                    turfs.Add(new Turf { Name = j.Zone, Gang = j.Gang, Pos = j.Pos });
                    Raids.Protect(Boroughs.Norm(j.Zone), Raids.RandomProtectMinutes());
                    // The zone is now yours, so its trust entry and any buy offer are dropped.
                    trust.Remove(Boroughs.Norm(j.Zone));
                    trustOffered.Remove(Boroughs.Norm(j.Zone));
                    // Pushes the next rival raid to at least ten minutes out; a later one already
                    // set is kept.
                    nextRival = Math.Max(nextRival, now + 600000); // no rival counter-raid right on top
                    RefreshGangs();
                    Rep.Add("turf", 3f, "your crew took " + j.Zone);
                    Rep.FavorAdd(j.Gang, -10f, "your crew took their turf");
                    Rep.StyleAddCapped("crewattack", -2f, 8f, 3600000, "took a turf by force");
                    // depthWon is an optional hook and is called only when set.
                    if (depthWon != null) { depthWon(j.Zone, j.Gang); }
                }
                foreach (Member mb in j.Men)
                {
                    if (!crew.Contains(mb)) { continue; }
                    GiveXp(mb, 15);
                    SendHome(mb, now);
                    // Each member has a 35% chance of being hurt for half his usual time.
                    if (rng.NextDouble() < 0.35)
                    {
                        mb.HurtUntil = now + CrewRules.HurtMs(mb.Level) / 2;
                        lines.Add(mb.Name + " is hurt");
                    }
                }
                Phone.Send("TURF", "YOUR CREW TOOK " + j.Zone.ToUpper() + " FROM THE "
                    + Gangs.All[Math.Max(0, Math.Min(Gangs.All.Length - 1, j.Gang))].Name.ToUpper()
                    + ". IT IS YOURS NOW. THEIR LEADER RAN: LOOK FOR THE YELLOW BLIP ON THE MAP."
                    + (lines.Count > 0 ? " " + string.Join(", ", lines.ToArray()).ToUpper() + "." : ""));
            }
            else
            {
                foreach (Member mb in j.Men)
                {
                    if (!crew.Contains(mb)) { continue; }
                    SendHome(mb, now);
                    // Failure rolls death by level first; survivors get 5 XP, then a bust roll (10
                    // min), and whoever escapes both is hurt.
                    if (rng.NextDouble() < CrewRules.DeathChance(mb.Level))
                    {
                        crew.Remove(mb);
                        lines.Add(mb.Name + " (L" + mb.Level + ") WAS KILLED");
                    }
                    else
                    {
                        GiveXp(mb, 5);
                        if (rng.NextDouble() < CrewRules.BustChance(mb.Level))
                        {
                            mb.BustedUntil = now + 600000;
                            lines.Add(mb.Name + " WAS BUSTED");
                        }
                        else
                        {
                            mb.HurtUntil = now + CrewRules.HurtMs(mb.Level);
                            lines.Add(mb.Name + " IS HURT");
                        }
                    }
                }
                // The rivals' trust there rises by 5, capped at 100.
                trust[Boroughs.Norm(j.Zone)] = Math.Min(100f, TrustOf(j.Zone) + 5f);
                // AggroAdd is an optional hook.
                if (Bus.AggroAdd != null) { Bus.AggroAdd(j.Zone, 20f); }
                Phone.Send("TURF", "YOUR CREW FAILED TO TAKE " + j.Zone.ToUpper() + ". " + string.Join(", ", lines.ToArray()).ToUpper()
                    + (lines.Count > 0 ? "." : "")
                    + " THE RIVALS ARE ANGRY: MORE ATTACKS ON YOUR TURFS FOR A WHILE. THE SURVIVORS ARE BACK AT THE SAFEHOUSE.");
            }
            Save();
        }

        // buying in bulk (or being ripped off): every district that gang controls
        // and you don't yet has its trust docked; your own people notice that you
        // deal with the enemy.
        private void BulkDeal(int gang, bool ripped)
        {
            if (gang < 0 || gang >= Gangs.All.Length) { return; }
            // The hit is 10 when ripped off, 4 otherwise, times TrustHitMul: with a multiplier of
            // 1.5 that is 15 or 6.
            float f = (ripped ? 10f : 4f) * Rep.TrustHitMul();
            int n = 0;
            int nowClose = 0;
            foreach (string z in Gangs.ZonesOf(gang))
            {
                // Your own turfs and outsider zones, compared by normalized name, keep their
                // trust.
                if (FindTurf(z) != null) { continue; }
                bool outsiderTurf = false;
                foreach (OutsiderZone q in outsiders) { if (Boroughs.Norm(q.Name) == z) { outsiderTurf = true; } }
                if (outsiderTurf) { continue; }
                float before = TrustOf(z);
                // Trust never drops below 0.
                float after = Math.Max(0f, before - f);
                trust[z] = after;
                n++;
                // A zone counts as newly open only when this deal takes it from 70 or more to
                // below 70 and it wasn't offered before: 72 minus 4 counts, 80 minus 4 doesn't.
                if (before >= 70f && after < 70f && trustOffered.Add(z)) { nowClose++; }
            }
            LoyaltyOutside(DepthRules.BulkDealLoyaltyLoss(ripped));
            Phone.Send("TURF", "THE " + Gangs.All[gang].Name.ToUpper()
                + (ripped ? " HATE YOU NOW: THEIR PEOPLE LOSE ALL FAITH IN THEIR LEADERS (" : " LEADERS LOSE SOME OF THEIR PEOPLE'S TRUST (")
                + n + " DISTRICTS)." + (nowClose > 0 ? " IN " + nowClose
                    + " OF THEM YOU CAN NOW CALL A MEETING TO BUY THE TURF (J THERE)." : "")
                + " YOUR OWN PEOPLE ARE UNEASY ABOUT YOU DEALING WITH THE ENEMY.");
            Save();
        }

        // friendly bangers show up for a favour: up to three men in a car, 5 minutes.
        // only a gang that likes you (Rep.Friendly) does it, and not during missions.
        private void FriendlyBackup(int gang)
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl) || gang < 0 || gang >= Gangs.All.Length) { return; }
            int now = Environment.TickCount;
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            if (!Rep.Friendly(gang)) { Ui.Msg("The " + Gangs.All[gang].Name + " do not like you enough for that."); return; }
            // Cooldowns are per gang in milliseconds; the wait is shown in whole minutes rounded
            // down.
            if (now < allyCooldown[gang])
            {
                Ui.Msg("They already did you a favour. Again in " + ((allyCooldown[gang] - now) / 60000) + " min.");
                return;
            }
            // No more than two ally cars at a time.
            if (allyCars.Count >= 2) { Ui.Msg("Help is already on its way."); return; }
            Vehicle v = null;
            Vector3 spot = pl.Position;
            for (int tries = 0; tries < 4 && v == null; tries++)
            {
                spot = ArrivalSpot(pl, 90f, 150f, true);
                // The first model tried shifts with each spot, so each spot starts on a different
                // model.
                for (int mi = 0; mi < BackupModels.Length && v == null; mi++)
                {
                    try { v = Util.MakeCar(new Model(BackupModels[(tries + mi) % BackupModels.Length]), spot); }
                    catch { }
                    if (!Compat.Ok(v)) { v = null; }
                }
            }
            // Failing here costs nothing: no favour or cooldown has been charged yet.
            if (v == null) { Ui.Msg("They could not get a car right now (nothing was asked of them)."); return; }
            AllyCar ac = new AllyCar { V = v, Start = now, Gang = gang, NextOrder = now + 3000 };
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            // Up to three men; a failed spawn or warp leaves that seat empty and goes on to the
            // next.
            for (int i = 0; i < 3; i++)
            {
                Ped p = Compat.Spawn(ModelsFor(gang), spot, rng);
                if (p == null) { continue; }
                Compat.Arm(p); Compat.Holster(p); Bus.AddSpecial(p);
                if (!Util.Warp(p, v, seats[i])) { try { p.Delete(); } catch { } continue; }
                ac.Men.Add(p);
            }
            // With nobody on board the car is deleted and neither favour nor cooldown is charged.
            if (ac.Men.Count == 0)
            {
                try { v.Delete(); } catch { }
                Ui.Msg("Nobody could come right now.");
                return;
            }
            Rep.FavorAdd(gang, -15f, "you called in a favour");
            // The gang won't help again for 15 min.
            allyCooldown[gang] = now + 900000;
            try { ac.B = v.AttachBlip(); ac.B.Color = BlipColor.Green; Util.NameBlip(ac.B, "Friends"); }
            catch { }
            try { ac.Men[0].Task.DriveTo(v, pl.Position, 60f, false, false); }
            catch { }
            allyCars.Add(ac);
            Rep.StyleAddCapped("pro", 0.5f, 6f, 3600000, "friends in the right places");
            Ui.Msg("The " + Gangs.All[gang].Name + " send " + ac.Men.Count + " men (green blip). They fight for you for 5 minutes, then they go home.");
        }

        /// <summary>
        /// Each ally car loses its blip, its men lose their special tag and are set wandering, and
        /// men and cars are marked no longer needed so the game can clean them up; the list is then
        /// emptied.
        /// </summary>
        private void ReleaseAllies()
        {
            foreach (AllyCar c in allyCars)
            {
                Util.DropBlip(ref c.B);
                foreach (Ped p in c.Men)
                {
                    Bus.RemoveSpecial(p);
                    if (Compat.Ok(p)) { try { Compat.Wander(p); p.NoLongerNeeded(); } catch { } }
                }
                if (Compat.Ok(c.V)) { try { c.V.NoLongerNeeded(); } catch { } }
            }
            allyCars.Clear();
        }
    }
}
