/*
 * Runs a once-a-second controller script that shows a startup notice and a one-time update
 * message, moves the mod's people out of water or from below the map, deletes the mod's cars found
 * there, releases menus held open too long, and sends the daily turf report. The static Director
 * decides whether a feature may start, from the game's mission flag, a grace window and one shared
 * gap between big events. The controller refreshes Director.OnMission each tick and opens grace
 * windows on death or long jumps. Switches and Keybinds load module flags and key bindings lazily
 * on first use and keep them for the session.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // ======================================================================
    // CONTROLLER
    //
    //   - every big event shares ONE timer and stands down while the game
    //     thinks there is a mission, so it is never on top of one;
    //   - anyone or anything of ours that ends up in water or below the
    //     world is put on the nearest street, or removed;
    //   - a menu left open too long is released;
    //   - the EMPIRE report is sent at 7 AM once per game day.
    // Debug (INSERT by default) draws the state on screen.
    // ======================================================================
    public class DirectorScript : Script
    {
        /// <summary>
        /// Toggled only from OnKeyDown; OnDraw draws nothing while it is false.
        /// </summary>
        bool debug;
        /// <summary>
        /// Previous tick's death state, so grace opens once per death rather than on every tick
        /// while dead.
        /// </summary>
        bool wasDead;
        bool introDone;
        bool bootShown;
        bool pausedNoticed;
        int nextWaterCheck;
        /// <summary>
        /// Menu owner seen on the last tick; ownerSince is reset whenever Ui.Owner differs from it.
        /// </summary>
        string lastOwner;
        int ownerSince;
        int pausedSince;
        int nextEmpireCheck;
        /// <summary>
        /// Game day of the last report sent; -1 lets the first 7 AM report through.
        /// </summary>
        int lastReportDay = -1;
        /// <summary>
        /// Zero until the first sample, which keeps the jump check off on the first living tick.
        /// </summary>
        int lastPosTick;
        Vector3 lastPos;
        string lastErr;

        public DirectorScript()
        {
            Boot.Enter("DirectorScript");
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            // Lets other scripts ask for the report at any hour; force skips the hour, same-day
            // and Director checks.
            Bus.EmpireNow = delegate { SendEmpire(true); };
            Bus.ShowChangelog = delegate { Phone.Send("UPDATE", "ROUND 39: SNIPER ORDERS REFUND, VAN PAID AFTER YOU WALK AWAY, RAID TEAM LEAVES, NO DOUBLE STRIKES, MENU OWNERSHIP. ROUND 38: CREW ONLY AT F9. ONE HEIST BAG. BACKUP IS NOT CREW. LEADER HIDES FAR. TEAMS LEAVE AFTER THE JOB. RAID STRAGGLERS COME CLOSER. TRAFFIC POOL GUARD. BEFORE: BLOOD, GANG-ONLY RECRUITS."); };
            Backup();
            Boot.Done("DirectorScript");
        }

        /// <summary>
        /// Copies every GTA4*.txt in the game folder into a new GTA4Backup subfolder named by date
        /// and time. Any failure is written to the log once.
        /// </summary>
        void Backup()
        {
            try
            {
                string folder = Game.InstallFolder;
                string[] files = System.IO.Directory.GetFiles(folder, "GTA4*.txt");
                // With nothing to copy, no empty backup folder is created and old ones are not
                // pruned.
                if (files.Length == 0) return;
                string dir = System.IO.Path.Combine(System.IO.Path.Combine(folder, "GTA4Backup"), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                System.IO.Directory.CreateDirectory(dir);
                foreach (string f in files)
                    System.IO.File.Copy(f, System.IO.Path.Combine(dir, System.IO.Path.GetFileName(f)), true);
                // keep the newest six backups
                string[] all = System.IO.Directory.GetDirectories(System.IO.Path.Combine(folder, "GTA4Backup"));
                // The yyyyMMdd-HHmmss names sort by time, so the oldest come first; with 8
                // folders, indexes 0 and 1 are deleted.
                Array.Sort(all);
                // A folder that cannot be deleted is skipped so the others are still pruned.
                for (int i = 0; i < all.Length - 6; i++) { try { System.IO.Directory.Delete(all[i], true); } catch { } }
            }
            catch (Exception e) { LogOnce(e.ToString()); }
        }

        /// <summary>
        /// Each step works from one TickCount value; 'now' is reused by every timer check below.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Director");
            try
            {
                Ped player = Player.Character;
                if (!Compat.Ok(player)) return;
                int now = Environment.TickCount;
                // If reading the mission flag throws, the Director acts as if there is no mission.
                try { Director.OnMission = Player.isOnMission; } catch { Director.OnMission = false; }

                Ped p = Player.Character;
                // Fires once, 10 s after the Director's start tick, after other scripts have had
                // time to register with Boot.
                if (!bootShown && now - Director.StartTick > 10000)
                {
                    bootShown = true;
                    if (Bus.SoundReport != null) Boot.Note(Bus.SoundReport.Invoke());
                    Boot.Note(VramHelper.Check());
                    Boot.WriteLog("2026-11-09 round38");
                    System.Collections.Generic.List<string> pr = Boot.Problems();
                    Game.DisplayText("GTA4 Overhaul 2026-11-09 round38: " + Boot.Started.ToString()
                        + " scripts running" + (pr.Count > 0 ? ".  PROBLEM: " + pr[0] + "  (see GTA4Boot.log)" : "."), 8000);
                }

                // ---- under the map / in the water: nobody of ours stays there ----
                if (now >= nextWaterCheck)
                {
                    nextWaterCheck = now + 2500;
                    // Iterates over a copy, so a change to Bus.Special during the loop does not
                    // break the enumeration.
                    foreach (Ped w in new List<Ped>(Bus.Special))
                    {
                        try
                        {
                            if (!Compat.Ok(w) || Compat.Dead(w)) continue;
                            // A Z below -15 counts as under the map even when the game does not
                            // report water.
                            bool inWater = Function.Call<bool>("IS_CHAR_IN_WATER", Compat.A(w)) || w.Position.Z < -15f;
                            if (!inWater) continue;
                            Vector3 spot;
                            // Prefers a street within 500 m; if none is found, falls back to the
                            // pavement near the player, and only while the player is valid.
                            if (Util.StreetSpot(w.Position, 500f, out spot))
                            {
                                w.Position = spot;
                                Util.Trace("a person was in the water or under the map and was put on the nearest street");
                            }
                            else if (Compat.Ok(p)) w.Position = Compat.Pavement(p.Position);
                        }
                        catch { }
                    }
                    // Cars are deleted rather than moved, again iterating over a copy of the list.
                    foreach (Vehicle vh in new List<Vehicle>(Bus.ModCars))
                    {
                        try
                        {
                            if (!Compat.Ok(vh)) continue;
                            if (Function.Call<bool>("IS_CAR_IN_WATER", Compat.A(vh)) || vh.Position.Z < -15f)
                            { Util.Trace("a car of the mod was in the water or under the map and was removed"); vh.Delete(); }
                        }
                        catch { }
                    }
                }

                // ---- menu owner stuck open ----
                if (Ui.Owner != lastOwner) { lastOwner = Ui.Owner; ownerSince = now; }
                else if (Ui.Owner != null && Ui.Owner != "help" && Ui.Owner != "outfit" && Ui.Owner != "silencer" && Ui.Owner != "wheel" && now - ownerSince > 120000)
                {
                    Util.Trace("menu owner '" + Ui.Owner + "' was open for 2 minutes: released");
                    // Clearing lastOwner too keeps the next tick from seeing a change and
                    // restarting the clock.
                    Ui.Owner = null; lastOwner = null;
                    Ui.Msg("A menu was stuck open and has been closed.");
                }

                // ---- the game is in a mission: the Director stands down ----
                if (Director.Paused)
                {
                    // Marks when the current pause began; the notice appears after 300000 ms (5
                    // minutes) of unbroken pause, once per pause.
                    if (pausedSince == 0) pausedSince = now;
                    if (!pausedNoticed && now - pausedSince > 300000)
                    {
                        pausedNoticed = true;
                        Ui.Msg("The game says you are on a mission: turf, crew and gang features wait until it ends (" + Keybinds.Get("debug").ToString() + " shows it).");
                    }
                }
                else { pausedSince = 0; pausedNoticed = false; }

                // ---- police heat clock ----
                Raids.TickClock();
                Anim.Watch(Player.Character);

                // ---- dying and teleporting open the grace window ----
                bool dead = Compat.Dead(player);
                // Only the change from alive to dead opens the 120 s grace window.
                if (dead && !wasDead) Director.Grace(120000);
                wasDead = dead;
                if (!dead)
                {
                    Vector3 cur = player.Position;
                    bool car = false; try { car = player.isInVehicle(); } catch { }
                    // Samples are about 1 s apart at this interval. A move of more than 250 m on
                    // foot, or 450 m in a vehicle, within 2500 ms counts as a teleport and opens
                    // 90 s of grace.
                    if (lastPosTick != 0 && now - lastPosTick < 2500 && Ui.Dist2D(cur, lastPos) > (car ? 450f : 250f))
                        Director.Grace(90000);
                    // No sampling while dead, so after a respawn the stale sample is usually older
                    // than 2500 ms and does not count as a jump.
                    lastPos = cur; lastPosTick = now;
                }

                // ---- one-time welcome ----
                if (!introDone && now - Director.StartTick > 20000)
                {
                    introDone = true;
                    string ver = "";
                    try { string f4 = System.IO.Path.Combine(Game.InstallFolder, "GTA4Version.txt"); if (System.IO.File.Exists(f4)) ver = System.IO.File.ReadAllText(f4).Trim(); } catch { }
                    if (ver != "2026-11-09 round38")
                    {
                        Phone.Send("UPDATE", "ROUND 39: SNIPER ORDERS REFUND, VAN PAID AFTER YOU WALK AWAY, RAID TEAM LEAVES, NO DOUBLE STRIKES, MENU OWNERSHIP. ROUND 38: CREW ONLY AT F9. ONE HEIST BAG. BACKUP IS NOT CREW. LEADER HIDES FAR. TEAMS LEAVE AFTER THE JOB. RAID STRAGGLERS COME CLOSER. TRAFFIC POOL GUARD. BEFORE: BLOOD, GANG-ONLY RECRUITS.");
                        // Writing the text back stops the message on later starts; if the write
                        // fails, it repeats every session.
                        try { System.IO.File.WriteAllText(System.IO.Path.Combine(Game.InstallFolder, "GTA4Version.txt"), "2026-11-09 round38"); } catch { }
                    }
                }

                // ---- EMPIRE report ----
                if (now >= nextEmpireCheck)
                {
                    // Checked every 5 s, so the 7 AM hour is not missed; SendEmpire itself keeps
                    // it to one report per game day.
                    nextEmpireCheck = now + 5000;
                    SendEmpire(false);
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Sends the turf report through Phone. Without force, it needs hour 7, a game day not yet
        /// reported, and Director permission for "Report", which is not a big event.
        /// </summary>
        void SendEmpire(bool force)
        {
            if (Bus.EmpireReport == null) return;
            int hour = 0;
            try { hour = World.CurrentDayTime.Hours; } catch { }
            // Game minutes divided by 1440 give the day, e.g. 3000 minutes is day 2.
            int gameDay = (int)(Raids.GameMinutes / 1440);
            if (!force && (hour != 7 || gameDay == lastReportDay || !Director.May("Report", false))) return;
            string r = Bus.EmpireReport.Invoke();
            // An empty report is not counted as sent, so a later 7 AM check the same day can still
            // send one; only a forced request gets the hint.
            if (string.IsNullOrEmpty(r)) { if (force) Phone.Send("EMPIRE", "YOU DO NOT OWN ANY TURF YET. PRESS J IN A NEIGHBOURHOOD TO TAKE IT."); return; }
            // A forced send also records the day, which skips the automatic report for the rest of
            // that game day.
            lastReportDay = gameDay;
            Phone.Send("EMPIRE", r);
        }

        void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            // The debug screen only toggles when Debug is switched on in the
            // settings.
            if (e.Key == Keybinds.Get("debug") && Ui.Owner == null && !e.Shift && Switches.On("Debug", false)) debug = !debug;
            else if (e.Key == Keybinds.Get("debug") && !debug && !e.Shift && Ui.Owner == null) Ui.Msg("The debug screen is off. Put Debug=1 under [Modules] in GTA4Settings.ini (or in GTA4Switches.txt) to use it.");
            // Emergency release works for any owner, exempt ones included, but only once the owner
            // has held for over 6 s. On the next tick, lastOwner differs from the cleared owner
            // and restarts the clock.
            if (Ui.Pad(e.Key) == Keys.NumPad0 && Ui.Owner != null && Environment.TickCount - ownerSince > 6000)
            { Util.Trace("menu owner '" + Ui.Owner + "' released by the emergency key"); Ui.Owner = null; Ui.Msg("The stuck menu was closed."); }
        }

        /// <summary>
        /// Rebuilds the debug lines every frame; an exception in any line drops the whole panel for
        /// that frame.
        /// </summary>
        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Director");
            try
            {
                if (!debug) return;
                GTA.Ped p = Player.Character; if (!Compat.Ok(p)) return;
                List<string> lines = new List<string>();
                lines.Add("DEBUG  2026-11-09 round38   (" + Keybinds.Get("debug").ToString() + " = off)   scripts running: " + Boot.Started.ToString() + (Boot.Problems().Count > 0 ? "   PROBLEM: " + Boot.Problems()[0] : ""));
                lines.Add("Menu owner: " + (Ui.Owner ?? "none") + "   On a mission (pauses turf, crew, gang): " + (Director.Paused ? "YES" : "no") + "   Grace: " + (Director.GraceLeftMs / 1000).ToString() + " s");
                if (Keybinds.Problems.Length > 0) lines.Add("KEYS: " + Keybinds.Problems);
                lines.Add("Keys: gang menu " + Keybinds.Get("gang").ToString() + ", outfit " + Keybinds.Get("outfit").ToString() + ", gang panel " + Keybinds.Get("gangpanel").ToString());
                string d = "?"; try { d = Boroughs.District(p.Position); } catch { }
                lines.Add("Island " + Boroughs.Island(p.Position).ToString() + " (" + (Areas.Open(p.Position) ? "open" : "LOCKED") + ")  " + d);
                lines.Add("Mission: " + (Director.OnMission ? "YES (paused)" : "no") + "  Grace: " + (Director.GraceLeftMs / 1000).ToString() + " s  Big event: " + (Director.BigRunning ?? "-"));
                lines.Add("Heat total " + ((int)Raids.TotalHeat()).ToString() + "  top: " + Raids.HotText() + "   added " + Raids.AddedOk.ToString() + ", skipped (no zone) " + Raids.SkippedNoZone.ToString() + ", (mission) " + Raids.SkippedMission.ToString());
                lines.Add("Traffic: " + TrafficState.Label() + "  hook calls " + TrafficState.Calls.ToString() + (TrafficState.LastError != null ? "  ERROR" : "  ok"));
                int sp = 0, st = 0; string ns = "-";
                try
                {
                    sp = MapBlips.Sprays().Count; st = MapBlips.Stores().Count;
                    // Starts far above any map distance so the first spray always becomes the
                    // nearest; 'ns' stays "-" when none are known.
                    float best = 1e9f;
                    foreach (SpotPlace s in MapBlips.Sprays()) { float d0 = Ui.Dist2D(s.Pos, p.Position); if (d0 < best) best = d0; }
                    if (sp > 0) ns = ((int)best).ToString() + " m";
                }
                catch { }
                lines.Add("Pay n Spray known: " + sp.ToString() + " (nearest " + ns + ")  Stores known: " + st.ToString());
                lines.Add("Gear: mask " + (Gear.Configured("mask") ? "set" : "NOT SET") + (Bus.Masked ? " worn" : " off") + "   bag " + (Gear.Configured("bag") ? "set" : "NOT SET") + (Bus.HasBag != null && Bus.HasBag.Invoke() ? " carried" : " none"));
                try { lines.Add(Spots.ChopSummary()); } catch { }
                if (Bus.VigilanteInfo != null) lines.Add(Bus.VigilanteInfo.Invoke());
                if (Bus.SpareInfo != null) lines.Add(Bus.SpareInfo.Invoke());
                if (Meeting.Active) lines.Add("Chief meeting: " + (Meeting.Done ? "done" : ((int)Ui.Dist2D(p.Position, Meeting.Pos)).ToString() + " m away") + (Meeting.Chief != null ? ", chief present" : ", chief not spawned yet (he appears within 170 m)"));
                lines.Add("Pager queue: " + Phone.QueueLength.ToString() + "   Zone: " + Boroughs.Turf(p.Position));
                Ui.Left(e, 2, lines);
            }
            catch { }
        }

        /// <summary>
        /// Skips only an error that matches the previous one; errors that alternate are all logged.
        /// </summary>
        void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Director.log", s); }
    }

    // ======================================================================
    // SWITCHES: modules are switched on and off from the [Modules] section
    // of the settings Ini.  GTA4Switches.txt is still read first if it
    // exists, and the Ini overrides it.
    // ======================================================================
    static class Switches
    {
        /// <summary>
        /// Filled on the first call and then kept; names are case-insensitive.
        /// </summary>
        static Dictionary<string, bool> map;
        public static bool On(string name) { return On(name, true); }
        /// <summary>
        /// 'normally' is returned for a name that neither source sets; On(name) makes that default
        /// true.
        /// </summary>
        public static bool On(string name, bool normally)
        {
            if (map == null)
            {
                map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string f = System.IO.Path.Combine(Game.InstallFolder, "GTA4Switches.txt");
                    if (System.IO.File.Exists(f)) foreach (string raw in System.IO.File.ReadAllLines(f))
                    {
                        int i = raw.IndexOf('=');
                        // Lines with no '=', or with '=' first, are skipped.
                        if (i <= 0) continue;
                        // In the txt file any value other than "0" switches the module on.
                        map[raw.Substring(0, i).Trim()] = raw.Substring(i + 1).Trim() != "0";
                    }
                    // Ini entries are read second, so they replace txt values for the same name.
                    foreach (KeyValuePair<string, string> q in Ini.Section("Modules"))
                        map[q.Key] = Ini.Truthy(q.Value, true);
                }
                catch { }
            }
            bool v;
            return map.TryGetValue(name, out v) ? v : normally;
        }
    }

    // ======================================================================
    // DIRECTOR: one timer for the big things.
    //
    // Big events share one clock and wait for the gap between them.
    // "On a mission" is the game's own flag: when Player.isOnMission is true
    // nothing starts.  Dying or teleporting opens a grace window in which
    // nothing starts either.
    // ======================================================================
    static class Director
    {
        public static bool OnMission;
        /// <summary>
        /// Grace starts open from script start for the Ini.Minutes("GraceMinutes", ...) value, in
        /// milliseconds, since it is compared with TickCount.
        /// </summary>
        static int graceUntil = Environment.TickCount + Ini.Minutes("GraceMinutes", 300000, 0, 60);
        /// <summary>
        /// Far in the past, so a big event may start at once unless the configured gap is longer
        /// than now plus 1,000,000 ms.
        /// </summary>
        static int lastBig = -1000000;
        static string bigName;
        /// <summary>
        /// Read from the Ini on every access, not cached.
        /// </summary>
        public static int MinGapMs { get { return Ini.Minutes("BigEventGapMinutes", 120000, 0, 60); } }
        public static int StartTick = Environment.TickCount;

        public static bool Paused { get { return OnMission; } }
        public static int GraceLeftMs { get { return Math.Max(0, graceUntil - Environment.TickCount); } }
        public static string BigRunning { get { return bigName; } }

        /// <summary>
        /// Only extends the window: with 100 s left, Grace(90000) leaves it unchanged.
        /// </summary>
        public static void Grace(int ms)
        {
            int until = Environment.TickCount + ms;
            if (until > graceUntil) graceUntil = until;
        }

        // Allowed to START a feature of this kind right now.
        public static bool May(string kind, bool big)
        {
            // Checked in order: module switch, mission, grace, then, for big events only, one
            // running at a time and the gap since the last start or end.
            if (!Switches.On(kind)) return false;
            if (OnMission) return false;
            int now = Environment.TickCount;
            if (now < graceUntil) return false;
            if (big && (bigName != null || now - lastBig < MinGapMs)) return false;
            return true;
        }

        /// <summary>
        /// Small events leave no trace, so they never block each other.
        /// </summary>
        public static void Started(string kind, bool big) { if (big) { bigName = kind; lastBig = Environment.TickCount; } }
        /// <summary>
        /// Ending any other kind is ignored. A match clears the slot and restarts the gap from the
        /// end time, not the start.
        /// </summary>
        public static void Ended(string kind) { if (bigName == kind) { bigName = null; lastBig = Environment.TickCount; } }
    }
    // ====================================================================
    // KEYS WITHOUT RECOMPILING.
    //
    // At startup the table is resolved against GTA4Keys.txt, a plain file
    // in the game folder, and then the [Keys] section of the Ini:
    //
    //     gang=B
    //     outfit=O
    //
    // A word that is not a key, a key the mod already uses, or two actions
    // on one key, and the default is used - so a bad edit can never leave
    // the menu unreachable.  GTA4Keys.log says what was refused.
    // ====================================================================
    static class Keybinds
    {
        /// <summary>
        /// Actions and Defaults are parallel arrays; index i of one matches index i of the other.
        /// </summary>
        static readonly string[] Actions = { "gang", "outfit", "gangpanel", "debug", "pager", "rep", "help" };
        static readonly Keys[] Defaults = { Keys.B, Keys.O, Keys.PageUp, Keys.Insert, Keys.Delete, Keys.F5,  Keys.F7 };
        /// <summary>
        /// Keys another part of the mod already handles; a binding may land on one only if it is
        /// that action's own default.
        /// </summary>
        static readonly Keys[] Fixed    = { Keys.G, Keys.H, Keys.T, Keys.U, Keys.I, Keys.Y, Keys.P, Keys.J,
            Keys.N, Keys.X, Keys.Z, Keys.K, Keys.L, Keys.E, Keys.Tab,
            Keys.F6, Keys.F8, Keys.F9, Keys.F10, Keys.F11, Keys.F12,
            Keys.Home, Keys.End,
            Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9 };
        static Dictionary<string, Keys> map;
        public static string Problems = "";

        // A key's printable name - "~" does not survive Enum.ToString, so the
        // help screens use this instead.
        public static string Name(Keys k)
        {
            // Keys.Prior and Keys.Next share values with PageUp and PageDown, so those keys print
            // as PageUp and PageDown here.
            switch (k)
            {
                case Keys.Prior: return "PageUp";
                case Keys.Next: return "PageDown";
                case Keys.Return: return "Enter";
                case Keys.Back: return "Backspace";
                case Keys.Oemtilde: return "~";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Returns Keys.None for an action not in the table.
        /// </summary>
        public static Keys Get(string action)
        {
            Load();
            Keys k;
            return map.TryGetValue(action, out k) ? k : Keys.None;
        }

        static void Load()
        {
            if (map != null) return;
            var over = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string problems;
            try
            {
                string f = System.IO.Path.Combine(Game.InstallFolder, "GTA4Keys.txt");
                if (System.IO.File.Exists(f))
                    foreach (string raw in System.IO.File.ReadAllLines(f))
                    {
                        int i = raw.IndexOf('=');
                        if (i > 0) over[raw.Substring(0, i).Trim()] = raw.Substring(i + 1).Trim();
                    }
            }
            catch { }
            // Ini [Keys] entries overwrite txt entries with the same action name.
            try { foreach (KeyValuePair<string, string> q in Ini.Section("Keys")) over[q.Key] = q.Value; }
            catch { }
            // A "backup" entry binds gang only when gang itself is not set.
            if (over.ContainsKey("backup") && !over.ContainsKey("gang")) over["gang"] = over["backup"];
            map = Resolve(over, out problems);
            Problems = problems;
            // Problems are appended with a time stamp each session they occur, so the log grows
            // across starts.
            if (problems.Length > 0) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(Game.InstallFolder, "GTA4Keys.log"),
                DateTime.Now.ToString("HH:mm:ss") + "  " + problems + "\r\n"); } catch { } }
        }

        /// <summary>
        /// Starts every action at its default, then runs three checks in turn: parse the override,
        /// refuse a reserved key, refuse a shared key. Every refusal adds one message to
        /// 'problems'.
        /// </summary>
        public static Dictionary<string, Keys> Resolve(Dictionary<string, string> over, out string problems)
        {
            var result = new Dictionary<string, Keys>();
            var msg = new List<string>();
            int n = Actions.Length, i;
            for (i = 0; i < n; i++)
            {
                Keys k = Defaults[i];
                string s;
                if (over.TryGetValue(Actions[i], out s))
                {
                    int code; Keys parsed;
                    // Numeric text is refused before Enum.TryParse, which would accept numbers.
                    // Undefined values and Keys.None are refused as well.
                    if (s.Length > 0 && !int.TryParse(s, out code) && Enum.TryParse(s, true, out parsed)
                        && Enum.IsDefined(typeof(Keys), parsed) && parsed != Keys.None) k = parsed;
                    else msg.Add(Actions[i] + ": \"" + s + "\" is not a key name (default " + Defaults[i].ToString() + " kept)");
                }
                result[Actions[i]] = k;
            }
            // A key taken from a game function would make that function and a
            // menu answer the same keypress.  Refuse it for that action.
            for (i = 0; i < n; i++) if (Array.IndexOf(Fixed, result[Actions[i]]) >= 0 && result[Actions[i]] != Defaults[i])
            { msg.Add(Actions[i] + "=" + result[Actions[i]].ToString() + " refused (a key the mod already uses); default " + Defaults[i].ToString() + " kept"); result[Actions[i]] = Defaults[i]; }
            // and two on one key: the one moved off its default goes back to
            // it.  Three passes.
            for (int pass = 0; pass < 3; pass++)
            for (i = 0; i < n; i++) for (int j = i + 1; j < n; j++)
            {
                if (result[Actions[i]] != result[Actions[j]]) continue;
                // The action that moved off its default loses; if both are on their defaults,
                // neither changes. Example: gang=O clashes with outfit's default O, so gang goes
                // back to B.
                int loser = result[Actions[j]] != Defaults[j] ? j
                          : result[Actions[i]] != Defaults[i] ? i : -1;
                if (loser < 0) continue;
                int other = loser == i ? j : i;
                msg.Add(Actions[loser] + "=" + result[Actions[loser]].ToString() + " refused (also used for " + Actions[other] + "); default " + Defaults[loser].ToString() + " kept");
                result[Actions[loser]] = Defaults[loser];
            }
            // An empty string means every override was accepted or none was given.
            problems = string.Join("; ", msg.ToArray());
            return result;
        }
    }
}
