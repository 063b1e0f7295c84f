/*
 * Keeps the crew around the player, and sends crew or gang backup to him by car. UpdateFollowers
 * runs from the script tick and acts at most once a second. It reads the player's state once (in a
 * car, boarding, shooting, hurt, sprinting, in water) and then walks every live member through a
 * fixed order of checks, where the first one that acts usually skips the rest for that member. It
 * shares timers and per-member fields such as NextGo, NextBoard, Entering and BoardTries with
 * RideTick, which it calls last. CallGangCar and SummonByCar spawn vehicles and drivers at an
 * ArrivalSpot, wrap them in BackupCar entries in the backups list and order them to drive to the
 * player; members who get no vehicle are handed to SummonOnFoot.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Crew followers and crew backup by car.
    public partial class CrewTurf : Script
    {
        // ==================================================================== FOLLOWERS

        private void UpdateFollowers(Ped pl, int now)
        {
            // The per-member work below only runs when nextFollow has passed, and each run pushes
            // it 1000 ms ahead of TickCount.
            if (now < nextFollow) return;
            nextFollow = now + 1000;

            bool any = false;
            // any becomes true at the first member whose ped still exists and is alive; downed
            // members still count here.
            foreach (Member mm in crew) if (mm.Ped != null && Compat.Ok(mm.Ped) && !Compat.Dead(mm.Ped)) { any = true; break; }
            // ExpireTemps runs before the early return, so temporary members keep expiring even
            // when nobody is in the world.
            ExpireTemps(now);
            if (!any) // nobody left in the world
            {
                // With the flag cleared, the next time the player is found in a car it counts as a
                // new car (see newCar), so boarding counters start fresh.
                followerPrevInCar = false;
                return;
            }

            bool pleaf = false;
            Vehicle pcar = null;
            // Any exception keeps pleaf false and pcar null, and the tick then goes on as if the
            // player were on foot.
            try { pleaf = pl.isInVehicle(); if (pleaf) pcar = pl.CurrentVehicle; } catch { }
            bool getting = false;
            // Boarding is only asked for while the player is on foot. inCar treats climbing in
            // like sitting in, so members start boarding before the player is seated.
            try { getting = !pleaf && Function.Call<bool>("IS_CHAR_GETTING_IN_TO_A_CAR", Compat.A(pl)); } catch { }
            // lastCarTick is the last tick the player was in or entering a car; the leave orders
            // and the 3–40 s post-exit teleport below measure from it.
            if (pleaf || getting) lastCarTick = now;
            bool inCar = pleaf || getting;
            playerBoarding = inCar;

            // LEAVE window
            if (now - leaveWindowStart > 30000) { leaveWindowStart = now; leaveOrders = 0; }

            // Bodyguard masks are synced before the arming pass.
            SyncBodyguardMasks();

            // guns only while the player has one out, for a war ally, or with a wanted level
            bool gunInHand = GunInHand(pl);
            // m.Armed records the last decision, so guns are given or taken only when mayArm
            // changes, not on every tick; downed members are left as they are.
            foreach (Member m in crew)
            {
                if (m.Ped == null || !Compat.Ok(m.Ped) || Compat.Dead(m.Ped) || m.Down) continue;
                // Example: no gun out, not a war ally, wanted level 0 gives mayArm false, so an
                // armed member is disarmed on this tick.
                bool mayArm = gunInHand || m.WarAlly || Player.WantedLevel > 0;
                if (mayArm && !m.Armed)
                {
                    m.Armed = true;
                    GiveBodyguardGun(m.Ped, m.Weapon);
                }
                else if (!mayArm && m.Armed)
                {
                    m.Armed = false;
                    TakeBodyguardGuns(m.Ped);
                    // Only the Dealer role gets the bat back after the guns are removed.
                    if (m.Role == MemberLook.Dealer)
                    {
                        // dealers still carry the bat (equipment, not a gun)
                        try { m.Ped.Weapons.BaseballBat.Ammo = 1; m.Ped.Weapons.BaseballBat.Select(); } catch { }
                    }
                }
            }

            // NEW PLAYER VEHICLE: forget all boarding history, everybody may ask again
            bool newCar = pleaf && (!followerPrevInCar || (pcar != null && lastCarVehicle != null && !pcar.Equals(lastCarVehicle)));
            // newCar is true when the player sits in a car and did not on the last run, or when he
            // went straight into a different vehicle than lastCarVehicle.
            if (newCar)
            {
                // carEnteredAt starts the clocks for the 5 s NeedsOwnVehicle grace, MayOrderBoard
                // and the 15 s long-range warp below.
                carEnteredAt = now;
                lastCarVehicle = pcar;
                foreach (Member m in crew) { m.BoardTries = 0; m.NextBoard = 0; m.Entering = false; m.NoSeat = false; }
            }
            // On foot the remembered car is dropped, so the next car is always new.
            if (!pleaf) lastCarVehicle = null;

            // When the player has just stepped out, any seat booking by a walking member ends.
            if (!pleaf && followerPrevInCar) foreach (Member m in crew) m.Entering = false;
            // This is updated only after newCar, because newCar compares against the value from
            // the previous run.
            followerPrevInCar = pleaf;

            // the player is getting in: a crew member at the wheel of a nearby car steps out
            if (getting && now >= nextKick)
            {
                // The driver-seat check runs at most once per 10 s while the player is entering.
                nextKick = now + 10000;
                try
                {
                    // Any vehicle within 7 m whose driver is a crew ped gets that ped out; a car
                    // the player himself drives is skipped.
                    Vehicle[] near = World.GetVehicles(pl.Position, 7f);
                    if (near != null)
                        foreach (Vehicle v in near)
                        {
                            if (!Compat.Ok(v)) continue;
                            Ped drv = v.GetPedOnSeat(VehicleSeat.Driver);
                            if (!Compat.Ok(drv) || drv.Equals(pl)) continue;
                            foreach (Member m in crew) if (m.Ped != null && m.Ped.Equals(drv))
                                { Util.Trace("followers: the crew member in the driver seat steps out for you"); drv.Task.LeaveVehicle(v, false); }
                        }
                }
                catch { }
            }

            // remember the vehicle the player is driving (anti car-theft recovery)
            if (pleaf && pcar != null)
            {
                try
                {
                    Ped drv = pcar.GetPedOnSeat(VehicleSeat.Driver);
                    // droveVehicle and droveAt remember the last car and tick where the player
                    // himself held the wheel.
                    if (drv != null && drv.Equals(pl)) { droveAt = now; droveVehicle = pcar; }
                }
                catch { }
            }
            else if (droveVehicle != null && Compat.Ok(droveVehicle))
            {
                // player left that vehicle: was it stolen (a followed NPC now drives it)?
                if (now - recoverWindowStart > 60000) { recoverWindowStart = now; recoveries = 0; }
                // Who is at the wheel now of the car the player last drove; a crew member here
                // means he took the seat.
                Ped drv = null; try { drv = droveVehicle.GetPedOnSeat(VehicleSeat.Driver); } catch { }
                bool isDev = false; Member devM = null;
                // isDev is true only if that driver is a crew ped, and devM is then his member
                // entry.
                if (drv != null) foreach (Member m in crew) if (m.Ped != null && m.Ped.Equals(drv)) { isDev = true; devM = m; }
                // FollowRules decides from whether a drive was recorded, the time since, whether a
                // crew ped drives, and the recoveries in the current 60 s window.
                if (FollowRules.ShouldRecoverSeat(droveAt != 0, now - droveAt, isDev, recoveries))
                {
                    recoveries++;
                    // The 8 s block stops boarding orders from putting a member back into the
                    // driver seat while the swap happens.
                    boardBlockUntil = now + 8000; // nobody may grab a seat while we recover
                    Util.Trace("followers: " + devM.Name + " took the driver seat while you drove - he steps out and you are sent back to the wheel");
                    try { devM.Ped.Task.LeaveVehicle(droveVehicle, false); } catch { }
                    try { pl.Task.EnterVehicle(droveVehicle, VehicleSeat.Driver); } catch { }
                    // Clearing droveAt keeps the same exit from starting another recovery until
                    // the player drives again.
                    droveAt = 0;
                }
                else if (now - droveAt > 3500) droveVehicle = null; // normal exit or ped just nearby
            }

            // player shooting from a car: the ped he is aiming at
            Ped shooter = null;
            // Only a player in a car who is shooting gets a target: the first ped within 45 m, not
            // ours and alive, that he aims at.
            if (pleaf && Bus.Shooting())
            {
                Ped[] aps = World.GetPeds(pl.Position, 45f);
                if (aps != null)
                    foreach (Ped p in aps)
                    {
                        if (!Compat.Ok(p) || Compat.Dead(p) || p.Equals(pl) || IsOurPed(p)) continue;
                        if (Compat.AimedAt(Player, p)) { shooter = p; break; }
                    }
            }

            // witnesses to be chased (the delegate may be unset)
            List<Ped> witnesses = Bus.WitnessPeds != null ? Bus.WitnessPeds() : null;

            // attacker stays null in a car, while boarding or with any wanted level; cops are
            // handled by the cop-fire step instead.
            Ped attacker = null;
            bool melee = false;
            // on foot without a wanted level: a ped within 9 m that hurt the player,
            // not one of ours, not a cop
            if (!pleaf && !getting && Player.WantedLevel == 0)
            {
                // melee also picks the fight style below: a melee fight, or no shooting, makes
                // members fight by hand.
                try { melee = Function.Call<bool>("IS_CHAR_IN_MELEE_COMBAT", Compat.A(pl)); } catch { }
                if (melee || Bus.Shooting())
                {
                    Ped[] aps = null;
                    try { aps = World.GetPeds(pl.Position, 9f); } catch { }
                    if (aps != null)
                        foreach (Ped p in aps)
                        {
                            if (!Compat.Ok(p) || Compat.Dead(p) || p.Equals(pl) || IsOurPed(p) || Compat.IsCop(p)) continue;
                            // The first ped in the list within 9 m that has damaged the player
                            // becomes the target, whatever GetPeds order gives.
                            if (Compat.DamagedBy(p, pl)) { attacker = p; break; }
                        }
                }
            }

            // a sprinting player makes the crew run after him
            float pSpeed = 0f;
            // Horizontal speed only, so a fall does not count as sprinting; for example a velocity
            // of (3, 4, z) gives 5.
            try { Vector3 pv = pl.Velocity; pSpeed = (float)Math.Sqrt(pv.X * pv.X + pv.Y * pv.Y); } catch { }
            bool sprinting = !pleaf && FollowRules.PlayerSprinting(pSpeed);

            // remember the last dry ground the player stood on (drowning fix)
            bool playerWater = !pleaf && Util.InWater(pl);
            // lastDry is refreshed on every run while the player is dry or in a car, and frozen
            // while he swims.
            if (!playerWater) lastDry = pl.Position;

            foreach (Member m in crew)
            {
                Ped p = m.Ped;
                if (p == null || !Compat.Ok(p) || Compat.Dead(p)) continue;

                // a crew member who stays beyond the configured distance (default 300 m) for the
                // configured time (default 20 s) goes back to the safehouse
                float fd = Ini.I("Tuning", "SendHomeMetres", 300, 0, 5000);
                // fd 0 turns sending home off. Temporary members and those in a chase are never
                // sent home, and coming back within range resets FarSince.
                if (fd > 0f && !m.Temp && !m.InChase && Ui.Dist(p.Position, pl.Position) > fd)
                {
                    if (m.FarSince == 0) m.FarSince = Math.Max(1, now); // +1 so a tick-0 start still counts
                    else if (now - m.FarSince > Ini.I("Tuning", "SendHomeSeconds", 20, 5, 600) * 1000)
                    {
                        m.FarSince = 0;
                        Util.Trace("followers: " + m.Name + " was more than " + fd + " m away - sent back to the safehouse");
                        // Release and SendHome run before Save so the stored state no longer shows
                        // him as a follower, and continue stops any more orders for him.
                        Release(m, true);
                        SendHome(m, now);
                        Ui.Msg(m.Name + " was too far away and went back to the safehouse. Summon him again from F9.");
                        Save();
                        continue;
                    }
                }
                else m.FarSince = 0;

                // Members flagged InChase get no follower orders at all.
                if (m.InChase) continue;

                // in a car: shoot at the ped the player aims at
                if (shooter != null && p.isInVehicle() && now - m.NextGo > 1500) { m.NextGo = now; try { Util.ShootFrom(p, shooter); } catch { } continue; }

                // a witness chase ends when the rules no longer allow it
                if (m.Chasing != null && !FollowRules.MayChaseWitness(pleaf, getting,
                        witnesses != null && witnesses.Contains(m.Chasing)))
                { m.Chasing = null; try { p.Task.ClearAll(); } catch { } }
                // Witness chases happen only while the player is on foot and not boarding, and
                // never for a downed member.
                if (!pleaf && !getting && !m.Down)
                {
                    Vector3 psp = pl.Position;
                    bool chasing = m.Chasing != null;
                    if (chasing && (!Compat.Ok(m.Chasing) || Compat.Dead(m.Chasing)))
                    {
                        // Only a target that still exists and is dead feeds the "witness" style; a
                        // deleted target just ends the chase.
                        if (Compat.Ok(m.Chasing) && Compat.Dead(m.Chasing)) Rep.StyleAddCapped("witness", -1f, 10f, 3600000, "a witness was silenced");
                        m.Chasing = null; chasing = false;
                        try { p.Task.ClearAll(); } catch { }
                    }
                    if (!chasing && witnesses != null)
                    {
                        // Picks the witness nearest to the member, within 40 m of him and within
                        // 70 m of the player. Example: witnesses at 30 m and 20 m from the member,
                        // the 20 m one 80 m from the player, so the 30 m one is chosen.
                        Ped pick = null; float pd = 40f;
                        foreach (Ped w in witnesses)
                        {
                            float dw = Ui.Dist(p.Position, w.Position);
                            if (dw < pd && Ui.Dist(w.Position, psp) < 70f) { pd = dw; pick = w; }
                        }
                        if (pick != null)
                        {
                            m.Chasing = pick; chasing = true;
                            try { Util.Fight(p, pick); } catch { }
                        }
                    }
                    // A chasing member skips all following and boarding for this run.
                    if (chasing) continue;
                }

                bool pIn = false;
                try { pIn = p.isInVehicle(); } catch { }
                float dist = Ui.Dist(p.Position, pl.Position);

                // While both sit in vehicles, the stay-in-car order is repeated at most every 4 s.
                if (pIn && pleaf && now - m.StayAt > 4000)
                {
                    m.StayAt = now;
                    Util.StayInCar(p);
                }
                // RefreshAt is a one-shot timer; zeroing it first keeps RefreshBody from running
                // twice.
                if (m.RefreshAt != 0 && now >= m.RefreshAt)
                {
                    m.RefreshAt = 0;
                    Util.RefreshBody(p);
                }

                // wanted: shoot at the nearest cop
                if (Player.WantedLevel > 0 && !m.Down && now >= m.NextCopFire && (pIn || !inCar))
                {
                    // With a wanted level, members in a car or with the player on foot fire at the
                    // nearest cop within 70 m every 2.5 s; CopBusyUntil then holds off walking
                    // orders for 3 s.
                    Ped cop = Util.CopNearest(p.Position, 70f);
                    if (cop != null)
                    {
                        m.NextCopFire = now + 2500;
                        m.CopBusyUntil = now + 3000;
                        Util.ShootFrom(p, cop);
                    }
                }

                // in water: back to the player's last dry ground
                if (!pIn && !pleaf)
                {
                    // A member in water is put back on pavement 2–8 m from the player's last dry
                    // spot, at most every 1.5 s.
                    if (Util.InWater(p))
                    {
                        if (now - m.NextGo > 1500)
                        {
                            m.NextGo = now;
                            try { p.Position = Compat.Pavement(Ui.Around(lastDry, rng, 2f, 8f)); } catch { }
                        }
                        continue;
                    }
                    // While the player swims, members on land are left where they are.
                    if (playerWater) continue;
                }

                // During the CopBusyUntil window a member on foot keeps shooting instead of taking
                // a follow order, unless the player is boarding.
                if (now < m.CopBusyUntil && !pIn && !inCar) continue;

                // on foot: attack the ped that hurt the player
                if (attacker != null && !pIn && !m.Down && dist < 40f && now >= m.NextFight)
                {
                    // Members attack with fists, or the bat for dealers, when the player fought in
                    // melee or stopped shooting; otherwise with guns.
                    m.NextFight = now + 2500;
                    if (melee || !Bus.Shooting()) Util.FightMelee(p, attacker, m.Role == MemberLook.Dealer ? Weapon.Melee_BaseballBat : Weapon.Unarmed);
                    else Util.Fight(p, attacker);
                    continue;
                }

                // a member on foot at 15 health or less is down (E-revive); left more than
                // 120 m behind, he is released and hurt for a while
                bool nowDowned = false;
                // A member goes down only on foot and only after NoDownUntil; injury or health of
                // 15 or less counts.
                try { nowDowned = !pIn && now >= m.NoDownUntil && (p.isInjured || p.Health <= 15); } catch { }
                if (nowDowned)
                {
                    // The down message is shown once, when Down first turns true.
                    if (!m.Down)
                    {
                        m.Down = true;
                        m.DownAt = now;
                        Ui.Msg(m.Name + " is down! Walk up to him and press E to patch him up (50% health), or leave him.");
                    }
                    // Past 120 m from a downed member he is released and stays hurt for
                    // CrewRules.HurtMs of his level.
                    if (dist > 120f)
                    {
                        m.HurtUntil = now + CrewRules.HurtMs(m.Level);
                        Release(m, true);
                        Ui.Msg(m.Name + " was left behind. He will be back on his feet in a few minutes.");
                        Save();
                    }
                    continue;
                }
                // Passing the down test means health is back above 15, so the Down flag is cleared
                // before the revive check.
                if (m.Down) { m.Down = false; } // patched up (or healed): back on his feet
                ReviveCheck(m, now);
                // BOARDING PREP: the player is in or getting into a car. Clear the member's old
                // task once and hold him until he is seated.
                if (inCar && !pIn)
                {
                    // BoardPrep ensures the task clear and the block happen once per boarding, not
                    // on every run.
                    if (!m.BoardPrep)
                    {
                        m.BoardPrep = true;
                        m.Chasing = null;
                        Crumb.Set("BoardPrep ClearAllImmediately " + m.Name);
                        try { p.Task.ClearAllImmediately(); } catch { }
                        Util.Block(p, true);
                        // Zeroed timers let the first boarding or walking order go out at once.
                        m.NextGo = 0; m.NextBoard = 0;
                    }
                }
                else if (m.BoardPrep) { m.BoardPrep = false; Util.Block(p, false); }
                // From here the player sits in a car (pleaf); the else branch handles him on foot.
                if (pleaf)
                {
                    // too far from the car or the car too fast: he stops asking for a seat
                    if (!pIn && pcar != null && !m.NoSeat && now - carEnteredAt > 5000)
                    {
                        float sp = 0f; try { sp = pcar.Speed; } catch { }
                        // After the 5 s grace, FollowRules judges from distance to the car and its
                        // speed whether the member gives up on a seat.
                        if (FollowRules.NeedsOwnVehicle(Ui.Dist(p.Position, pcar.Position), sp)) m.NoSeat = true;
                    }
                    // Members are kept in the player's group while he is in a car.
                    try { if (!Player.Group.isMember(p)) Player.Group.AddMember(p); } catch { }
                    // go for any seat
                    if (!pIn && dist < 25f && pcar != null && now >= boardBlockUntil)
                    {
                        // MayOrderBoard weighs time since the car was entered, time since this
                        // member's last ask and his try count; Entering blocks a second order
                        // while one is under way.
                        if (FollowRules.MayOrderBoard(now - carEnteredAt, now - m.NextBoard, m.BoardTries) && !m.Entering)
                        {
                            // busy seats also count members already on their way to one; the
                            // engine does not reliably report boarding peds as the seat occupant
                            bool[] spare = new bool[3]; bool[] busy = new bool[3];
                            // Only the three passenger seats are offered, in this order; the
                            // driver seat is never given out here.
                            VehicleSeat[] st = { VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                            for (int k = 0; k < 3; k++)
                            {
                                spare[k] = Util.HasSeat(pcar, st[k]);
                                try { if (Compat.Ok(pcar.GetPedOnSeat(st[k]))) busy[k] = true; } catch { }
                                // busy also marks seats booked by other members still walking to
                                // them, via the seat number kept in Tele.
                                foreach (Member fm in crew) if (fm != m && fm.Entering && fm.Tele == (int)st[k]) busy[k] = true;
                            }
                            // BoardPlan returns indexes into st, and at most one is asked for
                            // here.
                            List<int> plan = FollowRules.BoardPlan(spare, busy, 1);
                            m.NextBoard = now; m.BoardTries++;
                            // An empty plan, for example all three seats busy, sets NoSeat, so he
                            // stops asking until the next new car.
                            m.NoSeat = (plan.Count == 0); // no free seat: stop asking
                            if (plan.Count > 0)
                            {
                                m.Entering = true; m.EnterAt = now; m.Tele = (int)st[plan[0]];
                                Util.Trace("followers: " + m.Name + " is asked for seat " + st[plan[0]]);
                                Crumb.Set("EnterVehicle " + m.Name + " " + st[plan[0]]);
                                // If the order throws, Entering is cleared so a later run may try
                                // again.
                                try { p.Task.EnterVehicle(pcar, st[plan[0]]); } catch { m.Entering = false; }
                                Crumb.Set("EnterVehicle done");
                            }
                        }
                        else if (m.BoardTries >= 6 && dist < 30f && now - m.NextBoard >= 4000)
                        { // asked often enough: warp into the first free seat
                            // After six asks, a member within 30 m is warped into the first empty
                            // seat, at most every 4 s, stopping at the first warp that works.
                            m.NextBoard = now;
                            foreach (VehicleSeat fallback in new VehicleSeat[] { VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear })
                            {
                                bool occ = false;
                                try { if (Compat.Ok(pcar.GetPedOnSeat(fallback))) occ = true; } catch { }
                                if (!occ && Util.Warp(p, pcar, fallback)) break;
                            }
                        }
                    }
                    else if (!pIn && dist > 200f && now - carEnteredAt > 15000
                        && now - m.NextGo > 4000 && pcar != null)
                    {
                        // After 15 s in the car, a member more than 200 m away is warped into a
                        // free seat at most every 4 s.
                        m.NextGo = now;
                        bool placed = false;
                        foreach (VehicleSeat seat in new VehicleSeat[] { VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear })
                        {
                            bool occ = false; try { if (Compat.Ok(pcar.GetPedOnSeat(seat))) occ = true; } catch { }
                            if (occ) continue;
                            if (Util.Warp(p, pcar, seat)) { placed = true; }
                            if (placed) break;
                        }
                        // every seat taken / warp failed: drop him a few steps from the player
                        if (!placed) { try { p.Position = Compat.Pavement(Ui.Around(pl.Position, rng, 6f, 12f)); } catch { } }
                    }
                    else if (m.Entering && !pIn && now - m.EnterAt > 9000) m.Entering = false;
                }
                else
                {
                    // On foot, a member still in a car is ordered out, limited by MayOrderLeave
                    // and the 30 s leaveOrders window.
                    if (pIn)
                    {
                        // the player is on foot: order the member out of the car (LEAVE anti-spam)
                        if (FollowRules.MayOrderLeave(pleaf, getting,
                                now - lastCarTick, leaveOrders) && now - m.NextGo > 2500)
                        {
                            m.NextGo = now;
                            // leaveOrders counts orders for all members together within the
                            // current window.
                            leaveOrders++;
                            try { p.Task.LeaveVehicle(p.CurrentVehicle, false); } catch { }
                        }
                    }
                    else if (dist > 60f && now - m.NextGo > 4000)
                    {
                        // teleporter failsafe: too far behind -> a pavement point next to the player
                        m.NextGo = now;
                        // More than 60 m behind: he is put on pavement 5–10 m from the player, at
                        // most every 4 s.
                        try { p.Position = Compat.Pavement(Ui.Around(pl.Position, rng, 5f, 10f)); } catch { }
                    }
                    else if (dist > 35f && now - lastCarTick > 3000 && now - lastCarTick < 40000 && now - m.NextGo > 4000)
                    {
                        // the player stepped out of a car a short while ago: teleport him close
                        m.NextGo = now;
                        // Between 35 and 60 m, and 3–40 s after the player left a car, the same
                        // jump is made so riders catch up after an exit.
                        try { p.Position = Compat.Pavement(Ui.Around(pl.Position, rng, 5f, 10f)); } catch { }
                    }
                    else if (dist > 9f && now - m.NextGo > 1500)
                    {
                        // follow on foot; run when the player sprints or he is far behind
                        m.NextGo = now;
                        // The goal is 3.5 m short of the player; he runs when the player sprints
                        // or he is more than 25 m behind.
                        Util.GoNav(p, Util.ShortOf(pl.Position, p.Position, 3.5f), sprinting || dist > 25f);
                    }
                }
            }
            // Crumb marks bracket RideTick, which gets the car state read on this run.
            Crumb.Set("RideTick");
            RideTick(pl, now, pleaf, pcar);
            Crumb.Set("RideTick done");
        }

        // backup car models: the [Tuning] BackupCars list, else the defaults
        private static string[] BackupModels
        {
            // Built on first use and kept in a static cache, even when it falls back to the
            // defaults, so the INI is read once.
            get
            {
                if (backupModelsCache != null) return backupModelsCache;
                string[] models = DefaultBackupModels;
                try
                {
                    string raw = Ini.Get("Tuning", "BackupCars");
                    if (!string.IsNullOrEmpty(raw))
                    {
                        List<string> list = new List<string>();
                        foreach (string part in raw.Split(','))
                        {
                            // Entries are trimmed and lowercased, and only names of 1 to 23
                            // characters are kept; for example "A, ,b" gives "a" and "b".
                            string name = part.Trim().ToLowerInvariant();
                            if (name.Length > 0 && name.Length < 24) list.Add(name);
                        }
                        // An empty or unusable list keeps DefaultBackupModels.
                        if (list.Count > 0) models = list.ToArray();
                    }
                }
                catch { }
                backupModelsCache = models;
                return models;
            }
        }

        /// <summary>
        /// Counts members riding in backup cars; a gang car adds only a driver to Crew, so it
        /// counts 0 here.
        /// </summary>
        private int PendingBackup()
        {
            int n = 0;
            foreach (BackupCar bc in backups) n += bc.Members.Count;
            return n;
        }

        // ARRIVAL SPOT: on a street near the player's height, on his island; with 'behind'
        // a spot the player is not facing is preferred, one he faces is only the fallback.
        private Vector3 ArrivalSpot(Ped pl, float minD, float maxD, bool behind)
        {
            // Island 0 or less turns the same-island check off.
            int isl = Boroughs.Island(pl.Position);
            // The first guess is not checked, so if all 18 tries fail this spot is returned as it
            // is.
            Vector3 best = World.GetNextPositionOnStreet(Ui.Around(pl.Position, rng, minD, maxD));
            for (int tries = 0; tries < 18; tries++)
            {
                Vector3 c = World.GetNextPositionOnStreet(Ui.Around(pl.Position, rng, minD, maxD));
                // Candidates more than 6 m above or below the player are skipped, along with those
                // on another island.
                if (Math.Abs(c.Z - pl.Position.Z) > 6f) continue;
                if (isl > 0 && Boroughs.Island(c) != isl) continue;
                // With behind, a spot the player faces only replaces best and the search goes on;
                // the first spot he does not face is returned. Without behind, the first valid
                // spot is returned.
                if (behind && Util.Facing(pl, c, 100f)) best = c;
                else return c;
            }
            return best;
        }

        // a local gang for the call: the turf the player stands on, else the zone's gang,
        // else any crew turf, else any gang
        private int LocalGangIndex()
        {
            Ped pl = Player.Character;
            Turf here = Compat.Ok(pl) ? TurfAt(pl) : null;
            // -1 marks that no gang is found yet; each fallback runs only while it is still
            // negative.
            int g = here != null ? here.Gang : -1;
            if (g < 0)
            {
                try { g = Gangs.NativeGang(Boroughs.Norm(curZone), 0); } catch { g = -1; }
            }
            if (g < 0 && turfs.Count > 0) g = turfs[rng.Next(turfs.Count)].Gang;
            // The last fallback always yields a valid index into Gangs.All.
            if (g < 0) g = rng.Next(Gangs.All.Length);
            return g;
        }

        // ==================================================================== GANG CAR ($300 BLACK)

        private void CallGangCar()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            int now = Environment.TickCount;
            // Checks run in this order, and each leaves the money as it is.
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            if (now < nextGangCar) { Ui.Msg("The next gang car can come in " + ((nextGangCar - now) / 1000) + " s."); return; }
            // The price is truncated after scaling; for example a BackupMul of 1.5 gives 450.
            int price = (int)(300f * Rep.BackupMul());
            if (Player.Money < price) { Ui.Msg("A gang car costs $" + price + "."); return; }
            int gang = LocalGangIndex();
            Vehicle car = null;
            Vector3 spot = pl.Position;
            // Up to four arrival spots are tried. At each, the gang's model comes first, then
            // every backup model starting at an offset of a.
            for (int a = 0; a < 4 && car == null; a++)
            {
                spot = ArrivalSpot(pl, 90f, 150f, true);
                // The modulo wraps gangs beyond the model list back to its start.
                string mdl = GangCarModels[gang % GangCarModels.Length];
                try { car = Util.MakeCar(new Model(mdl), spot); } catch { }
                if (!Compat.Ok(car)) car = null;
                for (int tries = 0; tries < BackupModels.Length && car == null; tries++)
                {
                    try { car = Util.MakeCar(new Model(BackupModels[(a + tries) % BackupModels.Length]), spot); } catch { }
                    if (!Compat.Ok(car)) car = null;
                }
            }
            if (car == null) { Ui.Msg("No car is available right now - try again in a moment (nothing was charged)."); return; }
            Ped driver = Compat.Spawn(ModelsFor(gang), spot, rng);
            // If no driver spawns or he cannot be seated, both are deleted and nothing is charged.
            if (driver == null || !Util.Warp(driver, car, VehicleSeat.Driver))
            {
                try { car.Delete(); } catch { }
                if (driver != null) try { driver.Delete(); } catch { }
                Ui.Msg("Nobody could bring a car right now (nothing was charged).");
                return;
            }
            Bus.AddSpecial(driver);
            // CarOnly marks a car that brings no crew member; it expires after 300 s and gets its
            // first order after 3 s.
            BackupCar bc = new BackupCar { Car = car, CarOnly = true, Expire = now + 300000, NextOrder = now + 3000, Start = now };
            bc.Crew.Add(driver);
            // Money is spent only once car and driver exist, then the 240 s cooldown starts.
            Bus.SpendBlack(Player, price);
            nextGangCar = now + 240000;
            try { bc.B = car.AttachBlip(); bc.B.Color = BlipColor.Green; Util.NameBlip(bc.B, "Gang car"); } catch { }
            try { driver.Task.DriveTo(car, pl.Position, 60f, false, false); } catch { }
            backups.Add(bc);
            Ui.Msg("A car of the " + Gangs.All[gang].Name + " is on its way to you (green blip).");
        }
        private int IdleCount()
        {
            int n = 0;
            // Counts members for which Ready holds.
            foreach (Member m in crew) if (Ready(m)) n++;
            return n;
        }
        private int PresentCount()
        {
            return Present();
        }
        // free follower slots: at most 3, counting those already on the way
        private int Room() { return 3 - Present() - PendingBackup(); }
        // Summon by car: bikers ride one bike each, everyone else up to 4 per car; whoever
        // gets no vehicle or seat comes on foot.
        private void SummonByCar(List<Member> pick)
        {
            Ped pl = Player.Character;
            int now = Environment.TickCount;
            // A dead or missing player, or an empty or null pick, does nothing.
            if (!(Compat.Ok(pl) && !Compat.Dead(pl) && pick != null) || pick.Count == 0) return;
            int gang = LocalGangIndex();
            int cars = 0, riders = 0;
            List<Member> walkers = new List<Member>();
            List<Member> bikers = new List<Member>(), nonBiker = new List<Member>();
            foreach (Member m in pick)
                if (LookRules.IsBike(m.Car)) bikers.Add(m); else nonBiker.Add(m);
            Vector3 dest = ArrivalSpot(pl, 60f, 110f, true);
            for (int i = 0; i < bikers.Count; i++)
            {
                Member m = bikers[i];
                Vehicle bk = null;
                // The first bike spawns at dest, the others on a road spot 3–12 m from it, so they
                // do not stack.
                Vector3 at = i == 0 ? dest : Util.RoadSpot(dest, rng, 3f, 12f);
                string[] pool = CarsFor(new List<Member>{ m });
                // Each model from the member's pool is tried in order until one spawns.
                for (int a = 0; a < pool.Length && bk == null; a++)
                { try { bk = Util.MakeCar(new Model(pool[a]), at); } catch { } if (!Compat.Ok(bk)) bk = null; }
                Ped d = bk != null ? Compat.Spawn(LookModels(m, gang), at, rng) : null;
                if (d == null || !Util.Warp(d, bk, VehicleSeat.Driver))
                {
                    if (d != null) { try { d.Delete(); } catch { } }
                    if (bk != null) { try { bk.Delete(); } catch { } }
                    // A failed bike or rider is cleaned up and the member joins the walkers.
                    walkers.Add(m); continue;
                }
                RememberShown(m, d);
                Compat.Holster(d);
                Bus.AddSpecial(d);
                BackupCar bc = new BackupCar { Car = bk, Expire = now + 300000, NextOrder = now + 3000, Start = now };
                // HurtUntil is set 10 min ahead when the member is called.
                m.HurtUntil = now + 600000; // called: 10 min
                bc.Crew.Add(d); bc.Members.Add(m);
                try { bc.B = bk.AttachBlip(); bc.B.Color = BlipColor.Green; Util.NameBlip(bc.B, "Your crew"); } catch { }
                try { d.Task.DriveTo(bk, pl.Position, 60f, false, false); } catch { }
                backups.Add(bc);
                cars++; riders++;
            }
            pick = nonBiker;
            // Members go in cars of up to four; for example six members give groups of 4 and 2.
            for (int i = 0; i < pick.Count; i += 4)
            {
                List<Member> grp = pick.GetRange(i, Math.Min(4, pick.Count - i));
                Vehicle car = null;
                Vector3 spot = pl.Position;
                for (int a = 0; a < 4 && car == null; a++)
                {
                    spot = ArrivalSpot(pl, 60f, 110f, true);
                    string[] pool = CarsFor(grp);
                    // A group with a preferred car starts at pool index 0; otherwise a random
                    // start spreads the models.
                    int start = PrefCar(grp).Length > 0 ? 0 : rng.Next(pool.Length);
                    for (int tries = 0; tries < pool.Length && car == null; tries++)
                    {
                        try { car = Util.MakeCar(new Model(pool[(start + tries) % pool.Length]), spot); } catch { }
                        if (!Compat.Ok(car)) car = null;
                    }
                }
                if (car == null) { walkers.AddRange(grp); continue; }
                BackupCar dyn = new BackupCar { Car = car, Expire = now + 300000, NextOrder = now + 3000, Start = now };
                // Member j takes seat j, so the first member of a group drives; a group has at
                // most four, which keeps j inside this array.
                VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear, VehicleSeat.RightRear };
                for (int j = 0; j < grp.Count; j++)
                {
                    Ped d = Compat.Spawn(LookModels(grp[j], gang), spot, rng);
                    if (d == null) { walkers.Add(grp[j]); continue; }
                    RememberShown(grp[j], d);
                    Compat.Holster(d);
                    Bus.AddSpecial(d);
                    // A member who cannot be seated loses his ped and walks, while the car stays
                    // for the rest of the group.
                    if (!Util.Warp(d, car, seats[j])) { try { d.Delete(); } catch { } walkers.Add(grp[j]); continue; }
                    grp[j].HurtUntil = now + 600000; // called: 10 min
                    dyn.Crew.Add(d); dyn.Members.Add(grp[j]);
                }
                // A car with nobody seated is deleted instead of being sent.
                if (dyn.Crew.Count == 0) { try { car.Delete(); } catch { } continue; }
                try { dyn.B = car.AttachBlip(); dyn.B.Color = BlipColor.Green; Util.NameBlip(dyn.B, "Your crew"); } catch { }
                // The first seated ped gets the drive order toward the player's position.
                try { dyn.Crew[0].Task.DriveTo(car, pl.Position, 60f, false, false); } catch { }
                backups.Add(dyn);
                cars++; riders += dyn.Crew.Count;
            }
            // Everyone left without a vehicle or seat is summoned on foot.
            if (walkers.Count > 0) SummonOnFoot(walkers);
            // The message counts only riders; walkers are not counted here.
            if (riders > 0) Ui.Msg(riders + " of your crew " + (riders == 1 ? "is" : "are") + " on the way by car (green blip), they will be there within 30 seconds.");
        }
    }
}
