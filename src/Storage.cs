/*
 * Keeps the personal vehicle's trunk contents in static arrays, and runs the trunk menu and the
 * weapon carry rules. Storage holds the counts. LoadoutMgr loads them from GTA4Loadout.sav at
 * construction and writes the whole file back after every change. Every second, Enforce checks
 * carried weapons per class and moves the newest extras into the trunk or drops them. The Y key
 * opens a menu whose row ids encode actions; Act decodes them, calling Bus hooks for bag, drug,
 * garage and delivery work, then saves and rebuilds the rows. Ui.Owner is the shared flag that
 * stops this menu from opening over another.
 */
using System;
using System.IO;
using GTA;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    // The trunk stores three kinds of things separately: a whole backpack (with its
    // drugs in it), loose drugs, and spare weapons with their ammo.
    internal static class Storage
    {
        /// <summary>
        /// Units of each of the six drugs held loose in the trunk, indexed like Cfg.DrugName.
        /// </summary>
        public static readonly int[] Drugs = new int[6];
        /// <summary>
        /// Stored ammo per Loadout index; 0 means a weapon stored with no ammo, not an empty slot.
        /// </summary>
        public static readonly int[] Weapons = new int[Loadout.Count]; // -1 = none stored
        public static bool BagStored;

        /// <summary>
        /// Starts every slot at -1, because the array default of 0 would read as a weapon stored
        /// with no ammo.
        /// </summary>
        static Storage() { for (int i = 0; i < Weapons.Length; i++) Weapons[i] = -1; }

        /// <summary>
        /// Counts drug units plus one per stored weapon, ignoring the bag and ammo: three units of
        /// one drug and two stored weapons give 5.
        /// </summary>
        public static int Total()
        {
            int n = 0;
            for (int i = 0; i < 6; i++) n += Drugs[i];
            for (int i = 0; i < Weapons.Length; i++) if (Weapons[i] >= 0) n++;
            return n;
        }

        /// <summary>
        /// Saves right away so the empty trunk also survives a reload.
        /// </summary>
        public static void Clear()
        {
            BagStored = false;
            Array.Clear(Drugs, 0, 6);
            for (int i = 0; i < Weapons.Length; i++) Weapons[i] = -1;
            LoadoutMgr.Save();
        }
    }

    public class LoadoutMgr : Script
    {
        private void LogOnce(string s) { if (s == lastErr) return; lastErr = s;
            Ui.Log("GTA4Loadout.log", s); }
        private string lastErr;
        private static string SavePath { get { return Path.Combine(GTA.Game.InstallFolder, "GTA4Loadout.sav"); } }

        private readonly MenuState menu = new MenuState();
        /// <summary>
        /// Per class, how many weapons the player may keep above Capacity. It is -1 until Enforce
        /// first sees the class, is then set to the number held, and only goes down after that.
        /// </summary>
        private readonly int[] allowed = new int[] { -1, -1, -1, -1 };
        /// <summary>
        /// Limits Enforce to once per second, although the script ticks every 500 ms.
        /// </summary>
        private int nextCheck;
        /// <summary>
        /// Death state from the previous tick, so the reset runs only on the change into death.
        /// </summary>
        private bool wasDead;
        /// <summary>
        /// True when the menu was opened away from the car; then it shows only vehicle rows and no
        /// boot animation plays.
        /// </summary>
        private bool carMenu;
        private const Keys KeyTrunk = Keys.Y;

        /// <summary>
        /// Per class, held weapon indices in the order they were first seen; the newest is last and
        /// is the first removed when a class is over its limit.
        /// </summary>
        private readonly System.Collections.Generic.List<int>[] order = new System.Collections.Generic.List<int>[]
        {
            new System.Collections.Generic.List<int>(), new System.Collections.Generic.List<int>(),
            new System.Collections.Generic.List<int>(), new System.Collections.Generic.List<int>() };

        public LoadoutMgr()
        {
            Boot.Enter("LoadoutMgr");
            Interval = 500; Load(); Tick += OnTick; KeyDown += OnKeyDown; PerFrameDrawing += OnDraw; Boot.Done("LoadoutMgr");
        }

        /// <summary>
        /// Radii in use: 6 to open the trunk, 8 to keep it open, 10 for Enforce to put an extra
        /// weapon in it.
        /// </summary>
        private bool NearCar(Ped pl, float r) { Vehicle v = Ui.ProtectedVehicle; return v != null && Compat.Ok(v) && Ui.Dist(pl.Position, v.Position) <= r; }

        /// <summary>
        /// Rewrites the whole file. td= holds six drug counts, tb=1 appears only while the bag is
        /// stored, and one tw=index;ammo line follows per stored weapon, for example tw=7;120 for
        /// the M4. Write errors are swallowed.
        /// </summary>
        public static void Save()
        {
            try
            {
                var lines = new System.Collections.Generic.List<string>();
                string[] drugs = new string[6];
                for (int i = 0; i < 6; i++) drugs[i] = Storage.Drugs[i].ToString();
                lines.Add("td=" + string.Join(",", drugs));
                if (Storage.BagStored) lines.Add("tb=1");
                for (int i = 0; i < Storage.Weapons.Length; i++)
                    if (Storage.Weapons[i] >= 0) lines.Add("tw=" + i + ";" + Storage.Weapons[i]);
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Lines are applied in order. The first malformed number throws into the catch, leaving
        /// earlier lines applied and later ones unread. Weapon indices outside the catalog are
        /// ignored, and drug fields past the sixth are dropped.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    if (line.StartsWith("td="))
                    {
                        string[] parts = line.Substring(3).Split(',');
                        for (int i = 0; i < 6 && i < parts.Length; i++) Storage.Drugs[i] = int.Parse(parts[i]);
                    }
                    else if (line == "tb=1") Storage.BagStored = true;
                    else if (line.StartsWith("tw="))
                    {
                        string[] parts = line.Substring(3).Split(';');
                        int wi = int.Parse(parts[0]);
                        if (wi >= 0 && wi < Storage.Weapons.Length) Storage.Weapons[wi] = int.Parse(parts[1]);
                    }
                }
            }
            catch { }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Loadout");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                // Checked before the one-second throttle, so death closes the trunk on the next
                // tick and forgets the carry order.
                if (dead && !wasDead) { CloseMenu(); for (int i = 0; i < 4; i++) order[i].Clear(); }
                wasDead = dead;
                if (dead) return;
                int now = Environment.TickCount;
                if (now < nextCheck) return;
                nextCheck = now + 1000;
                Enforce(pl);
                // Walking away from the car shuts the trunk.
                if (Ui.Owner == "trunk" && !carMenu && !NearCar(pl, 8f)) CloseMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// For each class, drops indices no longer held, walking backwards so RemoveAt skips
        /// nothing, then appends newly held ones in catalog order. allowed is seeded with the first
        /// count seen and shrinks as weapons are lost. keep is the larger of that and Capacity, and
        /// extras beyond keep are taken from the end of order.
        /// </summary>
        private void Enforce(Ped pl)
        {
            for (int cls = 0; cls < 4; cls++)
            {
                var ord = order[cls];
                for (int i = ord.Count - 1; i >= 0; i--) if (!Loadout.Has(pl, ord[i])) ord.RemoveAt(i);
                for (int i = 0; i < Loadout.Count; i++) if (Loadout.Class[i] == cls && Loadout.Has(pl, i) && !ord.Contains(i)) ord.Add(i);
                if (allowed[cls] < 0) allowed[cls] = ord.Count;
                allowed[cls] = Math.Min(allowed[cls], ord.Count);
                int keep = Math.Max(Loadout.Capacity(cls), allowed[cls]);
                while (ord.Count > keep)
                {
                    int extra = ord[ord.Count - 1]; ord.RemoveAt(ord.Count - 1);
                    int am = Loadout.Ammo(pl, extra); Loadout.Remove(pl, extra);
                    if (NearCar(pl, 10f))
                    {
                        // Near the car the weapon's ammo goes to the trunk, replacing any amount
                        // already stored for that weapon; a negative count is stored as 0.
                        Storage.Weapons[extra] = Math.Max(0, am);
                        Ui.Msg("No free " + Loadout.ClassName[cls] + " slot - " + Loadout.Name[extra] + " went into your trunk.");
                        Save();
                    }
                    else Ui.Msg("No free " + Loadout.ClassName[cls] + " slot - you had to leave the " + Loadout.Name[extra] + " behind.");
                }
            }
        }

        private void OpenMenu()
        {
            // Another script's menu owning the screen blocks opening; the owner is claimed before
            // Build so menu keys route here.
            if (Ui.Owner != null) return;
            Ped p = Player.Character;
            if (!Compat.Ok(p) || Compat.Dead(p)) return;
            Ui.Owner = "trunk"; menu.Sel = 0;
            // Farther than 6 units away the vehicle-only menu opens instead, and only the at-car
            // case plays the boot animation.
            carMenu = !NearCar(p, 6f);
            if (!carMenu) Anim.OpenBoot(p);
            Build();
        }

        private void CloseMenu()
        {
            // Only our own menu is closed; other menus own their own space.
            if (Ui.Owner == "trunk")
            {
                Ui.Owner = null;
                Ped cp = Player.Character;
                // The boot is closed only if it was opened with the animation.
                if (Compat.Ok(cp) && !carMenu) Anim.CloseBoot(cp);
            }
            // Rows are cleared in every case, including the death reset when the trunk was not
            // open.
            menu.Clear();
        }

        private void BuildVehicleRows()
        {
            // Garage rows come from Bus with their own ids; Act sends ids 130-149 to GarageAct and
            // 150 to BringCar.
            if (Bus.GarageRows != null) foreach (var kv in Bus.GarageRows()) menu.Add(kv.Key, kv.Value);
            menu.Add(150, "Bring my vehicle here ($150)");
        }

        /// <summary>
        /// Row ids encode the action for Act: 10+d stashes drug d, 20+d takes it back, 30 and 31
        /// handle the bag, 100+i stores weapon i, 200+i equips it, 400+k places drug order k,
        /// 130-150 are vehicle rows, and 0 closes.
        /// </summary>
        private void Build()
        {
            Ped p = Player.Character;
            menu.Clear();
            if (carMenu)
            {
                menu.Title = "PERSONAL VEHICLE   cash $" + Player.Money + "   (stand next to it for the trunk)";
                BuildVehicleRows();
                menu.Add(0, "Close");
                // Rebuilding after an action can shorten the list, so the selection is pulled back
                // onto the last row.
                if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
                return;
            }
            menu.Title = "TRUNK  (" + Storage.Total() + " items)";

            bool hasBag = Bus.HasBag != null && Bus.HasBag();
            // Stash and retrieve exclude each other: a carried bag offers only stashing, and a
            // stored bag is offered back only while none is carried.
            if (hasBag) menu.Add(30, "Stash the whole BAG in the trunk (drugs go with it)");
            if (Storage.BagStored && !hasBag) menu.Add(31, "Take the BAG back (the drugs in the trunk go into it)");
            for (int i = 0; i < 6; i++)
            {
                if (Bus.BagOf(i) > 0) menu.Add(10 + i, "Stash " + Cfg.DrugName[i] + " from bag (x" + Bus.BagOf(i) + ")");
                if (Storage.Drugs[i] > 0) menu.Add(20 + i, "Take " + Cfg.DrugName[i] + " to bag (trunk x" + Storage.Drugs[i] + ")");
            }

            for (int i = 0; i < Loadout.Count; i++)
            {
                if (Loadout.Has(p, i)) menu.Add(100 + i, "Store " + Loadout.Name[i] + " (" + Loadout.Ammo(p, i) + " ammo)");
                // A weapon that is both held and stored shows both rows.
                if (Storage.Weapons[i] >= 0) menu.Add(200 + i, "Equip " + Loadout.Name[i] + " (" + Storage.Weapons[i] + " ammo)");
            }

            // Keys below 0 are left out; Act only handles ids 400-411, that is keys 0-11.
            if (Bus.DrugOrderRows != null) foreach (var dr in Bus.DrugOrderRows()) if (dr.Key >= 0) menu.Add(400 + dr.Key, dr.Value);
            BuildVehicleRows();
            if (menu.Rows.Count == 0) menu.Add(0, "Nothing to move. Buy a bag / weapons first.");
            if (menu.Sel >= menu.Rows.Count) menu.Sel = menu.Rows.Count - 1;
        }

        private void Act(int id)
        {
            Ped p = Player.Character;
            if (!Compat.Ok(p)) return;
            // Vehicle and order rows close the menu first and skip the save and the rebuild.
            if (id >= 130 && id < 150) { CloseMenu(); if (Bus.GarageAct != null) Bus.GarageAct(id); return; }
            if (id == 150) { CloseMenu(); if (Bus.BringCar != null) Bus.BringCar(); return; }
            // A drug order carries its line in the row id itself.
            if (id >= 400 && id < 412) { CloseMenu(); if (Bus.DrugOrder != null) Bus.DrugOrder(id - 400); return; }

            bool moved = false; // only putting things into the trunk can draw a cop's eye
            if (id >= 10 && id < 16)
            {
                // Moves the whole bag amount of drug d; got is what the bag actually gave up.
                int d = id - 10, got = Bus.TakeFromBag(d, Bus.BagOf(d));
                Storage.Drugs[d] += got; moved = got > 0;
            }
            else if (id >= 20 && id < 26)
            {
                // PutInBag returns how many fit, and the rest stays in the trunk: 10 stored with
                // room for 4 leaves 6.
                int d = id - 20, put = Bus.PutInBag(d, Storage.Drugs[d]);
                Storage.Drugs[d] -= put;
                // put==0 is silent otherwise: no bag and a full bag both fail.
                if (put == 0) Ui.Msg("Can't carry that: no bag or the bag is full.");
            }
            else if (id == 30)
            {
                if (Bus.HasBag == null || !Bus.HasBag()) { Ui.Msg("You carry no bag."); }
                else
                {
                    // The drugs are emptied into the trunk counts before the bag itself is
                    // stashed, so Storage.Drugs holds them while the bag is stored.
                    for (int d = 0; d < 6; d++) Storage.Drugs[d] += Bus.TakeFromBag(d, Bus.BagOf(d));
                    if (Bus.StashBag != null) Bus.StashBag();
                    Storage.BagStored = true; moved = true;
                    Ui.Msg("The bag is in the trunk, drugs and all. It is safe there unless the vehicle is stolen or destroyed.");
                }
            }
            else if (id == 31)
            {
                if (Bus.HasBag != null && Bus.HasBag()) Ui.Msg("You already carry a bag.");
                else if (Bus.RetrieveBag != null)
                {
                    Bus.RetrieveBag(); Storage.BagStored = false;
                    // After retrieval the trunk drugs go back into the bag; whatever does not fit
                    // stays in the trunk.
                    for (int d = 0; d < 6; d++) { int put = Bus.PutInBag(d, Storage.Drugs[d]); Storage.Drugs[d] -= put; }
                    Ui.Msg("You took the bag out of the trunk with its drugs.");
                }
            }
            else if (id >= 100 && id < 100 + Loadout.Count)
            {
                int wi = id - 100;
                // The held ammo is read before removal, clamped at 0, and replaces any ammo
                // already stored for that weapon.
                Storage.Weapons[wi] = Math.Max(0, Loadout.Ammo(p, wi)); Loadout.Remove(p, wi);
                moved = true;
            }
            else if (id >= 200 && id < 200 + Loadout.Count)
            {
                int wi = id - 200;
                // Give adds the stored ammo onto any of the same weapon already held, then the
                // slot is marked empty.
                if (!Loadout.CanCarry(p, wi)) Ui.Msg("No free " + Loadout.ClassName[Loadout.Class[wi]] + " slot - store another weapon first.");
                else { Loadout.Give(p, wi, Storage.Weapons[wi]); Storage.Weapons[wi] = -1; }
            }
            else { CloseMenu(); return; }
            // Every handled action saves and rebuilds, so the menu stays open with fresh counts;
            // only loading the trunk raises heat, and only with a cop within 30 units.
            Save();
            if (moved && Util.CopSees(p, 30f)) Bus.RaiseHeat(Player, 1, "A cop saw you loading the trunk!");
            Build();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                // While the trunk menu owns the screen every key goes to it and Y toggles it shut;
                // otherwise only Y is watched.
                if (Ui.Owner == "trunk")
                {
                    MenuAct a = menu.Key(k);
                    if (a == MenuAct.Confirm) Act(menu.SelectedId);
                    else if (a == MenuAct.Close || k == KeyTrunk) CloseMenu();
                    return;
                }
                if (k == KeyTrunk) OpenMenu();
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Loadout");
            // Draw errors are swallowed without logging, unlike tick and key errors.
            try { if (Ui.Owner == "trunk") menu.Draw(e); } catch { }
        }
    }
}
