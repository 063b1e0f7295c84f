using System;
using System.Collections.Generic;
using System.Text;

namespace GTA4Overhaul
{
    /// <summary>Pure tutorial-reader logic — word-wrap + pagination + chapter navigation, no
    /// game/UI dependency (so it round-trips through selftest directly).</summary>
    internal static class TutorialNav
    {
        public const int Width = 66;            // wrap width in characters
        public const int LinesPerScreen = 15;   // lines per reader screen

        /// <summary>Word-wrap one paragraph. Overflow hyphenates so TutorialFont.Render never
        /// truncates. "## head" -> "HEAD" alone on a line; "- item" -> hung-indent bullet.</summary>
        public static List<string> Wrap(string para, int width)
        {
            var l = new List<string>();
            // An empty paragraph becomes one blank line, which Paginate uses as spacing.
            if (para == null || para.Length == 0) { l.Add(""); return l; }
            bool heading = para.StartsWith("## ");
            if (heading) para = para.Substring(3).ToUpperInvariant();
            string pre = "", hang = "";
            if (!heading && para.StartsWith("- ")) { pre = "- "; hang = "  "; para = para.Substring(2); }
            string[] words = para.Split(' ');
            var cur = new StringBuilder(pre);
            bool first = true;
            foreach (string word in words)
            {
                string w = word;
                // A word longer than the usable width is split into chunks of width-1 chars plus
                // "-", so every emitted line fits; hang is subtracted so bullet continuations fit
                // too.
                while (w.Length > width - hang.Length)
                {
                    // Flush the partly filled line first so the hyphenated chunk starts on its own
                    // line.
                    if (!first) { l.Add(cur.ToString()); cur = new StringBuilder(hang); first = true; }
                    int take = width - hang.Length - 1;
                    cur.Append(w.Substring(0, take) + "-");
                    l.Add(cur.ToString());
                    cur = new StringBuilder(hang);
                    w = w.Substring(take);
                }
                // The +1 counts the joining space; "first" means the line holds no word yet, so a
                // word never wraps onto an empty line.
                if (!first && cur.Length + 1 + w.Length > width) { l.Add(cur.ToString()); cur = new StringBuilder(hang); first = true; }
                if (!first) cur.Append(' ');
                cur.Append(w);
                first = false;
            }
            // cur already holds pre or hang, so a bullet with no text still yields "- ".
            if (cur.Length > 0) l.Add(cur.ToString());
            return l;
        }

        /// <summary>Chapters -> flat, numbered, wrapped screens (chapter/page info on each).
        /// Split is heading-aware: an ALL-CAPS heading line (TutorialNav.Wrap forces them
        /// uppercase) sitting in the last row of a screen is pushed to the top of the NEXT one,
        /// so a page never reads "...last paragraph..." / "INVENTORY & WEAPONS" as if one
        /// heading covered two sections.</summary>
        public static List<TutScreen> Paginate(List<TutChapter> chapters, int perScreen)
        {
            var screens = new List<TutScreen>();
            for (int ci = 0; ci < chapters.Count; ci++)
            {
                var all = new List<string>();
                foreach (string p in chapters[ci].Text) all.AddRange(Wrap(p, Width));
                while (all.Count > 0 && all[all.Count - 1].Length == 0) all.RemoveAt(all.Count - 1);
                int chapterStart = screens.Count, idx = 0;
                // The "idx == 0" condition guarantees at least one screen, even for a chapter with
                // no text.
                while (idx < all.Count || idx == 0)
                {
                    var s = new TutScreen { Chapter = ci, Title = chapters[ci].Title };
                    while (idx < all.Count && s.Lines.Count < perScreen)
                    {
                        string ln = all[idx];
                        // Any all-caps line starting with a letter counts as a heading, not only
                        // lines produced from "##".
                        bool heading = ln.Length > 0 && ln == ln.ToUpperInvariant() &&
                                       char.IsLetter(ln[0]) && !ln.StartsWith("- ");
                        // Blanks are consumed without being added, so a screen never opens on an
                        // empty line.
                        if (s.Lines.Count == 0 && ln.Length == 0) { idx++; continue; }  // no leading blanks
                        // Only fires on the last row of a non-empty screen; the line is not
                        // consumed, so it starts the next screen.
                        if (heading && s.Lines.Count >= perScreen - 1 && s.Lines.Count > 0) break; // heading orphaned at screen bottom -> top of the next screen
                        s.Lines.Add(ln);
                        idx++;
                    }
                    screens.Add(s);
                    if (idx >= all.Count) break;
                }
                // Page numbers are filled in after the chapter's screens are known, since the page
                // count is only final then.
                for (int s = chapterStart; s < screens.Count; s++)
                {
                    screens[s].PageInChapter = s - chapterStart + 1;
                    screens[s].PagesInChapter = screens.Count - chapterStart;
                }
            }
            return screens;
        }

        /// <summary>
        /// With an empty list this returns 0, which is not a valid index, so callers indexing
        /// screens need count &gt; 0.
        /// </summary>
        public static int Clamp(int screen, int count) =>
            count <= 0 ? 0 : Math.Max(0, Math.Min(count - 1, screen));
        public static int Next(int screen, int count) => Clamp(screen + 1, count);
        public static int Prev(int screen, int count) => Clamp(screen - 1, count);

        /// <summary>First screen of the chapter after the current one (cap: no change).</summary>
        public static int NextChapter(List<TutScreen> s, int screen)
        {
            // screen must be a valid index into s.
            int ch = s[screen].Chapter;
            // If the scan finds no later chapter, the current screen is returned, so the last
            // chapter is a hard stop.
            for (int i = screen; i < s.Count; i++) if (s[i].Chapter > ch) return i;
            return screen;
        }

        /// <summary>Screen index of the current chapter's FIRST screen, or (if already there) the
        /// previous chapter's first screen.</summary>
        public static int PrevChapter(List<TutScreen> s, int screen)
        {
            int ch = s[screen].Chapter, cur = screen;
            while (cur > 0 && s[cur - 1].Chapter == ch) cur--;     // now at this chapter's start
            // A first press goes back to the start of the current chapter; only a press made at
            // the start moves to the previous chapter.
            if (screen > cur) return cur;                          // not there yet -> chapter start
            if (cur == 0) return 0;                                // already at chapter 1 -> cap
            int prevCh = s[cur - 1].Chapter;
            int prevStart = cur - 1;
            while (prevStart > 0 && s[prevStart - 1].Chapter == prevCh) prevStart--;
            return prevStart;
        }
    }
}
