/*
 * Sorts the weapon types the player carries into eight numpad-direction groups, and lets the
 * player equip, cycle, holster or redraw weapons by key. Opening the wheel rebuilds the groups
 * from scratch, sets Ui.Owner to "wheel" and slows time. Closing releases Ui.Owner only if it
 * still reads "wheel", and restores normal speed. The 250 ms tick closes the wheel if it lost
 * ownership or the player died, retries a failed speed restore and clears Bus.WeaponOut when the
 * player is unarmed. The per-frame draw runs only while the wheel is open. lastType links holster,
 * draw and the Last sector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // A numpad-driven GTA-style weapon wheel that never overrides the
    // game's number keys. Sectors follow the numpad layout (8 up ... 7
    // left). Holding the wheel open slows the whole game to 15%.
    public class WeaponWheel : Script
    {
        // Screen sector for each group: N NE E SE S SW W NW.
        static readonly Keys[] SectorKey = { Keys.NumPad8, Keys.NumPad9, Keys.NumPad6, Keys.NumPad3,
                                             Keys.NumPad2, Keys.NumPad1, Keys.NumPad4, Keys.NumPad7 };
        // Group ids: 0 hands, 1 handgun, 2 smg, 3 shotgun/rifle, 4 heavy,
        // 5 melee, 6 thrown, 7 last weapon.
        static readonly string[] SectorName = { "Hands", "Handguns", "SMGs", "Shotguns/Rifles", "Snipers/Heavy",
                                                "Melee", "Throwables", "Last weapon" };
        /// <summary>
        /// KeyLabel, SectorKey and SectorName share indexes, so sector s uses the same slot in all
        /// three arrays.
        /// </summary>
        static readonly string[] KeyLabel = { "8", "9", "6", "3", "2", "1", "4", "7" };

        private bool open;
        private bool wasDead;
        /// <summary>
        /// Stays true if a restore call threw, so the tick keeps retrying until normal speed is
        /// set.
        /// </summary>
        private bool scaled;
        /// <summary>
        /// Holds the last logged text, so an identical repeat is skipped.
        /// </summary>
        private string lastErr;
        /// <summary>
        /// Indexed by group id, which is also the sector index; only Build refills the lists.
        /// </summary>
        private readonly List<Weapon>[] groups = new List<Weapon>[8];
        /// <summary>
        /// Holds the last cycled index per group; Build sets every entry to -1, so the first press
        /// selects entry 0.
        /// </summary>
        private readonly int[] pick = new int[8];
        /// <summary>
        /// Holster and Equip overwrite this only with an armed type, so once set it never returns
        /// to Unarmed.
        /// </summary>
        private Weapon lastType = Weapon.Unarmed;
        private string current = "";

        public WeaponWheel()
        {
            Boot.Enter("WeaponWheel");
            for (int i = 0; i < 8; i++) groups[i] = new List<Weapon>();
            Interval = 250;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("WeaponWheel");
        }

        /// <summary>
        /// If the native call throws, scaled keeps its old value, so the tick can retry.
        /// </summary>
        private void TimeScale(bool slow)
        {
            try
            {
                Function.Call("SET_TIME_SCALE", slow ? 0.15f : 1f);
                scaled = slow;
            }
            catch { }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:WeaponWheel");
            try
            {
                Ped pl = Player.Character;
                // Another menu took ownership, so close; Close leaves the other owner's claim in
                // place.
                if (open && Ui.Owner != "wheel") Close();
                if (!Compat.Ok(pl)) return;
                bool dead = Compat.Dead(pl);
                // Acts only on the alive-to-dead transition, not on every tick while dead.
                if (dead && !wasDead)
                {
                    Close();
                    Bus.WeaponOut = false;
                }
                wasDead = dead;
                // Covers an earlier restore that failed inside TimeScale.
                if (!open && scaled) TimeScale(false);
                if (Bus.WeaponOut && !Compat.Armed(pl)) Bus.WeaponOut = false;
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private static string Pretty(Weapon w)
        {
            string n = w.ToString();
            int u = n.IndexOf('_');
            // A name with a leading or trailing underscore is kept whole.
            if (u > 0 && u < n.Length - 1) n = n.Substring(u + 1); // WeaponType_PISTOL
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (c == '_') { sb.Append(' '); continue; }
                // Splits camel case, so a name such as "BaseballBat" becomes "Baseball Bat".
                if (i > 0 && char.IsUpper(c) && char.IsLower(n[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static int GroupOf(Weapon w)
        {
            // Checks run in order and the first match decides; "sniper" is tested before "rifle",
            // so a sniper rifle lands in group 4, not group 3.
            string n = w.ToString().ToLowerInvariant();
            if (n.StartsWith("melee") || n.Contains("bat") || n.Contains("knife") || n.Contains("cue") ||
                n.Contains("axe") || n.Contains("machete") || n.Contains("hammer")) return 5;
            if (n.StartsWith("thrown") || n.Contains("grenade") || n.Contains("molotov") || n.Contains("sticky") ||
                n.Contains("bomb")) return 6;
            if (n.Contains("sniper")) return 4;
            if (n.StartsWith("heavy") || n.Contains("rocket") || n.Contains("launcher") || n.Contains("minigun") ||
                n.Contains("rpg") || n.Contains("flame")) return 4;
            if (n.Contains("smg") || n.Contains("uzi") || n.Contains("mp5") || n.Contains("p90")) return 2;
            if (n.Contains("shotgun") || n.Contains("rifle") || n.Contains("ak47") || n.Contains("m4") ||
                n.Contains("advancedmg") || n.Contains("mg")) return 3;
            return 1; // pistols, revolvers, deagles
        }

        // Rebuilds the groups from the weapon types the player carries.
        private void Build(Ped pl)
        {
            for (int i = 0; i < 8; i++) { groups[i].Clear(); pick[i] = -1; }
            // Tracks numeric ids, so enum names sharing one value are handled once.
            List<int> seen = new List<int>();
            foreach (Weapon w in Enum.GetValues(typeof(Weapon)))
            {
                int id = (int)w;
                if (id <= 0 || seen.Contains(id)) continue;
                string n = w.ToString();
                if (n.StartsWith("Misc") || n == "Unarmed" || n == "None") continue;
                seen.Add(id);
                try
                {
                    // A type whose lookup throws is treated as not carried.
                    if (!pl.Weapons.FromType(w).isPresent) continue;
                }
                catch { continue; }
                groups[GroupOf(w)].Add(w);
            }
            try { current = Pretty(pl.Weapons.CurrentType); } catch { current = ""; }
        }

        private void Open()
        {
            // Refuses to open while any owner holds input.
            if (Ui.Owner != null) return;
            Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            Build(pl);
            Ui.Owner = "wheel";
            open = true;
            TimeScale(true);
        }

        /// <summary>
        /// Clears open before restoring speed; it is safe to call when the wheel is already closed.
        /// </summary>
        private void Close()
        {
            open = false;
            if (Ui.Owner == "wheel") Ui.Owner = null;
            TimeScale(false);
        }

        /// <summary>
        /// Remembers the current weapon before switching to unarmed; WeaponOut is cleared even if
        /// the select throws.
        /// </summary>
        private void Holster(Ped pl)
        {
            try
            {
                Weapon cur = pl.Weapons.CurrentType;
                if (cur != Weapon.Unarmed) lastType = cur;
                pl.Weapons.Select(Weapon.Unarmed);
            }
            catch { }
            Bus.WeaponOut = false;
        }

        /// <summary>
        /// Reselects lastType when possible; if that throws or none is stored, it rebuilds and
        /// takes the first weapon of group 3, then 2, then 1, so melee, thrown and heavy weapons
        /// are never drawn here.
        /// </summary>
        private void Draw(Ped pl)
        {
            try
            {
                if (lastType != Weapon.Unarmed)
                {
                    pl.Weapons.Select(lastType);
                    Bus.WeaponOut = true;
                    return;
                }
            }
            catch { }
            Build(pl);
            for (int g = 3; g >= 1; g--) if (groups[g].Count > 0) { Equip(pl, groups[g][0]); return; }
            Ui.Msg("You have no weapon.");
        }

        private void Equip(Ped pl, Weapon w)
        {
            try
            {
                Weapon cur = pl.Weapons.CurrentType;
                // Saving only a different armed weapon keeps lastType useful after re-selecting
                // the same one.
                if (cur != Weapon.Unarmed && cur != w) lastType = cur;
            }
            catch { }
            try
            {
                pl.Weapons.Select(w);
                Bus.WeaponOut = true;
                current = Pretty(w);
            }
            catch { }
        }

        /// <summary>
        /// Sectors 0 and 7 act once and close; other sectors stay open so repeated presses cycle.
        /// With three weapons, pick goes -1 to 0, 1, 2, 0.
        /// </summary>
        private void Pick(int s)
        {
            Ped pl = Player.Character;
            if (!Compat.Ok(pl)) return;
            if (s == 0) { Holster(pl); Close(); return; }
            if (s == 7)
            {
                if (lastType != Weapon.Unarmed) Equip(pl, lastType);
                else Ui.Msg("No previous weapon.");
                Close();
                return;
            }
            List<Weapon> g = groups[s];
            // An empty group leaves the wheel open, so another sector can be chosen.
            if (g.Count == 0) { Ui.Msg("You carry nothing in that group."); return; }
            pick[s] = (pick[s] + 1) % g.Count;   // cycle to the next
            Equip(pl, g[pick[s]]);
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                if (open)
                {
                    // The wheel key toggles it shut, and numpad 0 and 5 also close it.
                    if (k == Cfg.KeyWheel || k == Keys.NumPad0 || k == Keys.NumPad5) { Close(); return; }
                    for (int s = 0; s < 8; s++) if (k == SectorKey[s]) { Pick(s); return; }
                    return;  // the wheel owns input while it is open
                }
                if (Ui.Owner != null) return;   // another menu is up; do not stack
                if (k == Cfg.KeyWheel) Open();
                else if (k == Cfg.KeyHolster)
                {
                    Ped pl = Player.Character;
                    if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
                    // The same key toggles between putting the weapon away and drawing one.
                    if (Compat.Armed(pl)) { Holster(pl); Ui.Msg("Weapon put away."); }
                    else Draw(pl);
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Shows the cycled weapon, or the first one before any press; melee omits ammo, and a
        /// count is added for multiple weapons. Example: two SMGs give "[6] name ammo (2)".
        /// </summary>
        private string Label(Ped pl, int s)
        {
            string tag = "[" + KeyLabel[s] + "] ";
            if (s == 0) return tag + "Hands";
            if (s == 7) return tag + "Last: " + (lastType == Weapon.Unarmed ? "-" : Pretty(lastType));
            List<Weapon> g = groups[s];
            if (g.Count == 0) return tag + SectorName[s] + ": -";
            Weapon w = g[pick[s] < 0 ? 0 : pick[s]];
            int ammo = 0;
            // A failed ammo read shows 0.
            try { ammo = pl.Weapons.FromType(w).Ammo; } catch { }
            return tag + Pretty(w) + (s == 5 ? "" : " " + ammo) + (g.Count > 1 ? " (" + g.Count + ")" : "");
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:WeaponWheel");
            try
            {
                if (!open) return;
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                Size sz = Ui.Screen;
                float cx = sz.Width * 0.5f, cy = sz.Height * 0.5f;
                // On a 1080-pixel-high screen r is 216, so sectors reach 388.8 pixels sideways and
                // 216 pixels vertically.
                float r = sz.Height * 0.2f;
                Ui.TextBox(e, cx, cy, 26, "WEAPON WHEEL  -  " + (current.Length > 0 ? current : "unarmed"),
                    Color.FromArgb(200, 0, 0, 0));
                for (int s = 0; s < 8; s++)
                {
                    // Screen y grows downward, so -90 degrees puts sector 0 at the top and sector
                    // 2 at 0 degrees on the right.
                    double a = (-90 + 45 * s) * Math.PI / 180.0;
                    float x = cx + (float)Math.Cos(a) * r * 1.8f;  // wider than tall on purpose
                    float y = cy + (float)Math.Sin(a) * r;
                    // Hands and Last are always drawn bright; empty groups are dimmed.
                    bool has = s == 0 || s == 7 || groups[s].Count > 0;
                    Ui.TextBox(e, x, y, 26, Label(pl, s),
                        has ? Color.FromArgb(190, 20, 20, 20) : Color.FromArgb(110, 0, 0, 0));
                }
                // The help text sits below the lowest sector, at 1.55 times r.
                Ui.TextBox(e, cx, cy + r * 1.55f, 50,
                    "Numpad direction = equip / next weapon in the group    Tab or 0 = close",
                    Color.FromArgb(160, 0, 0, 0));
            }
            catch { }
        }

        /// <summary>
        /// Only consecutive duplicates are suppressed; two alternating errors are both logged every
        /// time.
        /// </summary>
        private void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Wheel.log", s);
        }
    }
}
