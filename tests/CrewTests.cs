/*
 * Plays the crew and turf features end to end through Play sessions seeded with save files, most
 * often GTA4Crew.sav built from Play.Turf and Play.TwoMen. Most tests start from Owner, then drive
 * the J, B, F9 and F10 menus, pick lines with Pick, and read the list, the pager and the saved
 * crew file. Timed events are forced with Due, and random outcomes are retried in loops or fresh
 * games until they show. Money checks work from the $20000 that Owner sets or the $5000 a plain
 * game starts with.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // Jobs D1-D25 of JOBS.md: crew and turf.
    public class CrewTests
    {
        /// <summary>
        /// Each Play here seeds this file with seen=1.
        /// </summary>
        const string Seen = "GTA4Tutorial.txt";

        /// <summary>
        /// Seeds the crew save with the given text, Play.Turf by default, waits 2500 and sets money
        /// to 20000, the sum that later asserts subtract from.
        /// </summary>
        static Play Owner(string crew = Play.Turf)
        {
            var game = new Play(Seen, "seen=1", "GTA4Crew.sav", crew);
            game.Do("wait 2500", "money 20000");
            return game;
        }

        // Shoots every red-blipped rival in reach, a round at a time.
        static void KillRivals(Play game, int rounds)
        {
            for (int i = 0; i < rounds; i++)
            {
                // The regex takes the first listed ped with health of 1 or more and a red blip,
                // and shoots its list number; a round with no match waits 3000 instead.
                Match m = Regex.Match(game.Do("list"), @"(\d+)\. ped \S+ +\d+ m  health [1-9]\d*  at [\d -]+blip Red");
                if (m.Success) game.Do("shoot " + m.Groups[1].Value, "wait 700"); else game.Do("wait 3000");
            }
        }

        [Fact]
        public void D1_D2_GangWarWonTakesTheTurfAndTheLeaderIsRecruited()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                // J after 2500 must announce the war in Hove Beach; 8000 passes before shooting,
                // and after 14 rounds the zone must be in a z= line of the crew save.
                Assert.Contains("GANG WAR in Hove Beach", game.Do("wait 2500", "J"));
                game.Do("wait 8000");
                KillRivals(game, 14);
                Assert.Contains("z=Hove Beach;", game.File("GTA4Crew.sav"));
                // After 2000 the hiding blip gives x and y, and the player is put there and waits
                // 2000 for the leader to show.
                Match hide = Regex.Match(game.Do("wait 2000", "list"), @"""Gang leader hiding"" at ([\d.-]+), ([\d.-]+)");
                game.Do("goto " + hide.Groups[1].Value + " " + hide.Groups[2].Value + " 10", "wait 2000");
                // D2: the fled leader, faced at his hideout, is recruited with E
                Match leader = Regex.Match(game.Do("list"), @"at (-?\d+) (-?\d+)  blip Yellow ""Gang leader""");
                int x = int.Parse(leader.Groups[1].Value), y = int.Parse(leader.Groups[2].Value);
                game.WalkUpTo(x, y, 2);
                game.Do("E", "wait 1000");
                Assert.Contains("THE LEADER WORKS FOR YOU", game.Pager());
            }
        }

        [Fact]
        public void D4_ABodyguardIsSummonedByPhone()
        {
            using (var game = Owner(Play.TwoMen + Play.Turf))
            {
                game.Do("F10");
                // With two men in the save a bodyguard can be summoned, and within 3000 a green
                // "Your crew" blip must be listed.
                Assert.Contains("on the way by car", game.Pick("Summon 1 bodyguard"));
                Assert.Contains("blip Green \"Your crew\"", game.Do("NumPad0", "wait 3000", "list"));
            }
        }

        [Fact]
        public void D3_D5_RecruitUpToThreeFollowersThenSendThemHome()
        {
            using (var game = Owner())
            {
                string said = "";
                // three in five say "Not interested": the next one spawned is asked then
                for (int i = 0; i < 30 && !said.Contains("Only 3 gang members can follow you"); i++)
                {
                    // Each round spawns a new gang ped and opens F9; the loop stops once the
                    // refusal of a fourth follower appears, with 30 tries at most.
                    game.Do("spawn ped M_Y_GRUS_LO_01", "F9");
                    if (i == 0) Assert.Contains("Recruit nearby gang member ($300)", game.Screen());   // what the pick charges: $300 + $150 a man
                    // The pick's reply and the text after closing are both kept in said, so no
                    // join message is missed.
                    said += game.Pick("Recruit nearby gang member") + game.Do("wait 300", "NumPad0");
                }
                // Exactly three join messages and three m= lines, at the start of the file or
                // after a newline.
                Assert.Equal(3, Regex.Matches(said, "joined your gang as a").Count);
                Assert.Equal(3, Regex.Matches(game.File("GTA4Crew.sav"), "\nm=|^m=").Count);
                game.Do("F9");
                game.Pick("Send ALL bodyguards back");
                // After they are sent home, F9 still counts three: Crew 3/8.
                Assert.Contains("Crew 3/8", game.Do("wait 300", "NumPad0", "F9", "screen"));
            }
        }

        [Fact]
        public void D6_ACrewShakedownPaysDirty()
        {
            using (var game = Owner(Play.TwoMen + Play.Turf))
            {
                game.Do("F9");
                game.Pick("Shakedown");
                // The 92000 wait lets the job end; either outcome passes, and only a payout is
                // range-checked.
                Match m = Regex.Match(game.Do("NumPad0", "wait 92000"), @"Shakedown (done: \+\$(\d+)|went wrong)");
                Assert.True(m.Success);
                if (m.Groups[2].Success) Assert.InRange(int.Parse(m.Groups[2].Value), 400, 990);   // $400-900, +10% for the second man
            }
        }

        [Fact]
        public void D7_D9_D11_CollectFromTheLeaderUpgradeAndHireAGuard()
        {
            using (var game = Owner())
            {
                game.Do("J");
                // Upgrade, hire and meet each come from their own J menu, each closed with
                // NumPad0.
                Assert.Contains("upgraded to level 2", game.Pick("Upgrade to level 2"));
                game.Do("NumPad0", "J");
                Assert.Contains("A guard joined the garrison", game.Pick("Hire a guard"));
                game.Do("NumPad0", "J");
                Assert.Contains("Face him and press E", game.Pick("Meet your district leader"));
                Match m = Regex.Match(game.Do("NumPad0", "wait 500", "list"), @"at (\d+) (\d+)  blip Green ""District leader""");
                int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
                // The leader's green blip is walked up to within 3 before E; afterwards the save
                // shows 2 after the zone name.
                game.WalkUpTo(x, y, 3);
                Assert.Contains("hands over $", game.Do("E"));
                Assert.Contains("z=Hove Beach;2;", game.File("GTA4Crew.sav"));
            }
        }

        [Fact]
        public void D10_ProtectionMoneyFromAStore()
        {
            // one owner in five refuses (and is left alone for five minutes): another game then
            string said = "";
            // Up to five games at 400 110; each answer must be a payment or a refusal, and a
            // single payment passes.
            for (int i = 0; i < 5 && !said.Contains("Protection money collected: +$"); i++)
                using (var game = Owner())
                {
                    game.Do("goto 400 110 10", "J");
                    said = game.Pick("Collect protection");
                    Assert.Matches(@"Protection money collected: \+\$|The owner refuses to pay", said);
                }
            Assert.Contains("Protection money collected: +$", said);
        }

        [Fact]
        public void D12_GangStatusOnThePager()
        {
            using (var game = Owner())
            {
                game.Do("J"); game.Pick("Gang status on the pager");
                // The pager text may come back from Do or only later from Pager, so both are
                // searched.
                Assert.Contains("FROM: GANGS", game.Do("NumPad0", "wait 100") + game.Pager());
            }
        }

        [Fact]
        public void D20_BackupArrivesByCar()
        {
            using (var game = new Play(Seen, "seen=1"))
            {
                game.Do("wait 1500", "B"); game.Pick("BODYGUARDS AND CARS");
                // A plain game starts at $5000, and two men of backup leave $4300, a cost of 700.
                Assert.Contains("Backup is on its way: 2 men", game.Pick("Call backup: 2 men"));
                Assert.Contains("blip Green \"Your crew\"", game.Do("wait 3000", "list"));
                Assert.Contains("you: $4300", game.Do("list"));
            }
        }

        [Fact]
        public void D25_GangPanelTogglesWithPageUp()
        {
            using (var game = Owner())
            {
                Assert.Contains("Gang panel ON", game.Do("PageUp"));
                // With the panel on, the single zone from Play.Turf shows as held.
                Assert.Contains("ZONES: 1 held", game.Screen());
                Assert.Contains("Gang panel OFF", game.Do("PageUp"));
            }
        }


        [Fact]
        public void D8_TheBagmanCollectsAllTurfs()
        {
            using (var game = Owner(Play.TwoMen + Play.Turf))
            {
                game.Do("F9");
                game.Pick("Send the BAGMAN");
                // The same joined search of Do text and Pager: the bagman shows as IS OUT from
                // GANG.
                string pager = game.Do("NumPad0", "wait 1000") + game.Pager();
                Assert.Contains("FROM: GANG", pager);
                Assert.Contains("IS OUT", pager);
            }
        }

        [Fact]
        public void D13_D14_ARivalGangAttacksYourTurfAndDefendersAreBought()
        {
            // Due on CrewTurf nextRival, with NoGrace settings and 1500 of waiting, must produce
            // the attack page.
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.Turf))
            {
                game.Do("wait 2500");
                game.Due("CrewTurf", "nextRival");
                game.Do("wait 1500");
                Assert.Contains("UNDER ATTACK", game.Pager());
                // D14: defenders bought from the gang
                game.Do("money 20000", "B"); game.Pick("DEFEND");
                game.Pick("Send 2 men to defend it");
                // Two bought defenders take $500 of the 20000.
                Assert.Contains("you: $19500", game.Do("NumPad0", "wait 500", "list"));
            }
        }

        [Fact]
        public void D14_IdleCrewIsSentToDefend()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.TwoMen + Play.Turf))
            {
                game.Do("wait 2500");
                game.Due("CrewTurf", "nextRival");
                game.Do("wait 1500", "F9");
                game.Pick("DEFEND: send my idle crew");
                // Once the idle crew is sent, that line is gone from the F9 menu.
                Assert.DoesNotContain("DEFEND: send my idle crew", game.Do("NumPad0", "wait 500", "F9") + game.Screen());
            }
        }

        [Fact]
        public void D21_AFriendlyGangSendsBackupOnlyWithFavour()
        {
            // fav0=80 in the rep file makes the FRIEND menu's backup call name the Irish Mob.
            using (var game = new Play(Seen, "seen=1", "GTA4Rep.txt", "fav0=80\n"))
            {
                game.Do("wait 1500", "money 20000", "B");
                game.Pick("FRIEND");
                Assert.Contains("Irish Mob", game.Pick("Ask the Irish Mob for backup"));
            }
        }

        [Fact]
        public void D23_MemberPageBuysAWeapon()
        {
            using (var game = Owner(Play.TwoMen + Play.Turf))
            {
                game.Do("F9");
                // Ivan's page, reached from F9, has a Let him go line; buying a weapon there must
                // move money off $20000.
                game.Pick("Ivan");
                Assert.Contains("Let him go", game.Screen());
                game.Pick("Weapon: ");
                Assert.Contains("you: $", game.Do("NumPad0", "list"));
                Assert.DoesNotContain("you: $20000", game.Do("list"));
            }
        }

        [Fact]
        public void D24_ADownedBodyguardIsPatchedUpOnlyFromClose()
        {
            using (var game = Owner(Play.TwoMen + Play.Turf))
            {
                game.Do("F10"); game.Pick("Summon 2 bodyguards");
                game.Do("NumPad0");
                // Up to 20 seconds are waited for Ivan to appear in the list, then the player is
                // moved to 215 215.
                for (int i = 0; i < 20 && !game.Do("wait 1000", "list").Contains("\"Ivan\""); i++) { }
                game.Do("goto 215 215 10");
                // he is down once he is on foot, out of the car that brought him
                string said = game.Do("hurt " + game.Number("\"Ivan\"") + " 110");
                // The down message is gathered over up to 10 more seconds.
                for (int i = 0; i < 10 && !said.Contains("Ivan is down!"); i++) said += game.Do("wait 1000");
                Assert.Contains("Ivan is down!", said);
                // E pressed from a distance must leave him at health 10; his x and y are read from
                // the same line.
                Match ivan = Regex.Match(game.Do("E", "list"), @"health 10  at (\d+) (\d+)  blip Green ""Ivan""");
                Assert.True(ivan.Success);
                // Moved to 3 past him in y, E must patch him up to health 60 at the same x.
                game.Do("goto " + ivan.Groups[1].Value + " " + (int.Parse(ivan.Groups[2].Value) + 3) + " 10");
                Assert.Contains("You patched Ivan up", game.Do("E"));
                Assert.Contains("health 60  at " + ivan.Groups[1].Value, game.Do("list"));
            }
        }

        [Fact]
        public void D22_ARivalGangWarIsJoinedAndWon()
        {
            using (var game = Owner())
            {
                // a new game day rolls the day's rival events; the war is the one waited for
                for (int i = 0; i < 80 && !Regex.IsMatch(game.File("GTA4Crew.sav"), @"rvl=\d"); i++)
                {
                    // Setting lastEventDay to long.MaxValue each round makes a new game day roll,
                    // up to 80 times, until the save holds an rvl= entry.
                    game.Due("CrewTurf", "lastEventDay", long.MaxValue);
                    game.Do("wait 200");
                }
                // the war is 500-1500 m away: looked for on the radar from a few points around
                Match at = Match.Empty;
                // Nine points from a 3 × 3 grid are tried, and the first that lists a Gang war
                // blip gives the spot.
                foreach (string x in new[] { "200", "-800", "1200" })
                    foreach (string y in new[] { "200", "-800", "1200" })
                        if (!at.Success) at = Regex.Match(game.Do("goto " + x + " " + y + " 10", "list"), @"""Gang war [^""]+"" at ([\d.-]+), ([\d.-]+)");
                game.Do("goto " + at.Groups[1].Value + " " + at.Groups[2].Value + " 10", "wait 1000", "B");
                game.Pick("RIVAL WAR NEARBY");
                string joined = game.Pick("JOIN the");
                // The enemy gang is found by matching the join message against each name in
                // Gangs.All.
                var foe = Gangs.All.First(g => joined.Contains("The " + g.Name + " are your enemies"));
                // the side joined wins when 7 of the other side are down: $1200 + $400 a kill
                string seen;
                // Each round shoots the first live ped whose model belongs to the enemy, or waits,
                // until money leaves 20000 or 40 rounds pass; 1200 + 7 × 400 = 4000 gives the
                // 24000 asserted.
                for (int i = 0; i < 40 && (seen = game.Do("list")).Contains("you: $20000"); i++)
                {
                    Match m = Regex.Matches(seen, @"(\d+)\. ped (\S+) +\d+ m  health [1-9]").Cast<Match>().FirstOrDefault(x => foe.Models.Contains(x.Groups[2].Value));
                    game.Do(m != null ? "shoot " + m.Groups[1].Value : "wait 1500", "wait 500");
                }
                Assert.Contains("you: $24000", game.Do("list"));
            }
        }

        [Fact]
        public void D18_ARivalTurfIsBoughtFromItsLeaderWithCleanMoney()
        {
            // The save adds tru and tof lines for firefly projects, whose buy price is $5400.
            using (var game = Owner(Play.Turf + "tru=firefly projects;60.0\ntof=firefly projects\n"))
            {
                game.Do("money 3000", "goto 900 300 10", "wait 5000", "J");
                // If a meeting blip is listed, the player goes to it before looking for the
                // leader.
                game.Pick("Call a meeting and BUY the turf  ($5400");
                Match meet = Regex.Match(game.Do("wait 1000", "list"), @"""Turf meeting"" at ([\d.-]+), ([\d.-]+)");
                if (meet.Success) game.Do("goto " + meet.Groups[1].Value + " " + meet.Groups[2].Value + " 10", "wait 2000");
                Match boss = Regex.Match(game.Do("list"), @"at (\d+) (\d+)  blip Green ""Turf leader""");
                game.WalkUpTo(int.Parse(boss.Groups[1].Value), int.Parse(boss.Groups[2].Value), 2);
                // With 3000 clean the leader refuses; with 9000 the buy goes through and leaves
                // 9000 - 5400 = 3600.
                Assert.Contains("He wants $5400 in CLEAN money. You have $3000 clean.", game.Do("E"));
                Assert.Contains("bought Firefly Projects", game.Do("money 9000", "E"));
                Assert.Contains("z=Firefly Projects;", game.File("GTA4Crew.sav"));
                Assert.Contains("you: $3600", game.Do("list"));
            }
        }

        [Fact]
        public void D19_AZoneThatLostTrustTurnsToYou()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.Turf + "tru=firefly projects;5.0;900.0;300.0;10.0\n"))
            {
                string said = game.Do("wait 2500");
                // The seeded tru line gives the zone 5.0 with a position; the coup check is forced
                // up to 30 times until the zone appears as a z= line.
                for (int i = 0; i < 30 && !game.File("GTA4Crew.sav").Contains("z=Firefly Projects;"); i++)
                {
                    game.Due("CrewTurf", "nextCoupCheck");
                    said += game.Do("wait 300");
                }
                Assert.Contains("Rep turf +3 (a coup in firefly projects)", said);
            }
        }

        [Fact]
        public void D16_TheOutsidersStrikeAndTheirZoneIsRetakenWithJ()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.Turf + "os=Firefly Projects;0;5\nosn=5000;0\n"))
            {
                // The save seeds os and osn lines for Firefly Projects; the outsiders' act is
                // forced up to 8 times until a threat or a TURF page shows.
                string said = game.Do("wait 3000") + game.Pager();
                for (int i = 0; i < 8 && !Regex.IsMatch(said, "coming for you|FROM: TURF"); i++)
                {
                    game.Due("CrewTurf", "nextOutsiderAct");
                    said += game.Do("wait 1500") + game.Pager();
                }
                Assert.Matches("coming for you|FROM: TURF", said);
                // At 900 300 the hold message must appear, J starts the war, and 16 rounds must
                // retake the zone and clear the os line.
                Assert.Contains("The Outsiders hold Firefly Projects. Press J to take it back.", game.Do("goto 900 300 10", "wait 4000"));
                Assert.Contains("GANG WAR in Firefly Projects", game.Do("J", "wait 8000"));
                KillRivals(game, 16);
                Assert.Contains("z=Firefly Projects;", game.File("GTA4Crew.sav"));
                Assert.DoesNotContain("os=", game.File("GTA4Crew.sav"));
            }
        }

        [Fact]
        public void D17_TheCrewIsSentToAttackARivalZone()
        {
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", Play.TwoMen + Play.Turf))
            {
                game.Do("wait 2500", "money 500", "goto 900 300 10", "wait 4000", "F9");
                // With $500 the attack is refused at $800 for two men; with 20000 the crew is sent
                // and awaited for up to 25 seconds.
                Assert.Contains("Guns and ammo for 2 men cost $800.", game.Pick("Send my crew to ATTACK Firefly Projects"));
                game.Do("money 20000", "F9");
                game.Pick("Send my crew to ATTACK Firefly Projects");
                string said = "";
                for (int i = 0; i < 25 && !said.Contains("Your crew is here"); i++) said += game.Do("wait 1000");
                Assert.Contains("Your crew is here: the GANG WAR for Firefly Projects is on", said);
                KillRivals(game, 16);
                Assert.Contains("z=Firefly Projects;", game.File("GTA4Crew.sav"));
            }
        }

        [Fact]
        public void D15_ATraitorIsFoundThroughTheInformantAndKilled()
        {
            // Two more z= lines, Firefly Projects and South Bohan, join the one zone Play.Turf
            // holds.
            const string ThreeTurfs = Play.Turf + "z=Firefly Projects;1;800;0;0;900;300;10;0;0;0;0;0;100\nz=South Bohan;1;800;0;0;300;900;10;0;0;0;0;0;100\n";
            using (var game = new Play(Seen, "seen=1", "GTA4Settings.ini", Play.NoGrace, "GTA4Crew.sav", ThreeTurfs))
            {
                game.Do("wait 2500", "money 300");
                // The traitor check is forced up to 40 times until the save holds a tr= line.
                for (int i = 0; i < 40 && !game.File("GTA4Crew.sav").Contains("tr="); i++)
                {
                    game.Due("CrewTurf", "nextTraitorCheck");
                    game.Do("wait 300");
                }
                game.Do("B"); game.Pick("TRAITOR");
                // At $300 the $500 tip is refused; a second ask after money 20000 goes through.
                Assert.Contains("The tip costs $500.", game.Pick("Ask your informant about the traitor"));
                game.Do("money 20000", "B"); game.Pick("TRAITOR");
                game.Pick("Ask your informant about the traitor");
                // the red blip marks his spot; near it (or already near) he shows up
                Match spot = Regex.Match(game.Do("NumPad0", "wait 1500", "list"), @"""Traitor [^""]*"" at ([\d.-]+), ([\d.-]+)");
                if (spot.Success) game.Do("goto " + spot.Groups[1].Value + " " + spot.Groups[2].Value + " 10", "wait 1500");
                // The traitor is shot through his list number, and the reply must mention both his
                // stash and the kill.
                string shot = game.Do("shoot " + game.Number("\"Traitor\""), "wait 1500");
                Assert.Contains("the traitor's stash - a duffel bag dropped", shot);
                Assert.Contains("killed a traitor", shot);
            }
        }
    }
}
