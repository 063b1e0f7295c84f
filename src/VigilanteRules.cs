namespace GTA4Overhaul {
    // A criminal hunt runs only while a police wanted level was recent, and then
    // only with criminals alive or a mission asking for it.
    internal static class VigilanteRules {
        public const float KillStyle = 1.5f, ArrestStyle = 2.0f, StyleCap = 12;
        /// <summary>
        /// 1,800,000 ms is 30 minutes.
        /// </summary>
        public const int StyleWindowMs = 1800000;
        public static bool Active(bool recentPolice, int crooksAlive, bool missionFlag) {
            return recentPolice && (crooksAlive > 0 || missionFlag);
        }
        // A criminal whose blip has been gone for a while is only an arrest if
        // they're still alive nearby.
        public static bool IsArrest(bool aliveNearby, bool blipGone, int blipGoneMs) {
            // At least 4 seconds without a blip, and only if the criminal is still alive nearby.
            return aliveNearby && blipGone && blipGoneMs >= 4000;
        }
    }
}
