/*
 * Covers when the tutorial appears and how its text is wrapped and paged, how borough names map to
 * islands, which map areas count as open, and how long an execution takes to finish. Tests that
 * read or write save files first point GTA.Sim.Folder at a new temporary directory, so they start
 * with no saved record. The tutorial tests trace pagination and chapter jumps on a small
 * three-chapter sample. The area test relies on Areas.CurrentIsland and Areas.Current being set by
 * hand before it checks an unrecorded island.
 */
using System.Collections.Generic;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs A1-A20 rest on.
    public class DirectorAndWorldRulesTests
    {
        [Fact]
        public void TutorialAutoShowsOnlyOnceToACalmNewPlayer()
        {
            // 35000 ms is the first passing value: 34999 fails, and each later case changes
            // exactly one argument from this passing call.
            Assert.True(TutorialRules.ShouldAutoShow(0, false, 35000, true, false, false, 0, false));
            Assert.False(TutorialRules.ShouldAutoShow(0, false, 34999, true, false, false, 0, false));
            Assert.False(TutorialRules.ShouldAutoShow(1, false, 40000, true, false, false, 0, false));
            Assert.False(TutorialRules.ShouldAutoShow(0, true, 40000, true, false, false, 0, false));
            Assert.False(TutorialRules.ShouldAutoShow(0, false, 40000, true, false, false, 1, false));
            Assert.False(TutorialRules.ShouldAutoShow(0, false, 40000, false, false, false, 0, false));
            // Once the stored value equals the current TutorialRules.Version, no hint is offered.
            Assert.False(TutorialRules.ShouldHint(TutorialRules.Version, false, 40000, true, false));
        }

        [Fact]
        public void TutorialWrapsHyphenatesAndPagesByChapter()
        {
            // A "##" heading loses its marker and is upper-cased.
            Assert.Equal(new[] { "HEAD" }, TutorialNav.Wrap("## head", 66).ToArray());
            // A bullet line that wraps continues on a line indented by two spaces, under the
            // bullet's text.
            Assert.Equal(new[] { "- one two", "  three" }, TutorialNav.Wrap("- one two three", 10).ToArray());
            // A word too long for width 10 is split after 9 letters plus a hyphen, which fills the
            // line exactly.
            Assert.Equal(new[] { "abcdefghi-", "jkl" }, TutorialNav.Wrap("abcdefghijkl", 10).ToArray());
            var chapters = new List<TutChapter>
            {
                new TutChapter("A", new[] { "a1", "a2", "a3" }),
                new TutChapter("B", new[] { "b1" }),
                new TutChapter("C", new string[0]),
            };
            // At 2 lines per page, chapter A needs 2 screens and B needs 1, and the empty chapter
            // C still gets 1, for 4 in all.
            List<TutScreen> s = TutorialNav.Paginate(chapters, 2);
            Assert.Equal(4, s.Count);
            Assert.Equal(2, s[1].PagesInChapter);
            // From screen 0, the next chapter starts at screen 2, which is B; from the last
            // screen, 3, the index stays at 3.
            Assert.Equal(2, TutorialNav.NextChapter(s, 0));
            Assert.Equal(3, TutorialNav.NextChapter(s, 3));
            // From either of A's screens, or from B's first screen, moving back lands on screen 0.
            Assert.Equal(0, TutorialNav.PrevChapter(s, 1));
            Assert.Equal(0, TutorialNav.PrevChapter(s, 2));
            // Next and Prev stop at the ends of the 4 screens instead of wrapping.
            Assert.Equal(3, TutorialNav.Next(3, 4));
            Assert.Equal(0, TutorialNav.Prev(0, 4));
        }

        [Fact]
        public void TutorialSeenIsReadBackAndZeroWhenMissing()
        {
            // The old folder is saved and restored in finally, so later tests see the original
            // location.
            string old = GTA.Sim.Folder;
            GTA.Sim.Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gta4seen-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(GTA.Sim.Folder);
            try
            {
                // A fresh directory has no record, so Seen reads 0.
                Assert.Equal(0, TutorialState.Seen());
                TutorialState.MarkSeen(3);
                Assert.Equal(3, TutorialState.Seen());
            }
            finally { GTA.Sim.Folder = old; }
        }

        [Fact]
        public void BoroughNamesNormaliseAndFindTheirIsland()
        {
            // Leading space and the trailing number are dropped, and the result is lower-cased.
            Assert.Equal("hove beach", Boroughs.Norm(" Hove Beach 2"));
            Assert.Equal(1, Boroughs.IslandOfName("Hove Beach"));
            // Extra trailing words still resolve to an island, while unknown or empty names give
            // 0.
            Assert.Equal(3, Boroughs.IslandOfName("Middle Park East X"));
            Assert.Equal(4, Boroughs.IslandOfName("ALDERNEY CITY"));
            Assert.Equal(0, Boroughs.IslandOfName("Nowhere"));
            Assert.Equal(0, Boroughs.IslandOfName(""));
        }

        [Fact]
        public void AreasOpenBrokerAndBohanAlwaysAndOthersOnlyWhenRecorded()
        {
            // A new empty folder means no island has been recorded as open yet.
            GTA.Sim.Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gta4areas-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(GTA.Sim.Folder);
            Assert.True(Areas.Open(new GTA.Vector3(300, 300, 10)));     // Broker/Dukes
            Assert.True(Areas.Open(new GTA.Vector3(300, 900, 10)));     // Bohan
            // The current island and area are set by hand before Algonquin is checked.
            Areas.CurrentIsland = 1; Areas.Current = 0;
            Assert.False(Areas.Open(new GTA.Vector3(900, 900, 10)));    // Algonquin, no record
            Areas.SetIsland(3, true);
            Assert.True(Areas.Open(new GTA.Vector3(900, 900, 10)));
            // Passing false to SetIsland does not close an island that is already open.
            Areas.SetIsland(3, false);                                   // open stays open
            Assert.True(Areas.Open(new GTA.Vector3(900, 900, 10)));
        }

        [Fact]
        public void ExecutionFinishesLaterWithAMeleeWeapon()
        {
            // Each value is in milliseconds, and the true case, named as melee in the test, takes
            // 3500 against 1200.
            Assert.Equal(1200, ExecRules.FinishMs(false));
            Assert.Equal(3500, ExecRules.FinishMs(true));
        }
    }
}
