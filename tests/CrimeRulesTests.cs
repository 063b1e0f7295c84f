/*
 * Checks the pure rule helpers for service jobs, gang heists, the taxi and job aborts against
 * fixed inputs and their expected outputs, with no game state involved.
 */
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs E1-E19 rest on.
    public class CrimeRulesTests
    {
        [Fact]
        public void ServiceTimesParseAndStrikesEndWithoutContact()
        {
            // The expected array shows that lines starting with # are ignored, that 99, -1 and x
            // are left out, and that the rest come back sorted ascending.
            Assert.Equal(new[] { 1.5, 3, 12 }, ServiceRules.ParseTimes("# cover\n12, 3\n1.5,99,-1,x"));
            // Text with no usable value gives null, not an empty array.
            Assert.Null(ServiceRules.ParseTimes("# only a comment"));
            Assert.True(ServiceRules.ButcherThrowsMolotov(20f, 100, 50));
            Assert.False(ServiceRules.ButcherThrowsMolotov(10f, 100, 50));
            Assert.False(ServiceRules.ButcherThrowsMolotov(20f, 40, 50));
            Assert.True(ServiceRules.InContact(false, 40f));
            Assert.False(ServiceRules.InContact(true, 11f));
            // With the last argument true, the chase is never over, even after 1,000,000 ms.
            Assert.False(ServiceRules.ChaseOver(1000000, 0, 0, false, true));
            // Once past StrikeChaseMs, the fourth argument alone decides between over and not
            // over.
            Assert.True(ServiceRules.ChaseOver(ServiceRules.StrikeChaseMs + 1, 0, 0, true, false));
            Assert.False(ServiceRules.ChaseOver(ServiceRules.StrikeChaseMs + 1, 0, 0, false, false));
        }

        [Fact]
        public void GangHeistsAndTheTaxiArePricedByTier()
        {
            // A negative input still yields 50 and a large one 150, so these two cases pin the
            // fare's two ends.
            Assert.Equal(50, ExtraRules.TaxiFare(-10f));
            Assert.Equal(150, ExtraRules.TaxiFare(1000f));
            Assert.Equal(0, ExtraRules.HeistGate(0));
            Assert.Equal(45, ExtraRules.HeistGate(9));
            // Tier 1 with maximal inputs expects 92, and tier 4 with zero or negative inputs still
            // expects 20.
            Assert.Equal(92, ExtraRules.HeistOdds(1, 100f, 9, 1f));
            Assert.Equal(20, ExtraRules.HeistOdds(4, 0f, 0, -1f));
            Assert.Equal("VIP convoy", ExtraRules.HeistName(4));
        }

        [Fact]
        public void HeistAbortCostsMoreOnceTheJobIsUnderWay()
        {
            Assert.True(JobRules.HeistAbortRep(true) < JobRules.HeistAbortRep(false));
        }
    }
}
