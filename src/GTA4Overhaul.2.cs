/*
 * Holds diagnostics and start-up helpers for the scripts. Crumb keeps a ring of recent step names
 * with their tick times and a ring of memory samples taken once a second, and a background timer
 * writes both to a log once steps stop arriving. Boot marks each script's constructor as entered
 * (1) or finished (2), collects failures and notes, and writes them to a boot log; its Enter also
 * starts Crumb's timer, so the first script constructor begins the sampling. VramHelper reads
 * adapter memory sizes from the registry and, when there is no commandline.txt and no matching
 * .asi, writes one with a clamped memory figure. Models reads name overrides from a text file on
 * first use and reuses them on later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace GTA4Overhaul
{
    // A record of the last steps the scripts ran, and of how much memory the process is using, kept
    // in memory and sampled once a second. Once no new step has been recorded for three seconds, a
    // copy of both is written to GTA4Crumb.log in the game folder.
    internal static class Crumb
    {
        /// <summary>
        /// Must stay a power of two, because slots are chosen with &amp; (N - 1): 512 masks with
        /// 511, so step 513 lands in slot 1.
        /// </summary>
        private const int N = 512;
        /// <summary>
        /// Memory samples kept; at one a second this covers about the last 40 seconds before a
        /// dump.
        /// </summary>
        private const int MemLines = 40;

        /// <summary>
        /// ring and when are parallel: the same slot holds a step's text and the TickCount at which
        /// it was set.
        /// </summary>
        private static readonly string[] ring = new string[N];
        private static readonly int[] when = new int[N];
        private static readonly string[] mem = new string[MemLines];
        /// <summary>
        /// Counts the steps ever set; the first Set makes it 1, and Watch reads it as the number of
        /// the newest step.
        /// </summary>
        private static int idx;
        /// <summary>
        /// The idx seen at the previous Watch tick; -1 makes the first tick count as a change.
        /// </summary>
        private static int lastIdx = -1;
        /// <summary>
        /// TickCount when idx was last seen to change, which starts the quiet period.
        /// </summary>
        private static int sameSince;
        /// <summary>
        /// The idx at the last dump, so one stall is written once rather than every second it
        /// lasts.
        /// </summary>
        private static int dumpedAt = -1;
        private static int memIdx;
        private static Timer timer;
        private static string path;

        public static void Set(string what)
        {
            try
            {
                // Interlocked gives each caller, on any thread, its own step number, and the mask
                // keeps the slot within 0 to 511 even after the counter wraps negative.
                int slot = Interlocked.Increment(ref idx) & (N - 1);
                ring[slot] = what;
                when[slot] = Environment.TickCount;
            }
            catch
            {
            }
        }

        public static void Start()
        {
            // A second call does nothing, so every script constructor can call this through
            // Boot.Enter.
            if (timer != null) return;
            try
            {
                path = Path.Combine(GTA.Game.InstallFolder, "GTA4Crumb.log");
                sameSince = Environment.TickCount;
                // The first callback comes after one second and then every second, on a
                // thread-pool thread rather than a script's thread, so it still runs while a
                // script is stuck.
                timer = new Timer(Watch, null, 1000, 1000);
            }
            catch
            {
            }
        }

        private static void Sample()
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                // memIdx keeps growing and % 40 picks the slot, so the 45th sample goes to slot 4;
                // >> 20 turns bytes into whole megabytes, e.g. 3,221,225,472 becomes 3072.
                mem[memIdx++ % MemLines] = DateTime.Now.ToString("HH:mm:ss")
                    + "  virtual " + (process.VirtualMemorySize64 >> 20) + " MB"
                    + "  private " + (process.PrivateMemorySize64 >> 20) + " MB"
                    + "  working set " + (process.WorkingSet64 >> 20) + " MB"
                    + "  mod (.NET) " + (GC.GetTotalMemory(false) >> 20) + " MB"
                    + "  threads " + process.Threads.Count
                    + "  handles " + process.HandleCount;
                // The Process object holds an OS handle, so it is disposed after each sample.
                process.Dispose();
            }
            catch
            {
            }
        }

        private static void Watch(object state)
        {
            try
            {
                int now = Environment.TickCount;
                // The counter is read once so that the checks and the dump below all use the same
                // newest step.
                int last = idx;
                // Sampling comes before the early returns, so the memory ring gets one line a
                // second whether or not a dump follows.
                Sample();
                // Any new step since the last tick restarts the quiet period and skips the dump.
                if (last != lastIdx)
                {
                    lastIdx = last;
                    sameSince = now;
                    return;
                }
                // If the tick at 20 s is the first to see the final idx, the ticks at 21 s and 22
                // s return and the tick at 23 s writes; the subtraction of tick counts stays
                // correct across TickCount wrapping.
                if (now - sameSince < 3000 || dumpedAt == last || last <= 0) return;
                dumpedAt = last;

                DateTime stamp = DateTime.Now;
                StringBuilder text = new StringBuilder();
                text.AppendLine("No new step for " + ((now - sameSince) / 1000) + " s at " + stamp.ToString("HH:mm:ss") + ". The last steps, oldest first (T: = a script's tick, D: = a script's drawing):");
                // Walks at most N steps back, starting at step 1 when fewer exist; e.g. last = 700
                // gives steps 189 to 700, the 512 still in the ring.
                for (int step = Math.Max(1, last - (N - 1)); step <= last; step++)
                {
                    string entry = ring[step & (N - 1)];
                    // A null slot has not been written yet; each stored tick becomes wall-clock
                    // time by its offset from now, so a step 2500 ms old at 12:00:05 prints as
                    // 12:00:02.500.
                    if (entry != null)
                        text.AppendLine(stamp.AddMilliseconds(when[step & (N - 1)] - now).ToString("HH:mm:ss.fff") + "  " + entry);
                }
                text.AppendLine();
                text.AppendLine("MEMORY, oldest first (one line a second):");
                for (int i = 0; i < MemLines; i++)
                {
                    // Starting at memIdx, the slot the next sample will overwrite, prints the
                    // oldest line first; empty slots are skipped until the ring fills.
                    string line = mem[(memIdx + i) % MemLines];
                    if (line != null) text.AppendLine(line);
                }
                // Overwrites the previous dump, so only the latest stall is kept in the file.
                File.WriteAllText(path, text.ToString());
            }
            catch
            {
            }
        }
    }

    // Why scripts did or did not start, and a record of it.
    internal static class Boot
    {
        /// <summary>
        /// Script name to 1 while its constructor runs and 2 once Done is called; a name that
        /// enters again is set back to 1.
        /// </summary>
        private static readonly Dictionary<string, int> state = new Dictionary<string, int>();
        private static readonly List<string> problems = new List<string>();
        private static readonly List<string> notes = new List<string>();

        // Lines for the boot log that are not about a script.
        public static void Note(string text)
        {
            notes.Add(text);
        }

        // Called at the start of a script's constructor.
        public static void Enter(string name)
        {
            state[name] = 1;
            Crumb.Start();
        }

        public static void Done(string name)
        {
            state[name] = 2;
        }

        // Records a failure, using the inner exception where there is one.
        public static void Fail(string where, Exception ex)
        {
            Exception inner = ex.InnerException ?? ex;
            problems.Add(where + ": " + inner.GetType().Name + ": " + inner.Message);
            try
            {
                // Trace has its own try so that Fail, which Step calls from its catch, cannot
                // throw.
                Util.Trace("BOOT FAIL " + where + ": " + inner);
            }
            catch
            {
            }
        }

        // Run a step, recording it on failure instead of letting the exception kill the script's
        // constructor.
        public static void Step(string where, Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Fail(where, ex);
            }
        }

        public static int Started
        {
            get
            {
                // Counts only scripts marked 2, so one whose constructor threw before Done is left
                // out.
                int count = 0;
                foreach (KeyValuePair<string, int> entry in state)
                    if (entry.Value == 2) count++;
                return count;
            }
        }

        // Every recorded failure, then one line per script whose constructor never finished.
        public static List<string> Problems()
        {
            // Copies the failures, so callers may change the returned list without touching the
            // record.
            List<string> list = new List<string>(problems);
            foreach (KeyValuePair<string, int> entry in state)
                if (entry.Value == 1) list.Add(entry.Key + ": the constructor never finished");
            return list;
        }

        // Writes GTA4Boot.log in the game folder.
        public static void WriteLog(string version)
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add(DateTime.Now.ToString("s") + "  GTA4 Overhaul " + version + "  scripts started: " + Started);
                // Scripts still at 1 show as NOT OK; any recorded reason appears in the PROBLEM
                // lines that follow.
                foreach (KeyValuePair<string, int> entry in state)
                    lines.Add("  " + (entry.Value == 2 ? "ok      " : "NOT OK  ") + entry.Key);
                foreach (string problem in problems)
                    lines.Add("  PROBLEM " + problem);
                foreach (string note in notes)
                    lines.Add("  " + note);
                File.WriteAllLines(Path.Combine(GTA.Game.InstallFolder, "GTA4Boot.log"), lines.ToArray());
            }
            catch
            {
            }
        }
    }

    // How much video memory a card is known to have, for the -availablevidmem in commandline.txt.
    internal static class VramHelper
    {
        // The video memory in megabytes of the display adapter the registry reports the most for,
        // or 0 when that cannot be read.
        public static int CardMb()
        {
            long best = 0L;
            try
            {
                using (RegistryKey adapters = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (adapters != null)
                    {
                        foreach (string subName in adapters.GetSubKeyNames())
                        {
                            // Only subkeys whose names are four characters long are read as
                            // adapters; the others are skipped.
                            if (subName.Length != 4) continue;
                            // Each adapter has its own try, so one unreadable key does not stop
                            // the rest.
                            try
                            {
                                using (RegistryKey adapter = adapters.OpenSubKey(subName))
                                {
                                    if (adapter == null) continue;
                                    // The 64-bit size value is preferred, and the other value is
                                    // read only when it is missing.
                                    object value = adapter.GetValue("HardwareInformation.qwMemorySize");
                                    if (value == null) value = adapter.GetValue("HardwareInformation.MemorySize");
                                    long size = 0L;
                                    byte[] bytes = value as byte[];
                                    // An int is read as unsigned, so -1 becomes 4,294,967,295
                                    // bytes (4095 MB) instead of a negative size; binary data is
                                    // read as 64 bits when it has eight bytes, otherwise as 32
                                    // unsigned bits.
                                    if (value is long) size = (long)value;
                                    else if (value is int) size = (uint)(int)value;
                                    else if (bytes != null && bytes.Length >= 8) size = BitConverter.ToInt64(bytes, 0);
                                    else if (bytes != null && bytes.Length >= 4) size = BitConverter.ToUInt32(bytes, 0);
                                    if (size > best) best = size;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Bytes to whole megabytes, rounded down, e.g. 8,589,934,592 gives 8192.
            return (int)Math.Min(int.MaxValue, best / 1048576L);
        }

        // What to tell the game it may use, in megabytes: none when the card's size is not known,
        // otherwise the card's size, but at least 1024 and never more than 4096.
        public static int AvailableForGame(int cardMb)
        {
            // e.g. 512 gives 1024, 2048 stays 2048, 8192 gives 4096 and 0 gives 0.
            return cardMb <= 0 ? 0 : Math.Max(1024, Math.Min(4096, cardMb));
        }

        public static string Check()
        {
            return Check(CardMb());
        }

        public static string Check(int card)
        {
            try
            {
                string folder = GTA.Game.InstallFolder;
                // An empty folder falls back to the current directory.
                if (string.IsNullOrEmpty(folder)) folder = ".";
                string file = Path.Combine(folder, "commandline.txt");
                bool fusionFix = false;
                // Searches the game folder, plugins and scripts; a folder that is missing throws
                // inside its own try and is skipped.
                foreach (string dir in new string[] { folder, Path.Combine(folder, "plugins"), Path.Combine(folder, "scripts") })
                {
                    try
                    {
                        foreach (string asi in Directory.GetFiles(dir, "*.asi"))
                            if (asi.IndexOf("FusionFix", StringComparison.OrdinalIgnoreCase) >= 0) fusionFix = true;
                    }
                    catch
                    {
                    }
                }
                string cardText = card > 0 ? card + " MB" : "unknown";
                // An existing commandline.txt is never changed; it is only checked, ignoring case,
                // for either memory flag.
                if (File.Exists(file))
                {
                    string content = File.ReadAllText(file).ToLowerInvariant();
                    bool flags = content.Contains("-availablevidmem") || content.Contains("-nomemrestrict");
                    return "Video memory: card " + cardText + ", commandline.txt exists" + (flags ? " (memory flags present)" : " but has NO memory flags: see STREAMING.md") + (fusionFix ? ", FusionFix found" : "");
                }
                // When a matching .asi was found, no file is written.
                if (fusionFix)
                    return "Video memory: card " + cardText + ", FusionFix found: no commandline.txt written (FusionFix handles the limit)";
                int forGame = AvailableForGame(card);
                // When the card size is unknown, no file is written and no figure is guessed.
                if (forGame <= 0)
                    return "Video memory: card size unknown: no commandline.txt written (see STREAMING.md to make one by hand)";
                // For a 6144 MB card this writes -availablevidmem 4096, one flag per line with
                // CRLF endings.
                File.WriteAllText(file, "-nomemrestrict\r\n-norestrictions\r\n-availablevidmem " + forGame + "\r\n");
                try
                {
                    // The message has its own try, so a failure to show it does not make the
                    // written file look like a failed check.
                    Ui.Msg("commandline.txt written for your " + card + " MB card: restart GTA IV once to use more video memory. (Delete the file if the game does not start.)");
                }
                catch
                {
                }
                return "Video memory: card " + card + " MB, commandline.txt WRITTEN (-nomemrestrict -norestrictions -availablevidmem " + forGame + "): restart the game";
            }
            catch (Exception ex)
            {
                // Any other failure, such as reading or writing commandline.txt, becomes a status
                // line instead of an exception.
                return "Video memory check failed: " + ex.Message;
            }
        }
    }

    // Lists of vehicle model names that can be changed without recompiling: a line key=name,name in
    // GTA4Models.txt in the game folder is used in place of the default list for that key. When the
    // file is missing, a commented-out example is written.
    internal static class Models
    {
        /// <summary>
        /// Null until the first List call; after that it holds the overrides, and it stays empty
        /// when the file is missing or cannot be read.
        /// </summary>
        private static Dictionary<string, string[]> over;

        public static string[] List(string key, string[] defaults)
        {
            if (over == null)
            {
                over = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string file = Path.Combine(GTA.Game.InstallFolder, "GTA4Models.txt");
                    if (File.Exists(file))
                    {
                        foreach (string line in File.ReadAllLines(file))
                        {
                            int eq = line.IndexOf('=');
                            // Skips lines with no '=' or with '=' first (no key), and lines whose
                            // first non-blank character is #.
                            if (eq <= 0 || line.TrimStart().StartsWith("#")) continue;
                            List<string> names = new List<string>();
                            // e.g. " taxi = oracle, ,admiral" gives key taxi with names oracle and
                            // admiral; blank entries are dropped, and a later line with the same
                            // key replaces an earlier one.
                            foreach (string name in line.Substring(eq + 1).Split(','))
                                if (name.Trim().Length > 0) names.Add(name.Trim());
                            // A line whose names are all blank is ignored, so that key keeps its
                            // defaults.
                            if (names.Count > 0) over[line.Substring(0, eq).Trim()] = names.ToArray();
                        }
                    }
                    else
                    {
                        // Every example line starts with #, so writing the file changes no list
                        // until a line is uncommented.
                        File.WriteAllText(file, "# Vehicle model names. The first name of a line that the game knows is used. Remove the # to change a line.\r\n#taxi=schafter,oracle,admiral\r\n#vip=fib1,fib,fbi,fbi2,premier\r\n#police=police,police2\r\n");
                    }
                }
                catch
                {
                }
            }
            string[] list;
            // Keys match ignoring case, and the caller's own default array is returned when there
            // is no override.
            return over.TryGetValue(key, out list) ? list : defaults;
        }
    }
}
