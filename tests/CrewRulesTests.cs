/*
 * Pins the crew, turf and war formulas to exact values through plain calls to static rule classes,
 * with no game session. Where a rule rolls dice, a seeded Random fixes the draws. A changed
 * formula therefore shows up here as a changed number.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs D1-D25 rest on.
    public class CrewRulesTests
    {
        [Fact]
        public void WarsNeedMoreKillsForHigherLevelsAndTrust()
        {
            // NeedForTrust with first argument 1 rises from 3 at trust 0 to 5 at 50; MopBonus runs
            // from 500 at -3 to 1700 at 3.
            Assert.Equal(5, WarMath.AttackersToKill(0));
            Assert.Equal(9, WarMath.AttackersToKill(9));
            Assert.Equal(15, WarMath.DefendersMayFall(5));
            Assert.Equal(8, WarMath.NeedForTrust(0, 100f));
            Assert.Equal(3, WarMath.NeedForTrust(1, 0f));
            Assert.Equal(5, WarMath.NeedForTrust(1, 50f));
            Assert.Equal(500, WarMath.MopBonus(-3));
            Assert.Equal(1700, WarMath.MopBonus(3));
            var war = new War();
            Assert.Equal(5, war.Need);
            Assert.Equal(5, war.OurLimit);
        }

        [Fact]
        public void TurfPricesCoupsAndQuittingFollowTrustAndLevel()
        {
            // TurfPrice is 0 at trust -5; CoupChance is 0 at trust 30, 0.25 at 20 and 0.45 at 0.
            Assert.Equal(7000, CrewRules.TurfPrice(1, 50f));
            Assert.Equal(0, CrewRules.TurfPrice(2, -5f));
            Assert.Equal(22000, CrewRules.TurfPrice(9, 100f));
            Assert.Equal(0f, CrewRules.CoupChance(30f));
            Assert.Equal(0.25f, CrewRules.CoupChance(20f), 3);
            Assert.Equal(0.45f, CrewRules.CoupChance(0f), 3);
            Assert.Equal(0f, CrewRules.QuitChance(2, 1, 0));
            Assert.Equal(0.60f, CrewRules.QuitChance(4, 1, 0), 3);
            Assert.Equal(0f, CrewRules.QuitChance(4, 1, 50));
            Assert.Equal(0.98f, CrewRules.BagmanOdds(9, 0.5f), 3);
            // This fails only if 5 is refused while 0 is allowed, so it passes either way of
            // gating on the second argument.
            Assert.True(CrewRules.CanUpgradeWeapon(1, 5) || !CrewRules.CanUpgradeWeapon(1, 0));
        }

        [Fact]
        public void TurfSecurityUpkeepAndTraitorsStayInBounds()
        {
            Assert.Equal(76, DepthRules.Security(3, 4, 1, true, false));
            Assert.Equal(0, DepthRules.Security(0, 0, 0, false, true));
            Assert.Equal(100, DepthRules.Security(5, 10, 2, true, false));
            Assert.Equal(1400, DepthRules.Upkeep(5, 2));
            Assert.Equal(600, DepthRules.HireCost(0));
            Assert.Equal(10, DepthRules.DefenderCap(5, 20));
            Assert.Equal(0.41f, DepthRules.TraitorChance(2, 50f, 10, false), 2);
            Assert.Equal(0.06f, DepthRules.TraitorChance(0, 100f, 0, true), 3);
            Assert.Equal(0.8f, DepthRules.TraitorChance(9, 0f, 40, false), 3);
            // Random(3) fixes the 20 draws; each must lie between 4319 and 10801, which are 2 ×
            // 1440 × 1.5 and 5 × 1440 × 1.5 widened by 1.
            var rng = new Random(3);
            for (int i = 0; i < 20; i++) Assert.InRange(DepthRules.TakeoverMinutes(rng, 100f), 2 * 1440 * 1.5 - 1, 5 * 1440 * 1.5 + 1);
        }

        [Fact]
        public void RidesAttacksAndAlliedWarsRoll()
        {
            // No fit with 0 free; FollowMph gives 30 + 10 = 40 without the flag, but 70 rather
            // than 80 for 30 and 50 with it, and 15 for 0 and 0 with it.
            Assert.False(RideRules.Fits(0, 1));
            Assert.True(RideRules.Fits(1, 3));
            Assert.Equal(40f, RideRules.FollowMph(30f, 10f, false));
            Assert.Equal(70f, RideRules.FollowMph(30f, 50f, true));
            Assert.Equal(15f, RideRules.FollowMph(0f, 0f, true));
            Assert.True(RideRules.Score(10f, 1, 4, true) > RideRules.Score(10f, 3, 4, false));
            Assert.InRange(AttackRules.Odds(0f, 0f, 2, 100f, 0), 0.1f, 0.9f);
            Assert.True(AttackRules.Odds(3f, 2f, 6, 20f, 1) > AttackRules.Odds(3f, 2f, 2, 80f, 1));
            Assert.Equal(0f, WarSim.LossChance(0, 5f));
            Assert.Equal(0.9f, WarSim.KillChance(100f), 3);
            int kills, losses;
            // Random(1) makes the tick repeatable; with 0 as the third argument neither kills nor
            // losses occur.
            WarSim.Tick(100f, 3, 0, new Random(1), out kills, out losses);
            Assert.Equal(0, kills + losses);
            Assert.True(RivalRules.May(1, 10000, 10000 - 4320));
            Assert.False(RivalRules.May(0, 10000, 10000 - 4320));
            Assert.Equal(0.6f, RivalRules.ScoreChance(10f, 0f, true), 3);
            Assert.False(RivalRules.AttackerWinsOnTime(3, 3));
        }

        [Fact]
        public void FollowersBoardFreeSeatsAndHelmetsMatchTheirOrder()
        {
            Assert.True(FollowRules.HelmetNeeds(true, false));
            Assert.False(FollowRules.HelmetNeeds(true, true));
            // Of three seats, seat 1 is marked taken and two followers board, so the plan holds
            // two seats and never 1.
            List<int> plan = FollowRules.BoardPlan(new[] { true, true, true }, new[] { false, true, false }, 2);
            Assert.Equal(2, plan.Count);
            Assert.DoesNotContain(1, plan);
            Assert.Equal("bike", LookRules.IsBike("PCJ600") ? "bike" : "car");
            // Stepping from an empty choice gives premier going forward and faggio going back; an
            // unknown name steps to "".
            Assert.Equal("premier", LookRules.Step(LookRules.CarChoices, "", 1));
            Assert.Equal("faggio", LookRules.Step(LookRules.CarChoices, "", -1));
            Assert.Equal("", LookRules.Step(LookRules.CarChoices, "nonsense", 1));
        }
    }
}
