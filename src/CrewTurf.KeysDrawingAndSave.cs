/*
 * Runs the turf side of the crew script: the zone menu and its actions, key routing, the on-screen
 * gang panel and hints, saving and loading to a text file, garrison security and traitor odds, and
 * the hunt for a rival gang leader. A key press is routed by Ui.Owner, and a confirmed zone-menu
 * row goes to ActZone, which acts and then calls BuildZoneMenu again so every row shows the new
 * state. Optional delegate fields (depthMenu, depthAct, depthCollectOne, depthJ and others) can
 * add rows or take over an action; when one returns true, the built-in behaviour is skipped. Save
 * writes one tagged, semicolon-separated line per record, and Load reads it back line by line. In
 * the leader hunt, LeaderAppears sets a timed hideout, HideoutTick turns it into a spawned leader
 * once the player is close, and DropHideout and DropLeader clear that state.
 */
namespace GTA4Overhaul
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using GTA;

    public partial class CrewTurf : Script
    {
        /// <summary>
        /// Rebuilds the whole menu from scratch on every call and closes it if the player no longer
        /// stands on an owned turf (TurfAt returns null), for example after walking out of the
        /// zone.
        /// </summary>
        private void BuildZoneMenu()
        {
            GTA.Ped player = Player.Character;
            Turf turf = TurfAt(player);
            if (turf == null)
            {
                CloseZoneMenu();
                return;
            }
            // The old cursor index is kept so that rebuilding after an action does not send the
            // cursor back to the top. It is clamped once all rows are added.
            int oldSel = zmenu.Sel;
            zmenu.Clear();
            // A Gang of -1 means no gang runs the turf.
            string runner = turf.Gang >= 0 ? Gangs.All[turf.Gang].Name : "nobody";
            zmenu.Title = turf.Name.ToUpper() + "  level " + turf.Level + "  run by " + runner + "   cash $" + Player.Money;
            int areaClass = Boroughs.ClassOfName(Boroughs.Norm(turf.Name));
            // Class 2 is labelled rich and class 0 rough. Any other class counts as normal.
            string area = areaClass == 2 ? "rich area x1.5" : areaClass == 0 ? "rough area x0.8" : "normal area";
            // Rows with id -1 only show information and cannot be confirmed.
            zmenu.Add(-1, "Income: $" + (int)turf.Accrued + " waiting   (" + area + ", falls a little with every extra turf)");
            // Only the label changes when the collect-one delegate is set. ActZone still falls
            // back to CollectTurf if the delegate returns false.
            if (depthCollectOne != null)
                zmenu.Add(1, "Meet your district leader to collect $" + (int)turf.Accrued + " (shows the way on the map)");
            else
                zmenu.Add(1, "Collect THIS turf only ($" + (int)turf.Accrued + ")");
            // The collect-all row (id 7) appears only when there is more than one turf or the
            // bagman delegate is set.
            if (turfs.Count > 1 || depthCollectAll != null)
                zmenu.Add(7, depthCollectAll != null
                    ? "Send the BAGMAN for all " + turfs.Count + " turfs ($" + WaitingTotal() + ", he keeps 20%)"
                    : "Collect ALL " + turfs.Count + " turfs at once ($" + WaitingTotal() + ")");
            if (turf.Level < 5)
            {
                // Worked example from level 2: next is 3, so selling shows Pct(0.04+0.09=0.13),
                // dealers 8% cheaper, Min(6,4)=4 defenders, armour 60, SMGs because next is at
                // least 3, and 4 recruits a day.
                int next = turf.Level + 1;
                zmenu.Add(2, "Upgrade to level " + next + "  ($" + UpgradeCost(turf) + ")");
                zmenu.Add(-1, "   gives: you sell " + Pct(0.04f + 0.03f * next) + " higher here, dealers here " + (2 + 2 * next) + "% cheaper, "
                    + Math.Min(6, 1 + next) + " defenders, armour " + Math.Min(100, 20 * next) + (next >= 3 ? ", SMGs" : "") + ", " + (next + 1) + " recruits/day");
            }
            else
            {
                // This fixed text matches the same formulas at level 5: 0.04+0.03*5 = 0.19, 2+2*5
                // = 12, Min(6,6) = 6.
                zmenu.Add(-1, "Level 5 (max): sell +19%, dealers 12% cheaper, 6 defenders with SMGs and full armour");
            }
            zmenu.Add(-1, "Now: sell " + Pct(0.04f + 0.03f * turf.Level) + ", dealers -" + (2 + 2 * turf.Level) + "%, "
                + Math.Min(6, 1 + turf.Level) + " defenders, " + RecruitsLeft(turf) + " recruit(s) left today");
            string gangShort = turf.Gang >= 0 ? Gangs.All[turf.Gang].Short : "local";
            // The shown price is RecruitCost()/2, the same halving RecruitFromZone charges, so the
            // label and the charge agree.
            zmenu.Add(3, "Recruit a " + gangShort + " bodyguard  ($" + (RecruitCost() / 2) + ", " + RecruitsLeft(turf) + " left today)");
            SpotPlace spot = ProtectionTarget(player);
            if (spot != null)
                zmenu.Add(4, "Collect protection from the " + spot.Name.ToLower() + "  ($" + ProtectionAmount(spot) + ")");
            // Rows added by the optional delegate land between the level rows and the gang list,
            // which is where ActZone's default branch sends their ids.
            if (depthMenu != null)
                depthMenu(turf);
            zmenu.Add(-1, "WHO RUNS THIS ZONE?  (each gang gives a different benefit; " + (turf.Chosen ? "changing costs $2500" : "the first change is free") + ")");
            // Gang g gets row id 10+g, which ActZone maps back with id-10. For a gang that does
            // not run this turf, the preview works out its bonus with one more zone: if
            // Gangs.Zones[g] is 2, it shows BonusFor(g, 3).
            for (int g = 0; g < Gangs.All.Length; g++)
            {
                bool runs = g == turf.Gang;
                float now = Gangs.GangBonus(g);
                float after = Gangs.BonusFor(g, Gangs.Zones[g] + (runs ? 0 : 1));
                string row = (runs ? "[RUNS IT] " : "") + Gangs.All[g].Name + ": " + Gangs.All[g].Perk + " " + Pct(now) + (runs ? "" : " > " + Pct(after));
                zmenu.Add(10 + g, row);
            }
            zmenu.Add(30, "Gang status on the pager");
            zmenu.Add(0, "Close");
            // Clamps the kept index when the menu shrinks. With 10 rows and an old index of 11,
            // Min(11, 9) gives 9.
            zmenu.Sel = Math.Max(0, Math.Min(oldSel, zmenu.Rows.Count - 1));
            // If the cursor sits on an information row, a NumPad2 press is passed through the
            // menu's own key handling so the cursor leaves a row that cannot be confirmed.
            if (zmenu.Ids[zmenu.Sel] == -1)
                zmenu.Key(Keys.NumPad2);
        }

        /// <summary>
        /// Checks run in this order, and each failure stops with a message: an alive crew of at
        /// least 8, 3 or more members present, no daily recruits left, then money. Money and the
        /// daily allowance are only used up after a ped has actually spawned.
        /// </summary>
        private void RecruitFromZone()
        {
            GTA.Ped player = Player.Character;
            Turf turf = TurfAt(player);
            if (turf == null) return;
            if (AliveCount() >= 8)
            {
                Ui.Msg("Your crew is full (8).");
                return;
            }
            if (Present() >= 3)
            {
                Ui.Msg("Only 3 gang members can follow you. Send someone home first (F9).");
                return;
            }
            if (RecruitsLeft(turf) <= 0)
            {
                Ui.Msg("Nobody else here wants to join today. They restock every game day, or upgrade the zone for more.");
                return;
            }
            int cost = RecruitCost() / 2;
            if (Player.Money < cost)
            {
                Ui.Msg("Not enough money ($" + cost + ").");
                return;
            }
            // The ped is spawned 4 to 7 units from the player and placed on pavement. A failed
            // spawn returns before any charge, so it costs neither money nor a daily recruit.
            GTA.Ped ped = Compat.Spawn(ModelsFor(turf.Gang), Compat.Pavement(Ui.Around(player.Position, rng, 4f, 7f)), rng);
            if (ped == null)
            {
                Ui.Msg("Nobody showed up. Try again.");
                return;
            }
            Bus.SpendBlack(Player, cost);
            // RecruitUsed is counted per turf, and RecruitsLeft works from it.
            turf.RecruitUsed++;
            Member member = new Member();
            member.Gang = turf.Gang;
            member.Name = (turf.Gang >= 0 ? Gangs.All[turf.Gang].Short + " " : "") + Names[rng.Next(Names.Length)];
            // rng.Next(4) gives a role from 0 to 3, the same range Load clamps to.
            member.Role = rng.Next(4);
            crew.Add(member);
            Setup(member, ped);
            // Saves at once, so a new member is kept even if the game is not saved later.
            Save();
            Ui.Msg(member.Name + " joined you as a " + RoleName[member.Role] + " and follows you as a bodyguard (F9: send home / dismiss).");
        }

        /// <summary>
        /// The first change on a turf is free because Chosen is still false. After that each change
        /// costs $2500. Chosen is set even by the free change.
        /// </summary>
        private void ChangeGangTo(int g)
        {
            Turf turf = TurfAt(Player.Character);
            if (turf == null) return;
            if (g == turf.Gang)
            {
                Ui.Msg("The " + Gangs.All[g].Name + " already run " + turf.Name + ".");
                return;
            }
            int cost = turf.Chosen ? 2500 : 0;
            if (cost > 0 && Player.Money < cost)
            {
                Ui.Msg("Not enough money ($" + cost + ").");
                return;
            }
            if (cost > 0)
                Bus.SpendBlack(Player, cost);
            turf.Gang = g;
            turf.Chosen = true;
            // This runs before the message is built, and the message reads Gangs.Zones and
            // GangBonus for the new owner.
            RefreshGangs();
            Save();
            Gangs.Def def = Gangs.All[g];
            Ui.Msg(turf.Name + " is now run by the " + def.Name + ": " + def.Benefit + " (" + Pct(Gangs.GangBonus(g)) + " with " + Gangs.Zones[g]
                + " zone(s)). Their people patrol it and can be recruited.");
            ResetDefenders();
        }

        /// <summary>
        /// Rows for ids 5, 6, 30 and 0 close the menu and return without a rebuild. Every other id
        /// ends in BuildZoneMenu, so the menu shows the result of the action.
        /// </summary>
        private void ActZone(int id)
        {
            switch (id)
            {
                case 1:
                    // If the delegate is null or returns false, the plain single-turf collection
                    // runs.
                    if (depthCollectOne == null || !depthCollectOne())
                        CollectTurf();
                    break;
                case 7:
                    if (depthCollectAll == null || !depthCollectAll())
                        CollectAllTurfs();
                    break;
                case 2:
                    UpgradeTurf();
                    break;
                case 3:
                    RecruitFromZone();
                    break;
                case 4:
                    CollectProtection();
                    break;
                case 5:
                    CloseZoneMenu();
                    CallBackup(2);
                    return;
                case 6:
                    CloseZoneMenu();
                    CallBackup(3);
                    return;
                case 30:
                    CloseZoneMenu();
                    Phone.Send("GANGS", Gangs.StatusText());
                    return;
                case 0:
                    CloseZoneMenu();
                    return;
                default:
                    // The delegate gets first chance at any id; DepthActRow has the matching shape
                    // and claims 60 to 62. Only an unclaimed id from 10 to 10+count-1 changes the
                    // gang: with four gangs, ids 10 to 13.
                    if ((depthAct == null || !depthAct(id)) && id >= 10 && id < 10 + Gangs.All.Length)
                        ChangeGangTo(id - 10);
                    break;
            }
            BuildZoneMenu();
        }

        /// <summary>
        /// Routing order: an open zone menu, buyout or crew menu takes the key first. With any
        /// other menu open, the opening keys are blocked. After that come the panel toggle, the E
        /// interactions, and finally the menu key and J. Every exception is logged through LogOnce
        /// instead of leaving the handler.
        /// </summary>
        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys key = Ui.Pad(e.Key);
                // While the zone menu is open it takes every key, and J, the key that opens it,
                // also closes it.
                if (Ui.Owner == "zone")
                {
                    MenuAct zoneAct = zmenu.Key(key);
                    if (zoneAct == MenuAct.Confirm)
                        ActZone(zmenu.SelectedId);
                    else if (zoneAct == MenuAct.Close || key == Keys.J)
                        CloseZoneMenu();
                    return;
                }
                if (Ui.Owner == "buyout")
                {
                    NetBuyKey(key);
                    return;
                }
                if (Ui.Owner == "crew")
                {
                    // NumPad4 and NumPad6 go to the adjust delegate first, as -1 and +1 for the
                    // selected row. Thanks to short-circuiting, the delegate is never called for
                    // other keys or when it is null.
                    bool adjusted = (key == Keys.NumPad4 || key == Keys.NumPad6) && crewAdjustHook != null
                        && crewAdjustHook(menu.SelectedId, key == Keys.NumPad6 ? 1 : -1);
                    if (adjusted)
                    {
                        BuildMenu();
                        return;
                    }
                    MenuAct crewAct = menu.Key(key);
                    if (crewAct == MenuAct.Confirm)
                    {
                        Act(menu.SelectedId);
                    }
                    else if (crewAct == MenuAct.Close || key == KeyMenu)
                    {
                        // A true result from crewBack means a sub-view stepped back, so the menu
                        // is rebuilt instead of closed.
                        if (crewBack != null && crewBack())
                            BuildMenu();
                        else
                            CloseMenu();
                    }
                    return;
                }
                // Keys that would open another menu are swallowed while a menu other than zone,
                // buyout or crew is open.
                if (Ui.Owner != null && (key == KeyMenu || key == Keys.J || key == Keybinds.Get("gangpanel")))
                {
                    Ui.Msg("The '" + Ui.Owner + "' menu is still open: press 0 to close it (after 6 seconds 0 also closes a stuck one).");
                    return;
                }
                // With Shift held, the panel key does not toggle the panel and falls through to
                // the checks below.
                if (key == Keybinds.Get("gangpanel") && !e.Shift)
                {
                    showGangPanel = !showGangPanel;
                    Ui.Msg("Gang panel " + (showGangPanel ? "ON" : "OFF") + " (" + Keybinds.Get("gangpanel").ToString() + ")");
                    return;
                }
                // E tries, in order, patching up a downed member, the optional delegate, and
                // recruiting the ped the player faces. The first one that handles the key stops
                // the rest.
                if (key == Keys.E && Ui.Owner == null)
                {
                    GTA.Ped player = Player.Character;
                    if (Compat.Ok(player) && !Compat.Dead(player))
                    {
                        if (TryPatchUp(player)) return;
                        if (depthKeyE != null && depthKeyE(player)) return;
                        GTA.Ped target = FacingRecruit(player);
                        if (target != null)
                        {
                            RecruitPed(target, true, false);
                            return;
                        }
                    }
                }
                // J is refused during a mission or before the zone name is known. On an owned turf
                // with no war running it opens the zone menu. Otherwise the optional delegate may
                // take the key, and if it does not, a war starts for the current zone.
                if (key == KeyMenu)
                {
                    OpenMenu();
                }
                else if (key == Keys.J)
                {
                    GTA.Ped player = Player.Character;
                    if (!Compat.Ok(player) || Compat.Dead(player))
                        return;
                    if (Director.Paused)
                        Ui.Msg("Not during a mission (the game says you are on one).");
                    else if (curZone.Length == 0)
                        Ui.Msg("The zone menu needs a known neighbourhood: walk a little further (the zone name shows after a second).");
                    else if (TurfAt(player) != null && war == null)
                        OpenZoneMenu();
                    else if (depthJ == null || !depthJ())
                        StartWar(player);
                }
            }
            catch (Exception ex)
            {
                LogOnce(ex.ToString());
            }
        }

        private void OnDraw(object sender, GTA.GraphicsEventArgs e)
        {
            // The crumb is set before anything can throw, so an error is logged against this
            // handler.
            Crumb.Set("D:CrewTurf");
            // The menus are drawn in their own try block so that a menu failure is logged and does
            // not stop the HUD below from drawing.
            try
            {
                if (Ui.Owner == "crew") menu.Draw(e);
                if (Ui.Owner == "zone") zmenu.Draw(e);
            }
            catch (Exception ex)
            {
                LogOnce("draw menu: " + ex.Message);
            }
            try
            {
                int now = Environment.TickCount;
                bool fighting = war != null || underAttack != null || mopTotal > 0;
                // The panel shows during combat, while toggled on, or until zoneFlashUntil
                // (TickCount milliseconds) has passed. It is hidden while the outfit menu owns the
                // screen.
                if ((fighting || showGangPanel || now < zoneFlashUntil) && Ui.Owner != "outfit")
                {
                    List<string> lines = new List<string>();
                    if (war != null)
                        lines.Add("GANG WAR " + war.Zone + ": rivals down " + war.Kills + "/" + war.Need + ", your people lost " + war.OurLost + "/" + war.Need);
                    if (mopTotal > 0)
                        lines.Add("MOP UP: " + mopUp.Count + " rival(s) left - kill them all for a bonus ($" + WarMath.MopBonus(mopTotal) + ")");
                    if (underAttack != null)
                        lines.Add("!! " + underAttack.Name.ToUpper() + " IS UNDER ATTACK"
                            + (fightOn ? " - attackers down " + attDead + "/" + attNeed + ", your people lost " + defLost + "/" + defLimit : " - GO THERE (red route)"));
                    // During combat with the panel off, only the combat lines show. The zone and
                    // income lines need the panel on, or a flash with no fighting.
                    if (showGangPanel || (!fighting && now < zoneFlashUntil))
                    {
                        if (curZone.Length > 0)
                            lines.Add("You are in: " + curZone + HeatText(curZone)
                                + (Raids.Blocked(Boroughs.Norm(curZone)) ? " [POLICE RAID - income frozen, " + Raids.MinutesLeft(Boroughs.Norm(curZone)) + " min]" : ""));
                        if (turfs.Count > 0)
                        {
                            float waiting = 0f;
                            foreach (Turf t in turfs) waiting += t.Accrued;
                            lines.Add("ZONES: " + turfs.Count + " held, $" + (int)waiting + " waiting");
                        }
                    }
                    if (showGangPanel)
                    {
                        if (turfs.Count == 0 && war == null)
                            lines.Add("You own no turf yet: stand in a neighbourhood and press J to take it.");
                        if (crew.Count == 0)
                        {
                            lines.Add("CREW: none (E in your turf, or F9)");
                        }
                        else
                        {
                            lines.Add("CREW (F9)");
                            foreach (Member m in crew)
                            {
                                // The first matching state wins: dead, then on contract, then with
                                // you (a spawned Ped), then injured while HurtUntil is still
                                // ahead, else idle.
                                string state = !m.Alive ? "dead"
                                    : m.OnContract ? "on contract"
                                    : m.Ped != null ? "with you"
                                    : Environment.TickCount < m.HurtUntil ? "injured"
                                    : "idle";
                                lines.Add("  " + m.Name + " [" + RoleName[m.Role] + " L" + m.Level + "] " + state);
                            }
                        }
                    }
                    if (lines.Count > 0)
                        Ui.LeftAt(e, 0.3f, lines);
                }
                if (depthDraw != null)
                    depthDraw(e);
                // This hint shows only with no menu open, the same condition the E handling in
                // OnKeyDown checks.
                if (Ui.Owner == null)
                {
                    GTA.Ped player = Player.Character;
                    Member downed = Compat.Ok(player) ? DownedNear(player) : null;
                    if (downed != null)
                        Ui.Hint(e, "E - patch " + downed.Name + " up (50% health)");
                }
                if (recruitHint != null && Ui.Owner == null && Compat.Ok(recruitHint) && !Compat.Dead(recruitHint))
                    Ui.Hint(e, "E - talk: he joins you as a bodyguard (your turf)");
            }
            catch
            {
            }
        }

        private static string SavePath
        {
            // A single save file in the game's install folder holds both crew and turf data.
            get { return Path.Combine(Game.InstallFolder, "GTA4Crew.sav"); }
        }

        /// <summary>
        /// Each line reads "tag=field;field;...". Member lines (m) come before look lines (ml)
        /// because Load attaches looks to members it has already read. Temp members are never
        /// written. Errors are logged, not thrown.
        /// </summary>
        private void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (Member m in crew)
                {
                    if (m.Temp) continue;
                    // "L2" at index 9 tells Load that index 7 holds a weapon on the 0 to 7 scale,
                    // not an old tier.
                    sb.AppendLine("m=" + string.Join(";", new string[]
                    {
                        m.Name, m.Role.ToString(), m.Level.ToString(), m.Xp.ToString(), m.Alive ? "1" : "0", m.Loyalty.ToString(),
                        m.Gang.ToString(), m.Weapon.ToString(), m.Abil.ToString(), "L2", m.Fails.ToString()
                    }));
                }
                foreach (Member m in crew)
                {
                    if (m.Temp) continue;
                    // Members with no model, outfit or car get no ml line.
                    if (string.IsNullOrEmpty(m.Model) && string.IsNullOrEmpty(m.Outfit) && string.IsNullOrEmpty(m.Car)) continue;
                    sb.AppendLine("ml=" + string.Join(";", new string[] { m.Name, m.Model ?? "", m.Outfit ?? "", m.Car ?? "" }));
                }
                foreach (Turf t in turfs)
                {
                    sb.AppendLine("z=" + string.Join(";", new string[]
                    {
                        t.Name, t.Level.ToString(), Ui.F(t.Accrued), t.Gang.ToString(), t.Chosen ? "1" : "0",
                        Ui.F(t.Pos.X), Ui.F(t.Pos.Y), Ui.F(t.Pos.Z), t.Garrison.ToString(), t.Tier.ToString(), t.Leader.ToString(),
                        Math.Max(0L, t.MessageUntil - Raids.GameMinutes).ToString(),
                        Math.Max(0L, t.BeatenUntil - Raids.GameMinutes).ToString(),
                        ((int)Math.Round((double)t.Loyalty)).ToString()
                    }));
                }
                sb.AppendLine("rep=" + Reputation + ";" + TraitorRisk);
                // Records from these two writers follow the core lines, and Load hands any unknown
                // tag to both of their readers.
                DepthSave(sb);
                NetSave(sb);
                File.WriteAllText(SavePath, sb.ToString());
            }
            catch (Exception ex)
            {
                LogOnce("Save: " + ex.Message);
            }
        }

        private void Load()
        {
            try
            {
                // With no save file there is nothing to load, and the existing lists stay as they
                // are.
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    // Each line has its own try, so a malformed line is logged and skipped and the
                    // rest still load.
                    try
                    {
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string tag = line.Substring(0, eq);
                        string[] parts = line.Substring(eq + 1).Split(';');
                        // Fields past index 4 are optional, so shorter lines load with default
                        // values. Dead members (Alive "0") are dropped, not added.
                        if (tag == "m")
                        {
                            Member m = new Member();
                            m.Name = parts[0];
                            m.Role = Math.Max(0, Math.Min(3, int.Parse(parts[1])));
                            m.Level = Math.Max(1, Math.Min(5, int.Parse(parts[2])));
                            m.Xp = int.Parse(parts[3]);
                            m.Alive = parts[4] == "1";
                            if (parts.Length > 5) m.Loyalty = int.Parse(parts[5]);
                            if (parts.Length > 6) m.Gang = int.Parse(parts[6]);
                            // Without the "L2" marker, the value at index 7 is taken as an old
                            // tier and converted by CrewRules.FromOldTier. With it, the value is
                            // clamped to 0 to 7.
                            if (parts.Length > 7)
                                m.Weapon = parts.Length > 9 && parts[9] == "L2"
                                    ? Math.Max(0, Math.Min(7, int.Parse(parts[7])))
                                    : CrewRules.FromOldTier(int.Parse(parts[7]));
                            if (parts.Length > 8) m.Abil = int.Parse(parts[8]);
                            if (parts.Length > 10) m.Fails = Math.Max(0, int.Parse(parts[10]));
                            if (m.Alive) crew.Add(m);
                        }
                        else if (tag == "ml")
                        {
                            // Looks go to the first member with this name whose model, outfit and
                            // car are all empty, then the search stops. Two members with the same
                            // name therefore take ml lines in file order.
                            foreach (Member m in crew)
                            {
                                if (m.Name != parts[0] || !string.IsNullOrEmpty(m.Model) || !string.IsNullOrEmpty(m.Outfit) || !string.IsNullOrEmpty(m.Car))
                                    continue;
                                if (parts.Length > 1) m.Model = parts[1];
                                if (parts.Length > 2) m.Outfit = parts[2];
                                if (parts.Length > 3) m.Car = parts[3];
                                break;
                            }
                        }
                        else if (tag == "rep")
                        {
                            Reputation = int.Parse(parts[0]);
                            if (parts.Length > 1) TraitorRisk = int.Parse(parts[1]);
                        }
                        else if (tag != "z")
                        {
                            DepthLoad(tag, parts);
                            NetLoad(tag, parts);
                        }
                        else
                        {
                            // Turf names starting with "Zone " are skipped.
                            if (parts[0].StartsWith("Zone ")) continue;
                            Turf t = new Turf();
                            t.Name = parts[0];
                            t.Level = Math.Max(1, Math.Min(5, int.Parse(parts[1])));
                            t.Accrued = Ui.P(parts[2]);
                            // An old line without a gang field uses NativeGang for the name. A
                            // gang index past the table becomes -1, meaning no gang runs it.
                            t.Gang = parts.Length > 3 ? int.Parse(parts[3]) : Gangs.NativeGang(parts[0], 0);
                            if (t.Gang >= Gangs.All.Length) t.Gang = -1;
                            t.Chosen = parts.Length > 4 && parts[4] == "1";
                            if (parts.Length > 7)
                                t.Pos = new GTA.Vector3(Ui.P(parts[5]), Ui.P(parts[6]), Ui.P(parts[7]));
                            // The garrison, tier, leader and timer fields are read only when
                            // indices 8 to 12 all exist. Otherwise the turf keeps its defaults.
                            if (parts.Length > 12)
                            {
                                t.Garrison = Math.Max(0, Math.Min(10, int.Parse(parts[8])));
                                t.Tier = Math.Max(0, Math.Min(2, int.Parse(parts[9])));
                                t.Leader = int.Parse(parts[10]);
                                t.MessageUntil = Raids.GameMinutes + long.Parse(parts[11]);
                                t.BeatenUntil = Raids.GameMinutes + long.Parse(parts[12]);
                                // Leader 3 is what SpawnLeader sets while a leader waits to be
                                // recruited, and it is reset to 0, so a pending leader is never
                                // restored.
                                if (t.Leader == 3) t.Leader = 0;
                                if (parts.Length > 13)
                                    t.Loyalty = Math.Max(0f, Math.Min(100f, float.Parse(parts[13], System.Globalization.CultureInfo.InvariantCulture)));
                            }
                            turfs.Add(t);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogOnce("Load line skipped: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogOnce("Load: " + ex.Message);
            }
        }

        private float SecurityOf(Turf t)
        {
            // Adds DepthRules' base (level, garrison, tier, an active message, a recruited leader
            // with Leader 1), the reputation bonus and the loyalty term, then clamps the sum to 0
            // to 100.
            return Math.Max(0, Math.Min(100, DepthRules.Security(t.Level, t.Garrison, t.Tier, t.MessageUntil > Raids.GameMinutes, t.Leader == 1)
                + Rep.SecurityBonus() + DepthRules.LoyaltySecurity(t.Loyalty)));
        }

        private float AvgSecurity()
        {
            // With no turfs the average security is 0.
            if (turfs.Count == 0) return 0f;
            float sum = 0f;
            foreach (Turf t in turfs) sum += SecurityOf(t);
            return sum / turfs.Count;
        }

        private float AvgLoyalty()
        {
            // With no turfs the average loyalty is 100.
            if (turfs.Count == 0) return 100f;
            float sum = 0f;
            foreach (Turf t in turfs) sum += t.Loyalty;
            return sum / turfs.Count;
        }

        private float TraitorChanceNow(out bool msg)
        {
            // msg becomes true if any turf has an active message, and it is passed to DepthRules
            // as well as returned.
            msg = false;
            foreach (Turf t in turfs)
                if (t.MessageUntil > Raids.GameMinutes) msg = true;
            // The base chance is multiplied by the reputation, respect and loyalty factors, then
            // capped at 0.8.
            return Math.Min(0.8f, DepthRules.TraitorChance(TraitorRisk, AvgSecurity(), TotalMen(), msg)
                * Rep.TraitorMul() * Rep.TraitorRespectMul() * DepthRules.LoyaltyTraitorMul(AvgLoyalty()));
        }

        private int TotalMen()
        {
            int men = 0;
            foreach (Turf t in turfs) men += t.Garrison;
            return men;
        }

        /// <summary>
        /// Tier 2 or level 5 gives an MP5, and tier 1 gives an Uzi. Armour is never lowered and is
        /// capped at 100. At tier 0 it is 20×level, so level 3 gives 60 and level 5 gives 100
        /// together with an MP5.
        /// </summary>
        private void DefenderGear(GTA.Ped p, Turf t)
        {
            try
            {
                if (t.Tier >= 2 || t.Level >= 5)
                {
                    p.Weapons.MP5.Ammo = 300;
                    Compat.Holster(p);
                }
                else if (t.Tier >= 1)
                {
                    p.Weapons.Uzi.Ammo = 300;
                    Compat.Holster(p);
                }
                p.Armor = Math.Min(100, Math.Max(p.Armor, t.Tier == 0 ? 20 * t.Level : t.Tier == 1 ? 60 : 100));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the guard rows with ids 60 to 62, the ones DepthActRow handles. Hire shows only
        /// under 10 guards, dismiss only with at least one guard, and better gear only below tier 2
        /// with guards present.
        /// </summary>
        private void DepthMenuRows(Turf t)
        {
            int security = (int)SecurityOf(t);
            zmenu.Add(-1, "GUARDS: " + t.Garrison + " men (" + DepthRules.TierName(t.Tier) + ")  upkeep $" + DepthRules.Upkeep(t.Garrison, t.Tier)
                + "/day   SECURITY " + security + "/100" + (t.MessageUntil > Raids.GameMinutes ? "  (a message holds)" : ""));
            if (t.Garrison < 10)
                zmenu.Add(60, "Hire a guard  ($" + DepthRules.HireCost(t.Tier) + ")");
            if (t.Garrison > 0)
                zmenu.Add(61, "Dismiss a guard");
            if (t.Tier < 2 && t.Garrison > 0)
                zmenu.Add(62, "Better gear for all guards: " + DepthRules.TierName(t.Tier + 1) + "  ($" + DepthRules.UpgradeCost(t.Tier) + ")");
            // The skim shown is (1 - LoyaltyIncomeMul) × 100. For example, a multiplier of 0.85
            // shows 15%.
            zmenu.Add(-1, "LOYALTY of your people here: " + (int)t.Loyalty + "%"
                + (t.Loyalty < 60f ? "  (below 60%: they skim " + (int)((1f - DepthRules.LoyaltyIncomeMul(t.Loyalty)) * 100f) + "% and a traitor will pick this turf)" : ""));
            if (t.Leader == 1)
                zmenu.Add(-1, "Your recruited leader runs this turf: +25% income, more traitor risk");
        }

        /// <summary>
        /// Returns false only for ids outside 60 to 62, so the caller keeps looking. Any id in that
        /// range returns true and saves, even when no turf was found or nothing changed.
        /// </summary>
        private bool DepthActRow(int id)
        {
            if (id < 60 || id > 62) return false;
            Turf turf = TurfAt(Player.Character);
            if (turf == null) return true;
            if (id == 60)
            {
                int cost = DepthRules.HireCost(turf.Tier);
                if (turf.Garrison >= 10)
                    Ui.Msg("Ten guards is the maximum.");
                else if (Player.Money < cost)
                    Ui.Msg("A guard costs $" + cost + ".");
                else
                {
                    Bus.SpendBlack(Player, cost);
                    // Hiring adds 2 loyalty and better gear adds 4, both capped at 100.
                    turf.Loyalty = Math.Min(100f, turf.Loyalty + 2f);
                    turf.Garrison++;
                    Ui.Msg("A guard joined the garrison of " + turf.Name + " (" + turf.Garrison + "). Security " + (int)SecurityOf(turf) + "/100.");
                }
            }
            else if (id == 61 && turf.Garrison > 0)
            {
                turf.Garrison--;
                Ui.Msg("A guard was dismissed (" + turf.Garrison + " left).");
            }
            else if (id == 62 && turf.Tier < 2)
            {
                int cost = DepthRules.UpgradeCost(turf.Tier);
                if (Player.Money < cost)
                    Ui.Msg("Better gear costs $" + cost + ".");
                else
                {
                    Bus.SpendBlack(Player, cost);
                    turf.Loyalty = Math.Min(100f, turf.Loyalty + 4f);
                    turf.Tier++;
                    Ui.Msg("The guards of " + turf.Name + " now carry " + DepthRules.TierName(turf.Tier) + ".");
                    // Called after the tier changes, as ChangeGangTo calls it after the owner
                    // changes.
                    ResetDefenders();
                }
            }
            Save();
            return true;
        }

        private void DepthDraw(GTA.GraphicsEventArgs e)
        {
            try
            {
                // Shows the recruit hint within 6 units of a spawned leader when no menu is open.
                if (leaderPed != null && Compat.Ok(leaderPed) && Ui.Owner == null)
                {
                    GTA.Ped player = Player.Character;
                    if (Compat.Ok(player) && Ui.Dist(player.Position, leaderPed.Position) < 6f)
                        Ui.Hint(e, "E - RECRUIT the leader (income +25%, more traitor risk)");
                }
            }
            catch
            {
            }
        }

        private void LeaderAppears(string zone, int gang)
        {
            GTA.Ped player = Player.Character;
            if (!Compat.Ok(player)) return;
            // Walks backward so RemoveAt does not skip entries. Names are compared after
            // Boroughs.Norm.
            for (int i = outsiders.Count - 1; i >= 0; i--)
                if (Boroughs.Norm(outsiders[i].Name) == Boroughs.Norm(zone))
                    outsiders.RemoveAt(i);
            Turf turf = FindTurf(zone);
            // Nothing is set up unless the zone is an owned turf and the gang index is 0 or above.
            if (turf == null || gang < 0) return;
            // Any earlier leader and hideout are cleared first, so only one hunt runs at a time.
            DropLeader(false);
            DropHideout();
            hideTurf = turf;
            hideGang = gang;
            hidePos = HideoutSpot(turf, player);
            // 900000 ms is the 15 minutes given in the phone message.
            hideUntil = Environment.TickCount + 900000;
            try
            {
                hideBlip = GTA.Blip.AddBlip(hidePos);
                hideBlip.Color = BlipColor.Yellow;
                hideBlip.Scale = 1.3f;
                Util.NameBlip(hideBlip, "Gang leader (hiding)");
                hideBlip.RouteActive = true;
            }
            catch
            {
            }
            Phone.Send("TURF", "THE LEADER OF THE " + Gangs.All[gang].Name.ToUpper() + " IN " + turf.Name.ToUpper()
                + " RAN AND HIDES AT THE YELLOW BLIP (GPS ON, 15 MINUTES). GO THERE: HE IS ON HIS KNEES. FACE HIM AND PRESS E TO RECRUIT HIM (A DEAL: HE BECOMES YOUR DISTRICT LEADER) - OR SHOOT HIM YOURSELF.");
        }

        /// <summary>
        /// Up to 14 tries: the first 9 search 20 to 140 units around the turf centre, the rest 160
        /// to 260 around the player. A spot is taken only if it lies 150 to 330 units from the
        /// player in 2D and, when the player's island is known (0 or above), on that island. The
        /// fallback spot skips both checks.
        /// </summary>
        private GTA.Vector3 HideoutSpot(Turf t, GTA.Ped pl)
        {
            int island = Boroughs.Island(pl.Position);
            for (int attempt = 0; attempt < 14; attempt++)
            {
                GTA.Vector3 around = attempt < 9 ? Ui.Around(t.Pos, rng, 20f, 140f) : Ui.Around(pl.Position, rng, 160f, 260f);
                GTA.Vector3 spot = Util.SidewalkSpot(around);
                float dist = Ui.Dist2D(spot, pl.Position);
                if (dist < 150f || dist > 330f) continue;
                if (island >= 0 && Boroughs.Island(spot) != island) continue;
                return spot;
            }
            return Util.SidewalkSpot(Ui.Around(pl.Position, rng, 170f, 230f));
        }

        /// <summary>
        /// If the spawn fails, nothing is set and the hideout is already gone. The hands-up task
        /// lasts 290000 ms, just under the 300000 ms (5 minutes) leader window. Leader 3 marks the
        /// leader as waiting.
        /// </summary>
        private void SpawnLeader(Turf t, int gang, GTA.Vector3 at)
        {
            GTA.Ped ped = Compat.Spawn(ModelsFor(gang), at, rng);
            if (ped == null) return;
            Compat.Stand(ped);
            Bus.AddSpecial(ped);
            try
            {
                ped.Task.HandsUp(290000);
            }
            catch
            {
            }
            leaderPed = ped;
            leaderTurf = t;
            leaderUntil = Environment.TickCount + 300000;
            t.Leader = 3;
            try
            {
                leaderBlip = ped.AttachBlip();
                leaderBlip.Color = BlipColor.Yellow;
                leaderBlip.Scale = 1.3f;
                Util.NameBlip(leaderBlip, "Gang leader");
            }
            catch
            {
            }
            Phone.Send("TURF", "THE LEADER OF THE " + Gangs.All[gang].Name.ToUpper() + " IS ON HIS KNEES IN " + t.Name.ToUpper()
                + ". FACE HIM AND PRESS E TO RECRUIT HIM (INCOME +25%, MORE TRAITOR RISK) - OR SHOOT HIM YOURSELF. 5 MINUTES.");
        }

        /// <summary>
        /// A null hideTurf is the no-hideout state that HideoutTick checks.
        /// </summary>
        private void DropHideout()
        {
            Util.DropBlip(ref hideBlip);
            hideTurf = null;
        }

        private void HideoutTick(GTA.Ped pl, int now)
        {
            // Does nothing without a hideout, or once a leader has spawned.
            if (hideTurf == null || leaderPed != null) return;
            // If the turf was lost, the hideout is dropped without a message.
            if (!turfs.Contains(hideTurf))
            {
                DropHideout();
            }
            else if (now > hideUntil)
            {
                Phone.Send("TURF", "THE LEADER IN " + hideTurf.Name.ToUpper() + " GOT AWAY FOR GOOD. THE TURF IS YOURS ANYWAY.");
                DropHideout();
            }
            else if (Compat.Ok(pl) && !Compat.Dead(pl) && Ui.Dist2D(pl.Position, hidePos) < 110f && war == null)
            {
                // The values are copied to locals first, because DropHideout clears hideTurf
                // before SpawnLeader needs it.
                Turf turf = hideTurf;
                int gang = hideGang;
                GTA.Vector3 pos = hidePos;
                DropHideout();
                SpawnLeader(turf, gang, pos);
            }
        }

        /// <summary>
        /// Releases the ped, which flees from the player when flee is true and otherwise wanders
        /// off. leaderPed is set to null even when the ped is no longer valid.
        /// </summary>
        private void DropLeader(bool flee)
        {
            Util.DropBlip(ref leaderBlip);
            if (leaderPed != null && Compat.Ok(leaderPed))
            {
                Bus.RemoveSpecial(leaderPed);
                try
                {
                    if (flee)
                        Util.Flee(leaderPed, Player.Character);
                    else
                        Compat.Wander(leaderPed);
                    leaderPed.NoLongerNeeded();
                }
                catch
                {
                }
            }
            leaderPed = null;
        }
    }
}
