/*
 * Runs a player's safehouse and drug lab: purchases made from a K-key menu, a lab that cooks one
 * drug over time up to a cap, random police raids on its stock, crew fetch runs, and a cash and
 * drug stash. OnTick advances lab production, completes a pending fetch when its timer expires,
 * rolls a raid every five minutes and recreates map blips. OnKeyDown opens the menu and sends
 * confirmed rows to Act, which changes state, saves and rebuilds the rows with Build. The menu
 * counts as open only while Ui.Owner equals "base", a shared slot that OpenMenu also checks before
 * taking it. State persists as key=value lines in GTA4Base.sav: Save writes them after changes,
 * and Load reads them once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Safehouses and drug labs. Stash, cookable lab stock + a few map POI spots. Save: GTA4Base.sav.
    public class Base : Script
    {
        const int HouseCost = 5000;
        const int LabCost = 8000;
        /// <summary>
        /// Maximum units summed over all six drugs. Production adds nothing once LabTotal reaches
        /// it, and fetch overflow returned to the lab is clamped per drug to it.
        /// </summary>
        const int LabCap = 60;
        /// <summary>
        /// Highest upgrade level. Load clamps saved levels into 1..4 on its own.
        /// </summary>
        const int LabMaxLevel = 4;
        /// <summary>
        /// Radius, measured with Ui.Dist2D, within which the player counts as being at their own
        /// safehouse or lab.
        /// </summary>
        const float Near = 15f;

        bool hasHouse = false, hasLab = false, wasDead = false;
        Vector3 housePos, labPos;
        Blip houseBlip, labBlip;

        string fetchTag = null;      // a tagged crew member is on his way back from the lab
        /// <summary>
        /// Tick count at which the pending fetch completes. It only matters while fetchTag is
        /// non-null.
        /// </summary>
        int fetchAt = 0;
        /// <summary>
        /// Per-drug unit counts indexed 0..5 like Cfg.DrugName. They hold the safehouse stash, the
        /// lab's cooked stock, and the load being handled in FetchArrives.
        /// </summary>
        int[] houseDrugs = new int[6];
        int[] labStock = new int[6];
        int[] fetchLoad = new int[6];
        /// <summary>
        /// labDrug is the index being cooked. labProg carries the fraction of a unit between ticks.
        /// </summary>
        int labLevel = 1, labDrug = 0;
        float labProg = 0f;
        int houseCash;

        int lastTick;
        int nextBlip = 0;
        /// <summary>
        /// Tick count of the next raid roll. It is pushed 300000 ms ahead each time it fires.
        /// </summary>
        int nextRaid = 0;
        System.Random rng = new System.Random();
        /// <summary>
        /// Holds LabTotal()/10 from the previous tick, so the batch message fires once for each
        /// newly reached multiple of ten.
        /// </summary>
        int lastBatch = 0;
        /// <summary>
        /// Last logged error text, which LogOnce uses to drop consecutive repeats.
        /// </summary>
        string lastErr = null;

        MenuState menu = new MenuState();

        static Keys KeyMenu { get { return Keys.K; } }

        public Base()
        {
            Boot.Enter("Base");
            // Publishes HousePositions as a delegate for other scripts. It returns an empty list
            // until a safehouse is founded.
            Bus.SafehousePositions = HousePositions;
            // Tick runs every 500 ms, so dt is normally about 0.5 s.
            Interval = 500;
            lastTick = Environment.TickCount;
            nextRaid = lastTick + 300000;      // first lab raid roll ~5 min in
            // Load runs before the handlers are attached, so the first tick already sees the saved
            // house, lab and stash.
            Load();
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("Base");
        }

        int LabTotal() { int s = 0; for (int i = 0; i < 6; i++) s += labStock[i]; return s; }

        void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Base");
            try
            {
                Ped pl = Player.Character; if (!Compat.Ok(pl)) return;

                int now = Environment.TickCount;
                float dt = Math.Min(5f, (now - lastTick) / 1000f);  // cap catch-up after game-paused tick gaps
                lastTick = now;

                bool dead = Compat.Dead(pl);
                // Closes the menu once, on the transition into death. While dead the rest of the
                // tick is skipped, but lastTick still advances, so production for that time is
                // lost.
                if (dead && !wasDead) CloseMenu();
                wasDead = dead;
                if (dead) return;

                // The fetch completes on the first living tick at or after fetchAt.
                if (fetchTag != null && now >= fetchAt) FetchArrives();

                if (hasLab)
                {
                    labProg += dt * labLevel / 30.0f;  // level 1 makes 1 a 30s, faster as you upgrade — capped at LabCap
                    // Each whole unit of progress adds one unit of the selected drug. At the cap
                    // the progress is still consumed, so nothing banks up. At level 2 with dt 0.5,
                    // each tick adds 0.5*2/30 ≈ 0.033, which is one unit about every 15 s.
                    while (labProg >= 1f)
                    {
                        labProg -= 1f;
                        if (LabTotal() < LabCap) labStock[labDrug]++;
                    }

                    // Notifies when stock climbs into a higher multiple of ten, for example from
                    // 29 to 30. After a pickup lowers the total, lastBatch drops with it, so the
                    // next climb notifies again.
                    int batch = LabTotal() / 10;
                    if (batch > lastBatch) Phone.Send("BATCH", "Lab batch ready: " + LabTotal().ToString() + " units of " + Cfg.DrugName[labDrug] + " waiting for pickup");
                    lastBatch = batch;

                    // Raids are rolled only while a lab exists. Without one the timer lapses and
                    // fires on the first tick after a lab is set up.
                    if (now >= nextRaid) { nextRaid = now + 300000; MaybeRaid(pl); }
                }

                if (now >= nextBlip)
                {
                    // Missing blips are retried 5000 ms later, for example after MakeBlip returned
                    // null.
                    nextBlip = now + HouseCost;
                    if (hasHouse && houseBlip == null) houseBlip = MakeBlip(housePos, BlipColor.Green, "Safehouse");
                    if (hasLab && labBlip == null) labBlip = MakeBlip(labPos, BlipColor.Yellow, "Drug lab");
                }

                if (Ui.Owner == "base" && Compat.Dead(pl)) CloseMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        Blip MakeBlip(Vector3 pos, BlipColor c, string name)
        {
            // Any exception while creating or naming the blip yields null, which leaves the field
            // null so OnTick retries.
            try { Blip b = Blip.AddBlip(pos); if (b != null) { b.Color = c; Util.NameBlip(b, name); } return b; }
            catch { return null; }
        }

        void MaybeRaid(Ped pl)
        {
            int s = LabTotal();
            if (s <= 0) return;
            // The raid chance grows with stock as 0.04 + total/400. For example, 20 units give 9%
            // and a full 60 give 19% per roll.
            if (rng.NextDouble() >= 0.04 + s / 400.0) return;
            Array.Clear(labStock, 0, 6);
            // Within 150 units of the lab the player gets heat through Bus.RaiseHeat, and farther
            // away only a message shows. The stock is lost either way.
            if (Ui.Dist2D(pl.Position, labPos) < 150f) Bus.RaiseHeat(Player, 2, "Police are raiding your drug lab!");
            else Ui.Msg("Your drug lab was raided - the stock is gone.");
            // After a raid there is a further 30% chance of losing the lab. Its stock, level and
            // drug stay in memory, but Save no longer writes a lab line.
            if (rng.NextDouble() < 0.3) { hasLab = false; Util.DropBlip(ref labBlip); Ui.Msg("The lab is shut down. You'll have to set up a new one."); }
            Save();
        }

        void OpenMenu()
        {
            // Refuses when any menu already owns the shared Ui slot, or when the player is
            // invalid, dead or in a vehicle.
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            bool inCar = false; try { inCar = pl.isInVehicle(); } catch { }
            if (inCar) return;
            Ui.Owner = "base";
            menu.Sel = 0;
            Build();
        }

        void CloseMenu() { if (Ui.Owner == "base") Ui.Owner = null; menu.Clear(); }

        List<Vector3> HousePositions()
        {
            List<Vector3> l = new List<Vector3>();
            if (hasHouse) l.Add(housePos);  // only a player-founded one counts
            return l;
        }

        void Build()
        {
            Ped pl = Player.Character;
            menu.Clear();
            menu.Title = "BASE   Cash $" + Player.Money.ToString();

            bool atPoi = false;
            // Any map safehouse spot within 25 units counts as a safehouse, even without a founded
            // one.
            foreach (SpotPlace s in MapBlips.Safehouses()) if (Ui.Dist2D(pl.Position, s.Pos) < 25f) atPoi = true;
            bool atHouse = atPoi || (hasHouse && Ui.Dist2D(pl.Position, housePos) < Near);
            bool atLab = hasLab && Ui.Dist2D(pl.Position, labPos) < Near;

            // Founding a safehouse is offered only when none exists and the map provides no
            // safehouse spots.
            if (!hasHouse && MapBlips.Safehouses().Count == 0) menu.Add(1, "Establish safehouse here ($" + HouseCost.ToString() + ")");
            if (!hasLab) menu.Add(2, "Set up a drug lab here ($" + LabCost.ToString() + ")");

            if (atHouse)
            {
                menu.Add(10, "Rest: restore health and armor");
                menu.Add(11, "Change your look: police forget your description ($500)");
                menu.Add(16, "Lay low 2 hours  (heat cools, time passes; left today " + ((int)Raids.LayLowLeftToday()).ToString() + ")");
                menu.Add(17, "Lay low 4 hours");
                menu.Add(18, "Lay low 8 hours");
                menu.Add(12, "Stash $1000 (stored $" + houseCash.ToString() + ")");
                menu.Add(13, "Withdraw $1000");
                menu.Add(14, "Stash all drugs from your bag");
                menu.Add(15, "Take stashed drugs (" + Sum(houseDrugs).ToString() + ")");
            }

            if (atLab)
            {
                menu.Add(20, "Collect lab output (" + LabTotal().ToString() + " units)");
                // Row ids 21..26 map to drug index id - 21 in Act.
                for (int i = 0; i < 6; i++) menu.Add(21 + i, (labDrug == i ? "[cooking] " : "Cook ") + Cfg.DrugName[i]);
                // Upgrade cost scales with the current level: $6000 to reach L2, $12000 for L3 and
                // $18000 for L4.
                if (labLevel < LabMaxLevel) menu.Add(30, "Upgrade lab to L" + (labLevel + 1).ToString() + " ($" + (6000 * labLevel).ToString() + ")");
            }

            if (hasLab)
            {
                int total = LabTotal();
                int free = Bus.IdleCrew != null ? Bus.IdleCrew.Invoke() : 0;
                // Rows with id -1 are informational, and confirming one reaches Act's default
                // branch and closes the menu. The remaining seconds are clamped at zero.
                if (fetchTag != null) menu.Add(-1, "Your man is on his way back from the lab with the drugs (" + Math.Max(0, (fetchAt - Environment.TickCount) / 1000).ToString() + " s)");
                else if (total <= 0) menu.Add(-1, "The lab has nothing to fetch yet");
                else if (free <= 0) menu.Add(-1, "To fetch the lab's drugs you need an IDLE crew member (nobody is free)");
                else menu.Add(31, "SEND MY CREW to fetch the lab's drugs (" + total.ToString() + " units, ~" + (JobRules.FetchMs(Ui.Dist2D(pl.Position, labPos)) / 1000).ToString() + " s, he keeps 10%, 10% risk)");
            }

            // Offered everywhere. The marking itself is done by whatever handler is registered on
            // Bus.MarkSafehouse.
            menu.Add(40, "Mark THIS place as a safehouse (a spare duffel bag waits here at every start)");
            if (menu.Rows.Count == 0) menu.Add(0, "Nothing available here");
            // Keeps the selection inside the rebuilt row list after rows disappear.
            if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
        }

        void FetchArrives()
        {
            // fetchTag is cleared first, so Build and Act see no pending fetch from here on.
            string tag = fetchTag;
            fetchTag = null;

            // Takes the whole current lab stock, including units cooked during the trip, not just
            // the amount present at dispatch.
            for (int i = 0; i < 6; i++) { fetchLoad[i] = labStock[i]; labStock[i] = 0; }

            // 90% of runs succeed. The outcome is reported to Bus.CrewReturn along with the tag.
            bool get = rng.Next(100) < 90;
            if (Bus.CrewReturn != null) Bus.CrewReturn(tag, get);

            int total = Sum(fetchLoad);
            if (!get)
            {
                Array.Clear(fetchLoad, 0, 6);
                Phone.Send("LAB", "YOUR MAN WAS STOPPED ON THE WAY BACK FROM THE LAB. THE LOAD (" + total.ToString() + " UNITS) IS LOST.");
                return;
            }

            int inStash = 0, inBag = 0, toLab = 0;
            for (int i = 0; i < 6; i++)
            {
                // JobRules.FetchDelivered gives the units that arrive from the carried amount.
                // fetchLoad is zeroed per drug either way.
                int got = JobRules.FetchDelivered(fetchLoad[i]);
                fetchLoad[i] = 0;
                if (got <= 0) continue;
                // With a safehouse everything goes to the stash without a limit. Otherwise it goes
                // to the bag, and whatever Bus.PutInBag did not accept returns to the lab.
                if (hasHouse) { houseDrugs[i] += got; inStash += got; }
                else
                {
                    int inThis = Bus.PutInBag(i, got);
                    inBag += inThis; toLab += got - inThis;
                    labStock[i] = Math.Min(LabCap, labStock[i] + (got - inThis));  // don't put back more than the lab's cap
                }
            }
            // Reports the stash count if anything went to the stash, otherwise the bag count.
            Phone.Send("LAB", "YOUR MAN IS BACK FROM THE LAB: " + (inStash > 0 ? inStash.ToString() + " UNITS ARE IN THE SAFEHOUSE STASH (K > TAKE STASHED DRUGS)." : inBag.ToString() + " UNITS ARE IN YOUR BAG.") + (toLab > 0 ? " " + toLab.ToString() + " DID NOT FIT AND WENT BACK TO THE LAB." : "") + " HE KEPT 10%.");
            Save();
        }

        static int Sum(int[] a) { int s = 0; for (int i = 0; i < a.Length; i++) s += a[i]; return s; }

        // Moves what fits from a stock into the bag (only when intoBag is set).
        // Returns how many units left the source.
        int Move(int[] from, bool intoBag)
        {
            // With intoBag false nothing moves and 0 is returned. Both callers pass true.
            int moved = 0;
            for (int i = 0; i < 6; i++)
            {
                if (intoBag) { int got = Bus.PutInBag(i, from[i]); from[i] -= got; moved += got; }
            }
            return moved;
        }

        void Act(int id)
        {
            Ped pl = Player.Character;
            switch (id)
            {
                case 31:
                    // Only one fetch may be in flight. It is identified by a tag built from the
                    // tick count.
                    if (!hasLab || fetchTag != null) return;
                    int avail = LabTotal();
                    if (avail <= 0) { Ui.Msg("The lab has nothing to fetch yet."); return; }
                    string tag = "lab" + Environment.TickCount.ToString();
                    // Asks Bus.CrewSend for one member under the tag. With no handler, or a result
                    // of zero or less, it aborts before any state changes.
                    if (Bus.CrewSend == null || Bus.CrewSend.Invoke(1, tag) <= 0) { Ui.Msg("Nobody of your crew is free."); return; }
                    fetchTag = tag;
                    // The trip length comes from JobRules.FetchMs of the current 2D distance to
                    // the lab.
                    fetchAt = Environment.TickCount + JobRules.FetchMs(Ui.Dist2D(pl.Position, labPos));
                    Ui.Msg("One of your men goes to the lab. He is back in about " + ((fetchAt - Environment.TickCount) / 1000).ToString() + " seconds.");
                    Save(); break;
                case 40:
                    CloseMenu();
                    // Returns instead of breaking, so the closed menu is not rebuilt.
                    if (Bus.MarkSafehouse != null) Bus.MarkSafehouse();
                    return;
                case 1:
                    // Each purchase first checks Player.Money, then charges through
                    // Bus.SpendBlack.
                    if (Player.Money < HouseCost) { Ui.Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, HouseCost);
                    hasHouse = true; housePos = pl.Position; Save();
                    Ui.Msg("Safehouse established."); break;
                case 2:
                    if (Player.Money < LabCost) { Ui.Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, LabCost);
                    // A new lab restarts at level 1 with empty stock. labDrug and labProg carry
                    // over.
                    hasLab = true; labPos = pl.Position; labLevel = 1;
                    Array.Clear(labStock, 0, 6); Save();
                    Ui.Msg("Drug lab is up. Pick what it cooks."); break;
                case 10:
                    // Failures setting health or armor are ignored, and the message still shows.
                    try { pl.Health = 100; pl.Armor = 100; } catch { }
                    Ui.Msg("You rested up."); break;
                case 11:
                    if (Player.WantedLevel > 0) { Ui.Msg("Wait until the heat is off."); return; }
                    if (Player.Money < 500) { Ui.Msg("Not enough money."); return; }
                    Bus.SpendBlack(Player, 500);
                    if (Bus.ForgetLook != null) Bus.ForgetLook();
                    Ui.Msg("You laid low. The police no longer know your look or car."); break;
                case 16: case 17: case 18:
                {
                    int hours = (id == 16) ? 2 : (id == 17) ? 4 : 8;

                    // Not during a mission or a raid.
                    if (Director.Paused) { Ui.Msg("Not during a mission."); return; }
                    if (Bus.RaidActiveNow != null && Bus.RaidActiveNow()) { Ui.Msg("You cannot lay low in the middle of a raid."); return; }

                    // Move the clock forward by the hours laid low.
                    TimeSpan t = TimeSpan.Zero;
                    try { t = World.CurrentDayTime; } catch { }
                    // Adds the hours to the minute of day and wraps at 1440. For example, 22:30
                    // (1350) plus 4 hours gives 1590 % 1440 = 150, which is 02:30. If reading the
                    // time failed, t stays zero and the count starts from midnight.
                    int mins = ((int)t.TotalMinutes + hours * 60) % 1440;
                    try { Function.Call("SET_TIME_OF_DAY", mins / 60, mins % 60); }
                    catch { Ui.Msg("The clock could not be moved."); return; }

                    // Raids.TickClock is called right after the clock jump and before Raids.LayLow
                    // returns the amount of heat cooled.
                    Raids.TickClock();

                    float cooled = Raids.LayLow(hours);

                    // Health is refilled, and armor is raised to at least 50 but never lowered.
                    try { pl.Health = 100; pl.Armor = Math.Max(pl.Armor, 50); } catch { }
                    if (Bus.ResetPolice != null) Bus.ResetPolice();
                    if (Bus.TimeSkip != null) Bus.TimeSkip(hours);

                    Director.Grace(60000);

                    Phone.Send("SAFEHOUSE", "YOU LAID LOW FOR " + hours.ToString() + " HOURS. THE HEAT COOLED BY " + ((int)cooled).ToString() + " POINTS" + (cooled < 1f ? " (NOTHING LEFT TO COOL TODAY OR NO HEAT)" : "") + ". YOUR TURF INCOME KEPT RUNNING. THE WORLD DID NOT STAND STILL - WATCH YOUR BACK.");
                    CloseMenu();
                    break;

                }
                case 12:
                    if (Player.Money < 1000) { Ui.Msg("Not enough money."); return; }
                    // Each confirm moves exactly $1000.
                    Bus.SpendBlack(Player, 1000); houseCash += 1000; Save(); break;
                case 13:
                    if (houseCash < 1000) { Ui.Msg("Not enough stashed."); return; }
                    houseCash -= 1000; Player.Money += 1000; Save(); break;
                case 14:
                    int put = 0;
                    // Empties every bag slot into the stash. The amount counted is what
                    // Bus.TakeFromBag returns.
                    for (int i = 0; i < 6; i++) { int got = Bus.TakeFromBag(i, Bus.BagOf(i)); houseDrugs[i] += got; put += got; }
                    Ui.Msg(put > 0 ? "Stashed " + put.ToString() + " units." : "Nothing to stash (no bag or bag empty)."); Save(); break;
                case 15:
                    int take = Move(houseDrugs, true);
                    Ui.Msg(take > 0 ? "Took " + take.ToString() + " units." : "Nothing moved (no bag, bag full, or stash empty)."); Save(); break;
                case 20:
                    int grab = Move(labStock, true);
                    Ui.Msg(grab > 0 ? "Collected " + grab.ToString() + " units." : "Nothing moved (no bag, bag full, or lab empty)."); Save(); break;
                case 21: case 22: case 23: case 24: case 25: case 26:
                    Anim.Stash(Player.Character);
                    // Switching drugs leaves stock of the other drugs in place. Only new units go
                    // to the new index.
                    labDrug = id - 21; Save();
                    Ui.Msg("Lab now cooks " + Cfg.DrugName[labDrug] + "."); break;
                case 30:
                {
                    int cost = 6000 * labLevel;
                    // Rechecks level and money at confirm time rather than relying on the row
                    // being offered.
                    if (labLevel >= LabMaxLevel || Player.Money < cost) { Ui.Msg("Can't upgrade (money or max level)."); return; }
                    Bus.SpendBlack(Player, cost);
                    labLevel++; Save();
                    Ui.Msg("Lab upgraded to level " + labLevel.ToString() + "."); break;
                }
                // Ids -1, 0 and any unhandled id close the menu without rebuilding.
                default:
                    CloseMenu();
                    return;
            }
            // Every action that breaks out of the switch rebuilds the rows, refreshing cash, stock
            // and availability.
            Build();
        }

        void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                if (Ui.Owner == "base")
                {
                    // While this menu owns the UI, keys go to MenuState and K closes it. The early
                    // return stops K from also reopening it.
                    MenuAct a = menu.Key(k);
                    if (a == MenuAct.Confirm) Act(menu.SelectedId);
                    else if (a == MenuAct.Close || k == KeyMenu) CloseMenu();
                    return;
                }
                if (k == KeyMenu) OpenMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Base");
            try
            {
                if (hasLab)
                {
                    List<string> l = new List<string>();
                    // The status line is drawn whenever a lab exists, even with the menu closed.
                    l.Add("LAB L" + labLevel.ToString() + ": " + LabTotal().ToString() + "/" + LabCap.ToString() + " " + Cfg.DrugName[labDrug] + "  (K menu)");
                    Ui.Left(e, 20, l);
                }
                if (Ui.Owner == "base") menu.Draw(e);
            }
            catch { }
        }

        /// <summary>
        /// Only identical consecutive messages are dropped, so alternating errors are each logged.
        /// </summary>
        void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Base.log", s); }

        // ---- persistence (GTA4Base.sav) ----
        static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Base.sav"); } }

        /// <summary>
        /// J and Fill turn a stock array into comma-separated integers and back. Fill stops at the
        /// shorter of the array and the list, leaving extra slots untouched.
        /// </summary>
        static string J(int[] a) { string[] s = new string[a.Length]; for (int i = 0; i < a.Length; i++) s[i] = a[i].ToString(); return string.Join(",", s); }
        static void Fill(int[] a, string s) { string[] p = s.Split(','); for (int i = 0; i < a.Length && i < p.Length; i++) a[i] = int.Parse(p[i]); }

        void Save()
        {
            try
            {
                StringBuilder b = new StringBuilder();
                // The house line carries the position and the stash. The separate stash line is
                // always written after it, so stash contents persist even without a house.
                if (hasHouse) b.AppendLine("house=" + Ui.F(housePos.X) + ";" + Ui.F(housePos.Y) + ";" + Ui.F(housePos.Z) + ";" + houseCash.ToString() + ";" + J(houseDrugs));
                b.AppendLine("stash=" + houseCash.ToString() + ";" + J(houseDrugs));
                if (hasLab) b.AppendLine("lab=" + Ui.F(labPos.X) + ";" + Ui.F(labPos.Y) + ";" + Ui.F(labPos.Z) + ";" + labLevel.ToString() + ";" + labDrug.ToString() + ";" + J(labStock));
                File.WriteAllText(SavePath, b.ToString());
            }
            catch (Exception ex) { LogOnce("Save: " + ex.Message); }
        }

        void Load()
        {
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('='); if (eq < 0) continue;
                    string key = line.Substring(0, eq); string[] f = line.Substring(eq + 1).Split(';');
                    // Lines are applied in file order, so the stash line following the house line
                    // overrides its cash and drugs. A malformed field throws and stops the
                    // remaining lines, which keep their current values.
                    if (key == "house") { housePos = new Vector3(Ui.P(f[0]), Ui.P(f[1]), Ui.P(f[2])); houseCash = int.Parse(f[3]); Fill(houseDrugs, f[4]); hasHouse = true; }
                    else if (key == "stash") { houseCash = int.Parse(f[0]); Fill(houseDrugs, f[1]); }
                    else if (key == "lab") { labPos = new Vector3(Ui.P(f[0]), Ui.P(f[1]), Ui.P(f[2])); labLevel = Math.Max(1, Math.Min(4, int.Parse(f[3]))); labDrug = Math.Max(0, Math.Min(5, int.Parse(f[4]))); Fill(labStock, f[5]); hasLab = true; }
                }
            }
            catch (Exception ex) { LogOnce("Load: " + ex.Message); }
        }
    }
}
