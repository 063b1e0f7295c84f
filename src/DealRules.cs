using System;

namespace GTA4Overhaul
{
    // The pure arithmetic and random draws of a drug deal: units, totals, ambush chance,
    // friend discount and the gap between offers. The randoms and rates come in as arguments.
    internal static class DealRules
    {
        // The sell premium and the buy discount on a unit price.
        public const float SellPremium = 1.30f;
        /// <summary>
        /// Example: a unit price of 100 for 30 units sells for 3900 and buys for 1950.
        /// </summary>
        public const float BuyDiscount = 0.65f;

        // The units a dealer asks to move in one deal, 20..40 inclusive.
        public static int Units(Random rng) { return rng.Next(20, 41); }

        // What `units` of a drug at `unitPrice` come to at each end of a deal, rounded.
        public static int SellTotal(int unitPrice, int units) { return (int)Math.Round((double)unitPrice * units * SellPremium); }
        public static int BuyTotal(int unitPrice, int units) { return (int)Math.Round((double)unitPrice * units * BuyDiscount); }

        // The ambush chance with the dealer's favour: favour above 50 lowers it, below 50 raises it.
        // Clamped into 5..40 percentage points.
        public static float AmbushChance(float ruth, float dip, float dealingRep, float favour)
        {
            // Favour 100 lowers the chance by 0.10 and favour 0 raises it by 0.10. The 5% floor
            // here is below the 10% floor of the overload, so high favour can push the chance
            // under 10%.
            return Math.Max(0.05f, Math.Min(0.40f, AmbushChance(ruth, dip, dealingRep) - (favour - 50f) / 500f));
        }

        // The discount a friendly dealer gives: grows with favour above 50, at most 5%.
        public static float FriendDiscount(float favour)
        {
            // Favour 80 gives 3%, and favour 100 or more gives 5%. Favour of 50 or less gives
            // none.
            return Math.Max(0f, Math.Min(0.05f, (favour - 50f) / 1000f));
        }

        // The chance a deal ends in an ambush: a base 30%, raised by dipping into the stash,
        // lowered by ruthlessness and by dealing rep. Clamped into 10..40 percentage points.
        public static float AmbushChance(float ruth, float dip, float dealingRep)
        {
            // Example: dip 1 with no ruthlessness or rep gives 0.40. Ruth 1 with rep 50 gives 0.30
            // - 0.1 - 0.1 = 0.10.
            return Math.Max(0.10f, Math.Min(0.40f, 0.30f + 0.1f * dip - 0.1f * ruth - dealingRep / 500f));
        }

        // The wait between dealer offers in milliseconds, about 25..40 minutes.
        public static int OfferGapMs(Random rng) { return rng.Next(1500000, 2400000); }
    }
}
