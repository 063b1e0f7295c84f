/*
 * Runs the crew-and-turf side of the game as a script that ticks every 500 ms. The constructor
 * runs its setup steps in a fixed order, then publishes many delegates on Bus so other scripts can
 * read or command the crew and turfs, and finally hooks the tick, key and per-frame drawing
 * events. DepthInit and SkillsInit fill private delegate fields that other parts of this partial
 * class call, so those fields are null until the two steps run. RivalsTick, RideTick and
 * SkillsTick are per-tick pieces that take the player ped and the current tick count. The first
 * two catch their own exceptions and log them once. All of them share the crew and turf lists, the
 * traitor, the Outsiders state and the game-minute clock from Raids.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    // Crew & turf: you build a crew of locals, take turfs that earn money while you are away,
    // and fight off the rivals who come to take them back. Traitors, loyalty and the crew's
    // own abilities hang off the same state.
    public partial class CrewTurf : Script
    {
        /// <summary>
        /// MaxSummoned shows up in the summon menu's message telling the player the bodyguard limit
        /// has been reached.
        /// </summary>
        const int MaxCrew = 8;
        const int MaxSummoned = 3;
        const int MaxTurfs = 99;

        /// <summary>
        /// EmpireReport reads this and adds an UNDER ATTACK note while it is set.
        /// </summary>
        Turf underAttack;
        bool fightOn;
        int reinforce;
        int attDead;
        int attSpawned;
        int defLost;
        int attNeed;
        int defLimit;
        int nextWave;
        int attackAlertEnd;
        int raiderGang;
        GTA.Blip attackBlip;
        string pendingZone;
        int pendingCount;
        War war;
        int warCooldownUntil;
        GTA.Ped recruitHint;
        int nextHint;
        bool showGangPanel;
        int zoneFlashUntil;
        int attackEnd;
        int nextRival;
        int nextHeal;
        int lastTick;
        int nextZone;
        int nextDefSpawn;
        int nextDefOrder;
        bool wasDead;
        string lastErr;
        /// <summary>
        /// Both are static, so every instance shares them. CrewReputation and TraitorInfo report
        /// them, and TraitorSnipe lowers TraitorRisk by one but never below zero.
        /// </summary>
        public static int Reputation;
        public static int TraitorRisk;
        /// <summary>
        /// These delegate fields are hooks. DepthInit and SkillsInit assign several of them below,
        /// and any that are not assigned stay null.
        /// </summary>
        Func<bool> crewPageBuild;
        Func<bool> crewBack;
        Action crewRowsExtra;
        Func<int, bool> crewActHook;
        Func<int, int, bool> crewAdjustHook;
        Func<bool> depthCollectOne;
        Func<bool> depthCollectAll;
        Func<bool> depthJ;
        Action<object> backupJoined;
        Action<object> backupLost;
        Action<bool> warEnded;
        Action<string> warVirtualize;
        Action<GTA.Ped, int, bool> warVirtualTick;
        Action<GTA.Ped, int> warAllyTick;
        Func<string, float> netTrust;
        Func<string, int> depthWarNeed;
        Turf forcedTarget;
        int forcedGang;
        int forcedAt;
        Action<Turf> depthMenu;
        Func<int, bool> depthAct;
        Func<Turf, float> depthSecurity;
        Func<Turf, float> depthIncomeMul;
        Func<Turf, int> depthDefCap;
        Action<GTA.Ped, Turf> depthDefGear;
        Func<GTA.Ped, bool> depthKeyE;
        Action<GTA.GraphicsEventArgs> depthDraw;
        Action<string, int> depthWon;
        long lastFailDay;
        static List<string> lookModels;
        bool playerBoarding;
        GTA.Vector3 lastDry;
        bool followerPrevInCar;
        int carEnteredAt;
        int nextFollow;
        int lastCarTick;
        int leaveWindowStart;
        int leaveOrders;
        int nextKick;
        int droveAt;
        int recoverWindowStart;
        int recoveries;
        int boardBlockUntil;
        GTA.Vehicle droveVehicle;
        GTA.Vehicle lastCarVehicle;
        int nextBackup;
        static string[] backupModelsCache;
        int nextGangCar;
        bool gangsReady;
        int warStartTick;
        int warLastFoot;
        int mopTotal;
        int mopUntil;
        GTA.Vector3 mopCentre;
        string defendTag;
        int defendReturnAt;
        Meet meet;
        Traitor traitor;
        int nextTraitorCheck;
        int nextOutsiderAct;
        int outsiderBoost;
        int nextGarrisonHeat;
        long nextOutsiderTake;
        GTA.Ped leaderPed;
        GTA.Blip leaderBlip;
        int leaderUntil;
        Turf leaderTurf;
        GTA.Vector3 hidePos;
        Turf hideTurf;
        GTA.Blip hideBlip;
        int hideUntil;
        int hideGang;
        GTA.Vehicle dbCar;
        int dbStart;
        bool dbFired;
        bool dbLeft;
        bool dbNotified;
        CrewAttackJob cattack;
        int nextCrewAttack;
        int nextAllyOrder;
        int nextCollectorScan;
        Member bagmanM;
        int bagmanAt;
        int bagmanCarry;
        int pendingCarry;
        float aggro;
        int nextAggroCheck;
        int nextCoupCheck;
        int lastNetTick;
        long lastTrustMin;
        BuyMeeting buyMeet;
        int revengeUntil;
        int revengeSpawnAt;
        int revengeSpawned;
        int revengeGang;
        int buyMeetBlockUntil;
        int nextRideSearch;
        int noRideSince;
        RivalWar rw;
        bool rivalsInit;
        GTA.Vehicle tyreVeh;
        bool outfitPage;
        /// <summary>
        /// One Random instance serves every roll in the class: spawn timings, traitor turf choice,
        /// coin flips and cooldown windows.
        /// </summary>
        readonly Random rng = new Random();
        readonly List<Member> crew = new List<Member>();
        readonly List<Turf> turfs = new List<Turf>();
        readonly List<Contract> contracts = new List<Contract>();
        readonly List<Npc> attackers = new List<Npc>();
        readonly MenuState menu = new MenuState { Skin = 2 };
        readonly MenuState zmenu = new MenuState { Skin = 2 };
        readonly List<RivalCar> attackCars = new List<RivalCar>();
        readonly List<Npc> defenders = new List<Npc>();
        string curZone = "";
        string promptedZone = "";
        string flashZone = "";
        readonly List<BackupCar> backups = new List<BackupCar>();
        readonly List<FiredMan> fired = new List<FiredMan>();
        readonly bool[] wipedAnnounced = new bool[6];
        readonly Dictionary<long, int> protectionCool = new Dictionary<long, int>();
        readonly List<Npc> mopUp = new List<Npc>();
        readonly List<OutsiderZone> outsiders = new List<OutsiderZone>();
        string outsiderFlashZone = "";
        readonly List<GTA.Ped> dbCrew = new List<GTA.Ped>();
        readonly List<KeyValuePair<Member, int>> leaving = new List<KeyValuePair<Member, int>>();
        readonly List<AllyCar> allyCars = new List<AllyCar>();
        readonly int[] allyCooldown = new int[8];
        readonly List<Collector> collectors = new List<Collector>();
        readonly Dictionary<string, float> trust = new Dictionary<string, float>();
        readonly Dictionary<string, GTA.Vector3> trustPos = new Dictionary<string, GTA.Vector3>();
        readonly HashSet<string> trustOffered = new HashSet<string>();
        string aggroZone = "";
        readonly MenuState buyMenu = new MenuState();
        readonly List<RevengeCar> revenge = new List<RevengeCar>();
        string revengeZone = "";
        readonly List<Chase> chases = new List<Chase>();
        readonly long[] lastEvent = new long[] { -100000L, -100000L, -100000L, -100000L };
        /// <summary>
        /// A negative value means no day has been seen yet. RivalsTick then adopts the current day,
        /// so no drift or event fires on the first tick.
        /// </summary>
        long lastEventDay = -1L;
        readonly float[] marketMul = new float[] { 1f, 1f, 1f, 1f, 1f, 1f };
        readonly long[] marketUntil = new long[6];
        /// <summary>
        /// SkillsTick raises this to the highest player health it has seen and uses it as full
        /// health for the medic's heals. It never drops below 100.
        /// </summary>
        int maxHpSeen = 100;
        /// <summary>
        /// -1 means no skill is selected. crewBack resets it to -1 and reports the back press as
        /// handled.
        /// </summary>
        int skillPick = -1;

        public CrewTurf()
        {
            // The steps run in order: DepthInit, NetInit and SkillsInit assign the hooks before
            // Raids, Load and RefreshGangs run.
            Boot.Enter("CrewTurf");
            Boot.Step("CrewTurf.DepthInit", DepthInit);
            Boot.Step("CrewTurf.NetInit", NetInit);
            Boot.Step("CrewTurf.SkillsInit", SkillsInit);
            Interval = 500;
            lastTick = Environment.TickCount;
            // The first rival attack is timed 10 to 15 minutes of real time after start (600000 to
            // 900000 ms), on the Environment.TickCount clock.
            nextRival = lastTick + rng.Next(600000, 900000);
            Boot.Step("CrewTurf.Raids", Raids.EnsureLoaded);
            Boot.Step("CrewTurf.Load", Load);
            Boot.Step("CrewTurf.RefreshGangs", RefreshGangs);
            Bus.IsDefender = IsDefender;
            // Summoning bodyguards from the phone or the crew screen.
            Bus.CallBackup = n => { CallBackup(n); };
            Bus.SummonCrew = n => { SummonN(n); };
            // Each row's key is the number of bodyguards to summon, and -1 marks a row that only
            // informs. With 3 idle members and room for 2, you get rows 1 and 2. With idle members
            // but no room, you get only the -1 row. With nobody idle, the list is empty.
            Bus.SummonRows = () =>
            {
                List<KeyValuePair<int, string>> rows = new List<KeyValuePair<int, string>>();
                int idle = Idle(), room = Room();
                if (idle > 0 && room > 0)
                {
                    rows.Add(new KeyValuePair<int, string>(1, "Summon 1 bodyguard (your best idle crew member)"));
                    if (idle > 1 && room >= 2) rows.Add(new KeyValuePair<int, string>(2, "Summon 2 bodyguards"));
                    if (idle > 2 && room >= 3) rows.Add(new KeyValuePair<int, string>(3, "Summon 3 bodyguards"));
                }
                else if (idle > 0) rows.Add(new KeyValuePair<int, string>(-1, "You have " + MaxSummoned + " bodyguards with you. Send one home from the crew screen (F9) to summon another."));
                return rows;
            };
            // Everyone currently trying to kill you over your turfs: the war's enemies, the block
            // raiders and the mopping-up crew.
            Bus.HostileSources.Add(() =>
            {
                // Only valid, living peds are returned. War enemies count only while a war object
                // exists.
                List<Ped> s = new List<Ped>();
                if (war != null) foreach (Npc n in war.Enemies) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) s.Add(n.P);
                foreach (Npc n in attackers) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) s.Add(n.P);
                foreach (Npc n in mopUp) if (Compat.Ok(n.P) && !Compat.Dead(n.P)) s.Add(n.P);
                return s;
            });
            Bus.CollectAllTurfs = CollectAllTurfs;
            Bus.CallGangCar = CallGangCar;
            Bus.ArrivalSpot = ArrivalSpot;
            Bus.TurfSpots = () =>
            {
                List<KeyValuePair<string, Vector3>> l = new List<KeyValuePair<string, Vector3>>();
                // Turfs whose position has both X and Y at zero are left out of this list.
                foreach (Turf t in turfs) if (t.Pos.X != 0f || t.Pos.Y != 0f) l.Add(new KeyValuePair<string, Vector3>("Your turf " + t.Name, t.Pos));
                return l;
            };
            Bus.DefendInfo = DefendInfoText;
            Bus.DefendSend = SendDefenders;
            // Fielding crew for a one-off in some other line of work.
            Bus.CrewList = CrewInfoList;
            Bus.CrewSend = SendCrew;
            Bus.CrewReturn = CrewReturned;
            // Frees every member sent away under this tag and clears their HurtUntil, so they are
            // usable at once.
            Bus.CrewRelease = tag => { foreach (Member m in crew) if (m.Away == tag) { m.Away = null; m.HurtUntil = 0; } };
            Bus.CrewBonus = CrewBonus;
            Bus.IdleCrew = IdleCount;
            Bus.PresentCrew = PresentCount;
            Bus.CrewReputation = () => "reputation " + Reputation + ", traitor risk " + TraitorRisk;
            Bus.LocalGang = LocalGangIndex;
            Bus.TurfCount = () => turfs.Count;
            // Skipping time pays every turf what it would have earned, up to its cap.
            Bus.TimeSkip = hours =>
            {
                // Blocked zones earn nothing. For a level 1 turf with a multiplier of 1, skipping
                // 2 hours gives 2*2*(40+25)*1*1 = 260. For level 3 and 1 hour, it gives
                // 1*2*(40+75)*1.2 = 276. Both are clipped to IncomeCap.
                foreach (Turf t in turfs)
                    if (!Raids.Blocked(Boroughs.Norm(t.Name)))
                        t.Accrued = Math.Min(IncomeCap(t), t.Accrued + hours * 2f * (40f + 25f * t.Level) * IncomeMul(t) * (1f + 0.1f * (t.Level - 1)));
                // The chance of an early rival is 0.1*hours/2, so 4 hours gives 20% and 20 hours
                // or more makes it certain. A hit moves the next rival attack to 90 s from now.
                if (turfs.Count > 0 && rng.NextDouble() < 0.1 * hours / 2.0) nextRival = Environment.TickCount + 90000;
                Save();
            };
            // A one-line summary of the empire: turfs, cash waiting, heat and attacks.
            Bus.EmpireReport = () =>
            {
                // Returns an empty string when there are no turfs, so callers can skip the line.
                if (turfs.Count == 0) return "";
                float wait = 0f;
                Turf top = null;
                // Sums all waiting cash and keeps the turf holding the most. On a tie, the first
                // turf in the list wins.
                foreach (Turf t2 in turfs) { wait += t2.Accrued; if (top == null || t2.Accrued > top.Accrued) top = t2; }
                string atop = "EMPIRE: " + turfs.Count + " TURF(S), $" + ((int)wait) + " WAITING";
                if (top != null) atop += ", MOST IN " + top.Name.ToUpper() + " ($" + ((int)top.Accrued) + ")";
                atop += ". HEAT " + Raids.HotText() + ".";
                if (underAttack != null) atop += " UNDER ATTACK: " + underAttack.Name.ToUpper() + ".";
                int prot = 0;
                foreach (Turf pt in turfs) if (Raids.IsProtected(Boroughs.Norm(pt.Name))) prot++;
                if (prot > 0) atop += " " + prot + " PROTECTED.";
                return atop;
            };
            Bus.IsCrew = p =>
            {
                foreach (Member mb in crew)
                    if (mb.Ped != null && mb.Ped.Equals((GTA.@base.HandleObject)p)) return true;
                return false;
            };
            Bus.OwnedTurfs = () =>
            {
                List<KeyValuePair<string, Vector3>> l = new List<KeyValuePair<string, Vector3>>();
                foreach (Turf t in turfs) l.Add(new KeyValuePair<string, Vector3>(Boroughs.Norm(t.Name), t.Pos));
                return l;
            };
            Bus.OwnsHere = () => FindTurf(curZone) != null;
            // The zone must come already normalised. -2 means you do not own that zone.
            Bus.TurfGang = z => { foreach (Turf t in turfs) if (Boroughs.Norm(t.Name) == z) return t.Gang; return -2; };
            // Acts only on the first owned turf whose normalised name matches, and returns null
            // when none does.
            Bus.RaidConsequence = z =>
            {
                foreach (Turf t in turfs) if (Boroughs.Norm(t.Name) == z)
                    {
                        t.Accrued = 0f;        // everything collected since the last visit
                        // The text is built before the decrement, so Level-1 names the new level.
                        // A level 1 turf keeps its level and only loses its waiting cash.
                        string what = t.Level > 1 ? "its level dropped to " + (t.Level - 1) : "all income waiting there is gone";
                        if (t.Level > 1) t.Level--;
                        Save();
                        return t.Name + ": the people left behind were arrested - " + what + ".";
                    }
                return null;
            };
            // Events are hooked last, so no tick can run before the Bus wiring is complete.
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("CrewTurf");
        }

        // ---------- depth systems: rivals, protection, loyalty, traitor ----------
        void DepthInit()
        {
            depthMenu = DepthMenuRows;
            depthAct = DepthActRow;
            depthSecurity = (Turf t) => SecurityOf(t);
            // The factors multiply. A leader of type 1 on a beaten turf gives 1.25*0.5 = 0.625,
            // before the reputation and loyalty factors.
            depthIncomeMul = (Turf t) => (t.Leader == 1 ? 1.25f : 1f) * (t.BeatenUntil > Raids.GameMinutes ? 0.5f : 1f) * Rep.IncomeMul()
                * DepthRules.LoyaltyIncomeMul(t.Loyalty);
            depthDefCap = (Turf t) => DepthRules.DefenderCap(t.Level, t.Garrison);
            depthDefGear = (p, t) => DefenderGear(p, t);
            depthKeyE = pe => LeaderKey(pe) || MeetKey(pe);
            // Returns the Need of the first Outsider zone whose normalised name matches, or 0 if
            // none does.
            depthWarNeed = zone =>
            {
                foreach (OutsiderZone o in outsiders) if (Boroughs.Norm(o.Name) == Boroughs.Norm(zone)) return o.Need;
                return 0;
            };
            depthDraw = DepthDraw;
            depthWon = LeaderAppears;
            Bus.LeaderPeds = () =>
            {
                List<Ped> l = new List<Ped>();
                if (leaderPed != null && Compat.Ok(leaderPed)) l.Add(leaderPed);
                // The buy-meeting boss is listed too whenever his ped is still valid.
                if (buyMeet != null && buyMeet.Boss != null && Compat.Ok(buyMeet.Boss)) l.Add(buyMeet.Boss);
                return l;
            };
            Bus.TraitorTipText = () =>
            {
                if (traitor == null) return null;
                return traitor.Informed ? "Your informant already told you where the traitor is (red blip in " + traitor.Zone + ")" : "Ask your informant about the traitor skimming " + traitor.Zone + "  ($500)";
            };
            Bus.TraitorTip = BuyTraitorTip;
            Bus.TraitorPed = () => (traitor != null && traitor.P != null && Compat.Ok(traitor.P) && !Compat.Dead(traitor.P)) ? traitor.P : null;
            Bus.TraitorOrdered = () => { if (traitor != null) traitor.Ordered = true; };
            // Only gives text when the traitor is known and has no valid ped in the world.
            // Otherwise it returns null.
            Bus.TraitorRemote = () => (traitor != null && traitor.Informed && (traitor.P == null || !Compat.Ok(traitor.P)))
                ? "hiding in " + traitor.Zone + " with $" + traitor.Skimmed : null;
            Bus.TraitorSnipe = () =>
            {
                if (traitor == null) return;
                Turf t = FindTurf(traitor.Zone);
                // This branch handles a traitor with no live ped. The hit is resolved on paper,
                // and only if your informant has located him.
                if (traitor.P == null || !Compat.Ok(traitor.P))
                {
                    // Not in the world: an informed hit still finishes him and brings back most of the skim.
                    if (!traitor.Informed) return;
                    // Integer 80% of the skim: $1250 skimmed pays $1000. A zero payout sends no
                    // money.
                    int paid9 = traitor.Skimmed * 80 / 100;
                    if (paid9 > 0) Bus.Earn(Player, paid9, 0);
                    // rng.Next excludes its upper bound, so the message window is 4320 to 7200
                    // game minutes, that is 3 to 5 game days at 1440 minutes each. The next
                    // traitor check comes 15 to 25 real minutes later.
                    if (t != null) { t.MessageUntil = Raids.GameMinutes + rng.Next(4320, 7201); TraitorRisk = Math.Max(0, TraitorRisk - 1); Rep.StyleAddCapped("traitorkill", -6f, 12f, 3600000, "killed a traitor"); nextTraitorCheck = Environment.TickCount + rng.Next(900000, 1500000); }
                    Phone.Send("TURF", "THE TRAITOR IN " + traitor.Zone.ToUpper() + " IS DEAD. THEY BROUGHT YOU $" + paid9 + " OF THE $" + traitor.Skimmed + " HE STOLE (20% FOR THE TROUBLE). THAT SENDS A MESSAGE: THE TURF IS SAFER FOR A FEW GAME DAYS.");
                    DropTraitor();
                    Save();
                    return;
                }
                // When he is in the world, he is killed on the spot and the usual kill handling
                // runs for his turf. Both paths then drop the traitor and save.
                Util.BloodKill(traitor.P);
                if (t != null) TraitorKilledByYou(t, Environment.TickCount);
                DropTraitor();
                Save();
            };
            Bus.LoyaltyInfo = () =>
            {
                Turf worst = null;
                // Finds the least loyal turf. Returns null when there are no turfs or when even
                // the lowest is above 95.
                foreach (Turf t in turfs) if (worst == null || t.Loyalty < worst.Loyalty) worst = t;
                if (worst == null || worst.Loyalty > 95f) return null;
                return "Loyalty of your people: lowest " + (int)worst.Loyalty + "% in " + worst.Name + " (working rival turfs lowers it; being home, your leader and guards raise it)";
            };
            Bus.TraitorInfo = () =>
            {
                // Below three turfs, only the threshold is reported. Otherwise the chance is
                // turned into a rounded whole percent.
                if (turfs.Count < 3) return "Traitors start when you own 3 turfs (you have " + turfs.Count + ")";
                bool msg;
                float chance = TraitorChanceNow(out msg);
                return "Traitor chance per check (every 3-5 min): " + (int)Math.Round(chance * 100f) + "%  [risk " + TraitorRisk + ", security " + (int)AvgSecurity() + ", loyalty " + (int)AvgLoyalty() + "%" + (msg ? ", a message holds" : "") + "]";
            };
        }

        void DepthPlayerDied()
        {
            // Dying to the Outsiders makes them bolder: the next takeovers come sooner.
            if (dbCar != null || dbCrew.Count > 0)
            {
                outsiderBoost++;
                // The remaining wait is cut by a quarter: 400 minutes left becomes 300. A deadline
                // already passed clamps to now rather than going into the past.
                nextOutsiderTake = Raids.GameMinutes + (long)Math.Max(0, (nextOutsiderTake - Raids.GameMinutes) * 0.75);
                // The traitor's takeover deadline is shortened the same way.
                if (traitor != null) traitor.TakeoverMin = Raids.GameMinutes + (long)Math.Max(0, (traitor.TakeoverMin - Raids.GameMinutes) * 0.75);
                Ui.Msg("The Outsiders got you. They are getting bolder: the next takeover will come sooner.");
                DropDriveBy(true);
            }
        }

        // A crew member you let go turns on you: he becomes the traitor, or joins the one there is.
        void DepthMemberTurned(Member m)
        {
            // With no turfs there is nothing to betray, and nothing happens.
            if (turfs.Count == 0) return;
            if (traitor == null)
            {
                // The new traitor picks a random turf. Its takeover time depends on that turf's
                // security, and skimming starts 30 s after he turns.
                Turf t = turfs[rng.Next(turfs.Count)];
                long span = DepthRules.TakeoverMinutes(rng, SecurityOf(t));
                traitor = new Traitor { Zone = t.Name, TakeoverMin = Raids.GameMinutes + span, Span = span, NextSkim = Environment.TickCount + 30000, Stash = t.Pos };
                Phone.Send("TURF", m.Name.ToUpper() + ", WHOM YOU LET GO, HAS TURNED ON YOU IN " + t.Name.ToUpper() + ". HE IS SKIMMING ALREADY. FIND HIM (B MENU, $500) OR HE TAKES THE TURF.");
                Save();
            }
            else if (outsiders.Count > 0 || turfs.Count > 0)
            {
                Turf richest = null;
                // The richest turf is chosen from those whose leader is not type 3.
                foreach (Turf t in turfs) if (t.Leader != 3 && (richest == null || t.Accrued > richest.Accrued)) richest = t;
                if (richest != null)
                {
                    // On a coin flip, a turf holding at least $100 loses 35% truncated: $250 loses
                    // $87 and keeps $163.
                    if (richest.Accrued >= 100f && rng.Next(2) == 0)
                    {
                        int lost = (int)(richest.Accrued * 0.35f);
                        richest.Accrued -= lost;
                        Phone.Send("TURF", m.Name.ToUpper() + " JOINED THE TRAITOR AND ROBBED THE COUNTING HOUSE IN " + richest.Name.ToUpper() + ": -$" + lost + ".");
                    }
                    else
                    {
                        // Otherwise the turf is marked beaten for 1 to 2 game days. depthIncomeMul
                        // halves its income for that time.
                        richest.BeatenUntil = Raids.GameMinutes + rng.Next(1440, 2881);
                        Phone.Send("TURF", m.Name.ToUpper() + " JOINED THE TRAITOR AND BEAT UP YOUR DEALERS IN " + richest.Name.ToUpper() + ".");
                    }
                }
            }
        }

        void SkillsInit()
        {
            crewPageBuild = SkillPageBuild;
            crewBack = () =>
            {
                // While a skill is picked, back only clears the pick and returns true, leaving the
                // crew page open.
                if (skillPick >= 0) { skillPick = -1; return true; }
                return false;
            };
            crewRowsExtra = SkillRows;
            crewActHook = SkillAct;
            crewAdjustHook = SkillAdjust;
        }

        // Once a game day the gangs' power drifts and the day's events roll.
        void RivalsTick(GTA.Ped pl, int now)
        {
            // RivalsInit runs lazily, once, on the first tick.
            if (!rivalsInit) { rivalsInit = true; RivalsInit(); }
            try
            {
                long min = Raids.GameMinutes;
                // Game minutes divided by 1440 give the game day. A change of day triggers the
                // daily roll.
                long day = min / 1440L;
                if (lastEventDay < 0L) lastEventDay = day;
                if (day != lastEventDay)
                {
                    lastEventDay = day;
                    // Power drifts on every new day. Events roll only when the player is alive,
                    // the director is not paused and the Rivals switch is on.
                    Gangs.PowerDrift();
                    if (Compat.Ok(pl) && !Compat.Dead(pl) && !Director.Paused && Switches.On("Rivals")) RollEvents(pl, now, min);
                }
                // The rival war updates on every tick, not just when the day changes.
                UpdateRivalWar(pl, now);
            }
            catch (Exception ex) { LogOnce("Rivals: " + ex.Message); }
        }

        void RideTick(GTA.Ped pl, int now, bool inCar, GTA.Vehicle pv)
        {
            try
            {
                UpdateChases(pl, now, inCar, pv);
                // A chase can start only after the player has been in a car for more than 5 s and
                // nextRideSearch has passed. Getting out resets noRideSince.
                if (inCar && pv != null && now - carEnteredAt > 5000 && now >= nextRideSearch) StartChase(pl, now, pv);
                else if (!inCar) noRideSince = 0;
            }
            catch (Exception ex) { LogOnce("Ride: " + ex.Message); }
        }

        // Crew abilities by role, for the members standing near you.
        void SkillsTick(GTA.Ped pl, int now)
        {
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            // Health and armor default to full if reading them throws, so a failed read does not
            // set off a heal or a resupply.
            int hp = 100;
            try { hp = pl.Health; } catch { }
            if (hp > maxHpSeen) maxHpSeen = hp;
            // If the player has reached 150 health, maxHp is 150 and 60 health is 0.4 of it.
            int maxHp = Math.Max(100, maxHpSeen);
            float hpFrac = (float)hp / maxHp;
            int armor = 100;
            try { armor = pl.Armor; } catch { }
            bool inCar = false;
            GTA.Vehicle car = null;
            try
            {
                inCar = pl.isInVehicle();
                if (inCar) car = pl.CurrentVehicle;
            }
            catch { }
            bool tyres = false;
            GTA.Vehicle tyreCar = null;
            foreach (Member m in crew)
            {
                // Only living members that are not downed and stand within 35 units use their
                // abilities.
                if (m.Ped == null || !Compat.Ok(m.Ped) || Compat.Dead(m.Ped) || m.Down) continue;
                if (Ui.Dist(m.Ped.Position, pl.Position) > 35f) continue;
                // Abil is a bit set: bit 1 is the first ability and bit 2 the second.
                bool first = (m.Abil & 1) != 0;
                bool second = (m.Abil & 2) != 0;
                switch (m.Role)
                {
                    case 0:
                        // A member with the second ability works on Cd2, otherwise on Cd1. The
                        // cooldown is set only when he actually helps.
                        if ((first || second) && now >= (second ? m.Cd2 : m.Cd1))
                        {
                            bool lowArmor = armor < 25;
                            bool lowAmmo = false;
                            // Low ammo means an armed player with fewer than 20 rounds. A resupply
                            // adds 120 rounds, and armor is refilled to 100 with the second
                            // ability or 50 without it.
                            try { lowAmmo = Compat.Armed(pl) && pl.Weapons.Current.Ammo < 20; } catch { }
                            if (lowArmor || lowAmmo)
                            {
                                if (lowAmmo) try { pl.Weapons.Current.Ammo += 120; } catch { }
                                if (lowArmor) try { pl.Armor = second ? 100 : 50; } catch { }
                                if (second) m.Cd2 = now + CrewRules.AbilityCooldownMs(0, 1);
                                else m.Cd1 = now + CrewRules.AbilityCooldownMs(0, 0);
                                Say(m, (lowAmmo ? "Here, ammo. " : "") + (lowArmor ? "Plates on." : ""));
                            }
                        }
                        break;
                    case 1:
                        // The armor bonus is applied once per member, and the SkillInit flag stops
                        // it from being reapplied.
                        if (first && !m.SkillInit)
                        {
                            try { m.Ped.Armor = 100; } catch { }
                            m.SkillInit = true;
                        }
                        if (second && now >= m.Cd2 && Bus.WitnessPeds != null && Bus.ScareWitness != null)
                        {
                            // Only the first witness within 25 units of the member is scared
                            // before the loop breaks, and the cooldown then starts.
                            foreach (GTA.Ped by in Bus.WitnessPeds())
                                if (Compat.Ok(by) && Ui.Dist(by.Position, m.Ped.Position) < 25f)
                                {
                                    Bus.ScareWitness(by);
                                    m.Cd2 = now + CrewRules.AbilityCooldownMs(1, 1);
                                    Say(m, "Put the phone down.");
                                    break;
                                }
                        }
                        break;
                    case 2:
                        // The first ability alone heals when the player is below 40%. It adds 40%
                        // of maxHp, capped: at maxHp 200 and 60 health, +80 gives 140.
                        if (first && !second && hpFrac < 0.4f && now >= m.Cd1)
                        {
                            try { pl.Health = Math.Min(maxHp, pl.Health + (int)(0.4f * maxHp)); } catch { }
                            m.Cd1 = now + CrewRules.AbilityCooldownMs(2, 0);
                            Say(m, "Hold still, I got you.");
                        }
                        if (second && now >= m.Cd2)
                        {
                            bool used = false;
                            // The second ability fully heals a player below 30%. It also revives
                            // every downed member within 15 units to 60 health, clearing their
                            // tasks.
                            if (hpFrac < 0.3f)
                            {
                                try { pl.Health = maxHp; } catch { }
                                used = true;
                            }
                            foreach (Member down in crew)
                                if (down != m && down.Down && down.Ped != null && Compat.Ok(down.Ped) && Ui.Dist(down.Ped.Position, m.Ped.Position) < 15f)
                                {
                                    try
                                    {
                                        down.Ped.Health = 60;
                                        down.Ped.Task.ClearAll();
                                    }
                                    catch { }
                                    down.Down = false;
                                    used = true;
                                    Say(m, down.Name + " is up.");
                                }
                            // The cooldown starts only if the kit was used on someone.
                            if (used)
                            {
                                m.Cd2 = now + CrewRules.AbilityCooldownMs(2, 1);
                                Say(m, "Trauma kit.");
                            }
                        }
                        else if (first && second && hpFrac < 0.4f && now >= m.Cd1)
                        {
                            try { pl.Health = Math.Min(maxHp, pl.Health + (int)(0.4f * maxHp)); } catch { }
                            m.Cd1 = now + CrewRules.AbilityCooldownMs(2, 0);
                            Say(m, "Hold still, I got you.");
                        }
                        break;
                    case 3:
                        // Only the first ability matters here: it marks the player's car for
                        // bulletproof tyres while such a member is near.
                        if (first && inCar && Compat.Ok(car))
                        {
                            tyres = true;
                            tyreCar = car;
                        }
                        break;
                }
            }
            try
            {
                if (tyres && Compat.Ok(tyreCar))
                {
                    // tyreVeh is the single car made bulletproof. Moving to another car restores
                    // the old one, and the message shows only on a change.
                    if (tyreVeh == null || !tyreVeh.Equals((GTA.@base.HandleObject)tyreCar))
                    {
                        if (Compat.Ok(tyreVeh)) tyreVeh.CanTiresBurst = true;
                        tyreCar.CanTiresBurst = false;
                        tyreVeh = tyreCar;
                        Game.DisplayText("Bulletproof tyres on.", 2000);
                    }
                }
                else if (tyreVeh != null)
                {
                    if (Compat.Ok(tyreVeh)) tyreVeh.CanTiresBurst = true;
                    tyreVeh = null;
                }
            }
            catch { }
        }
    }
}
