using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    public partial class CrewTurf : Script
    {
        void UpdateTurfs(Ped pl, int now, float dt)
        {
            foreach (Turf t in turfs)
            {
                // Freeze income in the zone raid: no money ticks in while police are clearing it out.
                if (Raids.Blocked(Boroughs.Norm(t.Name))) continue;
                if (t.Leader == 3) continue; // petty: owned but ignored
                // Per minute a zone earns 40 + 25 per level, scaled by IncomeMul and by 10% more
                // for each level past 1, then times dt. Level 3 with a multiplier of 1 earns 115 *
                // 1.2 = 138 a minute. The running total is clamped to IncomeCap, so cash never
                // piles up past the cap.
                t.Accrued = Math.Min(IncomeCap(t), t.Accrued + (40f + 25f * t.Level) / 60f * dt * IncomeMul(t) * (1f + 0.1f * (t.Level - 1)));
            }

            Turf cur = FindTurf(curZone);
            for (int i = defenders.Count - 1; i >= 0; i--)
            {
                Npc d = defenders[i];
                // This check runs before the cleanup below removes the dead defender. If it ran
                // after, a fallen defender would leave the list without ever being counted toward
                // defLost.
                if (Compat.Ok(d.P) && Compat.Dead(d.P) && underAttack != null && fightOn) defLost++; // a defender you cost: it counts against the rivals
                // Defenders are dropped when they die, when you leave your own turf, or when they
                // are more than 220 m away. The loop walks backwards so that RemoveAt does not
                // skip the next entry.
                if (!Compat.Ok(d.P) || Compat.Dead(d.P) || cur == null || Ui.Dist(d.P.Position, pl.Position) > 220f)
                {
                    Util.DropBlip(ref d.B);
                    Bus.RemoveSpecial(d.P);
                    // Delete can throw on a ped the game is already tearing down. The empty catch
                    // keeps one bad ped from stopping the whole update.
                    if (Compat.Ok(d.P)) { try { d.P.Delete(); } catch { } }
                    defenders.RemoveAt(i);
                }
            }
            // spawn a defender near you while you are in your own zone
            // (another module may set a turf's defender cap; otherwise it is 1 + level up to 6)
            if (cur != null && now >= nextDefSpawn && defenders.Count < (depthDefCap != null ? depthDefCap(cur) : Math.Min(6, 1 + cur.Level)) && cur.Leader != 3 && !Raids.Blocked(Boroughs.Norm(cur.Name)))
            {
                // The timer moves forward even when the spawn below fails. This holds spawn
                // attempts to one every 6 s.
                nextDefSpawn = now + 6000;
                Vector3 pos = Util.HiddenSpot(pl, rng, 70f, 130f, false);
                // The weapon tier is 2 from level 5 up and 1 at levels 3-4. Below level 3 it is a
                // 30% roll for tier 1, otherwise tier 0.
                Ped d = Util.SpawnHostile(pos, rng, ModelsFor(cur.Gang), cur.Level < 5 ? (cur.Level < 3 ? (rng.NextDouble() < 0.3 ? 1 : 0) : 1) : 2);
                if (d != null)
                {
                    // Armour is 20 per level, capped at 100. A level 5 zone gives full armour.
                    try { d.Armor = Math.Min(100, 20 * cur.Level); } catch { }
                    // Another module may hand the defenders better gear.
                    if (depthDefGear != null) depthDefGear(d, cur);
                    try { d.RelationshipGroup = RelationshipGroup.Player; } catch { } // your player group: they fight other gangs, not you
                    Bus.AddSpecial(d);
                    Compat.Wander(d);
                    Npc n = new Npc { P = d, Tag = cur.Gang };
                    try { n.B = d.AttachBlip(); n.B.Color = BlipColor.Blue; Util.NameBlip(n.B, cur.Gang >= 0 ? Gangs.All[cur.Gang].Short + " (yours)" : "Your gang"); } catch { }
                    defenders.Add(n);
                }
            }
        }

        void CollectTurf()
        {
            // A zone frozen by a police raid is reported before the empty check. That way the
            // player learns why there is no cash.
            Turf t = TurfAt(Player.Character);
            if (t != null && Raids.Blocked(Boroughs.Norm(t.Name))) { Ui.Msg("The police raid froze everything in " + t.Name + " - " + Raids.MinutesLeft(Boroughs.Norm(t.Name)) + " game minutes to go."); return; }
            if (t == null || t.Accrued < 1f) { Ui.Msg("Nothing to collect here."); return; }
            // Cash is truncated to whole dollars and the fraction is thrown away along with the
            // rest. With 37.9 accrued the player gets $37.
            int cash = (int)t.Accrued;
            t.Accrued = 0f;
            Bus.Earn(Player, cash, 5);
            Save();
            Ui.Msg("Collected $" + cash + " from " + t.Name + ".");
        }

        // Cash waiting in the turfs that are not frozen by a police raid.
        int WaitingTotal()
        {
            float w = 0f;
            // Frozen zones are left out of the total. It matches what CollectAllTurfs would
            // actually pay out right now.
            foreach (Turf x in turfs) if (!Raids.Blocked(Boroughs.Norm(x.Name))) w += x.Accrued;
            return (int)w;
        }

        void CollectAllTurfs()
        {
            if (turfs.Count == 0) { Ui.Msg("You do not own any turf yet."); return; }
            int cash = 0, zones = 0, frozen = 0;
            foreach (Turf x in turfs)
            {
                if (Raids.Blocked(Boroughs.Norm(x.Name))) { frozen++; continue; }
                // Zones holding under $1 are skipped and keep their fraction. In a zone that pays,
                // the fraction is lost when Accrued is reset.
                int c = (int)x.Accrued;
                if (c < 1) continue;
                cash += c; zones++;
                x.Accrued = 0f;
            }
            if (cash < 1) { Ui.Msg(frozen > 0 ? "Nothing to collect (" + frozen + " turf(s) are frozen by a police raid)." : "Nothing to collect yet."); return; }
            Bus.Earn(Player, cash, 5);
            Save();
            Ui.Msg("Collected $" + cash + " from " + zones + " turf(s)" + (frozen > 0 ? " (" + frozen + " frozen by a raid)" : "") + ".");
        }

        /// <summary>
        /// The cost grows with the current level. Going from level 1 to 5 costs 1500 + 3000 + 4500
        /// + 6000 = $15000 in total.
        /// </summary>
        int UpgradeCost(Turf t) { return 1500 * t.Level; }

        void UpgradeTurf()
        {
            Turf t = TurfAt(Player.Character);
            if (t == null) { Ui.Msg("Stand inside a zone you own."); return; }
            if (t.Level >= 5) { Ui.Msg("Already max level."); return; }
            int cost = UpgradeCost(t);
            // The check uses Player.Money, but the charge goes through SpendBlack.
            if (Player.Money < cost) { Ui.Msg("Not enough money ($" + cost + ")."); return; }
            Bus.SpendBlack(Player, cost);
            t.Level++;
            Save();
            Ui.Msg(t.Name + " upgraded to level " + t.Level + ".");
        }

        void LoseTurf(Turf t)
        {
            Rep.Add("turf", -3f, "lost " + t.Name);
            // RefreshGangs runs after the zone leaves the list, so it sees the new ownership. Save
            // runs last so the loss is stored.
            turfs.Remove(t);
            RefreshGangs();
            Save();
        }

        void DropAttackBlip()
        {
            Util.DropBlip(ref attackBlip);
        }

        // A raid ended: the attackers and their cars are let go, the zone gets police protection for a while.
        void EndAttack(int now, bool defended)
        {
            reinforce = 0;
            // The name is taken before underAttack is cleared below. Police protection is then
            // given to the zone that was actually hit.
            string zoneName = underAttack != null ? Boroughs.Norm(underAttack.Name) : "";
            foreach (Npc a in attackers)
            {
                Util.DropBlip(ref a.B);
                Bus.RemoveSpecial(a.P);
                // NoLongerNeeded hands the ped back to the game instead of deleting it. Survivors
                // stay in the world as ambient peds.
                try { if (Compat.Ok(a.P)) a.P.NoLongerNeeded(); } catch { }
            }
            attackers.Clear();
            foreach (RivalCar rc in attackCars)
                if (Compat.Ok(rc.Car)) { try { rc.Car.NoLongerNeeded(); } catch { } }
            attackCars.Clear();
            DropAttackBlip();
            underAttack = null;
            fightOn = false;
            Director.Ended("rival");
            // Police come to a zone that was just invaded (beat the rivals off or took the turf).
            if (zoneName.Length > 0) Raids.Protect(zoneName, Raids.RandomProtectMinutes());
            // Math.Max keeps any later date already set for the next raid. The wait is 12-20
            // minutes, scaled by the raider gang's interval multiplier.
            nextRival = Math.Max(nextRival, now + (int)(rng.Next(720000, 1200000) * Gangs.RaidIntervalMul(raiderGang)));
        }

        // A raid car: 2-3 rival gunmen inside, driving at you. If no car spawns they come on foot.
        void SpawnAttackCar(Ped pl, int now, int raider)
        {
            string[] models = { "sentinel", "feroci", "premier", "oracle", "admiral", "schafter" };
            Vector3 spot = Util.RoadSpot(pl.Position, rng, 170f, 240f);
            Vehicle car = null;
            // Models are tried from a random start and wrap around. Every model is tried once
            // before the crew falls back to coming on foot.
            int c0 = rng.Next(models.Length);
            for (int i = 0; i < models.Length && car == null; i++)
            {
                try { car = Util.MakeCar(new Model(models[(c0 + i) % models.Length]), spot); } catch { }
                // A car object that came back but is not valid counts as no car. Without this the
                // loop would stop on a broken car.
                if (!Compat.Ok(car)) car = null;
            }
            // Only three seats exist, and n below is at most 3, so seats[i] always stays in range.
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            RivalCar rc = new RivalCar { Car = car };
            int n = rng.Next(2, 4);
            for (int i = 0; i < n; i++)
            {
                Ped p = Compat.Spawn(ModelsFor(raider), spot, rng);
                if (p == null) continue;
                // When spawning fails partway, i still moves on. A later gunman may then take the
                // rear seat while the front passenger seat stays empty.
                if (car != null) Util.Warp(p, car, seats[i]);
                if (rng.NextDouble() < 0.3) { try { p.Weapons.MP5.Ammo = 300; p.Weapons.MP5.Select(); } catch { } }
                else Compat.Arm(p);
                Bus.AddSpecial(p);
                Npc r = new Npc { P = p, Expire = 0 };
                try { r.B = p.AttachBlip(); r.B.Color = BlipColor.Red; } catch { }
                attackers.Add(r);
                rc.Crew.Add(r);
                if (car == null) Util.Fight(p, pl); // the car would not spawn: they just run at you
            }
            if (car != null && rc.Crew.Count > 0)
            {
                // The first crew member that spawned drives. If the driver seat's ped failed, the
                // next one is told to drive.
                try { rc.Crew[0].P.Task.DriveTo(car, pl, 65f, false, false); } catch { }
                rc.NextOrder = now + 6000;
                attackCars.Add(rc);
            }
            else if (car != null) { try { car.Delete(); } catch { } } // nobody spawned to drive it
        }

        // What is there to defend right now, or null: your turf under attack, or the mod's police raid.
        // Decides what the defend button says, so it never says "Defend" when nothing is happening.
        string DefendInfoText()
        {
            // A turf attack takes priority over a police raid. The raid text is only asked for
            // when no turf is under attack.
            if (underAttack != null) return underAttack.Name + " is under attack by the " + Gangs.All[raiderGang].Name;
            return Bus.RaidDefendInfo != null ? Bus.RaidDefendInfo() : null;
        }

        void SendDefenders(int men)
        {
            string zone = DefendInfoText();
            if (zone == null) { Ui.Msg("Nothing to defend right now."); return; }
            // 250 per man, scaled by reputation. Four men at a multiplier of 1 cost $1000.
            int cost = (int)(250 * men * Rep.BackupMul());
            if (Player.Money < cost) { Ui.Msg("Sending " + men + " men costs $" + cost + "."); return; }
            // With no turf under attack the text came from the raid side. Without the RaidDefend
            // hook nothing is charged and nothing happens.
            if (underAttack == null)
            {
                // A police raid: the men go there, paid only when that raid can take them.
                if (Bus.RaidDefend != null)
                {
                    Bus.SpendBlack(Player, cost);
                    Bus.RaidDefend(men);
                }
                return;
            }
            Bus.SpendBlack(Player, cost);
            reinforce += men;
            Rep.StyleAddCapped("defend", 0.5f, 3f, 3600000, "sent men to defend");
            Ui.Msg(men + " of your men are driving to " + underAttack.Name + ". " + (fightOn ? "They join the fight." : "They will be there when you arrive, or help your crew hold it."));
            // While no fight is on, reinforce is kept. StartDefense spawns those men when the
            // player arrives.
            if (fightOn) SpawnReinforcements(Player.Character);
        }

        // Send idle crew members to the zone under attack, for helping hold it or for a police raid (crew menu, row Defend).
        void SendCrewDefend()
        {
            string zone = DefendInfoText();
            if (zone == null) { Ui.Msg("Nothing to defend right now."); return; }
            // Only one crew defence can run at a time. defendTag marks it until DefendReturnTick
            // clears it.
            if (defendTag != null) { Ui.Msg("Your crew is already out there."); return; }
            List<Member> ready = new List<Member>();
            foreach (Member m in crew) if (Ready(m)) ready.Add(m);
            if (ready.Count == 0) { Ui.Msg("No idle crew member to send. (F9 shows who is busy, hurt or busted.)"); return; }
            // Highest level first, so the cap of 8 keeps the strongest members.
            ready.Sort((a, b) => b.Level.CompareTo(a.Level));
            // The tag is unique per send. DefendReturnTick uses it to find exactly these members
            // again.
            string tag = "defend" + Environment.TickCount;
            int men = 0, n = 0;
            for (int i = 0; i < ready.Count && n < 8; i++)
            {
                ready[i].Away = tag;
                ready[i].HurtUntil = Environment.TickCount + 900000; // out of their normal pool until they are back (and healed)
                // Level 5+ counts as 3 men, level 3-4 as 2, and others as 1. Eight level 5 members
                // are worth 24.
                men += ready[i].Level >= 5 ? 3 : (ready[i].Level >= 3 ? 2 : 1);
                n++;
            }
            defendTag = tag;
            defendReturnAt = Environment.TickCount + 240000; // 4 real minutes, then defence over
            // A zone under attack right now is held by hand, as before.
            if (underAttack != null)
            {
                // Turf reinforcements from the crew are capped at 12 per send. SpawnReinforcements
                // then spawns at most 8 of them at once.
                reinforce += Math.Min(men, 12);
                Rep.StyleAddCapped("defend", 0.5f, 3f, 3600000, "sent men to defend");
                Ui.Msg(n + " of your crew (worth " + men + " men) drive to " + underAttack.Name + ". " + (fightOn ? "They join the fight." : "They help hold it if you do not make it."));
                if (fightOn) SpawnReinforcements(Player.Character);
            }
            else if (Bus.RaidDefend != null)
            {
                // A city raid: the mod's own police answer it, the crew go.
                Bus.RaidDefend(men);
                Ui.Msg(n + " of your crew (worth " + men + " men) go to the raid zone. Police raids are dangerous: they may get arrested.");
            }
        }

        // The defend defence is over (4 real minutes): the crew goes back. You were not there: a riskier raid can lose men to the cops.
        void DefendReturnTick(int now)
        {
            if (defendTag == null) return;
            // defendReturnAt - 200000 is 40 s after sending. With no turf attack running, the crew
            // can return from then on instead of after the full 4 minutes.
            bool raidEnded = underAttack == null && now > defendReturnAt - 200000; // with no turf under attack the crew may come back up to 200 s early
            if (now < defendReturnAt && !raidEnded) return;
            string tag = defendTag;
            // The tag is cleared before the loop, so this tick runs once per defence.
            defendTag = null;
            // The arrest risk only applies while a police raid is still active.
            bool risky = Bus.RaidDefendInfo != null && Bus.RaidDefendInfo() != null;
            int caught = 0;
            foreach (Member m in crew)
            {
                if (m.Away != tag) continue;
                GiveXp(m, 5); // they were there
                SendHome(m, now);
                // The arrest chance is 60% of the normal bust chance for that level. An arrest
                // blocks the member for 10 minutes.
                if (risky && rng.NextDouble() < CrewRules.BustChance(m.Level) * 0.6)
                {
                    m.BustedUntil = now + 600000;
                    caught++;
                    Phone.Send("GANG", m.Name.ToUpper() + " (L" + m.Level + ") WAS ARRESTED AT THE RAID. A LAWYER (F9) GETS HIM OUT.");
                }
            }
            Ui.Msg("The defence is over: your crew goes back to the safehouse" + (caught > 0 ? " (" + caught + " arrested)." : " and waits for the next objective."));
            Save();
        }

        void SpawnReinforcements(Ped pl)
        {
            if (underAttack == null || reinforce <= 0 || !Compat.Ok(pl)) return;
            // At most 8 are spawned. Anything above 8 is thrown away, because reinforce is reset
            // to 0.
            int n = Math.Min(reinforce, 8);
            reinforce = 0; // one batch; your next send makes more
            for (int i = 0; i < n; i++)
            {
                Vector3 spot = Util.HiddenSpot(pl, rng, 50f, 90f, false);
                Ped d = Util.SpawnHostile(spot, rng, ModelsFor(underAttack.Gang), underAttack.Level < 5 ? (underAttack.Level < 3 ? 0 : 1) : 2);
                if (d == null) continue;
                try { d.Armor = 40; } catch { }
                Bus.AddSpecial(d);
                // These defenders have an Expire time 5 minutes out and no blip, unlike the zone
                // defenders.
                defenders.Add(new Npc { P = d, Expire = Environment.TickCount + 300000 });
                Util.Trace("defend: reinforcement " + (i + 1) + "/" + n);
            }
        }

        // The defence begins: attackers drive in, your defenders stand and fight.
        void StartDefense(Ped pl, int now)
        {
            fightOn = true;
            // The fight lasts 4 minutes. After that UpdateRivals ends it as a loss or a looting.
            attackEnd = now + 240000;
            DropAttackBlip();
            attDead = 0;
            attSpawned = 0;
            defLost = 0;
            // nextWave = now lets the first car be sent on the very next update.
            nextWave = now;
            attNeed = WarMath.AttackersToKill(underAttack.Level);
            defLimit = WarMath.DefendersMayFall(underAttack.Level);
            if (reinforce > 0) SpawnReinforcements(pl);
            Ui.Msg("The " + Gangs.All[raiderGang].Name + " are driving in to hit " + underAttack.Name + "! Put down " + attNeed + " of them before " + defLimit + " of your people fall. The police stay out of it.");
        }

        void UpdateRivals(Ped pl, int now)
        {
            if (underAttack != null)
            {
                if (!fightOn)
                {
                    // The fight starts once you are in the zone or close to it; if the alert runs out first,
                    // the outcome is rolled without you.
                    bool here = curZone == underAttack.Name || (underAttack.Pos.X != 0f && Ui.Dist2D(pl.Position, underAttack.Pos) < 150f);
                    if (here) StartDefense(pl, now);
                    else if (now > attackAlertEnd)
                    {
                        // Ignored: you and your crew either hold it alone, or lose it.
                        Turf t = underAttack;
                        float strength = 0f;
                        // Only members who are alive, not on a contract and not hurt add their
                        // level to the strength.
                        foreach (Member m in crew) if (m.Alive && !m.OnContract && !(Environment.TickCount < m.HurtUntil)) strength += m.Level;
                        // Chance to hold = 0.4 + 0.06 per crew level + 0.03 per zone level + 0.1
                        // per man sent, clamped to 20-95%. Crew levels summing to 5 in a level 2
                        // zone with no men sent give 0.76.
                        float hold = Math.Max(0.2f, Math.Min(0.95f, 0.4f + 0.06f * strength + 0.03f * t.Level + 0.1f * reinforce));
                        bool defended = rng.NextDouble() < hold;
                        EndAttack(now, defended);
                        if (defended) Ui.Msg("Your crew held " + t.Name + " against the " + Gangs.All[raiderGang].Name + ".");
                        else { Ui.Msg("The " + Gangs.All[raiderGang].Name + " took over " + t.Name + "!"); LoseTurf(t); }
                    }
                }
                else
                {
                    for (int i = attackers.Count - 1; i >= 0; i--)
                    {
                        Npc a = attackers[i];
                        if (Compat.Ok(a.P) && !Compat.Dead(a.P))
                        {
                            // remember where they stand: a gunman can step out of render range (Streaming) before dying
                            try { a.Hp = a.P.Health; a.Last = a.P.Position; } catch { }
                        }
                        else
                        {
                            // Gone-but-not-killed attackers, such as despawned ones, leave the
                            // list without counting toward attDead.
                            if (RivalFell(a, pl)) attDead++; // only ones you dropped (or a car wreck) count, not ones who walked off
                            Util.DropBlip(ref a.B);
                            Bus.RemoveSpecial(a.P);
                            if (Compat.Ok(a.P)) { try { a.P.NoLongerNeeded(); } catch { } }
                            attackers.RemoveAt(i);
                        }
                    }
                    // new gunmen: only one batch on the ground at a time, and only while expendable ones remain
                    if (attDead < attNeed && attackers.Count < 3 && attSpawned < attNeed + 4 && now >= nextWave)
                    {
                        int before = attackers.Count;
                        SpawnAttackCar(pl, now, raiderGang);
                        // Only gunmen that actually spawned are counted, since SpawnAttackCar may
                        // add anywhere from 0 to 3.
                        attSpawned += Math.Max(0, attackers.Count - before);
                        nextWave = now + 9000;
                    }
                    TickCars(attackCars, pl, now);
                    // your people keep fighting until something changes
                    if (now >= nextDefOrder && attackers.Count > 0)
                    {
                        nextDefOrder = now + 3000;
                        foreach (Npc d in defenders)
                        {
                            if (!Compat.Ok(d.P)) continue;
                            Ped best = null; float bestd = 1e9f;
                            // Each defender is sent at the nearest living attacker. This order is
                            // repeated every 3 s.
                            foreach (Npc a in attackers) if (Compat.Ok(a.P) && Ui.Dist(a.P.Position, d.P.Position) < bestd) { bestd = Ui.Dist(a.P.Position, d.P.Position); best = a.P; }
                            if (best != null) Util.Fight(d.P, best);
                        }
                    }
                    // resolve
                    if (attDead >= attNeed || (attackers.Count == 0 && attSpawned >= attNeed))
                    {
                        Turf t = underAttack;
                        int reward = 500 * t.Level;
                        Bus.Earn(Player, reward, 5);
                        Rep.Add("turf", 3f, "defended " + t.Name);
                        // The defenders got through it: the zone's loyalty goes up.
                        t.Loyalty = Math.Min(100f, t.Loyalty + 5f);
                        // whoever is left in the street gets mopped up for a bonus
                        mopUp.Clear();
                        foreach (Npc a in attackers) if (Compat.Ok(a.P) && !Compat.Dead(a.P)) mopUp.Add(a);
                        // Survivors move to mopUp before EndAttack. Otherwise EndAttack would
                        // release them with the other attackers.
                        foreach (Npc a in mopUp) attackers.Remove(a);
                        mopTotal = mopUp.Count;
                        mopUntil = Environment.TickCount + 180000;
                        mopCentre = pl.Position;
                        // This message goes out before EndAttack, while t still holds the zone.
                        Ui.Msg(t.Name + " defended (" + attDead + " attackers down, " + defLost + " of yours fell)! +$" + reward + (mopTotal > 0 ? ". " + mopTotal + " are still around: kill them for a bonus." : ". Nobody will touch it for the next few game days."));
                        EndAttack(now, true);
                    }
                    else if (defLost >= defLimit)
                    {
                        Turf t = underAttack;
                        // t is taken before EndAttack clears underAttack. LoseTurf then still gets
                        // the zone.
                        EndAttack(now, false);
                        Ui.Msg(defLost + " of your people fell: the " + Gangs.All[raiderGang].Name + " took over " + t.Name + "!");
                        LoseTurf(t);
                    }
                    else if (now > attackEnd)
                    {
                        Turf t = underAttack;
                        EndAttack(now, false);
                        // On a timeout it is a coin flip between losing the zone and losing only
                        // its stored cash.
                        if (rng.NextDouble() < 0.5)
                        {
                            Ui.Msg("Rivals took over " + t.Name + "!");
                            LoseTurf(t);
                        }
                        else
                        {
                            t.Accrued = 0f;
                            Ui.Msg("Rivals looted the cash from " + t.Name + ". They will not come back for a few game days.");
                        }
                    }
                }
            }
            else
        {
            // A forced raid needs its time reached and the target still owned. A target that is no
            // longer owned is dropped on the next line.
            bool forced = forcedTarget != null && now >= forcedAt && turfs.Contains(forcedTarget);
            if (forcedTarget != null && !turfs.Contains(forcedTarget)) forcedTarget = null;
            if ((now >= nextRival || forced) && turfs.Count > 0 && war == null)
            {
                // When the director says no, the raid is put off 30 s and asked again, rather than
                // waiting a full interval.
                if (!Director.May("Raids", true)) { nextRival = now + 30000; return; } // the director holds rival raids back for now
                int raider = forced ? forcedGang : PickRaider();
                if (raider < 0) { nextRival = now + 600000; return; } // nobody owns anything we can scrap over: check again in a while
                // Pick a turf to hit, weighted toward the least-guarded zones.
                List<Turf> cand = new List<Turf>();
                foreach (Turf x in turfs) if (!Raids.IsProtected(Boroughs.Norm(x.Name))) cand.Add(x);
                // A forced target joins even if protected. The forced pick below overrides the
                // weighted draw anyway.
                if (forced && !cand.Contains(forcedTarget)) cand.Add(forcedTarget); // a forced raid may hit a protected zone
                if (cand.Count == 0) { nextRival = now + 300000; return; }
                Turf pickT = cand[0];
                float weightSum = 0f;
                float[] wts = new float[cand.Count];
                for (int wi = 0; wi < cand.Count; wi++)
                {
                    float wsec = depthSecurity != null ? depthSecurity(cand[wi]) : 0f;
                    // Weight = 1 - 0.6 * security/100, floored at 0.15. Security 50 gives 0.7 and
                    // security 100 gives 0.4.
                    wts[wi] = Math.Max(0.15f, 1f - 0.6f * wsec / 100f); // -60% at security 100
                    weightSum += wts[wi];
                }
                // If float rounding leaves wr above 0 at the end, pickT stays cand[0].
                float wr = (float)rng.NextDouble() * weightSum;
                for (int wi = 0; wi < cand.Count; wi++)
                {
                    wr -= wts[wi];
                    if (wr <= 0f) { pickT = cand[wi]; break; }
                }
                if (forced) { pickT = forcedTarget; forcedTarget = null; }
                underAttack = pickT;
                raiderGang = raider;
                fightOn = false;
                Director.Started("rival", true);
                attackAlertEnd = now + 180000;
                // The more secured your turf is on average, the longer until the next raid.
                float secSum = 0f;
                foreach (Turf x in turfs) secSum += depthSecurity != null ? depthSecurity(x) : 0f;
                secSum /= Math.Max(1, turfs.Count);
                // Average security 50 stretches the 12-20 minute wait by 1.4, to 16.8-28 minutes.
                nextRival = now + (int)(rng.Next(720000, 1200000) * (1f + 0.8f * secSum / 100f)); // 12-20 minutes, stretched by security
                DropAttackBlip();
                // With Pos.X at 0 no blip is made. The player then has to find the zone by name.
                if (pickT.Pos.X != 0f)
                {
                    try
                    {
                        attackBlip = GTA.Blip.AddBlip(pickT.Pos);
                        attackBlip.Color = BlipColor.Red;
                        attackBlip.Scale = 1.4f;
                        Util.NameBlip(attackBlip, "Turf under attack");
                        attackBlip.RouteActive = true;
                    }
                    catch { }
                }
                // The call lands on your phone: 3 real minutes to get to the zone (red blip on the map, GPS route on) or your crew holds it alone.
                Phone.Send("TURF", pickT.Name.ToUpper() + " IS UNDER ATTACK BY THE " + Gangs.All[raider].Name.ToUpper() + ". GET THERE IN 3 MINUTES (RED BLIP, GPS ROUTE ON) OR YOUR CREW HAS TO HOLD IT ALONE.");
                Ui.Msg(pickT.Name + " is under attack! Follow the red route on your map.");
            }
        }
    }

        void OpenMenu()
        {
            // The crew list shares the screen with other list screens (Ui.Owner says who has it).
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            // Taking Ui.Owner stops other list screens from opening over this one. CloseMenu gives
            // it back only if it is still "crew".
            Ui.Owner = "crew";
            menu.Sel = 0;
            BuildMenu();
        }

        void CloseMenu()
        {
            if (Ui.Owner == "crew") Ui.Owner = null;
            menu.Clear();
        }

        // Close the crew menu when the player is gone or dead.
        void ValidateMenu()
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) CloseMenu();
        }

        void BuildMenu()
        {
            try
            {
                BuildMenuCore();
            }
            catch (Exception e)
            {
                // A row provider that throws must never kill the menu: it shows the error and a Close row.
                LogOnce("BuildMenu: " + e);
                // The menu is cleared again because BuildMenuCore may have added rows before it
                // threw.
                menu.Clear();
                menu.Title = "CREW  (the list could not be built - see GTA4Crew.log)";
                menu.Add(-1, "Error: " + e.Message);
                menu.Add(0, "Close");
                menu.Sel = 0;
            }
        }

        void BuildMenuCore()
        {
            Ped pl = Player.Character;
            menu.Clear();
            menu.Title = "CREW  Cash $" + Player.Money + "   Crew " + AliveCount() + "/" + 8;
            // Another module may take over the page.
            if (crewPageBuild != null && crewPageBuild()) return;
            if (FindRecruit(pl) is Ped recruit) menu.Add(1, "Recruit nearby gang member ($" + RecruitCost(IsDefender(recruit)) + ")");
            if (Idle() > 0) menu.Add(-1, "Summon bodyguards: press F10 (phone) > Summon.   With you now: " + Present() + " of " + 3 + ".");
            if (Idle() > 0 && DefendInfoText() != null && defendTag == null) menu.Add(60, "DEFEND: send my idle crew (up to " + 8 + ", free): " + DefendInfoText());
            if (Present() > 0)
            {
                menu.Add(3, "Send ALL bodyguards back to the safehouse (they can be summoned later)");
                menu.Add(4, "FIRE everyone with you (they turn hostile: kill them or they become traitors)");
            }
            if (Idle() > 0)
            {
                List<Member> team = BuildTeam();
                for (int i = 0; i < 3; i++) menu.Add(10 + i, CName[i] + "  $" + CMin[i] + "-" + CMax[i] + "  odds " + (int)(ContractChance(i, team) * 100) + "%");
            }
            if (Bus.CrewJobRows != null)
            {
                List<KeyValuePair<int, string>> jr = Bus.CrewJobRows();
                foreach (KeyValuePair<int, string> row in jr)
                    menu.Add(row.Key < 0 ? -1 : 2000 + row.Key, row.Value);
            }
            Turf cur = TurfAt(pl);
            if (cur == null && turfs.Count < MaxTurfs && war == null) menu.Add(20, "Start a gang war to take over " + curZone + " (or press J)");
            else if (cur != null) menu.Add(-1, "Zone " + cur.Name + " (level " + cur.Level + "): press J to upgrade it, recruit, collect, choose its gang");
            if (crewRowsExtra != null) crewRowsExtra();
            if (menu.Rows.Count == 0) menu.Add(0, "Nothing available right now");
            // This keeps the selection inside the list when rows vanish between builds.
            if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
        }

        void Act(int id)
        {
            // A hook that handles the id rebuilds the menu and stops. Built-in ids are never
            // reached for it.
            if (crewActHook != null && crewActHook(id)) { BuildMenu(); return; }
            if (id >= 2000 && id < 3000) { if (Bus.CrewJobAct != null) Bus.CrewJobAct(id - 2000); CloseMenu(); return; }
            switch (id)
            {
                case 1: Recruit(); break;
                case 60: SendCrewDefend(); CloseMenu(); return;
                case 61: SummonN(1); CloseMenu(); return;
                case 62: SummonN(2); CloseMenu(); return;
                case 63: SummonN(3); CloseMenu(); return;
                case 2: Summon(); CloseMenu(); return;
                case 3: DismissAll(false); Ui.Msg("Crew sent home."); break;
                case 4: FireAll(); break;
                case 10: case 11: case 12: SendContract(id - 10); break;
                case 20: CloseMenu(); StartWar(Player.Character); return;
                // -1 marks info rows. Selecting one does nothing and keeps the menu open without a
                // rebuild.
                case -1: return;
                default: CloseMenu(); return;
            }
            BuildMenu();
        }

        static string Pct(float f) { return "+" + (int)System.Math.Round(f * 100) + "%"; }

        // How many people this zone can still pull into your crew today (level + 1 + reputation bonus per game day).
        int RecruitsLeft(Turf t)
        {
            // A day is 1440 game minutes. The first call on a new day resets RecruitUsed.
            long day = Raids.GameMinutes / 1440L;
            if (t.RecruitDay != day) { t.RecruitDay = day; t.RecruitUsed = 0; }
            // The limit is level + 1 + reputation bonus per day. A level 3 zone with a bonus of 1
            // allows 5.
            return Math.Max(0, t.Level + 1 + Rep.RecruitBonus() - t.RecruitUsed);
        }

        void OpenZoneMenu()
        {
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            if (TurfAt(pl) == null) return;
            Ui.Owner = "zone";
            zmenu.Sel = 0;
            BuildZoneMenu();
        }

        void CloseZoneMenu()
        {
            if (Ui.Owner == "zone") Ui.Owner = null;
            zmenu.Clear();
            // It saves on close, so zone menu changes are stored even if no action saved them.
            Save();
        }
    }
}
