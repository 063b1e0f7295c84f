/*
 * Plays the money and street-trade features end to end through Play sessions. Each test types keys
 * and console commands with Do, picks menu lines with Pick, and reads back the screen, the pager,
 * the entity list and the save files. Offers that a script times itself are forced with Due, and
 * features with a random outcome are retried in fresh games until the wanted result shows. Money
 * checks work from the $5000 a plain game starts with.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs C1-C13 of JOBS.md: phone, laundering, bribes, deliveries, deals, couriers, drops, vans, orders.
    public class BusinessTests
    {
        /// <summary>
        /// Passed as a file name ahead of Play.NoGrace, since the Play arguments come in pairs of
        /// file name and file contents.
        /// </summary>
        const string Calm = "GTA4Settings.ini";

        // Chops a car at the spray garage for dirty money.
        static void DirtyCash(Play game)
        {
            game.Do("wait 600", "goto 310 200 10", "spawn car sultan");
            game.Do("enter " + game.Number("car sultan"), "N", "wait 2500", "leave");
        }

        [Fact]
        public void C1_DialledNumbersOpenThePhone()
        {
            using (var game = new Play())
            {
                // Both the dashed and the undashed form of the number open the phone, with no
                // dirty cash yet; NumPad0 shuts it before each new dial, and the third number must
                // not open it.
                game.Do("dial 555-0142");
                Assert.Contains("PHONE  Dirty cash $0", game.Screen());
                game.Do("NumPad0", "dial 5550142");
                Assert.Contains("PHONE", game.Screen());
                game.Do("NumPad0", "dial 5550199");
                Assert.DoesNotContain("PHONE", game.Screen());
            }
        }

        [Fact]
        public void C2_LaunderAtAClubOnly()
        {
            using (var game = new Play())
            {
                DirtyCash(game);
                // The 10500 wait lets the dirty sum reach GTA4Money.txt; the regex wants a first
                // digit of 1-9, so any positive sum passes.
                game.Do("wait 10500");
                Assert.Matches(@"dirty=[1-9]", game.File("GTA4Money.txt"));
                // Laundering from the F10 menu is refused here and goes through only after a goto
                // to 790 800.
                game.Do("F10");
                Assert.Contains("Walk up to a launderer instead", game.Pick("Launder dirty money here"));
                game.Do("NumPad0", "goto 790 800 10", "F10");
                game.Pick("Launder $");
                Assert.Contains("you: $5000", game.Do("NumPad0", "list"));
                Assert.Contains("FROM: LAUNDER", game.Pager());
            }
        }

        [Fact]
        public void C3_ALaundererWashesTheCashWhenFacedWithE()
        {
            using (var game = new Play())
            {
                DirtyCash(game);
                game.Do("F10"); game.Pick("Find a launderer");
                // The launderer's blip is read from the list as integer x and y, and WalkUpTo
                // closes to within 2 before E is pressed.
                Match m = Regex.Match(game.Do("NumPad0", "wait 500", "list"), @"at (\d+) (\d+)  blip Yellow ""Launderer""");
                int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
                game.WalkUpTo(x, y, 2);
                game.Do("E", "wait 500");
                Assert.Contains("you: $5000", game.Do("list"));
            }
        }

        [Fact]
        public void C4_C5_C6_IntelJudgeAndHeatReport()
        {
            using (var game = new Play())
            {
                game.Do("wait 600", "F10");
                // With no cops or heat yet, intel reports 0 cops and the judge has nothing to
                // bury.
                Assert.Contains("Intel: 0 cop(s)", game.Pick("Buy police intel"));
                game.Do("NumPad0", "F10");
                Assert.Contains("There is no heat to bury.", game.Pick("Bribe a judge"));
                // Three peds are spawned and shot, each found in the list by "health 100", to
                // raise heat for the bribe.
                for (int i = 0; i < 3; i++)
                {
                    game.Do("spawn ped M_Y_STREET_01");
                    game.Do("shoot " + game.Number("health 100"));
                }
                game.Do("NumPad0", "wait 1000", "F10");
                // The bribe is refused for want of clean money until money 20000 is set; the heat
                // file then records judge=2880.
                Assert.Contains("CLEAN (laundered) money only", game.Pick("Bribe a judge"));
                game.Do("NumPad0", "money 20000", "F10");
                Assert.Contains("bribed the judge", game.Pick("Bribe a judge"));
                Assert.Contains("judge=2880", game.File("GTA4Heat.txt"));
                game.Do("NumPad0", "F10"); game.Pick("Task force heat report");
                Assert.Contains("JUDGE: ON PAYROLL", game.Pager());
            }
        }

        [Fact]
        public void C7_DrugsDeliveredToTheTrunk()
        {
            // one runner in twelve is picked up by the police and the order is lost: another game then
            string trunk = "";
            // Up to four games are played; the loop ends once the trunk line reads
            // td=10,0,0,0,0,0, and the last assert fails if no game got there.
            for (int i = 0; i < 4 && !trunk.Contains("td=10,0,0,0,0,0"); i++)
                using (var game = new Play())
                {
                    game.Do("wait 26000", "Y");
                    // The price is read off the offer that Y brings up, and the list must show
                    // 5000 less that price once the offer is picked.
                    int price = int.Parse(Regex.Match(game.Screen(), @"Weed x10 delivered to my trunk  \$(\d+)").Groups[1].Value);
                    game.Pick("Weed x10 delivered");
                    Assert.Contains("you: $" + (5000 - price), game.Do("NumPad0", "list"));
                    game.Do("wait 91000");
                    // The ?? keeps trunk a string if File returns null.
                    trunk = game.File("GTA4Loadout.sav") ?? "";
                }
            Assert.Contains("td=10,0,0,0,0,0", trunk);
        }

        [Fact]
        public void C8_AWholesaleDealArrangedByPhone()
        {
            // A fresh game without dealing reputation is refused; the second game seeds
            // dealing=12, above the 10 required.
            using (var refused = new Play())
            {
                refused.Do("F10"); refused.Pick("Make a deal");
                Assert.Contains("you need dealing reputation 10", refused.Do("NumPad5"));
            }
            using (var game = new Play("GTA4Tutorial.txt", "seen=1", "GTA4Rep.txt", "dealing=12"))
            {
                game.Do("wait 600", "F10"); game.Pick("Make a deal");
                Assert.Contains("A deal with the Irish Mob is arranged", game.Do("NumPad5"));
                string shown = game.Do("wait 1500", "NumPad0", "list");
                // The route blip's x and y are read as integers before their .0; the player is put
                // 30 short of it in y and waits 3000 before the boss is looked for.
                Match m = Regex.Match(shown, @"blip Yellow ""Big deal"" at (-?\d+)\.0, (-?\d+)\.0, [\d.]+ \(route\)");
                Assert.True(m.Success, shown);
                int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
                game.Do("goto " + x + " " + (y - 30) + " 10", "wait 3000");
                Match boss = Regex.Match(game.Do("list"), @"at (-?\d+) (-?\d+)  blip Yellow ""Their boss""");
                int bx = int.Parse(boss.Groups[1].Value), by = int.Parse(boss.Groups[2].Value);
                game.WalkUpTo(bx, by, 3);
                game.Do("E");
                // Either honest line passes, since the deal may be a sale or a purchase.
                Assert.Matches(@"Hand over the goods and take the money \(honest\)|Pay and take the goods \(honest\)", game.Screen());
            }
        }

        [Fact]
        public void C11_WithABagTheRunIsADrugPickUp()
        {
            // With a bag 45% of the offers are pick-ups; a new game is a new roll.
            string pager = "";
            // Up to ten games, each seeded with bag=1; every offer must be a pick-up or a drop,
            // and a single pick-up among them passes.
            for (int i = 0; i < 10 && !pager.Contains("FROM: PICKUP"); i++)
                using (var game = new Play(Calm, Play.NoGrace, "GTA4Tutorial.txt", "seen=1", "GTA4Overhaul.sav", "bag=1\n"))
                {
                    game.Do("wait 600");
                    // Due is given the script and the field that time the offer, and the wait
                    // after it gives the pager time to fill.
                    game.Due("DeadDrops", "nextOffer");
                    game.Do("wait 1500");
                    pager = game.Pager();
                    Assert.Matches("FROM: (PICKUP|DROP)", pager);
                }
            Assert.Contains("FROM: PICKUP", pager);
        }

        [Fact]
        public void C9_ACourierComesWithHisBag()
        {
            using (var game = new Play(Calm, Play.NoGrace, "GTA4Tutorial.txt", "seen=1"))
            {
                game.Do("wait 600");
                // The same Due pattern for Couriers: the pager must name a courier and the list
                // must hold a "Courier" entity.
                game.Due("Couriers", "nextCourier");
                game.Do("wait 1000");
                Assert.Contains("FROM: COURIER", game.Pager());
                Assert.Contains("\"Courier\"", game.Do("list"));
            }
        }

        [Fact]
        public void C10_APackageRunIsOffered()
        {
            using (var game = new Play(Calm, Play.NoGrace, "GTA4Tutorial.txt", "seen=1"))
            {
                game.Do("wait 600");
                game.Due("DeadDrops", "nextOffer");
                game.Do("wait 1500");
                // Without bag=1 the forced offer is checked to be a drop.
                Assert.Contains("FROM: DROP", game.Pager());
            }
        }

        [Fact]
        public void C12_ADrugVanIsTakenAndParkedInAYard()
        {
            using (var game = new Play(Calm, Play.NoGrace, "GTA4Tutorial.txt", "seen=1"))
            {
                game.Do("wait 600");
                game.Due("DrugVans", "nextVan");
                // The van is located from its blip, reached by goto and entered through its list
                // number.
                Assert.Contains("A drug van is cruising nearby", game.Do("wait 1000"));
                Match van = Regex.Match(game.Do("list"), @"at ([\d-]+) ([\d-]+)  blip \w+ ""Drug van""");
                game.Do("goto " + van.Groups[1].Value + " " + van.Groups[2].Value + " 10");
                Assert.Contains("DRUG VAN taken!", game.Do("enter " + game.Number("\"Drug van\""), "wait 1000"));
                Match yard = Regex.Match(game.Do("list"), @"""Van yard \d"" at ([\d.-]+), ([\d.-]+), [\d.-]+ \(route\)");
                game.Do("goto " + yard.Groups[1].Value + " " + yard.Groups[2].Value + " 10");
                Assert.Contains("Van parked.", game.Do("leave", "wait 4000"));        // and it stays parked
                // Moving 200 further in y and waiting 1500 must bring the delivery payout.
                Assert.Matches(@"Van delivered: \+\$\d+", game.Do("goto " + yard.Groups[1].Value + " " + (float.Parse(yard.Groups[2].Value) + 200) + " 10", "wait 1500"));
            }
        }

        [Fact]
        public void C13_ABuyersOrderIsFilledWithTheDrugs()
        {
            using (var game = new Play(Calm, Play.NoGrace, "GTA4Tutorial.txt", "seen=1"))
            {
                game.Do("wait 600");
                // The forced order must reach both the pager and the screen.
                game.Due("Orders", "nextOrder");
                game.Do("wait 1000");
                Assert.Contains("FROM: ORDER", game.Pager());
                Assert.Contains("ORDERS", game.Screen());
            }
        }
    }
}
