/*
 * Draws HUD panels, boxes and labels with one cached monospace font sized from screen height, and
 * provides small helpers. Panel is the shared drawer: width comes from a character count times 0.6
 * font heights plus padding, and height comes from a line count times 1.3 font heights. Left,
 * LeftAt, Right and MenuBox choose only the anchor. DrawRectangle takes a centre point, so the
 * top-left based helpers shift by half the size. The remaining helpers remap keys while another
 * mod owns the panels, measure distances, pick a random nearby point, format and parse floats, and
 * append to a log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace GTA4Overhaul
{
    internal static class Ui
    {
        /// <summary>Another mod's name when it owns the left/right panels. Its keys need converting to NumPad.</summary>
        public static string Owner;

        public static Vehicle ProtectedVehicle;

        /// <summary>
        /// Panel width in characters for the side panels. Longer lines are cut by Clip.
        /// </summary>
        private const int ColChars = 38;
        private const int MenuChars = 72;

        private static GTA.Font font;          // cached - building a Font every frame crawls
        private static int fontH;
        private static int fontForHeight;      // the size the cache was built for

        /// <summary>A digit or arrow key becomes its NumPad twin while another mod owns the panels.</summary>
        public static Keys Pad(Keys k)
        {
            // With no other owner, every key passes through unchanged.
            if (Owner == null) return k;
            switch (k)
            {
                case Keys.D0: return Keys.NumPad0;
                case Keys.D1: return Keys.NumPad1;
                case Keys.D2: return Keys.NumPad2;
                case Keys.D3: return Keys.NumPad3;
                case Keys.D4: return Keys.NumPad4;
                case Keys.D5: return Keys.NumPad5;
                case Keys.D6: return Keys.NumPad6;
                case Keys.D7: return Keys.NumPad7;
                case Keys.D8: return Keys.NumPad8;
                case Keys.D9: return Keys.NumPad9;
                // Arrow and navigation keys map to the NumPad key at the same keypad position, for
                // example Up to NumPad8 and Home to NumPad7.
                case Keys.Up: return Keys.NumPad8;
                case Keys.Down: return Keys.NumPad2;
                case Keys.Left: return Keys.NumPad4;
                case Keys.Right: return Keys.NumPad6;
                case Keys.Clear: return Keys.NumPad5;
                case Keys.Insert: return Keys.NumPad0;
                case Keys.Home: return Keys.NumPad7;
                case Keys.Prior: return Keys.NumPad9;
                case Keys.Next: return Keys.NumPad3;
                case Keys.End: return Keys.NumPad1;
                case Keys.Select:
                case Keys.Print:
                case Keys.Execute:
                case Keys.Snapshot:
                case Keys.Delete:
                case Keys.Help:
                // Every listed key above without its own return falls here, so it is returned
                // unchanged.
                default: return k;
            }
        }

        public static void Msg(string s)
        {
            Game.DisplayText(s, 3500);
        }

        /// <summary>Font height from screen height, so the UI stays readable at 1080p+.</summary>
        private static void EnsureFont()
        {
            int h = Game.Resolution.Height;
            // The font is rebuilt only when the screen height changes.
            if (font != null && fontForHeight == h) return;
            fontForHeight = h;
            // Example: a height of 1080 gives 19. A height of 720 gives 12, raised to 14. A height
            // of 4320 gives 77, capped at 40.
            fontH = Math.Max(14, Math.Min(40, h / 56));
            font = new global::GTA.Font("Courier New", fontH, FontScaling.FontSize);
        }

        private static string Clip(string s, int max)
        {
            if (s == null) return "";
            // Example: max 38 and a 50-character line keep 36 characters plus "..". A max below 2
            // leaves only "..".
            return s.Length <= max ? s : s.Substring(0, Math.Max(0, max - 2)) + "..";
        }

        private static void Panel(GraphicsEventArgs e, List<string> lines, float x, float y, int chars)
        {
            EnsureFont();
            // Assumes a monospace glyph 0.6 font heights wide. At fontH 19 this gives cw 11.4, lh
            // 24.7, pad 7.6, and a 38-character panel 448.4 pixels wide.
            float cw = fontH * 0.6f;
            float lh = fontH * 1.3f;
            float pad = fontH * 0.4f;
            float w = chars * cw + pad * 2f;
            float h = lines.Count * lh + pad * 2f;
            // DrawRectangle takes a centre, so the top-left corner x, y is shifted by half the
            // width and height.
            e.Graphics.DrawRectangle(x + w * 0.5f, y + h * 0.5f, w, h, Color.FromArgb(160, 0, 0, 0));
            for (int i = 0; i < lines.Count; i++)
                e.Graphics.DrawText(Clip(lines[i], chars), x + pad, y + pad + i * lh, Color.White, font);
        }

        public static void LeftAt(GraphicsEventArgs e, float heightFraction, List<string> lines)
        {
            EnsureFont();
            // heightFraction places the top edge as a share of screen height, for example 0.5 for
            // halfway down.
            Panel(e, lines, Game.Resolution.Width * 0.012f, Game.Resolution.Height * heightFraction, ColChars);
        }

        public static void Left(GraphicsEventArgs e, int startLine, List<string> lines)
        {
            EnsureFont();
            // Each startLine step moves the panel one line height below a 3% top margin, so
            // callers can stack panels.
            Panel(e, lines, Game.Resolution.Width * 0.012f, Game.Resolution.Height * 0.03f + startLine * fontH * 1.3f, ColChars);
        }

        public static float CharW { get { EnsureFont(); return fontH * 0.6f; } }
        public static float LineH { get { EnsureFont(); return fontH * 1.3f; } }

        public static void Box(GraphicsEventArgs e, float x, float y, float w, float h, Color c)
        {
            e.Graphics.DrawRectangle(x + w * 0.5f, y + h * 0.5f, w, h, c);   // x and y are the top-left corner
        }

        public static void Label(GraphicsEventArgs e, string text, float x, float y, Color c)
        {
            EnsureFont();
            e.Graphics.DrawText(text, x, y, c, font);
        }

        public static void Hint(GraphicsEventArgs e, string text)
        {
            Size res = Game.Resolution;
            // Text width plus three character widths of margin, centred horizontally at 80% of
            // screen height.
            float w = text.Length * CharW + CharW * 3f;
            float h = LineH * 1.6f;
            float x = res.Width * 0.5f - w * 0.5f;
            float y = res.Height * 0.8f;
            Box(e, x, y, w, h, Color.FromArgb(170, 0, 0, 0));
            Label(e, text, x + CharW * 1.5f, y + LineH * 0.3f, Color.White);
        }

        public static void Right(GraphicsEventArgs e, int startLine, List<string> lines)
        {
            EnsureFont();
            // Matches Panel's total width, since pad * 2 is 0.8 font heights, so the right edge
            // sits 1.2% in from the screen edge.
            float width = ColChars * fontH * 0.6f + fontH * 0.8f;
            Panel(e, lines, Game.Resolution.Width - Game.Resolution.Width * 0.012f - width,
                  Game.Resolution.Height * 0.10f + startLine * fontH * 1.3f, ColChars);
        }

        /// <summary>One fixed-size line anchored at its middle, so a new label never moves it.</summary>
        public static void TextBox(GraphicsEventArgs e, float cx, float cy, int chars, string text, Color bg)
        {
            EnsureFont();
            float cw = fontH * 0.6f;
            float lh = fontH * 1.3f;
            float pad = fontH * 0.4f;
            float w = chars * cw + pad * 2f;
            float h = lh + pad * 2f;
            // cx and cy go straight in as the rectangle centre, and the text start is worked back
            // from it.
            e.Graphics.DrawRectangle(cx, cy, w, h, bg);
            e.Graphics.DrawText(Clip(text, chars), cx - w * 0.5f + pad, cy - h * 0.5f + pad, Color.White, font);
        }

        public static Size Screen { get { return Game.Resolution; } }

        public static void MenuBox(GraphicsEventArgs e, List<string> lines)
        {
            EnsureFont();
            float width = MenuChars * fontH * 0.6f + fontH * 0.8f;
            // Centred horizontally on a 72-character-wide panel, 22% down the screen.
            Panel(e, lines, (Game.Resolution.Width - width) * 0.5f,
                  Game.Resolution.Height * 0.22f, MenuChars);
        }

        public static float Dist(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static float Dist2D(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public static Vector3 Around(Vector3 c, Random rng, float minD, float maxD)
        {
            double a = rng.NextDouble() * Math.PI * 2;
            // Both the angle and the distance are uniform between their bounds. Z is copied
            // unchanged from the centre.
            float d = minD + (float)rng.NextDouble() * (maxD - minD);
            return new Vector3(c.X + (float)Math.Cos(a) * d, c.Y + (float)Math.Sin(a) * d, c.Z);
        }

        public static string F(float v)
        {
            // The "R" round-trip format with the invariant culture always writes "." as the
            // decimal separator, so P reads the text back to the same value.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static float P(string s)
        {
            // Throws FormatException on malformed text, and nothing here catches it.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        public static void Log(string file, string s)
        {
            try
            {
                // Appends to a file in the game install folder with a sortable "s" timestamp. Any
                // I/O failure is ignored.
                File.AppendAllText(Path.Combine(Game.InstallFolder, file), DateTime.Now.ToString("s") + " " + s + Environment.NewLine);
            }
            catch { }
        }
    }
}
