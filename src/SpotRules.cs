using System;

namespace GTA4Overhaul
{
    /// <summary>
    /// Point spots (no track polyline) must still sit beside a real carriageway.
    /// </summary>
    internal static class SpotRules
    {
        public const float SideGap = 4.5f;

        public const float MaxFromRoad = 14f;

        public const float MaxDz = 3.5f;

        /// <summary>True when a candidate (x,y,z) plausibly sits in the same traffic layer as the road.</summary>
        public static bool Ok(float distToRoad2D, float dz)
        {
            // Both limits are inclusive; a candidate above or below by more than 3.5 m is taken as
            // another road level.
            return distToRoad2D <= MaxFromRoad && Math.Abs(dz) <= MaxDz;
        }
    }

    internal static class JobRules
    {
        public const int RemoteSniperPercent = 90;
        public const int RemoteStashPercent = 80;

        /// <summary>5 minutes.</summary>
        public const int ContactMs = 300000;

        /// <summary>Base one-way drive time: a fetch must never be instant.</summary>
        public const int FetchBaseMs = 60000;

        /// <summary>Cap on the added distance time.</summary>
        public const int FetchMaxMs = 180000;

        /// <summary>Run held back: only 90% of what the van came back with reaches your bag.</summary>
        public const int FetchKeepPercent = 10;

        public const int FetchSafePercent = 90;

        public static int FetchMs(float meters)
        {
            // Eight metres per second on top of a minute. For example, 400 m gives 110 s. The cap
            // is reached at 960 m (240 s), and negative distance counts as zero.
            return Math.Min(FetchMaxMs, FetchBaseMs + (int)(Math.Max(0, meters) / 8f * 1000f));
        }

        public static int FetchDelivered(int units)
        {
            // Integer division rounds the kept share down. For example, 15 units keeps 1 and
            // delivers 14.
            return units - (units * FetchKeepPercent / 100);
        }

        public const int LaunderMax = 50000;

        /// <summary>Friendly at least: a request is not a cold approach.</summary>
        public const float DealRequestMinFavour = 20f;

        public const float DealNeedDealingRep = 10f;

        /// <summary>Five minutes between asks from one given dealer.</summary>
        public const int DealRequestGapMs = 300000;

        public const int HitAbandonRep = -2;

        /// <summary>Three minutes.</summary>
        public const int HitPauseMs = 180000;

        public const int PackageKeptRep = -3;

        public const int DealStoodUpFavour = -8;
        public const int DealStoodUpRep = -1;

        public const int MeetingStoodUpFavour = -5;

        /// <summary>A quarter of an hour before the contact will see you again.</summary>
        public const int MeetingCooldownMs = 900000;

        public static string FavourLabel(float f)
        {
            // Each bound belongs to the higher label, so 20 is "cold" and 80 is "allied".
            return f < 20 ? "hostile" : f < 40 ? "cold" : f < 60 ? "neutral" : f < 80 ? "friendly" : "allied";
        }

        /// <summary>True at half health or below.</summary>
        public static bool CourierDropsBag(int health, int startHealth)
        {
            // Max(1, ...) guards a zero start health. For example, 100 of 200 drops the bag.
            return health * 2 <= Math.Max(1, startHealth);
        }

        public static int KeepLoyaltyLoss(int tier)
        {
            // Tier is clamped to 2..4, so the loss is always 7..9.
            return 5 + Math.Max(2, Math.Min(4, tier));
        }

        public static int HeistAbortRep(bool robbing)
        {
            return robbing ? -3 : -2;
        }

        /// <summary>Capped by the loot, the dirty money and what is actually on you.</summary>
        public static int Launderable(int loot, int dirty, int money)
        {
            // Negative inputs give zero.
            return Math.Max(0, Math.Min(loot, Math.Min(dirty, money)));
        }

        public static int ContactCut(int cutPct, int amount)
        {
            // The percent is clamped to 0..100. For example, 15% of 1000 is 150, truncated.
            return amount * Math.Max(0, Math.Min(100, cutPct)) / 100;
        }

        /// <summary>Seconds left until endTick, never negative.</summary>
        public static int SecondsLeft(int endTick, int now)
        {
            // Truncates to whole seconds, so 1999 ms shows as 1.
            return Math.Max(0, (endTick - now) / 1000);
        }
    }
}
