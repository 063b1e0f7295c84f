namespace GTA4Overhaul
{
    /// <summary>
    /// Tells when a shot went off: by the ammo count dropping on the same weapon when the weapon is known,
    /// otherwise by the shooting flag rising, at most once every 120 ms.
    /// </summary>
    internal sealed class ShotDetector
    {
        int lastAmmo;
        bool lastFlag;
        int lastIdx = -2;
        int lastShotMs = -100000;
        public int Seq;

        public bool Update(bool shootingFlag, int weaponIdx, int ammo, int nowMs)
        {
            bool shot = false;
            if (weaponIdx >= 0)
            {
                // A shot is counted only when the ammo drops while the same weapon stays held. A
                // weapon switch only resets the baseline.
                if (weaponIdx == lastIdx && ammo < lastAmmo) shot = true;
                lastIdx = weaponIdx;
                lastAmmo = ammo;
            }
            else
            {
                // Resets the baseline so a later known weapon does not compare against stale ammo.
                lastIdx = -2;
                // Rising edge of the flag, with at most one shot per 120 ms.
                if (shootingFlag && !lastFlag && nowMs - lastShotMs > 120) shot = true;
            }
            lastFlag = shootingFlag;
            if (shot)
            {
                lastShotMs = nowMs;
                Seq++;
            }
            return shot;
        }
    }
}
