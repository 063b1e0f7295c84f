/*
 * Runs the crew and turf side of the CrewTurf script: it recruits peds into the crew, sends idle
 * crew on timed contracts that are settled by a random roll, tracks owned turfs and which rival
 * gangs are wiped out, collects protection money at shops, and runs gang wars. StartWar builds the
 * shared war state and spawns rival cars. UpdateWar advances that state each tick and ends it
 * through WinWar or FailWar. WinWar hands surviving rivals to the mop-up list, which UpdateMopUp
 * then watches. All timers are Environment.TickCount milliseconds, and most state changes end with
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;

namespace GTA4Overhaul
{
    public partial class CrewTurf : Script
    {
        /// <summary>
        /// The price rises with the living crew: with 2 alive it is 300 + 300 = 600. The defender
        /// overload halves it with integer division, so 1 alive gives 450 and a defender pays 225.
        /// </summary>
        int RecruitCost() { return 300 + 150 * AliveCount(); }
        int RecruitCost(bool defender) { return defender ? RecruitCost() / 2 : RecruitCost(); }

        void Recruit()
        {
            // FindRecruit may return null, which RecruitPed reports as nobody being close enough.
            RecruitPed(FindRecruit(Player.Character));
        }

        /// <summary>
        /// The checks run in order, and each failure shows a message and returns before any money
        /// or state changes. The crew is capped at 8 alive and 3 present. free skips the cost and
        /// the acceptance roll. force skips the gang-model check, the owned-turf check and the
        /// daily quota.
        /// </summary>
        void RecruitPed(Ped target, bool free = false, bool force = false)
        {
            Ped pl = Player.Character;
            if (AliveCount() >= 8) { Ui.Msg("Your crew is full (" + 8 + ")."); return; }
            if (Present() >= 3) { Ui.Msg("Only " + 3 + " gang members can follow you. Dismiss someone first."); return; }
            if (target == null) { Ui.Msg("Nobody close enough to recruit."); return; }
            bool isDefender = IsDefender(target);
            if (!force && !Compat.IsGangModel(target) && !isDefender) { Ui.Msg("Only gang members will join you as bodyguards."); return; }
            if (!force && TurfAt(pl) == null) { Ui.Msg("You can only recruit gang members in a turf you own."); return; }
            int cost = free ? 0 : RecruitCost(isDefender);
            if (Player.Money < cost) { Ui.Msg("Not enough money ($" + cost + ")."); return; }
            // Paid recruits accept with odds of 90% for a defender and 40% for anyone else. The
            // roll comes after the money check but before spending, so a refusal costs nothing.
            if (!free && rng.NextDouble() > (isDefender ? 0.9 : 0.4)) { Ui.Msg("\"Not interested.\""); return; }
            // Free, non-forced recruits use up one of the current turf's daily recruit slots.
            if (free && !force)
            {
                Turf rt = TurfAt(pl);
                if (rt != null)
                {
                    if (RecruitsLeft(rt) <= 0) { Ui.Msg("Nobody else here wants to join today. They restock every game day, or upgrade the zone for more."); return; }
                    rt.RecruitUsed++;
                }
            }
            Util.Trace("recruit: " + (free ? "free" : "paid"));
            // cost is 0 on the free path, so nothing is deducted there.
            Bus.SpendBlack(Player, cost);
            int gang = -1;
            // If the target is a tracked defender, its gang tag is kept and it is removed from
            // defenders so the same ped is not tracked twice. The loop runs backwards so RemoveAt
            // skips nothing. Gang stays -1 for other peds.
            for (int i = defenders.Count - 1; i >= 0; i--)
                if (defenders[i].P != null && defenders[i].P.Equals(target)) { gang = defenders[i].Tag; Util.DropBlip(ref defenders[i].B); defenders.RemoveAt(i); }
            Member m = new Member();
            m.Gang = gang;
            // Former defenders get their gang's short name in front of a random name.
            m.Name = (gang >= 0 ? Gangs.All[gang].Short + " " : "") + Names[rng.Next(Names.Length)];
            // The role is random in 0..3. The contract code gives bonuses for roles 0 and 1 and
            // lowers casualties for a living role 2.
            m.Role = rng.Next(4);
            crew.Add(m);
            Setup(m, target);
            Save();
            Ui.Msg(m.Name + " joined your gang as a " + RoleName[m.Role] + ". They follow you until dismissed or killed.");
        }

        /// <summary>
        /// Only members with a non-null Ped are released and removed, so the rest stay in crew. The
        /// loop runs backwards because entries are removed inside it.
        /// </summary>
        void FireAll()
        {
            for (int i = crew.Count - 1; i >= 0; i--)
            {
                Member m = crew[i];
                if (m.Ped == null) continue;
                Release(m, false);
                crew.RemoveAt(i);
            }
            Save();
            Ui.Msg("Everyone with you has been let go for good.");
        }

        /// <summary>
        /// Example: CRisk 0.3 and team levels 1 + 2 give 0.9 - 0.3 + 0.12 = 0.72. A role-1 member
        /// on type 0, or a role-0 member on type 1 or higher, adds 0.08 to make 0.80. The result is
        /// clamped to 0.15..0.95.
        /// </summary>
        float ContractChance(int type, List<Member> team)
        {
            float lvl = 0; bool hasEnforcer = false; bool hasStreet = false;
            foreach (Member m in team) { lvl += m.Level; if (m.Role == 1) hasEnforcer = true; if (m.Role == 0) hasStreet = true; }
            float c = 0.9f - CRisk[type] + 0.04f * lvl;
            if (type == 0 && hasEnforcer) c += 0.08f;
            if (type >= 1 && hasStreet) c += 0.08f;
            return Math.Max(0.15f, Math.Min(0.95f, c));
        }

        /// <summary>
        /// Takes the first four crew members in list order that Ready accepts, and no more.
        /// </summary>
        List<Member> BuildTeam()
        {
            List<Member> team = new List<Member>();
            foreach (Member m in crew)
            {
                if (team.Count >= 4) break;
                if (Ready(m)) team.Add(m);
            }
            return team;
        }

        /// <summary>
        /// Members stay flagged OnContract until ResolveContract clears the flag. The odds shown
        /// here are computed at sending and are recomputed when the contract resolves.
        /// </summary>
        void SendContract(int type)
        {
            List<Member> team = BuildTeam();
            if (team.Count == 0) { Ui.Msg("No idle crew (dismiss them first)."); return; }
            Contract k = new Contract();
            k.Type = type; k.Team = team; k.End = Environment.TickCount + CDur[type];
            foreach (Member m in team) m.OnContract = true;
            contracts.Add(k);
            Ui.Msg(team.Count + " crew sent on: " + CName[type] + " (" + (int)(ContractChance(type, team) * 100) + "% odds).");
        }

        /// <summary>
        /// Iterates backwards so finished contracts can be removed during the loop, and each one is
        /// removed before it resolves.
        /// </summary>
        void UpdateContracts(int now)
        {
            for (int i = contracts.Count - 1; i >= 0; i--)
            {
                Contract k = contracts[i];
                if (now < k.End) continue;
                contracts.RemoveAt(i);
                ResolveContract(k);
            }
        }

        void ResolveContract(Contract c)
        {
            // Only a medic still alive lowers the casualty odds on failure.
            bool hasMedic = false; foreach (Member m in c.Team) if (m.Role == 2 && m.Alive) hasMedic = true;
            bool won = rng.NextDouble() < ContractChance(c.Type, c.Team);
            if (won)
            {
                // rng.Next excludes CMax. Each extra member adds 10%, so a 4-person team turns a
                // 1000 roll into 1300.
                int pay = (int)(rng.Next(CMin[c.Type], CMax[c.Type]) * (1f + 0.1f * (c.Team.Count - 1)));
                // The last argument is 1 for type 1, 2 for type 2 and 5 for every other type.
                Bus.Earn(Player, pay, c.Type == 1 ? 1 : c.Type == 2 ? 2 : 5);
                foreach (Member m in c.Team)
                {
                    m.OnContract = false;
                    m.Loyalty = Math.Min(5, m.Loyalty + 1);
                    GiveXp(m, 6 + 2 * c.Type);
                }
                Ui.Msg(CName[c.Type] + " done: +$" + pay);
                // Types 1 and up have a 15% chance to raise the wanted level to 1, and only when
                // the player is not already wanted.
                if (c.Type >= 1 && rng.NextDouble() < 0.15 && Player.WantedLevel < 1) { Player.WantedLevel = 1; Ui.Msg("Your crew got noticed - the cops are looking for you!"); }
            }
            else
            {
                // On failure each member loses one loyalty. A casualty roll (35%, or 15% with a
                // living medic) then hurts them for 5 minutes with 60% odds and kills them
                // otherwise. A member who escapes the roll but is at loyalty -3 or lower quits and
                // takes up to $500.
                int died = 0, hurt = 0, quit = 0;
                foreach (Member m in c.Team)
                {
                    m.OnContract = false; m.Loyalty--;
                    if (rng.NextDouble() < (hasMedic ? 0.15 : 0.35))
                    {
                        if (rng.NextDouble() < 0.6) { m.HurtUntil = Environment.TickCount + 5 * 60000; hurt++; }
                        else { m.Alive = false; died++; }
                    }
                    else if (m.Loyalty <= -3)
                    {
                        m.Alive = false; quit++;
                        int take = Math.Min(500, Player.Money);
                        // Dirty is clamped so it never exceeds the cash left after the theft.
                        Player.Money -= take; Bus.Dirty = Math.Min(Bus.Dirty, Player.Money);
                        Ui.Msg(m.Name + " quit your crew and took $" + take + " with him.");
                    }
                }
                Ui.Msg(CName[c.Type] + " went wrong." + (died > 0 ? " " + died + " crew member(s) didn't come back." : "") + (hurt > 0 ? " " + hurt + " injured (back in 5 min)." : "") + (died + hurt == 0 ? " Everyone made it out." : ""));
            }
            Save();
        }

        /// <summary>
        /// Names are compared after Boroughs.Norm, so spelling and format differences do not
        /// matter. Returns null when the zone is not owned.
        /// </summary>
        Turf FindTurf(string zone) { foreach (Turf t in turfs) if (Boroughs.Norm(t.Name) == Boroughs.Norm(zone)) return t; return null; }

        /// <summary>
        /// Looks up curZone. The ped argument is not read.
        /// </summary>
        Turf TurfAt(Ped pl) { return FindTurf(curZone); }

        /// <summary>
        /// n must already be normalised, because only the turf name is passed through Norm.
        /// </summary>
        bool OwnsNorm(string n) { foreach (Turf t in turfs) if (Boroughs.Norm(t.Name) == n) return true; return false; }

        /// <summary>
        /// Rebuilds Zones and NativeOwned from scratch on every call. A gang counts as wiped when
        /// it has at least one native zone and the player owns all of them. When gangsReady is
        /// false the reward and messages are skipped, and it is set true at the end, so the pass
        /// that sets it only records state.
        /// </summary>
        void RefreshGangs()
        {
            for (int g = 0; g < Gangs.All.Length; g++) { Gangs.Zones[g] = 0; Gangs.NativeOwned[g] = 0; }
            foreach (Turf t in turfs) if (t.Gang >= 0 && t.Gang < Gangs.All.Length) Gangs.Zones[t.Gang]++;
            int wiped = 0;
            bool newlyWiped = false;
            for (int g = 0; g < Gangs.All.Length; g++)
            {
                List<string> zs = Gangs.ZonesOf(g);
                foreach (string n in zs) if (OwnsNorm(n)) Gangs.NativeOwned[g]++;
                bool allGone = zs.Count > 0 && Gangs.NativeOwned[g] >= zs.Count;
                Gangs.Wiped[g] = allGone;
                if (allGone) wiped++;
                if (allGone && !wipedAnnounced[g] && gangsReady)
                {
                    Bus.Earn(Player, 10000);
                    Ui.Msg("The " + Gangs.All[g].Name + " are WIPED OUT! You own every one of their neighbourhoods. +$10000 from their stash, and their bonus is up +10%.");
                    Phone.Send("GANGS", "THE " + Gangs.All[g].Name.ToUpper() + " ARE FINISHED. THEY WILL NEVER RAID YOU AGAIN.");
                    newlyWiped = true;
                }
                // Storing the current state means a gang that loses its wiped status and is wiped
                // again gets announced and paid again.
                wipedAnnounced[g] = allGone;
            }
            // The +$100000 is paid after every gang has been checked, when a gang wiped in this
            // refresh completes the set, whatever its place in the array.
            if (newlyWiped && wiped == Gangs.All.Length) { Bus.Earn(Player, 100000); Phone.Send("GANGS", "EVERY GANG IN LIBERTY CITY IS GONE. THE CITY IS YOURS. +$100000"); }
            gangsReady = true;
        }

        /// <summary>
        /// Picks a random gang that is not wiped, or returns -1 when every gang is.
        /// </summary>
        int PickRaider()
        {
            List<int> c = new List<int>();
            for (int g = 0; g < Gangs.All.Length; g++) if (!Gangs.Wiped[g]) c.Add(g);
            return c.Count == 0 ? -1 : c[rng.Next(c.Count)];
        }

        /// <summary>
        /// Unlike the release paths elsewhere, this deletes the defender peds outright after
        /// dropping their blips and special status.
        /// </summary>
        void ResetDefenders()
        {
            for (int i = defenders.Count - 1; i >= 0; i--)
            {
                Util.DropBlip(ref defenders[i].B);
                Bus.RemoveSpecial(defenders[i].P);
                if (Compat.Ok(defenders[i].P)) try { defenders[i].P.Delete(); } catch { }
                defenders.RemoveAt(i);
            }
        }

        /// <summary>
        /// A negative gang index falls back to the configured generic gang models.
        /// </summary>
        static string[] ModelsFor(int g) { return g >= 0 ? Gangs.Models(g) : Cfg.GangModels; }

        // exact live heat value for HUD/menus; empty when there is no heat so displays stay quiet
        static string HeatText(string zone)
        {
            float v;
            // Example: heat 12.7 with Threshold 20 gives " heat 12/20". Heat below 1 returns an
            // empty string.
            return Raids.Heat.TryGetValue(Boroughs.Norm(zone), out v) && v >= 1f ? " heat " + (int)v + "/" + (int)Raids.Threshold : "";
        }

        /// <summary>
        /// Grows by 1500 per level, so level 2 caps at 4500.
        /// </summary>
        static float IncomeCap(Turf t) { return 1500f + 1500f * t.Level; }
        // income multiplier without the depth bonus
        float IncomeMulBase(Turf t)
        {
            // Class 2 gives 1.5, class 0 gives 0.8 and other classes give 1.0. The result is
            // divided by 1 + 0.02 for each turf beyond the first, so a rich zone with 6 turfs
            // yields 1.5 / 1.1 ≈ 1.36.
            float m = Boroughs.ClassOfName(Boroughs.Norm(t.Name)) == 2 ? 1.5f : Boroughs.ClassOfName(Boroughs.Norm(t.Name)) == 0 ? 0.8f : 1.0f;
            return m / (1f + 0.02f * Math.Max(0, turfs.Count - 1));
        }
        /// <summary>
        /// depthIncomeMul is an optional hook, and the multiplier is 1 when it is unset.
        /// </summary>
        float IncomeMul(Turf t) { return IncomeMulBase(t) * (depthIncomeMul != null ? depthIncomeMul(t) : 1f); }

        // per-shop protection racket state: stable key (rounded position)
        static long ShopKey(SpotPlace s) { return WorldSpots.Key((int)Math.Round(s.Pos.X), (int)Math.Round(s.Pos.Y)); }
        // stable fee per shop (150-450)
        int ProtectionAmount(SpotPlace s) { return 150 + (int)(((ShopKey(s) % 301) + 301) % 301); }
        // first shop/venue within 15m with no active cooldown
        SpotPlace ProtectionTarget(Ped pl)
        {
            int now = Environment.TickCount;
            // Stores are checked before venues, and the first match wins. Distance is measured in
            // 2D.
            List<SpotPlace> shops = new List<SpotPlace>(MapBlips.Stores());
            shops.AddRange(MapBlips.Venues());
            foreach (SpotPlace s in shops)
            {
                if (s.Name == "Underground gun shop") continue;
                if (Ui.Dist2D(s.Pos, pl.Position) > 15f) continue;
                int until;
                if (protectionCool.TryGetValue(ShopKey(s), out until) && now < until) continue;
                return s;
            }
            return null;
        }
        void CollectProtection()
        {
            Ped pl = Player.Character;
            SpotPlace s = ProtectionTarget(pl);
            if (s == null) { Ui.Msg("No shop here, or you already collected recently."); return; }
            // The raid block is checked only after a shop is found, so the two messages never
            // overlap.
            if (Raids.BlockedAt(pl.Position)) { Ui.Msg("Nobody pays while the SWAT teams are in the street."); return; }
            int now = Environment.TickCount;
            long key = ShopKey(s);
            // A refusal (20%) locks that shop for 5 minutes, and a payment locks it for 15
            // minutes.
            if (rng.NextDouble() < 0.2) { protectionCool[key] = now + 5 * 60000; Ui.Msg("The owner refuses to pay. Try again in five minutes - or send your crew."); return; }
            int amt = ProtectionAmount(s);
            Bus.Earn(Player, amt, 5);
            protectionCool[key] = now + 15 * 60000;
            Ui.Msg("Protection money collected: +$" + amt);
            // DealHeat is an optional hook that is only called when set.
            if (Bus.DealHeat != null) Bus.DealHeat(0.05f);
        }

        void StartWar(Ped pl)
        {
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            int now = Environment.TickCount;
            if (war != null) { Ui.Msg("The gang war in " + war.Zone + " is already on: " + war.Kills + "/" + war.Need + " kills."); return; }
            // curZone is refreshed from the player's position before the checks, so the messages
            // and the ownership test use the zone the player is standing in.
            curZone = Boroughs.Turf(pl.Position);
            if (!Areas.Open(pl.Position)) { Ui.Msg("This part of the city is not open to you yet: " + Areas.Describe(pl.Position) + ". (F10 > Mark all islands open, if you unlocked the map)"); return; }
            if (FindTurf(curZone) != null) { Ui.Msg("You already own " + curZone + "."); return; }
            if (turfs.Count >= MaxTurfs) { Ui.Msg("You already hold " + MaxTurfs + " neighbourhoods."); return; }
            if (now < warCooldownUntil) { Ui.Msg("The rival gangs are still regrouping. Wait " + ((warCooldownUntil - now) / 1000) + " s."); return; }
            war = new War();
            war.Zone = curZone;
            war.End = now + 6 * 60000;
            war.Pos = pl.Position;
            war.Gang = Gangs.NativeGang(curZone, Boroughs.Island(pl.Position));
            int cls = Boroughs.ClassOfName(Boroughs.Norm(curZone));
            war.Need = WarMath.NeedFor(cls);
            // OurLimit takes the base class value before the depth, power and trust adjustments.
            // The depth and trust adjustments can only raise Need, and the power delta can move it
            // either way but never below 3.
            war.OurLimit = war.Need;
            if (depthWarNeed != null) war.Need = Math.Max(war.Need, depthWarNeed(curZone));
            war.Need = Math.Max(3, war.Need + Gangs.WarNeedPowerDelta(war.Gang));
            if (netTrust != null)
            {
                float tr = netTrust(curZone);
                // A negative trust value skips the whole trust adjustment. Trust of 90 or more
                // also makes the war heavy.
                if (tr >= 0f)
                {
                    war.Need = Math.Max(war.Need, WarMath.NeedForTrust(cls, tr));
                    if (tr >= 90f) war.Heavy = true;
                    Ui.Msg("Their people trust their gang " + (int)tr + "%: " + (tr >= 70f ? "they will fight hard" : tr >= 40f ? "a normal fight" : "they have little will to fight") + " (" + war.Need + " rivals to put down).");
                }
            }
            // Class 2 zones are always heavy, whatever the trust.
            war.Heavy = war.Heavy || cls == 2;
            warStartTick = now;
            warLastFoot = 0;
            // rough neighbourhoods open with a bigger convoy
            int convoy = cls == 0 ? 3 : 2;
            for (int i = 0; i < convoy; i++) SpawnRivalCar(pl, now);
            Ui.Msg("GANG WAR in " + Boroughs.Describe(pl.Position) + "! The " + Gangs.All[war.Gang].Name + " are driving in to defend their turf (red blips) - kill " + war.Need + " of them to take over " + curZone + ".");
        }

        /// <summary>
        /// The car spawns on a road 170-260 m from the player. Each model is tried once, starting
        /// at a random index and wrapping around. If every attempt fails, a single rival spawns on
        /// foot instead.
        /// </summary>
        void SpawnRivalCar(Ped pl, int now)
        {
            if (war == null) return;
            string[] models = { "sentinel", "feroci", "premier", "oracle", "admiral", "schafter" };
            Vector3 at = Util.RoadSpot(pl.Position, rng, 170f, 260f);
            Vehicle car = null;
            int start = rng.Next(models.Length);
            for (int i = 0; i < models.Length && car == null; i++)
            {
                try { car = Util.MakeCar(new Model(models[(start + i) % models.Length]), at); } catch { }
                if (!Compat.Ok(car)) car = null;
            }
            if (car == null) { SpawnRival(pl, now); return; }
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            RivalCar rc = new RivalCar { Car = car };
            // This spawns 2 or 3 peds, which matches the three seats. A ped that cannot be warped
            // into its seat is moved to a hidden spot 45-90 m away.
            int count = rng.Next(2, 4);
            bool driverIn = false;
            for (int i = 0; i < count; i++)
            {
                Ped p = Compat.Spawn(ModelsFor(war.Gang), at, rng);
                if (p == null) continue;
                if (Util.Warp(p, car, seats[i])) { if (i == 0) driverIn = true; }
                else { try { p.Position = Util.HiddenSpot(pl, rng, 45f, 90f, false); } catch { } }
                // In a heavy war a rival gets an MP5 with 300 rounds 75% of the time, and 30% of
                // the time otherwise.
                if (rng.NextDouble() < (war.Heavy ? 0.75 : 0.3)) { try { p.Weapons.MP5.Ammo = 300; p.Weapons.MP5.Select(); } catch { } }
                else Compat.Arm(p);
                Bus.AddSpecial(p);
                Npc n = new Npc { P = p };
                try { n.B = p.AttachBlip(); n.B.Color = BlipColor.Red; Util.NameBlip(n.B, "Rival gang"); } catch { }
                war.Enemies.Add(n);
                rc.Crew.Add(n);
                war.Spawned++;
            }
            Util.Trace("war: rival car with " + rc.Crew.Count + " men, driver in the car: " + driverIn);
            // An empty car is deleted and NextSpawn is left unchanged, so a later tick can try
            // again. With no driver seated, the car is deleted and the crew fight on foot.
            if (rc.Crew.Count == 0) { try { car.Delete(); } catch { } }
            else if (!driverIn)
            {
                try { car.Delete(); } catch { }
                foreach (Npc n in rc.Crew) try { Util.Fight(n.P, pl); } catch { }
                war.NextSpawn = now + 12000;
            }
            else
            {
                // rc.Crew[0] is the driver here, because driverIn is set only when the ped at seat
                // index 0 was warped in.
                try { rc.Crew[0].P.Task.DriveTo(car, pl, 65f, false, false); } catch { }
                rc.NextOrder = now + 6000;
                war.Cars.Add(rc);
                war.NextSpawn = now + 12000;
            }
        }

        void UpdateRivalCars(Ped pl, int now) { TickCars(war.Cars, pl, now); }

        /// <summary>
        /// A car is dropped once its whole crew is dead or invalid, or the car itself is gone.
        /// Within 35 m the crew leave the vehicle, and 2.5 s later they are ordered to fight, once.
        /// Until then the first living crew member gets a fresh drive order every 6 s.
        /// </summary>
        void TickCars(List<RivalCar> cars, Ped pl, int now)
        {
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                RivalCar c = cars[i];
                bool anyAlive = false;
                foreach (Npc n in c.Crew) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) anyAlive = true;
                if (!anyAlive || !Compat.Ok(c.Car))
                {
                    if (Compat.Ok(c.Car)) try { c.Car.NoLongerNeeded(); } catch { }
                    cars.RemoveAt(i);
                    continue;
                }
                float d = Ui.Dist(c.Car.Position, pl.Position);
                if (!c.Unloaded)
                {
                    if (d < 35f)
                    {
                        c.Unloaded = true; c.UnloadAt = now;
                        foreach (Npc n in c.Crew) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) try { n.P.Task.LeaveVehicle(c.Car, false); } catch { }
                    }
                    else if (now >= c.NextOrder)
                    {
                        c.NextOrder = now + 6000;
                        Npc driver = null;
                        foreach (Npc n in c.Crew) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) { driver = n; break; }
                        if (driver != null) try { driver.P.Task.DriveTo(c.Car, pl, 65f, false, false); } catch { }
                    }
                }
                else if (!c.Fighting && now - c.UnloadAt > 2500)
                {
                    c.Fighting = true;
                    foreach (Npc n in c.Crew) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) Util.Fight(n.P, pl);
                }
            }
        }

        // one rival on foot, hidden near the player
        void SpawnRival(Ped pl, int now)
        {
            if (war == null) return;
            // The last argument is 2 in a heavy war; otherwise it is 1 with 30% odds and 0 the
            // rest of the time. The ped spawns hidden 35-65 m from the player.
            Ped p = Util.SpawnHostile(Util.HiddenSpot(pl, rng, 35f, 65f, false), rng, ModelsFor(war.Gang), war.Heavy ? 2 : rng.NextDouble() < 0.3 ? 1 : 0);
            if (p == null) return;
            Util.Fight(p, pl);
            Bus.AddSpecial(p);
            Npc n = new Npc { P = p };
            try { n.B = p.AttachBlip(); n.B.Color = BlipColor.Red; Util.NameBlip(n.B, Gangs.All[war.Gang].Short + " gang"); } catch { }
            war.Enemies.Add(n);
            war.Spawned++;
            war.NextSpawn = now + 8000;
        }

        /// <summary>
        /// Enemies and cars are released back to the game, not deleted.
        /// </summary>
        void EndWarCleanup()
        {
            foreach (Npc n in war.Enemies) { Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P); if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { } }
            war.Enemies.Clear();
            foreach (RivalCar c in war.Cars) if (Compat.Ok(c.Car)) try { c.Car.NoLongerNeeded(); } catch { }
            war.Cars.Clear();
        }

        void FailWar(string why)
        {
            if (war == null) return;
            // War.Virtual has to be read before war is set to null below.
            bool vFail = war.Virtual; // capture before clearing war
            Util.DropBlip(ref war.B);
            EndWarCleanup();
            war = null;
            // A new war is blocked for 3 minutes, and nextRival is pushed to at least 7 minutes
            // ahead.
            warCooldownUntil = Environment.TickCount + 3 * 60000;
            nextRival = Math.Max(nextRival, Environment.TickCount + 7 * 60000);
            Ui.Msg(why);
            if (vFail) Phone.Send("TURF", why.ToUpper());
            if (warEnded != null) warEnded(false);
        }

        /// <summary>
        /// A ped with a valid handle counts by its dead state. A vanished ped counts as a kill only
        /// if its last recorded health was 40 or less or its last position is within 150 m of the
        /// player, so a healthy rival that despawned far away earns no credit.
        /// </summary>
        bool RivalFell(Npc n, Ped pl) { return Compat.Ok(n.P) ? Compat.Dead(n.P) : n.Hp <= 40 || Ui.Dist(n.Last, pl.Position) < 150f; }

        void ClearMopUp()
        {
            foreach (Npc n in mopUp) { Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P); if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { } }
            mopUp.Clear(); mopTotal = 0;
        }

        // rivals left after a win: all gone pays a bonus; too far or too long and they got away
        void UpdateMopUp(Ped pl, int now)
        {
            // mopTotal 0 means no mop-up is active. A rival leaves the list when it dies or its
            // handle becomes invalid.
            if (mopTotal == 0) return;
            for (int i = mopUp.Count - 1; i >= 0; i--)
            {
                Npc n = mopUp[i];
                if (Compat.Ok(n.P) && !Compat.Dead(n.P)) { try { n.Hp = n.P.Health; n.Last = n.P.Position; } catch { } }
                if (!Compat.Ok(n.P) || Compat.Dead(n.P))
                {
                    Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P);
                    if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { }
                    mopUp.RemoveAt(i);
                }
            }
            if (mopUp.Count == 0) { int bonus = WarMath.MopBonus(mopTotal); Bus.Earn(Player, bonus, 5); Ui.Msg("You wiped out the rest of them as well: bonus $" + bonus + "!"); mopTotal = 0; }
            else if (now > mopUntil || Ui.Dist2D(pl.Position, mopCentre) > 380f) { int left = mopUp.Count; ClearMopUp(); Ui.Msg("The last " + left + " rival(s) got away - no bonus."); }
        }

        void WinWar()
        {
            string newZone = war.Zone;
            int gang = war.Gang;
            mopUp.Clear();
            // Living enemies move to mopUp before EndWarCleanup, so the cleanup releases only the
            // rest.
            for (int i = war.Enemies.Count - 1; i >= 0; i--)
            {
                Npc n = war.Enemies[i];
                if (Compat.Ok(n.P) && !Compat.Dead(n.P)) { mopUp.Add(n); war.Enemies.RemoveAt(i); }
            }
            bool vWin = war.Virtual;
            Vector3 winPos = vWin ? war.Pos : Player.Character.Position;
            if (vWin) mopUp.Clear();
            mopTotal = mopUp.Count; mopUntil = Environment.TickCount + 3 * 60000; mopCentre = winPos;
            Util.DropBlip(ref war.B);
            EndWarCleanup();
            war = null;
            // The new turf records the defeated gang and is added only if the zone is not already
            // owned.
            if (FindTurf(newZone) == null) turfs.Add(new Turf { Name = newZone, Gang = gang, Pos = winPos });
            Raids.Protect(Boroughs.Norm(newZone), Raids.RandomProtectMinutes());
            nextRival = Math.Max(nextRival, Environment.TickCount + 10 * 60000);
            // RefreshGangs runs after the turf is added so a completed wipe is rewarded in this
            // same win.
            RefreshGangs();
            Rep.Add("turf", 4f, "took " + newZone);
            Rep.FavorAdd(gang, -10f, "you took their turf");
            if (depthWon != null) depthWon(newZone, gang);
            if (warEnded != null) warEnded(true);
            Save();
            if (mopTotal > 0) GTA.Game.DisplayText(mopTotal + " rival(s) are still around: take them out for a bonus!", 5000);
            if (vWin) Phone.Send("TURF", "YOUR CREW WON THE WAR FOR " + newZone.ToUpper() + " WHILE YOU WERE AWAY. IT IS YOURS. THE LEADER RAN: LOOK FOR THE YELLOW BLIP.");
            Ui.Msg("You took over " + newZone + " from the " + Gangs.All[gang].Name + "! Dealing here is safe from gangs and it pays income. Their local members will hang around - recruit them, and open the crew menu (F9) to choose which gang runs the zone.");
        }

        void UpdateWar(Ped pl, int now)
        {
            // The entry prompt shows once per zone change, and only when a war could start there.
            if (curZone != promptedZone)
            {
                promptedZone = curZone;
                if (war == null && curZone.Length > 0 && FindTurf(curZone) == null && turfs.Count < MaxTurfs && Areas.Open(pl.Position))
                {
                    int cls = Boroughs.ClassOfName(Boroughs.Norm(curZone));
                    Ui.Msg("You entered " + Boroughs.Describe(pl.Position) + " - " + (cls == 0 ? "a rough neighbourhood (tough rivals, modest income)" : cls == 2 ? "a rich neighbourhood (few but well-armed rivals, best income)" : "an ordinary neighbourhood") + ". Press J to start a gang war and take it over.");
                }
            }
            if (war == null) return;
            if (war.Virtual) return;
            // Live rivals refresh their stored Hp and Last position, which RivalFell relies on
            // once the ped is gone.
            for (int i = war.Enemies.Count - 1; i >= 0; i--)
            {
                Npc n = war.Enemies[i];
                if (Compat.Ok(n.P) && !Compat.Dead(n.P)) { try { n.Hp = n.P.Health; n.Last = n.P.Position; } catch { } }
                else
                {
                    if (RivalFell(n, pl)) { war.Kills++; }
                    Util.DropBlip(ref n.B); Bus.RemoveSpecial(n.P);
                    if (Compat.Ok(n.P)) try { n.P.NoLongerNeeded(); } catch { }
                    war.Enemies.RemoveAt(i);
                }
            }
            // Kills are checked first, so reaching Need on the same tick as losing the limit still
            // wins.
            if (war.Kills >= war.Need) WinWar();
            else if (war.OurLost >= war.OurLimit) FailWar(war.OurLimit + " of your people went down - the gang war is lost.");
            else if (now > war.End) FailWar("The gang war timed out. The rivals held the zone.");
            else
            {
                // The timer starts only when the player is both outside the war zone and more than
                // 300 m from the war's start point. After 15 s the war goes virtual if that hook
                // is set, and fails otherwise.
                if (curZone != war.Zone && Ui.Dist2D(pl.Position, war.Pos) > 300f)
                {
                    if (war.OutSince == 0) war.OutSince = now;
                    else if (now - war.OutSince > 15000)
                    {
                        if (warVirtualize != null) warVirtualize("You left the neighbourhood.");
                        else FailWar("You left the neighbourhood - the gang war is off.");
                        return;
                    }
                }
                else war.OutSince = 0;
                UpdateRivalCars(pl, now);
                if (warAllyTick != null) warAllyTick(pl, now);
                // Reinforcement cars come while fewer than 3 rivals are alive, at most 24 rivals
                // have spawned, and NextSpawn has passed.
                if (war.Enemies.Count < 3 && war.Spawned < 24 && now >= war.NextSpawn) SpawnRivalCar(pl, now);
                // fallback: nobody near after 15 s in = a rival on foot
                if (war != null && now - warStartTick > 15000 && now >= warLastFoot && war.Spawned < 30)
                {
                    // Rivals count as near within 250 m in 3D. Foot spawns repeat at most every 7
                    // s and stop once 30 have spawned in total.
                    bool near = false; foreach (Npc n in war.Enemies) if (Compat.Ok(n.P) && !Compat.Dead(n.P) && Ui.Dist(n.P.Position, pl.Position) < 250f) near = true;
                    if (!near)
                    {
                        warLastFoot = now + 7000;
                        Util.Trace("war: nobody near after " + ((now - warStartTick) / 1000) + " s - a rival appears on foot");
                        SpawnRival(pl, now);
                    }
                }
            }
        }
    }
}
