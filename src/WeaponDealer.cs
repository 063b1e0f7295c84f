/*
 * Spawns street weapon dealers and runs the weapon shop menu. Each tick removes dealers that are
 * gone, dead or far away, then tries to spawn one dealer in each empty map cell of the 3×3 block
 * around the player. Pressing T near a street dealer, a drug dealer from Bus.DrugDealerNear, or an
 * underground gun shop opens the menu. The menu takes Ui.Owner as "weapons" and closes again on
 * death or when the player walks off. Buying checks money and carry slots before charging. A
 * purchase at a street seller can raise heat if a cop sees it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    public class WeaponDealer : Script
    {
        private static readonly Keys KeyTalk = Keys.T;

        /// <summary>
        /// WName, LoadoutIdx, Price and Ammo are parallel arrays indexed by the menu id 0..12, so
        /// they must keep the same length and order.
        /// </summary>
        private static readonly string[] WName = { "Glock", "Desert Eagle", "Shotgun", "Uzi", "MP5", "AK-47", "M4", "Sniper rifle", "Grenades", "Molotovs", "RPG", "Baseball bat", "Knife" };
        /// <summary>
        /// Maps a menu row to the slot number that Loadout.CanCarry and Loadout.Give use.
        /// </summary>
        private static readonly int[] LoadoutIdx = { 0, 1, 4, 2, 3, 6, 7, 8, 11, 12, 10, 13, 14 };
        private static readonly int[] Price = { 400, 900, 1200, 1500, 2500, 4000, 4500, 6000, 700, 300, 9000, 150, 200 };
        private static readonly int[] Ammo = { 60, 40, 30, 120, 120, 120, 120, 20, 5, 5, 2, 1, 1 };

        private Ped target;
        private bool legal;           // this menu is an UNDERGROUND GUN SHOP: menu prices +25%, no cop witness
        private Vector3 shopPos;      // the shop you opened it at - walk away and it closes
        private readonly System.Random rng = new System.Random();
        private readonly List<Npc> dealers = new List<Npc>();
        private readonly MenuState menu = new MenuState();
        /// <summary>
        /// Holds the cell keys that have a live dealer, so each cell spawns at most one.
        /// </summary>
        private readonly Dictionary<int, bool> at = new Dictionary<int, bool>();
        /// <summary>
        /// Maps a cell key to the tick before which a dealer killed in that cell may not respawn.
        /// </summary>
        private readonly Dictionary<int, int> deadUntil = new Dictionary<int, int>();
        private bool wasDead;    // the menu closes when the player dies
        private string lastErr;

        public WeaponDealer()
        {
            Boot.Enter("WeaponDealer");
            Interval = 500;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("WeaponDealer");
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:WeaponDealer");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                // THE MENU DIES WITH THE PLAYER: no buying weapons while dead.
                bool deadNow = Compat.Dead(pl);
                if (deadNow && !wasDead) CloseMenu();
                wasDead = deadNow;
                // Iterates backwards so that RemoveAt does not skip the next dealer.
                for (int i = dealers.Count - 1; i >= 0; i--)
                {
                    Npc d = dealers[i];
                    bool gone = !Compat.Ok(d.P), dead = !gone && Compat.Dead(d.P);
                    // The despawn distance of 170 is larger than the 110 spawn radius, so a dealer
                    // near the edge is not removed and respawned every tick.
                    if (gone || dead || Ui.Dist(d.P.Position, pl.Position) > 170f)
                    {
                        if (dead)
                        {
                            // Expire holds the cell key k set at spawn, so the cooldown applies to
                            // the cell. 900000 ms is 15 minutes.
                            deadUntil[d.Expire] = now + 900000;   // no respawn within this visit
                            // a dealer killed by the player drops a weapon
                            if (Compat.DamagedBy(d.P, pl) && Bus.DropLoot != null)
                            {
                                // Seeding Random with the cell key gives the same weapon index
                                // each time for a given cell. An index of 6 gives an amount of 30
                                // + (6 % 4) × 20 = 70.
                                int sd2 = new System.Random(d.Expire).Next(0, 10);   // stable per dealer
                                Bus.DropLoot(d.P.Position, 0, 0, 0, "the dealer's " + Loadout.Name[sd2], 5, sd2, 30 + (sd2 % 4) * 20);
                            }
                        }
                        Util.DropBlip(ref d.B);
                        Bus.RemoveSpecial(d.P);
                        if (Compat.Ok(d.P)) { try { d.P.Delete(); } catch { } }
                        // Freeing the cell lets a new dealer spawn there later, unless deadUntil
                        // holds it back.
                        at.Remove(d.Expire);
                        dealers.RemoveAt(i);
                    }
                }
                if (!deadNow)
                {
                    int cx = WorldSpots.CellOf(pl.Position.X), cy = WorldSpots.CellOf(pl.Position.Y);
                    // Scans the player's cell and its eight neighbours.
                    for (int dx = -1; dx <= 1; dx++)
                    {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int x = cx + dx, y = cy + dy;
                        // Key for the cell, shared by `at`, `deadUntil` and Npc.Expire.
                        int k = x * 7919 + y;
                        if (at.ContainsKey(k)) continue;
                        int until;
                        if (deadUntil.TryGetValue(k, out until) && now < until) continue;
                        Vector3 p;
                        if (!WorldSpots.Spot(x, y, 2, 100, pl.Position.Z, out p)) continue;
                        if (Ui.Dist2D(p, pl.Position) > 110f) continue;
                        if (!Areas.Open(p)) continue;
                        if (Raids.BlockedAt(p)) continue;
                        // The threshold is a third of the borough dealer chance, but never below
                        // 4. A chance of 30 gives 10; a chance of 6 gives 2, which is raised to 4.
                        if (WorldSpots.Roll(x, y, 2) >= Math.Max(4, Boroughs.DealerChance(x, y, p) / 3)) continue;   // about a third of the gang chance
                        if (MapBlips.NearStation(p, 130f)) continue;
                        Ped g = Compat.Spawn(Cfg.GangModels, Util.SecludedSpotCached(WorldSpots.Key(x, y) ^ 625341585L, p), rng);   // secluded spot, cached per spot
                        // A failed spawn marks nothing, so the cell is tried again on the next
                        // tick.
                        if (g == null) continue;
                        Compat.Stand(g);
                        Bus.AddSpecial(g);
                        Npc npc = new Npc { P = g, Expire = k };
                        try { npc.B = g.AttachBlip(); npc.B.Color = BlipColor.Cyan; Util.NameBlip(npc.B, "Weapon dealer"); } catch { }
                        at[k] = true;
                        dealers.Add(npc);
                    }
                    }
                }
                if (Ui.Owner == "weapons")
                {
                    // close if the shop ped died or walked off, or YOU walked off
                    if (legal)
                    {
                        // The underground shop has no ped target, so only the player's distance
                        // from the shop position closes it.
                        if (Ui.Dist(pl.Position, shopPos) > 16f) CloseMenu();
                    }
                    else if (!Compat.Ok(target) || Compat.Dead(target) || Ui.Dist(pl.Position, target.Position) > 6f)
                        CloseMenu();
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OpenMenu(Ped d) { OpenMenu(d, false, default(Vector3)); }

        /// <summary>
        /// `legal` is set before the menu rows are built, because UnitPrice and the silencer labels
        /// read it. Nothing is opened if any menu already owns the UI.
        /// </summary>
        private void OpenMenu(Ped d, bool legalShop, Vector3 at)
        {
            if (Ui.Owner != null) return;
            Ui.Owner = "weapons";
            target = d;
            legal = legalShop;
            shopPos = at;
            menu.Sel = 0;
            menu.Clear();
            menu.Title = legalShop ? "UNDERGROUND GUN SHOP (+25%, no street risk)" : "WEAPON DEALER";
            // Weapon rows use ids 0..12, and silencer rows use 101..104 for silencer classes 1..4.
            // Buy tells the two apart by the id 100 threshold.
            for (int i = 0; i < WName.Length; i++) menu.Add(i, WName[i] + " (+" + Ammo[i] + ")  $" + UnitPrice(i));
            SilencerState.EnsureLoaded();
            for (int c = 1; c <= 4; c++)
                menu.Add(100 + c, "Silencer for " + SilencerState.ClassName[c] + "s  $" + (legal ? (int)(SilencerState.Price[c] * 1.25f) : SilencerState.Price[c]) + "  (you have " + SilencerState.Stock[c] + ", fit with L)");
        }

        /// <summary>
        /// The cast truncates: 900 becomes 1125, and 150 becomes 187 (from 187.5).
        /// </summary>
        private int UnitPrice(int i) { return legal ? (int)(Price[i] * 1.25f) : Price[i]; }   // +25% at the underground shop

        private void CloseMenu()
        {
            if (Ui.Owner == "weapons") Ui.Owner = null;
            menu.Clear();
            target = null;
        }

        private void BuySilencer(int c)
        {
            // Uses the same 25% markup as the menu label, so the charge matches what was shown.
            int cost = legal ? (int)(SilencerState.Price[c] * 1.25f) : SilencerState.Price[c];
            if (Player.Money < cost) { Ui.Msg("Not enough money."); return; }
            Bus.SpendBlack(Player, cost);
            SilencerState.EnsureLoaded();
            SilencerState.Stock[c]++;
            SilencerState.Save();
            Ui.Msg("Bought a silencer for " + SilencerState.ClassName[c] + "s. Hold the weapon and press L to fit it (L again takes it off).");
            Ped s = Player.Character;
            // The heat check runs only at street sellers, and only within 25 of a cop.
            if (!legal && Compat.Ok(s) && Util.CopSees(s, 25f)) Bus.RaiseHeat(Player, 1, "A cop saw the weapon deal!");
        }

        private void Buy(int i)
        {
            // Silencer ids skip the weapon bounds check, and the class is passed on as id − 100.
            if (i >= 100) { BuySilencer(i - 100); return; }
            Ped s = Player.Character;
            if (i < 0 || i >= WName.Length || !Compat.Ok(s)) return;
            // The money check comes before the slot check. The money is spent only after Give
            // succeeds, so a failed handover costs nothing.
            if (Player.Money < UnitPrice(i)) { Ui.Msg("Not enough money."); return; }
            int slot = LoadoutIdx[i];
            // each weapon class has a limited number of slots
            if (!Loadout.CanCarry(s, slot))
            {
                // Class 0 gets an extra hint about the duffel bag for a second sidearm.
                Ui.Msg("No free " + Loadout.ClassName[Loadout.Class[slot]] + " slot (" + Loadout.Capacity(Loadout.Class[slot]) + " allowed" + (Loadout.Class[slot] == 0 ? "; buy a duffel bag for a 2nd sidearm" : "") + "). Store one in your trunk with Y.");
                return;
            }
            try { Loadout.Give(s, slot, Ammo[i]); }
            catch (Exception ex) { LogOnce(ex.ToString()); Ui.Msg("Couldn't hand over that weapon."); return; }
            Bus.SpendBlack(Player, UnitPrice(i));
            Ui.Msg("Bought " + WName[i] + " (+" + Ammo[i] + " ammo).");
            if (!legal && Util.CopSees(s, 25f)) Bus.RaiseHeat(Player, 1, "A cop saw the weapon deal!");
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys key = Ui.Pad(e.Key);
                if (Ui.Owner == "weapons")
                {
                    // While the menu is open, every key goes to it, and T closes it as well as
                    // opening it.
                    MenuAct act = menu.Key(key);
                    if (act == MenuAct.Confirm) Buy(menu.SelectedId);
                    else if (act == MenuAct.Close || key == KeyTalk) CloseMenu();
                    return;
                }
                if (key != KeyTalk || Ui.Owner != null) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                // Search order decides which seller opens: street dealers within 3.5, then a drug
                // dealer within 3.5, then an underground shop within 12 on the flat map.
                foreach (Npc d in dealers)
                {
                    if (!Compat.Ok(d.P)) continue;
                    if (Ui.Dist(pl.Position, d.P.Position) < 3.5f) { OpenMenu(d.P); return; }
                }
                // drug dealers stock weapons too - same T, same menu
                if (Bus.DrugDealerNear != null)
                {
                    Ped dd = Bus.DrugDealerNear(pl.Position, 3.5f);
                    if (dd != null) { OpenMenu(dd); return; }
                }
                foreach (SpotPlace p in MapBlips.Stores())
                    if (p.Name == "Underground gun shop" && Ui.Dist2D(pl.Position, p.Pos) < 12f) { OpenMenu(null, true, p.Pos); return; }   // legal shop: no witness
                Ui.Msg("No shop close enough. Dealers (green/cyan) and underground gun shop sell weapons - walk up and press T.");
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:WeaponDealer");
            try { if (Ui.Owner == "weapons") menu.Draw(e); }
            catch { }
        }

        /// <summary>
        /// Writes only when the text differs from the previous entry, so an error thrown every tick
        /// is logged once.
        /// </summary>
        private void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Weapons.log", s);
        }
    }
}
