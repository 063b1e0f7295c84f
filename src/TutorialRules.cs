using System;

namespace GTA4Overhaul
{
    /// <summary>When the tutorial turns itself on / surfaces the "[T]" hint. Pure (inputs in,
    /// predicate out) for the same reason EventRules is: the message path is irreversible
    /// once a popup/hint is up — the game can't take it back.</summary>
    internal static class TutorialRules
    {
        /// <summary>
        /// Saves that recorded an older version get the hint rather than the full auto-show.
        /// </summary>
        public const int Version = 1;                 // bump when tutorial text changes -> existing saves see new content
        public const int AutoShowAfterMs = 35000;     // let the player spawn in/breathe first

        public static bool ShouldAutoShow(int seenVersion, bool shownThisSession, int msSinceStart,
                                          bool ownerFree, bool dead, bool onMission, int wanted,
                                          bool inFastVehicle)
        {
            // Auto-show is only for players who have never dismissed any version, and only when
            // they are calm: alive, free, not on a mission, not wanted and not in a fast vehicle.
            return seenVersion <= 0 && !shownThisSession && msSinceStart >= AutoShowAfterMs &&
                   ownerFree && !dead && !onMission && wanted == 0 && !inFastVehicle;
        }

        public static bool ShouldHint(int seenVersion, bool hintedThisSession, int msSinceStart,
                                      bool ownerFree, bool dead)
        {
            // The hint needs an earlier, lower seen version; saves at or above Version never hint.
            return seenVersion > 0 && seenVersion < Version && !hintedThisSession &&
                   msSinceStart >= AutoShowAfterMs && ownerFree && !dead;
        }
    }
}
