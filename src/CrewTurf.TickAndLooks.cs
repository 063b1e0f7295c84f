/*
 * Runs the crew-and-turf script's per-frame loop and the member setup around it. OnTick takes the
 * player and the elapsed time, reacts once to the player going down, confirms zone changes, then
 * calls the update and tick methods in a fixed order; DepthTick and NetTick each run inside their
 * own try. NetInit hooks this part's handlers into shared delegates and the Bus, so other parts
 * reach it by calling those. The save and load pairs write and read "key=values" lines separated
 * by semicolons. The look helpers swap a member's model or clothing parts and remember his own
 * parts so they can be put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    public partial class CrewTurf : Script
    {
        void NetInit()
        {
            // These assignments replace any earlier handler outright. Only the E-key and draw
            // delegates below keep the previous handler and chain onto it.
            depthCollectOne = CollectorGps;
            depthCollectAll = BagmanTrip;
            depthJ = BuyMenuJ;
            // the old handlers chain in front
            var prevE = depthKeyE;
            // Runs the earlier E handler first, then the collector, then the buy menu. The first
            // one that returns true consumes the key, so the later ones never see it.
            depthKeyE = pe => {
                if (prevE != null && prevE(pe)) return true;
                if (CollectorKey(pe)) return true;
                return BuyKey(pe);
            };
            var prevDraw = depthDraw;
            // The earlier draw handler runs first, so whatever NetDraw draws lands on top of it.
            depthDraw = e => { if (prevDraw != null) prevDraw(e); NetDraw(e); };
            Bus.TrustHit = TrustHit;
            Bus.BulkDeal = BulkDeal;
            Bus.CrewAttackInfo = CrewAttackInfoText;
            Bus.CrewAttack = StartCrewAttack;
            backupJoined = CrewJobArrived;
            backupLost = CrewJobLost;
            warEnded = CrewWarEnded;
            warAllyTick = WarAllyTick;
            warVirtualize = VirtualizeWar;
            warVirtualTick = VirtualWarTick;
            Bus.TurfLoyaltyHit = (a, why) => { LoyaltyOutside(a, why); Save(); };
            Bus.FriendlyBackup = FriendlyBackup;
            // -1 is the answer for any zone that is not a rival's, which keeps "no trust value"
            // apart from a real 0.
            netTrust = zone => Net_RivalZone(zone) ? TrustOf(zone) : -1f;
            Bus.TrustHitZone = (zone, amount) => {
                if (Net_RivalZone(zone))
                    TrustHitZone(zone, amount, "distribution");
            };
            Bus.DistInfo = () => Net_RivalZone(curZone) ? curZone : null;
            Bus.AggroAdd = (zone, amount) => {
                // Aggro is capped at 100. Only the last zone to add aggro is kept as its source.
                aggro = Math.Min(100f, aggro + amount);
                aggroZone = zone;
                Util.Trace("aggro " + (int)aggro + " from " + zone);
            };
            Bus.BagmanTrip = BagmanTrip;
        }

        void NetBuyKey(Keys k)
        {
            // The menu is closed before acting on the choice, so a menu opened by the action
            // itself is not closed again.
            var act = buyMenu.Key(k);
            if (act == MenuAct.Confirm)
            {
                int id = buyMenu.SelectedId;
                CloseBuyMenu();
                var pl = Player.Character;
                // Id 1 calls the buy meeting and id 2 starts the war, the war only while the
                // player ped passes Compat.Ok. Any other id just closes the menu.
                if (id == 1) CallBuyMeeting(pl);
                else if (id == 2 && Compat.Ok(pl)) StartWar(pl);
            }
            else if (act == MenuAct.Close) CloseBuyMenu();
        }

        void NetTick(GTA.Ped pl, int now, float dt)
        {
            try
            {
                // pendingCarry is filled only by the "bgc" save line, so a bagman still carrying
                // money at save time pays out here on the first tick after load.
                if (pendingCarry > 0)
                {
                    // The bagman keeps 20%, with integer rounding down: 1000 pays 800, and 999
                    // pays 79920 / 100 = 799.
                    int net = pendingCarry * 80 / 100;
                    int off = pendingCarry;
                    // It is zeroed before Earn so the payout can happen only once, even if a later
                    // call throws.
                    pendingCarry = 0;
                    Bus.Earn(Player, net, 5);
                    Phone.Send("GANG", "YOUR BAGMAN IS BACK FROM THE LAST TRIP: $" + net + " (HIS CUT 20% OF $" + off + ").");
                    Save();
                }
                var here = TurfAt(pl);
                // Loyalty grows only while the player stands in one of his own turfs, and it stops
                // at 100.
                if (here != null) here.Loyalty = Math.Min(100f, here.Loyalty + DepthRules.LoyaltyGainInTurf(dt));
                // These ticks share one try. If one throws, the ones after it are skipped for this
                // frame, and LogOnce records the message a single time.
                CollectorsTick(pl, now);
                AllyTick(pl, now);
                CrewAttackTick(now);
                BagmanTick(pl, now);
                TrustTick(pl, now);
                BuyMeetTick(pl, now);
                RevengeTick(pl, now);
                AggroTick(pl, now);
            }
            catch (Exception ex) { LogOnce("Net: " + ex.Message); }
        }
        void NetSave(StringBuilder sb)
        {
            // Entries at 99.9 or above are left out; on load, TrustOf supplies whatever a missing
            // zone reads as.
            foreach (var kv in trust)
                if (kv.Value < 99.9f)   // full trust adds nothing
                {
                    GTA.Vector3 sp;
                    // The position part is added only when one is known. Every number is written
                    // with one decimal and the invariant culture, so the file reads the same under
                    // any locale, for example "tru=<zone>;42.5;10.0;-3.5;20.0".
                    string at = trustPos.TryGetValue(kv.Key, out sp)
                        ? ";" + sp.X.ToString("0.0", CultureInfo.InvariantCulture)
                          + ";" + sp.Y.ToString("0.0", CultureInfo.InvariantCulture)
                          + ";" + sp.Z.ToString("0.0", CultureInfo.InvariantCulture) : "";
                    sb.AppendLine("tru=" + kv.Key + ";" + kv.Value.ToString("0.0", CultureInfo.InvariantCulture) + at);
                }
            // The live bagmanCarry is saved but comes back as pendingCarry, which NetTick turns
            // into a payout.
            if (bagmanCarry > 0) sb.AppendLine("bgc=" + bagmanCarry);
            foreach (var k in trustOffered) sb.AppendLine("tof=" + k);
            // Aggro of 1 or less is not saved, and a saved value loses its fraction: 37.8 is
            // written as 37.
            if (aggro > 1f)
                sb.AppendLine("agr=" + (int)aggro + ";" + aggroZone);
            // Rival lines come last. NetLoad hands any key it does not know to RivalsLoad, so the
            // order of lines on load does not decide who reads them.
            RivalsSave(sb);   // appended at the END of the save
        }
        void NetLoad(string key, string[] s)
        {
            try
            {
                // A trust line needs at least a zone and a value. The position is read only when
                // all three coordinates are there, and a line with just one or two of them keeps
                // its value but no position.
                if (key == "tru" && s.Length >= 2)
                {
                    trust[s[0]] = float.Parse(s[1], CultureInfo.InvariantCulture);
                    if (s.Length >= 5)
                        trustPos[s[0]] = new GTA.Vector3(
                            float.Parse(s[2], CultureInfo.InvariantCulture),
                            float.Parse(s[3], CultureInfo.InvariantCulture),
                            float.Parse(s[4], CultureInfo.InvariantCulture));
                }
                else if (key == "bgc" && s.Length >= 1) pendingCarry = int.Parse(s[0]);
                else if (key == "tof" && s.Length >= 1) trustOffered.Add(s[0]);
                else if (key == "agr" && s.Length >= 1) { aggro = int.Parse(s[0]); if (s.Length > 1) aggroZone = s[1]; }
                else RivalsLoad(key, s);
            }
            catch { }
        }

        void NetPlayerDied()
        {
            // the attack was his call: he went down, the crew is on their own
            if (cattack != null && war == null)
                ConvertToBackground(cattack, "You went down: your crew goes in alone and reports later.");
            ReleaseAllies();
            // The revenge window is checked against real time, and revengeZone must not be empty.
            // Dying inside the window raises that zone's trust by 25, capped at 100, and ends the
            // revenge.
            if (revengeUntil > Environment.TickCount && revengeZone.Length > 0)
            {
                trust[revengeZone] = Math.Min(100f, TrustOf(revengeZone) + 25f);
                Phone.Send("TURF", "THEY GOT YOU. THE PEOPLE OF " + revengeZone.ToUpper() + " TRUST THEIR GANG AGAIN: TRUST +25%.");
                StopRevenge();
            }
            CloseBuyMenu();
        }

        void DepthTick(GTA.Ped pl, int now, float dt)
        {
            try
            {
                // 1440 game minutes make one game day. Upkeep is charged once for each change of
                // day, however many days have passed since the last tick.
                long today = Raids.GameMinutes / 1440;
                foreach (var t in turfs)
                {
                    // The first time a turf is seen, its day is only stamped, so a loaded or new
                    // turf is not charged straight away.
                    if (t.UpkeepDay < 0) { t.UpkeepDay = today; continue; }
                    if (t.UpkeepDay == today) continue;
                    t.UpkeepDay = today;
                    // The day is stamped before this check, so a turf with no guards does not owe
                    // for those days later.
                    if (t.Garrison <= 0) continue;
                    int cost = DepthRules.Upkeep(t.Garrison, t.Tier);
                    // When the turf's income covers the cost, the cost is taken from it. When it
                    // does not, the whole income is lost and one guard leaves, so a turf falls by
                    // at most one guard per day.
                    if (t.Accrued >= cost)
                    {
                        t.Accrued -= cost;
                        Phone.Send("EMPIRE", "UPKEEP: $" + cost + " FOR " + t.Garrison + " GUARDS IN " + t.Name.ToUpper() + ".");
                    }
                    else
                    {
                        t.Accrued = 0;
                        t.Garrison--;
                        Phone.Send("EMPIRE", "THE INCOME OF " + t.Name.ToUpper() + " DID NOT COVER THE UPKEEP: A GUARD LEFT (" + t.Garrison + " LEFT).");
                    }
                }
                // Every 60 s of real time each guarded turf adds heat: 0.2 per guard, so three
                // guards add 0.6. A turf whose X and Y are both 0 has no position and adds none.
                if (now >= nextGarrisonHeat)
                {
                    nextGarrisonHeat = now + 60000;
                    foreach (var t in turfs)
                        if (t.Garrison > 0 && (t.Pos.X != 0 || t.Pos.Y != 0))
                            Raids.AddHeat(t.Pos, 0.2f * t.Garrison);
                }
                LeaderTick(pl, now);
                TraitorTick(pl, now);
                OutsiderTick(pl, now);
                DriveByTick(pl, now);
                // The outsider reminder shows once each time the current zone changes. Names are
                // compared through Boroughs.Norm so different spellings of one borough still
                // match.
                if (curZone != outsiderFlashZone)
                {
                    outsiderFlashZone = curZone;
                    foreach (var o in outsiders)
                        if (Boroughs.Norm(o.Name) == Boroughs.Norm(curZone))
                            Ui.Msg("The Outsiders hold " + o.Name + ". Press J to take it back.");
                }
            }
            catch (Exception ex) { LogOnce("Depth: " + ex.Message); }
        }
        void DepthSave(StringBuilder sb)
        {
            if (traitor != null)
                sb.AppendLine("tr=" + string.Join(";",
                    traitor.Zone, Math.Max(0L, traitor.TakeoverMin - Raids.GameMinutes),
                    traitor.Skimmed,
                    traitor.Informed ? "1" : "0", traitor.Announced ? "1" : "0"));
            foreach (var o in outsiders)
                sb.AppendLine("os=" + o.Name + ";" + o.Gang + ";" + o.Need);
            // The next outsider take is stored relative to the clock in the same way, together
            // with the current boost.
            sb.AppendLine("osn=" + Math.Max(0L, nextOutsiderTake - Raids.GameMinutes)
                + ";" + outsiderBoost);
        }
        void DepthLoad(string key, string[] s)
        {
            try
            {
                if (key == "tr" && s.Length >= 5)
                    traitor = new Traitor { Zone = s[0],
                        TakeoverMin = Raids.GameMinutes + long.Parse(s[1]), Skimmed = int.Parse(s[2]),
                        Informed = s[3] == "1", Announced = s[4] == "1",
                        NextSkim = Environment.TickCount + 60000 };
                else if (key == "os" && s.Length >= 2)
                    outsiders.Add(new OutsiderZone { Name = s[0], Gang = int.Parse(s[1]),
                        Need = s.Length > 2 ? int.Parse(s[2]) : 5 });
                else if (key == "osn" && s.Length >= 2)
                { nextOutsiderTake = Raids.GameMinutes + long.Parse(s[0]); outsiderBoost = int.Parse(s[1]); }
            }
            catch { }
        }
        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:CrewTurf");
            bool driver = false;
            // The driver flag is worked out before the try and before the player check, so the Bus
            // value is set even on frames that are skipped below.
            foreach (var m in crew) if (m.Role == 3 && Ready(m)) { driver = true; }
            Bus.CrewDriver = driver;
            try {
            var pl = Player.Character;
            if (!Compat.Ok(pl)) return;   // skip a frame during cutscenes/respawn
            int now = Environment.TickCount;
            // On the first tick, or after a long pause, this gap can be huge; it is cut to 5 s so
            // time-based gains do not jump.
            float dt = (now - lastTick) / 1000f;
            lastTick = now;
            if (dt > 5f) dt = 5f;          // long pause (menu, load)

            Raids.TickClock();
            // While the director is paused, a war is failed, mop-up is cleared and a running
            // defense is ended on every frame.
            if (Director.Paused)
            {
                // A big mission started: the whole war layer stands down.
                if (war != null) FailWar("A mission started - the gang war is off.");
                ClearMopUp();
                if (underAttack != null) EndAttack(Environment.TickCount, true);
            }
            bool dead = Compat.Dead(pl);
            // wasDead makes this run only on the frame the player goes down, not on every frame he
            // stays dead. The menus and the depth and net handlers react before the war is either
            // virtualized or failed.
            if (dead && !wasDead)
            {
                CloseMenu();
                DepthPlayerDied();
                NetPlayerDied();
                if (war != null && !war.Virtual)
                {
                    if (warVirtualize != null) warVirtualize("You went down.");
                    else FailWar("You went down - the gang war is over.");
                }
            }
            wasDead = dead;
            // The virtual war keeps ticking while the player is dead; everything below this point
            // waits until he is alive again.
            if (warVirtualTick != null) warVirtualTick(pl, now, dead);
            if (dead) return;
            UpdateCrew(pl, now);
            PublishBus();
            if (now >= nextZone)
            {
                nextZone = now + 1000;
                // confirm: one borough tick does not switch the zone
                string z = Boroughs.Turf(pl.Position);
                // A zone change counts only when the new borough reads the same on two checks in a
                // row, one second apart. With curZone "A" and readings B, B, the first sets
                // pendingZone B with count 1 and the second switches. A reading of A clears the
                // pending zone, and a different third borough restarts the count. At startup the
                // zone is taken at once.
                if (curZone.Length == 0 || z == curZone) pendingZone = null;
                else if (z == pendingZone && ++pendingCount >= 2) { curZone = z; pendingZone = null; }
                else if (z != pendingZone) { pendingZone = z; pendingCount = 1; }
                if (curZone.Length == 0) curZone = z;
            }
            // The order matters. Crew state and the Bus are updated before the war, rival and turf
            // logic reads them, and the depth and net ticks run after the core updates.
            UpdateContracts(now);
            UpdateTurfs(pl, now, dt);
            UpdateWar(pl, now);
            RivalsTick(pl, now);
            UpdateRivals(pl, now);
            UpdateMopUp(pl, now);
            UpdateFollowers(pl, now);
            UpdateBackups(pl, now);
            DepthTick(pl, now, dt);
            NetTick(pl, now, dt);
            DefendReturnTick(now);
            FiredTick(pl, now);
            SkillsTick(pl, now);

            // Which gangster is right in FRONT of the player: N is recruit then
            // (and would otherwise fall through to "crew awaits orders")
            if (now >= nextHint)
            {
                // The recruit hint is refreshed every 400 ms, and only while no menu owns the UI;
                // while one does, it stays null.
                nextHint = now + 400;
                recruitHint = Ui.Owner == null ? FacingRecruit(pl) : null;
            }
            if (curZone != flashZone)
            {
                flashZone = curZone;
                // A zone change opens a 6-second display window for the new zone.
                zoneFlashUntil = now + 6000;
            }
            var zt = FindTurf(curZone);
            Bus.ZoneLevel = zt != null ? zt.Level : 0;
            // Only a real war or a defense with the fight on counts as a turf war, and while it
            // does the wanted level is wiped on every frame.
            Bus.TurfWar = (war != null && !war.Virtual) || (underAttack != null && fightOn);
            if (Bus.TurfWar && Player.WantedLevel > 0) Player.WantedLevel = 0;   // clear cops off our ground
            if (Ui.Owner == "crew") ValidateMenu();
            if (Ui.Owner == "zone" && (TurfAt(pl) == null || Compat.Dead(pl))) CloseZoneMenu();
            } catch (Exception ex) { LogOnce(ex.ToString()); }
        }
        void LogOnce(string s)
        {
            // Only the same message twice in a row is held back; any other message in between lets
            // it be logged again.
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Crew.log", s);
        }
        void UpdateCrew(GTA.Ped pl, int now)
        {
            // dead members leave the crew for good
            crew.RemoveAll(dm => !dm.Alive);

            // once he is back from hospital, he rejoins the group
            foreach (var m in crew)
            {
                // A member sent home recovers once his hurt time has passed. A member away at war
                // comes home as soon as there is no virtual war.
                if (m.Away == "home" && now >= m.HurtUntil) m.Away = null;      // recovered: ready again
                else if (m.Away == "war" && (war == null || !war.Virtual)) SendHome(m, now);  // abstract war over: nobody actually left
            }

            // gang-job misses fade in game days
            long today = Raids.GameMinutes / 1440;
            if (today != lastFailDay)
            {
                // Each new game day clears one miss per member. The first day seen, with
                // lastFailDay still 0, only records the day.
                if (lastFailDay != 0) foreach (var m in crew) if (m.Fails > 0) m.Fails--;
                lastFailDay = today;
            }

            foreach (var m in crew)
            {
                if (m.Ped == null) continue;   // slot free (level 0 etc.)

                // minutes alive = XP
                if (now - m.XpClock > 60000) { m.XpClock = now; GiveXp(m, 1); }

                // A ped that is invalid or dead counts once as a loss while the member is still
                // marked alive. Either way it is released on every such tick and the member is
                // skipped.
                if (!Compat.Ok(m.Ped) || Compat.Dead(m.Ped))
                {
                    if (m.Alive)
                    {
                        if (war != null) war.OurLost++;
                        if (underAttack != null && fightOn) defLost++;
                        // death depends on level: a low level can disappear, a high level usually goes down hard
                        if (rng.NextDouble() < CrewRules.DeathChance(m.Level))
                        {
                            m.Alive = false;
                            Ui.Msg(m.Name + " (" + RoleName[m.Role] + ", level " + m.Level + ") is DEAD. You will have to recruit someone else.");
                        }
                        else
                        {
                            m.HurtUntil = now + CrewRules.HurtMs(m.Level);
                            Ui.Msg(m.Name + " went down hard but he is alive. He is out for about " + (CrewRules.HurtMs(m.Level) / 60000) + " minutes.");
                        }
                        Save();
                    }
                    Release(m, false);
                    continue;
                }
                // too far from the player and not down: bring him close
                if (!m.Down && Ui.Dist(m.Ped.Position, pl.Position) > 150f)
                {
                    try { m.Ped.Position = Compat.Pavement(Ui.Around(pl.Position, rng, 5f, 8f)); } catch { }
                }
                // nextHeal is one timer for the whole crew, so all role-2 members together heal at
                // most every 8 s. A heal gives 15 + 5 per level (level 3 gives 30) and stops at
                // 100, and only happens below 60 health within 20 m.
                if (m.Role == 2 && now >= nextHeal && pl.Health < 60 && Ui.Dist(m.Ped.Position, pl.Position) < 20f)
                {
                    nextHeal = now + 8000;
                    try
                    {
                        pl.Health = Math.Min(100, pl.Health + 15 + 5 * m.Level);
                    }
                    catch { }
                    Ui.Msg(m.Name + " patched you up.");
                }
            }
        }
        void PublishBus()
        {
            int alive = 0;
            int power = 0;
            foreach (var m in crew)
                if (m.Alive) { alive++; power += m.Level; }
            Bus.CrewAlive = alive;
            Bus.CrewPower = power;
        }
        // every gang model the game has (startup scan), plus the fixed fallback
        static List<string> LookModelList()
        {
            // The list is built once and cached in a static. Gang-table models come first, then
            // configured ones, and each name appears once under an exact, case-sensitive match.
            if (lookModels != null) return lookModels;
            var l = new List<string>();
            for (int i = 0; i < Gangs.All.Length; i++)
                foreach (string s in Gangs.Models(i))
                    if (!l.Contains(s)) l.Add(s);
            foreach (string s in Cfg.GangModels)
                if (!l.Contains(s)) l.Add(s);
            return lookModels = l;
        }
        // A chosen model wins; without one he keeps whichever model he is already
        // wearing, and only a fresh recruit (no model known yet) draws from his
        // own gang.
        string[] LookModels(Member m, int gang)
        {
            // Each candidate must still make a valid model, otherwise the next source is tried.
            // The last source is the member's own gang, or the gang passed in when his is
            // negative.
            if (!string.IsNullOrEmpty(m.Model))
            {
                bool ok = false;
                try { ok = new Model(m.Model).isValid; } catch { }
                if (ok) return new[] { m.Model };
            }
            if (!string.IsNullOrEmpty(m.Shown))
            {
                bool ok = false;
                try { ok = new Model(m.Shown).isValid; } catch { }
                if (ok) return new[] { m.Shown };
            }
            return ModelsFor(m.Gang >= 0 ? m.Gang : gang);
        }
        // First rider with a car preference; none anywhere means plain walkers.
        static string PrefCar(IList<Member> riders)
        {
            // Riders are checked in list order, and the empty string tells LookRules that none of
            // them has a preference.
            foreach (var rm in riders) if (!string.IsNullOrEmpty(rm.Car)) return rm.Car;
            return "";
        }
        string[] CarsFor(IList<Member> riders)
        {
            return LookRules.CarModelsFor(PrefCar(riders), BackupModels);
        }
        // Which gang a model belongs to; "other" for any model the tables do not list.
        static string GangOfModel(string model)
        {
            for (int g = 0; g < Gangs.All.Length; g++)
                foreach (string m in Gangs.Models(g))
                    if (string.Equals(m, model, StringComparison.OrdinalIgnoreCase))
                        return Gangs.All[g].Name;
            return "other";
        }
        static void RememberShown(Member m, GTA.Ped p)
        {
            // The model is recorded only when this ped is the exact object Compat last spawned, so
            // a ped taken from anywhere else never gets another spawn's model.
            if (p != null && ReferenceEquals(Compat.LastSpawnPed, p)
                && !string.IsNullOrEmpty(Compat.LastSpawnModel))
                m.Shown = Compat.LastSpawnModel;
        }
        string ModelLabel(Member m)
        {
            return string.IsNullOrEmpty(m.Model)
                ? "his gang's own (random)"
                : m.Model.ToUpperInvariant() + " (" + GangOfModel(m.Model) + ")";
        }
        // Part as a number: props come as their own index, the rest as drawable
        // and texture variation. Failure reads as drawable 0 (visible body).
        void ReadPart(GTA.Ped p, int comp, out int draw, out int tex)
        {
            draw = 0; tex = 0;
            try
            {
                // Parts from 100 up are props: part 101 is prop slot 1, and only a draw index is
                // read for it.
                if (comp >= 100)
                    draw = Compat.PropIndex(p, comp - 100);
                else
                {
                    draw = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(p), comp);
                    tex = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(p), comp);
                }
            }
            catch { }
        }
        // index < 0 takes a prop off; a draw past what the part has left is skipped;
        // the texture is kept inside its range when asked.
        void WritePart(GTA.Ped p, int comp, int draw, int tex, bool clamp)
        {
            try
            {
                if (comp >= 100)
                {
                    // Props ignore texture and clamp: a negative index removes the prop, and any
                    // other index is set as given.
                    if (draw < 0)
                        Function.Call("CLEAR_CHAR_PROP", Compat.A(p), comp - 100);
                    else
                        Function.Call("SET_CHAR_PROP_INDEX", Compat.A(p), comp - 100, draw);
                    return;
                }
                if (clamp)
                {
                    int count = Function.Call<int>("GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS", Compat.A(p), comp);
                    // With clamp on, a draw index the part does not have skips the part entirely.
                    // The texture is cut to the last one, so 5 with 3 textures becomes 2, and a
                    // texture count of 0 is treated as 1.
                    if (draw >= count) return;
                    int texN = Math.Max(1, Function.Call<int>("GET_NUMBER_OF_CHAR_TEXTURE_VARIATIONS", Compat.A(p), comp, draw));
                    tex = Math.Min(tex, texN - 1);
                }
                Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(p), comp, draw, tex);
            }
            catch { }
        }
        void RememberNatural(Member m, GTA.Ped p, int comp)
        {
            // Only the first value read for each part is kept. Putting outfits on again never
            // overwrites the original with an outfit value.
            if (LookRules.OutfitHas(m.Natural, comp)) return;   // keep the original value
            int d, t;
            ReadPart(p, comp, out d, out t);
            m.Natural = LookRules.OutfitSet(m.Natural, comp, d, t);
        }
        void ApplyLook(Member m, GTA.Ped p)
        {
            if (string.IsNullOrEmpty(m.Outfit) || !Compat.Ok(p)) return;
            // The tuning switch turns outfit changes off, so the ped keeps the clothes he spawned
            // with.
            if (Ini.I("Tuning", "SkipBodyRefresh", 0, 0, 1) == 1) return;   // off: keep the first clothes
            foreach (int[] part in LookRules.OutfitParse(m.Outfit))
            {
                // The part is read before it is written, which is what lets RestoreNatural put the
                // original back.
                RememberNatural(m, p, part[0]);
                WritePart(p, part[0], part[1], part[2], true);
            }
        }
        void RestoreNatural(Member m)
        {
            GTA.Ped p = m.Ped;
            if (p != null && Compat.Ok(p))
            {
                // No clamp is used because these values were read from this same ped.
                foreach (int[] part in LookRules.OutfitParse(m.Natural))
                    WritePart(p, part[0], part[1], part[2], false);
            }
            // Both strings are cleared even when the ped is gone, so the member ends up with no
            // outfit.
            m.Outfit = "";
            m.Natural = "";
        }
        // Changing the model means a new ped: he is respawned where he stands
        // and set up again with his level and stats, then the old one is
        // removed. Needs him on foot.
        bool RespawnLook(Member m)
        {
            GTA.Ped old = m.Ped;
            // True with no ped means nothing needs doing now; the next spawn picks a model through
            // LookModels anyway.
            if (!Compat.Ok(old)) return true;   // fresh draw on next revive
            bool inCar = false;
            try { inCar = old.isInVehicle(); } catch { }
            if (inCar)
            {
                Ui.Msg("He is in a vehicle: get him out first, then change his model.");
                return false;
            }
            // Passing -1 means a member with no gang falls back to ModelsFor(-1). If the spawn
            // fails, the old ped and its blip are left untouched.
            GTA.Ped np = Compat.Spawn(LookModels(m, -1), old.Position, rng);
            if (np == null) { Ui.Msg("That model could not be created."); return false; }
            Util.DropBlip(ref m.B);
            Bus.RemoveSpecial(old);
            // The old ped's blip and special status are removed before it is deleted, and Setup
            // then builds both again for the new ped.
            try { old.Delete(); } catch { }
            Setup(m, np);
            return true;
        }
        void Setup(Member m, GTA.Ped p)
        {
            // Each step leaves a breadcrumb, so a crash can be traced to the last stage of setup
            // reached.
            Crumb.Set("Setup 1 " + m.Name);
            m.Ped = p;
            // This is reset before ApplyLook, so the original parts are read again from the new
            // ped.
            m.Natural = "";      // captured fresh for the new ped model
            Util.StayInCar(p);
            m.MaskOn = false;
            m.NoSeat = false;    // a new ped gets a fresh allowance
            m.InChase = false;
            m.Entering = false;
            m.BoardPrep = false;
            m.Down = false;
            m.Chasing = null;
            m.FarSince = 0;
            Crumb.Set("Setup 2 " + m.Name);
            Bus.AddSpecial(p);
            Crumb.Set("Setup 3 " + m.Name);
            try { p.BecomeMissionCharacter(); } catch { }
            Crumb.Set("Setup 4 " + m.Name);
            // Health is 100 plus 20 per level, so level 3 gets 160. Armor is 20 per level,
            // stopping at 100 at level 5.
            try { p.MaxHealth = 100 + 20 * m.Level; p.Health = 100 + 20 * m.Level; } catch { }
            Crumb.Set("Setup 5 " + m.Name);
            try { p.Armor = Math.Min(100, 20 * m.Level); } catch { }   // level 5 starts with a vest
            Crumb.Set("Setup 6 " + m.Name);
            try { p.RelationshipGroup = RelationshipGroup.Player; } catch { }   // player's side, not cops
            Crumb.Set("Setup 7 " + m.Name);
            try
            {
                // Only role 1 gets a bat here; the Armed flag is cleared for every role.
                if (m.Role == 1)
                {
                    p.Weapons.BaseballBat.Ammo = 1;
                    p.Weapons.BaseballBat.Select();
                }
            }
            catch { }
            Crumb.Set("Setup 9 " + m.Name);
            m.Armed = false;
            Crumb.Set("Setup 10 " + m.Name);
            Util.StayInCar(p);
            Crumb.Set("Setup 11 " + m.Name);
            Util.NoDrown(p);
            Crumb.Set("Setup 12 " + m.Name);
            MakeFollower(p);
            Crumb.Set("Setup 13 " + m.Name);
            Compat.Holster(p);
            Crumb.Set("Setup 14 " + m.Name);
            try { m.B = p.AttachBlip(); m.B.Color = BlipColor.Green; Util.NameBlip(m.B, m.Name); } catch { }
            Crumb.Set("Setup 15 " + m.Name);
            ApplyLook(m, p);
            Crumb.Set("Setup 16 " + m.Name);
            RememberShown(m, p);
            Crumb.Set("Setup 17 " + m.Name);
            Util.RefreshBody(p);
            // A second body refresh is scheduled 3 s after setup.
            m.RefreshAt = Environment.TickCount + 3000;
        }
        void MakeFollower(GTA.Ped p)
        {
            Util.Trace("follower: clear tasks");
            // Tasks are cleared first so no earlier task fights the group-follow behavior.
            try { p.Task.ClearAll(); } catch { }
            Util.Trace("follower: join the player's group");
            try { Player.Group.AddMember(p); } catch { }
            Util.Trace("follower: ready");
        }
        // Mask parity applies to bodyguards only.
        void SyncBodyguardMasks()
        {
            // Every valid, living crew ped is brought to the Bus mask state, and only when
            // HelmetNeeds asks for it. An invalid or dead ped is marked unmasked, so its
            // replacement gets synced once it is set up.
            bool vanished = Bus.Masked;
            foreach (Member m in crew)
            {
                if (m.Ped == null || !Compat.Ok(m.Ped) || Compat.Dead(m.Ped))
                    m.MaskOn = false;
                else if (FollowRules.HelmetNeeds(vanished, m.MaskOn))
                {
                    m.MaskOn = vanished;
                    Util.Helmet(m.Ped, vanished);
                }
            }
        }

        // True when the weapon in the player's hand has a known class.
        static bool GunInHand(GTA.Ped pl)
        {
            // An error while reading the weapon counts as no gun.
            try { return SilencerState.ClassOf(pl.Weapons.CurrentType) != 0; }
            catch { return false; }
        }

        // Tier 0..7: pistols up to assault rifles.
        static void GiveBodyguardGun(GTA.Ped g, int tier)
        {
            // Out-of-range tiers are clamped: -3 gives the pistol and 9 gives the M4. Each tier's
            // ammo comes from WeaponAmmo with the same index.
            tier = Math.Max(0, Math.Min(7, tier));
            try
            {
                switch (tier)
                {
                    case 0: g.Weapons.Glock.Ammo = CrewRules.WeaponAmmo(0); g.Weapons.Glock.Select(); break;
                    case 1: g.Weapons.DesertEagle.Ammo = CrewRules.WeaponAmmo(1); g.Weapons.DesertEagle.Select(); break;
                    case 2: g.Weapons.Uzi.Ammo = CrewRules.WeaponAmmo(2); g.Weapons.Uzi.Select(); break;
                    case 3: g.Weapons.MP5.Ammo = CrewRules.WeaponAmmo(3); g.Weapons.MP5.Select(); break;
                    case 4: g.Weapons.BasicShotgun.Ammo = CrewRules.WeaponAmmo(4); g.Weapons.BasicShotgun.Select(); break;
                    case 5: g.Weapons.BarettaShotgun.Ammo = CrewRules.WeaponAmmo(5); g.Weapons.BarettaShotgun.Select(); break;
                    case 6: g.Weapons.AssaultRifle_AK47.Ammo = CrewRules.WeaponAmmo(6); g.Weapons.AssaultRifle_AK47.Select(); break;
                    default: g.Weapons.AssaultRifle_M4.Ammo = CrewRules.WeaponAmmo(7); g.Weapons.AssaultRifle_M4.Select(); break;
                }
            }
            catch { }
        }

        // Strips every weapon he carries.
        static void TakeBodyguardGuns(GTA.Ped g)
        {
            try { Function.Call("REMOVE_ALL_CHAR_WEAPONS", Compat.A(g)); }
            catch { }
        }
    }
}
