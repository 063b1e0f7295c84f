/*
 * Runs the turf side events on each tick: a turf leader who can be killed or recruited, a traitor
 * who skims turf income and can end in a meeting or a takeover, Outsider raids, zone seizures and
 * drive-bys, and sending your own crew against a rival zone. State is held in shared fields:
 * leaderPed/leaderTurf, traitor, meet, outsiders, dbCar/dbCrew and cattack, plus tick or
 * game-minute timers such as nextTraitorCheck and nextOutsiderTake. TraitorTick may call MakeOffer
 * and then always calls MeetTick, and MeetTick hands a missed meeting to Takeover. LeaderKey and
 * MeetKey return true when they used the key press. Most outcomes end with Save().
 */
using GTA;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GTA4Overhaul
{
public partial class CrewTurf : Script
{
        /// <summary>
        /// Ends a pending leader encounter in one of two ways: the leader is dead, or he got away
        /// or timed out. Otherwise it does nothing, and the encounter stays open. Leader is set to
        /// 2 for a kill by the player and to 0 for no effect. LeaderKey sets it to 1 on a recruit.
        /// </summary>
        private void LeaderTick(Ped pl, int now)
        {
            // HideoutTick runs even when no leader encounter is pending. The early return below
            // only guards the leader logic.
            HideoutTick(pl, now);
            if (leaderPed == null || leaderTurf == null) return;
            if (Compat.Ok(leaderPed) && Compat.Dead(leaderPed))
            {
                // Only a kill credited to the player counts. A leader who died any other way just
                // resets the turf's Leader to 0, with no reward.
                if (Compat.DamagedBy(leaderPed, pl))
                {
                    leaderTurf.Leader = 2;
                    // MessageUntil is a game-minute timestamp. rng.Next(4320, 7201) gives 4320 to
                    // 7200 minutes, which is three to five game days.
                    leaderTurf.MessageUntil = Raids.GameMinutes + rng.Next(4320, 7201);
                    // Math.Max keeps the meter from going negative. A risk of 1 becomes 0, not -1.
                    TraitorRisk = Math.Max(0, TraitorRisk - 2);
                    // 60 * 60 * 1000 is one hour in milliseconds.
                    Rep.StyleAddCapped("leaderkill", -8f, 16f, 60 * 60 * 1000, "killed a turf leader");
                    Phone.Send("TURF", "YOU KILLED THEIR LEADER. THAT SENDS A MESSAGE: " + leaderTurf.Name.ToUpper()
                        + " IS SAFER FOR A FEW GAME DAYS (SECURITY +20, LESS TRAITOR RISK).");
                } else leaderTurf.Leader = 0;
                // Clearing leaderTurf makes the null check at the top skip the leader logic on
                // later ticks. Save stores the outcome.
                DropLeader(false); leaderTurf = null; Save();
            }
            else if (!(Compat.Ok(leaderPed) && now <= leaderUntil) || Ui.Dist(pl.Position, leaderPed.Position) > 260f)
            {
                // The leader escapes when his ped is no longer valid, when leaderUntil has passed,
                // or when the player is more than 260 units away.
                leaderTurf.Leader = 0;
                Phone.Send("TURF", "THE LEADER GOT AWAY. " + leaderTurf.Name.ToUpper() + " IS YOURS, BUT NOTHING CHANGES.");
                DropLeader(true); leaderTurf = null; Save();
            }
        }

        /// <summary>
        /// Recruits the leader only if he is alive, within 4.5 units and faced by the player, with
        /// 70 passed as the facing tolerance. Otherwise it returns false so the key can be used
        /// elsewhere. A recruit sets Leader to 1, adds 2 to TraitorRisk and ends the encounter just
        /// as a kill does.
        /// </summary>
        private bool LeaderKey(Ped pl)
        {
            if (leaderPed == null || leaderTurf == null || !Compat.Ok(leaderPed) || Compat.Dead(leaderPed)) return false;
            if (Ui.Dist(pl.Position, leaderPed.Position) > 4.5f || !Util.Facing(pl, leaderPed.Position, 70f)) return false;
            Anim.Deal(pl, false);
            leaderTurf.Leader = 1;
            TraitorRisk += 2;
            Rep.StyleAddCapped("recruit", 8f, 16f, 60 * 60 * 1000, "recruited a turf leader");
            Phone.Send("TURF", "THE LEADER WORKS FOR YOU NOW: " + leaderTurf.Name.ToUpper()
                + " PAYS 25% MORE. HE ALSO KNOWS A LOT - THE TRAITOR RISK IS UP.");
            DropLeader(false); leaderTurf = null; Save();
            return true;
        }

        // traitor system
        // A traitor slowly skims a turf's income. After your informant's tip ($500 black) you get
        // a blip to his spot. Kill him there and you take his money. At a last meeting you can also
        // buy him off ($ clean, before he takes the whole turf), which raises the TraitorRisk meter
        // and may start a new war later.

        private void TraitorTick(Ped pl, int now)
        {
            if (traitor == null)
            {
                // A traitor needs at least three turfs and an expired check timer. If the director
                // refuses, the timer is not advanced, so the check is tried again on the next
                // tick.
                if (turfs.Count < 3 || now < nextTraitorCheck) return;
                if (!Director.May("Traitors", false)) return;
                // The next check comes 180000 to 300000 ms later, three to five minutes. It is set
                // before the chance roll, so a failed roll also waits.
                nextTraitorCheck = now + rng.Next(180000, 300001);
                bool lady; float chance = TraitorChanceNow(out lady);
                // The roll starts a traitor when NextDouble is below the chance. With a chance of
                // 0.25, about one check in four starts one.
                if (rng.NextDouble() >= chance) return;
                List<Turf> pool = new List<Turf>();
                // Turfs whose Leader is 3 can never get a traitor.
                foreach (Turf x in turfs)
                    if (x.Leader != 3) pool.Add(x);
                if (pool.Count == 0) return;
                // Weighted pick: the loop subtracts each turf's loyalty weight from a random point
                // in the total. With weights 1 and 3, the total is 4. A pick of 2.5 falls to 1.5
                // after the first turf and to -1.5 after the second, so the second turf is chosen.
                float total = 0f;
                foreach (Turf x in pool) total += DepthRules.LoyaltyTraitorWeight(x.Loyalty);
                float pick = (float)rng.NextDouble() * total;
                // Defaults to the last turf, so a pick that float rounding leaves slightly above
                // zero still gets a target.
                Turf targ = pool[pool.Count - 1];
                foreach (Turf x in pool)
                {
                    pick -= DepthRules.LoyaltyTraitorWeight(x.Loyalty);
                    if (pick <= 0f) { targ = x; break; }
                }
                // span is in game minutes. TakeoverMin is the absolute game minute of the
                // takeover, and Span is kept to time the last meeting. The first skim comes 45
                // seconds after the start.
                long span = DepthRules.TakeoverMinutes(rng, SecurityOf(targ));
                traitor = new Traitor { Zone = targ.Name, TakeoverMin = Raids.GameMinutes + span, Span = span, NextSkim = now + 45000};
                traitor.Stash = targ.Pos;
                Util.Trace("traitor: started in " + targ.Name);
                Save();
                return;
            }
            // If no turf matches the stored zone name, the traitor is dropped and the tick ends.
            Turf zone = FindTurf(traitor.Zone);
            if (zone == null) { DropTraitor(); return; }
            if (now >= traitor.NextSkim)
            {
                // After the first skim at 45 seconds, skims repeat every 60 seconds. The timer
                // advances even when the amount is too small to take.
                traitor.NextSkim = now + 60000;
                int s = DepthRules.SkimAmount(rng, zone.Accrued);
                // Amounts under 20 are not taken. The warning message goes out only once, at the
                // first real skim.
                if (s >= 20)
                {
                    zone.Accrued -= s; traitor.Skimmed += s;
                    if (!traitor.Announced)
                    {
                        traitor.Announced = true;
                        Phone.Send("TURF", "INCOME IS MISSING IN " + zone.Name.ToUpper()
                            + ": SOMEBODY OF YOURS IS SKIMMING. ASK YOUR INFORMANT (B MENU, $500) WHERE HE IS"
                            + " - AND DEAL WITH HIM BEFORE HE TAKES THE TURF.");
                    }
                }
            }

            // the red-zone spot near the turf, set once
            if (traitor.Informed && traitor.P == null)
            {
                // The hiding spot is chosen once. SpotSet keeps the blip and every later spawn at
                // the same place. If the turf position has zero X and Y, the player's position is
                // used as the base. The spot is a street point near a random spot 15 to 70 units
                // from the base, or the base itself if none is found.
                if (!traitor.SpotSet)
                {
                    Vector3 b = !(zone.Pos.X == 0f && zone.Pos.Y == 0f) ? zone.Pos : pl.Position;
                    Vector3 c;
                    if (!Util.StreetSpot(Ui.Around(b, rng, 15f, 70f), 200f, out c)) c = b;
                    traitor.Spot = c;
                    traitor.SpotSet = true;
                }
                if (traitor.AreaB == null)
                {
                    // If AddBlip throws, AreaB stays null and creation is tried again on the next
                    // tick.
                    try
                    {
                        traitor.AreaB = Blip.AddBlip(traitor.Spot);
                        traitor.AreaB.Color = BlipColor.Red; traitor.AreaB.Scale = 1.3f;
                        traitor.AreaB.RouteActive = true;   // give GPS
                        Util.NameBlip(traitor.AreaB, "Traitor (" + zone.Name + ")");
                    }
                    catch { }
                }
                // The traitor spawns only once the player is within 140 units in 2D. If Spawn
                // returns null, P stays null and the spawn is retried each tick. On success the
                // area blip is swapped for a red blip attached to the ped.
                if (Ui.Dist2D(pl.Position, traitor.Spot) < 140f)
                {
                    Ped t = Compat.Spawn(ModelsFor(zone.Gang), traitor.Spot, rng);
                    if (t != null)
                    {
                        Compat.Arm(t);
                        Bus.AddSpecial(t);
                        Compat.Wander(t);
                        traitor.P = t;
                        Util.DropBlip(ref traitor.AreaB);
                        try { traitor.B = t.AttachBlip(); traitor.B.Color = BlipColor.Red; traitor.B.Scale = 1.2f; traitor.B.RouteActive = true;
                            Util.NameBlip(traitor.B, "Traitor"); } catch { }
                        Ui.Msg("The traitor is in " + zone.Name + " (red blip, GPS on). Kill him - or send a sniper or the butchers (B menu, he must be within 350 m).");
                    }
                }
            }
            // A ped that is no longer valid is forgotten, not dropped. Because Informed and
            // SpotSet stay true, the block above spawns him again when the player comes back
            // within 140 units. The same happens after he is deleted for being more than 320 units
            // away.
            if (traitor.P != null)
            {
                if (!Compat.Ok(traitor.P)) { Util.DropBlip(ref traitor.B); Util.DropBlip(ref traitor.AreaB); traitor.P = null; }
                else if (Compat.Dead(traitor.P))
                {
                    // The reward needs a kill credited to the player or the Ordered flag. In
                    // either case the traitor ends. A death from other causes just drops him with
                    // no reward.
                    if (Compat.DamagedBy(traitor.P, pl) || traitor.Ordered) TraitorKilledByYou(zone, now);
                    DropTraitor(); Save(); return;
                }
                else if (Ui.Dist(pl.Position, traitor.P.Position) < 20f && Compat.Armed(pl)) Util.Flee(traitor.P, pl);
                else if (Ui.Dist(pl.Position, traitor.P.Position) > 320f)
                {
                    Util.DropBlip(ref traitor.B); Util.DropBlip(ref traitor.AreaB);
                    try { traitor.P.Delete(); } catch { } traitor.P = null;
                }
            }

            // last chance: when the takeover is near he offers a meeting
            if (traitor != null && meet == null && !traitor.Offered
                && !(Raids.GameMinutes < traitor.TakeoverMin - Math.Max(720L, traitor.Span / 5L)))
                MakeOffer(zone, pl, now);
            // The one-time offer fires when game time reaches TakeoverMin minus the larger of 720
            // and Span / 5. With a Span of 6000 that is 1200 minutes before the takeover. With a
            // Span of 2000 it is the 720-minute floor. MeetTick is called every tick and returns
            // at once while no meeting exists.
            MeetTick(pl, now, zone);
        }

        /// <summary>
        /// Reads traitor.P and traitor.Skimmed, so it must run before DropTraitor. The duffel bag
        /// holds the skimmed money, but at least 200. The DropLoot hook is called only when it is
        /// set. Only this turf gets the MessageUntil protection. The next traitor check waits
        /// 900000 to 1499999 ms, about 15 to 25 minutes.
        /// </summary>
        private void TraitorKilledByYou(Turf t, int now)
        {
            if (Bus.DropLoot != null)
                Bus.DropLoot(traitor.P.Position, Math.Max(200, traitor.Skimmed), rng.Next(6), 0, "the traitor's stash", 1, -1, 0);
            t.MessageUntil = Raids.GameMinutes + rng.Next(4320, 7201);
            TraitorRisk = Math.Max(0, TraitorRisk - 1);
            Rep.StyleAddCapped("traitorkill", -6f, 12f, 60 * 60 * 1000, "killed a traitor");
            Phone.Send("TURF", "THE TRAITOR IS DEAD. THE STOLEN MONEY (" + traitor.Skimmed + ") LIES NEXT TO"
                + " HIM IN A DUFFEL BAG. THAT SENDS A MESSAGE: " + t.Name.ToUpper() + " IS SAFER FOR A FEW GAME DAYS.");
            nextTraitorCheck = now + rng.Next(900000, 1500000);
        }

        private void Takeover(Turf t, int need, string msg)
        {
            Phone.Send("TURF", msg);
            // The lost turf becomes an Outsider zone. need is how many of them must be downed to
            // take it back. A negative gang index is stored as 0.
            outsiders.Add(new OutsiderZone { Name = t.Name, Gang = t.Gang >= 0 ? t.Gang : 0, Need = need });
            // Resets both Outsider timers: the next action comes in 8 to 12 real minutes, and the
            // next permanent seizure in 2880 to 5760 game minutes (two to four game days).
            nextOutsiderAct = Environment.TickCount + rng.Next(480000, 720000);
            nextOutsiderTake = Raids.GameMinutes + rng.Next(2880, 5761);
            Rep.Add("turf", -4f, "a traitor took " + t.Name);
            DropTraitor(); LoseTurf(t);
            // Pushes the next traitor check 1500000 ms ahead, 25 minutes.
            nextTraitorCheck = Environment.TickCount + 1500000;
            Save();
        }

        private void MakeOffer(Turf t, Ped pl, int now)
        {
            // Offered is set first, so the offer condition in TraitorTick never fires again for
            // this traitor.
            traitor.Offered = true;
            // The price is Skimmed * 1.5 + 2000, clamped to 3000–25000. Skimmed 400 gives 2600,
            // which is raised to 3000. Skimmed 10000 gives 17000. Skimmed 20000 gives 32000, which
            // is capped at 25000.
            int price = (int)Math.Max(3000f, Math.Min(25000f, traitor.Skimmed * 1.5f + 2000f));
            Vector3 sp = t.Pos;
            // One candidate spot 40 to 200 units from the turf. If none is found, the turf
            // position itself is used.
            List<Vector3> cand = Util.PickSpots(t.Pos, rng, 1, 40f, 200f, true);
            if (cand.Count > 0) sp = cand[0];
            // Until is 600000 ms from now, the ten minutes given in the message.
            meet = new Meet { T = t, Pos = sp, Until = now + 600000, Price = price };
            try
            {
                meet.B = Blip.AddBlip(sp); meet.B.Color = BlipColor.Green; meet.B.Scale = 1.5f;
                meet.B.RouteActive = true; Util.NameBlip(meet.B, "Traitor meeting");
            }
            catch { }
            Phone.Send("TURF", "THE TRAITOR IN " + t.Name.ToUpper() + " OFFERS ONE LAST MEETING AT THE GREEN"
                + " BLIP (10 MINUTES): $" + price + " IN CLEAN MONEY AND HE LEAVES YOU ALONE - OR KILL HIM THERE."
                + " IF YOU SKIP IT HE TAKES THE TURF AT ONCE, AND YOU WILL HAVE TO DOWN 8 OF HIS PEOPLE TO TAKE IT BACK.");
            Util.Trace("traitor: meeting offered in " + t.Name + " for " + price);
            Save();
        }

        /// <summary>
        /// Guards are always released and set wandering. With keepBoss true (after a bribe), the
        /// boss is left as he is, so his flee task from MeetKey is not overridden.
        /// </summary>
        private void DropMeet(bool keepBoss)
        {
            if (meet == null) return;
            Util.DropBlip(ref meet.B);
            foreach (Ped p in meet.Guards)
            {
                Bus.RemoveSpecial(p);
                if (Compat.Ok(p)) { try { Compat.Wander(p); p.NoLongerNeeded(); } catch { } }}
            if (!keepBoss && meet.Boss != null && Compat.Ok(meet.Boss)) { Bus.RemoveSpecial(meet.Boss); try { meet.Boss.NoLongerNeeded(); } catch { } }
            meet = null;
        }

        private void MeetTick(Ped pl, int now, Turf t)
        {
            if (meet == null) return;
            // Spawned is set before the spawn, so a failed boss spawn is never retried. The
            // meeting can then only end by timeout or distance, which leads to a takeover.
            if (!meet.Spawned && Ui.Dist2D(pl.Position, meet.Pos) < 130f)
            {
                meet.Spawned = true;
                Ped boss = Compat.Spawn(ModelsFor(t.Gang >= 0 ? t.Gang : 0), meet.Pos, rng);
                if (boss != null)
                {
                    Compat.Arm(boss); Compat.Holster(boss); Compat.Stand(boss);
                    Bus.AddSpecial(boss);
                    meet.Boss = boss;
                    // Up to two guards stand on pavement 2 to 5 units from the boss. Any that fail
                    // to spawn are skipped.
                    for (int i = 0; i < 2; i++)
                    {
                        Ped g = Compat.Spawn(ModelsFor(t.Gang >= 0 ? t.Gang : 0), Compat.Pavement(Ui.Around(meet.Pos, rng, 2f, 5f)), rng);
                        if (g == null) continue;
                        Compat.Arm(g); Compat.Holster(g); Compat.Stand(g);
                        Bus.AddSpecial(g);
                        meet.Guards.Add(g);
                    }
                    // The green meeting blip is replaced by a red blip attached to the boss.
                    Util.DropBlip(ref meet.B);
                    try { meet.B = boss.AttachBlip(); meet.B.Color = BlipColor.Red; meet.B.Scale = 1.3f; Util.NameBlip(meet.B, "Traitor"); } catch { }
                }
            }
            // killed him there: deal off, and the gang's anger goes to the traitor and his clique
            if (meet.Boss != null && Compat.Ok(meet.Boss) && Compat.Dead(meet.Boss) && Compat.DamagedBy(meet.Boss, pl))
            {
                // Only a kill credited to the player ends the deal here. A boss who dies any other
                // way leaves the meeting to run out into a takeover. This branch protects every
                // turf, not just this one, and pushes the next traitor check 2100000 ms (35
                // minutes) ahead.
                Rep.StyleAddCapped("traitorkill", -8f, 12f, 60 * 60 * 1000, "killed the traitor at the meeting");
                TraitorRisk = Math.Max(0, TraitorRisk - 2);
                Turf t0 = meet.T;
                foreach (Turf x in turfs) x.MessageUntil = Raids.GameMinutes + rng.Next(4320, 7201);
                nextTraitorCheck = now + 2100000;
                // Schedules an attack by the turf's gang on this turf 150 to 270 seconds later. A
                // negative gang index is stored as 0.
                forcedTarget = t0; forcedGang = t0.Gang >= 0 ? t0.Gang : 0;
                forcedAt = now + rng.Next(150000, 270000);
                Phone.Send("TURF", "YOU KILLED THE TRAITOR AT THE MEETING. HIS GANG WILL TRY TO TAKE "
                    + t0.Name.ToUpper() + " ANYWAY - BE THERE. BUT THE MESSAGE IS SENT: NO NEW TRAITOR WILL DARE FOR"
                    + " A LONG TIME.");
                DropTraitor(); DropMeet(false); Save();
                return;
            }
            // The meeting fails after ten minutes, or once the boss has spawned and the player is
            // more than 450 units from the spot. meet.T is read before DropMeet clears meet.
            if (now > meet.Until || (meet.Spawned && Ui.Dist(pl.Position, meet.Pos) > 450f))
            {
                Turf t0 = meet.T; DropMeet(false);
                if (traitor != null) Takeover(t0, 8, "YOU SKIPPED THE MEETING. THE TRAITOR TOOK " + t0.Name.ToUpper()
                    + " AT ONCE. HIS PEOPLE DIG IN: IT WILL TAKE 8 OF THEM DOWN (NOT 5) TO GET IT BACK. TAKE IT BACK WITH J.");
            }
        }

        /// <summary>
        /// Uses the same 4.5-unit and facing rule as LeaderKey. When clean money is short, the key
        /// press still counts as used (true), but the meeting stays open and its timer keeps
        /// running.
        /// </summary>
        private bool MeetKey(Ped pl)
        {
            if (meet == null || meet.Boss == null || !Compat.Ok(meet.Boss) || Compat.Dead(meet.Boss)) return false;
            if (Ui.Dist(pl.Position, meet.Boss.Position) > 4.5f || !Util.Facing(pl, meet.Boss.Position, 70f)) return false;
            if (Bus.Clean(Player) < meet.Price)
            {
                Ui.Msg("He wants $" + meet.Price + " in CLEAN money. You have $" + Bus.Clean(Player)
                    + " clean. Launder your money first (F10).");
                return true;
            }
            Anim.Deal(pl, false);
            Bus.SpendClean(Player, meet.Price);
            Turf t = meet.T;
            // 48 * 60 * 1000 is 48 minutes in milliseconds.
            Rep.StyleAddCapped("bribe", 6f, 12f, 48 * 60 * 1000, "bought off a traitor");
            TraitorRisk += 3;
            // There is a 40% chance of betrayal, which schedules an attack on the turf 4 to 9
            // minutes later. The phone message then leaves out "YOU HAVE HIS WORD", which is the
            // only hint the player gets.
            bool betrayal = rng.NextDouble() < 0.4;
            if (betrayal) { forcedTarget = t; forcedGang = t.Gang >= 0 ? t.Gang : 0; forcedAt = Environment.TickCount + rng.Next(240000, 540000); }
            Phone.Send("TURF", "THE TRAITOR TAKES THE MONEY AND WALKS AWAY. " + (betrayal ? "" : "YOU HAVE HIS WORD. ")
                + "HE LEAVES " + t.Name.ToUpper() + " ALONE - THAT IS WHAT HE SAYS.");
            Util.Trace("traitor: bought off, betrayal " + betrayal);
            Util.Flee(meet.Boss, pl);
            // DropMeet(true) keeps the boss, who is fleeing from the player, and releases only the
            // guards.
            DropTraitor(); DropMeet(true); Save();
            return true;
        }

        private void DropTraitor()
        {
            // With no traitor, this only sets the field to null.
            if (traitor != null)
            {
                Util.DropBlip(ref traitor.B);
                Util.DropBlip(ref traitor.AreaB);
                if (traitor.P != null && Compat.Ok(traitor.P)) { Bus.RemoveSpecial(traitor.P); try { traitor.P.NoLongerNeeded(); } catch { } }
            }
            traitor = null;
        }

        /// <summary>
        /// The Informed flag is what turns on the spot, blip and spawn logic in TraitorTick.
        /// Without it the traitor keeps skimming unseen until the meeting offer.
        /// </summary>
        private void BuyTraitorTip()
        {
            if (traitor == null) { Ui.Msg("Your informant knows of no traitor."); return; }
            if (traitor.Informed) { Ui.Msg("He already told you: the traitor is in " + traitor.Zone + "."); return; }
            if (Player.Money < 500) { Ui.Msg("The tip costs $500."); return; }
            Bus.SpendBlack(Player, 500);
            traitor.Informed = true;
            Phone.Send("TURF", "YOUR INFORMANT SAYS THE TRAITOR HIDES IN " + traitor.Zone.ToUpper() + " WITH $"
                + traitor.Skimmed + " OF YOUR MONEY. A RED BLIP WITH A ROUTE MARKS WHERE HE HIDES."
                + " WHEN YOU GET CLOSE HE APPEARS: KILL HIM, OR SEND A SNIPER OR THE BUTCHERS (B MENU).");
            Save();
        }

        private void OutsiderTick(Ped pl, int now)
        {
            // Nothing happens until the Outsiders hold at least one zone and the player holds at
            // least one turf.
            if (outsiders.Count == 0 || turfs.Count == 0) return;
            if (now >= nextOutsiderAct && Director.May("Outsiders", false))
            {
                // The base interval of 10 to 16 minutes is stretched by 1 + 0.5 × average security
                // / 100. An average of 60 gives a factor of 1.3, so 13 to 20.8 minutes. When the
                // director refuses, the timer is left as it is and the action is tried again next
                // tick.
                nextOutsiderAct = now + (int)(rng.Next(600000, 960000) * (1f + 0.5f * AvgSecurity() / 100f));
                // Rolls 0–99: below 35 is a raid (35%), 35–59 is a beating (25%), and the
                // remaining 40% is a drive-by, but only while the player stands in one of his own
                // turfs.
                int roll = rng.Next(100);
                if (roll < 35)
                {
                    Turf raided = null;
                    // Targets the turf with the most accrued income, skipping Leader 3. It needs
                    // at least 100, and 35% is taken, truncated: 250 loses 87.
                    foreach (Turf t in turfs) if (t.Leader != 3 && (raided == null || t.Accrued > raided.Accrued)) raided = t;
                    if (raided != null && raided.Accrued >= 100f)
                    {
                        int lost = (int)(raided.Accrued * 0.35f);
                        raided.Accrued -= lost;
                        Phone.Send("TURF", "THE OUTSIDERS HIT THE COUNTING HOUSE IN " + raided.Name.ToUpper() + ": -$" + lost + ".");
                    }
                }
                else if (roll < 60)
                {
                    Turf t = turfs[rng.Next(turfs.Count)];
                    // BeatenUntil is set 1440 to 2880 game minutes ahead, one to two game days.
                    t.BeatenUntil = Raids.GameMinutes + rng.Next(1440, 2881);
                    Phone.Send("TURF", "THE OUTSIDERS BEAT UP YOUR DEALERS IN " + t.Name.ToUpper() + ": THE INCOME THERE IS HALVED FOR A WHILE.");
                }
                else if (FindTurf(curZone) != null) StartDriveBy(pl, now);
            }
            // sometimes they take a zone for good
            if (Raids.GameMinutes >= nextOutsiderTake)
            {
                // The seizure timer runs on game minutes whether or not the director allows
                // actions. A player hit on a drive-by pushes it back a day in DriveByTick.
                nextOutsiderTake = Raids.GameMinutes + rng.Next(2880, 5761);
                List<Turf> pool = new List<Turf>();
                // Leader 3 turfs and zones whose normalized name is protected cannot be seized. A
                // failed roll costs nothing but a message.
                foreach (Turf t in turfs) if (t.Leader != 3 && !Raids.IsProtected(Boroughs.Norm(t.Name))) pool.Add(t);
                if (pool.Count > 0)
                {
                    Turf t = pool[rng.Next(pool.Count)];
                    if (rng.NextDouble() < DepthRules.OutsiderTakeChance(SecurityOf(t)))
                    {
                        outsiders.Add(new OutsiderZone { Name = t.Name, Gang = t.Gang >= 0 ? t.Gang : 0 });
                        Phone.Send("TURF", "THE OUTSIDERS TOOK " + t.Name.ToUpper() + " FROM YOU. TAKE IT BACK WITH J.");
                        LoseTurf(t); Save();
                    }
                    else Phone.Send("TURF", "THE OUTSIDERS TRIED TO TAKE " + t.Name.ToUpper() + " BUT YOUR GUARDS HELD.");
                }
            }
        }

        private void StartDriveBy(Ped pl, int now)
        {
            if (outsiders.Count == 0) return;
            // Uses the gang of a random Outsider zone. StartDriveByGang takes the gang index
            // directly for other callers.
            StartDriveByGang(pl, now, outsiders[rng.Next(outsiders.Count)].Gang);
        }

        private void StartDriveByGang(Ped pl, int now, int gangIdx)
        {
            // Only one drive-by can run at a time.
            if (dbCar != null) return;
            // spawn the car some distance from the player, trying several models
            Vehicle car = null;
            Vector3 spot = pl.Position;
            // Up to four arrival spots 120 to 170 units away, each trying every model. The model
            // index is rotated by the attempt number. With three models, attempt 1 tries 1, 2, 0.
            for (int attempt = 0; attempt < 4 && car == null; attempt++)
            {
                spot = ArrivalSpot(pl, 120f, 170f, true);
                for (int m = 0; m < BackupModels.Length && car == null; m++)
                {
                    try { car = Util.MakeCar(new Model(BackupModels[(attempt + m) % BackupModels.Length]), spot); } catch { }
                    if (!Compat.Ok(car)) car = null;
                }
            }
            if (car == null) return;
            dbCrew.Clear();
            VehicleSeat[] seats = { VehicleSeat.Driver, VehicleSeat.RightFront, VehicleSeat.LeftRear };
            // Up to three SMG-armed gunmen for the driver, front passenger and left rear seats. A
            // ped that cannot be warped in is deleted. If nobody ends up seated, the car is
            // deleted too.
            for (int i = 0; i < 3; i++)
            {
                Ped gp = Compat.Spawn(ModelsFor(gangIdx), spot, rng);
                if (gp == null) continue;
                Compat.ArmSmg(gp); Compat.Draw(gp);
                Bus.AddSpecial(gp);
                if (!Util.Warp(gp, car, seats[i]))
                { try { gp.Delete(); } catch { } continue; }
                dbCrew.Add(gp);
            }
            if (dbCrew.Count == 0) { try { car.Delete(); } catch { } return; }
            // These flags are reset only here, so each drive-by starts with fresh fire, leave and
            // notify states.
            dbCar = car; dbStart = now; dbFired = false; dbLeft = false;
            dbNotified = false;
            try { dbCrew[0].Task.DriveTo(car, pl.Position, 55f, false, false); } catch { }
            Util.Trace("outsiders: drive-by started");
            Ui.Msg("A car of the Outsiders is coming for you!");
        }

        private void DriveByTick(Ped pl, int now)
        {
            if (dbCar == null) return;
            // alive counts crew who can still act. dead counts only bodies the player is credited
            // with.
            bool alive = false;
            int dead = 0;
            foreach (Ped p in dbCrew)
            {
                if (Compat.Ok(p) && !Compat.Dead(p)) alive = true;
                else if (Compat.Ok(p) && Compat.Dead(p) && Compat.DamagedBy(p, pl)) dead++;
            }
            // The first player kill delays the next permanent seizure by 1440 game minutes, once
            // per drive-by.
            if (dead > 0 && !dbNotified)
            {
                dbNotified = true;
                nextOutsiderTake += 1440L; // a game day's delay
                Ui.Msg("You hit the Outsiders back. That sends a message: their next move is a game day later.");
            }
            // The drive-by ends when the car is gone, no gunman is alive, or 90 seconds have
            // passed since the start.
            if (!Compat.Ok(dbCar) || !alive || now - dbStart > 90000) { DropDriveBy(false); return; }
            float dist = Ui.Dist(dbCar.Position, pl.Position);
            // Within 35 units all live crew turn on the player, once. Until then, the drive order
            // is reissued whenever now % 4000 is below 1000, which is the first second of every
            // 4-second cycle.
            if (!dbFired && dist < 35f)
            {
                dbFired = true;
                foreach (Ped p in dbCrew) if (Compat.Ok(p) && !Compat.Dead(p)) Util.Fight(p, pl);
            }
            else if (!dbFired && now % 4000 < 1000) { try { dbCrew[0].Task.DriveTo(dbCar, pl.Position, 55f, false, false); } catch { } }
            else if (dbFired && !dbLeft && now - dbStart > 20000)
            {
                // 20 seconds after the start, a crew that has already fired clears its tasks and
                // cruises away. The 90-second limit then ends the drive-by.
                dbLeft = true;
                foreach (Ped p in dbCrew) if (Compat.Ok(p) && !Compat.Dead(p)) { try { p.Task.ClearAll(); } catch { } }
                try { dbCrew[0].Task.CruiseWithVehicle(dbCar, 45f, false); } catch { }
            }
        }

        private void DropDriveBy(bool immediate)
        {
            // Releases every crew member and the car. The other db flags are left for
            // StartDriveByGang to reset.
            foreach (Ped p in dbCrew)
                {
                    Bus.RemoveSpecial(p);
                    if (Compat.Ok(p)) { try { p.NoLongerNeeded(); } catch { } }
                }
            dbCrew.Clear();
            if (Compat.Ok(dbCar)) { try { dbCar.NoLongerNeeded(); } catch { } }
            dbCar = null;
        }

        /// <summary>
        /// Zone names are compared only after Boroughs.Norm, so differing spellings of the same
        /// zone match.
        /// </summary>
        private bool SameZone(string a, string b) { return Boroughs.Norm(a) == Boroughs.Norm(b); }

        // ----- Your own crew as an attack on a zone --------------------
        private string CrewAttackState(out bool canStart)
        {
            // Returns menu text, or null when no crew-attack entry should be shown. canStart is
            // cleared first, so every early return reports false. It becomes true only at the end.
            canStart = false;
            int now = Environment.TickCount;
            if (cattack != null)
            {
                // A running attack shows its state: live and joined, live and on the way, or
                // fighting alone with the minutes left. Minutes use integer division with a floor
                // of 1, so 150000 ms left shows 2 min.
                if (cattack.Live)
                    return cattack.Joined
                        ? "Your crew (" + cattack.Men.Count + ") is fighting beside you in " + cattack.Zone + "."
                        : "Your crew (" + cattack.Men.Count + ") is on its way to " + cattack.Zone + ": a real war starts when the first car arrives.";
                return "Your crew is attacking " + cattack.Zone + " on its own: the result comes in about "
                    + Math.Max(1, (cattack.Ends - now) / 60000) + " min";
            }
            Ped p = Player.Character;
            if (!Compat.Ok(p)) return null;
            // During a war, only the war's own zone qualifies. Outside a war, the zone must be a
            // rival zone in an open area, and the turf count must be below MaxTurfs.
            bool iswar = war != null && SameZone(war.Zone, curZone);
            if (war != null && !iswar) return null;
            if (!Net_RivalZone(curZone) || turfs.Count >= MaxTurfs || !Areas.Open(p.Position)) return null;
            // The war cooldown applies only outside a war. The crew attack cooldown below always
            // applies.
            if (!iswar && now < warCooldownUntil)
                return "The rival gangs are still regrouping: " + Math.Max(1, (warCooldownUntil - now) / 1000) + " s until your crew can attack";
            if (now < nextCrewAttack)
                return "Your crew needs " + Math.Max(1, (nextCrewAttack - now) / 60000) + " more min before the next attack";
            List<Member> avail = new List<Member>();
    foreach (Member x in crew) if (Ready(x)) avail.Add(x);
            // At least two ready crew members are needed.
            if (avail.Count < 2)
                return (iswar ? "Call my crew into the war"
                              : "Attack " + curZone + " with my crew")
                    + ": needs " + 2 + " idle crew members (you have " + avail.Count + ")";
            // Sorting by level, highest first, sends the best eight. The odds preview uses their
            // average level and weapon.
            avail.Sort(delegate(Member a, Member b) { return b.Level.CompareTo(a.Level); });
            int men = Math.Min(8, avail.Count);
            float lvl = 0f, wpn = 0f;
            for (int i = 0; i < men; i++) { lvl += avail[i].Level; wpn += avail[i].Weapon; }
            float odds = AttackRules.Odds(lvl / men, wpn / men, men, TrustOf(curZone), Boroughs.ClassOfName(Boroughs.Norm(curZone)));
            canStart = true;
            // Rounds up to one car per four men: 5 men gives (5 + 3) / 4 = 2 cars.
            int cars = (men + 4 - 1) / 4;
            return iswar
                ? "Call my crew into the war in " + curZone + ": " + men + " men in " + cars
                    + " car" + (cars > 1 ? "s" : "") + " fight beside you, $" + (men * AttackRules.CostPerMan) + " for guns"
                : "Send my crew to ATTACK " + curZone + ": "
                    + men + " men (up to " + 8 + "), $" + (men * AttackRules.CostPerMan)
                    + ". Stay and it is a REAL WAR you can join; leave and they fight alone (odds "
                    + Math.Round(odds * 100) + "%)";
        }

        /// <summary>
        /// Same text as the menu entry, with the canStart flag thrown away.
        /// </summary>
        private string CrewAttackInfoText()
        {
            bool ok;
            return CrewAttackState(out ok);
        }

        // Takes from the gang fund: each man gets guns and ammo for the trip.
        private void StartCrewAttack()
        {
            Ped p = Player.Character;
            int now = Environment.TickCount;
            bool ok;
            // Runs all of CrewAttackState's checks again, so its text doubles as the refusal
            // message. If it returns null, a default hint is shown.
            string state = CrewAttackState(out ok);
            if (!ok) { Ui.Msg(state ?? "Stand in a rival neighbourhood you do not own."); return; }
            if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
            int n = 0;
            foreach (Member x in crew) if (Ready(x)) n++;
            n = Math.Min(8, n);
            int cost = n * AttackRules.CostPerMan;
            if (Player.Money < cost) { Ui.Msg("Guns and ammo for " + n + " men cost $" + cost + "."); return; }
            // The tick-based tag marks exactly the members SendCrew dispatched, so they can be
            // found through x.Away.
            string tag = "attack" + now;
            int sent = SendCrew(n, tag);
            // If fewer than two were sent, the tagged members are reset and nothing is charged.
            if (sent < 2)
            {
                foreach (Member x in crew) if (x.Away == tag) { x.Away = null; x.HurtUntil = 0; }
                Ui.Msg("Not enough idle crew.");
                return;
            }
            Bus.SpendBlack(Player, cost);
            CrewAttackJob job = new CrewAttackJob
            {
                Zone = curZone, Pos = p.Position, Tag = tag, Cost = cost, Started = now,
                Cls = Boroughs.ClassOfName(Boroughs.Norm(curZone))
            };
            // A failed or negative gang lookup falls back to gang 0.
            try { job.Gang = Gangs.NativeGang(Boroughs.Norm(curZone), Boroughs.Island(p.Position)); }
            catch { job.Gang = 0; }
            if (job.Gang < 0) job.Gang = 0;
            float lvl = 0f, wpn = 0f;
            foreach (Member x in crew)
                if (x.Away == tag) { job.Men.Add(x); lvl += x.Level; wpn += x.Weapon; }
            // The odds use the men actually sent, which can differ from the preview.
            job.Odds = AttackRules.Odds(lvl / job.Men.Count, wpn / job.Men.Count, job.Men.Count,
                                        TrustOf(curZone), job.Cls);
            // The outcome is rolled now. Ends is 240000 to 420000 ms ahead, the 4 to 7 minutes
            // given in the message.
            job.Success = rng.NextDouble() < job.Odds;
            job.Ends = now + rng.Next(240000, 420001);
            cattack = job; nextCrewAttack = now + AttackRules.CooldownMs;
            // Live is whatever SpawnAttackCar returns, and it picks which of the two phone
            // messages is sent.
            job.Live = SpawnAttackCar(job, p, now);
            Phone.Send("TURF", job.Live
                ? job.Men.Count + " OF YOUR CREW ARE COMING TO " + job.Zone.ToUpper()
                    + " IN A CAR (GREEN BLIP). WHEN THEY ARE HERE "
                    + (war != null ? "THEY JOIN THE WAR." : "A REAL GANG WAR STARTS AND THEY FIGHT BESIDE YOU. STAY IN THE ZONE; IF YOU LEAVE THEY FIGHT ALONE (ODDS " + Math.Round(job.Odds * 100) + "%).")
                    + " YOU PAID $" + cost + " FOR GUNS."
                : job.Men.Count + " OF YOUR CREW GO TO TAKE " + job.Zone.ToUpper()
                    + " ON FOOT (NO CAR WAS AVAILABLE): THEY FIGHT ALONE (ODDS " + Math.Round(job.Odds * 100) + "%)"
                    + " AND REPORT IN 4-7 MINUTES. YOU PAID $" + cost + " FOR GUNS.");
            Save();
        }
    }
}
