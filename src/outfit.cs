/*
 * Runs an in-game clothing menu for the player's ped. Opening it reads every component and prop
 * the ped wears into a list of categories. Number-pad keys then step items and colours, and each
 * change is applied at once through native calls. An options page marks the shown item as
 * balaclava or duffel bag, saves or wears three outfit slots in GTA4Outfits.txt, or undoes
 * everything. The menu holds Ui.Owner while open, and the tick handler closes it when that
 * ownership is lost, the ped dies or it enters a vehicle; after each change SyncMarked reports
 * over Bus whether the marked items are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul {
    public class Outfit : Script {
        /// <summary>
        /// Read once when the class loads. The same key both opens and closes the menu.
        /// </summary>
        private static readonly Keys KeyOpen = Keybinds.Get("outfit");

        /// <summary>
        /// Indexed by component slot number, so Read picks names by slot and not by display
        /// position.
        /// </summary>
        private static readonly string[] CompNames = new string[] {
            "Head", "Upper body", "Lower body", "Bags (suse)", "Hands", "Feet",
            "Jacket", "Hair", "Extra (sus2)", "Teeth", "Face"
        };
        private static readonly string[] PropNames = new string[] {
            "Hat / mask prop", "Glasses prop", "Prop 2", "Prop 3"
        };
        /// <summary>
        /// Prop indices 0 to 29 are accepted. Read and WearPreset turn anything outside that range
        /// into -1 (no prop).
        /// </summary>
        private const int MaxPropIndex = 30;

        private sealed class Cat {
            public string Name;
            public int Kind;            // 1 = prop, 2 = clothing component
            /// <summary>
            /// Component slot 0 to 10 for Kind 2, prop anchor 0 to 3 for Kind 1.
            /// </summary>
            public int Slot;
            public int Cur;             // current item, -1 = none
            /// <summary>
            /// Colour index, used only for components.
            /// </summary>
            public int CurTex;
            public int OpenCur;         // as the player was dressed when the menu opened
            public int OpenTex;
            public int PlainCur;        // as first read
            public int PlainTex;
        }

        private GTA.Ped Who() {
            return Player.Character;
        }

        public static string ModelKey(GTA.Ped p) {
            return Util.ModelKey(p);
        }

        /// <summary>
        /// Rebuilt by Read on each opening. sel and the drawing code index into it.
        /// </summary>
        private readonly List<Cat> cats = new List<Cat>();
        /// <summary>
        /// Option rows as (action id, label). The id is what ActOption acts on.
        /// </summary>
        private readonly List<KeyValuePair<int, string>> optRows = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// One-line message shown under the menu.
        /// </summary>
        private string status = "";
        private string OutfitFile {
            get {
                return Path.Combine(Game.InstallFolder, "GTA4Outfits.txt");
            }
        }

        public Outfit() {
            Boot.Enter("Outfit");
            // Tick runs every 500 ms, so closing on death or vehicle entry can lag by up to that
            // long.
            Interval = 500;
            // Lets other scripts open this menu for marking through Bus.GearFinder.
            Bus.GearFinder = name => OpenFor(name);
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            Boot.Done("Outfit");
        }

        private int CompCount(GTA.Ped pl, int slot) {
            // Gives 0 when the native call fails, which Read and Apply treat as a slot with
            // nothing to change.
            try { return Function.Call<int>("GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS", Compat.A(pl), slot); } catch { return 0; }
        }
        private int TexCount(GTA.Ped pl, int slot, int item) {
            try {
                int n = Function.Call<int>("GET_NUMBER_OF_CHAR_TEXTURE_VARIATIONS", Compat.A(pl), slot, item);
                // Never below 1, so callers can subtract 1 for the highest colour index without
                // going negative.
                return n > 0 ? n : 1;
            } catch { return 1; }
        }

        // Read everything the ped is currently wearing: one entry per component
        // that has variations, in the order below, then one per prop.
        private void Read(GTA.Ped pl) {
            cats.Clear();
            // Display order of the eleven component slots. Slots without drawable variations are
            // left out.
            int[] order = new int[] { 0, 7, 10, 9, 1, 2, 6, 4, 5, 3, 8 };
            foreach (int slot in order) {
                if (CompCount(pl, slot) <= 0) continue;
                Cat c = new Cat { Name = CompNames[slot], Kind = 2, Slot = slot };
                // If reading fails, item and colour stay 0.
                try {
                    c.Cur = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(pl), slot);
                    c.CurTex = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(pl), slot);
                } catch {
                }
                // OpenCur and OpenTex are what reset and undo return to; they start equal to what
                // is worn now.
                c.PlainCur = c.OpenCur = c.Cur;
                c.PlainTex = c.OpenTex = c.CurTex;
                cats.Add(c);
            }
            for (int p = 0; p < PropNames.Length; p++) {
                Cat c = new Cat { Name = PropNames[p], Kind = 1, Slot = p, Cur = -1 };
                // Prop indices below -1, or at MaxPropIndex and above, are taken as no prop.
                c.Cur = Compat.PropIndex(pl, p);
                if (c.Cur < -1 || c.Cur >= MaxPropIndex) c.Cur = -1;
                c.PlainCur = c.OpenCur = c.Cur;
                cats.Add(c);
            }
        }

        /// <summary>
        /// Pushes one category onto the ped. For a component, item and colour are clamped to what
        /// the ped has and written back into c. For example, with 4 items an item of 6 becomes 3,
        /// and colour 5 on an item with 2 colours becomes 1, so the menu shows what was actually
        /// applied. Failures are logged, not thrown.
        /// </summary>
        private void Apply(GTA.Ped pl, Cat c) {
            try {
                if (c.Kind == 1) {
                    // A Cur below 0 removes the prop at that anchor.
                    if (c.Cur < 0) Function.Call("CLEAR_CHAR_PROP", Compat.A(pl), c.Slot);
                    else Function.Call("SET_CHAR_PROP_INDEX", Compat.A(pl), c.Slot, c.Cur);
                } else {
                    int cnt = CompCount(pl, c.Slot);
                    if (cnt <= 0) return;
                    c.Cur = Math.Max(0, Math.Min(cnt - 1, c.Cur));
                    c.CurTex = Math.Max(0, Math.Min(TexCount(pl, c.Slot, c.Cur) - 1, c.CurTex));
                    Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(pl), c.Slot, c.Cur, c.CurTex);
                }
            } catch (Exception e) {
                LogOnce(e.ToString());
            }
        }

        // Tell the mask and bag handlers whether the marked items are shown now.
        private void SyncMarked() {
            try {
                GearItem mk = Gear.Get("mask");
                GearItem bg = Gear.Get("bag");
                bool isMask = false;
                bool isBag = false;
                // A mark counts as shown if any category matches it by OutfitCodec.IsWorn.
                foreach (Cat c in cats) {
                    if (OutfitCodec.IsWorn(mk.Kind, mk.Slot, mk.A, c.Kind, c.Slot, c.Cur)) isMask = true;
                    if (OutfitCodec.IsWorn(bg.Kind, bg.Slot, bg.A, c.Kind, c.Slot, c.Cur)) isBag = true;
                }
                // Kind 0 means nothing is marked. SetMasked is called only when the shown state
                // differs from Bus.Masked, so repeated changes don't toggle it again.
                if (mk.Kind != 0 && Bus.SetMasked != null && isMask != Bus.Masked) {
                    Util.Trace("outfit: mask " + (isMask ? "on" : "off"));
                    Bus.SetMasked(isMask);
                }
                // Unlike the mask, EquipBag is called on every sync while the bag item is shown.
                if (bg.Kind != 0 && isBag && Bus.EquipBag != null) {
                    Util.Trace("outfit: bag on");
                    Bus.EquipBag();
                }
                // The bag was taken off here but is still carried: say it comes back.
                if (bg.Kind != 0) {
                    if (bagWasOn && !isBag && Bus.HasBag != null && Bus.HasBag())
                        status = "You still carry your bag: it goes back on when you close the menu.";
                    // bagWasOn keeps the previous sync's answer, so the notice appears only on the
                    // change from shown to not shown.
                    bagWasOn = isBag;
                    // On is only raised here, never lowered.
                    bg.On = isBag || bg.On;
                }
            } catch (Exception e) {
                LogOnce(e.ToString());
            }
        }

        private void ChangeItem(int dir) {
            GTA.Ped pl = Who();
            if (!Compat.Ok(pl) || cats.Count == 0) return;
            // sel stays within cats while the menu is active, because Open refuses an empty list.
            Cat c = cats[sel];
            if (c.Kind == 1) {
                c.Cur = OutfitCodec.Next(c.Cur, dir, MaxPropIndex, true);
            } else {
                c.Cur = OutfitCodec.Next(c.Cur, dir, CompCount(pl, c.Slot), false);
                // A new item may have fewer colours, so the colour goes back to 0.
                c.CurTex = 0;
            }
            Util.Trace("outfit: " + c.Name + " item " + c.Cur);
            Apply(pl, c);
            SyncMarked();
        }

        private void ChangeTex(int dir) {
            GTA.Ped pl = Who();
            if (!Compat.Ok(pl) || cats.Count == 0) return;
            Cat c = cats[sel];
            // Props have no colours here, and a component reading below 0 has no item to colour.
            if (c.Kind == 1 || c.Cur < 0) return;
            int n = TexCount(pl, c.Slot, c.Cur);
            // A count of 1 also covers a failed count, since TexCount returns 1 in that case.
            if (n <= 1) {
                status = "This item has only one colour.";
                return;
            }
            c.CurTex = OutfitCodec.Next(c.CurTex, dir, n, false);
            Apply(pl, c);
            SyncMarked();
        }

        // Put the whole category back the way it was when the menu opened.
        private void ResetCategory() {
            GTA.Ped pl = Who();
            if (!Compat.Ok(pl) || cats.Count == 0) return;
            Cat c = cats[sel];
            c.Cur = c.OpenCur;
            c.CurTex = c.OpenTex;
            Apply(pl, c);
            status = c.Name + " is back as it was.";
            SyncMarked();
        }

        private void Open() {
            // Another menu owns the screen. Returning leaves active false, which OpenFor checks.
            if (Ui.Owner != null) return;
            GTA.Ped pl = Player.Character;
            if (!Compat.Ok(pl) || Compat.Dead(pl)) return;
            bool inVeh = false;
            try { inVeh = pl.isInVehicle(); } catch { }
            if (inVeh) {
                Ui.Msg("Get out of the vehicle to change your clothes.");
                return;
            }
            // Re-reads the ped at each opening, so reset and undo target the clothes worn at this
            // opening.
            Read(pl);
            if (cats.Count == 0) {
                Ui.Msg("This character has no clothes to change.");
                return;
            }
            Ui.Owner = "outfit";
            active = true;
            optionsOpen = false;
            sel = 0;
            status = "";
            Util.Trace("outfit: opened with " + cats.Count + " categories");
        }

        // Opens the menu for marking the balaclava or the bag and puts the
        // selection on the bag category where that applies.
        private void OpenFor(string name) {
            Open();
            // Open was refused (another menu, dead, in a vehicle, or nothing to change), so a
            // phone message explains how to open it.
            if (!active) {
                Phone.Send("OUTFIT", "PRESS O ON FOOT TO OPEN THE OUTFIT SELECTOR AND MARK YOUR " + (name == "bag" ? "DUFFEL BAG" : "BALACLAVA") + ".");
                return;
            }
            if (name == "bag") {
                Cat bag = BagCat();
                // The bag category is component slot 3. Without it, the selection stays on the
                // first category.
                if (bag != null) sel = cats.IndexOf(bag);
                status = "Pick the duffel bag item here with 4/6, then 5 > mark it as your duffel bag.";
            } else status = "Find your balaclava (4/6 here, 8/2 for other categories), then 5 > mark it as your balaclava.";
        }

        private void Close() {
            active = false;
            optionsOpen = false;
            // Releases the screen only if this menu still holds it, so another menu's ownership is
            // left alone.
            if (Ui.Owner == "outfit") Ui.Owner = null;
            optRows.Clear();
        }

        private Cat BagCat() {
            foreach (Cat c in cats)
                if (c.Kind == 2 && c.Slot == 3) return c;
            return null;
        }

        private void BuildOptions() {
            optRows.Clear();
            optRows.Add(new KeyValuePair<int, string>(1, "Mark the item I see here as my BALACLAVA / MASK"));
            optRows.Add(new KeyValuePair<int, string>(2, "Mark the item in the BAGS category as my DUFFEL BAG"));
            optRows.Add(new KeyValuePair<int, string>(4, "Clear the balaclava setting"));
            optRows.Add(new KeyValuePair<int, string>(5, "Clear the duffel bag setting"));
            // Save rows are listed for all three slots; wear rows only for slots found in the
            // file, which is read again on each PresetExists call.
            for (int i = 1; i <= 3; i++)
                optRows.Add(new KeyValuePair<int, string>(10 + i, "Save this outfit in slot " + i + (PresetExists(i) ? "  (overwrites)" : "")));
            for (int i = 1; i <= 3; i++)
                if (PresetExists(i)) optRows.Add(new KeyValuePair<int, string>(20 + i, "Wear outfit slot " + i));
            // The undo-all row uses MaxPropIndex (30) as its id, and ActOption matches the same
            // constant.
            optRows.Add(new KeyValuePair<int, string>(MaxPropIndex, "Undo all changes since I opened the selector"));
            optRows.Add(new KeyValuePair<int, string>(0, "Back"));
            optSel = 0;
        }

        // The plain item for a category: what was worn when the menu opened if
        // the category has been changed since, otherwise item 0.
        private static void Baseline(Cat c, out int draw, out int tex) {
            // For example, opened wearing item 2, stepped to 5 and marked gives a baseline of item
            // 2 with its opening colour. Opened already wearing 5 and marked unchanged gives a
            // baseline of 0/0.
            if (c.Cur != c.OpenCur || c.CurTex != c.OpenTex) { draw = c.OpenCur; tex = c.OpenTex; }
            else { draw = 0; tex = 0; }
        }

        private string MaskName {
            get {
                return "mask";
            }
        }

        private void Mark(string name) {
            if (name == "mask") name = MaskName;
            bool isMask = name.StartsWith("mask");
            GTA.Ped pl = Who();
            if (!Compat.Ok(pl)) return;
            // Starts from the selected category. A bag mark switches to the BAGS category and
            // moves the selection there.
            Cat c = cats[sel];
            if (name == "bag") {
                c = BagCat();
                if (c == null) {
                    status = "This character has no BAGS category.";
                    return;
                }
                sel = cats.IndexOf(c);
            }
            // A prop mark needs a shown prop, and a bag mark needs an item other than 0.
            if (c.Kind == 1 && c.Cur < 0) {
                status = "Nothing is shown in this category - pick the item first (4/6).";
                return;
            }
            if (c.Kind == 2 && c.Cur == 0 && name == "bag") {
                status = "The BAGS category shows item 0 (no bag). Pick the duffel bag with 4/6 first.";
                return;
            }
            int baseDraw, baseTex;
            // Props have no baseline, so -1 is stored for them.
            if (c.Kind == 2) Baseline(c, out baseDraw, out baseTex); else { baseDraw = -1; baseTex = -1; }
            GearItem g = Gear.Get(name);
            // The mark records category, item and colour, stores the baseline as the known plain
            // look, and sets On and the Orig values back to unset before Gear.Save writes it.
            g.Kind = c.Kind;
            g.Slot = c.Slot;
            g.A = c.Cur;
            g.B = c.Kind == 2 ? c.CurTex : 0;
            g.KnownDraw = baseDraw;
            g.KnownTex = baseTex;
            g.On = false;
            g.OrigDraw = -1;
            g.OrigTex = -1;
            Gear.Save();
            // Put the ped back to the plain baseline too.
            if (c.Kind == 1) c.Cur = -1;
            else {
                c.Cur = baseDraw;
                c.CurTex = baseTex;
            }
            // After the ped is put back to the baseline, the marked item is no longer shown.
            Apply(pl, c);
            // The mask is now off the ped, so a masked state is turned off to match.
            if (name == "mask" && Bus.Masked && Bus.SetMasked != null) Bus.SetMasked(false);
            Util.Trace("outfit: marked " + name + " kind " + g.Kind + " slot " + g.Slot + " item " + g.A + "/" + g.B + " plain " + baseDraw + "/" + baseTex);
            Ui.Msg((isMask ? "Balaclava" : "Duffel bag") + " saved (" + c.Name + " item " + g.A + "). " + (isMask ? "H puts it on and takes it off. Your bodyguards put on helmets when you do." : "It shows on your back while you carry a bag."));
            status = "Saved as " + (isMask ? "balaclava" : "duffel bag") + " (" + c.Name + " #" + g.A + ").";
        }

        private void Clear(string name) {
            if (name == "mask") name = MaskName;
            GearItem g = Gear.Get(name);
            // Kind 0 is what SyncMarked and Marked treat as nothing marked.
            g.Kind = 0;
            g.On = false;
            g.OrigDraw = -1;
            g.KnownDraw = -1;
            g.KnownTex = -1;
            Gear.Save();
            status = (name.StartsWith("mask") ? "Balaclava" : "Duffel bag") + " setting cleared.";
        }

        private void ActOption(int id) {
            GTA.Ped pl = Who();
            if (!Compat.Ok(pl)) return;
            if (id == 1) Mark("mask");
            else if (id == 2) Mark("bag");
            else if (id == 4) Clear("mask");
            else if (id == 5) Clear("bag");
            else if (id >= 11 && id <= 13) {
                // Ids 11 to 13 save to slots 1 to 3; ids 21 to 23 wear them.
                SavePreset(id - 10);
                status = "Outfit saved in slot " + (id - 10) + ".";
            } else if (id >= 21 && id <= 23) {
                WearPreset(pl, id - 20);
                status = "Wearing outfit slot " + (id - 20) + ".";
                // Wearing a slot can show or hide a marked item, so the marks are synced again.
                SyncMarked();
            } else if (id == MaxPropIndex) {
                // Undo-all returns every category to its opening values and applies them one by
                // one.
                foreach (Cat c in cats) {
                    c.Cur = c.OpenCur;
                    c.CurTex = c.OpenTex;
                    Apply(pl, c);
                }
                status = "Everything is back as it was.";
                SyncMarked();
            }
            // Every action returns from the options page to the main menu.
            optionsOpen = false;
            optRows.Clear();
        }

        // ---- outfit presets --------------------------------------------------
        // One line per slot, "outfitN=" followed by the encoded items, in
        // GTA4Outfits.txt: what the ped is wearing on the categories this menu
        // shows. Wearing an outfit applies those values to matching categories.
        private Dictionary<int, string> LoadPresets() {
            Dictionary<int, string> all = new Dictionary<int, string>();
            try {
                if (File.Exists(OutfitFile)) {
                    foreach (string line in File.ReadAllLines(OutfitFile)) {
                        int eq = line.IndexOf('=');
                        int n;
                        // The key is the number between "outfit" and "=". A line without "=" or
                        // with a non-numeric key is skipped, and a later line for the same number
                        // wins.
                        if (eq > 0 && line.StartsWith("outfit") && int.TryParse(line.Substring(6, eq - 6), out n))
                            all[n] = line.Substring(eq + 1);
                    }
                }
            } catch {
            }
            // A missing or unreadable file gives an empty set.
            return all;
        }

        private bool PresetExists(int n) {
            return LoadPresets().ContainsKey(n);
        }

        private void SavePreset(int n) {
            Dictionary<int, string> all = LoadPresets();
            List<int[]> items = new List<int[]>();
            // Each category becomes four numbers: kind, slot, item and colour (0 for props).
            foreach (Cat c in cats) items.Add(new int[] { c.Kind, c.Slot, c.Cur, c.Kind == 2 ? c.CurTex : 0 });
            all[n] = OutfitCodec.Encode(items);
            try {
                List<string> lines = new List<string>();
                // The file is rewritten from the loaded entries plus this one. Lines that were not
                // outfitN= entries are not carried over.
                foreach (KeyValuePair<int, string> kv in all) lines.Add("outfit" + kv.Key + "=" + kv.Value);
                File.WriteAllLines(OutfitFile, lines.ToArray());
            } catch (Exception e) {
                LogOnce(e.ToString());
            }
        }

        private void WearPreset(GTA.Ped pl, int n) {
            Dictionary<int, string> all = LoadPresets();
            string raw;
            if (!all.TryGetValue(n, out raw)) return;
            foreach (int[] item in OutfitCodec.Decode(raw)) {
                foreach (Cat c in cats) {
                    // Entries are matched by kind and slot. Categories the preset doesn't name
                    // keep what they have, and entries for categories this ped lacks are ignored.
                    if (c.Kind != item[0] || c.Slot != item[1]) continue;
                    c.Cur = item[2];
                    c.CurTex = item[3];
                    // Props past the accepted range are cleared; component values are clamped by
                    // Apply.
                    if (c.Kind == 1 && c.Cur >= MaxPropIndex) c.Cur = -1;
                    Apply(pl, c);
                }
            }
        }

        /// <summary>
        /// Death state from the last tick, so the menu closes only on the change into death.
        /// </summary>
        private bool wasDead;
        private bool bagWasOn;

        // ---- state -----------------------------------------------------------

        private int sel;
        /// <summary>
        /// Index into optRows, reset to 0 each time the options are built.
        /// </summary>
        private int optSel;
        private bool active;
        private bool optionsOpen;

        private void OnTick(object sender, EventArgs e) {
            Crumb.Set("T:Outfit");
            try {
                GTA.Ped pl = Player.Character;
                if (active && Ui.Owner != "outfit") Close();   // another menu took the screen
                // A missing ped counts as dead.
                bool dead = !Compat.Ok(pl) || Compat.Dead(pl);
                if (dead && !wasDead && active) Close();
                wasDead = dead;
                if (active) {
                    bool inVeh = false;
                    try { inVeh = pl.isInVehicle(); } catch { }
                    // Entering a vehicle closes the menu, matching the on-foot rule in Open.
                    if (inVeh) Close();
                }
            } catch (Exception ex) {
                LogOnce(ex.ToString());
            }
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e) {
            try {
                // All comparisons below use the key as mapped by Ui.Pad.
                Keys k = Ui.Pad(e.Key);
                if (k == KeyOpen) {
                    if (active) Close(); else Open();
                    return;
                }
                if (!active) return;
                if (optionsOpen) {
                    // Selection wraps around: with 8 rows, 8 on row 0 goes to row 7, and 2 on row
                    // 7 goes to row 0.
                    if (k == Keys.NumPad8) optSel = (optSel + optRows.Count - 1) % optRows.Count;
                    else if (k == Keys.NumPad2) optSel = (optSel + 1) % optRows.Count;
                    else if (k == Keys.NumPad5) {
                        int id = optRows[optSel].Key;
                        // Id 0 is the Back row.
                        if (id == 0) { optionsOpen = false; optRows.Clear(); }
                        else ActOption(id);
                    } else if (k == Keys.NumPad0) { optionsOpen = false; optRows.Clear(); }
                    return;
                }
                // Status is cleared before each main-menu key, so a message lasts until the next
                // key press.
                status = "";
                if (k == Keys.NumPad8) sel = (sel + cats.Count - 1) % cats.Count;
                else if (k == Keys.NumPad2) sel = (sel + 1) % cats.Count;
                else if (k == Keys.NumPad4) ChangeItem(-1);
                else if (k == Keys.NumPad6) ChangeItem(1);
                else if (k == Keys.NumPad9) ChangeTex(1);
                else if (k == Keys.NumPad3) ChangeTex(-1);
                else if (k == Keys.NumPad1) ResetCategory();
                else if (k == Keys.NumPad5) { BuildOptions(); optionsOpen = true; status = ""; }
                else if (k == Keys.NumPad0) Close();
            } catch (Exception ex) {
                LogOnce(ex.ToString());
            }
        }

        /// <summary>
        /// Tags a category by kind and slot only, whatever item it shows. Kind 0 means unmarked.
        /// </summary>
        private string Marked(Cat c) {
            string tag = "";
            GearItem mk = Gear.Get(MaskName);
            GearItem bg = Gear.Get("bag");
            if (mk.Kind == c.Kind && mk.Kind != 0 && mk.Slot == c.Slot) tag += " [BALACLAVA " + mk.A + "]";
            if (bg.Kind == c.Kind && bg.Kind != 0 && bg.Slot == c.Slot) tag += " [BAG " + bg.A + "]";
            return tag;
        }

        private void OnDraw(object sender, GraphicsEventArgs e) {
            Crumb.Set("D:Outfit");
            try {
                if (!active || cats.Count == 0) return;
                List<string> lines = new List<string>();
                if (optionsOpen) {
                    lines.Add("OUTFIT OPTIONS - " + cats[sel].Name.ToUpper());
                    lines.Add("8/2 select   5 do it   0 back");
                    for (int i = 0; i < optRows.Count; i++) lines.Add((i == optSel ? "> " : "  ") + optRows[i].Value);
                } else {
                    lines.Add("OUTFIT   (O or 0 = close, your outfit stays)");
                    lines.Add("8/2 category  4/6 item  9/3 colour  1 undo  5 options");
                    // Shows at most 12 rows and keeps the selection about six rows from the top.
                    // With 15 categories and sel 10, first is min(5, 3) = 3, so rows 3 to 14 show;
                    // with sel 2, first is 0.
                    int first = Math.Max(0, Math.Min(sel - 5, cats.Count - 12));
                    for (int i = first; i < cats.Count && i < first + 12; i++) {
                        Cat c = cats[i];
                        string item = c.Kind == 1
                            ? (c.Cur < 0 ? "none" : "#" + c.Cur)
                            : "#" + c.Cur + " colour " + c.CurTex;
                        // " *" marks a category changed since the menu opened.
                        lines.Add((i == sel ? "> " : "  ") + c.Name + ": " + item + (c.Cur != c.OpenCur || c.CurTex != c.OpenTex ? " *" : "") + Marked(c));
                    }
                }
                if (status.Length > 0) lines.Add(status);
                Ui.LeftAt(e, 0.44f, lines);
            } catch {
            }
        }

        private string lastErr;
        private void LogOnce(string s) {
            // Only a repeat of the immediately previous message is dropped. A different error in
            // between lets the same one be logged again.
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4Outfit.log", s);
        }
    }
}
