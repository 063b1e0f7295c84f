/*
 * Shows short tagged text messages as an on-screen pager. Send uppercases the text, wraps it to 24
 * columns, splits it into pages of four lines, sets a priority from the tag, and queues it while
 * dropping duplicates and overflow. Pump runs each time Active is read. It expires the current
 * message, lets urgent messages cut in over ambient ones, and otherwise starts the
 * highest-priority queued message after a 2-second gap. Draw scrambles characters until they are
 * decoded, then turns pages by elapsed time. A ten-entry history feeds Recall, and PhoneFx wires
 * drawing and the recall key to this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    internal static class Phone
    {
        // --- in-world pager: decode-and-scroll reveal ---
        private sealed class Msg
        {
            public string Tag;
            public string Text;
            public List<string> Lines;
            public int Start;
            /// <summary>
            /// How long the scrambled text takes to fully reveal, in milliseconds; paging only
            /// begins after this.
            /// </summary>
            public int DecodeMs;
            public int Pages;
            /// <summary>
            /// Tick count at which the message is removed; Start overwrites the value Send
            /// computed.
            /// </summary>
            public int Until;
            /// <summary>
            /// Priority, where 0 is ambient, 1 is tactical and 2 is urgent.
            /// </summary>
            public int Prio;
            public bool Recall;
        }
        private static Msg current;
        /// <summary>
        /// Earliest tick at which Pump may start a queued message while nothing is showing.
        /// </summary>
        private static int nextAllowed;
        private static readonly List<Msg> queue = new List<Msg>();
        private static readonly List<Msg> history = new List<Msg>();
        /// <summary>
        /// Number of steps back Recall has gone from the newest history entry.
        /// </summary>
        private static int recallIdx;
        private const string Glyphs = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789#%&@?";
        private const int Cols = 24, PageLines = 4, PageMs = 3200;
        /// <summary>
        /// Counts the message on screen as well as the waiting ones.
        /// </summary>
        public static int QueueLength { get { return queue.Count + (current != null ? 1 : 0); } }
        /// <summary>
        /// Tags arrive already uppercased from Send, and any tag not listed gets priority 1.
        /// </summary>
        private static int PrioOf(string tag)
        {
            switch (tag)
            {
                case "RAID": case "INFORMANT": case "TURF": case "CHIEF":
                case "TASK FORCE": case "CONTRACT": case "DEAL": case "GANG":
                    return 2; // urgent: preempts ambient filler
                case "COURIER": case "VAN": case "DROP": case "PICKUP":
                case "GANGS": case "DELIVERY": case "EMPIRE": case "UPDATE":
                    return 0; // ambient filler: jumpable by urgent messages
                default: return 1; // tactical
            }
        }
        private static void Start(Msg m, int now)
        {
            m.Start = now;
            // Gives a floor of 7 seconds. For example, 100 characters on 2 pages gives DecodeMs
            // 700+1600=2300 and Until = now + 2300 + 6400 + 3500 = now + 12200.
            m.Until = now + Math.Max(7000, m.DecodeMs + m.Pages * PageMs + 3500);
            current = m;
            nextAllowed = m.Until + 2000;
            // A failed sound call is ignored so the message still shows.
            try { Function.Call("PLAY_AUDIO_EVENT", "MOBILE_PHONE_SMS_RECIEVE"); } catch { }
        }
        private static void Pump()
        {
            int now = Environment.TickCount;
            // Expires the message first, so the checks below see an empty slot.
            if (current != null && now >= current.Until) current = null;
            // Urgent messages preempt ambient filler once it has been shown briefly.
            if (current != null && queue.Count > 0 && current.Prio == 0 && (now - current.Start) > 2500)
            {
                // Takes the first urgent message in queue order; the ambient message it replaces
                // is discarded, not requeued, and the early return skips the normal pick.
                for (int i = 0; i < queue.Count; i++)
                    if (queue[i].Prio >= 2) { Msg u = queue[i]; queue.RemoveAt(i); Start(u, now); return; }
            }
            if (current == null && queue.Count > 0 && now >= nextAllowed)
            {
                // Only a strictly higher priority replaces best, so messages of equal priority
                // start oldest first.
                int best = 0;
                for (int i = 1; i < queue.Count; i++)
                    if (queue[i].Prio > queue[best].Prio) best = i;
                Msg n = queue[best]; queue.RemoveAt(best);
                Start(n, now);
            }
        }
        public static void Recall()
        {
            if (history.Count == 0) return;
            // Wraps back to the newest message after passing the oldest one.
            if (recallIdx >= history.Count) recallIdx = 0;
            Msg h = history[history.Count - 1 - recallIdx]; recallIdx++;
            // Replays with a short 400 ms decode at urgent priority, so Pump's preemption never
            // cuts it short.
            Msg r = new Msg { Tag = h.Tag, Text = h.Text, Lines = h.Lines, Pages = h.Pages, DecodeMs = 400, Prio = 2, Recall = true };
            // Any queued messages are lost here.
            queue.Clear(); current = null; // overrides anything playing
            Start(r, Environment.TickCount);
        }
        private static List<string> Wrap(string text)
        {
            List<string> lines = new List<string>();
            string cur = "";
            string[] words = text.Split(' ');
            foreach (string raw in words)
            {
                if (raw.Length == 0) { continue; }
                // Words longer than a line are cut to 24 characters, and the rest of the word is
                // dropped.
                string w = raw.Length > Cols ? raw.Substring(0, Cols) : raw;
                // The +1 counts the joining space. For example, an 11-character line plus a
                // 13-character word needs 25 columns, so the word starts a new line.
                if (cur.Length + w.Length + 1 > Cols && cur.Length > 0) { lines.Add(cur); cur = w; }
                else cur = cur.Length == 0 ? w : cur + " " + w;
            }
            if (cur.Length > 0) lines.Add(cur);
            return lines;
        }
        public static void Send(string tag, string plain)
        {
            int now = Environment.TickCount;
            Msg m = new Msg();
            m.Tag = (tag ?? "").ToUpperInvariant();
            m.Text = (plain ?? "").ToUpperInvariant();
            m.Lines = Wrap(m.Text);
            // Ceiling division, where 5 lines make 2 pages; empty text still counts as one page.
            m.Pages = Math.Max(1, (m.Lines.Count + PageLines - 1) / PageLines);
            m.Start = now;
            // Decode time grows by 16 ms per character, with a 700 ms base.
            m.DecodeMs = 700 + (int)(m.Text.Length * 16f);
            m.Until = now + m.DecodeMs + m.Pages * PageMs + 1800;
            m.Prio = PrioOf(m.Tag);
            // Repeats of the message on screen are ignored before reaching the queue or the
            // history.
            if (current != null && current.Tag == m.Tag && current.Text == m.Text) return; // announce-spam guard
            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (queue[i].Tag == m.Tag && queue[i].Text == m.Text) return; // exact duplicate already queued
                // A newer non-urgent message replaces older queued ones with the same tag; urgent
                // ones stack.
                if (queue[i].Tag == m.Tag && m.Prio < 2) queue.RemoveAt(i);    // coalesce ambient/tactical chatter
            }
            queue.Add(m);
            // History keeps only the ten newest messages, including ones later dropped from the
            // queue.
            history.Add(m);
            while (history.Count > 10) history.RemoveAt(0);
            // A new message makes the next Recall start from the newest entry again.
            recallIdx = 0;
            // Caps the queue at four. The lowest priority goes first, the oldest among ties, and
            // that can be the message just added.
            while (queue.Count > 4)
            {
                int worst = 0;
                for (int i = 1; i < queue.Count; i++) if (queue[i].Prio < queue[worst].Prio) worst = i;
                queue.RemoveAt(worst); // drop the least important, never drain the most important
            }
        }
        /// <summary>
        /// Reading this also advances the queue, and Draw depends on that side effect.
        /// </summary>
        public static bool Active { get { Pump(); return current != null; } }
        private static float Ease(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            // Cubic ease-out, so Ease(0.5) = 0.875: fast at first, then settling.
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }
        private static string Reveal(string line, int shown, int lineStart, int now)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Spaces always show. Positions count across the whole message through lineStart,
                // so the reveal sweeps line by line.
                if (c == ' ' || (lineStart + i) < shown)
                {
                    sb.Append(c);
                    continue;
                }
                // The scrambled glyph changes every 90 ms and differs by character position.
                int buck = ((lineStart + i) * 7919) + ((now / 90) * 104729);
                int idx = Math.Abs(buck) % Glyphs.Length;
                sb.Append(Glyphs[idx]);
            }
            return sb.ToString();
        }
        public static void Draw(GraphicsEventArgs e)
        {
            // Checking Active also pumps the queue before drawing.
            if (!Active) return;
            int now = Environment.TickCount;
            Msg m = current;
            if (m == null) return;
            Size res = Game.Resolution;

            // Type metrics, scaled off Ui.CharW so glyph spacing can't fight the background width.
            float cw = Ui.CharW, rowGap = Ui.LineH;
            float pad = cw * 0.8f;
            float screenW = (float)(Cols * cw) + pad * 2f;
            float screenH = 7f * rowGap + pad * 1.6f;
            float w = screenW + pad * 2.4f;
            float h = screenH + pad * 6.2f;
            float margin = res.Height * 0.030f;
            float age = now - m.Start;
            float rem = m.Until - now;
            // Goes from 1 to 0 over the first 380 ms and back towards 1 in the last 380 ms; scaled
            // below, this slides the pager in from and out past the right edge.
            float slide = 1f - Ease(age / 380f) + Ease(1f - (rem / 380f));
            float x = res.Width - margin - w + slide * (w + margin * 2f);
            float y = res.Height - margin * 3.2f - h;
            if (age < 800f)
            {
                // slide-in shake
                x += (float)(Math.Sin(now * 0.09) * 5.0);
                y += (float)(Math.Cos(now * 0.13) * 3.0);
            }
            Ui.Box(e, x + 5f, y + 6f, w, h, Color.FromArgb(90, 0, 0, 0));
            Ui.Box(e, x, y, w, h, Color.FromArgb(240, 30, 31, 36));
            Ui.Box(e, x, y, w, pad * 0.6f, Color.FromArgb(255, 66, 68, 78));
            Ui.Box(e, x, y + h - pad * 0.5f, w, pad * 0.5f, Color.FromArgb(255, 18, 18, 22));
            Ui.Label(e, "LIBERTY PAGE", x + pad * 1.2f, y + pad * 0.85f, Color.FromArgb(255, 150, 152, 160));
            // The light toggles every 300 ms during the first 7 seconds, then stays dim.
            bool blink = age < 7000f && ((now / 300) % 2 == 0);
            Ui.Box(e, x + w - pad * 2.4f, y + pad * 1.05f, pad * 1.1f, pad * 0.8f, blink ? Color.FromArgb(255, 255, 70, 40) : Color.FromArgb(255, 70, 40, 35));

            // LCD panel with the sim clock readout.
            float sx = x + pad * 1.2f, sy = y + pad * 2.8f;
            Ui.Box(e, sx - 3f, sy - 3f, screenW + 6f, screenH + 6f, Color.FromArgb(255, 14, 15, 12));
            Ui.Box(e, sx, sy, screenW, screenH, Color.FromArgb(255, 150, 176, 122));
            Color ink = Color.FromArgb(255, 24, 38, 18), dim = Color.FromArgb(255, 90, 112, 78);
            float tx = sx + pad, ty = sy + pad * 0.5f;
            string clock = "--:--";
            try
            {
                // If the call fails, the readout stays as dashes.
                TimeSpan td = World.CurrentDayTime;
                clock = td.Hours.ToString("00") + ":" + td.Minutes.ToString("00");
            }
            catch { }
            Ui.Label(e, clock, tx, ty, ink);
            // signal bars + battery nub, top-right of the panel
            float panR = sx + screenW - pad;
            float sigW = cw * 0.38f, barGap = cw * 0.55f;
            float barX = panR - cw * 4.2f;
            for (int b = 0; b < 4; b++)
                Ui.Box(e, barX + b * barGap, ty + rowGap * 0.75f - (b + 1) * rowGap * 0.16f, sigW, (b + 1) * rowGap * 0.16f, ink);
            Ui.Box(e, panR - cw * 1.7f, ty + rowGap * 0.18f, cw * 1.5f, rowGap * 0.5f, ink);
            // An inner box in the panel colour hollows out the battery outline.
            Ui.Box(e, panR - cw * 1.62f, ty + rowGap * 0.25f, cw * 1.05f, rowGap * 0.36f, Color.FromArgb(255, 150, 176, 122));
            Ui.Box(e, tx, ty + rowGap * 1.02f, screenW - pad * 2f, 2f, ink);
            float rowY = ty + rowGap * 1.15f;
            string hdr = "FROM: " + (m.Tag.Length > 14 ? m.Tag.Substring(0, 14) : m.Tag);
            // Shows how many messages are still waiting.
            if (queue.Count > 0) hdr += "  +" + queue.Count;
            Ui.Label(e, hdr, tx, rowY, ink);
            rowY += rowGap;

            int total = 0;
            foreach (string ln in m.Lines) total += ln.Length;
            // Progress stays 0 for the first 500 ms and reaches 1 at DecodeMs. With DecodeMs 2300
            // at age 1400, dp = 900/1800 = 0.5.
            float dp = Math.Max(0f, (float)(age - 500f)) / Math.Max(1f, (float)(m.DecodeMs - 500f));
            // Revealed character count across all lines; once decoding ends, every character
            // counts as revealed.
            int shown = dp >= 1f ? int.MaxValue : (int)(dp * (float)total);
            bool done = dp >= 1f;
            // Once decoding ends, the page advances every 3200 ms, capped at the last page. Page 2
            // of 2 appears 3.2 seconds after decoding.
            int spill = done ? (int)Math.Min(m.Pages - 1, (age - m.DecodeMs) / (float)PageMs) : 0;
            if (!done)
            {
                Ui.Label(e, "DECRYPTING...", tx, rowY, dim);
                float barW = screenW - pad * 2f;
                Ui.Box(e, tx, rowY + rowGap * 0.95f, barW, 4f, dim);
                Ui.Box(e, tx, rowY + rowGap * 0.95f, barW * Math.Max(0.04f, dp), 4f, ink);
                rowY += rowGap * 1.25f;
            }
            int pageBase = spill * PageLines, acc = 0;
            // Sums characters on earlier pages so Reveal indexes the same positions as shown.
            for (int i = 0; i < pageBase && i < m.Lines.Count; i++) acc += m.Lines[i].Length;
            for (int i = 0; i < PageLines; i++)
            {
                int li = pageBase + i;
                if (li >= m.Lines.Count) break;
                string ln = m.Lines[li];
                Ui.Label(e, done ? ln : Reveal(ln, shown, acc, now), tx, rowY + i * rowGap, ink);
                acc += ln.Length;
            }
            float footY = sy + screenH - rowGap - pad * 0.3f;
            // The arrows mean more pages follow.
            if (m.Pages > 1) Ui.Label(e, "PAGE " + (spill + 1) + "/" + m.Pages + (spill < m.Pages - 1 ? "  >>" : ""), tx, footY, dim);
            else if (done) Ui.Label(e, "END OF MESSAGE", tx, footY, dim);
            // dial pad, matching the display panel edges
            float py = sy + screenH + pad * 1.3f;
            float cellW = cw * 3.2f, cellH = rowGap * 0.7f;
            // Splits the leftover width into four equal gaps around three keys.
            float gapX = (screenW - cellW * 3f) / 4f;
            for (int c = 0; c < 3; c++)
                Ui.Box(e, sx + gapX + c * (cellW + gapX), py, cellW, cellH, Color.FromArgb(255, 52, 54, 62));
        }
    }

    public class PhoneFx : Script
    {
        public PhoneFx()
        {
            Boot.Enter("PhoneFx");
            // Tick interval in milliseconds; drawing runs per frame regardless.
            Interval = 1000;
            PerFrameDrawing += OnDraw;
            // Recall fires only when no Ui.Owner is set and Shift is not held.
            KeyDown += (s, e) => { if (e.Key == Keybinds.Get("pager") && Ui.Owner == null && !e.Shift) Phone.Recall(); };
            Boot.Done("PhoneFx");
        }
        void OnDraw(object sender, GraphicsEventArgs e)
        {
            Crumb.Set("D:Phone");
            // Drawing errors are swallowed so they do not escape the frame event.
            try { Phone.Draw(e); } catch { }
        }
    }
}
