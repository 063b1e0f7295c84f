using System;
using System.Collections.Generic;
using System.Globalization;
using Keys = System.Windows.Forms.Keys;

namespace GTA4Overhaul
{
    /// Chapters of the built-in tutorial reader. Tokens
    /// {gang} {outfit} {gangpanel} {debug} {pager} {rep} {help} are replaced with
    /// the CURRENT key bindings, so the guide always matches GTA4Settings.ini.
    internal static class TutorialText
    {
        private static string Money(int v) { return "$" + v.ToString("N0", CultureInfo.InvariantCulture); }

        private static string K(string action) { return Keybinds.Name(Keybinds.Get(action)); }

        public static string Tokens(string s)
        {
            if (s.IndexOf('{') < 0) return s;
            foreach (string a in new string[] { "gang", "outfit", "gangpanel", "debug", "pager", "rep", "help" })
                s = s.Replace("{" + a + "}", K(a));
            return s;
        }

        public static List<TutChapter> Chapters()
        {
            List<TutChapter> r = new List<TutChapter>();
            r.Add(new TutChapter("WELCOME", new string[] {
                "You are the boss of a growing crime empire in Liberty City. You deal drugs, take over neighbourhoods (turf), lead a crew of bodyguards, rob stores, take hit contracts and keep the police off your back.",
                "",
                "## How to read this",
                "- NumPad6 / NumPad4: next / previous page.",
                "- NumPad9 / NumPad7: next / previous chapter.",
                "- NumPad0 or {help}: close. {help} opens it again any time (also F10 > Tutorial).",
                "- The game keeps running while you read: stand somewhere safe.",
                "",
                "New? Read FIRST HOUR. Something wrong? Read the last chapter. The next page lists all chapters."
            }));
            r.Add(new TutChapter("KEYS", new string[] {
                "## Menus",
                "- {gang}: GANG menu (services, in sections)      F9: CREW screen",
                "- J: ZONE menu of the neighbourhood you stand in (turf)",
                "- F10: PHONE      F6: HEISTS      F11: HIT CONTRACT      F12: STREET RACE",
                "- {rep}: REPUTATION screen      {outfit}: OUTFIT selector",
                "- K: SAFEHOUSE and drug lab      Y: PERSONAL VEHICLE, trunk, garage",
                "- {gangpanel}: turf / gang info panel on and off",
                "## At a place",
                "- G: talk, deal, buy      T: weapon dealer      E: the CONTEXT key (see below)",
                "- N: sell a stolen car at a chop shop (press twice to mark a place)",
                "- X: export a car from the list      P: respray at a Pay 'n' Spray",
                "- I: pick up / hand in a dead drop      U: the contact of a heist",
                "## Always",
                "- H: mask on / off      L: fit / remove a silencer      F8: silencer menu",
                "- Z: draw / holster      Tab: weapon wheel",
                "- {pager}: read the last pager messages again",
                "- {debug}: the debug screen (OFF unless GTA4Settings.ini has Debug=1 under [Modules]; it never opens from Shift+NumPad0). It tells you what the mod thinks is wrong.",
                "- {help}: this guide.",
                "## The E key does a lot",
                "Recruit a gang member in your turf. Patch up a downed bodyguard. Pay the police chief. Hand money to a launderer. Meet a big-deal boss. Collect from your district leader. Recruit a beaten turf leader (or shoot him yourself). Take the butchers into your crew after a job. Call evacuees.",
                "## Change keys",
                "Write lines like  gang=B  or  rep=F3  under [Keys] in GTA4Settings.ini (gang, outfit, gangpanel, debug, pager, rep, help). The other keys are fixed. Chapter SETTINGS FILES has the rest."
            }));
            r.Add(new TutChapter("MENUS", new string[] {
                "All menus work the same way: 8 / 2 (NumPad) = up / down, 5 = choose, 0 = close. Long menus scroll and say how many rows are above or below. YOU CAN KEEP RUNNING: holding Shift turns the NumPad into arrow keys, and the menus understand those too; the number keys above the letters (8 2 5 0) work as well.",
                "",
                "- The {gang} menu opens as an OVERVIEW of sections (taxi, sniper, butchers, jobs, heists ...) with the number of options in each. Pick a section to see its rows. 0 goes back.",
                "- The F9 crew screen lists your people. Pick a person for his own page.",
                "- The F10 phone has only phone things: launder, bribes, police intel, reports. One line there says where everything else went.",
                "- Prices in the menus already include your reputation (a diplomat pays less for backup, a feared boss pays more for bribes).",
                "",
                "A menu that is stuck on the screen: press 0 (after 6 seconds it works on any menu). A menu that stays open for 2 minutes is closed by itself (this guide is the exception)."
            }));
            r.Add(new TutChapter("MONEY: DIRTY AND CLEAN", new string[] {
                "Money from drugs, hits, robberies and turf is DIRTY. Most things accept it. But BRIBES (police chief, judge) and BUYING A RIVAL'S TURF need CLEAN money.",
                "",
                "## Laundering",
                "- F10 > Find a launderer: a shady contact (yellow blip, route) appears 80-260 m away. Face him and press E, hand over the money, wait 90 seconds. You get clean money minus a cut.",
                "- At a club or bar, F10 > Launder works too. Up to $50,000 at a time, at the launderer and at a club. The cut is 8%-25%: less when you own more turf. The F10 title shows DIRTY CASH (what you carry and can launder) and CLEAN MONEY (what bribes and turf purchases accept).",
                "- The F10 menu and the debug screen show how much of your money is clean.",
                "",
                "## Where money comes from",
                "Dealing and bulk sales, big deals, turf income, street hold-ups, store heists (the take is dirty cash; your contact turns it clean for a cut), armoured trucks, hit contracts, races, exporting and chopping cars, jobs your gang does for you.",
                "",
                "## Where it goes",
                "Duffel bag and weapons, backup, taxi, sniper and butchers, guards and upgrades for your turfs, bribes, lawyers, the weapon ladder and abilities of your crew, buying turf.",
                "",
                "## When you are busted",
                "The police take your bag, your weapons and a part of your dirty cash and fine you. A judge you bribed can throw the case out."
            }));
            r.Add(new TutChapter("DEALING", new string[] {
                "Dealers wait hidden in back alleys and courtyards. Walk up and press G. Drugs: " + string.Join(", ", new string[] { "Weed", "Ludes", "Acid", "Speed", "Coke", "Heroin" }) + ". Prices move with the market, the area and your reputation.",
                "",
                "## The dealer menu",
                "- Duffel bag $250: you need it to carry anything. It also gives weapon slots.",
                "- BUY and SELL each drug, in packs. Dealers buy from you below market (80%), your own turf pays better.",
                "- BULK SELL: the whole bag in one go at 125% of market. The bag is gone afterwards. A dealer you already bought from today pays 25% less.",
                "- Health pack $150, body armour $350.",
                "",
                "## Customers",
                "Buyers walk up to you (or to your car window). Their OFFER rows pay up to 45% over market. Selling in your own turf and with a high dealing reputation pays more; your dealing reputation also makes your buying up to 10% cheaper.",
                "",
                "## More ways to move drugs",
                "- Dead drops (I): take a package at one place, hand it in at another.",
                "- F10 > deliveries: a runner puts an order in the trunk of your personal car (Y).",
                "- Your drug lab (K) cooks drugs for you. K > SEND MY CREW fetches its output from anywhere: an idle member, about a minute plus the way, he keeps 10%, one trip in ten he is stopped; the drugs arrive in the safehouse stash.",
                "- Stolen drug vans: stop a van and take the load.",
                "- Dealing in a RIVAL's neighbourhood lowers its trust: see RIVAL TURFS."
            }));
            r.Add(new TutChapter("BIG DEALS", new string[] {
                "You can also ASK for one yourself: F10 > Make a deal with a gang shows every gang with your favour (hostile / cold / neutral / friendly / allied). A gang with favour 20 or more arranges a deal at once (dealing reputation 10 needed, one request per 5 minutes). From dealing reputation 10, about every 25-40 minutes a gang also offers you a deal on its own: 20-40 units, limited by what your bag holds. A yellow blip with a route shows the meeting (12 minutes).",
                "",
                "- SELL deal: they pay 30% over market. BUY deal: they sell 35% under market (a friendly gang a bit more).",
                "- Face the boss and press E: HONEST DEAL, RIP-OFF or WALK AWAY.",
                "- Honest: dealing reputation +4, diplomat style, that gang's favour +12.",
                "- Rip-off: a firefight; you keep the money AND the goods; ruthless style, heat, the gang's favour -30.",
                "- About 30% of the meetings are ambushes (less with dealing reputation, a diplomat style and a friendly gang).",
                "",
                "## The price of dealing with a rival gang in bulk",
                "Every big deal lowers the trust in ALL of that gang's neighbourhoods (honest -4, rip-off -10) and your own people in EVERY turf you own lose loyalty (-6 each, -10 for a rip-off). See TRUST AND LOYALTY."
            }));
            r.Add(new TutChapter("POLICE AND HEAT", new string[] {
                "## Witnesses",
                "A person who sees a crime calls the police (a yellow Witness blip). Stop the call: aim a weapon at him for 1.5 seconds (he drops the phone and runs), or silence him. A mask (H) means he cannot describe you. Silencers make shots quieter. A diplomat sometimes pays a witness off by himself.",
                "",
                "## Heat and raids",
                "Your crimes add HEAT to the neighbourhood. Too much heat in a turf of yours brings a police RAID (a warning on the pager, a red circle): warn your men (F10 > Warn my men, or the green blip and E) or defend. Raids need about 60 heat now and come rarely. The SWAT van and the FBI car start outside the zone and drive in. See TURF.",
                "",
                "## Stings",
                "When you shake off a big chase the police may set up a sting: the next illegal thing you do is an undercover cop.",
                "",
                "## Informants and undercover cops",
                "They show as blips. Killing an informant takes 30 heat away, an undercover cop 60 (your style gets harder).",
                "",
                "## Cooling down",
                "- K > lay low 2 / 4 / 8 hours: heat falls.",
                "- F10 > police chief (meet him, E, CLEAN money) cuts heat everywhere for a game day.",
                "- F10 > judge: a bribed judge throws busts out and makes raids rarer.",
                "- F10 > Buy police intel ($500): for a minute the cops within 300 m show as red blips, and for 3 minutes informants and undercover cops show too.",
                "",
                "## The law-and-order side",
                "Killing cops makes you RUTHLESS. Doing the game's own police work (sit in a police car, press E, kill or arrest the marked criminals) makes you a DIPLOMAT, and the mod's police leave you alone while you do it."
            }));
            r.Add(new TutChapter("TURF: TAKING A ZONE", new string[] {
                "Stand in a neighbourhood nobody of yours owns and press J: that starts a GANG WAR.",
                "- Kill the rivals who come at you, by car and on foot: 5 of them (6 in rough areas). More or fewer, depending on the TRUST of the people there.",
                "- If 5 of YOUR people go down you lose.",
                "- After the kill count no new rivals come, and wiping out the rest gives a bonus.",
                "",
                "## After you win",
                "The neighbourhood is yours and pays INCOME over time. You can own as many as you can win. The beaten leader appears (yellow blip, 5 minutes) - or, if you were not there (your crew won the war), he HIDES at a yellow blip on the map with GPS for 15 minutes: go there. E = RECRUIT him (+25% income, more traitor risk) or KILL him (the other turfs feel safer for a few days). Ignore him and nothing changes.",
                "",
                "## Managing a turf (J inside it)",
                "- Upgrade the turf level: more income and more defenders.",
                "- Hire guards (up to 10) and give them better gear. They cost upkeep from the income.",
                "- Collect the income (next chapter).",
                "- Under attack: rivals come in waves. Hold the zone until enough of them are down.",
                "",
                "## SECURITY",
                "Level, guards, a message sent by a killed leader and your reputation make up the security of a turf. High security: fewer rival attacks, fewer traitors, outsiders rarely take it."
            }));
            r.Add(new TutChapter("WARS THAT GO ON WITHOUT YOU", new string[] {
                "A gang war does not stop when you leave or go down. After 15 seconds away from the place (or at once when you die) the rivals and cars are taken out of the world and the war is SIMULATED: your crew that was fighting there keeps fighting, you get a red blip with a route and a message every minute (kills, losses, minutes left).",
                "",
                "- Be back within 250 m, alive, before the 6 minutes are over: the war is LIVE again from where it stood. Your crew drives back in and the rivals appear again.",
                "- 8 crew members (level 3, guns) usually win a war on their own in time; 3 win about every second time; one man alone cannot; nobody fighting means nothing moves and time runs out.",
                "- It can be won or lost without you. A war won without you gives you the zone (no leader to recruit). A lost one costs the usual cooldown.",
                "- Dead? You cannot rejoin until you are alive again.",
                "- A step over the border of the zone does not count as leaving: only being 300 m away from the place does."
            }));
            r.Add(new TutChapter("WHAT THE OTHER GANGS DO", new string[] {
                "The gangs have their own lives. Every game day (about 48 minutes of play) there is a small chance for ONE event. You get a pager message for each:",
                "",
                "- RIVAL WAR (at most once a game week, 15% a day after that): one gang attacks another's neighbourhood. An orange blip shows it. Come within 300 m and the B menu lets you JOIN the attackers or the defenders; within 220 m the fighters are really there (up to 5 a side). First to 7 points wins, or the leader after 6 minutes (a tie: the defender holds). The winner TAKES the neighbourhood.",
                "- If you joined the WINNER: $1,200 + $400 a kill (dirty), that gang's favour +15, the loser's -8. If you joined the loser: their favour +5, the winner's -5. Stayed out: nothing, but the gangs' POWER changes.",
                "- DRUG MARKET: a gang floods a drug (prices -25%) or loses a shipment (+30%) for 6-8 game hours. Buy cheap, or sell high.",
                "- POLICE CRACKDOWN on a gang: its people lose faith (trust -10, power -1) and the police leave your turfs alone for 3 game hours.",
                "- BOSS HIT: a gang's boss is shot: trust -15, power -2. Their turfs are cheaper to buy and easier to take.",
                "",
                "## Power (0-10, normally 5)",
                "A strong gang (7+) needs one kill more in a war, costs +6% per point to buy out and attacks you sooner. A weak one (3 or less) the opposite. It drifts back to 5.",
                "A neighbourhood a gang took stays theirs: wars, trust and buy-outs follow the new owner."
            }));
            r.Add(new TutChapter("TURF INCOME, RAIDS", new string[] {
                "## Collecting",
                "- DISTRICT LEADER: every turf of yours has one, standing there (green blip). Face him and press E: you get the whole amount. J > 'Meet your district leader' shows the way.",
                "- BAGMAN: J or {gang} menu > Send the bagman. An idle crew member collects from ALL turfs, keeps " + (100 - 80) + "%, and is back in 2.5-4 minutes. He can be robbed.",
                "",
                "## Police raids",
                "A raid on a turf of yours is announced: a red circle of dots (250 m) and a green 'Safe point'. People inside the circle count as lost unless you move them out: they wait where they stand; pick them up at 10 m or press E within 30 m to call them. You can also send men to defend ({gang} menu, $250 each) or send your own crew for free (it can get a member arrested).",
                "",
                "## Counting house and dealers",
                "A raid freezes the income of that zone for a while. Rival 'outsiders' may steal 35% of your richest turf's income or beat up your dealers: kill their drive-by crews."
            }));
            r.Add(new TutChapter("TRAITORS AND OUTSIDERS", new string[] {
                "## Traitors",
                "From 3 turfs on, now and then somebody of yours starts to skim the income of a turf (the pager says income is missing). The more you neglect a turf (low loyalty), the likelier it is the one.",
                "- {gang} menu > ask your informant ($500): a RED BLIP with a route marks where he hides. When you get close he appears.",
                "- Kill him yourself, send a sniper ($3,500) or the butchers when he is within 350 m. His stash drops as a duffel bag. The other turfs feel safer for a few days.",
                "- If you ignore him you are offered a LAST MEETING: pay him (clean money) and he may still betray you, or kill him there. If you skip it, he takes the turf and you need 8 kills to take it back.",
                "",
                "## Fired and dismissed crew",
                "A crew member you LET GO turns traitor at once. One you FIRE while he is with you turns hostile: kill him (no traitor) or he runs and becomes one.",
                "",
                "## Outsiders",
                "Gangs that took a turf from you. Take it back with J (8 kills if you skipped the meeting)."
            }));
            r.Add(new TutChapter("RIVAL TURFS: TRUST", new string[] {
                "Every rival neighbourhood has a TRUST level (100%): how much its people believe in their own gang. What you do THERE lowers it: a street deal -1, a drop job -2, a courier -3, a hit -4, an informant -5, a heist -5, a stolen van -8. It comes back slowly (0.1% per game hour).",
                "",
                "## Below 70%: you can BUY the turf",
                "The leader offers a meeting: J in that neighbourhood > call a meeting > pay with CLEAN money. Price = " + Money((int)CrewRules.TurfPrice(0, 100f)) + " (rough) / " + Money((int)CrewRules.TurfPrice(1, 100f)) + " (normal) / " + Money((int)CrewRules.TurfPrice(2, 100f)) + " (rich) times the trust, so the lower the trust the cheaper. A ruthless boss pays 20% more, a diplomat 15% less.",
                "Kill the leader at the meeting instead: trust -10%, but 5 rival cars come to kill you. If they succeed the trust is back up 25%.",
                "",
                "## Below 30%: a COUP",
                "Every 3 minutes there is a chance (16-45%) that the people turn on their gang: the turf becomes yours without a fight.",
                "",
                "## Trust and war",
                "Where the trust is high a gang war needs more kills (+2 at 90%, +1 at 70%) and the rivals have better guns. Where it is low it is easier (-1, -2).",
                "",
                "## Send your gang to distribute",
                "{gang} menu, standing in a rival zone: an idle crew member sells drugs there. It lowers the trust by 6. If it fails, rivals get bolder: more attacks on your turfs and drive-bys on you."
            }));
            r.Add(new TutChapter("LOYALTY AND FAVOUR", new string[] {
                "## Loyalty of YOUR people (per turf, 0-100%)",
                "- Dealing with a rival gang in bulk (big deals) costs EVERY turf of yours 6 loyalty (10 for a rip-off). Street dealing does not.",
                "- It comes back: +0.6 per minute while you are in the turf, +3 when you collect from your district leader, +2 for a hired guard, +4 for an upgrade, +5 for a defended attack.",
                "- Below 60% they skim up to 15% of the income, security drops, and traitors choose that turf. The J menu shows it, {rep} shows the lowest.",
                "",
                "## Favour of a RIVAL gang (per gang, 0-100)",
                "- Honest big deals +12, rip-offs -30, taking their turf by war -10, calling in a favour -15. It fades towards 50 by 1 per game day.",
                "- At 70 or more the gang is FRIENDLY: {gang} menu > FRIENDS > ask for backup (3 of their men come by car and fight for you for 5 minutes), they sell a bit cheaper and trap you less."
            }));
            r.Add(new TutChapter("CREW: BASICS", new string[] {
                "## Getting people",
                "- Recruit a GANG MEMBER in your own turf: E while facing him. It costs $150 + $75 for every member you already have. You can have 8 members.",
                "- At most 3 are with you at the same time (a car has 4 seats).",
                "",
                "## The F9 screen",
                "Summon 1, 2 or 3 of the best idle members, send everybody home, or pick a person for his own page: summon him, send him back to the safehouse, upgrade his weapon, teach him an ability, call his lawyer, let him go, fire him.",
                "",
                "## Behaviour",
                "- They follow you, fight with their fists (a bruiser with a bat) until YOU draw a gun, then take their own gun.",
                "- They shoot at what you aim at from a car.",
                "- They go after witnesses who call the police.",
                "- A bodyguard who is DOWN: press E next to him to patch him up. Walk away and you leave him (he is back later).",
                "- A bodyguard killed in a fight is only really dead sometimes: 24% at level 1, 4% at level 5. Otherwise he is out for a while (8 minutes at level 1, 3 at level 5).",
                "",
                "## Masks",
                "H puts your mask on. Your bodyguards put on HELMETS (the game's own) when you wear your mask and take them off when you do. They always keep their own clothes."
            }));
            string[] kinds = new string[] { "GUNMAN", "BRUISER", "MEDIC", "DRIVER" };
            List<string> levels = new List<string>();
            levels.Add("## Levels");
            levels.Add("Members earn XP as bodyguards (1 a minute) and from orders and contracts. 30 / 80 / 160 / 300 XP make levels 2-5. A better member gives the jobs he is sent on a bonus: +0% (level 1), +5%, +12%, +20%, +29% (level 5).");
            levels.Add("");
            levels.Add("## Weapon ladder (per member, F9 > his page)");
            string ladder = "";
            for (int i = 1; i <= 7; i++)
                ladder = ladder + (i > 1 ? ", " : "") + CrewRules.WeaponNames[i] + " " + Money(CrewRules.WeaponCost(i)) + " (level " + CrewRules.WeaponMinLevel(i) + ")";
            levels.Add("Start: " + CrewRules.WeaponNames[0] + ". Then, always the cheap gun of a kind first: " + ladder + ".");
            levels.Add("");
            levels.Add("## Abilities (a cooldown each; they work while he is within 35 m of you)");
            for (int k = 0; k < 4; k++)
                for (int i = 0; i < 2; i++)
                    if (CrewRules.HasAbility(k, i))
                        levels.Add("- " + kinds[k] + ": " + CrewRules.AbilityName(k, i) + " " + Money(CrewRules.AbilityCost(k, i)) + " (level " + CrewRules.AbilityMinLevel(k, i) + "): " + CrewRules.AbilityText(k, i) + ".");
            r.Add(new TutChapter("CREW: LEVELS, WEAPONS, SKILLS", levels.ToArray()));
            r.Add(new TutChapter("CREW: JOBS, TROUBLE, VEHICLES", new string[] {
                "## Orders and risk",
                "Every job you give your gang ({gang} menu) sends your best idle member along. If the job FAILS he can be BUSTED: he is out for 10 minutes unless you pay his lawyer (F9 > him: " + Money(CrewRules.LawyerCost(1)) + " at level 1 up to " + Money(CrewRules.LawyerCost(5)) + " at level 5). A member who fails a lot loses faith and may QUIT: from the 3rd failure at level 1, the 7th at level 5 (a success, a paid lawyer and time take failures away).",
                "",
                "## In a car",
                "- Get in: after 4 seconds the bodyguards take the passenger seats. Nobody takes your seat.",
                "- In a 2-door car, on a bike or a scooter there is not room for all: the others look for another vehicle nearby (an empty one, or they take it from its driver), get in and FOLLOW you. When you get out they get out and walk with you again.",
                "- If no vehicle is near for 6 seconds one comes round the corner.",
                "- YOU GET INTO A VEHICLE WHILE THEY FIGHT: they drop the fight at once (no cover behind your car, no shooting at the police on the way) and rush to your car, war allies too. If it takes too long they are put into a free seat.",
                "",
                "## His look: model, clothes, vehicle (F9 > him)",
                "- GANG / MODEL: pick any gang NPC model for him (all gangs' models): NumPad 4 = previous, 6 = next (or confirm = next). A man who stands next to you is replaced on the spot (not while he is in a vehicle); a man at the safehouse gets it when you summon him.",
                "- RECRUITING: only GANG MEMBERS walking around can be recruited, and only while you stand in a turf you OWN (E facing him, or F9 > Recruit nearby gang member); ordinary people never.",
                "- THE BEATEN LEADER of a turf you won hides 150-330 m from you (yellow blip, GPS): he appears on his knees when you get within 110 m. Face him and press E to RECRUIT him, or shoot him yourself.",
                "- A TEAM YOU SENT (butchers, the gang's drive-by): after the job the drive-by team drives away fast and the butchers run away; nobody waits around. A 30 s chase timer, none while they fight.",
                "- RELOAD HIS BODY: if a man is invisible (only his gun and his blip show; his textures did not load because he was made far away) this makes him again next to you, same man, same clothes. Their clothes are also set again automatically when they arrive.",
                "- OUTFIT (NumPad 4 / 6 = previous / next on the selected row): style, colour, hat and glasses of head, hair, face, upper body, lower body, jacket, hands and feet. He must be next to you. A new model resets the outfit (the numbers only fit their own model). 'Back to his own clothes' puts back exactly what he wore.",
                "- VEHICLE (4 / 6 = previous / next): the car he uses (an ordinary 4-door car: premier, oracle, schafter, admiral ... or the limousine, a SUV) - or a MOTORCYCLE (hellfury, bobber, sanchez ...): every man with a bike arrives on his own bike, choose one for everybody for a motorcycle gang. It is used when you summon him by car and when he needs a ride because you drove off. Everything is saved per man.",
                "",
                "## Letting people go",
                "- LET HIM GO (reputation up): he walks away and turns TRAITOR at once.",
                "- FIRE him: if he is with you he turns hostile for 2 minutes; kill him and it is over, if he lives he runs and becomes a traitor."
            }));
            r.Add(new TutChapter("THE GANG MENU ({gang})", new string[] {
                "Open the sections one by one. Prices are multiplied by your reputation (diplomat up to -20%).",
                "",
                "- BODYGUARDS AND CARS: PAID BACKUP by car ($350 a man: 2 men $700, 3 men $1,050) and a gang car delivered ($300). Backup men are NOT your crew: they never count against your crew or bodyguard limit, you can always call them (30 s between calls, 9 at most), they arrive in about 15 s (a car from out of sight, or on foot) and fight for you and ride with you for 10 minutes. The B menu is only for what you buy: backup, sniper, butchers, taxi, defenders. YOUR CREW IS AT F9.",
                "- TAXI: an ordinary 4-door car (never a taxi model) comes ($100 + fare $50 + $1 per 10 m). Get in the BACK. Pick a place, or set a waypoint on the map while you sit in it and it drives there by itself. A driver and two gunmen cover you and shoot at the police from the windows when you are wanted.",
                "- SNIPER (everything of the sniper is in this one section: a real shot from far away - the man bleeds and falls, 4 minutes between): hit target $3,500, informant $2,000, undercover cop $3,500, courier $2,500, traitor $3,500, witness $1,500; every shot sounds a bit different (6 recordings). 'Sniper cover' $4,000: he is in position after 2 seconds and, as soon as an enemy is within 200 m (cops of a police raid, gang attackers, war rivals, ambushers), he fires 4 shots at the times of his recording - ONE enemy falls at each shot, the nearest first.",
                "- BUTCHERS (everything of the butchers is in this one section: the BUTCHERS AS BACKUP for $1,500 - 3 ruthless men arrive by car and fight at your side for 4 minutes with SHOTGUNS, and MOLOTOVS at enemies 14-40 m away, against rivals, raid cops and ambushers, and the police when you are wanted - and the butchers sent after a target): two men arrive in 12-25 seconds from 55-85 m away, chase the target and sprint at him. Bats and knives first, a Molotov at a runner; guns (shotgun close, pistol far) only when they are shot at or really hurt. The same targets as the sniper: hit target, informant or undercover cop ($2,200), courier, traitor, witness. If they cannot catch him within 75 seconds the job fails and he is NOT shot from afar.",
                "- TARGETS OUT OF SIGHT: both can also go for a hit target who has not shown up yet and for a traitor in his hiding place (you must have bought the tip: red blip). The sniper is 90% sure then (money back if not), takes 25-45 seconds, and brings you 80% of a traitor's stash; the butchers need 1-2 minutes. A target in sight takes the sniper only 8-15 seconds.",
                "- YOUR CREW is managed in the CREW SCREEN (F9; summoning bodyguards is on the F10 phone): the jobs your gang does for you (drop job, hit, informant, courier, van: they keep a cut and can fail), heists, the bagman, distribution, the turf attack, dismissing and firing. The B menu only has a note about it.",
                "- GANG HEISTS: street hold-ups (any time), stores (heist reputation 10), armoured trucks (25), rich cars (45). They keep 40%. More crew and a higher level raise the odds.",
                "- DEFEND: when a turf is attacked or a raid is coming: $250 per man, or send up to 8 of your own crew (free).",
                "- TURF ATTACK: standing in a rival zone: up to 8 of your best idle crew members come in cars and a real gang war starts with them at your side (or they join the war you started). $400 a man. Afterwards they return to the safehouse and wait.",
                "- FRIENDS: appears when a rival gang is friendly.",
                "- Drive-by crews (the gang's drive-by team, the Outsiders' drive-by and revenge cars) carry a sub-machine gun. A team in the field has a 30 second timer only while it RUNS or CHASES; while it is AT him there is no timer: it fights until he is dead."
            }));
            r.Add(new TutChapter("HEISTS (F6) AND CONTRACTS", new string[] {
                "## Street hold-ups",
                "Aim a gun at a pedestrian: hands up, he gives you cash. Every 5 hold-ups raise your heist reputation by 1.",
                "",
                "## F6 heists",
                "- T2 STORES: pick a store from the list (or stand at one and 'Mark THIS place as a store'). Aim at the clerk, wait while the register opens, run.",
                "- T3 ARMOURED TRANSPORT $12,000-20,000 and T4 RICH CAR WITH BODYGUARDS $15,000-30,000 need heist reputation. When the guards are down the cash lies there in a DUFFEL BAG: walk up and take it. It counts as your duffel bag (worn on your back if you had none) and the getaway starts.",
                "- The take is DIRTY CASH in your pocket at once. Your CONTACT (green blip, press U, 5 minutes) takes the cash and gives it back CLEAN, minus 25% (more when the cops are on you).",
                "- Skip the contact (F6 > Keep the dirty cash) or let the 5 minutes run out: you keep ALL the cash, dirty, but your people in every turf of yours lose loyalty (7 for a store, 8 for a truck, 9 for a rich car).",
                "- The money may have a DYE PACK: any cop that sees you recognises you until you hand it over or the time is up.",
                "",
                "## F11 hit contracts",
                "The handler gives you a target (blip). Kill him without the cops seeing; stay clean for ten seconds. From about $2,300, more with a higher tier, guards and a good hit reputation. Some targets drive around; one in ten is an ESCORT (a police convoy, +50% pay, killing officers costs you).",
                "",
                "## F12 street race",
                "Pull up next to a driver, press F12, bet and race to the green blip. You win twice the bet."
            }));
            r.Add(new TutChapter("WALKING AWAY FROM A JOB", new string[] {
                "You choose your jobs. A job you never start costs NOTHING: skip any offer, any hit, any heist. But once you have really STARTED one, walking away has a price:",
                "",
                "- HEIST (F6): abandoned on the way: heist reputation -2; in the middle of the robbery -3. With the cash in your pocket you may keep it instead of going to the contact: your turfs lose loyalty (see HEISTS).",
                "- HIT CONTRACT (F11): the price is paid once the target has appeared (you went there). Cancelling, letting the 12 minutes run out, losing the target: hit reputation -2 and the handler waits 3 minutes longer. Cancel before you get near him and it is free.",
                "- PACKAGE JOB (drop): from the moment you have picked the package up, letting the time run out costs dealing reputation -3 (the client is furious). An offer you never started just expires.",
                "- BIG DEAL: once you have come to the meeting and the boss has appeared, leaving without a word costs that gang's favour -8 and dealing reputation -1. 'Walk away (no hard feelings)' in the menu is a decision and is free. A deal you never went to is free.",
                "- BUY-OUT MEETING you called yourself: not showing up costs that gang's favour -5, and no new meeting for 15 minutes.",
                "- STREET RACE: the bet is lost when you do not finish.",
                "",
                "## Turf wars are different",
                "Your turf is not optional: a rival ATTACK you ignore costs you the turf (50%) or its cash, and a war you started and run away from is lost. Send up to 8 idle crew members to DEFEND (free), or hired men. Or let up to 8 ATTACK a rival zone (B menu, $400 a man): stay in the zone and they arrive in cars (four to a car), a REAL gang war starts and they fight beside you (you can join; anyone's kills count); leave and they fight alone and report in 4-7 minutes by the odds (they can be hurt, busted or killed). When it is over they go back to the safehouse and are idle again after about a minute."
            }));
            r.Add(new TutChapter("REPUTATION ({rep})", new string[] {
                "Four tracks from 0 to 100: DEALING, HEIST, TURF and HIT, and your overall level. What they do for you: cheaper drugs from dealers, bigger gang jobs and heists, more turf income and fewer traitors, higher hit pay.",
                "",
                "## Style: ruthless or diplomat (-100 ... +100)",
                "- RUTHLESS (kills, butchers, killing cops, firing crew): people fear you, traitors are rarer, security is higher; but heat is higher, bribes cost more, stings are likelier.",
                "- DIPLOMAT (bribes, recruiting leaders, honest deals, professional jobs, police work, paying witnesses): bribes, backup and heat cost less; but traitors are likelier.",
                "- It fades towards the middle by 1 point per game day. The same kind of act can only move it so far per hour.",
                "",
                "{rep} shows everything that is active and the lowest loyalty of your turfs."
            }));
            r.Add(new TutChapter("VEHICLES AND CARS", new string[] {
                "## Y: your personal vehicle",
                "- Next to your car: the TRUNK (store drugs and weapons; they are lost with the car). Away from it: Bring my vehicle ($150) and the GARAGE (3 slots; stored cars are safe).",
                "- Your own car cannot be sold or exported.",
                "",
                "## Selling stolen cars",
                "- N at a CHOP SHOP (Pay 'n' Spray garages and Brucie's garage): get out and they strip the car for cash. At a place that is no chop shop yet, press N twice within 6 seconds to mark it.",
                "- X exports the cars on the export list.",
                "- Cars the gang gave you cannot be sold.",
                "- Someone may report the stolen car. P at a Pay 'n' Spray changes its colour and the police forget it."
            }));
            r.Add(new TutChapter("SAFEHOUSE (K), LAB, OUTFIT", new string[] {
                "## K: safehouse and lab",
                "- Establish a safehouse ($5,000) or use one you marked ('Mark THIS place as a safehouse': a spare duffel bag waits there).",
                "- Rest: health and armour. Lay low 2 / 4 / 8 hours: heat cools (limited per day). Change your look ($500): the police forget your description. Stash money and drugs.",
                "- Drug lab ($8,000): cooks the drug you choose; collect the output; upgrade it (up to level 4).",
                "",
                "## {outfit}: outfits and masks",
                "Browse every clothing category. Mark an item as your BALACLAVA or your DUFFEL BAG look, save 3 outfits. H puts the mask on and off. Do this inside a building: the mod cannot read interior coordinates.",
                "",
                "## Weapons and silencers",
                "Weapon dealers (T) sell guns and silencers for four classes (pistol, SMG, rifle, sniper). Hold the weapon and press L to fit or remove the silencer; F8 is the fitting menu. Details: chapter SILENCERS."
            }));
            r.Add(new TutChapter("SILENCERS", new string[] {
                "## Buy, fit, shoot",
                "- T at a weapon dealer: buy a silencer for your weapon class (pistol, SMG, rifle, sniper).",
                "- Hold the weapon and press L: the screw-on sound plays and the silencer is fitted. L again takes it off. The HUD shows SILENCER while it is on.",
                "- Every shot now plays a silenced sound, and the police and civilians only hear you from a short distance. The game's own bang still plays underneath: a script cannot mute it.",
                "## You can SEE it only when the models are installed",
                "The silencer models are an optional extra (OpenIV, see the install guide). Without them everything works the same, you just do not see it on the gun. If the game says the prop is not installed, that is what it means.",
                "## F8: line it up on the barrel",
                "- Hold a weapon with a silencer fitted and press F8. The title says which pose you edit: RELAXED (weapon lowered) or AIMING (hold the aim button while the menu is open). The two poses have their own numbers.",
                "- Row 1 cycles the barrel direction presets. The other rows move the silencer (along X, Y, Z) and turn it. NumPad 4 / 6 = a step, 1 / 3 = a very small step. 5 = switch rows that are on / off, 0 = close.",
                "- Hide while aiming: the silencer disappears when you aim (some people find it covers the sight).",
                "- Silenced sounds on / off and the volume are in the same menu. Choose Save and close to keep it: the fit is saved per weapon in GTA4Silencers.txt.",
                "- Reset this weapon puts the normal starting position back."
            }));
            r.Add(new TutChapter("PHONE (F10) AND PAGER", new string[] {
                "## The phone",
                "Launder money. Find a launderer. Buy police intel ($500). Bribe the police chief and a judge (CLEAN money). Task force heat report. Empire report. What changed in this version. Traffic and crowds setting. Deliveries to your trunk. This tutorial.",
                "",
                "## The pager",
                "Messages with a tag: RAID, TURF, CHIEF, TASK FORCE, CONTRACT, DEAL, GANG are urgent. {pager} reads the last 10 again.",
                "",
                "## Traffic",
                "F10 > Traffic and crowds sets how busy the streets are (rush hour is automatic). Press it to cycle: normal, busy, busy SOFT, rush hour, rush hour SOFT, gridlock, gridlock SOFT. The plain versions use every car and person model (the base mod); SOFT uses a small pool of models (6 cars, 8 people, a new pool every 25 minutes) for the same crowd: use it when textures vanish. 'extra=0' in GTA4Traffic.txt turns the extra traffic off; carmodels= and pedmodels= set the size of the soft pool."
            }));
            r.Add(new TutChapter("ECONOMY AT A GLANCE", new string[] {
                "## You pay",
                "- Duffel bag $250, health pack $150, body armour $350.",
                "- Backup $350 a man, gang car $300, gang taxi $100 + fare.",
                "- Sniper $2,000-4,000, butchers $2,200 or free.",
                "- Recruit a crew member $150 + $75 per member. Weapons $500-5,000 per step, abilities $1,000-3,000, lawyer $1,000-2,600.",
                "- Safehouse $5,000, lab $8,000, change look $500, bring my car $150.",
                "- Bribes follow the heat on a curve: the chief from $3,000 towards $30,000, the judge from $8,000 towards $60,000. Less heat is always cheaper (killing an informant lowers the price).",
                "- Rival turf: " + Money((int)CrewRules.TurfPrice(0, 100f)) + " / " + Money((int)CrewRules.TurfPrice(1, 100f)) + " / " + Money((int)CrewRules.TurfPrice(2, 100f)) + " times trust.",
                "",
                "## You earn",
                "- Bulk sale at 125% of market. Big deals +30% (sell) or -35% (buy).",
                "- Turf income: a level 5 turf pays about $9,000 per 38 minutes. A district leader pays all, the bagman 80%.",
                "- Your own heists (F6): stores pay what the list says, an armoured transport $12,000-20,000, a rich car $15,000-30,000. The contact takes 25%.",
                "- Heists done by your GANG: hold-ups $200-500, stores $1,500-3,500, trucks $5,000-10,000, rich cars $12,000-25,000. They keep 40%.",
                "- Hit contracts from about $2,300; a known hitman is paid up to 25% more.",
                "",
                "## Rules of thumb",
                "Dirty money for everything but bribes and turf purchases. The best money is a level 5 turf with a leader and a few guards. Never let your loyalty fall under 60%."
            }));
            r.Add(new TutChapter("FIRST HOUR", new string[] {
                "- 1. Stand somewhere and look at {rep} and the {gangpanel} panel to see where you start.",
                "- 2. Find a dealer (alley, courtyard) and press G. Buy a duffel bag ($250).",
                "- 3. Buy a few packs and sell to street customers or back to dealers. Learn the prices of the six drugs.",
                "- 4. When you have a few thousand dollars: stand in a small neighbourhood and press J. Win the gang war (5 kills).",
                "- 5. Press J inside your new turf to upgrade it, then hire a guard.",
                "- 6. Press E on a gang member in your turf to recruit your first bodyguard. Look at F9.",
                "- 7. Collect income from the district leader (green blip) and think about a safehouse (K, $5,000) to lay low.",
                "- 8. Launder your money (F10) before you want to bribe or buy turf.",
                "- 9. With dealing reputation 10 the first big deal comes. With heist reputation the F6 heists open.",
                "- 10. Check the pager after each event: it tells you about raids, traitors and offers.",
                "",
                "When the police get serious: lay low (K), kill an informant, or bribe the chief (F10)."
            }));
            r.Add(new TutChapter("SETTINGS FILES", new string[] {
                "## GTA4Settings.ini: change the mod to your liking",
                "Next to GTAIV.exe. Open it with Notepad, change a number, save, restart the game. A line you delete or a number that makes no sense means the normal value. Delete the whole file and everything is normal again.",
                "- [Keys]: move the gang menu, outfit selector, gang panel, pager, reputation screen, this guide and the debug screen to other keys.",
                "- [Modules]: switch a part off with Name=0: Raids, Traitors, Outsiders, Rivals, Coup, Moles, Stings, Couriers, Drops, Vans, BigDeal, Report, Traffic. Debug=1 allows the debug screen.",
                "- [Tuning]: prices (sniper, butchers, crew attack), cooldowns and timers, how fast police raids come (RaidHeatThreshold, RaidHeatPerMinute, RaidZoneCooldownMinutes), how long paid backup stays and how many men come.",
                "## Other files",
                "- GTA4Traffic.txt: traffic density and variety (also F10 > traffic). Lower it if the game stutters.",
                "- GTA4Silencers.txt: the silencer fit, saved by F8. Do not edit by hand.",
                "- GTA4Sounds folder: the sound files. Replace any .wav with your own (same name).",
                "- GTA4*.txt (turfs, crew, reputation, money): your save data of the mod. Do not edit. A backup of all of them is made at every start in GTA4Backup."
            }));
            r.Add(new TutChapter("IF SOMETHING IS WRONG", new string[] {
                "- Ten seconds after the game starts a message says how many scripts run (32 are expected). If one failed, it says which.",
                "- {debug}: the debug screen (only with Debug=1 in GTA4Settings.ini): version, scripts, the open menu, whether the game says you are on a mission (that pauses the turf, crew and gang features).",
                "- GTA4Boot.log (in the GTA IV folder): every script, every start-up error, the sound files, the video memory check.",
                "- GTA4Trace.log: what the mod did (rides, wars, refused spawns, rescues). Send the last 15 lines when something is odd.",
                "- GTA4Crumb.log: written when the game FREEZES (wait 10 seconds before closing a frozen game): the last steps the mod took. Send it with the trace.",
                "- A menu is stuck: press 0.",
                "- Roads and buildings disappear after the map: read STREAMING.md.",
                "- Stutters: put extra=0 in GTA4Traffic.txt.",
                "- A build that failed leaves the OLD dll in the game: check that Visual Studio says '1 succeeded'.",
                "",
                "That is all. {help} opens this guide again."
            }));
            return r;
        }

        public static List<TutChapter> Resolved()
        {
            List<TutChapter> src = Chapters();
            List<TutChapter> r = new List<TutChapter>();
            foreach (TutChapter c in src)
            {
                string[] lines = new string[c.Text.Length];
                for (int i = 0; i < lines.Length; i++) lines[i] = Tokens(c.Text[i]);
                r.Add(new TutChapter(Tokens(c.Title), lines));
            }
            return r;
        }
    }
}
