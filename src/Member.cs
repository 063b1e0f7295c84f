/*
 * Carries one crew member's record: name and look strings, a level starting at 1, XP, loyalty,
 * weapon, role and ability numbers, a failure count, many int deadlines, status flags, and the
 * Ped, Blip and chased Ped it uses in play; MemberLook names one Role value.
 */
using GTA;

namespace GTA4Overhaul
{
    internal sealed class Member
    {
        public string Name;
        public string Model = "";
        public string Outfit = "";
        public string Car = "";
        public string Natural = "";
        /// <summary>
        /// Starts at 1, the lowest level CrewRules handles; its level functions clamp to 1-5, and
        /// XpNeeded gives int.MaxValue from level 5 on, so level 5 has no real XP target.
        /// </summary>
        public int Level = 1;
        public int Xp;
        public int Loyalty;
        public int Weapon;
        public int Role;
        public int Abil;
        public int Cd1;
        public int Cd2;
        public int Fails;
        public int HurtUntil;
        public int BustedUntil;
        public int NoDownUntil;
        public int ReviveCheckAt;
        public int NextBoard;
        public int BoardTries;
        public bool Alive = true;
        public string Away;
        public int XpClock;
        public int Gang = -1;
        public bool NoSeat;
        public bool InChase;
        public bool Armed;
        public bool SkillInit;
        public string Shown = "";
        public Ped Ped;
        public Blip B;
        public bool OnContract;
        public bool WarAlly;
        public int FarSince;
        public int StayAt;
        public bool Entering;
        public bool Down;
        public bool MaskOn;
        public bool BoardPrep;
        public bool Temp;
        public int RefreshAt;
        public int TempUntil;
        public int NextCopFire;
        public int CopBusyUntil;
        public int NextFight;
        public int EnterAt;
        public int NextGo;
        public int Tele;
        public int DownAt;
        public Ped Chasing;
    }

    // Member.Role values that the crew code names.
    internal static class MemberLook
    {
        public const int Dealer = 1;
    }
}
