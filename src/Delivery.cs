/*
 * Runs a phone-driven underworld menu, opened with F10 or by dialling a number, that lets the
 * player launder dirty cash, order drugs to the car trunk, bribe the chief or a judge, and reach
 * gang deals and actions from other scripts through Bus delegates. Menu choices become timed
 * entries (washes, drops, a waiting launderer) that the one-second tick resolves once their
 * TickCount deadline passes. The menu is shown only while Ui.Owner is "delivery": OpenMenu claims
 * it, CloseMenu releases it, and each tick rebuilds the rows so the figures stay current. The
 * dirty-cash total is read back at construction and written to a text file when it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    public class Delivery : Script
    {
        /// <summary>
        /// Only the digits of the dialled number are compared, and they only need to end with this
        /// sequence, so prefixes and separators are ignored.
        /// </summary>
        private const string PhoneDigits = "5550142";
        private const int IntelCost = 500;
        private const Keys KeyMenu = Keys.F10;

        /// <summary>
        /// One line of the form "dirty=N" in the game's install folder; the constructor reads it
        /// and the tick writes it.
        /// </summary>
        private static string SavePath { get { return Path.Combine(Game.InstallFolder, "GTA4Money.txt"); } }

        private readonly Random rng = new Random();
        /// <summary>
        /// Holds the rows, title and selection; Rebuild clears and refills it, and Sel is reset to
        /// 0 whenever the page changes.
        /// </summary>
        private readonly MenuState menu = new MenuState { Skin = 1 };

        /// <summary>
        /// A paid drug order waiting to arrive: At is the Environment.TickCount deadline, Price is
        /// kept so half can be refunded.
        /// </summary>
        private sealed class Drop { public int Drug; public int Qty; public int Price, At; }
        /// <summary>
        /// A batch in the wash: Net is what comes back clean once TickCount reaches At.
        /// </summary>
        private sealed class Wash { public int Net, At; }
        private readonly List<Drop> drops = new List<Drop>();
        private readonly List<Wash> washes = new List<Wash>();

        /// <summary>
        /// TickCount before which a new drug order is refused; Order sets it 120 s ahead.
        /// </summary>
        private int nextOrder;
        /// <summary>
        /// Save throttle: the dirty total is written at most once every 10 s.
        /// </summary>
        private int nextSave;
        /// <summary>
        /// Starts at -1 so the first save check differs from any loaded total, which the
        /// constructor clamps to zero or more.
        /// </summary>
        private int lastSavedDirty = -1;
        /// <summary>
        /// Dead state from the last tick, so the menu is closed once on the tick the player dies
        /// rather than every tick.
        /// </summary>
        private bool wasDead;
        /// <summary>
        /// Last logged message; LogOnce skips an identical repeat.
        /// </summary>
        private string lastErr;
        // the "Make a deal" page (rebuilt from the gang list on every tick)
        private bool dealPage;

        // ----- launderers who come to you -----
        private Ped launderer;
        /// <summary>
        /// Yellow route blip on the launderer; DropLaunderer removes it.
        /// </summary>
        private Blip launderBlip;
        /// <summary>
        /// TickCount deadline, 8 minutes after the spawn, after which the tick sends the launderer
        /// away.
        /// </summary>
        private int launderUntil;

        /// <summary>
        /// Restores the dirty total, publishes three Bus delegates so other scripts can call into
        /// the chief bribe and drug orders, then hooks the handlers.
        /// </summary>
        public Delivery()
        {
            Boot.Enter("Delivery");
            // The "dirty=" prefix is stripped and the rest parsed; a missing file, empty file or
            // bad number leaves Bus.Dirty as it was because the catch swallows the error.
            try { if (File.Exists(SavePath)) { string[] v = File.ReadAllLines(SavePath); if (v.Length > 0) Bus.Dirty = Math.Max(0, int.Parse(v[0].Replace("dirty=", ""))); } }
            catch { }
            Bus.ChiefBribe = BribeChiefFromKey;
            Bus.DrugOrderRows = DrugRows;
            Bus.DrugOrder = Order;
            // The tick runs about once a second, so every deadline below resolves to within a
            // second.
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            PhoneNumberDialed += OnPhone;
            Boot.Done("Delivery");
        }

        // ============================================================
        // PHONE NUMBER
        // ============================================================

        private void OnPhone(object sender, PhoneDialEventArgs e)
        {
            // Errors in the handler are logged, not thrown, so a bad dial cannot break the script.
            try
            {
                var digits = new System.Text.StringBuilder();
                string s = e.PhoneNumber;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (char.IsDigit(c)) digits.Append(c);
                }
                // For example any dialled string whose digits end in the PhoneDigits sequence
                // opens the menu; OpenMenu still refuses if another owner holds the UI.
                if (digits.ToString().EndsWith(PhoneDigits))
                    OpenMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // ============================================================
        // THE MENU
        // ============================================================

        private int UnitPrice(int d)
        {
            // Uses the market price from another script when it is hooked up, otherwise the base
            // table price for drug d.
            int m = Bus.MarketPrice != null ? Bus.MarketPrice(d) : Cfg.DrugBase[d];
            // The gang bonus cuts the price by at most 30%, and the result is never below $1; a
            // market price of 100 with a 0.1 bonus gives 90.
            return Math.Max(1, (int)(m * (1f - Math.Min(0.30f, Gangs.Bonus(6)))));
        }

        private bool HasCar()
        {
            // Drug orders and drops both need this vehicle to exist and pass Compat.Ok.
            return Ui.ProtectedVehicle != null && Compat.Ok(Ui.ProtectedVehicle);
        }

        private void OpenMenu()
        {
            // Another owner already holds the UI, so the menu does not open over it.
            if (Ui.Owner != null) return;
            Ped player = Player.Character;
            if (!Compat.Ok(player) || Compat.Dead(player)) return;
            Ui.Owner = "delivery";
            menu.Sel = 0;
            Rebuild(player);
        }

        /// <summary>
        /// Lists one row per gang with id 200 plus the gang index; OnKeyDown maps those ids back to
        /// gangs.
        /// </summary>
        private void BuildDealPage()
        {
            menu.Title = "MAKE A DEAL WITH A GANG   (dealing rep " + ((int)Rep.Get("dealing")) + ")";
            for (int g = 0; g < Gangs.All.Length; g++)
            {
                float fav = Rep.Favor(g);
                // Gangs under 20 favour are still listed and selectable, only labelled; any
                // refusal comes from Bus.RequestDeal.
                menu.Add(200 + g, Gangs.All[g].Name + "  -  favour " + ((int)fav) + " (" + JobRules.FavourLabel(fav) + ")" + (fav < 20f ? "  - will not talk to you" : ""));
            }
            // Id 199 returns to the main page; the -1 row is text only and is never dispatched.
            menu.Add(199, "Back");
            menu.Add(-1, "A deal: they buy from your bag at 30% over the market, or sell to you 35% under it. Yellow blip, GPS, 12 minutes. You can ask again every 5 minutes.");
        }

        /// <summary>
        /// Called each tick while the menu is open, so cash, heat and prices shown are always
        /// current.
        /// </summary>
        private void Rebuild(Ped pl)
        {
            menu.Clear();
            if (dealPage) { BuildDealPage(); return; }
            // The dirty amount shown is capped at the money actually held, and clean money is the
            // rest, so both never add up to more than Player.Money.
            int cash = Math.Min(Bus.Dirty, Player.Money);
            menu.Title = "PHONE  Dirty cash $" + cash + "   Clean money $" + (Player.Money - cash);
            // Within 40 of a bar or club the launder row offers the batch here; elsewhere it only
            // explains where to go.
            bool venue = MapBlips.NearVenue(pl.Position, 40f);

            // rows added by other mods
            if (Bus.SummonRows != null)
            {
                // Rows from other scripts get id 160 plus their key, and a negative key stays a -1
                // text row; OnKeyDown passes 161 to 163 back as 1 to 3.
                foreach (var r in Bus.SummonRows())
                    menu.Add(r.Key < 0 ? -1 : 160 + r.Key, r.Value);
            }

            // The cut shown uses the same formula as DoLaunder: with a gang bonus of 0.2 it is
            // 0.25 - 0.08 = 17%, and it never drops below 8%.
            if (Bus.Dirty > 0 && Player.Money > 0)
                menu.Add(100, venue
                    ? "Launder $" + Math.Min(Math.Min(Bus.Dirty, Player.Money), 50000)
                      + " here (cut ~" + (int)Math.Round(Math.Max(0.08f, 0.25f - Gangs.Bonus(7) * 0.4f) * 100f)
                      + "%, 90 s)"
                    : "Launder dirty money here (go to a bar or club first, or find a launderer)");
            if (Bus.Dirty > 0 && Player.Money > 0)
                menu.Add(118, "Find a launderer (a shady contact waits for you; press E at him to hand over up to $" + 50000
                          + " of dirty cash)");
            // The warning delegate is called twice here, once to test for null and once for the
            // text.
            if (Bus.RaidWarnInfo != null && Bus.RaidWarnInfo() != null)
                menu.Add(151, Bus.RaidWarnInfo());
            menu.Add(150, "Make a deal with a gang: pick one of the gangs and see how they feel about you");
            menu.Add(101, "Buy police intel ($" + IntelCost + ")");
            int island = BribeIsland(pl);
            // Three chief rows by state: at the chief pay now (103), meeting arranged but not done
            // show where he waits (107), else arrange one (108).
            if (Meeting.NearChief(pl))
                menu.Add(103, "BRIBE the police chief now (clean money): heat -" + 20 + "% everywhere ($" + Raids.ChiefCost(Meeting.Island) + ")");
            else if (Meeting.Active && !Meeting.Done)
                menu.Add(107, "The chief waits at the green circle ($" + Raids.ChiefCost(Meeting.Island) + ")");
            else
                menu.Add(108, "Police chief: meet him, heat -" + 20 + "% everywhere, 1 game day ($" + Raids.ChiefCost(island) + ")");
            // Costs and judge state come from Raids, so the labels follow whatever Raids reports
            // when the menu is rebuilt.
            menu.Add(104, (Raids.JudgeActive ? "Extend your judge" : "Bribe a judge")
                          + ": heat -" + 40 + "% everywhere, raids need +50%, busts thrown out ($" + Raids.JudgeCost() + ")");
            menu.Add(105, "Task force heat report (pager)");
            menu.Add(113, "Mark all islands open (if you unlocked the map with a trainer)");
            menu.Add(-1, "Moved: personal vehicle, garage, bring my car = Y   store = F6   safehouse = K   chop shop = N   gang, backup, snipers, butchers = B   crew screen = F9   drugs to the trunk = Y (next to your car)   turf income = J");
            menu.Add(111, "Empire report now (pager)");
            menu.Add(112, "What changed in this version (pager)");
            // Shown only when a tutorial script has hooked Bus.OpenTutorial.
            if (Bus.OpenTutorial != null) menu.Add(114, "Tutorial: how every system, menu and the economy works (" + Keybinds.Name(Keybinds.Get("help")) + ")");
            menu.Add(109, "Traffic and crowds: " + TrafficState.Label() + "  (press to change)");
        }

        /// <summary>
        /// Builds drug order rows for another script's menu: id d*2 is 10 units and d*2+1 is 25
        /// units of drug d, the same coding Order decodes.
        /// </summary>
        private List<KeyValuePair<int, string>> DrugRows()
        {
            var r = new List<KeyValuePair<int, string>>();
            if (!HasCar())
            { r.Add(new KeyValuePair<int, string>(-1, "(drug deliveries need your personal car)")); return r; }
            for (int d = 0; d < 6; d++)
            {
                // Delivery adds 15% to the unit price and the total is truncated: a unit price of
                // 20 for 10 units is about $230.
                r.Add(new KeyValuePair<int, string>(d * 2, Cfg.DrugName[d] + " x10 delivered to my trunk  $" + (int)(UnitPrice(d) * 10 * 1.15f)));
                r.Add(new KeyValuePair<int, string>(d * 2 + 1, Cfg.DrugName[d] + " x25 delivered to my trunk  $" + (int)(UnitPrice(d) * 25 * 1.15f)));
            }
            return r;
        }

        /// <summary>
        /// Releases the UI only if this script holds it, so closing never clears another script's
        /// ownership.
        /// </summary>
        private void CloseMenu()
        {
            dealPage = false;
            if (Ui.Owner == "delivery") Ui.Owner = null;
            menu.Clear();
        }

        /// <summary>
        /// Reached through Bus.DrugOrder; checks the car, the cooldown, the drug index and the
        /// money in that order before charging.
        /// </summary>
        private void Order(int id)
        {
            if (!HasCar()) { Ui.Msg("Deliveries need your personal car - the runner drops the order in its trunk."); return; }
            int now = Environment.TickCount;
            if (now < nextOrder) { Ui.Msg("The dealer is busy. Try again in a minute."); return; }
            int d = id / 2;
            // Id 7 gives d = 3 and qty 25; id 6 gives d = 3 and qty 10.
            int qty = id % 2 == 0 ? 10 : 25;
            if (d < 0 || d > 5) return;
            int price = (int)(UnitPrice(d) * qty * 1.15f);
            if (Player.Money < price) { Ui.Msg("Not enough money ($" + price + ")."); return; }
            // Paid with dirty money before the drop is queued, so the cost is gone even if the
            // runner is caught later.
            Bus.SpendBlack(Player, price);
            // Arrives 60 to 90 s later; the dealer then stays busy for 120 s from now, so a second
            // order always waits for the first to land.
            drops.Add(new Drop { Drug = d, Qty = qty, Price = price, At = now + rng.Next(60000, 90000) });
            nextOrder = now + 120000;
            Phone.Send("DELIVERY", qty + "x " + Cfg.DrugName[d] + " ordered. A runner will drop it in your trunk in about a minute.");
            CloseMenu();
        }

        // ============================================================
        // TASK FORCE ACTIONS
        // ============================================================

        private static int BribeIsland(Ped pl)
        {
            // If the borough lookup throws or gives 0 or less, the current area's island is used,
            // and the result is clamped to 1 through 4.
            int i = 0;
            try { i = Boroughs.Island(pl.Position); } catch { }
            if (i <= 0) i = Areas.CurrentIsland;
            return Math.Max(1, Math.Min(4, i));
        }

        /// <summary>
        /// Only posts a request to the meeting script; paying happens later in BribeChief when the
        /// player reaches the chief.
        /// </summary>
        private void ArrangeMeeting()
        {
            int island = BribeIsland(Player.Character);
            if (!Meeting.ScriptLoaded) { Ui.Msg("Chief meetings are not installed (ChiefMeeting.cs is missing)."); return; }
            Meeting.RequestIsland = island;
            Meeting.Request = true;
            CloseMenu();
        }

        private void BribeChiefFromKey() { BribeChief(); }

        /// <summary>
        /// Gate order: near the chief, no wanted level, at least 1 heat, enough clean money;
        /// nothing is charged unless all four pass.
        /// </summary>
        private void BribeChief()
        {
            Ped pl = Player.Character;
            if (!Meeting.NearChief(pl)) { Ui.Msg("Walk up to the chief inside the green circle first."); return; }
            if (Player.WantedLevel > 0) { Ui.Msg("The chief won't talk to anybody with the police on their tail. Lose the cops first."); return; }
            int island = Meeting.Island;
            if (Raids.TotalHeat() < 1f) { Ui.Msg("There is no heat anywhere - nothing to bury."); return; }
            int cost = Raids.ChiefCost(island);
            if (Bus.Clean(Player) < cost)
            { Ui.Msg("Bribes are paid with CLEAN (laundered) money only. You have $" + Bus.Clean(Player) + " clean (of $" + Player.Money + "); it costs $" + cost + ". Launder your dirty money first (F10)."); return; }
            // Money is taken first, then reputation, heat and the timer change, and Raids.Save
            // stores the new state.
            Bus.SpendClean(Player, cost);
            Rep.StyleAddCapped("bribe", 6f, 12f, 2880000, "bribed the chief");
            Raids.ReduceAll(0.2f);
            // The chief's island is set to a duration of 1440 game minutes, which is one game day.
            // The judge below gets 2880, which is two.
            Raids.ChiefUntil[island] = Raids.GameMinutes + 1440;
            Meeting.Bribed = true;
            Raids.Save();
            Phone.Send("TASK FORCE", "THE " + Boroughs.IslandLabel[island].ToUpper() + " CHIEF IS ON YOUR PAYROLL FOR A GAME DAY. $" + cost
                       + " PAID. 20% OF THE HEAT THERE IS GONE, RAIDS NEED 25% MORE, HEAT GROWS 25% SLOWER. " + Raids.Report());
            CloseMenu();
        }

        private void BribeJudge()
        {
            // Unlike the chief there is no location or wanted check, only heat and clean money.
            if (Raids.TotalHeat() < 1f) { Ui.Msg("There is no heat to bury."); return; }
            int cost = Raids.JudgeCost();
            if (Bus.Clean(Player) < cost)
            { Ui.Msg("Bribes are paid with CLEAN (laundered) money only. You have $" + Bus.Clean(Player) + " clean (of $" + Player.Money + "); it costs $" + cost + ". Launder your dirty money first (F10)."); return; }
            Bus.SpendClean(Player, cost);
            Rep.StyleAddCapped("bribe", 4f, 12f, 2880000, "bribed the judge");
            // Sets the end time from now, so buying again while a judge is active restarts the two
            // game days rather than adding to them.
            Raids.JudgeUntil = Raids.GameMinutes + 2880;
            Raids.ReduceAll(0.4f);
            Raids.Save();
            Phone.Send("TASK FORCE", "A JUDGE IS ON YOUR PAYROLL FOR TWO GAME DAYS ($" + cost + "). 40% OF THE HEAT EVERYWHERE IS GONE. "
                       + "NO WARRANTS: RAIDS NEED 60 HEAT, NOT 40, AND IF YOU GET BUSTED YOU KEEP YOUR GEAR.");
            CloseMenu();
        }

        // ============================================================
        // LAUNDERERS WHO COME TO YOU
        // ============================================================

        private void FindLaunderer()
        {
            // Spawns one launderer at a time on a pavement 80 to 260 away; if one is still valid
            // the player is told the distance to him instead.
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            if (Bus.Dirty <= 0 || Player.Money <= 0) { Ui.Msg("You have no dirty money to wash."); return; }
            if (Compat.Ok(launderer)) { Ui.Msg("A launderer is already waiting (yellow blip, " + (int)Ui.Dist2D(pl.Position, launderer.Position) + " m)."); return; }

            // a spot on a pavement a fair walk away
            List<Vector3> spots = Util.PickSpots(pl.Position, rng, 1, 80f, 260f, true);
            if (spots.Count == 0) { Ui.Msg("Nobody is willing to meet right now. Try again in a moment."); return; }
            Vector3 at = Compat.Pavement(spots[0]);

            string[] skins = new[] { "M_Y_SHADY_02", "M_Y_DODGY_01", "M_Y_DOWNTOWN_01" };
            // One of three models; a failed spawn gives the same message as finding no spot, and
            // nothing changes.
            Ped p = Compat.Spawn(skins, at, rng);
            if (p == null) { Ui.Msg("Nobody is willing to meet right now. Try again in a moment."); return; }
            Compat.Stand(p);
            // The ped is registered with Bus while he waits and removed again in DropLaunderer.
            Bus.AddSpecial(p);
            launderer = p;
            launderUntil = Environment.TickCount + 8 * 60 * 1000;
            // Blip errors are ignored so a failed blip does not undo the spawn.
            try { launderBlip = p.AttachBlip(); launderBlip.Color = BlipColor.Yellow; launderBlip.Scale = 1.3f; launderBlip.RouteActive = true; Util.NameBlip(launderBlip, "Launderer"); }
            catch { }
            Phone.Send("LAUNDER", "A MAN WHO WASHES MONEY WAITS " + (int)Ui.Dist2D(pl.Position, at) + " M AWAY (YELLOW BLIP, GPS ON). FACE HIM AND PRESS E. 8 MINUTES.");
            CloseMenu();
        }

        /// <summary>
        /// Safe to call when no launderer exists; the blip is dropped and the field cleared in
        /// every case.
        /// </summary>
        private void DropLaunderer()
        {
            Util.DropBlip(ref launderBlip);
            if (Compat.Ok(launderer))
            {
                Bus.RemoveSpecial(launderer);
                // The ped is set to wander and released to the game rather than deleted.
                try { Compat.Wander(launderer); launderer.NoLongerNeeded(); } catch { }
            }
            launderer = null;
        }

        /// <summary>
        /// Needs the player within 3.5 of the launderer and passing the facing check with 70; then
        /// he takes one batch and leaves.
        /// </summary>
        private void LaunderFromKey()
        {
            Ped pl = Player.Character;
            if (Compat.Ok(pl) && Ui.Owner == null && Compat.Ok(launderer))
            {
                if (Ui.Dist(pl.Position, launderer.Position) > 3.5f || !Util.Facing(pl, launderer.Position, 70f)) return;
                Anim.Deal(pl, false);
                DoLaunder();
                DropLaunderer();
            }
        }

        // ============================================================
        // LAUNDERING
        // ============================================================

        private void Launder()
        {
            Ped pl = Player.Character;
            // The menu route works only near a venue; elsewhere the player is pointed at the
            // launderer row.
            if (!MapBlips.NearVenue(pl.Position, 40f)) { Ui.Msg("Walk up to a launderer instead: F10 > Find a launderer."); return; }
            DoLaunder();
        }

        /// <summary>
        /// Shared by the venue and the launderer: takes one batch and queues its clean return for
        /// 90 s later.
        /// </summary>
        private void DoLaunder()
        {
            Ped pl = Player.Character;
            // At most $50000 per batch, and never more than the money held, even if the dirty
            // total is higher.
            int batch = Math.Min(Math.Min(Bus.Dirty, Player.Money), 50000);
            if (batch <= 0) { Ui.Msg("You have no dirty money."); return; }
            float rate = Math.Max(0.08f, 0.25f - Gangs.Bonus(7) * 0.4f);
            // A $10000 batch with a 17% cut keeps (int)1700 and returns $8300.
            int net = batch - (int)(batch * rate);
            // The whole batch leaves money and the dirty total now; only the net comes back, and
            // only if no raid hits on arrival.
            Player.Money -= batch;
            Bus.Dirty = Math.Max(0, Bus.Dirty - batch);
            int at = Environment.TickCount + 90000;
            washes.Add(new Wash { Net = net, At = at });
            Phone.Send("LAUNDER", "$" + batch + " handed over. $" + net + " comes back clean in about 90 seconds.");
            CloseMenu();
        }

        // ============================================================
        // TICK
        // ============================================================

        private void OnTick(object sender, EventArgs e)
        {
            // Order each tick: death check, dirty clamp, launderer timeout, washes, drops, menu
            // rebuild, then the save.
            Crumb.Set("T:Delivery");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                // Closes the menu once, on the tick the player dies.
                if (dead && !wasDead) CloseMenu();
                wasDead = dead;
                int now = Environment.TickCount;

                // Keeps the dirty total within the money held, since spending elsewhere may lower
                // money without lowering the dirty count.
                if (Bus.Dirty > Player.Money) Bus.Dirty = Math.Max(0, Player.Money);

                // a launderer walks off if you take too long or move too far away
                if (launderer != null && (!(now <= launderUntil && Compat.Ok(launderer) && !Compat.Dead(launderer))
                                          || Ui.Dist(pl.Position, launderer.Position) > 900f))
                    DropLaunderer();

                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = washes.Count - 1; i >= 0; i--)
                {
                    Wash w = washes[i];
                    if (now < w.At) continue;
                    washes.RemoveAt(i);
                    // Each finished wash has a 10% chance to be lost; otherwise the net is added
                    // as clean money, which does not raise the dirty total.
                    if (rng.NextDouble() < 0.10) Phone.Send("LAUNDER", "The club was raided. The money is gone.");
                    else { Player.Money += w.Net; Phone.Send("LAUNDER", "$" + w.Net + " clean money is in your pocket."); }
                }

                for (int i = drops.Count - 1; i >= 0; i--)
                {
                    Drop dr = drops[i];
                    if (now < dr.At) continue;
                    drops.RemoveAt(i);
                    // 8% of drops are lost; if the car is gone when the drop lands, half the price
                    // comes back by integer division, so $1035 gives $517.
                    if (rng.NextDouble() < 0.08) Phone.Send("DELIVERY", "Your runner was picked up by the police. The order is lost.");
                    else if (HasCar())
                    { Storage.Drugs[dr.Drug] += dr.Qty; LoadoutMgr.Save(); Phone.Send("DELIVERY", dr.Qty + "x " + Cfg.DrugName[dr.Drug] + " is in your trunk."); }
                    else { Player.Money += dr.Price / 2; Phone.Send("DELIVERY", "No car to drop it in. The dealer kept half: refund $" + (dr.Price / 2) + "."); }
                }

                if (Ui.Owner == "delivery") Rebuild(pl);

                // Writes only when 10 s have passed and the total changed, so an unchanged total
                // is never written again.
                if (now >= nextSave && Bus.Dirty != lastSavedDirty)
                {
                    nextSave = now + 10000;
                    lastSavedDirty = Bus.Dirty;
                    try { File.WriteAllText(SavePath, "dirty=" + Bus.Dirty); } catch { }
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // ============================================================
        // KEYS
        // ============================================================

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                // The key goes through Ui.Pad before any check, and every comparison below uses
                // the result.
                Keys raw = Ui.Pad(e.Key);
                // E launders only while no menu owns the UI, so E inside a menu never triggers it.
                if (raw == Keys.E && Ui.Owner == null) LaunderFromKey();

                if (Ui.Owner == "delivery")
                {
                    // Confirm dispatches on the selected row id; the ids match those added in
                    // Rebuild, BuildDealPage and the SummonRows mapping.
                    MenuAct act = menu.Key(raw);
                    if (act == MenuAct.Confirm)
                    {
                        int id = menu.SelectedId;
                        if (id == 100) { Launder(); }
                        else if (id == 101)
                        {
                            // Intel is paid with dirty money, and the menu stays open if the
                            // player cannot afford it.
                            if (Player.Money < IntelCost) Ui.Msg("Not enough money ($" + IntelCost + ").");
                            else { Bus.SpendBlack(Player, IntelCost); if (Bus.Intel != null) Bus.Intel(); CloseMenu(); }
                        }
                        else if (id == 103) BribeChief();
                        else if (id == 108) ArrangeMeeting();
                        else if (id == 106 || id == 107) { /* waiting - info only */ }
                        else if (id == 104) BribeJudge();
                        else if (id == 105) { CloseMenu(); Phone.Send("TASK FORCE", Raids.Report()); }
                        else if (id == 113) { Areas.OpenAll(); Ui.Msg("All islands are marked open."); }
                        else if (id >= 130 && id < 150) { CloseMenu(); if (Bus.GarageAct != null) Bus.GarageAct.Invoke(id); }
                        else if (id == 118) FindLaunderer();
                        else if (id == 151)
                        {
                            string w = Bus.RaidWarn != null ? Bus.RaidWarn.Invoke() : "Not now.";
                            // A returned string is an answer shown with the menu open; null means
                            // the action went ahead, so the menu closes.
                            if (w != null) Ui.Msg(w); else CloseMenu();
                        }
                        else if (id == 150) { dealPage = true; menu.Sel = 0; Rebuild(Player.Character); }
                        else if (id == 199) { dealPage = false; menu.Sel = 0; Rebuild(Player.Character); }
                        else if (id >= 200 && id < 200 + Gangs.All.Length)
                        {
                            string w = Bus.RequestDeal != null ? Bus.RequestDeal(id - 200) : "Deals are not available.";
                            // Same contract as the raid warning: a string is a refusal shown in
                            // place, null means the deal was arranged.
                            if (w != null) Ui.Msg(w);
                            else { dealPage = false; CloseMenu(); Ui.Msg("A deal with the " + Gangs.All[id - 200].Name + " is arranged: see the pager and the yellow blip."); }
                        }
                        else if (id == 119)
                        {
                            CloseMenu();
                            Ped mp = Player.Character;
                            if (Compat.Ok(mp)) Ui.Msg(StoreBook.Book.Add(mp.Position) ? "Marked as a store: it shows in the heist list (F6)." : "This place is already marked.");
                        }
                        else if (id == 117)
                        {
                            CloseMenu();
                            Ped mp = Player.Character;
                            if (Compat.Ok(mp)) Ui.Msg(ChopBook.Mark(mp.Position) ? "Marked as a chop shop (orange blip). Bring stolen cars here (N) or export cars (X)." : "This place is already marked.");
                        }
                        else if (id == 116) { CloseMenu(); if (Bus.MarkSafehouse != null) Bus.MarkSafehouse(); }
                        else if (id == 115) { CloseMenu(); if (Bus.CollectAllTurfs != null) Bus.CollectAllTurfs(); }
                        else if (id == 110) { CloseMenu(); if (Bus.BringCar != null) Bus.BringCar(); }
                        else if (id == 111) { CloseMenu(); if (Bus.EmpireNow != null) Bus.EmpireNow(); }
                        else if (id == 112) { CloseMenu(); if (Bus.ShowChangelog != null) Bus.ShowChangelog(); }
                        else if (id == 114) { CloseMenu(); if (Bus.OpenTutorial != null) Bus.OpenTutorial(); }
                        else if (id == 109) { TrafficState.Next(); Ui.Msg("Traffic: " + TrafficState.Label() + (TrafficState.Soft ? " - the extra cars and people use fewer different models." : TrafficState.Preset == 3 ? " - if the game stutters or textures vanish, pick a lower or a SOFT setting." : "")); }
                        else if (id >= 161 && id <= 163) { CloseMenu(); if (Bus.SummonCrew != null) Bus.SummonCrew(id - 160); }
                    }
                    else if (act == MenuAct.Close || raw == KeyMenu)
                    {
                        // Back or F10 on the deal page returns to the main page; on the main page
                        // they close the menu.
                        if (dealPage) { dealPage = false; menu.Sel = 0; Rebuild(Player.Character); }
                        else CloseMenu();
                    }
                }
                else
                {
                    // F10 with no owner opens the menu; if another owner holds the UI, OpenMenu
                    // returns without opening.
                    if (raw == KeyMenu) OpenMenu();
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // ============================================================
        // DRAWING
        // ============================================================

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Delivery");
            try
            {
                // Draws the menu while it is open; otherwise it shows the launderer prompt when he
                // is within 6 and no menu holds the UI.
                if (Ui.Owner == "delivery") menu.Draw(e);
                else if (Ui.Owner == null && Compat.Ok(launderer))
                {
                    Ped pl = Player.Character;
                    if (Compat.Ok(pl) && Ui.Dist(pl.Position, launderer.Position) < 6f)
                    {
                        // Same batch and cut formulas as DoLaunder, so the prompt matches what E
                        // will take.
                        int batch = Math.Min(Math.Min(Bus.Dirty, Player.Money), 50000);
                        int pct = (int)Math.Round(Math.Max(0.08f, 0.25f - Gangs.Bonus(7) * 0.4f) * 100f);
                        Ui.Hint(e, Ui.Dist(pl.Position, launderer.Position) <= 3.5f
                            ? "Press E - hand over $" + batch + " of dirty money (cut " + pct + "%, back clean in 90 s)"
                            : "Walk up to him and face him, then press E to launder");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Skips only a message equal to the last one, so two errors that alternate are both logged
        /// each time.
        /// </summary>
        private void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Delivery.log", s);
        }
    }
}
