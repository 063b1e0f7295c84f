/*
 * Runs one wholesale drug deal at a time with a gang, from offer text to meeting to outcome.
 * OnTick makes an automatic offer on a 12 to 20 minute first timer, and the phone "Call" path
 * reaches RequestDeal through Bus; both build the Deal in Offer. Run then spawns the boss and his
 * men once the player is near, springs a planned ambush, drops the gang's cash or goods when a
 * hostile boss dies, and ends the deal. OnKey and OnDraw show the E menu, whose choices in Choose
 * pay out, turn the meeting hostile or walk away. Drop is the single teardown and schedules the
 * next automatic offer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // Big deals: once the Dealing reputation is high and the player is clean,
    // a contact texts with a wholesale offer from one of the gangs - a whole
    // bag of product at a premium (selling) or at a discount (buying), met at
    // a place. At the meeting their boss talks it over in the open (the E
    // menu): take the honest deal, rip them off, or walk away. Some meetings
    // are ambushes from the start.
    public class BigDeals : Script
    {
        private sealed class Deal
        {
            /// <summary>
            /// Until is an Environment.TickCount deadline; Total is the whole price and UnitPrice
            /// the market price used to compute it.
            /// </summary>
            public int Gang, Drug, Units, Total, UnitPrice, Until;
            /// <summary>
            /// Spawned: boss and men created; Hostile: they are fighting the player; Ripped: the
            /// player started it; Resolved: walked away or done, which spares the stood-up penalty.
            /// </summary>
            public bool Sell, Ambush, Spawned, Hostile, Ripped, Resolved;
            public Vector3 Pos;
            public Ped Boss;
            public readonly List<Ped> Men = new List<Ped>();
            public Blip B;
            public bool LootDropped;
        }
        /// <summary>
        /// Null while no deal is running; both offer paths refuse to start another while it is set.
        /// </summary>
        private Deal deal;
        private int nextOffer;
        /// <summary>
        /// wasDead detects the moment of death so the deal is dropped once; started delays the
        /// first offer timer to the first live tick.
        /// </summary>
        private bool wasDead, started;
        private string lastErr;
        /// <summary>
        /// Cooldown deadline for the "Call" path only; automatic offers use nextOffer.
        /// </summary>
        private int nextRequest;
        private readonly Random rng = new Random();
        private readonly MenuState menu = new MenuState();

        public BigDeals()
        {
            // Publishes the "Call" entry point on Bus for other scripts.
            Bus.RequestDeal = RequestDeal;
            Boot.Enter("BigDeals");
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKey;
            PerFrameDrawing += OnDraw;
            Boot.Done("BigDeals");
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:BigDeals");
            try
            {
                Ped pl = Player.Character;
                bool dead = !Compat.Ok(pl) || Compat.Dead(pl);
                // Only on the change from alive to dead: the deal is abandoned without any
                // reputation penalty and the menu is closed.
                if (dead && !wasDead) { Drop(); CloseMenu(); }
                wasDead = dead;
                if (dead) return;
                int now = Environment.TickCount;
                // First automatic offer 720000 to 1200000 ms ahead, i.e. 12 to 20 minutes after
                // the first live tick.
                if (!started) { started = true; nextOffer = now + rng.Next(720000, 1200000); }

                if (deal == null)
                {
                    // Ui.Owner == null keeps an offer from arriving while any script's menu is
                    // open.
                    if (now >= nextOffer && Rep.Get("dealing") >= 10f && Player.WantedLevel == 0
                        && Director.May("BigDeal", false) && Ui.Owner == null) Offer(pl, now);
                    return;
                }
                Run(pl, now);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        // "Call" path: ask a gang for a deal directly. Same guards as the auto
        // offer, plus the gang must currently favour the player (20 or more)
        // and a 5-minute cooldown between calls. Returns null on success, the
        // refusal reason otherwise.
        private string RequestDeal(int gang)
        {
            Ped pl = Player.Character; int now = Environment.TickCount;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return "Not now.";
            if (gang < 0 || gang >= Gangs.All.Length) return "Unknown gang.";
            if (deal != null) return "A deal is already on: go to the yellow blip.";
            if (Player.WantedLevel > 0) return "Not while the police are after you.";
            if (Director.Paused) return "Not during a mission.";
            if (Rep.Get("dealing") < 10f) return "Nobody deals with you yet: you need dealing reputation " + 10 + " first.";
            float fv = Rep.Favor(gang);
            if (fv < 20f) return "The " + Gangs.All[gang].Name + " do not want to talk to you (favour " + (int)fv + ", they need " + 20 + ").";
            // Whole seconds left: 125400 ms remaining shows as 125.
            if (now < nextRequest) return "They said call again in " + ((nextRequest - now) / 1000) + " seconds.";
            // A failed search also pushes nextOffer one minute out, and the cooldown is not
            // started.
            if (!Offer(pl, now, gang)) return "They could not find a place to meet right now. Try again.";
            nextRequest = now + 300000;
            return null;
        }

        // Roll the gang, item and price, choose a meeting spot, and text.
        // forcedGang: the "Call" path names the gang; -1 = the auto offer
        // rolls one at random.
        private bool Offer(Ped pl, int now) { return Offer(pl, now, -1); }
        private bool Offer(Ped pl, int now, int forcedGang)
        {
            // Asks for one meeting spot 350 to 900 from the player.
            List<Vector3> en = Util.PickSpots(pl.Position, rng, 1, 350f, 900f, true);
            // No spot: the automatic offer retries in one minute.
            if (en.Count == 0) { nextOffer = now + 60000; return false; }
            // Drug indexes the six-entry config tables; Sell is a coin flip; Until is 12 minutes
            // ahead, matching the text message.
            Deal d = new Deal { Gang = forcedGang >= 0 ? forcedGang : rng.Next(Gangs.All.Length), Drug = rng.Next(6),
                Units = DealRules.Units(rng), Sell = rng.NextDouble() < 0.5, Pos = Compat.Pavement(en[0]), Until = now + 720000 };
            // Market price from the Bus hook when one is set, else the config base price, never
            // below 1.
            d.UnitPrice = Math.Max(1, Bus.MarketPrice != null ? Bus.MarketPrice(d.Drug) : Cfg.DrugBase[d.Drug]);
            d.Total = d.Sell ? DealRules.SellTotal(d.UnitPrice, d.Units) : DealRules.BuyTotal(d.UnitPrice, d.Units);
            // The ambush is rolled once here from the player's ruthlessness, diplomacy, dealing
            // reputation and this gang's favour.
            d.Ambush = rng.NextDouble() < DealRules.AmbushChance(Rep.Ruth(), Rep.Dip(), Rep.Get("dealing"), Rep.Favor(d.Gang));
            // A failed blip leaves the deal running without a map marker.
            try { d.B = Blip.AddBlip(d.Pos); d.B.Color = BlipColor.Yellow; d.B.Scale = 1.4f; d.B.RouteActive = true; Util.NameBlip(d.B, "Big deal"); } catch { }
            deal = d;
            string who = Gangs.All[d.Gang].Name.ToUpper(); string item = Cfg.DrugName[d.Drug].ToUpper();
            Phone.Send("DEAL", d.Sell
                ? "THE " + who + " WANT " + d.Units + "x " + item + ": $" + d.Total + " (30% OVER MARKET). BRING IT IN YOUR BAG TO THE YELLOW BLIP (GPS ON), 12 MINUTES. FACE THEIR BOSS AND PRESS E."
                : "THE " + who + " SELL " + d.Units + "x " + item + " FOR $" + d.Total + " (35% UNDER MARKET). BRING THE CASH TO THE YELLOW BLIP (GPS ON), 12 MINUTES. FACE THEIR BOSS AND PRESS E.");
            Util.Trace("bigdeal: " + (d.Sell ? "sell" : "buy") + " " + d.Units + " of drug " + d.Drug + " for " + d.Total + (d.Ambush ? " (ambush)" : ""));
            return true;
        }

        private void Drop()
        {
            if (deal == null) return;
            Util.DropBlip(ref deal.B);
            foreach (Ped m in deal.Men)
            {
                Bus.RemoveSpecial(m);
                // Men of a peaceful deal are sent wandering; hostile ones are released as they
                // are, still fighting.
                if (Compat.Ok(m)) { try { if (!deal.Hostile) Compat.Wander(m); m.NoLongerNeeded(); } catch { } }
            }
            if (deal.Boss != null && Compat.Ok(deal.Boss)) { Bus.RemoveSpecial(deal.Boss); try { if (!deal.Hostile) Compat.Wander(deal.Boss); deal.Boss.NoLongerNeeded(); } catch { } }
            deal = null;
            // Every drop, including a finished deal, reschedules the automatic offer.
            nextOffer = Environment.TickCount + DealRules.OfferGapMs(rng);
        }

        // Spawn the boss plus up to three of his men, and re-point the blip
        // at him.
        private void Spawn(Ped pl)
        {
            // Marked first so Run does not try again; a failed boss spawn drops the whole deal.
            deal.Spawned = true;
            string[] gm = Gangs.Models(deal.Gang);
            Ped boss = Compat.Spawn(gm, deal.Pos, rng);
            if (boss == null) { Ui.Msg("Nobody showed up at the meeting. The deal is off."); Drop(); return; }
            Compat.Arm(boss); Compat.Holster(boss); Compat.Stand(boss); Bus.AddSpecial(boss);
            try { boss.Armor = 50; } catch { }
            deal.Boss = boss;
            // Up to three men 2 to 6 around the meeting point; each failed spawn just leaves one
            // fewer.
            for (int i = 0; i < 3; i++)
            {
                Ped m = Compat.Spawn(gm, Compat.Pavement(Ui.Around(deal.Pos, rng, 2f, 6f)), rng);
                if (m == null) continue;
                Compat.Arm(m); Compat.Holster(m); Compat.Stand(m); Bus.AddSpecial(m); deal.Men.Add(m);
            }
            // The marker moves from the meeting point to the boss himself.
            Util.DropBlip(ref deal.B);
            try { deal.B = boss.AttachBlip(); deal.B.Color = BlipColor.Yellow; deal.B.Scale = 1.2f; Util.NameBlip(deal.B, "Their boss"); } catch { }
        }

        private void TurnHostile(Ped pl, bool ripped)
        {
            // Ripped decides the loot message, the reputation change and whether reinforcements
            // come.
            deal.Hostile = true; deal.Ripped = ripped;
            if (Compat.Ok(deal.Boss)) { Compat.Draw(deal.Boss); try { Util.Fight(deal.Boss, pl); } catch { } }
            foreach (Ped m in deal.Men) if (Compat.Ok(m) && !Compat.Dead(m)) { Compat.Draw(m); try { Util.Fight(m, pl); } catch { } }
            // The classic ambush: a second lot converging from behind.
            if (!ripped) for (int i = 0; i < 2; i++)
            {
                // Reinforcements appear 25 to 45 from the player; a failed spawn is skipped.
                Vector3 at = Util.HiddenSpot(pl, rng, 25f, 45f, false);
                Ped r = Util.SpawnHostile(at, rng, Gangs.Models(deal.Gang), 1);
                if (r == null) continue;
                Bus.AddSpecial(r); deal.Men.Add(r);
            }
        }

        // Waits for the player to reach the meeting, then runs it: leaving an
        // open deal costs favour, a planned ambush turns them hostile, and once
        // the boss of a hostile deal is dead what they brought lies next to
        // his body.
        private void Run(Ped pl, int now)
        {
            if (!deal.Spawned)
            {
                // Before the meeting starts only the 12-minute deadline applies.
                if (now > deal.Until)
                {
                    Ui.Msg("You missed the big deal. They found someone else.");
                    Drop(); return;
                }
                // Horizontal distance, so height differences do not stop the spawn.
                if (Ui.Dist2D(pl.Position, deal.Pos) < 180f) Spawn(pl);
                return;
            }
            if (deal == null) return;
            // Once spawned, the deal ends when the player is 1100 away or 10 minutes past Until,
            // 22 minutes after the offer.
            if (Ui.Dist(pl.Position, deal.Pos) > 1100f || now > deal.Until + 600000)
            {
                // Walking away (Resolved) or a fight spares the favour and reputation penalty.
                if (!deal.Resolved && !deal.Hostile)
                {
                    Rep.FavorAdd(deal.Gang, -8f, "stood them up");
                    Rep.Add("dealing", -1f, "left a big deal hanging");
                    Phone.Send("DEAL", "THE " + Gangs.All[deal.Gang].Name.ToUpper() + " WAITED FOR YOU AND YOU LEFT WITHOUT A WORD. THEY WILL REMEMBER (FAVOUR " + (-8) + ").");
                }
                Drop(); return;
            }
            // A planned ambush springs when the player comes close.
            if (deal.Ambush && !deal.Hostile && Compat.Ok(deal.Boss) && Ui.Dist(pl.Position, deal.Boss.Position) < 28f)
            {
                Phone.Send("DEAL", "IT'S AN AMBUSH! THEY OPEN FIRE - AND MORE ARE COMING FROM BEHIND YOU.");
                TurnHostile(pl, false);
            }
            // Took-your-money finale: drop the goods/cash once.
            if (deal.Hostile && !deal.LootDropped && Compat.Ok(deal.Boss) && Compat.Dead(deal.Boss))
            {
                deal.LootDropped = true;
                // A sell deal means they brought Total in cash; a buy deal means they brought
                // Units of the drug. Example: buy 40 units, boss dies, 40 units and $0 drop.
                int cash = deal.Sell ? deal.Total : 0;
                int units = deal.Sell ? 0 : deal.Units;
                if (Bus.DropLoot != null) Bus.DropLoot(deal.Boss.Position, cash, deal.Drug, units, "the " + Gangs.All[deal.Gang].Name + "'s deal", 2, -1, 0);
                Phone.Send("DEAL", deal.Ripped
                    ? "YOU TOOK EVERYTHING: " + (deal.Sell ? "$" + deal.Total + " AND YOU KEEP THE GOODS" : deal.Units + "x " + Cfg.DrugName[deal.Drug].ToUpper() + " WITHOUT PAYING") + ". IT LIES NEXT TO THEIR BOSS."
                    : "YOU SURVIVED THE AMBUSH. WHAT THEY BROUGHT LIES NEXT TO THEIR BOSS.");
                // Surviving their ambush earns 0.5 reputation; starting the fight costs 2.
                Rep.Add("dealing", deal.Ripped ? -2f : 0.5f, deal.Ripped ? "you ripped off a gang" : null);
                Raids.AddHeat(pl.Position, deal.Ripped ? 6f : 3f);
            }
            // Every body down after the fight -> the job is over: melt away.
            if (deal.Hostile && deal.LootDropped)
            {
                bool any = false;
                // The boss is not in Men, so this waits for his men and any reinforcements; it
                // runs only after the boss died and the loot dropped.
                foreach (Ped m in deal.Men) if (Compat.Ok(m) && !Compat.Dead(m)) any = true;
                if (!any) { Drop(); return; }
            }
        }

        // The meeting talk: E next to the open (non-hostile) boss.
        private void OnKey(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                // While this menu owns the UI, every key goes to the menu.
                if (Ui.Owner == "bigdeal")
                {
                    MenuAct a = menu.Key(e.Key);
                    if (a == MenuAct.Confirm) Choose(menu.SelectedId, pl);
                    else if (a == MenuAct.Close) CloseMenu();
                    return;
                }
                if (e.Key != Keys.E || Ui.Owner != null || deal == null || !deal.Spawned || deal.Hostile
                    || !Compat.Ok(deal.Boss) || Compat.Dead(deal.Boss)) return;
                // Within 4.5 and facing him within 70, while the hint in OnDraw already shows from
                // 6.
                if (Ui.Dist(pl.Position, deal.Boss.Position) > 4.5f || !Util.Facing(pl, deal.Boss.Position, 70f)) return;
                menu.Clear(); menu.Sel = 0;
                menu.Title = (deal.Sell ? "SELL " : "BUY ") + deal.Units + "x " + Cfg.DrugName[deal.Drug] + "  $" + deal.Total + "   (bag: " + Bus.BagOf(deal.Drug) + ")";
                menu.Add(1, deal.Sell ? "Hand over the goods and take the money (honest)" : "Pay and take the goods (honest)");
                menu.Add(2, "RIP THEM OFF (a firefight - ruthless)");
                menu.Add(3, "Walk away (no hard feelings)");
                menu.Add(0, "Close the menu");
                // Claiming Ui.Owner blocks automatic offers and the hint until CloseMenu.
                Ui.Owner = "bigdeal";
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void CloseMenu()
        {
            // Releases the UI only if this script holds it.
            if (Ui.Owner == "bigdeal") Ui.Owner = null;
            menu.Clear();
        }

        private void Choose(int id, Ped pl)
        {
            if (deal == null) { CloseMenu(); return; }
            if (id == 3) // walk away
            {
                deal.Resolved = true; CloseMenu();
                Phone.Send("DEAL", "YOU TURNED THE " + Gangs.All[deal.Gang].Name.ToUpper() + " DOWN. NO HARD FEELINGS.");
                return;
            }
            if (id == 1) // honest deal
            {
                if (deal.Sell)
                {
                    int have = Bus.BagOf(deal.Drug);
                    // Too few units: the menu stays open and nothing changes.
                    if (have < deal.Units) { Ui.Msg("You only have " + have + " of the " + deal.Units + "x " + Cfg.DrugName[deal.Drug] + " in your bag."); return; }
                    Bus.TakeFromBag(deal.Drug, deal.Units);
                    Bus.Earn(Player, deal.Total, 4);
                }
                else
                {
                    // PutInBag returns how many units fit, possibly fewer than offered; they go in
                    // before payment and are taken back if the cash is short.
                    int afford = Bus.PutInBag(deal.Drug, deal.Units);
                    if (afford <= 0) { Ui.Msg("Your bag has no room for it (or you carry no bag)."); return; }
                    // Price for the units that fit, less a favour discount. If BuyTotal returns
                    // 1000 and FriendDiscount 0.1, the price is 900.
                    int friendPrice = (int)Math.Round(DealRules.BuyTotal(deal.UnitPrice, afford) * (1f - DealRules.FriendDiscount(Rep.Favor(deal.Gang))));
                    if (Player.Money < friendPrice) { Bus.TakeFromBag(deal.Drug, afford); Ui.Msg("You need $" + friendPrice + " for " + afford + " units."); return; }
                    Bus.SpendBlack(Player, friendPrice);
                    // Overwritten so the confirmation text shows the units and price actually
                    // traded.
                    deal.Total = friendPrice; deal.Units = afford;
                }
                Rep.Add("dealing", 4f, "a big deal");
                Rep.FavorAdd(deal.Gang, 12f, "an honest deal");
                if (Bus.BulkDeal != null) Bus.BulkDeal(deal.Gang, false);
                Rep.StyleAddCapped("bigdeal", 3f, 9f, 3600000, "kept your word");
                Phone.Send("DEAL", "DONE. " + (deal.Sell
                    ? "$" + deal.Total + " FOR " + deal.Units + "x " + Cfg.DrugName[deal.Drug].ToUpper()
                    : deal.Units + "x " + Cfg.DrugName[deal.Drug].ToUpper() + " FOR $" + deal.Total) + ". THE " + Gangs.All[deal.Gang].Name.ToUpper() + " WILL CALL AGAIN.");
                // Resolved is set before Drop, so the honest deal never triggers the stood-up
                // penalty.
                deal.Resolved = true; CloseMenu(); Drop();
                return;
            }
            if (id == 2) // rip-off
            {
                // A sell deal needs at least one unit in the bag; a buy deal needs nothing.
                if (deal.Sell && Bus.BagOf(deal.Drug) < 1)
                {
                    // Nothing to rip off with - no penalty.
                    Ui.Msg("You would need something to rip them off with - even a bag with some of the goods.");
                    return;
                }
                Rep.StyleAddCapped("ripoff", -8f, 16f, 3600000, "ripped off a gang");
                Rep.FavorAdd(deal.Gang, -30f, "you ripped them off");
                if (Bus.BulkDeal != null) Bus.BulkDeal(deal.Gang, true);
                // The deal stays active as hostile until the boss dies and his men are down;
                // ripped=true means no reinforcements.
                CloseMenu(); TurnHostile(pl, true);
                Phone.Send("DEAL", "YOU PULL YOUR GUN. THEY ALL TURN ON YOU - WIN, AND EVERYTHING IS YOURS.");
                return;
            }
            // Id 0, or any unknown id, only closes the menu.
            CloseMenu();
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:BigDeals");
            try
            {
                // The menu is drawn while owned; the hint shows only when no menu at all is open.
                if (Ui.Owner == "bigdeal") menu.Draw(e);
                else if (deal != null && Ui.Owner == null)
                {
                    Ped pl = Player.Character;
                    if (Compat.Ok(pl) && deal.Spawned && !deal.Hostile && Compat.Ok(deal.Boss)
                        && Ui.Dist(pl.Position, deal.Boss.Position) < 6f && Util.Facing(pl, deal.Boss.Position, 70f)) Ui.Hint(e, "E - talk to their boss (big deal)");
                }
            }
            catch { }
        }

        /// <summary>
        /// Only consecutive repeats are suppressed; a different error in between lets the first log
        /// again.
        /// </summary>
        private void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4BigDeals.log", s); }
    }
}
