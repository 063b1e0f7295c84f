/*
 * Drives crime jobs through a fresh game each, as a player would. Keys and console commands go in
 * through Play.Do, and results are read from the text they show, the screen, the pager and the
 * files the scripts write into the game folder. Each game starts with the tutorial file already
 * saying seen=1. Some games also start with heat, crew, heist or settings files, written before
 * the scripts load. Tests whose outcome rests on a random roll loop into a new game, but only for
 * the first few rounds; after that the asserts of the last game decide.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs E1-E19 of JOBS.md: gang services, hitman, heists, raids, the chief, moles, races.
    public class CrimeTests
    {
        /// <summary>
        /// File name only; each Play below pairs it with the text "seen=1", so the file exists
        /// before the scripts load.
        /// </summary>
        const string Seen = "GTA4Tutorial.txt";

        // Takes a hit contract and walks to where the target shows up; gives his list number.
        static string AtTarget(Play game)
        {
            // F11 takes a contract, and after a second the red area blip is read from list; its
            // coordinates may be negative or decimal.
            Match m = Regex.Match(game.Do("F11", "wait 1000", "list"), @"blip Red ""Contract area"" at ([\d.-]+), ([\d.-]+)");
            // The trailing 10 is the height handed to goto; the 3 s stay gives the target time to
            // show in list.
            game.Do("goto " + m.Groups[1].Value + " " + m.Groups[2].Value + " 10", "wait 3000");
            // Number throws when no list line holds "Target", so a target that never showed up
            // fails the test here.
            return game.Number("\"Target\"");
        }

        [Fact]
        public void E9_AHitContractPaysOnceTheAreaIsLeftClean()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 1000");
                string n = AtTarget(game);
                game.Do("shoot " + n);
                // Moving to 900, 300 takes the player out of the contract area, and 12 s leaves
                // time for the pay message.
                string paid = game.Do("goto 900 300 10", "wait 12000");
                Assert.Matches(@"Contract complete: \+\$\d+", paid);
                // File gives null for a missing file, so this checks that the hitman save was
                // written.
                Assert.NotNull(game.File("GTA4Hitman.sav"));
            }
        }

        [Fact]
        public void E1_E3_SniperOnTheHitTargetIsAnOrderThatLands()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                // The money command sets the player's cash; 20000 is enough for the sniper order.
                game.Do("wait 1000", "money 20000");
                string n = AtTarget(game);
                // B opens the services menu; Pick moves the cursor down with NumPad2 to the SNIPER
                // row and confirms it with NumPad5.
                game.Do("B"); game.Pick("SNIPER");
                game.Pick("Sniper on your hit target");
                // After NumPad0 leaves the menu, the order must already show as queued in the
                // services log.
                game.Do("NumPad0", "wait 100");
                Assert.Contains("queued snipe-hit", game.File("GTA4GangServices.log"));
                // 30 s of game time gives the queued shot time to land.
                Assert.Contains("The sniper took", game.Do("wait 30000"));
            }
        }

        /// <summary>
        /// The loop has no exit test of its own: a game either returns at the end or continues into
        /// a new one while i is below 3. The using block disposes each game on continue, so at most
        /// four games run.
        /// </summary>
        [Fact]
        public void E4_E5_SniperCoverAndButchersAreBoughtAndTheButchersDealWithAnInformant()
        {
            // one butcher job in ten is rolled to fail when it is ordered (the services log says which): then it is ordered in a new game
            for (int i = 0; ; i++)
                using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Heat.txt", "h=hove beach;40;200;200;10;Hove Beach;1\n"))
                {
                    // 3000 is below the price of sniper cover, so this first attempt must be
                    // refused.
                    game.Do("wait 6000", "money 3000", "B"); game.Pick("SNIPER");
                    Assert.DoesNotContain("ORDER GIVEN", game.Pick("Sniper COVER"));
                    // a refused row leaves the menu on its page; NumPad0 there steps back, and after 6 s is also the stuck-menu key
                    game.Do("money 20000");
                    game.Pick("Sniper COVER");
                    game.Pick("back to the overview"); game.Pick("BUTCHERS");
                    game.Pick("Call the BUTCHERS");
                    // This is the list's money line: the 20000 set above, less 5500 for the cover
                    // and the butchers together.
                    Assert.Contains("you: $14500", game.Do("NumPad0", "wait 4000", "list"));
                    game.Do("B"); game.Pick("BUTCHERS");
                    // The row is matched by its start only, whatever target name follows it.
                    game.Pick("Butchers on the");
                    game.Do("NumPad0", "wait 100");
                    // The log names the roll of the order at price 2200. From i = 3 on, the test
                    // goes on whatever the log says.
                    if (!game.File("GTA4GangServices.log").Contains("butch-mole \"The butchers go after the informant\" price 2200 cut 0 success True") && i < 3) continue;
                    // Up to 36 waits of 5 s, 180 s in all, for the district's heat to come down to
                    // 10.
                    for (int w = 0; w < 36 && Heat(game) > 10; w++) game.Do("wait 5000");
                    Assert.InRange(Heat(game), 0, 10);                            // 40, less 30 for an informant or 60 for an agent
                    string pages = "";
                    for (int back = 0; back < 5; back++) pages += game.Pager();   // the pager key steps back through the last messages
                    Assert.Matches("(POLICE INFORMANT|UNDERCOVER AGENT) TAKEN", pages);
                    return;
                }
        }

        /// <summary>
        /// Reads the number after "h=hove beach;" in the heat file. A missing file or row makes
        /// Regex or int.Parse throw, so the test fails instead of reading zero.
        /// </summary>
        static int Heat(Play game) { return int.Parse(Regex.Match(game.File("GTA4Heat.txt"), @"h=hove beach;(\d+)").Groups[1].Value); }

        [Fact]
        public void E6_TheGangTaxiComes()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 1000", "B"); game.Pick("TAXI");
                game.Pick("Call a GANG TAXI");
                // The taxi shows in list under its blip name once NumPad0 has left the menu and 3
                // s have passed.
                Assert.Contains("\"Gang taxi\"", game.Do("NumPad0", "wait 3000", "list"));
            }
        }

        [Fact]
        public void E10_AStreetHoldUpPays()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                // The spawned street ped is expected to be the first list line at full health,
                // which is the line Number returns.
                game.Do("wait 1000", "spawn ped M_Y_STREET_01");
                string said = game.Do("aim " + game.Number("health 100"), "wait 4000");
                Assert.Contains("Hands up!", said);
                // If the hand-over line is missing, the empty group makes int.Parse throw and the
                // test fails.
                int got = int.Parse(Regex.Match(said, @"They hand over \$(\d+)").Groups[1].Value);
                // A hold-up pays from 40 to 359.
                Assert.InRange(got, 40, 359);
            }
        }

        [Fact]
        public void E11_E13_RobAStoreThenWashTheTakeAtTheContact()
        {
            // Heist reputation 5 is written before load, enough for the Burger Shot row.
            using (var game = new Play(Seen, "seen=1", "GTA4Heists.sav", "rep=5\n"))
            {
                game.Do("wait 1000", "F6");
                Assert.Contains("Head to Burger Shot", game.Pick("Burger Shot"));
                game.Do("wait 1000", "goto 400 100 10", "wait 2000");
                // Holds the first full-health ped near the store at gunpoint for 12.5 s; the bare
                // aim after it adds its own text to what is searched.
                string take = game.Do("aim " + game.Number("health 100"), "wait 12500", "aim");
                int got = int.Parse(Regex.Match(take, @"Got \$(\d+) in cash").Groups[1].Value);
                // A store take lies from 2000 to 5000.
                Assert.InRange(got, 2000, 5000);
                Match drop = Regex.Match(game.Do("list"), @"blip Green ""Drop-off"" at ([\d.-]+), ([\d.-]+)");
                game.Do("goto " + drop.Groups[1].Value + " " + drop.Groups[2].Value + " 10", "wait 2000");
                // U at the drop-off washes the take, and the heist pager follows.
                game.Do("U", "wait 1500");
                Assert.Contains("FROM: HEIST", game.Pager());
                Assert.Contains("rep=", game.File("GTA4Heists.sav"));
            }
        }

        // The list number of a living ped within 20 m.
        static string Close(Play game) { return Regex.Match(game.Do("list"), @"(\d+)\. ped \S+  1?\d m  health [1-9]").Groups[1].Value; }

        [Fact]
        public void E12_E14_ArmoredTransportIsRobbedWhereItStopsOrAborted()
        {
            // Without a heists file the reputation is too low, and the refusal names it.
            using (var low = new Play(Seen, "seen=1"))
            {
                low.Do("wait 1000", "F6");
                Assert.Contains("rep", low.Pick("T3 Armored transport").ToLower());
            }
            using (var game = new Play(Seen, "seen=1", "GTA4Heists.sav", "rep=6\n"))
            {
                game.Do("wait 1000", "F6"); game.Pick("T3 Armored transport");
                game.Do("wait 1000", "F6");
                // Aborting a started heist costs 2 reputation.
                Assert.Contains("Heist aborted (heist reputation -2)", game.Pick("Abort current heist"));
            }
            using (var game = new Play(Seen, "seen=1", "GTA4Heists.sav", "rep=6\n"))
            {
                game.Do("wait 1000", "F6"); game.Pick("T3 Armored transport");
                // The truck's coordinates are whole numbers and come before its blip name on the
                // list line.
                Match truck = Regex.Match(game.Do("wait 1000", "list"), @"at ([\d-]+) ([\d-]+)  blip Yellow ""Armored transport""");
                // Stands 5 m south of the truck (y less 5), so its guards fall within Close's 20
                // m.
                game.Do("goto " + truck.Groups[1].Value + " " + (int.Parse(truck.Groups[2].Value) - 5) + " 10");
                game.Do("aim " + Close(game), "wait 3000", "aim");           // the guards get out; the truck stays
                string shots = "";
                // Shoots the nearest living ped until Close finds none; a failed match gives an
                // empty group, which ends the loop.
                for (string guard = Close(game); guard != ""; guard = Close(game)) shots += game.Do("shoot " + guard);
                string take = shots + game.Do("wait 1500");
                Assert.Contains("DUFFEL BAG of cash fell out", take);
                Match bag = Regex.Match(game.Do("list"), @"""Cash from the transport"" at ([\d.-]+), ([\d.-]+)");
                if (bag.Success) take += game.Do("goto " + bag.Groups[1].Value + " " + bag.Groups[2].Value + " 10", "wait 2000");   // else it fell at the player's feet
                // The amount is read from whichever text held the pickup message: the shots, the
                // wait or the walk to the bag. An armored take lies from 12000 to 20000.
                Assert.InRange(int.Parse(Regex.Match(take, @"Got \$(\d+) in cash").Groups[1].Value), 12000, 20000);
            }
        }

        [Fact]
        public void E17_TheChiefIsMetAndBribed()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 600");
                // Each round spawns a street ped and shoots the first full-health ped in list,
                // three kills before the chief is asked for.
                for (int i = 0; i < 3; i++)
                {
                    game.Do("spawn ped M_Y_STREET_01");
                    game.Do("shoot " + game.Number("health 100"));
                }
                game.Do("money 20000", "wait 1000", "F10"); game.Pick("Police chief: meet him");
                Match m = Regex.Match(game.Do("wait 1000", "list"), @"""Police chief - meeting"" at ([\d.-]+), ([\d.-]+)");
                // 4 s at the meeting blip lets the chief come into list range.
                game.Do("goto " + m.Groups[1].Value + " " + m.Groups[2].Value + " 10", "wait 4000");
                Assert.Contains("\"Police chief\"", game.Do("list"));
                game.Do("F10");
                Assert.Contains("bribed the chief", game.Pick("BRIBE the police chief now"));
                // Either sender passes; the text shown on leaving the menu and the replayed pager
                // are searched together.
                Assert.Matches("FROM: (CHIEF|TASK FORCE)", game.Do("NumPad0", "wait 1500") + game.Pager());
                Assert.Matches(@"chief=[1-4];", game.File("GTA4Heat.txt"));   // on the payroll for his island
            }
        }

        [Fact]
        public void E19_AStreetRaceAgainstTheDriverBeside()
        {
            // A new game is started, up to three times, when the finish blip is out of list range;
            // from round 3 the asserts decide.
            for (int round = 0; ; round++)
            using (var game = new Play(Seen, "seen=1"))
            {
                // 4 s lets passing traffic arrive; the spawned sultan is then entered by its list
                // number.
                game.Do("wait 4000", "spawn car sultan");
                game.Do("enter " + game.Number("car sultan"));
                string said = "";
                // 40% of drivers refuse; the next passing car is asked then
                for (int i = 0; i < 30 && !said.Contains("The driver accepted!"); i++)
                {
                    // Finds a driver and his car: a full-health ped line whose coordinates,
                    // through the backreferences \1 and \2, equal those of the car line right
                    // after it. Sim.Step keeps seated peds at their car's position, so only
                    // occupied cars match.
                    Match car = Regex.Match(game.Do("wait 2000", "list"), @"ped \S+ +\d+ m  health 100  at (\d+) (\d+)\n\d+\. car \S+ +\d+ m  health 1000  at \1 \2");
                    if (!car.Success) continue;
                    // Pulls up 5 m north of that car, and F12 challenges its driver.
                    game.Do("goto " + car.Groups[1].Value + " " + (int.Parse(car.Groups[2].Value) + 5) + " 10", "F12");
                    said = game.Pick("Bet $500");
                    // Every answer must be either a refusal or an acceptance.
                    Assert.Matches("rejected the race|accepted", said);
                }
                string countdown = "";
                // Up to 30 waits of 500 ms, 15 s in all, for the countdown to reach GO!.
                for (int i = 0; i < 30 && !countdown.Contains("GO!"); i++) countdown += game.Do("wait 500");
                Match finish = Regex.Match(game.Do("list"), @"blip Blue ""Race finish"" at ([\d.-]+), ([\d.-]+)");
                // list shows map blips within 1000 m, the finish may be 1100 m off: then race again in a new game
                if (!finish.Success && round < 3) continue;
                Assert.Contains("You won the race! +$1000", game.Do("goto " + finish.Groups[1].Value + " " + finish.Groups[2].Value + " 10", "wait 1000"));
                // 5000 at the start, less the 500 bet, plus the 1000 prize gives $5500.
                Assert.Contains("you: $5500", game.Do("list"));
                return;
            }
        }


        [Fact]
        public void E15_E16_AHotZoneIsRaidedAndYourMenCanBeWarned()
        {
            // Heat 70 in Hove Beach, no grace minutes, and the player's own turf there.
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.Turf,
                "GTA4Heat.txt", "h=hove beach;70;200;200;10;Hove Beach;1\n"))
            {
                game.Do("wait 3000");
                // Within 3 s the raid must be announced both on screen and by the informant's
                // pager.
                Assert.Contains("RAID ON HOVE BEACH", game.Screen());
                Assert.Contains("FROM: INFORMANT", game.Pager());
                game.Do("money 20000", "F10");
                game.Pick("Warn");
                Assert.Contains("YOU CALLED YOUR MEN", game.Do("NumPad0", "wait 500") + game.Pager());
                // Warning the men cost 600: 20000 less 600 is 19400.
                Assert.Contains("you: $19400", game.Do("list"));
                // Brings the raid's pending time to now, so the raid starts on the script's next
                // tick.
                game.Due("PoliceRaids", "pendingAt");
                game.Do("wait 3000");
                Assert.Contains("\"Raid leader\"", game.Do("list"));
                Assert.Contains("LEADER ALIVE", game.Screen());
                // Heat in the raided district has fallen from 70 to 28.
                Assert.Contains("h=hove beach;28", game.File("GTA4Heat.txt"));
            }
        }

        [Fact]
        public void E7_E8_CrewHeistAndDistributionAreOrdered()
        {
            // The crew save holds two men and a turf in Hove Beach.
            using (var game = new Play(Seen, "seen=1", "GTA4Crew.sav", Play.TwoMen + Play.Turf))
            {
                game.Do("wait 2500", "F9");
                game.Pick("T1 Street hold-ups");
                Assert.Contains("FROM: GANG", game.Do("NumPad0", "wait 100") + game.Pager());
                Assert.Contains("queued gang-heist", game.File("GTA4GangServices.log"));
            }
            using (var game = new Play(Seen, "seen=1", "GTA4Crew.sav", Play.TwoMen + Play.Turf))
            {
                // The distribution row is picked after moving to 900, 300.
                game.Do("wait 2500", "goto 900 300 10", "wait 2500", "F9");
                string said = game.Pick("DISTRIBUTE drugs in") + game.Do("NumPad0", "wait 100");
                // The shown text is the assert's message, so a refused order says why.
                Assert.True(game.File("GTA4GangServices.log").Contains("queued gang-dist"), said);
            }
        }

        [Fact]
        public void E18_IntelMarksMolesInAHotDistrict()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace,
                "GTA4Heat.txt", "h=hove beach;40;200;200;10;Hove Beach;1\n"))
            {
                game.Do("wait 6000", "F10");
                // At least one informant must be marked, since the count has to start with a digit
                // from 1 to 9.
                Assert.Matches(@"Intel: \d+ cop\(s\) within 300 m are marked for a minute; [1-9]\d* informant", game.Pick("Buy police intel"));
            }
        }

        [Fact]
        public void E2_WithATurfTheGangDoesTheHit()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Crew.sav", Play.Turf))
            {
                game.Do("wait 1500", "money 20000");
                AtTarget(game);
                game.Do("B"); game.Pick("LET THE GANG DO IT");
                // The row is matched by its ending, whatever price comes before it.
                game.Pick("): gang does it");
                Assert.Contains("FROM: GANG", game.Do("NumPad0", "wait 1000") + game.Pager());
                Assert.Contains("queued gang-hit", game.File("GTA4GangServices.log"));
            }
            // a drug van left away from the yards: the crew collects it while you keep away
            using (var game = new Play(Seen, "seen=1", "GTA4Crew.sav", Play.Turf, "GTA4Settings.ini", Play.NoGrace))
            {
                game.Do("wait 1500");
                // Brings the van timer to now, so a drug van shows up within the next second.
                game.Due("DrugVans", "nextVan");
                Match van = Regex.Match(game.Do("wait 1000", "list"), @"at ([\d-]+) ([\d-]+)  blip \w+ ""Drug van""");
                // Entering and leaving the van makes it the player's parked van.
                game.Do("goto " + van.Groups[1].Value + " " + van.Groups[2].Value + " 10", "enter " + game.Number("\"Drug van\""), "wait 1000", "leave");
                // Moves 100 m north of the van, keeping away while the crew collects it.
                game.Do("goto " + van.Groups[1].Value + " " + (int.Parse(van.Groups[2].Value) + 100) + " 10", "F9");
                game.Pick("Leave your parked drug van");
                // Gives the crew 46 s to reach and collect the van.
                Assert.Contains("YOUR PEOPLE COLLECTED", game.Do("wait 46000") + game.Pager());
            }
        }
    }
}
