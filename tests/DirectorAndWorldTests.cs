/*
 * Checks world and director jobs in a fresh game each, starting from no files or from the few
 * passed to Play. A test sends keys and console commands through Play.Do, then reads what they
 * show, the screen, the pager or the text files the scripts keep in the game folder. The player
 * starts at 200, 200 with $5000, as Sim.Reset sets up. A20 loops into a new game when the random
 * contract is the escorted kind, but only for its first rounds.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs A1-A20 of JOBS.md, run through the stand-in host as a player would.
    public class DirectorAndWorldTests
    {
        [Fact]
        public void A1_LoadCopiesEveryTextFileIntoABackupFolder()
        {
            using (var game = new Play("GTA4Keys.txt", "help=F7\n"))
            {
                // Loading makes exactly one backup subfolder, and its copy of the keys file must
                // match the text written.
                string[] dirs = Directory.GetDirectories(Path.Combine(game.Folder, "GTA4Backup"));
                Assert.Single(dirs);
                Assert.Equal("help=F7\n", File.ReadAllText(Path.Combine(dirs[0], "GTA4Keys.txt")));
            }
        }

        [Fact]
        public void A3_A4_PhoneRowsSendTheUpdateAndEmpirePagers()
        {
            using (var game = new Play())
            {
                game.Do("F10"); game.Pick("What changed");
                Assert.Contains("FROM: UPDATE", game.Pager());
                game.Do("F10"); game.Pick("Empire report");
                Assert.Contains("FROM: EMPIRE", game.Pager());
            }
        }

        [Fact]
        public void A5_NumPad0FreesAMenuHeldLongerThanSixSeconds()
        {
            using (var game = new Play())
            {
                // B opens a menu 1.2 s in; once it has been held 8 s, past the 6 s limit, NumPad0
                // closes it as stuck.
                game.Do("wait 1200", "B", "wait 8000");
                Assert.Contains("The stuck menu was closed.", game.Do("NumPad0"));
            }
        }

        [Fact]
        public void A6_DebugPanelNeedsTheDebugSwitch()
        {
            // With no switches file, Debug is off.
            using (var off = new Play())
                Assert.Contains("The debug screen is off", off.Do("Insert"));
            using (var on = new Play("GTA4Switches.txt", "Debug=1\n"))
            {
                on.Do("Insert", "wait 100");
                Assert.Contains("DEBUG", on.Screen());
            }
        }

        [Fact]
        public void A7_TutorialPagesAndChapters()
        {
            using (var game = new Play("GTA4Tutorial.txt", "seen=1\n"))
            {
                game.Do("F7");
                Assert.Contains("Chapter 1/", game.Screen());
                // NumPad6 turns the page, NumPad9 goes on to the next chapter, and F7 closes the
                // tutorial.
                game.Do("NumPad6");
                Assert.Contains("(page 2/", game.Screen());
                game.Do("NumPad9");
                Assert.Contains("Chapter 2/", game.Screen());
                game.Do("F7");
                Assert.DoesNotContain("TUTORIAL", game.Screen());
            }
        }

        [Fact]
        public void A8_FirstTimeGuideOpensAfter35SecondsAndIsMarkedSeen()
        {
            using (var game = new Play())
            {
                // 36.5 s is past the 35 s after which the guide opens when there is no tutorial
                // file; opening it writes seen=1.
                game.Do("wait 36500");
                Assert.Contains("TUTORIAL", game.Screen());
                Assert.Contains("seen=1", game.File("GTA4Tutorial.txt"));
            }
        }

        [Fact]
        public void A9_A10_ExtraTrafficComesAndEscapeClearsIt_TrafficLevelCycles()
        {
            using (var game = new Play())
            {
                // 4 s lets extra traffic spawn near the player; Escape then clears it, so list
                // finds nothing.
                game.Do("wait 4000");
                Assert.DoesNotContain("[nothing near]", game.Do("list"));
                game.Do("Escape", "wait 100");
                Assert.Contains("[nothing near]", game.Do("list"));
                game.Do("F10");
                Assert.Contains("Msg: Traffic: ", game.Pick("Traffic and crowds"));
                // The chosen level is kept in the traffic file.
                Assert.Contains("preset=", game.File("GTA4Traffic.txt"));
            }
        }

        [Fact]
        public void A11_ReputationScreen()
        {
            using (var game = new Play())
            {
                game.Do("F5", "wait 300");
                string screen = game.Screen();
                Assert.Contains("REPUTATION", screen);
                Assert.Contains("Money: $5000", screen);
            }
        }

        [Fact]
        public void A12_A13_AQuietCrossingOpensTheNewArea_AndAllIslandsCanBeOpened()
        {
            using (var game = new Play())
            {
                // 7 s at 300, 650 opens area 1, which is kept as a=1;1.
                game.Do("wait 500", "goto 300 650 10", "wait 7000");
                Assert.Contains("a=1;1", game.File("GTA4Areas.txt"));
                game.Do("F10");
                Assert.Contains("All islands are marked open.", game.Pick("Mark all islands"));
                // Marking all islands writes island 4 as open.
                Assert.Contains("i=4;1", game.File("GTA4Areas.txt"));
            }
        }

        [Fact]
        public void A12_AnUnearnedStarJumpIsGivenBack()
        {
            using (var game = new Play())
            {
                // A jump to 4 stars with nothing done to earn it is undone within 600 ms.
                game.Do("wait 600", "wanted 4", "wait 600");
                Assert.Contains("wanted 0", game.Do("list"));
            }
        }

        [Fact]
        public void A14_A15_MapDumpAndPositionSurvey()
        {
            using (var game = new Play())
            {
                Assert.Contains("Map dump written: 10 blips", game.Do("Home"));
                // The spray garage line holds its 320, 200 position and zone names.
                Assert.Contains("Service_Spray;320;200;10;0;Hove Beach;Broker/Dukes", game.File("GTA4MapDump.txt"));
                Assert.Contains("Survey recording ON", game.Do("End"));
                // Two stops of 2.1 s each record two points, and the second End press counts them.
                game.Do("goto 200 300 10", "wait 2100", "goto 300 700 10", "wait 2100");
                Assert.Contains("Survey recording OFF - 2 points", game.Do("End"));
                Assert.Contains("300;700;10;1;South Bohan;Bohan;Grummer Rd", game.File("GTA4Survey.txt"));
            }
        }

        [Fact]
        public void A16_A17_ChopACarAtASprayGarage_MarkAChopShop()
        {
            using (var game = new Play())
            {
                // 310, 200 is 10 m from the spray garage at 320, 200. List runs first, so the new
                // car can be entered as number 1.
                game.Do("goto 310 200 10", "spawn car sultan", "list", "enter 1");
                Assert.Contains("Get out - they're stripping it.", game.Do("N"));
                string chopped = game.Do("wait 2500");
                int pay = int.Parse(Regex.Match(chopped, @"Chopped: \+\$(\d+)").Groups[1].Value);
                // Chop pay lies from 1000 to 2499.
                Assert.InRange(pay, 1000, 2499);
                game.Do("leave", "goto 100 500 10");
                // Away from any spray garage, N needs a second press to mark the spot.
                Assert.Contains("Press N again", game.Do("N"));
                Assert.Contains("Marked as a chop shop", game.Do("N"));
                Assert.StartsWith("100.0;500.0", game.File("GTA4Chops.txt"));
            }
        }

        [Fact]
        public void A16_NoChopSpotNearby()
        {
            using (var game = new Play())
            {
                // 100, 900 is far from the spray garage, so N does not strip the car.
                game.Do("goto 100 900 10", "spawn car sultan", "list", "enter 1");
                Assert.DoesNotContain("stripping", game.Do("N"));
            }
        }

        [Fact]
        public void A19_ExportAListedCar_AndRefuseOneNotListed()
        {
            using (var game = new Play())
            {
                // An admiral at the garage is refused, and after 600 ms the export list is on
                // screen.
                game.Do("goto 310 200 10", "spawn car admiral", "list", "enter 1", "wait 600");
                Assert.Contains("isn't on the export list", game.Do("X"));
                string list = game.Screen();
                // The first row under the EXPORT LIST heading is indented two spaces and ends
                // before two spaces and a price. Its label, without spaces and lowercased, is the
                // model spawned next, so "Ab Cd" becomes abcd.
                string label = Regex.Match(list, @"EXPORT LIST.*\r?\n  (.+?)  \$").Groups[1].Value;
                string model = label.Replace(" ", "").ToLowerInvariant();
                game.Do("leave", "spawn car " + model);
                game.Do("enter " + game.Number("car " + model));
                Assert.Contains("the export crew is taking it", game.Do("X"));
                // 4 s after the crew takes the car, the export is confirmed under the same label.
                Assert.Contains("Exported a " + label, game.Do("wait 4000"));
            }
        }

        [Fact]
        public void A20_ExecuteTheContractTarget()
        {
            for (int round = 0; ; round++)
            using (var game = new Play())
            {
                string area = game.Do("F11", "wait 1000", "list");
                if (area.Contains("driving around") && round < 3) continue;   // one in ten is under a police escort, in a car: take a new game
                Match m = Regex.Match(area, @"blip Red ""Contract area"" at ([\d.-]+), ([\d.-]+)");
                game.Do("goto " + m.Groups[1].Value + " " + m.Groups[2].Value + " 10", "wait 3000");
                string n = game.Number("\"Target\"");
                // Aiming at the target for 1.6 s brings up the execute prompt.
                game.Do("aim " + n, "wait 1600");
                Assert.Contains("E - EXECUTE him", game.Screen());
                Assert.Contains("Executed.", game.Do("E"));
                Assert.Contains("Handler: Good", game.Do("wait 4000"));   // the shot landed, and the kill is the player's
                return;
            }
        }

        [Fact]
        public void A18_BountyHittersComeAfterFourStarsAreLost()
        {
            using (var game = new Play("GTA4Tutorial.txt", "seen=1"))
            {
                // Four stars are shaken off after 1.5 s, and 1.5 s more passes.
                game.Do("wait 1000", "wanted 4", "wait 1500", "wanted 0", "wait 1500");
                // Brings the bounty timer to now, so the hitters come on the next tick.
                game.Due("Extras", "strikeAt");
                Assert.Contains("Someone put a bounty on you", game.Do("wait 1500"));
            }
        }
    }
}
