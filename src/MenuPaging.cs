using System;

namespace GTA4Overhaul
{
    internal static class MenuPaging
    {
        public sealed class Section
        {
            public string Key;
            public string Header;
            public int Start;
            public int End;
            public int Actions;
        }

        public static string KeyOf(string header)
        {
            // Only a ( or : after the first character cuts the key; one at index 0 leaves the
            // whole header.
            int c = header.IndexOfAny(new char[] { '(', ':' });
            return (c > 0 ? header.Substring(0, c) : header).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Finds every top-level section (its header has no leading space) in the flat row list and the ids
        /// of its rows: items carry positive ids, 0 is the menu's own Close row (kept only at the very
        /// end) and -1 headers and other rows without an action. Returns the sections in menu order with
        /// their action counts; `End` is exclusive.
        /// </summary>
        public static System.Collections.Generic.List<Section> Split(
            System.Collections.Generic.List<string> rows, System.Collections.Generic.List<int> ids)
        {
            var secs = new System.Collections.Generic.List<Section>();
            int end = rows.Count;
            // A trailing 0 row is left out of every section, so the last section's End stops
            // before it.
            if (end > 0 && ids[end - 1] == 0) end--;                    // the Close row travels with the last page
            for (int i = 0; i < end; i++)
                if (ids[i] == -1 && rows[i].Length > 0 && rows[i][0] != ' ')
                {
                    // Each new top-level header closes the previous section; the last one keeps
                    // End at the trimmed end.
                    if (secs.Count > 0) secs[secs.Count - 1].End = i;
                    string key = KeyOf(rows[i]);
                    // Repeated keys get a numeric suffix starting at 2, such as WEAPONS, WEAPONS
                    // 2, WEAPONS 3.
                    for (int n = 2; secs.Exists(x => x.Key == key); n++) key = KeyOf(rows[i]) + " " + n;
                    secs.Add(new Section { Key = key, Header = rows[i], Start = i, End = end });
                }
            foreach (var s in secs)
                for (int i = s.Start + 1; i < s.End; i++)
                    if (ids[i] > 0) s.Actions++;
            return secs;
        }
    }
}
