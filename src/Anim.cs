/*
 * Plays animation clips on a ped and runs a watchdog that stops a clip left playing too long.
 * Named sets are built on first use and cached, and one set of shared static fields remembers the
 * last set, clip and start tick. Play stamps those fields, Watch is meant to be called repeatedly
 * to compare the stamp against MaxMs, and Stop clears the ped's tasks and the stamp together. The
 * short helpers at the end only call Play with fixed set and clip pairs.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>Named animation clips, loaded once.</summary>
    internal static class Anim
    {
        /// <summary>
        /// Filled lazily by Play and read by Watch, so Watch can only stop a clip whose set was
        /// created here.
        /// </summary>
        private static readonly Dictionary<string, AnimationSet> sets = new Dictionary<string, AnimationSet>();

        /// <summary>
        /// Public and mutable, so other code can change the watchdog limit while the game runs.
        /// </summary>
        public static int MaxMs = 3000;
        private static string lastSet;
        private static string lastClip;
        /// <summary>
        /// Environment.TickCount of the last Play call. Zero means nothing is tracked, and OverTime
        /// then never reports overtime.
        /// </summary>
        private static int lastAt;

        /// <summary>True once a clip has run longer than maxMs. startedAt
        /// of zero means nothing was playing.</summary>
        public static bool OverTime(int startedAt, int now, int maxMs)
        {
            // Example: startedAt 10000, now 13500, maxMs 3000 gives 3500 > 3000, so true. At
            // exactly 13000 the result is false.
            return startedAt != 0 && (now - startedAt) > maxMs;
        }

        public static void Stop(Ped p)
        {
            // The tracking stamp is reset even when clearing throws, so Watch stops checking this
            // clip.
            try { if (Compat.Ok(p)) p.Task.ClearAllImmediately(); } catch { }
            lastAt = 0;
        }

        /// <summary>The watchdog. Clears the last clip's task once it has played longer than MaxMs.</summary>
        public static void Watch(Ped p)
        {
            if (!OverTime(lastAt, Environment.TickCount, MaxMs)) return;
            string set = lastSet, clip = lastClip;
            // Zeroed before the checks, so the watchdog acts at most once per Play, whether or not
            // the clip is still running.
            lastAt = 0;
            try
            {
                AnimationSet a;
                // A set that was never cached, or a clip that has already ended, leaves the ped's
                // tasks alone.
                if (set != null && sets.TryGetValue(set, out a) && Compat.Ok(p) && p.Animation.isPlaying(a, clip))
                {
                    p.Task.ClearAllImmediately();
                    Util.Trace("animation " + set + "/" + clip + " stopped by the watchdog");
                }
            }
            catch { }
        }

        public static void Play(Ped p, string set, string clip, float speed = 4f)
        {
            try
            {
                if (!Compat.Ok(p) || Compat.Dead(p)) return;
                // remembered even when the clip cannot play, so Watch keeps checking
                lastSet = set; lastClip = clip; lastAt = Environment.TickCount;
                // A ped in a vehicle plays nothing, but the stamp stays set. Watch later finds
                // isPlaying false and only resets the stamp.
                bool inv = false;
                try { inv = p.isInVehicle(); } catch { }
                if (inv) return;
                AnimationSet s;
                // The first use of a set name builds and caches it, and later plays reuse that
                // instance.
                if (!sets.TryGetValue(set, out s)) { s = new AnimationSet(set); sets[set] = s; }
                p.Animation.Play(s, clip, speed);
            }
            catch { }
        }

        public static void Deal(Ped p, bool buying)
        {
            // Buying and selling share one set, so deals add a single cache entry.
            Play(p, "amb@drugd_sell", buying ? "buy_drugs" : "sell_drugs");
        }

        public static void PickUp(Ped p) { Play(p, "pickup_object", "pickup_low"); }
        public static void PutDown(Ped p) { Play(p, "pickup_object", "putdown_low"); }
        public static void Stash(Ped p) { Play(p, "missdrug_fact", "stash"); }
        public static void OpenBoot(Ped p) { Play(p, "car_boot", "open_boot"); }
        public static void CloseBoot(Ped p) { Play(p, "car_boot", "close_boot"); }
    }
}
