/*
 * Runs the player's crew: summoning members on foot or by car, firing or releasing them, sending
 * them on off-screen jobs and resolving those jobs, calling paid temporary backup, driving backup
 * cars to the player, reviving downed bodyguards and picking nearby gang peds to recruit. The
 * methods share the crew, fired, backups and defenders lists, the rng and the nextBackup cooldown.
 * FiredTick, ExpireTemps, UpdateBackups and ReviveCheck take the current tick and advance timed
 * state, so they are meant to be called repeatedly. SendCrew marks members Away with a tag, and
 * CrewReturned with the same tag later settles them. Release always clears Member.Ped, which is
 * what lets Ready treat a member as available again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    public partial class CrewTurf : Script
    {
        /// <summary>
        /// Spawns each picked member at a spot chosen by Util.HiddenSpot, binds the body with Setup
        /// and sends it toward the player; members whose spawn returns null are skipped and only
        /// real spawns are counted.
        /// </summary>
        void SummonOnFoot(List<Member> pick)
        {
            Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
            int made = 0;
            foreach (Member m in pick)
            {
                Ped body = Compat.Spawn(LookModels(m, -1), Util.HiddenSpot(pl, rng, 50f, 80f, false), rng);
                if (body == null) continue;
                Setup(m, body); made++;
                // The target is the player's position at this moment, not a moving follow.
                Util.GoNav(body, pl.Position, true);
            }
            Ui.Msg(made > 0 ? made + " of your crew run to you from out of sight." : "Nobody could come right now - try again in a moment.");
        }
        /// <summary>
        /// Walks fired men backwards so RemoveAt(i) does not skip the next entry. Each one ends in
        /// one of three ways: his ped became invalid (silent cleanup), he died (penalty message,
        /// TraitorRisk down), or his deadline passed (he flees and turns traitor). Otherwise he
        /// keeps fighting the player.
        /// </summary>
        void FiredTick(Ped pl, int now)
        {
            for (int i = fired.Count - 1; i >= 0; i--)
            {
                FiredMan f = fired[i];
                // An invalid ped is dropped with no message and no traitor consequence.
                if (!Compat.Ok(f.P)) { Util.DropBlip(ref f.B); Bus.RemoveSpecial(f.P); fired.RemoveAt(i); continue; }
                if (Compat.Dead(f.P))
                {
                    Util.DropBlip(ref f.B); Bus.RemoveSpecial(f.P);
                    try { f.P.NoLongerNeeded(); } catch { }
                    Rep.StyleAddCapped("firekill", -3, 9, 3600000, "killed your own man");
                    // A fired man killed during the chase lowers TraitorRisk by 1, floored at 0;
                    // killing him on the spot in FireMember lowers it by 2.
                    TraitorRisk = Math.Max(0, TraitorRisk - 1);
                    Ui.Msg(f.M.Name + " is dead. Dead men do not betray you.");
                    fired.RemoveAt(i); continue;
                }
                if (now >= f.Until)
                {
                    Util.DropBlip(ref f.B); Bus.RemoveSpecial(f.P); Util.Flee(f.P, pl);
                    try { f.P.NoLongerNeeded(); } catch { }
                    Ui.Msg(f.M.Name + " got away. He knows too much and he is angry: he will make trouble for your turfs.");
                    DepthMemberTurned(f.M); fired.RemoveAt(i); continue;
                }
                // NextOrder starts at 0, so the first tick issues the fight order at once; after
                // that it is reissued every 2500 ms.
                if (now >= f.NextOrder) { f.NextOrder = now + 2500; try { f.P.Task.FightAgainst(pl); } catch { } }
            }
        }
        /// <summary>
        /// Two paths. A kill on a member whose live ped is present does not kill him: he leaves the
        /// crew and the player's group, is armed, and becomes a FiredMan who fights the player for
        /// 120000 ms (2 minutes), and the player must kill him first. Every other case removes the
        /// member at once, killing or releasing any body he has.
        /// </summary>
        void FireMember(Member m, bool kill)
        {
            if (kill && m != null && crew.Contains(m) && m.Ped != null && Compat.Ok(m.Ped) && !Compat.Dead(m.Ped))
            {
                Ped p = m.Ped; Ped pl2 = Player.Character;
                // Clearing m.Ped hands the ped to the FiredMan entry, so later crew cleanup never
                // touches it.
                Util.DropBlip(ref m.B); m.Ped = null;
                try { Player.Group.RemoveMember(p); } catch { }
                crew.Remove(m);
                try { p.RelationshipGroup = (RelationshipGroup)1; } catch { }
                GiveBodyguardGun(p, m.Weapon);
                FiredMan f = new FiredMan { P = p, M = m, Until = Environment.TickCount + 120000, NextOrder = 0 };
                try { f.B = p.AttachBlip(); f.B.Color = (BlipColor)9; Util.NameBlip(f.B, m.Name + " (fired)"); } catch { }
                fired.Add(f);
                if (Compat.Ok(pl2)) { try { p.Task.FightAgainst(pl2); } catch { } }
                Ui.Msg(m.Name + " (L" + m.Level + ") does not take it well: he turns on you! Kill him, or he gets away and turns traitor.");
                // The return keeps the second path from also applying its penalties to this
                // member.
                Save(); return;
            }
            // Null members and members no longer in the crew are ignored.
            if (m == null || !crew.Contains(m)) return;
            string what = m.Name + " (L" + m.Level + ")";
            if (m.Ped != null)
            {
                // If Die throws, setting Health to 0 is tried instead.
                if (kill) { try { m.Ped.Die(); } catch { try { m.Ped.Health = 0; } catch {} } }
                // Release without delete leaves the body in the world for the game to clean up.
                Release(m, false);
            }
            crew.Remove(m);
            if (kill)
            {
                Rep.StyleAddCapped("firekill", -3, 9, 3600000, "killed your own man");
                TraitorRisk = Math.Max(0, TraitorRisk - 2);
                Ui.Msg(what + " is dead. Dead men do not betray you.");
            }
            else
            {
                Rep.StyleAddCapped("letgo", 2, 6, 3600000, "let a man go");
                // Letting a man go costs nothing at once but raises Reputation and TraitorRisk by
                // 1 each and triggers DepthMemberTurned.
                Reputation += 1; TraitorRisk += 1;
                Ui.Msg(what + " walks away... and he knows too much. He will make trouble for your turfs.");
                DepthMemberTurned(m);
            }
            Save();
        }
        /// <summary>
        /// Builds a display snapshot of the crew. Index is the member's position in the crew list,
        /// which CallLawyer takes back, so an index holds only until the crew list changes.
        /// </summary>
        List<Bus.CrewInfo> CrewInfoList()
        {
            List<Bus.CrewInfo> list = new List<Bus.CrewInfo>();
            int now = Environment.TickCount;
            for (int i = 0; i < crew.Count; i++)
            {
                Member m = crew[i];
                Bus.CrewInfo c = new Bus.CrewInfo
                {
                    Index = i, Name = m.Name, Role = RoleName[m.Role], Level = m.Level, Xp = m.Xp,
                    XpNext = CrewRules.XpNeeded(m.Level), LawyerCost = CrewRules.LawyerCost(m.Level),
                    Present = m.Ped != null
                };
                c.Busted = now < m.BustedUntil;
                // SendCrew also sets HurtUntil on members it sends away, so Hurt excludes away
                // members to keep a job timer from showing as an injury.
                c.Hurt = now < m.HurtUntil && m.Away == null;
                c.Idle = Ready(m);
                bool onWay = false;
                foreach (BackupCar b in backups) if (b.Members.Contains(m)) onWay = true;
                // The first matching case wins: present, on the way, busted, away, hurt, on
                // contract, idle. Minutes round down with a floor of 1; for example, 150000 ms
                // left shows 2 min and 40000 ms shows 1 min.
                c.Status = m.Ped != null ? (m.Down ? "DOWN next to you" : "with you")
                         : onWay ? "on the way to you"
                         : c.Busted ? "BUSTED (" + Math.Max(1, (m.BustedUntil - now) / 60000) + " min, or a lawyer)"
                         : m.Away != null ? (m.Away == "home" ? "returning to the safehouse" : "away on a job")
                         : c.Hurt ? "recovering (" + Math.Max(1, (m.HurtUntil - now) / 60000) + " min)"
                         : m.OnContract ? "on a contract" : "idle";
                list.Add(c);
            }
            return list;
        }
        /// <summary>
        /// Bails silently on a bad index. Otherwise it needs the member to be in custody and the
        /// player to have at least the level-based cost.
        /// </summary>
        void CallLawyer(int index)
        {
            if (index < 0 || index >= crew.Count) return;
            Member m = crew[index];
            if (Environment.TickCount >= m.BustedUntil) { Ui.Msg(m.Name + " is not in custody."); return; }
            int cost = CrewRules.LawyerCost(m.Level);
            if (Player.Money < cost) { Ui.Msg("The lawyer costs $" + cost + "."); return; }
            Bus.SpendBlack(Player, cost);
            // Besides ending custody, the lawyer clears any hurt timer, removes one failure (floor
            // 0) and adds one loyalty (cap 5).
            m.BustedUntil = 0; m.HurtUntil = 0; m.Fails = Math.Max(0, m.Fails - 1); m.Loyalty = Math.Min(5, m.Loyalty + 1);
            Ui.Msg("The lawyer got " + m.Name + " out. He is available again, and he remembers who paid.");
            Save();
        }
        /// <summary>
        /// Sends up to n Ready members, highest level first, and returns how many went, which can
        /// be fewer than n. The 900000 ms (15 minute) HurtUntil keeps them out of Ready until
        /// CrewReturned clears it.
        /// </summary>
        int SendCrew(int n, string tag)
        {
            List<Member> pool = new List<Member>();
            foreach (Member m in crew) if (Ready(m)) pool.Add(m);
            // List.Sort is not stable, so the order among members of equal level is not fixed.
            pool.Sort((a, b) => b.Level.CompareTo(a.Level));
            int sent = 0, now = Environment.TickCount;
            for (int i = 0; i < pool.Count && sent < n; i++)
            {
                pool[i].Away = tag; pool[i].HurtUntil = now + 900000; sent++;
            }
            return sent;
        }
        /// <summary>
        /// Averages the levels of the best n Ready members and converts that with
        /// CrewRules.OddsBonus. For example, ready levels 5, 3, 2, 1 with n = 2 give (5 + 3) / 2 =
        /// 4.
        /// </summary>
        float CrewBonus(int n)
        {
            List<int> lv = new List<int>();
            foreach (Member m in crew) if (Ready(m)) lv.Add(m.Level);
            lv.Sort(); lv.Reverse();
            // No ready members gives 0 before any division. The average divides by use, which is
            // at least 1 only when n is at least 1.
            if (lv.Count == 0) return 0f;
            float sum = 0f; int use = Math.Min(n, lv.Count);
            for (int i = 0; i < use; i++) sum += lv[i];
            return CrewRules.OddsBonus(sum / use);
        }
        /// <summary>
        /// Settles every member whose Away matches tag. All of them get XP: 8 on success, 3 on
        /// failure. Success removes one failure. Failure adds one, then rolls a quit chance, and a
        /// member who stays may also be busted.
        /// </summary>
        void CrewReturned(string tag, bool success)
        {
            int now = Environment.TickCount;
            List<Member> quit = new List<Member>();
            foreach (Member m in crew)
            {
                if (m.Away != tag) continue;
                m.Away = null; m.HurtUntil = 0;
                // XP is granted before the quit roll, so a man who quits still gains it before he
                // is removed.
                GiveXp(m, success ? 8 : 3);
                if (success) m.Fails = Math.Max(0, m.Fails - 1);
                else
                {
                    m.Fails++;
                    if (rng.NextDouble() < CrewRules.QuitChance(m.Fails, m.Level, m.Loyalty))
                    {
                        // A quitter skips the warning and the bust roll.
                        quit.Add(m); continue;
                    }
                    // The warning fires only when Fails is exactly one below the quit threshold
                    // for his level.
                    if (m.Fails == CrewRules.QuitThreshold(m.Level) - 1)
                        Phone.Send("GANG", m.Name.ToUpper() + " (L" + m.Level + ") IS LOSING FAITH: " + m.Fails + " FAILED JOBS. ONE MORE AND HE MAY QUIT. A SUCCESS, OR PAYING HIS LAWYER, WINS HIM BACK.");
                }
                if (!success && rng.NextDouble() < CrewRules.BustChance(m.Level))
                {
                    // A bust lasts 600000 ms, the 10 minutes named in the message.
                    m.BustedUntil = now + 600000;
                    Phone.Send("GANG", m.Name.ToUpper() + " (L" + m.Level + ") WAS BUSTED. A LAWYER ($" + CrewRules.LawyerCost(m.Level) + ", B MENU > YOUR CREW) GETS HIM OUT - OR HE SITS IT OUT FOR " + 10 + " MINUTES.");
                }
            }
            // Quitters are removed after the loop, because removing from crew inside its foreach
            // would throw.
            foreach (Member m in quit)
            {
                crew.Remove(m);
                Phone.Send("GANG", m.Name.ToUpper() + " (L" + m.Level + ") QUIT: TOO MANY FAILED JOBS. HE HAS LEFT YOUR CREW FOR GOOD.");
            }
            Save();
        }
        /// <summary>
        /// These tuning values are read through Ini on every access rather than cached.
        /// </summary>
        static int BackupMenMax { get { return Ini.I("Tuning", "BackupMenMax", 9, 1, 30); } }
        static int BackupStayMs { get { return Ini.Minutes("BackupStayMinutes", 600000, 1, 120); } }
        static int BackupGapMs { get { return Ini.Seconds("BackupGapSeconds", 30000, 0, 600); } }
        /// <summary>
        /// Checks that the player is valid, there is no mission, the cooldown is over, and the
        /// count of temp men is below BackupMenMax. It creates temporary members, tries to deliver
        /// them by car, keeps only those who got a body or a seat in a backup car, and charges only
        /// for those.
        /// </summary>
        void CallBackup(int count)
        {
            Ped pl = Player.Character; if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            int now = Environment.TickCount;
            if (Director.Paused) { Ui.Msg("Not during a mission (the game says you are on one)."); return; }
            if (now < nextBackup) { Ui.Msg("Your people are busy. Backup again in " + ((nextBackup - now) / 1000) + " s."); return; }
            int have = 0;
            foreach (Member m in crew) if (m.Temp) have++;
            if (have >= BackupMenMax) { Ui.Msg("You already have " + have + " backup men with you."); return; }
            // Caps the request at 3 and at the remaining room. For example, asking for 5 with 7
            // temp men and a max of 9 gives min(min(5, 3), 2) = 2.
            count = Math.Min(Math.Min(count, 3), BackupMenMax - have);
            // This price only gates the call; the charge at the end is recomputed from the men who
            // actually came.
            int price = (int)(350 * count * Rep.BackupMul());
            if (Player.Money < price) { Ui.Msg("Backup of " + count + " costs $" + price + "."); return; }
            Util.Trace("backup: call for " + count);
            int gang = LocalGangIndex();
            List<Member> mine = new List<Member>();
            for (int i = 0; i < count; i++)
            {
                // Temp members get a random Role from 0 to 3 and expire BackupStayMs from now.
                Member m = new Member { Gang = gang, Role = rng.Next(4), Temp = true, TempUntil = now + BackupStayMs };
                m.Name = (gang >= 0 ? Gangs.All[gang].Short + " " : "") + Names[rng.Next(Names.Length)];
                crew.Add(m); mine.Add(m);
            }
            SummonByCar(mine);
            int real = 0;
            // Members that SummonByCar could neither spawn nor load into a car are taken back out
            // of the crew here.
            foreach (Member m in mine) { bool onWay = false; foreach (BackupCar b in backups) if (b.Members.Contains(m)) onWay = true; if (m.Ped != null || onWay) real++; else crew.Remove(m); }
            if (real == 0) { Ui.Msg("Nobody could come right now - try again in a moment (nothing was charged)."); return; }
            Bus.SpendBlack(Player, (int)(350 * real * Rep.BackupMul()));
            // The cooldown starts only after a successful call, so a failed attempt can be retried
            // at once.
            nextBackup = now + BackupGapMs;
            Ui.Msg("Backup is on its way: " + real + " men from the " + (gang >= 0 ? Gangs.All[gang].Name : "gang") + " (green blip). They fight for you and ride with you for 10 minutes.");
        }
        /// <summary>
        /// Removes temporary members who are dead, whose body is gone, who have neither a body nor
        /// a car, or whose time is up. It walks backwards because it removes from crew.
        /// </summary>
        void ExpireTemps(int now)
        {
            for (int i = crew.Count - 1; i >= 0; i--)
            {
                Member m = crew[i];
                if (!m.Temp) continue;
                bool onWay = false; foreach (BackupCar b in backups) if (b.Members.Contains(m)) onWay = true;
                bool gone = !m.Alive || (m.Ped == null && !onWay) || (m.Ped != null && (!Compat.Ok(m.Ped) || Compat.Dead(m.Ped)));
                if (!gone && now < m.TempUntil) continue;
                // A man still standing walks off as an ambient ped with a message. Otherwise only
                // his blip is dropped.
                if (m.Ped != null && Compat.Ok(m.Ped) && !Compat.Dead(m.Ped)) { Release(m, false); Ui.Msg(m.Name + " (backup) has left."); }
                else Util.DropBlip(ref m.B);
                crew.RemoveAt(i);
            }
        }
        /// <summary>
        /// Advances each backup car through its states: failed (nobody left alive or past Expire),
        /// driving in, unloading, and handing over. Tagged cars report to the backupLost and
        /// backupJoined handlers instead of touching crew state. It walks backwards because
        /// finished cars are removed.
        /// </summary>
        void UpdateBackups(Ped pl, int now)
        {
            for (int bi = backups.Count - 1; bi >= 0; bi--)
            {
                BackupCar b = backups[bi];
                bool anyLeft = false;
                foreach (Ped p in b.Crew) if (Compat.Ok(p) && !Compat.Dead(p)) anyLeft = true;
                if (!anyLeft || now > b.Expire)
                {
                    // Untagged cars drop their temp members and make permanent members available
                    // again by clearing Away and HurtUntil.
                    if (b.Tag == null)
                    {
                        foreach (Member m in b.Members)
                        {
                            if (m.Temp) crew.Remove(m);
                            else { m.HurtUntil = 0; m.Away = null; }
                        }
                    }
                    else if (backupLost != null) backupLost(b.Tag);
                    foreach (Ped p in b.Crew) { Bus.RemoveSpecial(p); if (Compat.Ok(p)) { try { p.NoLongerNeeded(); } catch {} } }
                    Util.DropBlip(ref b.B);
                    if (Compat.Ok(b.Car)) { try { b.Car.NoLongerNeeded(); } catch { } }
                    backups.RemoveAt(bi); Ui.Msg("Your backup never made it."); continue;
                }
                if (!b.Unloaded && Compat.Ok(b.Car))
                {
                    float d = Ui.Dist(b.Car.Position, pl.Position);
                    // Unloading starts within 10 units for a car-only delivery and within 12 units
                    // for one carrying men.
                    if (d < (b.CarOnly ? 10f : 12f))
                    {
                        b.Unloaded = true; b.UnloadAt = now;
                        foreach (Ped p in b.Crew)
                            if (Compat.Ok(p) && !Compat.Dead(p)) { Util.RefreshBody(p); try { p.Task.LeaveVehicle(b.Car, false); } catch { } }
                    }
                    else
                    {
                        float spd = 0f; try { spd = b.Car.Speed; } catch { }
                        // A car that is close (under 150), moving (over 1.5) and still within
                        // ArriveMs + 60000 of its start counts as creeping in, and is left alone.
                        bool creeping = d < 150f && spd > 1.5f && (now - b.Start) < CrewRules.ArriveMs + 60000;
                        // The car is moved once, to a spot 30 to 45 units from the player, when it
                        // is late, more than 30 away and not creeping.
                        if (!b.Relocated && (now - b.Start) > CrewRules.ArriveMs && d > 30f && !creeping)
                        {
                            b.Relocated = true;
                            try { b.Car.Position = ArrivalSpot(pl, 30f, 45f, false); } catch { }
                            Util.Trace("backup: car relocated");
                        }
                        if (b.Relocated && (now - b.Start) > CrewRules.ArriveMs + 25000 && d > 25f && !creeping)
                        {
                            // If even the moved car is still 25+ away 25 s later, the men are put
                            // on foot near the player. Backdating UnloadAt by 3000 ms means the
                            // 2500 ms settle wait below is already over on the next tick.
                            b.Unloaded = true; b.UnloadAt = now - 3000;
                            foreach (Ped p in b.Crew)
                                if (Compat.Ok(p) && !Compat.Dead(p)) { try { p.Task.LeaveVehicle(b.Car, true); p.Position = Compat.Pavement(ArrivalSpot(pl, 18f, 30f, false)); } catch { } }
                            Util.Trace("backup: men put on foot near you");
                            continue;
                        }
                        else if (now >= b.NextOrder) {
                            b.NextOrder = now + 4000;
                            foreach (Ped p in b.Crew)
                                if (Compat.Ok(p) && !Compat.Dead(p)) { try { p.Task.DriveTo(b.Car, pl.Position, 60f, false, false); } catch { } break; }
                        }
                    }
                }
                // A car-only delivery lets its peds wander off after 2.5 s and leaves the car to
                // the player, marked in Bus.NoSell.
                if (b.Unloaded && b.CarOnly && (now - b.UnloadAt) > 2500)
                {
                    foreach (Ped p in b.Crew)
                    {
                        Bus.RemoveSpecial(p);
                        if (Compat.Ok(p)) { try { Compat.Wander(p); p.NoLongerNeeded(); } catch {} }
                    }
                    Util.DropBlip(ref b.B);
                    if (Compat.Ok(b.Car)) { try { b.Car.NoLongerNeeded(); } catch {} }
                    backups.RemoveAt(bi);
                    if (Compat.Ok(b.Car)) Bus.NoSell.Add(b.Car);
                    Ui.Msg("Your gang car is here. It is yours to use (but nobody pays for it at a chop shop).");
                    continue;
                }
                // After the 2.5 s settle, b.Crew[mi] is paired with b.Members[mi] by index, so the
                // two lists must be in the same order; the loop stops at the shorter one.
                if (b.Unloaded && (now - b.UnloadAt) > 2500)
                {
                    for (int mi = 0; mi < b.Crew.Count && mi < b.Members.Count; mi++)
                    {
                        Ped p = b.Crew[mi];
                        if (!Compat.Ok(p) || Compat.Dead(p))
                        {
                            // A member whose ped died on the way either leaves (untagged temp) or
                            // returns with a level-based hurt timer.
                            if (b.Tag == null && b.Members[mi].Temp) crew.Remove(b.Members[mi]);
                            else { b.Members[mi].Away = null; b.Members[mi].HurtUntil = now + CrewRules.HurtMs(b.Members[mi].Level); }
                            continue;
                        }
                        b.Members[mi].HurtUntil = 0; b.Members[mi].Away = null;
                        Util.Trace("backup: arrival, setting up " + b.Members[mi].Name);
                        Setup(b.Members[mi], p);
                    }
                    Util.DropBlip(ref b.B);
                    if (Compat.Ok(b.Car)) { Bus.NoSell.Add(b.Car); try { b.Car.NoLongerNeeded(); } catch { } }
                    backups.RemoveAt(bi);
                    if (b.Tag != null) { if (backupJoined != null) backupJoined(b.Tag); }
                    else Ui.Msg("Your backup is here. They stay at your side and ride with you.");
                    Save();
                }
            }
        }
        /// <summary>
        /// True if the ped is the body of any crew member or of any defender.
        /// </summary>
        bool IsOurPed(Ped p)
        {
            foreach (Member m in crew) if (m.Ped != null && m.Ped.Equals(p)) return true;
            foreach (Npc d in defenders) if (d.P != null && d.P.Equals(p)) return true;
            return false;
        }
        /// <summary>
        /// Revives at most one downed crew member within 4 units of the player. It returns whether
        /// it did, so the caller knows the action was used.
        /// </summary>
        bool TryPatchUp(Ped pl)
        {
            foreach (Member m in crew)
                if (m.Down && m.Ped != null && Compat.Ok(m.Ped) && !Compat.Dead(m.Ped))
                {
                    if (Ui.Dist(m.Ped.Position, pl.Position) > 4f) continue;
                    Revive(m);
                    Anim.PickUp(pl);
                    Ui.Msg("You patched " + m.Name + " up: he is on his feet with half his health.");
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Stands a downed bodyguard back up and resets all of his per-member AI state, so the
        /// bodyguard logic starts over as if he had just been set up.
        /// </summary>
        void Revive(Member m)
        {
            Ped p = m.Ped;
            int now = Environment.TickCount;
            try { Function.Call("CLEAR_CHAR_TASKS_IMMEDIATELY", Compat.A(p)); } catch { }
            // Integer math gives 60 at level 1 and 100 at level 5; the floor of 50 covers level 0.
            try { p.Health = Math.Max(50, (100 + 20 * m.Level) / 2); } catch { }
            try { p.Task.ClearAllImmediately(); } catch { }
            m.Down = false;
            // NoDownUntil gives a 6 s grace period. ReviveCheckAt schedules ReviveCheck 3 s from
            // now.
            m.NoDownUntil = now + 6000;
            m.ReviveCheckAt = now + 3000;
            m.Armed = false; m.Entering = false; m.Chasing = null;
            m.NextGo = 0; m.BoardTries = 0; m.NextBoard = 0; m.NoSeat = false; m.InChase = false;
            m.BoardPrep = false; m.StayAt = 0;
            Util.Block(p, false);
            Util.StayInCar(p); Util.NoDrown(p);
            try { p.RelationshipGroup = RelationshipGroup.Player; } catch { }
            // He is removed from the player's group and added again, and a failure of either step
            // is ignored.
            try { Player.Group.RemoveMember(p); } catch { }
            try { Player.Group.AddMember(p); } catch { }
            Compat.Holster(p);
        }
        /// <summary>
        /// Runs once per revive; 0 means no check is pending. A man still ragdolled or injured 3 s
        /// after a revive is swapped for a freshly spawned body.
        /// </summary>
        void ReviveCheck(Member m, int now)
        {
            if (m.ReviveCheckAt == 0 || now < m.ReviveCheckAt) return;
            m.ReviveCheckAt = 0;
            Ped p = m.Ped;
            if (p == null || !Compat.Ok(p) || Compat.Dead(p)) return;
            bool down = false; try { down = p.isRagdoll || p.isInjured; } catch { }
            if (!down) return;
            Util.Trace("revive: " + m.Name + " is still on the ground - replaced by a fresh man");
            ReplaceBodyguard(m, null);
        }
        /// <summary>
        /// Puts a new body (the one given, or a newly spawned one) on the old body's spot and
        /// heading, then deletes the old one and binds the new one with Setup.
        /// </summary>
        void ReplaceBodyguard(Member m, Ped fresh)
        {
            Ped p = m.Ped;
            if (p == null || !Compat.Ok(p)) return;
            // Position and heading are read before Release deletes the old ped.
            Vector3 spot = p.Position;
            float head = 0f; try { head = p.Heading; } catch { }
            Ped np = fresh != null ? fresh : Compat.Spawn(LookModels(m, -1), Compat.Pavement(spot), rng);
            // If spawning fails, the member is sent off with a 30 s hurt timer, which keeps him
            // out of Ready for that time.
            if (np == null) { m.HurtUntil = Environment.TickCount + 30000; Release(m, true); return; }
            try { np.Position = spot; np.Heading = head; } catch { }
            Release(m, true);
            Setup(m, np);
        }
        /// <summary>
        /// Uses the same 4-unit, downed-and-alive test as TryPatchUp, but only returns the member.
        /// </summary>
        Member DownedNear(Ped pl)
        {
            foreach (Member m in crew)
                if (m.Down && m.Ped != null && Compat.Ok(m.Ped) && !Compat.Dead(m.Ped) && Ui.Dist(m.Ped.Position, pl.Position) <= 4f)
                    return m;
            return null;
        }
        /// <summary>
        /// Drops the blip and clears m.Ped before anything else, so the member is detached even
        /// when the ped is already invalid.
        /// </summary>
        void Release(Member m, bool delete)
        {
            Util.DropBlip(ref m.B);
            Ped p = m.Ped; m.Ped = null;
            Bus.RemoveSpecial(p);
            if (!Compat.Ok(p)) return;
            try { Player.Group.RemoveMember(p); } catch { }
            try { if (delete) p.Delete(); else { Compat.Wander(p); p.NoLongerNeeded(); } } catch { }
        }
        /// <summary>
        /// Dismisses every present body but leaves all members in the crew. A body more than 60
        /// units away, or any body when the player is invalid, is deleted rather than left to
        /// wander.
        /// </summary>
        void DismissAll(bool deleteAll)
        {
            Ped pl = Player.Character;
            foreach (Member m in crew)
            {
                if (m.Ped == null) continue;
                bool far = !Compat.Ok(pl) || !Compat.Ok(m.Ped) || Ui.Dist(m.Ped.Position, pl.Position) > 60f;
                Release(m, deleteAll || far);
            }
        }
        /// <summary>
        /// Available for a job or summon only if alive, permanent, not on a contract, not already
        /// present, and past both hurt and bust timers.
        /// </summary>
        static bool Ready(Member m)
        {
            return m.Alive && !m.Temp && !m.OnContract && m.Ped == null && Environment.TickCount >= m.HurtUntil && Environment.TickCount >= m.BustedUntil;
        }
        void GiveXp(Member m, int xp)
        {
            m.Xp += xp;
            // Carries leftover XP across level-ups, so one big gain can raise several levels. For
            // example, Xp 12 against a need of 10 levels up with 2 left. Level 5 is the cap.
            while (m.Level < 5 && m.Xp >= CrewRules.XpNeeded(m.Level))
            {
                m.Xp -= CrewRules.XpNeeded(m.Level); m.Level++;
                Ui.Msg(m.Name + " reached level " + m.Level + ": he is better at everything now.");
            }
            // Xp is zeroed at the cap so it does not build up.
            if (m.Level >= 5) m.Xp = 0;
        }
        int Idle() { int n = 0; foreach (Member m in crew) if (Ready(m)) n++; return n; }
        /// <summary>
        /// Counts only permanent members with a body, so backup men do not use the three bodyguard
        /// slots.
        /// </summary>
        int Present()
        {
            int n = 0;
            foreach (Member m in crew)
                if (m.Ped != null && !m.Temp) n++;
            return n;
        }
        int AliveCount() { int n = 0; foreach (Member m in crew) if (m.Alive && !m.Temp) n++; return n; }
        /// <summary>
        /// Both the present count (at most 3) and Room() must allow one more before the car is
        /// sent.
        /// </summary>
        void SummonOne(Member m)
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || m == null || !crew.Contains(m)) return;
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            if (!Ready(m)) { Ui.Msg(m.Name + " is not available (busy, hurt or busted)."); return; }
            if (Present() >= 3) { Ui.Msg("Only " + 3 + " bodyguards can be with you. Send one back to the safehouse first."); return; }
            if (Room() <= 0) { Ui.Msg("Only " + 3 + " bodyguards can be with you (some are already on the way)."); return; }
            SummonByCar(new List<Member> { m });
        }
        /// <summary>
        /// Takes the highest-level Ready members, up to both n and Room(). A non-positive room gets
        /// its own message.
        /// </summary>
        void SummonN(int n)
        {
            Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            List<Member> pool = new List<Member>();
            foreach (Member m in crew) if (Ready(m)) pool.Add(m);
            pool.Sort((a, b) => b.Level.CompareTo(a.Level));
            int room = Room();
            List<Member> pick = new List<Member>();
            foreach (Member m in pool) if (pick.Count < n && pick.Count < room) pick.Add(m);
            if (pick.Count == 0) { Ui.Msg(room <= 0 ? "You already have " + 3 + " bodyguards (or they are on the way)." : "Nobody available to summon."); return; }
            SummonByCar(pick);
        }
        /// <summary>
        /// A member away on a job has that job's long hurt timer dropped, then is held at least 45
        /// s. For example, HurtUntil at now + 900000 from SendCrew becomes now + 45000. A longer
        /// injury timer on a member not away on a job is kept by the Math.Max.
        /// </summary>
        void SendHome(Member m, int now)
        {
            if (m.Away != null && m.Away != "home") m.HurtUntil = 0;
            m.WarAlly = false;
            m.Armed = false;
            m.Away = "home"; m.HurtUntil = Math.Max(m.HurtUntil, now + 45000);
        }
        /// <summary>
        /// The body is deleted, and the member stays in the crew with his timers unchanged, so he
        /// can be summoned again.
        /// </summary>
        void SendHomeOne(Member m)
        {
            if (m == null || !crew.Contains(m) || m.Ped == null) { Ui.Msg("He is not with you."); return; }
            Release(m, true);
            Ui.Msg(m.Name + " goes back to the safehouse. Summon him again from F9 when you want him.");
            Save();
        }
        /// <summary>
        /// Fills the free room with Ready members in crew-list order, not by level.
        /// </summary>
        void Summon()
        {
            Ped pl = Player.Character; if (!Compat.Ok(pl)) return;
            int room = Room();
            List<Member> pick = new List<Member>();
            foreach (Member m in crew) { if (pick.Count >= room) break; if (Ready(m)) pick.Add(m); }
            if (pick.Count == 0) { Ui.Msg("Nobody available to summon."); return; }
            SummonByCar(pick);
        }
        /// <summary>
        /// Finds the nearest candidate within 5 units on foot, or 7 while driving, and only inside
        /// a turf. It must be a gang-model ped or a defender, alive, not a cop, not a crew body,
        /// not in a vehicle, and, when the player is on foot, within 40 of the player's facing.
        /// Peds marked special are skipped unless they are defenders.
        /// </summary>
        Ped FacingRecruit(Ped pl)
        {
            if (TurfAt(pl) == null) return null;
            bool driving = false; try { driving = pl.isInVehicle(); } catch { }
            float range = driving ? 7f : 5f;
            // bestD starts at the range, so a ped exactly at the range is never picked.
            Ped best = null; float bestD = range;
            Ped[] peds = World.GetPeds(pl.Position, range);
            if (peds == null) return null;
            foreach (Ped p in peds)
            {
                if (!Compat.Ok(p) || p.Equals(pl) || Compat.Dead(p) || Compat.IsCop(p)) continue;
                bool ours = false; foreach (Member m in crew) if (m.Ped != null && m.Ped.Equals(p)) ours = true;
                if (ours) continue;
                bool defender = IsDefender(p);
                if (Bus.Special.Contains(p) && !defender) continue;
                if (!defender && !Compat.IsGangModel(p)) continue;
                bool inv = false; try { inv = p.isInVehicle(); } catch { }
                if (inv || (!driving && !Util.Facing(pl, p.Position, 40f))) continue;
                float d = Ui.Dist(p.Position, pl.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }
        /// <summary>
        /// Works like FacingRecruit but on foot only, within 6 units and with no facing check, and
        /// it also rejects peds that are ragdolled or injured.
        /// </summary>
        Ped FindRecruit(Ped pl)
        {
            if (TurfAt(pl) == null) return null;
            bool driving = false; try { driving = pl.isInVehicle(); } catch { }
            if (driving) return null;               // looking out of a car window does not recruit anyone
            Ped best = null; float bestD = 6f;
            Ped[] peds = World.GetPeds(pl.Position, 6f);
            if (peds == null) return null;
            foreach (Ped p in peds)
            {
                if (!Compat.Ok(p) || p.Equals(pl) || Compat.Dead(p) || Compat.IsCop(p)) continue;
                bool ours = false; foreach (Member m in crew) if (m.Ped != null && m.Ped.Equals(p)) ours = true;
                if (ours) continue;
                bool special = Bus.Special.Contains(p);
                bool defender = IsDefender(p);
                if (special && !defender) continue;
                bool inv = false; try { inv = p.isInVehicle(); } catch { }
                if (inv) continue;
                if (!defender && !Compat.IsGangModel(p)) continue;
                bool down = false; try { down = p.isRagdoll || p.isInjured; } catch { }
                if (down) continue;
                float d = Ui.Dist(p.Position, pl.Position);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }
        bool IsDefender(Ped p)
        {
            foreach (Npc d in defenders) if (d.P != null && d.P.Equals(p)) return true;
            return false;
        }
    }
}
