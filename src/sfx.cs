/*
 * Plays the mod's sound effects from WAV files found in a GTA4Sounds folder, falling back to a
 * bullet fired by the game when no sniper sound can be played. Play resolves each name through
 * Find, then keeps one loaded SoundPlayer per path in a shared cache. Hit sounds go through
 * HitFilesFound and PickVariant, which uses the shared lastHit and rnd so the same file doesn't
 * play twice in a row. Missing-file warnings are shown once per file name for as long as the
 * process runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    internal static class Sfx
    {
        public const int HitCount = 6;

        private static readonly Dictionary<string, SoundPlayer> cache = new Dictionary<string, SoundPlayer>();
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static int lastHit = -1;
        private static readonly Random rnd = new Random();

        /// <summary>Looks for a sound file in the GTA4Sounds folder next to the game, in scripts, or beside the assembly.</summary>
        public static string Find(string file)
        {
            try
            {
                // Searched in this order, and the first folder holding the file wins, so a copy
                // next to the game overrides one in scripts or beside the assembly.
                string[] folders =
                {
                    Path.Combine(Game.InstallFolder, "GTA4Sounds"),
                    Path.Combine(Path.Combine(Game.InstallFolder, "scripts"), "GTA4Sounds"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTA4Sounds")
                };
                foreach (string folder in folders)
                {
                    string path = Path.Combine(folder, file);
                    if (File.Exists(path)) return path;
                }
            }
            catch
            {
            }
            // Null means either that no folder has the file or that building the paths threw.
            return null;
        }

        public static string Report()
        {
            string[] files = { "sniper_cover.wav", "silencer_fit.wav", "silencer_off.wav" };
            List<string> parts = new List<string>();
            foreach (string f in files) parts.Add(f + (Find(f) != null ? " ok" : " MISSING"));
            parts.Add("sniper_hit_1..6: " + HitFilesFound().Count + " of " + HitCount + " found");
            string folder = "";
            try
            {
                folder = Path.Combine(Game.InstallFolder, "GTA4Sounds");
            }
            catch
            {
            }
            // The folder stays empty in the report when the install folder can't be read.
            return "Sounds (" + folder + "): " + string.Join(", ", parts.ToArray());
        }

        public static List<string> HitFilesFound()
        {
            List<string> found = new List<string>();
            for (int i = 1; i <= HitCount; i++)
            {
                string name = "sniper_hit_" + i + ".wav";
                if (Find(name) != null) found.Add(name);
            }
            return found;
        }

        /// <summary>Picks one of <paramref name="count"/> variants, never the last one played when that is valid.</summary>
        public static int PickVariant(int count, int last, Random r)
        {
            if (count <= 1) return 0;
            // With a valid last, the pick comes from count-1 slots and is shifted up past last.
            // For example, with count 4 and last 2, Next(3) gives 0, 1 or 2, and these map to 0, 1
            // or 3, so 2 can't repeat.
            int pick = r.Next(count - 1);
            if (last < 0 || last >= count || pick < last) return pick;
            return pick + 1;
        }

        public static bool PlayHit()
        {
            List<string> hits = HitFilesFound();
            if (hits.Count == 0) return false;
            int pick = PickVariant(hits.Count, lastHit, rnd);
            // This stores an index into the list of files found right now, not a file name.
            lastHit = pick;
            return Play(hits[pick], true);
        }

        public static bool PlayCover()
        {
            return Play("sniper_cover.wav", true);
        }

        public static double[] CoverTimes()
        {
            try
            {
                string path = Find("sniper_cover.txt");
                if (path != null)
                {
                    double[] times = ServiceRules.ParseTimes(File.ReadAllText(path));
                    // A null result from parsing falls through to the built-in default times.
                    if (times != null) return times;
                }
            }
            catch
            {
            }
            return ServiceRules.CoverTimesDefault;
        }

        /// <summary>Sniper shot: sound files, the game's own bullet, or both, as sniper_mode.txt says.</summary>
        public static void Sniper(Vector3 at)
        {
            string mode = "wav";
            try
            {
                string path = Find("sniper_mode.txt");
                if (path != null) mode = File.ReadAllText(path).Trim().ToLowerInvariant();
            }
            catch
            {
            }
            bool played = false;
            // Without a mode file, only WAVs are tried. The fallback files are played with
            // reporting off, so they raise no warning when they are absent.
            if (mode == "wav" || mode == "both")
                played = PlayHit() || Play("sniper_game.wav", false) || Play("sniper_far.wav", false);
            // Any unrecognised mode plays no WAV, so it ends up here with played still false and
            // fires the game shot.
            if (mode == "game" || mode == "both" || !played) GameShot(at);
        }

        public static void SniperFar()
        {
            if (!PlayHit()) Play("sniper_far.wav", false);
        }

        private static void GameShot(Vector3 at)
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;
                // Only the horizontal direction from player to target is used. Under 1 unit apart
                // it defaults to +X.
                Vector3 dir = new Vector3(at.X - player.Position.X, at.Y - player.Position.Y, 0f);
                float len = (float)Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                if (len < 1f)
                {
                    dir = new Vector3(1f, 0f, 0f);
                    len = 1f;
                }
                // The origin is 110 units beyond the target on the far side from the player and 28
                // units up. With the player at (0,0) and the target at (10,0,5), it is (120,0,33).
                Vector3 from = new Vector3(at.X + dir.X / len * 110f, at.Y + dir.Y / len * 110f, at.Z + 28f);
                Function.Call("FIRE_SINGLE_BULLET", from.X, from.Y, from.Z, at.X, at.Y, at.Z + 0.4f, 0);
            }
            catch
            {
            }
        }

        public static void Play(string file)
        {
            Play(file, true);
        }

        public static bool Play(string file, bool reportMissing)
        {
            try
            {
                string path = Find(file);
                if (path == null)
                {
                    // warned.Add is false for a name already seen, so each missing file is traced
                    // and shown at most once.
                    if (reportMissing && warned.Add(file))
                    {
                        Util.Trace("sound file missing: " + file);
                        try
                        {
                            Ui.Msg("Sound file " + file + " not found: copy the GTA4Sounds folder into the GTA IV folder.");
                        }
                        catch
                        {
                        }
                    }
                    return false;
                }
                SoundPlayer player;
                // The whole file is read into memory and loaded once per path. Later calls reuse
                // the cached player.
                if (!cache.TryGetValue(path, out player) || player == null)
                {
                    player = new SoundPlayer(new MemoryStream(File.ReadAllBytes(path)));
                    player.Load();
                    cache[path] = player;
                }
                player.Play();
                return true;
            }
            catch (Exception ex)
            {
                // Any load or playback failure is only traced, and the caller gets false as it
                // would for a missing file.
                Util.Trace("sound " + file + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
