/*
 * Runs the in-game tutorial: a paged text viewer that opens on a key, a tick rule or an outside
 * call through Bus.OpenTutorial. Build pages the chapters once, on first open, into one flat list
 * of screens, and every navigation key just moves an index into it. Ui.Owner is the shared lock:
 * the viewer takes it as "help", and each handler checks it so the viewer yields to other menus.
 * The tick handler can auto-open the tutorial or show a hint, each at most once per script
 * instance. The draw handler renders the current screen every frame.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    public class TutorialScript : Script
    {
        /// <summary>
        /// The two session flags live only as long as this script instance, so the auto-open and
        /// the hint can each happen once per instance.
        /// </summary>
        private bool open, shownThisSession, hintedThisSession;
        private int screen;
        private List<TutScreen> screens;     // flat: every page of every chapter, in order, plus the contents pages
        private List<TutChapter> chapters;
        /// <summary>
        /// Last text LogOnce wrote, used to drop back-to-back repeats.
        /// </summary>
        private string lastErr;

        public TutorialScript()
        {
            Boot.Enter("TutorialScript");
            Interval = 1000;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            // Opening from outside passes -1, so it resumes at the remembered page instead of
            // jumping to a fixed one.
            Bus.OpenTutorial = delegate { OpenAt(-1); };
            Boot.Done("TutorialScript");
        }

        private void Build()
        {
            // Pages the chapters, then adds contents screens listing every chapter with the page it
            // starts on (13 chapters per contents screen). The contents pages sit right after the
            // first chapter.
            int Cpp = 13;
            chapters = TutorialText.Resolved();
            List<TutScreen> playthrough = TutorialNav.Paginate(chapters, 15);
            int insertAt = 0;
            // The loop keeps the last match, so insertAt points just past chapter 0's final page.
            // If chapter 0 has 3 pages, insertAt is 3; if it has none, insertAt stays 0.
            for (int i = 0; i < playthrough.Count; i++) if (playthrough[i].Chapter == 0) insertAt = i + 1;
            // Ceiling division: 20 chapters give (20 + 12) / 13 = 2 contents pages.
            int contentsPages = (chapters.Count + Cpp - 1) / Cpp;
            int[] firstPageOf = new int[chapters.Count];
            for (int i = 0; i < playthrough.Count; i++)
                if (playthrough[i].PageInChapter == 1) firstPageOf[playthrough[i].Chapter] = i + 1 + (i >= insertAt ? contentsPages : 0);
            List<TutScreen> contents = new List<TutScreen>();
            for (int k = 0; k < contentsPages; k++)
            {
                TutScreen sc = new TutScreen { Chapter = -1, Title = "CONTENTS", PageInChapter = k + 1, PagesInChapter = contentsPages };
                sc.Lines.Add("Chapters (NumPad9 / NumPad7 jump from chapter to chapter):");
                sc.Lines.Add("");
                for (int c = k * Cpp; c < Math.Min(chapters.Count, (k + 1) * Cpp); c++)
                {
                    string left = (c + 1) + ". " + chapters[c].Title;
                    string right = "page " + firstPageOf[c];
                    // The page number is right-aligned to a 66-character line, with at least two
                    // spaces. "1. Basics" (9) and "page 6" (6) get 51 spaces between them.
                    sc.Lines.Add(left + new string(' ', Math.Max(2, 66 - left.Length - right.Length)) + right);
                }
                contents.Add(sc);
            }
            playthrough.InsertRange(insertAt, contents);
            screens = playthrough;
        }

        private void OpenAt(int at)
        {
            // Another owner blocks opening, but an existing "help" owner does not, so reopening
            // over itself works.
            if (Ui.Owner != null && Ui.Owner != "help") { Ui.Msg("Close the open menu first (0)."); return; }
            if (screens == null) Build();
            // Clamp keeps a remembered index valid even if the list is a different length.
            screen = TutorialNav.Clamp(at >= 0 ? at : (lastScreen >= 0 ? lastScreen : 0), screens.Count);
            open = true;
            Ui.Owner = "help";
        }

        private void Close()
        {
            // The page is saved only when the viewer was actually open.
            if (open) lastScreen = screen;
            open = false;
            if (Ui.Owner == "help") Ui.Owner = null;
        }

        private int lastScreen = -1;   // remembered across opens: closing the tutorial keeps your place

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:Tutorial");
            try
            {
                if (open && Ui.Owner != "help") { lastScreen = screen; open = false; }   // another menu closed us
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int elapsed = Environment.TickCount - Director.StartTick;
                int seen = TutorialState.Seen();
                bool racing = false;
                // If the vehicle read throws, racing stays false.
                try { racing = pl.isInVehicle() && pl.CurrentVehicle.Speed > 6f; } catch { }
                if (!open && TutorialRules.ShouldAutoShow(seen, shownThisSession, elapsed, Ui.Owner == null, Compat.Dead(pl), Director.OnMission, Player.WantedLevel, racing))
                {
                    shownThisSession = true;
                    TutorialState.MarkSeen(1);
                    // The auto-show starts at page 0, not the remembered page. The return skips
                    // the hint check on this tick.
                    OpenAt(0);
                    return;
                }
                if (!open && TutorialRules.ShouldHint(seen, hintedThisSession, elapsed, Ui.Owner == null, Compat.Dead(pl)))
                {
                    hintedThisSession = true;
                    TutorialState.MarkSeen(1);
                    Ui.Msg("The tutorial has new pages: press " + Keybinds.Name(Keybinds.Get("help")) + " to read it.");
                }
            }
            catch (Exception ex) { LogOnce("Tutorial: " + ex.Message); }
        }

        private void OnKeyDown(object sender, GTA.KeyEventArgs e)
        {
            try
            {
                Keys k = Ui.Pad(e.Key);
                if (k == Keybinds.Get("help"))
                {
                    // The help key toggles the viewer. With another menu open, it only shows a
                    // message.
                    if (open) Close();
                    else if (Ui.Owner == null) OpenAt(-1);
                    else Ui.Msg("A menu is open: close it with 0 first.");
                    return;
                }
                if (!open) return;
                if (k == Keys.NumPad0) Close();
                else if (k == Keys.NumPad6 || k == Keys.NumPad2) screen = TutorialNav.Next(screen, screens.Count);
                else if (k == Keys.NumPad4 || k == Keys.NumPad8) screen = TutorialNav.Prev(screen, screens.Count);
                else if (k == Keys.NumPad9) screen = TutorialNav.NextChapter(screens, screen);
                else if (k == Keys.NumPad7) screen = TutorialNav.PrevChapter(screens, screen);
            }
            catch (Exception ex) { LogOnce("Tutorial key: " + ex.Message); }
        }

        private void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Tutorial");
            try
            {
                if (!open || screens == null || Ui.Owner != "help") return;
                // Drawing also requires Ui.Owner to be "help", because a frame can arrive before
                // the tick notices that another menu took over.
                TutScreen s = screens[TutorialNav.Clamp(screen, screens.Count)];
                List<string> lines = new List<string>();
                // Contents screens have Chapter -1, so they get no chapter heading.
                string heading = s.Chapter >= 0 ? "Chapter " + (s.Chapter + 1) + "/" + chapters.Count + ": " : "";
                lines.Add("TUTORIAL   " + heading + s.Title + "   (page " + (screen + 1) + "/" + screens.Count + ")");
                lines.AddRange(s.Lines);
                lines.Add("NumPad4/6 page   7/9 chapter   0 or " + Keybinds.Name(Keybinds.Get("help")) + " close");
                Ui.MenuBox(e, lines);
            }
            catch { }
        }

        private void LogOnce(string text)
        {
            // Only consecutive repeats are suppressed; alternating messages are all traced.
            if (text == lastErr) return;
            lastErr = text;
            Util.Trace(text);
        }
    }
}
