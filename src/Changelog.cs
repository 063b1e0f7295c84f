/*
 * Holds the mod's version string and its changelog text as constants, so other code can show or
 * log them without reading any file.
 */
namespace GTA4Overhaul
{
    internal static class Changelog
    {
        public const string Version = "2026-11-09 round38";
        public const string Text = "ROUND 39: SNIPER ORDERS REFUND, VAN PAID AFTER YOU WALK AWAY, RAID TEAM LEAVES, NO DOUBLE STRIKES, MENU OWNERSHIP. ROUND 38: CREW ONLY AT F9. ONE HEIST BAG. BACKUP IS NOT CREW. LEADER HIDES FAR. TEAMS LEAVE AFTER THE JOB. RAID STRAGGLERS COME CLOSER. TRAFFIC POOL GUARD. BEFORE: BLOOD, GANG-ONLY RECRUITS.";
    }
}
