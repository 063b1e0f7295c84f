/*
 * Runs the gear features end to end through the Play harness, which starts a simulated game from
 * named files and their contents, takes input as key names or commands, and exposes the screen,
 * messages, on-player props and saved files. Every test seeds GTA4Tutorial.txt with seen=1 so that
 * the run starts as a player who has already seen the tutorial. The tests cover silencers, how far
 * shots are heard, the weapon wheel and holster, the trunk, outfit marking and the pager.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs F1-F12 of JOBS.md: silencers, shot feed, weapon dealers, wheel, trunk, outfits, pager.
    public class GearTests
    {
        const string Seen = "GTA4Tutorial.txt";

        [Fact]
        public void F1_F2_F3_F5_BuyAndFitASilencerThenLineItUp()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 1000");
                // Before any purchase, L is refused for lack of a silencer, and T is refused away
                // from a shop.
                Assert.Contains("You have no pistol silencer", game.Do("L"));
                Assert.Contains("No shop close enough", game.Do("T"));
                // Enough money, a move to the shop position and a short wait make T open the shop.
                game.Do("money 20000", "goto 520 145 10", "wait 1500", "T");
                Assert.Contains("Bought a silencer for pistols", game.Pick("Silencer for pistols"));
                Assert.Contains("Silencer fitted. Shots now carry only 22 m for cops", game.Do("NumPad0", "L"));   // 110 m, a fifth silenced
                Assert.Contains("SILENCER", game.Do("wait 300") + game.Screen());
                Assert.NotEqual("", game.OnPlayer());             // F2: the silencer prop is on the gun
                // The fitted state is saved to GTA4Silencers.txt as fit=7.
                Assert.Contains("fit=7", game.File("GTA4Silencers.txt"));
                game.Do("F8");
                Assert.Contains("SILENCER FIT - pistol", game.Screen());
                Assert.Contains("taken off", game.Do("NumPad0", "L"));
                // Equal to "" requires both the message after the wait and the on-player prop to
                // be empty, so the prop is gone.
                Assert.Equal("", game.Do("wait 300") + game.OnPlayer());
            }
        }

        [Fact]
        public void F4_AShotIsHeardOnlyAsFarAsItsWeaponCarries()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 1000", "spawn ped M_Y_STREET_01", "spawn ped M_Y_STREET_02");
                // The target is found by model name, shot, and given 600 ms for witnesses to
                // react.
                game.Do("shoot " + game.Number("M_Y_STREET_01"), "wait 600");
                Assert.Contains("WITNESSES CALLING: 1", game.Screen());
                Assert.Contains("heat 2/60", game.Screen());
            }
        }

        [Fact]
        public void F6_F7_WeaponWheelAndHolster()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 600", "Tab");
                Assert.Contains("WEAPON WHEEL  -  Glock", game.Screen());
                Assert.Contains("You carry nothing in that group", game.Do("NumPad1"));
                game.Do("Tab");
                Assert.Contains("Weapon put away.", game.Do("Z"));
            }
        }

        [Fact]
        public void F8_TheTrunkKeepsTheBag()
        {
            // File-name and content pairs also set Debug=0 and seed the loadout save with tw=0;20.
            using (var game = new Play(Seen, "seen=1", "GTA4Switches.txt", "Debug=0", "GTA4Loadout.sav", "tw=0;20\n"))
            {
                // The harness waits 26 seconds before Y opens the trunk.
                game.Do("wait 26000", "Y");
                Assert.Contains("TRUNK", game.Screen().ToUpper());
                game.Pick("Equip Glock (20 ammo)");                // onto the 60 in hand
                // Storing after equipping moves 80 rounds, the 20 from the trunk plus the 60 in
                // hand.
                game.Pick("Store Glock (80 ammo)");
                Assert.Contains("Equip Glock (80 ammo)", game.Screen());
                Assert.NotNull(game.File("GTA4Loadout.sav"));
            }
        }

        [Fact]
        public void F9_F10_OutfitSelectorMarksTheBalaclava()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 600", "O");
                Assert.Contains("OUTFIT", game.Screen());
                // NumPad6 and NumPad5 step to the item and open its menu.
                game.Do("NumPad6", "NumPad5");
                Assert.Contains("Balaclava saved (Head item 1)", game.Pick("Mark the item I see here"));
                // The marked item is saved to GTA4Gear.txt as a line beginning mask;2;0;1.
                Assert.StartsWith("mask;2;0;1", game.File("GTA4Gear.txt"));
            }
        }

        [Fact]
        public void F11_F12_PagerShowsAndReplays()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                // F10 opens a menu where the Empire report is chosen, and NumPad0 with a 700 ms
                // wait shows it decrypting before the pager reads FROM: EMPIRE.
                game.Do("F10"); game.Pick("Empire report");
                game.Do("NumPad0", "wait 700");
                Assert.Contains("DECRYPTING...", game.Screen());
                Assert.Contains("FROM: EMPIRE", game.Pager());
            }
        }
    }
}
