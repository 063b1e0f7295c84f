/*
 * Both outputs are semicolon-separated rows labelled with the Boroughs area, district and island
 * name, so dump and survey rows share those columns. Each tick and key handler catches its own
 * exceptions and hands them to LogOnce, which writes a repeated failure only once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using GTA;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    // Modder's diagnostics. Home dumps every map blip to GTA4MapDump.txt (done once on its own
    // a minute after start if no dump exists yet); End toggles a survey that samples the
    // player's position into GTA4Survey.txt.
    public class MapSurvey : Script
    {
        private bool recording;
        /// <summary>
        /// Set once the one-minute automatic dump has been considered, so it is never retried, even
        /// when a dump file already existed.
        /// </summary>
        private bool autoDone;
        /// <summary>
        /// Position of the last written survey point; it starts at the zero vector, so the first
        /// sample needs the player 40 units from the origin.
        /// </summary>
        private Vector3 last;
        /// <summary>
        /// TickCount time before which the next survey sample is skipped.
        /// </summary>
        private int nextSample;
        /// <summary>
        /// Survey points written this session; it is never reset, so toggling the survey off and on
        /// continues the count toward the cap.
        /// </summary>
        private int samples;
        private int startedAt;
        private string lastErr;
        private static readonly Keys KeyDump = Keys.Home;
        private static readonly Keys KeySurvey = Keys.End;

        private static string DumpPath { get { return Path.Combine(GTA.Game.InstallFolder, "GTA4MapDump.txt"); } }
        private static string SurveyPath { get { return Path.Combine(GTA.Game.InstallFolder, "GTA4Survey.txt"); } }

        public MapSurvey()
        {
            Boot.Enter("MapSurvey");
            startedAt = Environment.TickCount;
            // Ticks every 500 ms; survey sampling is spaced further by nextSample.
            Interval = 500; Tick += OnTick; KeyDown += OnKeyDown; Boot.Done("MapSurvey");
        }

        /// <summary>
        /// Clamps the Boroughs result to 0..4 before indexing IslandLabel, so -1 reads label 0 and
        /// anything above 4 reads label 4.
        /// </summary>
        private string IslandName(Vector3 p) { return Boroughs.IslandLabel[Math.Max(0, Math.Min(4, Boroughs.Island(p)))]; }

        /// <summary>
        /// Builds the whole dump in memory and replaces the file in one write. Blips are keyed by
        /// icon and whole-number X and Y, so a blip returned under several types is written once;
        /// two same-icon blips at (10.2, 5.1) and (10.8, 5.9) also share the key and give one row.
        /// </summary>
        private void DumpBlips()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# icon;x;y;z;area;district;island;name   (dumped " + DateTime.Now + ")");
                int count = 0;
                var seen = new HashSet<string>();
                foreach (BlipType t in Enum.GetValues(typeof(BlipType)))
                {
                    Blip[] blips = null;
                    // A type the game refuses to list is skipped instead of ending the dump.
                    try { blips = Blip.GetAllBlipsOfType(t); } catch { }
                    if (blips == null) continue;
                    foreach (Blip b in blips)
                    {
                        try
                        {
                            if (b == null || !b.Exists()) continue;
                            Vector3 p = b.Position;
                            string id = b.Icon + ":" + (int)p.X + ":" + (int)p.Y;
                            if (!seen.Add(id)) continue;
                            string name = "";
                            // A blip without a readable name still gets a row, with an empty last
                            // column.
                            try { name = b.Name; } catch { }
                            sb.AppendLine(b.Icon + ";" + Ui.F(p.X) + ";" + Ui.F(p.Y) + ";" + Ui.F(p.Z) + ";" + Boroughs.AreaOf(p) + ";" + Boroughs.District(p) + ";" + IslandName(p) + ";" + name);
                            count++;
                        }
                        catch { }
                    }
                }
                File.WriteAllText(DumpPath, sb.ToString());
                GTA.Game.DisplayText("Map dump written: " + count + " blips -> GTA4MapDump.txt", 5000);
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OnTick(object sender, EventArgs e)
        {
            Crumb.Set("T:MapSurvey");
            try
            {
                Ped pl = Player.Character;
                if (!Compat.Ok(pl)) return;
                int now = Environment.TickCount;
                // Waits a minute after the script starts, and dumps only when no dump file exists,
                // so a dump made with Home is not overwritten.
                if (!autoDone && now - startedAt > 60000)
                {
                    autoDone = true;
                    if (!File.Exists(DumpPath)) DumpBlips();
                }
                // Samples at most every 2 s. A position under 40 units from the last written point
                // is dropped without updating last, so slow drift adds up until it passes 40.
                if (!recording || now < nextSample) return;
                nextSample = now + 2000;
                Vector3 pos = pl.Position;
                if (Ui.Dist2D(pos, last) < 40f) return;
                last = pos;
                string street = "";
                try { street = World.GetStreetName(pos); } catch { }
                File.AppendAllText(SurveyPath, Ui.F(pos.X) + ";" + Ui.F(pos.Y) + ";" + Ui.F(pos.Z) + ";" + Boroughs.AreaOf(pos) + ";" + Boroughs.District(pos) + ";" + IslandName(pos) + ";" + street + Environment.NewLine);
                samples++;
                if (samples % 25 == 0) GTA.Game.DisplayText("Survey: " + samples + " points recorded", 1800);
                // Checked after writing, so recording stops right after the point that takes the
                // count above 6000.
                if (samples > 6000)
                {
                    recording = false;
                    GTA.Game.DisplayText("Survey full (6000 points) - stopped.", 4000);
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Ignores both keys while any menu owns the screen or Shift is held.
                if (Ui.Owner != null || e.Shift) return;
                if (e.Key == KeyDump) DumpBlips();
                else if (e.Key == KeySurvey)
                {
                    recording = !recording;
                    // The header is written only when the file is new; later sessions append below
                    // the existing rows.
                    if (recording && !File.Exists(SurveyPath)) File.WriteAllText(SurveyPath, "# x;y;z;area;district;island;street" + Environment.NewLine);
                    GTA.Game.DisplayText(recording ? "Survey recording ON (End to stop)" : "Survey recording OFF - " + samples + " points", 3000);
                }
            }
            catch (Exception ex) { LogOnce(ex.ToString()); }
        }

        /// <summary>
        /// Only a message identical to the previous one is suppressed; two errors that alternate
        /// are each logged every time.
        /// </summary>
        private void LogOnce(string s)
        {
            if (s == lastErr) return;
            lastErr = s;
            Ui.Log("GTA4MapSurvey.log", s);
        }
    }
}
