/*
 * Checks the pure rule functions behind the street jobs against fixed inputs and expected outputs,
 * so a change to a formula or a tuning constant shows up here without starting a game. Each test
 * calls static members directly and loads no scripts. The only randomness is a seeded Random, or
 * repeated range checks on an unseeded draw.
 */
using System;
using GTA;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs B1-B24 rest on.
    public class StreetRulesTests
    {
        [Fact]
        public void DealTotalsAndAmbushOddsStayInTheirBounds()
        {
            Assert.Equal(2600, DealRules.SellTotal(100, 20));
            Assert.Equal(1300, DealRules.BuyTotal(100, 20));
            // Equal with a precision of 3 rounds both floats to three decimals before comparing,
            // so small rounding in the formula still passes.
            Assert.Equal(0.40f, DealRules.AmbushChance(0f, 10f, 0f), 3);
            Assert.Equal(0.10f, DealRules.AmbushChance(10f, 0f, 0f), 3);
            Assert.Equal(0.05f, DealRules.AmbushChance(3f, 0f, 0f, 100f), 3);
            Assert.Equal(0.05f, DealRules.FriendDiscount(100f), 3);
            Assert.Equal(0f, DealRules.FriendDiscount(20f), 3);
            // Seed 1 makes the fifty draws the same on every run, and the upper bound 40 is the
            // bag capacity checked two lines below.
            var rng = new Random(1);
            for (int i = 0; i < 50; i++) Assert.InRange(DealRules.Units(rng), 20, 40);
            Assert.Equal(40, Cfg.BagCapacity);
            Assert.True(Cfg.StreetPremiumMin < Cfg.StreetPremiumMax);
        }

        [Fact]
        public void StingsAndPoliceWork()
        {
            Assert.Equal(0.45f, StingRules.Chance(0, 0f), 3);
            Assert.Equal(0.90f, StingRules.Chance(5, 0.2f), 3);
            // A negative second argument gives the lowest odds of the three cases.
            Assert.Equal(0.10f, StingRules.Chance(1, -1f), 3);
            Assert.Equal(30, StingRules.WindowMinutes(9));
            // With 26 and 8 held fixed, Reckless turns on between 5 and 6 for the middle argument.
            Assert.True(StingRules.Reckless(26f, 6, 8));
            Assert.False(StingRules.Reckless(26f, 5, 8));
            // Shootout holds when the two counts are equal and fails once the second is one
            // higher.
            Assert.True(StingRules.Shootout(10, 10));
            Assert.False(StingRules.Shootout(10, 11));
            Assert.True(VigilanteRules.Active(true, 0, true));
            Assert.False(VigilanteRules.Active(false, 3, true));
            // 4000 is the edge: 3999 must not count as an arrest.
            Assert.True(VigilanteRules.IsArrest(true, true, 4000));
            Assert.False(VigilanteRules.IsArrest(true, true, 3999));
        }

        [Fact]
        public void SpotsAreFixedPerCellAndSitBesideTheRoad()
        {
            // Both cases agree with cells 400 wide, counted by flooring, so -1 falls in cell -1
            // and not 0.
            Assert.Equal(-1, WorldSpots.CellOf(-1f));
            Assert.Equal(2, WorldSpots.CellOf(800f));
            // Key must tell (1, 2) from (2, 1), so the two cell coordinates are not combined
            // symmetrically.
            Assert.NotEqual(WorldSpots.Key(1, 2), WorldSpots.Key(2, 1));
            Assert.Equal(WorldSpots.Roll(3, 4, 1), WorldSpots.Roll(3, 4, 1));
            Vector3 p;
            // With 0 as the fourth argument no spot is made. With 100 one is, and its X stays at
            // least 40 inside both edges of cell 3.
            Assert.False(WorldSpots.Spot(3, 4, 1, 0, 10f, out p));
            Assert.True(WorldSpots.Spot(3, 4, 1, 100, 10f, out p));
            Assert.InRange(p.X, 3 * 400 + 40, 4 * 400 - 40);
            // The first argument may reach 14, and the second may go as low as -3.5; 14.1 or 3.6
            // fail.
            Assert.True(SpotRules.Ok(14f, -3.5f));
            Assert.False(SpotRules.Ok(14.1f, 0f));
            Assert.False(SpotRules.Ok(0f, 3.6f));
        }

        [Fact]
        public void BribesRiseWithHeatAndRaidStartsKeepTheirDistance()
        {
            // With zero heat the price is the 3000 floor, at heat equal to the last argument it is
            // just over 20000, and with huge heat it nears 30000 without passing it.
            Assert.Equal(3000, Raids.BribePrice(3000, 30000, 0f, 45f));
            Assert.InRange(Raids.BribePrice(3000, 30000, 45f, 45f), 20000, 20100);
            Assert.InRange(Raids.BribePrice(3000, 30000, 1e6f, 45f), 29999, 30000);
            // With 100 in the second slot, the first argument must reach 140 and the third 200.
            Assert.True(Raids.StartOk(140f, 100f, 200f, 8f));
            Assert.False(Raids.StartOk(139f, 100f, 200f, 0f));
            Assert.False(Raids.StartOk(140f, 100f, 199f, 0f));
            // 2880 to 7200 minutes is two to five days.
            for (int i = 0; i < 50; i++) Assert.InRange(Raids.RandomProtectMinutes(), 2880, 7200);
            // A single name over 2000 units gives 99, and one change of name between the ends
            // gives 1.
            Assert.Equal(99, Raids.Hops(new Vector3(0, 0, 0), new Vector3(2000, 0, 0), p => "x"));
            Assert.Equal(1, Raids.Hops(new Vector3(0, 0, 0), new Vector3(700, 0, 0), p => p.X < 600 ? "a" : "b"));
        }

        [Fact]
        public void LabFetchesTakeTimeAndHoldBackAShare()
        {
            // The three cases fix a floor of 60000 ms, a ceiling of 180000 ms and 110000 ms at
            // 400.
            Assert.Equal(110000, JobRules.FetchMs(400f));
            Assert.Equal(60000, JobRules.FetchMs(-5f));
            Assert.Equal(180000, JobRules.FetchMs(5000f));
            // Of 15 units fetched, one is held back.
            Assert.Equal(14, JobRules.FetchDelivered(15));
        }
    }
}
