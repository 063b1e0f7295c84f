/*
 * Keeps one held turf's name, position, gang (default -1), level from 1, accrued amount, loyalty
 * from 100, recruit and upkeep day stamps (default -1) and until-values.
 */
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// A held turf.
    /// </summary>
    internal sealed class Turf
    {
        public string Name;
        public int Level = 1;
        public float Accrued;
        public bool Chosen;
        public int Gang = -1;
        public GTA.Vector3 Pos;
        public int RecruitUsed;
        public int Garrison;
        public long RecruitDay = -1;
        public long UpkeepDay = -1;
        public float Loyalty = 100f;
        public int Tier;
        public int Leader;
        public long MessageUntil;
        public long BeatenUntil;
    }
}
