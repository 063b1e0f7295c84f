/*
 * Keeps prop model names in fallback order and creates and removes props in the world. Spawn walks
 * one name list and returns the first object that appears, or null. Drop removes an object as
 * firmly as it can and clears the caller's reference.
 */
using System;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// Prop model lists. Spawning tries each name in turn and keeps the first that loads.
    /// </summary>
    internal static class Props
    {
        public static readonly string[] Duffel = { "CJ_HOLDALL", "CJ_MK_DRUG_BAG", "CJ_MK_DRUG_BAG2" };
        public static readonly string[] Case = { "CJ_CASE_2", "CJ_FLIGHT_CASE_1" };
        public static readonly string[] Garbage = { "CJ_BIN_BAG_PICKUP", "CJ_BIN_BAG_PICKUP2" };
        public static readonly string[] Package = { "CJ_COKE_PACK", "CJ_BICCIE_BOX", "CJ_REDWOOD_BOX_1", "CJ_JOJO_BOX1" };
        public static readonly string[] Cash = { "CJ_CASH_PILE_1", "CJ_CASH_PILE_3", "CJ_BANK_MON" };

        /// <summary>
        /// Each inner array is its own fallback list for Spawn. The two-name rows hold the same
        /// pair in swapped order, so each prefers a different model.
        /// </summary>
        public static readonly string[][] Gun = new string[][]
        {
            new string[]{ "CJ_PROP_GLOCK" }, new string[]{ "CJ_PROP_EAGLE" },
            new string[]{ "CJ_PROP_UZI" }, new string[]{ "CJ_PROP_MP5" },
            new string[]{ "CJ_PROP_PUMPSHOT", "CJ_PROP_SHOTGUN" }, new string[]{ "CJ_PROP_SHOTGUN", "CJ_PROP_PUMPSHOT" },
            new string[]{ "CJ_PROP_AK47" }, new string[]{ "CJ_PROP_M4" },
            new string[]{ "CJ_PROP_PSG1", "CJ_PROP_RIFLE" }, new string[]{ "CJ_PROP_RIFLE", "CJ_PROP_PSG1" },
            new string[]{ "CJ_PROP_RPG" }, new string[]{ "CJ_PROP_GRENADE" },
            new string[]{ "CJ_PROP_MOLOTOV" }, new string[]{ "CJ_KNIFE" }, new string[]{ "CJ_PROP_KNIFE" },
        };

        public static GTA.Object Spawn(string[] names, Vector3 pos)
        {
            // Array order is priority: the first name that yields an existing object wins.
            foreach (string n in names)
            {
                try
                {
                    Model m = new Model(n);
                    // An invalid model is skipped without any create call.
                    if (!m.isValid) { continue; }
                    GTA.Object o = World.CreateObject(m, pos);
                    // A null or non-existent result falls through to the next name, as does any
                    // exception.
                    if (o != null && o.Exists()) return o;
                }
                catch { }
            }
            // Reached when every name fails or the array is empty, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Takes a ref so the caller's own field ends up cleared.
        /// </summary>
        public static void Drop(ref GTA.Object o)
        {
            if (o != null)
            {
                // Delete is the hard removal; hiding and burying the prop covers an
                // engine that would not take it.
                try { o.Delete(); } catch { }
                try
                {
                    if (o.Exists())
                    {
                        o.Visible = false;
                        // Moved below the map out of view. NoLongerNeeded then leaves the leftover
                        // to the engine.
                        o.Position = new Vector3(0, 0, -100);
                        o.NoLongerNeeded();
                    }
                }
                catch { }
            }
            // Nulled even when o was already null or deletion threw, so calling this twice is
            // harmless.
            o = null;
        }
    }
}
