/*
 * Holds shared state and delegate slots that feature files fill in and call, all on one script
 * thread. Money flows through Earn, which adds a gang bonus and then an island bonus, credits the
 * player and adds the whole amount to Dirty. Clean, CanPayLegal and the Spend methods read Dirty
 * against Money and trim it. Wrappers such as RaiseHeat, RaiseAlarm, BagOf, PutInBag and
 * TakeFromBag fall back to a default while their slot is null. Static lists track peds and
 * vehicles that other code marks, such as non-cops, special peds and vehicles that must not be
 * sold.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    /// <summary>
    /// Each file runs inside the same script thread, so a static here is the simplest
    /// real bus between them.
    /// </summary>
    internal static class Bus
    {
        public static int ReportCount;

        /// <summary>Our own star total of the last tick.</summary>
        public static int LastOwnHeat;

        public static bool Masked;

        /// <summary>Raises your heat: stars and the message that goes with them.</summary>
        public static Action<int, string> Crime;

        /// <summary>Hand drugs to the selling mod. Returns what it took.</summary>
        public static Func<int, int, int> AddDrugs;
        /// <summary>
        /// Called by TakeFromBag with a drug and a quantity. While it is unset, TakeFromBag returns
        /// 0.
        /// </summary>
        public static Func<int, int, int> TakeDrugs;
        public static Func<bool> GiveBag;
        public static Func<bool> HasBag;
        /// <summary>
        /// Read through BagOf, which returns 0 while this slot is unset.
        /// </summary>
        public static Func<int, int> BagCount;

        public static Action ForgetLook;

        public static int CrewAlive;
        public static int CrewPower;

        public static Func<GTA.Vehicle, bool> IsExportTarget;

        public static Func<bool> OwnsHere;

        /// <summary>Current street price of a drug, in dollars per unit.</summary>
        public static Func<int, int> MarketPrice;

        public static Action ChiefBribe;

        public static long PriceBoostUntil;

        public static Action StashBag;

        public static Action RetrieveBag;

        public static Func<List<KeyValuePair<int, string>>> GarageRows;

        public static Action<int> GarageAct;

        public static Action EquipBag;

        public static Action<bool> SetMasked;

        public static Func<List<Vector3>> SafehousePositions;

        public static Action MarkSafehouse;

        public static Func<string> SpareInfo;

        public static Action<string> GearFinder;

        /// <summary>Raise a heat event. pos is where the crime was seen from.</summary>
        public static Action<int, string, Vector3> Alarm;

        /// <summary>Money tied to crime.</summary>
        public static int Dirty;

        public static int TaggedUntil;

        public static bool CrewDriver;

        public const float MiddleIslandBonus = 1.5f;

        /// <summary>The island bonus paid on the last earning.</summary>
        public static int LastBonus;

        /// <summary>Last tick a gunshot sounded.</summary>
        public static int LastShotTick;

        public static int ZoneLevel;

        public static bool TurfWar;

        public static bool RaidFight;

        public static bool Silenced;

        public static Action<GTA.Weapon, int, bool> ShotFired;

        public static int WeaponClass;
        public static bool WeaponOut;

        public static Action<string, int, int> Witness;

        public static Func<Vector3, float, Ped> DrugDealerNear;
        public static Action<Vector3, int, int, int, string, int, int, int> DropLoot;
        public static Func<List<KeyValuePair<string, Vector3>>> OwnedTurfs;
        public static Func<string, int> TurfGang;
        public static Func<string, string> RaidConsequence;
        public static Func<Ped, bool> IsDefender;
        public static Func<Ped, bool> IsCrew;
        public static Func<bool> RaidActiveNow;
        public static Action<int> TimeSkip;
        public static Action ResetPolice;
        public static Func<string> HitInfo;
        public static Func<string> DropInfo;
        public static Func<string> MoleText;
        public static Action<int, bool> HitGang;
        public static Action<int, bool> DropGang;
        public static Func<Ped> HitPed;
        public static Func<Ped> MolePed;
        public static Func<Ped> CourierPed;
        public static Func<Ped> VanPed;
        public static Func<string> CourierInfo;
        public static Func<string> VanInfo;
        public static Action<int, bool> CourierGang;
        public static Action<int, bool> VanGang;
        public static Action VanPickup;
        public static Func<string> VanParkedInfo;
        public static Func<List<Ped>> WitnessPeds;
        public static Func<int> IdleCrew;
        public static Func<int> PresentCrew;
        public static Func<string> CrewReputation;
        public static Func<string> TraitorTipText;
        public static Action TraitorTip;
        public static Action IllegalAct;
        /// <summary>
        /// Returns the CrewInfo records defined at the end of this class.
        /// </summary>
        public static Func<List<Bus.CrewInfo>> CrewList;
        public static Func<int, string, int> CrewSend;
        public static Action<string> CrewRelease;
        public static Action<string, bool> CrewReturn;
        public static Func<int, float> CrewBonus;
        public static Action<int, bool> BulkDeal;
        public static Action<int> FriendlyBackup;
        public static Func<Ped> TraitorPed;
        public static Func<string> RaidWarnInfo;
        public static Func<string> RaidWarn;
        public static Func<List<KeyValuePair<int, string>>> CrewJobRows;
        public static Action<int> CrewJobAct;
        public static Func<int, string> RequestDeal;
        public static Func<string> TraitorRemote;
        public static Action TraitorSnipe;
        public static Action TraitorOrdered;
        public static Func<string> LoyaltyInfo;
        public static Func<string> TraitorInfo;
        public static Func<string> VigilanteInfo;
        public static Func<string> SoundReport;
        public static Func<string> CrewAttackInfo;
        public static Action CrewAttack;
        public static Action<float, string> TurfLoyaltyHit;
        public static Func<int, float> MarketMul;
        public static Func<string[]> RivalWarRows;
        public static Action<int> RivalWarJoin;
        public static Action OpenTutorial;
        public static Action<Ped> ScareWitness;
        public static Action<float, string> TrustHit;
        public static Func<string> DistInfo;
        public static Action<string, float> TrustHitZone;
        public static Action<string, float> AggroAdd;
        public static Func<bool> BagmanTrip;
        public static Func<Ped, float, float, bool, Vector3> ArrivalSpot;
        public static Func<List<KeyValuePair<string, Vector3>>> TurfSpots;
        public static Func<string> DefendInfo;
        public static Func<string> RaidDefendInfo;
        public static Action<int> DefendSend;
        public static Action<int> RaidDefend;
        public static Action CourierSnipe;
        public static Action HitSniper;
        public static Func<int> MoleKind;
        public static Action<bool> MoleTakenCare;
        public static Func<int> LocalGang;
        public static Func<int> TurfCount;
        public static Action CallGangCar;
        public static Action CollectAllTurfs;
        public static Func<List<KeyValuePair<int, string>>> DrugOrderRows;
        public static Func<List<KeyValuePair<int, string>>> SummonRows;
        public static Action<int> DrugOrder;
        public static Action<int> SummonCrew;
        public static Action<int> CallBackup;
        public static Action EmpireNow;
        public static Action ShowChangelog;
        public static Action BringCar;
        public static Func<string> EmpireReport;
        public static Action Intel;
        public static Action<int, string> Ambush;
        public static Action<float> DealHeat;
        public static Func<List<Ped>> LeaderPeds;

        /// <summary>
        /// Category 0 skips the gang bonus, so only the island bonus can apply.
        /// </summary>
        public static void Earn(Player pl, int amount)
        {
            Earn(pl, amount, 0);
        }

        public static void Earn(Player pl, int amount, int cat)
        {
            // A null player or a non-positive amount changes nothing, not even LastBonus.
            if (pl == null || amount <= 0) return;

            // Reset before any bonus, so an earning outside island 3 leaves it at zero.
            LastBonus = 0;
            // The bonus is a fraction of the amount. Category 0 never calls Gangs.Bonus.
            float bonus = cat == 0 ? 0 : Gangs.Bonus(cat);
            if (bonus > 0)
            {
                // Truncated toward zero. Example: amount 100 with bonus 0.25 gives extra 25,
                // amount 125, and a message showing +25%.
                int extra = (int)(amount * bonus);
                if (extra > 0)
                {
                    amount += extra;
                    Game.DisplayText("Your gangs: +$" + extra + " (+" + (int)Math.Round(bonus * 100) + "%)", 2500);
                }
            }
            // If reading the ped or its position throws, the island bonus is skipped but the
            // payment below still happens.
            try
            {
                Ped p = pl.Character;
                // Applied after the gang bonus, so the two compound. Example: 125 gives an extra
                // of (int)62.5 = 62, for a total of 187.
                if (p != null && Boroughs.Island(p.Position) == 3)
                {
                    int extra = (int)(amount * 0.5f);
                    amount += extra;
                    // Records only the island extra, never the gang extra.
                    LastBonus = extra;
                    Game.DisplayText("Algonquin pays better: +$" + extra + " bonus", 2500);
                }
            }
            catch { }
            // Every earned dollar, bonuses included, is counted as dirty.
            pl.Money += amount;
            Dirty += amount;
        }

        /// <summary>How much of your cash counts as legitimate.</summary>
        public static int Clean(Player pl)
        {
            // Floored at zero. Example: Money 500 and Dirty 800 give 0, not -300.
            return Math.Max(0, pl.Money - Dirty);
        }

        public static void SpendClean(Player pl, int price)
        {
            // Lowers Money only and leaves Dirty as it is.
            pl.Money -= price;
        }

        public static bool CanPayLegal(Player pl, int price)
        {
            // Example: Money 1000 and Dirty 700 give Clean 300. A price of 300 passes and 301
            // fails.
            return Clean(pl) >= price;
        }

        /// <summary>Spend off the dirty part of the purse.</summary>
        public static void SpendBlack(Player pl, int price)
        {
            pl.Money -= price;
            // Example: Money 1000, Dirty 700 and price 200 give Money 800 and Dirty 500. A price
            // of 900 gives Money 100 and Dirty 0.
            Dirty = Math.Max(0, Dirty - price);
            // Keeps Dirty from exceeding Money. A negative Money forces Dirty to 0.
            if (Dirty > pl.Money) Dirty = Math.Max(0, pl.Money);
        }

        /// <summary>Pay for a legal thing out of the clean part of the purse.</summary>
        public static void SpendLegal(Player pl, int price)
        {
            pl.Money -= price;
            // Dirty shrinks only when the spend eats into it. Example: Money 1000, Dirty 700 and
            // price 500 give Money 500, and Dirty is capped to 500.
            if (Dirty > pl.Money) Dirty = Math.Max(0, pl.Money);
        }

        public static bool ShotWithin(int ms)
        {
            // LastShotTick 0 means no shot has been recorded, so the result is false.
            return LastShotTick != 0 && Environment.TickCount - LastShotTick <= ms;
        }

        public static bool Shooting()
        {
            // Counts as shooting for 700 ms after the last recorded shot.
            return ShotWithin(700);
        }

        public static void AddNonCop(Ped p)
        {
            // Null is ignored and a ped is never added twice, so Remove takes it out completely.
            if (p != null && !nonCops.Contains(p)) nonCops.Add(p);
        }

        public static void RemoveNonCop(Ped p)
        {
            if (p != null) nonCops.Remove(p);
        }

        public static bool IsNonCop(Ped p)
        {
            // The Count check skips the Contains scan while the list is empty.
            return p != null && nonCops.Count > 0 && nonCops.Contains(p);
        }

        /// <summary>True when the vehicle is on the no-sell list. Gone vehicles are dropped on the way.</summary>
        public static bool IsNoSell(Vehicle v)
        {
            // Walks backwards so that RemoveAt does not shift entries still to be visited. Entries
            // rejected by Compat.Ok are pruned even after a match would have been found later.
            for (int i = NoSell.Count - 1; i >= 0; i--)
            {
                if (!Compat.Ok(NoSell[i])) NoSell.RemoveAt(i);
                else if (NoSell[i].Equals(v)) return true;
            }
            return false;
        }

        public static void RaiseHeat(Player pl, int stars, string msg)
        {
            // When a Crime handler is set it handles everything. The fallback only raises the
            // wanted level, never lowers it, and shows the message only when it raises.
            if (Crime != null)
            {
                Crime(stars, msg);
            }
            else if (pl != null && pl.WantedLevel < stars)
            {
                pl.WantedLevel = stars;
                Game.DisplayText(msg, 4000);
            }
        }

        public static void RaiseAlarm(Player pl, int stars, string msg, Vector3 pos)
        {
            // Without an Alarm handler the position is dropped and RaiseHeat handles the stars and
            // message.
            if (Alarm != null) Alarm(stars, msg, pos);
            else RaiseHeat(pl, stars, msg);
        }

        public static int BagOf(int d)
        {
            return BagCount == null ? 0 : BagCount(d);
        }

        public static int PutInBag(int d, int q)
        {
            // Returns 0 while AddDrugs is unset, so a caller sees nothing stored.
            return AddDrugs == null ? 0 : AddDrugs(d, q);
        }

        public static int TakeFromBag(int d, int q)
        {
            return TakeDrugs == null ? 0 : TakeDrugs(d, q);
        }

        public static void AddSpecial(Ped p)
        {
            // Null is ignored and duplicates are refused, as with the non-cop list.
            if (p != null && !Special.Contains(p)) Special.Add(p);
        }

        public static void RemoveSpecial(Ped p)
        {
            if (p != null) Special.Remove(p);
        }

        /// <summary>
        /// Each entry is a provider called for its current list of peds. The list itself is filled
        /// by other code.
        /// </summary>
        public static readonly List<Func<List<Ped>>> HostileSources = new List<Func<List<Ped>>>();
        public static float HearCops = 150f;
        public static float HearCivs = 60f;

        // NPCs that are not law.
        private static readonly List<Ped> nonCops = new List<Ped>();

        // Vehicles the player must not sell.
        public static readonly List<Vehicle> NoSell = new List<Vehicle>();

        public static readonly List<Vehicle> ModCars = new List<Vehicle>();

        public static readonly List<Ped> Special = new List<Ped>();
        public static readonly List<Ped> StrikeTargets = new List<Ped>();
        public static readonly List<Ped> Executed = new List<Ped>();

        /// <summary>One crew member, as CrewList returns it.</summary>
        public sealed class CrewInfo
        {
            public int Index, Level, Xp, XpNext, LawyerCost;
            public string Name, Role, Status;
            public bool Present, Busted, Hurt, Idle;
        }
    }
}
