/*
 * Periodically picks a nearby pedestrian as a drug buyer, holds at most two open orders, and lets
 * the player fill one with the interact key when close. The tick handler runs every 500 ms. It
 * drops every order when the player dies, prunes orders whose buyer is gone, dead, expired or far
 * away, and starts a new one on a random timer. The tick, key and draw handlers all work on the
 * shared orders list, and Remove returns each buyer's blip and ped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;

namespace GTA4Overhaul
{
    public class Orders : Script
    {
        /// <summary>
        /// Expire is a TickCount deadline, Unit is the price per unit, and Sting makes filling the
        /// order cost the drugs with no pay.
        /// </summary>
        private sealed class Order { public Ped P; public Blip B; public int Drug, Qty, Unit, Expire; public bool Sting; }

        private readonly Random rng = new Random();
        private readonly List<Order> orders = new List<Order>();
        /// <summary>
        /// The first order comes 1–2 minutes after load.
        /// </summary>
        private int nextOrder;
        /// <summary>
        /// Detects the transition into death, so orders are cleared once rather than on every tick
        /// while dead.
        /// </summary>
        private bool wasDead;
        private string lastErr;

        public Orders() { Boot.Enter("Orders"); Interval = 500; nextOrder = Environment.TickCount + rng.Next(60000, 120000); Tick += OnTick; KeyDown += OnKeyDown; PerFrameDrawing += OnDraw; Boot.Done("Orders"); }

        /// <summary>
        /// The blip and special marking are dropped first; Wander and the ped release run only if
        /// the ped is still valid, and errors from them are swallowed.
        /// </summary>
        private void Remove(Order o, bool delete) { Util.DropBlip(ref o.B); Bus.RemoveSpecial(o.P); if (Compat.Ok(o.P)) { Compat.Wander(o.P); try { if (delete) o.P.Delete(); else o.P.NoLongerNeeded(); } catch { } } }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Orders");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                if (dead && !wasDead) { foreach (Order o in orders) Remove(o, false); orders.Clear(); }
                wasDead = dead;
                if (dead) return;

                int now = Environment.TickCount;
                // Iterates backwards so RemoveAt does not skip the next order.
                for (int i = orders.Count - 1; i >= 0; i--)
                {
                    Order o = orders[i];
                    if (!Compat.Ok(o.P) || Compat.Dead(o.P) || now > o.Expire || Ui.Dist(o.P.Position, pl.Position) > 500f)
                    { Remove(o, false); orders.RemoveAt(i); }
                }

                // The timer is pushed back before Create runs, so an attempt with no candidate
                // still waits 2.5–5 minutes. A paused Director leaves the timer due, so an order
                // is tried as soon as the pause ends.
                if (now >= nextOrder && orders.Count < 2 && !Director.Paused) { nextOrder = now + rng.Next(150000, 300000); Create(pl, now); }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void Create(Ped pl, int now)
        {
            Ped[] peds = World.GetPeds(pl.Position, 150f);
            if (peds == null) return;
            List<Ped> cand = new List<Ped>();
            foreach (Ped p in peds)
            {
                // Candidates are live, non-cop, non-special peds other than the player, on foot,
                // and 40–150 m away.
                if (!Compat.Ok(p) || p.Equals(pl) || Compat.Dead(p) || Compat.IsCop(p) || Bus.Special.Contains(p)) continue;
                bool inVeh = false; try { inVeh = p.isInVehicle(); } catch { }
                if (inVeh || Ui.Dist(p.Position, pl.Position) < 40f) continue;
                cand.Add(p);
            }
            if (cand.Count == 0) return;

            List<Ped> mapped = new List<Ped>();
            foreach (Ped p in cand) if (MapBlips.NearVenue(p.Position, 80f)) mapped.Add(p);
            // When any candidate is within 80 m of a venue, such a ped is chosen 70% of the time.
            Ped sp = mapped.Count > 0 && rng.NextDouble() < 0.7 ? mapped[rng.Next(mapped.Count)] : cand[rng.Next(cand.Count)];
            bool atVenue = mapped.Contains(sp);

            Order o = new Order();
            o.P = sp;
            o.Drug = rng.Next(6);
            // 15% chance of 10–19 units, otherwise 2–7, since Next excludes its upper bound.
            o.Qty = rng.NextDouble() < 0.15 ? rng.Next(10, 20) : rng.Next(2, 8);
            int baseP = Bus.MarketPrice != null ? Bus.MarketPrice(o.Drug) : Cfg.DrugBase[o.Drug];
            // The markup runs from 1.35 to just under 1.80, times 1.15 at a venue. Example: base
            // 100 with a draw of 0.5 gives 157 on the street and 181 at a venue.
            o.Unit = Math.Max(1, (int)(baseP * (1.35 + rng.NextDouble() * 0.45) * (atVenue ? 1.15 : 1.0)));
            o.Sting = rng.NextDouble() < 0.08;
            // 240000 ms is the four minutes named in the text message.
            o.Expire = now + 240000;

            // Make the buyer stay put for their four minutes.
            Compat.Stand(sp);
            Bus.AddSpecial(sp);
            try { o.B = sp.AttachBlip(); o.B.Color = BlipColor.Yellow; Util.NameBlip(o.B, "Buyer: " + o.Qty + " " + Cfg.DrugName[o.Drug]); } catch { }
            orders.Add(o);
            Phone.Send("ORDER", o.Qty + "x " + Cfg.DrugName[o.Drug] + " for $" + (o.Unit * o.Qty) + " - client marked on your map, 4 minutes");
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key != Cfg.KeyInteract || Ui.Owner != null) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                bool inVeh = false; try { inVeh = pl.isInVehicle(); } catch { }
                // Only the first order in the list with its buyer in range is filled per key
                // press.
                float range = inVeh ? 6f : 3.5f;
                foreach (Order o in orders)
                {
                    if (Compat.Ok(o.P) && Ui.Dist(o.P.Position, pl.Position) <= range) { Fulfil(o); break; }
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void Fulfil(Order o)
        {
            int have = Bus.BagOf(o.Drug);
            if (have < o.Qty)
            {
                Ui.Msg("They want " + o.Qty + " " + Cfg.DrugName[o.Drug] + " - you have " + have + ".");
                // The order stays open until its expiry.
                return;                                       // keep the order
            }
            // Drugs are taken before the sting check, so a sting loses them.
            Bus.TakeFromBag(o.Drug, o.Qty);
            orders.Remove(o);
            if (o.Sting)
            {
                Remove(o, false);
                Bus.RaiseHeat(Player, 2, "IT WAS A STING! The drugs are gone.");
                return;
            }
            int total = o.Unit * o.Qty;
            Bus.Earn(Player, total, 3);
            Remove(o, false);
            Ui.Msg("Order filled: +$" + total);
            if (Bus.DealHeat != null) Bus.DealHeat(0.05f);
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Orders");
            try
            {
                if (orders.Count == 0) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                List<string> lines = new List<string>();
                lines.Add("ORDERS (G next to the buyer)");
                // Orders whose ped is invalid are left off until the next tick prunes them.
                foreach (Order o in orders) if (Compat.Ok(o.P)) lines.Add(o.Qty + "x " + Cfg.DrugName[o.Drug] + " $" + (o.Unit * o.Qty) + "  " + (int)Ui.Dist(o.P.Position, pl.Position) + " m");
                Ui.Right(e, 21, lines);
            }
            catch { }
        }

        /// <summary>
        /// Only suppresses a message identical to the one logged just before it.
        /// </summary>
        private void LogOnce(string s) { if (s == lastErr) return; lastErr = s; Ui.Log("GTA4Orders.log", s); }
    }
}
