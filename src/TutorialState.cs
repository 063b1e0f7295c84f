using System;
using System.IO;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>"Has the owner seen the current tutorial" persistence, mirroring WalletState.
    /// Versioned (version-up a rewritten guide -> new version re-shows), all I/O guarded — a
    /// failed write just means the tutorial re-offers next time; never touch game state.</summary>
    internal static class TutorialState
    {
        /// <summary>
        /// Falls back to the working directory when the install folder is null.
        /// </summary>
        private static string Path_() =>
            System.IO.Path.Combine(Game.InstallFolder ?? ".", "GTA4Tutorial.txt");

        /// <summary>0 = never shown/dismissed; otherwise the tutorial version last dismissed.</summary>
        public static int Seen()
        {
            try
            {
                string p = Path_();
                if (File.Exists(p))
                    foreach (string ln in File.ReadAllLines(p))
                        if (ln.StartsWith("seen="))
                        {
                            int v;
                            // The first "seen=" line that parses wins; malformed lines are
                            // skipped, and a missing file or any read failure yields 0, the
                            // never-seen state.
                            if (int.TryParse(ln.Substring(5).Trim(), out v)) return v;
                        }
            }
            catch { }
            return 0;
        }

        public static void MarkSeen(int version)
        {
            // Overwrites the whole file with the single key; a failed write is ignored.
            try { File.WriteAllText(Path_(), "seen=" + version + "\r\n"); } catch { }
        }
    }
}
