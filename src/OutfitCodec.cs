using System;
using System.Collections.Generic;

namespace GTA4Overhaul
{
    /// <summary>
    /// A saved outfit is just a bounded list of worn-piece entries:
    ///   each entry = [kind, slot, drawableOrProp, texture], kind 1 = prop, kind 2 = component.
    /// Encoded as "p0,0,5;c3,2,0".
    /// </summary>
    internal static class OutfitCodec
    {
        public static string Encode(List<int[]> parts)
        {
            List<string> bits = new List<string>();
            // Any kind other than 2 is written as a prop.
            foreach (int[] p in parts) bits.Add((p[0] == 2 ? "c" : "p") + p[1] + "," + p[2] + "," + p[3]);
            return string.Join(";", bits.ToArray());
        }

        /// <summary>
        /// Decode an outfit string into bounded component/prop entries.
        /// kind: 2=component, 1=prop, 0=invalid.
        /// Each row = [kind, slot, drawableOrProp, texture].
        /// </summary>
        public static List<int[]> Decode(string text)
        {
            List<int[]> list = new List<int[]>();
            if (String.IsNullOrEmpty(text)) return list;

            string[] rows = text.Split(';');

            foreach (string row in rows)
            {
                try
                {
                    // The shortest valid row, like "c0,0", is four characters.
                    if (row.Length < 4)
                        continue;

                    int kind = row[0] == 'c' ? 2 :
                               row[0] == 'p' ? 1 : 0;

                    if (kind == 0)
                        continue;

                    string[] bits = row.Substring(1).Split(',');
                    if (bits.Length < 3)
                        continue;

                    int slot = int.Parse(bits[0]);
                    int item = int.Parse(bits[1]);
                    int tex = int.Parse(bits[2]);

                    // Reject pathological values from edited save files
                    if (slot < 0 || slot > 10 ||
                        item < -1 || item > 200 ||
                        tex < 0 || tex > 60)
                        continue;

                    list.Add(new int[] { kind, slot, item, tex });
                }
                catch
                {
                    // Reject only the broken row
                    continue;
                }
            }

            return list;
        }

        /// <summary>
        /// Tells whether a marked piece matches a catalogue entry.
        /// </summary>
        public static bool IsWorn(
            int markKind,
            int markSlot,
            int markItem,
            int catKind,
            int catSlot,
            int catItem)
        {
            // Texture is not compared, so any texture of the same piece counts as worn.
            return markKind != 0 &&
                   markKind == catKind &&
                   markSlot == catSlot &&
                   markItem == catItem;
        }

        /// <summary>
        /// Cycles through available options with wraparound.
        ///
        /// cur   = current index
        /// dir   = -1 / +1
        /// count = total options
        /// allowNone = whether -1 state is allowed
        /// </summary>
        public static int Next(int cur, int dir, int count, bool allowNone)
        {
            // With allowNone the range starts at -1. Example: count 3 gives -1..2, so Next(2, +1,
            // 3, true) returns -1.
            int minValue = allowNone ? -1 : 0;
            int maxValue = count - 1;

            // Reached only when count is 0 and None isn't allowed; the result is 0, which is not a
            // real index.
            if (maxValue < minValue)
                return minValue;

            int rangeSize = (maxValue - minValue) + 1;

            int next = cur - minValue + dir;

            // C# % keeps the sign of the left operand, so a negative result is shifted up by
            // rangeSize.
            next %= rangeSize;

            if (next < 0)
                next += rangeSize;

            return next + minValue;
        }
    }
}
