/*
 * Plays the street jobs end to end. Each test builds a fresh game with Play, sometimes seeded with
 * saved-game files, and drives it with text commands and keys. It then reads back what was shown,
 * what list reports and what the scripts wrote into the game folder. Menus are worked through
 * Pick, which scrolls with NumPad2 and confirms with NumPad5, and most tests send NumPad0 after a
 * pick before moving on. Outcomes that rest on random rolls are retried in bounded loops, and
 * timers that would take game minutes are brought forward with Due.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs B1-B24 of JOBS.md: street dealing, police, cars, safehouse and lab.
    public class StreetTests
    {
        // Walks up to the dealer of the Firefly Projects cell and opens his menu.
        static string AtDealer(Play game, int dx = 2)
        {
            // Waits for the scripts to start, goes to the area, then waits for the dealer to
            // appear before reading his position.
            game.Do("wait 500", "goto 1100 300 10", "wait 3000");
            // The dealer's coordinates come from his blip line. If he had not spawned, the groups
            // are empty and int.Parse throws.
            Match m = Regex.Match(game.Do("list"), @"at (\d+) (\d+)  blip Green ""Dealer""");
            // dx sets how far east of him the player stops: 2 by default, 5 in the robbery test.
            game.Do("goto " + (int.Parse(m.Groups[1].Value) + dx) + " " + m.Groups[2].Value + " 10");
            // Returns his list number, which aim and the other targeted commands take.
            return game.Number("\"Dealer\"");
        }

        [Fact]
        public void B1_B4_BuyABagAndDrugsFromADealer()
        {
            string saved;
            using (var game = new Play())
            {
                AtDealer(game);
                // G opens the dealer menu. At $100 the bag is refused, and the same row then
                // succeeds at $5000.
                game.Do("money 100", "G");
                Assert.Contains("Not enough money", game.Pick("bag"));
                game.Do("money 5000");
                Assert.Contains("You got a duffel bag", game.Pick("bag"));
                // After NumPad6 the buy rows show, each Weed row carrying a signed percent and a
                // market word.
                game.Do("NumPad6");
                Assert.Matches(@"BUY  Weed \[[+-]\d+% (normal|HIGH|LOW)", game.Screen());
                Assert.Contains("Bought 2 Weed", game.Pick("BUY  Weed"));
                // The bag counter shows the two units against the capacity of 40.
                Assert.Contains("BAG 2/40", game.Screen());
                game.Do("G");
                // Once G closes the menu the save holds d0=2, and its whole text seeds the second
                // game.
                Assert.Contains("d0=2", game.File("GTA4Overhaul.sav"));
                saved = game.File("GTA4Overhaul.sav");
            }
            // a loaded game still knows the buyer as his regular
            using (var game = new Play("GTA4Overhaul.sav", saved))
            {
                AtDealer(game);
                // The second game starts only from that save, so the Regular -2% must come from
                // it; the check covers both G's output and the screen.
                Assert.Contains("Regular -2%", game.Do("G") + game.Screen());
            }
        }

        [Fact]
        public void B2_B3_B14_SellToPedestriansOnFootAndAtTheCarWindow()
        {
            using (var game = new Play())
            {
                AtDealer(game);
                // Stocks up first: a bag, then Coke, both through the dealer menu.
                game.Do("money 20000", "G"); game.Pick("bag"); game.Do("NumPad9"); game.Pick("BUY  Coke"); game.Do("G");
                string said = "";
                // A customer may refuse, so up to 14 fresh pedestrians are tried, each 20 metres
                // further east, until one buys.
                for (int i = 0; i < 14 && !said.Contains("Sold 1 Coke"); i++)
                {
                    game.Do("goto " + (300 + i * 20) + " 100 10", "spawn ped M_Y_STREET_01", "G");
                    said += game.Pick("OFFER Coke") + game.Do("NumPad0");
                }
                Assert.Contains("Sold 1 Coke", said);
                // In a car, spawning a pedestrian and pressing G draws someone to the window, and
                // six seconds later the screen shows the CUSTOMER prompt.
                game.Do("goto 300 300 10", "spawn car sultan");
                game.Do("enter " + game.Number("car sultan"), "spawn ped M_Y_STREET_01");
                Assert.Contains("Someone is coming over", game.Do("G"));
                game.Do("wait 6000");
                Assert.Contains("CUSTOMER", game.Screen());
            }
        }

        [Fact]
        public void B5_B6_RobADealerAndPickUpHisDuffel()
        {
            using (var game = new Play())
            {
                string n = AtDealer(game, 5);
                // Aiming at him for 1.7 seconds gets the hands-up message, and 3.5 seconds more
                // brings the warning about hustlers.
                Assert.Contains("hands up", game.Do("aim " + n, "wait 1700"));
                Assert.Contains("hustlers are coming", game.Do("wait 3500"));
                // The dropped loot's position is read from its white blip, and walking onto it
                // picks it up.
                Match loot = Regex.Match(game.Do("aim", "list"), @"blip White ""Loot[^""]*"" at ([\d.]+), ([\d.]+)");
                game.Do("goto " + loot.Groups[1].Value + " " + loot.Groups[2].Value + " 10");
                Match got = Regex.Match(game.Do("wait 1500"), @"Picked up .*\$(\d+)");
                // The picked-up cash must lie from 300 to 1799.
                Assert.InRange(int.Parse(got.Groups[1].Value), 300, 1799);
            }
        }

        [Fact]
        public void B7_BuyAPersonalCarAtAFoundDealership()
        {
            using (var game = new Play())
            {
                // Two cars are spawned near 1400, 300, and after four seconds the lot file must
                // name the showroom.
                game.Do("wait 500", "goto 1400 300 10", "spawn car admiral", "spawn car oracle", "wait 4000");
                Assert.Contains("Grotti Showroom", game.File("GTA4Lots3.txt"));
                // The clerk is the business ped at full health, and his position comes from list.
                Match clerk = Regex.Match(game.Do("list"), @"ped M_M_BUSINESS_0\d  \d+ m  health 100  at (\d+) (\d+)");
                game.Do("goto " + clerk.Groups[1].Value + " " + clerk.Groups[2].Value + " 10", "G");
                // Without money the Feroci row refuses. The cursor stays on that row, so after
                // money 20000, NumPad5 alone buys the car.
                Assert.Contains("Not enough money.", game.Pick("BUY Feroci"));
                game.Do("money 20000");
                Assert.Contains("Enjoy your Feroci", game.Do("NumPad5"));
                // The bought car shows in list and is written to the save as car=feroci.
                Assert.Contains("car feroci", game.Do("NumPad0", "list"));
                Assert.Contains("car=feroci", game.File("GTA4Overhaul.sav"));
            }
        }

        [Fact]
        public void B8_B9_B17_FreeMopedBroughtOnRequest_SpareBagAtTheLearnedSafehouse()
        {
            using (var game = new Play())
            {
                // Within 26 seconds of play both start-up messages must show: safehouse learned
                // and moped given.
                string shown = game.Do("wait 26000");
                Assert.Contains("Safehouse learned", shown);
                Assert.Contains("You got a moped", shown);
                Assert.Contains("\"Spare duffel bag\" at 204.0, 204.0", game.Do("list"));
                // Away from the moped, Y opens the menu whose request brings a faggio near the
                // player.
                game.Do("goto 600 300 10", "Y");
                Assert.Contains("waiting at the cyan blip", game.Pick("Bring my vehicle"));
                Assert.Matches(@"car faggio  \d+ m", game.Do("list"));
                // The balance after the delivery is pinned at $4850.
                Assert.Contains("you: $4850", game.Do("list"));
            }
        }

        [Fact]
        public void B10_B11_GarageStoresTheCar_SprayGarageResprays()
        {
            using (var game = new Play())
            {
                game.Do("wait 26000", "Y");
                // Storing the moped writes a faggio line to GTA4Garage.txt and takes the car out
                // of list.
                Assert.Contains("safe in garage 1", game.Pick("Garage 1 (empty)"));
                Assert.Contains(";faggio;", game.File("GTA4Garage.txt"));
                Assert.DoesNotContain("car faggio", game.Do("NumPad0", "list"));
                game.Do("Y");
                // Taking it back out returns it to the world for the player to enter.
                Assert.Contains("out of garage 1", game.Pick("Garage 1: faggio"));
                game.Do("NumPad0", "enter " + game.Number("car faggio"), "goto 900 900 10");
                // Far from any spray shop, P only tells the player to drive to one. At 318, 200 it
                // resprays, leaving $4700.
                Assert.Contains("Drive up to a Pay 'n' Spray", game.Do("P"));
                game.Do("goto 318 200 10");
                Assert.Contains("Resprayed", game.Do("P"));
                Assert.Contains("you: $4700", game.Do("list"));
            }
        }

        [Fact]
        public void B13_MaskOnAndOff()
        {
            using (var game = new Play())
            {
                game.Do("H");
                // ToUpper lets the check ignore the menu title's case.
                Assert.Contains("OUTFIT", game.Screen().ToUpper());
                // After the menu is closed, each H press flips the mask, first to OFF, then ON.
                Assert.Contains("Mask OFF", game.Do("NumPad0", "H"));
                Assert.Contains("Mask ON", game.Do("H"));
            }
        }

        [Fact]
        public void B19_B20_B21_B22_LabStashAndLayLow()
        {
            using (var game = new Play())
            {
                game.Do("wait 500", "goto 300 500 10", "K");
                // K at 300, 500 offers the lab, which is refused without money and set up once
                // money 30000 is given.
                Assert.Contains("Not enough money.", game.Pick("Set up a drug lab"));
                game.Do("NumPad0", "money 30000", "K");
                Assert.Contains("Drug lab is up", game.Pick("Set up a drug lab"));
                // A new lab shows 0 of 60 on screen.
                Assert.Contains("LAB L1: 0/60", game.Screen());
                // At 180, 140 the stash row writes stash=1000 to GTA4Base.sav and leaves $21000 on
                // hand.
                game.Do("NumPad0", "goto 180 140 10", "wait 1500", "K");
                game.Pick("Stash $1000");
                Assert.Contains("stash=1000", game.File("GTA4Base.sav"));
                Assert.Contains("you: $21000", game.Do("NumPad0", "list"));
                game.Do("K"); game.Pick("Lay low 2 hours");
                // Laying low sends a pager message from the safehouse, read back by replaying it.
                Assert.Contains("FROM: SAFEHOUSE", game.Pager());
            }
        }

        [Fact]
        public void B12_ACarLeftAwayWithItemsInItsTrunkIsStolenBurnedOrSeized()
        {
            // Starts with the tutorial marked seen, a saved sultan and a loadout with a nonzero td
            // line.
            using (var game = new Play("GTA4Tutorial.txt", "seen=1", "GTA4Overhaul.sav", "car=sultan;0;250;200;10;0;0\n", "GTA4Loadout.sav", "td=10,0,0,0,0,0\n"))
            {
                // The player walks off so the car is left away from him.
                game.Do("wait 3000", "goto 500 200 10");
                // 48 minutes away, then a roll every 10 minutes: both brought to now
                string said = "";
                for (int i = 0; i < 30 && !said.Contains("FROM: CAR"); i++)
                {
                    // Each pass forces one roll. Up to 30 passes are made, until a message from
                    // the car appears on screen.
                    game.Due("Overhaul", "awayMs", 2880000);
                    game.Due("Overhaul", "nextEventRoll");
                    said = game.Do("wait 700") + game.Screen();
                }
                // torched: the trunk is lost with it; stolen or taken by the police: got back by getting in
                if (Regex.IsMatch(game.File("GTA4Overhaul.sav"), @"car=sultan;.*;1\r?\n")) { Assert.Contains("td=0,0,0,0,0,0", game.File("GTA4Loadout.sav")); return; }
                // Otherwise the car is found by its red blip, which may lie at negative
                // coordinates, and entering it gets it back.
                Match car = Regex.Match(game.Do("list"), @"car sultan +\d+ m  health \d+  at (-?\d+) (-?\d+)  blip Red");
                game.Do("goto " + car.Groups[1].Value + " " + car.Groups[2].Value + " 10");
                Assert.Contains("You got your car back!", game.Do("enter " + game.Number("car sultan"), "wait 1500"));
            }
        }

        [Fact]
        public void B15_PoliceWorkCountsAKillAndAnArrestOfBlippedCrooks()
        {
            using (var game = new Play("GTA4Tutorial.txt", "seen=1"))
            {
                // The player drives a police car while two crooks are blipped, one at 300, 300 and
                // one at 400, 300.
                game.Do("wait 1500", "spawn car police");
                game.Do("enter " + game.Number("car police"), "goto 300 300 10", "spawn ped M_Y_STREET_03");
                game.Do("crook " + game.Number("M_Y_STREET_03"), "goto 400 300 10", "spawn ped M_Y_STREET_04");
                game.Do("crook " + game.Number("M_Y_STREET_04"), "wait 2000");
                game.Do("shoot " + game.Number("M_Y_STREET_04"), "wait 1000", "goto 300 300 10");
                // The second crook is shot and the first arrested. F5 is pressed and the screen
                // appended, so rep holds every message for the checks below.
                string rep = game.Do("arrest " + game.Number("M_Y_STREET_03"), "wait 5000", "F5", "wait 300") + game.Screen();
                // the kill is police work, not a murder: hit rep and no heat
                Assert.Contains("Rep hit +0.5", rep);
                Assert.Contains("Heat: 0", rep);
                Assert.Contains("an arrest on police w", rep);
            }
        }

        [Fact]
        public void B16_ACalledOffChaseMakesALaterDealASting()
        {
            // NoGrace sets GraceMinutes to 0, and the save gives a bag with 20 units, so Weed can
            // be offered right after a chase.
            using (var game = new Play("GTA4Tutorial.txt", "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Overhaul.sav", "bag=1\nd0=20\n"))
            {
                // ten cops down at no cost calls the chase off; the sting it may arm is rolled each time, and a customer may refuse
                string said = "";
                for (int cycle = 0; cycle < 14 && !said.Contains("STING!"); cycle++)
                {
                    // Each cycle starts a two-star chase and downs ten cops, after which list must
                    // show wanted 0.
                    game.Do("goto 200 200 10", "wanted 2", "wait 500");
                    for (int i = 0; i < 10; i++)
                    {
                        game.Do("spawn ped M_Y_COP");
                        // The number is taken from the first cop at full health in list, so one
                        // already shot is passed over.
                        game.Do("shoot " + Regex.Match(game.Do("list"), @"(\d+)\. ped M_Y_COP +\d+ m  health 100").Groups[1].Value, "wait 300");
                    }
                    Assert.Contains("wanted 0", game.Do("wait 1500", "list"));
                    // Each cycle offers Weed to a new pedestrian 20 metres further east. After a
                    // sting the chase is back, which list shows as wanted 2.
                    game.Do("goto " + (300 + cycle * 20) + " 100 10", "spawn ped M_Y_STREET_01", "G");
                    said = game.Pick("OFFER Weed") + game.Do("NumPad0");
                }
                Assert.Contains("wanted 2", game.Do("list"));
            }
        }

        [Fact]
        public void B18_ASafehouseIsBoughtWhereTheMapShowsNone()
        {
            using (var game = new Play("GTA4Tutorial.txt", "seen=1"))
            {
                // At $3000 establishing is refused and at $9000 it succeeds, and 5.5 seconds later
                // a green blip sits at 300, 500.
                game.Do("freshsave", "wait 600", "goto 300 500 10", "money 3000", "K");
                Assert.Contains("Not enough money", game.Pick("Establish safehouse"));
                game.Do("money 9000");
                Assert.Contains("Safehouse established.", game.Pick("Establish safehouse"));
                Assert.Contains("blip Green \"Safehouse\" at 300.0, 500.0", game.Do("NumPad0", "wait 5500", "list"));
            }
        }

        [Fact]
        public void B23_B24_CrewFetchesLabDrugs_MarkASafehouse()
        {
            // The base save holds a lab at 300, 500 with 8 in its first slot, and the crew save
            // holds one member.
            using (var game = new Play("GTA4Tutorial.txt", "seen=1", "GTA4Base.sav", "lab=300;500;10;1;0;8,0,0,0,0,0\n",
                "GTA4Crew.sav", "m=Ivan;3;1;1;1;0;-1;0;0;L2;0\n"))
            {
                game.Do("wait 1500", "goto 300 490 10", "K");
                // Standing at 300, 490, the fetch is quoted at about 61 seconds, just over the
                // 60000 ms floor that FetchMs keeps.
                Assert.Contains("He is back in about 61 seconds", game.Pick("SEND MY CREW to fetch"));
                game.Do("NumPad0", "goto 700 500 10", "K");
                // At 700, 500 the spot is marked, and GTA4Safehouses.txt records its coordinates.
                Assert.Contains("Marked as a safehouse", game.Pick("Mark THIS place as a safehouse"));
                Assert.Contains("700.0;500.0", game.File("GTA4Safehouses.txt"));
            }
        }
    }
}
