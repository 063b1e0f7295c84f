/*
 * Keeps one wearable record per name, loaded once from a semicolon-separated file in the game
 * folder, with an older single-mask file used only when the main file is absent. Apply puts an
 * item on or takes it off a ped through native calls. For component items it captures the
 * variation shown before the item goes on, and restores it when the item comes off. IsWorn reads
 * the ped's actual state, while MarkWorn only sets the in-memory flag, and Refresh re-applies the
 * item or takes it off based on the wanted state. Load must run before a record's Kind is trusted:
 * Configured, Apply, IsWorn and Refresh call it, but Get and MarkWorn do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    // A wearable is either a prop or a component variation. Each record holds how to put it on, how to take it off, and the stock variation to restore.
    //
    // KnownDraw/KnownTex keep the last stock variation seen before the item went on. They are saved with the record, so the item can still be taken off correctly after a restart.
    internal static class Gear
    {
        /// <summary>
        /// Load creates records for both names, so every later Save writes a line for each of them,
        /// configured or not.
        /// </summary>
        public const string Mask = "mask", Bag = "bag";
        /// <summary>
        /// Any name passed to Get is added here for good, so it also appears in every later Save.
        /// </summary>
        private static readonly Dictionary<string, GearItem> items = new Dictionary<string, GearItem>();
        private static bool loaded;

        private static string FilePath { get { return Path.Combine(Game.InstallFolder, "GTA4Gear.txt"); } }

        /// <summary>
        /// Never returns null; an unknown name gets a fresh record under that name instead.
        /// </summary>
        public static GearItem Get(string name)
        {
            GearItem it;
            if (!items.TryGetValue(name, out it))
            {
                it = new GearItem();
                it.Name = name;
                items[name] = it;
            }
            return it;
        }

        public static bool Configured(string name) { Load(); return Get(name).Kind != 0; }

        public static void Load()
        {
            if (loaded) return;
            // Set before reading, so a malformed line that throws ends loading for this session;
            // records parsed before it keep their values and later lines are never read.
            loaded = true;
            Get(Mask);
            Get(Bag);
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] p = line.Split(';');
                        // Lines with fewer than five fields are skipped, and five or six fields
                        // leave the Known pair untouched. For example, "mask;2;1;5;0;3;0" gives
                        // Kind 2, Slot 1, A 5, B 0, KnownDraw 3, KnownTex 0.
                        if (p.Length < 5) continue;
                        GearItem it = Get(p[0]);
                        it.Kind = int.Parse(p[1]);
                        it.Slot = int.Parse(p[2]);
                        it.A = int.Parse(p[3]);
                        it.B = int.Parse(p[4]);
                        if (p.Length >= 7) { it.KnownDraw = int.Parse(p[5]); it.KnownTex = int.Parse(p[6]); }
                    }
                }
                else
                {
                    // Lift a previous build's mask over, rather than making the princess go and buy it again.
                    string oldFile = Path.Combine(Game.InstallFolder, "GTA4Mask.txt");
                    if (File.Exists(oldFile))
                    {
                        // The old file holds a single four-field line for the mask only, so no
                        // Known pair comes from it.
                        string[] p = File.ReadAllText(oldFile).Trim().Split(';');
                        GearItem m = Get(Mask);
                        m.Kind = int.Parse(p[0]);
                        m.Slot = int.Parse(p[1]);
                        m.A = int.Parse(p[2]);
                        m.B = int.Parse(p[3]);
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (GearItem it in items.Values)
                    lines.Add(it.Name + ";" + it.Kind + ";" + it.Slot + ";" + it.A + ";" + it.B + ";" + it.KnownDraw + ";" + it.KnownTex);
                // Write errors are swallowed; the records in memory are unchanged either way.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        public static void Apply(string name, Ped pl, bool on)
        {
            Load();
            GearItem it = Get(name);
            if (it.Kind == 0 || !Compat.Ok(pl)) return;
            try
            {
                if (it.Kind == 1)
                {
                    if (on) Function.Call("SET_CHAR_PROP_INDEX", Compat.A(pl), it.Slot, it.A);
                    else if (it.On) Function.Call("CLEAR_CHAR_PROP", Compat.A(pl), it.Slot);
                }
                else if (on)
                {
                    // Capture happens only on the off-to-on transition. Re-applying while already
                    // on must not overwrite OrigDraw with the item's own values.
                    if (!it.On)
                    {
                        int curDraw = Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(pl), it.Slot);
                        int curTex = Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(pl), it.Slot);
                        // Only a variation other than the item itself is genuine stock; if the item already shows, fall back to the saved stock.
                        if (curDraw != it.A || curTex != it.B)
                        {
                            it.OrigDraw = curDraw;
                            it.OrigTex = curTex;
                            it.KnownDraw = curDraw;
                            it.KnownTex = curTex;
                            // Saved at once, so the stock pair survives a restart while the item
                            // is still on.
                            Save();
                        }
                        else if (it.KnownDraw >= 0)
                        {
                            it.OrigDraw = it.KnownDraw;
                            it.OrigTex = it.KnownTex;
                        }
                    }
                    Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(pl), it.Slot, it.A, it.B);
                }
                else if (it.On)
                {
                    // Restore order: the pair captured this session, then the saved Known pair,
                    // then 0. Both lines test OrigDraw, so drawable and texture always come from
                    // the same source. Example: OrigDraw -1, KnownDraw 3, KnownTex 1 restores 3,1.
                    int draw = it.OrigDraw >= 0 ? it.OrigDraw : it.KnownDraw >= 0 ? it.KnownDraw : 0;
                    int tex = it.OrigDraw >= 0 ? it.OrigTex : it.KnownTex >= 0 ? it.KnownTex : 0;
                    Function.Call("SET_CHAR_COMPONENT_VARIATION", Compat.A(pl), it.Slot, draw, tex);
                    // Cleared so the next put-on captures afresh.
                    it.OrigDraw = -1;
                }
                // Reached only when no native call threw, so a failed call leaves the flag as it
                // was.
                it.On = on;
            }
            catch { }
        }

        public static bool IsWorn(string name, Ped pl)
        {
            Load();
            GearItem it = Get(name);
            if (it.Kind == 0 || !Compat.Ok(pl)) return false;
            try
            {
                // Kind 1 compares only the prop in the slot with A; other kinds need both drawable
                // equal to A and texture equal to B. This reads the ped, so it can disagree with
                // the On flag.
                if (it.Kind == 1) return Compat.PropIndex(pl, it.Slot) == it.A;
                return Function.Call<int>("GET_CHAR_DRAWABLE_VARIATION", Compat.A(pl), it.Slot) == it.A
                    && Function.Call<int>("GET_CHAR_TEXTURE_VARIATION", Compat.A(pl), it.Slot) == it.B;
            }
            catch { return false; }
        }

        /// <summary>Record that this process believes the item is worn, without touching the model.</summary>
        public static void MarkWorn(string name, bool worn)
        {
            // Neither loads nor saves.
            Get(name).On = worn;
        }

        public static void Refresh(string name, Ped pl, bool shouldBeOn)
        {
            Load();
            GearItem it = Get(name);
            if (it.Kind == 0) return;
            // Turning on reissues the native call every time; turning off runs only when the
            // record is marked on.
            if (shouldBeOn) Apply(name, pl, true);
            else if (it.On) Apply(name, pl, false);
        }
    }
}
