/*
 * Boots a full Play session, lets 11000 of game time pass, then checks both the screen and
 * GTA4Boot.log for exactly 32 started scripts and no PROBLEM or NOT OK report.
 */
using Xunit;

namespace GTA4Overhaul.Tests
{
    public class BootTests
    {
        [Fact]
        public void EveryScriptStartsAndTheDirectorReportsNoProblem()
        {
            using (var game = new Play())
            {
                string shown = game.Do("wait 11000");
                Assert.Equal(32, game.Started);
                Assert.Contains("32 scripts running", shown);
                Assert.DoesNotContain("PROBLEM", shown);
                string log = game.File("GTA4Boot.log");
                Assert.Contains("scripts started: 32", log);
                Assert.DoesNotContain("NOT OK", log);
                Assert.DoesNotContain("PROBLEM", log);
            }
        }
    }
}
